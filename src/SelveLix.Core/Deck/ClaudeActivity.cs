using Microsoft.Win32;

namespace SelveLix.Core.Deck;

/// <summary>Session Claude visible dans l'interface interactive de ce Deck.</summary>
public sealed record ClaudeActivity(string Id, string Name, string Directory);
