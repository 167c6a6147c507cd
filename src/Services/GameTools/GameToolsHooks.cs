/*
 * Installs the game-tool hooks on a host's process manager: pre-start config sync chained after
 * any existing hook, a save command before stop, and a handler for server output lines. It also
 * starts a one-minute timer that runs scheduled jobs. Register must run first, because every hook
 * reads the static _host it stores, and most of them do nothing while it is null. Per-step
 * failures are caught and written to the host's event log, so one failing engine rarely blocks a
 * lifecycle step. The exceptions are the blood-moon postponement and other
 * InvalidOperationExceptions raised during that check. A temp-folder file lock makes only one
 * process run the scheduled jobs.
 */
using System.Collections.Concurrent;
using ValnoVik.Models;

namespace ValnoVik.Services.GameTools;

/// <summary>
/// Wires the GameTools engines into the lifecycle once at startup:
/// pre-start setup (INI/config/port sync, save dirs), best-effort save-before-stop and
/// server broadcasts, the blood-moon-safe restart and the restart countdown, and a 1-minute
/// job ticker (Rust wipe, Zomboid mod-update watcher).
/// </summary>
public static class GameToolsHooks
{
    /// <summary>Carries announced minutes from a staged stop to the start (sent as "restart").</summary>
    public const string RestartCountdownKey = "Restart.CountdownMinutes";

    /// <summary>
    /// Set once by Register. The timer callback and output handler read it from other threads.
    /// </summary>
    private static AppHost? _host;
    private static System.Threading.Timer? _timer;

    public static void Register(AppHost host)
    {
        _host = host;

        // Chain our pre-start machinery (INI/config/port sync) after any existing BeforeStart.
        var previous = host.Processes.BeforeStartAsync;
        // The earlier hook runs before the game-tool setup and is awaited, so its config changes
        // are already in place when BeforeStart runs.
        host.Processes.BeforeStartAsync = async (server, ct) =>
        {
            if (previous != null) await previous(server, ct);
            BeforeStart(server);
        };

        // This replaces any existing stop hook rather than chaining it.
        host.Processes.BeforeStopAsync = BeforeStopAsync;
        host.Processes.OutputReceived += OnOutput;

        // The ??= means a second Register does not start a second timer. The first tick fires one
        // minute after registration, and the task it returns is discarded, so TickAsync does its
        // own exception handling.
        _timer ??= new System.Threading.Timer(_ => _ = TickAsync(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    // ---- lifecycle ---------------------------------------------------------

    private static string Password(ServerInstance server)
    {
        // Any failure, or no RCON settings at all, gives an empty password, which the callers
        // below treat as "skip the RCON step".
        try { return server.Rcon is {} r ? PlayerRconService.GetPasswordForTools(r) : string.Empty; }
        catch { return string.Empty; }
    }

    private static void Log(string serverId, string message, string severity = "Info")
    {
        // Logging failures are swallowed so that a broken event log cannot abort a hook.
        try { _host?.Events.Add(serverId, "GameTools", message, severity); } catch { }
    }

    public static void BeforeStart(ServerInstance server)
    {
        var pw = Password(server);
        // Each engine step runs on its own, so a failure logs a warning and the remaining steps
        // still run.
        void Do(string what, Action a)
        {
            try { a(); } catch (Exception ex) { Log(server.Id, $"{what} skipped: {ex.Message}", "Warning"); }
        }
        Do("ARK ini", () => ArkTools.BeforeStart(server));
        Do("Palworld settings", () => PalworldTools.ApplyAll(server, pw));
        Do("Valheim savedir", () =>
        {
            if (ValheimTools.IsValheim(server.GameId) && GameToolSupport.Flag(server, "Valheim.SaveDirInInstall"))
                Directory.CreateDirectory(ValheimTools.SaveDir(server));
        });
        Do("Source rcon cfg", () => SourceGameTools.BeforeStart(server, pw));
        Do("7DTD telnet", () => SevenDaysTools.BeforeStart(server, pw));
        Do("Zomboid RCON", () => ZomboidTools.BeforeStart(server, pw));
        Do("Minecraft RCON", () =>
        {
            // Java RCON is configured only with a password of at least 8 characters. An unset or
            // zero port falls back to 25575.
            if (MinecraftTools.IsJava(server.GameId) && server.Rcon?.Enabled == true && pw.Length >= 8)
                MinecraftTools.EnableJavaRcon(server, server.Rcon.Port > 0 ? server.Rcon.Port : 25575, pw);
        });
    }

    public static async Task BeforeStopAsync(ServerInstance server, CancellationToken ct)
    {
        if (server.Rcon?.Enabled != true || string.IsNullOrWhiteSpace(server.Rcon.SaveCommand)) return;
        var pw = Password(server);
        if (pw.Length == 0) return;
        try
        {
            // The save gets at most 20 seconds, or less if the caller's token fires first, so a
            // hung RCON connection cannot stall the stop.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            var r = await GameProtocolDispatcher.ExecuteAsync(server.Rcon, server.GameId, pw,
                server.Rcon.SaveCommand, cts.Token).ConfigureAwait(false);
            Log(server.Id, r.Success ? $"Saved world before stop ({server.Rcon.SaveCommand})." : $"Save before stop failed: {r.Response}",
                r.Success ? "Info" : "Warning");
            // After a successful save the method waits another 2 seconds, using the caller's
            // token, before the stop goes on.
            if (r.Success) await Task.Delay(2000, ct).ConfigureAwait(false);
        }
        catch (Exception ex) { Log(server.Id, $"Save before stop failed: {ex.Message}", "Warning"); }
    }

    /// <summary>Server broadcast where the game supports it.</summary>
    public static async Task BroadcastAsync(ServerInstance server, string message, CancellationToken ct)
    {
        if (server.Rcon?.Enabled != true || string.IsNullOrWhiteSpace(server.Rcon.BroadcastCommandTemplate)) return;
        var pw = Password(server);
        if (pw.Length == 0) return;
        try
        {
            // Double quotes in the message become single quotes, so the text cannot end a quoted
            // argument in the template early.
            await GameProtocolDispatcher.ExecuteAsync(server.Rcon, server.GameId, pw,
                server.Rcon.BroadcastCommandTemplate.Replace("{message}", message.Replace("\"", "'")), ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) { Log(server.Id, $"Broadcast failed: {ex.Message}", "Warning"); }
    }

    /// <summary>
    /// The restart hook: blood-moon safety, restart countdown, Satisfactory save.
    /// </summary>
    public static async Task BeforeRestartAsync(ServerInstance server, CancellationToken ct)
    {
        // A server that is not running is left alone, which skips the countdown and the save.
        if (_host is null || !_host.Processes.IsRunning(server.Id)) return; // never started → nothing to do

        // ---- Blood-moon safety (7DTD) -----------------------------------
        if (SevenDaysTools.Is7Dtd(server.GameId)
            && GameToolSupport.Flag(server, "7DTD.AvoidBloodMoonRestart", true)
            && server.Rcon?.Enabled == true)
        {
            try
            {
                var time = await GameProtocolDispatcher.ExecuteAsync(server.Rcon, server.GameId,
                    Password(server), "gettime", ct).ConfigureAwait(false);
                if (SevenDaysTools.ParseGameTime(time.Response ?? "") is var t
                    && t.HasValue
                    && SevenDaysTools.IsBloodMoonActive(t.Value.Day, t.Value.Hour, SevenDaysTools.BloodMoonFrequency(server)))
                {
                    // This is the only path that stops the restart. The exception is rethrown to
                    // the caller, while every other failure of the check is logged and the restart
                    // goes on.
                    throw new InvalidOperationException(
                        $"Restart postponed: blood moon in progress (Day {t.Value.Day}, {t.Value.Hour:00}:{t.Value.Minute:00}).");
                }
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception ex)
            {
                Log(server.Id, $"Blood moon check failed, restarting anyway: {ex.Message}", "Warning");
            }
        }

        // ---- Restart countdown ------------------------------------------
        if (int.TryParse(GameToolSupport.Setting(server, RestartCountdownKey), out var minutes) && minutes > 0)
        {
            minutes = Math.Min(minutes, 60);
            // The countdown is capped at 60. With 12 minutes, it announces at 10, waits 5,
            // announces at 5, waits 3, at 2 waits 1, at 1 waits 1, so 10 minutes pass in total.
            foreach (var m in new[] { 60, 30, 15, 10, 5, 2, 1 }.Where(x => x <= minutes))
            {
                await BroadcastAsync(server, $"Server restarting in {m} minute{(m == 1 ? "" : "s")}.", ct).ConfigureAwait(false);
                // Wait until the next announcement point.
                var next = new[] { 30, 15, 10, 5, 2, 1, 0 }.First(x => x < m);
                await Task.Delay(TimeSpan.FromMinutes(m - next), ct).ConfigureAwait(false);
            }
        }

        // ---- Satisfactory save before shutdown --------------------------
        if (SatisfactoryTools.IsSatisfactory(server.GameId) && server.Rcon?.Enabled == true)
        {
            // A failed save is only logged, and the restart still goes ahead.
            try { Log(server.Id, "Saved before restart: " + await SatisfactoryTools.SaveNowAsync(server.Rcon, Password(server), ct).ConfigureAwait(false)); }
            catch (Exception ex) { Log(server.Id, "Satisfactory save before restart failed: " + ex.Message, "Warning"); }
        }
    }

    /// <summary>Pre-update hook: Palworld SaveGames backup.</summary>
    public static void BeforeUpdate(ServerInstance server)
    {
        try
        {
            // BackupSaveGames is called for every server. A null path means nothing was backed up
            // and produces no log entry.
            var path = PalworldTools.BackupSaveGames(server, 10);
            if (path is not null) Log(server.Id, "Palworld SaveGames backed up before update: " + path);
        }
        catch (Exception ex) { Log(server.Id, "Palworld pre-update backup failed: " + ex.Message, "Warning"); }
    }

    // ---- Bedrock ban enforcement -------------------------------------------

    private static void OnOutput(object? sender, string line)
    {
        if (_host is null) return;
        // Line framing: "[ServerId] [source] text".
        if (!line.StartsWith('[')) return;
        var close = line.IndexOf(']');
        if (close < 2) return;
        // For a line "[abc] [out] text" the id is "abc". The check above drops "[]" and any line
        // with no closing bracket.
        var id = line.Substring(1, close - 1);
        var server = _host.Repository.Servers.FirstOrDefault(s => s.Id == id);
        if (server is null || !MinecraftTools.IsBedrock(server.GameId)) return;
        // The ban list is read again for each output line from a Bedrock server.
        var bans = MinecraftTools.GetBedrockBans(server);
        if (bans.Count == 0) return;
        var who = MinecraftTools.MatchBannedJoin(line[(close + 1)..], bans);
        if (who is null) return;
        // The kick runs on the thread pool so the output event is not blocked. Quotes are removed
        // from the name so it stays one quoted argument.
        _ = Task.Run(async () =>
        {
            try
            {
                await _host.Processes.SendCommandAsync(id, $"kick \"{who.Replace("\"", "")}\" You are banned from this server.").ConfigureAwait(false);
                Log(id, $"Bedrock ban enforced: kicked {who}.");
            }
            catch (Exception ex) { Log(id, "Bedrock ban kick failed: " + ex.Message, "Warning"); }
        });
    }

    // ---- Jobs ----------------------------------------------------------

    // Single-process guard shared by every running manager instance.
    private static FileStream? _jobLock;
    /// <summary>
    /// 1 while a tick runs. The exchange in TickAsync makes a tick that overlaps a slow earlier one
    /// return at once.
    /// </summary>
    private static int _ticking;

    /// <summary>
    /// The FileShare.None handle keeps other processes out. Once acquired it is kept in the static
    /// field and not released, so this process keeps the schedule, and every later call returns
    /// true at once.
    /// </summary>
    private static bool OwnsJobLock()
    {
        if (_jobLock is not null) return true;
        try
        {
            _jobLock = new FileStream(Path.Combine(Path.GetTempPath(), "elsatia-gametools-jobs.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException) { return false; }
    }

    private static async Task TickAsync()
    {
        if (_host is null || Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            if (!OwnsJobLock()) return; // another instance owns the schedule
            foreach (var server in _host.Repository.Servers.ToList())
            {
                if (RustTools.IsRust(server.GameId))
                    await RustWipeTickAsync(server, DateTime.UtcNow, CancellationToken.None).ConfigureAwait(false);
            }
            // Zomboid mod-update watcher: every 10 minutes.
            if ((DateTime.UtcNow - _lastZomboidCheckUtc) > TimeSpan.FromMinutes(10))
            {
                // The time is stamped before checking, so a failing check is not retried every
                // minute but waits for the next 10-minute window.
                _lastZomboidCheckUtc = DateTime.UtcNow;
                foreach (var server in _host.Repository.Servers.Where(s => ZomboidTools.IsZomboid(s.GameId)).ToList())
                    await ZomboidModTickAsync(server, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex) { IgnoreTickFailure(ex); }
        finally { Interlocked.Exchange(ref _ticking, 0); }
    }

    private static void IgnoreTickFailure(Exception ex)
    {
        // The tick loop has no server context.
        try { _ = ex; } catch { }
    }

    private static DateTime _lastZomboidCheckUtc = DateTime.MinValue;
    /// <summary>
    /// Keyed by server id joined with the slot's ticks. It records which minute marks were already
    /// broadcast for that slot in this process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, HashSet<int>> RustAnnounced = new();

    public static DateTime? NextRustWipeUtc(ServerInstance server, DateTime nowUtc)
    {
        // A cadence that does not parse, case-insensitively, means no schedule. Bad day or time
        // settings fall back to Thursday 14:00, read in the machine's local time zone.
        if (!Enum.TryParse<RustWipeCadence>(GameToolSupport.Setting(server, "Rust.WipeCadence", "Off"), true, out var cadence))
            return null;
        var day = Enum.TryParse<DayOfWeek>(GameToolSupport.Setting(server, "Rust.WipeDay", "Thursday"), true, out var d) ? d : DayOfWeek.Thursday;
        var time = TimeOnly.TryParse(GameToolSupport.Setting(server, "Rust.WipeTime", "14:00"), out var t) ? t : new TimeOnly(14, 0);
        return RustTools.NextWipeUtc(cadence, nowUtc, day, time, TimeZoneInfo.Local);
    }

    private static async Task RustWipeTickAsync(ServerInstance server, DateTime nowUtc, CancellationToken ct)
    {
        // The lookup is shifted thirty minutes back so that a slot whose time has passed is still
        // returned for any tick within the wipe window after it. Without that, the wipe window
        // below would never see zero or negative minutes.
        var next = NextRustWipeUtc(server, nowUtc.AddMinutes(-30));
        if (next is null) return;
        // Dedupe across managers: skip if a wipe for this slot already ran.
        var last = DateTime.TryParse(GameToolSupport.Setting(server, "Rust.LastWipeUtc"), null,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var lw)
            ? lw : DateTime.MinValue;
        // A recorded wipe up to 5 minutes before the slot, or any time after it, counts as done.
        // RunRustWipeAsync records its start time, so later ticks in the window skip the slot.
        if (last >= next.Value.AddMinutes(-5)) return;

        var minutesLeft = (next.Value - nowUtc).TotalMinutes;
        var key = server.Id + next.Value.Ticks;
        var announced = RustAnnounced.GetOrAdd(key, _ => new HashSet<int>());
        foreach (var m in RustTools.AnnounceMinutes)
        {
            // Each mark fires while minutesLeft is in (m-1, m]; for m = 5, a tick at 4.67 minutes
            // left matches. The HashSet means a mark is broadcast at most once per slot in this
            // process, and only while the server runs.
            if (minutesLeft <= m && minutesLeft > m - 1 && announced.Add(m) && _host!.Processes.IsRunning(server.Id))
                await BroadcastAsync(server, $"Map wipe in {m} minute{(m == 1 ? "" : "s")}!", ct).ConfigureAwait(false);
        }
        // The wipe runs on the first tick from the slot time up to 30 minutes after it.
        if (minutesLeft is <= 0 and > -30)
            await RunRustWipeAsync(server, ct).ConfigureAwait(false);
    }

    /// <summary>Executes a Rust map wipe (also used by the Force-wipe Now button).</summary>
    public static async Task RunRustWipeAsync(ServerInstance server, CancellationToken ct)
    {
        var host = _host ?? throw new InvalidOperationException("Game tools not registered.");
        // Claim the wipe up front so the second manager instance's tick skips it.
        server.Settings["Rust.LastWipeUtc"] = DateTime.UtcNow.ToString("o");
        host.Repository.UpsertServer(server);
        await host.Repository.SaveAsync();
        Log(server.Id, "Rust wipe started.");
        var wasRunning = host.Processes.IsRunning(server.Id);
        try
        {
            // The save-data backup is taken before the stop and before any file is deleted.
            var backup = await host.Backups.CreateBackupAsync(server, BackupScope.SaveDataOnly, BackupTrigger.PreUpdate, ct).ConfigureAwait(false);
            Log(server.Id, "Pre-wipe backup: " + backup);

            if (wasRunning) await host.Processes.StopAsync(server, ct).ConfigureAwait(false);

            var targets = RustTools.WipeTargets(RustTools.IdentityFolder(server), GameToolSupport.Flag(server, "Rust.WipeBlueprints"));
            // Deletion happens only after the stop, while the server is not holding the files.
            foreach (var f in targets) File.Delete(f);
            Log(server.Id, $"Wipe removed {targets.Count} files.");

            if (GameToolSupport.Flag(server, "Rust.WipeNewSeed"))
            {
                // The new seed is stored in server settings, and the save below keeps it.
                server.Settings["worldSeed"] = RustTools.RandomSeed().ToString();
                Log(server.Id, "New map seed: " + server.Settings["worldSeed"]);
            }

            // Update Rust and reapply framework
            var profile = host.Profiles.Get(server.GameId);
            // The game update runs before the framework is detected and reinstalled, since an
            // update can replace the game's files.
            if (profile is not null) await host.GameInstaller.InstallOrUpdateAsync(server, profile, false, false, ct).ConfigureAwait(false);
            var framework = RustTools.DetectFramework(server);
            if (framework is "Oxide" or "Carbon")
            {
                var fwLog = await RustTools.InstallFrameworkAsync(server, framework, ct).ConfigureAwait(false);
                Log(server.Id, fwLog);
            }
            host.Repository.UpsertServer(server);
            await host.Repository.SaveAsync();

            // The server is restarted only if it was running before the wipe.
            if (wasRunning) await host.Processes.StartAsync(server, ct).ConfigureAwait(false);
            Log(server.Id, "Rust wipe completed.");
        }
        catch (Exception ex)
        {
            Log(server.Id, "Rust wipe failed: " + ex.Message, "Error");
            // Never leave the server down because of a wipe step that failed mid-way.
            if (wasRunning && !host.Processes.IsRunning(server.Id))
            {
                // Recovery starts the server only if it was running before and is now down. A
                // failure to start is ignored.
                try { await host.Processes.StartAsync(server, ct).ConfigureAwait(false); } catch { }
            }
        }
    }

    private static async Task ZomboidModTickAsync(ServerInstance server, CancellationToken ct)
    {
        if (_host is null || !GameToolSupport.Flag(server, "PZ.RestartOnModUpdate")) return;
        try
        {
            // An empty WorkshopItems list ends the check before any workshop request.
            var mods = ZomboidTools.SplitList(ZomboidTools.ReadIni(server).GetValueOrDefault("WorkshopItems"));
            if (mods.Count == 0) return;
            var current = await ZomboidTools.GetWorkshopUpdateTimesAsync(mods, ct).ConfigureAwait(false);
            var seen = ZomboidTools.ReadSeenTimes(server);
            var changed = ZomboidTools.ChangedItems(seen, current);
            // The new times are saved even when nothing changed, so the next check compares
            // against them.
            ZomboidTools.WriteSeenTimes(server, current);
            _host.Repository.UpsertServer(server);
            await _host.Repository.SaveAsync();

            // Changes on a stopped server are recorded but do not trigger a restart.
            if (changed.Count == 0 || !_host.Processes.IsRunning(server.Id)) return;
            Log(server.Id, $"Workshop update detected ({string.Join(", ", changed)}); restarting with countdown.");

            // Reuse the restart countdown if configured.
            if (!int.TryParse(GameToolSupport.Setting(server, "PZ.CountdownMinutes"), out _))
                server.Settings["PZ.CountdownMinutes"] = "5";
            // The countdown in BeforeRestartAsync reads RestartCountdownKey, so the Zomboid value
            // is put there only for the length of this restart.
            var prev = GameToolSupport.Setting(server, RestartCountdownKey);
            server.Settings[RestartCountdownKey] = GameToolSupport.Setting(server, "PZ.CountdownMinutes", "5");
            try { await _host.RestartUpdates.RestartAsync(server, ct).ConfigureAwait(false); }
            finally
            {
                // A blank previous value counts as unset and removes the key, and any other value
                // is put back, even if the restart threw.
                if (prev.Length == 0) server.Settings.Remove(RestartCountdownKey);
                else server.Settings[RestartCountdownKey] = prev;
            }
        }
        catch (Exception ex) { Log(server.Id, "Zomboid mod update check failed: " + ex.Message, "Warning"); }
    }
}
