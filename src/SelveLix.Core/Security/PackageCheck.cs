using System.Security.Cryptography;

namespace SelveLix.Core.Security;

/// <summary>
/// Checks a downloaded package against the size and SHA-256 the update feed gives.
/// </summary>
public static class PackageCheck
{
    /// <summary>True when the file has exactly the expected size and SHA-256 (hex, any case).</summary>
    public static bool Matches(string path, long size, string sha256)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != size) return false;
        using var stream = info.OpenRead();
        return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), sha256.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Refuses a file whose size or hash differs from the feed's.</summary>
    public static void Verify(string path, long size, string sha256)
    {
        if (!Matches(path, size, sha256))
            throw new InvalidDataException("The downloaded package does not match the update feed (size or SHA-256).");
    }
}
