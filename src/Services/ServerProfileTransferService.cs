/*
 * Exports a server profile to a JSON file and imports one back as a new server. On export, the
 * server is deep-copied through a JSON round trip and marked Stopped, and the copy is wrapped in a
 * ServerProfilePackage. On import, the file is read either as a package or as a bare
 * ServerInstance. The imported server then gets a fresh identity, a name no existing server uses,
 * normalized collections and, when a servers root is given, its own install folder. The naming and
 * path helpers take the list of existing servers, so imports don't clash with them.
 */
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class ServerProfileTransferService
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive reading; the same options
    /// serve export, import and Clone, so all three agree on the JSON shape.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public async Task ExportAsync(ServerInstance server, string filePath, CancellationToken cancellationToken = default)
    {
        // Status and UpdatedAtUtc are changed on the copy, so the caller's live server object
        // stays untouched.
        var clone = Clone(server);
        clone.Status = ServerStatus.Stopped;
        clone.UpdatedAtUtc = DateTime.UtcNow;

        var package = new ServerProfilePackage
        {
            Format = "ValnoVik.ServerProfile",
            Version = 1,
            ExportedAtUtc = DateTime.UtcNow,
            Server = clone
        };

        var json = JsonSerializer.Serialize(package, _jsonOptions);

        // GetDirectoryName returns empty for a bare file name, and the check below then skips
        // creating a folder.
        var folder = Path.GetDirectoryName(filePath);

        if (!string.IsNullOrWhiteSpace(folder))
            Directory.CreateDirectory(folder);

        await File.WriteAllTextAsync(filePath, json, cancellationToken);
    }

    public async Task<ServerInstance> ImportAsync(
        string filePath,
        IEnumerable<ServerInstance> existingServers,
        string defaultServersPath,
        CancellationToken cancellationToken = default)
    {
        var json = await File.ReadAllTextAsync(filePath, cancellationToken);

        ServerProfilePackage? package = null;

        // The first parse failing, or succeeding with no server property, both leave imported null
        // and drop through to the bare ServerInstance parse.
        try
        {
            package = JsonSerializer.Deserialize<ServerProfilePackage>(json, _jsonOptions);
        }
        catch
        {
            // Ignored. Fallback below can accept a raw ServerInstance JSON too.
        }

        var imported = package?.Server;

        if (imported is null)
        {
            // This second parse is not guarded, so JSON that neither shape accepts escapes here as
            // a JsonException.
            imported = JsonSerializer.Deserialize<ServerInstance>(json, _jsonOptions);
        }

        if (imported is null)
        {
            throw new InvalidOperationException("The selected file is not a valid Obli server profile.");
        }

        var existingList = existingServers.ToList();

        imported.Id = Guid.NewGuid().ToString("N");
        // The name is settled before the install path, because the folder name is built from the
        // final unique name.
        imported.Name = MakeUniqueName(imported.Name, existingList);
        imported.Status = ServerStatus.Stopped;
        imported.AutoStart = false;
        imported.CreatedAtUtc = DateTime.UtcNow;
        imported.UpdatedAtUtc = DateTime.UtcNow;

        // The dictionaries are rebuilt so lookups ignore case; keys that differ only in case make
        // the copy constructor throw.
        imported.Ports = imported.Ports is null
            ? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, int>(imported.Ports, StringComparer.OrdinalIgnoreCase);

        imported.Settings = imported.Settings is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(imported.Settings, StringComparer.OrdinalIgnoreCase);

        // Blank entries are dropped and case-insensitive duplicates keep their first spelling, so
        // ["-log", "", "-LOG", "-port"] becomes ["-log", "-port"]; a null list becomes empty.
        imported.ExtraLaunchArguments = imported.ExtraLaunchArguments?
            .Where(argument => !string.IsNullOrWhiteSpace(argument))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? new List<string>();

        imported.Schedule ??= new ScheduleSettings();
        imported.Mods ??= new List<ServerMod>();
        imported.PresetId ??= string.Empty;

        // With a blank servers root, the install path from the file is kept as it is.
        if (!string.IsNullOrWhiteSpace(defaultServersPath))
        {
            imported.InstallPath = MakeUniqueInstallPath(defaultServersPath, imported.Name, existingList);
        }

        return imported;
    }

    private ServerInstance Clone(ServerInstance server)
    {
        var json = JsonSerializer.Serialize(server, _jsonOptions);

        return JsonSerializer.Deserialize<ServerInstance>(json, _jsonOptions)
            ?? throw new InvalidOperationException("Could not clone server profile.");
    }

    private static string MakeUniqueName(string name, List<ServerInstance> existingServers)
    {
        var baseName = string.IsNullOrWhiteSpace(name)
            ? "Imported Server"
            : name.Trim();

        // Names are compared without case, so an existing "alpha" blocks "Alpha".
        var existingNames = existingServers
            .Select(server => server.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        if (!existingNames.Contains(baseName))
            return baseName;

        // Numbering starts at 2: if "Alpha" and "Alpha Copy 2" both exist, the result is "Alpha
        // Copy 3".
        var number = 2;

        while (existingNames.Contains($"{baseName} Copy {number}"))
            number++;

        return $"{baseName} Copy {number}";
    }

    private static string MakeUniqueInstallPath(string defaultServersPath, string serverName, List<ServerInstance> existingServers)
    {
        var folderName = SanitizeFolderName(serverName);

        // Existing paths are normalized to full paths so relative and absolute forms match; a path
        // that GetFullPath rejects is compared in its raw form.
        var existingPaths = existingServers
            .Where(server => !string.IsNullOrWhiteSpace(server.InstallPath))
            .Select(server =>
            {
                try
                {
                    return Path.GetFullPath(server.InstallPath);
                }
                catch
                {
                    return server.InstallPath;
                }
            })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var path = Path.Combine(defaultServersPath, folderName);
        var number = 2;

        // A candidate is skipped if it is already on disk or used by another server, so "A_B" is
        // followed by "A_B-2", then "A_B-3".
        while (Directory.Exists(path) || existingPaths.Contains(Path.GetFullPath(path)))
        {
            path = Path.Combine(defaultServersPath, $"{folderName}-{number}");
            number++;
        }

        return path;
    }

    private static string SanitizeFolderName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars().ToHashSet();

        // Each character that is invalid in a file name becomes '_', so "A/B" becomes "A_B"; a
        // result that is blank after trimming falls back to "ImportedServer".
        var sanitized = new string(value
            .Select(character => invalid.Contains(character) ? '_' : character)
            .ToArray());

        sanitized = sanitized.Trim();

        return string.IsNullOrWhiteSpace(sanitized)
            ? "ImportedServer"
            : sanitized;
    }
}

/// <summary>
/// Envelope written by ExportAsync; ImportAsync reads only Server from it.
/// </summary>
public sealed class ServerProfilePackage
{
    public string Format { get; set; } = "ValnoVik.ServerProfile";
    public int Version { get; set; } = 1;
    public DateTime ExportedAtUtc { get; set; } = DateTime.UtcNow;
    public ServerInstance? Server { get; set; }
}
