using System.Globalization;

namespace SelveLix.Core.Reviews;

public static class ReviewLanguage
{
    /// <summary>
    /// The first of the codes that the culture or one of its parents names ("de-AT" gives "de"),
    /// or "en" when none does.
    /// </summary>
    public static string Code(CultureInfo culture, IEnumerable<string> codes)
    {
        var known = codes.ToArray();
        for (var c = culture; !string.IsNullOrEmpty(c.Name); c = c.Parent)
            if (known.FirstOrDefault(code => string.Equals(code, c.Name, StringComparison.OrdinalIgnoreCase)) is { } code)
                return code;
        return "en";
    }
}
