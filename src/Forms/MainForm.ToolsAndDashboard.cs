/*
 * Handles the main window's server tools and dashboard. Most handlers check a permission through
 * RequirePermission, resolve the selected server, and then open a folder or modal dialog, or
 * remove records and save. CreateContextItem records each gated menu item in _permissionMenuItems,
 * and ServerContextMenu_Opening reads that map, together with the server's status, install folder
 * and busy state, to enable or disable items each time the menu opens. CreateDashboardSummaryPanel
 * builds the summary cards once around shared value labels, and UpdateDashboardSummary later
 * rewrites their text and colours. RunServerOperationAsync wraps a server action with timeline
 * entries and an alert, and rethrows failures to RunUiTaskAsync.
 */
using ValnoVik;
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Gated by ViewServers. If no server is selected it returns silently, unlike the dialog
        /// handlers below, which show a message. The path comes from GetConfigFolder, and
        /// createIfMissing is passed as true so a folder that does not exist yet is still
        /// requested.
        /// </summary>
        private void OpenConfigFolder_Click(object sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.ViewServers))
            {
                return;
            }

            var server = GetSelectedServer();

            if (server == null)
            {
                return;
            }

            _host.FolderShortcuts.OpenFolder(
                _host.FolderShortcuts.GetConfigFolder(server),
                "Config Folder",
                createIfMissing: true);
        }

        /// <summary>
        /// Same flow as the config folder handler, but it requires ViewLogs and resolves the path
        /// with GetLogsFolder.
        /// </summary>
        private void OpenLogsFolder_Click(object sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.ViewLogs))
            {
                return;
            }

            var server = GetSelectedServer();

            if (server == null)
            {
                return;
            }

            _host.FolderShortcuts.OpenFolder(
                _host.FolderShortcuts.GetLogsFolder(server),
                "Logs Folder",
                createIfMissing: true);
        }

        /// <summary>
        /// Same flow again, gated by ManageBackups instead of a view permission.
        /// </summary>
        private void OpenBackupFolder_Click(object sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.ManageBackups))
            {
                return;
            }

            var server = GetSelectedServer();

            if (server == null)
            {
                return;
            }

            _host.FolderShortcuts.OpenFolder(
                _host.FolderShortcuts.GetBackupFolder(server),
                "Backup Folder",
                createIfMissing: true);
        }

        /// <summary>
        /// With a permission, the item goes into _permissionMenuItems so ServerContextMenu_Opening
        /// can disable it. Its click is also wrapped, so the permission is checked again at click
        /// time, not only when the menu opened. Without a permission, onClick is attached directly,
        /// and Allowed treats the item as always permitted.
        /// </summary>
        private ToolStripMenuItem CreateContextItem(
            string text,
            EventHandler onClick,
            AppPermission? requiredPermission = null)
        {
            var item = new ToolStripMenuItem(text);

            if (requiredPermission.HasValue)
            {
                // The value is copied into a local so the click lambda captures a plain
                // AppPermission rather than the nullable parameter.
                var permission = requiredPermission.Value;
                // An indexer assignment, so registering the same item twice replaces its
                // permission instead of throwing.
                _permissionMenuItems[item] = permission;

                item.Click += (sender, e) =>
                {
                    if (!RequirePermission(permission))
                    {
                        return;
                    }

                    onClick(sender, e);
                };
            }
            else
            {
                item.Click += onClick;
            }

            return item;
        }

        /// <summary>
        /// On a right-click, this selects the row under the cursor before the context menu opens.
        /// Without it, GetSelectedServer in the Opening handler would return whatever row was
        /// selected before, not the one clicked.
        /// </summary>
        private void ServerGrid_CellMouseDown(
            object sender,
            DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
            {
                return;
            }

            // RowIndex is -1 for the column header row, so a right-click there leaves the
            // selection unchanged.
            if (e.RowIndex < 0)
            {
                return;
            }

            // Clearing first keeps exactly one row selected, so a multi-row selection cannot leave
            // GetSelectedServer pointing elsewhere.
            _serverGrid.ClearSelection();
            _serverGrid.Rows[e.RowIndex].Selected = true;

            // ColumnIndex is -1 on the row header, and indexing Cells with -1 would throw, so the
            // current cell is moved only for real columns.
            if (e.ColumnIndex >= 0)
            {
                _serverGrid.CurrentCell =
                    _serverGrid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            }
        }

        /// <summary>
        /// Runs each time the grid's context menu opens, so item states reflect the server as it is
        /// at that moment.
        /// </summary>
        private void ServerContextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Items not in _permissionMenuItems are always allowed. A registered item needs the
            // session permission and, if PermissionRequiresCloudSubscription says so, a passing
            // EvaluateCloudFeature result. That evaluation is repeated for each cloud-gated item.
            bool Allowed(ToolStripItem item)
            {
                if (!_permissionMenuItems.TryGetValue(item, out var permission))
                {
                    return true;
                }

                return _session.HasPermission(permission) &&
                    (!PermissionRequiresCloudSubscription(permission) || _host.CloudProvisioning.EvaluateCloudFeature().IsAllowed);
            }

            var server = GetSelectedServer();

            // Cancelling stops the menu from opening at all when no row resolves to a server.
            if (server == null)
            {
                e.Cancel = true;
                return;
            }

            // The status is matched by its enum name, case-insensitively, rather than by comparing
            // enum values.
            bool isRunning =
                server.Status.ToString()
                    .Equals("Running", StringComparison.OrdinalIgnoreCase);

            // Directory.Exists returns false for a null, empty or missing path. A server with no
            // install folder therefore cannot be started, backed up or have its config opened.
            bool folderExists =
                System.IO.Directory.Exists(server.InstallPath);

            bool isBusy =
                _host.Operations.IsBusy(server.Id);

            // Start needs a stopped server, an existing folder and no running operation. For
            // example, a stopped server whose folder exists and which is not busy gets Start
            // enabled if Allowed passes.
            _ctxStart.Enabled =
                Allowed(_ctxStart) && !isRunning && folderExists && !isBusy;

            // Stop and Restart are the inverse of Start on the running condition, and do not
            // depend on the folder.
            _ctxStop.Enabled = Allowed(_ctxStop) && isRunning && !isBusy;
            _ctxRestart.Enabled = Allowed(_ctxRestart) && isRunning && !isBusy;
            _ctxInstallUpdate.Enabled = Allowed(_ctxInstallUpdate) && !isBusy;
            _ctxCreateBackup.Enabled = Allowed(_ctxCreateBackup) && folderExists && !isBusy;
            _ctxBackups.Enabled = Allowed(_ctxBackups);
            _ctxConfig.Enabled = Allowed(_ctxConfig) && folderExists;
            _ctxHealth.Enabled = Allowed(_ctxHealth);
            _ctxRepair.Enabled = Allowed(_ctxRepair);
            _ctxCrashDiagnostics.Enabled = Allowed(_ctxCrashDiagnostics);
            // Duplicate also needs CloudProvisioning.Evaluate() to allow it. This is a different
            // gate from EvaluateCloudFeature inside Allowed.
            _ctxDuplicate.Enabled = Allowed(_ctxDuplicate) && !isBusy && _host.CloudProvisioning.Evaluate().IsAllowed;

            // Open Install checks only that the path is not blank; unlike Start and Config, it
            // does not require the folder to exist.
            _ctxOpenInstall.Enabled =
                Allowed(_ctxOpenInstall) && !string.IsNullOrWhiteSpace(server.InstallPath);

            _ctxOpenConfig.Enabled = Allowed(_ctxOpenConfig);
            _ctxOpenLogs.Enabled = Allowed(_ctxOpenLogs);
            _ctxOpenBackups.Enabled = Allowed(_ctxOpenBackups);
            _ctxNotes.Enabled = Allowed(_ctxNotes);
            _ctxPerformance.Enabled = Allowed(_ctxPerformance);
            _ctxPortForwarding.Enabled = Allowed(_ctxPortForwarding);

            _ctxDelete.Enabled = Allowed(_ctxDelete) && !isBusy;
            // Remove Record Only is disabled for busy or running servers, which mirrors the checks
            // RemoveServerRecordOnly_Click makes again at click time.
            _ctxRemoveRecordOnly.Enabled = Allowed(_ctxRemoveRecordOnly) && !isBusy && !isRunning;
        }

        /// <summary>
        /// UiSafe.RunAsync wraps the async void body with this handler's name. All checks are
        /// repeated here because the menu's enabled state was computed when it opened and may be
        /// out of date.
        /// </summary>
        private async void RemoveServerRecordOnly_Click(object sender, EventArgs e)
        {
            await UiSafe.RunAsync(this, async () =>
            {
                if (!RequirePermission(AppPermission.DeleteServer))
                {
                    return;
                }

                var server = GetSelectedServer();

                if (server == null)
                {
                    MessageBox.Show(
                        this,
                        "Select a server first.",
                        "Remove Record Only",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    return;
                }

                if (_host.Operations.IsBusy(server.Id))
                {
                    MessageBox.Show(
                        this,
                        $"{server.Name} is busy with: {_host.Operations.GetCurrentOperation(server.Id)}",
                        "Server Busy",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    return;
                }

                // The running check asks _host.Processes, whereas the menu used the server's
                // Status name, so the two can disagree.
                if (_host.Processes.IsRunning(server.Id))
                {
                    MessageBox.Show(
                        this,
                        "Stop the server before removing its record.",
                        "Server Running",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    return;
                }

                var confirm = MessageBox.Show(
                    this,
                    $"Remove '{server.Name}' from Elsatia-ServerManager?\n\n" +
                    "This only removes the manager record. It will not delete any server files from disk.",
                    "Remove Server Record",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (confirm != DialogResult.Yes)
                {
                    return;
                }

                // Only the repository entry is removed. The save comes before LoadServers so the
                // refreshed grid matches what was persisted.
                _host.Repository.RemoveServer(server.Id);
                await _host.SaveAsync();

                AppendConsole($"Removed server record only: {server.Name}");
                LoadServers();

                MessageBox.Show(
                    this,
                    "Server record removed.",
                    "Remove Record Only",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }, "MainForm.RemoveServerRecordOnly_Click");
        }

        /// <summary>
        /// Finds every record that IsBrokenPlaceholderServer matches, lists their names for
        /// confirmation, removes them all, and saves once.
        /// </summary>
        private async void CleanBrokenServerRecords_Click(object sender, EventArgs e)
        {
            await UiSafe.RunAsync(this, async () =>
            {
                if (!RequirePermission(AppPermission.DeleteServer))
                {
                    return;
                }

                // ToList takes a snapshot first, so removing entries inside the loop does not
                // modify the collection being enumerated.
                var brokenServers = _host.Repository.Servers
                    .Where(IsBrokenPlaceholderServer)
                    .ToList();

                if (brokenServers.Count == 0)
                {
                    MessageBox.Show(
                        this,
                        "No broken placeholder server records were found.",
                        "Clean Broken Records",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    return;
                }

                // One line per server name, for example "- Alpha" and "- Beta" on separate lines,
                // is embedded in the confirmation text.
                var names = string.Join(
                    Environment.NewLine,
                    brokenServers.Select(server => $"- {server.Name}"));

                var confirm = MessageBox.Show(
                    this,
                    "Remove these broken server records?\n\n" +
                    names +
                    "\n\nThis will not delete any files from disk.",
                    "Clean Broken Records",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (confirm != DialogResult.Yes)
                {
                    return;
                }

                foreach (var server in brokenServers)
                {
                    _host.Repository.RemoveServer(server.Id);
                    AppendConsole($"Removed broken server record: {server.Name}");
                }

                // A single save covers every removal in the loop, rather than one save per record.
                await _host.SaveAsync();
                LoadServers();

                MessageBox.Show(
                    this,
                    $"{brokenServers.Count} broken server record(s) removed.",
                    "Clean Broken Records",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }, "MainForm.CleanBrokenServerRecords_Click");
        }

        /// <summary>
        /// A record counts as broken only when all three conditions hold. For example, a server
        /// with a blank InstallPath, no ports and status Stopped matches, while the same server
        /// with one port does not. This assumes Ports is never null.
        /// </summary>
        private static bool IsBrokenPlaceholderServer(ServerInstance server)
        {
            var hasNoInstallPath = string.IsNullOrWhiteSpace(server.InstallPath);
            var hasNoPorts = server.Ports.Count == 0;
            var isOffline =
                !server.Status.ToString()
                    .Equals("Running", StringComparison.OrdinalIgnoreCase);

            return hasNoInstallPath && hasNoPorts && isOffline;
        }

        /// <summary>
        /// The using declaration disposes the dialog once ShowDialog returns.
        /// </summary>
        private void CrashDiagnostics_Click(object sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.ViewLogs))
            {
                return;
            }

            var server = GetSelectedServer();

            if (server == null)
            {
                MessageBox.Show(
                    this,
                    "Select a server first.",
                    "Crash Diagnostics",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            using var form = new CrashDiagnosticsForm(_host, server);
            form.ShowDialog(this);
        }

        /// <summary>
        /// The editor needs both the server and its game profile, which is looked up by GameId. A
        /// missing profile is reported as an error instead of opening the form.
        /// </summary>
        private void ConfigEditor_Click(object sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.EditServer))
            {
                return;
            }

            var server = GetSelectedServer();
            if (server == null)
            {
                MessageBox.Show(
                    this,
                    "Select a server first.",
                    "Config Editor",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                return;
            }

            var profile = _host.Profiles.Get(server.GameId);

            if (profile == null)
            {
                MessageBox.Show(
                    this,
                    "The game profile for this server was not found.",
                    "Config Editor",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return;
            }

            using var form = new ServerConfigEditorForm(
                _host,
                server,
                profile);

            form.ShowDialog(this);

            // The grid is reloaded however the dialog closed, since the editor may have saved
            // changes.
            LoadServers();
        }

        /// <summary>
        /// Gated by InstallOrUpdateServer. Repair actions are computed before the dialog opens, and
        /// an empty list ends the flow with a message.
        /// </summary>
        private void FixServer_Click(object sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.InstallOrUpdateServer))
            {
                return;
            }

            var server = GetSelectedServer();

            if (server == null)
            {
                MessageBox.Show(
                    this,
                    "Select a server first.",
                    "Fix Server",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                return;
            }

            var actions = _host.Repairs.GetRecommendedActions(server);

            if (actions.Count == 0)
            {
                MessageBox.Show(
                    this,
                    "No repair actions are available for this server.",
                    "Fix Server",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                return;
            }

            using var form = new ServerRepairForm(_host, server, actions);

            // Only an OK result reloads the grid; cancelling leaves the list untouched.
            if (form.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            LoadServers();
        }

        /// <summary>
        /// Runs a health check on demand and shows its summary. The dialog icon follows the result
        /// status.
        /// </summary>
        private void HealthDetails_Click(object sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.ViewMetrics))
            {
                return;
            }

            var server = GetSelectedServer();

            if (server == null)
            {
                MessageBox.Show(
                    this,
                    "Select a server first.",
                    "Health Details",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                return;
            }

            var result = _host.Health.Check(server);

            MessageBox.Show(
                this,
                $"{server.Name}\n\n" +
                $"Health: {result.DisplayText}\n\n" +
                $"Details:\n{result.ReasonSummary}",
                "Server Health",
                MessageBoxButtons.OK,
                result.Status switch
                {
                    ServerHealthStatus.Healthy => MessageBoxIcon.Information,
                    ServerHealthStatus.Warning => MessageBoxIcon.Warning,
                    ServerHealthStatus.Critical => MessageBoxIcon.Error,
                    ServerHealthStatus.Offline => MessageBoxIcon.Information,
                    _ => MessageBoxIcon.Information
                });
        }

        /// <summary>
        /// Whatever the dialog result, settings are normalized and saved, then permissions and the
        /// dashboard are reapplied, because the dialog may have changed cloud settings they depend
        /// on.
        /// </summary>
        private async void CloudRemoteAccess_Click(object sender, EventArgs e)
        {
            await UiSafe.RunAsync(this, async () =>
            {
                if (!RequirePermission(AppPermission.ManageSettings))
                {
                    return;
                }

                using var form = new CloudRemoteAccessForm(_host);
                form.ShowDialog(this);
                _host.Settings.Normalize();
                await _host.SaveAsync();
                ApplyDesktopPermissions();
                UpdateDashboardSummary();
            }, "MainForm.CloudRemoteAccess_Click");
        }

        /// <summary>
        /// The || short-circuits, so the cloud feature check runs only after the view permission
        /// passes.
        /// </summary>
        private void OpenRemoteDesktop_Click(object sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.ViewServers) ||
                !RequireCloudFeature("Elsatia Remote access"))
            {
                return;
            }

            using var form = new ElsatiaRemoteIntegrationForm(_host);
            form.ShowDialog(this);
        }

        private void RemoteApi_Click(object sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.ManageSettings))
            {
                return;
            }

            // The dashboard refresh afterwards lets the API card reflect any address or enabled
            // change made in the dialog.
            using var form = new RemoteApiSettingsForm(_host);
            form.ShowDialog(this);
            UpdateDashboardSummary();
        }

        /// <summary>
        /// This is the only handler in this file with no permission check.
        /// </summary>
        private void About_Click(object sender, EventArgs e)
        {
            using var form = new AboutForm(_host);
            form.ShowDialog(this);
        }

        private void Diagnostics_Click(object sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.ViewMetrics))
            {
                return;
            }

            using var form = new StabilityDiagnosticsCenterForm(_host);
            form.ShowDialog(this);
            LoadServers();
        }

        private void GameProfiles_Click(object sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.ManageTemplates))
            {
                return;
            }

            using var form = new GameProfilesForm(_host);
            form.ShowDialog(this);
            LoadServers();
        }

        /// <summary>
        /// Both permissions are required; if the first fails, the second is not checked.
        /// </summary>
        private void GameProfileTestCenter_Click(object sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.ManageTemplates) ||
                !RequirePermission(AppPermission.InstallOrUpdateServer))
            {
                return;
            }

            using var form = new GameProfileTestCenterForm(_host, null);
            form.ShowDialog(this);
        }

        /// <summary>
        /// Builds eight cards in a fixed order around the form's value label fields, which
        /// UpdateDashboardSummary later writes to. Calling this again after an update would reset
        /// every value to "-", because CreateSummaryCard overwrites the label text.
        /// </summary>
        private FlowLayoutPanel CreateDashboardSummaryPanel()
        {
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = true,
                BackColor = UiTheme.Background,
                Padding = new Padding(0, 4, 0, 10)
            };

            panel.Controls.Add(CreateSummaryCard("Servers", _totalServersValue));
            panel.Controls.Add(CreateSummaryCard("Running", _runningServersValue));
            panel.Controls.Add(CreateSummaryCard("Busy", _busyServersValue));
            panel.Controls.Add(CreateSummaryCard("API", _apiStatusValue));
            panel.Controls.Add(CreateSummaryCard("SteamCMD", _steamCmdStatusValue));
            panel.Controls.Add(CreateSummaryCard("Backups", _backupStatusValue));
            panel.Controls.Add(CreateSummaryCard("Maintenance", _maintenanceStatusValue));
            panel.Controls.Add(CreateSummaryCard("Cloud", _cloudRelayStatusValue));

            return panel;
        }

        /// <summary>
        /// Each card is a fixed 150 by 58 panel, with the title at y=8 and the caller's value label
        /// at y=30. The value label is styled here and reused, not created.
        /// </summary>
        private Panel CreateSummaryCard(string title, Label valueLabel)
        {
            var card = new Panel
            {
                Width = 150,
                Height = 58,
                BackColor = UiTheme.PanelAlt,
                Margin = new Padding(4),
                Padding = new Padding(10)
            };

            var titleLabel = new Label
            {
                Text = title,
                ForeColor = UiTheme.MutedText,
                Font = UiTheme.SubtitleFont,
                AutoSize = true,
                Location = new Point(10, 8)
            };

            // This is the placeholder shown until UpdateDashboardSummary first runs.
            valueLabel.Text = "-";
            valueLabel.ForeColor = UiTheme.Text;
            valueLabel.Font = UiTheme.HeaderFont;
            valueLabel.AutoSize = true;
            valueLabel.Location = new Point(10, 30);

            card.Controls.Add(titleLabel);
            card.Controls.Add(valueLabel);

            return card;
        }

        /// <summary>
        /// Recomputes every dashboard card from the current repository, settings, file system and
        /// cloud gate. It writes both the text and the colour of each value label.
        /// </summary>
        private void UpdateDashboardSummary()
        {
            // A snapshot list, so the three counts below are taken from the same set of servers.
            var servers = _host.Repository.Servers.ToList();
            var total = servers.Count;
            var running = servers.Count(s => s.Status == ServerStatus.Running);
            // Busy is asked of Operations for each server. This is the same source the context
            // menu uses, not the server status.
            var busy = servers.Count(s => _host.Operations.IsBusy(s.Id));
            var apiEnabled = _host.Settings.ApiEnabled;
            // When the API is enabled, the card shows the base URL built from settings instead of
            // a state word.
            var apiAddress = apiEnabled
                ? ValnoVik.Services.LocalApiSecurityService.BuildBaseUrl(_host.Settings)
                : "Disabled";
            // Ready requires a non-blank path that exists as a file; a path that points at a
            // directory counts as Missing.
            var steamCmdReady =
                !string.IsNullOrWhiteSpace(_host.Settings.SteamCmdPath) &&
                System.IO.File.Exists(_host.Settings.SteamCmdPath);
            var backupsReady = System.IO.Directory.Exists(_host.Paths.Backups);
            var cloudRelayEnabled =
                _host.Settings.CloudRelay.Enabled;
            var cloudGate = _host.CloudProvisioning.Evaluate();
            // When the gate does not allow cloud use, the card shows the gate's own Status text.
            var cloudRelayStatus = cloudGate.IsAllowed ? "Licensed + Connected" : cloudGate.Status;

            _totalServersValue.Text = total.ToString();
            _runningServersValue.Text = running.ToString();
            _busyServersValue.Text = busy.ToString();
            _apiStatusValue.Text = apiAddress;
            _steamCmdStatusValue.Text =
                steamCmdReady ? "Ready" : "Missing";
            _cloudRelayStatusValue.Text = cloudRelayStatus;
            _backupStatusValue.Text =
                backupsReady ? "Ready" : "Missing";

            var maintenancePlans = _host.Maintenance.GetPlans();

            // A plan whose last run is still Running is shown as in progress. This takes priority
            // over any scheduled next run.
            var inProgress = maintenancePlans
                .FirstOrDefault(p =>
                    p.LastStatus == MaintenanceRunStatus.Running);

            // Only enabled plans with a next run are considered, and the earliest one wins. For
            // example, plans due at 14:00 and 09:00 on the same day yield the 09:00 plan.
            var nextPlan = maintenancePlans
                .Where(p =>
                    p.Enabled &&
                    p.NextRunUtc != null)
                .OrderBy(p =>
                    p.NextRunUtc)
                .FirstOrDefault();

            if (inProgress != null)
            {
                _maintenanceStatusValue.Text = "In progress";
                _maintenanceStatusValue.ForeColor =
                    UiTheme.Warning;
            }
            else if (nextPlan == null)
            {
                _maintenanceStatusValue.Text = "None";
                _maintenanceStatusValue.ForeColor =
                    UiTheme.MutedText;
            }
            else
            {
                // The null-forgiving operator relies on the NextRunUtc filter above, and the time
                // is converted to local time for display.
                var time =
                    nextPlan.NextRunUtc!.Value.ToLocalTime();

                // A run due today in local time shows as "Today 3:05 PM". Any other day shows the
                // abbreviated month and day before the time.
                _maintenanceStatusValue.Text =
                    time.Date == DateTimeOffset.Now.Date
                        ? $"Today {time:h:mm tt}"
                        : time.ToString("MMM d h:mm tt");

                _maintenanceStatusValue.ForeColor =
                    UiTheme.Accent;
            }

            _runningServersValue.ForeColor =
                running > 0 ? UiTheme.Success : UiTheme.Text;

            _busyServersValue.ForeColor =
                busy > 0 ? UiTheme.Warning : UiTheme.Text;

            _apiStatusValue.ForeColor =
                apiEnabled ? UiTheme.Success : UiTheme.MutedText;

            _steamCmdStatusValue.ForeColor =
                steamCmdReady ? UiTheme.Success : UiTheme.Danger;

            _backupStatusValue.ForeColor =
                backupsReady ? UiTheme.Success : UiTheme.Danger;

            // Green when the gate allows cloud use. Otherwise the colour is warning if the relay
            // is enabled, since it is configured but not allowed, or danger if it is disabled.
            _cloudRelayStatusValue.ForeColor =
                cloudGate.IsAllowed ? UiTheme.Success :
                cloudRelayEnabled ? UiTheme.Warning : UiTheme.Danger;
        }

        /// <summary>
        /// The started entry is written before RunUiTaskAsync, so it is recorded even if the action
        /// later fails. Success adds a completed entry and a success alert. A failure adds an Error
        /// entry with the exception message, sends a failure alert, then rethrows so RunUiTaskAsync
        /// still sees the error. operationName must match the names in SendOperationAlertAsync to
        /// get a specific alert type.
        /// </summary>
        private async Task RunServerOperationAsync(
            string status,
            ServerInstance server,
            string operationName,
            Func<CancellationToken, Task> action)
        {
            _timeline.Add(
                server.Id,
                server.Name,
                GetTimelineStartedType(operationName),
                $"{operationName} started.");

            await RunUiTaskAsync(status, async () =>
            {
                try
                {
                    await _host.Operations.RunAsync(server, operationName, action);

                    _timeline.Add(
                        server.Id,
                        server.Name,
                        GetTimelineCompletedType(operationName),
                        $"{operationName} completed successfully.");

                    await SendOperationAlertAsync(server, operationName, success: true);
                }
                catch (Exception ex)
                {
                    _timeline.Add(
                        server.Id,
                        server.Name,
                        ServerStatusTimelineType.Error,
                        $"{operationName} failed.",
                        ex.Message);

                    await SendOperationAlertAsync(server, operationName, success: false, ex.Message);

                    // A bare throw keeps the original stack trace for whatever handles the
                    // exception in RunUiTaskAsync.
                    throw;
                }
            });
        }

        /// <summary>
        /// Maps the operation name and outcome to an alert type, severity and text. Send errors are
        /// caught and logged, so an alert failure cannot change the outcome RunServerOperationAsync
        /// reports or hide its rethrow.
        /// </summary>
        private async Task SendOperationAlertAsync(
            ServerInstance server,
            string operationName,
            bool success,
            string? errorMessage = null)
        {
            // Names are matched exactly, so any other name, or a different spelling, gets Generic.
            // A failed "Stop" maps to ServerCrashed, and failed Start or Restart map to
            // CommandFailed.
            var alertType = operationName switch
            {
                "Start" => success ? AlertEventType.ServerStarted : AlertEventType.CommandFailed,
                "Stop" => success ? AlertEventType.ServerStopped : AlertEventType.ServerCrashed,
                "Restart" => success ? AlertEventType.ServerRestarted : AlertEventType.CommandFailed,
                "Backup" => success ? AlertEventType.BackupCreated : AlertEventType.BackupFailed,
                "Install / Update" => success ? AlertEventType.UpdateSucceeded : AlertEventType.UpdateFailed,
                _ => AlertEventType.Generic
            };

            // For example, a failed "Backup" yields BackupFailed with Critical severity, the title
            // "Backup failed" and the original exception message as detail.
            var severity = success ? AlertSeverity.Info : AlertSeverity.Critical;

            var title = success
                ? $"{operationName} completed"
                : $"{operationName} failed";

            var message = success
                ? $"{server.Name}: {operationName} completed successfully."
                : $"{server.Name}: {operationName} failed.";

            try
            {
                await _alerts.SendServerAlertAsync(
                    server,
                    alertType,
                    severity,
                    title,
                    message,
                    errorMessage);
            }
            catch (Exception ex)
            {
                // Alert failures are reported only to the console, so the operation itself still
                // counts as completed or failed as before.
                AppendConsole("Alert send failed: " + ex.Message);
            }
        }
    }
}
