/*
 * Wires up installation counting for this product: it caches an installation id, builds review and
 * idea addresses for the current language, and describes this install in a request. Start creates
 * a single counter fed by preferences and a replaceable transport, unless counting is switched off
 * by the environment or a test host. Stop disposes that counter so Start can run again.
 */
using System;
using System.Linq;
using Avalonia.Threading;
using SelveLix.Platform;
using SelveLix.Core.Reviews;

namespace SelveLix.Foundation
{
    public static class AppInstallCount
    {
        public const string Product = "deck";
        static string s_id;
        static Core.Reviews.InstallCounter s_counter;

        /// <summary>
        /// Resolved once per process and cached; the factory supplies the installation number
        /// formatted with "D" for InstallationId.For to use.
        /// </summary>
        public static string Id => s_id ??= InstallationId.For(
            Product, () => Views.ReviewWindow.Installation.InstallationNumber().ToString("D"));

        public static string Language => Core.Reviews.ReviewLanguage.Code(
            AppLanguage.Current, AppLanguage.Languages.Select(l => l.Code));

        public static Uri ReviewAddress =>
            InstallationId.ReviewAddress(Product, Language, Id);

        public static Uri IdeaAddress =>
            InstallationId.IdeaAddress(Product, Language, Id);

        public static Uri CoffeeAddress => InstallationId.CoffeeAddress(Language);

        public static bool CountsHere
        {
            get
            {
                string value = Environment.GetEnvironmentVariable("BELSAREL_NO_INSTALL_COUNT");
                // Any non-empty value other than "0", such as "1" or "yes", turns counting off;
                // "0" or an unset variable leaves it on.
                if (value is { Length: > 0 } && value != "0") return false;
                // Counting is also off when test runner or headless UI assemblies are loaded in
                // the process.
                return !AppDomain.CurrentDomain.GetAssemblies().Any(a =>
                    a.GetName().Name is { } name &&
                    (name.StartsWith("xunit", StringComparison.OrdinalIgnoreCase) ||
                     name.StartsWith("testhost", StringComparison.OrdinalIgnoreCase) ||
                     name.StartsWith("Avalonia.Headless", StringComparison.Ordinal)));
            }
        }
        /// <summary>
        /// Settable so another transport can be supplied; it has to be set before Start, which
        /// hands it to the counter.
        /// </summary>
        public static IInstallCountTransport Transport { get; set; } =
            new HttpInstallCountTransport();

        public static Core.Reviews.InstallCountRequest Request() =>
            Core.Reviews.InstallCountRequest.From(
                Id, Product, "linux", AppInfo.Version,
                OsRelease.Describe());

        public static void Start()
        {
            if (s_counter is not null || !CountsHere) return;
            s_counter = new Core.Reviews.InstallCounter(
                Transport, Request,
                countingOn: () => Preferences.Shared.CountInstallation,
                getCountDay: () => Preferences.Shared.InstallCountDay,
                putCountDay: day => Dispatcher.UIThread.Post(
                    () => Preferences.Shared.InstallCountDay = day));
            s_counter.Start();
        }

        public static void SwitchChanged() => s_counter?.SwitchChanged();

        public static void Stop()
        {
            s_counter?.Dispose();
            s_counter = null;
        }
    }
}
