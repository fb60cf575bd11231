using SelveLix.Foundation;
using SelveLix.Platform;
using SelveLix.Resources;
using SelveLix.Views;

using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;


namespace SelveLix;

/// <summary>
/// The application: starts the app's services and the main window, takes the commands of later
/// launches, and stops everything on quit.
/// </summary>
public sealed class App : Application
{
    public static readonly Color Accent = Color.FromRgb(0x0F, 0x6C, 0xBD);
    public static readonly Color AccentDark = Color.FromRgb(0x4C, 0xA8, 0xF0);
    public static readonly Color OnAccent = Colors.White;
    public static readonly Color OnAccentDark = Color.FromRgb(0x0B, 0x1A, 0x2A);
    public static readonly Color AccentTextDark = Color.FromRgb(0x8C, 0xC8, 0xFF);

    static bool s_quitting;

    public static new App? Current => Application.Current as App;

    /// <summary>What this launch asked for: "show", "settings PAGE", "review" or "quit".</summary>
    public static string StartCommand { get; set; } = "show";

    public static bool HasBus { get; set; }

    /// <summary>Set by --ui-testing: settings, data and caches stay below this folder.</summary>
    public static string? UiTestingRoot { get; set; }

    public static MainWindow? Window { get; private set; }

    public override void Initialize()
    {
        AppLanguage.Apply();
        Styles.Add(new FluentTheme
        {
            Palettes =
            {
                [ThemeVariant.Light] = new ColorPaletteResources { Accent = Accent },
                [ThemeVariant.Dark] = new ColorPaletteResources { Accent = AccentDark },
            },
        });
        ApplyAppearance();
    }

    public override void OnFrameworkInitializationCompleted()
    {
        base.OnFrameworkInitializationCompleted();
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop) return;
        Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Log(e.Exception);
            MessageDialog.Show(e.Exception.Message, Strings.App_UnexpectedErrorTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            e.Handled = true;
        };
        // The page's cache goes below the root too; settings and data moved there already.
        if (UiTestingRoot != null)
            Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Path.GetFullPath(Path.Combine(UiTestingRoot, "cache")));
        Core.Deck.ShellEnvironment.Prepare();
        AppIcons.Start();
        AppSettingsSync.Start();
        // A UI test is neither counted nor offered updates.
        if (UiTestingRoot == null)
        {
            AppInstallCount.Start();
            Updater.Start();
        }
        desktop.Exit += (_, _) => Stop();
        Window = new MainWindow();
        Window.Show();
        HandleCommand(StartCommand);
    }

    /// <summary>Follows the "system", "light" or "dark" preference.</summary>
    public static void ApplyAppearance()
    {
        if (Current is not { } app) return;
        app.RequestedThemeVariant = Preferences.Shared.Appearance switch
        {
            "light" => ThemeVariant.Light,
            "dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }

    /// <summary>Runs a launch's command; safe from any thread.</summary>
    public void HandleCommand(string command)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => HandleCommand(command));
            return;
        }
        if (Window is not { } window || s_quitting) return;
        var words = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case "quit": Quit(); break;
            case "review": ReviewWindow.ShowSingle(); break;
            case "settings":
                // An unknown page name opens General.
                Ui.Present(window);
                window.Settings.Open(words.Length > 1 && Enum.TryParse<SettingsSection>(words[1], true, out var section)
                    ? section : SettingsSection.General);
                break;
            default: Ui.Present(window); break;
        }
    }

    public static void Log(Exception exception) =>
        Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {exception}");

    /// <summary>
    /// Starts this program again with the same arguments once this process has ended (it owns the
    /// bus name until then), then quits.
    /// </summary>
    public static void Restart()
    {
        var args = (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Args ?? [];
        var info = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
        foreach (var argument in new[] { "-c", "while kill -0 \"$1\" 2>/dev/null; do sleep 0.1; done; shift; exec \"$@\"", "sh",
                     Environment.ProcessId.ToString(), AppInfo.ExecutablePath }.Concat(args))
            info.ArgumentList.Add(argument);
        try { Process.Start(info)?.Dispose(); }
        catch (System.ComponentModel.Win32Exception e) { Log(e); return; }
        Quit();
    }

    /// <summary>
    /// Closes the main window first, which saves the workspace and calls back here; then ends the
    /// process.
    /// </summary>
    public static void Quit()
    {
        if (Window is { IsVisible: true, IsClosingAllowed: false } window)
        {
            window.Close();
            return;
        }
        if (s_quitting) return;
        s_quitting = true;
        if (Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.Shutdown();
    }

    static void Stop()
    {
        Updater.Stop();
        AppInstallCount.Stop();
        AppSettingsSync.Stop();
    }
}
