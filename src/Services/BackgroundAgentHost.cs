/*
 * Runs a tray-only agent process that drives automation while no main window is open. Run takes a
 * named per-session mutex so only one agent runs. It then builds an AppHost in agent mode, checks
 * the settings and activation, and hooks AgentAutomationLoops.Start into the host. After that it
 * starts the host's runtime services and blocks in a tray message loop. AgentContext polls once a
 * second on the UI thread for the stop event, status changes and queued crash alerts.
 * AgentAutomationLoops runs three thread-pool timers, each of which skips a tick while its
 * previous run is still busy.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// A tiny UI-less process that keeps Scheduled Tasks, resource alerts and crash alerts running while
/// every game server runs outside the main window. Stopping the agent leaves game servers running.
/// </summary>
public static class BackgroundAgentHost
{
    public static int Run()
    {
        // initiallyOwned makes this process the owner. createdNew is false when another process in
        // the session already created the mutex.
        var instanceMutex = new Mutex(initiallyOwned: true, BackgroundAgentService.InstanceMutexName, out var createdNew);
        try
        {
            if (!createdNew)
            {
                // A duplicate launch exits with 0, so it is not reported as a failure.
                return 0; // already running
            }

            using var stopSignal = new EventWaitHandle(false, EventResetMode.ManualReset, BackgroundAgentService.StopEventName);
            // The named event may already exist in a signalled state. Resetting it keeps the first
            // Tick from exiting at once.
            stopSignal.Reset();

            // Routes UI-thread exceptions to Application.ThreadException instead of ending the
            // process. It must run before any control is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            AppHost? host = null;
            AgentAutomationLoops? loops = null;
            try
            {
                host = new AppHost { IsBackgroundAgent = true };
                // Runtime services are held back so StartHeadlessAutomation can be assigned before
                // StartRuntimeServices runs below.
                host.Initialize(startRuntimeServices: false);
                // A non-nullable local for the handlers to capture.
                var agentHost = host;
                Application.ThreadException += (_, e) => SafeLog(agentHost, "Unhandled agent error: " + e.Exception.Message, "Error");
                AppDomain.CurrentDomain.UnhandledException += (_, e) => SafeLog(agentHost, "Fatal agent error: " + (e.ExceptionObject as Exception)?.Message, "Error");
                // SetObserved marks the exception as handled after logging it.
                TaskScheduler.UnobservedTaskException += (_, e) => { SafeLog(agentHost, "Background task error: " + e.Exception.GetBaseException().Message, "Warning"); e.SetObserved(); };

                if (!host.Settings.BackgroundAgentEnabled)
                {
                    SafeLog(host, "Background agent exited because 'Keep automation running in the background' is turned off.", "Info");
                    return 0;
                }

                // Exit codes: 0 for a duplicate, disabled or normal stop, 1 for an exception, and
                // 2 for an unactivated and unpaired PC.
                if (!host.Settings.License.IsActivated && !host.Settings.CloudRelay.IsPaired)
                {
                    SafeLog(host, "Background agent exited: this PC is not activated or paired. Open ValnoVik to sign in.", "Warning");
                    return 2;
                }

                loops = new AgentAutomationLoops(host);
                // Start ignores every call after the first, so the host may invoke it more than
                // once.
                host.StartHeadlessAutomation = loops.Start;
                SafeLog(host, $"Background agent started (PID {Environment.ProcessId}).", "Info");
                host.StartRuntimeServices();
                using (var context = new AgentContext(host, stopSignal))
                {
                    // Blocks until ExitThread is called. The using block then unsubscribes from
                    // the watchdog and disposes the tray icon.
                    Application.Run(context);
                }

                SafeLog(host, "Background agent stopped. Game servers were left running.", "Info");
                return 0;
            }
            catch (Exception error)
            {
                // host is null only if the AppHost constructor threw, and then there is nothing to
                // log to.
                if (host is not null)
                {
                    SafeLog(host, "Background agent failed: " + error.Message, "Error");
                }

                return 1;
            }
            finally
            {
                // Cancels the loops' token and disposes their timers before the host they call
                // into is disposed.
                loops?.Dispose();
                try { host?.Dispose(); } catch { }
            }
        }
        finally
        {
            // Runs on every path, including the early duplicate return.
            instanceMutex.Dispose();
        }
    }

    private static void SafeLog(AppHost host, string message, string severity)
    {
        // Logging errors are swallowed so error handlers and shutdown paths cannot throw from
        // here.
        try { host.Events.Add("system", "Background Agent", message, severity); } catch { }
    }

    /// <summary>
    /// The message loop's context: a tray icon with a status line, Open and Stop items, and a
    /// one-second UI timer.
    /// </summary>
    private sealed class AgentContext : ApplicationContext
    {
        private readonly AppHost _host;
        private readonly EventWaitHandle _stopSignal;
        private readonly NotifyIcon _icon;
        private readonly ToolStripMenuItem _statusItem;
        private readonly System.Windows.Forms.Timer _timer;
        /// <summary>
        /// AlertRaised may fire off the UI thread. The queue hands alerts to Tick, which touches
        /// the NotifyIcon on the UI thread.
        /// </summary>
        private readonly ConcurrentQueue<CrashWatchdogAlert> _crashAlerts = new();

        public AgentContext(AppHost host, EventWaitHandle stopSignal)
        {
            _host = host;
            _stopSignal = stopSignal;
            var menu = new ContextMenuStrip();
            var titleItem = new ToolStripMenuItem("ValnoVik - background agent") { Enabled = false };
            _statusItem = new ToolStripMenuItem("Starting...") { Enabled = false };
            var openItem = new ToolStripMenuItem("Open ValnoVik");
            var stopItem = new ToolStripMenuItem("Stop background agent");
            openItem.Click += (_, _) => OpenMainWindow();
            // Ends Application.Run in Run, which then logs the stop and returns 0.
            stopItem.Click += (_, _) => ExitThread();
            menu.Items.AddRange(new ToolStripItem[] { titleItem, _statusItem, new ToolStripSeparator(), openItem, stopItem });

            _icon = new NotifyIcon
            {
                Icon = LoadIcon(),
                Text = "ValnoVik agent",
                ContextMenuStrip = menu,
                Visible = true
            };
            _icon.DoubleClick += (_, _) => OpenMainWindow();

            _timer = new System.Windows.Forms.Timer { Interval = 1000 };
            _timer.Tick += (_, _) => Tick();
            _timer.Start();

            _host.CrashWatchdog.AlertRaised += CrashWatchdog_AlertRaised;
            // The immediate call sets the status text without waiting a second and honours a stop
            // already signalled.
            Tick();
        }

        private void CrashWatchdog_AlertRaised(object? sender, CrashWatchdogAlert alert)
        {
            // Queue the alert; it is shown from the UI timer.
            _crashAlerts.Enqueue(alert);
        }

        private void Tick()
        {
            // WaitOne(0) polls without blocking. The event is manual-reset, so it stays set until
            // something resets it.
            if (_stopSignal.WaitOne(0))
            {
                ExitThread();
                return;
            }

            var text = _host.AutomationActive
                ? "Running schedules and alerts"
                : "Waiting (another Obli window owns automation)";
            // The texts are rewritten only when the status changes, not every second.
            if (_statusItem.Text != text)
            {
                _statusItem.Text = text;
                _icon.Text = "Obli agent: " + (_host.AutomationActive ? "running" : "waiting");
            }

            // At most one alert is shown per tick. When tray alerts are off, the dequeued alert is
            // dropped. Three crashes arriving together show over three ticks, each balloon
            // replacing the last.
            if (_crashAlerts.TryDequeue(out var alert) && _host.Settings.CrashTrayAlertsEnabled)
            {
                _icon.BalloonTipTitle = "Server crash: " + alert.ServerName;
                _icon.BalloonTipText = alert.Message;
                _icon.BalloonTipIcon = alert.IsError ? ToolTipIcon.Error : ToolTipIcon.Warning;
                _icon.ShowBalloonTip(8000);
            }
        }

        private static void OpenMainWindow()
        {
            try
            {
                // Launches the executable without the agent switch, as a separate process.
                // Failures are ignored so the agent keeps running.
                Process.Start(new ProcessStartInfo(BackgroundAgentService.ExecutablePath) { UseShellExecute = true, WorkingDirectory = AppContext.BaseDirectory });
            }
            catch { }
        }

        private static Icon LoadIcon()
        {
            try
            {
                // Falls back to the generic icon when extraction returns null or throws.
                return Icon.ExtractAssociatedIcon(BackgroundAgentService.ExecutablePath) ?? SystemIcons.Application;
            }
            catch
            {
                return SystemIcons.Application;
            }
        }

        /// <summary>
        /// Hides the icon as soon as the loop exits.
        /// </summary>
        protected override void ExitThreadCore()
        {
            _timer.Stop();
            _icon.Visible = false;
            base.ExitThreadCore();
        }

        /// <summary>
        /// Unsubscribing stops the watchdog from enqueuing into, or keeping alive, a disposed
        /// context.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _host.CrashWatchdog.AlertRaised -= CrashWatchdog_AlertRaised;
                _timer.Dispose();
                _icon.Visible = false;
                _icon.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The agent's three loops: the server sweep, the Scheduled Task check and the resource alert check.
    /// </summary>
    private sealed class AgentAutomationLoops : IDisposable
    {
        private readonly AppHost _host;
        /// <summary>
        /// Each busy field is 0 when idle and 1 while its loop's work is running.
        /// </summary>
        private int _taskBusy;
        private int _resourceBusy;
        private int _sweepBusy;
        private int _started;
        private readonly CancellationTokenSource _cts = new();
        private readonly List<System.Threading.Timer> _timers = new();

        public AgentAutomationLoops(AppHost host)
        {
            _host = host;
        }

        public void Start()
        {
            // Exchange makes Start run once, even when called from several threads.
            if (Interlocked.Exchange(ref _started, 1) != 0)
            {
                return;
            }

            var taskProfiles = new ScheduledTaskProfileService(_host);
            var resourceAlerts = new ResourceAlertService(_host);
            // Read once at start and clamped to at least 15 seconds: a setting of 5 gives 15, and
            // 60 stays 60.
            var resourceInterval = Math.Max(15, resourceAlerts.GetSettings().CheckIntervalSeconds);

            // Sweep after 2 s and then every 30 s. The task check runs after 20 s and then every
            // 60 s.
            _timers.Add(new System.Threading.Timer(_ => _ = SweepAsync(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30)));
            // The settings flags are read on each tick, so toggling them takes effect without a
            // restart.
            _timers.Add(new System.Threading.Timer(_ => _ = RunGuardedAsync(() => _taskBusy, v => _taskBusy = v,
                () => _host.Settings.StartScheduledTasksOnLaunch ? taskProfiles.RunDueProfilesAsync(null, _cts.Token) : Task.CompletedTask, "Scheduled task check"),
                null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(60)));
            _timers.Add(new System.Threading.Timer(_ => _ = RunGuardedAsync(() => _resourceBusy, v => _resourceBusy = v,
                () => _host.Settings.StartResourceAlertsOnLaunch ? resourceAlerts.CheckAllAsync(null, _cts.Token) : Task.CompletedTask, "Resource alert check"),
                null, TimeSpan.FromSeconds(resourceInterval), TimeSpan.FromSeconds(resourceInterval)));
        }

        private async Task RunGuardedAsync(Func<int> getBusy, Action<int> setBusy, Func<Task> work, string name)
        {
            // A tick is skipped after disposal or while the previous run of the same loop is still
            // busy.
            if (_cts.IsCancellationRequested || getBusy() != 0)
            {
                return;
            }

            setBusy(1);
            try
            {
                await work().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                SafeLog(_host, name + " failed: " + error.Message, "Warning");
            }
            finally
            {
                // The flag is cleared even after a failure, so the next tick can run.
                setBusy(0);
            }
        }

        /// <summary>
        /// Servers recorded Running whose process is gone are marked Stopped and saved.
        /// Only runs while this process owns automation.
        /// </summary>
        private async Task SweepAsync()
        {
            // The sweep also waits while another process owns automation. Exchange claims the busy
            // flag.
            if (_cts.IsCancellationRequested || !_host.AutomationActive || Interlocked.Exchange(ref _sweepBusy, 1) != 0)
            {
                return;
            }

            try
            {
                // Picks up repository changes written by another process before checking statuses.
                _host.Repository.ReloadIfChangedExternally();
                var changed = false;
                foreach (var server in _host.Repository.Servers.ToList())
                {
                    // A server is stopped only when all three hold: it is recorded as Running,
                    // this process does not track it, and its recorded process state is Gone.
                    if (server.Status == ServerStatus.Running
                        && !_host.Processes.IsRunning(server.Id)
                        && _host.Processes.GetRecordedProcessState(server) == ServerProcessService.RecordedProcessState.Gone)
                    {
                        server.Status = ServerStatus.Stopped;
                        ServerProcessService.ClearRecordedProcess(server);
                        _host.Repository.UpsertServer(server);
                        changed = true;
                        _host.Events.Add(server.Id, "Process", "Server exited while unmonitored (no Obli window or agent was attached).", "Warning");
                    }
                }

                // The repository is saved once per sweep, and only when at least one server
                // changed.
                if (changed)
                {
                    await _host.Repository.SaveAsync().ConfigureAwait(false);
                }
            }
            catch (Exception error)
            {
                SafeLog(_host, "Server sweep failed: " + error.Message, "Warning");
            }
            finally
            {
                Interlocked.Exchange(ref _sweepBusy, 0);
            }
        }

        public void Dispose()
        {
            // Cancelling first makes any tick still starting return at its cancellation check.
            _cts.Cancel();
            foreach (var timer in _timers)
            {
                timer.Dispose();
            }

            _timers.Clear();
        }
    }
}
