/*
 * Immutable record holding a URL string, a success flag and a detail message, compared by value.
 */
namespace ValnoVik.Services;

public sealed record DiscordWebhookTestResult(string MaskedUrl, bool Success, string Detail);
