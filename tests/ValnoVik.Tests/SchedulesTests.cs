/*
 * Exercises schedules, task profiles, alert channels, resource checks, the auto-restart guard,
 * performance history and the monitoring forms on one AppHost that the Rig fixture shares across
 * the whole class. Rig writes a "Manual" profile whose server.sh runs the StandInGameServer script
 * with python3, so AddServerAsync yields a real running process with a PID that changes on
 * restart. Because the host, its settings files and its event log are shared, each test adds its
 * own server under a distinct name. Tests that enable an alert channel save default AlertSettings
 * afterwards. The form tests locate controls by name and pump messages until the form shows the
 * expected state.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValnoVik.Forms;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Tests;

/// <summary>
/// Schedules, alerts, resource checks, performance history and monitoring on an AppHost built as
/// Program builds it behind the licence (Initialize(false)), with servers of a small "Manual"
/// profile whose executable runs the game server stand-in.
/// </summary>
[Collection("AppHost")]
public class SchedulesTests : IClassFixture<SchedulesTests.Rig>
{
    public sealed class Rig : IDisposable
    {
        public readonly AppHost Host = new();

        public Rig()
        {
            // The profile file has to exist before Initialize, which loads the profiles.
            Directory.CreateDirectory(Host.Paths.Profiles);
            File.WriteAllText(Path.Combine(Host.Paths.Profiles, "sched-standin.json"), """
                {
                  "gameId": "sched-standin",
                  "displayName": "Schedules stand-in",
                  "installProvider": "Manual",
                  "serverExecutable": "server.sh",
                  "launchTemplate": "-port {gamePort} +maxplayers {maxPlayers}",
                  "defaultPorts": [ { "key": "gamePort", "name": "Game", "port": 27015, "protocol": "UDP" } ],
                  "backupPaths": [ "saves" ],
                  "supportsRconTest": false
                }
                """);
            Host.Initialize(false);
        }

        public async Task<ServerInstance> AddServerAsync(string name, bool start = true)
        {
            // Each server gets its own folder, with saves/world.dat holding the server name so the
            // "saves" backup path has content.
            var install = TestEnvironment.NewFolder("sched");
            Directory.CreateDirectory(Path.Combine(install, "saves"));
            File.WriteAllText(Path.Combine(install, "saves", "world.dat"), name);
            var script = Path.Combine(install, "server.sh");
            // "$@" passes the launch arguments built from launchTemplate, such as -port and
            // +maxplayers, on to the script unchanged.
            File.WriteAllText(script, "#!/bin/sh\nexec python3 '" + StandInGameServer.Script + "' \"$@\"\n");
            // The script must be executable for the process start to run it, and the wait ensures
            // chmod has finished first.
            using (var chmod = Process.Start(new ProcessStartInfo("chmod", "+x \"" + script + "\"") { UseShellExecute = false })!) chmod.WaitForExit();
            // Binding UDP port 0 makes the system pick a free port. The socket is closed after
            // reading it so the game server can bind the same port.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var server = new ServerInstance
            {
                GameId = "sched-standin",
                Name = name,
                InstallPath = install,
                Ports = new(StringComparer.OrdinalIgnoreCase) { ["gamePort"] = ((IPEndPoint)udp.Client.LocalEndPoint!).Port },
                Settings = new(StringComparer.OrdinalIgnoreCase) { ["maxPlayers"] = "8" },
            };
            udp.Close();
            // The server is saved before the start so the rest of the host can find it by id.
            Host.Repository.UpsertServer(server);
            await Host.Repository.SaveAsync();
            if (start) await Host.Operations.RunAsync(server, "Start", token => Host.Processes.StartAsync(server, token));
            return server;
        }

        /// <summary>
        /// Returns the last 300 console lines, enough for the checks in these tests.
        /// </summary>
        public IReadOnlyList<string> Console(ServerInstance server) => Host.Processes.ReadConsoleTail(server, 300);

        public IReadOnlyList<ServerEvent> Events(ServerInstance server, string type) =>
            Host.Events.ReadRecent(500, server.Id).Where(e => e.Type == type).Reverse().ToList();

        public void Dispose() => Host.Dispose();
    }

    private readonly Rig _rig;
    private AppHost Host => _rig.Host;

    public SchedulesTests(Rig rig) => _rig = rig;

    [Fact]
    public async Task DueTaskProfileRunsItsStepsAndStopsAtTheFirstFailedStep()
    {
        var server = await _rig.AddServerAsync("Task Alpha");
        // The first PID is kept so a restart can be proven by the PID changing.
        var firstPid = Host.Processes.TryGetProcess(server.Id)!.Id;
        var service = new ScheduledTaskProfileService(Host);
        var profile = new ScheduledTaskProfile
        {
            Name = "Nightly",
            ServerId = server.Id,
            ScheduleType = ScheduledTaskProfileScheduleType.Cron,
            CronExpression = "30 4 * * *",
            Steps =
            [
                new() { Type = ScheduledTaskStepType.BroadcastMessage, Value = "Restart soon" },
                new() { Type = ScheduledTaskStepType.WaitSeconds, Value = "1" },
                new() { Type = ScheduledTaskStepType.CreateBackup, Value = "FullServer" },
                new() { Type = ScheduledTaskStepType.RestartServer },
                new() { Type = ScheduledTaskStepType.SendConsoleCommand, Value = "say back again" },
                new() { Type = ScheduledTaskStepType.SendConsoleCommand, Name = "Empty command" },
                new() { Type = ScheduledTaskStepType.SendConsoleCommand, Value = "say never" },
            ]
        };
        // Saving computes NextRunUtc from the cron "30 4 * * *" in local time, which is 04:30 as
        // the two checks below confirm.
        await service.SaveProfileAsync(profile);
        var saved = service.GetProfiles().Single(p => p.Id == profile.Id);
        Assert.Equal(4, saved.NextRunUtc!.Value.ToLocalTime().Hour);
        Assert.Equal(30, saved.NextRunUtc.Value.ToLocalTime().Minute);

        // Not due yet: nothing runs.
        await service.RunDueProfilesAsync();
        // A profile whose next run is in the future is skipped, so LastRunUtc stays null.
        Assert.Null(service.GetProfiles().Single(p => p.Id == profile.Id).LastRunUtc);

        // The night has come: the stored next run lies in the past.
        MoveNextRun(profile.Id, DateTimeOffset.UtcNow.AddMinutes(-1));
        var log = new List<string>();
        // The steps run in order: broadcast, a 1 s wait, a full backup, a restart, then "say back
        // again". The command step with no value fails, and the run stops before "say never".
        await service.RunDueProfilesAsync(log.Add);

        // "back again" comes from the restarted process, so seeing it means every step up to the
        // restart has finished.
        await UntilAsync(() => _rig.Console(server).Any(l => l.Contains("[Server] back again")));
        var console = _rig.Console(server);
        Assert.Contains(console, l => l.Contains("[Server] Restart soon"));
        Assert.Contains(console, l => l.Contains("[Server] back again"));
        Assert.DoesNotContain(console, l => l.Contains("never"));
        Assert.NotEqual(firstPid, Host.Processes.TryGetProcess(server.Id)!.Id);
        Assert.Contains(Host.Backups.ListBackups(server), b => b.Scope == BackupScope.FullServer && b.Trigger == BackupTrigger.Scheduled && b.IsValid);
        // The log callback receives a "FAILED:" line that carries the step's error.
        Assert.Contains("FAILED: Console command is missing.", log);
        var failed = _rig.Events(server, "ScheduledTask").Last();
        Assert.Equal("Error", failed.Severity);
        // The event message has the form "Scheduled task failed: {profile}. {step name}: {error}".
        Assert.Equal("Scheduled task failed: Nightly. Empty command: Console command is missing.", failed.Message);
        var after = service.GetProfiles().Single(p => p.Id == profile.Id);
        Assert.False(after.IsRunning);
        Assert.NotNull(after.LastRunUtc);
        // After a run, even a failed one, the profile is no longer running and its next run moves
        // into the future.
        Assert.True(after.NextRunUtc > DateTimeOffset.UtcNow);
    }

    [Fact]
    public async Task ScheduledActionsRunInTheirMinuteOnTheirDaysOnly()
    {
        var server = await _rig.AddServerAsync("Action Bravo");
        var firstPid = Host.Processes.TryGetProcess(server.Id)!.Id;
        // The first tick comes 15 s after Start; the schedules are set for the minute it falls in.
        var tick = DateTime.Now.AddSeconds(15);
        // Near the end of a minute the tick could fall in the next minute, so the test waits 6 s
        // and recomputes. For example, 10:00:42 gives a tick at 10:00:57, and 57 ≥ 55, so after
        // the wait 10:00:48 gives 10:01:03 and the schedules are set for "10:01".
        if (tick.Second >= 55) { await Task.Delay(6000); tick = DateTime.Now.AddSeconds(15); }
        var at = tick.ToString("HH:mm");
        var today = tick.DayOfWeek;
        // The modulo wraps Saturday (6) round to Sunday (0).
        var otherDay = (DayOfWeek)(((int)today + 1) % 7);
        // Only the first two schedules are enabled and include today. The "Other day" and
        // "Switched off" schedules must not run.
        Host.Schedules.AddSchedule(new ServerSchedule { ServerId = server.Id, Type = "Backup", TimeOfDay = at, DaysOfWeek = [today], Enabled = true });
        Host.Schedules.AddSchedule(new ServerSchedule { ServerId = server.Id, Type = "Restart", Name = "Daily restart", TimeOfDay = at, DaysOfWeek = [today, otherDay], Enabled = true });
        Host.Schedules.AddSchedule(new ServerSchedule { ServerId = server.Id, Type = "Backup", Name = "Other day", TimeOfDay = at, DaysOfWeek = [otherDay], Enabled = true });
        Host.Schedules.AddSchedule(new ServerSchedule { ServerId = server.Id, Type = "Backup", Name = "Switched off", TimeOfDay = at, DaysOfWeek = [today], Enabled = false });

        Host.Schedules.Start();
        // The restart is the slower of the two runs, so waiting for it covers the backup too.
        await UntilAsync(() => _rig.Events(server, "Schedule").Any(e => e.Message.StartsWith("Scheduled restart completed")), 60);

        var runs = _rig.Events(server, "Schedule").Where(e => e.Message.StartsWith("Scheduled")).Select(e => e.Message).ToList();
        // An unnamed backup schedule is named "Backup at {time}" in its message. Sorting makes the
        // check independent of which run finished first.
        Assert.Equal(new[] { $"Scheduled backup completed: Backup at {at}.", "Scheduled restart completed: Daily restart." }, runs.OrderBy(m => m).ToArray());
        Assert.NotEqual(firstPid, Host.Processes.TryGetProcess(server.Id)!.Id);
        // A backup from a simple schedule is recorded with the Manual trigger, unlike the
        // Scheduled trigger a task profile uses.
        Assert.Contains(Host.Backups.ListBackups(server), b => b.Trigger == BackupTrigger.Manual && b.IsValid);
        // Each schedule that ran stores the tick's minute as its LastRunKey, which blocks a second
        // run within the same minute.
        Assert.All(Host.Schedules.ListSchedulesForServer(server.Id).Where(s => s.Enabled && s.DaysOfWeek.Contains(today)),
            s => Assert.Equal(tick.ToString("yyyyMMddHHmm"), s.LastRunKey));
    }

    [Fact]
    public void AlertSettingsAreSavedAndTheTestAlertReachesEachChannel()
    {
        using var http = new HttpReceiver();
        using var smtp = new SmtpReceiver();
        // The form edits the shared host's alert settings. Each channel points at a local
        // receiver.
        using var form = new AlertSettingsForm(Host);
        form.Show();
        Find<CheckBox>(form, "enabled").Checked = true;
        Find<CheckBox>(form, "sendInfo").Checked = false;
        Find<CheckBox>(form, "sendSuccess").Checked = true;
        Find<CheckBox>(form, "webhookEnabled").Checked = true;
        Find<TextBox>(form, "webhookUrl").Text = http.Url + "/hook";
        Find<CheckBox>(form, "ntfyEnabled").Checked = true;
        Find<TextBox>(form, "ntfyServer").Text = http.Url;
        Find<TextBox>(form, "ntfyTopic").Text = "valnovik-alerts";
        Find<CheckBox>(form, "emailEnabled").Checked = true;
        Find<TextBox>(form, "smtpHost").Text = "127.0.0.1";
        Find<NumericUpDown>(form, "smtpPort").Value = smtp.Port;
        Find<CheckBox>(form, "smtpSsl").Checked = false;
        Find<TextBox>(form, "emailFrom").Text = "valnovik@localhost";
        // Two addresses separated by "; " must arrive as two recipients.
        Find<TextBox>(form, "emailTo").Text = "owner@localhost; admin@localhost";
        var status = Find<Label>(form, "status");
        // The click sends to the channels, and pumping lets the form update status until it
        // reports success or turns the Danger colour.
        OnTestThread(() =>
        {
            Find<Button>(form, "test").PerformClick();
            PumpUntil(() => status.Text.StartsWith("Test alert sent") || status.ForeColor == UiTheme.Danger);
        });

        // The status names every channel reached, in the order webhook, ntfy, email.
        Assert.Equal("Test alert sent to webhook, ntfy, email.", status.Text);
        var hook = http.Requests.Single(r => r.Path == "/hook");
        using (var json = JsonDocument.Parse(hook.Body))
        {
            Assert.Equal("Generic", json.RootElement.GetProperty("type").GetString());
            // The test alert has Success severity, which goes out because sendSuccess is checked.
            Assert.Equal("Success", json.RootElement.GetProperty("severity").GetString());
            Assert.Equal("Test alert", json.RootElement.GetProperty("title").GetString());
        }
        // ntfy is reached with a POST to the server URL plus "/" and the topic.
        var ntfy = http.Requests.Single(r => r.Path == "/valnovik-alerts");
        Assert.Equal("POST", ntfy.Method);
        Assert.Contains("This is a test alert from ValnoVik.", ntfy.Body);
        var mail = smtp.Messages.Single();
        Assert.Equal("valnovik@localhost", mail.From);
        Assert.Equal(new[] { "owner@localhost", "admin@localhost" }, mail.To);
        Assert.Contains("Test alert", mail.Data);

        // Saved, and read back by a fresh reader of alert-settings.json.
        var saved = new AlertNotificationService(Host.Paths.DataRoot).GetSettings();
        Assert.True(saved.GenericWebhookEnabled && saved.NtfyEnabled && saved.EmailEnabled && !saved.SendInfo);
        Assert.Equal(smtp.Port, saved.SmtpPort);
        Assert.Equal("valnovik-alerts", saved.NtfyTopic);
        // Default settings are restored so later tests on the shared host start with no channels.
        Host.Alerts.SaveSettings(new AlertSettings());
    }

    [Fact]
    public void AlertSettingsRefuseAnIncompleteChannelAndKeepTheFile()
    {
        var before = Host.Alerts.GetSettings().NtfyTopic;
        using var form = new AlertSettingsForm(Host);
        form.Show();
        Find<CheckBox>(form, "ntfyEnabled").Checked = true;
        Find<TextBox>(form, "ntfyTopic").Text = "";
        // ntfy is enabled without a topic, so the save must be refused.
        Find<Button>(form, "save").PerformClick();

        // The form stays open on a validation error, and the settings file keeps its old topic.
        Assert.True(form.Visible);
        Assert.Equal("ntfy needs an http(s) server URL and a topic.", Find<Label>(form, "status").Text);
        Assert.Equal(before, Host.Alerts.GetSettings().NtfyTopic);
    }

    [Fact]
    public async Task ResourceThresholdAlertsOnceAfterItsStreakAndKeepsTheCooldown()
    {
        using var http = new HttpReceiver();
        // The webhook is the only channel, so each alert becomes one HTTP request to "/resource".
        Host.Alerts.SaveSettings(new AlertSettings { GenericWebhookEnabled = true, GenericWebhookUrl = http.Url + "/resource" });
        var server = await _rig.AddServerAsync("Resource Charlie");
        var resources = new ResourceAlertService(Host);
        // A 1 MB RAM limit is exceeded by any running process. Three consecutive hits are needed
        // before an alert.
        var settings = new ResourceAlertSettings
        {
            ConsecutiveChecksRequired = 3, AlertCooldownMinutes = 15,
            CpuEnabled = false, DiskEnabled = false, MissingProcessEnabled = false,
            RamEnabled = true, RamThresholdMb = 1,
        };

        var checks = new List<ResourceAlertCheckResult>();
        // Six checks run in all: loop passes 0 to 3, the extra check at i == 3, then pass 4. The
        // third consecutive hit (index 2) alerts. Index 3 is still over the limit but does not
        // alert. The extra check with a 1,000,000 MB limit is not exceeded and breaks the streak,
        // so index 5 starts over from one.
        for (var i = 0; i < 5; i++)
        {
            checks.AddRange(await resources.CheckServerAsync(server, settings));
            if (i == 3)
            {
                // Back under the limit: the streak starts over, and the cooldown still holds.
                settings.RamThresholdMb = 1_000_000;
                checks.AddRange(await resources.CheckServerAsync(server, settings));
                settings.RamThresholdMb = 1;
            }
        }

        Assert.Equal(new[] { true, true, true, true, false, true }, checks.Select(c => c.ThresholdExceeded).ToArray());
        Assert.Equal(new[] { false, false, true, false, false, false }, checks.Select(c => c.AlertTriggered).ToArray());
        Assert.All(checks, c => Assert.Equal(ResourceAlertMetricType.RamMb, c.MetricType));
        Host.Alerts.SaveSettings(new AlertSettings());
        // Exactly one webhook request arrives, matching the single AlertTriggered.
        var alert = http.Requests.Single();
        using var json = JsonDocument.Parse(alert.Body);
        Assert.Equal("ResourceThresholdExceeded", json.RootElement.GetProperty("type").GetString());
        Assert.Equal("RAM usage high", json.RootElement.GetProperty("title").GetString());
    }

    [Fact]
    public async Task AutoRestartGuardRestartsAServerSustainedOverItsLimitsOncePerCooldown()
    {
        var server = await _rig.AddServerAsync("Guard Delta");
        var firstPid = Host.Processes.TryGetProcess(server.Id)!.Id;
        // A 1 MB RAM limit keeps the server over the limit on every check. Only RAM counts towards
        // the guard.
        server.Performance = new ServerPerformanceSettings
        {
            AutoRestartEnabled = true, AutoRestartOnCpu = false, AutoRestartOnRam = true, AutoRestartRamMb = 1,
            SustainedMinutes = 5, CooldownMinutes = 30,
        };
        var resources = new ResourceAlertService(Host);
        // Resource alerts are switched off, so the log and events come from the guard alone.
        resources.SaveSettings(new ResourceAlertSettings { Enabled = false });
        var log = new List<string>();

        // Over the limit, but not yet for the sustained time.
        await resources.CheckAllAsync(log.Add);
        Assert.Equal(firstPid, Host.Processes.TryGetProcess(server.Id)!.Id);

        // With no sustained time required, the next check restarts the server.
        server.Performance.SustainedMinutes = 0;
        await resources.CheckAllAsync(log.Add);
        var secondPid = Host.Processes.TryGetProcess(server.Id)!.Id;
        Assert.NotEqual(firstPid, secondPid);
        Assert.StartsWith("Guard Delta: Auto-restart: RAM ", Assert.Single(log));
        var restart = Assert.Single(_rig.Events(server, ServerPerformanceService.EventType));
        Assert.Equal("Warning", restart.Severity);
        // The guard restarts through the same restart path as RestartUpdates, which logs its
        // completion under "Restart".
        Assert.Contains(_rig.Events(server, "Restart"), e => e.Message == "Restart with update and recovery checks completed.");

        // Still over the limit, inside the cooldown: left alone.
        await resources.CheckAllAsync(log.Add);
        Assert.Equal(secondPid, Host.Processes.TryGetProcess(server.Id)!.Id);
        Assert.Single(log);
    }

    [Fact]
    public async Task PerformanceHistorySamplesAServerWithMarkersStatsAndCsv()
    {
        var server = await _rig.AddServerAsync("History Echo");
        // Taking the start time a minute early ensures the markers written during this test fall
        // after it.
        var since = DateTimeOffset.UtcNow.AddMinutes(-1);
        Host.PerformanceHistory.Start();
        // Waits up to 20 for a sample with the server up and a RAM figure.
        await UntilAsync(() => Host.PerformanceHistory.GetSeries(server.Id, TimeSpan.FromHours(1)).Any(p => p.Up == 1 && p.RamAvg > 0), 20);

        await Host.RestartUpdates.RestartAsync(server);
        // Making the server exit with code 3 produces a Crash marker and, once sampled, a down
        // point.
        await Host.Processes.SendCommandAsync(server.Id, "stub-crash 3");
        await UntilAsync(() => server.Status == ServerStatus.Crashed);
        await UntilAsync(() => Host.PerformanceHistory.GetSeries(server.Id, TimeSpan.FromHours(1)).Any(p => p.Up == 0), 40);

        var markers = Host.PerformanceHistory.GetMarkers(server.Id, since).ToList();
        // Markers come back oldest first: the restart, then the crash.
        Assert.Equal(new[] { "Restart", "Crash" }, markers.Select(m => m.Kind).ToArray());
        Assert.Equal("Server exited with code 3.", markers[1].Message);
        Assert.Empty(Host.PerformanceHistory.GetMarkers(server.Id, DateTimeOffset.UtcNow.AddSeconds(1)));

        var series = Host.PerformanceHistory.GetSeries(server.Id, TimeSpan.FromHours(1));
        var stats = PerformanceHistoryService.ComputeStats(series);
        Assert.Equal(series.Count, stats.Points);
        // The series holds both up and down samples, so uptime lies strictly between 0 and 100.
        Assert.InRange(stats.UptimePercent, 1, 99);
        Assert.True(stats.RamPeak >= stats.RamAvg && stats.RamAvg > 0);

        var csv = Path.Combine(TestEnvironment.NewFolder("csv"), "history.csv");
        // The name holds a comma and quotes, so the CSV wraps it in quotes and doubles the inner
        // quotes. For example, History, "Echo" becomes "History, ""Echo""".
        PerformanceHistoryService.ExportCsv(csv, "History, \"Echo\"", series);
        var lines = File.ReadAllLines(csv);
        Assert.Equal("Server,Time (UTC),Up %,CPU avg %,CPU max %,RAM avg MB,RAM max MB,Players avg,Players max,Max players", lines[0]);
        Assert.Equal(series.Count + 1, lines.Length);
        Assert.StartsWith("\"History, \"\"Echo\"\"\"," + series[0].T.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss") + ",100,", lines[1]);
    }

    [Fact]
    public void PerformanceHistoryAveragesLongerWindowsAndKeepsGapsAsNoData()
    {
        // History of a server written by earlier sessions: raw samples every 30 s for the last
        // 20 minutes, CPU alternating 10 and 30 %, down for the first five minutes.
        var id = "rollup-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        var folder = Path.Combine(Host.Paths.DataRoot, "PerformanceHistory", id);
        Directory.CreateDirectory(folder);
        var now = DateTimeOffset.UtcNow.UtcTicks;
        // Start is the current time floored to a 5-minute boundary, minus 20 minutes. For example,
        // 10:07:12 floors to 10:05, so start is 09:45. The 40 points 30 s apart then fill four
        // whole 5-minute buckets.
        var start = new DateTimeOffset(now - now % TimeSpan.FromMinutes(5).Ticks, TimeSpan.Zero).AddMinutes(-20);
        // The first 10 points are down with no CPU or player figures. Players are i / 10, so 1, 2
        // and 3 in the later buckets.
        var points = Enumerable.Range(0, 40).Select(i => new PerformancePoint
        {
            T = start.AddSeconds(30 * i),
            Up = i < 10 ? 0 : 1,
            CpuAvg = i < 10 ? null : i % 2 == 0 ? 10 : 30,
            CpuMax = i < 10 ? null : i % 2 == 0 ? 10 : 30,
            PlayersAvg = i < 10 ? null : i / 10,
            PlayersMax = i < 10 ? null : i / 10,
        });
        File.WriteAllLines(Path.Combine(folder, "raw.jsonl"), points.Select(p => JsonSerializer.Serialize(p)));

        // A 24-hour window returns the raw points unchanged.
        Assert.Equal(40, Host.PerformanceHistory.GetSeries(id, TimeSpan.FromHours(24)).Count);
        // A 7-day window averages into 5-minute buckets, each holding 10 raw points.
        var buckets = Host.PerformanceHistory.GetSeries(id, TimeSpan.FromDays(7));
        Assert.Equal(new[] { start, start.AddMinutes(5), start.AddMinutes(10), start.AddMinutes(15) }, buckets.Select(b => b.T).ToArray());
        Assert.Equal(new double[] { 0, 1, 1, 1 }, buckets.Select(b => b.Up).ToArray());
        Assert.Null(buckets[0].CpuAvg);
        // Bucket 1 alternates 10 and 30, so its average is 20 and its maximum 30.
        Assert.Equal(20, buckets[1].CpuAvg);
        Assert.Equal(30, buckets[1].CpuMax);
        Assert.Equal(3, Host.PerformanceHistory.GetPeakPlayers24h(id));
        var stats = PerformanceHistoryService.ComputeStats(buckets);
        // Three of four buckets are up, giving 75 %. CPU averages only over buckets that have
        // data, giving 20. No RAM was written, so RamAvg stays null.
        Assert.Equal(75, stats.UptimePercent);
        Assert.Equal(20, stats.CpuAvg);
        Assert.Null(stats.RamAvg);

        // An empty series gives 0 % uptime and null peaks instead of throwing.
        var none = PerformanceHistoryService.ComputeStats(Array.Empty<PerformancePoint>());
        Assert.Equal(0, none.UptimePercent);
        Assert.Null(none.CpuPeak);
        Assert.Null(Host.PerformanceHistory.GetPeakPlayers24h("no-such-server"));
    }

    [Fact]
    public async Task MonitoringShowsLiveFiguresAndOpensHealthCenterAndServerHistory()
    {
        var server = await _rig.AddServerAsync("Monitor Foxtrot");
        // One sample is taken before the form opens, so the history shows exactly 1 sample.
        await Host.MetricsHistory.SampleAllAsync();
        using var form = new MonitoringForm(Host);
        form.Show();
        var grid = Find<DataGridView>(form, "servers");
        // Columns 0 to 3 hold the name, status, PID and CPU.
        DataGridViewRow Row() => grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == server.Name);
        // The CPU cell is filled after the form refreshes, so the test pumps until it has text.
        PumpUntil(() => Row().Cells[3].Value is string cpu && cpu.Length > 0);
        Assert.Equal(Host.Processes.TryGetProcess(server.Id)!.Id.ToString(), Row().Cells[2].Value);
        Assert.Equal(ServerStatus.Running, Row().Cells[1].Value);
        Assert.Matches(@"^\d+ running: [\d.]+% CPU, [\d,]+ MB RAM$", Find<Label>(form, "serverTotals").Text);
        Assert.EndsWith("Mbps up", Find<Label>(form, "hostNetwork").Text);

        Row().Selected = true;
        var seen = new List<string>();
        // This timer ticks on the UI thread while each form opened by a click is showing. It reads
        // the figures once they have loaded, then closes the form so the click can return.
        using var closer = new System.Windows.Forms.Timer { Interval = 300 };
        closer.Tick += (_, _) =>
        {
            foreach (var open in Application.OpenForms.Cast<Form>().ToList())
            {
                if (open is HealthCenterForm health)
                {
                    var rows = Descendants(health).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>();
                    // Ticks that come before the grid lists this server are skipped.
                    if (!rows.Any(r => (string)r.Cells[0].Value == server.Name)) continue;
                    seen.Add("health: " + rows.Single(r => (string)r.Cells[0].Value == server.Name).Cells[1].Value);
                    health.Close();
                }
                else if (open is ServerHistoryForm history)
                {
                    // Ticks that come before the history summary has loaded are skipped.
                    var summary = Descendants(history).OfType<Label>().FirstOrDefault(l => l.Text.StartsWith("Uptime"));
                    if (summary is null) continue;
                    seen.Add("history: " + Descendants(history).OfType<ComboBox>().First().Text + " | " + summary.Text);
                    history.Close();
                }
            }
        };
        closer.Start();
        Find<Button>(form, "healthCenter").PerformClick();
        Find<Button>(form, "serverHistory").PerformClick();
        closer.Stop();

        Assert.Equal("health: Running", seen[0]);
        // The single sample was up, so uptime is 100.0 %. Peak players may read 0 or n/a.
        Assert.Matches($@"^history: {server.Name} \| Uptime 100\.0%  \|  Peak players (0|n/a)  \|  1 samples$", seen[1]);
    }

    private void MoveNextRun(string profileId, DateTimeOffset nextRun)
    {
        // Enums are written as strings to match the file the service writes, and the service reads
        // the changed next run from this file.
        var options = new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
        var path = Host.Paths.ScheduledTaskProfilesFile;
        var profiles = JsonSerializer.Deserialize<List<ScheduledTaskProfile>>(File.ReadAllText(path), options)!;
        profiles.Single(p => p.Id == profileId).NextRunUtc = nextRun;
        File.WriteAllText(path, JsonSerializer.Serialize(profiles, options));
    }
}
