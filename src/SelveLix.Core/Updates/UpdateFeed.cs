using System.Text.Json;

namespace SelveLix.Core.Updates;

/// <summary>One package of the update feed: its address, size in bytes and SHA-256 (hex).</summary>
public sealed record UpdatePackage(Uri Url, long Size, string Sha256);

/// <summary>The update feed: the newest version, whether it is critical, its notes and a package per format.</summary>
public sealed record UpdateFeed(string Version, bool Critical, string Notes, IReadOnlyDictionary<PackageFormat, UpdatePackage> Packages)
{
    /// <summary>The feed's key for each package format.</summary>
    public static string Key(PackageFormat format) => format switch
    {
        PackageFormat.Deb => "deb",
        PackageFormat.RpmFedora => "rpm-fedora",
        PackageFormat.RpmOpenSuse => "rpm-opensuse",
        _ => "arch",
    };

    /// <summary>
    /// Reads the feed's JSON; package addresses resolve against the feed's own and unknown keys are
    /// skipped. A malformed feed throws JsonException.
    /// </summary>
    public static UpdateFeed Parse(string json, Uri address)
    {
        var raw = JsonSerializer.Deserialize<Raw>(json, JsonSerializerOptions.Web)
            ?? throw new JsonException("The update feed is empty.");
        if (UpdateVersion.Parse(raw.Version) is null) throw new JsonException($"The update feed's version \"{raw.Version}\" is not a version.");
        var packages = new Dictionary<PackageFormat, UpdatePackage>();
        foreach (var format in Enum.GetValues<PackageFormat>())
        {
            if (raw.Packages?.GetValueOrDefault(Key(format)) is not { } p) continue;
            if (p.Url is null || p.Sha256 is null || p.Size <= 0) throw new JsonException($"The update feed's \"{Key(format)}\" package is incomplete.");
            packages[format] = new UpdatePackage(new Uri(address, p.Url), p.Size, p.Sha256);
        }
        return new UpdateFeed(raw.Version!, raw.Critical, raw.Notes ?? "", packages);
    }

    sealed record Raw(string? Version, bool Critical, string? Notes, Dictionary<string, RawPackage>? Packages);

    sealed record RawPackage(string? Url, long Size, string? Sha256);
}
