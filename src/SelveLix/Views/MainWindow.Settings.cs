using System.Text.Json;
using SelveLix.Core.Deck;
using SelveLix.Foundation;
using SelveLix.Resources;

namespace SelveLix.Views;

partial class MainWindow
{
    /// <summary>
    /// The page's "saveSetting": writes one terminal setting with the checks the Settings window
    /// makes, then answers with the settings; a value it refuses answers with a storage error.
    /// </summary>
    private void SaveSetting(JsonElement message)
    {
        var preferences = Preferences.Shared;
        // PreferenceChanged stays out of it, so the page gets exactly one answer.
        preferences.PropertyChanged -= PreferenceChanged;
        try
        {
            var value = message.GetProperty("value");
            switch (Text(message, "name"))
            {
                case "defaultProfile":
                    var profile = value.GetString();
                    preferences.DefaultProfile = SettingsPanel.ConsoleProfiles.Any(p => p.Value == profile)
                        ? profile! : throw new ArgumentException(Strings.Error_UnknownProfile);
                    break;
                case "terminalTheme":
                    var theme = value.GetString();
                    preferences.TerminalTheme = DeckSettings.IsTheme(theme)
                        ? theme! : throw new ArgumentException(null, nameof(value));
                    break;
                case "defaultDirectory":
                    preferences.DefaultDirectory = DeckSettings.CheckedFolder((value.GetString() ?? "").Trim());
                    break;
                case "bypassPermissions":
                    var id = Text(message, "profile");
                    var on = value.GetBoolean();
                    if (!DeckSettings.Assistants.Contains(id)) throw new ArgumentException(Strings.Error_UnknownProfile);
                    preferences.SetProfile(id!, a => a with { BypassPermissions = on });
                    break;
                default: throw new ArgumentException(null, "name");
            }
            SendSettings();
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or KeyNotFoundException)
        {
            StorageError(error);
        }
        finally
        {
            preferences.PropertyChanged += PreferenceChanged;
        }
    }
}
