/*
 * Builds the list of settings that the sync engine reads from and writes into Preferences.Shared,
 * and owns the single engine instance. Start creates, attaches and starts the engine once, and the
 * engine's callbacks are posted to the Avalonia UI thread.
 */
using BelsaRel.SettingsSync;
using SelveLix.Core.Deck;
using Avalonia.Threading;

namespace SelveLix.Foundation;

/// Deck's sync engine: its version (the first word of <see cref="AppInfo.Version"/>), its settings
/// folder, and the settings it syncs.
internal static class AppSettingsSync
{
	public const string AppId = "deck";

	public static SettingsSyncEngine? Engine { get; private set; }

	public static void Start()
	{
		// Stop disposes the engine without clearing Engine, so a Start after Stop returns here.
		if (Engine != null) return;
		Engine = new SettingsSyncEngine(AppId,
			AppInfo.Version.Split(' ')[0], AppInfo.SettingsFolder, Settings(Preferences.Shared),
			post: a => Dispatcher.UIThread.Post(a));
		// Attach and the Applied handler are set up before Start, so they are in place before any
		// sync begins.
		Engine.Attach(Preferences.Shared);
		Engine.Applied += App.ApplyAppearance;
		Engine.Start();
	}

	public static void Stop() => Engine?.Dispose();

	/// The synced settings; a setter throws on a value it does not accept.
	public static IReadOnlyList<SyncSetting> Settings(Preferences p)
	{
		// A setter that throws rejects the incoming value before it is assigned, so the preference
		// keeps its old value.
		var settings = new List<SyncSetting>
		{
			SyncSetting.String("appearance", "Appearance", () => p.Appearance, v =>
				p.Appearance = v is "system" or "light" or "dark"
					? v : throw new ArgumentException(null, nameof(v))),
			SyncSetting.String("terminal.theme", "TerminalTheme", () => p.TerminalTheme,
				v => p.TerminalTheme = DeckSettings.IsTheme(v)
					? v : throw new ArgumentException(null, nameof(v))),
			SyncSetting.String("terminal.default_profile", "DefaultProfile", () => p.DefaultProfile,
				v => p.DefaultProfile = DeckSettings.IsDefaultProfile(v)
					? v : throw new ArgumentException(null, nameof(v))),
			SyncSetting.Bool("updates.check_automatically", "CheckForUpdates", () => p.CheckForUpdates,
				v => p.CheckForUpdates = v),
		};
		// Both keys are registered for every assistant profile.
		foreach (var key in new[] { "skip_permissions", "bypass_permissions" })
			foreach (var id in DeckSettings.Assistants)
				settings.Add(SyncSetting.Bool($"profiles.{id}.{key}", "Profiles",
					() => p.Profiles.GetValueOrDefault(id)?.BypassPermissions ?? true,
					v =>
					{
						// Both keys read and write the same BypassPermissions flag. A missing
						// profile reads as true, and SetProfile is called only when the profile is
						// missing or the value differs.
						var a = p.Profiles.GetValueOrDefault(id);
						if (a is null || a.BypassPermissions != v)
							p.SetProfile(id, a => a with { BypassPermissions = v });
					}));
		settings.Add(SyncSetting.String("general.language", "Language",
			() => p.Language, v => p.Language = v, "system", SyncScope.System));
		return settings;
	}

}
