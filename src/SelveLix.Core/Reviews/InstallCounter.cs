using System.Text.Json;

namespace SelveLix.Core.Reviews;

/// <summary>
/// Posts one install count a day while the switch is on. The day is recorded only after the
/// service accepted the post, so a failed day is tried again at the next hourly check.
/// </summary>
public sealed class InstallCounter(
    IInstallCountTransport transport, Func<InstallCountRequest> request, Func<bool> countingOn,
    Func<string?> getCountDay, Action<string> putCountDay) : IDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private Timer? _timer;
    private int _busy;
    /// <summary>The last day counted here, since putCountDay may store it later.</summary>
    private string? _counted;

    /// <summary>Checks now and then every hour, so a running program counts a new day too.</summary>
    public void Start() => _timer ??= new Timer(_ => _ = CheckAsync(), null, TimeSpan.Zero, TimeSpan.FromHours(1));

    /// <summary>Turning the switch on counts today at once if it was not counted yet.</summary>
    public void SwitchChanged() => _ = CheckAsync();

    public void Dispose()
    {
        _timer?.Dispose();
        _stop.Cancel();
    }

    private async Task CheckAsync()
    {
        // One check at a time, so the timer and the switch never post the same day twice.
        if (_stop.IsCancellationRequested || Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            if (!countingOn()) return;
            var today = request();
            if (today.Day == _counted || today.Day == getCountDay()) return;
            int status = await transport.PostJsonAsync(new Uri(InstallationId.ServiceAddress, "install-count"),
                JsonSerializer.Serialize(today, JsonSerializerOptions.Web), _stop.Token);
            if (status is < 200 or > 299) return;
            _counted = today.Day;
            putCountDay(today.Day);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or OperationCanceledException) { }
        finally { Volatile.Write(ref _busy, 0); }
    }
}
