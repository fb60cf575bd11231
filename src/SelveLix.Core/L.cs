using System.Globalization;

namespace SelveLix.Core;

/// <summary>The Core's user-facing texts: the resource for Strings.Culture, else the English given.</summary>
internal static class L
{
    public static string T(string key, string english) =>
        Resources.Strings.ResourceManager.GetString(key, Resources.Strings.Culture) ?? english;

    public static string F(string key, string english, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(key, english), args);
}
