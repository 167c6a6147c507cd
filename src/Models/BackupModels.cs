/*
 * Data shapes for backups: a manifest that describes each backup's source server, scope, trigger
 * and size; the mappings used to put entries back on restore; and a summary of backup storage use.
 */
using System;
using System.Collections.Generic;

namespace ValnoVik.Models
{
    public sealed class BackupManifest
    {
        public int FormatVersion { get; set; } = 1;
        /// <summary>
        /// 32 hex characters without hyphens, newly generated for every manifest instance.
        /// </summary>
        public string BackupId { get; set; } = Guid.NewGuid().ToString("N");
        public string ServerId { get; set; } = string.Empty;
        public string ServerName { get; set; } = string.Empty;
        public string GameId { get; set; } = string.Empty;
        public string ApplicationVersion { get; set; } = string.Empty;
        public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
        public BackupScope Scope { get; set; }
        public BackupTrigger Trigger { get; set; }
        public int FileCount { get; set; }
        public long UncompressedBytes { get; set; }
        public List<BackupRestoreMapping> RestoreMappings { get; set; } = [];
    }

    public sealed class BackupRestoreMapping
    {
        public bool IsDirectory { get; set; }
        /// <summary>
        /// Pairs an entry prefix with the destination path that restore uses for it.
        /// </summary>
        public string EntryPrefix { get; set; } = string.Empty;
        public string DestinationPath { get; set; } = string.Empty;
    }

    public sealed class BackupStorageSummary
    {
        public int BackupCount { get; set; }
        public long TotalBytes { get; set; }
        public DateTimeOffset? LastBackupUtc { get; set; }
        public long AvailableBytes { get; set; }
    }
}
