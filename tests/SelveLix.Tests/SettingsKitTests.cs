using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using BelsaRel.SettingsKit;
using Xunit;

namespace SelveLix.Tests;

public class SettingsKitTests
{
    [AvaloniaFact]
    public void ShowBuildsTheNamedSection()
    {
        var built = new List<string>();
        SettingsSection Section(string id) => new(id, id, SettingsIcon.Glyph("x", FontFamily.Default), _ => { built.Add(id); return new TextBlock(); });
        var window = new SettingsWindow(new SettingsConfig { Sections = [Section("a"), Section("b")] }, "b");
        window.View.Show("a");
        window.View.Show("b");
        // Only the shown section is built, anew each time it is shown.
        Assert.Equal(["b", "a", "b"], built);
    }

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public void LinkRunsItsActionElseOpensItsUrl(bool withAction)
    {
        var opened = new List<string>();
        var ran = false;
        var links = new List<SettingsLinkItem>();
        var context = new SettingsContext(new SettingsConfig { App = new SettingsAppInfo { Links = links }, OpenUrl = opened.Add });
        // The list is read when the page is built, so items added before then are shown.
        links.Add(new SettingsLinkItem("Site", "https://example.org/", withAction ? () => ran = true : null));
        var page = SettingsAbout.Page(context);
        var link = page.GetLogicalDescendants().OfType<HyperlinkButton>().Single(b => (string?)b.Content == "Site");
        link.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(withAction, ran);
        Assert.Equal(withAction ? [] : ["https://example.org/"], opened);
    }

    [AvaloniaFact]
    public void GroupSkipsNullRows()
    {
        var group = SettingsUi.Group("Title", [SettingsUi.Row("a"), null, SettingsUi.Row("b")]);
        Assert.Equal(["a", "b"], group.GetLogicalDescendants().OfType<SettingsRow>().Select(r => r.Label.Text));
    }
}
