/*
 * Runs one update from offer to restart in a single shared window whose content changes in place.
 * The window first shows the offer buttons, then download progress with Cancel, then Later or
 * Install, then progress while the package tool runs. _cancel marks that a download has begun, and
 * _file holds the downloaded package, which is deleted when the window closes. _installing blocks
 * closing while the package tool runs. Any failure closes the window and reports the error in a
 * message dialog.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SelveLix.Core;
using SelveLix.Core.Updates;
using SelveLix.Foundation;
using SelveLix.Platform;
using SelveLix.Resources;

namespace SelveLix.Views;

/// <summary>
/// Offers a newer version (What's new, Later, Update now), then downloads and checks its package with
/// progress and Cancel, and offers to install it and restart.
/// </summary>
public sealed class UpdateWindow : Window
{
    static UpdateWindow? s_shared;

    readonly UpdateFeed _feed;
    readonly TextBlock _text = new() { TextWrapping = TextWrapping.Wrap };
    readonly ScrollViewer _notes = new() { MaxHeight = 220 };
    readonly ProgressBar _progress = new() { Maximum = 1, IsVisible = false };
    readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
    readonly TextBlock _heading = new() { FontSize = 20, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    CancellationTokenSource? _cancel;
    string? _file;
    bool _installing, _closed;

    /// <summary>Shows the offer, or with install goes straight to the update; an open window is reused.</summary>
    public static void ShowSingle(UpdateFeed feed, bool install)
    {
        s_shared ??= new UpdateWindow(feed);
        Ui.Present(s_shared);
        // With install set, the download starts at once, even in a window that is already open. A
        // second call while a download runs does nothing, because Update returns early.
        if (install) s_shared.Update();
    }

    UpdateWindow(UpdateFeed feed)
    {
        _feed = feed;
        Ui.PrepareDialog(this, Strings.Update_WindowTitle, 480);
        _text.Text = string.Format(feed.Critical ? Strings.Update_CriticalText : Strings.Update_Text, feed.Version, AppInfo.DisplayVersion);
        _notes.Content = new SelectableTextBlock { Text = feed.Notes, TextWrapping = TextWrapping.Wrap };
        _notes.IsVisible = feed.Notes.Length > 0;
        Buttons((Strings.Update_WhatsNew, () => FileManager.Open(AppInfo.WebPage("whats-new"))), (Strings.Update_Later, Close), (Strings.Update_Now, Update));
        _heading.Text = string.Format(feed.Critical ? Strings.Update_CriticalTitle : Strings.Update_Title, feed.Version);
        Content = new StackPanel { Margin = new Thickness(24), Spacing = 8, Children = { _heading, _text, _notes, _progress, _buttons } };
        // The package tool can't be stopped halfway, so the window stays open while it runs.
        Closing += (_, e) => { e.Cancel = _installing; if (!_installing) _cancel?.Cancel(); };
        Closed += (_, _) =>
        {
            _closed = true;
            s_shared = null;
            if (_file != null) File.Delete(_file);
        };
    }

    /// <summary>Replaces the buttons; the last one is the accented default.</summary>
    void Buttons(params (string Text, Action Click)[] buttons)
    {
        _buttons.Children.Clear();
        foreach (var (text, click) in buttons) _buttons.Children.Add(Ui.Button(text, click));
        _buttons.Children[^1].Classes.Add("accent");
    }

    async void Update()
    {
        // Only the first call starts a download, because _cancel stays set afterwards and later
        // calls return here.
        if (_cancel != null) return;
        var cancel = _cancel = new CancellationTokenSource();
        Title = _heading.Text = Strings.Update_ProgressTitle;
        _notes.IsVisible = false;
        _progress.IsVisible = _progress.IsIndeterminate = true;
        _text.Text = Strings.Update_Preparing;
        // The single Cancel button cancels this token, and so does closing the window, through the
        // Closing handler.
        Buttons((Strings.Update_Cancel, cancel.Cancel));
        try
        {
            // The update goes to the general error path when this system has no known package
            // format or the feed offers no package for it.
            if (SystemPackage.Current() is not { } format || !_feed.Packages.TryGetValue(format, out var package))
                throw new NotSupportedException("The update has no package for this system.");
            var progress = new Progress<double>(done =>
            {
                // Progress posts its reports to the UI thread, so some may run after the download
                // returns. Once _file is set those reports are ignored, which keeps the install
                // text in place.
                if (_file != null) return;
                _progress.IsIndeterminate = false;
                _progress.Value = done;
                // For example, a report of 0.427 shows 42, because the fraction is truncated to a
                // whole percent.
                _text.Text = string.Format(Strings.Update_Downloading, (int)(done * 100));
            });
            _file = await UpdateClient.DownloadAsync(Updater.Http, package, Path.Combine(AppInfo.CacheFolder, "updates"), progress, cancel.Token);
            _progress.IsVisible = false;
            _heading.Text = Strings.Update_InstallTitle;
            _text.Text = string.Format(Strings.Update_InstallText, _feed.Version);
            Buttons((Strings.Update_Later, Close), (Strings.Update_Install, () => Install(format)));
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // The token was cancelled either by the button or by closing, and the window is closed
            // here only if closing did not cause the cancellation.
            if (!_closed) Close();
        }
        catch (Exception error) { await Fail(error); }
    }

    /// <summary>Hands the checked package to the system's package tool, then restarts into the new version.</summary>
    async void Install(PackageFormat format)
    {
        // _installing is set before the tool starts, so the Closing handler refuses to close while
        // the tool runs.
        _installing = true;
        _buttons.IsEnabled = false;
        _progress.IsVisible = _progress.IsIndeterminate = true;
        _text.Text = Strings.Update_Installing;
        // The tool runs on a worker thread so the window keeps drawing its progress bar.
        try { await Task.Run(() => SystemPackage.Install(Updater.Run, format, _file!, Environment.IsPrivilegedProcess)); }
        catch (Exception error)
        {
            _installing = false;
            await Fail(error);
            return;
        }
        // _installing is cleared before Close, because otherwise the Closing handler would cancel
        // the close.
        _installing = false;
        App.Restart();
        Close();
    }

    async Task Fail(Exception error)
    {
        // The window closes before the dialog appears, and the task finishes only when the dialog
        // is dismissed.
        if (!_closed) Close();
        await MessageDialog.Show(string.Format(Strings.Update_FailedText, error.Message), Strings.Update_FailedTitle,
            MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
