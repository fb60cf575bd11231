/*
 * Builds the claude command line for new, resumed or cloud-picked conversations, and reads the
 * claude config folder to list and name saved transcripts. Resolve, List, GetName and
 * HasConversation find transcripts through FindTranscript and ProjectDirectories, which map a
 * working folder to a subfolder of projects. They then get titles and turn flags from
 * ReadTranscript, which parses only bounded windows of each JSON-lines file. GetActive reads a
 * separate per-process metadata file under sessions to match a running process to its
 * conversation. File reads go through OpenMetadata, and read or parse failures yield null, except
 * in Resolve, which throws.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelveLix.Core.Deck;

public static class ClaudeSessions
{
    /// <summary>
    /// Size cap in bytes (64 KiB) for a per-process metadata file, and also the length of the tail
    /// window that ReadTranscript parses.
    /// </summary>
    const int MetadataWindow = 65_536;

    static string ConfigDirectory
    {
        get
        {
            // A non-empty CLAUDE_CONFIG_DIR replaces the default .claude folder in the user
            // profile; the sessions and projects paths are built under this value.
            var value = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
            return string.IsNullOrEmpty(value)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude")
                : value;
        }
    }

    /// <summary>
    /// Chooses among three launches. The cloud picker is used when resuming with no id and
    /// cloudPicker is true; --resume is used when a transcript exists for the id; --session-id is
    /// used otherwise. Resuming with no id, or with an id that has no saved transcript, throws.
    /// </summary>
    public static LaunchCommand Resolve(string profile, JsonElement request, string directory, bool skipPermissions)
    {
        if (!Directory.Exists(directory))
            throw new DirectoryNotFoundException(L.T("Error_ClaudeFolderMissing", "The Claude folder does not exist. Choose another one in Settings."));

        // Looks up claude on the PATH through ShellEnvironment.Find, with two profile-relative
        // fallbacks; if none is found, the launch stops with FileNotFoundException.
        var claude = ShellEnvironment.Find("claude", new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin", "claude"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "local", "claude")
        })
        ?? throw new FileNotFoundException(L.T("Error_ClaudeMissing", "Install Claude Code, or add claude to your PATH, then try again."));

        var suppliedId = Text(request, "sessionId");
        bool resuming = profile == "claude-resume";

        if (resuming && string.IsNullOrEmpty(suppliedId) &&
            request.TryGetProperty("cloudPicker", out var picker) &&
            picker.ValueKind == JsonValueKind.True)
        {
            // Empty cloud id: Claude opens its own interactive cloud session picker.
            return new LaunchCommand(
                claude,
                skipPermissions
                    ? ["--teleport", "--dangerously-skip-permissions"]
                    : ["--teleport"]);
        }

        if (resuming && string.IsNullOrEmpty(suppliedId))
            throw new ArgumentException(L.T("Error_ChooseClaude", "Choose a Claude conversation to resume."));

        // No id yields a fresh GUID. A supplied id must be a hyphenated D-format GUID that is not
        // all zeros, else ArgumentException is thrown. Reformatting with D gives one lowercase
        // form for the file lookup.
        Guid id = string.IsNullOrEmpty(suppliedId)
            ? Guid.NewGuid()
            : Guid.TryParseExact(suppliedId, "D", out var parsed) && parsed != Guid.Empty ? parsed : throw new ArgumentException(L.T("Error_ClaudeIdUuid", "The Claude conversation ID must be a UUID."));
        var sid = id.ToString("D");

        // A found transcript switches the launch to --resume, and its name is copied into
        // SessionName.
        string? transcript = suppliedId is null ? null : FindTranscript(directory, sid);
        if (resuming && transcript is null)
            throw new FileNotFoundException(L.F("Error_ClaudeNoTranscript", "Claude conversation {0} has no saved transcript on this computer.", sid));

        var args = new List<string> { transcript is null ? "--session-id" : "--resume", sid };
        if (skipPermissions) args.Add("--dangerously-skip-permissions");

        return new LaunchCommand(claude, args.ToArray())
        {
            SessionId = sid,
            SessionName = transcript is null ? null : ReadTranscript(transcript)?.Name
        };
    }

    /// <summary>
    /// Lists conversations for a folder, newest first by last write time. Only .jsonl files named
    /// as a GUID with a readable transcript count. A transcript whose recorded cwd differs from the
    /// folder by ordinal comparison is dropped, while one with no recorded cwd is kept.
    /// </summary>
    public static IReadOnlyList<SessionChoice> List(string directory)
    {
        var choices = new List<(DateTime Modified, SessionChoice Session)>();
        // Normalizing makes "/a/b/" and "/a/b" compare equal with the transcript folders.
        var folder = NormalizeFolder(directory);

        foreach (var project in ProjectDirectories(folder))
        {
            foreach (var file in new DirectoryInfo(project).EnumerateFiles("*.jsonl"))
            {
                if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file.Name), "D", out var id)) continue;
                var transcript = ReadTranscript(file.FullName);
                if (transcript is null) continue;
                if (transcript.Folder is not null &&
                    !string.Equals(folder, transcript.Folder, StringComparison.Ordinal))
                    continue;
                choices.Add((file.LastWriteTimeUtc, new SessionChoice(id.ToString("D"), transcript.Name, file.LastWriteTimeUtc)));
            }
        }

        return choices.OrderByDescending(item => item.Modified).Select(item => item.Session).ToArray();
    }

    public static string? GetName(string directory, string id)
    {
        // Returns null for a non-GUID id, for a missing or empty transcript, or for an unreadable
        // one.
        return Guid.TryParseExact(id, "D", out var parsed) && FindTranscript(directory, parsed.ToString("D")) is { } file
            ? ReadTranscript(file)?.Name
            : null;
    }

    public static bool HasConversation(string directory, string id)
    {
        // True only when the transcript has at least one line whose type is user or assistant, so
        // a file that holds only metadata does not count.
        return Guid.TryParseExact(id, "D", out var parsed) &&
               FindTranscript(directory, parsed.ToString("D")) is { } file &&
               ReadTranscript(file)?.HasTurns == true;
    }

    public static ClaudeActivity? GetActive(int processId, DateTime startedUtc)
    {
        // Metadata for a running process is read from sessions/<pid>.json, with the pid formatted
        // invariantly.
        var path = Path.Combine(ConfigDirectory, "sessions", processId.ToString(CultureInfo.InvariantCulture) + ".json");
        try
        {
            using var stream = OpenMetadata(path);
            // Files above 64 KiB are ignored rather than parsed.
            if (stream.Length > MetadataWindow) return null;
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;
            // The file must be a JSON object whose pid equals processId and whose sessionId is a
            // D-format GUID.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("pid", out var rawPid) ||
                !rawPid.TryGetInt32(out var activePid) ||
                activePid != processId ||
                !Guid.TryParseExact(Text(root, "sessionId"), "D", out var activeId))
                return null;

            // The preferred check is that procStart equals the start time read from /proc, so a
            // file left by an earlier process with the same pid is rejected. If either value is
            // unavailable, startedAt in Unix milliseconds must be no earlier than startedUtc minus
            // two seconds. With startedUtc at 10:00:00, 09:59:58.5 passes and 09:59:57 fails.
            if (long.TryParse(Text(root, "procStart"), out var expected) && ProcessStart(processId) is { } actual)
            {
                if (actual != expected) return null;
            }
            else if (!root.TryGetProperty("startedAt", out var rawStarted) ||
                     !rawStarted.TryGetInt64(out var startedMilliseconds) ||
                     DateTimeOffset.FromUnixTimeMilliseconds(startedMilliseconds).UtcDateTime < startedUtc.AddSeconds(-2)) return null;

            return new ClaudeActivity(
                activeId.ToString("D"),
                SessionChoice.Label(Text(root, "name")),
                AbsoluteFolder(Text(root, "cwd")));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    static long? ProcessStart(int processId)
    {
        try
        {
            // /proc/<pid>/stat field 22 is the process start time.
            var stat = File.ReadAllText($"/proc/{processId}/stat");
            // The command name in parentheses can hold spaces, so fields are split after the last
            // ')'. The first field after it is field 3, so index 19 is field 22.
            var close = stat.LastIndexOf(')');
            var fields = stat[(close + 2)..].Split(' ');
            return fields.Length > 19 && long.TryParse(fields[19], out var ticks) ? ticks : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Searches the folder's own project directories first, then every project directory, and
    /// returns the first non-empty file named &lt;id&gt;.jsonl; zero-length files are skipped.
    /// </summary>
    static string? FindTranscript(string directory, string id)
    {
        var filename = id + ".jsonl";
        var projects = Path.Combine(ConfigDirectory, "projects");
        if (!Directory.Exists(projects)) return null;

        foreach (var project in ProjectDirectories(NormalizeFolder(directory)).Concat(Directory.EnumerateDirectories(projects)))
        {
            var file = new FileInfo(Path.Combine(project, filename));
            if (file.Exists && file.Length > 0) return file.FullName;
        }
        return null;
    }

    static IEnumerable<string> ProjectDirectories(string directory)
    {
        var projects = Path.Combine(ConfigDirectory, "projects");
        if (!Directory.Exists(projects)) return [];

        // Each character outside ASCII letters and digits becomes '-', so /home/me/my app becomes
        // -home-me-my-app. Up to 200 characters the match is exact. Longer names are matched by
        // their first 200 characters followed by '-' and any suffix.
        var encoded = Regex.Replace(directory.Normalize(), "[^a-zA-Z0-9]", "-");
        if (encoded.Length <= 200) return Path.Combine(projects, encoded) is string exact && Directory.Exists(exact) ? [exact] : [];
        return Directory.EnumerateDirectories(projects, encoded[..200] + "-*");
    }

    /// <summary>
    /// Folder is the first absolute cwd seen, Name is the chosen title, and HasTurns records
    /// whether any user or assistant entry was seen.
    /// </summary>
    sealed record Transcript(string? Folder, string? Name, bool HasTurns);

    static Transcript? ReadTranscript(string file)
    {
        try
        {
            using var stream = OpenMetadata(file);
            var length = stream.Length;
            // An empty transcript counts as missing.
            if (length == 0) return null;

            // The beginning finds the folder and first reply; the end has current titles and later replies.
            string? folder = null, custom = null, generated = null, preview = null;
            bool hasTurns = false;
            // Parses each newline-separated line of the window as JSON, and lines cut at a window
            // edge fail to parse and are skipped. Folder and preview keep their first value, while
            // both titles take the last non-null one, so later entries win.
            void ReadWindow(long offset, int count)
            {
                stream.Position = offset;
                var bytes = new byte[count];
                var read = stream.ReadAtLeast(bytes, count, false);
                foreach (var line in Encoding.UTF8.GetString(bytes, 0, read).Split('\n'))
                {
                    if (line.Length == 0) continue;
                    try
                    {
                        using var document = JsonDocument.Parse(line);
                        var entry = document.RootElement;
                        folder ??= AbsoluteFolder(Text(entry, "cwd"));
                        custom = SessionChoice.Label(Text(entry, "customTitle")) ?? custom;
                        generated = SessionChoice.Label(Text(entry, "aiTitle")) ?? generated;
                        var type = Text(entry, "type");
                        hasTurns |= type is "user" or "assistant";
                        if (type == "user") preview ??= UserPreview(entry);
                    }
                    catch (JsonException) { }
                }
            }

            const int header = 128 * 1024;
            // The head covers up to 128 KiB, and only longer files get a second pass over the last
            // 64 KiB. For a 200,000-byte file the windows are 0–131,071 and 134,464–199,999.
            // Between 128 and 192 KiB the windows overlap, which the first-value and last-value
            // rules tolerate.
            ReadWindow(0, (int)Math.Min(header, length));
            if (length > header) ReadWindow(length - MetadataWindow, MetadataWindow);
            // A user-set title beats a generated one, which beats the first user message preview.
            return new(folder, custom ?? generated ?? preview, hasTurns);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Sharing ReadWrite and Delete lets these reads open files that another process is still
    /// writing or may delete.
    /// </summary>
    static FileStream OpenMetadata(string file) =>
        new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    static string NormalizeFolder(string directory) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
    /// <summary>
    /// Blank or relative cwd values become null, so they never match or set a folder.
    /// </summary>
    static string? AbsoluteFolder(string? value) =>
        string.IsNullOrWhiteSpace(value) || !Path.IsPathFullyQualified(value)
            ? null
            : NormalizeFolder(value);

    /// <summary>
    /// Yields null unless value is an object whose key holds a JSON string; numbers and nulls are
    /// not converted.
    /// </summary>
    static string? Text(JsonElement value, string key) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(key, out var raw) && raw.ValueKind == JsonValueKind.String
            ? raw.GetString()
            : null;

    /// <summary>
    /// Skips meta and sidechain entries. Content may be a plain string, or an array of blocks, in
    /// which case the first text block that passes Present is used.
    /// </summary>
    static string? UserPreview(JsonElement entry)
    {
        if (entry.TryGetProperty("isMeta", out var meta) && meta.ValueKind == JsonValueKind.True) return null;
        if (entry.TryGetProperty("isSidechain", out var sidechain) && sidechain.ValueKind == JsonValueKind.True) return null;
        if (!entry.TryGetProperty("message", out var message) ||
            message.ValueKind != JsonValueKind.Object ||
            !message.TryGetProperty("content", out var content)) return null;

        if (content.ValueKind == JsonValueKind.String) return Present(content.GetString());
        if (content.ValueKind == JsonValueKind.Array)
            foreach (var block in content.EnumerateArray())
                if (Text(block, "type") == "text" && Present(Text(block, "text")) is { } text) return text;
        return null;
    }

    /// <summary>
    /// Drops any label that still begins with '&lt;' after SessionChoice.Label.
    /// </summary>
    internal static string? Present(string? raw)
    {
        var value = SessionChoice.Label(raw);
        return value?.StartsWith('<') == true ? null : value;
    }
}
