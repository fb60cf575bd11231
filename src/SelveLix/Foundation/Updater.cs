using System.Diagnostics;
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Threading;
using SelveLix.Core;
using SelveLix.Core.Reviews;
using SelveLix.Core.Updates;
using SelveLix.Resources;
using SelveLix.Views;

namespace SelveLix.Foundation;

/// <summary>
/// Checks the update feed (at start and once a day while CheckForUpdates is on, or when asked),
/// shows the result in the app menu and Settings, and offers the newer version.
/// </summary>
public sealed class Updater
{
    static Updater? s_shared;
    static bool s_decided;

    /// <summary>No timeout of its own: a check has 30 seconds, a download runs until cancelled.</summary>
    internal static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    DispatcherTimer? _daily;
    Task<UpdateCheckResult>? _running;
    UpdateCheckResult? _last;
    TextBlock? _label;
    Button? _checkNow, _updateNow;

    /// <summary>Null where this program does not update itself: BELSAREL_NO_UPDATE_CHECK set (not "0"), or UI testing.</summary>
    public static Updater? Shared
    {
        get
        {
            if (s_decided) return s_shared;
            s_decided = true;
            var value = Environment.GetEnvironmentVariable("BELSAREL_NO_UPDATE_CHECK");
            if (!(value is { Length: > 0 } && value != "0") && App.UiTestingRoot == null) s_shared = new Updater();
            return s_shared;
        }
    }

    public static Uri FeedAddress => new(InstallationId.ServiceAddress, "updates/" + AppInfo.UpdateFeed + ".json");

    /// <summary>The feed of a newer version, once a check found one.</summary>
    public UpdateFeed? Available => _last?.Status == UpdateStatus.Available ? _last.Feed : null;

    public string MenuTitle => Available is { } feed ? string.Format(Strings.Update_MenuAvailable, feed.Version) : Strings.Update_MenuCheck;

    /// <summary>Checks now and then daily; each check runs only while CheckForUpdates is on.</summary>
    public static void Start()
    {
        if (Shared is not { } updater || updater._daily != null) return;
        updater._daily = new DispatcherTimer { Interval = TimeSpan.FromDays(1) };
        updater._daily.Tick += (_, _) => updater.Automatic();
        updater._daily.Start();
        updater.Automatic();
    }

    public static void Stop()
    {
        s_shared?._daily?.Stop();
        if (s_shared != null) s_shared._daily = null;
    }

    async void Automatic()
    {
        if (!Preferences.Shared.CheckForUpdates) return;
        // A critical update is offered at once; any other waits in the menu and in Settings.
        if (await Check() is { Status: UpdateStatus.Available, Feed: { Critical: true } feed }) UpdateWindow.ShowSingle(feed, false);
    }

    /// <summary>Checks, then tells the result: up to date, the offer of the update, or why it failed.</summary>
    public async void CheckFromMenu()
    {
        var result = await Check();
        if (result.Status == UpdateStatus.Available) UpdateWindow.ShowSingle(result.Feed!, false);
        else if (result.Status == UpdateStatus.UpToDate)
            await MessageDialog.Show(string.Format(Strings.Update_UpToDateText, AppInfo.DisplayVersion, result.Feed!.Version),
                Strings.Update_UpToDateTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        else
            await MessageDialog.Show(ErrorText(result), Strings.Update_CheckFailedTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>Writes the status into Settings' row label; Check now checks, Update now shows only with an update.</summary>
    public void AttachSettings(TextBlock label, Button check, Button now)
    {
        (_label, _checkNow, _updateNow) = (label, check, now);
        check.Click += (_, _) => _ = Check();
        now.Click += (_, _) => { if (Available is { } feed) UpdateWindow.ShowSingle(feed, true); };
        ShowStatus();
    }

    /// <summary>One check at a time: a caller during a check shares it.</summary>
    Task<UpdateCheckResult> Check()
    {
        if (_running is { IsCompleted: false }) return _running;
        _running = Run();
        ShowStatus();
        return _running;

        async Task<UpdateCheckResult> Run()
        {
            var result = await UpdateClient.CheckAsync(Http, FeedAddress, AppInfo.Version, CancellationToken.None);
            _last = result;
            Dispatcher.UIThread.Post(ShowStatus);
            return result;
        }
    }

    void ShowStatus()
    {
        if (_label == null) return;
        var checking = _running is { IsCompleted: false };
        _checkNow!.IsEnabled = !checking;
        _updateNow!.IsVisible = !checking && Available != null;
        if (checking) _label.Text = Strings.Update_Checking;
        else if (_last is { } result)
            _label.Text = result.Status switch
            {
                UpdateStatus.UpToDate => string.Format(Strings.Update_UpToDate, AppInfo.DisplayVersion),
                UpdateStatus.Available => string.Format(Strings.Update_Available, result.Feed!.Version, AppInfo.DisplayVersion),
                _ => ErrorText(result),
            };
    }

    static string ErrorText(UpdateCheckResult result) =>
        result.Status == UpdateStatus.Offline ? Strings.Update_ErrorOffline : string.Format(Strings.Update_ErrorServer, result.Error);

    /// <summary>Runs a program and gives its exit code with its error output (or, without any, its output).</summary>
    internal static (int, string) Run(string program, IReadOnlyList<string> arguments)
    {
        var start = new ProcessStartInfo(program) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, error.Trim().Length > 0 ? error : output.Result);
    }
}
