/*
 * Defines the portable mod list that one server exports and another can import. A ModListPackage
 * header names its format, version, game and source server, and holds workshop mods by id plus
 * managed mods with their source and install details.
 */
using System;
using System.Collections.Generic;

namespace ValnoVik.Models;

public sealed class ModListPackage
{
    public string Format { get; set; } = "ValnoVik.ModList";
    public int Version { get; set; } = 2;
    public DateTimeOffset ExportedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string GameId { get; set; } = string.Empty;
    public string GameName { get; set; } = string.Empty;
    public string SourceServerName { get; set; } = string.Empty;
    public string WorkshopAppId { get; set; } = string.Empty;
    /// <summary>
    /// Both lists are created empty on construction, and every item added to them defaults to
    /// Enabled true.
    /// </summary>
    public List<WorkshopModPackageItem> WorkshopMods { get; set; } = new List<WorkshopModPackageItem>();
    public List<ManagedModPackageItem> ManagedMods { get; set; } = new List<ManagedModPackageItem>();
}

public sealed class WorkshopModPackageItem
{
    public string Name { get; set; } = string.Empty;

    public string WorkshopId { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;
}

public sealed class ManagedModPackageItem
{
    public string Name { get; set; } = string.Empty;
    public ModSourceType SourceType { get; set; } = ModSourceType.ManualZip;
    /// <summary>
    /// Both numeric ids default to 0 when unset, and SourceType defaults to ManualZip.
    /// </summary>
    public int CurseForgeModId { get; set; }
    public int CurseForgeFileId { get; set; }
    public string SourceFileName { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public bool RestartRequired { get; set; }

    public string InstallMode { get; set; } = string.Empty;
    public string NativeProjectId { get; set; } = string.Empty;
    public string SourceWebsiteUrl { get; set; } = string.Empty;
    public string PayloadEntry { get; set; } = string.Empty;
}
