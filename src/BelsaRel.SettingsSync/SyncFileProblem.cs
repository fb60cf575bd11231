/*
 * Four outcomes for a sync file: no problem, invalid JSON, another app's file, or a newer format.
 */
namespace BelsaRel.SettingsSync;

public enum SyncFileProblem
{
    None,
    InvalidJson,
    OtherApp,
    NewerFormat,
}
