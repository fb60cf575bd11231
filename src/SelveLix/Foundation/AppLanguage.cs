/*
 * Resolves the UI culture for a launch and maps a culture to one of the shipped page languages.
 * The culture comes from the saved preference, then the locale environment variables, then the OS
 * culture, and Apply installs it on threads and on both resource classes.
 */
using System.Globalization;

namespace SelveLix.Foundation;

public static class AppLanguage
{
	/// <summary>
	/// PageLanguage compares these codes with culture names, ignoring case, so only the exact names
	/// listed match, such as pt-BR or zh-Hant. The code en is also the fallback.
	/// </summary>
	public static readonly IReadOnlyList<(string Code, string Name)> Languages =
	[
		("en", "English"), ("de", "Deutsch"), ("fr", "Français"), ("es", "Español"),
		("it", "Italiano"), ("pt-BR", "Português (Brasil)"), ("ja", "日本語"),
		("zh-Hans", "简体中文"), ("zh-Hant", "繁體中文"), ("ko", "한국어"), ("el", "Ελληνικά"),
	];

	public static CultureInfo Current { get; private set; } = CultureInfo.CurrentUICulture;

	public static string PageLanguage(CultureInfo culture)
	{
		// Walks up the parent chain until the invariant culture, whose name is empty. For example,
		// de-AT tries de-AT, then de, and returns de. pt-PT tries pt-PT, then pt, finds neither,
		// and returns en.
		for (var c = culture; !string.IsNullOrEmpty(c.Name); c = c.Parent)
		{
			foreach (var (code, _) in Languages)
				if (string.Equals(code, c.Name, StringComparison.OrdinalIgnoreCase))
					return code;
		}
		return "en";
	}

	/// What we intend for this launch, for the pages we are about to show.
	public static CultureInfo Pending() => Chosen() ?? FromEnvironment() ?? CultureInfo.CurrentUICulture;

	public static void Apply()
	{
		var c = Chosen() ?? FromEnvironment() ?? CultureInfo.CurrentUICulture;
		Current = c;
		CultureInfo.DefaultThreadCurrentUICulture = c;
		CultureInfo.CurrentUICulture = c;
		Resources.Strings.Culture = c;
		SelveLix.Core.Resources.Strings.Culture = c;
	}

	static CultureInfo? Chosen()
	{
		var tag = Preferences.Shared.Language;
		if (string.IsNullOrEmpty(tag)) return null;
		try { return CultureInfo.GetCultureInfo(tag); }
		catch (CultureNotFoundException) { return null; }
	}

	internal static CultureInfo? FromEnvironment()
	{
		foreach (var variable in new[] { "LANGUAGE", "LC_ALL", "LC_MESSAGES", "LANG" })
			if (Environment.GetEnvironmentVariable(variable) is { Length: > 0 } value)
				foreach (var locale in value.Split(':', StringSplitOptions.RemoveEmptyEntries))
					if (FromLocale(locale) is { } c) return c;
		return null;
	}

	internal static CultureInfo? FromLocale(string locale)
	{
		// zh_TW.UTF-8 becomes zh_TW, then zh-TW, then zh-Hant. C and POSIX mean no locale, so
		// FromEnvironment goes on to the next candidate.
		var tag = locale.Split('.', '@')[0];
		if (tag is "" or "C" or "POSIX") return null;
		tag = tag.Replace('_', '-');
		tag = tag switch
		{
			"zh-TW" or "zh-HK" or "zh-MO" => "zh-Hant",
			"zh-CN" or "zh-SG" or "zh" => "zh-Hans",
			_ => tag,
		};
		try { return CultureInfo.GetCultureInfo(tag); }
		catch (CultureNotFoundException) { return null; }
	}
}
