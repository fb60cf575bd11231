/*
 * Builds launch commands for the codex CLI and lists resumable sessions by talking to `codex
 * app-server` over stdio with line-delimited JSON requests. Resolve assembles the
 * working-directory, terminal-title and optional bypass arguments, checks and normalizes a session
 * UUID from the request, and hands them to Codex, which locates the executable or throws.
 * ListAsync starts the app-server, sends initialize and then the initialized notice, and pages
 * through thread/list by cursor. It keeps only entries with a UUID id and a matching cwd, turns
 * its own 25-second timeout into a TimeoutException, and shuts the process down in finally.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace SelveLix.Core.Deck;

public static class ChatGptSessions
{
    public static LaunchCommand Codex(params string[] args)
    {
        // Passes ~/.local/bin/codex to ShellEnvironment.Find alongside the bare name; a null
        // result means no executable was found.
        var executable = ShellEnvironment.Find("codex", Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin", "codex"));
        return executable is null
            ? throw new FileNotFoundException(L.T("Error_CodexMissing", "Install the OpenAI Codex CLI, or add codex to your PATH, to use the ChatGPT profiles."))
            : new LaunchCommand(executable, args);
    }

    public static LaunchCommand Resolve(string profile, JsonElement request, string directory, bool bypass)
    {
        var args = new List<string>
        {
            "-C", directory,
            "-c", /*lang=toml*/ "tui.terminal_title=[\"thread-id\",\"thread-title\"]"
        };
        if (bypass) args.Add("--dangerously-bypass-approvals-and-sandbox");
        // GetString throws if sessionId is present but neither a string nor null.
        string? sessionId = request.TryGetProperty("sessionId", out var id) ? id.GetString() : null;
        if (!string.IsNullOrWhiteSpace(sessionId))
        {
            // Format "D" accepts only 32 hex digits with hyphens, so braced or unhyphenated ids
            // are rejected; ToString("D") then yields the lowercase canonical form.
            if (!Guid.TryParseExact(sessionId, "D", out var guid))
                throw new ArgumentException(L.T("Error_CodexIdUuid", "Enter a valid Codex session UUID."));
            sessionId = guid.ToString("D");
            args.AddRange(["resume", sessionId]);
        }
        else if (profile == "chatgpt-resume") throw new ArgumentException(L.T("Error_ChooseCodex", "Choose the Codex session to resume."));
        // SessionId stays null for a new session.
        return Codex(args.ToArray()) with { SessionId = sessionId };
    }

    public static async Task<List<SessionChoice>> ListAsync(string directory, CancellationToken cancel)
    {
        var command = Codex("app-server", "--listen", "stdio://");
        var start = new ProcessStartInfo(command.Executable)
        {
            WorkingDirectory = directory, UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8
        };
        foreach (var argument in command.Arguments) start.ArgumentList.Add(argument);
        foreach (var (key, value) in ShellEnvironment.ForPane()) start.Environment[key] = value;
        using var proc = Process.Start(start)
            ?? throw new IOException(L.T("Error_CodexListStart", "The Codex session list could not start."));
        // Keeps a slow CLI or an orphaned pipe from blocking the profile's opening.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        linked.CancelAfter(TimeSpan.FromSeconds(25));
        // The empty handler with BeginErrorReadLine drains stderr so a full pipe cannot stall the
        // child.
        proc.ErrorDataReceived += static (_, _) => { };
        proc.BeginErrorReadLine();
        int sequence = 0;
        try
        {
        // Sends one request with the next id, then skips stdout lines until one carries that
        // integer id. An error member becomes an IOException, and end of stream throws. The result
        // is cloned because the parsed document is disposed on return.
        async Task<JsonElement> Command(string method, object? parameters)
        {
            var id = ++sequence;
            var line = JsonSerializer.Serialize(new { method, id, @params = parameters });
            await proc.StandardInput.WriteLineAsync(line.AsMemory(), linked.Token);
            await proc.StandardInput.FlushAsync(linked.Token);
            while (await proc.StandardOutput.ReadLineAsync(linked.Token) is string response)
            {
                using var doc = JsonDocument.Parse(response);
                var root = doc.RootElement;
                if (!root.TryGetProperty("id", out var answer) || !answer.TryGetInt32(out var value) || value != id) continue;
                if (root.TryGetProperty("error", out var error))
                    throw new IOException(error.GetProperty("message").GetString() ?? L.T("Error_CodexRead", "Codex could not read sessions."));
                return root.GetProperty("result").Clone();
            }
            throw new IOException(L.T("Error_CodexClosed", "Codex closed the session list. Check the CLI installation."));
        }

        await Command("initialize", new { clientInfo = new { name = "deck", version = "1.0" } });
        // The notification has no id and expects no reply; it is not flushed here but goes out
        // with the next Command's flush.
        await proc.StandardInput.WriteLineAsync("""{"method":"initialized"}""".AsMemory(), linked.Token);
        var all = new List<SessionChoice>();
        string? cursor = null;
        do
        {
            // The cursor is null on the first page, and each page holds at most 100 entries.
            var page = await Command("thread/list", new { cwd = directory, limit = 100, cursor, sourceKinds = new[] { "cli", "vscode", "appServer" } });
            foreach (var item in page.GetProperty("data").EnumerateArray())
            {
                if (!Guid.TryParseExact(item.GetProperty("id").GetString(), "D", out var id)) continue;
                // Trailing separators are trimmed before an ordinal comparison, so "/a/b/" matches
                // "/a/b" but differing case does not.
                if (!string.Equals(Path.TrimEndingDirectorySeparator(item.GetProperty("cwd").GetString() ?? ""),
                        Path.TrimEndingDirectorySeparator(directory), StringComparison.Ordinal)) continue;
                // The name is preferred; if it is absent or Label returns null, the preview is
                // used.
                string? title = item.TryGetProperty("name", out var name) ? SessionChoice.Label(name.GetString()) : null;
                title ??= item.TryGetProperty("preview", out var preview) ? SessionChoice.Label(preview.GetString()) : null;
                // The bounds are the range FromUnixTimeSeconds accepts, so an out-of-range epoch
                // yields null instead of throwing.
                DateTimeOffset? at = item.TryGetProperty("updatedAt", out var seconds) && seconds.TryGetInt64(out var epoch) &&
                      epoch is >= -62135596800L and <= 253402300799L
                        ? DateTimeOffset.FromUnixTimeSeconds(epoch) : null;
                all.Add(new SessionChoice(id.ToString(), title, at));
            }
            cursor = page.TryGetProperty("nextCursor", out var next) ? next.GetString() : null;
        }
        while (!string.IsNullOrEmpty(cursor));
        return all;
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // Only cancellation from the internal timeout is converted; cancellation by the caller
            // propagates unchanged.
            throw new TimeoutException(L.T("Error_CodexTimeout", "Codex took too long to list sessions. Try again, or enter the session UUID."));
        }
        finally
        {
            // Closing stdin lets the server exit on its own; if it has not exited within 500 ms,
            // its whole process tree is killed.
            proc.StandardInput.Close();
            if (!proc.HasExited && !proc.WaitForExit(500)) proc.Kill(entireProcessTree: true);
        }
    }
}
