/*
 * Edits one server's RCON settings and sends player, console and broadcast commands through the
 * shared _host.PlayerRcon object, showing replies in a console box and reloading the
 * temporary-ban, shared-ban and audit grids after each action. The constructor fills in missing
 * settings, builds six tabs in a fixed order and loads every list. It then starts a timer that
 * refreshes the player list while the Players tab is open. Buttons run their work through
 * UiSafe.RunAsync, and every action that sends a command first checks a session permission. All
 * service calls share one cancellation token, which is cancelled when the form closes.
 */
using ValnoVik.Models;
using ValnoVik.Services;
using ValnoVik.Services.Addons;
using ValnoVik.Services.GameTools;

namespace ValnoVik.Forms;

/// <summary>
/// Player &amp; RCON Center for one server: RCON settings and test, the live player list with kick,
/// ban, temporary ban and whitelist, the console and broadcast, temporary and shared bans, and the
/// audit log. Every command goes through PlayerRconService, which writes the audit entries.
/// </summary>
public sealed class PlayerRconCenterForm : ObliForm
{
    private readonly AppHost _host;
    private readonly ServerInstance _server;
    private readonly DesktopSessionService _session;
    private readonly SharedBanListService _sharedBans;
    /// <summary>
    /// Every service call passes this token. It is cancelled in the FormClosed handler and disposed
    /// in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// A Windows Forms timer, so Tick runs on the UI thread. Its interval comes from _autoRefresh
    /// at startup and is set again after a successful save.
    /// </summary>
    private readonly System.Windows.Forms.Timer _refreshTimer = new();
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 24, ForeColor = UiTheme.MutedText, Padding = new Padding(8, 4, 8, 0) };

    private readonly CheckBox _enabled = new() { Text = "Enable RCON for this server", AutoSize = true };
    private readonly TextBox _hostBox = new() { Width = 220 };
    /// <summary>
    /// This range matches the clamp in LoadSettings, because NumericUpDown.Value throws when given
    /// a value outside Minimum..Maximum.
    /// </summary>
    private readonly NumericUpDown _port = new() { Minimum = 0, Maximum = 65535, Width = 100 };
    private readonly ComboBox _transport = new() { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Never filled with the stored password. A blank box means keep the saved one, both on save
    /// and in the connection test.
    /// </summary>
    private readonly TextBox _password = new() { Width = 220, UseSystemPasswordChar = true };
    /// <summary>
    /// Ranges for timeout (2–60) and auto refresh (5–300) seconds. LoadSettings clamps stored
    /// values into them.
    /// </summary>
    private readonly NumericUpDown _timeout = new() { Minimum = 2, Maximum = 60, Width = 100 };
    private readonly NumericUpDown _autoRefresh = new() { Minimum = 5, Maximum = 300, Width = 100 };
    private readonly ComboBox _parser = new() { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Filled by BuildSettingsTab under fixed keys that LoadSettings and ReadSettings index
    /// directly. The tab must therefore be built before either runs, or the lookups throw
    /// KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, TextBox> _templates = new(StringComparer.Ordinal);

    private readonly DataGridView _players = Grid();
    private readonly TextBox _reason = new() { Width = 260 };
    /// <summary>
    /// Upper bound is 525600 minutes, which is 365 days; the default is 60 minutes.
    /// </summary>
    private readonly NumericUpDown _banMinutes = new() { Minimum = 1, Maximum = 525600, Value = 60, Width = 90 };
    private readonly CheckBox _autoRefreshPlayers = new() { Text = "Refresh automatically", AutoSize = true };
    /// <summary>
    /// When this box holds text it overrides the grid selection for every player action (see
    /// SelectedPlayer).
    /// </summary>
    private readonly TextBox _manualPlayer = new() { Width = 200 };

    private readonly TextBox _command = new() { Width = 560 };
    private readonly TextBox _broadcast = new() { Width = 560 };
    private readonly TextBox _consoleOutput = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9F) };

    private readonly DataGridView _temporaryBans = Grid();
    private readonly DataGridView _shared = Grid();
    private readonly DataGridView _audit = Grid();

    public PlayerRconCenterForm(AppHost host, ServerInstance server, DesktopSessionService session)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _sharedBans = SharedBanListService.ForDataRoot(host.Paths.DataRoot);
        // Makes sure Rcon exists before LoadSettings and the button lambdas read _server.Rcon.
        _server.Rcon ??= new RconSettings();
        _server.Rcon.Normalize(_server);
        // Sets the game id hint on the shared PlayerRcon object before any command is sent from
        // this form.
        _host.PlayerRcon.GameIdHint = _server.GameId;

        Text = "Player & RCON Center - " + server.Name;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1000, 700);
        MinimumSize = new Size(860, 560);

        // Tab order matters: the refresh timer tests SelectedIndex == 1, so the Players tab must
        // be built second.
        BuildSettingsTab();
        BuildPlayersTab();
        BuildConsoleTab();
        BuildTemporaryBansTab();
        BuildSharedBansTab();
        BuildAuditTab();
        // _status is added after _tabs. Docking handles the last-added control first, so the
        // status bar takes the bottom strip and the tabs fill the rest.
        Controls.Add(_tabs);
        Controls.Add(_status);

        // Must follow the Build calls, because it writes into the template boxes created by
        // BuildSettingsTab.
        LoadSettings();
        LoadTemporaryBans();
        LoadSharedBans();
        LoadAudit();

        _refreshTimer.Tick += async (_, _) =>
        {
            // Polls only while the box is ticked and the Players tab is showing. Failures are not
            // shown as a dialog, so a server that cannot be reached does not keep popping up
            // errors.
            if (_autoRefreshPlayers.Checked && _tabs.SelectedIndex == 1)
                await UiSafe.RunAsync(this, RefreshPlayersAsync, "Player & RCON Center: refresh players", showDialog: false);
        };
        // Seconds to milliseconds; for example, 30 becomes 30000.
        _refreshTimer.Interval = (int)_autoRefresh.Value * 1000;
        _refreshTimer.Start();
        FormClosed += (_, _) =>
        {
            _refreshTimer.Dispose();
            _cts.Cancel();
        };
    }

    /// <summary>
    /// Name written to the audit entries. Falls back to the Windows user name when the session has
    /// no current user.
    /// </summary>
    private string Actor => _session.CurrentUser?.FriendlyName ?? Environment.UserName;

    // ---- layout --------------------------------------------------------------------------

    private static DataGridView Grid()
    {
        // Read-only grid with single full-row selection. Player actions read only the first
        // selected row.
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        UiTheme.StyleGrid(grid);
        return grid;
    }

    private TabPage NewTab(string title)
    {
        var tab = new TabPage(title) { BackColor = UiTheme.Background, ForeColor = UiTheme.Text };
        _tabs.TabPages.Add(tab);
        return tab;
    }

    private static FlowLayoutPanel Bar(DockStyle dock = DockStyle.Top)
    {
        return new FlowLayoutPanel { Dock = dock, AutoSize = true, WrapContents = true, Padding = new Padding(6), BackColor = UiTheme.Background };
    }

    /// <summary>
    /// Creates a button that is disabled while its work runs, so a double click cannot send the
    /// command twice. It is re-enabled in finally unless the form was disposed during the await.
    /// </summary>
    private Button AddButton(Control parent, string text, Func<Task> work, bool danger = false)
    {
        var button = new Button { Text = text, AutoSize = true };
        if (danger) UiTheme.StyleDangerButton(button);
        else UiTheme.StyleSecondaryButton(button);
        button.Click += async (_, _) =>
        {
            button.Enabled = false;
            try { await UiSafe.RunAsync(this, work, "Player & RCON Center: " + text); }
            finally { if (!button.IsDisposed) button.Enabled = true; }
        };
        parent.Controls.Add(button);
        return button;
    }

    /// <summary>
    /// Adds a label and then the field, so the two-column table puts each pair on one row.
    /// </summary>
    private static void AddField(TableLayoutPanel table, string label, Control field)
    {
        table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = UiTheme.Text, Padding = new Padding(0, 6, 0, 0) });
        if (field is TextBox box) UiTheme.StyleTextBox(box);
        if (field is ComboBox combo) UiTheme.StyleComboBox(combo);
        table.Controls.Add(field);
    }

    private void BuildSettingsTab()
    {
        var tab = NewTab("Settings");
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(12) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        table.Controls.Add(_enabled);
        table.SetColumnSpan(_enabled, 2);
        // Combo items are the enum names. LoadSettings selects them with ToString and ReadSettings
        // parses them back with Enum.TryParse.
        _transport.Items.AddRange(Enum.GetNames(typeof(RconTransport)));
        _parser.Items.AddRange(Enum.GetNames(typeof(RconPlayerParserType)));
        AddField(table, "Host", _hostBox);
        AddField(table, "Port", _port);
        AddField(table, "Protocol", _transport);
        AddField(table, "Password (blank keeps the saved one)", _password);
        AddField(table, "Timeout (seconds)", _timeout);
        AddField(table, "Auto refresh (seconds)", _autoRefresh);
        AddField(table, "Player list parser", _parser);
        // These keys must match the ones used in LoadSettings and ReadSettings.
        foreach (var (key, label) in new[]
        {
            ("PlayerList", "Player list command"),
            ("Broadcast", "Broadcast template"),
            ("Kick", "Kick template"),
            ("Ban", "Ban template"),
            ("Unban", "Unban template"),
            ("WhitelistAdd", "Whitelist add template"),
            ("WhitelistRemove", "Whitelist remove template"),
            ("Save", "Save command")
        })
        {
            var box = new TextBox { Width = 420 };
            _templates[key] = box;
            AddField(table, label, box);
        }

        var buttons = Bar();
        // Unlike AddButton buttons, Save is not disabled while the save runs.
        var save = new Button { Text = "Save Settings", AutoSize = true };
        UiTheme.StylePrimaryButton(save);
        save.Click += async (_, _) => await UiSafe.RunAsync(this, SaveSettingsAsync, "Player & RCON Center: save settings");
        buttons.Controls.Add(save);
        AddButton(buttons, "Test Connection", TestConnectionAsync);
        // Spans both columns so the button bar sits under the whole table.
        table.Controls.Add(buttons);
        table.SetColumnSpan(buttons, 2);
        tab.Controls.Add(table);
    }

    private void BuildPlayersTab()
    {
        var tab = NewTab("Players");
        _players.Columns.Add("Name", "Name");
        _players.Columns.Add("Identifier", "Identifier");
        _players.Columns.Add("Address", "Address");
        _players.Columns.Add("Details", "Details");

        var top = Bar();
        AddButton(top, "Refresh Players", RefreshPlayersAsync);
        top.Controls.Add(_autoRefreshPlayers);
        top.Controls.Add(new Label { Text = "Player not listed:", AutoSize = true, Padding = new Padding(12, 8, 0, 0) });
        UiTheme.StyleTextBox(_manualPlayer);
        top.Controls.Add(_manualPlayer);

        var actions = Bar(DockStyle.Bottom);
        actions.Controls.Add(new Label { Text = "Reason:", AutoSize = true, Padding = new Padding(0, 8, 0, 0) });
        UiTheme.StyleTextBox(_reason);
        actions.Controls.Add(_reason);
        // Each lambda reads the template from _server.Rcon when clicked. Only saved templates are
        // used, not unsaved edits in the Settings tab. The action strings "Ban" and "Unban" must
        // match the literals tested in PlayerActionAsync.
        AddButton(actions, "Kick", () => PlayerActionAsync("Kick", _server.Rcon.KickCommandTemplate));
        AddButton(actions, "Ban", () => PlayerActionAsync("Ban", _server.Rcon.BanCommandTemplate), danger: true);
        AddButton(actions, "Unban", () => PlayerActionAsync("Unban", _server.Rcon.UnbanCommandTemplate));
        actions.Controls.Add(new Label { Text = "Minutes:", AutoSize = true, Padding = new Padding(12, 8, 0, 0) });
        actions.Controls.Add(_banMinutes);
        AddButton(actions, "Temporary Ban", TemporaryBanAsync, danger: true);
        AddButton(actions, "Whitelist Add", () => PlayerActionAsync("Whitelist add", _server.Rcon.WhitelistAddCommandTemplate));
        AddButton(actions, "Whitelist Remove", () => PlayerActionAsync("Whitelist remove", _server.Rcon.WhitelistRemoveCommandTemplate));

        // The grid is added first and the bars after, so the bars dock first and the grid fills
        // the space between them.
        tab.Controls.Add(_players);
        tab.Controls.Add(actions);
        tab.Controls.Add(top);
    }

    private void BuildConsoleTab()
    {
        var tab = NewTab("Console");
        var command = Bar();
        command.Controls.Add(new Label { Text = "Command:", AutoSize = true, Width = 80, Padding = new Padding(0, 8, 0, 0) });
        UiTheme.StyleTextBox(_command);
        command.Controls.Add(_command);
        var send = AddButton(command, "Send Command", SendCommandAsync);
        // Pressing Enter in the form clicks Send Command unless the focused control takes Enter
        // itself.
        AcceptButton = send;

        var broadcast = Bar();
        broadcast.Controls.Add(new Label { Text = "Broadcast:", AutoSize = true, Width = 80, Padding = new Padding(0, 8, 0, 0) });
        UiTheme.StyleTextBox(_broadcast);
        broadcast.Controls.Add(_broadcast);
        AddButton(broadcast, "Send Broadcast", BroadcastAsync);

        UiTheme.StyleTextBox(_consoleOutput);
        tab.Controls.Add(_consoleOutput);
        tab.Controls.Add(broadcast);
        tab.Controls.Add(command);
    }

    private void BuildTemporaryBansTab()
    {
        var tab = NewTab("Temporary Bans");
        foreach (var name in new[] { "Player", "Identifier", "Reason", "By", "Expires", "Status" })
            _temporaryBans.Columns.Add(name, name);
        var bar = Bar();
        AddButton(bar, "Reload", () => { LoadTemporaryBans(); return Task.CompletedTask; });
        AddButton(bar, "Release Now", ReleaseTemporaryBanAsync);
        tab.Controls.Add(_temporaryBans);
        tab.Controls.Add(bar);
    }

    private void BuildSharedBansTab()
    {
        var tab = NewTab("Shared Bans");
        foreach (var name in new[] { "Player", "Reason", "Added By", "Added" })
            _shared.Columns.Add(name, name);
        var bar = Bar();
        bar.Controls.Add(new Label
        {
            Text = "Permanent bans made here are shared with every server. Apply them to this server, or remove one from the list.",
            AutoSize = true,
            MaximumSize = new Size(900, 0),
            ForeColor = UiTheme.MutedText
        });
        AddButton(bar, "Apply All to This Server", ApplySharedBansAsync);
        AddButton(bar, "Remove From List", () =>
        {
            // Rows carry their PlayerListEntry in Tag (set in LoadSharedBans), and the entry is
            // removed by Name. The grid reloads even when no row is selected.
            if (_shared.CurrentRow?.Tag is PlayerListEntry entry) _sharedBans.Remove(entry.Name);
            LoadSharedBans();
            return Task.CompletedTask;
        });
        tab.Controls.Add(_shared);
        tab.Controls.Add(bar);
    }

    private void BuildAuditTab()
    {
        var tab = NewTab("Audit Log");
        foreach (var name in new[] { "Time", "Actor", "Action", "Target", "Command", "Result", "Details" })
            _audit.Columns.Add(name, name);
        var bar = Bar();
        AddButton(bar, "Reload", () => { LoadAudit(); return Task.CompletedTask; });
        tab.Controls.Add(_audit);
        tab.Controls.Add(bar);
    }

    // ---- settings ------------------------------------------------------------------------

    private void LoadSettings()
    {
        // Copies the stored settings into the controls. Numbers are clamped to the control ranges;
        // for example, a stored timeout of 1 shows as 2 and would be saved as 2. The password box
        // is always cleared.
        var rcon = _server.Rcon;
        _enabled.Checked = rcon.Enabled;
        _hostBox.Text = rcon.Host;
        _port.Value = Math.Clamp(rcon.Port, 0, 65535);
        _transport.SelectedItem = rcon.Transport.ToString();
        _password.Text = string.Empty;
        _timeout.Value = Math.Clamp(rcon.TimeoutSeconds, 2, 60);
        _autoRefresh.Value = Math.Clamp(rcon.AutoRefreshSeconds, 5, 300);
        _parser.SelectedItem = rcon.PlayerParser.ToString();
        _templates["PlayerList"].Text = rcon.PlayerListCommand;
        _templates["Broadcast"].Text = rcon.BroadcastCommandTemplate;
        _templates["Kick"].Text = rcon.KickCommandTemplate;
        _templates["Ban"].Text = rcon.BanCommandTemplate;
        _templates["Unban"].Text = rcon.UnbanCommandTemplate;
        _templates["WhitelistAdd"].Text = rcon.WhitelistAddCommandTemplate;
        _templates["WhitelistRemove"].Text = rcon.WhitelistRemoveCommandTemplate;
        _templates["Save"].Text = rcon.SaveCommand;
    }

    private RconSettings ReadSettings()
    {
        // Works on a clone, so _server.Rcon stays unchanged until SaveSettingsAsync. Properties
        // the form does not show are carried over from the clone.
        var settings = _server.Rcon.Clone();
        settings.Enabled = _enabled.Checked;
        settings.Host = _hostBox.Text.Trim();
        settings.Port = (int)_port.Value;
        // An unparsable transport falls back to Auto, while an unparsable parser keeps the
        // existing value.
        settings.Transport = Enum.TryParse<RconTransport>(_transport.SelectedItem as string, out var transport) ? transport : RconTransport.Auto;
        settings.TimeoutSeconds = (int)_timeout.Value;
        settings.AutoRefreshSeconds = (int)_autoRefresh.Value;
        settings.PlayerParser = Enum.TryParse<RconPlayerParserType>(_parser.SelectedItem as string, out var parser) ? parser : settings.PlayerParser;
        settings.PlayerListCommand = _templates["PlayerList"].Text;
        settings.BroadcastCommandTemplate = _templates["Broadcast"].Text;
        settings.KickCommandTemplate = _templates["Kick"].Text;
        settings.BanCommandTemplate = _templates["Ban"].Text;
        settings.UnbanCommandTemplate = _templates["Unban"].Text;
        settings.WhitelistAddCommandTemplate = _templates["WhitelistAdd"].Text;
        settings.WhitelistRemoveCommandTemplate = _templates["WhitelistRemove"].Text;
        settings.SaveCommand = _templates["Save"].Text;
        return settings;
    }

    /// <summary>
    /// Returns true when the session has the permission. Otherwise it shows a warning and returns
    /// false, and the caller stops.
    /// </summary>
    private bool Allowed(AppPermission permission)
    {
        if (_session.HasPermission(permission)) return true;
        MessageBox.Show(this, "Your account does not have permission for this action.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return false;
    }

    private async Task SaveSettingsAsync()
    {
        if (!Allowed(AppPermission.EditServer)) return;
        var newPassword = _password.Text;
        // replacePassword is true only when something was typed, so a blank box leaves the stored
        // password alone.
        await _host.PlayerRcon.SaveSettingsAsync(_server, ReadSettings(), newPassword, replacePassword: newPassword.Length > 0, _cts.Token);
        // The interval and the form fields are read back from _server.Rcon, not from the controls,
        // so they show what remains there after the save.
        _refreshTimer.Interval = _server.Rcon.AutoRefreshSeconds * 1000;
        LoadSettings();
        SetStatus("Settings saved.");
    }

    /// <summary>
    /// Tests the unsaved form settings without saving them or checking permission. It uses the
    /// typed password if there is one, otherwise the saved one.
    /// </summary>
    private async Task TestConnectionAsync()
    {
        var settings = ReadSettings();
        var password = _password.Text.Length > 0 ? _password.Text : _host.PlayerRcon.GetSavedPassword(_server.Rcon);
        try
        {
            var result = await _host.PlayerRcon.TestConnectionAsync(settings, password, _cts.Token);
            SetStatus("Test passed in " + result.Duration.TotalMilliseconds.ToString("0") + " ms: " + result.Response);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            SetStatus("Test failed: " + ex.Message, error: true);
        }
    }

    // ---- players -------------------------------------------------------------------------

    private async Task RefreshPlayersAsync()
    {
        var players = await _host.PlayerRcon.GetPlayersAsync(_server, Actor, _cts.Token);
        // The form may have closed during the await, so it stops before touching disposed
        // controls.
        if (IsDisposed) return;
        // Remembers the current player so the row can be selected again after the grid is rebuilt.
        // The match ignores case, so "Alex" reselects "alex".
        var selected = SelectedPlayer()?.DisplayIdentifier;
        _players.Rows.Clear();
        foreach (var player in players)
        {
            var index = _players.Rows.Add(player.Name, player.Identifier, player.Address, player.Details);
            // The row Tag holds the RconPlayer that SelectedPlayer returns.
            _players.Rows[index].Tag = player;
            if (string.Equals(player.DisplayIdentifier, selected, StringComparison.OrdinalIgnoreCase)) _players.Rows[index].Selected = true;
        }
        SetStatus(players.Count == 0 ? "No players online." : players.Count + " player(s) online.");
    }

    /// <summary>The typed name wins over the selected row, so players who are offline can be acted on.</summary>
    private RconPlayer? SelectedPlayer()
    {
        var typed = _manualPlayer.Text.Trim();
        // A typed name is used as both Name and Identifier.
        if (typed.Length > 0) return new RconPlayer { Name = typed, Identifier = typed };
        return _players.SelectedRows.Count > 0 ? _players.SelectedRows[0].Tag as RconPlayer : null;
    }

    private async Task PlayerActionAsync(string action, string template)
    {
        if (!Allowed(AppPermission.SendConsoleCommand)) return;
        var player = SelectedPlayer();
        if (player is null)
        {
            SetStatus("Select a player or type a name first.", error: true);
            return;
        }

        // Builds the command from the template, the player and the reason text, then sends it
        // through ExecuteCommandAsync. If the send throws, the shared list and console are not
        // updated.
        var command = _host.PlayerRcon.BuildPlayerCommand(template, player, _reason.Text);
        var result = await _host.PlayerRcon.ExecuteCommandAsync(_server, command, Actor, action, player.DisplayIdentifier, cancellationToken: _cts.Token);
        // Only a permanent ban is added to the shared list, and an unban removes it, keyed by
        // DisplayIdentifier.
        if (action == "Ban") _sharedBans.AddOrUpdate(player.DisplayIdentifier, _reason.Text, Actor);
        if (action == "Unban") _sharedBans.Remove(player.DisplayIdentifier);
        AppendConsole("> " + command, result.Response);
        SetStatus(action + " sent for " + player.DisplayIdentifier + ".");
        LoadSharedBans();
        LoadAudit();
        // Only Kick and Ban change who is online, so only they refresh the list.
        if (action is "Kick" or "Ban") await RefreshPlayersAsync();
    }

    private async Task TemporaryBanAsync()
    {
        if (!Allowed(AppPermission.SendConsoleCommand)) return;
        var player = SelectedPlayer();
        if (player is null)
        {
            SetStatus("Select a player or type a name first.", error: true);
            return;
        }

        var minutes = (int)_banMinutes.Value;
        // A blank reason becomes, for example, "Temporary ban (60 min)" for 60 minutes.
        var reason = string.IsNullOrWhiteSpace(_reason.Text) ? $"Temporary ban ({minutes} min)" : _reason.Text;
        var command = _host.PlayerRcon.BuildPlayerCommand(_server.Rcon.BanCommandTemplate, player, reason, minutes);
        var result = await _host.PlayerRcon.ExecuteCommandAsync(_server, command, Actor, "Temporary ban", player.DisplayIdentifier, cancellationToken: _cts.Token);
        // Scheduling happens after the ban command is sent. The returned entry supplies the expiry
        // shown in the status bar.
        var entry = _host.PlayerRcon.ScheduleTemporaryBan(_server, player, TimeSpan.FromMinutes(minutes), reason, Actor);
        AppendConsole("> " + command, result.Response);
        SetStatus($"{player.DisplayIdentifier} banned until {entry.ExpiresUtc.LocalDateTime:g}; the ban is lifted automatically.");
        LoadTemporaryBans();
        LoadAudit();
        await RefreshPlayersAsync();
    }

    private async Task ReleaseTemporaryBanAsync()
    {
        // Only an active selected entry can be released. This check runs before the permission
        // check, so an empty selection does nothing and shows no warning.
        if (_temporaryBans.CurrentRow?.Tag is not TemporaryBanEntry entry || !entry.IsActive) return;
        if (!Allowed(AppPermission.SendConsoleCommand)) return;
        var player = new RconPlayer { Name = entry.PlayerName, Identifier = entry.Identifier };
        // The unban is built without a reason; after it is sent, the entry is marked released with
        // the actor's name.
        var command = _host.PlayerRcon.BuildPlayerCommand(_server.Rcon.UnbanCommandTemplate, player);
        await _host.PlayerRcon.ExecuteCommandAsync(_server, command, Actor, "Temporary ban released", entry.Identifier, cancellationToken: _cts.Token);
        _host.PlayerRcon.MarkTemporaryBanReleased(entry.Id, "Released manually by " + Actor);
        LoadTemporaryBans();
        LoadAudit();
    }

    private async Task ApplySharedBansAsync()
    {
        if (!Allowed(AppPermission.SendConsoleCommand)) return;
        var applied = 0;
        // Sends one ban per shared entry, one at a time. An exception stops the loop after the
        // earlier bans were sent and skips the status count.
        foreach (var entry in _sharedBans.GetAll())
        {
            // Shared entries hold only a name, so it is used as both Name and Identifier.
            var player = new RconPlayer { Name = entry.Name, Identifier = entry.Name };
            var command = _host.PlayerRcon.BuildPlayerCommand(_server.Rcon.BanCommandTemplate, player, entry.Reason);
            await _host.PlayerRcon.ExecuteCommandAsync(_server, command, Actor, "Shared ban", entry.Name, cancellationToken: _cts.Token);
            applied++;
        }
        SetStatus(applied + " shared ban(s) applied to " + _server.Name + ".");
        LoadAudit();
    }

    // ---- console -------------------------------------------------------------------------

    private async Task SendCommandAsync()
    {
        if (!Allowed(AppPermission.SendConsoleCommand)) return;
        var command = _command.Text.Trim();
        // An empty command is ignored without a message; the box is cleared only after a send.
        if (command.Length == 0) return;
        var result = await _host.PlayerRcon.ExecuteCommandAsync(_server, command, Actor, "Command", cancellationToken: _cts.Token);
        AppendConsole("> " + command, result.Response);
        _command.Clear();
        LoadAudit();
    }

    private async Task BroadcastAsync()
    {
        if (!Allowed(AppPermission.SendConsoleCommand)) return;
        // The broadcast text is put into the saved broadcast template; an empty box is not
        // rejected.
        var command = _host.PlayerRcon.BuildMessageCommand(_server.Rcon.BroadcastCommandTemplate, _broadcast.Text);
        var result = await _host.PlayerRcon.ExecuteCommandAsync(_server, command, Actor, "Broadcast", cancellationToken: _cts.Token);
        AppendConsole("> " + command, result.Response);
        _broadcast.Clear();
        LoadAudit();
    }

    private void AppendConsole(string command, string response)
    {
        // Writes a local-time stamped command line, then the response without trailing whitespace.
        // A blank response adds nothing.
        if (_consoleOutput.IsDisposed) return;
        _consoleOutput.AppendText($"[{DateTime.Now:HH:mm:ss}] {command}{Environment.NewLine}");
        if (!string.IsNullOrWhiteSpace(response)) _consoleOutput.AppendText(response.TrimEnd() + Environment.NewLine);
    }

    // ---- lists ---------------------------------------------------------------------------

    private void LoadTemporaryBans()
    {
        _temporaryBans.Rows.Clear();
        foreach (var entry in _host.PlayerRcon.ReadTemporaryBans(_server.Id))
        {
            // Active entries whose automatic release failed show the LastError text. Inactive
            // entries are expected to carry ReleasedUtc.
            var status = entry.IsActive
                ? (entry.LastError.Length > 0 ? "Active (release failed: " + entry.LastError + ")" : "Active")
                : "Released " + entry.ReleasedUtc!.Value.LocalDateTime.ToString("g");
            var index = _temporaryBans.Rows.Add(entry.PlayerName, entry.Identifier, entry.Reason, entry.BannedBy, entry.ExpiresUtc.LocalDateTime.ToString("g"), status);
            // The Tag is read by ReleaseTemporaryBanAsync.
            _temporaryBans.Rows[index].Tag = entry;
        }
    }

    private void LoadSharedBans()
    {
        _shared.Rows.Clear();
        foreach (var entry in _sharedBans.GetAll())
        {
            var index = _shared.Rows.Add(entry.Name, entry.Reason, entry.AddedBy, entry.CreatedUtc.LocalDateTime.ToString("g"));
            _shared.Rows[index].Tag = entry;
        }
    }

    private void LoadAudit()
    {
        _audit.Rows.Clear();
        foreach (var entry in _host.PlayerRcon.ReadAudit(_server.Id))
        {
            // Success is shown as "OK" or "Failed", with times in local format.
            _audit.Rows.Add(entry.CreatedUtc.LocalDateTime.ToString("g"), entry.Actor, entry.Action, entry.Target, entry.Command, entry.Success ? "OK" : "Failed", entry.Details);
        }
    }

    private void SetStatus(string text, bool error = false)
    {
        // Guards against calls that finish after the form has closed.
        if (_status.IsDisposed) return;
        _status.ForeColor = error ? UiTheme.Danger : UiTheme.MutedText;
        _status.Text = text;
    }

    protected override void Dispose(bool disposing)
    {
        // The token source is cancelled on FormClosed and disposed here; the timer is disposed in
        // the FormClosed handler.
        if (disposing) _cts.Dispose();
        base.Dispose(disposing);
    }
}
