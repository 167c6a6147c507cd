/*
 * Models a server migration. ServerMigrationProgress reports how far a copy has got in bytes and
 * files, and ElsatiaMigrationManifest describes a package with its format tag, source server, game
 * and per-file entries.
 */
using System;
using System.Collections.Generic;

namespace ValnoVik.Models;

public sealed class ServerMigrationProgress
{
    public string Stage { get; set; } = string.Empty;
    public long CompletedBytes { get; set; }
    public long TotalBytes { get; set; }
    public int CompletedFiles { get; set; }
    public int TotalFiles { get; set; }
    public string CurrentItem { get; set; } = string.Empty;

    public int Percent
    {
        get
        {
            // Percent follows bytes, not files. With 512 of 2048 bytes done it gives 25, and a
            // TotalBytes of 0 or less gives 0 instead of dividing by zero.
            return TotalBytes <= 0
                ? 0
                : (int)Math.Clamp(Math.Round((double)CompletedBytes / TotalBytes * 100d), 0d, 100d);
        }
    }
}

public sealed class ElsatiaMigrationManifest
{
    public string Format { get; set; } = "ValnoVik.MigrationPackage";
    public int FormatVersion { get; set; } = 1;
    public string ApplicationVersion { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string SourceServerId { get; set; } = string.Empty;
    public string SourceServerName { get; set; } = string.Empty;
    public string GameId { get; set; } = string.Empty;
    public int FileCount { get; set; }
    public long UncompressedBytes { get; set; }
    public List<ElsatiaMigrationFileEntry> Files { get; set; } = new List<ElsatiaMigrationFileEntry>();
}
