using Avalonia;
using Avalonia.Controls;

namespace SelveLix.Views;

/// <summary>Theme brushes that follow the light and dark variants.</summary>
internal static class Palette
{
    /// <summary>Binds the property to the theme resource, so it changes with the theme.</summary>
    public static void Brush(this StyledElement element, AvaloniaProperty property, string resourceKey) =>
        element.Bind(property, element.GetResourceObservable(resourceKey));
}
