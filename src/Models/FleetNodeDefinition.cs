/*
 * Defines a remote fleet computer by address and API token, along with the status snapshot and
 * operation result models for fleet nodes. Normalize trims fields, fills a blank ID or name with
 * defaults and reduces the address to scheme, host and port. It throws when the address is not
 * absolute HTTP or HTTPS. Clone gives a separate copy of every stored property.
 */
using System.Text.Json.Serialization;

namespace ValnoVik.Models;

public sealed class FleetNodeDefinition
{
    /// <summary>
    /// IDs are 32 hex digits without hyphens, from the "N" GUID format, and Normalize uses the same
    /// format for a blank ID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Server Computer";
    public string BaseUrl { get; set; } = string.Empty;
    public string ProtectedApiToken { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public bool AllowInsecureHttp { get; set; }
    public string Notes { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// This value is derived from the token, so it is left out of JSON and needs no copying in
    /// Clone.
    /// </summary>
    [JsonIgnore]
    public bool HasProtectedToken =>
        !string.IsNullOrWhiteSpace(ProtectedApiToken);

    /// <summary>
    /// An invalid address throws InvalidOperationException from NormalizeBaseUrl after ID and name
    /// are already updated, leaving token and notes untrimmed.
    /// </summary>
    public void Normalize()
    {
        Id = string.IsNullOrWhiteSpace(Id) ? Guid.NewGuid().ToString("N") : Id.Trim();
        Name = string.IsNullOrWhiteSpace(Name) ? "Server Computer" : Name.Trim();
        BaseUrl = NormalizeBaseUrl(BaseUrl);
        ProtectedApiToken = (ProtectedApiToken ?? string.Empty).Trim();
        Notes = (Notes ?? string.Empty).Trim();
    }

    public FleetNodeDefinition Clone()
    {
        return new FleetNodeDefinition
        {
            Id = Id,
            Name = Name,
            BaseUrl = BaseUrl,
            ProtectedApiToken = ProtectedApiToken,
            Enabled = Enabled,
            AllowInsecureHttp = AllowInsecureHttp,
            Notes = Notes,
            CreatedUtc = CreatedUtc,
            UpdatedUtc = UpdatedUtc
        };
    }

    public static string NormalizeBaseUrl(string value)
    {
        // Trailing slashes are removed before the blank check, so a value such as "/" returns
        // empty instead of throwing.
        string normalized = (value ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (!Uri.TryCreate(normalized, UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException(
                "Fleet computer address must be an absolute HTTP or HTTPS URL, for example https://10.1.10.206:5179.");
        }

        return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }
}

public sealed class FleetNodeSnapshot
{
    public string NodeId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string BaseUrl { get; set; } = string.Empty;
    public string MachineName { get; set; } = string.Empty;
    public bool IsLocal { get; set; }
    public bool Enabled { get; set; }
    public bool Online { get; set; }
    public string Status { get; set; } = "Unknown";
    public string Cpu { get; set; } = "--";
    public string Ram { get; set; } = "--";
    public string Network { get; set; } = "--";
    public int ServerCount { get; set; }
    public int RunningServerCount { get; set; }
    public DateTimeOffset? LastSeenUtc { get; set; }
    public string LastError { get; set; } = string.Empty;
    public List<FleetServerSnapshot> Servers { get; set; } = [];

    [JsonIgnore]
    public string LastSeenText => LastSeenUtc.HasValue
        ? LastSeenUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
        : "Never";

    /// <summary>
    /// Gives text such as "2 running / 5 total"; computed text members like this are kept out of
    /// JSON.
    /// </summary>
    [JsonIgnore]
    public string ServerSummary => $"{RunningServerCount} running / {ServerCount} total";
}

public sealed class FleetOperationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}
