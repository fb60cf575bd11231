/*
 * Four update states: up to date, available, offline or failed.
 */
namespace SelveLix.Core;

public enum UpdateStatus
{
    UpToDate,
    Available,
    Offline,
    Failed,
}
