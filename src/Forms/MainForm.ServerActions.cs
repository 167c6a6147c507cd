/*
 * Server actions for the main window: permission-gated handlers that open modal dialogs and then
 * refresh the grid, the dashboard or the monitor timers; two timer ticks that run resource alerts
 * and due scheduled task profiles; the server context menu; and start, stop, restart, install and
 * backup of the selected server. Most handlers follow the same order: check permissions, get the
 * selected server, show the dialog, then save or reload. Server operations go through
 * RunServerOperationAsync with a status text, a label and a delegate that receives a cancellation
 * token. The ticks share `_host.AutomationActive` and their own in-progress flags, so a slow check
 * is never started twice.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

public sealed partial class MainForm : Form
{
    private void UpdateInsecureApiBanner()
    {
        try
        {
            var settings = _host.Settings;
            bool show = settings.ApiEnabled && !settings.ApiUseTls
                && !LocalApiSecurityService.IsLoopback(settings.ApiBindAddress);
            if (show)
            {
                _insecureApiBanner.Text =
                    $"INSECURE: Local API is serving unencrypted HTTP on the LAN ({settings.ApiBindAddress}:{settings.ApiPort}). " +
                    "Tokens and traffic can be read on this network. Click to enable HTTPS.";
            }
            // Visible is written only when it differs from `show`, so repeated refreshes with
            // unchanged settings leave the control untouched.
            if (_insecureApiBanner.Visible != show)
            {
                _insecureApiBanner.Visible = show;
            }
        }
        catch
        {
            // Ignore banner refresh failures.
        }
    }

    /// <summary>
    /// The banner is refreshed after the dialog closes because the dialog can change the API, TLS
    /// or bind settings that decide whether it shows.
    /// </summary>
    private void OpenRemoteApiSettingsFromBanner()
    {
        if (!RequirePermission(AppPermission.ManageSettings))
        {
            return;
        }

        using var form = new RemoteApiSettingsForm(_host);
        form.ShowDialog(this);
        UpdateInsecureApiBanner();
    }

    private void LeaveFeedback_Click(object? sender, EventArgs e)
    {
        using var form = new FeedbackForm();
        form.ShowDialog(this);
    }

    /// <summary>
    /// The permissions dialog can change users and their rights, so the session reloads the
    /// signed-in user afterwards. A false result locks the desktop instead of leaving the old
    /// rights in effect.
    /// </summary>
    private void Permissions_Click(object? sender, EventArgs e)
    {
        if (!RequirePermission(AppPermission.ManageUsers))
        {
            return;
        }

        using var form = new PermissionsForm(_host.Paths.DataRoot, _session);
        form.ShowDialog(this);
        if (!_session.RefreshCurrentUser())
        {
            LockDesktop(false);
        }
    }

    /// <summary>
    /// The check interval is floored at 15 seconds and converted to milliseconds: a setting of 5
    /// gives 15000 ms and 60 gives 60000 ms. The interval is set whether or not the timer runs, and
    /// both timers are started or stopped to match the launch settings each time. This is called
    /// again after dialogs that can change those settings.
    /// </summary>
    private void ApplyLaunchMonitorPreferences()
    {
        _resourceAlertTimer.Interval = Math.Max(15, _resourceAlerts.GetSettings().CheckIntervalSeconds) * 1000;
        if (_host.Settings.StartResourceAlertsOnLaunch)
        {
            _resourceAlertTimer.Start();
        }
        else
        {
            _resourceAlertTimer.Stop();
        }

        if (_host.Settings.StartScheduledTasksOnLaunch)
        {
            _scheduledTaskProfileTimer.Start();
        }
        else
        {
            _scheduledTaskProfileTimer.Stop();
        }
    }

    private void ResourceAlerts_Click(object? sender, EventArgs e)
    {
        if (!RequirePermission(AppPermission.ManageResourceAlerts))
        {
            return;
        }

        using var form = new ResourceAlertsForm(_host);
        form.ShowDialog(this);
        ApplyLaunchMonitorPreferences();
    }

    /// <summary>
    /// Ticks keep arriving while the check is awaited, so the flag makes any overlapping tick
    /// return at once. Ticks are also skipped while automation is inactive. A failure is written to
    /// the console, and the flag is cleared in finally so one failed check does not block every
    /// later tick.
    /// </summary>
    private async void ResourceAlertTimer_Tick(object? sender, EventArgs e)
    {
        if (_checkingResourceAlerts || !_host.AutomationActive)
        {
            return;
        }

        _checkingResourceAlerts = true;
        try
        {
            await _resourceAlerts.CheckAllAsync(AppendConsole, CancellationToken.None);
        }
        catch (Exception ex)
        {
            AppendConsole("Resource alert check failed: " + ex.Message);
        }
        finally
        {
            _checkingResourceAlerts = false;
        }
    }

    private void Alerts_Click(object? sender, EventArgs e)
    {
        if (!RequirePermission(AppPermission.ManageAlerts))
        {
            return;
        }

        using var form = new AlertSettingsForm(_host);
        form.ShowDialog(this);
    }

    private void TaskProfiles_Click(object? sender, EventArgs e)
    {
        if (!RequirePermission(AppPermission.ManageScheduledTasks))
        {
            return;
        }

        using var form = new ScheduledTaskProfilesForm(_host);
        form.ShowDialog(this);
        LoadServers();
    }

    /// <summary>
    /// This uses the same guard pattern as the resource alert tick: skip while a run is in progress
    /// or automation is off, log failures, and always clear the flag.
    /// </summary>
    private async void ScheduledTaskProfileTimer_Tick(object? sender, EventArgs e)
    {
        if (_checkingScheduledTaskProfiles || !_host.AutomationActive)
        {
            return;
        }

        _checkingScheduledTaskProfiles = true;
        try
        {
            await _scheduledTaskProfiles.RunDueProfilesAsync(AppendConsole, CancellationToken.None);
        }
        catch (Exception ex)
        {
            AppendConsole("Scheduled task profile check failed: " + ex.Message);
        }
        finally
        {
            _checkingScheduledTaskProfiles = false;
        }
    }

    /// <summary>
    /// Configures the shared filter fields and lays them out as label-control pairs. Controls are
    /// added in order, so the flow panel shows them left to right and wraps onto new lines when
    /// narrow. The combo boxes use DropDownList, so only listed entries can be picked and no free
    /// text is typed.
    /// </summary>
    private Control CreateServerFilterPanel()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            BackColor = UiTheme.Background,
            Padding = new Padding(0, 0, 0, 8)
        };

        // The top padding on each label lines its text up with the taller input controls beside
        // it.
        var searchLabel = new Label { Text = "Search", ForeColor = UiTheme.MutedText, AutoSize = true, Padding = new Padding(0, 7, 6, 0) };
        _serverSearchBox.Width = 220;
        _serverSearchBox.Margin = new Padding(0, 2, 12, 2);
        UiTheme.StyleTextBox(_serverSearchBox);

        var gameLabel = new Label { Text = "Game", ForeColor = UiTheme.MutedText, AutoSize = true, Padding = new Padding(0, 7, 6, 0) };
        _gameFilterBox.Width = 210;
        _gameFilterBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _gameFilterBox.Margin = new Padding(0, 2, 12, 2);
        _gameFilterBox.BackColor = UiTheme.Panel;
        _gameFilterBox.ForeColor = UiTheme.Text;

        var clusterLabel = new Label { Text = "Cluster", ForeColor = UiTheme.MutedText, AutoSize = true, Padding = new Padding(0, 7, 6, 0) };
        _clusterFilterBox.Width = 200;
        _clusterFilterBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _clusterFilterBox.Margin = new Padding(0, 2, 12, 2);
        _clusterFilterBox.BackColor = UiTheme.Panel;
        _clusterFilterBox.ForeColor = UiTheme.Text;

        var categoryLabel = new Label { Text = "Category", ForeColor = UiTheme.MutedText, AutoSize = true, Padding = new Padding(0, 7, 6, 0) };
        _categoryFilterBox.Width = 180;
        _categoryFilterBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _categoryFilterBox.Margin = new Padding(0, 2, 12, 2);
        _categoryFilterBox.BackColor = UiTheme.Panel;
        _categoryFilterBox.ForeColor = UiTheme.Text;

        var tagLabel = new Label { Text = "Tag", ForeColor = UiTheme.MutedText, AutoSize = true, Padding = new Padding(0, 7, 6, 0) };
        _tagFilterBox.Width = 170;
        _tagFilterBox.Margin = new Padding(0, 2, 12, 2);
        UiTheme.StyleTextBox(_tagFilterBox);

        // "Clear Filters" is the only control created here that is not a field; its click goes to
        // ClearServerFilters_Click.
        var clearButton = CreateButton("Clear Filters", ClearServerFilters_Click, null, false);

        panel.Controls.Add(searchLabel);
        panel.Controls.Add(_serverSearchBox);
        panel.Controls.Add(gameLabel);
        panel.Controls.Add(_gameFilterBox);
        panel.Controls.Add(clusterLabel);
        panel.Controls.Add(_clusterFilterBox);
        panel.Controls.Add(categoryLabel);
        panel.Controls.Add(_categoryFilterBox);
        panel.Controls.Add(tagLabel);
        panel.Controls.Add(_tagFilterBox);
        panel.Controls.Add(clearButton);
        return panel;
    }

    /// <summary>
    /// The control center can change many settings, so the grid, the dashboard summary and the
    /// monitor timers are all refreshed after it closes.
    /// </summary>
    private void ControlCenter_Click(object? sender, EventArgs e)
    {
        if (!RequirePermission(AppPermission.ManageSettings))
        {
            return;
        }

        using var form = new AppControlCenterForm(_host, _session);
        form.ShowDialog(this);
        LoadServers();
        UpdateDashboardSummary();
        ApplyLaunchMonitorPreferences();
    }

    /// <summary>
    /// Runs inside UiSafe.RunAsync, which receives this handler's qualified name. The duplicate
    /// needs both the EditServer permission and cloud provisioning.
    /// </summary>
    private async void DuplicateServer_Click(object? sender, EventArgs e)
    {
        await UiSafe.RunAsync(this, async () =>
        {
            if (!RequirePermission(AppPermission.EditServer))
            {
                return;
            }
            if (!RequireCloudProvisioning())
            {
                return;
            }

            var server = GetSelectedServer();
            if (server == null)
            {
                MessageBox.Show(this, "Select a server first.", "Duplicate Server", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var form = new DuplicateServerForm(_host, server);
            // Cancel, or OK without a produced server, leaves the repository unchanged.
            if (form.ShowDialog(this) != DialogResult.OK || form.DuplicatedServer == null)
            {
                return;
            }

            // Only the new record is stored and saved here; as the message says, the server still
            // has to be installed into its folder with Install / Update.
            _host.Repository.UpsertServer(form.DuplicatedServer);
            await _host.SaveAsync();
            AppendConsole("Duplicated server: " + server.Name + " -> " + form.DuplicatedServer.Name);
            LoadServers();
            MessageBox.Show(this,
                "Duplicated server created:\n\n" + form.DuplicatedServer.Name + "\n\nUse Install / Update to install this server into its new folder.",
                "Duplicate Server",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }, nameof(MainForm) + "." + nameof(DuplicateServer_Click), true);
    }

    private async void ServerNotes_Click(object? sender, EventArgs e)
    {
        await UiSafe.RunAsync(this, async () =>
        {
            if (!RequirePermission(AppPermission.EditServer))
            {
                return;
            }

            var server = GetSelectedServer();
            if (server == null)
            {
                MessageBox.Show(this, "Select a server first.", "Server Notes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The dialog gets the selected server itself, and on OK that same object is upserted
            // and saved, so any notes the dialog changed go with it.
            using var form = new ServerNotesForm(server);
            if (form.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            _host.Repository.UpsertServer(server);
            await _host.SaveAsync();
            AppendConsole("Updated notes for server: " + server.Name);
            LoadServers();
        }, nameof(MainForm) + "." + nameof(ServerNotes_Click), true);
    }

    private async void ServerPerformance_Click(object? sender, EventArgs e)
    {
        await UiSafe.RunAsync(this, async () =>
        {
            var server = GetSelectedServer();
            if (server == null)
            {
                MessageBox.Show(this, "Select a server first.", "Performance", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // On OK the server's UpdatedAtUtc is stamped before it is upserted and saved. The grid
            // is not reloaded here.
            using var form = new ServerPerformanceForm(server);
            if (form.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            server.UpdatedAtUtc = DateTime.UtcNow;
            _host.Repository.UpsertServer(server);
            await _host.SaveAsync();
            AppendConsole("Updated performance settings for server: " + server.Name);
        }, nameof(MainForm) + "." + nameof(ServerPerformance_Click), true);
    }

    private void PortForwarding_Click(object? sender, EventArgs e)
    {
        var server = GetSelectedServer();
        if (server == null)
        {
            MessageBox.Show(this, "Select a server first.", "Port Forwarding", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Only opens the dialog; nothing is saved by this handler.
        using var form = new PortForwardingForm(_host, server);
        form.ShowDialog(this);
    }

    /// <summary>
    /// The item-count guard makes this run only once; a second call would otherwise add every item
    /// again and attach the Opening and CellMouseDown handlers twice.
    /// </summary>
    private void InitializeServerContextMenu()
    {
        if (_serverContextMenu.Items.Count > 0)
        {
            return;
        }

        // The async lambdas ignore sender and event args and await the selected-server operation.
        // Each item is created with the permission that matches its action.
        _ctxStart = CreateContextItem("Start", async (_, _) => await StartSelectedServerAsync(), AppPermission.StartServer);
        _ctxStop = CreateContextItem("Stop", async (_, _) => await StopSelectedServerAsync(), AppPermission.StopServer);
        _ctxRestart = CreateContextItem("Restart", async (_, _) => await RestartSelectedServerAsync(), AppPermission.RestartServer);
        _ctxInstallUpdate = CreateContextItem("Install / Update", async (_, _) => await InstallOrUpdateSelectedServerAsync(), AppPermission.InstallOrUpdateServer);
        _ctxCreateBackup = CreateContextItem("Create Backup", async (_, _) => await CreateBackupSelectedServerAsync(), AppPermission.ManageBackups);
        _ctxBackups = CreateContextItem("Backup & Recovery Center", Backups_Click, AppPermission.ManageBackups);
        _ctxNotes = CreateContextItem("Server Notes", ServerNotes_Click, AppPermission.EditServer);
        // In ToolStrip text, "&&" shows a literal ampersand instead of marking a mnemonic key.
        _ctxPerformance = CreateContextItem("Performance && Limits", ServerPerformance_Click, AppPermission.EditServer);
        _ctxPortForwarding = CreateContextItem("Port Forwarding", PortForwarding_Click, AppPermission.EditServer);
        _ctxConfig = CreateContextItem("Config Editor", ConfigEditor_Click, AppPermission.EditServer);
        _ctxHealth = CreateContextItem("Health Details", HealthDetails_Click, AppPermission.ViewMetrics);
        _ctxRepair = CreateContextItem("Fix Server", FixServer_Click, AppPermission.InstallOrUpdateServer);
        _ctxCrashDiagnostics = CreateContextItem("Crash Diagnostics", CrashDiagnostics_Click, AppPermission.ViewLogs);
        _ctxOpenInstall = CreateContextItem("Open Install Folder", OpenInstallFolder_Click, AppPermission.ViewServers);
        _ctxOpenConfig = CreateContextItem("Open Config Folder", OpenConfigFolder_Click, AppPermission.ViewServers);
        _ctxOpenLogs = CreateContextItem("Open Logs Folder", OpenLogsFolder_Click, AppPermission.ViewLogs);
        _ctxOpenBackups = CreateContextItem("Open Backup Folder", OpenBackupFolder_Click, AppPermission.ManageBackups);
        _ctxDuplicate = CreateContextItem("Duplicate Server", DuplicateServer_Click, AppPermission.EditServer);
        _ctxDelete = CreateContextItem("Remove + Delete Files", RemoveServer_Click, AppPermission.DeleteServer);
        _ctxRemoveRecordOnly = CreateContextItem("Remove Record Only", RemoveServerRecordOnly_Click, AppPermission.DeleteServer);

        // Separators split the menu into lifecycle, editing, diagnostics, folder and removal
        // groups, in the order listed.
        _serverContextMenu.Items.AddRange(new ToolStripItem[]
        {
            _ctxStart, _ctxStop, _ctxRestart, _ctxInstallUpdate,
            new ToolStripSeparator(),
            _ctxDuplicate, _ctxCreateBackup, _ctxBackups, _ctxConfig, _ctxNotes, _ctxPerformance, _ctxPortForwarding,
            new ToolStripSeparator(),
            _ctxHealth, _ctxRepair, _ctxCrashDiagnostics,
            new ToolStripSeparator(),
            _ctxOpenInstall, _ctxOpenConfig, _ctxOpenLogs, _ctxOpenBackups,
            new ToolStripSeparator(),
            _ctxRemoveRecordOnly, _ctxDelete
        });

        _serverContextMenu.Opening += ServerContextMenu_Opening;
        UiTheme.StyleContextMenu(_serverContextMenu);
        // The menu is attached to the grid, and the grid's mouse-down handler is hooked at the
        // same time.
        _serverGrid.ContextMenuStrip = _serverContextMenu;
        _serverGrid.CellMouseDown += ServerGrid_CellMouseDown;
    }

    /// <summary>
    /// Returns true without asking when confirmations are turned off. The action word is
    /// capitalised for the prompt, so "stop" on server Alpha gives "Stop 'Alpha'?" with the title
    /// "Confirm stop". An empty action would throw at action[0].
    /// </summary>
    private bool ConfirmStartStopAction(ServerInstance server, string action)
    {
        if (!_host.Settings.ConfirmStartStopActions)
        {
            return true;
        }

        var result = MessageBox.Show(
            this,
            $"{char.ToUpperInvariant(action[0])}{action[1..]} '{server.Name}'?",
            "Confirm " + action,
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        return result == DialogResult.Yes;
    }

    /// <summary>
    /// Steps run in this order: permission, selection (no selection returns silently),
    /// confirmation, preflight, then the start. A failed preflight shows the details dialog and
    /// then an error, and nothing is started.
    /// </summary>
    private async Task StartSelectedServerAsync()
    {
        if (!RequirePermission(AppPermission.StartServer))
        {
            return;
        }

        var server = GetSelectedServer();
        if (server == null)
        {
            return;
        }

        if (!ConfirmStartStopAction(server, "start"))
        {
            return;
        }

        var preflightResult = _preflightService.Check(server);
        if (!preflightResult.CanStart)
        {
            using var preflightForm = new PreflightCheckForm(preflightResult);
            preflightForm.ShowDialog(this);
            MessageBox.Show(this, "Server failed preflight checks. Fix the blocking issue(s) before starting.", "Preflight Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // RunServerOperationAsync receives the status text, the server, the operation label and
        // the work delegate; the delegate receives the token it passes to StartAsync.
        await RunServerOperationAsync("Starting " + server.Name + "...", server, "Start", async token =>
        {
            await _host.Processes.StartAsync(server, token);
            AppendConsole("Started server: " + server.Name);
        });
    }

    private async Task StopSelectedServerAsync()
    {
        if (!RequirePermission(AppPermission.StopServer))
        {
            return;
        }

        var server = GetSelectedServer();
        if (server == null)
        {
            return;
        }

        if (!ConfirmStartStopAction(server, "stop"))
        {
            return;
        }

        await RunServerOperationAsync("Stopping " + server.Name + "...", server, "Stop", async token =>
        {
            await _host.Processes.StopAsync(server, token);
            AppendConsole("Stopped server: " + server.Name);
        });
    }

    /// <summary>
    /// Restart goes through the RestartUpdates service rather than a separate stop and start on the
    /// process service.
    /// </summary>
    private async Task RestartSelectedServerAsync()
    {
        if (!RequirePermission(AppPermission.RestartServer))
        {
            return;
        }

        var server = GetSelectedServer();
        if (server == null)
        {
            return;
        }

        if (!ConfirmStartStopAction(server, "restart"))
        {
            return;
        }

        await RunServerOperationAsync("Restarting " + server.Name + "...", server, "Restart", async token =>
        {
            await _host.RestartUpdates.RestartAsync(server, token);
            AppendConsole("Restarted server: " + server.Name);
        });
    }

    private async Task InstallOrUpdateSelectedServerAsync()
    {
        if (!RequirePermission(AppPermission.InstallOrUpdateServer))
        {
            return;
        }

        var server = GetSelectedServer();
        if (server == null)
        {
            return;
        }

        // The game profile is looked up by the server's GameId before the operation begins; a
        // missing profile shows an error and nothing runs.
        var profile = _host.Profiles.Get(server.GameId);
        if (profile == null)
        {
            MessageBox.Show(this, "Game profile not found.", "Install / Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        await RunServerOperationAsync("Installing/updating " + server.Name + "...", server, "Install / Update", async token =>
        {
            await _host.GameInstaller.InstallOrUpdateAsync(server, profile, true, token);
            AppendConsole("Install/update completed: " + server.Name);
        });
    }

    private async Task CreateBackupSelectedServerAsync()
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

        // The path is set inside the delegate, so it stays null when the delegate does not run to
        // completion. In that case no dialog is shown, and a blank path is treated the same way.
        string? backupPath = null;
        await RunServerOperationAsync("Creating backup for " + server.Name + "...", server, "Backup", async token =>
        {
            backupPath = await _host.Backups.CreateBackupAsync(server, token);
            AppendConsole("Backup created: " + server.Name);
        });

        if (!string.IsNullOrWhiteSpace(backupPath))
        {
            MessageBox.Show(this, backupPath, "Backup Created", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
    /// <summary>
    /// Needs EditServer, ManageBackups and cloud provisioning; evaluation stops at the first
    /// failing check.
    /// </summary>
    private void MigrationCenter_Click(object? sender, EventArgs e)
    {
        if (!RequirePermission(AppPermission.EditServer) || !RequirePermission(AppPermission.ManageBackups) || !RequireCloudProvisioning())
        {
            return;
        }

        var server = GetSelectedServer();
        if (server == null)
        {
            MessageBox.Show(this, "Select a server first.", "Server Migration & Clone Center", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // A server already busy with another operation is refused, and the message names that
        // operation.
        if (_host.Operations.IsBusy(server.Id))
        {
            MessageBox.Show(this, server.Name + " is busy with: " + _host.Operations.GetCurrentOperation(server.Id), "Server Busy", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var form = new MigrationCenterForm(_host, server);
        form.ShowDialog(this);
        LoadServers();
        UpdateDashboardSummary();
    }

    /// <summary>
    /// Needs four checks, stopping at the first that fails. Unlike the other centers, no selection
    /// is required: the selected server, which may be null, is passed straight to the form.
    /// </summary>
    private void MaintenanceCenter_Click(object? sender, EventArgs e)
    {
        if (!RequirePermission(AppPermission.ManageScheduledTasks) ||
            !RequirePermission(AppPermission.ManageBackups) ||
            !RequirePermission(AppPermission.InstallOrUpdateServer) ||
            !RequireCloudProvisioning())
        {
            return;
        }

        var server = GetSelectedServer();
        using var form = new MaintenanceCenterForm(_host, server);
        form.ShowDialog(this);
        LoadServers();
        UpdateDashboardSummary();
    }

    /// <summary>
    /// Needs both view permissions and the named cloud feature, and does not depend on the selected
    /// server.
    /// </summary>
    private void FleetCenter_Click(object? sender, EventArgs e)
    {
        if (!RequirePermission(AppPermission.ViewMetrics) ||
            !RequirePermission(AppPermission.ViewServers) ||
            !RequireCloudFeature("Fleet Center"))
        {
            return;
        }

        using var form = new FleetCenterForm(_host, _session);
        form.ShowDialog(this);
        LoadServers();
        UpdateDashboardSummary();
    }

    private void GameTools_Click(object? sender, EventArgs e)
    {
        if (!RequirePermission(AppPermission.EditServer))
        {
            return;
        }

        var server = GetSelectedServer();
        if (server == null)
        {
            MessageBox.Show(this, "Select a server first.", "Game Tools", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var form = new GameToolsForm(_host, server);
        form.ShowDialog(this);
    }

    /// <summary>
    /// The RCON center is given the session along with the server, and the grid is reloaded when it
    /// closes.
    /// </summary>
    private void PlayerRconCenter_Click(object? sender, EventArgs e)
    {
        if (!RequirePermission(AppPermission.ViewMetrics) || !RequireCloudProvisioning())
        {
            return;
        }

        var server = GetSelectedServer();
        if (server == null)
        {
            MessageBox.Show(this, "Select a server first.", "Player & RCON Center", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var form = new PlayerRconCenterForm(_host, server, _session);
        form.ShowDialog(this);
        LoadServers();
    }

    /// <summary>
    /// This same handler backs the "Backup &amp; Recovery Center" context menu item.
    /// </summary>
    private void Backups_Click(object? sender, EventArgs e)
    {
        if (!RequirePermission(AppPermission.ManageBackups))
        {
            return;
        }

        var server = GetSelectedServer();
        if (server == null)
        {
            MessageBox.Show(this, "Select a server first.", "Backup & Recovery Center", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var form = new BackupBrowserForm(_host, server);
        form.ShowDialog(this);
        LoadServers();
    }

    /// <summary>
    /// With no server selected this returns silently instead of showing a message. The folder path
    /// comes from the shortcut service's install folder for the server.
    /// </summary>
    private void OpenInstallFolder_Click(object? sender, EventArgs e)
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

        _host.FolderShortcuts.OpenFolder(_host.FolderShortcuts.GetInstallFolder(server), "Install Folder", false);
    }
}
