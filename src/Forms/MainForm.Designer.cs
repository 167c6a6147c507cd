using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

public sealed partial class MainForm
{
    /// <summary>
    /// Builds the window from the pieces the partial files hold: header, insecure-API banner,
    /// toolbar, dashboard summary, download status, filters, the server grid with its context menu,
    /// and the status line. The toolbar buttons call the *_Click handlers; the fields the
    /// constructor reads next (the add, duplicate, import, SteamCMD and update buttons) are set here.
    /// </summary>
    private void InitializeComponent()
    {
        SuspendLayout();

        _insecureApiBanner.Dock = DockStyle.Top;
        _insecureApiBanner.Height = 28;
        _insecureApiBanner.TextAlign = ContentAlignment.MiddleCenter;
        _insecureApiBanner.BackColor = UiTheme.Danger;
        _insecureApiBanner.ForeColor = Color.White;
        _insecureApiBanner.Cursor = Cursors.Hand;
        _insecureApiBanner.Visible = false;
        _insecureApiBanner.Click += (_, _) => OpenRemoteApiSettingsFromBanner();
        _insecureApiBannerTimer.Interval = 30_000;
        _insecureApiBannerTimer.Tick += (_, _) => UpdateInsecureApiBanner();

        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            BackColor = UiTheme.Background,
            Padding = new Padding(12, 0, 12, 4)
        };
        toolbar.Controls.Add(CreateButton("Server Details", (_, _) => OpenSelectedServerDetails(), AppPermission.ViewServers));
        _addServerButton = CreateButton("Add Server", AddServer_Click, AppPermission.EditServer);
        toolbar.Controls.Add(_addServerButton);
        toolbar.Controls.Add(CreateButton("New Server Wizard", NewServerWizard_Click, AppPermission.EditServer));
        _duplicateServerButton = CreateButton("Duplicate Server", DuplicateServer_Click, AppPermission.EditServer);
        toolbar.Controls.Add(_duplicateServerButton);
        toolbar.Controls.Add(CreateButton("Remove Server", RemoveServer_Click, AppPermission.DeleteServer));
        _importProfileButton = CreateButton("Import Profile", ImportProfile_Click, AppPermission.EditServer);
        toolbar.Controls.Add(_importProfileButton);
        toolbar.Controls.Add(CreateButton("Export Profile", ExportProfile_Click, AppPermission.ViewServers));
        toolbar.Controls.Add(CreateButton("Clean Broken Records", CleanBrokenServerRecords_Click, AppPermission.DeleteServer));
        toolbar.Controls.Add(CreateButton("Server Templates", (_, _) => ShowHostForm(new ServerTemplatesForm(_host)), AppPermission.ManageTemplates));
        toolbar.Controls.Add(CreateButton("Game Tools", GameTools_Click, AppPermission.EditServer));
        toolbar.Controls.Add(CreateButton("Player && RCON", PlayerRconCenter_Click, AppPermission.ViewMetrics));
        toolbar.Controls.Add(CreateButton("Console", OpenConsoleWindow_Click, AppPermission.ViewLogs));
        toolbar.Controls.Add(CreateButton("Activity", Activity_Click, AppPermission.ViewLogs));
        toolbar.Controls.Add(CreateButton("Maintenance", MaintenanceCenter_Click, AppPermission.ManageScheduledTasks));
        toolbar.Controls.Add(CreateButton("Migration && Clone", MigrationCenter_Click, AppPermission.EditServer));
        toolbar.Controls.Add(CreateButton("Task Profiles", TaskProfiles_Click, AppPermission.ManageScheduledTasks));
        toolbar.Controls.Add(CreateButton("Alerts", Alerts_Click, AppPermission.ManageAlerts));
        toolbar.Controls.Add(CreateButton("Resource Alerts", ResourceAlerts_Click, AppPermission.ManageResourceAlerts));
        toolbar.Controls.Add(CreateButton("Discord Bot", (_, _) => ShowHostForm(new DiscordBotForm(_host)), AppPermission.ManageAlerts));
        toolbar.Controls.Add(CreateButton("Discord Event Alerts", (_, _) => ShowHostForm(new DiscordEventAlertsForm(_host)), AppPermission.ManageAlerts));
        toolbar.Controls.Add(CreateButton("Monitoring", Monitoring_Click, AppPermission.ViewMetrics));
        toolbar.Controls.Add(CreateButton("Fleet Center", FleetCenter_Click, AppPermission.ViewMetrics));
        toolbar.Controls.Add(CreateButton("Stability Center", Diagnostics_Click, AppPermission.ViewMetrics));
        toolbar.Controls.Add(CreateButton("Diagnostics Bundle", DiagnosticsBundle_Click, AppPermission.ManageSettings));
        toolbar.Controls.Add(CreateButton("Settings", Settings_Click, AppPermission.ManageSettings));
        toolbar.Controls.Add(CreateButton("Remote API", RemoteApi_Click, AppPermission.ManageSettings));
        toolbar.Controls.Add(CreateButton("Cloud Remote Access", CloudRemoteAccess_Click, AppPermission.ManageSettings));
        toolbar.Controls.Add(CreateButton("Control Center", ControlCenter_Click, AppPermission.ManageSettings));
        toolbar.Controls.Add(CreateButton("Users", Permissions_Click, AppPermission.ManageUsers));
        toolbar.Controls.Add(CreateButton("Game Profiles", GameProfiles_Click, AppPermission.ManageTemplates));
        toolbar.Controls.Add(CreateButton("Profile Test Center", GameProfileTestCenter_Click, AppPermission.ManageTemplates));
        toolbar.Controls.Add(CreateButton("Setup Wizard", SetupWizard_Click, AppPermission.ManageSettings));
        btnFindSteamCmd = CreateButton("Find SteamCMD", FindSteamCmd_Click, AppPermission.ManageSettings);
        toolbar.Controls.Add(btnFindSteamCmd);
        toolbar.Controls.Add(CreateButton("Repair SteamCMD", RepairSteamCmd_Click, AppPermission.ManageSettings));
        btnCheckUpdates = CreateButton("Check For Updates", CheckUpdates_Click, AppPermission.ManageSettings);
        toolbar.Controls.Add(btnCheckUpdates);
        toolbar.Controls.Add(CreateButton("Restore Previous Version", RestorePreviousVersion_Click, AppPermission.ManageSettings));
        toolbar.Controls.Add(CreateButton("Help", HelpReadme_Click, AppPermission.ManageSettings));
        toolbar.Controls.Add(CreateButton("About", About_Click));
        toolbar.Controls.Add(CreateButton("Feedback", LeaveFeedback_Click));

        var downloadStatus = new Panel { Dock = DockStyle.Top, Height = 44 };
        downloadStatus.Controls.Add(CreateDownloadStatusPanel());

        var summary = new Panel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 0, 12, 0) };
        summary.Controls.Add(CreateDashboardSummaryPanel());

        var filters = new Panel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 4, 12, 0) };
        filters.Controls.Add(CreateServerFilterPanel());

        _serverGrid.Dock = DockStyle.Fill;
        _serverGrid.AutoGenerateColumns = false;
        _serverGrid.ReadOnly = true;
        _serverGrid.AllowUserToAddRows = false;
        _serverGrid.AllowUserToDeleteRows = false;
        _serverGrid.MultiSelect = false;
        _serverGrid.RowHeadersVisible = false;
        _serverGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _serverGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        foreach (var (property, header, visible) in new[]
                 {
                     (nameof(ServerRow.Id), "Id", false), (nameof(ServerRow.Name), "Name", true),
                     (nameof(ServerRow.Game), "Game", true), (nameof(ServerRow.Cluster), "Cluster", true),
                     (nameof(ServerRow.Category), "Category", true), (nameof(ServerRow.Tags), "Tags", true),
                     (nameof(ServerRow.Status), "Status", true), (nameof(ServerRow.Health), "Health", true),
                     (nameof(ServerRow.Players), "Players", true), (nameof(ServerRow.Cpu), "CPU", true),
                     (nameof(ServerRow.Ram), "RAM", true), (nameof(ServerRow.Network), "Network", true),
                     (nameof(ServerRow.Ports), "Ports", true), (nameof(ServerRow.InstallPath), "Install Path", true)
                 })
        {
            _serverGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = header, Name = property, Visible = visible });
        }
        _serverGrid.DataSource = _rows;
        InitializeServerContextMenu();
        _serverGrid.ContextMenuStrip = _serverContextMenu;

        var gridHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 12, 4) };
        gridHost.Controls.Add(_serverGrid);

        _statusLabel.Dock = DockStyle.Bottom;
        _statusLabel.Height = 26;
        _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
        _statusLabel.Padding = new Padding(12, 0, 12, 0);
        _statusLabel.ForeColor = UiTheme.MutedText;
        _statusLabel.Text = "Ready.";

        // Docked controls are laid out in reverse order of adding: the fill comes first, the
        // topmost strip last.
        Controls.Add(gridHost);
        Controls.Add(_statusLabel);
        Controls.Add(filters);
        Controls.Add(downloadStatus);
        Controls.Add(summary);
        Controls.Add(toolbar);
        Controls.Add(_insecureApiBanner);
        Controls.Add(CreateHeaderPanel());

        UpdateInsecureApiBanner();
        _insecureApiBannerTimer.Start();
        ResumeLayout(true);
    }

    /// <summary>Shows a form that edits host-wide state, then reloads the server list.</summary>
    private void ShowHostForm(Form form)
    {
        using (form)
        {
            form.ShowDialog(this);
        }
        SafeLoadServers();
    }
}
