/*
 * Stores the user's server templates in a JSON file and turns them into server ports, settings and
 * launch arguments. Creating a server fills it from the template's game profile defaults, then
 * runs Apply with overwrite on, saves through the host repository and records an event. Applying
 * to an existing server first checks that the games match, then runs Apply with the caller's
 * overwrite choice and collects one message per value touched. Every read parses the file fresh,
 * and deletion rewrites the file one caller at a time.
 */
using System.Text.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Lines describing what applying a template changed or kept, in the order Apply visited them.
/// </summary>
public sealed class ServerTemplateApplyResult
{
    public List<string> Messages { get; } = [];
}

/// <summary>
/// The user's server templates (server-templates.json): new servers made from a template, and a
/// template's ports, launch arguments and settings applied to an existing server.
/// </summary>
public sealed class ServerTemplateService
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly AppHost _host;
    /// <summary>
    /// Lets only one delete rewrite the template file at a time within this service.
    /// </summary>
    private readonly SemaphoreSlim _fileGate = new(1, 1);

    public ServerTemplateService(AppHost host)
    {
        _host = host;
    }

    public IReadOnlyList<ServerTemplatePreset> GetTemplates() =>
        Load().OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// The server takes its game profile's defaults, then the template's ports, settings and
    /// launch arguments, and is saved to the server list.
    /// </summary>
    public async Task<ServerInstance> CreateServerFromTemplateAsync(ServerTemplatePreset template, string serverName, string installPath)
    {
        var profile = RequireProfile(template);
        var name = serverName.Trim();
        // The settings dictionary ignores case, so a profile default whose key differs only in
        // case from serverName, bindIp or publicIp does not become a second entry.
        var server = new ServerInstance
        {
            GameId = profile.GameId,
            Name = name,
            InstallPath = Path.GetFullPath(installPath.Trim()),
            PresetId = template.Id,
            Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["serverName"] = name,
                ["bindIp"] = "0.0.0.0",
                ["publicIp"] = ""
            }
        };
        // Profile ports come first, and entries with a blank key are skipped.
        foreach (var port in profile.DefaultPorts.Where(p => !string.IsNullOrWhiteSpace(p.Key)))
            server.Ports[port.Key] = port.Port;
        // TryAdd keeps the three values set above, so profile defaults only fill keys that are
        // still free; null defaults become empty strings.
        foreach (var pair in profile.DefaultSettings)
            server.Settings.TryAdd(pair.Key, pair.Value ?? string.Empty);

        // With overwrite on, the template's values win over the profile defaults just filled in.
        // The messages are thrown away here.
        Apply(server, template, profile, overwrite: true, new ServerTemplateApplyResult());

        // Saving happens after Apply, so the stored server already holds the template's values.
        _host.Repository.UpsertServer(server);
        await _host.SaveAsync().ConfigureAwait(false);
        _host.Events.Add(server.Id, "Template", $"Server '{server.Name}' created from template '{template.Name}'.");
        return server;
    }

    /// <summary>
    /// Without overwrite only missing ports, settings and launch arguments are added; with it the
    /// template's values replace the server's. Each change or kept value gets a message.
    /// </summary>
    public async Task<ServerTemplateApplyResult> ApplyTemplateToExistingServerAsync(ServerInstance server, ServerTemplatePreset template, bool overwrite)
    {
        var profile = RequireProfile(template);
        // Game ids are compared ignoring case, and a mismatch throws before anything on the server
        // changes.
        if (!server.GameId.Equals(profile.GameId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Template '{template.Name}' is for {profile.DisplayName}; '{server.Name}' runs {server.GameId}.");

        var result = new ServerTemplateApplyResult();
        Apply(server, template, profile, overwrite, result);
        // PresetId and the timestamp are updated even when Apply changed nothing.
        server.PresetId = template.Id;
        server.UpdatedAtUtc = DateTime.UtcNow;
        _host.Repository.UpsertServer(server);
        await _host.SaveAsync().ConfigureAwait(false);
        _host.Events.Add(server.Id, "Template", $"Template '{template.Name}' applied ({(overwrite ? "overwrite" : "missing values only")}).");
        // Added after saving, so the caller always gets at least one line.
        if (result.Messages.Count == 0) result.Messages.Add("Nothing to change: the server already has every value of the template.");
        return result;
    }

    public async Task<bool> DeleteTemplateAsync(string templateId)
    {
        await _fileGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var templates = Load();
            // Ids match regardless of case, and every matching template is removed.
            var removed = templates.RemoveAll(t => t.Id.Equals(templateId, StringComparison.OrdinalIgnoreCase));
            // When nothing matched, the file is not written.
            if (removed == 0) return false;
            var path = _host.Paths.ServerTemplatesFile;
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(templates, JsonOptions));
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".tmp", path);
            return true;
        }
        finally
        {
            _fileGate.Release();
        }
    }

    private List<ServerTemplatePreset> Load()
    {
        var path = _host.Paths.ServerTemplatesFile;
        if (!File.Exists(path)) return [];
        // A missing file gives an empty list. Malformed JSON throws to the caller.
        return JsonSerializer.Deserialize<List<ServerTemplatePreset>>(File.ReadAllText(path), JsonOptions) ?? [];
    }

    /// <summary>
    /// Throws when the template's game profile is unknown, so callers never go on with a null
    /// profile.
    /// </summary>
    private GameProfile RequireProfile(ServerTemplatePreset template) =>
        _host.Profiles.Get(template.GameId)
        ?? throw new InvalidOperationException($"Game profile '{template.GameId}' of template '{template.Name}' was not found.");

    private static void Apply(ServerInstance server, ServerTemplatePreset template, GameProfile profile, bool overwrite, ServerTemplateApplyResult result)
    {
        // Ports with a blank name, or with a port of zero or below, are ignored.
        foreach (var port in template.Ports.Where(p => !string.IsNullOrWhiteSpace(p.Name) && p.Port > 0))
        {
            // A template port names the profile's port by its key or its display name.
            var key = profile.DefaultPorts.FirstOrDefault(d =>
                          d.Key.Equals(port.Name, StringComparison.OrdinalIgnoreCase) ||
                          d.Name.Equals(port.Name, StringComparison.OrdinalIgnoreCase))?.Key
                      ?? port.Name.Trim();
            // For example, a template port named "Game Port" that matches a profile port's display
            // name is stored under that port's key. A name that matches nothing is stored as
            // given, trimmed.
            Set(server.Ports, key, port.Port, overwrite, "Port", result);
        }

        // Settings follow the same Set rules as ports, with null values stored as empty strings.
        foreach (var setting in template.Settings)
            Set(server.Settings, setting.Key, setting.Value ?? string.Empty, overwrite, "Setting", result);

        // In overwrite mode the whole list is replaced, and only when content or order differs.
        // ToList copies it, so later edits to the server do not touch the template.
        if (overwrite && !server.ExtraLaunchArguments.SequenceEqual(template.LaunchArguments))
        {
            server.ExtraLaunchArguments = template.LaunchArguments.ToList();
            result.Messages.Add("Launch arguments set to: " + (template.LaunchArguments.Count == 0 ? "(none)" : string.Join(" ", template.LaunchArguments)));
        }
        else if (!overwrite)
        {
            // Without overwrite, missing template arguments are appended in template order, and
            // existing ones are never removed or reordered. Where runs lazily against the growing
            // list, so an argument listed twice in the template is added only once.
            foreach (var argument in template.LaunchArguments.Where(a => !server.ExtraLaunchArguments.Contains(a)))
            {
                server.ExtraLaunchArguments.Add(argument);
                result.Messages.Add("Launch argument added: " + argument);
            }
        }
    }

    /// <summary>
    /// Equal values add no message. A differing value is kept without overwrite and replaced with
    /// it. A missing key is always set. For example, an existing 27015 against a template value of
    /// 27016 without overwrite gives "Port gamePort kept at 27015 (template: 27016).".
    /// </summary>
    private static void Set<T>(Dictionary<string, T> values, string key, T value, bool overwrite, string kind, ServerTemplateApplyResult result)
    {
        if (values.TryGetValue(key, out var existing))
        {
            if (EqualityComparer<T>.Default.Equals(existing, value)) return;
            if (!overwrite)
            {
                result.Messages.Add($"{kind} {key} kept at {existing} (template: {value}).");
                return;
            }
            values[key] = value;
            result.Messages.Add($"{kind} {key} changed from {existing} to {value}.");
            return;
        }
        values[key] = value;
        result.Messages.Add($"{kind} {key} set to {value}.");
    }
}
