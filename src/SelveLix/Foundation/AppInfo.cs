/*
 * Holds the application's identity constants and path helpers: version strings built from the
 * assembly, and folder locations resolved from the XDG base-directory variables with home-relative
 * defaults. A folder set through UseSettingsFolder redirects both the settings folder and the
 * local data folder. Web and mail links are composed from the constants and the current interface
 * language.
 */
using System;
using System.IO;
using System.Reflection;

namespace SelveLix.Foundation
{
    public static class AppInfo
    {
        public const string DisplayName = "SelveLix";
        public const string ShortName = "Deck";
        public const string FolderName = DisplayName;
        public const string Id = "com.belsarel.SelveLix";
        public const string PackageName = "selvelix";
        public const string UpdateFeed = "deck-linux";

        static readonly Assembly App = typeof(AppInfo).Assembly;
        static string s_settingsFolder;
        public const string WebSection = "deck";

        public static string Version => SelveLix.Core.Domain.BuildInfo.Current.Version;

        internal static string FormatVersion(Version version)
        {
            string baseVersion = version.Build > 0
                ? $"{version.Major}.{version.Minor}.{version.Build}"
                : $"{version.Major}.{version.Minor}";
            return version.Revision > 0 ? $"{baseVersion} ({version.Revision})" : baseVersion;
        }

        /// <summary>
        /// Computed once at type initialization; an assembly without a version shows as "1.0".
        /// </summary>
        public static string DisplayVersion { get; } =
            FormatVersion(App.GetName().Version ?? new Version(1, 0, 0, 0));

        public static string Copyright { get; } =
            App.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

        public static string SettingsFolder => s_settingsFolder ?? UserSettingsFolder;

        public static string UserSettingsFolder => Path.Combine(ConfigHome, FolderName);

        internal static void UseSettingsFolder(string folder) => s_settingsFolder = folder;

        /// <summary>
        /// With an override set, data lives in a "data" subfolder of it instead of under DataHome.
        /// </summary>
        public static string LocalDataFolder =>
            s_settingsFolder is { } folder ? Path.Combine(folder, "data") : Path.Combine(DataHome, FolderName);

        public static string CacheFolder
        {
            get
            {
                string cache = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
                // An empty or relative XDG_CACHE_HOME is ignored in favour of .cache in the home
                // folder, the same rule ConfigHome and DataHome apply.
                string root = cache?.Length > 0 && Path.IsPathRooted(cache)
                    ? cache : Path.Combine(Home, ".cache");
                return Path.Combine(root, FolderName);
            }
        }

        public static string WebPage(string page = "")
        {
            string code = Core.Reviews.InstallationId.SiteLanguage(AppLanguage.Current.Name);
            // Without a site language code the URL gets no language segment; an empty page yields
            // the section root with a trailing slash.
            string prefix = code is null ? "" : code + "/";
            return page.Length == 0
                ? "https://belsarel.com/" + prefix + WebSection + "/"
                : $"https://belsarel.com/{prefix}{WebSection}/{page}";
        }

        /// <summary>
        /// The display name is percent-escaped before it goes into the mailto subject.
        /// </summary>
        public static string SupportMail =>
            "mailto:support@belsarel.com?subject=" + Uri.EscapeDataString(DisplayName);

        // XDG base-directory rules: only absolute paths are accepted.
        public static string ConfigHome
        {
            get
            {
                string value = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                return value?.Length > 0 && Path.IsPathRooted(value)
                    ? value : Path.Combine(Home, ".config");
            }
        }

        public static string DataHome
        {
            get
            {
                string value = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                return value?.Length > 0 && Path.IsPathRooted(value)
                    ? value : Path.Combine(Home, ".local", "share");
            }
        }

        public static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        public static string ExecutablePath
        {
            get
            {
                string path = Environment.ProcessPath;
                // When launched through the dotnet host the process path names the host itself, so
                // the path falls back to the app's executable name in the base directory.
                return path is null || Path.GetFileNameWithoutExtension(path) == "dotnet"
                    ? Path.Combine(AppContext.BaseDirectory, "SelveLix")
                    : path;
            }
        }
    }
}
