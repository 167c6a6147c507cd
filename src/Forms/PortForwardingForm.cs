/*
 * Shows and drives one server's router port forwarding. The constructor builds the layout and
 * fills it through RefreshView, which reads the requested ports and active mappings from the
 * host's port forwarding service and the server's last mapping status. The map, unmap and
 * reachability buttons are built by ActionButton, which locks all three while one runs and
 * refreshes the view afterwards. Map and unmap then save the host, so what the service changed on
 * the server is written to disk. The two option boxes write straight into the server and save at
 * once, and status events for this server redraw the form.
 */
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// A server's router port forwards: the ports it asks for, mapping and unmapping them at the
/// router (UPnP, else NAT-PMP), the mappings in force, and a check of what is reachable from the
/// internet.
/// </summary>
public sealed class PortForwardingForm : ElsatiaForm
{
    private readonly AppHost _host;
    private readonly ServerInstance _server;
    private readonly DataGridView _requests = Grid("requests");
    private readonly DataGridView _mappings = Grid("mappings");
    private readonly TextBox _results = new() { Name = "results", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly CheckBox _autoMap = new() { Name = "autoMap", Text = "Map these ports whenever the server starts", AutoSize = true };
    private readonly CheckBox _forwardRcon = new() { Name = "forwardRcon", Text = "Also forward the RCON port", AutoSize = true };
    private readonly Label _router = new() { Name = "router", AutoSize = true, ForeColor = UiTheme.MutedText };
    private readonly Label _lastStatus = new() { Name = "lastStatus", AutoSize = true, MaximumSize = new Size(900, 0) };
    /// <summary>
    /// Every button built by ActionButton is kept here so that any one action can disable all of
    /// them while it runs.
    /// </summary>
    private readonly List<Button> _actions = new();

    public PortForwardingForm(AppHost host, ServerInstance server)
    {
        _host = host;
        _server = server;
        Text = "Port Forwarding - " + server.Name;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(920, 640);
        MinimumSize = new Size(720, 520);

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12, 12, 12, 4) };
        top.Controls.AddRange([_router, _lastStatus, _autoMap, _forwardRcon]);
        // Both boxes get their stored state before their CheckedChanged handlers are attached
        // below, so opening the form does not trigger a save. The RCON option is kept as the
        // string "true" or "false" in the server's settings dictionary; a missing key or any other
        // value reads as unchecked.
        _autoMap.Checked = server.PortForwarding?.AutoMapOnStart == true;
        _forwardRcon.Checked = server.Settings.TryGetValue("PortForward.Rcon", out var rcon) && rcon.Equals("true", StringComparison.OrdinalIgnoreCase);
        _autoMap.CheckedChanged += async (_, _) => await UiSafe.RunAsync(this, SaveOptionsAsync, nameof(PortForwardingForm) + ".autoMap");
        _forwardRcon.CheckedChanged += async (_, _) => await UiSafe.RunAsync(this, SaveOptionsAsync, nameof(PortForwardingForm) + ".forwardRcon");

        _requests.Columns.Add("Name", "Requested port");
        _requests.Columns.Add("Port", "Port");
        _requests.Columns.Add("Protocol", "Protocol");
        _mappings.Columns.Add("Protocol", "Protocol");
        _mappings.Columns.Add("Port", "Port");
        _mappings.Columns.Add("Method", "Mapped via");
        _mappings.Columns.Add("Name", "For");
        UiTheme.StyleTextBox(_results);

        var grids = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(12, 0, 12, 0) };
        grids.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grids.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grids.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        grids.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        grids.Controls.Add(_requests, 0, 0);
        grids.Controls.Add(_mappings, 1, 0);
        grids.Controls.Add(_results, 0, 1);
        grids.SetColumnSpan(_results, 2);

        var map = ActionButton("map", "Map Ports", MapAsync);
        var unmap = ActionButton("unmap", "Unmap", UnmapAsync);
        var check = ActionButton("checkReachability", "Check Reachability", CheckAsync);
        UiTheme.StylePrimaryButton(map);
        var close = new Button { Name = "close", Text = "Close", DialogResult = DialogResult.Cancel };
        UiTheme.StyleSecondaryButton(close);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
        buttons.Controls.AddRange([map, unmap, check, close]);

        // The Fill panel is added before the top and bottom panels, so WinForms docking gives it
        // only the space those two leave.
        Controls.Add(grids);
        Controls.Add(top);
        Controls.Add(buttons);
        CancelButton = close;

        // The service outlives this form, so the handler is removed on close; otherwise the
        // service would keep the closed form reachable and keep calling into it.
        _host.PortForwarding.StatusChanged += PortForwarding_StatusChanged;
        FormClosed += (_, _) => _host.PortForwarding.StatusChanged -= PortForwarding_StatusChanged;
        RefreshView();
    }

    private static DataGridView Grid(string name)
    {
        var grid = new DataGridView { Name = name, Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        UiTheme.StyleGrid(grid);
        return grid;
    }

    private Button ActionButton(string name, string text, Func<Task> action)
    {
        var button = new Button { Name = name, Text = text };
        UiTheme.StyleSecondaryButton(button);
        button.Click += async (_, _) => await UiSafe.RunAsync(this, async () =>
        {
            // All action buttons go off together, so a map cannot overlap an unmap or a check. The
            // finally block turns them back on and rebuilds the grids even when the action throws.
            _actions.ForEach(b => b.Enabled = false);
            try { await action(); }
            finally
            {
                _actions.ForEach(b => b.Enabled = true);
                RefreshView();
            }
        }, nameof(PortForwardingForm) + "." + name);
        _actions.Add(button);
        return button;
    }

    private void PortForwarding_StatusChanged(object? sender, string serverId)
    {
        // Events for other servers are ignored. BeginInvoke needs a live window handle, so a
        // disposed form or one not yet shown returns early.
        if (serverId != _server.Id || IsDisposed || !IsHandleCreated) return;
        // BeginInvoke posts the refresh to the UI thread whichever thread raised the event. If the
        // handle is destroyed between the check and this call, it throws InvalidOperationException
        // and the refresh is dropped.
        try { BeginInvoke(new Action(RefreshView)); }
        catch (InvalidOperationException) { }
    }

    private void RefreshView()
    {
        // A null local address means no interface with a gateway was found, and no router address
        // is shown.
        var (local, gateway) = PortForwardingService.GetLocalAndGateway();
        _router.Text = local == null
            ? "No network interface with a gateway was found."
            : $"This computer: {local}   Router: {gateway}";
        var status = _server.PortForwarding;
        // With a status, the text is its message followed by the status time converted to local
        // time in the short "g" format; a missing time leaves the brackets empty.
        _lastStatus.Text = string.IsNullOrEmpty(status?.LastStatus)
            ? "No port mapping attempted yet."
            : $"{status!.LastStatus} ({status.LastStatusUtc?.ToLocalTime():g})";

        // Both grids are cleared and refilled on every refresh, so rows never accumulate across
        // refreshes.
        _requests.Rows.Clear();
        foreach (var request in _host.PortForwarding.GetRequests(_server))
        {
            _requests.Rows.Add(request.Name, request.Port, request.Protocol);
        }
        _mappings.Rows.Clear();
        foreach (var mapping in _host.PortForwarding.GetActiveMappings(_server.Id))
        {
            _mappings.Rows.Add(mapping.Request.Protocol, mapping.Request.Port, mapping.Method, mapping.Request.Name);
        }
    }

    private async Task SaveOptionsAsync()
    {
        // A server without forwarding settings gets a fresh object here. The options are then
        // upserted into the repository and written to disk before the view is redrawn.
        _server.PortForwarding ??= new PortForwardingSettings();
        _server.PortForwarding.AutoMapOnStart = _autoMap.Checked;
        _server.Settings["PortForward.Rcon"] = _forwardRcon.Checked ? "true" : "false";
        _host.Repository.UpsertServer(_server);
        await _host.SaveAsync();
        RefreshView();
    }

    private async Task MapAsync()
    {
        _results.Text = "Asking the router to forward the ports..." + Environment.NewLine;
        var results = await _host.PortForwarding.MapAsync(_server);
        // An empty result list means no port was attempted, so the server's last status message is
        // shown instead. Otherwise each port gets one line, for example "UDP 2456 (Game): mapped
        // via UPnP" or "...: failed - " followed by the message.
        _results.Text = results.Count == 0
            ? _server.PortForwarding?.LastStatus ?? string.Empty
            : string.Join(Environment.NewLine, results.Select(r => $"{r.Request.Protocol} {r.Request.Port} ({r.Request.Name}): {(r.Success ? "mapped via " + r.Method : "failed - " + r.Message)}"));
        await _host.SaveAsync();
    }

    private async Task UnmapAsync()
    {
        await _host.PortForwarding.UnmapAsync(_server.Id);
        _results.Text = _server.PortForwarding?.LastStatus ?? string.Empty;
        await _host.SaveAsync();
    }

    private async Task CheckAsync()
    {
        _results.Text = "Checking from outside..." + Environment.NewLine;
        // This only reports what is reachable. Nothing on the server changes, so unlike map and
        // unmap nothing is saved afterwards.
        var result = await _host.PortForwarding.CheckReachabilityAsync(_server);
        _results.Text = string.Join(Environment.NewLine, result.Lines);
    }
}
