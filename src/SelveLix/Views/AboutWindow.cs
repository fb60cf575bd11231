/*
 * AboutWindow keeps at most one shared About window: ShowSingle creates it on demand and presents
 * it, and closing it clears the static reference so the next call builds a fresh one. AboutView
 * builds the About content as a vertical stack of header, feature list, action buttons and legal
 * lines. Its compact form uses a smaller logo and title, leaves out the Settings button, and
 * appends the acknowledgements and build details inline. ShowAcknowledgements shows the same
 * acknowledgements page in a separate dialog over an owner window. BuildDetails reads
 * BuildInfo.Current and leaves out rows for data the build does not have.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Immutable;
using Avalonia.VisualTree;
using Avalonia.Layout;

using SelveLix.Core.Domain;
using SelveLix.Resources;
using SelveLix.Foundation;
using SelveLix.Platform;

using System.Collections.Generic;

using SelveLix;
using SelveLix.Views;

using BelsaRel.SettingsKit;

namespace SelveLix.Views;

public sealed class AboutWindow : Window
{
    /// <summary>
    /// This is null whenever no About window is open, and ShowSingle and the Closed handler are the
    /// only places that change it.
    /// </summary>
    static AboutWindow? s_shared;

    public static void ShowSingle()
    {
        s_shared ??= new AboutWindow();
        Ui.Present(s_shared);
    }

    AboutWindow()
    {
        Ui.Prepare(this);
        Title = Strings.About_WindowTitle;
        SizeToContent = SizeToContent.Height;
        Width = 440;
        CanResize = false;
        CanMinimize = false;
        CanMaximize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // false selects the full layout: a larger logo, a Settings button and no inline details,
        // since this window is sized to its content height.
        Content = new AboutView(false);
        // Dropping the reference after close makes the next ShowSingle build a new window instead
        // of presenting one that has already closed.
        Closed += (_, _) => s_shared = null;
    }
}

/// <summary>The content both About windows show.</summary>
public sealed class AboutView : StackPanel
{
    /// <summary>
    /// The licences of what Deck ships.
    /// </summary>
    internal static void ShowAcknowledgements(Window owner)
    {
        var window = new Window { Title = Strings.About_Acknowledgements };
        window.Width = 510;
        window.Height = 440;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Ui.Prepare(window);
        window.Content = Acknowledgements();
        // The returned task is not awaited, so this method returns as soon as the dialog opens
        // while the dialog stays modal to owner.
        window.ShowDialog(owner);
    }

    static Control Acknowledgements()
    {
        var dependencies = new List<Control>();

        // Each tuple becomes one row whose button hands its third element to FileManager.Open. The
        // fourth Row argument is always null here.
        foreach (var (name, license, address) in new[]
        {
            ("xterm.js", "MIT License", "https://xtermjs.org"),
            ("WebKitGTK", "LGPL 2.1", "https://webkitgtk.org"),
            ("Avalonia", "MIT License", "https://avaloniaui.net"),
            (".NET", "MIT License", "https://dotnet.microsoft.com"),
            ("Tmds.DBus.Protocol", "MIT License", "https://github.com/tmds/Tmds.DBus"),
            ("Bouncy Castle", "MIT License", "https://www.bouncycastle.org"),
            ("Fluent System Icons", "MIT License", "https://github.com/microsoft/fluentui-system-icons"),
        })
            dependencies.Add(Ui.Row(name, license, Ui.Button(Strings.About_Website, () => FileManager.Open(address)), null));

        return Ui.Page(Strings.About_Acknowledgements,
                       Ui.Card(dependencies.ToArray()),
                       Ui.Footer(Strings.About_AcknowledgementsText));
    }

    public AboutView(bool compact)
    {
        // The top margin is 20 in compact mode and 28 otherwise, and the other three sides stay
        // the same.
        Margin = new Thickness(32, compact ? 20 : 28, 32, 24);

        var header = new StackPanel();
        header.HorizontalAlignment = HorizontalAlignment.Center;
        // The logo is 96 in compact mode and 112 otherwise, and the title below follows with 24
        // against 28.
        var icon = Ui.Logo(compact ? 96 : 112);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        header.Children.Add(icon);

        header.Children.Add(new TextBlock
        {
            Text = "Deck",
            FontSize = compact ? 24 : 28,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        });
        var version = Ui.Secondary(string.Format(Strings.About_Version, AppInfo.DisplayVersion), top: 2);
        version.HorizontalAlignment = HorizontalAlignment.Center;
        version.FontSize = 13;
        header.Children.Add(version);
        var tagline = Ui.Secondary(Strings.About_Tagline, top: 14);
        tagline.TextAlignment = TextAlignment.Center;
        tagline.FontSize = 13;
        tagline.MaxWidth = 340;
        header.Children.Add(tagline);
        Children.Add(header);

        var list = new StackPanel();
        list.Margin = new Thickness(0, 18, 0, 0);
        list.HorizontalAlignment = HorizontalAlignment.Center;
        list.MaxWidth = 360;

        // Each feature is one horizontal row. The glyph gets a fixed width of 26 so that all texts
        // start in one column, and each text wraps at 320 inside the list's 360 limit.
        foreach (var (symbol, text) in new[]
        {
            ("\uF4CC", Strings.Linux_AboutFeatureWorkspaces),
            ("\uEB61", Strings.Linux_AboutFeatureSplit),
            ("\uF1F9", Strings.Linux_AboutFeatureAi),
            (Icons.LockClosed, Strings.Linux_AboutFeatureSsh),
            (Icons.History, Strings.Linux_AboutFeatureRestore),
            (Icons.Code, Strings.Linux_AboutOpenSource),
        })
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            var glyph = Ui.Icon(symbol, color: "AccentTextFillColorPrimaryBrush");
            glyph.Width = 26;
            row.Children.Add(glyph);
            row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 320 });
            list.Children.Add(row);
        }
        Children.Add(list);

        // In compact mode the third argument is null, so no Settings button is created. The full
        // layout's Settings button does nothing while App.Window is null.
        var actions = Ui.Buttons(
            Ui.Button(Strings.Update_WhatsNew, () => FileManager.Open(AppInfo.WebPage("whats-new"))),
            Ui.Button(Strings.Help_Website, () => FileManager.Open(AppInfo.WebPage("help"))),
            compact ? null : Ui.Button(Strings.About_Settings, () => App.Window?.Settings.Open()));
        actions.HorizontalAlignment = HorizontalAlignment.Center;
        actions.Margin = new Thickness(0, 20, 0, 0);
        Children.Add(actions);

        var copyright = Ui.Secondary(AppInfo.Copyright, top: 18);
        copyright.HorizontalAlignment = HorizontalAlignment.Center;
        Children.Add(copyright);

        var license = Ui.Secondary(Strings.Linux_AboutLicense, top: 2);
        license.HorizontalAlignment = HorizontalAlignment.Center;
        license.TextAlignment = TextAlignment.Center;
        Children.Add(license);

        var built = Ui.Secondary(Strings.About_MadeIn, top: 2);
        built.HorizontalAlignment = HorizontalAlignment.Center;
        Children.Add(built);


        // Compact mode appends the acknowledgements card and build details after the legal lines,
        // where the full layout has none.
        if (compact)
            AddDetails();
    }

    void AddDetails()
    {
        Children.Add(Acknowledgements());
        Children.Add(BuildDetails());
    }

    internal static Control BuildDetails()
    {
        var build = BuildInfo.Current;
        // Built falls back to the Unknown string when BuiltAt is null; otherwise it uses the "g"
        // short date and time of the current culture. The revision and path entries are null when
        // missing, and the list passes those nulls to SettingsUi.Group.
        return SettingsUi.Group(
            Strings.About_ThisBuild,
            [
                SettingsUi.Row(Strings.About_Built, build.BuiltAt?.ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? Strings.About_Unknown),
                build.SourceRevision is { } source ? SettingsUi.Row(Strings.About_Revision, source) : null,
                build.ExecutablePath is { } path ? SettingsUi.Row(Strings.About_Path, path) : null,
            ]);
    }
}
