using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelveLix.Core.Deck;

namespace SelveLix.Foundation;

/// <summary>
/// The app's settings, kept in settings.json in <see cref="AppInfo.SettingsFolder"/> and saved on
/// every change. A missing value keeps its default; an unreadable file gives all defaults.
/// </summary>
public sealed class Preferences : INotifyPropertyChanged
{
	public const string FileName = "settings.json";
	static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
	static Preferences? s_shared;
	string _path = "";
	bool _loaded;

	public static Preferences Shared => s_shared ??= Load(Path.Combine(AppInfo.SettingsFolder, FileName));

	/// Moves the settings (and the data beside them) to another folder, for example a test root.
	public static void UseFolder(string folder)
	{
		AppInfo.UseSettingsFolder(folder);
		s_shared = null;
	}

	public event PropertyChangedEventHandler? PropertyChanged;

	/// "system", "light" or "dark".
	public string Appearance { get; set => Set(ref field, value); } = "system";
	/// A culture name, or null to follow the system.
	public string? Language { get; set => Set(ref field, value); }
	public string TerminalTheme { get; set => Set(ref field, value); } = DeckSettings.DefaultTheme;
	public string DefaultProfile { get; set => Set(ref field, value); } = DeckSettings.ShellProfile;
	public string DefaultDirectory { get; set => Set(ref field, value); } = AppInfo.Home;
	public IReadOnlyDictionary<string, AssistantSettings> Profiles { get; set => Set(ref field, value); } =
		new Dictionary<string, AssistantSettings>();
	public bool CheckForUpdates { get; set => Set(ref field, value); } = true;
	public bool CountInstallation { get; set => Set(ref field, value); } = true;
	/// The last day ("yyyy-MM-dd") the installation was counted.
	public string? InstallCountDay { get; set => Set(ref field, value); }
	public double WindowWidth { get; set => Set(ref field, value); } = 1100;
	public double WindowHeight { get; set => Set(ref field, value); } = 720;
	public bool WindowMaximized { get; set => Set(ref field, value); }

	/// The terminal values as the page reads them, normalized.
	[JsonIgnore]
	public DeckSettings Deck => DeckSettings.Normalize(new DeckSettings
	{
		DefaultProfile = DefaultProfile,
		DefaultDirectory = DefaultDirectory,
		TerminalTheme = TerminalTheme,
		Profiles = new(Profiles ?? new Dictionary<string, AssistantSettings>()),
	});

	/// Changes one assistant profile; a profile not yet saved starts from the defaults.
	public void SetProfile(string id, Func<AssistantSettings, AssistantSettings> change)
	{
		var profiles = new Dictionary<string, AssistantSettings>(Profiles ?? new Dictionary<string, AssistantSettings>());
		var old = profiles.GetValueOrDefault(id);
		var updated = change(old ?? new AssistantSettings());
		if (updated == old) return;
		profiles[id] = updated;
		Profiles = profiles;
	}

	internal static Preferences Load(string path)
	{
		Preferences? loaded = null;
		try
		{
			if (File.Exists(path)) loaded = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path), s_json);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
		{
			App.Log(e);
		}
		loaded ??= new Preferences();
		loaded._path = path;
		loaded._loaded = true;
		return loaded;
	}

	void Set<T>(ref T field, T value, [CallerMemberName] string name = "")
	{
		if (EqualityComparer<T>.Default.Equals(field, value)) return;
		field = value;
		// Values read from the file are not saved back or announced.
		if (!_loaded) return;
		Save();
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
	}

	void Save()
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
			// Written beside the file and moved over it, so a crash never leaves half a file.
			var temporary = _path + ".tmp";
			File.WriteAllText(temporary, JsonSerializer.Serialize(this, s_json));
			File.Move(temporary, _path, true);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			App.Log(e);
		}
	}
}
