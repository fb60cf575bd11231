using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SelveLix.Core.Reviews;

/// <summary>
/// The installation's id for reviews, ideas and the install count, and the maker's web addresses.
/// </summary>
public static class InstallationId
{
    private const string Site = "https://belsarel.com/";

    /// <summary>The languages the web site has besides English.</summary>
    private static readonly string[] SiteLanguages = ["de", "fr", "es", "it", "pt-BR", "ja", "zh-Hans", "zh-Hant", "ko", "el"];

    /// <summary>The web service's base address: BELSAREL_SERVICE_URL when set, always ending in '/'.</summary>
    public static Uri ServiceAddress
    {
        get
        {
            string? value = Environment.GetEnvironmentVariable("BELSAREL_SERVICE_URL");
            if (string.IsNullOrWhiteSpace(value)) value = Site + "api/";
            return new Uri(value.EndsWith('/') ? value : value + "/");
        }
    }

    /// <summary>The id from the machine id, or the fallback's when the machine has none.</summary>
    public static string For(string product, Func<string> fallback) =>
        FromMachineId(product, ReadMachineId()) ?? fallback();

    /// <summary>
    /// A hash of the product and the machine id shaped as a GUID: each product gets its own id and
    /// the machine id cannot be read back from it.
    /// </summary>
    public static string? FromMachineId(string product, string? machineId)
    {
        if (machineId is null) return null;
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(product + "\n" + machineId));
        return new Guid(hash.AsSpan(0, 16)).ToString("D");
    }

    /// <summary>The systemd or D-Bus machine id, or null when neither file has one.</summary>
    public static string? ReadMachineId()
    {
        foreach (string path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id) return id;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>The site's language segment for a culture ("de-AT" gives "de"), or null for English and unknown ones.</summary>
    public static string? SiteLanguage(string cultureName)
    {
        CultureInfo culture;
        try { culture = CultureInfo.GetCultureInfo(cultureName); }
        catch (CultureNotFoundException) { return null; }
        string code = ReviewLanguage.Code(culture, SiteLanguages);
        return code == "en" ? null : code.ToLowerInvariant();
    }

    public static Uri ReviewAddress(string product, string language, string id) =>
        Page(language, $"{product}/review?installation={Uri.EscapeDataString(id)}");

    public static Uri IdeaAddress(string product, string language, string id) =>
        Page(language, $"{product}/ideas?installation={Uri.EscapeDataString(id)}");

    public static Uri CoffeeAddress(string language) => Page(language, "coffee");

    /// <summary>Like AppInfo.WebPage: the language segment comes first, e.g. de/deck/review.</summary>
    private static Uri Page(string language, string page) =>
        new(Site + (SiteLanguage(language) is { } code ? code + "/" : "") + page);
}
