/*
 * Posts a status summary of every configured server to a Discord webhook, either on demand through
 * SendNowAsync or from a timer. The timer stays idle until Start, then first fires after 20
 * seconds and again every minute. Each tick rereads the alert settings and sends only when Discord
 * status posting is fully enabled and the configured interval has passed since the last successful
 * send. Every send builds a fresh snapshot from the repository, the game profiles and live process
 * state, then hands it to the alert service.
 */
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class DiscordServerStatusService : IDisposable
{
    private readonly JsonRepository _repository;
    private readonly GameProfileService _profiles;
    private readonly ServerProcessService _processes;
    private readonly AlertNotificationService _alerts;
    private readonly EventLogService _events;
    private readonly System.Threading.Timer _timer;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Guards Start, so a second call does not reset the timer's schedule.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Set only after a successful post, so a failed send is retried on the next tick; null means
    /// nothing has been sent yet, so the first eligible tick sends at once. Manual sends set it
    /// too, which pushes back the next scheduled post.
    /// </summary>
    private DateTimeOffset? _lastSentUtc;

    public DiscordServerStatusService(JsonRepository repository, GameProfileService profiles, ServerProcessService processes, AlertNotificationService alerts, EventLogService events)
    {
        _repository = repository;
        _profiles = profiles;
        _processes = processes;
        _alerts = alerts;
        _events = events;
        // Created disarmed, with an infinite due time and period; the callback discards the
        // returned task, so TickAsync has to catch its own exceptions.
        _timer = new System.Threading.Timer(_ => _ = TickAsync(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public void Start()
    {
        if (_started)
        {
            return;
        }

        _started = true;
        _timer.Change(TimeSpan.FromSeconds(20), TimeSpan.FromMinutes(1));
    }

    public async Task SendNowAsync(CancellationToken cancellationToken = default)
    {
        // Only one send runs at a time; a second caller waits here until the first releases the
        // semaphore in the finally block.
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var settings = _alerts.GetSettings();

            if (!settings.Enabled)
            {
                // These exceptions reach a manual caller directly; when the send comes from
                // TickAsync they are recorded as a Warning event instead.
                throw new InvalidOperationException("Alerts are disabled.");
            }

            if (!settings.DiscordEnabled || string.IsNullOrWhiteSpace(settings.DiscordWebhookUrl))
            {
                throw new InvalidOperationException("Enable Discord alerts and enter a valid webhook URL first.");
            }

            var servers = BuildSnapshot();
            await _alerts.SendDiscordServerStatusAsync(Environment.MachineName, servers, cancellationToken).ConfigureAwait(false);
            _lastSentUtc = DateTimeOffset.UtcNow;
            _events.Add("system", "Discord Status", $"Posted organized status for {servers.Count} server(s) to Discord.");
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task TickAsync()
    {
        try
        {
            var settings = _alerts.GetSettings();

            if (!settings.Enabled || !settings.DiscordEnabled || !settings.DiscordServerStatusEnabled || string.IsNullOrWhiteSpace(settings.DiscordWebhookUrl))
            {
                return;
            }

            // A setting of 2 becomes 5 minutes and 3000 becomes 1440. Because the timer ticks once
            // a minute, a post can go out up to about a minute after the interval ends.
            var interval = Math.Clamp(settings.DiscordServerStatusIntervalMinutes, 5, 1440);

            if (_lastSentUtc.HasValue && DateTimeOffset.UtcNow - _lastSentUtc.Value < TimeSpan.FromMinutes(interval))
            {
                return;
            }

            await SendNowAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _events.Add("system", "Discord Status", ex.Message, "Warning");
        }
    }

    /// <summary>
    /// Orders servers by name, ignoring case. A live process overrides the stored status, and a mod
    /// counts as installed only when its path exists on disk as a file or a directory.
    /// </summary>
    private IReadOnlyList<DiscordServerStatusItem> BuildSnapshot()
        => _repository.Servers
            .OrderBy(server => server.Name, StringComparer.OrdinalIgnoreCase)
            .Select(server =>
            {
                var profile = _profiles.Get(server.GameId);
                var isRunning = _processes.IsRunning(server.Id);
                return new DiscordServerStatusItem
                {
                    ServerId = server.Id,
                    Name = string.IsNullOrWhiteSpace(server.Name) ? "Unnamed Server" : server.Name.Trim(),
                    Game = string.IsNullOrWhiteSpace(profile?.DisplayName) ? server.GameId : profile.DisplayName,
                    Status = isRunning ? "Online" : NormalizeStatus(server.Status),
                    IsOnline = isRunning,
                    Map = ReadMapName(server),
                    Ports = BuildPorts(server, profile),
                    EnabledMods = server.Mods?.Count(mod => mod.Enabled) ?? 0,
                    InstalledMods = server.Mods?.Count(mod => !string.IsNullOrWhiteSpace(mod.InstalledPath) && (File.Exists(mod.InstalledPath) || Directory.Exists(mod.InstalledPath))) ?? 0
                };
            })
            .ToList();

    /// <summary>
    /// Unknown values fall back to Offline. A stored Running status still shows Online even when no
    /// process is found.
    /// </summary>
    private static string NormalizeStatus(ServerStatus status) => status switch
    {
        ServerStatus.Running => "Online",
        ServerStatus.Stopped => "Offline",
        ServerStatus.Installing => "Installing",
        ServerStatus.Updating => "Updating",
        ServerStatus.Stopping => "Stopping",
        ServerStatus.Crashed => "Crashed",
        ServerStatus.Error => "Error",
        _ => "Offline"
    };

    private static string ReadMapName(ServerInstance server)
    {
        // The first non-blank value among these keys wins, checked in this order.
        foreach (var key in new[] { "SelectedMapName", "mapName", "MapName", "GameWorld" })
        {
            if (server.Settings.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return "Default";
    }

    private static string BuildPorts(ServerInstance server, GameProfile? profile)
    {
        if (server.Ports.Count == 0)
        {
            return "Not configured";
        }

        // Protocol suffixes come from the game profile's default ports, matched by key. Ports with
        // no match, or servers with no profile, get no suffix; for example, key Game with value
        // 2456 and protocol udp renders as "Game: 2456/UDP".
        var protocols = profile?.DefaultPorts.ToDictionary(port => port.Key, port => string.IsNullOrWhiteSpace(port.Protocol) ? "" : port.Protocol, StringComparer.OrdinalIgnoreCase)
            ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        return string.Join(" • ", server.Ports
            .OrderBy(port => port.Key, StringComparer.OrdinalIgnoreCase)
            .Select(port =>
            {
                protocols.TryGetValue(port.Key, out var protocol);
                var protocolText = string.IsNullOrWhiteSpace(protocol) ? string.Empty : $"/{protocol.ToUpperInvariant()}";
                return $"{port.Key}: {port.Value}{protocolText}";
            }));
    }

    public void Dispose()
    {
        _timer.Dispose();
        _sendLock.Dispose();
    }
}
