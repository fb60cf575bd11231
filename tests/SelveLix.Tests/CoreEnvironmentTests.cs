/*
 * Tests the core deck logic that depends on the process environment. It covers turning launch
 * profiles into executables and arguments, listing and resuming assistant conversations from
 * transcript files, expanding folders as typed, and the daily install count. CoreEnvironment gives
 * each test class a temporary HOME with a folder for placeholder programs and a made-up config
 * folder variable. It saves every variable it overrides and restores them on Dispose. Because
 * these tests rewrite process-wide variables, they share the Environment collection, whose
 * definition turns off parallel runs so no two tests see each other's HOME.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using SelveLix.Core.Deck;
using SelveLix.Core.Reviews;
using Xunit;

namespace SelveLix.Tests;

/// <summary>Tests that change environment variables run alone, one at a time.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public sealed class EnvironmentCollection;

/// <summary>
/// A temporary HOME (read afresh on every lookup, unlike the PATH snapshot ShellEnvironment
/// keeps) whose ~/.local/bin holds fake programs, and a made-up CLAUDE_CONFIG_DIR.
/// </summary>
[Collection("Environment")]
public abstract class CoreEnvironment : IDisposable
{
    /// <summary>
    /// Holds each variable's value from before its first override in this test.
    /// </summary>
    readonly Dictionary<string, string?> _saved = [];
    /// <summary>
    /// A new temporary folder per test instance, deleted with all its contents on Dispose.
    /// </summary>
    protected readonly string Home = Directory.CreateTempSubdirectory("deck-home").FullName;
    protected readonly string Work;
    /// <summary>
    /// Only a path: nothing creates it until a test writes transcripts or session files under it.
    /// </summary>
    protected string Claude => Path.Combine(Home, "claude-config");

    protected CoreEnvironment()
    {
        // The space in the folder name checks that paths with spaces pass through whole.
        Work = Directory.CreateDirectory(Path.Combine(Home, "my work")).FullName;
        Set("HOME", Home);
        Set("CLAUDE_CONFIG_DIR", Claude);
    }

    protected void Set(string name, string? value)
    {
        // TryAdd keeps the earliest value, so a name set twice still restores what the process had
        // before the test.
        _saved.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>
    /// Creates an empty executable script under HOME/.local/bin and returns its path, so lookups
    /// that search that folder find it as if it were installed.
    /// </summary>
    protected string Fake(string name)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Home, ".local", "bin")).FullName, name);
        File.WriteAllText(path, "#!/bin/sh\n");
        // The user execute bit is what lets a program lookup accept the file.
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>
    /// Parses a request string into the element the resolvers read; the document is not disposed.
    /// </summary>
    protected static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    public void Dispose()
    {
        // A saved null removes the variable, restoring an unset state.
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(Home, true);
    }
}

public sealed class CoreProfilesTests : CoreEnvironment
{
    /// <summary>
    /// Resolves against the test's work folder; skip is passed last and turns on the bypass flag in
    /// the assistant cases below.
    /// </summary>
    LaunchCommand Resolve(string profile, string request, bool skip = false) => Profiles.Resolve(profile, Json(request), Work, skip);

    [Fact]
    public void LocalShellsStartWithoutArguments()
    {
        var (shell, bash) = (Resolve("shell", "{}"), Resolve("bash", "{}"));
        // The plain shell profile uses the login shell as is, and bash resolves to a path ending
        // in bash; neither gets arguments.
        Assert.Equal((ShellEnvironment.LoginShell, 0), (shell.Executable, shell.Arguments.Length));
        Assert.Equal(("bash", 0), (Path.GetFileName(bash.Executable), bash.Arguments.Length));
    }

    [Theory]
    [InlineData("ssh", """{"host":" me@box "}""", "me@box")]
    [InlineData("scp", """{"source":"a b.txt","destination":"box:/tmp/"}""", "a b.txt|box:/tmp/")]
    public void OpenSshProfilesPassTheirFields(string profile, string request, string arguments)
    {
        // The client is made findable under HOME; the expected arguments split on | so the scp
        // case gives source then destination, and the ssh host loses its surrounding spaces.
        Fake(profile);
        var command = Resolve(profile, request);
        Assert.Equal(profile, Path.GetFileName(command.Executable));
        Assert.Equal(arguments.Split('|'), command.Arguments);
    }

    [Theory]
    [InlineData("ssh", """{"host":7}""")]
    [InlineData("sftp", """{"host":"-oProxyCommand=evil"}""")]
    [InlineData("scp", """{"source":"a","destination":"b\u0007"}""")]
    [InlineData("telnet", """{"host":"box"}""")]
    public void BadFieldsAndUnknownProfilesAreRefused(string profile, string request)
    {
        // Every client is present, so each case fails on its field or profile: a non-string host,
        // a host starting with a dash, a control character in the destination, and a profile name
        // that is not known.
        foreach (var name in new[] { "ssh", "sftp", "scp", "ftp" }) Fake(name);
        Assert.Throws<ArgumentException>(() => Resolve(profile, request));
    }

    [Theory]
    [InlineData("ssh", """{}""", "Host or saved session")]
    [InlineData("scp", """{"destination":"b"}""", "Source")]
    public void AFieldErrorNamesTheField(string profile, string request, string field)
    {
        Fake(profile);
        // The error message must carry the field's label as the user sees it.
        Assert.Contains(field, Assert.Throws<ArgumentException>(() => Resolve(profile, request)).Message);
    }

    [Fact]
    public void FtpNeedsAClientAndTakesAnOptionalHost()
    {
        // A machine with a real client cannot show the missing case.
        if (Profiles.FtpClient is null)
            Assert.Contains("ftp", Assert.Throws<FileNotFoundException>(() => Resolve("ftp", "{}")).Message);
        // From here on a client is present, so no host gives no arguments and a given host is
        // passed as the only argument.
        Fake("ftp");
        Assert.Empty(Resolve("ftp", "{}").Arguments);
        Assert.Equal(["ftp.example.com"], Resolve("ftp", """{"host":"ftp.example.com"}""").Arguments);
    }

    [Fact]
    public void ChatGptProfilesStartCodexInTheFolder()
    {
        var codex = Fake("codex");
        // The title setting passed with -c after the folder in every launch of this profile.
        var title = "tui.terminal_title=[\"thread-id\",\"thread-title\"]";
        var fresh = Resolve("chatgpt-new", "{}");
        Assert.Equal((codex, null), (fresh.Executable, fresh.SessionId));
        Assert.Equal(["-C", Work, "-c", title], fresh.Arguments);
        // The id is lower-cased before use, and skip puts the bypass flag before resume and the
        // id.
        var resume = Resolve("chatgpt-resume", """{"sessionId":"0F8FAD5B-D9CB-469F-A165-70867728950E"}""", skip: true);
        Assert.Equal(["-C", Work, "-c", title, "--dangerously-bypass-approvals-and-sandbox", "resume", "0f8fad5b-d9cb-469f-a165-70867728950e"], resume.Arguments);
        Assert.Equal("0f8fad5b-d9cb-469f-a165-70867728950e", resume.SessionId);
        // A missing id and one that is not a GUID are both refused.
        Assert.Throws<ArgumentException>(() => Resolve("chatgpt-resume", "{}"));
        Assert.Throws<ArgumentException>(() => Resolve("chatgpt-resume", """{"sessionId":"12345"}"""));
    }
}

public sealed class CoreClaudeTests : CoreEnvironment
{
    /// <summary>
    /// Three conversation ids: one whose transcript carries a custom title, one named from its
    /// first real message, and one recorded for another folder.
    /// </summary>
    const string Titled = "0f8fad5b-d9cb-469f-a165-70867728950e", Previewed = "7c9e6679-7425-40de-944b-e07fc1f90ae7",
        Elsewhere = "16fd2706-8baf-433b-82eb-8c7fada847da";

    /// <summary>
    /// Writes a transcript under the projects folder named after Work, and sets its modification
    /// time, which the listing uses for order.
    /// </summary>
    string Transcript(string id, DateTime written, params string[] lines)
    {
        // Every non-alphanumeric character becomes a dash, so a folder such as /tmp/deck-home/my
        // work maps to -tmp-deck-home-my-work.
        var folder = Directory.CreateDirectory(Path.Combine(Claude, "projects", Regex.Replace(Work, "[^a-zA-Z0-9]", "-"))).FullName;
        var path = Path.Combine(folder, id + ".jsonl");
        File.WriteAllLines(path, lines);
        File.SetLastWriteTimeUtc(path, written);
        return path;
    }

    void Transcripts()
    {
        // Serializing the path gives a quoted JSON string, so it embeds directly as the cwd value.
        var cwd = JsonSerializer.Serialize(Work);
        // Its lines include an assistant entry, a generated title, a custom title with a double
        // space and an unreadable line; the expected name is the custom title with the spaces
        // collapsed, and the broken line does not stop the read.
        Transcript(Titled, new DateTime(2025, 1, 1),
            $$$"""{"type":"user","cwd":{{{cwd}}},"message":{"content":"fix the build"}}""",
            """{"type":"assistant"}""", """{"aiTitle":"Generated"}""", """{"customTitle":"Build  fix"}""", "{broken");
        // The first user entry is marked meta and skipped; the name comes from the second entry's
        // text parts, dropping the tag-like part and collapsing the newline and indent.
        Transcript(Previewed, new DateTime(2025, 2, 1),
            $$$"""{"type":"user","isMeta":true,"cwd":{{{cwd}}},"message":{"content":"meta"}}""",
            """{"type":"user","message":{"content":[{"type":"text","text":"<command>"},{"type":"text","text":"second\n talk"}]}}""");
        // Recorded for another folder, so it is left out of this folder's list even though it is
        // newer.
        Transcript(Elsewhere, new DateTime(2025, 3, 1), """{"type":"user","cwd":"/elsewhere","message":{"content":"other"}}""");
        // Its file name is not a GUID, so it is not listed.
        Transcript("notes", new DateTime(2025, 4, 1), """{"type":"user"}""");
    }

    [Fact]
    public void ListShowsThisFoldersConversationsNewestFirst()
    {
        Transcripts();
        // A trailing slash on the folder still matches, and newest first puts the later-written
        // conversation ahead; HOME itself has none.
        Assert.Equal([(Previewed, "second talk"), (Titled, "Build fix")], ClaudeSessions.List(Work + "/").Select(s => (s.Id, s.Name)));
        Assert.Empty(ClaudeSessions.List(Home));
    }

    [Fact]
    public void ResolveResumesAKnownConversationOrStartsANewOne()
    {
        Transcripts();
        var claude = Fake("claude");
        // The upper-case id still matches the stored transcript, and the session name comes from
        // that transcript; skip adds the permissions flag after the id.
        var resume = ClaudeSessions.Resolve("claude-resume", Json($$"""{"sessionId":"{{Titled.ToUpperInvariant()}}"}"""), Work, true);
        Assert.Equal((claude, Titled, "Build fix"), (resume.Executable, resume.SessionId, resume.SessionName));
        Assert.Equal(["--resume", Titled, "--dangerously-skip-permissions"], resume.Arguments);
        var fresh = ClaudeSessions.Resolve("claude-new", Json("{}"), Work, false);
        Assert.Equal("--session-id", fresh.Arguments[0]);
        // A new session gets a fresh id passed after --session-id, and SessionId holds the same
        // GUID in D format.
        Assert.Equal(fresh.SessionId, Guid.Parse(fresh.Arguments[1]).ToString("D"));
        // Asking for the cloud picker gives only --teleport, with no session id.
        Assert.Equal(["--teleport"], ClaudeSessions.Resolve("claude-resume", Json("""{"cloudPicker":true}"""), Work, false).Arguments);
    }

    [Theory]
    [InlineData("claude-resume", "{}", typeof(ArgumentException))]
    [InlineData("claude-resume", """{"sessionId":"00000000-0000-0000-0000-000000000000"}""", typeof(ArgumentException))]
    [InlineData("claude-resume", """{"sessionId":"6ba7b810-9dad-11d1-80b4-00c04fd430c8"}""", typeof(FileNotFoundException))]
    [InlineData("claude-new", "{}", typeof(DirectoryNotFoundException))]
    public void ResolveRefusesWhatItCannotStart(string profile, string request, Type error)
    {
        Fake("claude");
        // Only the new-session case runs in a folder that does not exist, so it is the one
        // expected to fail with DirectoryNotFoundException; exactMatch means a subclass of the
        // named type would not pass.
        var folder = error == typeof(DirectoryNotFoundException) ? Path.Combine(Home, "gone") : Work;
        Assert.IsType(error, Record.Exception(() => ClaudeSessions.Resolve(profile, Json(request), folder, false)), exactMatch: true);
    }

    [Fact]
    public void GetActiveAcceptsOnlyThisProcessesSession()
    {
        const int pid = int.MaxValue - 7;
        // Session files are named after the process id, inside the sessions folder.
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(Claude, "sessions")).FullName, pid + ".json");
        var started = DateTime.UtcNow;
        long Ms(DateTime t) => new DateTimeOffset(t).ToUnixTimeMilliseconds();
        // Rewrites the session file with the given recorded pid and start time, then asks
        // GetActive about the file's own pid against the start time taken above.
        ClaudeActivity? Active(int filePid, DateTime at)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(new { pid = filePid, sessionId = Titled, name = "Live\nname", cwd = Work + "/", startedAt = Ms(at) }));
            return ClaudeSessions.GetActive(pid, started);
        }
        // A start one second earlier is accepted; the newline in the name becomes a space and the
        // trailing slash on cwd is dropped.
        Assert.Equal(new ClaudeActivity(Titled, "Live name", Work), Active(pid, started.AddSeconds(-1)));
        // A pid inside the file that differs from the one in its name is refused.
        Assert.Null(Active(pid + 1, started));
        // A start five seconds earlier is refused, so the recorded start must lie close to the
        // process start.
        Assert.Null(Active(pid, started.AddSeconds(-5)));
        File.WriteAllText(path, "{broken");
        // An unreadable file gives null instead of an exception.
        Assert.Null(ClaudeSessions.GetActive(pid, started));
    }
}

public sealed class CoreFolderTests : CoreEnvironment
{
    [Fact]
    public void CheckedFolderExpandsAndTrimsOrNamesTheFieldAsTyped()
    {
        // Surrounding spaces are trimmed and a lone ~ expands to HOME; below, a trailing slash is
        // dropped, ${HOME} expands too, and / stays as is.
        Assert.Equal(Home, DeckSettings.CheckedFolder(" ~ "));
        Assert.Equal(Work, DeckSettings.CheckedFolder("~/my work/"));
        Assert.Equal(Work, DeckSettings.CheckedFolder("${HOME}/my work"));
        Assert.Equal("/", DeckSettings.CheckedFolder("/"));
        // "~\x" is not expanded; an error quotes the value as typed.
        foreach (var bad in new[] { "$HOME/missing", "~\\my work" })
            Assert.Contains("“" + bad + "”", Assert.Throws<ArgumentException>(() => DeckSettings.CheckedFolder(bad)).Message);
    }
}

public sealed class CoreInstallCountTests : CoreEnvironment
{
    /// <summary>
    /// Records each post and returns the configured status without touching the network; Posted
    /// completes on the first post so async tests can await it, and its continuations run off the
    /// posting thread.
    /// </summary>
    sealed class Service : IInstallCountTransport
    {
        public int Status = 200;
        public List<(Uri Address, string Json)> Posts { get; } = [];
        public TaskCompletionSource Posted { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<int> PostJsonAsync(Uri address, string json, CancellationToken cancel)
        {
            Posts.Add((address, json));
            Posted.TrySetResult();
            return Task.FromResult(Status);
        }
    }

    readonly Service _service = new();
    /// <summary>
    /// _day is the stored last-counted day, _on the user's switch, and _today the day each request
    /// reports.
    /// </summary>
    string? _day;
    bool _on = true;
    string _today = "2025-05-01";

    /// <summary>
    /// Each counter reads the switch and the stored day through these closures and writes the day
    /// back through the last one, so counters made here share state through the fields.
    /// </summary>
    InstallCounter Counter() => new(_service, () => InstallCountRequest.From("id-1", "deck", "linux", "1.2.3", "Debian 13") with { Day = _today },
        () => _on, () => _day, day => _day = day);

    [Fact]
    public async Task StartPostsTodaysCountToTheService()
    {
        // The service address comes from this variable, and install-count is appended to its path.
        Set("BELSAREL_SERVICE_URL", "http://127.0.0.1:9/base");
        using var counter = Counter();
        counter.Start();
        await _service.Posted.Task.WaitAsync(TimeSpan.FromSeconds(10), TestContext.Current.CancellationToken);
        var (address, json) = Assert.Single(_service.Posts);
        Assert.Equal("http://127.0.0.1:9/base/install-count", address.AbsoluteUri);
        // The request fields serialize in this order, with the day taken from _today.
        Assert.Equal("""{"id":"id-1","product":"deck","platform":"linux","version":"1.2.3","os":"Debian 13","day":"2025-05-01"}""", json);
    }

    [Fact]
    public void CountsOnceADayWhileTheSwitchIsOnAndOnlyAfterSuccess()
    {
        using var counter = Counter();
        // With the switch off, nothing is posted.
        _on = false;
        counter.SwitchChanged();
        Assert.Empty(_service.Posts);
        _on = true;
        // A failing status leaves the stored day unset, so the next change tries again.
        _service.Status = 503;
        counter.SwitchChanged();
        Assert.Null(_day);
        _service.Status = 204;
        // The first success posts and stores the day; the second call finds that day stored and
        // does not post, so the count is two: the failed try plus one success.
        counter.SwitchChanged();
        counter.SwitchChanged();
        Assert.Equal((2, "2025-05-01"), (_service.Posts.Count, _day));
        // A new day makes the next change post again and store that day.
        _today = "2025-05-02";
        counter.SwitchChanged();
        Assert.Equal((3, "2025-05-02"), (_service.Posts.Count, _day));
        // A day already stored, e.g. by an earlier run, is not counted again.
        using var next = Counter();
        // A new counter sees the day already stored and posts nothing.
        next.SwitchChanged();
        Assert.Equal(3, _service.Posts.Count);
    }
}
