namespace ValnoVik.Models;

/// <summary>
/// One downloadable version of a mod project, as Modrinth or CurseForge describe it. VersionType
/// is release, beta or alpha; PrimaryFile is null when the version has nothing to download.
/// </summary>
public sealed class ModVersionInfo
{
    public ManagedModSource Source { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    public string VersionId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string VersionNumber { get; set; } = string.Empty;
    public string VersionType { get; set; } = string.Empty;
    public List<string> Loaders { get; set; } = [];
    public List<string> GameVersions { get; set; } = [];
    public ModFileInfo? PrimaryFile { get; set; }
    public DateTimeOffset Published { get; set; }
    public List<ModDependencyInfo> Dependencies { get; set; } = [];
}

/// <summary>
/// An empty hash means the provider gave none, and it is not checked.
/// </summary>
public sealed class ModFileInfo
{
    public string FileName { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha1 { get; set; } = string.Empty;
    public string Sha512 { get; set; } = string.Empty;
}

/// <summary>
/// Type is required, optional, incompatible or embedded. VersionId is empty when the dependency
/// names only a project.
/// </summary>
public sealed class ModDependencyInfo
{
    public string ProjectId { get; set; } = string.Empty;
    public string VersionId { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
}
