/*
 * Main runs the desktop app's startup: it captures the shell environment and library path, answers
 * --version and --diagnose and exits, and can redirect settings into a throwaway UI-testing
 * folder. It then tries the D-Bus session bus and turns the flags into one command string. With a
 * bus and outside testing, the first process claims single-instance ownership and every later
 * process forwards its command to it and exits. Otherwise the command and the bus state are stored
 * on App before Avalonia starts, and BuildAvaloniaApp supplies the default font, CJK fallbacks and
 * the X11 window class.
 */
using SelveLix.Shell;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;


namespace SelveLix;

static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // This runs before any argument is read, so every path below, including the early exits,
        // comes after the capture.
        Core.Deck.ShellEnvironment.Capture();
        Platform.NixOS.EnsureLibraryPath(args);

        if (args.Contains("--version"))
        {
            Console.WriteLine($"SelveLix {Core.Domain.BuildInfo.Current.SummaryText}");
            return 0;
        }

        if (args.Contains("--diagnose"))
            return Diagnose.Run(Console.Out);

        var index = Array.IndexOf(args, "--ui-testing");
        bool testing = index >= 0;

        if (testing)
        {
            // For "--ui-testing /some/dir" the root is /some/dir. With no value, or when the next
            // argument is another flag, the root is a temp folder named after the process id, so
            // parallel test runs keep separate settings.
            var root = index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal)
                ? args[index + 1]
                : Path.Combine(Path.GetTempPath(), $"selvelix-uitest-{Environment.ProcessId}");

            Foundation.Preferences.UseFolder(Path.Combine(root, "settings"));
            App.UiTestingRoot = root;
        }

        bool hasBus;

        try
        {
            SelveLix.Platform.Bus.ConnectAsync().GetAwaiter().GetResult();
            hasBus = true;
        }
        catch (Exception failure)
        {
            Console.Error.WriteLine($"No D-Bus session bus ({failure.Message}): no single instance.");
            hasBus = false;
        }

        // Flags are checked in order --quit, --review, --settings. So "--settings Keys" gives
        // "settings Keys", a bare "--settings" gives "settings General", and no flag gives "show".
        var command = args.Contains("--quit")
                      ? "quit"
                      : args.Contains("--review")
                        ? "review"
                        : Array.IndexOf(args, "--settings") is int settings and >= 0
                          ? "settings " + (settings + 1 < args.Length && !args[settings + 1].StartsWith("--", StringComparison.Ordinal)
                                ? args[settings + 1] : "General")
                          : "show";

        // Only one instance drives a desktop session.
        if (hasBus && !testing)
        {
            Platform.SingleInstance ownership;

            // The callback reaches commands from later processes to the running App, and does
            // nothing while App.Current is still null.
            try { ownership = Platform.SingleInstance.TryClaimAsync(c => App.Current?.HandleCommand(c)).GetAwaiter().GetResult(); }
            catch (Exception failure)
            {
                // Not fatal: the app works unshared.
                Console.Error.WriteLine(failure.Message);
                ownership = null;
                // Clearing hasBus skips the forwarding branch, so this process goes on as a
                // standalone instance.
                hasBus = false;
            }

            // When another process owns the name, this process never opens a window. It forwards
            // its command and exits, returning 1 only if sending fails.
            if (ownership == null && hasBus)
            {
                try { Platform.SingleInstance.SendAsync(command).GetAwaiter().GetResult(); }
                catch (Exception failure) { Console.Error.WriteLine(failure.Message); return 1; }
                return 0;
            }
        }

        // This is reached only when nothing was forwarded, for example with no bus, in testing
        // mode or when this process just claimed ownership, so --quit exits without opening a
        // window.
        if (command == "quit")
            return 0;

        App.StartCommand = command;
        App.HasBus = hasBus;

        // With OnExplicitShutdown, closing the last window does not end the process, because the
        // app must request shutdown itself.
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        var fonts = new FontManagerOptions
        {
            DefaultFamilyName = Foundation.LatinDefaultFont.ForThisSystem(),
        };

        // Fallback order is the CJK preference list for the app's language.
        var fallbacks = new List<FontFallback>();
        // The list order comes from the pending app language. Every family covers the same set of
        // CJK Unicode ranges.
        fallbacks.AddRange(Core.FontFallbacks
                           .Cjk(Foundation.AppLanguage.Pending().Name)
                           .Select(family => new FontFallback
                           {
                               FontFamily = new FontFamily(family),
                               UnicodeRange = UnicodeRange.Parse(
                                   "U+1100-11FF, U+2E80-9FFF, U+A960-A97F, U+AC00-D7AF, " +
                                   "U+F900-FAFF, U+FE30-FE4F, U+FF00-FFEF, U+20000-2FA1F"),
                           }));
        fonts.FontFallbacks = fallbacks;

        return AppBuilder.Configure<App>()
                         .UsePlatformDetect()
                         .With(fonts)
                         .With(new X11PlatformOptions { WmClass = "com.belsarel.SelveLix" })
                         .LogToTrace();
    }
}
