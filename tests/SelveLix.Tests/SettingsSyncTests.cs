/*
 * Drives settings-sync engines end to end over a temporary folder tree: each test builds one
 * computer's Preferences and an engine under its own subfolder, points engines at a shared folder,
 * then checks the preferences, the shared file and the engine status. Engines are collected as
 * they are made, so Dispose can stop them all before the tree is deleted. Because posted work runs
 * inline, most checks follow Choose directly; the Applied signal is waited on only where a change
 * arrives later through the folder.
 */
using System.Text.Json.Nodes;
using BelsaRel.SettingsSync;
using SelveLix.Foundation;
using Xunit;

namespace SelveLix.Tests;

public sealed class SettingsSyncTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets a fresh root and never sees another
    /// test's files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("sync-test").FullName;
    private readonly List<SettingsSyncEngine> _engines = [];
    private string Shared => Path.Combine(_root, "shared");
    /// <summary>
    /// The shared folder and the staging folder both hold the settings file under this one name.
    /// </summary>
    private string FileIn(string folder) => Path.Combine(folder, "deck.settings.json");

    public void Dispose()
    {
        // Engines are disposed before the tree is deleted, so none is still using the folders as
        // they go.
        _engines.ForEach(e => e.Dispose());
        Directory.Delete(_root, true);
    }

    /// The preferences of one computer, kept in its own settings folder.
    private Preferences Prefs(string name) => Preferences.Load(Path.Combine(_root, name, Preferences.FileName));

    /// The app's engine over those preferences, with synchronous post and a signal for Applied.
    private (SettingsSyncEngine Engine, ManualResetEventSlim Applied) Engine(Preferences p, string name)
    {
        // The last argument runs each posted action at once on the caller's thread, so anything
        // applied during Choose is already done, and Applied already set, when Choose returns.
        var engine = new SettingsSyncEngine(AppSettingsSync.AppId, "1.2.0", Path.Combine(_root, name), AppSettingsSync.Settings(p), a => a());
        var applied = new ManualResetEventSlim();
        engine.Attach(p);
        // The handler is added before Start, so an apply made while starting still sets the
        // signal.
        engine.Applied += applied.Set;
        engine.Start();
        _engines.Add(engine);
        return (engine, applied);
    }

    /// The folder appears at once with its file, as a mount would.
    private void WriteShared(string json)
    {
        // Building the file elsewhere and moving the whole folder means the shared folder never
        // exists without a complete file. Directory.Move needs the target to be absent, so a test
        // calls this at most once.
        var staging = Directory.CreateDirectory(Path.Combine(_root, "staging")).FullName;
        File.WriteAllText(FileIn(staging), json);
        Directory.Move(staging, Shared);
    }

    [Fact]
    public void ChangeOnOneComputerReachesTheOther()
    {
        // b starts with a non-default language so the test can see the folder's value replace it.
        Preferences a = Prefs("a"), b = Prefs("b");
        b.Language = "de";
        var (one, _) = Engine(a, "a");
        var (two, applied) = Engine(b, "b");
        Directory.CreateDirectory(Shared);
        // Computer a seeds the folder with its own settings, and b then adopts them.
        one.Choose(Shared, FolderAnswer.UseThisComputersSettings);
        two.Choose(Shared, FolderAnswer.UseFolderSettings);
        Assert.True(applied.IsSet);
        // The System setting has its own root; its default stands for null.
        Assert.Equal("system", JsonNode.Parse(File.ReadAllText(FileIn(Shared)))!["system"]!["general.language"]!.GetValue<string>());
        Assert.Null(b.Language);
        // The signal is cleared first so the wait below succeeds only on the apply caused by the
        // theme change.
        applied.Reset();
        a.TerminalTheme = "deck";
        // a's change is written to the folder by engine one and picked up by engine two later, so
        // the test waits rather than checking at once.
        Assert.True(applied.Wait(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken));
        Assert.Equal("deck", b.TerminalTheme);
        Assert.Equal(SyncStatusKind.Synced, two.Status);
        // The chosen folder is remembered under the settings folder.
        two.Dispose();
        // A new engine over freshly loaded preferences for b finds the folder again from what b's
        // settings folder kept.
        Assert.Equal(Shared, Engine(Prefs("b"), "b").Engine.Folder);
    }

    /// <summary>
    /// Cases are a truncated object, a non-object root, another app's id, and format "1.10", which
    /// counts as newer than the app's 1.2.0 because 10 is above 2.
    /// </summary>
    [Theory]
    [InlineData("{ \"app\": ", SyncFileProblem.InvalidJson)]
    [InlineData("[1, 2]", SyncFileProblem.InvalidJson)]
    [InlineData("{\"app\":\"notes\",\"version\":\"1.0\",\"shared\":{}}", SyncFileProblem.OtherApp)]
    [InlineData("{\"app\":\"deck\",\"version\":\"1.10\",\"shared\":{}}", SyncFileProblem.NewerFormat)]
    public void InvalidFileIsReportedAndLeftUntouched(string json, SyncFileProblem problem)
    {
        WriteShared(json);
        var (engine, applied) = Engine(Prefs("a"), "a");
        engine.Choose(Shared, FolderAnswer.UseThisComputersSettings);
        Assert.Equal((SyncStatusKind.Invalid, problem), (engine.Status, engine.Problem));
        // Neither answer writes to a broken file, which the later byte-for-byte comparison
        // confirms.
        engine.Choose(Shared, FolderAnswer.UseFolderSettings);
        Assert.Equal(SyncStatusKind.Invalid, engine.Status);
        Assert.Equal(json, File.ReadAllText(FileIn(Shared)));
        Assert.False(applied.IsSet);
        // A folder chosen after it starts without the old problem.
        engine.StopSyncing();
        engine.Choose(Directory.CreateDirectory(Path.Combine(_root, "empty")).FullName, FolderAnswer.UseThisComputersSettings);
        Assert.Equal(SyncStatusKind.Synced, engine.Status);
    }

    [Fact]
    public void MissingFolderWaitsAndIsPickedUpWhenItReturns()
    {
        var p = Prefs("a");
        var (engine, applied) = Engine(p, "a");
        // The shared folder does not exist yet, so the engine waits instead of failing.
        engine.Choose(Shared, FolderAnswer.UseFolderSettings);
        Assert.Equal(SyncStatusKind.Waiting, engine.Status);
        WriteShared("{\"app\":\"deck\",\"version\":\"1.2\",\"shared\":{\"terminal.theme\":\"deck\"}}");
        Assert.True(applied.Wait(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken));
        Assert.Equal("deck", p.TerminalTheme);
        Assert.Equal(SyncStatusKind.Synced, engine.Status);
    }

    [Fact]
    public void RejectedValueIsSkipped()
    {
        // "neon" is refused for the theme, which keeps "default", while the accepted update flag
        // is still applied.
        WriteShared("{\"app\":\"deck\",\"version\":\"1.0\",\"shared\":{\"terminal.theme\":\"neon\",\"updates.check_automatically\":false}}");
        var p = Prefs("a");
        var (engine, applied) = Engine(p, "a");
        engine.Choose(Shared, FolderAnswer.UseFolderSettings);
        Assert.True(applied.IsSet);
        Assert.Equal(("default", false), (p.TerminalTheme, p.CheckForUpdates));
    }

    [Theory]
    [InlineData(FolderAnswer.UseFolderSettings, "deck", "deck")]
    [InlineData(FolderAnswer.UseThisComputersSettings, "default", "default")]
    [InlineData(FolderAnswer.Neither, "default", "deck")]
    public void FolderAnswerDecidesWhichSettingsWin(FolderAnswer answer, string here, string there)
    {
        WriteShared("{\"app\":\"deck\",\"version\":\"1.2\",\"shared\":{\"terminal.theme\":\"deck\"}}");
        var p = Prefs("a");
        var (engine, _) = Engine(p, "a");
        // The file is present before any choice, so the folder already counts as holding settings.
        Assert.True(engine.HoldsSettings(Shared));
        engine.Choose(Shared, answer);
        Assert.Equal(here, p.TerminalTheme);
        Assert.Equal(there, JsonNode.Parse(File.ReadAllText(FileIn(Shared)))!["shared"]!["terminal.theme"]!.GetValue<string>());
        // Neither copies nothing either way and leaves the engine without a folder.
        Assert.Equal(answer == FolderAnswer.Neither ? null : Shared, engine.Folder);
    }
}
