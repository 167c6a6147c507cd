namespace ValnoVik.Models;

/// <summary>
/// One payload file of a migration package; RelativePath uses '/' separators and Sha256 is lower
/// hex.
/// </summary>
public sealed class ElsatiaMigrationFileEntry
{
    public string RelativePath { get; set; } = string.Empty;
    public long Length { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}
