/*
 * Builds every service the application uses in a fixed order, loads and migrates saved settings,
 * and exposes the services as properties for the rest of the program. Initialize must run first;
 * it wires process events to port mapping and can call StartRuntimeServices. StartRuntimeServices
 * starts event alerts, then tries to claim a cross-process automation lease, and outside the
 * background agent also starts metrics, the local API and the cloud relay. Only the instance
 * holding the lease runs the automation services: the others poll on a timer until the lease is
 * free, and services that fail to start are retried every 60 seconds. Dispose runs a bounded
 * shutdown, disposes the services and releases the lease last.
 */
using System.Threading;
using Timer = System.Threading.Timer;
using ValnoVik.Models;
using ValnoVik.Services.GameTools;

namespace ValnoVik.Services;

public sealed class AppHost : IDisposable
{
    /// <summary>
    /// Holds 0 before runtime services start and 1 after. It is switched with Interlocked so
    /// concurrent StartRuntimeServices calls run the startup body once, and it is reset to 0 if a
    /// synchronous startup step throws.
    /// </summary>
    private int _runtimeServicesStarted;
    /// <summary>
    /// Non-null only while this process owns automation. It is read through Interlocked in
    /// AutomationActive and is swapped to null and disposed at the very end of Dispose.
    /// </summary>
    private AutomationLease? _automationLease;
    /// <summary>
    /// Created only when another instance held the lease at startup. It is paused once the lease is
    /// claimed and is disposed in Dispose.
    /// </summary>
    private Timer? _automationLeaseTimer;
    /// <summary>
    /// Reentrancy flag (0 or 1), so overlapping timer callbacks cannot run the claim body of
    /// TryStartAutomation at the same time.
    /// </summary>
    private int _automationStarting;
    /// <summary>
    /// Set in Dispose. Lease attempts and the retry timer check it so that nothing new starts once
    /// disposal has begun.
    /// </summary>
    private bool _hostDisposed;
    /// <summary>
    /// Guards _failedAutomationStarts and _automationRetryTimer, which both StartAutomationServices
    /// and the retry timer callback read and replace.
    /// </summary>
    private readonly object _automationRetryGate = new();
    /// <summary>
    /// Holds the services whose Start threw in the latest pass. It is replaced wholesale on each
    /// pass, so a retry that partly succeeds shrinks it.
    /// </summary>
    private List<(string Name, Action Start)> _failedAutomationStarts = new();
    /// <summary>
    /// Created on the first pass that has failures, reused by later passes, and disposed once a
    /// pass ends with none.
    /// </summary>
    private Timer? _automationRetryTimer;

    /// <summary>
    /// Whether this host currently holds the automation lease and runs the headless automation
    /// (schedules, task chains, alert watchers). Only one instance holds the lease at a time.
    /// </summary>
    public bool AutomationActive => Interlocked.CompareExchange(ref _automationLease, null, null) is not null;

    /// <summary>
    /// Raised on the app host after automation ownership is claimed on this instance.
    /// The handler must marshal to the UI thread if it needs to touch WinForms/WPF controls.
    /// </summary>
    public event EventHandler? AutomationOwnershipChanged;

    /// <summary>
    /// Starts the long-lived background services that only the owning instance runs.
    /// </summary>
    public Action? StartHeadlessAutomation { get; set; }

    public AppPaths Paths { get; } = new();
    public ServerOperationCoordinator Operations { get; } = new();
    public ServerProfileTransferService ProfileTransfers { get; } = new();
    /// <summary>
    /// Every property assigned with null! stays null until Initialize sets it. Settings reads
    /// through Repository on each access, so it throws before Initialize.
    /// </summary>
    public JsonRepository Repository { get; private set; } = null!;
    public GameProfileService Profiles { get; private set; } = null!;
    public EventLogService Events { get; private set; } = null!;
    public AlertNotificationService Alerts { get; private set; } = null!;
    public DiscordServerStatusService DiscordStatus { get; private set; } = null!;
    public ServerMetricsHistoryService MetricsHistory { get; private set; } = null!;
    public PerformanceHistoryService PerformanceHistory { get; private set; } = null!;
    public SteamCmdService SteamCmd { get; private set; } = null!;
    public MinecraftJavaServerInstallService MinecraftJava { get; private set; } = null!;
    public GameServerInstallService GameInstaller { get; private set; } = null!;
    public ServerProcessService Processes { get; private set; } = null!;
    public PortForwardingService PortForwarding { get; private set; } = null!;
    public BackupService Backups { get; private set; } = null!;
    public SchedulerService Scheduler { get; private set; } = null!;
    public LocalApiServer Api { get; private set; } = null!;
    public ScheduledActionService Schedules { get; private set; } = null!;
    public AppSettings Settings => Repository.Settings;
    public ModInstallService Mods { get; private set; } = null!;
    public CurseForgeService CurseForge { get; private set; } = null!;
    public ServerCrashWatchdogService CrashWatchdog { get; private set; } = null!;
    public ServerAutoStartService AutoStart { get; private set; } = null!;
    public PortConflictScannerService PortConflicts { get; private set; } = null!;
    public ServerRestartUpdateService RestartUpdates { get; private set; } = null!;
    public CloudRelayClient CloudRelay { get; private set; } = null!;
    public CloudRelayRegistrationService CloudRegistration { get; private set; } = null!;
    public CloudServerSyncService CloudServerSync { get; private set; } = null!;
    public LicenseActivationService LicenseActivation { get; private set; } = null!;
    public ElsatiaAccountAuthService AccountAuth { get; private set; } = null!;
    public OfflineGraceService OfflineGrace { get; private set; } = null!;
    public CloudProvisioningGateService CloudProvisioning { get; private set; } = null!;
    public ServerHealthService Health { get; private set; } = null!;
    public ServerRepairService Repairs { get; private set; } = null!;
    public ConfigTemplateService ConfigTemplates { get; private set; } = null!;
    public CrashDiagnosticService CrashDiagnostics { get; private set; } = null!;
    public StabilityDiagnosticsService StabilityDiagnostics { get; private set; } = null!;
    public ServerFolderShortcutService FolderShortcuts { get; private set; } = null!;
    public ServerMigrationService Migrations { get; private set; } = null!;
    public MaintenanceService Maintenance { get; private set; } = null!;
    public PlayerRconService PlayerRcon { get; private set; } = null!;
    public PlayerToolsService PlayerTools { get; private set; } = null!;
    public DiscordBotService DiscordBot { get; private set; } = null!;
    public HealthCenterService HealthCenter { get; private set; } = null!;
    public FleetCenterService FleetCenter { get; private set; } = null!;
    public ElsatiaRemoteIntegrationService ElsatiaRemote { get; private set; } = null!;
    public DiscordEventAlertService DiscordEvents { get; private set; } = null!;
    /// <summary>
    /// When true, StartRuntimeServices logs a warning and returns without starting anything, not
    /// even lease polling. It has to be set before Initialize for Initialize's own call to honour
    /// it.
    /// </summary>
    public bool SafeModeEnabled { get; set; }

    /// <summary>
    /// True when this host is running inside the background agent. The agent does not start
    /// metrics history, the remote API or the cloud relay, so StartRuntimeServices checks this flag.
    /// </summary>
    public bool IsBackgroundAgent { get; set; }

    public string DataRoot => Paths.DataRoot;

    /// <summary>
    /// A volatile read so that other threads see the value written by the Interlocked exchange in
    /// StartRuntimeServices.
    /// </summary>
    public bool RuntimeServicesStarted => Volatile.Read(ref _runtimeServicesStarted) == 1;

    /// <summary>
    /// Order matters here: folders first, then repository load, settings normalization and
    /// migrations, at most one save, and then the services. Each service is constructed after every
    /// service passed into its constructor.
    /// </summary>
    public void Initialize(bool startRuntimeServices = true)
    {
        // Folders, and any legacy data migration, must be in place before the repository loads
        // from them.
        Paths.EnsureCreated();
        GameProfileUpdateService.InitializeInstalledVersion(Paths);
        Repository = new JsonRepository(Paths);
        FolderShortcuts = new ServerFolderShortcutService(this);
        Repository.Load();
        // Captured before Normalize so the original base URL can be compared with the normalized
        // one below. A missing relay section counts as an empty string.
        var previousCloudBaseUrl = Settings.CloudRelay?.CloudBaseUrl ?? string.Empty;
        Settings.Normalize();
        // Guarantees a relay settings object for the identity, proof and credential steps below,
        // which all dereference it.
        Settings.CloudRelay ??= new CloudRelaySettings();
        // If the settings file was wiped and a backed-up bundle exists, restore device pairing + remembered session before minting a new identity/proof.
        var bundleImported = BundleCredentialStore.TryImport(Settings);
        // Each of these Ensure and Migrate calls returns true when it changed settings, and every
        // result feeds the single save decision below.
        var deviceIdentityMigrated = DeviceIdentityService.EnsureIdentity(Settings.CloudRelay);
        var deviceProofNeedsMigration = DeviceProofService.EnsureKeyPair(Settings.CloudRelay);
        // True only when normalization changed the URL beyond trimming whitespace and trailing
        // slashes. Case is ignored, so a saved value that differs only by a trailing '/' or by
        // letter case does not count.
        var cloudEnvironmentNormalized = !string.Equals(
            previousCloudBaseUrl.Trim().TrimEnd('/'),
            Settings.CloudRelay.CloudBaseUrl,
            StringComparison.OrdinalIgnoreCase);
        var legacyCredentialMigrated = CloudRelayCredentialService.MigrateLegacyToken(Settings.CloudRelay);
        var controlCenterMigrated = false;
        // One-time import of the separate control-center settings file. The flag is set even if
        // TryImportInto imports nothing, and controlCenterMigrated forces the save that persists
        // it.
        if (!Settings.ControlCenterSettingsMigrated)
        {
            var controlCenterSettings = new AppControlCenterSettingsService(Paths.DataRoot);
            controlCenterSettings.TryImportInto(Settings);
            Settings.ControlCenterSettingsMigrated = true;
            controlCenterMigrated = true;
        }

        // One save covers all migrations. When nothing changed and the repository reports no
        // pending migration, the settings file is not rewritten.
        if (cloudEnvironmentNormalized || legacyCredentialMigrated || deviceIdentityMigrated || deviceProofNeedsMigration || bundleImported || controlCenterMigrated ||
            Repository.SettingsMigrationRequired)
        {
            // RunSync blocks the calling thread on the async save because Initialize is
            // synchronous.
            AsyncBridge.RunSync(() => Repository.SaveAsync());
        }
        // If this PC has no bundle yet but pairing keys now exist, create the bundle on first launch.
        if (!bundleImported && (Settings.License.IsActivated || Settings.CloudRelay.IsPaired))
            AsyncBridge.RunSync(() => BundleCredentialStore.ExportAsync(Settings));
        Profiles = new GameProfileService(Paths);
        Profiles.Load();
        Events = new EventLogService(Paths);
        Alerts = new AlertNotificationService(Paths.DataRoot);
        DiscordEvents = new DiscordEventAlertService(this);
        // Problems recorded while the data files were loaded are logged as warnings once the event
        // log exists.
        foreach (var warning in Repository.LoadWarnings) Events.Add("system", "Data Recovery", warning, "Warning");
        PortConflicts = new PortConflictScannerService(Repository, Profiles);
        // Processes asks the host at call time whether it owns automation, so its behaviour
        // follows lease changes without being rebuilt.
        Processes = new ServerProcessService(Repository, Profiles, Events)
        {
            IsAutomationOwner = () => AutomationActive,
        };
        // The repository learns which servers this process is running through a callback, because
        // the repository was created before Processes.
        Repository.IsServerManagedLocally = id => Processes.IsRunning(id);
        // Saving writes the loaded secrets back encrypted. If that save fails, the failure is
        // logged as a warning and startup continues.
        if (Repository.SecretsMigrationRequired)
        {
            try
            {
                AsyncBridge.RunSync(() => Repository.SaveAsync());
                Events.Add("system", "Security", "Server passwords and tokens in servers.json were encrypted for this Windows user (DPAPI).");
            }
            catch (Exception ex)
            {
                Events.Add("system", "Security", "Could not encrypt saved server passwords yet: " + ex.Message, "Warning");
            }
        }
        PortForwarding = new PortForwardingService(this);
        // Ports are mapped only for servers with AutoMapOnStart set. The discard runs the mapping
        // without awaiting it, and MapPortsSafelyAsync catches its errors.
        Processes.ProcessStarted += (_, server) =>
        {
            if (server.PortForwarding?.AutoMapOnStart == true) _ = MapPortsSafelyAsync(server);
        };
        // Unmapping is attempted on every exit, including servers that were never mapped.
        Processes.ProcessExited += (_, serverId) => _ = UnmapPortsSafelyAsync(serverId);
        // New workshop and mod-manager service instances are created for each start, so they carry
        // no state from one start to the next.
        Processes.BeforeStartAsync = async (server, token) =>
        {
            // Workshop manifest sync first, then mod-manager INI overlays so later layers win.
            await new ServerWorkshopModService(this).UpdateOnStartAsync(server, token);
            await new ModManagerService(this).ApplyPendingAsync(server, token);
        };
        GameToolsHooks.Register(this);
        MetricsHistory = new ServerMetricsHistoryService(this);
        PerformanceHistory = new PerformanceHistoryService(this);
        // Backups is built before SteamCmd, MinecraftJava, RestartUpdates and the schedulers
        // because each of them receives it in its constructor.
        Backups = new BackupService(Paths, Repository, Profiles, Events, Alerts);
        SteamCmd = new SteamCmdService(Paths, Repository, Events, Backups);
        MinecraftJava = new MinecraftJavaServerInstallService(Repository, Events, Backups);
        GameInstaller = new GameServerInstallService(SteamCmd, MinecraftJava, new ExternalServerInstallService(Repository, Events, Backups));
        DiscordStatus = new DiscordServerStatusService(Repository, Profiles, Processes, Alerts, Events);
        RestartUpdates = new ServerRestartUpdateService(Profiles, Processes, GameInstaller, SteamCmd, Backups, Events);
        Mods = new ModInstallService(Paths, Repository, Profiles, Events);
        CurseForge = new CurseForgeService(Settings);
        Health = new ServerHealthService(this);
        Migrations = new ServerMigrationService(this);
        Maintenance = new MaintenanceService(this);
        PlayerRcon = new PlayerRconService(this);
        PlayerTools = new PlayerToolsService(this);
        DiscordBot = new DiscordBotService(this);
        HealthCenter = new HealthCenterService(this);
        FleetCenter = new FleetCenterService(this);
        ElsatiaRemote = new ElsatiaRemoteIntegrationService(this);
        Repairs = new ServerRepairService(this);
        ConfigTemplates = new ConfigTemplateService();
        CrashDiagnostics = new CrashDiagnosticService(this);
        StabilityDiagnostics = new StabilityDiagnosticsService(this);
        // Schedules, CrashWatchdog and AutoStart share the one Operations coordinator. The
        // watchdog receives SaveAsync as a delegate so it persists through the host.
        Schedules = new ScheduledActionService(Paths, Repository, RestartUpdates, Backups, Events, Operations, ProfileTransfers);
        CrashWatchdog = new ServerCrashWatchdogService(Repository, Processes, Operations, Events, SaveAsync);
        Scheduler = new SchedulerService(Repository, Profiles, RestartUpdates, Backups, Events);
        LicenseActivation = new LicenseActivationService(this);
        AccountAuth = new ElsatiaAccountAuthService(this);
        OfflineGrace = new OfflineGraceService(this);
        CloudRelay = new CloudRelayClient(this);
        CloudProvisioning = new CloudProvisioningGateService(this);
        CloudRegistration = new CloudRelayRegistrationService(this);
        CloudServerSync = new CloudServerSyncService(this);
        // The local API takes the already-built services rather than the host, so it has to be
        // constructed after all of them.
        Api = new LocalApiServer(Repository, Profiles, Processes, GameInstaller, Backups, Events, Schedules, Operations, RestartUpdates, ElsatiaRemote);
        AutoStart = new ServerAutoStartService(Repository, Processes, Operations, Events);
        // With false, the caller must call StartRuntimeServices later before automation, the API
        // or the relay will run.
        if (startRuntimeServices) StartRuntimeServices();
    }

    /// <summary>
    /// Only the first successful call runs the body. If a synchronous step throws, the flag is
    /// reset so a later call can try again.
    /// </summary>
    public void StartRuntimeServices()
    {
        // Safe Mode is checked before the flag is claimed, so RuntimeServicesStarted stays false
        // and a later call can still start the services.
        if (SafeModeEnabled)
        {
            Events.Add("system", "Safe Mode", "Runtime automation was not started because Safe Mode is active.", "Warning");
            return;
        }
        if (Interlocked.CompareExchange(ref _runtimeServicesStarted, 1, 0) != 0) return;
        try
        {
            DiscordEvents.Start();
            // Lease polling runs in both the desktop and the agent instance, because it comes
            // before the agent's early return.
            BeginAutomationLeasePolling();
            // The background agent only runs automation; metrics history, the remote API and
            // the cloud relay are started by the desktop instance.
            if (IsBackgroundAgent) return;
            MetricsHistory.Start();
            // The API and the relay start on thread-pool tasks so slow network startup does not
            // block the caller. Their failures are only logged and do not reset the started flag.
            if (Settings.ApiEnabled) _ = Task.Run(async () =>
            {
                try { await Api.StartAsync(Settings); }
                catch (Exception ex) { Events.Add("system", "API", ex.Message, "Error"); }
            });
            if (Settings.CloudRelay.Enabled) _ = Task.Run(async () =>
            {
                try { await RestartCloudRelayAsync(); }
                catch (Exception ex) { Events.Add("system", "Cloud Relay", ex.Message, "Error"); }
            });
        }
        catch
        {
            // Resetting lets a later call try again after a synchronous failure, for example
            // MetricsHistory.Start throwing.
            Interlocked.Exchange(ref _runtimeServicesStarted, 0);
            throw;
        }
    }

    /// <summary>
    /// Tries once immediately. The polling timer is created only when that first attempt fails.
    /// </summary>
    private void BeginAutomationLeasePolling()
    {
        if (TryStartAutomation()) return;
        // Another instance owns automation. Poll so this one can take over when that instance exits
        // without requiring both processes to start schedule/task timers on launch.
        Events.Add("system", "Automation", "Schedules and task chains are currently run by another ValnoVik instance (background agent). This window will take over when it stops.", "Info");
        // The first poll comes after 3 seconds, then every 5 seconds in the desktop app or every
        // 15 in the background agent. On success the timer is paused rather than disposed, and
        // Dispose disposes it.
        _automationLeaseTimer = new Timer(_ =>
        {
            // Runs on a thread-pool thread. Overlapping callbacks are turned away by
            // _automationStarting and simply report false.
            if (TryStartAutomation()) _automationLeaseTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        }, null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(IsBackgroundAgent ? 15 : 5));
    }

    /// <summary>
    /// Claims the automation lease and starts the headless services if this process should
    /// run them. Returns true once this host owns automation (or never needs to release it).
    /// </summary>
    private bool TryStartAutomation()
    {
        // After disposal this reports success, so the poll timer stops instead of claiming a
        // lease.
        if (_hostDisposed) return true;
        if (AutomationActive) return true;
        // Another attempt is in progress, so report not yet and let the caller keep polling.
        if (Interlocked.CompareExchange(ref _automationStarting, 1, 0) != 0) return false;
        try
        {
            // Null means another process holds the lease.
            var lease = AutomationLease.TryAcquire();
            if (lease is null) return false;
            // Disposal may have begun while the lease was being acquired. The lease is then
            // released at once so a host that is shutting down does not keep it.
            if (_hostDisposed)
            {
                lease.Dispose();
                return true;
            }
            // The background agent may have loaded a now-stale copy of servers.json — pick
            // up anything that changed (notably new servers) before starting servers and schedules.
            try { if (IsBackgroundAgent) Repository.ReloadIfChangedExternally(); }
            catch { lease.Dispose(); throw; }
            // The lease is published before the services start, so AutomationActive is already
            // true for Processes and the retry timer while they start.
            Interlocked.Exchange(ref _automationLease, lease);
            // Each start is independent. One that throws does not prevent the rest, and failures
            // are handed to the 60-second retry.
            StartAutomationServices(
            [
                ("crash watchdog", () => CrashWatchdog.Start()),
                ("scheduled actions", () => Schedules.Start()),
                ("task scheduler", () => Scheduler.Start()),
                ("maintenance", () => Maintenance.Start()),
                ("RCON player tracking", () => PlayerRcon.Start()),
                ("Discord status", () => DiscordStatus.Start()),
                ("Discord player watch", () => DiscordEvents.StartPlayerWatch()),
                ("Discord bot", () => DiscordBot.Start()),
                ("performance history", () => PerformanceHistory.Start()),
                ("health center", () => HealthCenter.Start()),
                ("headless automation", () => StartHeadlessAutomation?.Invoke()),
            ]);
            Events.Add("system", "Automation", IsBackgroundAgent
                ? "Background agent is now running schedules, task chains and alerts."
                : "This window is running schedules, task chains and alerts.");
            // Handler exceptions are swallowed so that a subscriber cannot turn a successful claim
            // into a failure.
            try { AutomationOwnershipChanged?.Invoke(this, EventArgs.Empty); }
            catch { }
            return true;
        }
        catch (Exception ex)
        {
            // Reached when the reload or another step throws; the reload path has already released
            // the lease. Returning false keeps polling alive, or makes the first attempt create
            // the poll timer.
            Events.Add("system", "Automation", "Could not start automation: " + ex.Message, "Error");
            return false;
        }
        finally
        {
            // Cleared on every exit path so the next poll can attempt a claim.
            Interlocked.Exchange(ref _automationStarting, 0);
        }
    }

    /// <summary>
    /// Runs each start delegate and collects the ones that throw. The retry timer calls this method
    /// again with that list, so each pass replaces it. For example, with 2 failures where 1
    /// succeeds on retry, the list drops to 1 and the timer keeps running.
    /// </summary>
    private void StartAutomationServices(IReadOnlyList<(string Name, Action Start)> starts)
    {
        var failures = new List<(string Name, Action Start)>();
        foreach (var (name, start) in starts)
        {
            try
            {
                start();
            }
            catch (Exception ex)
            {
                failures.Add((name, start));
                Events.Add("system", "Automation", $"Could not start {name}: {ex.Message}. Retrying in 60 seconds.", "Error");
            }
        }

        lock (_automationRetryGate)
        {
            _failedAutomationStarts = failures;
            // No failures, or the host is disposed: the timer is disposed and dropped, which ends
            // retries.
            if (failures.Count == 0 || _hostDisposed)
            {
                _automationRetryTimer?.Dispose();
                _automationRetryTimer = null;
                return;
            }

            // The ??= keeps a single timer across passes, so a retry pass that still has failures
            // reuses it instead of adding another.
            _automationRetryTimer ??= new Timer(_ =>
            {
                List<(string Name, Action Start)> retry;
                // The list is copied under the lock and started outside it.
                // StartAutomationServices takes the lock again to store the new result.
                lock (_automationRetryGate) retry = _failedAutomationStarts.ToList();
                // Retries run only while this host still owns automation and has not been
                // disposed.
                if (retry.Count > 0 && AutomationActive && !_hostDisposed)
                    StartAutomationServices(retry);
            }, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
        }
    }

    /// <summary>
    /// Always stops the API first and restarts it only when it is enabled. The disabled path saves
    /// and returns; the enabled path saves only when it had to generate a token.
    /// </summary>
    public async Task RestartApiAsync()
    {
        Api.Stop();
        Settings.Normalize();
        if (!Settings.ApiEnabled) { Events.Add("system", "API", "Remote API disabled."); await SaveAsync(); return; }
        // A missing token is replaced and the decryption-failed flag cleared, and this is saved
        // before the API starts so the new token persists even if the start fails.
        if (string.IsNullOrWhiteSpace(Settings.ApiToken))
        {
            Settings.ApiToken = AppSettings.CreateSecureToken();
            Settings.ApiTokenDecryptionFailed = false;
            await SaveAsync();
        }
        await Api.StartAsync(Settings);
    }

    public async Task SaveAsync() => await Repository.SaveAsync();

    private readonly object _shutdownLock = new();
    /// <summary>
    /// Holds the first shutdown's task so later calls share it instead of starting another
    /// shutdown.
    /// </summary>
    private Task? _shutdownTask;

    /// <summary>
    /// Stops sync before the relay, then checks that the relay is enabled and paired. Every exit
    /// records an event and saves. Failures of the start calls are stored in LastStatus instead of
    /// being thrown.
    /// </summary>
    public async Task RestartCloudRelayAsync()
    {
        // Covers calls made before Initialize has built the relay.
        if (CloudRelay is null) return;
        await CloudServerSync.StopAsync();
        await CloudRelay.StopAsync();
        Settings.Normalize();
        if (!Settings.CloudRelay.Enabled)
        {
            Settings.CloudRelay.LastStatus = "Disabled";
            Events.Add("system", "Cloud Relay", "Cloud relay disabled.");
            await SaveAsync();
            return;
        }
        // Needs both a device id and a stored device token; if either is missing, no connection is
        // attempted.
        if (string.IsNullOrWhiteSpace(Settings.CloudRelay.DeviceId) || !CloudRelayCredentialService.HasDeviceToken(Settings.CloudRelay))
        {
            Settings.CloudRelay.LastStatus = "Missing device pairing";
            Events.Add("system", "Cloud Relay", "Cloud relay is missing device pairing.", "Warning");
            await SaveAsync();
            return;
        }
        try
        {
            // The relay starts before sync, the reverse of the stop order above.
            await CloudRelay.StartAsync();
            await CloudServerSync.StartAsync();
            Events.Add("system", "Cloud Relay", "Cloud relay started.");
            await SaveAsync();
        }
        catch (Exception ex)
        {
            Settings.CloudRelay.LastStatus = "Start failed: " + ex.Message;
            Events.Add("system", "Cloud Relay", ex.Message, "Error");
            await SaveAsync();
        }
    }

    /// <summary>
    /// Stops background and network services, then saves settings — bounded by <paramref name="timeout"/>
    /// so the exiting process never waits indefinitely on a stuck await.
    /// </summary>
    public Task ShutdownAsync(TimeSpan timeout)
    {
        // Only the first caller's timeout applies. Later calls get the same task whatever timeout
        // they pass.
        lock (_shutdownLock)
            return _shutdownTask ??= ShutdownCoreAsync(timeout);
    }

    /// <summary>
    /// Runs the three steps in order on the thread pool and waits up to the timeout. On timeout it
    /// logs and returns while the work goes on in the background. Each step logs its own failure,
    /// so a failed relay stop still lets settings be saved.
    /// </summary>
    private async Task ShutdownCoreAsync(TimeSpan timeout)
    {
        var work = Task.Run(async () =>
        {
            // The null checks let shutdown run even when Initialize did not complete.
            await ShutdownStepAsync("Cloud relay stop", () => CloudRelay is null ? Task.CompletedTask : CloudRelay.StopAsync()).ConfigureAwait(false);
            await ShutdownStepAsync("Cloud server sync stop", () => CloudServerSync is null ? Task.CompletedTask : CloudServerSync.StopAsync()).ConfigureAwait(false);
            await ShutdownStepAsync("Save settings", () => Repository is null ? Task.CompletedTask : SaveAsync()).ConfigureAwait(false);
        });
        // With a 10-second timeout, a delay that wins logs "did not finish within 10s" and the
        // method returns.
        if (await Task.WhenAny(work, Task.Delay(timeout)).ConfigureAwait(false) != work)
            LogShutdown($"Shutdown did not finish within {timeout.TotalSeconds:0}s; exiting anyway.", "Warning");
    }

    /// <summary>
    /// Puts the server back into the repository and saves after mapping. Any failure in mapping or
    /// saving is logged against that server instead of escaping the unawaited task.
    /// </summary>
    private async Task MapPortsSafelyAsync(ServerInstance server)
    {
        try
        {
            await PortForwarding.MapAsync(server);
            Repository.UpsertServer(server);
            await SaveAsync();
        }
        catch (Exception ex)
        {
            Events.Add(server.Id, "Port Forwarding", "Automatic port mapping failed: " + ex.Message, "Warning");
        }
    }

    /// <summary>
    /// Unmapping errors are logged against the server id instead of escaping the unawaited task
    /// started on process exit.
    /// </summary>
    private async Task UnmapPortsSafelyAsync(string serverId)
    {
        try
        {
            await PortForwarding.UnmapAsync(serverId);
        }
        catch (Exception ex)
        {
            Events.Add(serverId, "Port Forwarding", "Removing port mappings failed: " + ex.Message, "Warning");
        }
    }

    /// <summary>
    /// Catching here means one failing step does not stop the later steps.
    /// </summary>
    private async Task ShutdownStepAsync(string name, Func<Task> step)
    {
        try
        {
            await step().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            LogShutdown($"{name} failed: {ex.GetType().Name}: {ex.Message}", "Warning");
        }
    }

    /// <summary>
    /// Events may be null when Initialize did not finish, and logging errors are swallowed so they
    /// cannot break shutdown or Dispose.
    /// </summary>
    private void LogShutdown(string message, string severity)
    {
        try { Events?.Add("system", "Shutdown", message, severity); }
        catch { }
    }

    /// <summary>
    /// A service that throws on dispose is logged, and the remaining disposals still run.
    /// </summary>
    private void DisposeLogged(IDisposable? service, string name)
    {
        try { service?.Dispose(); }
        catch (Exception ex) { LogShutdown($"{name} dispose failed: {ex.GetType().Name}: {ex.Message}", "Warning"); }
    }

    /// <summary>
    /// Order: bounded graceful shutdown, then mark disposed and stop the lease and retry timers,
    /// decide whether servers and port mappings survive, dispose the services, and release the
    /// lease last, after the services it governs have stopped.
    /// </summary>
    public void Dispose()
    {
        // Graceful shutdown first: background/network tasks and a final settings save.
        try
        {
            // Wait allows 12 seconds against the 10-second inner timeout, so the inner timeout
            // normally ends the task first and Wait returns true.
            if (!ShutdownAsync(TimeSpan.FromSeconds(10)).Wait(TimeSpan.FromSeconds(12)))
                LogShutdown("Shutdown wait timed out during dispose.", "Warning");
        }
        catch (Exception ex)
        {
            // GetBaseException unwraps the AggregateException that Wait throws.
            LogShutdown("Shutdown during dispose failed: " + ex.GetBaseException().Message, "Warning");
        }

        // Set before the timers are disposed so that in-flight callbacks see it and start nothing.
        _hostDisposed = true;
        _automationLeaseTimer?.Dispose();
        _automationRetryTimer?.Dispose();
        // When the background agent is in use, running servers and their port mappings
        // are left in place when this host exits.
        if (Processes is not null && Repository is not null &&
            (IsBackgroundAgent || Settings.BackgroundAgentEnabled))
        {
            // Applies when this host is the agent or an agent is enabled in settings. The null
            // checks above keep this from touching Processes or reading Settings through
            // Repository when Initialize did not finish.
            Processes.KillServersOnDispose = false;
            if (PortForwarding is not null) PortForwarding.UnmapOnDispose = false;
        }

        // Stop everything that holds sockets, timers or processes.
        DisposeLogged(CloudRegistration, "Cloud registration");
        DisposeLogged(AccountAuth, "Account auth");
        DisposeLogged(LicenseActivation, "License activation");
        DisposeLogged(HealthCenter, "Health center");
        DisposeLogged(CrashWatchdog, "Crash watchdog");
        DisposeLogged(Api, "Local API");
        DisposeLogged(Schedules, "Scheduled actions");
        DisposeLogged(Scheduler, "Scheduler");
        DisposeLogged(Maintenance, "Maintenance");
        DisposeLogged(PlayerRcon, "Player RCON");
        DisposeLogged(FleetCenter, "Fleet Center");
        DisposeLogged(DiscordStatus, "Discord status");
        DisposeLogged(MetricsHistory, "Metrics history");
        DisposeLogged(PerformanceHistory, "Performance history");
        DisposeLogged(PortForwarding, "Port forwarding");
        DisposeLogged(DiscordBot, "Discord bot");
        DisposeLogged(DiscordEvents, "Discord event alerts");
        DisposeLogged(PlayerTools, "Player tools");
        // Processes is disposed after the other services that were given a reference to it.
        DisposeLogged(Processes, "Server processes");

        // Exchange clears the field so AutomationActive reads false, and the lease is released
        // only once.
        Interlocked.Exchange(ref _automationLease, null)?.Dispose();
    }
}
