/*
 * Covers core pieces that need no changed environment: reading a page of cloud tasks, cleaning
 * labels for session choices, normalizing deck settings loaded from JSON, the workspace layout
 * store with its pending write and handling of bad files, and running a command in a
 * pseudo-terminal. Each test builds its input inline or in its own temporary folder, and removes
 * what it creates.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SelveLix.Core.Deck;
using SelveLix.Core.Terminal;
using Xunit;

namespace SelveLix.Tests;

public class CoreTests
{
    static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void CodexCloudReadPageKeepsOnlyPlausibleTasksAndRefusesAnotherShape()
    {
        // Only entries with a simple id and an https task address on the expected host, whose last
        // path step is that id, are kept; both task path forms and a trailing slash pass, while
        // the other host, plain http, an id with a space, a different last step, a missing address
        // and a non-object entry are dropped.
        var page = CodexCloud.ReadPage(Json("""
            {"cursor":"next-1","tasks":[
              {"id":"task_1","title":"Fix  the\nbuild","status":"ready","updated_at":"2025-01-02T03:04:05Z","url":"https://chatgpt.com/codex/tasks/task_1"},
              {"id":"task_2","title":"task_2","url":"https://chatgpt.com/codex/cloud/tasks/task_2/"},
              {"id":"bad id","url":"https://chatgpt.com/codex/tasks/bad id"},
              {"id":"task_3","url":"http://chatgpt.com/codex/tasks/task_3"},
              {"id":"task_4","url":"https://evil.example/codex/tasks/task_4"},
              {"id":"task_5","url":"https://chatgpt.com/codex/tasks/other"},
              {"id":"task_6"}, 7]}
            """));
        Assert.Equal(["task_1", "task_2"], page.Sessions.Select(s => s.Id));
        // Runs of spaces and the newline in the title collapse to single spaces.
        Assert.Equal(("Fix the build", "ready"), (page.Sessions[0].Name, page.Sessions[0].Status));
        Assert.Equal(new DateTimeOffset(2025, 1, 2, 3, 4, 5, TimeSpan.Zero), page.Sessions[0].UpdatedAt);
        // A title that only repeats the id carries no name.
        Assert.Null(page.Sessions[1].Name);
        Assert.Equal("next-1", page.NextCursor);
        // A blank cursor means there is no next page.
        Assert.Null(CodexCloud.ReadPage(Json("""{"tasks":[],"cursor":" "}""")).NextCursor);
        // A tasks value that is an object instead of an array is refused with JsonException.
        Assert.Throws<JsonException>(() => CodexCloud.ReadPage(Json("""{"tasks":{}}""")));
    }

    /// <summary>
    /// Control characters, the zero-width space and runs of whitespace collapse to single spaces
    /// and the ends are trimmed; text left empty, or a bare GUID, gives no label.
    /// </summary>
    [Theory]
    [InlineData("  Fix\u0007 \t the\u200B\r\n build  ", "Fix the build")]
    [InlineData("\u0007", null)]
    [InlineData("0f8fad5b-d9cb-469f-a165-70867728950e", null)]
    public void SessionChoiceLabelCleansText(string text, string? label) =>
        Assert.Equal(label, SessionChoice.Label(text));

    [Fact]
    public void SessionChoiceLabelIsCutWithoutSplittingACharacter()
    {
        var label = SessionChoice.Label(new string('a', 139) + "😀😀");
        // 139 + the two units of one emoji pass the cap of 140, then the ellipsis.
        Assert.Equal(new string('a', 139) + "😀…", label);
    }

    [Fact]
    public void DeckSettingsNormalizeFallsBackToDefaults()
    {
        // The default profile, blank directory, theme and extra profile key are all values the
        // settings do not accept, so each falls back.
        var loaded = JsonSerializer.Deserialize<DeckSettings>("""
            {"defaultProfile":"nope","defaultDirectory":"  ","terminalTheme":"pink",
             "profiles":{"claude-new":{"directory":"  ","bypassPermissions":false},"other":{"directory":"/x"}}}
            """, DeckSettings.Json)!;
        var settings = DeckSettings.Normalize(loaded);
        Assert.Equal(("shell", "default"), (settings.DefaultProfile, settings.TerminalTheme));
        Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), settings.DefaultDirectory);
        // Profiles end up with exactly the known assistant keys: the unknown key is dropped and
        // missing ones are added.
        Assert.Equal(DeckSettings.Assistants.Order(), settings.Profiles.Keys.Order());
        Assert.Equal(new AssistantSettings("", false), settings.Profiles["claude-new"]);
        // A blank profile directory makes the profile use the default folder.
        Assert.Equal(settings.DefaultDirectory, settings.FolderFor("claude-new"));
        // Valid values are kept, and a null Profiles from JSON is tolerated.
        var kept = DeckSettings.Normalize(new DeckSettings { DefaultProfile = "chatgpt-new", TerminalTheme = "ember", DefaultDirectory = "/srv", Profiles = null! });
        Assert.Equal(("chatgpt-new", "ember", "/srv"), (kept.DefaultProfile, kept.TerminalTheme, kept.DefaultDirectory));
        Assert.All(kept.Profiles.Values, p => Assert.Equal(new AssistantSettings(), p));
    }

    [Fact]
    public void WorkspaceStoreSavesLoadsAndKeepsABadFileAside()
    {
        var folder = Directory.CreateTempSubdirectory("deck-ws").FullName;
        try
        {
            // With no layout file yet, Layout is null.
            var store = new WorkspaceStore(folder);
            Assert.Null(store.Layout);
            // Only version 1 is accepted.
            Assert.Throws<ArgumentException>(() => store.Set(new JsonObject { ["version"] = 2, ["workspaces"] = new JsonArray() }));
            var layout = new JsonObject { ["version"] = 1, ["workspaces"] = new JsonArray(new JsonObject { ["name"] = "One" }) };
            store.Set(layout);
            // Clearing the caller's object after Set does not change what is flushed, as the
            // read-back below shows.
            layout["workspaces"]!.AsArray().Clear();
            Assert.True(store.HasPending);
            store.Flush();
            Assert.False(store.HasPending);
            // A fresh store on the same folder reads the flushed layout back, and only one file
            // remains in the folder afterward.
            Assert.Equal("One", (string?)new WorkspaceStore(folder).Layout!["workspaces"]![0]!["name"]);
            Assert.Single(Directory.GetFiles(folder));

            var path = Path.Combine(folder, "layout.json");
            // Both an unparsable file and one whose version is not a number load as null and are
            // moved aside under names matching layout.json.*.invalid, giving two distinct files.
            foreach (var bad in new[] { "{not json", """{"version":"x","workspaces":[]}""" })
            {
                File.WriteAllText(path, bad);
                Assert.Null(new WorkspaceStore(folder).Layout);
            }
            var kept = Directory.GetFiles(folder, "layout.json.*.invalid");
            Assert.Equal(2, kept.Length);
            Assert.Contains(kept, file => File.ReadAllText(file) == "{not json");
        }
        finally { Directory.Delete(folder, true); }
    }

    // HOME is left out, so a variable of this process must not reach the child.
    [Fact]
    public async Task PtyRunsACommandWithExactlyTheGivenEnvironment()
    {
        // The script reads one line, prints its own pid, that line, FOO and HOME or unset, then
        // the terminal size, and exits with 3; the environment holds only FOO and PATH.
        using var pty = Pty.Start("/bin/sh",
            ["-c", "read line; printf '%s|%s|%s|%s|' \"$$\" \"$line\" \"$FOO\" \"${HOME-unset}\"; stty size; exit 3"],
            new Dictionary<string, string> { ["FOO"] = "bar baz", ["PATH"] = "/usr/bin:/bin" }, Path.GetTempPath(), 70, 20);
        // Resizes before any output, so stty size reports 21 rows and 81 columns; the arguments
        // here are columns, then rows.
        pty.Resize(81, 21);
        // The carriage return ends the line the script reads, as a terminal in its default mode
        // turns it into a newline.
        pty.Stream.Write(Encoding.UTF8.GetBytes("hello\r"));
        var output = new StringBuilder();
        var buffer = new byte[4096];
        try
        {
            int count;
            // Each blocking read runs on a worker under a ten-second limit so a stuck terminal
            // cannot hang the test; a zero-byte read ends the loop.
            while ((count = await Task.Run(() => pty.Stream.Read(buffer, 0, buffer.Length)).WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken)) > 0)
                output.Append(Encoding.UTF8.GetString(buffer, 0, count));
        }
        // The terminal reports EIO once the child has gone.
        catch (IOException) { }
        // The process id is the child's own, as Claude's session files name it.
        Assert.Contains($"{pty.ProcessId}|hello|bar baz|unset|21 81\r\n", output.ToString());
        // The script's exit code comes through Exit.
        Assert.Equal(3, await pty.Exit.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken));
    }
}
