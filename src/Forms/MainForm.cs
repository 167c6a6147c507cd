/*
 * Runs the main window of a desktop game-server manager. The constructor builds host-backed
 * services, timers, the tray icon and the server grid. It also refuses to run without a signed-in
 * desktop session. Each gated action passes through the session's role check and the cloud
 * provisioning gate. A denied action logs a warning event and can open the cloud account settings.
 * Session changes, a 15-second validation timer, Ctrl+L and the tray menu all lead to LockDesktop.
 * LockDesktop hides the window behind a lock-mode login and either restores it or exits. The flags
 * _lockingDesktop, _shutdownInProgress and _checkingOfflineGrace stop timers, async handlers and
 * session events from re-entering each other.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using ValnoVik.Models;
using ValnoVik.Services;
using System.Runtime;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace ValnoVik.Forms
{
    public sealed partial class MainForm : Form
    {
        private readonly AppHost _host;
        private readonly UpdateService _updateService;
        private readonly GameProfileUpdateService _gameProfileUpdateService;
        private UpdateCheckResult? _pendingServerManagerUpdate;
        private GameProfileUpdateCheckResult? _pendingGameProfileUpdate;
        private bool _checkingDownloadStatus;
        private Label _serverManagerUpdateStatusLabel = null!;
        private Label _gameProfileUpdateStatusLabel = null!;
        private Button _downloadServerManagerButton = null!;
        private Button _downloadGameProfilesButton = null!;

        private readonly SteamCmdDiscoveryService _steamCmdDiscovery = new();
        private readonly GameProfilePackImportService _gameProfilePackImporter = new();
        private readonly BindingList<ServerRow> _rows = [];
        private readonly SteamServerQueryService _steamQuery = new();
        private readonly ProcessResourceMonitor _processMonitor = new();
        private readonly SystemNetworkMonitor _networkMonitor = new();
        private readonly ServerStatusTimelineService _timeline;
        private readonly System.Windows.Forms.Timer _metricsTimer = new();
        private readonly System.Windows.Forms.Timer _insecureApiBannerTimer = new();
        private readonly Label _insecureApiBanner = new();
        private readonly Dictionary<string, string> _lastKnownStatuses = new();
        private bool _metricsRefreshing;
        private ActivityConsoleForm? _activityConsoleForm;
        private readonly ServerPreflightService _preflightService;

        private readonly DataGridView _serverGrid = new();
        private readonly StringBuilder _consoleBuffer = new();
        private readonly Label _statusLabel = new();
        private readonly Label _totalServersValue = new();
        private readonly Label _runningServersValue = new();
        private readonly Label _busyServersValue = new();
        private readonly Label _apiStatusValue = new();
        private readonly Label _steamCmdStatusValue = new();
        private readonly Label _backupStatusValue = new();
        private readonly Label _maintenanceStatusValue = new();
        private readonly Label _cloudRelayStatusValue = new();

        private readonly ContextMenuStrip _serverContextMenu = new();
        private readonly TextBox _serverSearchBox = new();
        private readonly ComboBox _gameFilterBox = new();
        private readonly ComboBox _clusterFilterBox = new();
        private readonly ComboBox _categoryFilterBox = new();
        private readonly TextBox _tagFilterBox = new();
        private Button btnFindSteamCmd;
        private Button btnCheckUpdates;
        private bool _loadingServerFilters;
        private Button _addServerButton = null!;
        private Button _duplicateServerButton = null!;
        private Button _importProfileButton = null!;
        private readonly ScheduledTaskProfileService _scheduledTaskProfiles;
        private readonly System.Windows.Forms.Timer _scheduledTaskProfileTimer = new();
        private bool _checkingScheduledTaskProfiles;
        private NotifyIcon? _trayIcon;
        private ContextMenuStrip? _trayMenu;
        private bool _allowExit;
        private bool _shownTrayMessage;
        private bool _autoStartChecked;
        private bool _shutdownInProgress;
        private bool _shutdownComplete;
        private bool _hostEventsWired;
        private ToolStripMenuItem _ctxStart = null!;
        private ToolStripMenuItem _ctxStop = null!;
        private ToolStripMenuItem _ctxRestart = null!;
        private ToolStripMenuItem _ctxInstallUpdate = null!;
        private ToolStripMenuItem _ctxCreateBackup = null!;
        private ToolStripMenuItem _ctxBackups = null!;
        private ToolStripMenuItem _ctxConfig = null!;
        private ToolStripMenuItem _ctxHealth = null!;
        private ToolStripMenuItem _ctxRepair = null!;
        private ToolStripMenuItem _ctxCrashDiagnostics = null!;
        private ToolStripMenuItem _ctxOpenInstall = null!;
        private ToolStripMenuItem _ctxOpenConfig = null!;
        private ToolStripMenuItem _ctxOpenLogs = null!;
        private ToolStripMenuItem _ctxOpenBackups = null!;
        private ToolStripMenuItem _ctxDelete = null!;
        private ToolStripMenuItem _ctxNotes = null!;
        private ToolStripMenuItem _ctxPerformance = null!;
        private ToolStripMenuItem _ctxPortForwarding = null!;
        private ToolStripMenuItem _ctxDuplicate = null!;
        private ToolStripMenuItem _ctxRemoveRecordOnly = null!;
        private readonly AlertNotificationService _alerts;
        private ResourceAlertService _resourceAlerts;
        private readonly System.Windows.Forms.Timer _resourceAlertTimer = new();
        private bool _checkingResourceAlerts;
        private readonly DesktopSessionService _session;
        private readonly DesktopAccountRecoveryService _recovery;
        /// <summary>
        /// Each pair links a control to the permission that enables it. ApplyDesktopPermissions
        /// walks this list to set the control's Enabled state and its explanatory tooltip.
        /// </summary>
        private readonly List<(Control Control, AppPermission Permission)> _permissionControls = [];
        /// <summary>
        /// Menu items are gated the same way as _permissionControls, but they get no tooltip.
        /// </summary>
        private readonly Dictionary<ToolStripItem, AppPermission> _permissionMenuItems = [];
        private readonly ToolTip _permissionToolTip = new();
        private readonly Label _sessionLabel = new();
        private readonly Button _lockButton = new();
        /// <summary>
        /// Revalidates the session every 15 seconds. It is started in the constructor and stopped
        /// and disposed when the form closes.
        /// </summary>
        private readonly System.Windows.Forms.Timer _sessionValidationTimer = new();
        /// <summary>
        /// Wired and started only when offline grace is active at construction. It is stopped once
        /// grace ends either way.
        /// </summary>
        private readonly System.Windows.Forms.Timer _offlineGraceTimer = new();
        /// <summary>
        /// Stops a slow revalidation from overlapping the next one-minute tick.
        /// </summary>
        private bool _checkingOfflineGrace;
        /// <summary>
        /// Set while the lock and login flow runs. SessionChanged, the validation timer and nested
        /// LockDesktop calls check it and do nothing.
        /// </summary>
        private bool _lockingDesktop;

        public MainForm(AppHost host, DesktopSessionService session, DesktopAccountRecoveryService recovery)
        {
            // The window icon comes from the Assets folder beside the executable. If the file is
            // missing the form keeps its default icon.
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets","servermanager.ico");
          
            if (File.Exists(iconPath))
            {
                Icon = new Icon(iconPath);
            }
            // The null checks run before any service is built, because everything below reads from
            // the host or the session.
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _recovery = recovery ?? throw new ArgumentNullException(nameof(recovery));
            // An unauthenticated session is rejected before any timer or control is created, so
            // the window can never open without a signed-in user.
            if (!_session.IsAuthenticated)
            {
                throw new InvalidOperationException("An authenticated desktop session is required.");
            }
            _timeline = new ServerStatusTimelineService(_host.Paths.ServerStatusTimelineFile);
            _alerts = _host.Alerts;
            _preflightService = new ServerPreflightService(_host);
           
            // The update channel is passed as a lambda, so it is read from settings each time it
            // is used rather than fixed at construction.
            _updateService = new UpdateService(
      "https://updates.servermanager.example/api/updates/server-manager",
      () => _host.Settings.UpdateChannel
  );

            _gameProfileUpdateService = new GameProfileUpdateService(_host.Paths,
                "https://updates.servermanager.example/api/updates/game-profiles");
            _resourceAlerts = new ResourceAlertService(_host);
            // The configured check interval is floored at 15 seconds and converted to
            // milliseconds. For example, 5 becomes 15 and gives 15000 ms, while 60 gives 60000 ms.
            // The timer is only configured here, not started.
            _resourceAlertTimer.Interval = Math.Max(15, _resourceAlerts.GetSettings().CheckIntervalSeconds) * 1000;
            _resourceAlertTimer.Tick += ResourceAlertTimer_Tick;
            _scheduledTaskProfiles = new ScheduledTaskProfileService(_host);
            // Scheduled task profiles are checked once a minute. The timer is configured here but
            // not started.
            _scheduledTaskProfileTimer.Interval = 60_000;
            _scheduledTaskProfileTimer.Tick += ScheduledTaskProfileTimer_Tick;

            // UpdateOfflineGraceDisplay rewrites this same title when grace mode starts or ends,
            // so both places must stay in step.
            Text = _host.SafeModeEnabled ? "Elsatia-ServerManager [SAFE MODE]" : "Elsatia-ServerManager";
            MinimumSize = new Size(760, 520);
            Size = new Size(1180, 760);
            StartPosition = FormStartPosition.CenterScreen;

            // Tray setup, theming, grid styling and event wiring follow InitializeComponent so
            // they act on the controls it builds.
            InitializeComponent();
           
            InitializeTrayIcon();
            BackColor = UiTheme.Background;
            ForeColor = UiTheme.Text;
            Font = UiTheme.BodyFont;
            UiTheme.StyleGrid(_serverGrid);
            WireEvents();
            LoadServers();
            UpdateDashboardSummary();
            StartMetricsTimer();
            // In safe mode the launch monitor preferences are skipped, and the status label says
            // why automation is off.
            if (_host.SafeModeEnabled)
            {
                _statusLabel.Text = "Safe Mode active: background automation and server auto-start are disabled.";
            }
            else
            {
                ApplyLaunchMonitorPreferences();
            }
            Shown += MainForm_Shown;
            _session.SessionChanged += Session_SessionChanged;
            // Unsubscribes from the host's crash watchdog and from the session. Both can outlive
            // this form and would otherwise call back into a disposed window. The handler also
            // stops and disposes the session and grace timers and closes any open activity
            // console.
            FormClosed += delegate
            {
                _host.CrashWatchdog.AlertRaised -= CrashWatchdog_AlertRaised;
                _session.SessionChanged -= Session_SessionChanged;
                _sessionValidationTimer.Stop();
                _sessionValidationTimer.Dispose();
                _offlineGraceTimer.Stop();
                _offlineGraceTimer.Dispose();
                if (_activityConsoleForm is not null && !_activityConsoleForm.IsDisposed)
                {
                    _activityConsoleForm.Close();
                }
            };
            // The session check starts right away, unlike the resource and scheduled-task timers,
            // which are only configured here.
            _sessionValidationTimer.Interval = 15_000;
            _sessionValidationTimer.Tick += SessionValidationTimer_Tick;
            _sessionValidationTimer.Start();
            // KeyPreview lets the form see Ctrl+L before the focused child control handles it.
            KeyPreview = true;
            KeyDown += MainForm_KeyDown;
            // Permissions and the session label are applied after all controls exist, so every
            // registered control gets its initial state.
            ApplyDesktopPermissions();
            UpdateSessionDisplay();
            InitializeOfflineGraceMonitoring();
        }

        private void InitializeOfflineGraceMonitoring()
        {
            // When grace is not active at construction, the timer is neither wired nor started.
            if (!_host.OfflineGrace.IsActive)
            {
                return;
            }

            UpdateOfflineGraceDisplay();
            _offlineGraceTimer.Interval = 60_000;
            _offlineGraceTimer.Tick += OfflineGraceTimer_Tick;
            _offlineGraceTimer.Start();
        }

        private void UpdateOfflineGraceDisplay()
        {
            // Outside grace the base title is restored, but the status label is left unchanged.
            if (!_host.OfflineGrace.IsActive)
            {
                Text = _host.SafeModeEnabled ? "Elsatia-ServerManager [SAFE MODE]" : "Elsatia-ServerManager";
                return;
            }

            var until = _host.OfflineGrace.ActiveUntilUtc;
            Text = _host.SafeModeEnabled
                ? "Elsatia-ServerManager [SAFE MODE] [OFFLINE GRACE]"
                : "Elsatia-ServerManager [OFFLINE GRACE]";
            // The end time is converted from UTC to local time and shown in the short general "g"
            // format. A missing end time gives the generic message.
            _statusLabel.Text = until.HasValue
                ? $"Offline grace active until {until.Value.LocalDateTime:g}. Elsatia Cloud will be rechecked automatically."
                : "Offline grace is active. Elsatia Cloud will be rechecked automatically.";
        }

        private async void OfflineGraceTimer_Tick(object? sender, EventArgs e)
        {
            // This is an async void handler. The flag stops a second tick from starting while
            // revalidation is still awaited. The check uses IsGraceMode, not IsActive, to decide
            // whether to revalidate.
            if (_checkingOfflineGrace || !_host.OfflineGrace.IsGraceMode)
            {
                return;
            }

            _checkingOfflineGrace = true;
            try
            {
                var result = await _host.OfflineGrace.TryRevalidateOnlineAsync();
                switch (result.State)
                {
                    // Still offline only refreshes the title and status, and the timer keeps
                    // running for the next try.
                    case OfflineGraceRecoveryState.StillOffline:
                        UpdateOfflineGraceDisplay();
                        break;

                    case OfflineGraceRecoveryState.RestoredOnline:
                        // The timer is stopped before the awaits below, so no further revalidation
                        // starts. The relay is restarted and the provisioning gate reapplied so
                        // the add and import buttons reflect the online state.
                        _offlineGraceTimer.Stop();
                        UpdateOfflineGraceDisplay();
                        _statusLabel.Text = "Elsatia Cloud connection restored and this computer was revalidated.";
                        _host.Events.Add("security", "Offline Grace Ended", result.Message);
                        await _host.RestartCloudRelayAsync();
                        ApplyCloudProvisioningGate();
                        break;

                    // Each of these three states ends the application after the user acknowledges
                    // the message. The timer is stopped first so no tick fires while the modal box
                    // is open.
                    case OfflineGraceRecoveryState.SignInRequired:
                    case OfflineGraceRecoveryState.AccessDenied:
                    case OfflineGraceRecoveryState.Expired:
                        _offlineGraceTimer.Stop();
                        MessageBox.Show(
                            this,
                            result.Message + "\r\n\r\nServer Manager will close so you can reconnect and sign in again.",
                            "Elsatia Cloud Verification Required",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        ExitApplication();
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failed revalidation is only logged as a warning. The timer keeps running, so
                // the next tick retries.
                _host.Events.Add("security", "Offline Grace Revalidation", ex.Message, "Warning");
            }
            finally
            {
                // Cleared in finally, so an exception or early exit cannot block later ticks.
                _checkingOfflineGrace = false;
            }
        }

        private void InitializeTrayIcon()
        {
            _trayMenu = new ContextMenuStrip();
            // The tray entries reuse the same handlers as the main window, so permission checks
            // apply here too.
            _trayMenu.Items.Add("Open Elsatia-ServerManager", null, delegate { RestoreFromTray(); });
            _trayMenu.Items.Add("Server Details", null, delegate { OpenSelectedServerDetails(); });
            _trayMenu.Items.Add("Activity", null, Activity_Click);
            _trayMenu.Items.Add("Fleet Center", null, FleetCenter_Click);
            _trayMenu.Items.Add("Elsatia Remote", null, OpenRemoteDesktop_Click);
            _trayMenu.Items.Add("Stability Center", null, Diagnostics_Click);
            _trayMenu.Items.Add("Leave Feedback", null, LeaveFeedback_Click);
            _trayMenu.Items.Add(new ToolStripSeparator());
            _trayMenu.Items.Add("Lock / Switch User", null, delegate { LockDesktop(); });
            _trayMenu.Items.Add("Exit", null, delegate { ExitApplication(); });

            _trayIcon = new NotifyIcon
            {
                Text = "Elsatia-ServerManager",
                ContextMenuStrip = _trayMenu,
                Visible = true,
                Icon = LoadTrayIcon()
            };
            _trayIcon.DoubleClick += delegate { RestoreFromTray(); };
            // This subscription is paired with the unsubscription in the FormClosed handler.
            _host.CrashWatchdog.AlertRaised += CrashWatchdog_AlertRaised;
            Resize += MainForm_Resize;
        }

        private bool RequirePermission(AppPermission permission)
        {
            // Checks run in order: authenticated session, refreshed user, role permission, then
            // the cloud gate for permissions that need it. The method returns true only when all
            // pass. An unauthenticated session forces a lock that closes open dialogs.
            if (!_session.IsAuthenticated)
            {
                LockDesktop(true);
                return false;
            }

            // If the user refresh fails, the method returns false with no message.
            if (!_session.RefreshCurrentUser())
            {
                return false;
            }

            if (_session.HasPermission(permission))
            {
                if (!PermissionRequiresCloudSubscription(permission))
                {
                    return true;
                }

                // Cloud-only permissions use the stricter cloud feature evaluation, and other
                // subscription permissions use the general provisioning evaluation.
                var licenseGate = FeatureGatePolicy.IsCloudOnlyPermission(permission)
                    ? _host.CloudProvisioning.EvaluateCloudFeature()
                    : _host.CloudProvisioning.Evaluate();
                if (licenseGate.IsAllowed)
                {
                    return true;
                }

                _host.Events.Add("security", "Subscription Gate", licenseGate.Reason, "Warning");
                var result = MessageBox.Show(
                    this,
                    FeatureGatePolicy.BuildLockedMessage(permission, licenseGate.Reason) + Environment.NewLine + Environment.NewLine +
                    "Open Elsatia Cloud account settings now?",
                    licenseGate.Status,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                // The settings dialog opens only if the user also holds ManageSettings. The method
                // still returns false afterwards, so the caller must retry the action once access
                // is granted.
                if (result == DialogResult.Yes &&
                    _session.HasPermission(AppPermission.ManageSettings))
                {
                    using var form = new CloudRemoteAccessForm(_host);
                    form.ShowDialog(this);
                    ApplyDesktopPermissions();
                    UpdateDashboardSummary();
                }

                return false;
            }

            var identity = _session.CurrentUser;
            // The message names the user and role when known, and otherwise says no one is signed
            // in.
            var username = identity is null ? "No desktop user is signed in." : $"{identity.FriendlyName} ({identity.Role}) does not have this permission.";
            _host.Events.Add("security", "Permission Denied", $"{username} Required permission: {permission}.", "Warning");
            MessageBox.Show(
                this,
                $"Access denied.{Environment.NewLine}{Environment.NewLine}{username}{Environment.NewLine}{Environment.NewLine}Required permission: {PermissionService.GetPermissionDescription(permission)}",
                "Permission Required",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return false;
        }

        private bool PermissionRequiresCloudSubscription(AppPermission permission)
        {
            return FeatureGatePolicy.PermissionRequiresCloud(permission);
        }

        private bool RequireCloudFeature(string featureName)
        {
            // There is no role check here, only the cloud gate. Callers must check role
            // permissions separately.
            var licenseGate = _host.CloudProvisioning.EvaluateCloudFeature();
            if (licenseGate.IsAllowed)
            {
                return true;
            }

            _host.Events.Add("security", "Cloud Feature Gate", featureName + ": " + licenseGate.Reason, "Warning");
            var result = MessageBox.Show(
                this,
                featureName + " is an Elsatia Cloud feature." + Environment.NewLine + Environment.NewLine + licenseGate.Reason + Environment.NewLine + Environment.NewLine +
                "Open Elsatia Cloud account settings now?",
                licenseGate.Status,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);

            if (result == DialogResult.Yes &&
                _session.HasPermission(AppPermission.ManageSettings))
            {
                using var form = new CloudRemoteAccessForm(_host);
                form.ShowDialog(this);
                ApplyDesktopPermissions();
                UpdateDashboardSummary();
            }

            return false;
        }

        private void Session_SessionChanged(object? sender, EventArgs e)
        {
            // Checking IsDisposed first keeps a late event from touching a closed form.
            if (IsDisposed)
            {
                return;
            }

            // The session may raise its event off the UI thread, so the handler reposts itself to
            // the form's thread.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Session_SessionChanged(sender, e)));
                return;
            }

            UpdateSessionDisplay();
            ApplyDesktopPermissions();
            if (!_session.IsAuthenticated && !_lockingDesktop && !_shutdownInProgress)
            {
                // The lock is posted with BeginInvoke so this event finishes first. It is skipped
                // when a lock or shutdown is already under way.
                BeginInvoke(new Action(() => LockDesktop(true)));
            }
        }

        private void MainForm_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.L)
            {
                // SuppressKeyPress keeps the L keystroke from reaching the focused control.
                e.SuppressKeyPress = true;
                LockDesktop();
            }
        }

        private void SessionValidationTimer_Tick(object? sender, EventArgs e)
        {
            // Skipping during lock or shutdown keeps the timer from opening a second login over
            // the first.
            if (_lockingDesktop || _shutdownInProgress)
            {
                return;
            }

            if (!_session.IsAuthenticated)
            {
                LockDesktop(true);
                return;
            }

            // The refresh result is ignored here, and permissions and the dashboard are reapplied
            // either way.
            _session.RefreshCurrentUser();
            ApplyDesktopPermissions();
            UpdateDashboardSummary();
        }

        private void UpdateSessionDisplay()
        {
            var identity = _session.CurrentUser;
            _sessionLabel.Text = identity is null ? "Locked" : $"{identity.FriendlyName}  •  {identity.Role}";
        }

        private void ApplyDesktopPermissions()
        {
            // The cloud gate is evaluated once and shared by every entry. For example, with the
            // role granted but the cloud denied, a control is disabled and its tooltip shows the
            // gate's reason. With the role missing, the tooltip names the required permission
            // instead.
            var cloudGate = _host.CloudProvisioning.EvaluateCloudFeature();
            foreach (var entry in _permissionControls)
            {
                var hasRolePermission = _session.HasPermission(entry.Permission);
                var hasCloudAccess = !PermissionRequiresCloudSubscription(entry.Permission) || cloudGate.IsAllowed;
                var enabled = hasRolePermission && hasCloudAccess;
                entry.Control.Enabled = enabled;
                _permissionToolTip.SetToolTip(
                    entry.Control,
                    enabled ? string.Empty : (!hasRolePermission
                        ? $"Requires: {PermissionService.GetPermissionDescription(entry.Permission)}"
                        : cloudGate.Reason));
            }

            foreach (var (item, permission) in _permissionMenuItems)
            {
                item.Enabled = _session.HasPermission(permission) && (!PermissionRequiresCloudSubscription(permission) || cloudGate.IsAllowed);
            }

            // Runs last, so the add, duplicate and import buttons end up governed by the
            // provisioning gate. This overrides any state set above if they also appear in
            // _permissionControls.
            ApplyCloudProvisioningGate();
        }

        private void ApplyCloudProvisioningGate()
        {
            var gate = _host.CloudProvisioning.Evaluate();
            var hasRolePermission = _session.HasPermission(AppPermission.EditServer);
            // With EditServer granted but the gate denied, the buttons are disabled with the
            // gate's reason and the label reads "Add Server (Cloud Locked)". The label depends
            // only on the gate, not on the role.
            var enabled = hasRolePermission && gate.IsAllowed;
            _addServerButton.Text = gate.IsAllowed ? "Add Server" : "Add Server (Cloud Locked)";
            foreach (var button in new[] { _addServerButton, _duplicateServerButton, _importProfileButton })
            {
                // The button fields start as null!, so any that were never assigned are skipped.
                if (button is null)
                {
                    continue;
                }

                button.Enabled = enabled;
                _permissionToolTip.SetToolTip(
                    button,
                    enabled ? string.Empty : (!hasRolePermission
                        ? $"Requires: {PermissionService.GetPermissionDescription(AppPermission.EditServer)}"
                        : gate.Reason));
            }
        }

        private bool RequireCloudProvisioning()
        {
            // This is the same provisioning evaluation as ApplyCloudProvisioningGate, used as the
            // hard check when a server is actually created.
            var gate = _host.CloudProvisioning.Evaluate();
            if (gate.IsAllowed)
            {
                return true;
            }

            _host.Events.Add("security", "Cloud License Gate", gate.Reason, "Warning");
            var result = MessageBox.Show(
                this,
                "Server creation is locked." + Environment.NewLine + Environment.NewLine + gate.Reason + Environment.NewLine + Environment.NewLine +
                "Open Elsatia Cloud account settings now?",
                gate.Status,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (result == DialogResult.Yes &&
                _session.HasPermission(AppPermission.ManageSettings))
            {
                using var form = new CloudRemoteAccessForm(_host);
                form.ShowDialog(this);
                ApplyDesktopPermissions();
                UpdateDashboardSummary();
            }

            return false;
        }

        private void LockDesktop(bool forceCloseDialogs = false)
        {
            // The guard keeps repeated triggers (timer, session event, hotkey) from stacking lock
            // dialogs.
            if (_lockingDesktop || _shutdownInProgress || IsDisposed)
            {
                return;
            }

            var ownedForms = OwnedForms.Where(form => !form.IsDisposed && form.Visible).ToArray();
            // Without force, the lock is abandoned. The first open dialog shows a notice and is
            // brought to the front.
            if (ownedForms.Length > 0 && !forceCloseDialogs)
            {
                var blockingForm = ownedForms[0];
                MessageBox.Show(
                    blockingForm,
                    "Close the open dialog before locking or switching users.",
                    "ValnoVik",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                blockingForm.Activate();
                return;
            }

            if (forceCloseDialogs)
            {
                // Dialogs are closed in reverse of the OwnedForms order. Any that stay visible
                // after Close are hidden. Errors are swallowed so one dialog cannot stop the lock.
                foreach (var form in ownedForms.Reverse())
                {
                    try
                    {
                        form.Close();
                        if (!form.IsDisposed && form.Visible)
                        {
                            form.Hide();
                        }
                    }
                    catch
                    {
                        try
                        {
                            form.Hide();
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // The flag is set before the session is locked, so any SessionChanged this raises is
            // ignored instead of starting a second lock.
            _lockingDesktop = true;
            var user = _session.CurrentUser;
            try
            {
                _host.Events.Add("security", "Desktop Locked", user is null
                    ? "Desktop session locked."
                    : $"Desktop session locked for {user.Username} ({user.Role}).");
                _session.Lock();
                // The window and tray icon are hidden so nothing can be used while the login is
                // shown.
                Hide();
                ShowInTaskbar = false;
                if (_trayIcon is not null)
                {
                    _trayIcon.Visible = false;
                }

                // The login is shown modally without an owner because the main window is hidden.
                // It is prefilled with the username that was signed in before locking.
                using var login = new DesktopLoginForm(_session, _recovery, user?.Username, lockMode: true);
                if (login.ShowDialog() != DialogResult.OK)
                {
                    // Cancelling the login exits the application. _allowExit is set first so the
                    // exit counts as permitted rather than a minimize to the tray.
                    _allowExit = true;
                    Application.Exit();
                    return;
                }

                // A login that succeeds but whose user cannot be refreshed also exits rather than
                // restoring the window.
                if (!_session.RefreshCurrentUser())
                {
                    _allowExit = true;
                    Application.Exit();
                    return;
                }

                if (_trayIcon is not null)
                {
                    _trayIcon.Visible = true;
                }

                Show();
                ShowInTaskbar = true;
                WindowState = FormWindowState.Normal;
                Activate();
                var unlockedUser = _session.CurrentUser;
                _host.Events.Add("security", "Desktop Unlocked", unlockedUser is null
                    ? "Desktop session unlocked."
                    : $"Desktop session unlocked by {unlockedUser.Username} ({unlockedUser.Role}).");
            }
            finally
            {
                // Cleared in finally, so an exception or exit path cannot leave later locks
                // blocked.
                _lockingDesktop = false;
            }
        }

        private static Icon LoadTrayIcon()
        {
            // The tray icon falls back in order: the asset file, then the executable's associated
            // icon, then the generic system application icon.
            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "servermanager.ico");
            if (File.Exists(iconPath))
            {
                return new Icon(iconPath);
            }

            return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        }
    }
}
