using SelveLix.Core;

namespace SelveLix.Foundation;

/// <summary>
/// Picks a Latin family to show as the default when the system default is missing or is a
/// CJK family.
/// </summary>
public static class LatinDefaultFont
{
	/// <summary>
	/// Listed in order of preference; the first installed family wins.
	/// </summary>
	public static readonly string[] Candidates =
		["Noto Sans", "DejaVu Sans", "Liberation Sans", "Cantarell", "Ubuntu Sans"];

	/// The system default to display instead of the chain's first entry, or <c>null</c> to keep it.
	public static string? Choose(string? systemDefault, Func<string, bool> installed)
	{
		// For example, "Arial" returns null and keeps the chain, while "Noto Sans CJK JP", null or
		// blank picks a candidate. The result is null when no candidate is installed.
		if (!string.IsNullOrWhiteSpace(systemDefault) && !IsCjk(systemDefault)) return null;
		return Candidates.FirstOrDefault(installed);
	}

	/// Reads the system default and the installed families through Skia.
	public static string? ForThisSystem()
	{
		try
		{
			return Choose(SkiaSharp.SKTypeface.Default?.FamilyName,
				name =>
				{
					// A match with another family name does not count as installed.
					using var f = SkiaSharp.SKFontManager.Default.MatchFamily(name);
					return f != null && string.Equals(f.FamilyName, name, StringComparison.OrdinalIgnoreCase);
				});
		}
		catch (Exception ex) when (ex is DllNotFoundException or TypeInitializationException or InvalidOperationException)
		{
			// If Skia cannot load or initialize, the chain's first entry is kept.
			return null;
		}
	}

	public static bool IsCjk(string family) =>
		!string.IsNullOrEmpty(family)
		&& (family.Contains("CJK", StringComparison.OrdinalIgnoreCase)
		|| family.StartsWith("Source Han", StringComparison.OrdinalIgnoreCase)
		|| new[] { "ja", "ko", "zh-Hans", "zh-Hant" }.SelectMany(FontFallbacks.Cjk).Contains(family, StringComparer.OrdinalIgnoreCase));
}
