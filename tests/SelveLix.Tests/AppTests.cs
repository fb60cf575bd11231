/*
 * Exercises app-wide behavior: the Preferences store and the process-level entry points.
 * Preferences loads a JSON settings file, raises PropertyChanged only on real changes and writes
 * each change back to disk. ProgramTests runs Program.Main in-process with the console redirected,
 * and launches the built executable as a child process to check single-instance forwarding over
 * the session bus. It also drives headless Avalonia windows for appearance, settings sections, the
 * clipboard and the acknowledgements link. Each test uses its own temporary folder, and helpers
 * restore the console and any environment variable they change in finally blocks, so later tests
 * see the original state.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using SelveLix.Foundation;
using SelveLix.Platform;
using SelveLix.Resources;
using SelveLix.Views;
using Xunit;

namespace SelveLix.Tests;

public class AppTests
{
    /// <summary>
    /// Each call makes a fresh temporary directory, so no test sees another's settings file; the
    /// file itself is not created here.
    /// </summary>
    static string NewSettingsFile() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");

    [Fact]
    public void PreferencesSaveEachChange()
    {
        var path = NewSettingsFile();
        // Only appearance is stored, so the reload below shows the stored field surviving the
        // later saves.
        File.WriteAllText(path, """{"appearance":"dark"}""");
        var preferences = Preferences.Load(path);
        var changed = new List<string?>();
        preferences.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        preferences.TerminalTheme = "ember";
        // Setting the same value a second time must raise no PropertyChanged, which is why only
        // one TerminalTheme entry is expected.
        preferences.TerminalTheme = "ember";
        // The lambda receives the current settings for the profile and the with-expression changes
        // one field; the update surfaces as a single Profiles notification.
        preferences.SetProfile("claude-new", a => a with { BypassPermissions = false });

        Assert.Equal(["TerminalTheme", "Profiles"], changed);
        // A second instance loaded from the same path reads from disk, so this shows each change
        // was written out and not only held in memory.
        var again = Preferences.Load(path);
        Assert.Equal(("dark", "ember"), (again.Appearance, again.TerminalTheme));
        Assert.Equal(new Core.Deck.AssistantSettings("", false), again.Profiles["claude-new"]);
    }

    [Fact]
    public void UnreadablePreferencesGiveDefaults()
    {
        var path = NewSettingsFile();
        File.WriteAllText(path, "{not json");
        // A parse failure yields defaults instead of an exception, and appearance defaults to
        // system.
        Assert.Equal("system", Preferences.Load(path).Appearance);
    }
}

/// <summary>
/// Runs the program's entry points and app-wide parts. They change the console, the environment or the bus name
/// for the whole process, so they run alone.
/// </summary>
[Collection("Environment")]
public class ProgramTests
{
    /// <summary>
    /// Captures everything Main prints by swapping Console.Out, asserts exit code 0, and puts the
    /// original writer back even if Main or the assertion throws; this works only because the
    /// collection runs these tests one at a time.
    /// </summary>
    static string Run(params string[] args)
    {
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { Assert.Equal(0, Program.Main(args)); return output.ToString(); }
        finally { Console.SetOut(console); }
    }

    /// <summary>
    /// Sets one variable while run executes, then restores the earlier value; if it was unset, the
    /// saved null removes it again.
    /// </summary>
    static void With(string variable, string value, Action run)
    {
        var saved = Environment.GetEnvironmentVariable(variable);
        Environment.SetEnvironmentVariable(variable, value);
        try { run(); }
        finally { Environment.SetEnvironmentVariable(variable, saved); }
    }

    [Fact]
    public void VersionPrintsTheBuildsVersionAndCommit()
    {
        var build = Core.Domain.BuildInfo.Current;
        // The version line shows only the first seven characters of the source revision, so the
        // expected prefix slices it the same way; the build must carry a revision of at least
        // seven characters.
        Assert.StartsWith($"SelveLix {build.Version} ({build.SourceRevision![..7]}, built ", Run("--version"));
    }

    [Fact]
    public void DiagnoseReportsAnUnreadableSettingsFile()
    {
        var config = Directory.CreateTempSubdirectory().FullName;
        // Writes invalid JSON to config/SelveLix/settings.json, the location this test expects the
        // diagnose report to read when XDG_CONFIG_HOME points at config.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(config, "SelveLix")).FullName, "settings.json"), "{not json");
        With("XDG_CONFIG_HOME", config, () => Assert.Contains("settings.json: unreadable (", Run("--diagnose")));
    }

    [Fact]
    public async Task ALaterLaunchForwardsItsCommandToTheFirst()
    {
        // Needs a private session bus, as tests/run gives under dbus-run-session.
        var forwarded = new TaskCompletionSource<string>();
        // This process claims the single-instance name first and registers a callback that
        // receives any command forwarded by a later launch; a null result would mean the claim
        // failed.
        Assert.NotNull(await SingleInstance.TryClaimAsync(c => forwarded.TrySetResult(c)));
        // The child finds the name taken, forwards its arguments and exits, and the forwarded text
        // joins them with a space, as settings Console.
        using var second = Process.Start(Path.Combine(AppContext.BaseDirectory, "SelveLix"), ["--settings", "Console"]);
        await second.WaitForExitAsync(TestContext.Current.CancellationToken);
        // The exit code and the forwarded string are checked together, and the five-second limit
        // keeps a forward that never arrives from hanging the test.
        Assert.Equal((0, "settings Console"), (second.ExitCode, await forwarded.Task.WaitAsync(TimeSpan.FromSeconds(5), TestContext.Current.CancellationToken)));
    }

    [Fact]
    public async Task ALaunchRunsUnsharedWhenItCannotClaimTheName()
    {
        // A private bus whose policy refuses the app's name, so the claim fails with no other
        // instance running: "--quit" then ends this launch alone instead of forwarding it.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var config = Path.Combine(folder, "bus.conf");
        File.WriteAllText(config, $"""
            <busconfig><type>session</type><listen>unix:dir={folder}</listen><policy context="default">
            <allow send_destination="*"/><allow receive_sender="*"/><allow own="*"/><deny own="com.belsarel.SelveLix"/></policy></busconfig>
            """);
        // With --print-address the daemon writes its bus address as the first line of standard
        // output, which is read below; --nofork keeps it as this process's child, so Kill ends it.
        using var bus = Process.Start(new ProcessStartInfo("dbus-daemon", ["--config-file", config, "--nofork", "--print-address"]) { RedirectStandardOutput = true })!;
        try
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "SelveLix"), ["--quit"]);
            // Only the child gets the private bus address, so this test process stays on its own
            // bus.
            start.Environment["DBUS_SESSION_BUS_ADDRESS"] = await bus.StandardOutput.ReadLineAsync(TestContext.Current.CancellationToken);
            using var launch = Process.Start(start)!;
            await launch.WaitForExitAsync(TestContext.Current.CancellationToken);
            // Exit code 0 shows the launch handled --quit on its own instead of failing on the
            // refused claim.
            Assert.Equal(0, launch.ExitCode);
        }
        finally { bus.Kill(); }
    }

    [AvaloniaFact]
    public void AppearanceGivesTheThemeVariant()
    {
        // Points the shared preferences at an empty folder, so writes from this test land nowhere
        // else.
        Preferences.UseFolder(Directory.CreateTempSubdirectory().FullName);
        var variants = new List<ThemeVariant?>();
        // Each appearance is set and applied in turn; system maps to ThemeVariant.Default, which
        // leaves the choice to the platform.
        foreach (var appearance in new[] { "light", "dark", "system" })
        {
            Preferences.Shared.Appearance = appearance;
            App.ApplyAppearance();
            variants.Add(Application.Current!.RequestedThemeVariant);
        }
        Assert.Equal([ThemeVariant.Light, ThemeVariant.Dark, ThemeVariant.Default], variants);
    }

    [AvaloniaFact]
    public void EverySettingsSectionBuilds()
    {
        Preferences.UseFolder(Directory.CreateTempSubdirectory().FullName);
        AppSettingsSync.Start();
        var window = new MainWindow();
        window.Show();
        // Opens every member of the enum in turn; the first ScrollViewer in the settings view must
        // hold at least one TextBlock, so each section builds a non-empty page.
        foreach (var section in Enum.GetValues<SettingsSection>())
        {
            window.Settings.Open(section);
            var page = window.Settings.Window!.View.GetLogicalDescendants().OfType<ScrollViewer>().First();
            Assert.NotEmpty(page.GetLogicalDescendants().OfType<TextBlock>());
        }
    }

    [AvaloniaFact]
    public async Task ClipboardTextIsRead()
    {
        // Text set through a window's clipboard must come back through SystemClipboard, so both
        // reach the same headless clipboard.
        await new Window().Clipboard!.SetTextAsync("deck");
        Assert.Equal("deck", await SystemClipboard.GetTextAsync());
    }

    [AvaloniaFact]
    public void AcknowledgementsWebsiteOpensTheAddress()
    {
        var bin = Directory.CreateTempSubdirectory().FullName;
        var opened = Path.Combine(bin, "opened");
        // A shell script named xdg-open writes its first argument to a file, so the address the
        // button hands to the opener can be checked without opening a browser.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        // Without the execute bit the script would not be run when found on PATH.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var owner = new Window();
        owner.Show();
        AboutView.ShowAcknowledgements(owner);
        var website = owner.OwnedWindows.Single().GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == Strings.About_Website);
        // The script's folder is put first on PATH only while the click is raised.
        With("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"), () => website.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));
        // Polls for up to five seconds for a non-empty file, because the opener runs as a separate
        // process and may finish after the click returns.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0, 5000));
        // The trailing newline comes from echo in the script.
        Assert.Equal("https://xtermjs.org\n", File.ReadAllText(opened));
    }
}
