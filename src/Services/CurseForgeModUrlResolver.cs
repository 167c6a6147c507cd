/*
 * Carries JSON-mapped shapes for a mod's website link and a file hash.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValnoVik.Services;

public sealed class CurseForgeModLinks
{
    [JsonPropertyName("websiteUrl")]
    public string WebsiteUrl { get; set; } = string.Empty;
}

public sealed class CurseForgeFileHash
{
    [JsonPropertyName("algo")] public int Algorithm { get; set; }
    [JsonPropertyName("value")] public string Value { get; set; } = string.Empty;

    /// <summary>
    /// Not serialized; maps code 1 to SHA-1, 2 to MD5 and any other code to a generic label.
    /// </summary>
    [JsonIgnore]
    public string AlgorithmName => Algorithm switch
    {
        1 => "SHA-1",
        2 => "MD5",
        _ => "hash"
    };
}
