/*
 * Keeps the persisted state of managed mods: the installed entries, optional loader and
 * game-version overrides, and a queue of pending operations. Each pending operation names an
 * action, its target entries, a new entry and a staged file. ModPlatformInfo reports the detected
 * loader, version and folders, and ModBackupInfo records one backup's path, time, size and reason.
 */
using System;
using System.Collections.Generic;

namespace ValnoVik.Models;

public sealed class PendingModOperation
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public PendingModAction Action { get; set; }

    public string EntryId { get; set; } = string.Empty;

    /// <summary>
    /// Lists further entries the operation replaces, alongside the single EntryId.
    /// </summary>
    public List<string> ReplaceEntryIds { get; set; } = new List<string>();

    public ManagedModEntry NewEntry { get; set; }

    public string StagedFile { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public DateTimeOffset QueuedUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class ManagedModsState
{
    public int FormatVersion { get; set; } = 1;

    public List<ManagedModEntry> Mods { get; set; } = new List<ManagedModEntry>();

    public List<PendingModOperation> Pending { get; set; } = new List<PendingModOperation>();

    public string LoaderOverride { get; set; } = string.Empty;
    public string GameVersionOverride { get; set; } = string.Empty;
}

public sealed class ModPlatformInfo
{
    /// <summary>True when the instance is Minecraft Java Edition.</summary>
    public bool IsMinecraftJava { get; set; }

    public string Loader { get; set; } = string.Empty;

    public string GameVersion { get; set; } = string.Empty;

    public string LoaderSource { get; set; } = string.Empty;

    public string VersionSource { get; set; } = string.Empty;

    public string ModsFolder { get; set; } = string.Empty;

    public string PluginsFolder { get; set; } = string.Empty;

    public string DatapacksFolder { get; set; } = string.Empty;

    public bool SupportsMods
    {
        // A folder counts as supported only when its path is non-empty; these properties check
        // length, not whether the folder exists.
        get { return ModsFolder.Length > 0; }
    }

    public bool SupportsPlugins
    {
        get { return PluginsFolder.Length > 0; }
    }

    public string Describe()
    {
        if (!IsMinecraftJava)
        {
            return "non-Minecraft game";
        }

        // With Loader empty and GameVersion "1.20.1", this returns "unknown 1.20.1".
        return (Loader.Length == 0 ? "unknown" : Loader)
            + " " + (GameVersion.Length == 0 ? "(version unknown)" : GameVersion);
    }
}

/// <summary>
/// A positional record, so two instances with the same path, time, size and reason compare equal.
/// </summary>
public sealed record ModBackupInfo(string Path, DateTime CreatedLocal, long SizeBytes, string Reason);
