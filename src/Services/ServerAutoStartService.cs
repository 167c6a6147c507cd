/*
 * Starts, one after another, every stored server that is marked for automatic start and is not
 * already running. A server qualifies through its AutoStart flag or a true AutoStartWithManager
 * setting. It waits its own optional delay and is then started through the operation coordinator.
 * Failures from that start call are logged per server and do not stop the loop.
 */
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class ServerAutoStartService
{
    private const string AutoStartWithManagerKey = "AutoStartWithManager";
    private const string AutoStartDelaySecondsKey = "AutoStartDelaySeconds";

    private readonly JsonRepository _repository;
    private readonly ServerProcessService _processes;
    private readonly ServerOperationCoordinator _operations;
    private readonly EventLogService _events;

    public ServerAutoStartService(
        JsonRepository repository,
        ServerProcessService processes,
        ServerOperationCoordinator operations,
        EventLogService events)
    {
        _repository = repository;
        _processes = processes;
        _operations = operations;
        _events = events;
    }

    public async Task StartConfiguredServersAsync(CancellationToken cancellationToken = default)
    {
        foreach (var server in _repository.Servers.ToList())
        {
            // Cancellation here and during the delay propagates out of the method, while failures
            // from the start call itself are caught below.
            cancellationToken.ThrowIfCancellationRequested();

            if (!(server.AutoStart || GetBoolSetting(server, AutoStartWithManagerKey)))
            {
                continue;
            }

            if (_processes.IsRunning(server.Id))
            {
                continue;
            }

            // Delays run in sequence, so they add up: servers with 30 and 60 seconds start at
            // least 30 and 90 seconds after the loop begins. Missing or non-numeric values give 0,
            // and "5000" is clamped to 3600.
            var delaySeconds = GetIntSetting(server, AutoStartDelaySecondsKey, 0, 0, 3600);

            if (delaySeconds > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellationToken).ConfigureAwait(false);
            }

            try
            {
                await _operations.RunAsync(
                    server,
                    "Auto Start",
                    async token => await _processes.StartAsync(server, token),
                    cancellationToken).ConfigureAwait(false);
            }
            catch (ServerOperationBusyException busy)
            {
                _events.Add(server.Id, "AutoStart", busy.Message, "Warning");
            }
            catch (Exception error)
            {
                _events.Add(server.Id, "AutoStart", error.Message, "Error");
            }
        }
    }

    /// <summary>
    /// bool.TryParse ignores case, so "True" counts, and missing or unparsable values read as
    /// false.
    /// </summary>
    private static bool GetBoolSetting(ServerInstance server, string key) =>
        server.Settings.TryGetValue(key, out var value) &&
        bool.TryParse(value, out var parsed) &&
        parsed;

    private static int GetIntSetting(
        ServerInstance server,
        string key,
        int defaultValue,
        int min,
        int max)
    {
        if (!server.Settings.TryGetValue(key, out var raw) ||
            !int.TryParse(raw, out var parsed))
        {
            return defaultValue;
        }

        return Math.Clamp(parsed, min, max);
    }
}
