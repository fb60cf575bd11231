/*
 * Provides the factory methods that settings pages are assembled from: pages, titled cards of
 * rows, notes, buttons, switches, text fields and strips of buttons. Colours come from theme
 * resource keys through Themed, which binds a property to the resource's observable, so light and
 * dark switches take effect without rebuilding anything. SettingsRow lays out one line of a card
 * in a two-by-two grid, while SettingsButton and SettingsTextField wrap stock controls behind a
 * plain Text property.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;

namespace BelsaRel.SettingsKit;

/// <summary>The building blocks of a settings page, drawn with the Fluent theme's resources.</summary>
public static class SettingsUi
{
    public static StackPanel Page(params Control[] children)
    {
        var page = new StackPanel { Spacing = 20, Margin = new Thickness(24, 20) };
        page.Children.AddRange(children);
        return page;
    }

    /// <summary>A titled card of rows; null rows are left out.</summary>
    public static StackPanel Group(string? title, IEnumerable<Control?> rows, string? footer = null)
    {
        // Rows go into an inner panel that the bordered card wraps, so the title and footer stay
        // outside the card. Null entries are skipped, which lets callers write optional rows
        // inline.
        var card = new StackPanel();
        foreach (var row in rows)
            if (row != null) card.Children.Add(row);
        var group = new StackPanel { Spacing = 6 };
        if (title != null) group.Children.Add(new TextBlock { Text = title, FontWeight = FontWeight.SemiBold });
        group.Children.Add(new Border { Child = card, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1) }
            .Themed(Border.BackgroundProperty, "SystemControlBackgroundChromeMediumLowBrush")
            .Themed(Border.BorderBrushProperty, "SystemControlForegroundBaseLowBrush"));
        if (footer != null) group.Children.Add(Note(footer, SettingsTone.Muted));
        return group;
    }

    public static SettingsRow Row(string? label, string? description = null, Control? control = null, Control? extra = null) =>
        new(label, description, control, extra);

    /// <summary>
    /// Danger selects the error text brush, and every other tone gets the muted foreground brush.
    /// </summary>
    public static TextBlock Note(string text, SettingsTone tone) =>
        new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap }
            .Themed(TextBlock.ForegroundProperty, tone == SettingsTone.Danger ? "SystemControlErrorTextForegroundBrush" : "SystemControlForegroundBaseMediumBrush");

    public static SettingsButton Button(string text, Action? click = null, SettingsButtonKind kind = SettingsButtonKind.Normal, bool enabled = true)
    {
        var button = new SettingsButton { Text = text, IsEnabled = enabled };
        // The accent class picks up the Fluent accent button style, whose brushes SettingsAccent
        // can override.
        if (kind == SettingsButtonKind.Primary) button.Classes.Add("accent");
        if (click != null) button.Click += (_, _) => click();
        return button;
    }

    public static ToggleSwitch Switch(bool value, Action<bool> changed)
    {
        // Empty on and off contents hide the switch's own text labels.
        var toggle = new ToggleSwitch { IsChecked = value, OnContent = "", OffContent = "", MinWidth = 0 };
        // This fires on every change of IsChecked, including changes made in code, and an
        // indeterminate null state is reported as false.
        toggle.IsCheckedChanged += (_, _) => changed(toggle.IsChecked == true);
        return toggle;
    }

    public static SettingsTextField TextField(string value) => new(value);

    /// <summary>The field takes the width the buttons on its right leave.</summary>
    public static DockPanel FieldWithButtons(SettingsTextField field, params Control[] buttons)
    {
        // A DockPanel's last child fills the space that is left, so the right-docked buttons are
        // added before the field.
        var panel = new DockPanel();
        var right = Buttons(buttons);
        right.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(right, Dock.Right);
        panel.Children.Add(right);
        panel.Children.Add(field);
        return panel;
    }

    /// <summary>Read-only text that can be selected and copied.</summary>
    public static TextBox PathBox(string text) => new() { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap };

    public static StackPanel Buttons(params Control[] buttons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        panel.Children.AddRange(buttons);
        return panel;
    }

    /// <summary>Binds the property to a theme resource, so it follows light and dark.</summary>
    internal static T Themed<T>(this T control, AvaloniaProperty property, string key) where T : Control
    {
        // GetResourceObservable pushes the resource's current value, then pushes again whenever
        // the lookup changes, for example after a theme switch.
        control.Bind(property, control.GetResourceObservable(key));
        return control;
    }

    /// <summary>Shows the dark image while the control's actual theme is dark.</summary>
    internal static Image ThemedImage(IImage? light, IImage? dark, double size)
    {
        var image = new Image { Width = size, Height = size };
        // Either image may be null, and then nothing is drawn in that theme.
        void Update() => image.Source = image.ActualThemeVariant == ThemeVariant.Dark ? dark : light;
        image.ActualThemeVariantChanged += (_, _) => Update();
        // It is called once here for the starting theme, because the event fires only on later
        // changes.
        Update();
        return image;
    }
}

/// <summary>A label with an optional description, a control on the right and an extra line below.</summary>
public sealed class SettingsRow : Grid
{
    /// <summary>Callers may write status into it.</summary>
    public TextBlock Label { get; }

    internal SettingsRow(string? label, string? description, Control? control, Control? extra)
    {
        // Column 0 holds the label and description, and column 1 holds the optional control, sized
        // to its content. Row 1 holds the extra control across both columns.
        ColumnDefinitions = new ColumnDefinitions("*,Auto");
        RowDefinitions = new RowDefinitions("Auto,Auto");
        Margin = new Thickness(14, 10);
        Label = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, IsVisible = label != null };
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center, Children = { Label } };
        if (description != null) text.Children.Add(SettingsUi.Note(description, SettingsTone.Muted));
        Children.Add(text);
        if (control != null)
        {
            control.Margin = new Thickness(12, 0, 0, 0);
            control.VerticalAlignment = VerticalAlignment.Center;
            SetColumn(control, 1);
            Children.Add(control);
        }
        if (extra != null)
        {
            // Top spacing is added only when text sits above, so a row holding just the extra
            // control has no gap.
            if (label != null || description != null) extra.Margin = new Thickness(0, 8, 0, 0);
            SetRow(extra, 1);
            SetColumnSpan(extra, 2);
            Children.Add(extra);
        }
    }
}

/// <summary>A Fluent button whose Text is its content.</summary>
public sealed class SettingsButton : Button
{
    /// <summary>
    /// Avalonia matches control themes by style key, so without this the subclass would get no
    /// Button template.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(Button);

    /// <summary>
    /// This reads null when the content is not a string.
    /// </summary>
    public string? Text { get => Content as string; set => Content = value; }
}

/// <summary>A text box; Text reads and writes the box's text.</summary>
public sealed class SettingsTextField : Decorator
{
    public TextBox Box { get; }

    internal SettingsTextField(string value) => Child = Box = new TextBox { Text = value };

    /// <summary>
    /// A null box text reads as an empty string.
    /// </summary>
    public string Text { get => Box.Text ?? ""; set => Box.Text = value; }
}
