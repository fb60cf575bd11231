using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using SelveLix.Foundation;
using K = BelsaRel.SettingsKit;

namespace SelveLix.Views;

/// <summary>The small building blocks the app's own windows share.</summary>
internal static class Ui
{
    /// <summary>Monospace families in order of preference.</summary>
    public static FontFamily Monospace { get; } = new("DejaVu Sans Mono, Liberation Mono, Noto Sans Mono, monospace");

    /// <summary>Gives a window the app's icon and the base colour the Palette's card brushes are made for.</summary>
    public static void Prepare(Window window)
    {
        AppIcons.Apply(window);
        window.Brush(Window.BackgroundProperty, "SolidBackgroundFillColorBaseBrush");
    }

    /// <summary>Prepares a dialog of fixed width whose height follows its content, centred on the screen.</summary>
    public static void PrepareDialog(Window window, string title, double width)
    {
        Prepare(window);
        window.Title = title;
        window.SizeToContent = SizeToContent.Height;
        window.Width = width;
        window.CanResize = window.CanMinimize = window.CanMaximize = false;
        window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    /// <summary>Shows the window, or brings it back from the taskbar and to the front.</summary>
    public static void Present(Window window)
    {
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    public static Control Page(string title, params Control[] content)
    {
        var panel = new StackPanel { Spacing = 12, Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = title, FontSize = 20, FontWeight = FontWeight.SemiBold });
        panel.Children.AddRange(content);
        return new ScrollViewer { Content = panel };
    }

    /// <summary>Rows on a rounded card, divided by thin lines.</summary>
    public static Control Card(params Control[] rows)
    {
        var panel = new StackPanel();
        for (int i = 0; i < rows.Length; i++)
        {
            if (i > 0)
            {
                var line = new Border { Height = 1 };
                line.Brush(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
                panel.Children.Add(line);
            }
            panel.Children.Add(rows[i]);
        }
        var card = new Border { CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), Child = panel };
        card.Brush(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        card.Brush(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        return card;
    }

    /// <summary>A title with an optional detail below it, a control on the right and an extra line under both.</summary>
    public static Control Row(string title, string detail = null, Control control = null, Control extra = null) => K.SettingsUi.Row(title, detail, control, extra);

    public static Button Button(string text, Action action) => K.SettingsUi.Button(text, action);

    /// <summary>A row of buttons; null entries are left out.</summary>
    public static StackPanel Buttons(params Control[] buttons) => K.SettingsUi.Buttons([.. buttons.Where(b => b != null)]);

    /// <summary>A flat button showing one icon, named for screen readers and in its tooltip.</summary>
    public static Button GlyphButton(string glyph, string title, Action action)
    {
        var button = new Button
        {
            Content = Icon(glyph, 16),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(7),
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(button, title);
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>A glyph of the Fluent icon font, coloured by a theme brush when one is named.</summary>
    public static TextBlock Icon(string glyph, double size = 16, string color = null)
    {
        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = Icons.Regular,
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        if (color != null) icon.Brush(TextBlock.ForegroundProperty, color);
        return icon;
    }

    public static Image Logo(double size) => AppIcons.LogoImage(size);

    /// <summary>Wrapped text in the secondary text colour.</summary>
    public static TextBlock Secondary(string text, double top = 0)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0) };
        block.Brush(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return block;
    }

    public static Control Footer(string text) => K.SettingsUi.Note(text, K.SettingsTone.Muted);

    /// <summary>A drop-down of labelled values; picking one hands its value to chosen.</summary>
    public static ComboBox Choice(IEnumerable<(string Label, string Value)> items, string current, Action<string> chosen, double width)
    {
        var list = items.ToList();
        var box = new ComboBox
        {
            ItemsSource = list.Select(item => item.Label).ToList(),
            SelectedIndex = list.FindIndex(item => item.Value == current),
            Width = width,
        };
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedIndex >= 0) chosen(list[box.SelectedIndex].Value);
        };
        return box;
    }

    /// <summary>Puts the text on the clipboard of the window the control is in.</summary>
    public static void CopyText(Visual control, string text)
    {
        if (TopLevel.GetTopLevel(control)?.Clipboard is { } clipboard)
            _ = Avalonia.Input.Platform.ClipboardExtensions.SetTextAsync(clipboard, text);
    }
}
