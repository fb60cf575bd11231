using Avalonia.Controls;
using Avalonia.Media;

namespace BelsaRel.SettingsKit;

/// <summary>Everything a settings window shows: its sections, texts, app and accent.</summary>
public sealed class SettingsConfig
{
    public IReadOnlyList<SettingsSection> Sections { get; init; } = [];
    public SettingsTexts Texts { get; init; } = new();
    public SettingsAppInfo App { get; init; } = new();
    /// <summary>Opens a web address; link items with a url go through it.</summary>
    public Action<string>? OpenUrl { get; init; }
    public SettingsAccent? Accent { get; init; }
}

/// <summary>One entry of the section list; its page is built each time it is shown.</summary>
public sealed record SettingsSection(string Id, string Title, SettingsIcon Icon, Func<SettingsContext, Control> Build);

/// <summary>What a section's builder gets: the config and a way to open links.</summary>
public sealed class SettingsContext(SettingsConfig config)
{
    public SettingsConfig Config { get; } = config;

    /// <summary>Runs the item's action, or else opens its url through OpenUrl.</summary>
    public void Open(SettingsLinkItem item)
    {
        if (item.Action != null) item.Action();
        else if (item.Url != null) Config.OpenUrl?.Invoke(item.Url);
    }
}

/// <summary>A glyph of an icon font.</summary>
public sealed class SettingsIcon
{
    private readonly string _glyph;
    private readonly FontFamily _font;

    private SettingsIcon(string glyph, FontFamily font) { _glyph = glyph; _font = font; }

    public static SettingsIcon Glyph(string glyph, FontFamily fontFamily) => new(glyph, fontFamily);

    internal Control Create() => new TextBlock { Text = _glyph, FontFamily = _font, FontSize = 16, Width = 20, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
}

/// <summary>The window's own texts, in the app's language.</summary>
public sealed class SettingsTexts
{
    public string Close { get; init; } = "";
    public string Settings { get; init; } = "";
    public string Sections { get; init; } = "";
    public string Coffee { get; init; } = "";
    /// <summary>Format with {0} for the version.</summary>
    public string VersionFormat { get; init; } = "{0}";
    public string Links { get; init; } = "";
    public string Privacy { get; init; } = "";
    public string PrivacyLabel { get; init; } = "";
    public string PrivacyText { get; init; } = "";
}

/// <summary>The app the window belongs to; the dark icons are shown in the dark theme.</summary>
public sealed class SettingsAppInfo
{
    public IImage? Icon { get; init; }
    public IImage? IconDark { get; init; }
    public string Name { get; init; } = "";
    public IImage? FooterIcon { get; init; }
    public IImage? FooterIconDark { get; init; }
    public string Version { get; init; } = "";
    public string Description { get; init; } = "";
    public string? CoffeeUrl { get; init; }
    /// <summary>Read each time the About page is built, so the caller may refill it.</summary>
    public IEnumerable<SettingsLinkItem> Links { get; init; } = [];
    public SettingsLinkItem? PrivacyPolicy { get; init; }
}

/// <summary>A link: the action when given, else the url.</summary>
public sealed record SettingsLinkItem(string Title, string? Url, Action? Action = null);

/// <summary>Addresses on the maker's site.</summary>
public static class SettingsWeb
{
    /// <summary>English pages have no language segment; others start with it, as in de/privacy.</summary>
    public static string Page(string page, string language) =>
        "https://belsarel.com/" + (string.IsNullOrEmpty(language) || language == "en" ? "" : language + "/") + page;

    public static SettingsLinkItem Support(string title, string language) => new(title, Page("support", language));
}

public enum SettingsTone { Muted, Danger }

public enum SettingsButtonKind { Normal, Primary }
