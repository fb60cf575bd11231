using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelveLix.Core.Deck;

/// <summary>Launch folder and exact terminal profile for one assistant button.</summary>
public sealed record AssistantSettings(string Directory = "", bool BypassPermissions = true);

/// <summary>A small non-secret preference file: defaults in a group and one profile for each assistant button.</summary>
public sealed record DeckSettings
{
    public const string DefaultTheme = "default";

    /// <summary>The theme ids the Settings combo accepts; five palettes beside the default, and nothing else is valid.</summary>
    public static readonly string[] Themes = ["default", "deck", "forest", "ember", "violet", "graphite"];
    public const string ShellProfile = "shell";
    public const string BashProfile = "bash";
    /// <summary>
    /// These ids are the only keys Normalize keeps in Profiles, and they are also valid default
    /// profiles.
    /// </summary>
    public static readonly string[] Assistants = ["claude-new", "claude-resume", "chatgpt-new", "chatgpt-resume"];
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching on read.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        MaxDepth = 256
    };

    public string DefaultProfile { get; init; } = ShellProfile;
    public string DefaultDirectory { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public string TerminalTheme { get; init; } = DefaultTheme;
    public Dictionary<string, AssistantSettings> Profiles { get; init; } =
        Assistants.ToDictionary(id => id, _ => new AssistantSettings());

    /// <summary>Whether the value names one of the palettes the Settings theme combo offers.</summary>
    public static bool IsTheme(string? value) => value is not null && Themes.Contains(value);

    public static bool IsDefaultProfile(string profile)
        => profile is ShellProfile or BashProfile || Assistants.Contains(profile);

    /// <summary>
    /// An empty Directory or an unknown profile id falls back to DefaultDirectory.
    /// </summary>
    public string FolderFor(string profile)
        => Profiles.TryGetValue(profile, out AssistantSettings? configured) && configured.Directory.Length > 0
            ? configured.Directory
            : DefaultDirectory;

    /// <summary>Make a launch error name the real incorrect setting, not an unrelated shortcut.</summary>
    public static string CheckedFolder(string value)
    {
        string expanded = ExpandFolder(value);
        if (!Path.IsPathFullyQualified(expanded) || !Directory.Exists(expanded))
        {
            throw new ArgumentException(L.F("Settings_FolderMissing",
                "Choose an existing folder with its full path. SelveLix could not open “{0}”.", value));
        }
        // This is checked after expansion, but the error quotes the value as typed. Example:
        // "/srv/work/" returns "/srv/work". A one-character result such as "/" is returned untouched.
        string full = Path.GetFullPath(expanded);
        return full.Length <= 1 ? full : Path.TrimEndingDirectorySeparator(full);
    }

    /// <summary>Interactive shell syntax: `~`, `~/x`, `%VAR%` and shell-style `$HOME`/`${HOME}` expanded here.</summary>
    public static string ExpandFolder(string value)
    {
        string text = value.Trim();
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Only "~" and "~/" are expanded; "~\x" is left as it is.
        if (text == "~") text = home;
        else if (text.StartsWith("~/", StringComparison.Ordinal)) text = Path.Combine(home, text[2..]);
        // "$HOME" and "${HOME}" both become "%HOME%" so ExpandEnvironmentVariables can replace
        // them. An unset variable is left as literal "%NAME%".
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\$\{?([A-Za-z_][A-Za-z0-9_]*)\}?", "%$1%");
        return Environment.ExpandEnvironmentVariables(text);
    }

    /// <summary>Keep loaded values valid and copyable, with defaults where a value is missing or unknown.</summary>
    public static DeckSettings Normalize(DeckSettings settings)
    {
        // Profiles is rebuilt with exactly the Assistants keys. Extra keys are dropped, missing
        // ones get defaults, and a null Profiles from loaded JSON is tolerated.
        Dictionary<string, AssistantSettings> profiles = [];
        foreach (string id in Assistants)
        {
            AssistantSettings profile = settings.Profiles?.GetValueOrDefault(id) ?? new();
            // Whitespace-only folders become "" so that FolderFor falls back to DefaultDirectory.
            profiles[id] = profile with { Directory = string.IsNullOrWhiteSpace(profile.Directory) ? "" : profile.Directory };
        }
        return new DeckSettings
        {
            DefaultProfile = IsDefaultProfile(settings.DefaultProfile) ? settings.DefaultProfile : ShellProfile,
            DefaultDirectory = string.IsNullOrWhiteSpace(settings.DefaultDirectory)
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                : settings.DefaultDirectory,
            TerminalTheme = IsTheme(settings.TerminalTheme) ? settings.TerminalTheme : DefaultTheme,
            Profiles = profiles
        };
    }
}
