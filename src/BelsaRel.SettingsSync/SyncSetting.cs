using System.Text.Json.Nodes;

namespace BelsaRel.SettingsSync;

/// <summary>
/// One synced setting: its key in the settings file, the source property whose change means it
/// changed, and how it is read and applied.
/// </summary>
public sealed class SyncSetting
{
    private readonly Func<JsonNode?> _get;
    private readonly Action<JsonNode?> _set;

    private SyncSetting(string key, string propertyName, SyncScope scope, Func<JsonNode?> get, Action<JsonNode?> set)
    {
        Key = key;
        PropertyName = propertyName;
        Scope = scope;
        _get = get;
        _set = set;
    }

    internal string Key { get; }
    internal string PropertyName { get; }
    internal SyncScope Scope { get; }

    internal JsonNode? Get() => _get();

    /// <summary>Throws ArgumentException for a value of the wrong kind or one the setter rejects.</summary>
    internal void Set(JsonNode? value) => _set(value);

    /// <summary>
    /// A text setting. A null value is stored as <paramref name="default"/>, and that value is
    /// applied as null.
    /// </summary>
    public static SyncSetting String(string key, string propertyName, Func<string?> get, Action<string?> set,
        string? @default = null, SyncScope scope = SyncScope.Shared) =>
        new(key, propertyName, scope, () => get() ?? @default, v =>
        {
            var text = v is JsonValue j && j.TryGetValue(out string? s) ? s : throw new ArgumentException(null, nameof(v));
            set(text == @default ? null : text);
        });

    public static SyncSetting Bool(string key, string propertyName, Func<bool> get, Action<bool> set) =>
        new(key, propertyName, SyncScope.Shared, () => get(),
            v => set(v is JsonValue j && j.TryGetValue(out bool b) ? b : throw new ArgumentException(null, nameof(v))));
}
