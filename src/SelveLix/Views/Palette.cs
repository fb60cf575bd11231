using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace SelveLix.Views;

/// <summary>
/// The Fluent design brushes the app's windows name (Avalonia's Fluent theme has none of them),
/// in a light and a dark variant that follow the theme.
/// </summary>
internal static class Palette
{
    static readonly (string Key, Color Light, Color Dark)[] s_colors =
    [
        ("SolidBackgroundFillColorBaseBrush", Color.FromRgb(0xF3, 0xF3, 0xF3), Color.FromRgb(0x20, 0x20, 0x20)),
        ("TextFillColorSecondaryBrush", Color.FromArgb(0x9E, 0, 0, 0), Color.FromArgb(0xC5, 0xFF, 0xFF, 0xFF)),
        ("AccentTextFillColorPrimaryBrush", App.Accent, App.AccentTextDark),
        ("DividerStrokeColorDefaultBrush", Color.FromArgb(0x0F, 0, 0, 0), Color.FromArgb(0x15, 0xFF, 0xFF, 0xFF)),
        ("SubtleFillColorSecondaryBrush", Color.FromArgb(0x09, 0, 0, 0), Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF)),
        ("CardBackgroundFillColorDefaultBrush", Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF), Color.FromArgb(0x0D, 0xFF, 0xFF, 0xFF)),
        ("CardStrokeColorDefaultBrush", Color.FromArgb(0x0F, 0, 0, 0), Color.FromArgb(0x19, 0, 0, 0)),
        ("SystemFillColorCriticalBrush", Color.FromRgb(0xC4, 0x2B, 0x1C), Color.FromRgb(0xFF, 0x99, 0xA4)),
        ("SystemFillColorCautionBrush", Color.FromRgb(0x9D, 0x5D, 0x00), Color.FromRgb(0xFC, 0xE1, 0x00)),
    ];

    static bool s_added;

    /// <summary>Binds the property to the theme resource, so it changes with the theme.</summary>
    public static void Brush(this StyledElement element, AvaloniaProperty property, string resourceKey)
    {
        Add();
        element.Bind(property, element.GetResourceObservable(resourceKey));
    }

    /// <summary>Puts the brushes into the application's resources, once.</summary>
    static void Add()
    {
        if (s_added || Application.Current is not { } application) return;
        s_added = true;
        foreach (var (variant, dark) in new[] { (ThemeVariant.Light, false), (ThemeVariant.Dark, true) })
        {
            if (!application.Resources.ThemeDictionaries.TryGetValue(variant, out var known) || known is not IResourceDictionary resources)
            {
                var added = new ResourceDictionary();
                application.Resources.ThemeDictionaries[variant] = added;
                resources = added;
            }
            foreach (var (key, light, darkColor) in s_colors)
                resources[key] = new SolidColorBrush(dark ? darkColor : light);
        }
    }
}
