using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelsaRel.SettingsSync;

/// <summary>
/// Keeps the given settings in one file in a folder the user chooses, one that a sync tool shares
/// between computers: writes the file when a setting changes here and applies it when it changes
/// there. The folder is checked every second, so a folder that comes back is picked up.
/// </summary>
public sealed class SettingsSyncEngine : IDisposable
{
    private static readonly TimeSpan s_period = TimeSpan.FromSeconds(1);
    private static readonly JsonSerializerOptions s_indented = new() { WriteIndented = true };
    private readonly string _appId, _version, _folderFile;
    private readonly IReadOnlyList<SyncSetting> _settings;
    private readonly Action<Action> _post;
    private readonly object _gate = new();
    private INotifyPropertyChanged? _source;
    private Timer? _timer;
    // The file's text as last read or written, and this computer's settings as file text.
    private string? _seen;
    private string _local = "";
    private bool _pending, _applying, _disposed;

    /// <summary>
    /// <paramref name="post"/> runs an action on the UI thread; setters and Applied run through it.
    /// </summary>
    public SettingsSyncEngine(string appId, string version, string settingsFolder, IReadOnlyList<SyncSetting> settings, Action<Action> post)
    {
        _appId = appId;
        _version = version;
        _settings = settings;
        _post = post;
        _folderFile = Path.Combine(settingsFolder, "sync-folder.txt");
    }

    /// <summary>Raised on the UI thread after values from the folder were applied.</summary>
    public event Action? Applied;

    public string? Folder { get; private set; }
    public SyncStatusKind Status { get; private set; }
    /// <summary>Why the file is Invalid; meaningful only while Status is Invalid.</summary>
    public SyncFileProblem Problem { get; private set; }

    private string FileIn(string folder) => Path.Combine(folder, _appId + ".settings.json");

    /// <summary>The source whose PropertyChanged names tell which settings changed here.</summary>
    public void Attach(INotifyPropertyChanged source)
    {
        _source = source;
        source.PropertyChanged += Changed;
    }

    public void Start()
    {
        lock (_gate)
        {
            Folder = File.Exists(_folderFile) ? File.ReadAllText(_folderFile) : null;
            _local = Snapshot();
        }
        _timer = new Timer(_ => Check(false), null, TimeSpan.Zero, s_period);
    }

    /// <summary>Whether the folder already holds settings, so a FolderAnswer is needed.</summary>
    public bool HoldsSettings(string folder) => File.Exists(FileIn(folder));

    /// <summary>
    /// Syncs with the folder, starting from its settings or from this computer's. Neither changes
    /// nothing.
    /// </summary>
    public void Choose(string folder, FolderAnswer answer)
    {
        if (answer == FolderAnswer.Neither) return;
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_folderFile)!);
            File.WriteAllText(_folderFile, folder);
            Folder = folder;
            _seen = null;
            Problem = SyncFileProblem.None;
            _local = Snapshot();
            Check(answer == FolderAnswer.UseThisComputersSettings);
        }
    }

    public void StopSyncing()
    {
        lock (_gate)
        {
            File.Delete(_folderFile);
            Folder = null;
            _seen = null;
            Status = SyncStatusKind.Off;
        }
    }

    private void Changed(object? sender, PropertyChangedEventArgs e)
    {
        // A value being applied from the folder is not written back.
        if (_applying || !_settings.Any(s => s.PropertyName == e.PropertyName)) return;
        lock (_gate)
        {
            var now = Snapshot();
            if (now == _local || _disposed) return;
            _local = now;
            _pending = true;
        }
        _timer?.Change(TimeSpan.Zero, s_period);
    }

    /// <summary>
    /// Reads the file when it changed on disk and applies it, unless <paramref name="ours"/> asks to
    /// keep this computer's settings; then writes this computer's settings when they changed, the
    /// file is missing, or ours is set. An Invalid file is never written.
    /// </summary>
    private void Check(bool ours)
    {
        lock (_gate)
        {
            if (_disposed) return;
            if (Folder == null) { Status = SyncStatusKind.Off; return; }
            try
            {
                if (!Directory.Exists(Folder)) { Status = SyncStatusKind.Waiting; return; }
                var path = FileIn(Folder);
                var text = File.Exists(path) ? File.ReadAllText(path) : null;
                if (text != _seen)
                {
                    _seen = text;
                    List<(SyncSetting, JsonNode?)>? values = null;
                    Problem = text == null ? SyncFileProblem.None : Read(text, out values);
                    if (values != null && !ours)
                    {
                        _pending = false;
                        Apply(values);
                    }
                }
                if (Problem != SyncFileProblem.None) { Status = SyncStatusKind.Invalid; return; }
                if (text == null || _pending || ours)
                {
                    var temp = Path.Combine(Folder, "." + _appId + ".settings.tmp");
                    File.WriteAllText(temp, _local);
                    File.Move(temp, path, true);
                    _seen = _local;
                    _pending = false;
                }
                Status = SyncStatusKind.Synced;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                Status = SyncStatusKind.Waiting;
            }
        }
    }

    private SyncFileProblem Read(string text, out List<(SyncSetting, JsonNode?)>? values)
    {
        values = null;
        try
        {
            if (JsonNode.Parse(text) is not JsonObject file || file["app"] is not JsonValue app || !app.TryGetValue(out string? id)
                || file["version"] is not JsonValue v || !v.TryGetValue(out string? version)
                || file["shared"] is not (null or JsonObject) || file["system"] is not (null or JsonObject))
                return SyncFileProblem.InvalidJson;
            if (id != _appId) return SyncFileProblem.OtherApp;
            if (Newer(version, _version)) return SyncFileProblem.NewerFormat;
            values = [];
            foreach (var s in _settings)
                if (file[s.Scope == SyncScope.System ? "system" : "shared"] is JsonObject root && root.TryGetPropertyValue(s.Key, out var value))
                    values.Add((s, value));
            return SyncFileProblem.None;
        }
        catch (Exception e) when (e is JsonException or ArgumentException)
        {
            return SyncFileProblem.InvalidJson;
        }
    }

    private void Apply(List<(SyncSetting, JsonNode?)> values) => _post(() =>
    {
        _applying = true;
        try
        {
            // A value its setter does not accept is skipped.
            foreach (var (setting, value) in values)
                try { setting.Set(value); } catch (ArgumentException) { }
        }
        finally { _applying = false; }
        lock (_gate) _local = Snapshot();
        Applied?.Invoke();
    });

    /// <summary>This computer's settings as the file's text: app id, version and the two roots.</summary>
    private string Snapshot()
    {
        JsonObject shared = [], system = [];
        foreach (var s in _settings) (s.Scope == SyncScope.System ? system : shared)[s.Key] = s.Get();
        return new JsonObject { ["app"] = _appId, ["version"] = _version, ["shared"] = shared, ["system"] = system }.ToJsonString(s_indented);
    }

    /// <summary>Compares dotted versions part by part; missing or non-numeric parts count as 0.</summary>
    private static bool Newer(string theirs, string ours)
    {
        int[] a = Parts(theirs), b = Parts(ours);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    private static int[] Parts(string version) => [.. version.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0)];

    public void Dispose()
    {
        if (_source != null) _source.PropertyChanged -= Changed;
        lock (_gate)
        {
            _disposed = true;
            _timer?.Dispose();
        }
    }
}
