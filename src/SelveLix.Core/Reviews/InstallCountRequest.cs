using System.Globalization;

namespace SelveLix.Core.Reviews;

/// <summary>One day's install count; Day is the UTC date "yyyy-MM-dd".</summary>
public sealed record InstallCountRequest(string Id, string Product, string Platform, string Version, string Os, string Day)
{
    public static InstallCountRequest From(string id, string product, string platform, string version, string os) =>
        new(id, product, platform, version, os, DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
}
