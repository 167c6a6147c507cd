/*
 * Builds and drives the control page for one server: the constructor lays out an info header and
 * four tabs, and every action button comes from ActionButton, which records it with its permission
 * in _gated and checks that permission again through RequirePermission on each click. Lifecycle
 * and restore actions go through RunOperationAsync, and mod actions go through RunModWorkAsync.
 * Both share the _busy flag with ApplyPermissions, so while one runs, every gated button is
 * disabled and a second request is refused. Process events can arrive from other threads, and OnUi
 * marshals them before they touch controls. Which mod tabs exist is decided once from the detected
 * platform and the game profile, and RefreshMods fills only the grids of those tabs.
 */
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// The control page for one server: its state, the lifecycle actions (install or update, start,
/// stop, restart), backups and restore, the config editor, notes, port forwarding, files, game
/// tools, history, the console and the mods. Each action checks the signed-in user's permission as
/// the main window does; the main window has already passed the licence gate to open this page.
/// Operations run through the host's coordinator, so one page and the main window never run two at
/// once on the same server.
/// </summary>
public sealed class ServerDetailsForm : ElsatiaForm
{
    private readonly AppHost _host;
    private readonly ServerInstance _server;
    private readonly DesktopSessionService _session;
    private readonly ServerStatusTimelineService _timeline;
    private readonly ModManagerService _modManager;
    private readonly ServerWorkshopModService _workshop;
    /// <summary>
    /// Every button made by ActionButton, paired with the permission it needs. ApplyPermissions
    /// walks this list to enable or disable the whole set whenever _busy changes.
    /// </summary>
    private readonly List<(Control Control, AppPermission Permission)> _gated = new();
    /// <summary>
    /// Header value labels. RefreshDetails rewrites all six from the server object and the host's
    /// process and operation state, and the width cap of 420 makes long paths wrap instead of
    /// widening the grid.
    /// </summary>
    private readonly Label _state = Value("state");
    private readonly Label _game = Value("game");
    private readonly Label _folder = Value("folder");
    private readonly Label _ports = Value("serverPorts");
    private readonly Label _operation = Value("operation");
    private readonly Label _notes = Value("notesPreview");
    /// <summary>
    /// The Overview tab's log. Log appends timestamped lines here through OnUi, so operation,
    /// installer and mod messages can come from any thread.
    /// </summary>
    private readonly TextBox _log = ReadOnlyText("log");
    private readonly Label _status = new() { Name = "status", AutoSize = true, Padding = new Padding(8, 10, 8, 0) };
    private readonly DataGridView _backups = Grid("backups");
    /// <summary>
    /// Console tab text. RefreshConsole replaces it with the tail of the console, and
    /// Processes_OutputReceived appends live lines that carry this server's id prefix.
    /// </summary>
    private readonly TextBox _console = ReadOnlyText("console");
    private readonly TextBox _command = new() { Name = "command", Width = 420 };
    private readonly DataGridView _managedMods = Grid("managedMods");
    private readonly DataGridView _searchResults = Grid("modSearchResults");
    private readonly TextBox _modSearch = new() { Name = "modSearch", Width = 260 };
    private readonly TextBox _modUrl = new() { Name = "modUrl", Width = 360 };
    private readonly DataGridView _workshopMods = Grid("workshopMods");
    private readonly TextBox _workshopId = new() { Name = "workshopId", Width = 160 };
    private readonly DataGridView _modFiles = Grid("modFiles");
    /// <summary>
    /// Masked input for the CurseForge key. SaveCurseForgeKey clears it after saving, so the key is
    /// never left visible in the box.
    /// </summary>
    private readonly TextBox _curseForgeKey = new() { Name = "curseForgeKey", Width = 200, UseSystemPasswordChar = true };
    private readonly TextBox _arkIds = new() { Name = "arkIds", Width = 260 };
    private readonly TextBox _cloudSearch = new() { Name = "cloudSearch", Width = 260 };
    private readonly DataGridView _cloudMods = Grid("cloudMods");
    /// <summary>
    /// Null when the host has no profile for the server's GameId. Install, the config editor, the
    /// Workshop tab and the cloud search all look at it, and the first two refuse to run without
    /// it.
    /// </summary>
    private readonly GameProfile? _profile;
    /// <summary>
    /// Assigned once in BuildModsTab during construction. The mod handlers read it with ! because
    /// their buttons exist only on tabs that are built after it is set.
    /// </summary>
    private ModPlatformInfo? _platform;
    /// <summary>
    /// True only while this page runs an operation or mod work. It disables the gated buttons and
    /// blocks a user close. Work started elsewhere is detected through the host's coordinator
    /// instead.
    /// </summary>
    private bool _busy;

    public ServerDetailsForm(AppHost host, ServerInstance server, DesktopSessionService session)
    {
        _host = host;
        _server = server;
        _session = session;
        // Each page opens its own timeline writer on the host's shared timeline file, so the start
        // and outcome entries written here go into the same file the rest of the app uses.
        _timeline = new ServerStatusTimelineService(host.Paths.ServerStatusTimelineFile);
        _modManager = new ModManagerService(host);
        _workshop = new ServerWorkshopModService(host);
        // Looked up once. The header, the install and config actions, and the choice of mod tabs
        // all use this one result for the life of the page.
        _profile = host.Profiles.Get(server.GameId);
        Text = "Server Details - " + server.Name;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1100, 760);
        MinimumSize = new Size(900, 600);

        var title = new Label { Name = "title", Text = server.Name, AutoSize = true, Font = UiTheme.TitleFont, Dock = DockStyle.Top, Padding = new Padding(12, 10, 12, 4) };
        var info = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, Padding = new Padding(12, 0, 12, 8) };
        info.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        info.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        info.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // Two caption/value pairs per row: columns 0 and 2 hold captions, columns 1 and 3 hold
        // values. The value columns split the spare width half and half.
        AddInfo(info, 0, 0, "Status", _state);
        AddInfo(info, 2, 0, "Game", _game);
        AddInfo(info, 0, 1, "Install folder", _folder);
        AddInfo(info, 2, 1, "Ports", _ports);
        AddInfo(info, 0, 2, "Operation", _operation);
        AddInfo(info, 2, 2, "Notes", _notes);

        var tabs = new TabControl { Name = "tabs", Dock = DockStyle.Fill };
        // The tab builders create the action buttons and fill _gated, so they must run before
        // ApplyPermissions is called at the end of the constructor.
        tabs.TabPages.Add(BuildOverviewTab());
        tabs.TabPages.Add(BuildBackupsTab());
        tabs.TabPages.Add(BuildModsTab());
        tabs.TabPages.Add(BuildConsoleTab());

        // DialogResult.Cancel together with CancelButton lets Escape close the page too. That path
        // still goes through the FormClosing guard below.
        var close = new Button { Name = "close", Text = "Close", DialogResult = DialogResult.Cancel };
        UiTheme.StyleSecondaryButton(close);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // In the right-to-left flow, Close sits at the right edge and the status label sits to its
        // left.
        bottom.Controls.AddRange([close, _status]);

        // Docking works from the last added control backwards, so bottom, title and info claim
        // their edges first and tabs, with Fill, gets the space left over. Adding these in another
        // order would let the tabs cover the header.
        Controls.Add(tabs);
        Controls.Add(info);
        Controls.Add(title);
        Controls.Add(bottom);
        CancelButton = close;

        // Both handlers may be called from outside the UI thread. They filter by this server and
        // hand work to OnUi.
        _host.Processes.ServerChanged += Processes_ServerChanged;
        _host.Processes.OutputReceived += Processes_OutputReceived;
        // Unsubscribing on close keeps the host's process service from calling into a closed page.
        FormClosed += (_, _) =>
        {
            _host.Processes.ServerChanged -= Processes_ServerChanged;
            _host.Processes.OutputReceived -= Processes_OutputReceived;
        };
        FormClosing += (_, e) =>
        {
            // The running operation keeps writing to this page, so it stays open until it ends.
            if (_busy && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                SetStatus("Wait for the running operation to finish before closing.", UiTheme.Warning);
            }
        };

        // Runs after all tabs exist so every gated button gets its initial state. The four
        // refreshes then fill the header, backups, mods and console from current data.
        ApplyPermissions();
        RefreshDetails();
        RefreshBackups();
        RefreshMods();
        RefreshConsole();
    }

    // ------------------------------------------------------------------ layout

    private static Label Value(string name) => new() { Name = name, AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = UiTheme.Text };

    private static TextBox ReadOnlyText(string name)
    {
        // Shared factory for the log and console boxes: read-only, multiline, filling their
        // parent, with vertical scrolling only because word wrap is on.
        var box = new TextBox { Name = name, Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true };
        UiTheme.StyleTextBox(box);
        return box;
    }

    private static DataGridView Grid(string name)
    {
        // Read-only grids with full-row selection and multi-select on. SelectedTags depends on
        // whole rows being selected so that it can read each row's Tag.
        var grid = new DataGridView
        {
            Name = name,
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        UiTheme.StyleGrid(grid);
        return grid;
    }

    private static void AddInfo(TableLayoutPanel panel, int column, int row, string caption, Label value)
    {
        // The caption goes in the given column and the value label in the next one, on the same
        // row.
        panel.Controls.Add(new Label { Text = caption, AutoSize = true, ForeColor = UiTheme.MutedText, Padding = new Padding(0, 2, 8, 2) }, column, row);
        panel.Controls.Add(value, column + 1, row);
    }

    /// <summary>
    /// Tab pages with the theme colours and an 8-pixel inner padding, named so they can be found by
    /// name.
    /// </summary>
    private static TabPage Page(string name, string text) => new(text) { Name = name, BackColor = UiTheme.Background, ForeColor = UiTheme.Text, Padding = new Padding(8) };

    /// <summary>
    /// Top-docked, wrapping rows of buttons. Callers that need them at the bottom change Dock after
    /// creation.
    /// </summary>
    private static FlowLayoutPanel ButtonRow() => new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = UiTheme.Background, Padding = new Padding(0, 0, 0, 6) };

    /// <summary>A button whose action needs a permission; the click checks it again.</summary>
    private Button ActionButton(string name, string text, AppPermission permission, Func<Task> action, bool primary = false)
    {
        // The button's Name also tags the handler name passed to UiSafe.RunAsync, for example
        // "ServerDetailsForm.install".
        var button = new Button { Name = name, Text = text };
        if (primary) UiTheme.StylePrimaryButton(button);
        else UiTheme.StyleSecondaryButton(button);
        // The permission is checked again at click time because Enabled is set only at startup and
        // around operations. A role change in between would otherwise go unnoticed until the next
        // ApplyPermissions.
        button.Click += async (_, _) => await UiSafe.RunAsync(this, async () =>
        {
            if (RequirePermission(permission)) await action();
        }, nameof(ServerDetailsForm) + "." + name);
        // Every button built here is gated, so ApplyPermissions also disables it while _busy is
        // set.
        _gated.Add((button, permission));
        return button;
    }

    /// <summary>
    /// Overload for synchronous actions. It wraps them in an already-completed task so they share
    /// the same permission check and handler.
    /// </summary>
    private Button ActionButton(string name, string text, AppPermission permission, Action action) =>
        ActionButton(name, text, permission, () => { action(); return Task.CompletedTask; });

    private TabPage BuildOverviewTab()
    {
        var page = Page("overviewTab", "Overview");
        // Lifecycle row. Each action either goes through RunOperationAsync or, in the backup case,
        // through CreateBackupAsync, which also uses it.
        var lifecycle = ButtonRow();
        lifecycle.Controls.AddRange(
        [
            ActionButton("install", "Install / Update", AppPermission.InstallOrUpdateServer, InstallOrUpdateAsync, primary: true),
            ActionButton("start", "Start", AppPermission.StartServer, StartAsync, primary: true),
            ActionButton("stop", "Stop", AppPermission.StopServer, StopAsync),
            ActionButton("restart", "Restart", AppPermission.RestartServer, RestartAsync),
            ActionButton("backup", "Create Backup", AppPermission.ManageBackups, CreateBackupAsync),
        ]);
        var tools = ButtonRow();
        tools.Controls.AddRange(
        [
            ActionButton("config", "Config Editor", AppPermission.EditServer, OpenConfigEditor),
            ActionButton("notes", "Notes", AppPermission.EditServer, EditNotesAsync),
            ActionButton("portForwarding", "Port Forwarding", AppPermission.EditServer, () => ShowChild(new PortForwardingForm(_host, _server))),
            ActionButton("files", "Files", AppPermission.ViewServers, () => ShowChild(new FileManagerForm(_host, _server, RequirePermission))),
            ActionButton("gameTools", "Game Tools", AppPermission.EditServer, () => ShowChild(new GameToolsForm(_host, _server))),
            ActionButton("history", "History", AppPermission.ViewMetrics, () => ShowChild(new ServerHistoryForm(_host, _server))),
            ActionButton("preflight", "Preflight Checks", AppPermission.ViewServers, () => ShowChild(new PreflightCheckForm(new ServerPreflightService(_host).Check(_server)))),
        ]);
        // _log fills whatever the two rows leave. Because lifecycle is added last, it docks
        // topmost, with the tools row below it.
        page.Controls.Add(_log);
        page.Controls.Add(tools);
        page.Controls.Add(lifecycle);
        return page;
    }

    private TabPage BuildBackupsTab()
    {
        var page = Page("backupsTab", "Backups");
        // Column names match the values RefreshBackups adds per row, in this order: name, created,
        // size, scope, validity.
        _backups.Columns.Add("Name", "Backup");
        _backups.Columns.Add("Created", "Created");
        _backups.Columns.Add("Size", "Size");
        _backups.Columns.Add("Scope", "Scope");
        _backups.Columns.Add("Valid", "Status");
        // Single selection, because RestoreSelectedAsync restores only the first selected row.
        _backups.MultiSelect = false;
        var row = ButtonRow();
        row.Controls.AddRange(
        [
            ActionButton("createBackup", "Create Backup", AppPermission.ManageBackups, CreateBackupAsync, primary: true),
            ActionButton("restore", "Restore Selected", AppPermission.ManageBackups, RestoreSelectedAsync),
            ActionButton("backupCenter", "Backup && Recovery Center", AppPermission.ManageBackups, () => { ShowChild(new BackupBrowserForm(_host, _server)); RefreshBackups(); }),
            ActionButton("refreshBackups", "Refresh", AppPermission.ManageBackups, RefreshBackups),
        ]);
        page.Controls.Add(_backups);
        page.Controls.Add(row);
        return page;
    }

    private TabPage BuildModsTab()
    {
        var page = Page("modsTab", "Mods");
        var kinds = new TabControl { Name = "modKinds", Dock = DockStyle.Fill };
        // Platform detection runs once. The Java check decides between the managed Minecraft tab
        // and the generic Mod Files tab, so exactly one of the two is ever built.
        _platform = _modManager.DetectPlatform(_server);
        if (_platform.IsMinecraftJava)
        {
            kinds.TabPages.Add(BuildManagedModsTab());
        }
        // The Workshop tab depends only on the profile, so it can sit next to either of the other
        // tabs. For example, a non-Java server whose profile supports Workshop mods gets Workshop
        // and Mod Files.
        if (_profile is { SupportsWorkshopMods: true })
        {
            kinds.TabPages.Add(BuildWorkshopTab());
        }
        if (!_platform.IsMinecraftJava)
        {
            kinds.TabPages.Add(BuildModFilesTab());
        }
        page.Controls.Add(kinds);
        return page;
    }

    private TabPage BuildManagedModsTab()
    {
        var page = Page("managedModsTab", "Minecraft Mods");
        // The search, URL and key boxes are fields, so they are styled here only when this tab is
        // actually built.
        UiTheme.StyleTextBox(_modSearch);
        UiTheme.StyleTextBox(_modUrl);
        UiTheme.StyleTextBox(_curseForgeKey);
        _managedMods.Columns.Add("Name", "Installed");
        _managedMods.Columns.Add("Version", "Version");
        _managedMods.Columns.Add("Kind", "Kind");
        _managedMods.Columns.Add("Enabled", "Enabled");
        _managedMods.Columns.Add("File", "File");
        _searchResults.Columns.Add("Title", "Mod");
        _searchResults.Columns.Add("Author", "Author");
        _searchResults.Columns.Add("Downloads", "Downloads");
        _searchResults.Columns.Add("Description", "Description");

        var search = ButtonRow();
        // The search text box sits in the row itself. Both search buttons read its trimmed text,
        // and Install Selected works on the rows chosen in _searchResults.
        search.Controls.AddRange(
        [
            _modSearch,
            ActionButton("searchMods", "Search Modrinth", AppPermission.ManageWorkshopMods, () => SearchModsAsync(false)),
            ActionButton("searchCurseForge", "Search CurseForge", AppPermission.ManageWorkshopMods, () => SearchModsAsync(true)),
            ActionButton("installMods", "Install Selected", AppPermission.ManageWorkshopMods, InstallSelectedModsAsync, primary: true),
            _curseForgeKey,
            ActionButton("curseForgeKeySave", "CurseForge Key", AppPermission.ManageWorkshopMods, SaveCurseForgeKey),
        ]);
        var manage = ButtonRow();
        // Enable, Disable and Remove act on the rows selected in _managedMods, whose Tags are the
        // ManagedModEntry objects set by RefreshMods.
        manage.Controls.AddRange(
        [
            _modUrl,
            ActionButton("addModUrl", "Add From URL", AppPermission.ManageWorkshopMods, AddModFromUrlAsync),
            ActionButton("enableMods", "Enable", AppPermission.ManageWorkshopMods, () => SetModsEnabledAsync(true)),
            ActionButton("disableMods", "Disable", AppPermission.ManageWorkshopMods, () => SetModsEnabledAsync(false)),
            ActionButton("removeMods", "Remove", AppPermission.ManageWorkshopMods, RemoveModsAsync),
            ActionButton("updateMods", "Update All", AppPermission.ManageWorkshopMods, UpdateModsAsync),
            ActionButton("adoptMods", "Adopt Unmanaged", AppPermission.ManageWorkshopMods, AdoptModsAsync),
            ActionButton("importMrpack", "Import .mrpack...", AppPermission.ManageWorkshopMods, ImportMrpackAsync),
        ]);
        // The installed mods go in the upper panel and the search results in the lower one. In
        // each panel the grid is added before its button row, so the row docks at the top and the
        // grid fills the rest.
        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = UiTheme.Background };
        split.Panel1.Controls.Add(_managedMods);
        split.Panel1.Controls.Add(manage);
        split.Panel2.Controls.Add(_searchResults);
        split.Panel2.Controls.Add(search);
        page.Controls.Add(split);
        return page;
    }

    private TabPage BuildWorkshopTab()
    {
        var page = Page("workshopTab", "Steam Workshop");
        UiTheme.StyleTextBox(_workshopId);
        // Tags on these rows are WorkshopModEntry objects. Toggle and Remove match them back to a
        // freshly loaded list by Id.
        _workshopMods.Columns.Add("WorkshopId", "Workshop ID");
        _workshopMods.Columns.Add("Name", "Name");
        _workshopMods.Columns.Add("Enabled", "Enabled");
        _workshopMods.Columns.Add("Updated", "Last updated");
        var row = ButtonRow();
        row.Controls.AddRange(
        [
            _workshopId,
            ActionButton("addWorkshop", "Add", AppPermission.ManageWorkshopMods, AddWorkshopItemAsync),
            ActionButton("toggleWorkshop", "Enable / Disable", AppPermission.ManageWorkshopMods, ToggleWorkshopItemsAsync),
            ActionButton("removeWorkshop", "Remove", AppPermission.ManageWorkshopMods, RemoveWorkshopItemsAsync),
            ActionButton("updateWorkshop", "Download / Update", AppPermission.ManageWorkshopMods, UpdateWorkshopAsync, primary: true),
        ]);
        page.Controls.Add(_workshopMods);
        page.Controls.Add(row);
        return page;
    }

    private TabPage BuildModFilesTab()
    {
        var page = Page("modFilesTab", "Mod Files");
        _modFiles.Columns.Add("Name", "Mod");
        _modFiles.Columns.Add("Version", "Version");
        _modFiles.Columns.Add("Source", "Source");
        _modFiles.Columns.Add("Path", "Installed at");
        var row = ButtonRow();
        // This row is added last in the method, so it docks topmost, above the optional ASA row.
        row.Controls.AddRange(
        [
            ActionButton("installModZip", "Install Mod Zip...", AppPermission.ManageWorkshopMods, InstallModZipAsync, primary: true),
            ActionButton("removeModFile", "Remove Selected", AppPermission.ManageWorkshopMods, RemoveModFilesAsync),
            ActionButton("exportModList", "Export Mod List...", AppPermission.ManageWorkshopMods, ExportModListAsync),
            ActionButton("importModList", "Import Mod List...", AppPermission.ManageWorkshopMods, ImportModListAsync),
        ]);
        UiTheme.StyleTextBox(_cloudSearch);
        _cloudMods.Columns.Add("Name", "CurseForge");
        _cloudMods.Columns.Add("Downloads", "Downloads");
        // The cloud grid and its search row both dock at the bottom. The grid is added after the
        // row, so it takes the bottom 180 pixels and the row sits just above it.
        _cloudMods.Dock = DockStyle.Bottom;
        _cloudMods.Height = 180;
        var cloud = ButtonRow();
        cloud.Dock = DockStyle.Bottom;
        cloud.Controls.AddRange(
        [
            _cloudSearch,
            ActionButton("searchCloudCurseForge", "Search CurseForge (Cloud)", AppPermission.ManageWorkshopMods, SearchCloudCurseForgeAsync),
            ActionButton("installCloudCurseForge", "Install Selected", AppPermission.ManageWorkshopMods, InstallCloudCurseForgeAsync),
        ]);
        // _modFiles fills whatever the top and bottom rows leave.
        page.Controls.Add(_modFiles);
        page.Controls.Add(cloud);
        page.Controls.Add(_cloudMods);
        // The ID row appears only when the service reports this server as the Ascended kind.
        // AddArkProjectIdsAsync is reachable only from here.
        if (ModInstallService.IsArkAscendedServer(_server))
        {
            UiTheme.StyleTextBox(_arkIds);
            var ark = ButtonRow();
            ark.Controls.AddRange([_arkIds, ActionButton("addArkIds", "Add ASA Mod IDs", AppPermission.ManageWorkshopMods, AddArkProjectIdsAsync)]);
            page.Controls.Add(ark);
        }
        page.Controls.Add(row);
        return page;
    }

    private TabPage BuildConsoleTab()
    {
        var page = Page("consoleTab", "Console");
        UiTheme.StyleTextBox(_command);
        var row = ButtonRow();
        row.Dock = DockStyle.Bottom;
        // The send button is kept in a local so the Enter key handler below can click it.
        var send = ActionButton("sendCommand", "Send", AppPermission.SendConsoleCommand, SendCommandAsync);
        row.Controls.AddRange([_command, send, ActionButton("refreshConsole", "Refresh", AppPermission.ViewLogs, RefreshConsole)]);
        // Enter sends the command through the button's own click path, so the SendConsoleCommand
        // permission check still applies. SuppressKeyPress keeps the key from reaching the text
        // box.
        _command.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            send.PerformClick();
        };
        page.Controls.Add(_console);
        page.Controls.Add(row);
        return page;
    }

    // ------------------------------------------------------------------ permissions and state

    /// <summary>
    /// The main window's role check: a signed-in user whose account still holds the permission.
    /// </summary>
    private bool RequirePermission(AppPermission permission)
    {
        // A session that is not authenticated, or whose user can no longer be refreshed, is
        // refused before any permission lookup and gets a sign-in message instead of a denial
        // entry.
        if (!_session.IsAuthenticated || !_session.RefreshCurrentUser())
        {
            SetStatus("Sign in again to use this page.", UiTheme.Danger);
            return false;
        }
        if (_session.HasPermission(permission))
        {
            return true;
        }

        // Denials are written to the event log under "security" with the user's name and role, or
        // a no-user note, plus the permission that was required.
        var identity = _session.CurrentUser;
        var who = identity is null ? "No desktop user is signed in." : $"{identity.FriendlyName} ({identity.Role}) does not have this permission.";
        _host.Events.Add("security", "Permission Denied", $"{who} Required permission: {permission}.", "Warning");
        // The status line shows the readable description from PermissionService, not the enum
        // name.
        SetStatus("Access denied. Required permission: " + PermissionService.GetPermissionDescription(permission), UiTheme.Danger);
        return false;
    }

    /// <summary>Buttons for actions the signed-in user may not run are disabled.</summary>
    private void ApplyPermissions()
    {
        foreach (var (control, permission) in _gated)
        {
            // A button is enabled only when no page operation is running and the current session
            // holds its permission. Both conditions are evaluated again on every call.
            control.Enabled = !_busy && _session.HasPermission(permission);
        }
    }

    private void Processes_ServerChanged(object? sender, ServerInstance server)
    {
        // The event fires for every server. Only changes to this page's server, matched by Id,
        // trigger a refresh, on the UI thread.
        if (server.Id == _server.Id) OnUi(RefreshDetails);
    }

    private void Processes_OutputReceived(object? sender, string line)
    {
        // Output lines carry a "[id]" prefix. For an id of "a1", "[a1] Saved" is appended here,
        // but "[a12] Saved" is not, because the closing bracket is part of the match.
        if (line.StartsWith("[" + _server.Id + "]", StringComparison.Ordinal)) OnUi(() => _console.AppendText(line + Environment.NewLine));
    }

    private void OnUi(Action action)
    {
        // Calls that arrive before the window handle exists or after disposal are dropped, since
        // no controls can be updated then.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }
        if (!InvokeRequired)
        {
            action();
            return;
        }
        try
        {
            // BeginInvoke posts without waiting. The page can close between the checks above and
            // the post, and those two exceptions from that race are ignored.
            BeginInvoke(action);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void RefreshDetails()
    {
        // The stored status and the live process check are shown together. For example, a server
        // stored as Stopped whose process is alive reads "Stopped (process running)".
        var running = _host.Processes.IsRunning(_server.Id);
        _state.Text = _server.Status + (running ? " (process running)" : "");
        // Running, Crashed and Stopped have their own colours. Every other status, such as a
        // transitional one, shows in the warning colour.
        _state.ForeColor = _server.Status switch
        {
            ServerStatus.Running => UiTheme.Success,
            ServerStatus.Crashed => UiTheme.Danger,
            ServerStatus.Stopped => UiTheme.MutedText,
            _ => UiTheme.Warning
        };
        // + binds tighter than ??, so the fallback text is the GameId followed by " (profile not
        // found)". This also shows when a profile exists but has no display name.
        _game.Text = _profile?.DisplayName ?? _server.GameId + " (profile not found)";
        _folder.Text = _server.InstallPath;
        // Each port pair is shown as key and value separated by a space. For example, Game → 27015
        // and Query → 27016 become "Game 27015, Query 27016".
        _ports.Text = _server.Ports.Count == 0 ? "none" : string.Join(", ", _server.Ports.Select(p => p.Key + " " + p.Value));
        // The coordinator's current operation name, or "idle" when it reports none, so work
        // started from the main window shows here too.
        _operation.Text = _host.Operations.GetCurrentOperation(_server.Id) ?? "idle";
        // Only the first line of the notes is shown. Trim also drops a trailing \r, so "Wipe
        // Friday\r\nDetails" shows as "Wipe Friday".
        _notes.Text = string.IsNullOrWhiteSpace(_server.Notes) ? "(none)" : _server.Notes!.Split('\n')[0].Trim();
    }

    private void SetStatus(string text, Color color)
    {
        _status.ForeColor = color;
        _status.Text = text;
    }

    private void Log(string line)
    {
        // The timestamp is taken on the calling thread and the append goes through OnUi, so
        // installer output and mod service callbacks can log from any thread.
        OnUi(() => _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}"));
    }

    private void ShowChild(Form form)
    {
        // The child dialog is disposed once it closes. The header is then refreshed, because the
        // child may have changed the server's ports, notes, settings or state.
        using (form)
        {
            form.ShowDialog(this);
        }
        RefreshDetails();
    }

    private bool ConfirmStartStop(string action)
    {
        // When the setting is off this returns true without asking. Otherwise the first letter is
        // capitalised for the question: "stop" gives "Stop 'Alpha'?" under the title "Confirm
        // stop".
        return !_host.Settings.ConfirmStartStopActions ||
               MessageBox.Show(this, $"{char.ToUpperInvariant(action[0])}{action[1..]} '{_server.Name}'?", "Confirm " + action, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }

    // ------------------------------------------------------------------ operations

    /// <summary>
    /// Runs one server operation as the main window does: the coordinator refuses a second one on
    /// a busy server; the timeline records start and outcome and the alert is sent. The outcome is
    /// shown on this page rather than thrown.
    /// </summary>
    private async Task<bool> RunOperationAsync(string operationName, Func<CancellationToken, Task> action)
    {
        // Two checks: _busy covers this page's own mod work, which does not go through the
        // coordinator, and IsBusy covers operations started elsewhere on the same server.
        if (_busy || _host.Operations.IsBusy(_server.Id))
        {
            SetStatus(_server.Name + " is busy with: " + (_host.Operations.GetCurrentOperation(_server.Id) ?? "another action"), UiTheme.Warning);
            return false;
        }

        // _busy is set and the buttons are disabled before the first await, so clicks during the
        // operation can't start a second one.
        _busy = true;
        ApplyPermissions();
        SetStatus(operationName + "...", UiTheme.Text);
        Log(operationName + " started.");
        // The start entry is written before the coordinator runs, so a failed operation still has
        // its start followed by an Error entry in the timeline.
        _timeline.Add(_server.Id, _server.Name, TimelineStarted(operationName), $"{operationName} started.");
        try
        {
            // The coordinator passes the cancellation token to the action. Anything the action
            // throws lands in the catch below.
            await _host.Operations.RunAsync(_server, operationName, action);
            _timeline.Add(_server.Id, _server.Name, TimelineCompleted(operationName), $"{operationName} completed successfully.");
            await SendAlertAsync(operationName, true, null);
            Log(operationName + " completed.");
            SetStatus(operationName + " completed.", UiTheme.Success);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Failures are recorded as Error entries with the exception message as detail. The
            // alert goes out before the page shows the failure.
            _timeline.Add(_server.Id, _server.Name, ServerStatusTimelineType.Error, $"{operationName} failed.", ex.Message);
            await SendAlertAsync(operationName, false, ex.Message);
            Log(operationName + " failed: " + ex.Message);
            SetStatus(operationName + " failed: " + ex.Message, UiTheme.Danger);
            return false;
        }
        finally
        {
            // This runs on every path, so the buttons are enabled again and the header shows the
            // coordinator's new state even after a failure.
            _busy = false;
            ApplyPermissions();
            RefreshDetails();
        }
    }

    /// <summary>
    /// The names must match the literals the callers pass exactly. Any other name, such as
    /// "Restore", falls to Info in both timeline maps.
    /// </summary>
    private static ServerStatusTimelineType TimelineStarted(string operationName) => operationName switch
    {
        "Start" => ServerStatusTimelineType.Starting,
        "Stop" => ServerStatusTimelineType.Stopping,
        "Restart" => ServerStatusTimelineType.Restarting,
        "Install / Update" => ServerStatusTimelineType.Updating,
        "Backup" => ServerStatusTimelineType.BackupStarted,
        _ => ServerStatusTimelineType.Info
    };

    private static ServerStatusTimelineType TimelineCompleted(string operationName) => operationName switch
    {
        "Start" => ServerStatusTimelineType.Started,
        "Stop" => ServerStatusTimelineType.Stopped,
        "Restart" => ServerStatusTimelineType.Restarted,
        "Install / Update" => ServerStatusTimelineType.Updated,
        "Backup" => ServerStatusTimelineType.BackupCreated,
        _ => ServerStatusTimelineType.Info
    };

    private async Task SendAlertAsync(string operationName, bool success, string? error)
    {
        // Unmatched names such as "Restore" send a Generic alert. Severity is Info on success and
        // Critical on failure for every type.
        var type = operationName switch
        {
            "Start" => success ? AlertEventType.ServerStarted : AlertEventType.CommandFailed,
            "Stop" => success ? AlertEventType.ServerStopped : AlertEventType.ServerCrashed,
            "Restart" => success ? AlertEventType.ServerRestarted : AlertEventType.CommandFailed,
            "Backup" => success ? AlertEventType.BackupCreated : AlertEventType.BackupFailed,
            "Install / Update" => success ? AlertEventType.UpdateSucceeded : AlertEventType.UpdateFailed,
            _ => AlertEventType.Generic
        };
        // A failed alert is only logged. It does not change the operation's result or the status
        // already set for it.
        try
        {
            await _host.Alerts.SendServerAlertAsync(
                _server,
                type,
                success ? AlertSeverity.Info : AlertSeverity.Critical,
                success ? $"{operationName} completed" : $"{operationName} failed",
                success ? $"{_server.Name}: {operationName} completed successfully." : $"{_server.Name}: {operationName} failed.",
                error);
        }
        catch (Exception ex)
        {
            Log("Alert send failed: " + ex.Message);
        }
    }

    private async Task InstallOrUpdateAsync()
    {
        if (_profile == null)
        {
            SetStatus("Game profile not found: " + _server.GameId, UiTheme.Danger);
            return;
        }

        // Installer output has no server id, so it is shown only while this page's install runs.
        void Output(object? sender, string line) => Log(line);
        _host.GameInstaller.OutputReceived += Output;
        try
        {
            // The handler is removed in the finally block even when RunOperationAsync refuses
            // because the server is busy, so installs run later from elsewhere do not log to this
            // page.
            await RunOperationAsync("Install / Update", token => _host.GameInstaller.InstallOrUpdateAsync(_server, _profile, true, token));
        }
        finally
        {
            _host.GameInstaller.OutputReceived -= Output;
        }
    }

    private async Task StartAsync()
    {
        // A declined confirmation returns before preflight, so no checks run and nothing is
        // logged.
        if (!ConfirmStartStop("start"))
        {
            return;
        }

        // A refused preflight shows its checks and never reaches the process start.
        var preflight = new ServerPreflightService(_host).Check(_server);
        if (!preflight.CanStart)
        {
            SetStatus("Start refused: " + preflight.Summary, UiTheme.Danger);
            // Only the blocking items are logged, as "name: message" joined by "; ". The dialog
            // then shows the full list.
            Log("Preflight refused the start: " + string.Join("; ", preflight.Items.Where(i => i.IsBlocking).Select(i => i.Name + ": " + i.Message)));
            ShowChild(new PreflightCheckForm(preflight));
            return;
        }

        // Starting goes through the host's process service with the coordinator's token.
        await RunOperationAsync("Start", token => _host.Processes.StartAsync(_server, token));
    }

    private async Task StopAsync()
    {
        if (ConfirmStartStop("stop"))
        {
            await RunOperationAsync("Stop", token => _host.Processes.StopAsync(_server, token));
        }
    }

    private async Task RestartAsync()
    {
        if (ConfirmStartStop("restart"))
        {
            // Restart is handled by the host's restart and update service, not by a stop followed
            // by a start from this page.
            await RunOperationAsync("Restart", token => _host.RestartUpdates.RestartAsync(_server, token));
        }
    }

    private async Task CreateBackupAsync()
    {
        // The backup path is captured from inside the operation and is set only when
        // CreateBackupAsync returned, so it is logged only on success.
        string? path = null;
        if (await RunOperationAsync("Backup", async token => path = await _host.Backups.CreateBackupAsync(_server, token)))
        {
            Log("Backup created: " + path);
        }
        // The list is reloaded whatever the outcome, so a partial or failed backup that is still
        // listed shows with its validation status.
        RefreshBackups();
    }

    private void RefreshBackups()
    {
        // The grid is rebuilt completely. Each row's Tag keeps the backup info object that
        // RestoreSelectedAsync reads back.
        _backups.Rows.Clear();
        foreach (var backup in _host.Backups.ListBackups(_server))
        {
            // The Status column shows "Valid" for valid backups and the service's validation text
            // otherwise.
            var index = _backups.Rows.Add(backup.Name, backup.CreatedAt, backup.Size, backup.Scope, backup.IsValid ? "Valid" : backup.ValidationStatus);
            _backups.Rows[index].Tag = backup;
        }
    }

    private async Task RestoreSelectedAsync()
    {
        // The restore is refused unless a row is selected and its Tag holds backup info.
        if (_backups.SelectedRows.Count == 0 || _backups.SelectedRows[0].Tag is not BackupService.ServerBackupInfo backup)
        {
            SetStatus("Select a backup to restore.", UiTheme.Warning);
            return;
        }
        // A running server is refused before the confirmation, so the user is never asked about a
        // restore that can't run.
        if (_host.Processes.IsRunning(_server.Id))
        {
            SetStatus("Stop the server before restoring a backup.", UiTheme.Warning);
            return;
        }
        // The confirmation appears only when ConfirmDangerousActions is on. Otherwise the restore
        // starts directly.
        if (_host.Settings.ConfirmDangerousActions &&
            MessageBox.Show(this, $"Restore '{backup.Name}' into {_server.InstallPath}?\n\nFiles in the backup replace the server's current files.", "Restore Backup", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        // "Restore" has no entry in the name maps, so it is recorded as Info in the timeline and
        // sent as a Generic alert.
        if (await RunOperationAsync("Restore", token => _host.Backups.RestoreBackupAsync(_server, backup.Path, token)))
        {
            Log("Restored backup: " + backup.Name);
        }
    }

    private void OpenConfigEditor()
    {
        if (_profile == null)
        {
            SetStatus("The game profile for this server was not found.", UiTheme.Danger);
            return;
        }
        ShowChild(new ServerConfigEditorForm(_host, _server, _profile));
    }

    private async Task EditNotesAsync()
    {
        // Cancelling the notes dialog returns before any save, leaving the repository unchanged.
        using (var form = new ServerNotesForm(_server))
        {
            if (form.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
        }
        // The notes form edited this server object, so saving it keeps the notes.
        _host.Repository.UpsertServer(_server);
        // The server is upserted before the host save, so the saved state includes the new notes.
        await _host.SaveAsync();
        Log("Notes updated.");
        RefreshDetails();
    }

    // ------------------------------------------------------------------ console

    private void RefreshConsole()
    {
        // The last 300 console lines replace the box contents. Moving the caret to the end then
        // scrolls to the newest line.
        _console.Lines = _host.Processes.ReadConsoleTail(_server, 300).ToArray();
        _console.SelectionStart = _console.TextLength;
        _console.ScrollToCaret();
    }

    private async Task SendCommandAsync()
    {
        // Blank or whitespace-only input is ignored with no message.
        var command = _command.Text.Trim();
        if (command.Length == 0)
        {
            return;
        }
        // A stopped server is refused before sending, so nothing is logged to the event log in
        // that case.
        if (!_host.Processes.IsRunning(_server.Id))
        {
            SetStatus("The server is not running.", UiTheme.Warning);
            return;
        }
        await _host.Processes.SendCommandAsync(_server.Id, command);
        // The command goes to the event log under the server's id only after SendCommandAsync
        // returns without throwing. The box is cleared at the same point.
        _host.Events.Add(_server.Id, "Console", "Command sent: " + command, "Info");
        _command.Clear();
        SetStatus("Sent: " + command, UiTheme.Text);
    }

    // ------------------------------------------------------------------ mods

    private void RefreshMods()
    {
        // Only the grids whose tabs were built are filled. The grids of tabs that were never built
        // have no columns.
        if (_platform?.IsMinecraftJava == true)
        {
            _managedMods.Rows.Clear();
            var state = _modManager.Load(_server);
            foreach (var mod in state.Mods.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase))
            {
                var index = _managedMods.Rows.Add(mod.Name, mod.VersionNumber, mod.Kind, mod.Enabled ? "Yes" : "No", Path.Combine(mod.Folder, mod.FileName));
                _managedMods.Rows[index].Tag = mod;
            }
            // Queued changes are only reported in the log. They are applied by whatever handles
            // the next start.
            if (state.Pending.Count > 0)
            {
                Log($"{state.Pending.Count} mod change(s) are queued for the next start.");
            }
        }
        if (_profile is { SupportsWorkshopMods: true })
        {
            _workshopMods.Rows.Clear();
            foreach (var mod in _workshop.GetMods(_server))
            {
                // Last-updated times are shown in local time in short "g" format, or as "never"
                // when there is no timestamp.
                var index = _workshopMods.Rows.Add(mod.WorkshopId, mod.Name, mod.Enabled ? "Yes" : "No", mod.LastUpdatedUtc?.ToLocalTime().ToString("g") ?? "never");
                _workshopMods.Rows[index].Tag = mod;
            }
        }
        if (_platform?.IsMinecraftJava != true)
        {
            _modFiles.Rows.Clear();
            foreach (var mod in _host.Mods.ListMods(_server))
            {
                var index = _modFiles.Rows.Add(mod.Name, mod.Version, mod.SourceType, mod.InstalledPath);
                _modFiles.Rows[index].Tag = mod;
            }
        }
    }

    /// <summary>
    /// Rows whose Tag is not a T are skipped, so an empty selection or a selection of untagged rows
    /// gives an empty list.
    /// </summary>
    private static List<T> SelectedTags<T>(DataGridView grid) =>
        grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<T>().ToList();

    /// <summary>
    /// Mod work is refused while another operation holds the server; its log lines go to the
    /// page's log.
    /// </summary>
    private async Task RunModWorkAsync(string description, Func<CancellationToken, Task<string>> work)
    {
        // The same busy checks as RunOperationAsync apply. Mod work itself is not registered with
        // the coordinator, and it writes no timeline entries and sends no alerts.
        if (_busy || _host.Operations.IsBusy(_server.Id))
        {
            SetStatus(_server.Name + " is busy with: " + (_host.Operations.GetCurrentOperation(_server.Id) ?? "another action"), UiTheme.Warning);
            return;
        }
        _busy = true;
        ApplyPermissions();
        SetStatus(description + "...", UiTheme.Text);
        try
        {
            // CancellationToken.None is passed, so mod work can't be cancelled from this page. The
            // string the work returns becomes both the log line and the success status.
            var message = await work(CancellationToken.None);
            Log(message);
            SetStatus(message, UiTheme.Success);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failure reports the description and the message. Cancellation passes through, like
            // in RunOperationAsync.
            Log(description + " failed: " + ex.Message);
            SetStatus(description + " failed: " + ex.Message, UiTheme.Danger);
        }
        finally
        {
            _busy = false;
            ApplyPermissions();
            // The mod grids are reloaded after every attempt, success or failure, so partial
            // changes show up.
            RefreshMods();
        }
    }

    private async Task SearchModsAsync(bool curseForge)
    {
        // The platform is captured before the work starts, so the search uses the loader and game
        // version detected when the page opened.
        var platform = _platform!;
        await RunModWorkAsync("Search", async ct =>
        {
            // Both services get the same trimmed query, the Mod project type, the detected loader
            // and the game version. Only the service chosen differs.
            var hits = curseForge
                ? await _modManager.CurseForge.SearchAsync(_modSearch.Text.Trim(), ModManagerService.ProjectTypeFor(ManagedModKind.Mod), platform.Loader, platform.GameVersion, 0, ct)
                : await _modManager.Modrinth.SearchAsync(_modSearch.Text.Trim(), ModManagerService.ProjectTypeFor(ManagedModKind.Mod), platform.Loader, platform.GameVersion, 0, ct);
            // The awaits in this lambda resume on the page's thread, since it was started from a
            // click, which lets the results grid be rebuilt directly inside the work.
            _searchResults.Rows.Clear();
            foreach (var hit in hits)
            {
                var index = _searchResults.Rows.Add(hit.Title, hit.Author, hit.Downloads, hit.Description);
                _searchResults.Rows[index].Tag = hit;
            }
            return $"{hits.Count} mod(s) found on {(curseForge ? "CurseForge" : "Modrinth")} for {platform.Loader} {platform.GameVersion}.";
        });
    }

    private async Task InstallSelectedModsAsync()
    {
        // The selection is read before the work starts, so changes to the selection during the
        // install have no effect.
        var hits = SelectedTags<ModSearchHit>(_searchResults);
        if (hits.Count == 0)
        {
            SetStatus("Select mods in the search results first.", UiTheme.Warning);
            return;
        }
        var platform = _platform!;
        await RunModWorkAsync("Install", async ct =>
        {
            var roots = new List<ModPlanItem>();
            foreach (var hit in hits)
            {
                // CurseForge files are filtered by the server's own loader, as the plan does for their dependencies.
                var versions = hit.Source == ManagedModSource.CurseForge
                    ? await _modManager.CurseForge.GetFilesAsync(hit.ProjectId, platform.Loader, platform.GameVersion, ct)
                    : await _modManager.Modrinth.GetVersionsAsync(hit.ProjectId, ModManagerService.CompatibleLoaders(platform, ManagedModKind.Mod), platform.GameVersion, ct);
                // A hit with no suitable version is logged and skipped, and the remaining hits are
                // still planned. If every hit is skipped, the method returns "Nothing to install."
                // without planning.
                var version = ModManagerService.PickBest(versions);
                if (version == null)
                {
                    Log($"{hit.Title}: no version for {platform.Loader} {platform.GameVersion}.");
                    continue;
                }
                roots.Add(new ModPlanItem { Version = version, Kind = ManagedModKind.Mod, Title = hit.Title });
            }
            if (roots.Count == 0) return "Nothing to install.";
            var plan = await _modManager.PlanAsync(_server, roots, ct);
            Log(plan.Describe());
            // Plan errors are thrown, so RunModWorkAsync reports the install as failed and nothing
            // is executed.
            if (plan.Errors.Count > 0) throw new InvalidOperationException(string.Join(" ", plan.Errors));
            // Warnings ask for confirmation. Declining returns a message rather than throwing, so
            // it is shown with the success colour and still triggers a refresh.
            if (plan.Warnings.Count > 0 && MessageBox.Show(this, plan.Describe() + "\n\nInstall anyway?", "Install mods", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return "Install cancelled: " + string.Join(" ", plan.Warnings);
            // The plan is executed with Log as its progress callback. Its result message becomes
            // the page status.
            var result = await _modManager.ExecutePlanAsync(_server, plan, Log, ct);
            return result.Message;
        });
    }

    private async Task AddModFromUrlAsync()
    {
        var url = _modUrl.Text.Trim();
        var platform = _platform!;
        await RunModWorkAsync("Add from URL", async ct =>
        {
            // The URL is added as a Mod into the folder FolderFor picks for this platform, and
            // service messages go to the log.
            var result = await _modManager.AddFromUrlAsync(_server, url, ManagedModKind.Mod, ModManagerService.FolderFor(platform, ManagedModKind.Mod), Log, ct);
            // The URL box is cleared only after the add returns without throwing, so a failed URL
            // stays in the box for correction.
            _modUrl.Clear();
            return result.Message;
        });
    }

    private async Task SetModsEnabledAsync(bool enabled)
    {
        // Enable and disable pass the ids of the selected managed entries, with the wanted state,
        // to the mod manager, then show its message.
        var ids = SelectedTags<ManagedModEntry>(_managedMods).Select(m => m.Id).ToList();
        await RunModWorkAsync(enabled ? "Enable" : "Disable", async ct => (await _modManager.SetEnabledAsync(_server, ids, enabled, Log, ct)).Message);
    }

    private async Task RemoveModsAsync()
    {
        var ids = SelectedTags<ManagedModEntry>(_managedMods).Select(m => m.Id).ToList();
        await RunModWorkAsync("Remove", async ct => (await _modManager.RemoveAsync(_server, ids, Log, ct)).Message);
    }

    private async Task UpdateModsAsync()
    {
        // The service returns a count, and the message reads, for example, "3 mod(s) updated."
        await RunModWorkAsync("Update", async ct => $"{await _modManager.UpdateAllAsync(_server, Log, ct)} mod(s) updated.");
    }

    private async Task AdoptModsAsync()
    {
        // Adopting returns a count of files, reported the same way, as "N unmanaged file(s)
        // adopted."
        await RunModWorkAsync("Adopt", async ct => $"{await _modManager.AdoptUnmanagedAsync(_server, Log, ct)} unmanaged file(s) adopted.");
    }

    private void SaveCurseForgeKey()
    {
        // The status text comes from IsConfigured after the save, not from the text entered, and
        // the box is cleared in both cases.
        _modManager.CurseForge.SaveKey(_curseForgeKey.Text.Trim());
        _curseForgeKey.Clear();
        SetStatus(_modManager.CurseForge.IsConfigured ? "CurseForge API key saved." : "CurseForge API key removed.", UiTheme.Success);
    }

    private async Task ImportMrpackAsync()
    {
        // Cancelling the file dialog yields null, and the pattern returns before any work starts.
        if (ChooseFile(new OpenFileDialog { Title = "Choose a Modrinth modpack", Filter = "Modrinth modpacks (*.mrpack)|*.mrpack|All files (*.*)|*.*" }) is not { } path)
        {
            return;
        }
        var platform = _platform!;
        await RunModWorkAsync("Modpack import", async ct =>
        {
            // The pack is read inside the work, so a file that can't be read is reported as a
            // failed import rather than thrown from the click.
            var info = ModManagerService.ReadMrpack(path);
            Log($"{info.Name} {info.VersionId}: {info.Loader} {info.MinecraftVersion}, {info.ServerFileCount} server file(s), {info.SkippedClientFiles} client-only skipped.");
            // A mismatch in either the loader or the game version asks first. Declining returns a
            // cancellation message and imports nothing.
            if ((info.Loader != platform.Loader || info.MinecraftVersion != platform.GameVersion) && MessageBox.Show(this, $"{info.Name} is for {info.Loader} {info.MinecraftVersion}; this server runs {platform.Loader} {platform.GameVersion}.\n\nImport anyway?", "Import modpack", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return "Modpack import cancelled.";
            return $"Imported {await _modManager.ImportMrpackAsync(_server, path, Log, ct)} file(s) from {info.Name}.";
        });
    }

    private async Task AddWorkshopItemAsync()
    {
        var id = _workshopId.Text.Trim();
        // Only an unsigned whole number is accepted. For example, "2891034" passes and "item
        // 2891034" is refused.
        if (!ulong.TryParse(id, out _))
        {
            SetStatus("Enter the item's numeric Workshop ID.", UiTheme.Warning);
            return;
        }
        var mods = _workshop.GetMods(_server);
        // Stored ids are trimmed before comparing, so an entry saved with extra spaces still
        // counts as a duplicate.
        if (mods.Any(m => m.WorkshopId.Trim() == id))
        {
            SetStatus("Workshop item " + id + " is already listed.", UiTheme.Warning);
            return;
        }
        // The new entry gets only its id. Downloading is left to Download / Update, and this edit
        // saves the list directly without going through RunModWorkAsync.
        mods.Add(new WorkshopModEntry { WorkshopId = id });
        await _workshop.SaveModsAsync(_server, mods);
        _workshopId.Clear();
        SetStatus("Added Workshop item " + id + ". Download / Update fetches it.", UiTheme.Success);
        RefreshMods();
    }

    private async Task ToggleWorkshopItemsAsync()
    {
        // Each selected entry is flipped on its own. Selecting one enabled and one disabled item
        // swaps their states.
        var selected = SelectedTags<WorkshopModEntry>(_workshopMods).Select(m => m.Id).ToHashSet();
        // The list is loaded fresh and matched by Id, so the changes apply to the stored entries,
        // not to the grid's Tag objects.
        var mods = _workshop.GetMods(_server);
        foreach (var mod in mods.Where(m => selected.Contains(m.Id))) mod.Enabled = !mod.Enabled;
        await _workshop.SaveModsAsync(_server, mods);
        RefreshMods();
    }

    private async Task RemoveWorkshopItemsAsync()
    {
        var selected = SelectedTags<WorkshopModEntry>(_workshopMods).Select(m => m.Id).ToHashSet();
        var mods = _workshop.GetMods(_server);
        // Entries are removed from a freshly loaded list by Id, and the shortened list is saved
        // back.
        mods.RemoveAll(m => selected.Contains(m.Id));
        await _workshop.SaveModsAsync(_server, mods);
        RefreshMods();
    }

    /// <summary>
    /// Downloads the enabled items SteamCMD has a newer copy of, or that are missing, then applies
    /// the game's install rules, as a start with update-on-start does.
    /// </summary>
    private async Task UpdateWorkshopAsync()
    {
        await RunModWorkAsync("Workshop update", async ct =>
        {
            // Downloads come first, then the install rules for the enabled mods. The rules run
            // even when some downloads failed.
            var results = await _workshop.UpdateEnabledModsAsync(_server, Log, ct);
            var install = await new ServerWorkshopInstallRuleService(_host).ApplyEnabledModsAsync(_server, Log, ct);
            var failed = results.Count(r => !r.Success);
            foreach (var result in results) Log(result.Name + ": " + result.Message);
            // The summary splits the downloads into successes and failures. For example, 5 results
            // with 1 failure read "4 item(s) downloaded, 1 failed", and a rule-failure count is
            // added only when it is above zero.
            return $"Workshop: {results.Count - failed} item(s) downloaded, {failed} failed" + (install.FailedRuleCount > 0 ? $", {install.FailedRuleCount} install rule(s) failed." : ".");
        });
    }

    /// <summary>The file chosen in the dialog, or null when it was cancelled.</summary>
    private string? ChooseFile(FileDialog dialog)
    {
        // The dialog is disposed after it closes, whichever button was pressed.
        using (dialog)
        {
            return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
        }
    }

    private async Task InstallModZipAsync()
    {
        if (ChooseFile(new OpenFileDialog { Title = "Choose a mod zip", Filter = "Zip archives (*.zip)|*.zip|All files (*.*)|*.*" }) is not { } path)
        {
            return;
        }
        // The zip is installed as a manual zip, and the status names the installed mod from the
        // returned record.
        await RunModWorkAsync("Install mod", async ct => "Installed " + (await _host.Mods.InstallZipAsync(_server, path, ModSourceType.ManualZip, ct)).Name + ".");
    }

    private async Task RemoveModFilesAsync()
    {
        var mods = SelectedTags<ServerMod>(_modFiles);
        await RunModWorkAsync("Remove mod", async ct =>
        {
            // Mods are removed one at a time along with their files. A failure stops the loop, and
            // the removals already done stay in place.
            foreach (var mod in mods) await _host.Mods.RemoveModRecordAsync(_server, mod.Id, deleteFiles: true, ct);
            return $"{mods.Count} mod(s) removed.";
        });
    }

    private async Task ExportModListAsync()
    {
        // The suggested file name is the server name passed through SafeFileName, followed by
        // "-mods.zip".
        if (ChooseFile(new SaveFileDialog { Title = "Export mod list", Filter = "Mod list packages (*.zip)|*.zip", FileName = ModManagerService.SafeFileName(_server.Name) + "-mods.zip" }) is not { } path)
        {
            return;
        }
        await RunModWorkAsync("Export mod list", async ct =>
        {
            // The export receives the profile, which may be null when the server's profile was not
            // found.
            await new ModListTransferService(_host).ExportAsync(_server, _profile, path, Log, ct);
            return "Mod list exported to " + path + ".";
        });
    }

    private async Task ImportModListAsync()
    {
        if (ChooseFile(new OpenFileDialog { Title = "Choose a mod list package", Filter = "Mod list packages (*.zip)|*.zip|All files (*.*)|*.*" }) is not { } path)
        {
            return;
        }
        await RunModWorkAsync("Import mod list", async ct =>
        {
            // Imports merge into the existing Workshop list and apply the Workshop app id. The
            // result counts fill the summary.
            var result = await new ModListTransferService(_host).ImportAsync(_server, path, WorkshopModImportMode.Merge, applyWorkshopAppId: true, Log, ct);
            return $"Mod list imported: {result.WorkshopImported} Workshop item(s) added, {result.WorkshopUpdated} updated; {result.ManagedInstalled} mod(s) installed, {result.ManagedSkipped} skipped, {result.ManagedFailed} failed.";
        });
    }

    private async Task AddArkProjectIdsAsync()
    {
        // Ids may be separated by commas, semicolons or spaces, and empty pieces are dropped. For
        // example, "10, 20;30" gives 10, 20 and 30.
        var ids = _arkIds.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        await RunModWorkAsync("ASA mod IDs", async ct =>
        {
            await _host.Mods.ConfigureArkAscendedProjectIdsAsync(_server, ids, ct);
            _arkIds.Clear();
            // The message lists the ids the service reports after configuring, joined with commas,
            // not just the ones entered.
            return "Launch argument: -mods=" + string.Join(",", _host.Mods.GetArkAscendedProjectIds(_server)) + ". ARK downloads these mods on the next start.";
        });
    }

    /// <summary>CurseForge through the cloud relay needs a licensed, paired device; without one the service refuses.</summary>
    private async Task SearchCloudCurseForgeAsync()
    {
        await RunModWorkAsync("CurseForge search", async ct =>
        {
            // The profile's CurseForge game id is passed, or 0 when there is no profile or no id.
            var mods = await _host.CurseForge.SearchModsAsync(_profile?.CurseForgeGameId ?? 0, _cloudSearch.Text.Trim(), ct);
            _cloudMods.Rows.Clear();
            // Each row is added and tagged in one statement, using the index that Rows.Add
            // returns.
            foreach (var mod in mods) _cloudMods.Rows[_cloudMods.Rows.Add(mod.Name, mod.DownloadCount)].Tag = mod;
            return $"{mods.Count} mod(s) found on CurseForge.";
        });
    }

    private async Task InstallCloudCurseForgeAsync()
    {
        var mods = SelectedTags<CurseForgeMod>(_cloudMods);
        await RunModWorkAsync("CurseForge install", async ct =>
        {
            foreach (var mod in mods)
            {
                // The first file the service lists is used. A mod with no files throws, which
                // stops the loop, and mods installed before it stay installed.
                var file = (await _host.CurseForge.GetFilesAsync(mod.Id, ct)).FirstOrDefault() ?? throw new InvalidOperationException(mod.Name + " has no downloadable file.");
                var zip = await _host.CurseForge.DownloadFileAsync(file, null, ct);
                // Installs are recorded as CurseForge manual zips with the mod and file ids, so
                // the record keeps where each zip came from.
                await _host.Mods.InstallZipAsync(_server, zip, ModSourceType.CurseForgeManualZip, ct, mod.Name, file.FileName, curseForgeModId: mod.Id, curseForgeFileId: file.Id);
            }
            return $"{mods.Count} CurseForge mod(s) installed.";
        });
    }
}
