using System.Text.Json;
using ValnoVik.Models;
using ValnoVik.Services.Addons;

namespace ValnoVik.Services;

/// <summary>
/// A server's Steam Workshop list (&lt;data&gt;/workshop-mods/&lt;server-id&gt;/mods.json) and its
/// updates: enabled items that Steam reports newer than the local copy, or that are not on disk,
/// are downloaded through SteamCMD into the server's install folder.
/// </summary>
public sealed class ServerWorkshopModService
{
    public const string EventType = "Workshop";
    public const string AppIdSetting = "Workshop.AppId";
    public const string UpdateOnStartSetting = "Workshop.UpdateOnStart";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly AppHost _host;

    public ServerWorkshopModService(AppHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    internal static string ServerDir(AppHost host, ServerInstance server) => Path.Combine(host.Paths.DataRoot, "workshop-mods", server.Id);

    private string ModsPath(ServerInstance server) => Path.Combine(ServerDir(_host, server), "mods.json");

    /// <summary>The server's own Workshop.AppId setting, else its profile's Workshop app id ("" when none).</summary>
    public string GetWorkshopAppId(ServerInstance server)
    {
        if (server.Settings.TryGetValue(AppIdSetting, out var configured) && !string.IsNullOrWhiteSpace(configured))
            return configured.Trim();
        var profile = _host.Profiles.Get(server.GameId);
        return profile is { WorkshopAppId: > 0 } ? profile.WorkshopAppId.ToString() : string.Empty;
    }

    /// <summary>A fresh copy of the list; change it and hand it to SaveModsAsync.</summary>
    public List<WorkshopModEntry> GetMods(ServerInstance server)
    {
        var path = ModsPath(server);
        if (!File.Exists(path)) return new List<WorkshopModEntry>();
        try
        {
            return JsonSerializer.Deserialize<List<WorkshopModEntry>>(File.ReadAllText(path), JsonOptions) ?? new List<WorkshopModEntry>();
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            _host.Events.Add(server.Id, EventType, "The Workshop list could not be read: " + error.Message, "Warning");
            return new List<WorkshopModEntry>();
        }
    }

    /// <summary>
    /// Writes the list, and saves the server record too, so Workshop settings changed with the
    /// list (the app id) are kept with it.
    /// </summary>
    public async Task SaveModsAsync(ServerInstance server, List<WorkshopModEntry> mods)
    {
        var path = ModsPath(server);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(mods, JsonOptions));
        File.Move(temp, path, overwrite: true);
        if (_host.Repository.GetServer(server.Id) is not null)
        {
            _host.Repository.UpsertServer(server);
            await _host.Repository.SaveAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Where SteamCMD puts an item: &lt;install&gt;/steamapps/workshop/content/&lt;app&gt;/&lt;id&gt;.</summary>
    public static string ItemFolder(ServerInstance server, string appId, string workshopId)
        => Path.Combine(server.InstallPath, "steamapps", "workshop", "content", appId, workshopId.Trim());

    /// <summary>
    /// Downloads the enabled items that need it, one result per item acted on (an empty list when
    /// none needed anything). When Steam's update check cannot be reached, every enabled item is
    /// downloaded.
    /// </summary>
    public async Task<IReadOnlyList<WorkshopModUpdateResult>> UpdateEnabledModsAsync(ServerInstance server, Action<string>? log, CancellationToken cancellationToken)
    {
        var results = new List<WorkshopModUpdateResult>();
        var profile = _host.Profiles.Get(server.GameId);
        var appId = GetWorkshopAppId(server);
        var mods = GetMods(server);
        var enabled = mods.Where(mod => mod.Enabled && ulong.TryParse(mod.WorkshopId?.Trim(), out _)).ToList();
        if (profile is null || !profile.SupportsWorkshopMods || !int.TryParse(appId, out var appNumber) || appNumber <= 0 || enabled.Count == 0)
            return results;

        Dictionary<string, WorkshopUpdateStatus> remote;
        try
        {
            var local = enabled.GroupBy(mod => mod.WorkshopId.Trim()).ToDictionary(group => group.Key, group => group.First().LastUpdatedUtc);
            remote = (await WorkshopUpdateChecker.CheckAsync(local, cancellationToken).ConfigureAwait(false))
                .GroupBy(status => status.WorkshopId).ToDictionary(group => group.Key, group => group.First());
        }
        catch (Exception error) when (error is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            log?.Invoke("Steam's Workshop update check failed (" + error.Message + "); downloading every enabled item.");
            remote = new Dictionary<string, WorkshopUpdateStatus>();
        }

        // SteamCMD reads the Workshop app id from the profile; a server override is handed over in a copy.
        var downloadProfile = new GameProfile { GameId = profile.GameId, DisplayName = profile.DisplayName, SteamAppId = profile.SteamAppId, WorkshopAppId = appNumber };
        foreach (var mod in enabled)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var id = mod.WorkshopId.Trim();
            remote.TryGetValue(id, out var status);
            if (status is not null && string.IsNullOrWhiteSpace(mod.Name) && status.Title.Length > 0) mod.Name = status.Title;
            var present = Directory.Exists(ItemFolder(server, appId, id));
            if (status is not null && !status.Found)
            {
                results.Add(new WorkshopModUpdateResult { Success = false, Name = mod.DisplayName, Message = "Steam does not list this Workshop item." });
                log?.Invoke(mod.DisplayName + ": not found on the Steam Workshop.");
                continue;
            }
            if (present && status is { UpdateAvailable: false })
                continue;

            log?.Invoke($"Downloading Workshop item {mod.DisplayName} ({id})...");
            try
            {
                await _host.SteamCmd.UpdateWorkshopItemAsync(server, downloadProfile, id, cancellationToken).ConfigureAwait(false);
                mod.LastUpdatedUtc = status?.RemoteUpdatedUtc ?? DateTimeOffset.UtcNow;
                results.Add(new WorkshopModUpdateResult { Success = true, Name = mod.DisplayName, Message = present ? "Updated." : "Downloaded." });
                log?.Invoke(mod.DisplayName + (present ? " updated." : " downloaded."));
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                results.Add(new WorkshopModUpdateResult { Success = false, Name = mod.DisplayName, Message = error.Message });
                log?.Invoke(mod.DisplayName + " failed: " + error.Message);
            }
        }

        await SaveModsAsync(server, mods).ConfigureAwait(false);
        if (results.Count > 0)
        {
            var failed = results.Count(result => !result.Success);
            _host.Events.Add(server.Id, EventType, $"Workshop update: {results.Count - failed} item(s) downloaded, {failed} failed.", failed > 0 ? "Warning" : "Info");
        }
        return results;
    }

    /// <summary>
    /// Before a start, when the server's Workshop.UpdateOnStart setting is on: updates the enabled
    /// items and applies the install rules. A failure is logged and the start goes ahead with the
    /// copies already installed.
    /// </summary>
    public async Task UpdateOnStartAsync(ServerInstance server, CancellationToken cancellationToken)
    {
        if (!server.Settings.TryGetValue(UpdateOnStartSetting, out var value) || !bool.TryParse(value, out var on) || !on)
            return;
        if (_host.Profiles.Get(server.GameId) is not { SupportsWorkshopMods: true })
            return;

        try
        {
            var results = await UpdateEnabledModsAsync(server, null, cancellationToken).ConfigureAwait(false);
            var rules = await new ServerWorkshopInstallRuleService(_host).ApplyEnabledModsAsync(server, null, cancellationToken).ConfigureAwait(false);
            if (results.Any(result => !result.Success) || !rules.Success)
                _host.Events.Add(server.Id, EventType, "Workshop update on start finished with errors; the server starts with the items already installed.", "Warning");
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            _host.Events.Add(server.Id, EventType, "Workshop update on start failed: " + error.Message, "Warning");
        }
    }
}
