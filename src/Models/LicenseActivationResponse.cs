using System.Text.Json.Serialization;

namespace ValnoVik.Models;

/// <summary>
/// Reply to a licence activation. LicenseActivationService checks every field before anything is
/// stored; CloudBaseUrl is empty when the cloud keeps the current address.
/// </summary>
public sealed class LicenseActivationResponse
{
    [JsonPropertyName("accessToken")]
    public string AccessToken { get; set; } = string.Empty;

    [JsonPropertyName("licenseId")]
    public string LicenseId { get; set; } = string.Empty;

    [JsonPropertyName("customerEmail")]
    public string CustomerEmail { get; set; } = string.Empty;

    [JsonPropertyName("plan")]
    public string Plan { get; set; } = string.Empty;

    [JsonPropertyName("productId")]
    public string ProductId { get; set; } = string.Empty;

    [JsonPropertyName("maximumDevices")]
    public int MaximumDevices { get; set; }

    [JsonPropertyName("activeDevices")]
    public int ActiveDevices { get; set; }

    [JsonPropertyName("emailVerified")]
    public bool EmailVerified { get; set; }

    [JsonPropertyName("billingManaged")]
    public bool BillingManaged { get; set; }

    [JsonPropertyName("subscriptionStatus")]
    public string SubscriptionStatus { get; set; } = string.Empty;

    [JsonPropertyName("currentPeriodEndUtc")]
    public DateTimeOffset? CurrentPeriodEndUtc { get; set; }

    [JsonPropertyName("cancelAtPeriodEnd")]
    public bool CancelAtPeriodEnd { get; set; }

    [JsonPropertyName("expiresUtc")]
    public DateTimeOffset? ExpiresUtc { get; set; }

    [JsonPropertyName("cloudBaseUrl")]
    public string CloudBaseUrl { get; set; } = string.Empty;
}
