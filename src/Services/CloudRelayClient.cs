/*
 * Keeps an outbound websocket open to one pinned relay host, reads JSON commands from it one at a
 * time, checks and runs them against the locally managed servers, and answers each parsed command
 * with a JSON result on the same socket. StartAsync checks the settings and starts RunLoopAsync on
 * a background task. That loop calls ConnectAndListenAsync, which builds the URI and headers,
 * connects, and hands the socket to ReceiveLoopAsync until it closes or throws; it then reconnects
 * after a delay that doubles on failure. Every command goes through ExecuteCommandAsync's ordered
 * gates (ID, expiry, time window, device, signature, replay) before it is dispatched. Connection
 * state lives in the shared settings object and is saved through the host.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using ValnoVik.Models;
using Ixtalio.Security;

namespace ValnoVik.Services;

/// <summary>
/// Outbound websocket client for Elsatia Cloud Relay. The desktop app always
/// initiates this connection, so no port forwarding or inbound admin endpoint
/// is required on the desktop machine.
/// </summary>
public sealed class CloudRelayClient : IAsyncDisposable
{
    /// <summary>
    /// Upper limit on one reassembled text message. It is 65,536 bytes, or four full reads of the
    /// 16 KiB receive buffer. A message of exactly that size is accepted; one byte more throws,
    /// which drops the connection into the backoff path.
    /// </summary>
    private const int MaxMessageBytes = 64 * 1024;
    /// <summary>
    /// The one host BuildWebSocketUri accepts; any other configured base URL makes every connection
    /// attempt throw.
    /// </summary>
    private const string ProductionCloudHost = "api.relay.example";

    private readonly AppHost _host;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching. The same
    /// options are used to parse incoming commands, to write results, and to write the nested
    /// "json" data strings.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = false };
    /// <summary>
    /// Command IDs already accepted, with the time each was recorded, used to reject replays. Keys
    /// compare case-insensitively and are stored trimmed, so " AbC" and "abc" count as the same ID.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _processedCommandIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One monitor instance is kept for the client's lifetime and is read by every telemetry
    /// command.
    /// </summary>
    private readonly SystemUsageMonitor _systemUsageMonitor = new();
    /// <summary>
    /// The current connection. CloseSocketAsync swaps it to null before disposing it, and
    /// ConnectAndListenAsync replaces it on each connection attempt.
    /// </summary>
    private ClientWebSocket? _socket;
    /// <summary>
    /// Linked to the caller's token in StartAsync, so either StopAsync or the caller's cancellation
    /// ends the loop.
    /// </summary>
    private CancellationTokenSource? _cts;

    public CloudRelayClient(AppHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Set before the background loop starts and cleared first in StopAsync; the loop checks it on
    /// every iteration.
    /// </summary>
    public bool IsRunning { get; private set; }

    /// <summary>
    /// Returns at once in every case; the connection work runs on a background task. When a
    /// precondition fails, the reason is written to LastStatus but not saved here, and IsRunning
    /// stays false, so a later call can try again.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Guards against starting a second loop over the same socket and token source.
        if (IsRunning) return Task.CompletedTask;

        // Settings are normalized before they are read, so the checks below see normalized values.
        _host.Settings.Normalize();
        if (!_host.Settings.CloudRelay.Enabled)
        {
            _host.Settings.CloudRelay.LastStatus = "Disabled";
            return Task.CompletedTask;
        }

        if (string.IsNullOrWhiteSpace(_host.Settings.CloudRelay.DeviceId))
        {
            _host.Settings.CloudRelay.LastStatus = "Missing device ID";
            return Task.CompletedTask;
        }

        // The token is only checked for presence here; ConnectAndListenAsync reads it on each
        // connection attempt.
        if (!CloudRelayCredentialService.HasDeviceToken(_host.Settings.CloudRelay))
        {
            _host.Settings.CloudRelay.LastStatus = "Missing device token";
            return Task.CompletedTask;
        }

        IsRunning = true;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The loop task is discarded. Its progress and errors show up only through LastStatus, the
        // host's event log and the saved settings.
        _ = Task.Run(() => RunLoopAsync(_cts.Token), _cts.Token);
        return Task.CompletedTask;
    }

    /// <summary>
    /// IsRunning is cleared first so the loop condition fails even if the loop is between awaits.
    /// The token source is then cancelled and disposed, and the socket is closed. The status is
    /// persisted as "Stopped" last.
    /// </summary>
    public async Task StopAsync()
    {
        IsRunning = false;
        if (_cts != null)
        {
            await _cts.CancelAsync();
            _cts.Dispose();
            _cts = null;
        }

        await CloseSocketAsync();
        _host.Settings.CloudRelay.LastStatus = "Stopped";
        await _host.SaveAsync();
    }

    /// <summary>
    /// A clean close resets the delay to the minimum. Each exception waits the current delay and
    /// then doubles it up to the maximum. For example, with a minimum of 5 and a maximum of 60
    /// seconds, repeated failures wait 5, 10, 20, 40, 60, 60 and so on. A cancellation that reaches
    /// the catch for OperationCanceledException ends the loop.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        var retrySeconds = _host.Settings.CloudRelay.ReconnectMinSeconds;

        while (!cancellationToken.IsCancellationRequested && IsRunning)
        {
            try
            {
                await ConnectAndListenAsync(cancellationToken);
                retrySeconds = _host.Settings.CloudRelay.ReconnectMinSeconds;
                // A closed connection still waits the minimum delay before reconnecting.
                await Task.Delay(TimeSpan.FromSeconds(retrySeconds), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Records the error in settings and the event log, saves, and drops the failed
                // socket before waiting, so the next attempt starts with no socket.
                _host.Settings.CloudRelay.MarkDisconnected(ex.Message);
                _host.Events.Add("system", "Cloud Relay", ex.Message, "Warning");
                await _host.SaveAsync();
                await CloseSocketAsync();
                await Task.Delay(TimeSpan.FromSeconds(retrySeconds), cancellationToken);
                // Doubling happens after the wait, so the first failure after a success waits the
                // minimum.
                retrySeconds = Math.Min(retrySeconds * 2, _host.Settings.CloudRelay.ReconnectMaxSeconds);
            }
        }
    }

    /// <summary>
    /// Throws for a missing base URL or a host other than the pinned one. Any such exception is
    /// handled by RunLoopAsync as a failed attempt. Returns normally once ReceiveLoopAsync ends,
    /// which RunLoopAsync treats as a clean close.
    /// </summary>
    private async Task ConnectAndListenAsync(CancellationToken cancellationToken)
    {
        var baseUrl = _host.Settings.CloudRelay.CloudBaseUrl.Trim().TrimEnd('/');
        var deviceId = _host.Settings.CloudRelay.DeviceId.Trim();
        var token = CloudRelayCredentialService.GetDeviceToken(_host.Settings.CloudRelay);

        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new InvalidOperationException("Cloud base URL is missing.");

        // The URI is built and checked before the old socket is touched, so a bad URL throws while
        // any previous socket is still assigned.
        var wsUri = BuildWebSocketUri(baseUrl, deviceId);
        await CloseSocketAsync();

        _socket = new ClientWebSocket();
        // Sends keep-alive frames every 30 seconds, so an idle relay connection still carries
        // traffic.
        _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
        _socket.Options.SetRequestHeader("Authorization", $"Bearer {token}");
        _socket.Options.SetRequestHeader("X-Elsatia-Device-Id", deviceId);
        _socket.Options.SetRequestHeader("X-Elsatia-Client", "Elsatia-ServerManager-Windows");
        // Proof headers are applied after the other headers and take the final wss URI as input.
        DeviceProofService.ApplyProofHeaders(_socket.Options, wsUri, _host.Settings.CloudRelay);

        _host.Settings.CloudRelay.LastStatus = "Connecting";
        // Saving "Connecting" before the handshake makes the state visible while ConnectAsync is
        // pending.
        await _host.SaveAsync();

        await _socket.ConnectAsync(wsUri, cancellationToken);
        _host.Settings.CloudRelay.MarkConnected();
        // Only the host name is logged, not the device path of the URI.
        _host.Events.Add("system", "Cloud Relay", $"Connected to {wsUri.Host}.");
        await _host.SaveAsync();

        // Blocks here for the life of the connection; commands arriving on this socket are handled
        // in order, one after another.
        await ReceiveLoopAsync(_socket, cancellationToken);
    }

    /// <summary>
    /// Handles one message fully, including sending its result, before reading the next. A close
    /// frame makes ReceiveTextMessageAsync return null, so the loop skips it, sees the socket is no
    /// longer Open, and exits.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
        {
            var payload = await ReceiveTextMessageAsync(socket, cancellationToken);
            if (string.IsNullOrWhiteSpace(payload)) continue;

            CloudRelayCommand? command;
            try
            {
                command = JsonSerializer.Deserialize<CloudRelayCommand>(payload, _jsonOptions);
            }
            catch (Exception ex)
            {
                // Malformed JSON gets no reply, because there is no command ID to address one to;
                // it is only logged.
                _host.Events.Add("system", "Cloud Relay", $"Invalid command JSON: {ex.Message}", "Warning");
                continue;
            }

            // A payload that deserializes to null, such as the JSON literal null, is skipped
            // silently.
            if (command == null) continue;

            var result = await ExecuteCommandAsync(command, cancellationToken);
            await SendResultAsync(socket, result, cancellationToken);
        }
    }

    /// <summary>
    /// Reads frames into a growing buffer until EndOfMessage. Binary frames are skipped and not
    /// counted toward the size limit. Returns null on a close frame and throws when the text total
    /// would pass MaxMessageBytes.
    /// </summary>
    private static async Task<string?> ReceiveTextMessageAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[16 * 1024];
        using var stream = new MemoryStream();

        while (true)
        {
            var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            if (result.MessageType != WebSocketMessageType.Text) continue;

            if (stream.Length + result.Count > MaxMessageBytes)
                throw new InvalidOperationException($"Cloud relay message exceeded {MaxMessageBytes} bytes.");

            stream.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) break;
        }

        // Decodes only after the whole message has arrived, so a multi-byte UTF-8 character split
        // across frames is not broken.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Checks run in a fixed order, and each failure returns a result instead of throwing. The
    /// order is: ID present, not expired, issued no more than 2 minutes ahead, lifetime no more
    /// than 10 minutes, addressed to this device, signature (except for ping), and not seen before.
    /// Everything after the replay check runs inside a try, so exceptions from commands become
    /// "command_failed" results.
    /// </summary>
    private async Task<CloudRelayCommandResult> ExecuteCommandAsync(CloudRelayCommand command, CancellationToken cancellationToken)
    {
        var commandType = command.NormalizedType;
        var consoleCommand = command.GetPayloadValue("command");
        var startedUtc = DateTimeOffset.UtcNow;
        var localDeviceId = _host.Settings.CloudRelay.DeviceId.Trim();

        if (string.IsNullOrWhiteSpace(command.CommandId))
            return Failure(command, "Cloud command ID is missing.", startedUtc, "missing_command_id");
        if (command.IsExpired)
            return Failure(command, "Cloud command expired before it reached this device.", startedUtc, "command_expired");
        // Allows up to 2 minutes of clock difference between the issuer and this machine.
        if (command.IssuedUtc > DateTimeOffset.UtcNow.AddMinutes(2))
            return Failure(command, "Cloud command timestamp is in the future.", startedUtc, "invalid_command_time");
        // For example, a command issued at T and expiring at T+11 minutes is rejected here even if
        // it has not expired yet.
        if (command.ExpiresUtc - command.IssuedUtc > TimeSpan.FromMinutes(10))
            return Failure(command, "Cloud command lifetime is too long.", startedUtc, "invalid_command_time");
        // An empty local device ID rejects every command, not just mismatched ones.
        if (string.IsNullOrWhiteSpace(localDeviceId)
            || string.IsNullOrWhiteSpace(command.DeviceId)
            || !string.Equals(command.DeviceId.Trim(), localDeviceId, StringComparison.OrdinalIgnoreCase))
            return Failure(command, "Command was not intended for this device.", startedUtc, "device_mismatch");

        // Ping is the one command type answered without a signature check. Every other type,
        // including unknown ones, has to verify against the pinned public keys.
        if (commandType != "ping"
            && !ElsatiaSignatureVerifier.Verify(
                command.BuildSigningMessage(),
                command.Signature,
                ElsatiaSignatureVerifier.RelayCommandPublicKeys))
        {
            _host.Events.Add("system", "Cloud Relay", $"Rejected unsigned or incorrectly signed cloud command '{commandType}' ({command.CommandId.Trim()}).", "Warning");
            // The message tells apart a bad signature from a build with no pinned keys. In the
            // second case no signed command can be accepted.
            return Failure(
                command,
                ElsatiaSignatureVerifier.HasRelayCommandKeys
                    ? "Cloud command signature is missing or invalid."
                    : "This build has no pinned cloud command-signing key, so remote commands are disabled.",
                startedUtc,
                "invalid_command_signature");
        }

        // Entries are pruned only when a new command reaches this point. The 15-minute window is
        // longer than the 10-minute lifetime cap plus the 2-minute future allowance.
        RemoveOldCommandIds();
        // The ID is recorded before the command runs. A retry with the same ID is therefore
        // rejected even if the first attempt failed or threw.
        if (!_processedCommandIds.TryAdd(command.CommandId.Trim(), DateTimeOffset.UtcNow))
            return Failure(command, "Duplicate cloud command was rejected.", startedUtc, "duplicate_command");

        try
        {
        if (commandType == "ping")
        {
            return Success(command, "Pong.", startedUtc);
        }

        ServerInstance? server = null;
        if (!string.IsNullOrWhiteSpace(command.ServerId))
        {
            server = _host.Repository.GetServer(command.ServerId);
        }

        // Every command type that uses server! below is listed in RequiresServer, which is what
        // makes those null-forgiving uses hold. A blank ServerId gives "Server not found: " with
        // nothing after it.
        if (RequiresServer(commandType) && server == null)
        {
            return Failure(command, "Server not found: " + command.ServerId, startedUtc, "server_not_found");
        }

        switch (commandType)
        {
            case "get-telemetry":
            case "host-telemetry":
                // The result JSON is serialized into a string under the "json" key, so the caller
                // has to parse it a second time.
                var hostSnapshot = _systemUsageMonitor.GetSnapshot();
                var runningServers = _host.Repository.Servers.Count(item => item.Status == ServerStatus.Running);
                double serverRamGb = 0;
                foreach (var serverItem in _host.Repository.Servers)
                {
                    try
                    {
                        var process = _host.Processes.TryGetProcess(serverItem.Id);
                        // Adds up the sampled RAM of every configured server's process; a process
                        // that cannot be sampled adds nothing.
                        serverRamGb += ProcessMetricsSampler.Shared.Sample(process).RamGb;
                    }
                    catch
                    {
                        // A process can close while the mobile app is requesting telemetry.
                    }
                }

                var diskText = GetDiskUsageText();
                var networkText = hostSnapshot.NetworkText;
                // TickCount64 is milliseconds since the system started, so this is machine uptime,
                // not application uptime.
                var uptimeText = FormatUptime(TimeSpan.FromMilliseconds(Environment.TickCount64));
                var telemetry = new
                {
                    cpuText = hostSnapshot.CpuText,
                    ramText = $"{hostSnapshot.UsedRamMb / 1024d:0.0} GB / {hostSnapshot.TotalRamMb / 1024d:0.0} GB",
                    diskText = diskText,
                    gpuText = "Not reported",
                    uptimeText = uptimeText,
                    networkText = networkText,
                    appVersion = Application.ProductVersion,
                    cloudStatus = _host.Settings.CloudRelay.LastStatus,
                    serversText = $"{runningServers} / {_host.Repository.Servers.Count}",
                    playersText = (string?)null,
                    serverRamText = $"{serverRamGb:0.0} GB",
                    sampledUtc = DateTimeOffset.UtcNow.ToString("O")
                };
                return Success(command, "Host telemetry loaded.", startedUtc, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["json"] = JsonSerializer.Serialize(telemetry, _jsonOptions)
                });

            case "start":
            case "start-server":
                // Start, stop, restart and update go through the host's operation runner under a
                // named operation. The runner may throw ServerOperationBusyException, which is
                // caught below and returned as "command_failed".
                await RunServerOperationAsync(server!, "Cloud Start", token => _host.Processes.StartAsync(server!, token));
                return Success(command, "Server start command completed.", startedUtc);

            case "stop":
            case "stop-server":
                await RunServerOperationAsync(server!, "Cloud Stop", token => _host.Processes.StopAsync(server!, token));
                return Success(command, "Server stop command completed.", startedUtc);

            case "restart-server":
            case "restart":
                await RunServerOperationAsync(server!, "Cloud Restart", token => _host.RestartUpdates.RestartAsync(server!, token));
                return Success(command, "Server restart command completed.", startedUtc);

            case "update-server":
            case "update":
                await RunServerOperationAsync(server!, "Cloud Update", async token =>
                {
                    var profile = _host.Profiles.Get(server!.GameId)
                        ?? throw new InvalidOperationException("Game profile not found.");
                    await _host.GameInstaller.InstallOrUpdateAsync(server!, profile, true, token);
                });
                return Success(command, "Server update command completed.", startedUtc);

            case "backup-server":
            case "backup":
                // Backup calls the backup service directly, without the operation runner, and
                // reports only the file name of the created backup.
                var backupPath = await _host.Backups.CreateBackupAsync(server!, cancellationToken);
                return Success(command, "Backup created: " + System.IO.Path.GetFileName(backupPath), startedUtc);

            case "console":
            case "send-console-command":
                if (string.IsNullOrWhiteSpace(consoleCommand))
                    return Failure(command, "Console command payload is missing.", startedUtc, "missing_console_command");

                // Trims the text before sending; a blank command was already rejected above.
                await _host.Processes.SendCommandAsync(server!.Id, consoleCommand.Trim(), cancellationToken);
                return Success(command, "Console command sent.", startedUtc);

            case "list-players":
            case "get-players":
                {
                    var players = await _host.PlayerRcon.GetPlayersAsync(server!, "Elsatia iOS", cancellationToken);
                    // Blank player fields become null in the JSON; steamId and ping are written as
                    // null for every player.
                    var payload = players.Select(item => new
                    {
                        name = item.Name,
                        id = string.IsNullOrWhiteSpace(item.Identifier) ? null : item.Identifier,
                        address = string.IsNullOrWhiteSpace(item.Address) ? null : item.Address,
                        steamId = (string?)null,
                        ping = (string?)null,
                        details = string.IsNullOrWhiteSpace(item.Details) ? null : item.Details
                    }).ToList();
                    return Success(command, $"Loaded {payload.Count} player(s).", startedUtc, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["json"] = JsonSerializer.Serialize(payload, _jsonOptions)
                    });
                }

            case "kick-player":
            case "ban-player":
                var target = command.GetPayloadValue("target");
                // When no name is given, the player's display name falls back to the target on the
                // next lines.
                var name = command.GetPayloadValue("name", target);
                if (string.IsNullOrWhiteSpace(target))
                    return Failure(command, "Player target is missing.", startedUtc, "missing_player_target");

                // RCON settings are created when absent and normalized before a template is read
                // from them, so the kick or ban template is read from normalized settings.
                server!.Rcon ??= new RconSettings();
                server.Rcon.Normalize(server);
                // The target becomes the player's identifier. The template chosen next decides how
                // it is placed into the RCON command.
                var player = new RconPlayer { Name = string.IsNullOrWhiteSpace(name) ? target : name, Identifier = target };
                var actionIsBan = commandType == "ban-player";
                var template = actionIsBan ? server.Rcon.BanCommandTemplate : server.Rcon.KickCommandTemplate;
                var actionName = actionIsBan ? "Ban player" : "Kick player";
                var builtCommand = _host.PlayerRcon.BuildPlayerCommand(template, player, "Removed from ValnoVik Mobile", 0);
                await _host.PlayerRcon.ExecuteCommandAsync(server, builtCommand, "Elsatia iOS", actionName, target, true, cancellationToken);
                return Success(command, actionName + " completed for " + player.Name + ".", startedUtc);

            case "list-backups":
            case "get-backups":
                var backupsPayload = _host.Backups.ListBackups(server!)
                    .Select(backup => new
                    {
                        id = backup.Id,
                        name = backup.Name,
                        created = backup.CreatedAt,
                        size = backup.Size,
                        note = (string?)null
                    }).ToList();
                return Success(command, $"Loaded {backupsPayload.Count} backup(s).", startedUtc, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["json"] = JsonSerializer.Serialize(backupsPayload, _jsonOptions)
                });

            case "restore-backup":
                var backupId = command.GetPayloadValue("backupId");
                if (string.IsNullOrWhiteSpace(backupId))
                    return Failure(command, "Backup ID is missing.", startedUtc, "missing_backup_id");

                // The backup path is resolved before the server is stopped. A running server is
                // then stopped before files are restored.
                var restorePath = _host.Backups.ResolveBackupPath(server!, backupId);
                if (_host.Processes.IsRunning(server!.Id))
                    await _host.Processes.StopAsync(server, cancellationToken);

                await _host.Backups.RestoreBackupAsync(server!, restorePath, cancellationToken);
                return Success(command, "Backup restore completed.", startedUtc);

            case "get-mods":
            case "list-mods":
                // IDs get a "managed:" or "workshop:" prefix, so set-mod-enabled can route a
                // returned ID back to its source.
                var modsPayload = new List<object>();
                foreach (var mod in _host.Mods.ListMods(server!))
                {
                    modsPayload.Add(new
                    {
                        id = "managed:" + mod.Id,
                        name = mod.Name,
                        source = mod.SourceType.ToString(),
                        version = string.IsNullOrWhiteSpace(mod.Version) ? null : mod.Version,
                        enabled = mod.Enabled,
                        canToggle = true,
                        missingRequiredDependencies = (bool?)null
                    });
                }

                var workshopModService = new ServerWorkshopModService(_host);
                foreach (var mod in workshopModService.GetMods(server!))
                {
                    modsPayload.Add(new
                    {
                        id = "workshop:" + mod.Id,
                        name = mod.DisplayName,
                        source = "Steam Workshop",
                        version = mod.LastUpdatedUtc?.ToLocalTime().ToString("g"),
                        enabled = mod.Enabled,
                        canToggle = true,
                        missingRequiredDependencies = (bool?)null
                    });
                }

                return Success(command, $"Loaded {modsPayload.Count} mod(s).", startedUtc, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["json"] = JsonSerializer.Serialize(modsPayload, _jsonOptions)
                });

            case "update-mods":
                var modUpdateService = new ServerWorkshopModService(_host);
                // Passing null for the second argument leaves its meaning to the workshop service.
                // The message counts results by their Success flag.
                var modUpdateResults = await modUpdateService.UpdateEnabledModsAsync(server!, null, cancellationToken);
                var modUpdateSuccesses = modUpdateResults.Count(result => result.Success);
                var modUpdateFailures = modUpdateResults.Count - modUpdateSuccesses;
                // For example, 3 results with 2 successes gives "2 succeeded, 1 failed"; no
                // results gives the "No enabled" message.
                var modUpdateMessage = modUpdateResults.Count == 0
                    ? "No enabled Steam Workshop mods required an update action."
                    : $"Workshop mod update finished: {modUpdateSuccesses} succeeded, {modUpdateFailures} failed.";
                return Success(command, modUpdateMessage, startedUtc);

            case "set-mod-enabled":
                var modId = command.GetPayloadValue("modId");
                // A missing or unparsable "enabled" value parses as false, so it disables the mod.
                var enabled = bool.TryParse(command.GetPayloadValue("enabled"), out var parsedEnabled) && parsedEnabled;
                if (string.IsNullOrWhiteSpace(modId))
                    return Failure(command, "Mod ID is missing.", startedUtc, "missing_mod_id");

                // Workshop mods are changed in the list loaded from the service, and the whole
                // list is saved back.
                if (modId.StartsWith("workshop:", StringComparison.OrdinalIgnoreCase))
                {
                    var workshopId = modId.Substring("workshop:".Length);
                    var service = new ServerWorkshopModService(_host);
                    var mods = service.GetMods(server!);
                    var workshopMod = mods.FirstOrDefault(mod => string.Equals(mod.Id, workshopId, StringComparison.OrdinalIgnoreCase));
                    if (workshopMod == null)
                        return Failure(command, "Workshop mod was not found.", startedUtc, "mod_not_found");

                    workshopMod.Enabled = enabled;
                    await service.SaveModsAsync(server!, mods);
                }
                else
                {
                    // An ID without a prefix is treated as a managed mod ID.
                    var managedId = modId.StartsWith("managed:", StringComparison.OrdinalIgnoreCase)
                        ? modId.Substring("managed:".Length)
                        : modId;
                    var managedMod = server!.Mods?.FirstOrDefault(mod => string.Equals(mod.Id, managedId, StringComparison.OrdinalIgnoreCase));
                    if (managedMod == null)
                        return Failure(command, "Managed mod was not found.", startedUtc, "mod_not_found");

                    // This source type is refused because, as the message says, enabling or
                    // disabling it changes a launch argument.
                    if (managedMod.SourceType == ModSourceType.ArkAscendedProjectId)
                        return Failure(command, "ASA native mod enable/disable changes must still be made from the desktop because they alter the -mods launch argument.", startedUtc, "asa_native_toggle_not_supported");

                    managedMod.Enabled = enabled;
                    // Managed mods live on the server record, so the record is timestamped,
                    // upserted and saved through the host.
                    server!.UpdatedAtUtc = DateTime.UtcNow;
                    _host.Repository.UpsertServer(server);
                    await _host.SaveAsync();
                }

                return Success(command, enabled ? "Mod enabled." : "Mod disabled.", startedUtc);


            default:
                // Unknown types reach here after passing the signature and replay checks. They use
                // the default "command_failed" error code, and their ID stays recorded.
                return Failure(command, "Unknown command type: " + command.Type, startedUtc);
        }
        }
        catch (ServerOperationBusyException ex)
        {
            return Failure(command, ex.Message, startedUtc, "command_failed");
        }
        catch (Exception ex)
        {
            return Failure(command, ex.Message, startedUtc, "command_failed");
        }
    }

    /// <summary>
    /// Forwards to the host's operation runner under the given name; the runner supplies the token
    /// passed to the operation.
    /// </summary>
    private async Task RunServerOperationAsync(ServerInstance server, string operationName, Func<CancellationToken, Task> operation)
    {
        await _host.Operations.RunAsync(server, operationName, operation);
    }

    /// <summary>
    /// Each result is sent as one complete text message (endOfMessage true).
    /// </summary>
    private async Task SendResultAsync(ClientWebSocket socket, CloudRelayCommandResult result, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(result, _jsonOptions);
        var bytes = Encoding.UTF8.GetBytes(json);
        await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken);
    }

    /// <summary>
    /// The field is cleared before any await, so a second call returns at once instead of disposing
    /// the same socket twice. The close handshake uses CancellationToken.None so it still runs
    /// after the loop's token has been cancelled in StopAsync.
    /// </summary>
    private async Task CloseSocketAsync()
    {
        var socket = _socket;
        _socket = null;

        if (socket == null) return;

        try
        {
            // A close frame is sent only in states where one can still be sent; other states go
            // straight to disposal.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client closing", CancellationToken.None);
            }
        }
        catch
        {
            // The remote side may already be gone.
        }
        finally
        {
            socket.Dispose();
        }
    }

    private static Uri BuildWebSocketUri(string cloudBaseUrl, string deviceId)
    {
        // A slash is added before parsing so a bare host URL parses as an absolute URI with a root
        // path.
        if (!Uri.TryCreate(cloudBaseUrl.TrimEnd('/') + "/", UriKind.Absolute, out var httpUri)
            || !string.Equals(httpUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(httpUri.Host, ProductionCloudHost, StringComparison.OrdinalIgnoreCase)
            || (!httpUri.IsDefaultPort && httpUri.Port != 443))
            throw new InvalidOperationException($"Cloud relay must use https://{ProductionCloudHost}.");

        var builder = new UriBuilder(httpUri)
        {
            Scheme = "wss",
            Port = 443,
            Path = "relay/devices/" + Uri.EscapeDataString(deviceId) + "/connect",
            Query = string.Empty,
            Fragment = string.Empty
        };

        return builder.Uri;
    }

    /// <summary>
    /// Reports usage for the drive that holds the data root. For example, 500 GB total and 125 GB
    /// free gives "375.0 GB / 500.0 GB (75.0%)". Any failure returns "Not reported".
    /// </summary>
    private string GetDiskUsageText()
    {
        try
        {
            var root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(_host.Paths.DataRoot));
            if (string.IsNullOrWhiteSpace(root)) return "Not reported";

            var drive = new System.IO.DriveInfo(root);
            if (!drive.IsReady || drive.TotalSize <= 0) return "Not reported";

            // Clamped to zero so the text never shows negative usage.
            var usedBytes = Math.Max(0, drive.TotalSize - drive.AvailableFreeSpace);
            var usedGb = usedBytes / 1024d / 1024d / 1024d;
            var totalGb = drive.TotalSize / 1024d / 1024d / 1024d;
            var usedPercent = usedBytes * 100d / drive.TotalSize;
            return $"{usedGb:0.0} GB / {totalGb:0.0} GB ({usedPercent:0.0}%)";
        }
        catch
        {
            return "Not reported";
        }
    }

    /// <summary>
    /// Days are shown only from one full day on. For example, 27 hours 5 minutes gives "1d 3h 5m",
    /// and 2 hours 7 minutes gives "2h 7m".
    /// </summary>
    private static string FormatUptime(TimeSpan uptime)
    {
        var totalDays = Math.Max(0, (int)uptime.TotalDays);
        if (totalDays <= 0)
            return $"{uptime.Hours}h {uptime.Minutes}m";

        return $"{totalDays}d {uptime.Hours}h {uptime.Minutes}m";
    }

    /// <summary>
    /// Removes IDs recorded more than 15 minutes ago. Removing entries while enumerating is allowed
    /// on a ConcurrentDictionary.
    /// </summary>
    private void RemoveOldCommandIds()
    {
        var oldest = DateTimeOffset.UtcNow.AddMinutes(-15);
        foreach (var pair in _processedCommandIds)
        {
            if (pair.Value < oldest)
            {
                _processedCommandIds.TryRemove(pair.Key, out _);
            }
        }
    }

    private static bool RequiresServer(string commandType)
    {
        // Covers every command type in the switch except the two telemetry types. Ping and unknown
        // types are absent, so they are not checked for a server. Matching is exact and
        // case-sensitive on the normalized type.
        return commandType is "start" or "start-server" or "list-players" or "list-backups" or "stop" or "stop-server" or "get-players" or "kick-player" or "get-backups" or "update-mods" or "restart" or "console" or "restart-server" or "restore-backup" or "update" or "backup" or "update-server" or "backup-server" or "send-console-command" or "ban-player" or "get-mods" or "list-mods" or "set-mod-enabled";
    }

    /// <summary>
    /// Data is never null on a success result, so callers can read it without a null check.
    /// Duration is the whole-millisecond time from the start of the checks to this call.
    /// </summary>
    private CloudRelayCommandResult Success(CloudRelayCommand command, string message, DateTimeOffset startedUtc, Dictionary<string, string>? data = null)
    {
        var completedUtc = DateTimeOffset.UtcNow;
        return new CloudRelayCommandResult
        {
            CommandId = command.CommandId,
            Ok = true,
            Message = message,
            DeviceId = _host.Settings.CloudRelay.DeviceId,
            ServerId = command.ServerId,
            CommandType = command.Type,
            Data = data ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            StartedUtc = startedUtc,
            CompletedUtc = completedUtc,
            DurationMs = (long)(completedUtc - startedUtc).TotalMilliseconds
        };
    }

    /// <summary>
    /// Failure results carry an error code and leave Data unset. The reported device ID is the raw
    /// setting, while the device check compares trimmed values.
    /// </summary>
    private CloudRelayCommandResult Failure(CloudRelayCommand command, string message, DateTimeOffset startedUtc, string errorCode = "command_failed")
    {
        var completedUtc = DateTimeOffset.UtcNow;
        return new CloudRelayCommandResult
        {
            CommandId = command.CommandId,
            Ok = false,
            Message = message,
            DeviceId = _host.Settings.CloudRelay.DeviceId,
            ServerId = command.ServerId,
            CommandType = command.Type,
            ErrorCode = errorCode,
            StartedUtc = startedUtc,
            CompletedUtc = completedUtc,
            DurationMs = (long)(completedUtc - startedUtc).TotalMilliseconds
        };
    }

    /// <summary>
    /// Goes through StopAsync, so disposing the client also cancels the loop, closes the socket and
    /// saves the "Stopped" status.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }
}
