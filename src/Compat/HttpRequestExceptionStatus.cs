// HttpRequestException.StatusCode, which net48 lacks: the smallest shim. net48's
// EnsureSuccessStatusCode leaves the status out of the exception, so the caller that needs it
// throws through EnsureSuccessStatusCodeWithStatus, which keeps the status in the exception's Data.
namespace System.Net.Http
{
    internal static class HttpRequestExceptionCompat
    {
        private const string StatusCodeKey = "StatusCode";

        extension(HttpRequestException exception)
        {
            public HttpStatusCode? StatusCode => exception.Data[StatusCodeKey] as HttpStatusCode?;
        }

        public static HttpResponseMessage EnsureSuccessStatusCodeWithStatus(this HttpResponseMessage response)
        {
            try
            {
                return response.EnsureSuccessStatusCode();
            }
            catch (HttpRequestException exception)
            {
                exception.Data[StatusCodeKey] = response.StatusCode;
                throw;
            }
        }
    }
}
