/*
 * Connects the main window to host service events and to the server grid and filter controls,
 * rebuilds the filtered server list, and handles adding, removing and configuring servers as well
 * as the close-to-tray and shutdown sequence. Host events that change servers or maintenance plans
 * go through SafeLoadServers, which posts LoadServers to the UI thread when needed, while output
 * and event lines go to the console. LoadServers repopulates the three filter combo boxes before
 * it filters rows, and _loadingServerFilters keeps that repopulation from starting another reload.
 * _hostEventsWired makes wiring and unwiring idempotent, and closing runs as a cancel-then-reissue
 * sequence driven by _shutdownInProgress and _shutdownComplete.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows.Forms;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// The flag stops a second call from subscribing every handler twice, which would make each
    /// event reload or print twice. FormClosing is the one subscription UnwireEvents leaves
    /// attached, so the handler still sees the Close posted after shutdown finishes.
    /// </summary>
    private void WireEvents()
    {
        if (_hostEventsWired)
            return;

        _hostEventsWired = true;
        // Installer output and process output share one handler, so both end up in the same
        // console.
        _host.GameInstaller.OutputReceived += HostOutputReceived;
        _host.Processes.OutputReceived += HostOutputReceived;
        _host.Processes.ServerChanged += HostServerChanged;
        _host.Events.EventAdded += HostEventAdded;
        _host.Maintenance.PlansChanged += HostMaintenancePlansChanged;
        _serverGrid.SelectionChanged += ServerGridSelectionChanged;
        _serverGrid.CellDoubleClick += ServerGridCellDoubleClick;
        _serverSearchBox.TextChanged += ServerSearchTextChanged;
        _gameFilterBox.SelectedIndexChanged += ComboFilterSelectedIndexChanged;
        _clusterFilterBox.SelectedIndexChanged += ComboFilterSelectedIndexChanged;
        _categoryFilterBox.SelectedIndexChanged += CategoryFilterSelectedIndexChanged;
        _tagFilterBox.TextChanged += TagFilterTextChanged;
        FormClosing += MainForm_FormClosing;
    }

    /// <summary>
    /// Called from both FormClosing and Dispose, so whichever runs second finds the flag cleared
    /// and does nothing.
    /// </summary>
    private void UnwireEvents()
    {
        if (!_hostEventsWired)
            return;

        _hostEventsWired = false;
        _host.GameInstaller.OutputReceived -= HostOutputReceived;
        _host.Processes.OutputReceived -= HostOutputReceived;
        _host.Processes.ServerChanged -= HostServerChanged;
        _host.Events.EventAdded -= HostEventAdded;
        _host.Maintenance.PlansChanged -= HostMaintenancePlansChanged;
        _serverGrid.SelectionChanged -= ServerGridSelectionChanged;
        _serverGrid.CellDoubleClick -= ServerGridCellDoubleClick;
        _serverSearchBox.TextChanged -= ServerSearchTextChanged;
        _gameFilterBox.SelectedIndexChanged -= ComboFilterSelectedIndexChanged;
        _clusterFilterBox.SelectedIndexChanged -= ComboFilterSelectedIndexChanged;
        _categoryFilterBox.SelectedIndexChanged -= CategoryFilterSelectedIndexChanged;
        _tagFilterBox.TextChanged -= TagFilterTextChanged;
    }

    private void HostOutputReceived(object? sender, string line)
    {
        AppendConsole(line);
    }

    /// <summary>
    /// The changed server is ignored and the whole list is rebuilt. SafeLoadServers is used so that
    /// a call raised off the UI thread is posted to it.
    /// </summary>
    private void HostServerChanged(object? sender, ServerInstance server)
    {
        SafeLoadServers();
    }

    private void HostEventAdded(object? sender, ServerEvent ev)
    {
        // For example, an event of type Warning with message "Disk low" prints "[Warning] Disk
        // low".
        AppendConsole($"[{ev.Type}] {ev.Message}");
    }

    private void HostMaintenancePlansChanged(object? sender, EventArgs e)
    {
        SafeLoadServers();
    }

    private void ServerGridSelectionChanged(object? sender, EventArgs e)
    {
        LoadSelectedConsoleTail();
    }

    private void ServerGridCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        OpenSelectedServerDetails();
    }

    private void ServerSearchTextChanged(object? sender, EventArgs e)
    {
        // Each text change, so each keystroke, rebuilds the full row list.
        LoadServers();
    }

    private void ComboFilterSelectedIndexChanged(object? sender, EventArgs e)
    {
        // RefreshGameFilterOptions and the other refresh methods set SelectedItem while
        // repopulating, which raises this event. Without the flag check, LoadServers would call
        // itself again from inside its own refresh.
        if (!_loadingServerFilters)
            LoadServers();
    }

    private void CategoryFilterSelectedIndexChanged(object? sender, EventArgs e)
    {
        ComboFilterSelectedIndexChanged(sender, e);
    }

    private void TagFilterTextChanged(object? sender, EventArgs e)
    {
        LoadServers();
    }

    /// <summary>
    /// Trace: a user close with CloseToTray on and _allowExit false is cancelled and the window is
    /// hidden. Any other first close is cancelled and starts shutdown. A close during shutdown is
    /// cancelled and ignored. After shutdown, the posted Close finds _allowExit true and
    /// _shutdownComplete true, so it returns without cancelling and the form closes.
    /// </summary>
    private async void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        var closingByUser = e.CloseReason == CloseReason.UserClosing;
        if (!_allowExit && closingByUser && _host.Settings.CloseToTray)
        {
            e.Cancel = true;
            HideToTray();
            return;
        }

        if (_shutdownComplete)
            return;

        // Cancel must be set before the first await. The handler returns to WinForms at that
        // point, and the close decision is read then.
        e.Cancel = true;
        if (_shutdownInProgress)
            return;

        _shutdownInProgress = true;
        // Set before the awaited shutdown so the follow-up Close skips the tray branch.
        _allowExit = true;

        // Unwiring first stops host events raised during shutdown from reloading the grid or
        // writing to the console.
        UnwireEvents();
        CloseActivityConsole();

        _metricsTimer.Stop();
        _resourceAlertTimer.Stop();
        _scheduledTaskProfileTimer.Stop();
        _sessionValidationTimer.Stop();
        _offlineGraceTimer.Stop();

        if (_trayIcon != null)
        {
            // The icon is hidden before disposal so it is removed from the notification area right
            // away.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            _trayIcon = null;
        }

        _trayMenu?.Dispose();
        _trayMenu = null;
        _insecureApiBannerTimer.Stop();

        try
        {
            // Host shutdown is given 15 seconds. A failure is recorded in the console buffer
            // rather than shown, and the close still goes ahead.
            await _host.ShutdownAsync(TimeSpan.FromSeconds(15));
        }
        catch (Exception ex)
        {
            _consoleBuffer.AppendLine($"Shutdown warning: {ex.Message}");
        }
        finally
        {
            _shutdownComplete = true;
            _shutdownInProgress = false;
            // BeginInvoke posts Close to run after this handler has finished. It needs a live
            // window handle, hence the IsDisposed and IsHandleCreated check.
            if (!IsDisposed && IsHandleCreated)
                BeginInvoke(new Action(Close));
        }
    }

    /// <summary>
    /// The field is cleared before closing, so a second call (FormClosing followed by Dispose) sees
    /// null and returns. Close and Dispose errors from a form that is already torn down are
    /// ignored.
    /// </summary>
    private void CloseActivityConsole()
    {
        var consoleForm = _activityConsoleForm;
        _activityConsoleForm = null;
        if (consoleForm == null || consoleForm.IsDisposed)
            return;

        try
        {
            consoleForm.Close();
            consoleForm.Dispose();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Runs only for explicit disposal. The wired flag and the cleared console field make
            // it a no-op if FormClosing already did this work.
            UnwireEvents();
            CloseActivityConsole();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// A permission-gated button is recorded in _permissionControls and gets a wrapped click that
    /// calls RequirePermission on every click, so onClick runs only if that returns true. Buttons
    /// without a permission are wired to onClick directly.
    /// </summary>
    private Button CreateButton(string text, EventHandler onClick, AppPermission? requiredPermission = null, bool primary = false)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            Height = 32,
            Margin = new Padding(4)
        };

        if (requiredPermission.HasValue)
        {
            var permission = requiredPermission.Value;
            _permissionControls.Add((button, permission));
            button.Click += (sender, e) =>
            {
                if (RequirePermission(permission))
                    onClick(sender, e);
            };
        }
        else
        {
            button.Click += onClick;
        }

        // The texts "Add Server" and "Server Details" get primary styling even when primary is
        // false.
        var isPrimaryAction =
            primary ||
            text == "Add Server" ||
            text == "Server Details";

        if (isPrimaryAction)
            UiTheme.StylePrimaryButton(button);
        else
            UiTheme.StyleSecondaryButton(button);

        return button;
    }

    /// <summary>
    /// Rebuilds every row from the repository. Current filter selections are read before the combo
    /// boxes are repopulated, because repopulating clears their items. Players, CPU, RAM and
    /// network are filled with "?" here.
    /// </summary>
    private void LoadServers()
    {
        _rows.Clear();

        var selectedGame = GetSelectedGameFilter();
        var selectedCluster = GetSelectedClusterFilter();
        var selectedCategory = GetSelectedCategoryFilter();
        RefreshGameFilterOptions(selectedGame);
        RefreshClusterFilterOptions(selectedCluster);
        RefreshCategoryFilterOptions(selectedCategory);

        // Servers are ordered by Name. Status tracking runs before the filter test, so servers
        // hidden by filters still record status changes on the timeline.
        foreach (var s in _host.Repository.Servers.OrderBy(s => s.Name))
        {
            TrackServerStatusChange(s);
            var profile = _host.Profiles.Get(s.GameId);
            if (!MatchesServerFilters(s, profile))
                continue;

            var health = _host.Health.Check(s);
            _rows.Add(new ServerRow
            {
                Id = s.Id,
                Name = s.Name,
                Game = profile?.DisplayName ?? s.GameId,
                Cluster = ArkClusterService.GetClusterDisplay(s),
                Category = ServerMetadataService.GetCategory(s),
                Tags = ServerMetadataService.GetTagsDisplay(s),
                Status = s.Status.ToString(),
                Health = health.DisplayText,
                Players = "?",
                Cpu = "?",
                Ram = "?",
                Network = "?",
                InstallPath = s.InstallPath,
                Ports = string.Join(", ", s.Ports.Select(p => $"{p.Key}:{p.Value}"))
            });
        }

        // The total ignores filters. For example, 3 matching rows out of 10 servers with the API
        // off gives "3 shown / 10 server(s). API: Disabled.".
        var totalServers = _host.Repository.Servers.Count();
        var apiBaseUrl = _host.Settings.ApiEnabled
            ? LocalApiSecurityService.BuildBaseUrl(_host.Settings)
            : "Disabled";
        _statusLabel.Text = $"{_rows.Count} shown / {totalServers} server(s). API: {apiBaseUrl}.";
        UpdateDashboardSummary();
    }

    private string GetSelectedGameFilter()
    {
        // An empty combo, such as one not yet filled, falls back to "All Games", which disables
        // this filter.
        var selectedText = _gameFilterBox.SelectedItem?.ToString();
        return string.IsNullOrWhiteSpace(selectedText) ? "All Games" : selectedText;
    }

    private string GetSelectedClusterFilter()
    {
        var selectedText = _clusterFilterBox.SelectedItem?.ToString();
        return string.IsNullOrWhiteSpace(selectedText) ? "All Clusters" : selectedText;
    }

    private void RefreshGameFilterOptions(string selectedGame)
    {
        _loadingServerFilters = true;
        try
        {
            // Game names use the profile display name and fall back to GameId. Distinct is
            // case-insensitive, so names differing only in case collapse to the first one seen.
            var games = _host.Repository.Servers
                .Select(server => _host.Profiles.Get(server.GameId)?.DisplayName ?? server.GameId)
                .Where(game => !string.IsNullOrWhiteSpace(game))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(game => game)
                .ToList();

            _gameFilterBox.Items.Clear();
            _gameFilterBox.Items.Add("All Games");
            foreach (var game in games)
                _gameFilterBox.Items.Add(game);

            // Items.Contains compares with string equality, which is case-sensitive. A previous
            // selection that no longer matches any server's game resets to "All Games".
            _gameFilterBox.SelectedItem = _gameFilterBox.Items.Contains(selectedGame)
                ? selectedGame
                : "All Games";
        }
        finally
        {
            _loadingServerFilters = false;
        }
    }

    private void RefreshClusterFilterOptions(string selectedCluster)
    {
        _loadingServerFilters = true;
        try
        {
            // Only servers that ArkClusterService.IsClustered accepts add entries, so an install
            // with no clustered servers shows just "All Clusters".
            var clusters = _host.Repository.Servers
                .Where(ArkClusterService.IsClustered)
                .Select(ArkClusterService.GetClusterDisplay)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(cluster => cluster)
                .ToList();

            _clusterFilterBox.Items.Clear();
            _clusterFilterBox.Items.Add("All Clusters");
            foreach (var cluster in clusters)
                _clusterFilterBox.Items.Add(cluster);

            _clusterFilterBox.SelectedItem = _clusterFilterBox.Items.Contains(selectedCluster)
                ? selectedCluster
                : "All Clusters";
        }
        finally
        {
            _loadingServerFilters = false;
        }
    }

    private string GetSelectedCategoryFilter()
    {
        var selectedText = _categoryFilterBox.SelectedItem?.ToString();
        return string.IsNullOrWhiteSpace(selectedText) ? "All" : selectedText;
    }

    private void RefreshCategoryFilterOptions(string selectedCategory)
    {
        _loadingServerFilters = true;
        try
        {
            var categories = _host.Repository.Servers
                .Select(ServerMetadataService.GetCategory)
                .Where(category => !string.IsNullOrWhiteSpace(category))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(category => category)
                .ToList();

            _categoryFilterBox.Items.Clear();
            _categoryFilterBox.Items.Add("All");
            foreach (var category in categories)
                _categoryFilterBox.Items.Add(category);

            // An empty or vanished category selection resets to "All". Note this sentinel is
            // "All", not "All Games" or "All Clusters".
            _categoryFilterBox.SelectedItem = !string.IsNullOrWhiteSpace(selectedCategory) &&
                                              _categoryFilterBox.Items.Contains(selectedCategory)
                ? selectedCategory
                : "All";
        }
        finally
        {
            _loadingServerFilters = false;
        }
    }

    /// <summary>
    /// All filters must pass together. Game, cluster and category are compared case-insensitively
    /// against the same display values the combo boxes were built from. Each tag that ParseTags
    /// yields from the tag box must be present on the server.
    /// </summary>
    private bool MatchesServerFilters(ServerInstance server, GameProfile? profile)
    {
        var searchText = _serverSearchBox.Text.Trim();
        var selectedGame = GetSelectedGameFilter();
        var selectedCluster = GetSelectedClusterFilter();
        var selectedCategory = GetSelectedCategoryFilter();
        var selectedTags = _tagFilterBox.Text.Trim();
        var gameName = profile?.DisplayName ?? server.GameId;
        var clusterName = ArkClusterService.GetClusterDisplay(server);
        var category = ServerMetadataService.GetCategory(server);
        var tags = ServerMetadataService.GetTags(server);

        if (!selectedGame.Equals("All Games", StringComparison.OrdinalIgnoreCase) &&
            !gameName.Equals(selectedGame, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!selectedCluster.Equals("All Clusters", StringComparison.OrdinalIgnoreCase) &&
            !clusterName.Equals(selectedCluster, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!selectedCategory.Equals("All", StringComparison.OrdinalIgnoreCase) &&
            !category.Equals(selectedCategory, StringComparison.OrdinalIgnoreCase))
            return false;

        if (!string.IsNullOrWhiteSpace(selectedTags))
        {
            var requiredTags = ServerMetadataService.ParseTags(selectedTags).ToList();
            foreach (var requiredTag in requiredTags)
            {
                if (!tags.Any(tag => tag.Equals(requiredTag, StringComparison.OrdinalIgnoreCase)))
                    return false;
            }
        }

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // Search is a case-insensitive substring test over the fields joined with spaces. For
            // example, "ark" matches if the name, game id, display name, cluster name or mode,
            // install path, category or any tag contains it. Because of the spaces, one query can
            // span two adjacent fields.
            var searchableText = string.Join(
                ' ',
                server.Name,
                server.GameId,
                profile?.DisplayName ?? "",
                ArkClusterService.GetClusterName(server),
                ArkClusterService.GetClusterMode(server),
                server.InstallPath,
                category,
                string.Join(' ', tags));

            if (!searchableText.Contains(searchText, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Clearing the text boxes and resetting the combos each raise change events that already call
    /// LoadServers, so this causes several reloads. The final call makes sure the list is rebuilt
    /// even if none of those events fired.
    /// </summary>
    private void ClearServerFilters_Click(object? sender, EventArgs e)
    {
        _serverSearchBox.Clear();
        _tagFilterBox.Clear();
        if (_gameFilterBox.Items.Contains("All Games"))
            _gameFilterBox.SelectedItem = "All Games";
        if (_clusterFilterBox.Items.Contains("All Clusters"))
            _clusterFilterBox.SelectedItem = "All Clusters";
        if (_categoryFilterBox.Items.Contains("All"))
            _categoryFilterBox.SelectedItem = "All";
        LoadServers();
    }

    /// <summary>
    /// The first time a server id is seen, its status is only recorded, with no timeline entry.
    /// Later, a change such as Stopped to Running adds "Status changed: Stopped -&gt; Running".
    /// Statuses differing only in case count as unchanged.
    /// </summary>
    private void TrackServerStatusChange(ServerInstance server)
    {
        var current = server.Status.ToString();
        if (!_lastKnownStatuses.TryGetValue(server.Id, out var previous))
        {
            _lastKnownStatuses[server.Id] = current;
            return;
        }

        if (previous.Equals(current, StringComparison.OrdinalIgnoreCase))
            return;

        _lastKnownStatuses[server.Id] = current;
        _timeline.Add(server.Id, server.Name, ServerStatusTimelineType.StatusChanged, $"Status changed: {previous} -> {current}");
    }
    private void SafeLoadServers()
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(LoadServers));
            return;
        }

        LoadServers();
    }

    private ServerInstance? GetSelectedServer()
    {
        // Maps the grid's current row back to the repository by id. Returns null if there is no
        // current row or the row is not bound to a ServerRow.
        var row = _serverGrid.CurrentRow?.DataBoundItem as ServerRow;
        return row == null ? null : _host.Repository.GetServer(row.Id);
    }

    /// <summary>
    /// The wizard runs inside UiSafe.RunAsync. The trailing await of Task.CompletedTask only gives
    /// the async lambda something to await. The list reloads only when the wizard reports a created
    /// server.
    /// </summary>
    private async void NewServerWizard_Click(object? sender, EventArgs e)
    {
        await UiSafe.RunAsync(this, async () =>
        {
            if (!RequirePermission(AppPermission.EditServer) || !RequireCloudProvisioning())
                return;

            using var wizard = new ServerSetupWizardForm(_host);
            wizard.ShowDialog(this);
            if (wizard.CreatedServer != null)
            {
                LoadServers();
                AppendConsole($"Setup wizard created server: {wizard.CreatedServer.Name}");
            }

            await Task.CompletedTask;
        }, "MainForm.NewServerWizard_Click");
    }

    private async void AddServer_Click(object? sender, EventArgs e)
    {
        await UiSafe.RunAsync(this, async () =>
        {
            if (!RequirePermission(AppPermission.EditServer) || !RequireCloudProvisioning())
                return;

            // The form receives the existing servers and the port-conflict service alongside the
            // profiles and default path. Nothing is saved unless the dialog returns OK with a
            // server.
            using var form = new AddServerForm(
                _host.Profiles.All,
                _host.Settings.DefaultServersPath,
                _host.PortConflicts,
                _host.Repository.Servers);
            if (form.ShowDialog(this) != DialogResult.OK || form.Server == null)
                return;

            // Upsert and save finish before the reload, so the new row reflects the stored server.
            _host.Repository.UpsertServer(form.Server);
            await _host.SaveAsync();
            LoadServers();
            AppendConsole($"Added server: {form.Server.Name}");
        }, "MainForm.AddServer_Click");
    }

    /// <summary>
    /// Checks run in order: permission, a selected server, not busy, not running, a non-blank
    /// install path that resolves, the path safety check, an optional confirmation and a mandatory
    /// final confirmation. Any failure shows a message (or returns quietly for missing permission
    /// or selection) and deletes nothing.
    /// </summary>
    private async void RemoveServer_Click(object? sender, EventArgs e)
    {
        if (!RequirePermission(AppPermission.DeleteServer))
            return;

        var server = GetSelectedServer();
        if (server == null)
            return;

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

        if (_host.Processes.IsRunning(server.Id))
        {
            MessageBox.Show(
                this,
                "Stop the server before removing it.",
                "Server Running",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);

            return;
        }

        var installPath = server.InstallPath;

        if (string.IsNullOrWhiteSpace(installPath))
        {
            MessageBox.Show(
                this,
                "This server does not have a valid install path.",
                "Invalid Install Path",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            return;
        }

        string fullInstallPath;

        try
        {
            // GetFullPath resolves a relative path against the process's current directory and
            // throws on malformed paths. That exception is reported here instead of reaching the
            // delete.
            fullInstallPath = Path.GetFullPath(installPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                $"The server install path is invalid:\n\n{installPath}\n\n{ex.Message}",
                "Invalid Install Path",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            return;
        }

        // The safety check is given the resolved path and the configured default servers folder,
        // and it reports its reason through safetyError.
        if (!ServerPathSafetyService.IsSafeDeleteTarget(
                fullInstallPath,
                _host.Settings.DefaultServersPath,
                out var safetyError))
        {
            MessageBox.Show(
                this,
                "Elsatia-ServerManager refused to delete this folder:\n\n" +
                $"{fullInstallPath}\n\n{safetyError}",
                "Unsafe Delete Blocked",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            return;
        }

        // This first prompt depends on ConfirmDangerousActions, but the final prompt below is
        // always shown.
        if (_host.Settings.ConfirmDangerousActions)
        {
            var confirm = MessageBox.Show(
                this,
                $"Remove '{server.Name}' from Elsatia-ServerManager and permanently delete all files in this folder?\n\n" +
                $"{fullInstallPath}\n\n" +
                $"This cannot be undone.",
                "Delete Server Files?",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);

            if (confirm != DialogResult.Yes)
                return;
        }

        var finalConfirm = MessageBox.Show(
            this,
            $"FINAL WARNING\n\n" +
            $"The entire server folder will be deleted:\n\n" +
            $"{fullInstallPath}\n\n" +
            $"Are you absolutely sure?",
            "Confirm Permanent Delete",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Error);

        if (finalConfirm != DialogResult.Yes)
            return;

        await RunServerOperationAsync(
            $"Deleting {server.Name}...",
            server,
            "Delete Server Files",
            async token =>
        {
            // The recursive delete runs on the thread pool, and a folder that is already gone is
            // skipped. The repository record is removed only after this completes, so a failed
            // delete leaves the server listed.
            await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();

                if (Directory.Exists(fullInstallPath))
                {
                    Directory.Delete(fullInstallPath, true);
                }
            }, token);

            _host.Repository.RemoveServer(server.Id);
            await _host.SaveAsync();
            AppendConsole($"Removed server and deleted files: {server.Name}");
            AppendConsole($"Deleted folder: {fullInstallPath}");

        });
    }

    /// <summary>
    /// Settings are normalized and saved before the API and cloud relay restart, so both restart
    /// with the stored values. LoadServers then refreshes the status label, including the API URL
    /// or "Disabled".
    /// </summary>
    private async void Settings_Click(object? sender, EventArgs e)
    {
        await UiSafe.RunAsync(this, async () =>
        {
            if (!RequirePermission(AppPermission.ManageSettings))
                return;

            using var form = new SettingsForm(_host.Settings);
            if (form.ShowDialog(this) != DialogResult.OK)
                return;

            _host.Settings.Normalize();
            await _host.SaveAsync();
            await _host.RestartApiAsync();
            await _host.RestartCloudRelayAsync();
            ApplyLaunchMonitorPreferences();
            LoadServers();
        }, "MainForm.Settings_Click");
    }

    /// <summary>
    /// The list reloads and the status returns to "Ready" only on success. Failures set "Error",
    /// log the message and show a dialog. The wait cursor is always cleared.
    /// </summary>
    private async Task RunUiTaskAsync(string status, Func<Task> action)
    {
        try
        {
            _statusLabel.Text = status;
            UseWaitCursor = true;
            await action();
            LoadServers();
            _statusLabel.Text = "Ready";
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "Error";
            AppendConsole("ERROR: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Elsatia-ServerManager", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            UseWaitCursor = false;
        }
    }
}
