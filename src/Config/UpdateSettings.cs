/*
 * Holds the update manifest URL, defaulting to a fixed endpoint.
 */
namespace ValnoVik.Config;

public sealed class UpdateSettings
{
    public string ManifestUrl { get; set; } = "https://api.example/api/updates/server-manager";
}
