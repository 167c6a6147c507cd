using System;
using System.Text.Json.Serialization;

namespace ValnoVik.Models;

/// <summary>
/// Asks the cloud to email a sign-in code.
/// </summary>
public sealed class ElsatiaAccountLoginRequest
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;
}

public sealed class ElsatiaAccountLoginVerifyRequest
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = string.Empty;

    [JsonPropertyName("code")]
    public string Code { get; set; } = string.Empty;

    [JsonPropertyName("deviceName")]
    public string DeviceName { get; set; } = string.Empty;
}

/// <summary>
/// A new account session. DisplayName may be missing from the reply.
/// </summary>
public sealed class ElsatiaAccountLoginResponse
{
    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; } = string.Empty;

    [JsonPropertyName("customerEmail")]
    public string CustomerEmail { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("expiresUtc")]
    public DateTimeOffset ExpiresUtc { get; set; }
}

/// <summary>
/// The signed-in account as the cloud reports it for a saved session.
/// </summary>
public sealed class ElsatiaAccountProfileResponse
{
    [JsonPropertyName("customerEmail")]
    public string CustomerEmail { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("expiresUtc")]
    public DateTimeOffset ExpiresUtc { get; set; }
}
