/*
 * Immutable alert data: the server's id and name, a message, and an error flag.
 */
namespace ValnoVik.Services;

public sealed record CrashWatchdogAlert(string ServerId, string ServerName, string Message, bool IsError);
