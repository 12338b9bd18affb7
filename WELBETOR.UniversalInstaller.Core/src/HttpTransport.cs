namespace WELBETOR.UniversalInstaller.Core.Services;

/// <summary>Creates the HttpClient for catalog and payload transfers.</summary>
public static class HttpTransport
{
    /// <summary>
    /// The timeout is infinite: the caller's tokens and DownloadPolicy's own timeouts govern, and
    /// HttpClient's 100-second default would cut every large payload.
    /// </summary>
    public static HttpClient CreateClient() => new() { Timeout = Timeout.InfiniteTimeSpan };
}
