namespace SelveLix.Core.Deck;

/// <summary>A complete child-process request whose arguments are never reinterpreted by a shell string parser.</summary>
public sealed record LaunchCommand(string Executable, params string[] Arguments)
{
    /// <summary>Session behind this launch, when known.</summary>
    public string? SessionId { get; init; }

    /// <summary>Session display name, when known.</summary>
    public string? SessionName { get; init; }

    /// <summary>Extra environment variables for the child process, or null.</summary>
    public IReadOnlyDictionary<string, string>? Environment { get; init; }
}
