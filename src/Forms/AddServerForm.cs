/*
 * A modal Windows Forms dialog that gathers the settings for a new game server and, when Create
 * succeeds, exposes the result as a ServerInstance through Server. Picking a game runs
 * ApplySelectedProfileDefaults, which reloads maps, port rows, presets and cluster controls from
 * that profile and recomputes the default install path; picking a preset then rewrites max players
 * and matching port rows. Create_Click runs a chain of checks on path, restart time, ports,
 * addresses and port conflicts, and stops at the first failure with a message while the dialog
 * stays open. Once every check passes, settings are layered: form fields first, then profile
 * defaults for missing keys, then the selected map, the preset and the cluster.
 */
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms
{
    public sealed class AddServerForm : Form
    {
        /// <summary>
        /// Settings key under which ApplySelectedMap records the chosen map's WorkshopItemId.
        /// </summary>
        private const string SelectedMapWorkshopIdKey = "SelectedMapWorkshopId";

        private readonly IReadOnlyList<GameProfile> _profiles;
        private readonly string _defaultServersPath;
        private readonly PortConflictScannerService? _portScanner;
        /// <summary>
        /// Clusters found among the existing servers, worked out once in the constructor; they fill
        /// the cluster name dropdown so a new server can join one of them.
        /// </summary>
        private readonly IReadOnlyList<ArkClusterDefinition> _existingClusters;
        private readonly ComboBox _gameCombo = new();
        private readonly TextBox _nameBox = new();
        private readonly TextBox _pathBox = new();
        private readonly ComboBox _mapCombo = new();
        private readonly TextBox _passwordBox = new();
        private readonly ComboBox _bindIpBox = new();
        private readonly TextBox _publicIpBox = new();
        private readonly NumericUpDown _maxPlayersBox = new();
        private readonly CheckBox _autoStartBox = new() { Text = "Auto-start when app launches" };
        private readonly CheckBox _dailyRestartBox = new() { Text = "Daily restart" };
        private readonly TextBox _dailyRestartTimeBox = new() { Text = "04:00", Width = 70 };
        private readonly DataGridView _portsGrid = new();
        private readonly ComboBox _presetCombo = new();
        private readonly Label _clusterLabel = new();
        private readonly TableLayoutPanel _clusterPanel = new();
        private readonly ComboBox _clusterNameBox = new();
        private readonly ComboBox _clusterModeBox = new();
        private readonly TextBox _clusterDirectoryBox = new();

        /// <summary>
        /// A null existingServers is treated as an empty list. InitializeComponent must run before
        /// LoadProfiles, because selecting the first profile raises SelectedIndexChanged, and that
        /// handler writes into the controls InitializeComponent builds.
        /// </summary>
        public AddServerForm(IReadOnlyList<GameProfile> profiles, string defaultServersPath, PortConflictScannerService? portScanner = null, IReadOnlyList<ServerInstance>? existingServers = null)
        {
            _profiles = profiles;
            _defaultServersPath = defaultServersPath;
            _portScanner = portScanner;
            _existingClusters = ArkClusterService.GetExistingClusters(existingServers ?? Array.Empty<ServerInstance>());
            Text = "Add Steam Server";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(780, 720);
            Size = new Size(860, 780);
            InitializeComponent();
            LoadProfiles();
        }

        /// <summary>
        /// Stays null until Create_Click passes every check; it is set together with
        /// DialogResult.OK, so callers should read it only after an OK result.
        /// </summary>
        public ServerInstance? Server { get; private set; }

        /// <summary>
        /// Builds a two-column table, with labels in a fixed 145-pixel column and inputs filling
        /// the rest, rows 0 to 13. The game combo drives ApplySelectedProfileDefaults and the name
        /// box drives UpdateDefaultPath. Cancel carries DialogResult.Cancel and is the
        /// CancelButton, while Create carries no result of its own, so its handler alone decides
        /// whether the dialog closes.
        /// </summary>
        private void InitializeComponent()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12), AutoScroll = true };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            AddLabel(root, "Game", 0);
            _gameCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _gameCombo.Dock = DockStyle.Fill;
            _gameCombo.DisplayMember = nameof(GameProfile.DisplayName);
            _gameCombo.SelectedIndexChanged += (_, _) => ApplySelectedProfileDefaults();
            root.Controls.Add(_gameCombo, 1, 0);

            AddLabel(root, "Server name", 1);
            _nameBox.Dock = DockStyle.Fill;
            _nameBox.TextChanged += (_, _) => UpdateDefaultPath();
            root.Controls.Add(_nameBox, 1, 1);

            AddLabel(root, "Install path", 2);
            var pathRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            pathRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _pathBox.Dock = DockStyle.Fill;
            pathRow.Controls.Add(_pathBox, 0, 0);
            var browse = new Button { Text = "Browse", AutoSize = true };
            browse.Click += Browse_Click;
            pathRow.Controls.Add(browse, 1, 0);
            root.Controls.Add(pathRow, 1, 2);

            AddLabel(root, "Bind IP", 3);
            _bindIpBox.Dock = DockStyle.Fill;
            // Leave DropDown editable so a custom address can be typed.
            _bindIpBox.DropDownStyle = ComboBoxStyle.DropDown;
            _bindIpBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            _bindIpBox.AutoCompleteSource = AutoCompleteSource.ListItems;
            foreach (string bindAddress in ServerNetworkAddressService.GetSelectableBindAddresses())
            {
                _bindIpBox.Items.Add(bindAddress);
            }
            _bindIpBox.Text = "0.0.0.0";
            root.Controls.Add(_bindIpBox, 1, 3);

            AddLabel(root, "Public IP", 4);
            _publicIpBox.Dock = DockStyle.Fill;
            _publicIpBox.PlaceholderText = "Optional, for example your static IP address";
            root.Controls.Add(_publicIpBox, 1, 4);

            AddLabel(root, "Map / World", 5);
            _mapCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _mapCombo.Dock = DockStyle.Fill;
            _mapCombo.DisplayMember = nameof(GameMapProfile.DisplayName);
            root.Controls.Add(_mapCombo, 1, 5);

            AddLabel(root, "Preset", 6);
            _presetCombo.DropDownStyle = ComboBoxStyle.DropDownList;
            _presetCombo.Dock = DockStyle.Fill;
            _presetCombo.DisplayMember = nameof(GameServerPreset.DisplayName);
            _presetCombo.ValueMember = nameof(GameServerPreset.Id);
            _presetCombo.SelectedIndexChanged += PresetCombo_SelectedIndexChanged;
            root.Controls.Add(_presetCombo, 1, 6);

            AddLabel(root, "Password", 7);
            _passwordBox.Dock = DockStyle.Fill;
            SecretReveal.Attach(_passwordBox);
            root.Controls.Add(_passwordBox, 1, 7);

            AddLabel(root, "Max players", 8);
            _maxPlayersBox.Minimum = 1;
            _maxPlayersBox.Maximum = 500;
            _maxPlayersBox.Value = 10;
            _maxPlayersBox.Dock = DockStyle.Left;
            root.Controls.Add(_maxPlayersBox, 1, 8);

            _clusterLabel.Text = "ASA Cluster";
            _clusterLabel.Dock = DockStyle.Fill;
            _clusterLabel.TextAlign = ContentAlignment.MiddleLeft;
            _clusterLabel.AutoSize = true;
            root.Controls.Add(_clusterLabel, 0, 9);

            root.Controls.Add(CreateArkClusterPanel(), 1, 9);

            AddLabel(root, "Ports", 10);
            _portsGrid.Dock = DockStyle.Fill;
            _portsGrid.Height = 150;
            _portsGrid.AllowUserToAddRows = false;
            _portsGrid.RowHeadersVisible = false;
            _portsGrid.AutoGenerateColumns = false;
            _portsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(PortRow.Key), HeaderText = "Key", Width = 120, ReadOnly = true });
            _portsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(PortRow.Name), HeaderText = "Name", Width = 180, ReadOnly = true });
            _portsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(PortRow.Port), HeaderText = "Port", Width = 100 });
            _portsGrid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(PortRow.Protocol), HeaderText = "Protocol", Width = 100, ReadOnly = true });
            root.Controls.Add(_portsGrid, 1, 10);

            AddLabel(root, "Startup", 11);
            var startupRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            startupRow.Controls.Add(_autoStartBox);
            startupRow.Controls.Add(_dailyRestartBox);
            startupRow.Controls.Add(new Label { Text = "Time", AutoSize = true, Padding = new Padding(8, 7, 2, 0) });
            startupRow.Controls.Add(_dailyRestartTimeBox);
            root.Controls.Add(startupRow, 1, 11);

            var note = new Label
            {
                Text = "Bind IP selects the local network interface. 0.0.0.0 listens on every interface. Public IP is only used by profiles that advertise an external address, such as Palworld community servers.",
                AutoSize = true,
                Dock = DockStyle.Fill
            };
            root.Controls.Add(note, 1, 12);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            var ok = new Button { Text = "Create", AutoSize = true };
            ok.Click += Create_Click;
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
            var scanPorts = new Button { Text = "Scan Ports", AutoSize = true };
            scanPorts.Click += ScanPorts_Click;
            buttons.Controls.Add(scanPorts);
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            root.Controls.Add(buttons, 1, 13);

            Controls.Add(root);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Lays out four rows: cluster name, type, shared folder and a hint. The name combo is
        /// editable, so the user can either pick an existing cluster, shown by its DisplayName, or
        /// type a new name.
        /// </summary>
        private Control CreateArkClusterPanel()
        {
            _clusterPanel.Dock = DockStyle.Fill;
            _clusterPanel.AutoSize = true;
            _clusterPanel.ColumnCount = 2;
            _clusterPanel.RowCount = 4;
            _clusterPanel.Padding = new Padding(0, 2, 0, 6);
            _clusterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            _clusterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            _clusterNameBox.Dock = DockStyle.Fill;
            _clusterNameBox.DropDownStyle = ComboBoxStyle.DropDown;
            _clusterNameBox.DisplayMember = nameof(ArkClusterDefinition.DisplayName);
            foreach (ArkClusterDefinition cluster in _existingClusters)
            {
                _clusterNameBox.Items.Add(cluster);
            }
            // Only picking a list item fires this; typing a name does not copy any mode or folder.
            _clusterNameBox.SelectedIndexChanged += (_, _) => ApplySelectedExistingCluster();

            _clusterModeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _clusterModeBox.Items.AddRange(new object[] { "PvE", "PvP" });
            _clusterModeBox.SelectedItem = "PvE";
            _clusterModeBox.Width = 120;

            _clusterDirectoryBox.Dock = DockStyle.Fill;
            _clusterDirectoryBox.PlaceholderText = "Shared cluster storage path (auto-generated if blank)";

            _clusterPanel.Controls.Add(new Label { Text = "Cluster name", AutoSize = true, Padding = new Padding(0, 7, 6, 0) }, 0, 0);
            _clusterPanel.Controls.Add(_clusterNameBox, 1, 0);
            _clusterPanel.Controls.Add(new Label { Text = "Type", AutoSize = true, Padding = new Padding(0, 7, 6, 0) }, 0, 1);
            _clusterPanel.Controls.Add(_clusterModeBox, 1, 1);
            _clusterPanel.Controls.Add(new Label { Text = "Shared folder", AutoSize = true, Padding = new Padding(0, 7, 6, 0) }, 0, 2);
            _clusterPanel.Controls.Add(_clusterDirectoryBox, 1, 2);
            _clusterPanel.Controls.Add(new Label
            {
                Text = "Optional. Servers with the same named ASA cluster share transfer data across maps. Leave Cluster name blank for a standalone ASA server.",
                AutoSize = true,
                MaximumSize = new Size(560, 0)
            }, 1, 3);

            // The panel and its label stay hidden until RefreshArkClusterControls sees a
            // cluster-capable profile.
            _clusterPanel.Visible = false;
            _clusterLabel.Visible = false;
            return _clusterPanel;
        }

        /// <summary>
        /// Copies the chosen cluster's mode and shared folder into the form, so a server joining
        /// that cluster starts with matching values. Free text that matches no item leaves both
        /// untouched.
        /// </summary>
        private void ApplySelectedExistingCluster()
        {
            if (_clusterNameBox.SelectedItem is not ArkClusterDefinition cluster)
            {
                return;
            }

            _clusterModeBox.SelectedItem = cluster.Mode;
            _clusterDirectoryBox.Text = cluster.Directory;
        }

        /// <summary>
        /// Shows the cluster controls only for profiles that ArkClusterService reports as
        /// cluster-capable. When they are hidden, the name and folder are cleared, so switching to
        /// another game leaves no stale cluster values behind; the mode choice is left as it is.
        /// </summary>
        private void RefreshArkClusterControls(GameProfile profile)
        {
            bool visible = ArkClusterService.IsClusterCapable(profile.GameId);
            _clusterPanel.Visible = visible;
            _clusterLabel.Visible = visible;

            if (!visible)
            {
                _clusterNameBox.Text = string.Empty;
                _clusterDirectoryBox.Clear();
            }
        }

        /// <summary>
        /// Runs the same conflict scan as Create_Click, but only reports the result and saves
        /// nothing. A profile, a scanner and valid ports are all required first, and the icon turns
        /// to Error when any issue is an error.
        /// </summary>
        private void ScanPorts_Click(object? sender, EventArgs e)
        {
            if (_gameCombo.SelectedItem is not GameProfile profile)
            {
                MessageBox.Show(this, "Choose a game profile first.", "Scan Ports", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_portScanner is null)
            {
                MessageBox.Show(this, "Port scanner is not available.", "Scan Ports", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!TryReadPorts(out Dictionary<string, int> ports, out string validationMessage))
            {
                MessageBox.Show(this, validationMessage, "Invalid Ports", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            PortConflictScanResult scan = _portScanner.ScanCandidate(null, _nameBox.Text.Trim(), profile.GameId, ports);
            if (scan.IsClean)
            {
                MessageBox.Show(this, "No port conflicts were found.", "Scan Ports", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            MessageBox.Show(
                this,
                BuildPortScanMessage(scan),
                "Scan Ports",
                MessageBoxButtons.OK,
                scan.HasErrors ? MessageBoxIcon.Error : MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Collects every grid row bound to a PortRow into a map keyed case-insensitively, and
        /// stops at the first port outside 1 to 65535; for example, 70000 gives a message naming
        /// that row. A profile with no default ports produces an empty map and fails, which blocks
        /// both Scan Ports and Create.
        /// </summary>
        private bool TryReadPorts(out Dictionary<string, int> ports, out string validationMessage)
        {
            ports = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            validationMessage = string.Empty;
            foreach (DataGridViewRow row in _portsGrid.Rows)
            {
                if (row.DataBoundItem is PortRow port)
                {
                    if (port.Port < 1 || port.Port > 65535)
                    {
                        validationMessage = "Port '" + port.Name + "' must be between 1 and 65535.";
                        return false;
                    }

                    // The indexer is used rather than Add, so a later row whose key differs only
                    // in case overwrites the earlier one instead of throwing.
                    ports[port.Key] = port.Port;
                }
            }

            if (ports.Count == 0)
            {
                validationMessage = "This profile does not define any ports. Add ports to the game profile before creating a server.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Passes without any check when daily restart is off. Otherwise the trimmed text must
        /// parse as hours and minutes separated by a colon, so values such as 24:00 or 04:60 are
        /// rejected.
        /// </summary>
        private bool ValidateDailyRestartTime(out string validationMessage)
        {
            validationMessage = string.Empty;
            if (!_dailyRestartBox.Checked)
            {
                return true;
            }

            if (TimeSpan.TryParseExact(_dailyRestartTimeBox.Text.Trim(), @"hh\:mm", null, out _))
            {
                return true;
            }

            validationMessage = "Daily restart time must use 24-hour HH:mm format, for example 04:00 or 23:30.";
            return false;
        }

        /// <summary>
        /// A clean scan passes without any dialog. Any error blocks the save, with only an OK
        /// button offered, while warnings alone let the user choose to continue; only Yes returns
        /// true.
        /// </summary>
        private bool ConfirmPortScanResult(PortConflictScanResult scan)
        {
            if (scan.IsClean)
            {
                return true;
            }

            string message = BuildPortScanMessage(scan);
            if (scan.HasErrors)
            {
                MessageBox.Show(this, message, "Port Conflicts Found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return MessageBox.Show(this, message + "\n\nContinue anyway?", "Port Warnings Found", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        /// <summary>
        /// Produces a heading and a blank line, then for each issue a line with a severity label
        /// and the message, an optional suggestion line and a blank separator. Any severity other
        /// than Warning or Error is labelled INFO. An issue with protocol UDP and suggested port
        /// 7778 adds the line "Suggested replacement: UDP 7778".
        /// </summary>
        private static string BuildPortScanMessage(PortConflictScanResult scan)
        {
            List<string> lines = ["The following port issues were found:", string.Empty];
            foreach (PortConflictIssue issue in scan.Issues)
            {
                string severity = issue.Severity switch
                {
                    PortConflictSeverity.Warning => "WARNING",
                    PortConflictSeverity.Error => "ERROR",
                    _ => "INFO"
                };
                lines.Add(severity + ": " + issue.Message);
                if (issue.SuggestedPort.HasValue)
                {
                    lines.Add($"Suggested replacement: {issue.Protocol} {issue.SuggestedPort.Value}");
                }

                lines.Add(string.Empty);
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Selects the first map when the profile has any. With none, the combo is disabled, so
        /// Create_Click gets a null map and ApplySelectedMap falls back to its fixed names.
        /// </summary>
        private void LoadMapsForSelectedGame(GameProfile profile)
        {
            _mapCombo.Items.Clear();
            foreach (GameMapProfile map in profile.Maps)
            {
                _mapCombo.Items.Add(map);
            }

            if (_mapCombo.Items.Count > 0)
            {
                _mapCombo.SelectedIndex = 0;
                _mapCombo.Enabled = true;
                return;
            }

            _mapCombo.Enabled = false;
        }

        /// <summary>
        /// Clearing drops the selection to -1, so selecting index 0 always counts as a change and
        /// fires PresetCombo_SelectedIndexChanged. That handler applies the first preset to the
        /// port rows, which is why ApplySelectedProfileDefaults binds the ports before it calls
        /// this.
        /// </summary>
        private void LoadPresetsForSelectedGame(GameProfile profile)
        {
            _presetCombo.Items.Clear();
            foreach (GameServerPreset preset in profile.Presets)
            {
                _presetCombo.Items.Add(preset);
            }

            if (_presetCombo.Items.Count > 0)
            {
                _presetCombo.SelectedIndex = 0;
                _presetCombo.Enabled = true;
                return;
            }

            _presetCombo.Enabled = false;
        }

        /// <summary>
        /// Sets max players to the preset's recommendation, clamped to the box's 1 to 500 range, so
        /// a recommendation of 1000 becomes 500. Each port override with a positive value replaces
        /// the port of the row whose key matches it, ignoring case; overrides for keys with no row
        /// are skipped.
        /// </summary>
        private void PresetCombo_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (_presetCombo.SelectedItem is not GameServerPreset preset)
            {
                return;
            }

            if (preset.RecommendedMaxPlayers.HasValue)
            {
                _maxPlayersBox.Value = Math.Clamp(
                    preset.RecommendedMaxPlayers.Value,
                    (int)_maxPlayersBox.Minimum,
                    (int)_maxPlayersBox.Maximum);
            }

            // Port rows exist only after a profile has bound them, so before that there is nothing
            // to override.
            if (_portsGrid.DataSource is not List<PortRow> ports)
            {
                return;
            }

            foreach (KeyValuePair<string, int> portOverride in preset.PortOverrides)
            {
                PortRow? row = ports.FirstOrDefault(port => string.Equals(port.Key, portOverride.Key, StringComparison.OrdinalIgnoreCase));
                if (row is not null && portOverride.Value > 0)
                {
                    row.Port = portOverride.Value;
                }
            }

            // The bound List<PortRow> raises no change notifications, so the grid has to be
            // redrawn to show the new port values.
            _portsGrid.Refresh();
        }

        /// <summary>
        /// Adds an auto-sized row style on every call, then places a vertically centred label in
        /// column 0 of the given row.
        /// </summary>
        private static void AddLabel(TableLayoutPanel root, string text, int row)
        {
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label label = new()
            {
                Text = text,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize = true,
                Padding = new Padding(0, 7, 0, 7)
            };
            root.Controls.Add(label, 0, row);
        }

        /// <summary>
        /// Hidden profiles never appear in the list. If every profile is hidden, nothing is
        /// selected, the other controls stay empty, and Create_Click reports that no game was
        /// chosen.
        /// </summary>
        private void LoadProfiles()
        {
            _gameCombo.DataSource = _profiles.Where(p => !p.Hidden).ToList();
            if (_gameCombo.Items.Count > 0)
            {
                _gameCombo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The name is replaced only when it is blank or exactly "New Server", so a typed name
        /// survives a change of game; a name generated for an earlier game is kept as well. Ports
        /// are bound before the presets load so that the first preset's overrides land on the fresh
        /// rows, and the path is recomputed last, once the name is final.
        /// </summary>
        private void ApplySelectedProfileDefaults()
        {
            if (_gameCombo.SelectedItem is not GameProfile profile)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_nameBox.Text) || _nameBox.Text == "New Server")
            {
                _nameBox.Text = profile.DisplayName + " Server";
            }

            LoadMapsForSelectedGame(profile);
            List<PortRow> ports = profile.DefaultPorts.Select(p => new PortRow
            {
                Key = p.Key,
                Name = p.Name,
                Port = p.Port,
                Protocol = p.Protocol
            }).ToList();
            _portsGrid.DataSource = ports;
            LoadPresetsForSelectedGame(profile);
            RefreshArkClusterControls(profile);
            UpdateDefaultPath();
        }

        /// <summary>
        /// Writes the map's id and display name, then copies its map name, save name and seed under
        /// several key names each. The save name falls back to the display name when it is blank.
        /// </summary>
        private static void ApplySelectedMap(ServerInstance server, GameMapProfile? map)
        {
            // With no map selected, fixed world and map names are stored only where the profile
            // gave none, so these settings are never left unset.
            if (map is null)
            {
                server.Settings.TryAdd("worldName", "ElsatiaWorld");
                server.Settings.TryAdd("mapName", "ElsatiaWorld");
                return;
            }

            server.Settings["SelectedMapId"] = map.Id;
            server.Settings["SelectedMapName"] = map.DisplayName;

            if (!string.IsNullOrWhiteSpace(map.MapName))
            {
                server.Settings["mapName"] = map.MapName;
                server.Settings["MapName"] = map.MapName;
                server.Settings["GameWorld"] = map.MapName;
            }

            if (!string.IsNullOrWhiteSpace(map.SaveName))
            {
                server.Settings["worldName"] = map.SaveName;
                server.Settings["SaveName"] = map.SaveName;
                server.Settings["GameName"] = map.SaveName;
            }
            else if (!string.IsNullOrWhiteSpace(map.DisplayName))
            {
                server.Settings["worldName"] = map.DisplayName;
                server.Settings["SaveName"] = map.DisplayName;
                server.Settings["GameName"] = map.DisplayName;
            }

            if (!string.IsNullOrWhiteSpace(map.Seed))
            {
                server.Settings["Seed"] = map.Seed;
                server.Settings["WorldGenSeed"] = map.Seed;
            }

            if (!string.IsNullOrWhiteSpace(map.WorkshopItemId))
            {
                // Stored only when the map names a workshop item; otherwise the key is left out.
                server.Settings[SelectedMapWorkshopIdKey] = map.WorkshopItemId;
            }

            // Per-map overrides intentionally win over the generic profile defaults. Keys and
            // arguments are copied through directly so new games do not need bespoke form code.
            foreach (KeyValuePair<string, string> setting in map.Settings)
            {
                server.Settings[setting.Key] = setting.Value;
            }

            // Appends the map's extra arguments, skipping any that already appear under a
            // case-insensitive comparison, so running this twice adds nothing new.
            foreach (string argument in map.ExtraLaunchArguments)
            {
                if (!server.ExtraLaunchArguments.Contains(argument, StringComparer.OrdinalIgnoreCase))
                {
                    server.ExtraLaunchArguments.Add(argument);
                }
            }
        }

        /// <summary>
        /// Builds the install path as the default server root joined with the server name, or with
        /// the profile's display name when the name is blank. With the name "My:Server?" under root
        /// R, this gives R\My_Server_. It overwrites any earlier path, including one picked with
        /// Browse, each time the name or game changes.
        /// </summary>
        private void UpdateDefaultPath()
        {
            if (_gameCombo.SelectedItem is not GameProfile profile)
            {
                return;
            }

            if (_pathBox.Focused)
            {
                return; // Do not fight typing.
            }

            // Sanitize Windows-invalid filename characters so typing a server name
            // containing ':' '?' etc. does not break Path.Combine on path commit.
            string sanitizedName = new((string.IsNullOrWhiteSpace(_nameBox.Text) ? profile.DisplayName : _nameBox.Text)
                .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch)
                .ToArray());

            _pathBox.Text = Path.Combine(_defaultServersPath, sanitizedName);
        }

        /// <summary>
        /// Opens at the current path when that folder exists, otherwise at the default root;
        /// cancelling leaves the path unchanged.
        /// </summary>
        private void Browse_Click(object? sender, EventArgs e)
        {
            using FolderBrowserDialog dialog = new()
            {
                InitialDirectory = Directory.Exists(_pathBox.Text) ? _pathBox.Text : _defaultServersPath,
                Description = "Choose where this server will be installed"
            };

            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                _pathBox.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// The checks run in a fixed order: a game is selected, name and path are present, the path
        /// is a safe root, it is not the default root itself, it is writable, the restart time is
        /// valid, the ports are valid, the addresses are valid, the bind address is local or
        /// accepted, and the port scan is clean or accepted. Only after all of them pass is a
        /// ServerInstance built.
        /// </summary>
        private void Create_Click(object? sender, EventArgs e)
        {
            GameMapProfile? selectedMap = _mapCombo.SelectedItem as GameMapProfile;
            if (_gameCombo.SelectedItem is not GameProfile profile)
            {
                MessageBox.Show(this, "Choose a game profile.", "Missing game", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Every early return keeps DialogResult at None, so the dialog stays open; OK is set
                // only once Server is made (Mono applies a button's DialogResult after its Click
                // handlers, so the Create button carries none).
                DialogResult = DialogResult.None;
                return;
            }

            if (string.IsNullOrWhiteSpace(_nameBox.Text) || string.IsNullOrWhiteSpace(_pathBox.Text))
            {
                MessageBox.Show(this, "Server name and install path are required.", "Missing values", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            string resolvedServerRoot = _pathBox.Text.Trim();
            if (!ServerPathSafetyService.IsSafeServerRoot(resolvedServerRoot, out string serverRootSafetyMessage))
            {
                MessageBox.Show(this, "Choose a safer server install folder.\n\n" + serverRootSafetyMessage, "Unsafe Install Path", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            if (ServerPathSafetyService.AreSamePath(resolvedServerRoot, _defaultServersPath))
            {
                MessageBox.Show(this, "Choose a folder inside the default server root, not the root itself.", "Server Folder Required", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            if (!ServerPathSafetyService.TryPrepareWritableDirectory(resolvedServerRoot, out string writeProbeMessage))
            {
                MessageBox.Show(this, "The server install folder is not writable.\n\n" + writeProbeMessage, "Install Path Not Writable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            // Turns the trimmed path into an absolute one, resolving a relative entry against the
            // current directory. InstallPath is read back from this box later, so the stored path
            // is absolute.
            _pathBox.Text = Path.GetFullPath(resolvedServerRoot);

            if (!ValidateDailyRestartTime(out string scheduleValidation))
            {
                MessageBox.Show(this, scheduleValidation, "Invalid Restart Time", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            if (!TryReadPorts(out Dictionary<string, int> ports, out string portValidation))
            {
                MessageBox.Show(this, portValidation, "Invalid Ports", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            if (!ServerNetworkAddressService.TryValidate(_bindIpBox.Text, _publicIpBox.Text, out string resolvedBindIp, out string resolvedPublicIp, out string networkValidation))
            {
                MessageBox.Show(this, networkValidation, "Invalid IP Address", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            // The question is shown only when the bind address is not found on any local adapter,
            // and any answer other than Yes keeps the dialog open.
            if (!ServerNetworkAddressService.IsAssignedLocally(resolvedBindIp) &&
                MessageBox.Show(
                    this,
                    "The bind IP " + resolvedBindIp + " is not currently assigned to an active network adapter on this computer. The game may fail to start or bind its ports.\n\nSave it anyway?",
                    "Bind IP Not Found",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                DialogResult = DialogResult.None;
                return;
            }

            // When no scanner was supplied, the conflict scan is skipped and creation goes ahead
            // without it.
            if (_portScanner is not null)
            {
                PortConflictScanResult scan = _portScanner.ScanCandidate(null, _nameBox.Text.Trim(), profile.GameId, ports);
                if (!ConfirmPortScanResult(scan))
                {
                    DialogResult = DialogResult.None;
                    return;
                }
            }

            // Settings ignores key case, so later writes such as mapName and MapName in
            // ApplySelectedMap land on a single entry. The password is stored untrimmed, and a
            // blank restart time is stored as 04:00.
            ServerInstance server = new ServerInstance
            {
                GameId = profile.GameId,
                Name = _nameBox.Text.Trim(),
                InstallPath = _pathBox.Text.Trim(),
                AutoStart = _autoStartBox.Checked,
                Ports = ports,
                Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["serverName"] = _nameBox.Text.Trim(),
                    ["password"] = _passwordBox.Text,
                    ["maxPlayers"] = _maxPlayersBox.Value.ToString(),
                    ["bindIp"] = resolvedBindIp,
                    ["publicIp"] = resolvedPublicIp
                },
                Schedule = new ScheduleSettings
                {
                    DailyRestartEnabled = _dailyRestartBox.Checked,
                    DailyRestartTime = string.IsNullOrWhiteSpace(_dailyRestartTimeBox.Text) ? "04:00" : _dailyRestartTimeBox.Text.Trim()
                }
            };

            // Profile defaults fill only the keys the form did not set, and a null default becomes
            // an empty string, so the form's own values win over the profile.
            foreach (KeyValuePair<string, string> setting in profile.DefaultSettings)
            {
                if (!server.Settings.ContainsKey(setting.Key))
                {
                    server.Settings[setting.Key] = setting.Value ?? string.Empty;
                }
            }

            // The map is applied after the defaults, so its values replace profile defaults; with
            // no map, the TryAdd calls keep any world or map name the profile supplied.
            ApplySelectedMap(server, selectedMap);

            if (_presetCombo.SelectedItem is GameServerPreset selectedPreset)
            {
                // The preset is applied after the map, so for any key both of them set, the
                // preset's value is the one that remains.
                GameServerPresetApplyService.Apply(server, selectedPreset);
            }

            // A cluster is configured only for cluster-capable games with a non-blank name. The
            // selected list item is kept only while the text still matches its Name or
            // DisplayName; if the user picks a cluster and then edits the text, the typed name is
            // used as a new cluster.
            if (ArkClusterService.IsClusterCapable(profile.GameId) && !string.IsNullOrWhiteSpace(_clusterNameBox.Text))
            {
                ArkClusterDefinition? selectedCluster = _clusterNameBox.SelectedItem as ArkClusterDefinition;
                if (selectedCluster is not null &&
                    !selectedCluster.Name.Equals(_clusterNameBox.Text.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    !selectedCluster.DisplayName.Equals(_clusterNameBox.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    selectedCluster = null;
                }

                try
                {
                    // Any exception from ConfigureCluster is shown as its message and keeps the
                    // dialog open, and Server stays unset.
                    ArkClusterService.ConfigureCluster(
                        server,
                        selectedCluster?.Name ?? _clusterNameBox.Text,
                        _clusterModeBox.SelectedItem?.ToString(),
                        _clusterDirectoryBox.Text,
                        _defaultServersPath,
                        selectedCluster);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "Invalid ARK Cluster", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    DialogResult = DialogResult.None;
                    return;
                }
            }

            // Reached only when every check and step above has succeeded, which makes this the one
            // place where OK is returned.
            Server = server;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Mutable row bound to the ports grid, where only Port is editable. The settable
        /// properties let both the grid and PresetCombo_SelectedIndexChanged change the port in
        /// place.
        /// </summary>
        private sealed class PortRow
        {
            public string Key { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public int Port { get; set; }
            public string Protocol { get; set; } = "UDP";
        }
    }
}
