/*
 * Prints a one-off diagnostic report to the given writer. It covers the build summary and fixed
 * identifiers, where the settings, layout and cache live and whether they exist or parse, and the
 * installation identity. It then reports the login shell, where a fixed list of programs resolves,
 * and the web view and font setup. Each probe stands alone, and the native probes catch only the
 * load or initialization failures they expect, so a missing library becomes a report line instead
 * of ending the run. The only value returned is 0, so the exit code does not reflect what was
 * found.
 */
using System;
using System.IO;
using SkiaSharp;
using System.Text.Json;
using SelveLix.Core.Deck;
using SelveLix.Core.Domain;
using SelveLix.Core.Reviews;
using SelveLix.Foundation;

namespace SelveLix.Shell;

public static class Diagnose
{
    public static int Run(TextWriter output)
    {
        output.WriteLine($"SelveLix {BuildInfo.Current.SummaryText}");
        output.WriteLine("app id: com.belsarel.SelveLix");
        output.WriteLine("package: selvelix, update feed: deck-linux, product: deck");
        output.WriteLine($"executable: {AppInfo.ExecutablePath}");
        // The settings file sits directly in the user settings folder, and FileState checks that
        // it parses as JSON.
        var settingsPath = Path.Combine(AppInfo.UserSettingsFolder, Preferences.FileName);
        output.WriteLine($"settings folder: {AppInfo.UserSettingsFolder} ({State(AppInfo.UserSettingsFolder)})");
        output.WriteLine($"settings.json: {FileState(settingsPath)}");
        var workspaces = Path.Combine(AppInfo.LocalDataFolder, "Workspaces", "layout.json");
        output.WriteLine($"workspaces: {FileState(workspaces)}");
        output.WriteLine($"cache folder: {AppInfo.CacheFolder} ({State(AppInfo.CacheFolder)})");
        output.WriteLine($"terminal page: {Path.Combine(AppContext.BaseDirectory, "UI", "index.html")} ({(File.Exists(Path.Combine(AppContext.BaseDirectory, "UI", "index.html")) ? "exists" : "missing")})");
        // A null identity is printed as the no-machine-ID line, not as an error.
        var installation = InstallationId.FromMachineId(AppInstallCount.Product, InstallationId.ReadMachineId());
        output.WriteLine(installation != null ? "installation: " + installation
            : "installation: no machine ID (installation.json's number stands in)");
        ShellEnvironment.Prepare();
        output.WriteLine($"login shell: {ShellEnvironment.LoginShell}");
        // Find returning null prints "not found" for that program.
        foreach (var program in new[] { "bash", "claude", "codex", "ssh", "scp", "sftp", "ftp", "lftp" })
            output.WriteLine($"{program}: {ShellEnvironment.Find(program) ?? "not found"}");
        try
        {
            // The filter lets only a missing native library, a missing entry point or an invalid
            // operation fall through to a "missing" line; any other exception still escapes.
            var info = Avalonia.Platform.WebViewAdapterInfo.GetAdapterInfo(
                Avalonia.Platform.WebViewAdapterType.WebKitGtk);
            // An installed adapter with no version prints just "installed"; otherwise the
            // adapter's own reason is shown.
            output.WriteLine("web view: WebKitGTK " + (info.IsInstalled
                ? info.Version?.ToString() ?? "installed"
                : "missing (" + info.UnavailableReason + ")"));
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or InvalidOperationException)
        { output.WriteLine("web view: WebKitGTK missing (" + ex.Message + ")"); }
        string systemFamily;
        // A null default typeface prints "none", while a native library that cannot load prints
        // "unknown".
        try { systemFamily = SKTypeface.Default?.FamilyName ?? "none"; }
        catch (Exception ex) when (ex is DllNotFoundException or TypeInitializationException) { systemFamily = "unknown"; }
        // An empty family name prints "(no name)", and a null app font prints "the system's".
        output.WriteLine("font: system default " + (systemFamily.Length > 0 ? systemFamily : "(no name)")
            + ", app default " + (LatinDefaultFont.ForThisSystem() ?? "the system's"));
        return 0;
    }

    private static string State(string folder) => Directory.Exists(folder) ? "exists" : "missing";
    private static string FileState(string path)
    {
        // Returns "none" when absent, "read" when any valid JSON parses, whatever its shape, and
        // "unreadable" with the message on an I/O, permission or JSON error. The parsed document
        // is disposed at once because only parse success matters.
        if (!File.Exists(path)) return "none";
        try { using var _ = JsonDocument.Parse(File.ReadAllText(path)); return "read"; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return "unreadable (" + ex.Message + ")"; }
    }
}
