/*
 * Turns a terminal profile name and a JSON request into a LaunchCommand of program plus arguments.
 * The shell and bash profiles come from ShellEnvironment, and the four chat-session profiles are
 * handed to ClaudeSessions or ChatGptSessions with the directory and permission flag. The ssh,
 * sftp, scp and ftp profiles read hosts or paths from the request through Field, which rejects
 * unusable values before any program is chosen. A missing program raises FileNotFoundException
 * with a localized install hint, and an unknown profile raises ArgumentException.
 */
using System.Text.Json;

namespace SelveLix.Core.Deck;

public static class Profiles
{
    /// <summary>
    /// Each of these ten names has an arm in Resolve, so a name added here needs one there too.
    /// </summary>
    public static readonly string[] All =
    [
        "shell",
        "bash",
        "claude-resume", "claude-new", "chatgpt-resume", "chatgpt-new",
        "ssh", "scp", "ftp", "sftp",
    ];

    /// <summary>The first FTP client found (ftp, then lftp), or null if there is none.</summary>
    public static string? FtpClient =>
        ShellEnvironment.Find("ftp") ?? ShellEnvironment.Find("lftp");

    /// <summary>
    /// Finds an OpenSSH program the way this process would start one.
    /// /usr/bin is tried first, since a launcher may hand the deck a PATH without it.
    /// </summary>
    private static string OpenSsh(string name) =>
        ShellEnvironment.Find(name, $"/usr/bin/{name}") ??
        throw new FileNotFoundException(L.F("Error_NotFound", "Could not find {0}. {1}", name, L.T("Linux_ErrorOpenSshHelp", "Install the OpenSSH client with your distribution's package manager, then try again.")));

    /// <summary>
    /// For scp the source argument precedes the destination; for ftp an absent or blank host yields
    /// no argument at all.
    /// </summary>
    public static LaunchCommand Resolve(string profile, JsonElement request, string directory, bool skipPermissions) => profile switch
    {
        "shell" => new(ShellEnvironment.LoginShell, []),
        "bash" => new(ShellEnvironment.Bash ?? throw new FileNotFoundException(L.F("Error_NotFound", "Could not find {0}. {1}", "bash", L.T("Linux_ErrorBashHelp", "Install bash with your distribution's package manager, then try again."))), []),
        "claude-new" or "claude-resume" => ClaudeSessions.Resolve(profile, request, directory, skipPermissions),
        "chatgpt-new" or "chatgpt-resume" => ChatGptSessions.Resolve(profile, request, directory, skipPermissions),
        "ssh" => new(OpenSsh("ssh"), [Field(request, "host")]),
        "sftp" => new(OpenSsh("sftp"), [Field(request, "host")]),
        "scp" => new(OpenSsh("scp"), [Field(request, "source"), Field(request, "destination")]),
        "ftp" => new(FtpClient ?? throw new FileNotFoundException(L.F("Error_NotFound", "Could not find {0}. {1}", "ftp", L.T("Linux_ErrorFtpHelp", "Install an FTP client such as ftp or lftp with your distribution's package manager."))), Field(request, "host", optional: true) is { Length: > 0 } host ? [host] : []),
        _ => throw new ArgumentException(L.T("Error_UnknownProfile", "This terminal profile is not known.")),
    };

    /// <summary>
    /// Any name other than source or host, destination included, is labelled Destination in the
    /// error message.
    /// </summary>
    private static string FieldName(string name) => name switch
    {
        "source" => L.T("Web_FieldSource", "Source"),
        "host" => L.T("Web_FieldHostOrSession", "Host or saved session"),
        _ => L.T("Web_FieldDestination", "Destination"),
    };

    public static string Field(JsonElement request, string name, bool optional = false)
    {
        // A missing or non-string property is treated as empty, and whitespace around a string is
        // trimmed.
        var value = request.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? (element.GetString() ?? "").Trim()
            : "";
        // Because && binds tighter than ||, emptiness fails only required fields, while a leading
        // '-' or any control character fails every field; for example " -p 22" trims to "-p 22"
        // and is rejected.
        if (!optional && value.Length == 0 || value.StartsWith('-') || value.Any(char.IsControl))
            throw new ArgumentException(L.F("Error_InvalidField", "Enter a valid {0}. Type options in a shell instead.", FieldName(name)));
        return value;
    }
}
