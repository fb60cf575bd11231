/*
 * Lists three answers: use the folder's settings, this computer's settings, or neither.
 */
namespace BelsaRel.SettingsSync;

public enum FolderAnswer
{
    UseFolderSettings,
    UseThisComputersSettings,
    Neither,
}
