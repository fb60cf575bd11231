/*
 * Fetches one page of Codex Cloud tasks by launching the codex CLI as a child process and turning
 * its JSON into a CloudPage. ListAsync builds the arguments, starts the process with redirected
 * streams under a 25-second limit linked to the caller's token, maps failures to IOException or
 * TimeoutException, then hands the parsed root to ReadPage. ReadPage also works on JSON alone: it
 * checks the top-level shape, filters each task through the id check and TaskUrl, and cleans title
 * and status with SessionChoice.Label.
 */
using System.Diagnostics;
using System.Text.Json;

namespace SelveLix.Core.Deck;

/// <summary>The tasks you see in the Codex sidebar on chatgpt.com, read via the same `codex cloud list` the CLI itself uses.</summary>
public static class CodexCloud
{
    #region Reading

    /// <summary>Run `codex cloud list` directly (never through a shell), therefore body text cannot inject anything.</summary>
    public static async Task<CloudPage> ListAsync(string? cursor, CancellationToken cancel)
    {
        // The page size is fixed at 20; the cursor comes from the previous CloudPage.
        List<string> arguments = ["cloud", "list", "--json", "--limit", "20"];
        // On the first page the cursor is null and no cursor argument is sent.
        if (cursor is not null) arguments.Add("--cursor=" + cursor);
        LaunchCommand launch = ChatGptSessions.Codex([.. arguments]);

        // Standard input is closed at once so Codex never waits for an ignored prompt, which would
        // otherwise stall here until the timeout.
        ProcessStartInfo info = new(launch.Executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        // ArgumentList passes each argument as its own element, so no quoted command line is built
        // by hand.
        foreach (string argument in launch.Arguments) info.ArgumentList.Add(argument);
        // Variables from ShellEnvironment.ForPane(null) override inherited ones key by key.
        foreach (KeyValuePair<string, string> pair in ShellEnvironment.ForPane(null)) info.Environment[pair.Key] = pair.Value;

        using Process proc = Process.Start(info) ?? throw new IOException(L.T("Error_CloudStart", "The Codex Cloud task list could not start."));
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The linked source fires on either the caller's token or this limit; the
        // OperationCanceledException filter below tells the two apart.
        timeout.CancelAfter(TimeSpan.FromSeconds(25)); // bounds a Codex process that never answers

        try
        {
            proc.StandardInput.Close();
            // Both streams are drained at the same time as the exit wait, so a full stderr pipe
            // cannot block the child while stdout is being read.
            Task<string> output = proc.StandardOutput.ReadToEndAsync(timeout.Token);
            Task<string> errors = proc.StandardError.ReadToEndAsync(timeout.Token);
            await Task.WhenAll(output, errors, proc.WaitForExitAsync(timeout.Token)).ConfigureAwait(false);
            if (proc.ExitCode != 0)
            {
                string error = await errors;
                // A plain case-insensitive substring match on stderr; "authenticat" covers
                // authenticate, authenticated and authentication.
                bool signIn = error.Contains("401", StringComparison.OrdinalIgnoreCase)
                    || error.Contains("403", StringComparison.OrdinalIgnoreCase)
                    || error.Contains("log in", StringComparison.OrdinalIgnoreCase)
                    || error.Contains("login", StringComparison.OrdinalIgnoreCase)
                    || error.Contains("sign in", StringComparison.OrdinalIgnoreCase)
                    || error.Contains("unauthorized", StringComparison.OrdinalIgnoreCase)
                    || error.Contains("forbidden", StringComparison.OrdinalIgnoreCase)
                    || error.Contains("authenticat", StringComparison.OrdinalIgnoreCase);
                throw signIn
                    ? new IOException(L.T("Error_CloudSignIn", "Sign in to Codex with an account that has Codex Cloud, then try again."))
                    : new IOException(L.F("Error_CloudLoad", "Codex could not load cloud tasks (exit code {0}). Run codex cloud list in a terminal for details.", proc.ExitCode));
            }

            using JsonDocument page = JsonDocument.Parse(await output);
            // ReadPage's JsonException is raised inside this try, so it gets the same
            // unreadable-list IOException as a parse failure.
            return ReadPage(page.RootElement);
        }
        catch (JsonException exception)
        {
            throw new IOException(L.T("Error_CloudUnreadable", "Codex returned a cloud task list it could not read."), exception);
        }
        catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
        {
            // Only the 25-second limit becomes a TimeoutException; cancellation by the caller
            // propagates unchanged.
            throw new TimeoutException(L.T("Error_CloudTimeout", "Codex Cloud took too long to answer. Try again."));
        }
        finally
        {
            try
            {
                // This runs on every path, including success, and kills the whole process tree if
                // the process is still running.
                if (!proc.HasExited) proc.Kill(true);
            }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) when (proc.HasExited) { }
        }
    }

    /// <summary>The page shape, without a process. Items lacking a plausible id and an https chatgpt.com task URL are skipped, never guessed.</summary>
    public static CloudPage ReadPage(JsonElement data)
    {
        // The root must be an object with a "tasks" array, otherwise ListAsync reports an
        // unreadable list.
        if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty("tasks", out JsonElement tasks) || tasks.ValueKind != JsonValueKind.Array)
            throw new JsonException(L.T("Error_CloudUnreadable", "Codex returned a cloud task list it could not read."));

        List<CloudSession> items = [];
        foreach (JsonElement task in tasks.EnumerateArray())
        {
            if (task.ValueKind != JsonValueKind.Object) continue;
            string? id = Text(task, "id");
            // The id must be 1 to 200 characters of ASCII letters, digits, '-' or '_'. For
            // example, "task_e-12" passes and "a/b" is skipped, so the id fits as one path segment
            // in TaskUrl.
            if (string.IsNullOrEmpty(id) || id.Length > 200 || !id.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_')) continue;
            // The link must point at this same id; otherwise the item is skipped.
            Uri? link = TaskUrl(Text(task, "url"), id);
            if (link is null) continue;
            string? title = SessionChoice.Label(Text(task, "title"));
            // A timestamp without an offset is read as UTC, and one that cannot be parsed gives a
            // null update time.
            items.Add(new CloudSession(
                id,
                title == id ? null : title, // Codex falls back to the bare id; that name carries nothing.
                SessionChoice.Label(Text(task, "status")),
                DateTimeOffset.TryParse(Text(task, "updated_at"), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset at) ? at : null,
                link));
        }

        // A missing or blank cursor means there is no next page.
        string? next = Text(data, "cursor");
        return new(items, string.IsNullOrWhiteSpace(next) ? null : next);
    }

    /// <summary>
    /// Non-string values such as numbers or JSON null give null, the same as a missing property.
    /// </summary>
    private static string? Text(JsonElement root, string property)
        => root.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static Uri? TaskUrl(string? value, string id)
    {
        // IdnHost compares the ASCII form of the host; port 443 is the only port accepted and user
        // info is rejected.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? link) || link.Scheme != Uri.UriSchemeHttps
            || link.IdnHost is not ("chatgpt.com" or "chat.openai.com") || !link.IsDefaultPort || link.UserInfo.Length > 0)
            return null;
        string path = link.AbsolutePath.TrimEnd('/');
        // Only these three exact paths match; an extra segment yields null.
        return path == "/codex/tasks/" + id || path == "/codex/cloud/tasks/" + id || path == "/remote/" + id ? link : null;
    }
    #endregion
}
