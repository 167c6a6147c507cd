// Stand-in for Discord.Net: talks to no Discord server. A log line raised by the client's Log event.
using System;

namespace Discord;

public readonly struct LogMessage
{
    public LogMessage(LogSeverity severity, string source, string? message, Exception? exception = null)
    {
        Severity = severity;
        Source = source;
        Message = message;
        Exception = exception;
    }

    public LogSeverity Severity { get; }
    public string Source { get; }
    public string? Message { get; }
    public Exception? Exception { get; }

    public override string ToString() => $"{Severity} {Source}: {Message ?? Exception?.Message}";
}
