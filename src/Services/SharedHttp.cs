using System.Net;
using System.Windows.Forms;

namespace ValnoVik.Services;

/// <summary>
/// Process-wide HTTP clients, so sockets are reused instead of opened per request.
/// </summary>
public static class SharedHttp
{
    /// <summary>Short calls to web APIs: follows redirects, 30-second timeout.</summary>
    public static HttpClient Api { get; } = Create(true, TimeSpan.FromSeconds(30));

    /// <summary>Large downloads: no client timeout, the caller's token governs cancellation.</summary>
    public static HttpClient Downloads { get; } = Create(true, Timeout.InfiniteTimeSpan);

    public static HttpClient Create(bool followRedirects, TimeSpan timeout)
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = followRedirects,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };
        var client = new HttpClient(handler) { Timeout = timeout };
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Elsatia-ServerManager/" + Application.ProductVersion);
        return client;
    }
}
