namespace SelveLix.Core.Reviews;

/// <summary>Posts install-count JSON to an address.</summary>
public interface IInstallCountTransport
{
    /// <summary>
    /// The address comes with each call instead of being fixed.
    /// </summary>
    Task<int> PostJsonAsync(Uri address, string json, CancellationToken cancel);
}
