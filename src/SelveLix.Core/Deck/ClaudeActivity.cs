namespace SelveLix.Core.Deck;

/// <summary>A Claude session shown in this Deck's interactive interface.</summary>
public sealed record ClaudeActivity(string Id, string Name, string Directory);
