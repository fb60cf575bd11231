/*
 * Four sync states: off, synced, waiting, or invalid.
 */
namespace BelsaRel.SettingsSync;

public enum SyncStatusKind
{
    Off,
    Synced,
    Waiting,
    Invalid,
}
