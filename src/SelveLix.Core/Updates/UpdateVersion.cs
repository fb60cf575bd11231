namespace SelveLix.Core.Updates;

/// <summary>
/// Compares dotted version numbers such as "1.10.2"; only the first word counts and a "-" or "+"
/// suffix is ignored, so "1.2.0+abc (Debug)" reads as 1.2.0.
/// </summary>
public static class UpdateVersion
{
    /// <summary>The numeric parts of a version, or null when it is not a version.</summary>
    public static int[]? Parse(string? text)
    {
        var word = (text ?? "").Trim().Split(' ')[0].TrimStart('v', 'V').Split('-', '+')[0];
        var parts = word.Split('.');
        var numbers = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, null, out numbers[i])) return null;
        return numbers;
    }

    /// <summary>Negative, zero or positive as a is older than, equal to or newer than b; missing parts count as 0.</summary>
    public static int Compare(int[] a, int[] b)
    {
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var order = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
            if (order != 0) return order;
        }
        return 0;
    }

    /// <summary>True when offered is a higher version than current; an unreadable one is never newer.</summary>
    public static bool IsNewer(string offered, string current) =>
        Parse(offered) is { } a && Compare(a, Parse(current) ?? []) > 0;
}
