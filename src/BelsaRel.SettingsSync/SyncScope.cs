namespace BelsaRel.SettingsSync;

/// <summary>Which of the two roots of the synchronized settings a setting belongs to.</summary>
public enum SyncScope
{
    /// <summary>
    /// The two roots keep settings apart; each belongs to exactly one.
    /// </summary>
    Shared,
    System,
}
