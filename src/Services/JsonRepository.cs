using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// The app's settings (settings.json) and server list (servers.json) under the data folder. Local
/// secrets are DPAPI-protected at rest and plain in memory; saves replace each file atomically.
/// </summary>
public sealed class JsonRepository
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

    private readonly AppPaths _paths;
    private readonly object _gate = new();
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    private AppSettings _settings = new();
    private List<ServerInstance> _servers = [];
    private List<string> _loadWarnings = [];
    private FileStamp _settingsStamp;
    private FileStamp _serversStamp;

    public JsonRepository(AppPaths paths)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
    }

    public AppSettings Settings
    {
        get { lock (_gate) return _settings; }
    }

    /// <summary>A snapshot: servers added or removed later do not change a list already returned.</summary>
    public IReadOnlyList<ServerInstance> Servers
    {
        get { lock (_gate) return _servers.ToList(); }
    }

    /// <summary>True when the loaded settings differ from the file (credential migration) and should be saved.</summary>
    public bool SettingsMigrationRequired { get; private set; }

    /// <summary>True when servers.json held a secret in cleartext; the next save encrypts it.</summary>
    public bool SecretsMigrationRequired { get; private set; }

    public IEnumerable<string> LoadWarnings
    {
        get { lock (_gate) return _loadWarnings.ToList(); }
    }

    /// <summary>
    /// Servers for which this returns true keep their in-memory record when the files are reloaded
    /// after another process changed them.
    /// </summary>
    public Func<string, bool> IsServerManagedLocally { get; set; } = _ => false;

    public void Load()
    {
        var warnings = new List<string>();
        var settings = ReadSettings(warnings, out var settingsChanged);
        var servers = ReadServers(warnings, out var secretsFound);

        lock (_gate)
        {
            _settings = settings;
            _servers = servers;
            _loadWarnings = warnings;
            _settingsStamp = FileStamp.Of(_paths.SettingsFile);
            _serversStamp = FileStamp.Of(_paths.ServersFile);
        }

        SettingsMigrationRequired = settingsChanged;
        SecretsMigrationRequired = secretsFound;
    }

    public ServerInstance? GetServer(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        lock (_gate)
        {
            return _servers.FirstOrDefault(server => string.Equals(server.Id, id, StringComparison.OrdinalIgnoreCase));
        }
    }

    public void UpsertServer(ServerInstance server)
    {
        ArgumentNullException.ThrowIfNull(server);
        server.UpdatedAtUtc = DateTime.UtcNow;

        lock (_gate)
        {
            var index = _servers.FindIndex(existing => string.Equals(existing.Id, server.Id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                _servers[index] = server;
            }
            else
            {
                _servers.Add(server);
            }
        }
    }

    public void RemoveServer(string id)
    {
        lock (_gate)
        {
            _servers.RemoveAll(server => string.Equals(server.Id, id, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Writes settings.json and servers.json. Each file is written beside itself and then swapped
    /// in, so a crash never leaves a half-written file; saves run one at a time.
    /// </summary>
    public async Task SaveAsync()
    {
        await _saveGate.WaitAsync().ConfigureAwait(false);
        try
        {
            string settingsJson;
            string serversJson;
            lock (_gate)
            {
                AppCredentialProtectionService.PrepareForSave(_settings);
                settingsJson = JsonSerializer.Serialize(_settings, JsonOptions);
                serversJson = ServerSecretSettings.SerializeEncrypted(_servers.ToList(), JsonOptions);
            }

            Directory.CreateDirectory(_paths.DataRoot);
            await WriteAtomicAsync(_paths.SettingsFile, settingsJson).ConfigureAwait(false);
            await WriteAtomicAsync(_paths.ServersFile, serversJson).ConfigureAwait(false);

            lock (_gate)
            {
                _settingsStamp = FileStamp.Of(_paths.SettingsFile);
                _serversStamp = FileStamp.Of(_paths.ServersFile);
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Re-reads the files when another process (the background agent or a second window) saved
    /// them since this one last loaded or saved.
    /// </summary>
    public void ReloadIfChangedExternally()
    {
        _saveGate.Wait();
        try
        {
            FileStamp settingsStamp;
            FileStamp serversStamp;
            lock (_gate)
            {
                settingsStamp = _settingsStamp;
                serversStamp = _serversStamp;
            }

            var warnings = new List<string>();
            if (FileStamp.Of(_paths.SettingsFile) != settingsStamp)
            {
                var settings = ReadSettings(warnings, out _);
                settings.Normalize();
                lock (_gate)
                {
                    _settings = settings;
                    _settingsStamp = FileStamp.Of(_paths.SettingsFile);
                }
            }

            if (FileStamp.Of(_paths.ServersFile) != serversStamp)
            {
                var loaded = ReadServers(warnings, out var secretsFound);
                lock (_gate)
                {
                    // A server this process runs keeps its in-memory record, whose status and
                    // process details are newer than the file's.
                    foreach (var local in _servers.Where(server => IsServerManagedLocally(server.Id)))
                    {
                        var index = loaded.FindIndex(server => string.Equals(server.Id, local.Id, StringComparison.OrdinalIgnoreCase));
                        if (index >= 0)
                        {
                            loaded[index] = local;
                        }
                        else
                        {
                            loaded.Add(local);
                        }
                    }

                    _servers = loaded;
                    _serversStamp = FileStamp.Of(_paths.ServersFile);
                }

                SecretsMigrationRequired |= secretsFound;
            }

            if (warnings.Count > 0)
            {
                lock (_gate)
                {
                    _loadWarnings.AddRange(warnings);
                }
            }
        }
        finally
        {
            _saveGate.Release();
        }
    }

    private AppSettings ReadSettings(List<string> warnings, out bool changed)
    {
        var settings = ReadJson<AppSettings>(_paths.SettingsFile, warnings) ?? new AppSettings();
        var result = AppCredentialProtectionService.LoadAndMigrate(settings);
        warnings.AddRange(result.Warnings);
        changed = result.Changed;
        return settings;
    }

    private List<ServerInstance> ReadServers(List<string> warnings, out bool secretsFound)
    {
        secretsFound = false;
        var servers = new List<ServerInstance>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var server in ReadJson<List<ServerInstance?>>(_paths.ServersFile, warnings) ?? [])
        {
            if (server is null || string.IsNullOrWhiteSpace(server.Id) || !seen.Add(server.Id))
            {
                continue;
            }

            // The deserializer replaces the model's dictionaries with case-sensitive ones.
            server.Ports = new Dictionary<string, int>(server.Ports ?? [], StringComparer.OrdinalIgnoreCase);
            server.Settings = new Dictionary<string, string>(server.Settings ?? [], StringComparer.OrdinalIgnoreCase);
            server.Schedule ??= new ScheduleSettings();
            server.BackupPolicy ??= new ServerBackupPolicy();
            server.Rcon ??= new RconSettings();
            server.PortForwarding ??= new PortForwardingSettings();
            server.Performance ??= new ServerPerformanceSettings();
            server.ExtraLaunchArguments ??= [];
            server.Mods ??= [];

            secretsFound |= ServerSecretSettings.DecryptInPlace(server, warnings);
            servers.Add(server);
        }

        return servers;
    }

    /// <summary>
    /// A missing file gives null. An unreadable one is copied aside before null is returned, so
    /// the next save cannot overwrite the only copy of the user's data.
    /// </summary>
    private static T? ReadJson<T>(string path, List<string> warnings) where T : class
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8), JsonOptions);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or IOException)
        {
            var copy = path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            try
            {
                File.Copy(path, copy, overwrite: true);
            }
            catch (IOException)
            {
                copy = "(could not be copied)";
            }

            warnings.Add($"{Path.GetFileName(path)} could not be read ({ex.Message}). Defaults were loaded; the unreadable file was kept as {copy}.");
            return null;
        }
    }

    private static async Task WriteAtomicAsync(string path, string contents)
    {
        var temporary = path + ".tmp";
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            var bytes = Utf8NoBom.GetBytes(contents);
            await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        if (File.Exists(path))
        {
            File.Replace(temporary, path, null);
        }
        else
        {
            File.Move(temporary, path);
        }
    }

    private readonly record struct FileStamp(DateTime LastWriteUtc, long Length)
    {
        public static FileStamp Of(string path)
        {
            var info = new FileInfo(path);
            return info.Exists ? new FileStamp(info.LastWriteTimeUtc, info.Length) : default;
        }
    }
}
