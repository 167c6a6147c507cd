/*
 * A two-page wizard that gathers options for a new game server, then runs the setup steps on a
 * worker task while showing each step's status and a running log. On the options page, picking a
 * game profile fills in the name, install folder, max players and ports; CollectOptions validates
 * everything and builds a ServerSetupOptions. The primary button creates a ServerSetupState once
 * and hands it to RunAsync, which passes it with the Log and SetStepStatus callbacks to the wizard
 * service; those callbacks marshal back onto the UI thread. The same _state is reused by Retry,
 * Skip install and resume-on-open, and _running blocks re-entry and closing while a run is active.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// Callers read CreatedServer after the dialog closes; it can be set even when the wizard ends with
/// a failure or cancel.
/// </summary>
public sealed class ServerSetupWizardForm : ElsatiaForm
{
    private readonly AppHost _host;
    private readonly ServerSetupWizardService _wizard;
    /// <summary>
    /// Hidden profiles are excluded and the rest are sorted case-insensitively by display name
    /// once, at construction; FilterGames always draws from this fixed list.
    /// </summary>
    private readonly List<GameProfile> _allProfiles;

    /// <summary>
    /// Set on a clean run, and also in RunAsync's finally block whenever the "create" step has
    /// completed; it stays null if setup never got that far.
    /// </summary>
    public ServerInstance? CreatedServer { get; private set; }

    public ServerSetupWizardForm(AppHost host)
    {
        _host = host;
        _wizard = new ServerSetupWizardService(host);
        _allProfiles = host.Profiles.All.Where(p => !p.Hidden).OrderBy(p => p.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();

        Text = "New Server Wizard";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(900, 820);
        MinimumSize = new Size(760, 640);

        // Both pages are built before they are added to Controls, so their child controls and
        // event handlers already exist.
        BuildOptionsPage();
        BuildProgressPage();

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8), BackColor = UiTheme.Background };
        UiTheme.StylePrimaryButton(_primary);
        UiTheme.StyleSecondaryButton(_secondary);
        UiTheme.StyleSecondaryButton(_skipInstall);
        // With right-to-left flow the first control added sits rightmost, so Cancel is at the far
        // right, then the primary button, then Skip install.
        bottom.Controls.AddRange(new Control[] { _secondary, _primary, _skipInstall });
        _primary.Click += Primary_Click;
        _secondary.Click += Secondary_Click;
        _skipInstall.Click += SkipInstall_Click;

        // The two Fill pages are added before the bottom bar; WinForms docks later-added controls
        // first, so the bar claims its strip and the pages fill the rest.
        Controls.Add(_optionsPage);
        Controls.Add(_progressPage);
        Controls.Add(bottom);

        // While a run is active the close is refused, so the user has to press Cancel (which
        // signals the token) and wait for RunAsync to finish.
        FormClosing += (_, e) => { if (_running) { e.Cancel = true; MessageBox.Show(this, "Setup is running. Press Cancel first; it can be resumed later.", "Setup running", MessageBoxButtons.OK, MessageBoxIcon.Information); } };
        FormClosed += (_, _) => _cts?.Dispose();
        // The resume prompt waits for Shown so its message box has a visible owner window.
        Shown += (_, _) => OfferResume();
    }

    // ---------------------------------------------------------------- UI build

    private readonly Panel _optionsPage = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly TextBox _filterBox = new() { Dock = DockStyle.Fill, PlaceholderText = "Filter games..." };
    private readonly ListBox _gameList = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly Label _gameInfo = new() { Dock = DockStyle.Fill, AutoSize = false, ForeColor = UiTheme.MutedText };
    private readonly TextBox _nameBox = new() { Dock = DockStyle.Fill };
    private readonly TextBox _pathBox = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// The upper bound of 1000 matches the range OnGameChanged accepts from a profile's maxPlayers
    /// default.
    /// </summary>
    private readonly NumericUpDown _maxPlayers = new() { Minimum = 1, Maximum = 1000, Value = 10, Width = 90 };
    private readonly TextBox _passwordBox = new() { Dock = DockStyle.Fill, UseSystemPasswordChar = true, PlaceholderText = "Optional server password" };
    private readonly DataGridView _portsGrid = new() { Dock = DockStyle.Fill, Height = 150 };
    private readonly Label _portStatus = new() { AutoSize = true, ForeColor = UiTheme.MutedText, Padding = new Padding(6, 6, 0, 0) };
    private readonly CheckBox _installBox = new() { Text = "Download / install the server files", Checked = true, AutoSize = true };
    private readonly CheckBox _firewallBox = new() { Text = "Add Windows Firewall inbound rule for these ports (asks for administrator approval)", AutoSize = true };
    private readonly CheckBox _upnpBox = new() { Text = "Forward ports on my router with UPnP (and on every start)", AutoSize = true };
    private readonly CheckBox _scheduleBox = new() { Text = "Daily restart + backup chain at", Checked = true, AutoSize = true };
    /// <summary>
    /// Free text; CollectOptions parses and range-checks it only when the schedule box is ticked.
    /// </summary>
    private readonly TextBox _restartTime = new() { Text = "04:00", Width = 60 };
    private readonly CheckBox _limitsBox = new() { Text = "Resource limits:  RAM MB", AutoSize = true };
    /// <summary>
    /// Value is in megabytes, stepping by 512; it is passed through only when the limits box is
    /// ticked.
    /// </summary>
    private readonly NumericUpDown _ramLimit = new() { Minimum = 0, Maximum = 1048576, Increment = 512, Value = 8192, Width = 90 };
    /// <summary>
    /// 0 means no CPU cap, as the label beside it says.
    /// </summary>
    private readonly NumericUpDown _cpuLimit = new() { Minimum = 0, Maximum = 100, Value = 0, Width = 60 };
    private readonly CheckBox _discordBox = new() { Text = "Turn on Discord crash/restart alerts (all servers; needs a webhook)", AutoSize = true };
    private readonly CheckBox _autoStartBox = new() { Text = "Start this server automatically when the manager starts", AutoSize = true };
    private readonly CheckBox _startBox = new() { Text = "Start the server when setup finishes", Checked = true, AutoSize = true };

    private readonly Panel _progressPage = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly ListView _steps = new() { Dock = DockStyle.Top, Height = 230, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
    private readonly ProgressBar _progress = new() { Dock = DockStyle.Top, Height = 14, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
    private readonly TextBox _log = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font("Consolas", 9f) };
    private readonly Label _result = new() { Dock = DockStyle.Top, Height = 44, ForeColor = UiTheme.Text, Padding = new Padding(4, 6, 4, 0) };

    private readonly Button _primary = new() { Text = "Set up server", Width = 130, Height = 30 };
    private readonly Button _secondary = new() { Text = "Cancel", Width = 110, Height = 30 };
    private readonly Button _skipInstall = new() { Text = "Skip install && continue", Width = 170, Height = 30, Visible = false };

    /// <summary>
    /// Null until the first Set up click or an accepted resume; once set, the primary button
    /// retries or finishes with this same state instead of collecting options again.
    /// </summary>
    private ServerSetupState? _state;
    /// <summary>
    /// A new source is created on each run, after the previous one is disposed.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _running;
    /// <summary>
    /// Becomes true once the user types in the path box or picks a folder, and is never reset, so
    /// later name edits stop overwriting the install folder.
    /// </summary>
    private bool _pathEdited;

    private void BuildOptionsPage()
    {
        // Label column is a fixed 140 px; the control column takes the remaining width.
        var root = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(12) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        int row = 0;

        _filterBox.TextChanged += (_, _) => FilterGames();
        Add("Game", _filterBox);
        _gameList.DisplayMember = nameof(GameProfile.DisplayName);
        _gameList.SelectedIndexChanged += (_, _) => OnGameChanged();
        // The label shows how many non-hidden profiles exist, not how many pass the current
        // filter.
        Add($"({_allProfiles.Count} profiles)", _gameList, 170);
        Add("", _gameInfo, 54);

        // Each name edit regenerates the default install path from the service until the path has
        // been edited by hand.
        _nameBox.TextChanged += (_, _) => { if (!_pathEdited) _pathBox.Text = _wizard.DefaultInstallPath(_nameBox.Text); };
        Add("Server name", _nameBox);
        var pathRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true };
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _pathBox.KeyPress += (_, _) => _pathEdited = true;
        pathRow.Controls.Add(_pathBox, 0, 0);
        var browse = new Button { Text = "Browse...", AutoSize = true };
        UiTheme.StyleSecondaryButton(browse);
        browse.Click += (_, _) => BrowseFolder();
        pathRow.Controls.Add(browse, 1, 0);
        Add("Install folder", pathRow);

        Add("Max players", _maxPlayers);
        // The control returned by SecretReveal.Attach goes into the row rather than the bare
        // password box.
        Add("Password", SecretReveal.Attach(_passwordBox));

        // Rows come only from AutoPickPorts, and only the Port column is editable, so the key,
        // name and protocol always match the profile.
        _portsGrid.AutoGenerateColumns = false;
        _portsGrid.AllowUserToAddRows = false;
        _portsGrid.AllowUserToDeleteRows = false;
        _portsGrid.RowHeadersVisible = false;
        _portsGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        // The column names "Key" and "Port" are the ones TryReadPorts looks cells up by.
        _portsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Key", HeaderText = "Key", ReadOnly = true });
        _portsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "PortName", HeaderText = "Name", ReadOnly = true });
        _portsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Protocol", HeaderText = "Protocol", ReadOnly = true });
        _portsGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Port", HeaderText = "Port" });
        UiTheme.StyleGrid(_portsGrid);
        Add("Ports", _portsGrid, 150);
        var portButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
        var autoPick = new Button { Text = "Auto-pick free ports", AutoSize = true };
        var checkPorts = new Button { Text = "Check conflicts", AutoSize = true };
        UiTheme.StyleSecondaryButton(autoPick); UiTheme.StyleSecondaryButton(checkPorts);
        autoPick.Click += (_, _) => AutoPickPorts();
        checkPorts.Click += (_, _) => CheckPorts(true);
        portButtons.Controls.AddRange(new Control[] { autoPick, checkPorts, _portStatus });
        Add("", portButtons);

        var opts = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var schedRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        schedRow.Controls.AddRange(new Control[] { _scheduleBox, _restartTime, new Label { Text = "(stop > backup > start; warns players first when supported)", AutoSize = true, ForeColor = UiTheme.MutedText, Padding = new Padding(4, 6, 0, 0) } });
        var limitRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        limitRow.Controls.AddRange(new Control[] { _limitsBox, _ramLimit, new Label { Text = "CPU % of machine (0 = no cap)", AutoSize = true, ForeColor = UiTheme.Text, Padding = new Padding(8, 6, 0, 0) }, _cpuLimit });
        foreach (var c in new CheckBox[] { _installBox, _firewallBox, _upnpBox, _scheduleBox, _limitsBox, _discordBox, _autoStartBox, _startBox })
            c.ForeColor = UiTheme.Text;
        opts.Controls.AddRange(new Control[] { _installBox, _firewallBox, _upnpBox, schedRow, limitRow, _discordBox, _autoStartBox, _startBox });
        Add("Options", opts);

        _optionsPage.Controls.Add(root);
        // The first filter pass selects the first profile, which runs OnGameChanged and fills in
        // the name, path, info and ports.
        FilterGames();

        // Each call takes the next table row; a positive height gives a fixed pixel row, and
        // otherwise the row sizes to its content.
        void Add(string label, Control control, int height = 0)
        {
            root.RowStyles.Add(height > 0 ? new RowStyle(SizeType.Absolute, height) : new RowStyle(SizeType.AutoSize));
            root.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = UiTheme.Text, Padding = new Padding(0, 6, 0, 0) }, 0, row);
            root.Controls.Add(control, 1, row);
            row++;
        }
    }

    private void BuildProgressPage()
    {
        _steps.Columns.Add("Step", 320); _steps.Columns.Add("Status", 200);
        _steps.BackColor = UiTheme.Panel; _steps.ForeColor = UiTheme.Text;
        _log.BackColor = UiTheme.InputBackground; _log.ForeColor = UiTheme.Text;
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
        // Top-docked controls added later are docked first, so from top to bottom this reads
        // result label, steps list, progress bar, "Log" caption, and the log fills what is left.
        panel.Controls.Add(_log);
        panel.Controls.Add(new Label { Dock = DockStyle.Top, Height = 22, Text = "Log", ForeColor = UiTheme.MutedText, Padding = new Padding(0, 4, 0, 0) });
        panel.Controls.Add(_progress);
        panel.Controls.Add(_steps);
        panel.Controls.Add(_result);
        _progressPage.Controls.Add(panel);
    }

    // ----------------------------------------------------------- options page

    private void FilterGames()
    {
        // Matches the display name or game id, ignoring case; an empty filter lists every profile.
        string filter = _filterBox.Text.Trim();
        object? before = _gameList.SelectedItem;
        _gameList.BeginUpdate();
        _gameList.Items.Clear();
        foreach (var p in _allProfiles.Where(p => filter.Length == 0 || p.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase) || p.GameId.Contains(filter, StringComparison.OrdinalIgnoreCase)))
            _gameList.Items.Add(p);
        _gameList.EndUpdate();
        // The previous selection is kept if it still passes the filter; otherwise the first match
        // is selected, and with no matches nothing is selected, so OnGameChanged returns early.
        if (before is not null && _gameList.Items.Contains(before)) _gameList.SelectedItem = before;
        else if (_gameList.Items.Count > 0) _gameList.SelectedIndex = 0;
    }

    private GameProfile? SelectedProfile => _gameList.SelectedItem as GameProfile;

    private void OnGameChanged()
    {
        var profile = SelectedProfile;
        if (profile is null) return;
        string current = _nameBox.Text.Trim();
        // Only an empty name or one still equal to some profile's generated "<DisplayName> Server"
        // is replaced, so a custom name survives switching games.
        if (current.Length == 0 || _allProfiles.Any(p => current == p.DisplayName + " Server"))
            _nameBox.Text = profile.DisplayName + " Server";
        // Profiles without managed install get a disabled, unticked install box, and
        // CollectOptions then never requests an install.
        bool managed = GameInstallProvider.SupportsManagedInstall(profile);
        _installBox.Enabled = managed;
        _installBox.Checked = managed;
        _installBox.Text = managed ? "Download / install the server files" : "Install files (not available - this profile is manual install)";
        // Any process mode other than "Captured" adds a note that in-game warnings are
        // unavailable.
        bool captured = string.Equals(profile.ProcessMode, "Captured", StringComparison.OrdinalIgnoreCase);
        _gameInfo.Text = $"Install: {ServerSetupWizardService.InstallMethodDescription(profile)}   |   Ports: {profile.DefaultPorts.Count}   |   Config templates: {profile.ConfigTemplates.Count}"
                       + (captured ? "" : "   |   console window mode (no in-game warnings)")
                       + (string.IsNullOrWhiteSpace(profile.Notes) ? "" : Environment.NewLine + Truncate(profile.Notes.Trim(), 220));
        // The profile's maxPlayers default is applied only if it parses to 1..1000; otherwise the
        // previous value stays.
        if (profile.DefaultSettings.TryGetValue("maxPlayers", out var maxText) && int.TryParse(maxText, out int maxPlayers) && maxPlayers > 0 && maxPlayers <= 1000)
            _maxPlayers.Value = maxPlayers;
        // Ports are re-picked on every game change, which discards any edits made in the grid.
        AutoPickPorts();
    }

    /// <summary>
    /// For example, 250-character notes become their first 220 characters followed by "...".
    /// </summary>
    private static string Truncate(string s, int n) => s.Length <= n ? s : s[..n] + "...";

    private void AutoPickPorts()
    {
        var profile = SelectedProfile;
        if (profile is null) return;
        // The service returns a key-to-port map; any key it omits falls back to the profile's
        // default port in the grid.
        var ports = _wizard.AutoPickPorts(profile, null);
        _portsGrid.Rows.Clear();
        foreach (var def in profile.DefaultPorts)
        {
            _portsGrid.Rows.Add(def.Key, def.Name, def.Protocol, ports.TryGetValue(def.Key, out int p) ? p : def.Port);
        }
        // True when at least one picked port differs from its default, e.g. a default of 7777
        // taken and 7779 picked instead.
        bool changed = profile.DefaultPorts.Any(p => ports.TryGetValue(p.Key, out int v) && v != p.Port);
        _portStatus.Text = profile.DefaultPorts.Count == 0 ? "This profile defines no ports." : changed ? "Default ports were taken - picked a free set." : "Default ports are free.";
    }

    /// <summary>Reads the ports grid back into the key->port map the wizard expects.</summary>
    private bool TryReadPorts(out Dictionary<string, int> ports, out string error)
    {
        // Keys compare case-insensitively, so two rows whose keys differ only in case collapse to
        // one entry, and the later row wins.
        ports = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        error = "";
        foreach (DataGridViewRow row in _portsGrid.Rows)
        {
            string key = Convert.ToString(row.Cells["Key"].Value) ?? "";
            string text = Convert.ToString(row.Cells["Port"].Value) ?? "";
            // Blank cells, non-numbers and values outside 1..65535 (such as 0 or 70000) fail, and
            // the first bad row stops the read.
            if (!int.TryParse(text, out int port) || port is < 1 or > 65535)
            {
                error = $"Port '{key}' must be a number between 1 and 65535.";
                return false;
            }
            ports[key] = port;
        }
        return true;
    }

    /// <returns>True when it is safe to continue (no blocking conflicts).</returns>
    private bool CheckPorts(bool showDialog)
    {
        var profile = SelectedProfile;
        if (profile is null) return false;
        if (!TryReadPorts(out var ports, out var error))
        {
            MessageBox.Show(this, error, "Ports", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        // Only the game id, name and ports are filled in for this check; the install path and
        // other options are left at their defaults.
        var result = _wizard.CheckPorts(new ServerSetupOptions { GameId = profile.GameId, Name = _nameBox.Text, Ports = ports });
        if (result.IsClean)
        {
            _portStatus.Text = "No port conflicts.";
            if (showDialog) MessageBox.Show(this, "No port conflicts found.", "Ports", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        // One line per issue, such as "Error: <message> (try 27016)" when the service suggests a
        // port.
        string text = string.Join(Environment.NewLine, result.Issues.Select(i => $"{i.Severity}: {i.Message}" + (i.SuggestedPort is { } s ? $" (try {s})" : "")));
        _portStatus.Text = result.HasErrors ? "Port conflicts found." : "Port warnings found.";
        if (result.HasErrors)
        {
            MessageBox.Show(this, text + Environment.NewLine + Environment.NewLine + "Use Auto-pick free ports or edit the ports.", "Port conflicts", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        if (!showDialog)
            return MessageBox.Show(this, text + Environment.NewLine + Environment.NewLine + "Continue anyway?", "Port warnings", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        MessageBox.Show(this, text, "Port warnings", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
    }

    private void BrowseFolder()
    {
        using var dialog = new FolderBrowserDialog { Description = "Choose where this server will be installed" };
        // The dialog opens at the current path if that folder exists, otherwise at the configured
        // default servers folder.
        dialog.InitialDirectory = Directory.Exists(_pathBox.Text) ? _pathBox.Text : _host.Settings.DefaultServersPath;
        if (dialog.ShowDialog(this) == DialogResult.OK) { _pathBox.Text = dialog.SelectedPath; _pathEdited = true; }
    }

    private ServerSetupOptions? CollectOptions()
    {
        var profile = SelectedProfile;
        if (profile is null) { MessageBox.Show(this, "Pick a game.", "New Server Wizard", MessageBoxButtons.OK, MessageBoxIcon.Warning); return null; }
        string name = _nameBox.Text.Trim();
        string path = _pathBox.Text.Trim();
        if (name.Length == 0 || path.Length == 0)
        {
            MessageBox.Show(this, "Server name and install folder are required.", "New Server Wizard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        // GetFullPath turns relative input into an absolute path and throws on malformed paths,
        // which is reported instead of crashing.
        try { path = Path.GetFullPath(path); } catch (Exception ex) { MessageBox.Show(this, "Invalid install folder: " + ex.Message, "New Server Wizard", MessageBoxButtons.OK, MessageBoxIcon.Warning); return null; }
        // Existing servers are compared by full path, ignoring case and trailing backslashes; an
        // empty stored path is resolved as the current directory.
        if (_host.Repository.Servers.Any(s => string.Equals(Path.GetFullPath(s.InstallPath.Length == 0 ? "." : s.InstallPath).TrimEnd('\\'), path.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "Another server already uses this install folder. Choose a different folder.", "New Server Wizard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        // An existing folder that already has entries needs explicit confirmation; an empty or
        // missing folder passes silently.
        if (Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any()
            && MessageBox.Show(this, "The install folder is not empty. Existing files are kept and updated. Continue?", "New Server Wizard", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return null;
        // Anything TimeSpan.TryParse accepts is allowed, but values below zero or of one day or
        // more are rejected, so the time must fall within a single day.
        if (_scheduleBox.Checked && (!TimeSpan.TryParse(_restartTime.Text.Trim(), out var time) || time < TimeSpan.Zero || time >= TimeSpan.FromDays(1)))
        {
            MessageBox.Show(this, "Restart time must be HH:mm, for example 04:00.", "New Server Wizard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return null;
        }
        // Ports are read again for the options, then CheckPorts(false) may stop here on errors or
        // on a No to warnings.
        if (!TryReadPorts(out var ports, out _) || !CheckPorts(false)) return null;

        return new ServerSetupOptions
        {
            GameId = profile.GameId,
            Name = name,
            InstallPath = path,
            Ports = ports,
            MaxPlayers = (int)_maxPlayers.Value,
            Password = _passwordBox.Text,
            InstallFiles = _installBox.Enabled && _installBox.Checked,
            OpenFirewall = _firewallBox.Checked,
            EnableUpnp = _upnpBox.Checked,
            CreateSchedule = _scheduleBox.Checked,
            RestartTime = _restartTime.Text.Trim(),
            ApplyResourceLimits = _limitsBox.Checked,
            MemoryLimitMb = (long)_ramLimit.Value,
            CpuLimitPercent = (int)_cpuLimit.Value,
            EnableDiscordAlerts = _discordBox.Checked,
            AutoStart = _autoStartBox.Checked,
            StartWhenDone = _startBox.Checked
        };
    }

    private void OfferResume()
    {
        // Null means no unfinished setup was saved.
        var pending = _wizard.LoadPending();
        if (pending is null) return;
        // The failed step id is mapped to its title; an unknown or missing id falls back to
        // generic text.
        string failed = ServerSetupWizardService.AllSteps.FirstOrDefault(s => s.Id == pending.FailedStep)?.Title ?? "an unfinished step";
        var answer = MessageBox.Show(this,
            $"An earlier setup of '{pending.Server.Name}' stopped at: {failed}."
            + (string.IsNullOrWhiteSpace(pending.LastError) ? "" : "\n\nError: " + pending.LastError)
            + "\n\nYes = resume it from that step\nNo = discard it and start a new setup\nCancel = keep it for later",
            "Resume setup?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
        // Yes resumes with the saved state, No discards it, and Cancel leaves it saved for the
        // next time the wizard opens.
        if (answer == DialogResult.Yes)
        {
            _state = pending;
            ShowProgressPage();
            // Not awaited; RunAsync catches its own exceptions and updates the UI itself.
            _ = RunAsync();
        }
        else if (answer == DialogResult.No)
        {
            _wizard.ClearPending();
        }
    }

    private void ShowProgressPage()
    {
        _optionsPage.Visible = false;
        _progressPage.Visible = true;
        // The step list is rebuilt from AllSteps, keyed by step id through Name, so SetStepStatus
        // can find each row.
        _steps.Items.Clear();
        foreach (var step in ServerSetupWizardService.AllSteps)
            _steps.Items.Add(new ListViewItem(new[] { step.Title, "Pending" }) { Name = step.Id });
    }

    // ------------------------------------------------------------- run / done

    private async void Primary_Click(object? sender, EventArgs e)
    {
        // Guards against re-entry during a run, in addition to the button being disabled.
        if (_running) return;
        if (_state is null)
        {
            var options = CollectOptions();
            if (options is null) return;
            var profile = _host.Profiles.Get(options.GameId);
            _state = new ServerSetupState { Options = options, Server = _wizard.BuildServer(options, profile) };
            ShowProgressPage();
        }
        else if (_state.CompletedSteps.Contains("create") && _state.FailedStep is null)
        {
            DialogResult = DialogResult.OK;
            Close();
            return;
        }
        await RunAsync();
    }

    private async void SkipInstall_Click(object? sender, EventArgs e)
    {
        if (_running || _state is null) return;
        if (MessageBox.Show(this, "Continue without installing the server files? The server entry is created and you can run Install / Update later.", "Skip install", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Turns off installing and auto-starting on the shared state, records a warning, and
        // reruns so the service continues past the install steps.
        _state.Options.InstallFiles = false;
        _state.Options.StartWhenDone = false;
        _state.Warnings.Add("Install was skipped after a failure; run Install / Update from the main window.");
        await RunAsync();
    }

    private async Task RunAsync()
    {
        if (_state is null) return;
        _running = true;
        // The old source is disposed first, so each run gets a fresh token that has not been
        // cancelled.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        _primary.Enabled = false;
        _skipInstall.Visible = false;
        _secondary.Text = "Cancel";
        _progress.Style = ProgressBarStyle.Marquee;
        _result.Text = "Setting up " + _state.Server.Name + "...";
        _result.ForeColor = UiTheme.Text;
        try
        {
            // The service runs on the thread pool; Log and SetStepStatus are invoked from there
            // and marshal themselves back to the UI thread.
            await Task.Run(() => _wizard.RunAsync(_state, Log, SetStepStatus, _cts.Token));
            CreatedServer = _state.Server;
            // Green with no warnings, otherwise warning-coloured; each warning is also written to
            // the log below.
            _result.ForeColor = _state.Warnings.Count == 0 ? UiTheme.Success : UiTheme.Warning;
            _result.Text = _state.Warnings.Count == 0
                ? _state.Server.Name + " is set up."
                : $"{_state.Server.Name} is set up with {_state.Warnings.Count} warning(s) - see the log.";
            foreach (var w in _state.Warnings) Log("WARNING: " + w);
            _primary.Text = "Finish"; _primary.Enabled = true; _secondary.Text = "Close";
        }
        catch (OperationCanceledException)
        {
            _result.ForeColor = UiTheme.Warning;
            _result.Text = "Cancelled. Retry resumes from the cancelled step (also offered next time you open the wizard).";
            _primary.Text = "Retry"; _primary.Enabled = true; _secondary.Text = "Close";
        }
        catch (Exception ex)
        {
            var step = (ex as ServerSetupStepException)?.Step;
            _result.ForeColor = UiTheme.Danger;
            _result.Text = (step is null ? ex.Message : step.Title + " failed: " + (ex.InnerException?.Message ?? ex.Message))
                           + "  Retry resumes from this step.";
            _primary.Text = "Retry"; _primary.Enabled = true; _secondary.Text = "Close";
            // Skip install is offered only when the failed step id is "steamcmd" or "install".
            _skipInstall.Visible = step?.Id is "steamcmd" or "install";
        }
        finally
        {
            // Runs on success, failure and cancel alike, so the caller sees a server entry even
            // when a later step did not finish.
            if (_state.CompletedSteps.Contains("create")) CreatedServer = _state.Server;
            _progress.Style = ProgressBarStyle.Blocks;
            // Switches the marquee to a full static bar to show the run has ended.
            _progress.Value = _progress.Maximum;
            _running = false;
        }
    }

    private void Secondary_Click(object? sender, EventArgs e)
    {
        // While running, it signals the token and disables itself for 1.5 s; the re-enable is
        // posted back to the UI thread through BeginInvoke. When idle, it just closes the form.
        if (_running) { _cts?.Cancel(); _secondary.Enabled = false; Log("Cancelling... (SteamCMD is stopped; partial downloads are kept and resumed on Retry)"); Task.Delay(1500).ContinueWith(_ => BeginInvoke(() => _secondary.Enabled = true)); return; }
        Close();
    }

    private void Log(string line)
    {
        // Lines are dropped after disposal; from a worker thread the call re-posts itself, and an
        // InvalidOperationException from BeginInvoke is recorded through QuietLog and ignored.
        if (IsDisposed) return;
        if (InvokeRequired) { try { BeginInvoke(() => Log(line)); } catch (InvalidOperationException ex) { QuietLog.Ignored(ex, "Log"); } return; }
        // Once the log passes 400,000 characters only the last 200,000 are kept, which bounds its
        // memory during long downloads.
        if (_log.TextLength > 400000) _log.Text = _log.Text[^200000..];
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
    }

    private void SetStepStatus(string stepId, string status)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { try { BeginInvoke(() => SetStepStatus(stepId, status)); } catch (InvalidOperationException ex) { QuietLog.Ignored(ex, "SetStepStatus"); } return; }
        // Rows are found by their Name key (the step id); an unknown id is ignored.
        var item = _steps.Items[stepId];
        if (item is null) return;
        item.SubItems[1].Text = status;
        // Statuses not listed here, such as a completed step's, show in the success colour.
        item.ForeColor = status switch
        {
            "Failed" => UiTheme.Danger,
            "Running" => UiTheme.Accent,
            "Skipped" => UiTheme.MutedText,
            "Manual" or "Warning" or "Cancelled" or "Declined" or "No webhook" => UiTheme.Warning,
            _ => UiTheme.Success
        };
    }
}
