using System.Text.Json.Serialization;

namespace ValnoVik.Services;

/// <summary>
/// A mod in a relay search listing; unavailable mods are dropped by the service.
/// </summary>
public sealed class CurseForgeMod
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("downloadCount")]
    public long DownloadCount { get; set; }

    [JsonPropertyName("isAvailable")]
    public bool IsAvailable { get; set; }
}
