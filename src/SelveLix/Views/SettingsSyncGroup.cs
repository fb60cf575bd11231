using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BelsaRel.SettingsSync;
using SelveLix.Foundation;
using S = SelveLix.Resources.Strings;
using K = BelsaRel.SettingsKit;

namespace SelveLix.Views;

/// <summary>
/// The sync group of the General page: the folder and its status, Choose and Stop Syncing, and the
/// question asked when the chosen folder already holds settings.
/// </summary>
internal static class SettingsSyncGroup
{
	public static Control Build(MainWindow window, Action refresh)
	{
		var engine = AppSettingsSync.Engine!;
		var folder = engine.Folder;
		string? picked = null;
		var question = K.SettingsUi.Row(SyncTexts.Question, extra: K.SettingsUi.Buttons(Enum.GetValues<FolderAnswer>()
			.Select(answer => K.SettingsUi.Button(SyncTexts.Answer(answer), () => { engine.Choose(picked!, answer); refresh(); }))
			.ToArray()));
		// Shown only after picking a folder that already holds settings.
		question.IsVisible = false;
		async void Choose()
		{
			var parent = window.Settings.Window ?? (TopLevel)window;
			var current = folder != null && Directory.Exists(folder) ? await parent.StorageProvider.TryGetFolderFromPathAsync(folder) : null;
			var results = await parent.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = S.Settings_ChooseFolderTitle, AllowMultiple = false, SuggestedStartLocation = current });
			var path = results.FirstOrDefault()?.TryGetLocalPath();
			// A cancelled pick, or one with no local path, changes nothing.
			if (path == null) return;
			if (engine.HoldsSettings(path)) { picked = path; question.IsVisible = true; return; }
			engine.Choose(path, FolderAnswer.UseThisComputersSettings);
			refresh();
		}
		var stop = K.SettingsUi.Button(SyncTexts.Stop, () => { engine.StopSyncing(); refresh(); }, enabled: folder != null);
		var shown = (engine.Status, engine.Problem);
		var status = K.SettingsUi.Note(SyncTexts.Status(shown.Status, shown.Problem),
			shown.Status == SyncStatusKind.Invalid ? K.SettingsTone.Danger : K.SettingsTone.Muted);
		status.Margin = new Thickness(14, 0, 14, 10);
		var group = K.SettingsUi.Group(SyncTexts.Title,
		[
			K.SettingsUi.Row(SyncTexts.Description, null, K.SettingsUi.Buttons(K.SettingsUi.Button(S.SettingsSync_Choose, Choose), stop),
				folder != null ? new PathTextBlock { Path = folder } : null),
			status,
			question,
		]);
		// While shown, a new status (the folder went away, the file turned invalid) rebuilds the page.
		var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
		timer.Tick += (_, _) => { if ((engine.Status, engine.Problem) != shown) refresh(); };
		group.AttachedToVisualTree += (_, _) => timer.Start();
		group.DetachedFromVisualTree += (_, _) => timer.Stop();
		return group;
	}
}
