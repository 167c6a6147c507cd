// HttpStatusCode.TooManyRequests, which net48's enum lacks: the smallest shim.
namespace System.Net
{
    internal static class HttpStatusCodeCompat
    {
        extension(HttpStatusCode)
        {
            public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
        }
    }
}
