namespace SelveLix.Views;

/// <summary>The Settings window's pages; --settings takes these names.</summary>
public enum SettingsSection
{
    General,
    Console,
    Claude,
    ChatGpt,
    Privacy,
    About,
}
