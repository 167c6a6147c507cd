/*
 * Runs a token-protected local HTTP JSON API on HttpListener for managing game servers: listing
 * and monitoring them, reading events and notifications, editing schedules, running start, stop,
 * restart, update, backup and restore operations, sending console commands, browsing server files
 * and issuing remote connection tickets. StartAsync reads the settings, starts the listener and
 * launches a background accept loop. Each accepted request runs on its own task, and a semaphore
 * allows at most 32 to be handled at once. HandleAsync adds security headers, applies CORS,
 * answers preflights and checks the token, then matches URL segments in a fixed order and falls
 * through to a 404. Request bodies are read under a size cap, and most responses are written and
 * closed through WriteJsonAsync.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Owns at most one HttpListener and its cancellation source at a time. StartAsync creates both and
/// Stop clears them. The settings-derived fields are written at start and then read by every
/// request handler.
/// </summary>
public sealed class LocalApiServer : IDisposable
{
    /// <summary>
    /// The collaborating services come in through the constructor. Handlers call them directly, and
    /// neither Stop nor Dispose disposes them.
    /// </summary>
    private readonly JsonRepository _repository;
    private readonly GameProfileService _profiles;
    private readonly ServerProcessService _processes;
    private readonly GameServerInstallService _gameInstaller;
    private readonly BackupService _backups;
    private readonly EventLogService _events;
    private readonly ScheduledActionService _schedules;

    /// <summary>
    /// Serializes reading and replacing the previous network sample, so concurrent requests that
    /// compute rates do it as one step.
    /// </summary>
    private readonly object _metricsLock = new();
    private CpuSample? _lastCpuSample;
    /// <summary>
    /// Last summed adapter byte counters and their time, as seen by GetNetworkText. It stays null
    /// until the first call, which only seeds it.
    /// </summary>
    private NetworkSample? _lastNetworkSample;

    /// <summary>
    /// Queried only for servers whose status is Running, to fill the player count text.
    /// </summary>
    private readonly SteamServerQueryService _steamQuery = new();
    private readonly ServerOperationCoordinator _operations;
    private readonly ServerRestartUpdateService _restartUpdates;
    /// <summary>
    /// Supplies the host CPU, RAM and network text for the monitoring route.
    /// </summary>
    private readonly SystemUsageMonitor _systemUsageMonitor = new();
    private readonly ElsatiaRemoteIntegrationService _elsatiaRemote;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading. The
    /// same options are used both for response bodies and for request bodies.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Caps concurrently handled requests at 32. Extra accepted requests wait here before any work,
    /// including the CORS and token checks.
    /// </summary>
    private readonly SemaphoreSlim _requestGate = new(32, 32);
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Empty until StartAsync sets it, and IsAuthorized rejects every request while it is empty.
    /// </summary>
    private string _token = string.Empty;
    private bool _corsEnabled;
    private bool _fileManagerEnabled;
    private ServerFileManagerService? _fileManager;
    /// <summary>
    /// Origins are compared case-insensitively, and the whole set is replaced on each start.
    /// </summary>
    private HashSet<string> _allowedOrigins = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Defaults to 262,144 bytes (256 KiB) until StartAsync copies the configured limit.
    /// ReadBodyTextAsync checks both the declared length and the bytes actually read against it.
    /// </summary>
    private int _maxRequestBodyBytes = 262_144;

    // Windows API helpers for CPU usage
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FileTime idleTime, out FileTime kernelTime, out FileTime userTime);

    [StructLayout(LayoutKind.Sequential)]
    private struct FileTime
    {
        public uint LowDateTime;
        public uint HighDateTime;
    }

    private readonly record struct CpuSample(ulong Idle, ulong Kernel, ulong User);
    /// <summary>
    /// One reading of the summed adapter byte counters and the time it was taken. The difference
    /// between two readings, divided by the elapsed time, gives the rate.
    /// </summary>
    private readonly record struct NetworkSample(long ReceivedBytes, long SentBytes, DateTimeOffset Timestamp);

    /// <summary>
    /// Only the remote-integration service is null-checked. The other services are stored as given
    /// and first used when a request reaches them.
    /// </summary>
    public LocalApiServer(
        JsonRepository repository,
        GameProfileService profiles,
        ServerProcessService processes,
        GameServerInstallService gameInstaller,
        BackupService backups,
        EventLogService events,
        ScheduledActionService schedules,
        ServerOperationCoordinator operations,
        ServerRestartUpdateService restartUpdates,
        ElsatiaRemoteIntegrationService elsatiaRemote)
    {
        _repository = repository;
        _profiles = profiles;
        _processes = processes;
        _gameInstaller = gameInstaller;
        _operations = operations;
        _restartUpdates = restartUpdates;
        _elsatiaRemote = elsatiaRemote ?? throw new ArgumentNullException(nameof(elsatiaRemote));
        _backups = backups;
        _events = events;
        _schedules = schedules;
    }

    /// <summary>
    /// True only while a listener exists and reports that it is listening. Stop nulls the listener,
    /// so this turns false afterward.
    /// </summary>
    public bool IsRunning => _listener?.IsListening ?? false;

    /// <summary>
    /// Does all its work synchronously and returns a completed task. Calling it while already
    /// running is a no-op, so changed settings only take effect after Stop and a fresh start.
    /// </summary>
    public Task StartAsync(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (IsRunning) return Task.CompletedTask;

        // Settings are normalized and validated before any field of this class changes, so a
        // rejected configuration throws without touching the server's state.
        settings.Normalize();
        LocalApiSecurityService.ValidateForStart(settings);

        if (string.IsNullOrWhiteSpace(settings.ApiToken))
            throw new InvalidOperationException("A non-empty API token is required.");

        // The token is trimmed here once. The bearer value is trimmed in IsAuthorized, so
        // surrounding spaces in the Authorization header do not block a match.
        _token = settings.ApiToken.Trim();
        _corsEnabled = settings.ApiCorsEnabled;
        _fileManagerEnabled = settings.ApiFileManagerEnabled;
        // A new file manager is built on every start, even when the file API is disabled.
        // HandleFileRouteAsync checks the flag before using it.
        _fileManager = new ServerFileManagerService(_events);
        _allowedOrigins = LocalApiSecurityService.ParseAllowedOrigins(settings.ApiAllowedOrigins)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        _maxRequestBodyBytes = settings.ApiMaxRequestBodyBytes;

        var prefix = LocalApiSecurityService.BuildListenerPrefix(settings);

        _cts = new CancellationTokenSource();
        // With the Anonymous scheme the listener performs no authentication of its own, so every
        // request's token is checked by IsAuthorized. IgnoreWriteExceptions keeps failed sends to
        // a disconnected client from surfacing as exceptions.
        _listener = new HttpListener
        {
            AuthenticationSchemes = AuthenticationSchemes.Anonymous,
            IgnoreWriteExceptions = true
        };
        _listener.Prefixes.Add(prefix);
        try
        {
            _listener.Start();
        }
        catch (HttpListenerException listenerException)
        {
            // When Start fails, the listener and token source are torn down and nulled. IsRunning
            // then stays false and a later StartAsync can try again from scratch.
            _listener.Close();
            _listener = null;
            _cts.Dispose();
            _cts = null;
            // Error code 5 is the Windows access-denied code, which gets the reservation-specific
            // hint. Every other code gets the general bind and certificate guidance.
            var helpText = listenerException.ErrorCode == 5
                ? "Windows denied the HTTP.sys URL reservation. Run the generated HTTP.sys setup commands from Local API settings in an elevated PowerShell window."
                : "Check the exact bind address, port, certificate binding, and HTTP.sys URL reservation.";
            throw new InvalidOperationException(
                $"The local API could not listen on {prefix} {helpText}",
                listenerException);
        }

        // The accept loop runs on the thread pool without being awaited. Its token is the one Stop
        // cancels.
        _ = Task.Run(() => ListenLoopAsync(_cts.Token));

        _events.Add("system", "API", $"Local API started on {prefix}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Accepts one request at a time and hands each to HandleAsync on a separate task, so a slow
    /// handler never delays the next accept.
    /// </summary>
    private async Task ListenLoopAsync(CancellationToken cancellationToken)
    {
        if (_listener is null) return;

        while (!cancellationToken.IsCancellationRequested && _listener.IsListening)
        {
            try
            {
                // GetContextAsync takes no token, so WaitAsync lets cancellation end a pending
                // accept at once. The resulting OperationCanceledException breaks the loop.
                var context = await _listener.GetContextAsync().WaitAsync(cancellationToken);
                // The handler is not awaited and receives the loop's token. Stopping the server
                // therefore also cancels requests that are still in progress.
                _ = Task.Run(() => HandleAsync(context, cancellationToken));
            }
            catch (OperationCanceledException) { break; }
            catch (HttpListenerException) { break; }
            catch (Exception ex) { _events.Add("system", "API", ex.Message); }
        }
    }

    /// <summary>
    /// Shapes a schedule for responses. The server name falls back to the raw ServerId when no such
    /// server exists, days become names such as "Monday", and both timestamps use the round-trip
    /// "O" format.
    /// </summary>
    private object BuildScheduleDto(ServerSchedule schedule)
    {
        var server = _repository.GetServer(schedule.ServerId);
        return new
        {
            schedule.Id,
            schedule.ServerId,
            ServerName = server?.Name ?? schedule.ServerId,
            schedule.Name,
            Type = schedule.Type,
            schedule.TimeOfDay,
            DaysOfWeek = schedule.DaysOfWeek.Select(day => day.ToString()).ToList(),
            schedule.Enabled,
            schedule.LastRunKey,
            CreatedAtUtc = schedule.CreatedAtUtc.ToString("O"),
            UpdatedAtUtc = schedule.UpdatedAtUtc.ToString("O")
        };
    }

    /// <summary>
    /// Turns day strings into a DayOfWeek list.
    /// </summary>
    private static List<DayOfWeek> ParseDaysOfWeek(List<string>? days)
    {
        // A missing or empty list means every day, Monday through Sunday.
        if (days is null || days.Count == 0)
            return [DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday];

        var result = new List<DayOfWeek>();
        foreach (var day in days)
        {
            // Names match case-insensitively, and duplicates keep only their first position:
            // ["monday", "MONDAY", "Friday"] gives [Monday, Friday]. An unparsable entry such as
            // "fri" throws, and the request ends in the generic 500 handler.
            if (!Enum.TryParse<DayOfWeek>(day, true, out var parsed))
                throw new InvalidOperationException($"Invalid day of week: {day}");
            if (!result.Contains(parsed)) result.Add(parsed);
        }

        return result;
    }

    /// <summary>
    /// Body of a schedule-create request. An omitted Type, TimeOfDay or Enabled falls back to
    /// "Restart", "04:00" and, in the route, true.
    /// </summary>
    private sealed class CreateScheduleRequest
    {
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = "Restart";
        public string TimeOfDay { get; set; } = "04:00";
        public List<string>? DaysOfWeek { get; set; }
        public bool? Enabled { get; set; }
    }

    /// <summary>
    /// Enabled is nullable, and null is passed to ToggleSchedule unchanged.
    /// </summary>
    private sealed class ToggleScheduleRequest
    {
        public bool? Enabled { get; set; }
    }

    /// <summary>
    /// Cancels first so the accept loop exits, then stops and closes the listener. Errors while
    /// closing are swallowed, and the fields are still cleared in finally, so Stop can run
    /// repeatedly or before any start.
    /// </summary>
    public void Stop()
    {
        try
        {
            _cts?.Cancel();
            _listener?.Stop();
            _listener?.Close();
        }
        catch { }
        finally
        {
            _listener = null;
            _cts?.Dispose();
            _cts = null;
        }

        _events.Add("system", "API", "Local API stopped.");
    }

    /// <summary>
    /// Handles one request end to end. It takes a gate slot, adds headers, enforces CORS and
    /// answers preflights, then checks the token and routes by method and path segments. Known
    /// failures become specific status codes in the catch blocks, and anything else is logged and
    /// returned as a 500.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        // A short correlation id made of the first 12 of a new GUID's 32 hex digits. It is echoed
        // in error bodies and in the failure log entry.
        var requestId = Guid.NewGuid().ToString("N")[..12];
        // Records whether the semaphore was actually acquired. WaitAsync can throw on cancellation
        // before a slot is taken, and finally must release only a slot this request holds.
        var requestGateEntered = false;
        try
        {
            await _requestGate.WaitAsync(cancellationToken);
            requestGateEntered = true;
            // Headers are added before any branch, so rejections and errors carry them too.
            AddSecurityHeaders(context.Request, context.Response);
            // CORS is checked before authentication. A browser request from a disallowed origin
            // gets a 403 without its token ever being examined.
            if (!TryApplyCorsPolicy(context.Request, context.Response))
            {
                context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                await WriteJsonAsync(context, new { Error = "Origin not allowed", RequestId = requestId }, cancellationToken);
                return;
            }


            // Preflights are answered before the token check because browsers send OPTIONS without
            // credentials. The origin has already passed TryApplyCorsPolicy, but a preflight with
            // no Origin header fails IsValidPreflight and gets a 403.
            if (context.Request.HttpMethod.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsValidPreflight(context.Request))
                {
                    context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
                    await WriteJsonAsync(context, new { Error = "CORS preflight denied", RequestId = requestId }, cancellationToken);
                    return;
                }

                // An accepted preflight gets 204 No Content and is closed directly, with no JSON
                // body.
                context.Response.StatusCode = (int)HttpStatusCode.NoContent;
                context.Response.Close();
                return;
            }
            // Every route below this point requires a valid token.
            if (!IsAuthorized(context.Request))
            {
                context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                context.Response.Headers["WWW-Authenticate"] = "Bearer realm=\"ValnoVik\"";
                await WriteJsonAsync(context, new { Error = "Unauthorized", RequestId = requestId }, cancellationToken);
                return;
            }

            var method = context.Request.HttpMethod.ToUpperInvariant();
            // The path is split into non-empty segments, so "/api//servers/" gives ["api",
            // "servers"]. A null Url gives no segments and ends in the final 404.
            var segments = context.Request.Url?.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries)
                           ?? Array.Empty<string>();

            // One-click remote access: POST api/remote/elsatia-remote/connect-ticket. The segments
            // are matched case-insensitively.
            if (segments.Length == 4 &&
                segments[0].Equals("api", StringComparison.OrdinalIgnoreCase) &&
                segments[1].Equals("remote", StringComparison.OrdinalIgnoreCase) &&
                segments[2].Equals("elsatia-remote", StringComparison.OrdinalIgnoreCase) &&
                segments[3].Equals("connect-ticket", StringComparison.OrdinalIgnoreCase) &&
                method == "POST")
            {
                // A client identity header of 1 to 160 characters after trimming is required. It
                // serves as the fallback requester name and appears in the event log entry.
                var fleetClient = (context.Request.Headers["X-Elsatia-Fleet-Client"] ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(fleetClient) || fleetClient.Length > 160)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                    await WriteJsonAsync(context, new { Error = "A valid Fleet client identity is required.", RequestId = requestId }, cancellationToken);
                    return;
                }

                // An empty body yields a default request object, which then fails the id checks
                // below with a 400.
                var request = await ReadJsonAsync<ElsatiaRemoteDirectConnectRequest>(context.Request, cancellationToken)
                    ?? new ElsatiaRemoteDirectConnectRequest();
                var connectionRequestId = NormalizeRequestId(request.ConnectionRequestId);
                var requesterDeviceId = LimitRemoteValue(request.RequesterDeviceId, 160);
                // A request stamped 90 seconds ago has an age of 1.5 minutes and passes. One
                // stamped 3 minutes ago is rejected. One stamped 30 seconds in the future has an
                // age of -0.5 minutes and passes, which allows a minute of clock skew.
                var requestAge = DateTimeOffset.UtcNow - request.RequestedUtc;
                // NormalizeRequestId returns 32 characters for any parsable GUID and an empty
                // string otherwise, so the length check is a validity check. An unset RequestedUtc
                // is rejected on its own.
                if (connectionRequestId.Length != 32 || requesterDeviceId.Length < 8 ||
                    request.RequestedUtc == default || requestAge < TimeSpan.FromMinutes(-1) || requestAge > TimeSpan.FromMinutes(2))
                {
                    context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                    await WriteJsonAsync(context, new
                    {
                        Error = "A fresh request ID and registered requester device ID are required for one-click remote access.",
                        RequestId = requestId
                    }, cancellationToken);
                    return;
                }

                // Every free-text value is trimmed and cut to 160 characters before it reaches the
                // ticket service.
                var target = new ElsatiaRemoteTargetContext
                {
                    TargetName = LimitRemoteValue(string.IsNullOrWhiteSpace(request.RequesterName) ? fleetClient : request.RequesterName, 160),
                    TargetDeviceId = requesterDeviceId,
                    FleetNodeId = LimitRemoteValue(request.FleetNodeId, 160),
                    ServerId = LimitRemoteValue(request.ServerId, 160),
                    ServerName = LimitRemoteValue(request.ServerName, 160),
                    ConnectionRequestId = connectionRequestId,
                    RequestedUtc = request.RequestedUtc
                };
                ElsatiaRemoteCommandResponse ticketResponse;
                try
                {
                    // An InvalidOperationException from ticket creation becomes a 409 carrying its
                    // message and the capability string. Any other exception falls to the generic
                    // 500 handler.
                    ticketResponse = await _elsatiaRemote.CreateConnectionTicketAsync(target, cancellationToken);
                }
                catch (InvalidOperationException invalidOperation)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.Conflict;
                    await WriteJsonAsync(context, new
                    {
                        invalidOperation.Message,
                        RequiredCapability = "1.8.4",
                        RequestId = requestId
                    }, cancellationToken);
                    return;
                }

                _events.Add("integration", "Elsatia Remote",
                    $"Issued a one-click remote connection ticket to authenticated Fleet client {fleetClient}.");
                // ExpiresUtc falls back to the current time when the service returns no expiry.
                await WriteJsonAsync(context, new ElsatiaRemoteDirectConnectResponse
                {
                    Ok = true,
                    ConnectionTicket = ticketResponse.ConnectionTicket,
                    ExpiresUtc = ticketResponse.ConnectionTicketExpiresUtc ?? DateTimeOffset.UtcNow,
                    HostName = Environment.MachineName,
                    ConnectionRequestId = connectionRequestId,
                    Message = "Secure device-bound one-click connection ticket created."
                }, cancellationToken);
                return;
            }

            // The network text is computed once and shared by every server in the list. All
            // entries therefore show the same host rate, and the rate sample advances only once
            // per request.
            if (segments is ["api", "servers"] && method == "GET")
            {
                var networkText = GetNetworkText();
                var servers = new List<object>();
                // Servers are built one after another. Each running server's player query is
                // awaited in turn, so the response time grows with the number of running servers.
                foreach (var server in _repository.Servers)
                    servers.Add(await BuildServerDtoAsync(server, networkText, cancellationToken));
                await WriteJsonAsync(context, servers, cancellationToken);
                return;
            }

            if (segments is ["api", "events"] && method == "GET")
            {
                // GetLimit clamps the optional ?limit= query value before the read.
                var limit = GetLimit(context.Request);
                var events = _events.ReadRecent(limit).Select(BuildEventDto).ToList();
                await WriteJsonAsync(context, events, cancellationToken);
                return;
            }

            // Has no side effects, so a client can use it to confirm reachability and that its
            // token is accepted.
            if (segments.Length == 2 &&
                segments[0].Equals("api", StringComparison.OrdinalIgnoreCase) &&
                segments[1].Equals("ping", StringComparison.OrdinalIgnoreCase) &&
                method == "GET")
            {
                await WriteJsonAsync(context, new
                {
                    Ok = true,
                    Application = "Elsatia-ServerManager",
                    MachineName = Environment.MachineName,
                    TimeUtc = DateTimeOffset.UtcNow
                }, cancellationToken);
                return;
            }

            // Filtering happens after the recent events are read, so fewer than limit entries can
            // come back.
            if (segments is ["api", "notifications"] && method == "GET")
            {
                var limit = GetLimit(context.Request);
                var events = _events.ReadRecent(limit)
                    .Where(IsNotificationEvent)
                    .Select(BuildEventDto)
                    .ToList();
                await WriteJsonAsync(context, events, cancellationToken);
                return;
            }

            if (segments is ["api", "monitoring"] && method == "GET")
            {
                var servers = _repository.Servers;
                // Counts servers whose status name is "Running".
                var running = servers.Count(server => string.Equals(server.Status.ToString(), "Running", StringComparison.OrdinalIgnoreCase));
                var systemUsage = _systemUsageMonitor.GetSnapshot();
                // CPU and RAM totals come from the processes the process service reports as
                // running, independent of the status count above.
                var serverResourceTotals = GetServerResourceTotals();
                await WriteJsonAsync(context, new
                {
                    HostCpu = systemUsage.CpuText,
                    HostRam = $"{systemUsage.UsedRamMb / 1024.0:0.0} GB / {systemUsage.TotalRamMb / 1024.0:0.0} GB",
                    Network = systemUsage.NetworkText,
                    ActiveServers = running.ToString(),
                    ServerCpu = serverResourceTotals.cpuText,
                    ServerRam = serverResourceTotals.ramText,
                    TotalServers = servers.Count.ToString()
                }, cancellationToken);
                return;
            }

            if (segments is ["api", "schedules"] && method == "GET")
            {
                var schedules = _schedules.ListSchedules().Select(BuildScheduleDto).ToList();
                await WriteJsonAsync(context, schedules, cancellationToken);
                return;
            }

            // Whatever id follows "api/schedules/" is passed to DeleteSchedule, and the success
            // body echoes it. Any exception from the delete falls to the generic 500 handler.
            if (segments is ["api", "schedules", var globalScheduleId] && method == "DELETE")
            {
                _schedules.DeleteSchedule(globalScheduleId);
                await WriteJsonAsync(context, new { Ok = true, Id = globalScheduleId }, cancellationToken);
                return;
            }

            // The body is optional. A missing body passes a null Enabled to ToggleSchedule, and
            // the updated schedule is returned.
            if (segments is ["api", "schedules", var toggledScheduleId, "toggle"] && method == "POST")
            {
                var toggleRequest = await ReadJsonAsync<ToggleScheduleRequest>(context.Request, cancellationToken);
                var toggled = _schedules.ToggleSchedule(toggledScheduleId, toggleRequest?.Enabled);
                await WriteJsonAsync(context, BuildScheduleDto(toggled), cancellationToken);
                return;
            }

            // Per-server routes. The server is looked up once, and an unknown id gets "Server not
            // found" before any sub-route is considered, even an invalid one.
            if (segments.Length >= 3 && segments[0] == "api" && segments[1] == "servers")
            {
                var server = _repository.GetServer(segments[2]);
                if (server is null)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                    await WriteJsonAsync(context, new { Error = "Server not found" }, cancellationToken);
                    return;
                }

                if (segments.Length == 3 && method == "GET")
                {
                    var networkText = GetNetworkText();
                    await WriteJsonAsync(context, await BuildServerDtoAsync(server, networkText, cancellationToken), cancellationToken);
                    return;
                }

                if (segments.Length == 4 && method == "GET" && segments[3].Equals("events", StringComparison.OrdinalIgnoreCase))
                {
                    var limit = GetLimit(context.Request);
                    var events = _events.ReadRecent(limit, server.Id).Select(BuildEventDto).ToList();
                    await WriteJsonAsync(context, events, cancellationToken);
                    return;
                }

                if (segments.Length == 4 && method == "GET" && segments[3].Equals("backups", StringComparison.OrdinalIgnoreCase))
                {
                    var backups = _backups.ListBackups(server);
                    await WriteJsonAsync(context, backups, cancellationToken);
                    return;
                }

                // Uses the raw id segment, the same one that GetServer just resolved.
                if (segments is ["api", "servers", var scheduleServerId, "schedules"])
                {
                    if (method == "GET")
                    {
                        var schedules = _schedules.ListSchedulesForServer(scheduleServerId).Select(BuildScheduleDto).ToList();
                        await WriteJsonAsync(context, schedules, cancellationToken);
                        return;
                    }

                    if (method == "POST")
                    {
                        var scheduleRequest = await ReadJsonAsync<CreateScheduleRequest>(context.Request, cancellationToken);
                        // A missing body throws InvalidOperationException, which this method's
                        // catch blocks turn into a 500.
                        if (scheduleRequest is null) throw new InvalidOperationException("Schedule request body is required.");
                        // ParseDaysOfWeek supplies all seven days when none are given, and Enabled
                        // defaults to true.
                        var schedule = new ServerSchedule
                        {
                            ServerId = scheduleServerId,
                            Name = scheduleRequest.Name,
                            Type = scheduleRequest.Type,
                            TimeOfDay = scheduleRequest.TimeOfDay,
                            DaysOfWeek = ParseDaysOfWeek(scheduleRequest.DaysOfWeek),
                            Enabled = scheduleRequest.Enabled ?? true
                        };
                        var saved = _schedules.AddSchedule(schedule);
                        // Answers 201 Created with the schedule as stored by AddSchedule.
                        context.Response.StatusCode = (int)HttpStatusCode.Created;
                        await WriteJsonAsync(context, BuildScheduleDto(saved), cancellationToken);
                        return;
                    }
                }

                // POST api/servers/{id}/backups/{key}/restore.
                if (segments.Length == 6 && method == "POST" &&
                    segments[3].Equals("backups", StringComparison.OrdinalIgnoreCase) &&
                    segments[5].Equals("restore", StringComparison.OrdinalIgnoreCase))
                {
                    // The key is URL-decoded only after the path has been split, so an escaped
                    // slash stays inside this one segment until it reaches ResolveBackupPath.
                    var backupKey = WebUtility.UrlDecode(segments[4]);
                    var backupPath = _backups.ResolveBackupPath(server, backupKey);

                    // A running server is stopped first so the restore does not overwrite files
                    // the process holds open; the stop and restore run as one coordinated
                    // operation.
                    await _operations.RunAsync(server, "Restore", async token =>
                    {
                        if (_processes.IsRunning(server.Id))
                        {
                            await _processes.StopAsync(server, token);
                        }

                        await _backups.RestoreBackupAsync(server, backupPath, token);
                    }, cancellationToken);
                    // The returned status is read after the coordinated operation has finished.
                    await WriteJsonAsync(context, new { Ok = true, Status = server.Status.ToString() }, cancellationToken);
                    return;
                }

                // Four-segment POST actions. Any name not in this switch, including "console",
                // falls through to the checks below.
                if (segments.Length == 4 && method == "POST")
                {
                    switch (segments[3].ToLowerInvariant())
                    {
                        case "start":
                            // Each action runs through the operation coordinator under its own
                            // name. A ServerOperationBusyException from it becomes a 409 in the
                            // catch below.
                            await _operations.RunAsync(server, "Start", token => _processes.StartAsync(server, token), cancellationToken);
                            await WriteJsonAsync(context, new { Ok = true, Status = server.Status.ToString() }, cancellationToken);
                            return;
                        case "stop":
                            await _operations.RunAsync(server, "Stop", token => _processes.StopAsync(server, token), cancellationToken);
                            await WriteJsonAsync(context, new { Ok = true, Status = server.Status.ToString() }, cancellationToken);
                            return;
                        case "restart":
                            await _operations.RunAsync(server, "Restart", token => _restartUpdates.RestartAsync(server, token), cancellationToken);
                            await WriteJsonAsync(context, new { Ok = true, Status = server.Status.ToString() }, cancellationToken);
                            return;
                        case "update":
                        {
                            // A server whose game profile is not found throws, which ends in the
                            // generic 500 handler.
                            var profile = _profiles.Get(server.GameId)
                                          ?? throw new InvalidOperationException("Game profile not found.");
                            await _operations.RunAsync(server, "Install / Update", token => _gameInstaller.InstallOrUpdateAsync(server, profile, true, token), cancellationToken);
                            await WriteJsonAsync(context, new { Ok = true, Status = server.Status.ToString() }, cancellationToken);
                            return;
                        }
                        case "backup":
                        {
                            // Assigned inside the delegate and read only after RunAsync returns.
                            string? backupPath = null;
                            await _operations.RunAsync(server, "Backup", async token =>
                            {
                                backupPath = await _backups.CreateBackupAsync(server, token);
                            }, cancellationToken);
                            await WriteJsonAsync(context, new { Ok = true, BackupPath = backupPath }, cancellationToken);
                            return;
                        }
                    }
                }

                if (segments.Length == 4 && method == "GET" && segments[3].Equals("console", StringComparison.OrdinalIgnoreCase))
                {
                    // Returns the last 300 console lines.
                    var lines = _processes.ReadConsoleTail(server, 300);
                    await WriteJsonAsync(context, lines, cancellationToken);
                    return;
                }

                if (segments.Length == 4 && method == "POST" && segments[3].Equals("console", StringComparison.OrdinalIgnoreCase))
                {
                    // Accepts JSON or plain text. A body of {"command":"say hi"} sends "say hi". A
                    // plain body of say hi fails JSON parsing and is sent as it is.
                    var body = await ReadBodyTextAsync(context.Request, cancellationToken);
                    var command = body;
                    try
                    {
                        var parsed = JsonSerializer.Deserialize<ConsoleCommandRequest>(body, _jsonOptions);
                        if (!string.IsNullOrWhiteSpace(parsed?.Command))
                        {
                            command = parsed.Command;
                        }
                    }
                    catch
                    {
                        // Body is treated as raw text if it is not a valid JSON object.
                    }

                    // Surrounding whitespace is removed, and a blank command is refused with 400
                    // before anything reaches the process service.
                    command = command.Trim();
                    if (string.IsNullOrWhiteSpace(command))
                    {
                        context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        await WriteJsonAsync(context, new { Error = "Command is required." }, cancellationToken);
                        return;
                    }

                    await _processes.SendCommandAsync(server.Id, command, cancellationToken);
                    await WriteJsonAsync(context, new { Ok = true }, cancellationToken);
                    return;
                }

                // Any route under api/servers/{id}/files is delegated. The method and the
                // remaining segments are checked inside HandleFileRouteAsync.
                if (segments.Length >= 4 && segments[3].Equals("files", StringComparison.OrdinalIgnoreCase))
                {
                    await HandleFileRouteAsync(context, server, segments, method, cancellationToken);
                    return;
                }
            }

            // Reached by every request that no branch above answered.
            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            await WriteJsonAsync(context, new { Error = "Route not found" }, cancellationToken);
        }
        catch (ApiRequestTooLargeException)
        {
            // Raised by ReadBodyTextAsync or the upload pre-check when a body exceeds its cap.
            context.Response.StatusCode = (int)HttpStatusCode.RequestEntityTooLarge;
            await WriteJsonAsync(context, new { Error = "Request body too large", RequestId = requestId }, cancellationToken);
        }
        catch (JsonException)
        {
            // Malformed JSON in any ReadJsonAsync call ends here as a 400. The console route
            // catches its own parse errors and never reaches this handler.
            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            await WriteJsonAsync(context, new { Error = "Invalid JSON request body", RequestId = requestId }, cancellationToken);
        }
        catch (ServerOperationBusyException busy)
        {
            // The busy exception's server id and operation name are returned so the client can see
            // what is in progress.
            context.Response.StatusCode = (int)HttpStatusCode.Conflict;
            await WriteJsonAsync(context, new { Error = "Server busy", busy.ServerId, busy.OperationName, RequestId = requestId }, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Applies only when the server itself is stopping. The response is closed without a
            // body. A cancellation from any other source falls to the generic handler below.
            TryCloseResponse(context.Response);
        }
        catch (Exception ex)
        {
            // The exception message goes only to the event log. The client sees a generic error
            // and the request id it can match against the log.
            _events.Add("system", "API", $"Request {requestId} failed: {ex.Message}", "Error");
            context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            await WriteJsonAsync(context, new { Error = "Request failed", RequestId = requestId }, cancellationToken);
        }
        finally
        {
            // Frees the slot for the next waiting request, whatever path the request took.
            if (requestGateEntered)
                _requestGate.Release();
        }
    }

    /// <summary>
    /// Builds one server entry. The game name falls back to the GameId when no profile is found.
    /// </summary>
    private async Task<object> BuildServerDtoAsync(ServerInstance server, string networkText, CancellationToken cancellationToken)
    {
        var profile = _profiles.Get(server.GameId);
        var (cpuText, ramText) = GetServerResourceText(server);
        var playerText = await GetPlayerTextAsync(server, cancellationToken);
        return new
        {
            server.Id,
            server.Name,
            server.GameId,
            GameName = profile?.DisplayName ?? server.GameId,
            Status = server.Status.ToString(),
            InstallPath = server.InstallPath,
            PlayerCount = playerText,
            CpuUsage = cpuText,
            RamUsage = ramText,
            NetworkUsage = networkText
        };
    }

    /// <summary>
    /// Only a server whose status is Running is queried. Any other status gets "0/?" without a
    /// network call.
    /// </summary>
    private async Task<string> GetPlayerTextAsync(ServerInstance server, CancellationToken cancellationToken)
    {
        if (!string.Equals(server.Status.ToString(), "Running", StringComparison.OrdinalIgnoreCase))
        {
            return "0/?";
        }

        return await _steamQuery.GetPlayerTextAsync(server, cancellationToken);
    }

    /// <summary>
    /// The process lookup result is passed straight to the shared sampler, and both values are
    /// formatted with one decimal place.
    /// </summary>
    private (string cpuText, string ramText) GetServerResourceText(ServerInstance server)
    {
        var process = _processes.TryGetProcess(server.Id);

        var metrics = ProcessMetricsSampler.Shared.Sample(process);
        return ($"{metrics.CpuPercent:0.0}%", $"{metrics.RamGb:0.0} GB");
    }

    /// <summary>
    /// The query value is clamped to 1–500: limit=1000 gives 500 and limit=0 gives 1, while a
    /// missing or non-numeric value gives 100.
    /// </summary>
    private int GetLimit(HttpListenerRequest request)
    {
        return int.TryParse(request.QueryString["limit"], out var parsed)
            ? Math.Clamp(parsed, 1, 500)
            : 100;
    }

    /// <summary>
    /// Events with ServerId "system" skip the server lookup and show "System". Other unknown ids
    /// show the raw id. Timestamp uses host local time for display, while CreatedAtUtc stays in
    /// round-trip UTC.
    /// </summary>
    private object BuildEventDto(ServerEvent serverEvent)
    {
        var server = string.Equals(serverEvent.ServerId, "system", StringComparison.OrdinalIgnoreCase)
            ? null
            : _repository.GetServer(serverEvent.ServerId);

        return new
        {
            serverEvent.Id,
            serverEvent.ServerId,
            ServerName = server?.Name ?? (serverEvent.ServerId == "system" ? "System" : serverEvent.ServerId),
            serverEvent.Type,
            Title = serverEvent.Type,
            serverEvent.Severity,
            serverEvent.Message,
            Timestamp = serverEvent.CreatedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
            CreatedAtUtc = serverEvent.CreatedAtUtc.ToString("O"),
            IsNotification = IsNotificationEvent(serverEvent)
        };
    }

    /// <summary>
    /// An event counts as a notification when its severity is Warning, Error or Critical, or its
    /// type is one of the four listed types. Both checks ignore case.
    /// </summary>
    private static bool IsNotificationEvent(ServerEvent serverEvent)
    {
        return serverEvent.Severity.Equals("Warning", StringComparison.OrdinalIgnoreCase)
               || serverEvent.Severity.Equals("Error", StringComparison.OrdinalIgnoreCase)
               || serverEvent.Severity.Equals("Critical", StringComparison.OrdinalIgnoreCase)
               || serverEvent.Type.Equals("Backup", StringComparison.OrdinalIgnoreCase)
               || serverEvent.Type.Equals("SteamCMD", StringComparison.OrdinalIgnoreCase)
               || serverEvent.Type.Equals("Minecraft", StringComparison.OrdinalIgnoreCase)
               || serverEvent.Type.Equals("Process", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts any GUID text Guid.TryParse understands and returns its 32 hex digits without
    /// dashes. Unparsable or missing input gives an empty string.
    /// </summary>
    private static string NormalizeRequestId(string? value)
    {
        return Guid.TryParse((value ?? string.Empty).Trim(), out var parsed)
            ? parsed.ToString("N")
            : string.Empty;
    }

    /// <summary>
    /// Trims, then keeps at most maximumLength characters: a 200-character value becomes its first
    /// 160. Null becomes an empty string.
    /// </summary>
    private static string LimitRemoteValue(string? value, int maximumLength)
    {
        var clean = (value ?? string.Empty).Trim();
        return clean.Length <= maximumLength ? clean : clean[..maximumLength];
    }

    /// <summary>
    /// Compares the presented token with the configured one.
    /// </summary>
    private bool IsAuthorized(HttpListenerRequest request)
    {
        // No configured token means no request is ever authorized.
        if (string.IsNullOrWhiteSpace(_token)) return false;

        var candidate = request.Headers["X-Elsatia-Token"];
        var authHeader = request.Headers["Authorization"];
        // A Bearer Authorization header takes precedence over X-Elsatia-Token when both are sent.
        if (!string.IsNullOrWhiteSpace(authHeader) && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            candidate = authHeader["Bearer ".Length..].Trim();
        // Blank tokens and tokens over 512 characters are rejected before any byte arrays are
        // allocated.
        if (string.IsNullOrWhiteSpace(candidate) || candidate.Length > 512) return false;

        var expectedBytes = Encoding.UTF8.GetBytes(_token);
        var candidateBytes = Encoding.UTF8.GetBytes(candidate);
        try
        {
            // FixedTimeEquals compares in time that depends only on the length. Both byte copies
            // are zeroed in finally whatever the result.
            return expectedBytes.Length == candidateBytes.Length &&
                   CryptographicOperations.FixedTimeEquals(expectedBytes, candidateBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expectedBytes);
            CryptographicOperations.ZeroMemory(candidateBytes);
        }
    }

    /// <summary>
    /// Returns false only for a browser origin that must be refused. Requests without an Origin
    /// header get no CORS headers and continue.
    /// </summary>
    private bool TryApplyCorsPolicy(HttpListenerRequest request, HttpListenerResponse response)
    {
        var origin = request.Headers["Origin"];
        if (string.IsNullOrWhiteSpace(origin)) return true;
        if (!_corsEnabled || !LocalApiSecurityService.IsOriginAllowed(origin, _allowedOrigins)) return false;

        // The allowed origin is echoed back trimmed and without a trailing slash, never as a
        // wildcard.
        var normalizedOrigin = origin.Trim().TrimEnd('/');
        response.Headers["Access-Control-Allow-Origin"] = normalizedOrigin;
        // Vary keeps caches from reusing a response across different origins or preflight
        // parameters.
        response.Headers["Vary"] = "Origin, Access-Control-Request-Method, Access-Control-Request-Headers";
        response.Headers["Access-Control-Allow-Methods"] = "GET, POST, DELETE, OPTIONS";
        response.Headers["Access-Control-Allow-Headers"] = "Authorization, Content-Type, X-Elsatia-Token";
        // Lets browsers reuse a preflight result for 600 seconds.
        response.Headers["Access-Control-Max-Age"] = "600";
        return true;
    }

    /// <summary>
    /// A real preflight must have an Origin header, and its requested method and headers must all
    /// be on the allowed lists checked by the security service.
    /// </summary>
    private static bool IsValidPreflight(HttpListenerRequest request)
    {
        return !string.IsNullOrWhiteSpace(request.Headers["Origin"]) &&
               LocalApiSecurityService.IsAllowedCorsMethod(request.Headers["Access-Control-Request-Method"]) &&
               LocalApiSecurityService.AreAllowedCorsHeaders(request.Headers["Access-Control-Request-Headers"]);
    }

    /// <summary>
    /// Applied to every response. The headers forbid caching, content sniffing, framing, referrers,
    /// active content and device features.
    /// </summary>
    private static void AddSecurityHeaders(HttpListenerRequest request, HttpListenerResponse response)
    {
        response.Headers["Cache-Control"] = "no-store, max-age=0";
        response.Headers["Pragma"] = "no-cache";
        response.Headers["X-Content-Type-Options"] = "nosniff";
        response.Headers["X-Frame-Options"] = "DENY";
        response.Headers["Referrer-Policy"] = "no-referrer";
        response.Headers["Content-Security-Policy"] = "default-src 'none'; frame-ancestors 'none'";
        response.Headers["Cross-Origin-Resource-Policy"] = "same-origin";
        response.Headers["Permissions-Policy"] = "camera=(), microphone=(), geolocation=(), payment=()";
        // HSTS is sent only over TLS connections, with max-age set to one year in seconds.
        if (request.IsSecureConnection)
            response.Headers["Strict-Transport-Security"] = "max-age=31536000";
    }


    /// <summary>
    /// Serializes the payload, writes it with an exact length, and always closes the response.
    /// Every branch therefore writes once and returns; a second write would hit a closed response.
    /// </summary>
    private async Task WriteJsonAsync(HttpListenerContext context, object payload, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(payload, _jsonOptions);
        var bytes = Encoding.UTF8.GetBytes(json);
        try
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            // The length counts UTF-8 bytes rather than characters, so "é" counts as 2.
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The client disconnected while the handler was still finishing its response.
            // Do not let that ordinary network condition become an unobserved task exception.
            return;
        }
        finally
        {
            TryCloseResponse(context.Response);
        }
    }

    /// <summary>
    /// Closing can throw when the client has already gone, and that failure is ignored.
    /// </summary>
    private static void TryCloseResponse(HttpListenerResponse response)
    {
        try { response.Close(); }
        catch { /* The peer may already have closed the connection. */ }
    }

    /// <summary>
    /// An empty or whitespace body returns null (default), and each caller decides whether that is
    /// allowed. Invalid JSON throws JsonException, which HandleAsync maps to 400.
    /// </summary>
    private async Task<T?> ReadJsonAsync<T>(HttpListenerRequest request, CancellationToken cancellationToken)
    {
        var raw = await ReadBodyTextAsync(request, cancellationToken);
        if (string.IsNullOrWhiteSpace(raw)) return default;
        return JsonSerializer.Deserialize<T>(raw, _jsonOptions);
    }

    /// <summary>
    /// Reads the whole body under _maxRequestBodyBytes. The declared Content-Length is checked
    /// first, and a running total is checked as data arrives, which covers bodies sent without a
    /// declared length.
    /// </summary>
    private async Task<string> ReadBodyTextAsync(HttpListenerRequest request, CancellationToken cancellationToken)
    {
        if (!request.HasEntityBody) return string.Empty;
        // ContentLength64 is -1 when no length is declared, so such bodies pass this check and
        // rely on the running total below.
        if (request.ContentLength64 > _maxRequestBodyBytes)
            throw new ApiRequestTooLargeException();

        using var buffer = new MemoryStream();
        // Reads 16 KiB at a time into a growing buffer.
        var chunk = new byte[16 * 1024];
        try
        {
            while (true)
            {
                var read = await request.InputStream.ReadAsync(chunk.AsMemory(0, chunk.Length), cancellationToken);
                if (read == 0) break;
                // With the 262,144-byte default, 16 full chunks fill exactly to the limit. One
                // more byte throws and becomes a 413.
                if (buffer.Length + read > _maxRequestBodyBytes) throw new ApiRequestTooLargeException();
                await buffer.WriteAsync(chunk.AsMemory(0, read), cancellationToken);
            }

            // Decodes with the request's declared charset, or UTF-8 when none is given.
            var encoding = request.ContentEncoding ?? Encoding.UTF8;
            var bytes = buffer.ToArray();
            try
            {
                return encoding.GetString(bytes);
            }
            finally
            {
                // The raw body bytes and the read chunk are zeroed after decoding, because bodies
                // can carry tokens or file contents.
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(chunk);
        }
    }

    private string GetSystemCpuText()
    {
        if (!OperatingSystem.IsWindows()) return "?";
        if (!GetSystemTimes(out var idleTime, out var kernelTime, out var userTime)) return "?";

        var idle = ToUInt64(idleTime);
        var kernel = ToUInt64(kernelTime);
        var user = ToUInt64(userTime);

        lock (_metricsLock)
        {
            if (_lastCpuSample is null)
            {
                _lastCpuSample = new CpuSample(idle, kernel, user);
                return "0.0%";
            }

            var previous = _lastCpuSample.Value;
            _lastCpuSample = new CpuSample(idle, kernel, user);

            var deltaIdle = idle - previous.Idle;
            var deltaKernel = kernel - previous.Kernel;
            var deltaUser = user - previous.User;
            var denominator = deltaKernel + deltaUser;

            if (denominator == 0)
                return "0.0%";

            var percent = ((double)(denominator > deltaIdle ? denominator - deltaIdle : 0) * 100d) / denominator;
            percent = Math.Clamp(percent, 0, 100);
            return $"{percent:0.0}%";
        }
    }

    private static ulong ToUInt64(FileTime fileTime)
    {
        return ((ulong)fileTime.HighDateTime << 32) | fileTime.LowDateTime;
    }

    /// <summary>
    /// Returns host download and upload rates in megabits per second since the previous call. The
    /// previous sample is shared by all callers, so the interval is measured from whichever request
    /// sampled last.
    /// </summary>
    private string GetNetworkText()
    {
        long totalReceived = 0;
        long totalSent = 0;

        foreach (var adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            try
            {
                // Only adapters that are up count. Loopback and tunnel adapters are excluded so
                // local and encapsulated traffic is not counted twice.
                if (adapter.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                    continue;

                if (adapter.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback ||
                    adapter.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                    continue;

                // Uses IPv4 counters. An adapter whose statistics cannot be read is skipped, and
                // the sum continues.
                var stats = adapter.GetIPv4Statistics();
                totalReceived += stats.BytesReceived;
                totalSent += stats.BytesSent;
            }
            catch { }
        }

        var now = DateTimeOffset.UtcNow;

        lock (_metricsLock)
        {
            // The first call only stores a baseline and reports zero for both directions.
            if (_lastNetworkSample is null)
            {
                _lastNetworkSample = new NetworkSample(totalReceived, totalSent, now);
                return "Down 0.0 Mbps / Up 0.0 Mbps";
            }

            var previous = _lastNetworkSample.Value;
            _lastNetworkSample = new NetworkSample(totalReceived, totalSent, now);

            var seconds = (now - previous.Timestamp).TotalSeconds;
            // Zero or negative elapsed time would make the division meaningless, so it reports
            // zero instead.
            if (seconds <= 0)
                return "Down 0.0 Mbps / Up 0.0 Mbps";

            // Counters that went backward, for example after an adapter reset, count as zero
            // traffic rather than a negative rate.
            var deltaReceived = Math.Max(0, totalReceived - previous.ReceivedBytes);
            var deltaSent = Math.Max(0, totalSent - previous.SentBytes);

            // Bytes become bits and then megabits per second: 25,000,000 bytes received over 10
            // seconds gives 25e6 × 8 / 10 / 1e6 = 20.0 Mbps.
            var downloadMbps = (deltaReceived * 8.0) / seconds / 1_000_000.0;
            var uploadMbps = (deltaSent * 8.0) / seconds / 1_000_000.0;

            return $"Down {downloadMbps:0.0} Mbps / Up {uploadMbps:0.0} Mbps";
        }
    }

    /// <summary>
    /// Sums sampled CPU percentages and RAM over all running server processes. With none running,
    /// both totals are "0.0".
    /// </summary>
    private (string cpuText, string ramText) GetServerResourceTotals()
    {
        var totalRamGb = 0.0;
        var totalCpuPercent = 0.0;

        foreach (var process in _processes.GetRunningProcesses())
        {
            var metrics = ProcessMetricsSampler.Shared.Sample(process);
            totalRamGb += metrics.RamGb;
            totalCpuPercent += metrics.CpuPercent;
        }

        return ($"{totalCpuPercent:0.0}%", $"{totalRamGb:0.0} GB");
    }

    /// <summary>
    /// Stop cancels the accept loop, closes the listener and logs the stop.
    /// </summary>
    public void Dispose()
    {
        Stop();

        try
        {
            _cts?.Cancel();
            _listener?.Stop();
            _listener?.Close();
        }
        catch { }
    }

    /// <summary>
    /// JSON form of a console command. A blank Command makes the route fall back to the raw body
    /// text.
    /// </summary>
    private sealed class ConsoleCommandRequest
    {
        public string Command { get; set; } = string.Empty;
    }

    /// <summary>
    /// Marker used to turn oversized bodies into a 413 in HandleAsync.
    /// </summary>
    private sealed class ApiRequestTooLargeException : Exception;

    /// <summary>
    /// Serves api/servers/{id}/files[/action], where the target path comes from the ?path= query
    /// value.
    /// </summary>
    private async Task HandleFileRouteAsync(
        HttpListenerContext context,
        ServerInstance server,
        string[] segments,
        string method,
        CancellationToken cancellationToken)
    {
        // Refused with 403 when the file API is disabled in settings, before any path is read.
        if (!_fileManagerEnabled || _fileManager is null)
        {
            context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            await WriteJsonAsync(context, new { Error = "File manager API is disabled. Enable it in Local API settings." }, cancellationToken);
            return;
        }

        // No fifth segment means the bare files route, which lists on GET and deletes on DELETE.
        var action = segments.Length >= 5 ? segments[4].ToLowerInvariant() : string.Empty;
        var path = context.Request.QueryString["path"] ?? string.Empty;

        try
        {
            // Deeper paths are not part of the file API and get a 404.
            if (segments.Length > 5)
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                await WriteJsonAsync(context, new { Error = "Route not found" }, cancellationToken);
                return;
            }

            switch (action)
            {
                case "" when method == "GET":
                    await WriteJsonAsync(context, _fileManager.List(server, path), cancellationToken);
                    return;

                case "content" when method == "GET":
                    await WriteJsonAsync(context, new
                    {
                        Path = path,
                        Content = _fileManager.ReadText(server, path)
                    }, cancellationToken);
                    return;

                // The body's own Path, when not blank, overrides the query path. A missing body or
                // null Content raises ArgumentException, which is returned as a 400.
                case "content" when method is "PUT" or "POST":
                {
                    var body = await ReadJsonAsync<FileContentRequest>(context.Request, cancellationToken)
                               ?? throw new ArgumentException("content is required.");
                    if (body.Content is null) throw new ArgumentException("content is required.");
                    _fileManager.WriteText(server, string.IsNullOrWhiteSpace(body.Path) ? path : body.Path, body.Content);
                    await WriteJsonAsync(context, new { Ok = true }, cancellationToken);
                    return;
                }

                case "download" when method == "GET":
                    // Streams the file directly instead of going through WriteJsonAsync, with the
                    // length taken from the stream.
                    using (var stream = _fileManager.OpenRead(server, path))
                    {
                        context.Response.StatusCode = (int)HttpStatusCode.OK;
                        context.Response.ContentType = "application/octet-stream";
                        context.Response.ContentLength64 = stream.Length;
                        // The header filename keeps only printable ASCII without double quotes:
                        // my"file.txt becomes myfile.txt, and non-ASCII characters are dropped.
                        var fileName = new string(Path.GetFileName(path).Where(ch => ch >= 32 && ch < 127 && ch != '"').ToArray());
                        context.Response.AddHeader("Content-Disposition", $"attachment; filename=\"{fileName}\"");
                        await stream.CopyToAsync(context.Response.OutputStream, cancellationToken);
                        // Closes the output explicitly, because this branch does not end through
                        // WriteJsonAsync.
                        context.Response.OutputStream.Close();
                    }
                    return;

                case "upload" when method is "POST" or "PUT":
                    // Only a declared length is checked here, and an oversized one becomes a 413
                    // in HandleAsync. The body stream is handed as is to WriteStreamAsync.
                    if (context.Request.ContentLength64 > ServerFileManagerService.MaxUploadBytes)
                        throw new ApiRequestTooLargeException();
                    await _fileManager.WriteStreamAsync(server, path, context.Request.InputStream, cancellationToken);
                    await WriteJsonAsync(context, new { Ok = true }, cancellationToken);
                    return;

                case "rename" when method == "POST":
                {
                    // Missing body fields are passed as empty strings, and the file manager's
                    // validation exceptions become 400s below.
                    var body = await ReadJsonAsync<FileRenameRequest>(context.Request, cancellationToken);
                    var newPath = _fileManager.Rename(server, body?.Path ?? string.Empty, body?.NewName ?? string.Empty);
                    await WriteJsonAsync(context, new { Ok = true, Path = newPath }, cancellationToken);
                    return;
                }

                case "mkdir" when method == "POST":
                {
                    var body = await ReadJsonAsync<FileMkdirRequest>(context.Request, cancellationToken);
                    var newPath = _fileManager.CreateFolder(server, body?.Path ?? string.Empty, body?.Name ?? string.Empty);
                    await WriteJsonAsync(context, new { Ok = true, Path = newPath }, cancellationToken);
                    return;
                }

                case "" when method == "DELETE":
                    // A delete runs only when confirm=true is present, compared
                    // case-insensitively. Otherwise it is refused with 400 and nothing is touched.
                    if (!string.Equals(context.Request.QueryString["confirm"], "true", StringComparison.OrdinalIgnoreCase))
                    {
                        context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                        await WriteJsonAsync(context, new { Error = "Add confirm=true to delete." }, cancellationToken);
                        return;
                    }
                    _fileManager.Delete(server, path);
                    await WriteJsonAsync(context, new { Ok = true }, cancellationToken);
                    return;

                default:
                    context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                    await WriteJsonAsync(context, new { Error = "Route not found" }, cancellationToken);
                    return;
            }
        }
        catch (UnauthorizedAccessException accessDenied)
        {
            context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            await WriteJsonAsync(context, new { Error = accessDenied.Message }, cancellationToken);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
            await WriteJsonAsync(context, new { Error = ex.Message }, cancellationToken);
        }
        catch (Exception validation) when (validation is ArgumentException or InvalidOperationException or IOException)
        {
            context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
            await WriteJsonAsync(context, new { Error = validation.Message }, cancellationToken);
        }
    }

    /// <summary>
    /// Body of a file-content write. Path may be omitted in favor of the query path.
    /// </summary>
    private sealed class FileContentRequest
    {
        public string? Path { get; set; }
        public string? Content { get; set; }
    }

    /// <summary>
    /// Body of a rename: the existing path and the new name.
    /// </summary>
    private sealed class FileRenameRequest
    {
        public string? Path { get; set; }
        public string? NewName { get; set; }
    }

    /// <summary>
    /// Body of a folder create: the parent path and the new folder's name.
    /// </summary>
    private sealed class FileMkdirRequest
    {
        public string? Path { get; set; }
        public string? Name { get; set; }
    }
}
