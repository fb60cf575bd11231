using SelveLix.Foundation;
using Xunit;

namespace SelveLix.Tests;

public class AppTests
{
    static string NewSettingsFile() => Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");

    [Fact]
    public void PreferencesSaveEachChangeAndKeepDefaultsForMissingValues()
    {
        var path = NewSettingsFile();
        File.WriteAllText(path, """{"appearance":"dark"}""");
        var preferences = Preferences.Load(path);
        Assert.True(preferences.CheckForUpdates);
        var changed = new List<string?>();
        preferences.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        preferences.TerminalTheme = "ember";
        preferences.TerminalTheme = "ember";
        preferences.SetProfile("claude-new", a => a with { BypassPermissions = false });

        Assert.Equal(["TerminalTheme", "Profiles"], changed);
        var again = Preferences.Load(path);
        Assert.Equal(("dark", "ember", "system"), (again.Appearance, again.TerminalTheme, Preferences.Load(NewSettingsFile()).Appearance));
        Assert.Equal(new Core.Deck.AssistantSettings("", false), again.Profiles["claude-new"]);
    }

    [Fact]
    public void UnreadablePreferencesGiveDefaults()
    {
        var path = NewSettingsFile();
        File.WriteAllText(path, "{not json");
        Assert.Equal("system", Preferences.Load(path).Appearance);
    }
}
