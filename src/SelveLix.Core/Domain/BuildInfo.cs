using System.Globalization;
using System.Reflection;

namespace SelveLix.Core.Domain;

/// <summary>What the build stamped into the program (version, source commit, build time) and where it runs from.</summary>
public sealed record BuildInfo(string Version, DateTimeOffset? BuiltAt, string? SourceRevision, string? ExecutablePath)
{
    public static BuildInfo Current { get; } = Read(typeof(BuildInfo).Assembly);

    /// <summary>For example "1.0.0 (6b08be4, built 2025-01-31 12:00 UTC)"; missing parts are left out.</summary>
    public string SummaryText
    {
        get
        {
            var parts = new List<string>();
            if (SourceRevision is { } revision) parts.Add(revision.Length > 7 ? revision[..7] : revision);
            if (BuiltAt is { } built) parts.Add("built " + built.UtcDateTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC");
            return parts.Count == 0 ? Version : $"{Version} ({string.Join(", ", parts)})";
        }
    }

    private static BuildInfo Read(Assembly assembly)
    {
        // The SDK appends "+<commit>" (SourceRevisionId) to the informational version when the
        // source is a git checkout.
        string informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        int plus = informational.IndexOf('+');
        using var stamp = assembly.GetManifestResourceStream("BuiltAt");
        string? built = stamp is null ? null : new StreamReader(stamp).ReadToEnd().Trim();
        // Started through the dotnet host, the program is the entry assembly rather than dotnet.
        string? path = Environment.ProcessPath;
        if (path is null || Path.GetFileNameWithoutExtension(path) == "dotnet") path = Assembly.GetEntryAssembly()?.Location;
        return new BuildInfo(
            plus < 0 ? informational : informational[..plus],
            DateTimeOffset.TryParse(built, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? at : null,
            plus < 0 || plus == informational.Length - 1 ? null : informational[(plus + 1)..],
            string.IsNullOrEmpty(path) ? null : path);
    }
}
