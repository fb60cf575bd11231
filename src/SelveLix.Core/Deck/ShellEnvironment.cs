using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace SelveLix.Core.Deck;

/// <summary>
/// PATH lives in the account's login profile; a process the desktop launched
/// ignores it. The deck asks that shell once and gives every pane the answer.
/// </summary>
public static class ShellEnvironment
{
    /// <summary>
    /// Null until the first Capture; every reader calls Capture first, so the ! is safe to rely on.
    /// </summary>
    private static Dictionary<string, string>? s_base;

    /// <summary>Remembers this process's startup environment (first call) for the panes to reuse.</summary>
    public static void Capture()
    {
        // Later calls keep the first snapshot, so variables set afterwards never reach panes.
        if (s_base is not null) return;
        var entries = new Dictionary<string, string>(StringComparer.Ordinal);
        // Ordinal keys, since variable names are case-sensitive on Linux.
        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
            if (entry.Key is string key && entry.Value is string value) entries[key] = value;
        s_base = entries;
    }

    /// <summary>
    /// Null until Prepare runs; without it, SearchPath leaves out the login PATH instead of
    /// starting the read itself.
    /// </summary>
    private static Task<string?>? s_loginPath;
    private const string Marker = "__SELVELIX_PATH__";

    /// <summary>Starts reading the login shell's PATH now. The answer takes a second; the window opens while it runs.</summary>
    public static void Prepare() => s_loginPath ??= Task.Run(ReadLoginPath);

    /// <summary>
    /// The account's shell: $SHELL if it names an existing file, then the shell
    /// recorded in the passwd entry, then bash or sh.
    /// </summary>
    public static string LoginShell
    {
        get
        {
            Capture();
            // A relative or stale $SHELL falls through to the passwd entry.
            if (s_base!.TryGetValue("SHELL", out var shell) &&
                Path.IsPathFullyQualified(shell) && File.Exists(shell))
                return shell;
            var recorded = PasswdShell();
            if (recorded is not null && File.Exists(recorded)) return recorded;
            return File.Exists("/bin/bash") ? "/bin/bash" : "/bin/sh";
        }
    }

    public static string LoginShellName => Path.GetFileName(LoginShell);
    public static string? Bash => Find("bash", "/usr/bin/bash", "/bin/bash");

    /// <summary>
    /// Folders to look for programs in: the login shell's PATH (waited for briefly),
    /// this process's PATH, then the usual per-user and system folders.
    /// </summary>
    public static IReadOnlyList<string> SearchPath
    {
        get
        {
            Capture();
            string? login = null;
            // A timeout or a faulted read leaves login null; the task is kept, so a later call
            // waits again and may get the answer.
            var pending = s_loginPath;
            if (pending is not null)
            {
                try
                {
                    if (pending.Wait(TimeSpan.FromSeconds(4))) login = pending.Result;
                }
                catch (AggregateException) { }
            }
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var folders = new List<string>();
            // Append keeps the first copy of a folder, so this order decides which program wins:
            // login PATH, then process PATH, then the fixed folders.
            Append(login, ref folders);
            Append(s_base!.GetValueOrDefault("PATH"), ref folders);
            Append(string.Join(':',
            [
                Path.Combine(home, ".local", "bin"),
                Path.Combine(home, ".claude", "local"),
                Path.Combine(home, ".npm-global", "bin"),
                Path.Combine(home, ".bun", "bin"),
                Path.Combine(home, "bin"),
                "/usr/local/bin", "/usr/bin", "/bin", "/snap/bin",
            ]), ref folders);
            return folders;
        }
    }

    /// <summary>
    /// The first executable among the candidates, then among the search path
    /// folders, or null if there is none.
    /// </summary>
    public static string? Find(string name, params string[] candidates) =>
        candidates.Concat(SearchPath.Select(folder => Path.Combine(folder, name))).FirstOrDefault(IsExecutable);

    /// <summary>A file that is missing, has no execute bit, or cannot be read is not a command.</summary>
    private static bool IsExecutable(string path)
    {
        try
        {
            // Any one of the three execute bits counts, even one that does not apply to this
            // account.
            return File.Exists(path) && (File.GetUnixFileMode(path) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// The environment for a new pane: this process's startup variables without
    /// the deck's own switches, the startup hook and the WebKit rendering
    /// workarounds, plus the full search path, a colour terminal and any extras.
    /// </summary>
    public static Dictionary<string, string> ForPane(IReadOnlyDictionary<string, string>? extra = null)
    {
        Capture();
        // A copy, so a pane's changes never touch the shared snapshot.
        var variables = new Dictionary<string, string>(s_base!, StringComparer.Ordinal);
        foreach (var name in new[] { "BELSAREL_NO_INSTALL_COUNT", "BELSAREL_NO_UPDATE_CHECK", "DOTNET_STARTUP_HOOKS",
                                     "WEBKIT_DISABLE_DMABUF_RENDERER", "WEBKIT_DISABLE_COMPOSITING_MODE" })
            variables.Remove(name);
        // The pane is not the terminal that started the deck.
        variables.Remove("TERM_PROGRAM");
        variables.Remove("VTE_VERSION");
        // Replaces the inherited PATH rather than adding to it.
        variables["PATH"] = string.Join(':', SearchPath);
        variables["TERM"] = "xterm-256color";
        variables["COLORTERM"] = "truecolor";
        // Extras go last and so override PATH, TERM and COLORTERM too.
        if (extra is not null) foreach (var pair in extra) variables[pair.Key] = pair.Value;
        return variables;
    }

    private static string? ReadLoginPath()
    {
        try
        {
            // stdin is redirected and closed at once, so the shell only ever reads EOF.
            using var process = Process.Start(new ProcessStartInfo(LoginShell)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                // -l makes the shell source the login profile, where PATH is extended.
                ArgumentList = { "-l", "-c", $"printf '%s%s%s' {Marker} \"$PATH\" {Marker}" },
            });
            if (process is null) return null;
            process.StandardInput.Close();
            // Unread standard error fills a pipe and stops the shell. Drain it with
            // a handler that ignores every line.
            process.ErrorDataReceived += static (_, _) => { };
            process.BeginErrorReadLine();
            var output = process.StandardOutput.ReadToEndAsync();
            // A hung profile is cut off after 5 seconds; SearchPath waits only 4, so it may fall
            // back before this gives up.
            if (!output.Wait(TimeSpan.FromSeconds(5)))
            {
                // The whole tree goes, taking any programs the profile started as well.
                try { process.Kill(entireProcessTree: true); }
                // The shell happened to exit between the two.
                catch (InvalidOperationException) { }
                return null;
            }
            var text = output.Result;
            // The markers cut off anything the profile prints around the answer:
            // "hi\n__SELVELIX_PATH__/usr/bin:/bin__SELVELIX_PATH__" gives "/usr/bin:/bin".
            var start = text.IndexOf(Marker, StringComparison.Ordinal);
            var end = text.LastIndexOf(Marker, StringComparison.Ordinal);
            return start >= 0 && end > start ? text[(start + Marker.Length)..end] : null;
        }
        catch (Exception exception) when (exception is IOException or Win32Exception or InvalidOperationException)
        { return null; }
    }

    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint geteuid();

    [DllImport("libc", EntryPoint = "getpwuid")]
    private static extern IntPtr getpwuid(uint uid);

    /// <summary>
    /// The shell recorded in the account's passwd entry. pw_shell follows four
    /// pointers and the two 32-bit ids.
    /// </summary>
    private static string? PasswdShell()
    {
        try
        {
            var entry = getpwuid(geteuid());
            // On 64-bit, 4 * 8 + 8 = 40 bytes into the struct.
            return entry == IntPtr.Zero
                ? null
                : Marshal.PtrToStringUTF8(Marshal.ReadIntPtr(entry, 4 * IntPtr.Size + 8));
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        { return null; }
    }

    /// <summary>Which folder a running program was started in, if the system still knows.</summary>
    public static string? WorkingFolder(int processId)
    {
        try
        {
            // The kernel appends " (deleted)" once the folder is removed; such a target is
            // refused.
            var link = new FileInfo($"/proc/{processId}/cwd").LinkTarget;
            return link is { Length: > 0 } path && Path.IsPathFullyQualified(path) && !path.EndsWith(" (deleted)", StringComparison.Ordinal)
                ? path
                : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    private static void Append(string? list, ref List<string> folders)
    {
        if (string.IsNullOrEmpty(list)) return;
        // Empty and relative entries are dropped, since an empty PATH entry means the current
        // folder.
        foreach (var folder in list.Split(':'))
            if (Path.IsPathFullyQualified(folder) && !folders.Contains(folder)) folders.Add(folder);
    }
}
