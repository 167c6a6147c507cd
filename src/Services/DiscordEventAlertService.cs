/*
 * Turns selected server log events and polled player counts into Discord webhook embeds. Events
 * arrive through the host's EventAdded subscription or the player timer. They are classified by
 * TryClassify and filtered by the settings and per-kind toggles. They are then deduplicated twice:
 * first by a 60-second cooldown in this process, then by a claim file shared between processes
 * under a named mutex. Survivors go into a bounded channel. One background worker drains the
 * channel and posts each alert to every configured webhook through SendWithRetryAsync, which
 * serialises all posts behind one semaphore and spaces them per webhook. Failed deliveries are
 * logged as "Discord Alerts" events, which the subscription ignores, and Dispose drains the queue
 * briefly before cancelling.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Channels;
using ValnoVik.Models;
using Timer = System.Threading.Timer;

namespace ValnoVik.Services;

/// <summary>
/// Posts a chosen set of native server events to Discord webhooks, batched into a single
/// per-event Discord message with an embed (fields Server / Event / Host), coloured by
/// severity. Behaviour (started / stopped / crash) reuses the existing live event bus; the other
/// kinds (scheduled task run / failure, update applied, restart, wipe, player thresholds) are
/// classified from their own event types or polled here.
///
/// Delivery: events are deduped (per key, short window), serialised through one background
/// channel so a single writer never spams the webhook, retried on 429/5xx with the
/// Discord-provided Retry-After / X-RateLimit-Reset-After, and each failure is written back into
/// the event log with the webhook masked.
///
/// Cross-process: when several agents/UIs share the data root, a small mutex-protected
/// dedupe/claim file prevents the same event from being sent from every process.
/// </summary>
public sealed class DiscordEventAlertService : IDisposable
{
    /// <summary>
    /// Cap on HTTP attempts per webhook for queued alerts; test sends pass 3 instead.
    /// </summary>
    private const int MaxAttempts = 5;
    /// <summary>
    /// After every post the URL's next allowed time is set this far ahead, so two posts to one
    /// webhook start at least 2 s apart unless a 429 sets a later time.
    /// </summary>
    private static readonly TimeSpan MinSpacingPerWebhook = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Per-process window in which a second alert with the same dedupe key is dropped; e.g. two
    /// crash events for one server 30 s apart produce one embed.
    /// </summary>
    private static readonly TimeSpan CooldownPerServerAndKind = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Claims older than this are pruned from the shared file on every claim, so a key can be
    /// claimed again 90 s after its last claim.
    /// </summary>
    private static readonly TimeSpan CrossProcessDedupeWindow = TimeSpan.FromSeconds(90);
    /// <summary>
    /// The Local\ prefix scopes the named mutex to the current Windows session, so only processes
    /// in that session contend for it.
    /// </summary>
    private const string DedupeMutexName = "Local\\ValnoVik.DiscordDedupe.v1";

    /// <summary>
    /// One static client shared by all instances; its 20 s timeout surfaces as an exception that
    /// the retry loop treats as a transient failure.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly AppHost _host;
    /// <summary>
    /// Holds at most 200 pending alerts; when full the oldest is discarded, so writes never block
    /// and TryWrite fails only once the channel is completed. WorkerAsync is the only reader.
    /// </summary>
    private readonly Channel<PendingAlert> _queue = Channel.CreateBounded<PendingAlert>(new BoundedChannelOptions(200)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true
    });
    /// <summary>
    /// Earliest time the next post to each exact webhook URL may start; written after each post and
    /// on 429, read before each attempt.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _nextAllowedByWebhook = new(StringComparer.Ordinal);
    /// <summary>
    /// Dedupe key to the end of its cooldown; entries are overwritten, never removed.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _cooldowns = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last observed above/below state per server id, so only the upward crossing raises an alert.
    /// </summary>
    private readonly Dictionary<string, bool> _aboveThreshold = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _dedupePath;
    /// <summary>
    /// Guards the three dictionaries and the settings cache, which the event handler, the timer and
    /// the worker all touch.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Allows one HTTP post at a time across all webhooks, queued alerts and test sends alike.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// Cancelled last in Dispose; ends the worker's read loop, pending retries and player queries.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private Task? _worker;
    private Timer? _playerTimer;
    /// <summary>
    /// Set to 1 while a player check runs, so a tick that fires during a slow check returns at
    /// once.
    /// </summary>
    private int _playerBusy;
    /// <summary>
    /// Settings snapshot and its fetch time; null forces a fresh fetch.
    /// </summary>
    private AlertSettings? _cachedSettings;
    private DateTimeOffset _cachedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Set by the first Start call via Interlocked so later calls neither subscribe again nor spawn
    /// a second worker.
    /// </summary>
    private int _started;
    /// <summary>
    /// Set once by Dispose; the event handler and player check test it so nothing new starts
    /// afterwards.
    /// </summary>
    private int _disposed;

    public DiscordEventAlertService(AppHost host)
    {
        // Only records the host and the claim-file path; nothing runs until Start.
        _host = host;
        _dedupePath = Path.Combine(host.Paths.DataRoot, "discord-event-dedupe.json");
    }

    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }
        // Events raised before this subscription are never seen; anything enqueued before the
        // worker runs waits in the channel.
        _host.Events.EventAdded += OnEventAdded;
        _worker = Task.Run(WorkerAsync);
    }

    public void StartPlayerWatch()
    {
        // First check 45 s after this call, then every 2 minutes; the returned task is discarded,
        // so CheckPlayerThresholdsAsync handles its own exceptions and overlap.
        _playerTimer ??= new Timer(_ => _ = CheckPlayerThresholdsAsync(), null, TimeSpan.FromSeconds(45), TimeSpan.FromMinutes(2));
    }

    public void InvalidateSettings()
    {
        lock (_sync)
        {
            // Forces the next GetSettings call to fetch from the alert store instead of reusing a
            // snapshot up to 10 s old.
            _cachedSettings = null;
        }
    }

    private AlertSettings GetSettings()
    {
        lock (_sync)
        {
            // A snapshot is reused for up to 10 s so a burst of events does not read settings each
            // time.
            if (_cachedSettings is not null && DateTimeOffset.UtcNow - _cachedAt < TimeSpan.FromSeconds(10))
            {
                return _cachedSettings;
            }
        }
        // The fetch runs outside the lock so a slow read does not block other users of _sync; two
        // callers racing here may both fetch, and the later snapshot stays cached.
        var settings = _host.Alerts.GetSettings();
        lock (_sync)
        {
            _cachedSettings = settings;
            _cachedAt = DateTimeOffset.UtcNow;
        }
        return settings;
    }

    /// <summary>Primary webhook plus additional webhooks, normalised to valid Discord URLs.</summary>
    public static List<string> GetWebhooks(AlertSettings settings)
    {
        // Primary URL first, then the extras; the list then goes through the shared normaliser and
        // only entries the Discord URL check accepts are kept, so an empty result means nothing is
        // sent.
        var urls = new List<string>();
        if (!string.IsNullOrWhiteSpace(settings.DiscordWebhookUrl))
        {
            urls.Add(settings.DiscordWebhookUrl.Trim());
        }
        // A null extra list counts as empty.
        urls.AddRange(settings.DiscordAdditionalWebhookUrls ?? []);
        return AlertNotificationService.NormalizeWebhookList(urls)
            .Where(AlertNotificationService.IsValidDiscordWebhookUrl)
            .ToList();
    }

    /// <summary>
    /// Maps each kind to its toggle; Test and any unlisted kind are always enabled.
    /// </summary>
    private static bool IsKindEnabled(AlertSettings s, DiscordEventKind kind) => kind switch
    {
        DiscordEventKind.Crash => s.DiscordNotifyCrash,
        DiscordEventKind.UnexpectedStop => s.DiscordNotifyUnexpectedStop,
        DiscordEventKind.Restart => s.DiscordNotifyRestart,
        DiscordEventKind.ScheduledTaskRun => s.DiscordNotifyScheduledTaskRun,
        DiscordEventKind.ScheduledTaskFailed => s.DiscordNotifyScheduledTaskFail,
        DiscordEventKind.UpdateApplied => s.DiscordNotifyUpdateApplied,
        DiscordEventKind.PlayerThreshold => s.DiscordNotifyPlayerThreshold,
        DiscordEventKind.Started or DiscordEventKind.Stopped => s.DiscordNotifyStartStop,
        DiscordEventKind.Wipe => s.DiscordNotifyWipe,
        _ => true
    };

    private void OnEventAdded(object? sender, ServerEvent ev)
    {
        // The whole handler is wrapped so no exception from settings, file or channel work reaches
        // the code that raised the event.
        try
        {
            // "Discord Alerts" events are the delivery-failure notes WorkerAsync writes, so
            // skipping them keeps a failing webhook from raising alerts about itself.
            if (Volatile.Read(ref _disposed) != 0 || ev.Type.Equals("Discord Alerts", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (!TryClassify(ev, out var kind, out var title))
            {
                return;
            }
            // Crashes and unexpected stops are only reported by the process running automation.
            if (kind is DiscordEventKind.Crash or DiscordEventKind.UnexpectedStop && !_host.AutomationActive)
            {
                return;
            }

            // The event type is passed along as the alert's source.
            Enqueue(kind, ev.ServerId, title, ev.Message, ev.Type);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Classifies the native behaviour events into Discord alert kinds (crash, unexpected stop,
    /// started, stopped, wipe, restart, scheduled task run / failure, update applied).
    /// </summary>
    public static bool TryClassify(ServerEvent ev, out DiscordEventKind kind, out string title)
    {
        // Defaults when no rule matches; callers use the outputs only when the method returns
        // true.
        kind = DiscordEventKind.Test;
        title = "";
        var type = ev.Type ?? "";
        var message = ev.Message ?? "";
        // Error and Critical severities separate crashes from ordinary starts and task failures
        // from successful runs.
        var error = ev.Severity.Equals("Error", StringComparison.OrdinalIgnoreCase) ||
                    ev.Severity.Equals("Critical", StringComparison.OrdinalIgnoreCase);

        if (type.Equals("Process", StringComparison.OrdinalIgnoreCase))
        {
            // Only error-severity exits count here: "Server exited with code 1." at Error becomes
            // Crash, "Server exited with code 0." at Error becomes UnexpectedStop. A non-error
            // exit message matches none of the later Process checks and is ignored.
            if (message.StartsWith("Server exited with code", StringComparison.OrdinalIgnoreCase) && error)
            {
                var graceful = message.StartsWith("Server exited with code 0.", StringComparison.OrdinalIgnoreCase);
                kind = graceful ? DiscordEventKind.UnexpectedStop : DiscordEventKind.Crash;
                title = graceful ? "Server stopped unexpectedly" : "Server crashed";
                return true;
            }
            if (message.StartsWith("Server exited while unmonitored", StringComparison.OrdinalIgnoreCase))
            {
                kind = DiscordEventKind.UnexpectedStop;
                title = "Server stopped unexpectedly";
                return true;
            }
            // A "Server started" message at error severity is not reported.
            if (message.StartsWith("Server started", StringComparison.OrdinalIgnoreCase) && !error)
            {
                kind = DiscordEventKind.Started;
                title = "Server started";
                return true;
            }
            // Exact match including the trailing period, unlike the prefix checks above.
            if (message.Equals("Server stopped.", StringComparison.OrdinalIgnoreCase))
            {
                kind = DiscordEventKind.Stopped;
                title = "Server stopped";
                return true;
            }
            // Process events never fall through to the other type checks.
            return false;
        }

        // The word must stand alone, with a space on each side. Among matching messages, "failed"
        // anywhere in the text wins the title over "completed", which wins over "started".
        if (type.Equals("GameTools", StringComparison.OrdinalIgnoreCase) &&
            message.Contains(" wipe ", StringComparison.OrdinalIgnoreCase))
        {
            if (message.Contains("wipe completed", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("wipe failed", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("wipe started", StringComparison.OrdinalIgnoreCase))
            {
                kind = DiscordEventKind.Wipe;
                title = message.Contains("failed", StringComparison.OrdinalIgnoreCase) ? "Map wipe failed"
                    : message.Contains("completed", StringComparison.OrdinalIgnoreCase) ? "Map wipe completed"
                    : "Map wipe started";
                return true;
            }
        }

        if (type.Equals("Restart", StringComparison.OrdinalIgnoreCase) &&
            message.Contains("completed", StringComparison.OrdinalIgnoreCase))
        {
            kind = DiscordEventKind.Restart;
            title = "Server restarted";
            return true;
        }

        // The crash watchdog announces its own automatic restarts.
        if (type.Equals("CrashWatchdog", StringComparison.OrdinalIgnoreCase) &&
            message.Contains("Attempting automatic restart", StringComparison.OrdinalIgnoreCase))
        {
            kind = DiscordEventKind.Restart;
            title = "Automatic crash restart";
            return true;
        }

        if (type.Equals("ScheduledTask", StringComparison.OrdinalIgnoreCase) ||
            type.Equals("Schedule", StringComparison.OrdinalIgnoreCase))
        {
            // Any error or critical scheduled event is a failure regardless of its text; non-error
            // ones need "completed" to count as a run.
            if (error)
            {
                kind = DiscordEventKind.ScheduledTaskFailed;
                title = "Scheduled task failed";
                return true;
            }
            if (message.Contains("completed", StringComparison.OrdinalIgnoreCase))
            {
                kind = DiscordEventKind.ScheduledTaskRun;
                title = "Scheduled task ran";
                return true;
            }
            return false;
        }

        // A new game version installed.
        if (type.Equals("Update", StringComparison.OrdinalIgnoreCase) &&
            message.Contains("update applied", StringComparison.OrdinalIgnoreCase))
        {
            kind = DiscordEventKind.UpdateApplied;
            title = "Server update applied";
            return true;
        }

        // Workshop mods actually refreshed on server start ("Workshop update on start: N/N ...").
        if (type.Equals("Workshop", StringComparison.OrdinalIgnoreCase) &&
            message.StartsWith("Workshop update on start:", StringComparison.OrdinalIgnoreCase) &&
            !message.StartsWith("Workshop update on start: 0/", StringComparison.OrdinalIgnoreCase))
        {
            // Game and mod updates share the UpdateApplied toggle and colour; only the title
            // differs, and a count beginning "0/" was excluded above.
            kind = DiscordEventKind.UpdateApplied;
            title = "Workshop mods updated";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Filtering order is settings and kind toggle, webhook presence, local cooldown, cross-process
    /// claim, then the channel.
    /// </summary>
    private void Enqueue(DiscordEventKind kind, string serverId, string title, string message, string source)
    {
        var settings = GetSettings();
        if (!settings.Enabled || !settings.DiscordEventAlertsEnabled || !IsKindEnabled(settings, kind))
        {
            return;
        }
        // With no usable webhook the alert is dropped before it can take a cooldown or a shared
        // claim.
        if (GetWebhooks(settings).Count == 0)
        {
            return;
        }

        // Kind and server form the key, plus the message for player thresholds and wipes; e.g.
        // "Crash|srv1|" collapses all crashes of srv1 in the window, while wipe started and wipe
        // completed differ in message and both pass.
        var dedupeKey = $"{kind}|{serverId}|{(kind is DiscordEventKind.PlayerThreshold or DiscordEventKind.Wipe ? message : "")}";
        lock (_sync)
        {
            var now = DateTimeOffset.UtcNow;
            if (_cooldowns.TryGetValue(dedupeKey, out var next) && next > now)
            {
                return;
            }
            // The cooldown is recorded before the cross-process claim, so a key refused by the
            // claim file is also held back locally for the full 60 s.
            _cooldowns[dedupeKey] = now + CooldownPerServerAndKind;
        }

        if (!TryClaimCrossProcess(dedupeKey))
        {
            return;
        }

        // With DropOldest this write never blocks; it returns false only after Dispose has
        // completed the writer, and the result is ignored.
        _queue.Writer.TryWrite(new PendingAlert(kind, serverId, title, message, source, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Claims the key across all processes. Returns false when another process already claimed it
    /// within the window (so only one process posts the embed for this event).
    /// </summary>
    private bool TryClaimCrossProcess(string key)
    {
        // Tracks ownership so the finally block releases only a mutex this call actually holds.
        Mutex? mutex = null;
        var locked = false;
        try
        {
            // Opens or creates the shared named mutex unowned; ownership comes only from WaitOne.
            mutex = new Mutex(false, DedupeMutexName);
            try
            {
                locked = mutex.WaitOne(TimeSpan.FromSeconds(2));
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this thread, so it counts as locked and
                // is released in finally; a half-written file is handled by the parse fallback
                // below.
                locked = true;
            }
            if (!locked)
            {
                // Could not get the lock quickly: fail open rather than dropping the alert.
                return true;
            }

            var dedupe = new Dictionary<string, DateTime>();
            // A missing, empty or unparsable file starts a fresh claim map.
            if (File.Exists(_dedupePath))
            {
                try
                {
                    dedupe = JsonSerializer.Deserialize<Dictionary<string, DateTime>>(File.ReadAllText(_dedupePath))
                             ?? new Dictionary<string, DateTime>();
                }
                catch
                {
                    dedupe = new Dictionary<string, DateTime>();
                }
            }
            var now = DateTime.UtcNow;
            // ToList snapshots the stale keys first, since removing from a dictionary while
            // enumerating it throws; e.g. a key claimed 100 s ago is removed and may be claimed
            // again now.
            foreach (var stale in dedupe.Where(p => now - p.Value > CrossProcessDedupeWindow).Select(p => p.Key).ToList())
            {
                dedupe.Remove(stale);
            }
            // A live claim by any process, this one included, refuses the alert.
            if (dedupe.ContainsKey(key))
            {
                return false;
            }
            // The whole map is rewritten with this claim's UTC time while the mutex is still held,
            // so no other process reads a partial update.
            dedupe[key] = now;
            File.WriteAllText(_dedupePath, JsonSerializer.Serialize(dedupe));
            return true;
        }
        catch
        {
            // On dedupe-file trouble, prefer delivering over dropping.
            return true;
        }
        finally
        {
            if (locked)
            {
                try
                {
                    mutex!.ReleaseMutex();
                }
                catch
                {
                }
            }
            // Disposing closes only this handle; the named mutex lives on while other processes
            // hold handles.
            mutex?.Dispose();
        }
    }

    private async Task WorkerAsync()
    {
        try
        {
            // Runs until Dispose completes the channel and it is drained, or until cancellation.
            await foreach (var alert in _queue.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
            {
                // Settings and webhooks are read at send time, so a webhook removed after
                // enqueueing no longer receives the alert.
                var settings = GetSettings();
                var payload = BuildPayload(alert, settings);
                foreach (var url in GetWebhooks(settings))
                {
                    // Webhooks are served one after another; a long retry on one delays the rest
                    // and every later alert.
                    var (ok, error) = await SendWithRetryAsync(url, payload, MaxAttempts, _cts.Token).ConfigureAwait(false);
                    if (!ok)
                    {
                        // Written back into the event log so a delivery outage is visible; the
                        // webhook is masked.
                        _host.Events.Add("system", "Discord Alerts",
                            $"Discord alert '{alert.Title}' to {MaskWebhook(url)} failed: {error}", "Warning");
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // The fallback log call is guarded too so a failing event log cannot fault the worker
            // task.
            try
            {
                _host.Events.Add("system", "Discord Alerts", "Discord alert worker stopped: " + ex.Message, "Warning");
            }
            catch
            {
            }
        }
    }

    /// <summary>One-off send of a test embed to the given webhooks (not queued, not deduped).</summary>
    public async Task<IReadOnlyList<DiscordWebhookTestResult>> SendTestAsync(AlertSettings settings, CancellationToken cancellationToken = default)
    {
        var results = new List<DiscordWebhookTestResult>();
        // Uses the settings passed in rather than the cache and ignores the enabled and per-kind
        // toggles, so unsaved settings can be tried.
        var urls = GetWebhooks(settings);
        if (urls.Count == 0)
        {
            return results;
        }
        var alert = new PendingAlert(DiscordEventKind.Test, "system", "Test alert",
            "Discord event alerts are working. You will receive crash, restart, scheduled task, update and player alerts here based on your toggles.",
            "Test", DateTimeOffset.UtcNow);
        var payload = BuildPayload(alert, settings);
        foreach (var url in urls)
        {
            // Three attempts keep a test response short, yet the send still waits on the shared
            // gate and per-webhook spacing.
            var (ok, error) = await SendWithRetryAsync(url, payload, 3, cancellationToken).ConfigureAwait(false);
            results.Add(new DiscordWebhookTestResult(MaskWebhook(url), ok, error));
        }
        return results;
    }

    /// <summary>
    /// Sends one embed, honouring Discord rate limits: a fixed <= 2s spacing per webhook, a
    /// global serialised gate, Retry-After / X-RateLimit-Reset-After on 429, and exponential
    /// backoff with jitter for 5xx / transient network errors.
    /// </summary>
    private async Task<(bool ok, string error)> SendWithRetryAsync(string url, object payload, int maxAttempts, CancellationToken cancellationToken)
    {
        // Returned unchanged only when maxAttempts is below 1 and the loop never runs.
        string lastError = "no attempt";
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            // The gate is held through the spacing wait and the post, so a delayed webhook holds
            // up posts to all others.
            await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                DateTimeOffset nextAllowed;
                lock (_sync)
                {
                    // A URL with no entry has no spacing yet and posts immediately.
                    nextAllowed = _nextAllowedByWebhook.TryGetValue(url, out var when) ? when : DateTimeOffset.MinValue;
                }
                var wait = nextAllowed - DateTimeOffset.UtcNow;
                if (wait > TimeSpan.Zero)
                {
                    await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
                }

                using var response = await Http.PostAsJsonAsync(url, payload, cancellationToken).ConfigureAwait(false);
                lock (_sync)
                {
                    // Set before the status check so even failed posts push the next one 2 s out.
                    _nextAllowedByWebhook[url] = DateTimeOffset.UtcNow + MinSpacingPerWebhook;
                }

                if (response.IsSuccessStatusCode)
                {
                    return (true, "");
                }

                if (response.StatusCode == (HttpStatusCode)429)
                {
                    // This delay replaces the 2 s spacing, and continue skips the exponential
                    // backoff, so the next attempt waits only for this time.
                    var retryAfter = await ReadRetryAfterAsync(response, cancellationToken).ConfigureAwait(false);
                    lock (_sync)
                    {
                        _nextAllowedByWebhook[url] = DateTimeOffset.UtcNow + retryAfter;
                    }
                    lastError = $"rate limited (retry in {retryAfter.TotalSeconds:0}s)";
                    // Give up once the attempts are used; the respected wait is capped when it is read.
                    if (attempt >= maxAttempts)
                    {
                        return (false, lastError);
                    }
                    continue;
                }

                // A 404 from a deleted webhook returns at once below; 5xx and other codes outside
                // 400-499 fall through to the backoff and are retried.
                lastError = $"HTTP {(int)response.StatusCode}";
                // Client errors other than 429 are not retryable (bad/deleted webhook).
                if ((int)response.StatusCode is >= 400 and < 500)
                {
                    return (false, lastError);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only caller cancellation ends the loop here; a client timeout also throws a
                // cancellation exception, but with this token uncancelled it reaches the general
                // catch and is retried.
                return (false, "cancelled");
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
            }
            finally
            {
                // Released before the backoff delay so other sends can proceed while this one
                // waits.
                _sendGate.Release();
            }

            if (attempt < maxAttempts)
            {
                // Reached after 5xx or exceptions; cancellation during this delay throws out of
                // the method rather than returning a result.
                await Task.Delay(Backoff(attempt), cancellationToken).ConfigureAwait(false);
            }
        }
        return (false, lastError);
    }

    private static TimeSpan Backoff(int attempt)
    {
        // Attempt 1 waits 2 s, 2 waits 4 s, 3 waits 8 s and 4 or later 16 s, each plus 0-499 ms of
        // random jitter.
        var seconds = Math.Pow(2, Math.Clamp(attempt, 1, 4));
        return TimeSpan.FromSeconds(seconds) + TimeSpan.FromMilliseconds(Random.Shared.Next(0, 500));
    }

    private static async Task<TimeSpan> ReadRetryAfterAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Sources are tried in order: JSON body retry_after, Retry-After header, then
        // X-RateLimit-Reset-After; the first positive value wins.
        double seconds = 0;
        try
        {
            // An empty or non-JSON body throws here, which is swallowed so the headers are still
            // tried.
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("retry_after", out var ra) && ra.TryGetDouble(out var r))
            {
                seconds = r;
            }
        }
        catch
        {
        }
        if (seconds <= 0)
        {
            // Only the delta form of Retry-After is used; the date form yields null and falls
            // through.
            seconds = response.Headers.RetryAfter?.Delta?.TotalSeconds ?? 0;
        }
        if (seconds <= 0 && response.Headers.TryGetValues("X-RateLimit-Reset-After", out var vals) &&
            double.TryParse(vals.FirstOrDefault(), NumberStyles.Float, CultureInfo.InvariantCulture, out var reset))
        {
            seconds = reset;
        }
        // No positive value gives 5 s; otherwise 0.25 s is added and the result clamped to 0.5-300
        // s, e.g. retry_after 1.2 gives 1.45 s, 0.1 gives 0.5 s, 900 gives 300 s.
        return TimeSpan.FromSeconds(Math.Clamp(seconds <= 0 ? 5 : seconds + 0.25, 0.5, 300));
    }

    private object BuildPayload(PendingAlert alert, AlertSettings settings)
    {
        // The "system" id skips the repository lookup; with no server found the raw id is shown
        // instead, or "-" for the test alert.
        var server = string.Equals(alert.ServerId, "system", StringComparison.OrdinalIgnoreCase) ? null : _host.Repository?.GetServer(alert.ServerId);
        var serverName = server?.Name ?? (alert.Kind == DiscordEventKind.Test ? "-" : alert.ServerId);
        // ToString(3) gives major.minor.build; with no version the footer carries an empty
        // version.
        var version = typeof(DiscordEventAlertService).Assembly.GetName().Version?.ToString(3) ?? "";
        var role = _host.IsBackgroundAgent ? "background agent" : "desktop";

        // Three inline fields always; a fourth Game field only when the server is known and has a
        // game id.
        var fields = new List<object>
        {
            new { name = "Server", value = Truncate(serverName, 256), inline = true },
            new { name = "Event", value = alert.Kind.ToString(), inline = true },
            new { name = "Host", value = Truncate(Environment.MachineName, 256), inline = true }
        };
        if (server is not null && !string.IsNullOrWhiteSpace(server.GameId))
        {
            fields.Add(new { name = "Game", value = Truncate(server.GameId, 256), inline = true });
        }

        // The empty mention-parse list stops Discord from resolving @everyone, role or user
        // mentions in the text.
        return new
        {
            username = "ValnoVik",
            allowed_mentions = new { parse = Array.Empty<string>() },
            embeds = new[]
            {
                new
                {
                    // E.g. "Server crashed: Alpha", cut to 256 characters; the description is cut
                    // to 2000.
                    title = Truncate(alert.Title + ": " + serverName, 256),
                    description = Truncate(alert.Message, 2000),
                    color = ColorFor(alert.Kind),
                    timestamp = alert.CreatedUtc.ToString("o", CultureInfo.InvariantCulture),
                    fields,
                    footer = new { text = "ValnoVik " + version + " - " + role }
                }
            }
        };
    }

    /// <summary>
    /// Colour by severity; Test and unlisted kinds get the slate default.
    /// </summary>
    private static int ColorFor(DiscordEventKind kind) => kind switch
    {
        DiscordEventKind.Crash => 0xEF4444, // red
        DiscordEventKind.ScheduledTaskFailed => 0xEF4444,
        DiscordEventKind.UnexpectedStop => 0xF59E0B, // amber
        DiscordEventKind.Restart => 0x38BDF8, // blue
        DiscordEventKind.UpdateApplied => 0x8B5CF6, // purple
        DiscordEventKind.PlayerThreshold => 0x22C55E, // green
        DiscordEventKind.ScheduledTaskRun => 0x22C55E,
        DiscordEventKind.Started => 0x22C55E,
        DiscordEventKind.Stopped => 0x94A3B8, // grey
        DiscordEventKind.Wipe => 0xF97316, // orange
        _ => 0x64748B
    };

    private static string Truncate(string value, int max)
    {
        // Null, empty or whitespace becomes "-", so embed values are never blank.
        var text = string.IsNullOrWhiteSpace(value) ? "-" : value;
        // Over-long text keeps max-3 characters plus "...", exactly max in total; e.g. 300
        // characters at max 256 keep 253 plus the dots.
        return text.Length <= max ? text : text[..(max - 3)] + "...";
    }

    public static string MaskWebhook(string url)
    {
        // https://discord.com/api/webhooks/<id>/<token> -> discord.com/webhooks/1234...abcd/****
        try
        {
            var uri = new Uri(url);
            var parts = uri.AbsolutePath.Trim('/').Split('/');
            // In a path of api/webhooks/id/token the id is the third segment; the token never
            // appears in the result.
            var id = parts.Length >= 3 ? parts[2] : "?";
            // Ids longer than 8 characters keep their first and last 4; shorter ones are shown
            // whole.
            var shortId = id.Length > 8 ? id[..4] + "..." + id[^4..] : id;
            return $"{uri.Host}/webhooks/{shortId}/****";
        }
        catch
        {
            // URLs the Uri constructor rejects come out as a fixed placeholder.
            return "(invalid webhook)";
        }
    }

    private async Task CheckPlayerThresholdsAsync()
    {
        // Skips when disposed, when this process is not running automation, or while a previous
        // tick still runs; Exchange takes the busy flag atomically.
        if (Volatile.Read(ref _disposed) != 0 || !_host.AutomationActive || Interlocked.Exchange(ref _playerBusy, 1) != 0)
        {
            return;
        }
        try
        {
            var settings = GetSettings();
            // A threshold of 0 or less turns the check off.
            if (!settings.Enabled || !settings.DiscordEventAlertsEnabled || !settings.DiscordNotifyPlayerThreshold || settings.DiscordPlayerThreshold <= 0)
            {
                return;
            }
            var query = new SteamServerQueryService();
            // Iterates a copy of the server list taken before the awaited queries.
            foreach (var server in _host.Repository.Servers.ToList())
            {
                if (_cts.IsCancellationRequested)
                {
                    return;
                }
                if (!_host.Processes.IsRunning(server.Id))
                {
                    // A stopped server forgets its state, so crossing the threshold after its next
                    // start alerts again.
                    lock (_sync)
                    {
                        _aboveThreshold.Remove(server.Id);
                    }
                    continue;
                }
                string playerText;
                try
                {
                    // Each query gets its own 10 s limit, linked to the service token so Dispose
                    // also cancels it.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    playerText = await query.GetPlayerTextAsync(server, timeout.Token).ConfigureAwait(false);
                }
                catch
                {
                    // A failed or timed-out query skips the server and leaves its previous state.
                    continue;
                }
                // The count is the part before the first slash, e.g. "12/50" gives 12; text whose
                // first part is not an integer is skipped.
                var readParts = (playerText ?? "").Split('/');
                if (readParts.Length < 1 || !int.TryParse(readParts[0].Trim(), out var players))
                {
                    continue;
                }
                var above = players >= settings.DiscordPlayerThreshold;
                bool wasAbove;
                lock (_sync)
                {
                    wasAbove = _aboveThreshold.TryGetValue(server.Id, out var w) && w;
                    _aboveThreshold[server.Id] = above;
                }
                // Edge-triggered: with threshold 10, polls of 12, 14, 8 and 11 alert on 12 and on
                // 11 only.
                if (above && !wasAbove)
                {
                    // The message carries the count and is part of this kind's dedupe key, so a
                    // different count is not held back by an earlier alert's cooldown.
                    Enqueue(DiscordEventKind.PlayerThreshold, server.Id, "Player threshold reached",
                        $"{players} player(s) online ({playerText}); threshold is {settings.DiscordPlayerThreshold}.", "Players");
                }
            }
        }
        catch
        {
        }
        finally
        {
            // Cleared in finally so an early return or exception never leaves later ticks skipped.
            Interlocked.Exchange(ref _playerBusy, 0);
        }
    }

    public void Dispose()
    {
        // Only the first call tears down.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        try
        {
            _host.Events.EventAdded -= OnEventAdded;
        }
        catch
        {
        }
        // Stops further ticks; a check already running stops at its next server once _cts is
        // cancelled below.
        _playerTimer?.Dispose();
        // Completing the writer lets the worker finish alerts already queued and leave its loop;
        // later TryWrite calls fail.
        _queue.Writer.TryComplete();
        try
        {
            // Up to 5 s for that drain; sends still running afterwards are cut off by the
            // cancellation that follows.
            _worker?.Wait(TimeSpan.FromSeconds(5));
        }
        catch
        {
        }
        _cts.Cancel();
    }

    /// <summary>
    /// An alert waiting in the channel; CreatedUtc becomes the embed timestamp.
    /// </summary>
    private sealed record PendingAlert(DiscordEventKind Kind, string ServerId, string Title, string Message, string Source, DateTimeOffset CreatedUtc);
}
