/*
 * Stores cluster membership for cluster-capable server instances as four string entries in each
 * instance's Settings, and turns those entries into launch switches. ConfigureCluster writes the
 * entries, ClearCluster removes them, and IsClustered and the Get accessors read them back through
 * ReadSetting, which trims them and treats a missing key as empty. ConfigureCluster reuses an
 * existing cluster's ID and folder when the name and mode are unchanged; otherwise it generates a
 * new ID and a default folder. EnsureClusterDirectory creates the shared folder on disk.
 * ApplyLaunchArguments strips any earlier cluster switches and appends the current ones.
 * GetExistingClusters gathers the distinct clusters across many instances so one can be passed
 * back in as existingCluster.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>Provisions and launches ARK: Survival Ascended instances as one logical server cluster.</summary>
public static class ArkClusterService
{
    /// <summary>
    /// Keys under which cluster state lives in ServerInstance.Settings; all four are removed
    /// together by ClearCluster.
    /// </summary>
    public const string ClusterNameKey   = "ArkCluster.Name";
    public const string ClusterIdKey     = "ArkCluster.Id";
    public const string ClusterModeKey   = "ArkCluster.Mode";
    public const string ClusterDirectoryKey = "ArkCluster.Directory";
    /// <summary>
    /// ConfigureCluster mirrors the cluster mode into this setting as "True" or "False".
    /// ClearCluster leaves it in place.
    /// </summary>
    public const string ServerPveSettingKey = "ServerPVE";
    public const string PveMode = "PvE";
    public const string PvpMode = "PvP";

    /// <summary>
    /// Each managed-switch pattern also consumes the whitespace before the switch, or matches at
    /// the start, so a switch embedded inside a longer token is not matched. A value may be quoted,
    /// including spaces, or be a run of non-space characters.
    /// </summary>
    private static readonly Regex ManagedClusterIdRegex = new(@"(?ix)(?:^|\s)-clusterid=(?:""[^""]*""|\S+)", RegexOptions.Compiled);
    private static readonly Regex ManagedClusterDirectoryRegex = new(@"(?ix)(?:^|\s)-ClusterDirOverride=(?:""[^""]*""|\S+)", RegexOptions.Compiled);
    /// <summary>
    /// The lookahead makes only the whole switch match, so a longer token that begins with this
    /// text is kept.
    /// </summary>
    private static readonly Regex ManagedTransferFilterRegex = new(@"(?ix)(?:^|\s)-NoTransferFromFiltering(?=\s|$)", RegexOptions.Compiled);
    /// <summary>
    /// Only an explicit True/False/1/0 value is recognised. Any other value is not matched, so
    /// ApplyServerPveQuery inserts a second query.
    /// </summary>
    private static readonly Regex ServerPveQueryRegex = new(@"(?i)\?ServerPVE=(?:True|False|1|0)", RegexOptions.Compiled);

    public static bool IsArkAscended(string? gameId)
        => string.Equals(gameId?.Trim(), "ark-survival-ascended", StringComparison.OrdinalIgnoreCase);

    public static bool IsArkAscended(ServerInstance server)
        => IsArkAscended(server.GameId);

    public static bool IsClusterCapable(string? gameId)
        => IsArkAscended(gameId) || string.Equals(gameId?.Trim(), "ark-survival-evolved", StringComparison.OrdinalIgnoreCase);

    public static bool IsClusterCapable(ServerInstance server)
        => IsClusterCapable(server.GameId);

    /// <summary>
    /// The directory is not checked here, which is why EnsureClusterDirectory and
    /// ApplyLaunchArguments test it separately.
    /// </summary>
    public static bool IsClustered(ServerInstance server)
        => IsClusterCapable(server)
        && !string.IsNullOrWhiteSpace(GetClusterName(server))
        && !string.IsNullOrWhiteSpace(GetClusterId(server));

    public static string GetClusterName(ServerInstance server)
        => ReadSetting(server, ClusterNameKey);

    public static string GetClusterId(ServerInstance server)
        => ReadSetting(server, ClusterIdKey);

    public static string GetClusterMode(ServerInstance server)
        => NormalizeMode(ReadSetting(server, ClusterModeKey));

    public static string GetClusterDirectory(ServerInstance server)
        => ReadSetting(server, ClusterDirectoryKey);

    public static string GetClusterDisplay(ServerInstance server)
    {
        var name = GetClusterName(server);
        // Unclustered servers show "-". A blank or unrecognised mode shows just the name.
        if (string.IsNullOrWhiteSpace(name)) return "-";
        var mode = GetClusterMode(server);
        return string.IsNullOrWhiteSpace(mode) ? name : $"{name} ({mode})";
    }

    /// <summary>
    /// Instances sharing a cluster ID, compared case-insensitively, collapse to the first one
    /// enumerated, so that instance's name, mode and folder represent the cluster.
    /// </summary>
    public static IReadOnlyList<ArkClusterDefinition> GetExistingClusters(IEnumerable<ServerInstance> servers)
        => servers
            .Where(IsClustered)
            .Select(server => new ArkClusterDefinition(
                GetClusterName(server),
                GetClusterId(server),
                GetClusterMode(server),
                GetClusterDirectory(server)))
            .GroupBy(cluster => cluster.ClusterId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(cluster => cluster.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(cluster => cluster.Mode, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public static void ConfigureCluster(
        ServerInstance server,
        string? clusterName,
        string? mode,
        string? clusterDirectory,
        string? defaultServersPath,
        ArkClusterDefinition? existingCluster = null)
    {
        // Games outside the cluster-capable set, and a blank name, both mean "not clustered" and
        // erase any stored cluster keys.
        if (!IsClusterCapable(server))
        {
            ClearCluster(server);
            return;
        }

        var name = (clusterName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            ClearCluster(server);
            return;
        }

        var normalizedMode = NormalizeMode(mode);
        if (string.IsNullOrWhiteSpace(normalizedMode))
            throw new InvalidOperationException("Choose PvE or PvP for the ARK cluster.");

        var cluster = existingCluster;
        // A different name or mode means existingCluster describes another cluster. It is dropped
        // below so a fresh ID is generated and its folder is not reused.
        var clusterChanged = cluster != null
            && (!cluster.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                || !NormalizeMode(cluster.Mode).Equals(normalizedMode, StringComparison.OrdinalIgnoreCase));
        if (clusterChanged)
        {
            cluster = null;
        }

        var clusterId = cluster?.ClusterId;
        if (string.IsNullOrWhiteSpace(clusterId))
            clusterId = GenerateClusterId(name, normalizedMode);

        var directory = (clusterDirectory ?? string.Empty).Trim();
        // When the cluster is reused, a blank folder argument means "keep the existing folder".
        // Any other value must equal it, ignoring case.
        if (cluster != null
            && !string.IsNullOrWhiteSpace(directory)
            && !directory.Equals(cluster.Directory, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "An existing ARK cluster must keep one shared cluster folder. Choose the existing folder or use a different cluster name to create a separate cluster.");
        }

        // A reused cluster always supplies its own folder. Only a new cluster takes the caller's
        // folder, which may still be blank.
        directory = cluster?.Directory ?? directory;
        // The folder is later wrapped in double quotes on the command line, so a quote or NUL in
        // it is rejected up front.
        if (directory.Contains('"') || directory.IndexOf('\0') >= 0)
            throw new InvalidOperationException("The ARK cluster folder contains an invalid character.");

        // Changing the cluster name or PvE/PvP mode starts a new cluster; give it its own
        // shared data folder instead of reusing the old one.
        if (clusterChanged && existingCluster != null && directory.Equals(existingCluster.Directory, StringComparison.OrdinalIgnoreCase))
            directory = string.Empty;

        if (string.IsNullOrWhiteSpace(directory))
        {
            directory = BuildDefaultClusterDirectory(defaultServersPath, server.InstallPath, clusterId);
        }

        server.Settings[ClusterNameKey] = name;
        server.Settings[ClusterIdKey] = clusterId;
        server.Settings[ClusterModeKey] = normalizedMode;
        server.Settings[ClusterDirectoryKey] = directory;

        // PvE stores "True". The only other mode reaching this line is PvP, which stores "False".
        server.Settings[ServerPveSettingKey] = normalizedMode.Equals(PveMode, StringComparison.OrdinalIgnoreCase)
            ? "True"
            : "False";
    }

    public static void ClearCluster(ServerInstance server)
    {
        server.Settings.Remove(ClusterNameKey);
        server.Settings.Remove(ClusterIdKey);
        server.Settings.Remove(ClusterModeKey);
        server.Settings.Remove(ClusterDirectoryKey);
    }

    public static void EnsureClusterDirectory(ServerInstance server)
    {
        if (!IsClustered(server)) return;

        var directory = GetClusterDirectory(server);
        if (string.IsNullOrWhiteSpace(directory))
            throw new InvalidOperationException($"ARK cluster '{GetClusterName(server)}' does not have a shared cluster directory.");

        Directory.CreateDirectory(directory);
    }

    /// <summary>
    /// Applies the ARK-native cluster launch overrides. Callers may safely include
    /// stale cluster switches in the arguments; managed switches are removed and
    /// reapplied from Settings so an edited cluster cannot point to an old directory.
    /// </summary>
    public static string ApplyLaunchArguments(string arguments, ServerInstance server)
    {
        if (!IsClustered(server)) return arguments.Trim();

        var clusterId = GetClusterId(server);
        var directory = GetClusterDirectory(server);
        var mode = GetClusterMode(server);
        if (string.IsNullOrWhiteSpace(clusterId) || string.IsNullOrWhiteSpace(directory))
            throw new InvalidOperationException($"ARK cluster '{GetClusterName(server)}' is missing its cluster ID or shared directory.");

        // Each stale switch is replaced with a space rather than removed, so its neighbours stay
        // separated. The next step collapses the resulting runs of spaces.
        var normalized = ManagedClusterIdRegex.Replace(arguments, " ");
        normalized = ManagedClusterDirectoryRegex.Replace(normalized, " ");
        normalized = ManagedTransferFilterRegex.Replace(normalized, " ");
        normalized = Regex.Replace(normalized, @"\s{2,}", " ").Trim();

        var isPve = mode.Equals(PveMode, StringComparison.OrdinalIgnoreCase);
        normalized = ApplyServerPveQuery(normalized, isPve);

        // Stripping quotes keeps the folder from ending the quoted -ClusterDirOverride value
        // early.
        var cleanDirectory = directory.Replace("\"", string.Empty);
        return $"{normalized} -clusterid={clusterId} -ClusterDirOverride=\"{cleanDirectory}\" -NoTransferFromFiltering".Trim();
    }

    public static string GenerateClusterId(string clusterName, string mode)
    {
        // NormalizeIdPart maps every character outside a-z and 0-9 to a dash, collapsing runs. For
        // example, "Ark & Friends!" becomes "ark-friends".
        var normalized = NormalizeIdPart(clusterName);
        var normalizedMode = NormalizeMode(mode).ToLowerInvariant();
        // The hash seed uses the raw trimmed name, so names that normalize alike still get
        // different suffixes. Example: "My Cluster" in PvE gives seed "my cluster|pve" and ID
        // "elsatia-my-cluster-" plus 8 hex characters.
        var seed = clusterName.Trim().ToLowerInvariant() + "|" + normalizedMode;
        // Four hash bytes give the 8 lowercase hex characters at the end of the ID.
        var suffix = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed)).AsSpan(0, 4)).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalized)) normalized = "cluster";
        // The slug is capped at 36 characters. Trailing dashes left by the cut are trimmed, so the
        // ID never has two dashes before the suffix.
        if (normalized.Length > 36) normalized = normalized[..36].Trim('-');
        return $"elsatia-{normalized}-{suffix}";
    }

    /// <summary>
    /// The root falls back in order: defaultServersPath, then the parent of the install path, then
    /// the common application-data folder. For example, with no default path and install path
    /// C:\Servers\Island, the result is C:\Servers\_ElsatiaClusters\&lt;id&gt;.
    /// </summary>
    public static string BuildDefaultClusterDirectory(string? defaultServersPath, string serverInstallPath, string clusterId)
    {
        var root = (defaultServersPath ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(root))
            root = Path.GetDirectoryName(serverInstallPath ?? string.Empty) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(root))
            root = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // GetFullPath resolves a relative root against the process's current directory.
        return Path.GetFullPath(Path.Combine(root, "_ElsatiaClusters", SafePathPart(clusterId)));
    }

    /// <summary>
    /// Any casing of "pve" or "pvp" maps to the canonical PvE or PvP constant. Everything else,
    /// including null, yields an empty string, which callers treat as "no mode".
    /// </summary>
    public static string NormalizeMode(string? mode)
    {
        var value = (mode ?? string.Empty).Trim();
        if (value.Equals("PVE", StringComparison.OrdinalIgnoreCase) || value.Equals(PveMode, StringComparison.OrdinalIgnoreCase))
            return PveMode;
        if (value.Equals("PVP", StringComparison.OrdinalIgnoreCase) || value.Equals(PvpMode, StringComparison.OrdinalIgnoreCase))
            return PvpMode;
        return string.Empty;
    }

    private static string ApplyServerPveQuery(string arguments, bool isPve)
    {
        var value = isPve ? "True" : "False";
        // Only the first existing ServerPVE query is rewritten.
        if (ServerPveQueryRegex.IsMatch(arguments))
            return ServerPveQueryRegex.Replace(arguments, "?ServerPVE=" + value, 1);

        // The query belongs to the map/query part, before the first dash option. For "Map?listen
        // -port=1", the index is the space, so the result is "Map?listen?ServerPVE=True -port=1".
        var index = FindFirstCommandOptionIndex(arguments);
        return index < 0
            ? arguments + "?ServerPVE=" + value
            : arguments.Insert(index, "?ServerPVE=" + value);
    }

    private static int FindFirstCommandOptionIndex(string arguments)
    {
        var inQuotes = false;
        // The loop stops one short of the end because it reads the next character. A space
        // followed by a dash inside double quotes is ignored.
        for (var i = 0; i < arguments.Length - 1; i++)
        {
            var ch = arguments[i];
            if (ch == '"') inQuotes = !inQuotes;
            else if (!inQuotes && ch == ' ' && arguments[i + 1] == '-') return i;
        }
        return -1;
    }

    private static string ReadSetting(ServerInstance server, string key)
        => server.Settings.TryGetValue(key, out var value) ? (value ?? string.Empty).Trim() : string.Empty;

    private static string NormalizeIdPart(string value)
    {
        var builder = new StringBuilder();
        var lastWasDash = false;
        foreach (var ch in value.Trim().ToLowerInvariant())
        {
            var safe = ch is >= 'a' and <= 'z' or >= '0' and <= '9';
            if (safe)
            {
                builder.Append(ch);
                lastWasDash = false;
                continue;
            }
            if (!lastWasDash) builder.Append('-');
            lastWasDash = true;
        }
        return builder.ToString().Trim('-');
    }

    /// <summary>
    /// Characters that are invalid in file names become underscores. A blank result falls back to
    /// "cluster".
    /// </summary>
    private static string SafePathPart(string value)
    {
        foreach (var ch in Path.GetInvalidFileNameChars()) value = value.Replace(ch, '_');
        return string.IsNullOrWhiteSpace(value) ? "cluster" : value.Trim();
    }
}

/// <summary>Existing ARK cluster definition persisted on one or more server instances.</summary>
public sealed record ArkClusterDefinition(string Name, string ClusterId, string Mode, string Directory)
{
    /// <summary>
    /// Unlike GetClusterDisplay, this always adds the parentheses, even when Mode is empty.
    /// </summary>
    public string DisplayName => $"{Name} ({Mode})";
}
