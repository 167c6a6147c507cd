namespace ValnoVik.Models;

/// <summary>
/// What validating one backup archive found. IsValid is set once the checks finish, true only
/// when Errors is empty; Manifest is null for legacy archives. Sha256 is lower hex.
/// </summary>
public sealed class BackupValidationResult
{
    public string BackupPath { get; set; } = string.Empty;
    public bool IsValid { get; set; }
    public List<string> Errors { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public long CompressedBytes { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public BackupManifest? Manifest { get; set; }
    public int EntryCount { get; set; }
    public long UncompressedBytes { get; set; }
}
