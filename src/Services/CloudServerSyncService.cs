/*
 * Pushes a status snapshot of every managed server to a cloud relay endpoint on a background loop.
 * StartAsync launches RunAsync, which calls SyncNowAsync and then takes the next wait from
 * OnSuccess or OnFailure. Failures back off exponentially, and repeated 404 responses stop the
 * loop for the rest of the process lifetime. The failure counters, the last logged state key and
 * DisabledUntilRestart are changed only by OnSuccess and OnFailure, which only RunAsync calls.
 * LogStateChange suppresses repeated keys, so a persistent failure writes one event rather than
 * one per attempt.
 */
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class CloudServerSyncService : IAsyncDisposable
{
    private static readonly TimeSpan NormalInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaximumBackoff = TimeSpan.FromMinutes(30);
    /// <summary>
    /// Number of back-to-back 404 failures after which syncing stops until the next launch. Any
    /// other failure or any success resets the count.
    /// </summary>
    private const int NotFoundDisableThreshold = 5;
    /// <summary>
    /// Static, so all instances share one client.
    /// </summary>
    private static readonly HttpClient Http = SharedHttp.Create(false, TimeSpan.FromSeconds(20));

    private readonly AppHost _host;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private int _consecutiveFailures;
    private int _consecutiveNotFound;
    /// <summary>
    /// State key of the most recently logged event. A new event is written only when the key
    /// changes.
    /// </summary>
    private string? _lastLoggedState;

    public CloudServerSyncService(AppHost host) => _host = host;

    /// <summary>
    /// Set only by OnFailure once the 404 threshold is reached and never cleared, so it lasts for
    /// the process lifetime.
    /// </summary>
    public bool DisabledUntilRestart { get; private set; }

    public Task StartAsync()
    {
        // Once disabled, starting again does nothing. A second call while the loop is still
        // running is also a no-op.
        if (DisabledUntilRestart)
            return Task.CompletedTask;
        if (_loop is not null && !_loop.IsCompleted)
            return Task.CompletedTask;

        _cts = new CancellationTokenSource();
        // The loop runs on the thread pool. The returned task completes at once and does not
        // reflect any sync result.
        _loop = Task.Run(() => RunAsync(_cts.Token));
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        if (_cts is null)
            return;

        // Cancelling wakes the loop out of Task.Delay, which throws OperationCanceledException out
        // of RunAsync. Awaiting the loop here absorbs that exception before the token source is
        // disposed.
        _cts.Cancel();
        try
        {
            if (_loop is not null)
                await _loop;
        }
        catch (OperationCanceledException ex)
        {
            QuietLog.Ignored(ex);
        }

        _cts.Dispose();
        _cts = null;
        _loop = null;
    }

    public async Task SyncNowAsync(CancellationToken cancellationToken = default)
    {
        var relay = _host.Settings.CloudRelay;
        var deviceId = relay.DeviceId.Trim();
        var deviceToken = CloudRelayCredentialService.GetDeviceToken(relay);
        // Without both a device id and a token the call returns without sending anything, and the
        // loop then treats the attempt as a success.
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(deviceToken))
            return;

        // Builds one snapshot per repository server. The game name falls back to the raw GameId
        // when no profile matches, status is the lower-cased enum name, and player counts are
        // placeholders: "?" while running, "0/?" otherwise.
        var request = new CloudServerSyncRequest
        {
            Servers = _host.Repository.Servers.Select(server =>
            {
                // CPU and RAM are sampled from the server's process when one is tracked. For
                // example, 12.34 percent is formatted as "12.3%".
                var metrics = ProcessMetricsSampler.Shared.Sample(_host.Processes.TryGetProcess(server.Id));
                return new CloudServerSnapshot
                {
                    ServerId = server.Id,
                    Name = server.Name,
                    GameId = server.GameId,
                    Game = _host.Profiles.Get(server.GameId)?.DisplayName ?? server.GameId,
                    Status = server.Status.ToString().ToLowerInvariant(),
                    Players = server.Status == ServerStatus.Running ? "?" : "0/?",
                    Cpu = $"{metrics.CpuPercent:0.0}%",
                    Ram = $"{metrics.RamGb:0.0} GB",
                    Network = string.Empty
                };
            }).ToList()
        };

        // The device id is escaped so characters such as '/' cannot change the route.
        using var message = new HttpRequestMessage(
            HttpMethod.Post,
            "https://api.relay.example/api/devices/" + Uri.EscapeDataString(deviceId) + "/servers/sync");
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        message.Headers.TryAddWithoutValidation("X-Elsatia-Device-Id", deviceId);
        message.Content = JsonContent.Create(request);
        DeviceProofService.ApplyProofHeaders(message, relay);

        using var response = await Http.SendAsync(message, cancellationToken);
        // A non-success response must throw for RunAsync to count a failure. OnFailure counts a
        // 404 only when the exception is an HttpRequestException whose StatusCode is NotFound.
        response.EnsureSuccessStatusCodeWithStatus();
    }

    private async Task RunAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            TimeSpan delay;
            try
            {
                await SyncNowAsync(token);
                delay = OnSuccess();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only cancellation by the loop's own token ends the loop. Any other
                // OperationCanceledException is handled as an ordinary failure below.
                break;
            }
            catch (Exception ex)
            {
                delay = OnFailure(ex);
            }

            // Checked before waiting, so a disable set by OnFailure ends the loop at once and the
            // MaximumBackoff it returns is never waited on.
            if (DisabledUntilRestart)
                break;

            // Cancellation during this wait throws out of RunAsync instead of reaching the loop
            // condition, and StopAsync catches it.
            await Task.Delay(delay, token);
        }
    }

    private TimeSpan OnSuccess()
    {
        // A recovery event is logged only if at least one attempt had failed. Setting the state to
        // "ok" afterwards lets the next failure log again.
        if (_consecutiveFailures > 0)
        {
            LogStateChange("ok", $"Cloud server sync recovered after {_consecutiveFailures} failed attempt(s).", "Info");
        }
        _consecutiveFailures = 0;
        _consecutiveNotFound = 0;
        _lastLoggedState = "ok";
        return NormalInterval;
    }

    private TimeSpan OnFailure(Exception ex)
    {
        _consecutiveFailures++;
        var statusCode = (ex as HttpRequestException)?.StatusCode;
        // Only a 404 advances this counter and any other failure resets it, so the threshold
        // requires consecutive 404s.
        if (statusCode == HttpStatusCode.NotFound)
        {
            _consecutiveNotFound++;
        }
        else
        {
            _consecutiveNotFound = 0;
        }

        if (_consecutiveNotFound >= NotFoundDisableThreshold)
        {
            DisabledUntilRestart = true;
            LogStateChange($"disabled-404", $"Cloud server sync disabled until next launch: the cloud returned 404 Not Found {_consecutiveNotFound} times in a row (endpoint not available for this device).", "Warning");
            return MaximumBackoff;
        }

        // Doubles the 30-second base for each consecutive failure, with the exponent capped at 10:
        // 1 failure gives 60 s, 2 give 120 s, and 6 give 1920 s, which is clamped to 1800 s (30
        // min).
        var backoff = TimeSpan.FromSeconds(
            Math.Min(
                NormalInterval.TotalSeconds * Math.Pow(2, Math.Min(_consecutiveFailures, 10)),
                MaximumBackoff.TotalSeconds));

        // Groups failures by HTTP status or exception type. Repeated 500s log once as "http-500",
        // while a switch to a different exception type logs again.
        var stateKey = statusCode.HasValue
            ? $"http-{(int)statusCode.Value}"
            : $"error-{ex.GetType().Name}";

        LogStateChange(stateKey,
            $"Cloud server sync failing ({ex.Message}). Retrying with backoff (next attempt in {FormatDelay(backoff)}, max {FormatDelay(MaximumBackoff)}). Further identical failures will not be logged.",
            "Warning");

        return backoff;
    }

    private void LogStateChange(string stateKey, string message, string level)
    {
        if (string.Equals(_lastLoggedState, stateKey, StringComparison.Ordinal))
        {
            return;
        }
        _lastLoggedState = stateKey;
        try
        {
            _host.Events.Add("system", "Cloud Server Sync", message, level);
        }
        catch
        {
            // Event log unavailable; do not let logging errors propagate.
        }
    }

    /// <summary>
    /// Shows whole minutes from one minute upward and seconds below that: 120 s gives "2 min" and
    /// 45 s gives "45s".
    /// </summary>
    private static string FormatDelay(TimeSpan delay)
        => delay.TotalMinutes >= 1 ? $"{delay.TotalMinutes:0} min" : $"{delay.TotalSeconds:0}s";

    public async ValueTask DisposeAsync() => await StopAsync();
}
