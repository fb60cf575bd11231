using System.Net.Http;
using System.Text;
using SelveLix.Core.Reviews;

namespace SelveLix.Foundation;

/// <summary>Posts the install count over HTTP; the answer's status code is the result.</summary>
public sealed class HttpInstallCountTransport : IInstallCountTransport
{
    public async Task<int> PostJsonAsync(Uri address, string json, CancellationToken cancel)
    {
        using var answer = await HttpJson.Post(address, json, cancel);
        return (int)answer.StatusCode;
    }
}

/// <summary>Posts a review over HTTP and returns the status code with the answer's body.</summary>
public sealed class HttpReviewTransport : IReviewTransport
{
    public async Task<(int, string)> PostJsonAsync(Uri url, string json, CancellationToken cancellation)
    {
        using var answer = await HttpJson.Post(url, json, cancellation);
        return ((int)answer.StatusCode, await answer.Content.ReadAsStringAsync(cancellation));
    }
}

static class HttpJson
{
    // One client for the process; a stalled service fails after 30 seconds.
    static readonly HttpClient s_client = new() { Timeout = TimeSpan.FromSeconds(30) };

    internal static Task<HttpResponseMessage> Post(Uri address, string json, CancellationToken cancel) =>
        s_client.PostAsync(address, new StringContent(json, Encoding.UTF8, "application/json"), cancel);
}
