/*
 * Hosts a terminal deck page inside a native web view and relays JSON messages between that page
 * and the host: Receive handles each message the page posts, on the UI thread, and Send answers by
 * calling window.deckReceive in the page. Above the web view sits a bar of workspace tabs, an
 * orientation toggle, settings and an application menu; these forward workspaceCommand messages,
 * and a workspaces message from the page rebuilds the tabs. A start message goes through
 * PrepareStart, which may resolve a saved session before Start launches a PaneConnection; several
 * dictionaries keyed by pane id or paneKey track each pane's profile, directory and session
 * identity. A short one-shot timer flushes the layout to WorkspaceStore, a two-second timer
 * refreshes session metadata and shell folders, and closing asks the page for a last snapshot
 * before flushing and quitting. Nothing is sent before the page reports ready or after the window
 * has closed.
 */
using System.ComponentModel;
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using SelveLix.Core.Deck;
using SelveLix.Foundation;
using SelveLix.Platform;
using SelveLix.Resources;
using SelveLix.Terminal;

namespace SelveLix.Views;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Holds one Border per workspace, replaced as a whole by ShowWorkspaces; a tab's position in
    /// Children equals the index its handlers send back.
    /// </summary>
    private readonly StackPanel _workspaceTabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
    /// <summary>
    /// The horizontal bar is hidden and vertical scrolling is disabled; the wheel handler set in
    /// BuildBar scrolls it sideways, and ShowWorkspaces scrolls the selected tab into view. It is
    /// not focusable, so it takes no keyboard focus itself.
    /// </summary>
    private readonly ScrollViewer _workspaceScroll = new ScrollViewer
    {
        HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
        VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        Focusable = false
    };
    /// <summary>
    /// Assigned in BuildBar, which the constructor calls before anything reads these fields; the
    /// null-forgiving initialisers depend on that order.
    /// </summary>
    private Button _orientation = null!;
    private Button _more = null!;
    /// <summary>
    /// Mirrors the last state passed to ShowOrientation.
    /// </summary>
    private bool _verticalTabs;
    private const string GlyphWorkspace = "\uF4CC";
    private const string GlyphPanelLeft = "\uE8B1";
    private const string GlyphPanelBottom = "\uE8AC";

    /// <summary>
    /// Builds the top bar: workspace tabs scroll on the left with the add button docked to their
    /// right, and the orientation, settings and menu buttons dock at the far right, all above a
    /// one-pixel divider. A DockPanel gives its last child the remaining space, so docked items are
    /// added first in each panel: add before the scroll viewer, actions before tabs, underline
    /// before chrome.
    /// </summary>
    private Control BuildBar()
    {
        _workspaceScroll.Content = _workspaceTabs;
        AutomationProperties.SetName(_workspaceTabs, Strings.Web_WorkspaceTabs);
        // Bar buttons keep no workspace state; they forward a command through WorkspaceCommand,
        // which drops it until the page is ready.
        var add = Ui.GlyphButton(Icons.Add, Strings.Web_NewWorkspace, () => WorkspaceCommand("add"));
        ToolTip.SetTip(add, Strings.Web_NewWorkspaceShortcut);
        _orientation = Ui.GlyphButton(GlyphPanelLeft, Strings.Web_MoveTabsLeft,
            () => WorkspaceCommand("orientation"));
        var settings = Ui.GlyphButton(Icons.Settings, Strings.Web_Settings,
            () => Settings.Open());
        // The menu button's own action is empty; the Click handler added next builds a fresh
        // AppMenu on every click, so item titles and enabled states match the current updater
        // state.
        _more = Ui.GlyphButton(Icons.More, "Deck", () => { });
        _more.Click += (_, _) => MenuPlacement.ShowDropDown(AppMenu(), _more);
        // Sets the horizontal-tab icon and tooltip; a later workspaces message carrying a boolean
        // vertical flag replaces them.
        ShowOrientation(false);
        var tabs = new DockPanel();
        DockPanel.SetDock(add, Dock.Right);
        add.Margin = new Thickness(2, 0, 0, 0);
        tabs.Children.Add(add);
        tabs.Children.Add(_workspaceScroll);
        // Left alignment keeps a short tab strip against the left edge instead of spreading over
        // the fill area.
        _workspaceScroll.HorizontalAlignment = HorizontalAlignment.Left;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(_orientation);
        actions.Children.Add(settings);
        actions.Children.Add(_more);
        var chrome = new DockPanel { Margin = new Thickness(6, 6, 6, 0) };
        DockPanel.SetDock(actions, Dock.Right);
        chrome.Children.Add(actions);
        chrome.Children.Add(tabs);
        var underline = new Border { Height = 1 };
        Palette.Brush(underline, Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
        var bar = new DockPanel();
        DockPanel.SetDock(underline, Dock.Bottom);
        bar.Children.Add(underline);
        bar.Children.Add(chrome);
        _workspaceScroll.PointerWheelChanged += (_, e) =>
        {
            // Turns vertical wheel movement into horizontal scrolling at 40 pixels per wheel unit,
            // with wheel down (negative Delta.Y) moving right. Example: offset 100 and Delta.Y -1
            // give 140; offset 20 and Delta.Y 1 give max(0, -20) = 0. Marking the event handled
            // keeps it from reaching parent controls.
            _workspaceScroll.Offset = new Avalonia.Vector(Math.Max(0, _workspaceScroll.Offset.X - e.Delta.Y * 40), 0);
            e.Handled = true;
        };
        return bar;
    }

    /// <summary>
    /// Shows the toggle for the state the tabs are in: horizontal tabs show the left-panel glyph
    /// with the move-left title, vertical tabs show the bottom-panel glyph turned 180 degrees with
    /// the move-top title. Rotation is about the icon's centre so it stays in place.
    /// </summary>
    private void ShowOrientation(bool vertical)
    {
        _verticalTabs = vertical;
        var title = vertical ? Strings.Web_MoveTabsTop : Strings.Web_MoveTabsLeft;
        var icon = Ui.Icon(vertical ? GlyphPanelBottom : GlyphPanelLeft, 16);
        icon.RenderTransformOrigin = RelativePoint.Center;
        icon.RenderTransform = vertical ? new RotateTransform(180) : null;
        _orientation.Content = icon;
        ToolTip.SetTip(_orientation, title);
        AutomationProperties.SetName(_orientation, title);
    }

    /// <summary>
    /// Rebuilds every tab from a workspaces message: items is an array of names (JSON null entries
    /// become empty names) and current is the selected index. A missing key or a wrongly typed
    /// value throws; Receive catches those exception types, but sends no error because no pane id
    /// has been read yet.
    /// </summary>
    private void ShowWorkspaces(JsonElement message)
    {
        var items = message.GetProperty("items").EnumerateArray()
            .Select(item => item.GetString() ?? "").ToList();
        var current = message.GetProperty("current").GetInt32();
        // vertical is optional, and only a JSON true or false changes the toggle; any other value
        // leaves it as it was.
        if (message.TryGetProperty("vertical", out var vertical) &&
            vertical.ValueKind is JsonValueKind.True or JsonValueKind.False)
            ShowOrientation(vertical.GetBoolean());
        // After clearing, the tab count equals items.Count, so the bounds check below rejects a
        // current of -1 or one past the last tab.
        _workspaceTabs.Children.Clear();
        for (var index = 0; index < items.Count; index++)
            _workspaceTabs.Children.Add(WorkspaceTab(index, items[index], index == current));
        // Posted at Loaded priority so the new tab has been laid out before it is scrolled into
        // view.
        if (current >= 0 && current < _workspaceTabs.Children.Count)
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => _workspaceTabs.Children[current].BringIntoView(),
                Avalonia.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Builds one tab: a name button and a separate close button inside a Border that carries the
    /// selected background. Every handler captures index, so a tab sends the position it had when
    /// built; ShowWorkspaces replaces all tabs on each workspaces message.
    /// </summary>
    private Control WorkspaceTab(int index, string name, bool selected)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var icon = Ui.Icon(GlyphWorkspace, 16);
        icon.Opacity = .8;
        content.Children.Add(icon);
        // Long names are cut at 180 pixels with an ellipsis; the full name stays in the tooltip
        // and the automation name set below. The selected tab's name is semibold.
        content.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 180,
            TextTrimming = TextTrimming.CharacterEllipsis, FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal });
        var button = new Button
        {
            Content = content,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 6, 4, 6),
            CornerRadius = new CornerRadius(6, 6, 0, 0),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        AutomationProperties.SetName(button, name);
        ToolTip.SetTip(button, name);
        button.Click += (_, _) => WorkspaceCommand("select", index);
        // Double tapping asks the page to rename the workspace; marking it handled keeps the
        // gesture from reaching parent controls.
        button.DoubleTapped += (_, e) => { WorkspaceCommand("rename", index); e.Handled = true; };
        var menu = new ContextMenu();
        menu.Items.Add(MenuItem(Strings.Web_RenameWorkspace, () => WorkspaceCommand("rename", index)));
        menu.Items.Add(MenuItem(Strings.Web_CloseWorkspace, () => WorkspaceCommand("close", index)));
        // The menu reports opening and closing so the keyboard stays with the window while it is
        // open and returns to the terminal afterwards.
        menu.Opened += (_, _) => OwnMenuOpened();
        menu.Closed += (_, _) => OwnMenuClosed();
        button.ContextRequested += (_, e) => { MenuPlacement.OpenContext(menu, button, e); e.Handled = true; };
        var close = new Button
        {
            Content = Ui.Icon(Icons.Dismiss, 11),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(5),
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0)
        };
        ToolTip.SetTip(close, Strings.Web_CloseWorkspace);
        AutomationProperties.SetName(close, Strings.Web_CloseWorkspace);
        close.Click += (_, _) => WorkspaceCommand("close", index);
        // Middle-clicking the name button closes the workspace, like the close button and the
        // context menu entry.
        button.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(button).Properties.IsMiddleButtonPressed)
            {
                WorkspaceCommand("close", index);
                e.Handled = true;
            }
        };
        var tab = new Border
        {
            CornerRadius = new CornerRadius(6, 6, 0, 0),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { button, close } }
        };
        // Only the selected tab gets a themed background; the others have none, so the bar shows
        // through.
        if (selected) Palette.Brush(tab, Border.BackgroundProperty, "SubtleFillColorSecondaryBrush");
        return tab;
    }

    /// <summary>
    /// Creates a menu item that runs action when clicked; enabled false shows it disabled.
    /// </summary>
    private static MenuItem MenuItem(string title, Action action, bool enabled = true)
    {
        var item = new MenuItem { Header = title, IsEnabled = enabled };
        item.Click += (_, _) => action();
        return item;
    }

    private MenuFlyout AppMenu()
    {
        var menu = new MenuFlyout();
        menu.Items.Add(MenuItem(Strings.Tray_Settings, () => Settings.Open()));
        menu.Items.Add(new Separator());
        // The update entry is disabled when Updater.Shared is null, and its title then falls back
        // to the plain check text.
        menu.Items.Add(MenuItem(Updater.Shared?.MenuTitle ?? Strings.Update_MenuCheck,
            () => Updater.Shared?.CheckFromMenu(), Updater.Shared != null));
        menu.Items.Add(MenuItem(ReviewWindow.CommandTitle, ReviewWindow.ShowSingle, !ReviewWindow.IsSent));
        menu.Items.Add(MenuItem(Strings.Ideas_Suggest,
            () => FileManager.Open(AppInstallCount.IdeaAddress.OriginalString)));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem(Strings.Help_Website, () => FileManager.Open(AppInfo.WebPage("help"))));
        menu.Items.Add(MenuItem(Strings.Main_ContactSupport, () => FileManager.Open(AppInfo.SupportMail)));
        menu.Items.Add(MenuItem(Strings.Tray_About, AboutWindow.ShowSingle));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem(Strings.Tray_Quit, App.Quit));
        menu.Opened += (_, _) => OwnMenuOpened();
        menu.Closed += (_, _) => OwnMenuClosed();
        return menu;
    }

    /// <summary>
    /// Forwards a bar or tab command to the page, with index -1 for commands tied to no tab, such
    /// as add and orientation. Focus goes back to the terminal first so the keyboard does not stay
    /// on the clicked button.
    /// </summary>
    private void WorkspaceCommand(string command, int index = -1)
    {
        if (!_ready || _closing) return;
        FocusTerminal();
        Send(new { type = "workspaceCommand", command, index });
    }

    /// <summary>
    /// Forgets the current cloud listing: cancels a page fetch in flight, clears the request id and
    /// next cursor, and empties the link map. From then on OpenCloudSession rejects every id until
    /// a new listing fills the map.
    /// </summary>
    private void ResetCloudPicker()
    {
        _cloudListing?.Cancel();
        _cloudListing = null;
        _cloudRequestId = _cloudNext = null;
        _cloudLinks.Clear();
    }

    /// <summary>
    /// Serves one page of cloud sessions to the page's picker. A request without a cursor starts a
    /// new listing and becomes the current one; a request with a cursor is served only if it
    /// continues the current request at exactly the cursor last sent and no page is loading, so
    /// pages arrive in order and none repeats. Request ids must be hyphenated GUIDs.
    /// </summary>
    private async Task ListCloudSessions(string? requestId, string? cursor)
    {
        if (!Guid.TryParseExact(requestId, "D", out _)) return;
        if (string.IsNullOrEmpty(cursor))
        {
            ResetCloudPicker();
            _cloudRequestId = requestId;
            cursor = null;
        }
        else if (requestId != _cloudRequestId || cursor != _cloudNext || _cloudListing != null) return;
        // Linked to _lifetime so closing the window cancels the fetch; ResetCloudPicker cancels it
        // through _cloudListing. The source is disposed when the method ends, after the finally
        // block has run.
        using var listing = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _cloudListing = listing;
        try
        {
            await Task.Run(() => ShellEnvironment.SearchPath, listing.Token);
            var page = await Task.Run(() => CodexCloud.ListAsync(cursor, listing.Token), listing.Token);
            // A listing cancelled by a reset, a new first-page request or the window closing sends
            // nothing, so a stale page never reaches the picker.
            if (listing.IsCancellationRequested) return;
            // Links build up across pages so OpenCloudSession can open any session shown so far; a
            // repeated id keeps its latest URL.
            foreach (var session in page.Sessions) _cloudLinks[session.Id] = session.Url;
            // A next cursor equal to the one just used counts as the end. Example: a request with
            // cursor "abc" that returns NextCursor "abc" stores null, so the picker cannot ask for
            // the same page again and again.
            _cloudNext = page.NextCursor == cursor ? null : page.NextCursor;
            Send(new { type = "cloudSessionList", requestId, sessions = page.Sessions, nextCursor = _cloudNext });
        }
        catch (OperationCanceledException) when (listing.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // A failure answers with an empty page and the error text and keeps _cloudNext, so the
            // picker can ask again with the same cursor; after a reset the error is not sent.
            if (!listing.IsCancellationRequested)
                Send(new { type = "cloudSessionList", requestId, sessions = Array.Empty<CloudSession>(), nextCursor = _cloudNext, message = error.Message });
        }
        finally
        {
            // Clears the slot only if it still holds this listing, since a reset followed by a new
            // request may already have stored another source.
            if (ReferenceEquals(listing, _cloudListing)) _cloudListing = null;
        }
    }

    /// <summary>
    /// Opens a session only if its id belongs to the current listing; an id from an earlier or
    /// cancelled listing, or any null argument, gives the refresh error instead. The page gets a
    /// result message either way, with message null on success.
    /// </summary>
    private void OpenCloudSession(string? requestId, string? id)
    {
        string? error = null;
        if (requestId == null || requestId != _cloudRequestId || id == null || !_cloudLinks.TryGetValue(id, out var url))
            error = Strings.Error_CloudRefresh;
        else FileManager.Open(url.AbsoluteUri);
        Send(new { type = "openCloudSessionResult", requestId, id, message = error });
    }
}

partial class MainWindow
{
    internal SettingsPanel Settings { get; }

    /// <summary>
    /// Maps session ids from the current cloud listing to their URLs, with ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, Uri> _cloudLinks = new(StringComparer.Ordinal);
    /// <summary>
    /// Identify the current cloud listing and the cursor its next page must use; both are null
    /// after a reset.
    /// </summary>
    private string? _cloudRequestId, _cloudNext;
    /// <summary>
    /// Set while a page fetch runs; ListCloudSessions refuses a continuation while it is set.
    /// </summary>
    private CancellationTokenSource? _cloudListing;
    private readonly NativeWebView _web;
    private readonly Border _webHolder;
    /// <summary>
    /// Running terminal connections keyed by the page's pane id; an id sits in _pendingStarts while
    /// PrepareStart works and enters this map inside Start.
    /// </summary>
    private readonly Dictionary<string, PaneConnection> _panes = new();
    private readonly WorkspaceStore _state;
    /// <summary>
    /// The exact URI last navigated to; NavigationStarted cancels navigation to any other URI.
    /// </summary>
    private Uri? _page;
    /// <summary>
    /// _ready is true from the page's ready message until the next navigation, web process end or
    /// window close; _closing is set once the window has closed. Send and most handlers check both.
    /// </summary>
    private bool _ready, _closing;
    /// <summary>
    /// Every 300 ms while the window is open, hands the keyboard to the page if MayGiveKeyboard
    /// allows.
    /// </summary>
    private readonly DispatcherTimer _keyboardWatch = new() { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// Time of a pointer press not yet released; MayGiveKeyboard holds the keyboard back for two
    /// seconds after it.
    /// </summary>
    private DateTime? _pointerDownAt;
    private bool _ownMenuOpen;
    /// <summary>
    /// What is known of each running pane (profile, directory, session), keyed by pane id.
    /// </summary>
    private readonly Dictionary<string, PaneInfo> _paneInfo = new();
    /// <summary>
    /// Panes with a known session id keyed by paneKey, the key stored in the saved layout;
    /// SaveLayout writes these into the layout.
    /// </summary>
    private readonly Dictionary<string, PaneInfo> _identities = new();
    /// <summary>
    /// For "chatgpt-" panes whose full session id is unknown, the id prefix and name the page
    /// reported; _nextLookup spaces out retries and _lookingUp allows one lookup per pane at a
    /// time.
    /// </summary>
    private readonly Dictionary<string, (string Prefix, string? Name)> _pendingCodex = new();
    private readonly HashSet<string> _lookingUp = new();
    private readonly Dictionary<string, DateTime> _nextLookup = new();
    private readonly Dictionary<string, CancellationTokenSource> _pendingStarts = new();
    /// <summary>
    /// Last working folder sent to the page for each shell pane, so only changes are sent.
    /// </summary>
    private readonly Dictionary<string, string> _shellFolders = new();
    /// <summary>
    /// Cancelled in ReleasePersistence when the window closes, which cancels every background
    /// listing linked to it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Delays a flush by 180 ms from the first change, so saves arriving in that window are written
    /// together.
    /// </summary>
    private readonly DispatcherTimer _saveTimer = new() { Interval = TimeSpan.FromMilliseconds(180) };
    private readonly DispatcherTimer _metadataTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// The last metadata refresh; the metadata timer starts a new one only after it completes.
    /// </summary>
    private Task _claudeRefresh = Task.CompletedTask;
    /// <summary>
    /// Completed when the page answers the closing request with a closingWorkspace message;
    /// BeforeClose waits up to two seconds for it.
    /// </summary>
    private TaskCompletionSource? _closingSnapshot;
    /// <summary>
    /// _finalizing lets BeforeClose run its save once and stops the timer from starting refreshes;
    /// _allowClose lets the final Close go through.
    /// </summary>
    private bool _finalizing, _allowClose;

    /// <summary>
    /// Started is the UTC launch time handed to ClaudeSessions.GetActive; RefreshClaudeMetadata
    /// relies on record value equality to detect changes.
    /// </summary>
    private sealed record PaneInfo(string PaneKey, string Profile, string Directory, string? SessionId, string? SessionName, DateTime Started);

    /// <summary>
    /// Builds the window from the saved size and state, sets up the web view so it stays on the
    /// local page and talks only through messages, places the bar above the web view and wires
    /// keyboard, theme, preference and lifetime events. The page loads only after Opened.
    /// </summary>
    public MainWindow()
    {
        Ui.Prepare(this);
        Title = "Deck";
        var pref = Preferences.Shared;
        // Saved sizes are clamped to the minimums set below and to an upper bound. Example: a
        // stored width of 200 opens at 400.
        Width = Math.Clamp(pref.WindowWidth, 400, 4000);
        Height = Math.Clamp(pref.WindowHeight, 380, 3000);
        MinWidth = 400;
        MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (pref.WindowMaximized) WindowState = WindowState.Maximized;
        _state = new WorkspaceStore(Path.Combine(AppInfo.LocalDataFolder, "Workspaces"));
        _web = new NativeWebView { AdapterPreference = [WebViewAdapterType.WebKitGtk] };
        _web.EnvironmentRequested += (_, e) =>
        {
            // Developer tools stay off; with the GTK adapter the page's data and cache live in the
            // application's folders and the user agent names the app and its version.
            e.EnableDevTools = false;
            if (e is GtkWebViewEnvironmentRequestedEventArgs gtk)
            {
                gtk.BaseDataDirectory = Path.Combine(AppInfo.LocalDataFolder, "WebView");
                gtk.BaseCacheDirectory = Path.Combine(AppInfo.CacheFolder, "WebView");
                gtk.ApplicationNameForUserAgent = "SelveLix/" + AppInfo.Version;
            }
        };
        _web.NavigationStarted += (_, e) =>
        {
            // Any navigation except to the exact page URI, including links inside the page, is
            // cancelled. An allowed navigation reloads the page, so the old page's panes are
            // closed and messages are dropped until the new page says ready.
            if (_page == null || e.Request == null || !string.Equals(
                e.Request.AbsoluteUri, _page.AbsoluteUri, StringComparison.Ordinal))
            {
                e.Cancel = true;
                return;
            }
            _ready = false;
            ClosePanes();
        };
        // New window requests are marked handled so the page opens no other views.
        _web.NewWindowRequested += (_, e) => e.Handled = true;
        _web.WebMessageReceived += (_, e) =>
        {
            var body = e.Body;
            // Each body is posted to the UI dispatcher, so Receive and the pane dictionaries run
            // on the UI thread in arrival order.
            if (body != null) Avalonia.Threading.Dispatcher.UIThread.Post(() => Receive(body));
        };
        // When the web content process ends, DisplayStopped runs on the UI thread to drop the
        // panes and reload the page.
        _web.AdapterCreated += (_, e) => WebProcess.OnTerminated(e.TryGetPlatformHandle(), () =>
            Avalonia.Threading.Dispatcher.UIThread.Post(DisplayStopped));
        _webHolder = new Border { Child = _web };
        Settings = new SettingsPanel(this);

        var root = new DockPanel();
        var bar = BuildBar();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(_webHolder);
        Content = root;
        ApplyBackground();
        // On a theme change the background is repainted and the page is told the new theme.
        ActualThemeVariantChanged += (_, _) => { ApplyBackground(); Send(new { type = "theme", theme = PageTheme }); };
        pref.PropertyChanged += PreferenceChanged;
        KeyDown += (_, e) =>
        {
            // KeyModifiers must equal Control exactly, so Ctrl+Shift+comma and similar do not open
            // settings.
            if (e.Key == Key.OemComma && e.KeyModifiers == KeyModifiers.Control) { Settings.Open(); e.Handled = true; }
        };
        // These tunnel handlers run before any child sees the event, even a handled one. Escape or
        // any press tells the page it lost the keyboard; the press time is kept until release so
        // the keyboard watch does not take focus back during the press.
        AddHandler(KeyDownEvent, (_, e) => { if (e.Key == Key.Escape) PageLostKeyboard(); }, RoutingStrategies.Tunnel, true);
        AddHandler(PointerPressedEvent, (_, _) => { _pointerDownAt = DateTime.UtcNow; PageLostKeyboard(); }, RoutingStrategies.Tunnel, true);
        AddHandler(PointerReleasedEvent, (_, _) => _pointerDownAt = null, RoutingStrategies.Tunnel, true);
        Activated += (_, _) => KeyboardToPage();
        _keyboardWatch.Tick += (_, _) =>
        {
            // If the focus helper reports it cannot work, the watch stops for good.
            if (X11Focus.Unavailable) { _keyboardWatch.Stop(); return; }
            if (MayGiveKeyboard) X11Focus.ToPageFromWindow(this);
        };
        Opened += (_, _) => _keyboardWatch.Start();
        Opened += (_, _) => Navigate();
        // Persistence timers get their handlers here, but the metadata timer starts only when the
        // page is ready.
        InitializePersistence();
        Closing += BeforeClose;
        Closed += (_, _) =>
        {
            // Marks closing first so late callbacks do nothing, stops timers, closes settings and
            // unhooks the shared preferences from this window, then disposes panes and cancels
            // background work.
            _closing = true;
            _keyboardWatch.Stop();
            Settings.Close();
            pref.PropertyChanged -= PreferenceChanged;
            _ready = false;
            ClosePanes();
            ReleasePersistence();
        };
    }

    internal void FocusTerminal()
    {
        // Focuses the web view control, then asks for keyboard focus to move into the page.
        _web.Focus();
        KeyboardToPage();
    }

    /// <summary>
    /// The keyboard may go to the page only while the window is open, none of its own menus is
    /// open, and no press is in progress or the press began over two seconds ago. Example: a press
    /// at t=0 that is never released blocks the keyboard until just after t=2s.
    /// </summary>
    private bool MayGiveKeyboard => !_closing &&
        !_ownMenuOpen &&
        (_pointerDownAt == null || DateTime.UtcNow - _pointerDownAt.Value > TimeSpan.FromSeconds(2));

    // An opening popup must own the keyboard, or the arrow and Enter keys reach the terminal underneath it.
    private void OwnMenuOpened()
    {
        _ownMenuOpen = true;
        X11Focus.ToWindow(this);
    }

    private void OwnMenuClosed()
    {
        // The flag is cleared before FocusTerminal so the MayGiveKeyboard check passes.
        _ownMenuOpen = false;
        FocusTerminal();
    }

    private void KeyboardToPage()
    {
        // Posted at Background priority so it runs after pending input and layout; MayGiveKeyboard
        // is read when it runs, not when it is posted.
        Avalonia.Threading.Dispatcher.UIThread.Post(
            () => { if (MayGiveKeyboard) X11Focus.ToPage(this); },
            Avalonia.Threading.DispatcherPriority.Background);
    }

    private void PageLostKeyboard()
    {
        if (!_ready || _closing) return;
        // Fires a blur event in the page so the terminal stops acting as if focused.
        _web.InvokeScript("window.dispatchEvent(new Event('blur'))");
    }

    private string PageTheme => ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark ? "dark" : "light";

    private void ApplyBackground()
    {
        // Dark uses RGB 32,32,32 and light uses 243,243,243.
        var color = PageTheme == "dark" ? Avalonia.Media.Color.FromRgb(32, 32, 32) : Avalonia.Media.Color.FromRgb(243, 243, 243);
        Background = new SolidColorBrush(color);
        // A native WebView can show the moment before the page paints as a white or black field outside the terminal.
        // Give both the transparent native control and its host the application colour for that brief first frame.
        _webHolder.Background = Background;
        _web.Background = Background;
    }

    /// <summary>
    /// Loads the bundled page from the application folder; if the file is missing an error is shown
    /// and the window closes, which runs BeforeClose. _page is set before navigating so
    /// NavigationStarted accepts exactly this URI.
    /// </summary>
    private void Navigate()
    {
        var page = Path.Combine(AppContext.BaseDirectory, "UI", "index.html");
        if (!File.Exists(page))
        {
            MessageDialog.Show(string.Format(Strings.App_CouldNotStartDisplay, page), "Deck", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
            return;
        }
        var language = AppLanguage.PageLanguage(AppLanguage.Current);
        // Passes the UI language, the login shell name, and 0 or 1 for whether bash and an FTP
        // client are available; text values are escaped.
        var query = $"lang={Uri.EscapeDataString(language)}&shell={Uri.EscapeDataString(ShellEnvironment.LoginShellName)}&bash={(ShellEnvironment.Bash == null ? "0" : "1")}&ftp={(Profiles.FtpClient == null ? "0" : "1")}";
        _page = new UriBuilder(new Uri(page)) { Query = query }.Uri;
        _web.Navigate(_page);
    }

    /// <summary>
    /// Runs when the web process ends: drops panes that belonged to the dead page, tells the user
    /// and reloads. Ignored after close.
    /// </summary>
    private void DisplayStopped()
    {
        if (_closing) return;
        _ready = false;
        ClosePanes();
        MessageDialog.Show(Strings.App_DisplayStopped, "Deck", MessageBoxButton.OK, MessageBoxImage.Error);
        Navigate();
    }

    /// <summary>
    /// Handles one message from the page. Non-object JSON is ignored. ready is handled once per
    /// page load: it turns on Send, gives the keyboard to the page and sends init and then theme.
    /// Before ready everything else is dropped; after it, non-pane messages go to TryHandleMessage
    /// and the rest need an id of 1 to 128 characters that is not all whitespace.
    /// </summary>
    private void Receive(string body)
    {
        if (_closing) return;
        string? id = null;
        try
        {
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 256 });
            var message = document.RootElement;
            if (message.ValueKind != JsonValueKind.Object) return;
            var type = Text(message, "type");
            if (type == "ready")
            {
                // A second ready without a reload is ignored so init is not sent twice.
                if (_ready) return;
                _ready = true;
                KeyboardToPage();
                InitializeWorkspace();
                Send(new { type = "theme", theme = PageTheme });
                return;
            }
            if (!_ready) return;
            if (type == "openSettings") { Settings.Open(); return; }
            if (type == "workspaces") { ShowWorkspaces(message); return; }
            // A null type reaches the default case there and returns false, then matches none of
            // the pane types below.
            if (TryHandleMessage(type!, message)) return;
            id = Text(message, "id");
            if (string.IsNullOrWhiteSpace(id) || id.Length > 128) return;
            if (type == "start")
            {
                // Ignored if the id is running or being prepared. Clone copies the element out of
                // the document, which is disposed when Receive returns while PrepareStart is still
                // running.
                if (!_panes.ContainsKey(id) && !_pendingStarts.ContainsKey(id)) PrepareStart(id, message.Clone());
                return;
            }
            // close works both for a running pane and for one still being prepared.
            if (type == "close") { ClosePane(id); return; }
            if (!_panes.TryGetValue(id, out var pane)) return;
            switch (type)
            {
                // input, ack and resize reach only a running pane; other types are ignored.
                // Non-string data writes empty input.
                case "input": pane.Write(Text(message, "data") ?? ""); break;
                case "ack": pane.Acknowledge(); break;
                case "resize":
                    // Each dimension must be an integer; a missing key throws
                    // KeyNotFoundException, caught below.
                    pane.Resize(Dimension(message, "cols"), Dimension(message, "rows")); break;
            }
        }
        catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or ArgumentException or IOException)
        {
            // Only failures after an id was read are reported, under that id; earlier ones are
            // dropped.
            if (id != null) Send(new { type = "error", id, message = error.Message });
        }
    }

    /// <summary>
    /// Example: cols 0 becomes 1 and cols 5000 becomes 1000.
    /// </summary>
    private static int Dimension(JsonElement message, string key) =>
        Math.Clamp(message.GetProperty(key).GetInt32(), 1, 1000);

    /// <summary>
    /// Returns null for a missing key or any non-string value, JSON null and numbers included.
    /// </summary>
    private static string? Text(JsonElement message, string key) =>
        message.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    private void Send(object message)
    {
        if (!_ready || _closing) return;
        var json = System.Text.Json.JsonSerializer.Serialize(message, DeckSettings.Json);
        // Serialises with the shared deck options and calls window.deckReceive only if the page
        // has defined it; the JSON text is placed in the script as an object literal.
        _web.InvokeScript($"window.deckReceive && window.deckReceive({json})");
    }

    private void PreferenceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these four deck preferences resend settings; window size and other preferences do
        // not.
        if (e.PropertyName == nameof(Preferences.DefaultProfile) ||
            e.PropertyName == nameof(Preferences.DefaultDirectory) ||
            e.PropertyName == nameof(Preferences.TerminalTheme) ||
            e.PropertyName == nameof(Preferences.Profiles)) SendSettings();
    }

    private void SendSettings() => Send(new { type = "settingsUpdated", settings = Preferences.Shared.Deck });

    /// <summary>
    /// Removes one pane id from the lookup schedule, pending starts (cancelling it), pending
    /// prefixes, pane info and running panes (disposing it); any of these may be absent.
    /// _shellFolders is pruned later by FollowShellFolders.
    /// </summary>
    private void ClosePane(string id)
    {
        _nextLookup.Remove(id);
        if (_pendingStarts.Remove(id, out var pending)) pending.Cancel();
        _pendingCodex.Remove(id);
        _paneInfo.Remove(id);
        if (_panes.Remove(id, out var pane)) pane.Dispose();
    }

    private void ClosePanes()
    {
        // Does what ClosePane does for every id, on reload, process end and close; _identities is
        // kept so SaveLayout can still write session ids.
        _nextLookup.Clear();
        foreach (var start in _pendingStarts.Values) start.Cancel();
        _pendingStarts.Clear();
        _pendingCodex.Clear();
        _paneInfo.Clear();
        foreach (var pane in _panes.Values) pane.Dispose();
        _panes.Clear();
    }

    /// <summary>
    /// Launches a terminal for a prepared start message. The directory comes from the message or
    /// the profile default and goes through DeckSettings.CheckedFolder. The pane is registered
    /// before it starts so the output and exit callbacks find it; on failure ClosePane undoes that
    /// and the exception goes back to PrepareStart, which reports it.
    /// </summary>
    private void Start(string id, JsonElement message)
    {
        var settings = Preferences.Shared.Deck;
        var profile = Text(message, "profile") ?? "";
        // Guid.Parse rejects a missing or malformed key with FormatException; ToString gives
        // lowercase hyphenated form, so keys match in _identities whatever case the page used.
        var paneKey = Guid.Parse(Text(message, "paneKey") ?? "").ToString();
        var path = DeckSettings.CheckedFolder(Text(message, "directory") is { Length: > 0 } directory ? directory : settings.FolderFor(profile));
        // BypassPermissions applies only when the profile has its own settings entry with that
        // flag set.
        var command = Profiles.Resolve(profile, message, path, settings.Profiles.TryGetValue(profile, out var assistantSettings) && assistantSettings.BypassPermissions);
        int cols = Dimension(message, "cols"), rows = Dimension(message, "rows");
        var pane = new PaneConnection();
        // Drops any identity cached for this paneKey from an earlier run; CacheIdentity adds the
        // new one once a session id is known.
        _identities.Remove(paneKey);
        _panes.Add(id, pane);
        var info = new PaneInfo(paneKey, profile, path, command.SessionId, command.SessionName, DateTime.UtcNow);
        _paneInfo[id] = info;
        try
        {
            // Output is forwarded as it arrives; on exit the page gets the code and the pane is
            // removed.
            pane.Start(command, path, cols, rows, data => Send(new { type = "output", id, data }),
                code => { Send(new { type = "exit", id, code }); ClosePane(id); });
            CacheIdentity(info);
            // newChat is true only for a chatgpt-new pane started without a session id.
            Send(new { type = "started", id, directory = path, sessionId = info.SessionId, sessionName = info.SessionName,
                newChat = profile == "chatgpt-new" && info.SessionId == null });
        }
        catch
        {
            ClosePane(id);
            throw;
        }
    }

    internal bool IsClosingAllowed => _allowClose;

    private void InitializePersistence()
    {
        // The save timer is one-shot: it stops itself, then flushes, and write failures reach the
        // page as storageError.
        _saveTimer.Tick += (_, _) =>
        {
            _saveTimer.Stop();
            try { _state.Flush(); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { StorageError(error); }
        };
        _metadataTimer.Tick += (_, _) =>
        {
            // Starts a refresh of claude panes if none is running, retries due prefix lookups,
            // then follows shell folders.
            if (!_finalizing && !_closing && _claudeRefresh.IsCompleted)
                _claudeRefresh = RefreshClaudeMetadata();
            // Keys are copied first so the loop does not enumerate the dictionary while lookups
            // change it; a pane with no _nextLookup entry gets DateTime.MinValue and is due at
            // once.
            foreach (var id in _pendingCodex.Keys.ToArray())
            {
                if (DateTime.UtcNow >= _nextLookup.GetValueOrDefault(id)) ResolveCodexIdentity(id);
            }
            FollowShellFolders();
        };
    }

    private void InitializeWorkspace()
    {
        // Sends the current deck settings and the stored layout, then starts the metadata timer;
        // this runs on each ready.
        Send(new { type = "init", settings = Preferences.Shared.Deck, workspace = _state.Layout });
        _metadataTimer.Start();
    }

    private void ReleasePersistence()
    {
        _lifetime.Cancel();
        _metadataTimer.Stop();
        _saveTimer.Stop();
    }

    /// <summary>
    /// Intercepts close requests to save state first. The first request is cancelled and starts the
    /// final save, repeats during it are cancelled and ignored, and once _allowClose is set the
    /// posted Close goes through. Order: record window size, get a last snapshot from the page,
    /// wait for session ids of resumed claude panes, flush the store, then close and quit.
    /// </summary>
    private async void BeforeClose(object? sender, WindowClosingEventArgs args)
    {
        if (_allowClose) return;
        args.Cancel = true;
        // Do not close from the native close signal: Avalonia continues shutting down after it and may abort the process.
        if (_finalizing) return;
        _finalizing = true;
        var preferences = Preferences.Shared;
        preferences.WindowMaximized = WindowState == WindowState.Maximized;
        // Size is saved only from a normal window, so maximised or minimised bounds do not replace
        // the restored size.
        if (WindowState == WindowState.Normal)
        {
            preferences.WindowWidth = Bounds.Width;
            preferences.WindowHeight = Bounds.Height;
        }
        try
        {
            if (_ready)
            {
                // Continuations run asynchronously, so TrySetResult inside the message handler
                // does not carry the rest of the close along with it.
                _closingSnapshot = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // The page is made inert and asked to post its layout as closingWorkspace, which
                // completes _closingSnapshot in TryHandleMessage. Each wait is capped at two
                // seconds, and any failure or timeout goes on to the flush with the last saved
                // layout.
                await _web.InvokeScript("document.body.inert = true; window.chrome.webview.postMessage({type:'closingWorkspace', workspace:window.deckSnapshot?.() ?? null})").WaitAsync(TimeSpan.FromSeconds(2));
                await _closingSnapshot.Task.WaitAsync(TimeSpan.FromSeconds(2));
            }
        }
        catch (Exception) { }
        // Only while a claude-resume pane still has no session id: waits for the running refresh
        // and then one more, each for at most two seconds, so a newly saved conversation can reach
        // the layout.
        if (_paneInfo.Values.Any(info => info.Profile == "claude-resume" && info.SessionId == null))
        {
            try
            {
                await _claudeRefresh.WaitAsync(TimeSpan.FromSeconds(2));
                await RefreshClaudeMetadata().WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch (TimeoutException) { }
        }
        // A write failure is shown to the user but does not stop the close.
        try { _state.Flush(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            await MessageDialog.ShowAsync(this, string.Format(Strings.App_CouldNotSave, error.Message), "Deck",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        _allowClose = true;
        // Close and quit are posted rather than called, so they run after this handler has
        // returned.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { Close(); App.Quit(); });
    }

    /// <summary>
    /// Handles messages that do not target a running pane and returns true for those; on false,
    /// Receive treats the message as a pane message.
    /// </summary>
    private bool TryHandleMessage(string type, JsonElement message)
    {
        switch (type)
        {
            case "closingWorkspace":
            case "saveWorkspace":
                try
                {
                    // The layout is stored only when workspace is a JSON object; it is parsed
                    // again into a mutable JsonObject because SaveLayout edits it. Bad layouts are
                    // reported as storageError.
                    var workspace = message.GetProperty("workspace");
                    if (JsonNode.Parse(workspace.GetRawText(), documentOptions: new JsonDocumentOptions { MaxDepth = 256 }) is JsonObject layout)
                        SaveLayout(layout);
                }
                catch (Exception error) when (error is JsonException or ArgumentException or InvalidOperationException or KeyNotFoundException) { StorageError(error); }
                // closingWorkspace releases BeforeClose even when its layout was unusable.
                if (type == "closingWorkspace") _closingSnapshot?.TrySetResult();
                return true;
            case "saveSetting": SaveSetting(message); return true;
            // These tasks are not awaited; each answers later through Send.
            case "browseFolder": BrowseFolder(Text(message, "field"), Text(message, "path")); return true;
            case "listSessions": ListSessions(Text(message, "profile") ?? "", Text(message, "requestId") ?? "", Text(message, "directory")); return true;
            case "listCloudSessions": ListCloudSessions(Text(message, "requestId"), Text(message, "cursor")); return true;
            case "cancelCloudSessions":
                // A cancel resets the picker only when it names the current request.
                if (Text(message, "requestId") == _cloudRequestId) ResetCloudPicker();
                return true;
            case "openCloudSession":
                OpenCloudSession(Text(message, "requestId"), Text(message, "id"));
                return true;
            case "identity":
                var id = Text(message, "id") ?? "";
                // Accepts a full session id for a chatgpt pane only if the id, paneKey and profile
                // match the running pane and the value is a hyphenated GUID; it ends any pending
                // prefix lookup and is cached in lowercase form.
                if (_paneInfo.TryGetValue(id, out var identityInfo) &&
                    identityInfo.PaneKey == Text(message, "paneKey") &&
                    identityInfo.Profile.StartsWith("chatgpt-", StringComparison.Ordinal) &&
                    Guid.TryParseExact(Text(message, "sessionId"), "D", out var sessionId))
                {
                    _pendingCodex.Remove(id);
                    _nextLookup.Remove(id);
                    var info = identityInfo with { SessionId = sessionId.ToString(), SessionName = Text(message, "sessionName") };
                    _paneInfo[id] = info;
                    CacheIdentity(info);
                }
                return true;
            case "resolveIdentity":
                var requested = Text(message, "id") ?? "";
                var prefix = Text(message, "prefix") ?? "";
                // The page knows only the start of a session id. With a valid prefix the pane is
                // marked pending, its cached identity is dropped and the layout is saved again so
                // the prefix is written there; a lookup runs now unless one is scheduled for
                // later.
                if (_paneInfo.TryGetValue(requested, out var chatGptInfo) &&
                    chatGptInfo.PaneKey == Text(message, "paneKey") &&
                    chatGptInfo.Profile.StartsWith("chatgpt-", StringComparison.Ordinal) &&
                    ValidPrefix(prefix))
                {
                    _pendingCodex[requested] = (prefix, Text(message, "sessionName"));
                    _identities.Remove(chatGptInfo.PaneKey);
                    if (_state.Layout is { } pendingLayout) SaveLayout(pendingLayout);
                    if (DateTime.UtcNow >= _nextLookup.GetValueOrDefault(requested))
                        ResolveCodexIdentity(requested);
                }
                return true;
            case "copy":
                var text = Text(message, "text");
                // Clipboard writes are not awaited; empty text is ignored.
                if (!string.IsNullOrEmpty(text)) SystemClipboard.SetTextAsync(text);
                return true;
            case "paste":
                var paneId = Text(message, "id");
                // The clipboard text goes back to the page for that pane, not straight into the
                // pane.
                if (paneId != null && _panes.ContainsKey(paneId)) _ = Paste(paneId);
                return true;
            default: return false;
        }
    }

    private async Task Paste(string target)
    {
        var text = await SystemClipboard.GetTextAsync();
        // Checked again after the await because the pane may have closed while the clipboard was
        // read; a null clipboard sends an empty string.
        if (_panes.ContainsKey(target)) Send(new { type = "pasteText", id = target, text = text ?? "" });
    }

    /// <summary>
    /// Opens a folder picker, starting at initial if that folder exists, and sends the chosen local
    /// path back with the field it was for. Cancelling, or a folder without a local path, sends
    /// nothing.
    /// </summary>
    private async Task BrowseFolder(string? field, string? initial)
    {
        var initialFolder = !string.IsNullOrEmpty(initial) && Directory.Exists(initial)
            ? await StorageProvider.TryGetFolderFromPathAsync(initial) : null;
        var selected = (await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Strings.Settings_ChooseFolderTitle, AllowMultiple = false, SuggestedStartLocation = initialFolder
        })).FirstOrDefault();
        var path = selected?.TryGetLocalPath();
        if (path != null) Send(new { type = "folderChosen", field, path });
    }

    /// <summary>
    /// Stores a layout from the page after writing known identities into its leaves, then schedules
    /// a flush. Leaves with a pending prefix get an empty sessionId, the prefix and the name so
    /// PrepareStart can resolve them on the next start; leaves with a cached identity of the same
    /// profile get its session id and name and lose any prefix. Cached identities for paneKeys
    /// missing from the layout are dropped.
    /// </summary>
    private void SaveLayout(JsonObject layout)
    {
        var kept = new HashSet<string>();
        // Pending lookups are keyed again by paneKey because the layout knows only paneKeys;
        // entries whose pane has no info are skipped.
        var unresolved = _pendingCodex.Where(p => _paneInfo.ContainsKey(p.Key)).ToDictionary(p => _paneInfo[p.Key].PaneKey, p => p.Value);
        if (layout["workspaces"] is JsonArray workspaces)
        {
            foreach (var item in workspaces)
            {
                if (item?["tabs"] is not JsonArray tabs) continue;
                foreach (var tab in tabs) ApplyObservedIdentity(tab?["root"]);
            }
        }
        // Runs after the walk so kept holds every paneKey in the layout.
        foreach (var stale in _identities.Keys.Where(key => !kept.Contains(key)).ToArray())
            _identities.Remove(stale);
        _state.Set(layout);
        // Started only when stopped, so the first change sets the write time and later ones within
        // 180 ms join it.
        if (!_saveTimer.IsEnabled) _saveTimer.Start();

        // Walks a pane tree: split nodes recurse into first and second, other objects are leaves;
        // non-objects and leaves without a string paneKey are skipped.
        void ApplyObservedIdentity(JsonNode? node)
        {
            if (node is not JsonObject leaf) return;
            if (leaf["kind"]?.GetValue<string>() == "split")
            {
                ApplyObservedIdentity(leaf["first"]);
                ApplyObservedIdentity(leaf["second"]);
                return;
            }
            if (leaf["paneKey"]?.GetValue<string>() is not { } paneKey) return;
            kept.Add(paneKey);
            if (unresolved.TryGetValue(paneKey, out var pending))
            {
                leaf["sessionId"] = "";
                leaf["sessionPrefix"] = pending.Prefix;
                leaf["sessionName"] = pending.Name ?? "";
                return;
            }
            // Applied only when profiles match, so a paneKey reused under another profile keeps
            // what the page sent.
            if (!_identities.TryGetValue(paneKey, out var info) ||
                info.Profile != leaf["profile"]?.GetValue<string>()) return;
            leaf["sessionId"] = info.SessionId;
            leaf.Remove("sessionPrefix");
            // A blank cached name leaves the page's sessionName in place.
            if (!string.IsNullOrWhiteSpace(info.SessionName)) leaf["sessionName"] = info.SessionName;
        }
    }

    private void CacheIdentity(PaneInfo info)
    {
        // Only panes with a session id are cached; caching saves the stored layout again so the id
        // is written at once.
        if (string.IsNullOrEmpty(info.SessionId)) return;
        _identities[info.PaneKey] = info;
        if (_state.Layout is { } layout) SaveLayout(layout);
    }

    /// <summary>
    /// Lists resumable sessions for a claude or chatgpt profile in the requested or default folder,
    /// off the UI thread. Any other profile, and any failure, answers with an empty list and the
    /// error text; after close nothing is sent. The reply repeats profile and requestId so the page
    /// can match it.
    /// </summary>
    private async Task ListSessions(string profile, string requestId, string? requestedDirectory)
    {
        try
        {
            var settings = Preferences.Shared.Deck;
            var folder = SelveLix.Core.Deck.DeckSettings.CheckedFolder(string.IsNullOrWhiteSpace(requestedDirectory) ? settings.FolderFor(profile) : requestedDirectory);
            IReadOnlyList<SessionChoice> sessions = profile switch
            {
                "claude-resume" or "claude-new" => await Task.Run(() => ClaudeSessions.List(folder), _lifetime.Token),
                "chatgpt-resume" or "chatgpt-new" => await Task.Run(() => ChatGptSessions.ListAsync(folder, _lifetime.Token), _lifetime.Token),
                _ => throw new ArgumentException(Strings.Error_ChooseAssistant)
            };
            Send(new { type = "sessionList", profile, requestId, directory = folder, sessions });
        }
        catch (Exception error) when (!_closing)
        {
            Send(new { type = "sessionList", profile, requestId, sessions = Array.Empty<SessionChoice>(), message = error.Message });
        }
        catch (Exception) when (_closing) { }
    }

    /// <summary>
    /// Accepts 20 to 35 hex digits and hyphens, shorter than a 36-character GUID. Example: 20 hex
    /// digits pass; 19 characters or a full GUID fail.
    /// </summary>
    private static bool ValidPrefix(string prefix) => prefix.Length is >= 20 and < 36 &&
        prefix.All(ch => Uri.IsHexDigit(ch) || ch == '-');

    // Resolve a restored ChatGPT tab before renderer construction and therefore before the assistant can make a new thread.
    private async Task PrepareStart(string id, JsonElement request)
    {
        // Registered per id and linked to the window lifetime, so ClosePane or close can cancel
        // the start before Start runs.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _pendingStarts[id] = cancellation;
        try
        {
            var profile = Text(request, "profile") ?? "";
            var prefix = Text(request, "sessionPrefix") ?? "";
            var savedId = Text(request, "sessionId");
            // untouched is a chatgpt-new pane with a saved session id that the page marks as
            // untouchedChat true.
            var untouched = profile == "chatgpt-new" && savedId != null &&
                request.TryGetProperty("untouchedChat", out var untouchedChat) && untouchedChat.ValueKind == JsonValueKind.True;
            await Task.Run(() => ShellEnvironment.SearchPath, cancellation.Token);
            // With a valid prefix, exactly one listed session must start with it or the start
            // fails with a not-found error. For an untouched new chat, a saved id that is no
            // longer listed is removed so the pane starts fresh.
            if (profile.StartsWith("chatgpt-", StringComparison.Ordinal) && (ValidPrefix(prefix) || untouched))
            {
                var settings = Preferences.Shared.Deck;
                var folder = Text(request, "directory") is { Length: > 0 } directory ? directory : settings.FolderFor(profile);
                var path = DeckSettings.CheckedFolder(folder);
                var sessions = await Task.Run(() => ChatGptSessions.ListAsync(path, cancellation.Token), cancellation.Token);
                var node = JsonNode.Parse(request.GetRawText())!.AsObject();
                if (ValidPrefix(prefix))
                {
                    // Take(2) is enough to tell one match from several. Example: a prefix shared
                    // by two sessions gives length 2 and fails rather than picking one.
                    var matches = sessions.Where(session => session.Id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
                    if (matches.Length != 1) throw new IOException(Strings.Error_CodexThreadNotFound);
                    node["sessionId"] = matches[0].Id;
                }
                else if (!sessions.Any(session => string.Equals(savedId, session.Id, StringComparison.OrdinalIgnoreCase)))
                    node.Remove("sessionId");
                // The edited node becomes a JsonElement again so Start reads it like any other
                // request.
                request = System.Text.Json.JsonSerializer.SerializeToElement(node, SelveLix.Core.Deck.DeckSettings.Json);
            }
            // Checked after the awaits because ClosePane may have cancelled this start during the
            // listing.
            cancellation.Token.ThrowIfCancellationRequested();
            Start(id, request);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception error)
        {
            // Any other failure, including a bad paneKey or directory from Start, reaches the page
            // under this id.
            Send(new { type = "error", id, message = error.Message });
        }
        finally
        {
            // A later start of the same id may have put its own token there.
            if (_pendingStarts.GetValueOrDefault(id) == cancellation) _pendingStarts.Remove(id);
        }
    }

    /// <summary>
    /// Looks up the full session id of a chatgpt pane from its pending prefix by listing sessions
    /// in the pane's directory. The result is used only if the pane and the same prefix are still
    /// pending and exactly one session matches; then the info is updated, cached into the layout
    /// and sent as metadata. Errors reach the page as storageError unless closing or cancelled.
    /// </summary>
    private async Task ResolveCodexIdentity(string id)
    {
        // One lookup per pane, so several tabs may load at once.
        if (!_paneInfo.TryGetValue(id, out var info) || !_pendingCodex.TryGetValue(id, out var lookup) ||
            !_lookingUp.Add(id)) return;
        // Captured so a result for an old prefix is dropped if the page sent a new one meanwhile.
        var prefix = lookup.Prefix;
        try
        {
            var sessions = await Task.Run(() => ChatGptSessions.ListAsync(info.Directory, _lifetime.Token), _lifetime.Token);
            if (!_paneInfo.TryGetValue(id, out var current) || !_pendingCodex.TryGetValue(id, out var pending) ||
                pending.Prefix != prefix) return;
            var matches = sessions.Where(s => s.Id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).Take(2).ToArray();
            // No match or several leave the prefix pending; the finally block schedules a retry.
            if (matches.Length != 1) return;
            // A name from the page wins over the listed session's name.
            var resolved = current with { SessionId = matches[0].Id, SessionName = pending.Name ?? matches[0].Name };
            _paneInfo[id] = resolved;
            _pendingCodex.Remove(id);
            CacheIdentity(resolved);
            Send(new { type = "metadata", id, sessionId = resolved.SessionId, sessionName = resolved.SessionName });
        }
        catch (Exception error) when (!_closing && error is not OperationCanceledException) { StorageError(error); }
        catch (Exception) { }
        finally
        {
            _lookingUp.Remove(id);
            // Example: a lookup ending at t that is still pending sets the next try to t+10s, and
            // the metadata tick skips the pane until then.
            if (_pendingCodex.ContainsKey(id)) _nextLookup[id] = DateTime.UtcNow.AddSeconds(10);
            else _nextLookup.Remove(id);
        }
    }

    /// <summary>
    /// Updates session ids, directories and names of running claude panes from their processes, one
    /// pane at a time off the UI thread; panes without a process id are skipped. IO, access and
    /// cancellation errors end the pass quietly.
    /// </summary>
    private async Task RefreshClaudeMetadata()
    {
        try
        {
            var panes = _paneInfo
                .Where(entry => entry.Value.Profile.StartsWith("claude-", StringComparison.Ordinal) && _panes.ContainsKey(entry.Key))
                .Select(entry => (id: entry.Key, info: entry.Value, process: _panes[entry.Key].ProcessId))
                .ToArray();
            foreach (var (id, info, process) in panes)
            {
                if (process is not { } processId) continue;
                var resolved = await Task.Run(() =>
                {
                    // Resume names the exact transcript. New Claude assigns that transcript slightly later, so read
                    // its process-specific registry each time until the name appears rather than trusting a single null.
                    ClaudeActivity? activity = ClaudeSessions.GetActive(processId, info.Started);
                    var sessionId = activity?.Id ?? info.SessionId;
                    var directory = activity?.Directory ?? info.Directory;
                    // A new Claude's resume token appears in its registry before conversation state is saved. Do not
                    // restore that token as though it were a conversation.
                    if (info.Profile == "claude-resume" && info.SessionId == null &&
                        (sessionId == null || !ClaudeSessions.HasConversation(directory, sessionId))) return info;
                    var name = activity?.Name ?? (sessionId is { } known ? ClaudeSessions.GetName(directory, known) : null);
                    return info with { SessionId = sessionId, Directory = directory, SessionName = name };
                }, _lifetime.Token);
                // Applied only if the pane's info still equals the snapshot and the result
                // differs, so a pane closed, restarted or updated elsewhere during the await is
                // left alone.
                if (!_closing && _paneInfo.TryGetValue(id, out var current) && current == info && info != resolved)
                {
                    _paneInfo[id] = resolved;
                    CacheIdentity(resolved);
                    Send(new { type = "metadata", id, directory = resolved.Directory, sessionId = resolved.SessionId, sessionName = resolved.SessionName });
                }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or OperationCanceledException) { }
    }

    /// <summary>
    /// For shell and bash panes with a live process, sends the working folder when it differs from
    /// the last one sent; a null folder sends nothing. Entries for panes no longer running are
    /// pruned afterwards.
    /// </summary>
    private void FollowShellFolders()
    {
        foreach (var (id, info) in _paneInfo)
        {
            if (info.Profile is not ("shell" or "bash")) continue;
            if (!_panes.TryGetValue(id, out var pane) || pane.ProcessId is not { } processId) continue;
            var currentFolder = ShellEnvironment.WorkingFolder(processId);
            if (currentFolder == null) continue;
            if (!_shellFolders.TryGetValue(id, out var known) || known != currentFolder)
            {
                _shellFolders[id] = currentFolder;
                Send(new { type = "metadata", id, directory = currentFolder });
            }
        }
        foreach (var id in _shellFolders.Keys.Where(id => !_panes.ContainsKey(id)).ToArray())
            _shellFolders.Remove(id);
    }

    /// <summary>
    /// Reports a storage or lookup failure to the page as storageError with the exception text.
    /// </summary>
    private void StorageError(Exception error) => Send(new { type = "storageError", message = error.Message });
}
