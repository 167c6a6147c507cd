/*
 * Describes a saved config snapshot: a manifest with its file list, ports, launch arguments and
 * settings, each file's size and write time, and a restore result that lists restored and missing
 * files.
 */
namespace ValnoVik.Models;

public sealed class ConfigSnapshotManifest
{
    /// <summary>
    /// Each new manifest gets a 32-character hex ID without dashes unless one is assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ServerId { get; set; } = "";
    public string ServerName { get; set; } = "";
    public string GameId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Reason { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string SourceConfigFolder { get; set; } = "";
    /// <summary>
    /// Stored separately from Files, so they do not update when Files changes.
    /// </summary>
    public int FileCount { get; set; }
    public long TotalBytes { get; set; }
    public List<ConfigSnapshotFile> Files { get; set; } = new();
    public Dictionary<string, int> Ports { get; set; } = new();
    public List<string> ExtraLaunchArguments { get; set; } = new();
    public Dictionary<string, string> Settings { get; set; } = new();

    /// <summary>
    /// Converts to the machine's local time zone for display, while CreatedUtc keeps the original
    /// value.
    /// </summary>
    public string DisplayCreated => CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");

    /// <summary>
    /// Divides by 1024 per step and stops at MB, so 1536 bytes show as "1.5 KB", 5,242,880 as "5.0
    /// MB", and anything past 1024 MB stays in MB.
    /// </summary>
    public string DisplaySize
    {
        get
        {
            double size = TotalBytes;

            if (size < 1024)
                return $"{size:0} B";

            size /= 1024.0;
            if (size < 1024)
                return $"{size:0.0} KB";

            size /= 1024.0;
            return $"{size:0.0} MB";
        }
    }
}

public sealed class ConfigSnapshotFile
{
    public string RelativePath { get; set; } = "";
    public long SizeBytes { get; set; }
    public DateTimeOffset LastWriteUtc { get; set; }
}

public sealed class ConfigSnapshotRestoreResult
{
    public int RestoredFileCount { get; set; }
    public int MissingSnapshotFileCount { get; set; }
    public List<string> RestoredFiles { get; set; } = new();
    public List<string> MissingSnapshotFiles { get; set; } = new();
}
