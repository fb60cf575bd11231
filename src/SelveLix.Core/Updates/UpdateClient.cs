using System.Text.Json;
using SelveLix.Core.Security;

namespace SelveLix.Core.Updates;

/// <summary>A check's outcome: the status, the feed when one was read, and the reason of a failure.</summary>
public sealed record UpdateCheckResult(UpdateStatus Status, UpdateFeed? Feed, string? Error);

/// <summary>Reads the update feed and downloads its packages over HTTP.</summary>
public static class UpdateClient
{
    /// <summary>
    /// Reads the feed and compares its version with current. No answer (name lookup, refused
    /// connection, 30 s timeout) is Offline; an HTTP error status or a malformed feed is Failed.
    /// </summary>
    public static async Task<UpdateCheckResult> CheckAsync(HttpClient http, Uri address, string current, CancellationToken cancel)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            using var answer = await http.GetAsync(address, timeout.Token);
            if (!answer.IsSuccessStatusCode)
                return new(UpdateStatus.Failed, null, $"HTTP {(int)answer.StatusCode} {answer.ReasonPhrase}");
            var feed = UpdateFeed.Parse(await answer.Content.ReadAsStringAsync(timeout.Token), address);
            return new(UpdateVersion.IsNewer(feed.Version, current) ? UpdateStatus.Available : UpdateStatus.UpToDate, feed, null);
        }
        catch (HttpRequestException e) when (e.StatusCode is null && e.HttpRequestError != HttpRequestError.InvalidResponse)
        {
            return new(UpdateStatus.Offline, null, e.Message);
        }
        catch (OperationCanceledException e) when (!cancel.IsCancellationRequested)
        {
            return new(UpdateStatus.Offline, null, e.Message);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException)
        {
            return new(UpdateStatus.Failed, null, e.Message);
        }
    }

    /// <summary>
    /// Downloads the package into folder, reporting progress from 0 to 1, and refuses a file whose
    /// size or SHA-256 differs from the feed's (the file is then deleted). Returns the file's path.
    /// </summary>
    public static async Task<string> DownloadAsync(HttpClient http, UpdatePackage package, string folder, IProgress<double>? progress, CancellationToken cancel)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(package.Url.LocalPath));
        try
        {
            using var answer = await http.GetAsync(package.Url, HttpCompletionOption.ResponseHeadersRead, cancel);
            answer.EnsureSuccessStatusCode();
            await using (var source = await answer.Content.ReadAsStreamAsync(cancel))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancel)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    progress?.Report(Math.Min(1, (double)done / package.Size));
                }
            }
            PackageCheck.Verify(path, package.Size, package.Sha256);
            return path;
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }
}
