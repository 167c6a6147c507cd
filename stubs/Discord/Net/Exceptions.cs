// Stand-in for Discord.Net: talks to no Discord server. The errors the real library raises for a
// refused REST request and for a gateway connection the server closed.
using System;
using System.Net;

namespace Discord.Net;

public sealed class HttpException : Exception
{
    public HttpException(HttpStatusCode httpCode, string reason)
        : base($"The server responded with error {(int)httpCode}: {reason}")
    {
        HttpCode = httpCode;
        Reason = reason;
    }

    public HttpStatusCode HttpCode { get; }
    public string Reason { get; }
}

public sealed class WebSocketClosedException : Exception
{
    public WebSocketClosedException(int closeCode, string reason)
        : base($"The server sent close {closeCode}: \"{reason}\"")
    {
        CloseCode = closeCode;
        Reason = reason;
    }

    public int CloseCode { get; }
    public string Reason { get; }
}
