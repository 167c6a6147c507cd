using System.Text.Json.Serialization;

namespace ValnoVik.Services;

/// <summary>
/// A downloadable file of a mod. A FileLength of zero or less means the size is unknown.
/// </summary>
public sealed class CurseForgeFile
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("modId")]
    public int ModId { get; set; }

    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = string.Empty;

    [JsonPropertyName("fileLength")]
    public long FileLength { get; set; }

    [JsonPropertyName("fileDate")]
    public DateTimeOffset FileDate { get; set; }

    [JsonPropertyName("isAvailable")]
    public bool IsAvailable { get; set; }

    [JsonPropertyName("hashes")]
    public List<CurseForgeFileHash> Hashes { get; set; } = [];
}
