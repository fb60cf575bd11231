/*
 * Posts JSON to a URL with cancellation, returning an int and string pair.
 */
namespace SelveLix.Core.Reviews;

public interface IReviewTransport
{
    Task<(int, string)> PostJsonAsync(Uri url, string json, CancellationToken cancellation);
}
