namespace ValnoVik.Models;

/// <summary>
/// One file tracked in a server's mods.json. Folder and FileName locate it under the install
/// path; a disabled file carries a ".disabled" suffix on disk while FileName keeps the plain
/// name. Hashes are lower hex.
/// </summary>
public sealed class ManagedModEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ManagedModSource Source { get; set; }
    public ManagedModKind Kind { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Folder { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Sha1 { get; set; } = string.Empty;
    public string Sha512 { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public bool IsDependency { get; set; }
    public string SourceUrl { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    public string VersionId { get; set; } = string.Empty;
    public string VersionNumber { get; set; } = string.Empty;
    public List<string> Loaders { get; set; } = [];
    public List<string> GameVersions { get; set; } = [];
    public List<string> RequiredProjectIds { get; set; } = [];
    public List<string> IncompatibleProjectIds { get; set; } = [];

    /// <summary>
    /// Set when the entry replaced an older file; null for a fresh install.
    /// </summary>
    public DateTimeOffset? UpdatedUtc { get; set; }
}
