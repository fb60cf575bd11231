/*
 * Hosts a settings configuration in a window. A list of sections with an app footer sits on the
 * left, the chosen section's page sits in a scroll viewer on the right, and a Close button sits
 * below the page. Choosing a list entry calls that section's Build with one shared
 * SettingsContext, so every page is created fresh from the configuration. SettingsAccent supplies
 * brush overrides for each theme, and the window puts them into its own resources before the
 * content is made.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace BelsaRel.SettingsKit;

/// <summary>The settings window: the section list beside the selected section's page.</summary>
public class SettingsWindow : Window
{
    public SettingsWindow(SettingsConfig config, string sectionId)
    {
        Title = config.Texts.Settings;
        Width = 820;
        Height = 600;
        MinWidth = 560;
        MinHeight = 380;
        // The accent goes into the window's resources so every control in the view finds the
        // accent brushes. Without an accent, the Fluent defaults stay.
        config.Accent?.ApplyTo(Resources);
        Content = View = new SettingsView(config, sectionId);
    }

    public SettingsView View { get; }
}

/// <summary>The window's content. Each time a section is chosen its page is built anew.</summary>
public sealed class SettingsView : Grid
{
    private readonly SettingsConfig _config;
    private readonly SettingsContext _context;
    private readonly ListBox _list = new();
    private readonly ContentControl _page = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch };

    internal SettingsView(SettingsConfig config, string sectionId)
    {
        _config = config;
        _context = new SettingsContext(config);
        ColumnDefinitions = new ColumnDefinitions("220,*");
        RowDefinitions = new RowDefinitions("*,Auto");
        // The window's own Fluent background is black in the dark theme.
        this.Themed(BackgroundProperty, "SystemControlBackgroundChromeMediumBrush");

        foreach (var section in config.Sections)
            _list.Items.Add(new ListBoxItem
            {
                Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { section.Icon.Create(), new TextBlock { Text = section.Title } } },
            });
        _list.Background = Brushes.Transparent;
        _list.Margin = new Thickness(8);
        AutomationProperties.SetName(_list, config.Texts.Sections);
        // Deselection reports index -1, which leaves the current page shown. List indexes match
        // Sections because the items were added in the same order.
        _list.SelectionChanged += (_, _) => { if (_list.SelectedIndex >= 0) _page.Content = _config.Sections[_list.SelectedIndex].Build(_context); };

        var app = config.App;
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(16, 8, 16, 14),
            Children =
            {
                SettingsUi.ThemedImage(app.FooterIcon, app.FooterIconDark, 24),
                new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { new TextBlock { Text = app.Name, FontWeight = FontWeight.SemiBold }, SettingsUi.Note(app.Version, SettingsTone.Muted) } },
            },
        };
        // Docking the footer to the bottom lets the list, added after it, fill the rest of the
        // side panel.
        DockPanel.SetDock(footer, Dock.Bottom);
        var side = new DockPanel { Children = { footer, _list } }.Themed(DockPanel.BackgroundProperty, "SystemControlBackgroundChromeMediumLowBrush");
        // The side panel spans both rows, so the Close button's row sits only under the page
        // column.
        SetRowSpan(side, 2);
        Children.Add(side);

        var scroll = new ScrollViewer { Content = _page };
        SetColumn(scroll, 1);
        Children.Add(scroll);

        // The handler closes whichever window hosts the view, and when the host is not a window
        // the click does nothing.
        var close = SettingsUi.Button(config.Texts.Close, () => (TopLevel.GetTopLevel(this) as Window)?.Close());
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Margin = new Thickness(16, 8, 16, 14);
        SetColumn(close, 1);
        SetRow(close, 1);
        Children.Add(close);

        // This runs after the SelectionChanged handler is attached, so selecting the section here
        // builds its first page.
        Show(sectionId);
    }

    /// <summary>Selects the section with this id; an unknown id selects the first.</summary>
    public void Show(string sectionId)
    {
        // Starting at 0 makes an unknown id pick the first section, and if several sections share
        // the id the last one is chosen. Selecting the section already shown raises no
        // SelectionChanged, so its page is not rebuilt.
        var index = 0;
        for (var i = 0; i < _config.Sections.Count; i++)
            if (_config.Sections[i].Id == sectionId) index = i;
        _list.SelectedIndex = index;
    }
}

/// <summary>The app's accent colours for primary buttons, switches and links, light and dark.</summary>
public sealed record SettingsAccent(Color Accent, Color AccentDark, Color OnAccent, Color OnAccentDark, Color AccentTextDark)
{
    /// <summary>Overrides the Fluent theme's brushes for those controls in these resources.</summary>
    internal void ApplyTo(IResourceDictionary resources)
    {
        // Each theme variant gets its own dictionary, replacing any dictionary already there. The
        // light theme uses the fill colour for link text too.
        resources.ThemeDictionaries[ThemeVariant.Light] = Brushes(Accent, OnAccent, Accent);
        resources.ThemeDictionaries[ThemeVariant.Dark] = Brushes(AccentDark, OnAccentDark, AccentTextDark);
    }

    private static ResourceDictionary Brushes(Color fill, Color on, Color text)
    {
        var brushes = new ResourceDictionary();
        // Hovered and pressed states are drawn a little lighter.
        foreach (var (state, opacity) in new[] { ("", 1.0), ("PointerOver", 0.9), ("Pressed", 0.8) })
        {
            // Button fill and switch fill share one brush per state. For example, the PointerOver
            // pass stores the fill at opacity 0.9 under both AccentButtonBackgroundPointerOver and
            // ToggleSwitchFillOnPointerOver.
            brushes["AccentButtonBackground" + state] = brushes["ToggleSwitchFillOn" + state] = new SolidColorBrush(fill, opacity);
            brushes["AccentButtonForeground" + state] = brushes["ToggleSwitchKnobFillOn" + state] = new SolidColorBrush(on);
            brushes["HyperlinkButtonForeground" + state] = new SolidColorBrush(text, opacity);
        }
        return brushes;
    }
}
