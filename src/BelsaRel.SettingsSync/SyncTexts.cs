/*
 * Maps sync answers and sync states to fixed English strings for a settings page.
 */
namespace BelsaRel.SettingsSync;

/// <summary>The English texts an app's settings page shows for the sync.</summary>
public static class SyncTexts
{
    public const string Title = "Sync Settings";
    public const string Description = "Keeps these settings in a folder that a sync service shares between your computers.";
    public const string Stop = "Stop Syncing";
    public const string Question = "This folder already holds settings. Which settings should be kept?";

    /// <summary>
    /// Any value other than the two named answers reads as Neither.
    /// </summary>
    public static string Answer(FolderAnswer answer) => answer switch
    {
        FolderAnswer.UseFolderSettings => "Use the Folder's Settings",
        FolderAnswer.UseThisComputersSettings => "Use This Computer's Settings",
        _ => "Neither",
    };

    /// <summary>
    /// The file problem is consulted only when the kind is none of Off, Synced or Waiting. In that
    /// case OtherApp and NewerFormat have their own texts, and any other problem is reported as an
    /// unreadable file.
    /// </summary>
    public static string Status(SyncStatusKind kind, SyncFileProblem problem) => kind switch
    {
        SyncStatusKind.Off => "Not syncing.",
        SyncStatusKind.Synced => "Synced with this folder.",
        SyncStatusKind.Waiting => "Waiting for this folder, which is not available right now.",
        _ => problem switch
        {
            SyncFileProblem.OtherApp => "The settings file in this folder belongs to another app. It is left unchanged.",
            SyncFileProblem.NewerFormat => "The settings file in this folder was written by a newer version. Update this app to sync again.",
            _ => "The settings file in this folder cannot be read. It is left unchanged.",
        },
    };
}
