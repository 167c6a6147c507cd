/*
 * Shows the fleet, as read from _host.FleetCenter, in two linked grids: computers on top and the
 * selected computer's servers below. The grids are rebuilt on every refresh, which comes from the
 * Refresh button, from the 30-second poll timer and once when the form is shown. RefreshAsync
 * remembers the selected node and server ids, rebuilds the rows with _rebuilding set so selection
 * events stay quiet, and then restores the selection and redraws the server grid. Server actions
 * go through RunServerActionAsync and are followed by a refresh. Node definitions are edited in
 * the side panel, tracked by _editingNodeId. The session's permissions gate both the editor and
 * each action button. _closing cancels any work still in flight when the form closes.
 */
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// The fleet: this computer and the other ValnoVik computers reached over their local APIs, each
/// node's servers, and the start, stop, restart, update and backup actions sent to one of them.
/// Nodes are edited in the panel on the right; a blank token keeps the saved one.
/// </summary>
public sealed class FleetCenterForm : ObliForm
{
    private readonly AppHost _host;
    private readonly DesktopSessionService _session;
    private readonly DataGridView _nodes = new() { Name = "nodes" };
    private readonly DataGridView _servers = new() { Name = "servers" };
    private readonly TextBox _nodeName = new() { Name = "nodeName", Width = 260 };
    private readonly TextBox _nodeUrl = new() { Name = "nodeUrl", Width = 260 };
    private readonly TextBox _nodeToken = new() { Name = "nodeToken", Width = 260, UseSystemPasswordChar = true };
    private readonly CheckBox _nodeInsecure = new() { Name = "nodeInsecure", Text = "Allow plain HTTP", AutoSize = true };
    private readonly CheckBox _nodeEnabled = new() { Name = "nodeEnabled", Text = "Poll this computer", AutoSize = true, Checked = true };
    private readonly TextBox _nodeNotes = new() { Name = "nodeNotes", Width = 260 };
    private readonly Label _nodeError = new() { Name = "nodeError", AutoSize = true, MaximumSize = new Size(270, 0), ForeColor = UiTheme.Danger };
    private readonly Label _status = new() { Name = "status", AutoSize = true, MaximumSize = new Size(900, 0) };
    private readonly Button _refresh = new() { Name = "refresh", Text = "Refresh", Width = 100, Height = 30 };
    private readonly Button _newNode = new() { Name = "newNode", Text = "New", Width = 80, Height = 30 };
    private readonly Button _saveNode = new() { Name = "saveNode", Text = "Save computer", Width = 130, Height = 30 };
    private readonly Button _removeNode = new() { Name = "removeNode", Text = "Remove", Width = 90, Height = 30 };
    /// <summary>
    /// Keyed by the action names in FleetCenterService.ServerActions. UpdateActionButtons indexes
    /// "start", "stop", "restart", "update" and "backup" directly, so all five must be among them.
    /// </summary>
    private readonly Dictionary<string, Button> _actions = new();
    /// <summary>
    /// Polls every 30 seconds, once the form is shown.
    /// </summary>
    private readonly System.Windows.Forms.Timer _pollTimer = new() { Interval = 30_000 };
    /// <summary>
    /// Cancelled when the form closes, ending any in-flight refresh or action call made with its
    /// token.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Last snapshot list from the service; starts empty, so the status line and grids show nothing
    /// before the first refresh.
    /// </summary>
    private IReadOnlyList<FleetNodeSnapshot> _snapshots = [];
    /// <summary>
    /// Id of the saved node loaded in the editor; null means the editor holds a new, unsaved
    /// computer.
    /// </summary>
    private string? _editingNodeId;
    /// <summary>
    /// Node whose servers were last shown. ShowSelectedNode reloads the editor only when a
    /// different remote node is selected, so polls leave edits in progress alone.
    /// </summary>
    private string? _shownNodeId;
    /// <summary>
    /// Keeps the poll timer and the Refresh button from running two refreshes at once.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Set while grid rows are cleared or rebuilt, so the selection handlers ignore the events this
    /// raises.
    /// </summary>
    private bool _rebuilding;

    public FleetCenterForm(AppHost host, DesktopSessionService session)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        Text = "Fleet Center";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1180, 720);
        MinimumSize = new Size(960, 560);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 5,
            Padding = new Padding(16),
            BackColor = UiTheme.Background
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        layout.Controls.Add(new Label
        {
            Text = "Fleet computers",
            AutoSize = true,
            Font = UiTheme.HeaderFont,
            ForeColor = UiTheme.Text,
            Padding = new Padding(0, 0, 0, 6)
        }, 0, 0);
        // Columns are created by name, so cells can be reached by name later, as with "Status".
        SetUpGrid(_nodes, ("Name", "Computer"), ("Status", "Status"), ("Machine", "Machine"), ("Address", "Address"),
            ("Cpu", "CPU"), ("Ram", "RAM"), ("Servers", "Servers"), ("LastSeen", "Last seen"), ("Error", "Last error"));
        // The currently selected server id is passed on, so when the node changes the same server
        // id is selected again if the new node lists it.
        _nodes.SelectionChanged += (_, _) => ShowSelectedNode(SelectedServer()?.Id);
        layout.Controls.Add(_nodes, 0, 1);

        var serverBar = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Padding = new Padding(0, 10, 0, 4) };
        serverBar.Controls.Add(new Label { Text = "Servers of the selected computer", AutoSize = true, Font = UiTheme.HeaderFont, ForeColor = UiTheme.Text, Padding = new Padding(0, 6, 12, 0) });
        foreach (var action in FleetCenterService.ServerActions)
        {
            // The caption upper-cases the first letter of the action name, so "start" shows as
            // "Start". Action names must not be empty.
            var button = new Button { Name = action, Text = char.ToUpperInvariant(action[0]) + action[1..], Width = 90, Height = 30 };
            UiTheme.StyleSecondaryButton(button);
            // Each handler captures its own action, since a foreach variable is fresh on every
            // pass.
            button.Click += async (_, _) => await UiSafe.RunAsync(this, () => RunActionAsync(action), "FleetCenterForm." + action);
            _actions[action] = button;
            serverBar.Controls.Add(button);
        }

        layout.Controls.Add(serverBar, 0, 2);
        SetUpGrid(_servers, ("Name", "Server"), ("Game", "Game"), ("Status", "Status"), ("Players", "Players"),
            ("Cpu", "CPU"), ("Ram", "RAM"));
        // While the grid is rebuilt, the buttons are not updated; ShowSelectedNode updates them
        // once the rows are in place.
        _servers.SelectionChanged += (_, _) => { if (!_rebuilding) UpdateActionButtons(); };
        layout.Controls.Add(_servers, 0, 3);

        layout.Controls.Add(BuildEditor(), 1, 1);
        // The editor sits in the right column and spans the node grid, the server bar and the
        // server grid.
        layout.SetRowSpan(layout.GetControlFromPosition(1, 1)!, 3);

        var bottom = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
        var close = new Button { Text = "Close", Width = 100, Height = 30, DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(_refresh);
        UiTheme.StyleSecondaryButton(close);
        bottom.Controls.AddRange([_refresh, close, _status]);
        layout.Controls.Add(bottom, 0, 4);
        layout.SetColumnSpan(bottom, 2);
        Controls.Add(layout);
        CancelButton = close;

        _refresh.Click += async (_, _) => await UiSafe.RunAsync(this, RefreshAsync, "FleetCenterForm.Refresh");
        // Poll failures are reported without a dialog, so a computer that went offline does not
        // raise a message box every 30 seconds.
        _pollTimer.Tick += async (_, _) => await UiSafe.RunAsync(this, RefreshAsync, "FleetCenterForm.Poll", showDialog: false);
        Shown += async (_, _) =>
        {
            // The timer starts before the first refresh; a tick that lands while that refresh is
            // running is skipped by the _refreshing guard.
            _pollTimer.Start();
            await UiSafe.RunAsync(this, RefreshAsync, "FleetCenterForm.Refresh");
        };
        // The timer is stopped and disposed, and the token cancelled, so no tick or pending call
        // updates the closed form.
        FormClosed += (_, _) =>
        {
            _pollTimer.Stop();
            _pollTimer.Dispose();
            _closing.Cancel();
        };
        // Starts with an empty editor for a new computer and with every action disabled, since
        // nothing is selected yet.
        ClearEditor();
        UpdateActionButtons();
    }

    private Control BuildEditor()
    {
        var editor = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(12, 0, 0, 0),
            BackColor = UiTheme.Background
        };
        editor.Controls.Add(new Label { Text = "Computer", AutoSize = true, Font = UiTheme.HeaderFont, ForeColor = UiTheme.Text });
        editor.Controls.Add(Note("Name:"));
        editor.Controls.Add(_nodeName);
        editor.Controls.Add(Note("Local API address, for example https://192.168.1.20:5179:"));
        editor.Controls.Add(_nodeUrl);
        editor.Controls.Add(Note("API token of that computer (Local API settings there). Leave blank to keep the saved one:"));
        editor.Controls.Add(_nodeToken);
        editor.Controls.Add(_nodeInsecure);
        editor.Controls.Add(_nodeEnabled);
        editor.Controls.Add(Note("Notes:"));
        editor.Controls.Add(_nodeNotes);
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(280, 0) };
        buttons.Controls.AddRange([_saveNode, _newNode, _removeNode]);
        editor.Controls.Add(buttons);
        editor.Controls.Add(_nodeError);

        foreach (var box in new[] { _nodeName, _nodeUrl, _nodeToken, _nodeNotes })
            UiTheme.StyleTextBox(box);
        UiTheme.StylePrimaryButton(_saveNode);
        UiTheme.StyleSecondaryButton(_newNode);
        UiTheme.StyleDangerButton(_removeNode);
        _saveNode.Click += async (_, _) => await UiSafe.RunAsync(this, SaveNodeAsync, "FleetCenterForm.SaveNode");
        _newNode.Click += (_, _) => ClearEditor();
        _removeNode.Click += async (_, _) => await UiSafe.RunAsync(this, RemoveNodeAsync, "FleetCenterForm.RemoveNode");
        // Without the ManageSettings permission, the whole editor is read-only, including New and
        // Remove.
        bool canManage = Can(AppPermission.ManageSettings);
        foreach (Control control in new Control[] { _nodeName, _nodeUrl, _nodeToken, _nodeInsecure, _nodeEnabled, _nodeNotes, _saveNode, _newNode, _removeNode })
            control.Enabled = canManage;
        return editor;
    }

    private async Task RefreshAsync()
    {
        // Skipped while another refresh runs or after the form has begun closing.
        if (_refreshing || _closing.IsCancellationRequested) return;
        _refreshing = true;
        _refresh.Enabled = false;
        try
        {
            _snapshots = await _host.FleetCenter.RefreshAsync(_closing.Token);
            // The form may have closed during the await; its grids are then left alone.
            if (IsDisposed) return;
            // The selection is read before the rows are cleared, because clearing loses it.
            string? selectedNode = SelectedNode()?.NodeId;
            string? selectedServer = SelectedServer()?.Id;
            // Rebuilding the rows raises selection events; the selection is put back afterwards.
            _rebuilding = true;
            try
            {
                _nodes.Rows.Clear();
                foreach (var node in _snapshots)
                {
                    int row = _nodes.Rows.Add(node.Name, node.Status, node.MachineName, node.BaseUrl, node.Cpu, node.Ram,
                        node.ServerSummary, node.LastSeenText, node.LastError);
                    _nodes.Rows[row].Tag = node;
                    // Online nodes show their status in green, enabled offline nodes in red, and
                    // disabled nodes in muted text.
                    _nodes.Rows[row].Cells["Status"].Style.ForeColor = node.Online ? UiTheme.Success : node.Enabled ? UiTheme.Danger : UiTheme.MutedText;
                }

                // Restores the earlier node by id; if that node is gone, no row is selected by
                // this call.
                SelectNode(selectedNode);
            }
            finally
            {
                _rebuilding = false;
            }

            // Runs after _rebuilding is cleared, with the remembered server id, so the server grid
            // is rebuilt once for the restored node.
            ShowSelectedNode(selectedServer);
            int online = _snapshots.Count(n => n.Online);
            // For example "2 of 3 computer(s) online. Updated 14:05:09.", with the local time of
            // the refresh.
            _status.Text = $"{online} of {_snapshots.Count} computer(s) online. Updated {DateTime.Now:HH:mm:ss}.";
            _status.ForeColor = UiTheme.MutedText;
        }
        catch (OperationCanceledException) when (_closing.IsCancellationRequested)
        {
        }
        finally
        {
            _refreshing = false;
            if (!IsDisposed) _refresh.Enabled = true;
        }
    }

    /// <summary>
    /// Rebuilds the server grid for the selected node, re-selecting the server whose id is passed
    /// when that node still lists it.
    /// </summary>
    private void ShowSelectedNode(string? selectedServer = null)
    {
        if (_rebuilding) return;
        var node = SelectedNode();
        // The flag is set only around the clear, so the server grid's selection event does not
        // update the buttons with a half-emptied grid.
        _rebuilding = true;
        _servers.Rows.Clear();
        _rebuilding = false;
        if (node is null)
        {
            UpdateActionButtons();
            return;
        }

        foreach (var server in node.Servers)
        {
            int row = _servers.Rows.Add(server.Name, server.GameName, server.Status, server.PlayerCount, server.CpuUsage, server.RamUsage);
            _servers.Rows[row].Tag = server;
        }

        // When no row matches, the selection the grid picked by itself is left in place.
        var keep = _servers.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => ((FleetServerSnapshot)r.Tag!).Id == selectedServer);
        if (keep is not null)
        {
            _servers.ClearSelection();
            keep.Selected = true;
        }

        // The editor follows the user's choice of another remote computer only, so a poll never
        // overwrites what is being typed.
        if (!node.IsLocal && _shownNodeId != node.NodeId)
        {
            // Only saved definitions can be loaded; the local computer never has one, so it never
            // fills the editor.
            var definition = _host.FleetCenter.GetNodes().FirstOrDefault(n => n.Id == node.NodeId);
            if (definition is not null) LoadEditor(definition);
        }

        _shownNodeId = node.NodeId;
        // For remote nodes, the last error from polling is shown under the editor.
        if (!node.IsLocal) _nodeError.Text = node.LastError;
        UpdateActionButtons();
    }

    private async Task RunActionAsync(string action)
    {
        var node = SelectedNode();
        var server = SelectedServer();
        if (node is null || server is null) return;
        // The "is" pattern binds tighter than &&, so only start, stop and restart ask for
        // confirmation, and only while ConfirmStartStopActions is on. Update and backup run
        // without asking.
        if (action is "start" or "stop" or "restart" && _host.Settings.ConfirmStartStopActions &&
            MessageBox.Show(this, $"{char.ToUpperInvariant(action[0]) + action[1..]} {server.Name} on {node.Name}?", "Fleet Center",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // All actions are disabled while one runs; the finally block re-enables them according to
        // the selection and permissions at that point.
        foreach (var button in _actions.Values) button.Enabled = false;
        _status.Text = $"{action} {server.Name} on {node.Name}…";
        _status.ForeColor = UiTheme.MutedText;
        try
        {
            var result = await _host.FleetCenter.RunServerActionAsync(node.NodeId, server.Id, action, _closing.Token);
            if (IsDisposed) return;
            // The refresh runs first because it rewrites the status line; the action's own message
            // is written afterwards so it stays visible.
            await RefreshAsync();
            _status.Text = result.Message;
            _status.ForeColor = result.Success ? UiTheme.Success : UiTheme.Danger;
        }
        finally
        {
            if (!IsDisposed) UpdateActionButtons();
        }
    }

    /// <summary>
    /// Editing a saved node updates its stored definition; otherwise a new definition is built. A
    /// blank token box is allowed only when the definition already holds a protected token.
    /// </summary>
    private async Task SaveNodeAsync()
    {
        var definition = (_editingNodeId is null ? null : _host.FleetCenter.GetNodes().FirstOrDefault(n => n.Id == _editingNodeId))
                         ?? new FleetNodeDefinition();
        definition.Name = _nodeName.Text;
        definition.BaseUrl = _nodeUrl.Text;
        definition.AllowInsecureHttp = _nodeInsecure.Checked;
        definition.Enabled = _nodeEnabled.Checked;
        definition.Notes = _nodeNotes.Text;
        if (!definition.HasProtectedToken && string.IsNullOrWhiteSpace(_nodeToken.Text))
        {
            _nodeError.Text = "Enter the API token of that computer.";
            return;
        }

        try
        {
            // The service is given the token text as typed, blank when keeping the saved token.
            // Its InvalidOperationException messages are shown in the editor and stop the save
            // there.
            var saved = _host.FleetCenter.SaveNode(definition, _nodeToken.Text);
            LoadEditor(saved);
            _nodeError.Text = string.Empty;
            // Clearing the shown node lets the next selection of this node reload the editor with
            // the saved values.
            _shownNodeId = null;
        }
        catch (InvalidOperationException refused)
        {
            _nodeError.Text = refused.Message;
            return;
        }

        await RefreshAsync();
        // Selecting the saved node fires the grid's selection event, which shows its servers.
        SelectNode(_editingNodeId);
    }

    private async Task RemoveNodeAsync()
    {
        if (_editingNodeId is null) return;
        var definition = _host.FleetCenter.GetNodes().FirstOrDefault(n => n.Id == _editingNodeId);
        if (definition is null) return;
        // The prompt appears only when ConfirmDangerousActions is on; otherwise the node is
        // removed at once.
        if (_host.Settings.ConfirmDangerousActions &&
            MessageBox.Show(this, $"Remove {definition.Name} ({definition.BaseUrl}) from the fleet?", "Fleet Center",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        _host.FleetCenter.RemoveNode(definition.Id);
        ClearEditor();
        await RefreshAsync();
    }

    private void LoadEditor(FleetNodeDefinition definition)
    {
        _editingNodeId = definition.Id;
        _nodeName.Text = definition.Name;
        _nodeUrl.Text = definition.BaseUrl;
        // The saved token is never shown; the box is always blank after loading.
        _nodeToken.Text = string.Empty;
        _nodeInsecure.Checked = definition.AllowInsecureHttp;
        _nodeEnabled.Checked = definition.Enabled;
        _nodeNotes.Text = definition.Notes;
        // Remove appears only when the editor holds a saved node; ClearEditor hides it again.
        _removeNode.Visible = true;
    }

    private void ClearEditor()
    {
        _editingNodeId = null;
        _nodeName.Text = string.Empty;
        _nodeUrl.Text = string.Empty;
        _nodeToken.Text = string.Empty;
        _nodeInsecure.Checked = false;
        _nodeEnabled.Checked = true;
        _nodeNotes.Text = string.Empty;
        _nodeError.Text = string.Empty;
        _removeNode.Visible = false;
    }

    private void SelectNode(string? nodeId)
    {
        // Rows are matched by the node id in their Tag; when nothing matches, the selection is
        // left as it is.
        var row = _nodes.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => ((FleetNodeSnapshot)r.Tag!).NodeId == nodeId);
        if (row is null) return;
        _nodes.ClearSelection();
        row.Selected = true;
    }

    private void UpdateActionButtons()
    {
        var node = SelectedNode();
        var server = SelectedServer();
        // An action is allowed only when the selected node is online, a server is selected and the
        // session has that action's permission.
        bool ready = node is { Online: true } && server is not null;
        _actions["start"].Enabled = ready && Can(AppPermission.StartServer);
        _actions["stop"].Enabled = ready && Can(AppPermission.StopServer);
        _actions["restart"].Enabled = ready && Can(AppPermission.RestartServer);
        _actions["update"].Enabled = ready && Can(AppPermission.InstallOrUpdateServer);
        _actions["backup"].Enabled = ready && Can(AppPermission.ManageBackups);
    }

    private bool Can(AppPermission permission) => _session.GrantedPermissions.Contains(permission);

    /// <summary>
    /// MultiSelect is off, so the first selected row is the only one; an empty selection gives
    /// null.
    /// </summary>
    private FleetNodeSnapshot? SelectedNode() => _nodes.SelectedRows.Count > 0 ? _nodes.SelectedRows[0].Tag as FleetNodeSnapshot : null;

    private FleetServerSnapshot? SelectedServer() => _servers.SelectedRows.Count > 0 ? _servers.SelectedRows[0].Tag as FleetServerSnapshot : null;

    /// <summary>
    /// Both grids are read-only and select one whole row at a time, which SelectedNode and
    /// SelectedServer rely on.
    /// </summary>
    private static void SetUpGrid(DataGridView grid, params (string Name, string Header)[] columns)
    {
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.MultiSelect = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.RowHeadersVisible = false;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        foreach (var (name, header) in columns)
            grid.Columns.Add(name, header);
        UiTheme.StyleGrid(grid);
    }

    private static Label Note(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(270, 0),
        ForeColor = UiTheme.MutedText,
        Padding = new Padding(0, 4, 0, 2)
    };
}
