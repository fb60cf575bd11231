/*
 * Builds the About page as one vertical panel: a centred header with the app's themed icon, name,
 * formatted version, description and, when a coffee address is set, a primary button, followed by
 * a card of links and a privacy card. Every link is a hyperlink button whose click goes through
 * the context's Open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BelsaRel.SettingsKit;

/// <summary>The About section: the app, its links, the coffee link and the privacy policy.</summary>
public static class SettingsAbout
{
    public static StackPanel Page(SettingsContext context)
    {
        var app = context.Config.App;
        var texts = context.Config.Texts;
        var header = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        header.Children.Add(SettingsUi.ThemedImage(app.Icon, app.IconDark, 96));
        header.Children.Add(new TextBlock { Text = app.Name, FontSize = 24, FontWeight = FontWeight.Bold });
        header.Children.Add(SettingsUi.Note(string.Format(texts.VersionFormat, app.Version), SettingsTone.Muted));
        var description = SettingsUi.Note(app.Description, SettingsTone.Muted);
        description.MaxWidth = 380;
        header.Children.Add(description);
        // The button appears only when CoffeeUrl is set, and when OpenUrl is null its click does
        // nothing.
        if (app.CoffeeUrl is { } coffee)
            header.Children.Add(SettingsUi.Button(texts.Coffee, () => context.Config.OpenUrl?.Invoke(coffee), SettingsButtonKind.Primary));
        // Centring runs after all children are added, so the optional button is included, and text
        // blocks also centre their wrapped lines.
        foreach (var child in header.Children)
        {
            child.HorizontalAlignment = HorizontalAlignment.Center;
            if (child is TextBlock text) text.TextAlignment = TextAlignment.Center;
        }

        // Link rows carry only the extra control, so SettingsRow gives them no top margin. A
        // missing privacy policy yields a null row, which Group drops.
        return SettingsUi.Page(
            header,
            SettingsUi.Group(texts.Links, app.Links.Select(link => SettingsUi.Row(null, null, null, Link(context, link)))),
            SettingsUi.Group(texts.Privacy,
            [
                SettingsUi.Row(texts.PrivacyLabel, texts.PrivacyText),
                app.PrivacyPolicy is { } policy ? SettingsUi.Row(null, null, null, Link(context, policy)) : null,
            ]));
    }

    private static HyperlinkButton Link(SettingsContext context, SettingsLinkItem item)
    {
        var link = new HyperlinkButton { Content = item.Title, Padding = new Thickness(0) };
        link.Click += (_, _) => context.Open(item);
        return link;
    }
}
