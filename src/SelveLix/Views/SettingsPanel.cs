/*
 * Builds the Deck settings window from the BelsaRel settings kit and keeps at most one open at a
 * time. Open hands the kit a configuration of six sections, and each section's page comes from a
 * builder passed through Page. Page remembers the section and its builder, so Refresh can rebuild
 * the visible page in place when sync values are applied or the review state changes. Handlers
 * subscribed on open are removed on close, and the page references are cleared then. Page builders
 * read and write Preferences.Shared directly, and folder fields are checked by
 * DeckSettings.CheckedFolder before they are saved.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using SelveLix.Core.Deck;
using SelveLix.Foundation;
using SelveLix.Resources;
using SelveLix.Platform;
using S = SelveLix.Resources.Strings;
using K = BelsaRel.SettingsKit;

namespace SelveLix.Views;

internal sealed class SettingsPanel
{
	private readonly MainWindow _mainWindow;
	/// <summary>
	/// Last section whose page was built; it holds the enum's default value until then and is the
	/// section a new window opens on when none is requested.
	/// </summary>
	private SettingsSection _last;
	/// <summary>
	/// Host of the visible page and the builder that filled it; both are null while no window is
	/// open or no page has been built.
	/// </summary>
	private ContentControl? _page;
	private Func<Control>? _build;
	private const string GlyphConsole = "\uEE6F";
	private const string GlyphBot = "\uF1F9";
	private const string GlyphChat = "\uF287";
	private const string GlyphPrivacy = "\uE790";
	/// <summary>
	/// Light and dark accent colours passed to the kit; internal static so the same accent can be
	/// used outside this panel.
	/// </summary>
	internal static readonly K.SettingsAccent DeckAccent = new(App.Accent, App.AccentDark, App.OnAccent, App.OnAccentDark, App.AccentTextDark);
	public SettingsPanel(MainWindow window) { _mainWindow = window; }

	internal K.SettingsWindow? Window { get; private set; }
	public bool IsOpen => Window != null;

	public void Open(SettingsSection? section = null)
	{
		// An open window is reused: it switches section only when one was asked for, and is then
		// brought forward instead of a second window being created.
		if (Window != null) { if (section != null) Window.View.Show(section.ToString()!); Ui.Present(Window); return; }
		// Without a section argument the window reopens on _last, so reopening returns to the page
		// last shown.
		var window = new K.SettingsWindow(Config(), (section ?? _last).ToString()!) { Title = string.Format(S.Linux_SettingsWindowTitle, "Deck"), WindowStartupLocation = WindowStartupLocation.CenterOwner };
		Ui.Prepare(window);
		Window = window;
		// The review state appears on both General and About, so a change re-renders those pages
		// (see ReviewChanged).
		ReviewWindow.SentChanged += ReviewChanged;
		// Values applied from the sync folder show at once.
		AppSettingsSync.Engine!.Applied += Refresh;
		// Closing undoes both subscriptions and clears _page and _build so Refresh does nothing
		// until the window is reopened; focus goes back to the terminal only if the main window is
		// visible.
		window.Closed += (_, _) =>
		{
			ReviewWindow.SentChanged -= ReviewChanged;
			AppSettingsSync.Engine!.Applied -= Refresh;
			Window = null;
			_page = null;
			_build = null;
			if (_mainWindow.IsVisible) _mainWindow.FocusTerminal();
		};
		window.Show(_mainWindow);
	}

	public void Close() => Window?.Close();

	private void ReviewChanged()
	{
		// General holds ReviewRow and About holds the review link, so only these two depend on the
		// review state.
		if (_last is SettingsSection.General or SettingsSection.About) Refresh();
	}

	/// <summary>
	/// Wrapping the built content in a ContentControl lets Refresh swap Content while the kit keeps
	/// the same control.
	/// </summary>
	private Control Page(SettingsSection section, Func<Control> build)
	{
		_last = section;
		_build = build;
		return _page = new ContentControl { Content = build(), HorizontalContentAlignment = HorizontalAlignment.Stretch };
	}

	private void Refresh()
	{
		// Calling the builder again makes it read current preferences; with no page built this is
		// a no-op.
		if (_page != null && _build != null) _page.Content = _build();
	}

	private K.SettingsConfig Config()
	{
		// The same list instance is given to App.Links below; the About builder clears and refills
		// it on every build, so the review link follows ReviewWindow.IsSent.
		var links = new List<K.SettingsLinkItem>();
		var language = AppInstallCount.Language;
		return new K.SettingsConfig
		{
			Sections =
			[
				Section(SettingsSection.General, Icons.Settings, GeneralPage),
				Section(SettingsSection.Console, GlyphConsole, ConsolePage),
				Section(SettingsSection.Claude, GlyphBot, () => AssistantPage(["claude-new", "claude-resume"], S.Assistant_ClaudeBypass, S.Assistant_ClaudeBypassNote)),
				Section(SettingsSection.ChatGpt, GlyphChat, () => AssistantPage(["chatgpt-new", "chatgpt-resume"], S.Assistant_CodexBypass, S.Assistant_CodexBypassNote)),
				Section(SettingsSection.Privacy, GlyphPrivacy, PrivacyPage),
				new K.SettingsSection(SettingsSection.About.ToString()!, S.Settings_About, K.SettingsIcon.Glyph(Icons.Info, Icons.Regular), ctx => Page(SettingsSection.About, () =>
				{
					links.Clear();
					links.Add(new K.SettingsLinkItem("belsarel.com", K.SettingsWeb.Page("", language)));
					links.Add(new K.SettingsLinkItem(S.Update_WhatsNew, AppInfo.WebPage("whats-new")));
					links.Add(K.SettingsWeb.Support(S.Settings_Support, language));
					// The review link is offered only until a review has been sent.
					if (!ReviewWindow.IsSent) links.Add(new K.SettingsLinkItem(S.Review_Command, null, ReviewWindow.ShowSingle));
					// The acknowledgements owner is the settings window while it exists, otherwise
					// the main window.
					links.Add(new K.SettingsLinkItem(S.About_Acknowledgements, null, () => AboutView.ShowAcknowledgements(Window ?? (Window)_mainWindow)));
					links.Add(new K.SettingsLinkItem(S.Coffee_Link, AppInstallCount.CoffeeAddress.OriginalString));
					return AboutPage(ctx);
				})),
			],
			Texts = new K.SettingsTexts
			{
				Close = S.Main_Close,
				Settings = S.Settings_WindowTitle,
				Sections = S.Settings_Sections,
				Coffee = S.Coffee_Link,
				VersionFormat = S.About_Version,
				Links = S.Settings_Links,
				Privacy = S.Settings_Privacy,
				PrivacyLabel = S.Settings_PrivacyHeadline,
				PrivacyText = S.Settings_PrivacyText,
			},
			App = new K.SettingsAppInfo
			{
				Icon = AppIcons.For(false),
				IconDark = AppIcons.For(true),
				Name = "Deck",
				FooterIcon = AppIcons.Small(false),
				FooterIconDark = AppIcons.Small(true),
				Version = AppInfo.DisplayVersion,
				Description = S.About_Tagline,
				CoffeeUrl = AppInstallCount.CoffeeAddress.OriginalString,
				Links = links,
				PrivacyPolicy = new K.SettingsLinkItem(S.Settings_PrivacyPolicy, K.SettingsWeb.Page("privacy", language)),
			},
			OpenUrl = FileManager.Open,
			Accent = DeckAccent,
		};
	}

	/// <summary>
	/// The kit's section id is the enum name, and its page is built through Page so that section
	/// and builder are remembered for Refresh.
	/// </summary>
	private K.SettingsSection Section(SettingsSection section, string glyph, Func<Control> build) =>
		new(section.ToString()!, SectionTitle(section), K.SettingsIcon.Glyph(glyph, Icons.Regular), _ => Page(section, build));

	private static Control AboutPage(K.SettingsContext context)
	{
		var page = K.SettingsAbout.Page(context);
		if (page is Panel panel)
		{
			var details = new StackPanel { Spacing = 2 };
			foreach (var line in new[] { AppInfo.Copyright, S.Linux_AboutLicense, S.About_MadeIn }.Where(l => l.Length > 0))
				details.Children.Add(K.SettingsUi.Note(line, K.SettingsTone.Muted));
			panel.Children.Add(details);
		}
		return page;
	}

	/// <summary>
	/// Every value not listed, About included, falls to the About title.
	/// </summary>
	public static string SectionTitle(SettingsSection section) => section switch
	{
		SettingsSection.General => S.Settings_General,
		SettingsSection.Console => S.Settings_TabConsole,
		SettingsSection.Claude => S.Settings_TabClaude,
		SettingsSection.ChatGpt => S.Settings_TabChatGpt,
		SettingsSection.Privacy => S.Settings_Privacy,
		_ => S.Settings_About,
	};

	private Control GeneralPage()
	{
		var preferences = Preferences.Shared;
		var appearance = Ui.Choice(
			new[] { (S.Appearance_System, "system"), (S.Appearance_Light, "light"), (S.Appearance_Dark, "dark") },
			preferences.Appearance,
			chosen => { preferences.Appearance = chosen; App.ApplyAppearance(); },
			200);
		// An empty string stands for the first entry, the system-language choice, and is stored as
		// null (see below).
		var startedWith = preferences.Language ?? "";
		var entries = new List<(string Label, string Value)> { (S.Settings_LanguageWindows, "") };
		entries.AddRange(AppLanguage.Languages.Select(l => (l.Name, l.Code)));
		var restart = K.SettingsUi.Row(S.Settings_LanguageRestartNote, control: K.SettingsUi.Button(S.Settings_LanguageRestart, App.Restart, K.SettingsButtonKind.Normal, true));
		restart.IsVisible = false;
		var language = Ui.Choice(entries, startedWith, chosen =>
		{
			preferences.Language = chosen.Length > 0 ? chosen : null;
			// The restart row shows only while the choice differs from the value at page build:
			// starting at "" and choosing a language shows it, choosing "" again hides it.
			restart.IsVisible = chosen != startedWith;
		}, 200);
		// The sync group gets Refresh so it can rebuild this page after it changes settings.
		return K.SettingsUi.Page(
			K.SettingsUi.Group(null, [K.SettingsUi.Row(S.Settings_Appearance, control: appearance), K.SettingsUi.Row(S.Settings_Language, control: language), restart]),
			SettingsSyncGroup.Build(_mainWindow, Refresh),
			K.SettingsUi.Group(S.Settings_Review,
			[
				ReviewRow(),
				K.SettingsUi.Row(null, null, null, K.SettingsUi.Buttons(K.SettingsUi.Button(S.Ideas_Suggest, () => FileManager.Open(AppInstallCount.IdeaAddress.OriginalString)))),
			]),
			K.SettingsUi.Group(S.Update_Section,
			[
				K.SettingsUi.Row(S.Update_CheckAutomatically, control: K.SettingsUi.Switch(preferences.CheckForUpdates, on => preferences.CheckForUpdates = on)),
				UpdateStatusRow(),
			],
				S.Update_Note));
	}

	private Control PrivacyPage()
	{
		var preferences = Preferences.Shared;
		// The note is visible exactly while installation counting is off, both at build time and
		// after each switch change.
		var needsCounting = K.SettingsUi.Note(S.InstallCount_NeedsCounting, K.SettingsTone.Muted);
		needsCounting.IsVisible = !preferences.CountInstallation;
		return K.SettingsUi.Page(
			K.SettingsUi.Group(null,
			[
				K.SettingsUi.Row(S.InstallCount_Toggle, S.InstallCount_Footer,
					K.SettingsUi.Switch(preferences.CountInstallation, on =>
					{
						preferences.CountInstallation = on;
						needsCounting.IsVisible = !on;
						AppInstallCount.SwitchChanged();
					})),
				InstallationIdRow(),
				K.SettingsUi.Row(null, null, null, K.SettingsUi.Buttons(K.SettingsUi.Button(S.InstallCount_WebReview, () => FileManager.Open(AppInstallCount.ReviewAddress.OriginalString)))),
			],
				S.InstallCount_IdFooter),
			needsCounting,
			K.SettingsUi.Group(S.Settings_PrivacyHeadline, [K.SettingsUi.Row(null, S.Settings_PrivacyText)]));
	}

	/// <summary>
	/// The login shell always comes first as "shell"; bash is added only when the login shell is
	/// something else and a bash was found, then the four assistant profiles follow. A new list is
	/// built on every read.
	/// </summary>
	internal static IReadOnlyList<(string Title, string Value)> ConsoleProfiles { get {
		var items = new List<(string Title, string Value)> { (ShellEnvironment.LoginShellName, "shell") };
		if (ShellEnvironment.LoginShellName != "bash" && ShellEnvironment.Bash != null) items.Add(("bash", "bash"));
		items.AddRange([ ("Claude-Resume", "claude-resume"), ("Claude-New", "claude-new"), ("ChatGPT-Resume", "chatgpt-resume"), ("ChatGPT-New", "chatgpt-new") ]);
		return items;
	} }

	/// <summary>
	/// Titles are shown in the picker; the second item of each pair is the key stored in
	/// TerminalTheme.
	/// </summary>
	internal static IReadOnlyList<(string Title, string Value)> Themes =>
	[
		(S.Theme_Default, "default"),
		("Ion Storm", "deck"),
		("Phosphor", "forest"),
		("Solar Flare", "ember"),
		("Ultraviolet", "violet"),
		("Hologram", "graphite"),
	];

	private Control ConsolePage()
	{
		var p = Preferences.Shared;
		var profiles = ConsoleProfiles;
		// A stored profile missing from the list, such as "bash" when bash is listed no more, is
		// shown as "shell" without being written back.
		var profile = Ui.Choice(profiles, profiles.Any(x => x.Value == p.DefaultProfile) ? p.DefaultProfile : "shell", chosen => p.DefaultProfile = chosen, 220);
		var theme = Ui.Choice(Themes, p.TerminalTheme, chosen => p.TerminalTheme = chosen, 220);
		var folder = FolderRow(S.Console_StartupFolder, p.DefaultDirectory, false, saved => p.DefaultDirectory = saved);
		return K.SettingsUi.Page(
			K.SettingsUi.Group(null, [K.SettingsUi.Row(S.Console_DefaultProfile, S.Console_DefaultProfileNote, profile),
				K.SettingsUi.Row(S.Console_StartupFolder, S.Console_StartupFolderNote, null, folder.Control), folder.Error,
				K.SettingsUi.Row(S.Console_Theme, S.Linux_ConsoleThemeNote, theme)]));
	}

	private Control AssistantPage(string[] ids, string bypassTitle, string bypassNote)
	{
		var p = Preferences.Shared;
		var groups = new List<Control>();
		foreach (var id in ids)
		{
			// A profile with no stored entry is shown with an empty folder and bypass on; nothing
			// is saved until a field changes, and SetProfile then updates only the one changed
			// property.
			var profile = p.Profiles.GetValueOrDefault(id) ?? new AssistantSettings("", true);
			var folder = FolderRow(S.Assistant_WorkingFolder, profile.Directory, true, saved => p.SetProfile(id, a => a with { Directory = saved }));
			// A missing id gives a default tuple whose Title is null, so the id itself becomes the
			// group title.
			groups.Add(K.SettingsUi.Group(ConsoleProfiles.FirstOrDefault(x => x.Value == id).Title ?? id,
				[K.SettingsUi.Row(S.Assistant_WorkingFolder, S.Assistant_WorkingFolderNote, null, folder.Control), folder.Error,
				K.SettingsUi.Row(bypassTitle, bypassNote, K.SettingsUi.Switch(profile.BypassPermissions, on => p.SetProfile(id, a => a with { BypassPermissions = on })))]));
		}
		groups.Add(K.SettingsUi.Note(S.Assistant_Note, K.SettingsTone.Muted));
		return K.SettingsUi.Page(groups.ToArray());
	}

	/// <summary>
	/// Returns the field with its choose button plus a hidden error note, which the caller places
	/// after the row; allowEmpty lets an empty field be saved as "" without validation.
	/// </summary>
	private (Control Control, Control Error) FolderRow(string title, string value, bool allowEmpty, Action<string> save)
	{
		var error = K.SettingsUi.Note("", K.SettingsTone.Danger);
		error.IsVisible = false;
		error.Margin = new Thickness(14, 0, 14, 8);
		var field = K.SettingsUi.TextField(value);
		Avalonia.Automation.AutomationProperties.SetName(field.Box, title);
		string committed = value;
		void Commit()
		{
			var folder = field.Text.Trim();
			// Unchanged text only hides any error, so losing focus without an edit does not
			// validate or save again.
			if (folder == committed) { error.IsVisible = false; return; }
			try
			{
				// CheckedFolder signals bad input with ArgumentException; its message is then
				// shown, nothing is saved and the typed text stays in the field.
				var resolved = allowEmpty && folder.Length == 0 ? "" : DeckSettings.CheckedFolder(folder);
				save(resolved);
				// The field and committed take the resolved form, so the next comparison is against
				// what was stored.
				committed = field.Text = resolved;
				error.IsVisible = false;
			}
			catch (ArgumentException ex) { error.Text = ex.Message; error.IsVisible = true; }
		}
		field.Box.LostFocus += (_, _) => Commit();
		// Enter commits at once and is marked handled so it goes no further.
		field.Box.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) { Commit(); e.Handled = true; } };
		// The picker starts in the field's expanded folder, or DefaultDirectory when the field is
		// empty, and has no suggested start if that folder does not exist; a cancelled or
		// non-local pick returns without change, otherwise the path goes through Commit like typed
		// text.
		async void Choose()
		{
			var expanded = field.Text.Trim().Length > 0 ? DeckSettings.ExpandFolder(field.Text) : Preferences.Shared.DefaultDirectory;
			var parent = Window ?? (TopLevel)_mainWindow;
			var current = Directory.Exists(expanded) ? await parent.StorageProvider.TryGetFolderFromPathAsync(expanded) : null;
			var results = await parent.StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions { Title = S.Settings_ChooseFolderTitle, AllowMultiple = false, SuggestedStartLocation = current });
			var path = results.FirstOrDefault()?.TryGetLocalPath();
			if (path == null) return;
			field.Text = path;
			Commit();
		}
		var button = K.SettingsUi.Button(S.SettingsSync_Choose, Choose);
		return (K.SettingsUi.FieldWithButtons(field, button), error);
	}

	private static Control UpdateStatusRow()
	{
		var check = K.SettingsUi.Button(S.Update_CheckNow);
		var now = K.SettingsUi.Button(S.Update_Now, kind: K.SettingsButtonKind.Primary);
		var row = K.SettingsUi.Row("Deck " + AppInfo.DisplayVersion, control: K.SettingsUi.Buttons(check, now));
		// A polite live setting lets screen readers announce changes to the status label.
		Avalonia.Automation.AutomationProperties.SetLiveSetting(row.Label, Avalonia.Automation.AutomationLiveSetting.Polite);
		if (Updater.Shared is { } updater) updater.AttachSettings(row.Label, check, now);
		else check.IsEnabled = now.IsVisible = false;
		return row;
	}

	private static Control InstallationIdRow()
	{
		var id = AppInstallCount.Id;
		var copy = K.SettingsUi.Button(S.InstallCount_Copy);
		copy.Click += (_, _) =>
		{
			Ui.CopyText(copy, id);
			// The button reads as copied for 1.5 seconds and then shows its original text again.
			copy.Text = S.InstallCount_Copied;
			Avalonia.Threading.DispatcherTimer.RunOnce(() => copy.Text = S.InstallCount_Copy, TimeSpan.FromSeconds(1.5));
		};
		return K.SettingsUi.Row(S.InstallCount_IdLabel, control: copy, extra: K.SettingsUi.PathBox(id));
	}

	private static Control ReviewRow()
	{
		// Once a review is sent the button is disabled and the description changes; ReviewChanged
		// rebuilds the page so this follows the current state.
		var open = K.SettingsUi.Button(ReviewWindow.CommandTitle, ReviewWindow.ShowSingle, enabled: !ReviewWindow.IsSent);
		return K.SettingsUi.Row(S.Settings_Review, ReviewWindow.IsSent ? S.Settings_ReviewSentDescription : S.Settings_ReviewDescription, open);
	}
}
