/*
 * Loads layout.json once at construction and holds it as Layout, starting null when the file is
 * absent or unusable. A file that fails to parse or is not a version-1 object with a workspaces
 * array is copied aside under a unique .invalid name. Set checks and stores a layout in memory and
 * serializes it as pending text; Flush writes that text through a temporary file and clears it
 * only once the file is in place. Several Set calls before a Flush keep only the last text.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelveLix.Core.Deck;

/// <summary>
/// Keeps the saved workspace layout in layout.json. Set only records the new
/// layout; Flush writes it through a temporary file.
/// </summary>
public sealed class WorkspaceStore
{
    private readonly string _path;
    private string? _pending;

    public WorkspaceStore(string folder)
    {
        Folder = folder;
        _path = Path.Combine(folder, "layout.json");
        try
        {
            if (File.Exists(_path))
            {
                // A root that parses but is not an object becomes null here, which IsLayout then
                // rejects.
                Layout = JsonNode.Parse(File.ReadAllText(_path), documentOptions: new() { MaxDepth = 256 }) as JsonObject;
                if (!IsLayout(Layout)) throw new JsonException("Unrecognized workspace layout.");
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            // The bad file is copied, not moved, so it stays in place; a failed copy is ignored.
            try { File.Copy(_path, _path + "." + Guid.NewGuid().ToString("N") + ".invalid"); }
            catch (IOException) { }
            Layout = null;
        }
    }

    public string Folder { get; }
    public JsonObject? Layout { get; private set; }

    public static bool IsLayout(JsonObject? layout)
    {
        try
        {
            // A version that cannot be read as an int throws and is caught below, so it counts as
            // not a layout.
            return layout?["version"]?.GetValue<int>() == 1 &&
                   layout["workspaces"] is JsonArray;
        }
        catch (Exception exception) when (exception is InvalidOperationException or FormatException) { return false; }
    }

    public void Set(JsonObject layout)
    {
        if (!IsLayout(layout)) throw new ArgumentException("The workspace layout could not be saved.");
        Layout = layout;
        // The text is captured now, so edits to the object after Set change Layout but not what
        // Flush writes.
        _pending = layout.ToJsonString(DeckSettings.Json);
    }

    public bool HasPending => _pending is not null;

    public void Flush()
    {
        if (_pending is null) return;
        Directory.CreateDirectory(Folder);
        var temporary = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, _pending);
            // If the write or move throws, _pending stays set so a later Flush retries, and the
            // finally block removes any leftover temporary file.
            File.Move(temporary, _path, overwrite: true);
            _pending = null;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
