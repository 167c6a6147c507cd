/*
 * Builds a per-server tools window whose tabs depend on which game predicates match the server's
 * GameId, with a shared read-only log pane underneath. Every button goes through Action, which
 * optionally asks for confirmation, disables the button while its async work runs, and writes
 * either the returned text or the exception message to the log. Tabs read and write three kinds of
 * state: the server record's Settings dictionary (persisted through the repository), game config
 * files on disk, and live commands sent through GameProtocolDispatcher. One cancellation source is
 * shared by all network and install calls and is cancelled when the form closes. Settings edits
 * only take effect after SaveServerAsync, and most tools report that a restart is needed.
 */
using System.Diagnostics;
using ValnoVik.Models;
using ValnoVik.Services;
using ValnoVik.Services.GameTools;

namespace ValnoVik.Forms;

public sealed class GameToolsForm : ObliForm
{
    /// <summary>
    /// Supplies Repository, which stores and persists server records, and Processes, used during
    /// Java list sync to tell which servers are running.
    /// </summary>
    private readonly AppHost _host;
    /// <summary>
    /// The record every tab reads and changes; edits to its Settings stay in memory until
    /// SaveServerAsync persists them.
    /// </summary>
    private readonly ServerInstance _server;
    private readonly TabControl _tabs;
    /// <summary>
    /// Shared output pane; every Action writes its result or failure here through Log.
    /// </summary>
    private readonly TextBox _log;
    /// <summary>
    /// Its token is passed to every RCON, download and install call, so closing the window asks
    /// pending work to stop; it is disposed in Dispose.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public GameToolsForm(AppHost host, ServerInstance server)
    {
        _host = host;
        _server = server;
        Text = "Game Tools - " + server.Name;
        Width = 1050;
        Height = 760;
        StartPosition = FormStartPosition.CenterParent;
        _tabs = new TabControl { Dock = DockStyle.Fill };
        _log = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9F) };
        // Horizontal orientation stacks the tabs above the log, and the top pane starts 520 pixels
        // tall.
        var SplitPanel = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 520 };
        SplitPanel.Panel1.Controls.Add(_tabs);
        SplitPanel.Panel2.Controls.Add(_log);
        Controls.Add(SplitPanel);
        // Cancels in-flight work as soon as the window closes, before disposal.
        FormClosed += (_, _) => _cts.Cancel();
        // BuildTabs runs before the count check, so the Info fallback appears only when no game
        // builder matched. The Restarts tab is itself added only when another tab exists.
        BuildTabs();
        if (_tabs.TabPages.Count == 0)
        {
            _tabs.TabPages.Add(new TabPage("Info") { BackColor = UiTheme.Background, Controls = { new Label { Dock = DockStyle.Fill, Text = "No game-specific tools for this game yet. Use Player & RCON for console access.", Padding = new Padding(12) } } });
        }
    }

    private void Log(string Text)
    {
        // Awaited work can finish after the form is closed, and appending to a disposed TextBox
        // would throw, so late results are dropped.
        if (IsDisposed) return;
        // Prefixes a local time stamp, giving lines such as "[14:05:09] List players: ...".
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {Text}\r\n");
    }

    private string RconPassword()
    {
        // Any failure to read the password turns into an empty string, so callers still send their
        // command rather than stopping here.
        try { return PlayerRconService.GetPasswordForTools(_server.Rcon); } catch { return string.Empty; }
    }

    private async Task SaveServerAsync()
    {
        // The record is upserted into the repository before saving, so the save includes the
        // current in-memory edits.
        _host.Repository.UpsertServer(_server);
        await _host.Repository.SaveAsync();
    }

    private async Task<string> RconAsync(string Command)
    {
        // A null Rcon also fails this test, because `?.` yields null and null is not true. Action
        // catches the exception and logs its message.
        if (_server.Rcon?.Enabled != true) throw new InvalidOperationException("Enable RCON/console access for this server in Player & RCON first.");
        // The dispatcher receives the GameId with the command, and only the Response text is
        // passed back to the caller.
        var Response = await GameProtocolDispatcher.ExecuteAsync(_server.Rcon, _server.GameId, RconPassword(), Command, _cts.Token);
        return Response.Response;
    }

    /// <summary>
    /// Creates a scrollable tab holding a top-down panel headed by a help label, adds it to the tab
    /// control at once, and returns the panel. Call order therefore decides tab order.
    /// </summary>
    private FlowLayoutPanel NewTab(string Title, string Help)
    {
        var Tab = new TabPage(Title) { AutoScroll = true, BackColor = UiTheme.Background };
        var Panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(8) };
        // A maximum height of 0 leaves height unbounded, so long help text wraps at 980 pixels
        // instead of being cut off.
        Panel.Controls.Add(new Label { Text = Help, AutoSize = true, MaximumSize = new Size(980, 0), ForeColor = UiTheme.MutedText, Padding = new Padding(0, 0, 0, 6) });
        Tab.Controls.Add(Panel);
        _tabs.TabPages.Add(Tab);
        return Panel;
    }

    /// <summary>
    /// Adds a horizontal row to the parent at once and returns it, so controls appear in the order
    /// the builders create them. Rows wrap at 990 pixels.
    /// </summary>
    private static FlowLayoutPanel Row(Control Parent)
    {
        var Row = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(990, 0) };
        Parent.Controls.Add(Row);
        return Row;
    }

    /// <summary>
    /// Creates a button whose click runs Work and logs "Text: result" on success or "Text failed:
    /// message" on failure. With Confirm set, the user must answer OK to an "Text?" prompt first.
    /// </summary>
    private void Action(Control Parent, string Text, Func<Task<string>> Work, bool Confirm = false)
    {
        var Button = new Button { Text = Text, AutoSize = true, Height = 30 };
        UiTheme.StyleSecondaryButton(Button);
        Button.Click += async (_, _) =>
        {
            // Returns before the button is disabled, so cancelling the prompt leaves everything
            // unchanged.
            if (Confirm && MessageBox.Show(this, Text + "?", this.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            // Disabling the button stops a second click from starting the same work while the
            // first is still awaited.
            Button.Enabled = false;
            // Work() is called inside the try, so synchronous throws such as an int.Parse
            // FormatException from a non-async lambda are logged the same way as async failures.
            try { Log(Text + ": " + await Work()); }
            catch (Exception Ex) { Log(Text + " failed: " + Ex.Message); }
            finally { if (!Button.IsDisposed) Button.Enabled = true; }
        };
        Parent.Controls.Add(Button);
    }

    /// <summary>
    /// Adds a row with a 230-pixel label and a text box, and returns the box so callers can read it
    /// later. Secret masks the typed characters.
    /// </summary>
    private TextBox Field(Control Parent, string Label, string Value, int Width = 220, bool Secret = false)
    {
        var FieldRow = Row(Parent);
        FieldRow.Controls.Add(new Label { Text = Label, Width = 230, TextAlign = ContentAlignment.MiddleLeft, Height = 26 });
        var Box = new TextBox { Width = Width, Text = Value, UseSystemPasswordChar = Secret };
        UiTheme.StyleTextBox(Box);
        FieldRow.Controls.Add(Box);
        return Box;
    }

    private ComboBox Choice(Control Parent, string Label, string Value, IEnumerable<string> Options)
    {
        var ChoiceRow = Row(Parent);
        ChoiceRow.Controls.Add(new Label { Text = Label, Width = 230, TextAlign = ContentAlignment.MiddleLeft, Height = 26 });
        var Combo = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
        Combo.Items.AddRange(Options.Cast<object>().ToArray());
        // Picks the first option that matches Value ignoring case, so "Circle" selects "circle";
        // if none match, the first option is used. An empty Options throws from First().
        Combo.SelectedItem = Options.FirstOrDefault(O => O.Equals(Value, StringComparison.OrdinalIgnoreCase)) ?? Options.First();
        UiTheme.StyleComboBox(Combo);
        ChoiceRow.Controls.Add(Combo);
        return Combo;
    }

    private CheckBox Check(Control Parent, string Label, bool Value)
    {
        var Check = new CheckBox { Text = Label, Checked = Value, AutoSize = true };
        Parent.Controls.Add(Check);
        return Check;
    }

    /// <summary>
    /// Shows one text box per (Key, Label, Default) entry, filled from the server's settings or the
    /// default, and adds a "Save settings" button that writes them back to the record.
    /// </summary>
    private void SettingsBlock(Control Parent, params (string Key, string Label, string Default)[] Fields)
    {
        // ToList runs Field once for each entry now; a deferred Select would create new boxes
        // every time the save lambda enumerated it.
        var Boxes = Fields.Select(F => (F.Key, Box: Field(Parent, F.Label, GameToolSupport.Setting(_server, F.Key, F.Default)))).ToList();
        Action(Parent, "Save settings", async () =>
        {
            foreach (var (Key, Box) in Boxes)
            {
                // A blank box removes the key, so the default shows again next time; for example,
                // clearing the countdown field drops Restart.CountdownMinutes and the box shows
                // "0" after reopening.
                if (string.IsNullOrWhiteSpace(Box.Text)) _server.Settings.Remove(Key);
                else _server.Settings[Key] = Box.Text.Trim();
            }
            // Values are only persisted here; the returned message says they are applied on the
            // next start.
            await SaveServerAsync();
            return "saved (applied on next start).";
        });
    }

    /// <summary>Key/value grid for ini/xml/lua config files.</summary>
    private void KeyValueEditor(Control Parent, Func<IEnumerable<KeyValuePair<string, string>>> Load, Action<Dictionary<string, string>> Save, IEnumerable<string>? Suggested = null)
    {
        // AllowUserToAddRows adds an empty placeholder row; its null cells are skipped when
        // saving.
        var Grid = new DataGridView { Width = 960, Height = 300, AllowUserToAddRows = true, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        UiTheme.StyleGrid(Grid);
        Grid.Columns.Add("Key", "Key");
        Grid.Columns.Add("Value", "Value");
        // Reloads the grid from Load, then appends each Suggested key that is not already present,
        // with an empty value, so common keys can be filled in.
        void Refresh()
        {
            Grid.Rows.Clear();
            var Existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If Load throws partway, the rows added so far stay, the error is logged, and
            // suggestions are still appended.
            try { foreach (var Kv in Load()) { Grid.Rows.Add(Kv.Key, Kv.Value); Existing.Add(Kv.Key); } }
            catch (Exception Ex) { Log("Load failed: " + Ex.Message); }
            // HashSet.Add returns false for a key already loaded, compared ignoring case, so a
            // suggestion never duplicates a real key. A null Suggested becomes an empty
            // collection.
            foreach (var Key in Suggested ?? []) if (Existing.Add(Key)) Grid.Rows.Add(Key, "");
        }

        Refresh();
        Parent.Controls.Add(Grid);
        var Buttons = Row(Parent);
        // Reload throws away unsaved edits in the grid.
        Action(Buttons, "Reload", () => { Refresh(); return Task.FromResult("reloaded"); });
        Action(Buttons, "Save to file", () =>
        {
            // Keys are compared ignoring case, so a later row with the same key replaces an
            // earlier one.
            var Map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow GridRow in Grid.Rows)
            {
                var Key = GridRow.Cells[0].Value?.ToString()?.Trim() ?? "";
                var V = GridRow.Cells[1].Value?.ToString() ?? "";
                // Rows with an empty key or empty value are left out, including blank suggested
                // keys and the placeholder row. For example, a row "MaxPlayers" with no value is
                // not passed to Save.
                if (Key.Length > 0 && V.Length > 0) Map[Key] = V;
            }
            // Save receives only the collected map; the ARK savers set only these keys, so keys
            // missing from the map keep their existing file values there.
            Save(Map);
            return Task.FromResult($"{Map.Count} values written (a .obli-bak copy was kept).");
        }, Confirm: true);
    }

    /// <summary>
    /// Shows a multi-line text box filled from Load, one item per line, and adds a save button that
    /// passes the trimmed, non-blank lines to Save.
    /// </summary>
    private void ListEditor(Control Parent, string Label, Func<IEnumerable<string>> Load, Func<IEnumerable<string>, Task> Save, int Height = 140)
    {
        Parent.Controls.Add(new Label { Text = Label, AutoSize = true });
        var Box = new TextBox { Multiline = true, Width = 960, Height = Height, ScrollBars = ScrollBars.Vertical };
        UiTheme.StyleTextBox(Box);
        // A load failure is logged and the box is left empty, so the tab still builds.
        try { Box.Text = string.Join("\r\n", Load()); } catch (Exception Ex) { Log("Load failed: " + Ex.Message); }
        Parent.Controls.Add(Box);
        // The button label drops any parenthesised hint: "Banned gamertags or XUIDs (one per
        // line)" becomes "Save Banned gamertags or XUIDs", while "adminlist.txt" stays as is.
        Action(Parent, "Save " + Label.Split('(')[0].Trim(), async () =>
        {
            // The lines are passed as a deferred query, so each enumeration by the Save callback
            // reads Box.Lines again.
            await Save(Box.Lines.Select(L => L.Trim()).Where(L => L.Length > 0));
            return "saved.";
        });
    }

    // --- tabs -------------------------------------------------------------
    private void BuildTabs()
    {
        // A null GameId becomes empty so the predicates receive a string.
        var GameId = _server.GameId ?? "";
        // The checks are independent, so a GameId matched by more than one predicate gets every
        // matching tab set, in this order.
        if (MinecraftTools.IsJava(GameId)) BuildMinecraftJava();
        if (MinecraftTools.IsBedrock(GameId)) BuildBedrock();
        if (ArkTools.IsArk(GameId)) BuildArk();
        if (RustTools.IsRust(GameId)) BuildRust();
        if (ValheimTools.IsValheim(GameId)) BuildValheim();
        if (PalworldTools.IsPalworld(GameId)) BuildPalworld();
        if (ZomboidTools.IsZomboid(GameId)) BuildZomboid();
        if (SevenDaysTools.Is7Dtd(GameId)) Build7Dtd();
        if (DuneTools.IsDune(GameId)) BuildDune();
        if (SatisfactoryTools.IsSatisfactory(GameId)) BuildSatisfactory();
        if (SourceGameTools.IsSourceGame(GameId)) BuildSource();
        // The Restarts tab is added only after some game-specific tab exists, so unrecognised
        // games get just the Info tab.
        if (_tabs.TabPages.Count > 0) BuildRestartTab();
    }

    private void BuildRestartTab()
    {
        // The countdown is stored as a setting; this form does not check the 0 to 60 range given
        // in the label.
        var Panel = NewTab("Restarts", "Scheduled restarts use the normal Schedules screen. Here you set the in-game countdown that is broadcast over RCON before any scheduled or manual restart-with-update.");
        SettingsBlock(Panel, ("Restart.CountdownMinutes", "Countdown minutes (0 = off, max 60)", "0"));
    }

    private void BuildMinecraftJava()
    {
        // Tools for Java edition: list sync across all Java servers, enabling RCON, and Chunky
        // pre-generation.
        var JavaParents = NewTab("Lists & RCON", "Sync whitelist/ops/bans across all your Java servers (union merge, or mirror this server). Each file gets a .obli-bak copy. Enable RCON writes server.properties (needs a restart).");
        var JavaMirror = Check(JavaParents, "Mirror THIS server's lists to the others (instead of merging all)", false);
        Action(JavaParents, "Sync lists across Java servers", async () =>
        {
            // Includes this server, since it also matches the Java predicate.
            var Targets = _host.Repository.Servers.Where(S => MinecraftTools.IsJava(S.GameId)).ToList();
            // With mirror checked, this server is passed as the source; null asks for a union
            // merge of every server's lists.
            var Result = MinecraftTools.SyncJavaLists(Targets, JavaMirror.Checked ? _server : null, MinecraftTools.JavaListFiles);
            // Only running servers with RCON enabled are told to reload. A failure on one server
            // is caught and the loop moves on.
            foreach (var Running in Targets.Where(S => _host.Processes.IsRunning(S.Id) && S.Rcon?.Enabled == true))
            {
                foreach (var Command in new[] { "whitelist reload" })
                {
                    try { await GameProtocolDispatcher.ExecuteAsync(Running.Rcon, Running.GameId, PlayerRconService.GetPasswordForTools(Running.Rcon), Command, _cts.Token); } catch { }
                }
            }
            // Reports the number of servers written followed by file=entries pairs taken from the
            // sync result.
            return $"{Result.ServersWritten} servers written; " + string.Join(", ", Result.EntriesPerFile.Select(Kv => $"{Kv.Key}={Kv.Value}"));
        }, Confirm: true);

        // Defaults the box to 25575 when no port is set, that is when Port is 0 or negative.
        var RconPort = Field(JavaParents, "RCON port", _server.Rcon.Port > 0 ? _server.Rcon.Port.ToString() : "25575", 100);
        Action(JavaParents, "Enable RCON in server.properties (uses saved RCON password)", async () =>
        {
            // A non-numeric port throws here before anything is written. The file is changed
            // before the record, so a failure in EnableJavaRcon leaves the record unchanged.
            MinecraftTools.EnableJavaRcon(_server, int.Parse(RconPort.Text), RconPassword());
            _server.Rcon.Enabled = true;
            _server.Rcon.Port = int.Parse(RconPort.Text);
            await SaveServerAsync();
            return "server.properties updated; restart the server.";
        });

        var JavaWorld = NewTab("World", "Chunky pre-generation needs the Chunky plugin/mod installed (Paper/Purpur/Fabric/Forge). Commands are sent over RCON.");
        var WorldBox = Field(JavaWorld, "World", "world");
        var CenterX = Field(JavaWorld, "Center X", "0", 100);
        var CenterZ = Field(JavaWorld, "Center Z", "0", 100);
        var Radius = Field(JavaWorld, "Radius (blocks)", "5000", 100);
        var Shape = Choice(JavaWorld, "Shape", "square", new[] { "square", "circle" });
        var WorldBorder = Check(JavaWorld, "Also set the world border", true);
        // The chunk estimate is computed locally from radius and shape, and N0 adds thousands
        // separators.
        Action(JavaWorld, "Estimate", () => Task.FromResult($"{MinecraftTools.EstimateChunks(int.Parse(Radius.Text), Shape.Text):N0} chunks"));
        Action(JavaWorld, "Start pre-generation", async () =>
        {
            // All numbers are parsed before any command is sent, so a bad field sends nothing.
            var Commands = MinecraftTools.BuildChunkyCommands(WorldBox.Text, int.Parse(CenterX.Text), int.Parse(CenterZ.Text), int.Parse(Radius.Text), Shape.Text, WorldBorder.Checked);
            foreach (var Command in Commands)
            {
                // Commands are sent one at a time; if one throws, the rest are skipped and earlier
                // ones stay applied.
                var Response = await RconAsync(Command);
                Log($"> {Command}  {Response}");
            }
            return $"sent {Commands.Count} commands.";
        }, Confirm: true);
        Action(JavaWorld, "Pause (chunky pause)", () => RconAsync("chunky pause"));
        Action(JavaWorld, "Progress (chunky progress)", () => RconAsync("chunky progress"));
        // Lists each world folder with its size formatted by FormatBytes.
        Action(JavaWorld, "World sizes", () => Task.FromResult(string.Join(", ", MinecraftTools.WorldSizes(_server).Select(X => X.Name + " " + GameToolSupport.FormatBytes(X.Bytes)))));
    }

    private void BuildBedrock()
    {
        // Tools for Bedrock: pack install and toggling per world, and a ban list kept by this app.
        var Packs = NewTab("Packs", "Install .mcpack/.mcaddon into the server, then enable per world (world_behavior_packs.json / world_resource_packs.json).");
        // Pack tools work on the world folder named here, defaulting to "Bedrock level".
        var World = Field(Packs, "World folder name", "Bedrock level");
        Action(Packs, "List packs", () =>
        {
            var List = MinecraftTools.ListBedrockPacks(_server, World.Text);
            // "[on] " has a trailing space so it is as wide as "[off]"; versions are joined with
            // dots, so a version of 1, 2, 3 shows as 1.2.3.
            return Task.FromResult(string.Join("\r\n", List.Select(P => $"{(P.Enabled ? "[on] " : "[off]")} {P.Type} {P.Name} {string.Join('.', P.Version)}")));
        });
        Action(Packs, "Install pack file…", () =>
        {
            // The dialog runs modally on the UI thread, and its result is wrapped in a completed
            // task; `using` disposes the dialog afterwards.
            using var Dialog = new OpenFileDialog { Filter = "Bedrock packs|*.mcpack;*.mcaddon;*.zip" };
            return Task.FromResult(Dialog.ShowDialog(this) == DialogResult.OK ? "installed: " + string.Join(", ", MinecraftTools.InstallBedrockPack(_server, Dialog.FileName)) : "cancelled");
        });
        var PackName = Field(Packs, "Pack name to toggle", "");
        Action(Packs, "Enable pack", () => TogglePack(World.Text, PackName.Text, true));
        Action(Packs, "Disable pack", () => TogglePack(World.Text, PackName.Text, false));

        var Bans = NewTab("Bans", "Bedrock has no ban command. Banned names/XUIDs are removed from allowlist.json and kicked automatically when they join (watched from the console output).");
        ListEditor(Bans, "Banned gamertags or XUIDs (one per line)", () => MinecraftTools.GetBedrockBans(_server), async Names =>
        {
            // Bans are stored first, then each banned name is removed from allowlist.json, and
            // last the record is saved.
            MinecraftTools.SetBedrockBans(_server, Names);
            foreach (var Name in Names) MinecraftTools.RemoveFromBedrockAllowlist(_server, Name);
            await SaveServerAsync();
        });
    }

    /// <summary>
    /// Finds the pack by trimmed name, ignoring case, in the chosen world's list. An unknown name
    /// throws, which Action logs as "Enable pack failed: Pack not found: ...".
    /// </summary>
    private Task<string> TogglePack(string World, string Name, bool Enabled)
    {
        var Pack = MinecraftTools.ListBedrockPacks(_server, World).FirstOrDefault(P => P.Name.Equals(Name.Trim(), StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("Pack not found: " + Name);
        MinecraftTools.SetBedrockPackEnabled(_server, World, Pack, Enabled);
        return Task.FromResult(Pack.Name + " " + (Enabled ? "enabled" : "disabled") + "; restart to apply.");
    }

    private void BuildArk()
    {
        // Tools for ARK: ini editors for two files, a security settings block, and two RCON
        // commands.
        var Game = NewTab("GameUserSettings", "Edits [ServerSettings] in GameUserSettings.ini (the file must exist: start the server once). Stop the server first; ARK overwrites the file on shutdown.");
        KeyValueEditor(Game, () =>
        {
            // The ini is read again on every Reload, and only the ServerSettings section is shown.
            var Ini = IniDocument.Load(ArkTools.GameUserSettingsPath(_server));
            return Ini.GetSection("ServerSettings");
        }, Save: Map =>
        {
            var Path = ArkTools.GameUserSettingsPath(_server);
            // The file is loaded again at save time, and only keys in the map are set, so other
            // sections and keys keep their file values.
            var Ini = IniDocument.Load(Path);
            foreach (var Kv in Map) Ini.Set("ServerSettings", Kv.Key, Kv.Value);
            // The backup is copied before the new content is written, and only if the file already
            // exists.
            if (File.Exists(Path)) File.Copy(Path, Path + ".obli-bak", overwrite: true);
            Ini.Save(Path);
        }, ArkTools.CommonKeys);

        var GameIni = NewTab("Game.ini", "Edits [/Script/ShooterGame.ShooterGameMode] in Game.ini.");
        // Same load, set, back up and save sequence as above, for the ShooterGameMode section of
        // Game.ini and with no suggested keys.
        KeyValueEditor(GameIni, () => IniDocument.Load(ArkTools.GameIniPath(_server)).GetSection("/Script/ShooterGame.ShooterGameMode"), Save: Map =>
        {
            var Path = ArkTools.GameIniPath(_server);
            var Ini = IniDocument.Load(Path);
            foreach (var Kv in Map) Ini.Set("/Script/ShooterGame.ShooterGameMode", Kv.Key, Kv.Value);
            if (File.Exists(Path)) File.Copy(Path, Path + ".obli-bak", overwrite: true);
            Ini.Save(Path);
        });

        var Security = NewTab("Security", "Move passwords off the launch line: when on, ServerPassword/ServerAdminPassword are written into GameUserSettings.ini before each start and stripped from the command line. BattlEye: ASA only (removes -NoBattlEye).");
        // Both flags are stored as text settings; the help text describes how they are used at
        // start.
        SettingsBlock(Security,
            ("Ark.PasswordsInIni", "Passwords in ini (true/false)", "false"),
            ("Ark.BattlEye", "BattlEye (true/false)", "false"));
        Action(Security, "Save world now (saveworld)", () => RconAsync("saveworld"));
        Action(Security, "List players", () => RconAsync("listplayers"));
    }

    private void BuildRust()
    {
        // Tools for Rust: wipe schedule settings, map seed and size, and Oxide/Carbon frameworks
        // and plugins.
        var Wipes = NewTab("Wipes", "Forced wipe = first Thursday of the month, 2 PM Eastern (Facepunch). Before a wipe the app announces at 60/30/10/5/1 min over WebRCON, backs up, stops, deletes map/save (and blueprints if set), optionally rolls a new seed, updates the server and Oxide/Carbon, then starts.");
        SettingsBlock(Wipes,
            ("Rust.WipeCadence", "Cadence (Off/ForcedMonthly/Weekly/Biweekly)", "Off"),
            ("Rust.WipeDay", "Day (weekly/biweekly)", "Thursday"),
            ("Rust.WipeTime", "Local time HH:mm", "14:00"),
            ("Rust.WipeBlueprints", "Wipe blueprints (true/false)", "false"),
            ("Rust.WipeNewSeed", "New random seed each wipe (true/false)", "false"));
        Action(Wipes, "Show next wipe", () =>
        {
            // A null result means no wipe is scheduled; otherwise the UTC time is shown in local
            // time using the "f" format, full date with short time.
            var Next = GameToolsHooks.NextRustWipeUtc(_server, DateTime.UtcNow);
            return Task.FromResult(Next == null ? "Off" : Next.Value.ToLocalTime().ToString("f") + " (local)");
        });
        // Runs the wipe right away with the form's token; the button logs a fixed message once the
        // task finishes.
        Action(Wipes, "Wipe NOW", () => GameToolsHooks.RunRustWipeAsync(_server, _cts.Token).ContinueWith(_ => "done (see events)"), Confirm: true);

        var Map = NewTab("Map", "Seed 0-2147483647, size 1000-6000. Applied on next start/wipe.");
        // Seed and size are read from the worldSeed and worldSize settings, defaulting to 0 and
        // 3500.
        var Seed = Field(Map, "Seed", GameToolSupport.Setting(_server, "worldSeed", "0"));
        var Size = Field(Map, "Size", GameToolSupport.Setting(_server, "worldSize", "3500"));
        Action(Map, "Random seed", () =>
        {
            // Only fills the box; nothing is saved until "Save seed/size".
            Seed.Text = RustTools.RandomSeed().ToString();
            return Task.FromResult(Seed.Text);
        });
        Action(Map, "Preview on RustMaps", () =>
        {
            // UseShellExecute lets the OS open the preview URL in the default browser; unparsable
            // fields throw before that happens.
            Process.Start(new ProcessStartInfo(RustTools.MapPreviewUrl(int.Parse(Seed.Text), int.Parse(Size.Text))) { UseShellExecute = true });
            return Task.FromResult("opened browser");
        });
        Action(Map, "Save seed/size", async () =>
        {
            // Validation runs before the record changes, so an out-of-range seed or size leaves
            // the settings untouched.
            RustTools.ValidateSeedSize(int.Parse(Seed.Text), int.Parse(Size.Text));
            _server.Settings["worldSeed"] = Seed.Text;
            _server.Settings["worldSize"] = Size.Text;
            await SaveServerAsync();
            return "saved.";
        });

        var Frameworks = NewTab("Oxide / Carbon", "Installs the latest framework build over the server files (re-applied after updates/wipes). uMod plugins are downloaded from umod.org by name.");
        Action(Frameworks, "Detect", () => Task.FromResult(RustTools.DetectFramework(_server)));
        Action(Frameworks, "Install/Update Oxide", () => RustTools.InstallFrameworkAsync(_server, "Oxide", _cts.Token), Confirm: true);
        Action(Frameworks, "Install/Update Carbon", () => RustTools.InstallFrameworkAsync(_server, "Carbon", _cts.Token), Confirm: true);
        var PluginName = Field(Frameworks, "uMod plugin name (e.g. Kits)", "");
        // The plugin name is trimmed before it is used for the download.
        Action(Frameworks, "Install plugin", () => RustTools.InstallUmodPluginAsync(_server, PluginName.Text.Trim(), _cts.Token));
        Action(Frameworks, "List plugins", () => Task.FromResult(string.Join(", ", RustTools.ListPlugins(_server))));
    }

    private void BuildValheim()
    {
        // Tools for Valheim: launch settings, world migration and backup, list files, and
        // Thunderstore mods.
        var Worlds = NewTab("World", "Launch options added to the command line on next start. Modifiers: e.g. combat:hard;raids:none;portals:casual. Save dir in install folder makes backups/migration easy.");
        SettingsBlock(Worlds,
            ("Valheim.Preset", "Preset (" + string.Join("/", ValheimTools.Presets.Skip(1)) + ")", ""),
            ("Valheim.Modifiers", "Modifiers", ""),
            ("Valheim.Crossplay", "Crossplay (true/false)", "false"),
            ("Valheim.SaveDirInInstall", "Save dir in install folder (true/false)", "false"),
            ("Valheim.Backups", "Game backups to keep (-backups)", ""),
            ("Valheim.BackupShortSeconds", "-backupshort seconds", ""),
            ("Valheim.BackupLongSeconds", "-backuplong seconds", ""));
        // Copies worlds into the install folder and reports how many files were copied.
        Action(Worlds, "Copy existing worlds into install folder", () => Task.FromResult(ValheimTools.MigrateWorldsIntoInstall(_server) + " files copied."), Confirm: true);
        Action(Worlds, "Zip worlds now (keep 10)", () => Task.FromResult(ValheimTools.BackupWorlds(_server, 10)));

        var Lists = NewTab("Admins / Bans", "SteamIDs (or Xbox IDs as Xbox_123) one per line. The server re-reads these files automatically.");
        // Each iteration captures its own List value, so each editor reads and writes its own
        // file: adminlist, bannedlist or permittedlist.
        foreach (var List in new[] { "adminlist", "bannedlist", "permittedlist" })
        {
            // Writes go straight to the list file, and the record is not saved; 80 is the box
            // height.
            ListEditor(Lists, List + ".txt", () => ValheimTools.ReadList(_server, List), Ids => { ValheimTools.WriteList(_server, List, Ids); return Task.CompletedTask; }, 80);
        }

        var Mods = NewTab("Mods", "Thunderstore packages (Namespace-Name, one per line), e.g. ValheimModding-Jotunn. Sync installs BepInExPack_Valheim if needed, then each mod and its dependencies into BepInEx/plugins. Export writes an r2modman profile file (.r2z) players can import with 'Import from file'; online share codes are NOT generated (that needs an upload to Thunderstore).");
        // The mod list is kept in one setting with "\n" between entries, and empty entries are
        // dropped when it is split.
        ListEditor(Mods, "Mods (Namespace-Name)", () => GameToolSupport.Setting(_server, "Valheim.ThunderstoreMods", "").Split('\n', StringSplitOptions.RemoveEmptyEntries), async Ids =>
        {
            // Joined with "\n" to match how it is split when read.
            _server.Settings["Valheim.ThunderstoreMods"] = string.Join("\n", Ids);
            await SaveServerAsync();
        }, 140);
        Action(Mods, "Sync mods now", async () =>
        {
            // Reads the saved setting, not the text box, so unsaved edits in the box are not
            // synced.
            var Ids = GameToolSupport.Setting(_server, "Valheim.ThunderstoreMods", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // Progress<string> captures the UI context when it is created, so progress lines reach
            // Log on the UI thread.
            var Installed = await ValheimTools.SyncModsAsync(_server, Ids, new Progress<string>(Log), _cts.Token);
            return Installed.Count + " packages installed.";
        }, Confirm: true);
        Action(Mods, "Installed", () => Task.FromResult(string.Join(", ", ValheimTools.InstalledMods(_server))));
        Action(Mods, "Export modpack (.r2z)…", () =>
        {
            using var Dialog = new SaveFileDialog { Filter = "r2modman profile|*.r2z", FileName = "ObliServer.r2z" };
            if (Dialog.ShowDialog(this) != DialogResult.OK) return Task.FromResult("cancelled");
            // Exports the saved mod list too, named after the server.
            ValheimTools.ExportModpack(_server, _server.Name, GameToolSupport.Setting(_server, "Valheim.ThunderstoreMods", "").Split('\n', StringSplitOptions.RemoveEmptyEntries), Dialog.FileName);
            return Task.FromResult("written " + Dialog.FileName);
        });
    }

    private void BuildPalworld()
    {
        // Tools for Palworld: an OptionSettings grid with presets, a save backup, and REST
        // commands.
        var Settings = NewTab("Settings", "OptionSettings in PalWorldSettings.ini. Overrides are stored on the server record and re-applied before every start, seeding from DefaultPalWorldSettings.ini, so they survive the first launch. Passwords come from the server/RCON password, never from this grid. REST API (port 8212) is enabled automatically when RCON is enabled.");
        var Grid = new DataGridView { Width = 960, Height = 330, RowHeadersVisible = false, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        UiTheme.StyleGrid(Grid);
        Grid.Columns.Add("Key", "Key");
        Grid.Columns.Add("Value", "Value");
        // No new rows and a read-only key column mean only settings already known can be edited.
        Grid.Columns[0].ReadOnly = true;
        // Shows file values overlaid with the stored overrides, sorted by key, with any key
        // containing "Password" hidden.
        void FillGrid()
        {
            Grid.Rows.Clear();
            var Map = PalworldTools.ReadCurrent(_server);
            // Overrides win: if the file has a key set to "A" and the override sets it to "B", the
            // grid shows "B".
            foreach (var Kv in PalworldTools.ReadOverrides(_server)) Map[Kv.Key] = Kv.Value;
            foreach (var Kv in Map.Where(Kv => !Kv.Key.Contains("Password", StringComparison.OrdinalIgnoreCase)).OrderBy(Kv => Kv.Key))
            {
                Grid.Rows.Add(Kv.Key, Kv.Value);
            }
            if (Grid.Rows.Count == 0) Log("No settings found yet: install the server first (DefaultPalWorldSettings.ini).");
        }

        // A read failure is logged instead of stopping the tab from building.
        try { FillGrid(); } catch (Exception Ex) { Log(Ex.Message); }
        Settings.Controls.Add(Grid);
        var PresetRow = Row(Settings);
        foreach (var Preset in PalworldTools.Presets.Keys)
        {
            // Name is copied into a local so each preset button's lambda keeps its own preset.
            var Name = Preset;
            Action(PresetRow, "Preset: " + Name, () =>
            {
                foreach (DataGridViewRow GridRow in Grid.Rows)
                {
                    var Key = GridRow.Cells[0].Value?.ToString() ?? "";
                    // Only rows whose key is in the preset change; grid rows not in the preset
                    // keep their values.
                    if (PalworldTools.Presets[Name].TryGetValue(Key, out var Value)) GridRow.Cells[1].Value = Value;
                }
                return Task.FromResult(Name + " values loaded into the grid (not saved yet).");
            });
        }

        // SaveAsync is a local function declared below; C# allows using it before the declaration.
        Action(Settings, "Save + write ini", SaveAsync, Confirm: true);
        Action(Settings, "Back up SaveGames now", () => Task.FromResult(PalworldTools.BackupSaveGames(_server, 10) ?? "no saves yet"));
        Action(Settings, "Players (REST)", () => RconAsync("players"));
        Action(Settings, "Save (REST)", () => RconAsync("save"));

        // Compares the grid with the current file and keeps a row as an override when the key is
        // not in the file, its value differs, or it is already an override. A value equal to the
        // file is added only if it was overridden before.
        async Task<string> SaveAsync()
        {
            var Current = PalworldTools.ReadCurrent(_server);
            var Overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow GridRow in Grid.Rows)
            {
                var Key = GridRow.Cells[0].Value?.ToString() ?? "";
                var Value = GridRow.Cells[1].Value?.ToString() ?? "";
                if (Key.Length == 0) continue;
                // For example, a file value of "None" with "None" in the grid and no override is
                // skipped, while "Hard" becomes an override.
                if (!Current.TryGetValue(Key, out var Old) || Old != Value || PalworldTools.ReadOverrides(_server).ContainsKey(Key))
                {
                    Overrides[Key] = Value;
                }
            }
            // Overrides go into the record and are persisted before ApplyAll writes the ini, so
            // they are kept even if writing the ini throws.
            PalworldTools.SaveOverrides(_server, Overrides);
            await SaveServerAsync();
            PalworldTools.ApplyAll(_server, RconPassword());
            return Overrides.Count + " overrides saved; restart to apply.";
        }
    }

    /// <summary>
    /// Tools for Project Zomboid: workshop and mod ID lists, mod-update restart settings, a sandbox
    /// editor, and admin commands.
    /// </summary>
    private void BuildZomboid()
    {
        var Mods = NewTab("Mods", "Workshop IDs and Mod IDs (load order = order of the Mod IDs list) are written to " + Path.GetFileName(ZomboidTools.IniPath(_server)) + ". 'Detect Mod IDs' reads mod.info from workshop items the server already downloaded.");
        // The server ini is read once when the tab is built; a read failure gives empty boxes.
        var Ini = SafeIni();
        var WorkshopBox = new TextBox { Multiline = true, Width = 470, Height = 200, ScrollBars = ScrollBars.Vertical, Text = string.Join("\r\n", ZomboidTools.SplitList(Ini.GetValueOrDefault("WorkshopItems"))) };
        var ModsBox = new TextBox { Multiline = true, Width = 470, Height = 200, ScrollBars = ScrollBars.Vertical, Text = string.Join("\r\n", ZomboidTools.SplitList(Ini.GetValueOrDefault("Mods"))) };
        UiTheme.StyleTextBox(WorkshopBox);
        UiTheme.StyleTextBox(ModsBox);
        var Labels = Row(Mods);
        Labels.Controls.Add(new Label { Text = "Workshop IDs", Width = 470 });
        Labels.Controls.Add(new Label { Text = "Mod IDs (load order)", Width = 470 });
        var Boxes = Row(Mods);
        Boxes.Controls.Add(WorkshopBox);
        Boxes.Controls.Add(ModsBox);
        Action(Mods, "Detect Mod IDs", () =>
        {
            // Collects the mod IDs found locally for every non-blank workshop ID; the reported
            // count includes IDs already listed.
            var Found = WorkshopBox.Lines.Where(L => L.Trim().Length > 0).SelectMany(W => ZomboidTools.LocalModIds(_server, W.Trim())).ToList();
            var Existing = ModsBox.Lines.Select(L => L.Trim()).Where(L => L.Length > 0).ToList();
            foreach (var Id in Found)
            {
                // New IDs are appended, compared ignoring case, so the existing load order is kept
                // and new mods go at the end.
                if (!Existing.Contains(Id, StringComparer.OrdinalIgnoreCase)) Existing.Add(Id);
            }
            ModsBox.Text = string.Join("\r\n", Existing);
            return Task.FromResult(Found.Count + " mod ids found locally.");
        });
        Action(Mods, "Write to server ini", () =>
        {
            // The raw lines of both boxes are passed in, blanks included.
            ZomboidTools.ApplyModLines(_server, WorkshopBox.Lines, ModsBox.Lines);
            return Task.FromResult("written; restart to apply.");
        }, Confirm: true);
        SettingsBlock(Mods,
            ("PZ.RestartOnModUpdate", "Restart when a workshop mod updates (true/false)", "false"),
            ("PZ.CountdownMinutes", "Countdown minutes before mod restart", "5"));

        var Sandbox = NewTab("Sandbox", "SandboxVars (" + Path.GetFileName(ZomboidTools.SandboxPath(_server)) + "). Nested keys use dots, e.g. ZombieLore.Speed. Stop the server before editing.");
        // A missing sandbox file shows an empty grid instead of an error.
        KeyValueEditor(Sandbox, () => File.Exists(ZomboidTools.SandboxPath(_server)) ? LuaSandboxVars.Read(File.ReadAllText(ZomboidTools.SandboxPath(_server))) : [], Save: Map =>
        {
            var Path = ZomboidTools.SandboxPath(_server);
            // The original text is read first so Write can merge the new values into it; the
            // backup is copied before the file is overwritten.
            var Original = File.ReadAllText(Path);
            File.Copy(Path, Path + ".obli-bak", overwrite: true);
            File.WriteAllText(Path, LuaSandboxVars.Write(Original, Map));
        });

        var Admin = NewTab("Admin", "RCON (RCONPort/RCONPassword) is written into the server ini before start when RCON is enabled.");
        Action(Admin, "Players", () => RconAsync("players"));
        Action(Admin, "Save", () => RconAsync("save"));
        var Message = Field(Admin, "Server message", "", 500);
        // Double quotes become apostrophes so the message stays one quoted argument: He said "hi"
        // is sent as servermsg "He said 'hi'".
        Action(Admin, "Send message", () => RconAsync("servermsg \"" + Message.Text.Replace("\"", "'") + "\""));
    }

    /// <summary>
    /// Returns an empty dictionary on any read failure, so the Zomboid tab can still be built.
    /// </summary>
    private Dictionary<string, string> SafeIni()
    {
        try { return ZomboidTools.ReadIni(_server); } catch { return new Dictionary<string, string>(); }
    }

    private void Build7Dtd()
    {
        // Tools for 7 Days to Die: a serverconfig.xml editor, blood moon checks, and a Mods folder
        // manager.
        var Config = NewTab("serverconfig.xml", "Edits property values in serverconfig.xml (stop the server first). Telnet (TelnetEnabled/Port/Password) is written automatically before start when RCON is enabled.");
        // Keys containing "Password" are left out of the grid, so they never reach the save map.
        KeyValueEditor(Config, () => SevenDaysServerConfig.Read(SevenDaysTools.ConfigPath(_server)).Where(Kv => !Kv.Key.Contains("Password", StringComparison.OrdinalIgnoreCase)), Save: Map =>
        {
            var Path = SevenDaysTools.ConfigPath(_server);
            // The copy runs first and throws if the config file is missing, which stops the save
            // before anything is written.
            File.Copy(Path, Path + ".obli-bak", overwrite: true);
            SevenDaysServerConfig.Write(Path, Map);
        }, SevenDaysTools.CommonKeys);

        var BloodMoon = NewTab("Blood moon", "Restarts are postponed (the restart throws and is logged) while a horde night is active, 22:00-04:00 on every BloodMoonFrequency day. BloodMoonRange randomisation cannot be predicted.");
        SettingsBlock(BloodMoon, ("7DTD.AvoidBloodMoonRestart", "Avoid restarts during blood moon (true/false)", "true"));
        Action(BloodMoon, "Check now", async () =>
        {
            var Raw = await RconAsync("gettime");
            // An unparsable reply throws with the raw text, which is logged.
            var Time = SevenDaysTools.ParseGameTime(Raw) ?? throw new InvalidOperationException("Could not read game time: " + Raw);
            var Frequency = SevenDaysTools.BloodMoonFrequency(_server);
            // The active check and the days-until count both use the server's BloodMoonFrequency
            // and the parsed game day.
            return SevenDaysTools.IsBloodMoonActive(Time.Day, Time.Hour, Frequency)
                ? $"BLOOD MOON ACTIVE (Day {Time.Day} {Time.Hour:00}:{Time.Minute:00})"
                : $"Day {Time.Day} {Time.Hour:00}:{Time.Minute:00}; next blood moon in {SevenDaysTools.DaysUntilBloodMoon(Time.Day, Frequency)} day(s).";
        });

        var Mods = NewTab("Mods", "Mods folder manager. Disabled mods move to Mods_disabled. Install from a zip containing ModInfo.xml.");
        Action(Mods, "List", () => Task.FromResult(string.Join("\r\n", SevenDaysTools.ListMods(_server).Select(M => $"{(M.Enabled ? "[on] " : "[off]")} {M.Name} {M.Version}"))));
        var Name = Field(Mods, "Mod folder name", "");
        Action(Mods, "Enable", () => ToggleMod(Name.Text, true));
        Action(Mods, "Disable", () => ToggleMod(Name.Text, false));
        Action(Mods, "Install zip…", () =>
        {
            using var Dialog = new OpenFileDialog { Filter = "Zip|*.zip" };
            // The installer's returned text becomes the log line.
            return Task.FromResult(Dialog.ShowDialog(this) == DialogResult.OK ? SevenDaysTools.InstallModZip(_server, Dialog.FileName) : "cancelled");
        });
    }

    /// <summary>
    /// Matches the typed name against the last segment of each mod's folder path, trimmed and
    /// ignoring case; no match throws.
    /// </summary>
    private Task<string> ToggleMod(string Folder, bool Enable)
    {
        var Mod = SevenDaysTools.ListMods(_server).FirstOrDefault(M => Path.GetFileName(M.Folder).Equals(Folder.Trim(), StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("Mod folder not found.");
        SevenDaysTools.SetModEnabled(_server, Mod, Enable);
        return Task.FromResult("moved; restart to apply.");
    }

    private void BuildDune()
    {
        // Tools for Dune: configurable battlegroup commands, Hyper-V VM health, data backup, and
        // prerequisite checks.
        var Scripts = NewTab("Battlegroup", "Runs your battlegroup scripts exactly as configured (default: battlegroup.bat start|stop|status in the install folder). Hyper-V health needs the Hyper-V PowerShell module and Hyper-V Administrators membership.");
        SettingsBlock(Scripts,
            ("Dune.StartCommand", "Start command", "battlegroup.bat start"),
            ("Dune.StopCommand", "Stop command", "battlegroup.bat stop"),
            ("Dune.StatusCommand", "Status command", "battlegroup.bat status"),
            ("Dune.VmNameFilter", "VM name filter", ""),
            ("Dune.DataFolder", "Battlegroup data folder (for backups)", ""));
        // The setting key is passed along with a label and a timeout: 10 minutes for start and
        // stop, 2 minutes for status.
        Action(Scripts, "Start", async () => (await DuneTools.RunBattlegroupAsync(_server, "Dune.StartCommand", "start", TimeSpan.FromMinutes(10), _cts.Token)).Output, Confirm: true);
        Action(Scripts, "Stop", async () => (await DuneTools.RunBattlegroupAsync(_server, "Dune.StopCommand", "stop", TimeSpan.FromMinutes(10), _cts.Token)).Output, Confirm: true);
        Action(Scripts, "Status", async () => (await DuneTools.RunBattlegroupAsync(_server, "Dune.StatusCommand", "status", TimeSpan.FromMinutes(2), _cts.Token)).Output);
        Action(Scripts, "Hyper-V health", async () =>
        {
            var Vms = await DuneTools.GetVmsAsync(_server, _cts.Token);
            // One line per VM, with memory formatted by FormatBytes.
            return string.Join("\r\n", Vms.Select(V => $"{V.Name}: {V.State}, CPU {V.CpuUsage}%, RAM {GameToolSupport.FormatBytes(V.MemoryAssigned)}, up {V.Uptime}"));
        });
        Action(Scripts, "Back up data folder (keep 7)", () => Task.FromResult(DuneTools.BackupData(_server, 7)), Confirm: true);
        Action(Scripts, "Check prerequisites", async () =>
        {
            var Results = await DuneTools.CheckPrerequisitesAsync(_server, _cts.Token);
            // Marks each check with "OK  " or "FAIL", padded to the same width.
            return string.Join("\r\n", Results.Select(R => $"{(R.Ok ? "OK  " : "FAIL")} {R.Check}: {R.Detail}"));
        });
    }

    /// <summary>
    /// Tools for Satisfactory: claiming, certificate pinning and commands for the HTTPS API, and
    /// save listing and download.
    /// </summary>
    private void BuildSatisfactory()
    {
        var Server = NewTab("Server API", "HTTPS API on the game port (self-signed certs accepted only for localhost/LAN). Claim once with a new admin password (it is also saved as this server's console password). Scheduled restarts save through the API first.");
        var Name = Field(Server, "Server name (claim)", _server.Name);
        // The password is masked and starts empty; the form uses it only for the claim call.
        var Pw = Field(Server, "Admin password (claim)", "", Secret: true);
        Action(Server, "Claim server", async () =>
        {
            await SatisfactoryApiClient.ClaimAsync(_server.Rcon, Name.Text, Pw.Text, _cts.Token);
            return "claimed. Save the same password in Player & RCON.";
        }, Confirm: true);
        // The API's self-signed certificate is trusted only by its SHA-256, for this host and port.
        var Pin = Field(Server, "Trusted certificate SHA-256", _server.Rcon.SatisfactoryCertificateSha256, 500);
        Action(Server, "Trust certificate", async () =>
        {
            // The pin is normalised, and the host and port it applies to are recorded together;
            // the record changes are persisted afterwards.
            _server.Rcon.SatisfactoryCertificateSha256 = SatisfactoryTlsPolicy.NormalizePin(Pin.Text);
            // The host is stored in the IdnHost form of the endpoint built from the current host
            // and port.
            _server.Rcon.SatisfactoryCertificateHost = SatisfactoryTlsPolicy.Endpoint(_server.Rcon.Host, _server.Rcon.Port).IdnHost;
            _server.Rcon.SatisfactoryCertificatePort = _server.Rcon.Port;
            await SaveServerAsync();
            return "trusted for " + _server.Rcon.SatisfactoryCertificateHost + ":" + _server.Rcon.Port + ".";
        });
        Action(Server, "Health", () => RconAsync("health"));
        Action(Server, "State", () => RconAsync("state"));
        Action(Server, "Options", () => RconAsync("options"));
        Action(Server, "Save now", () => RconAsync("save"));

        var Saves = NewTab("Saves", "Lists saves from EnumerateSessions and downloads them through the API.");
        Action(Saves, "List saves", async () =>
        {
            // Uses the saved console password, not the claim box.
            var List = await SatisfactoryTools.ListSavesAsync(_server.Rcon, RconPassword(), _cts.Token);
            return string.Join("\r\n", List.Select(E => $"{E.Session} | {E.SaveName} | {E.SaveDateTime}"));
        });
        var Save = Field(Saves, "Save name", "");
        Action(Saves, "Download…", async () =>
        {
            using var Dialog = new FolderBrowserDialog();
            // Cancelling the folder dialog returns before any download starts.
            if (Dialog.ShowDialog(this) != DialogResult.OK) return "cancelled";
            return await SatisfactoryTools.DownloadSaveAsync(_server.Rcon, RconPassword(), Save.Text.Trim(), Dialog.SelectedPath, _cts.Token);
        });
        // The trimmed save name is appended to "load"; a blank name sends just "load ".
        Action(Saves, "Load save", () => RconAsync("load " + Save.Text.Trim()), Confirm: true);
    }

    private void BuildSource()
    {
        // Tools for Source games: GSLT storage and check, addon installs, and map cycle and
        // workshop settings.
        var Gslt = NewTab("GSLT", "Game Server Login Token (32 hex chars). Stored encrypted (DPAPI) and passed as +sv_setsteamaccount - Source only accepts it on the command line, so local admins can see it in the process list. The Web API key is only used to verify the token.");
        // Both secrets are read from settings and shown masked.
        var Token = Field(Gslt, "GSLT", GameToolSupport.Setting(_server, "SteamAccountToken", ""), 300, Secret: true);
        var Key = Field(Gslt, "Steam Web API key (optional)", GameToolSupport.Setting(_server, "SteamWebApiKey", ""), 300, Secret: true);
        Action(Gslt, "Save", async () =>
        {
            // Set removes blank values and trims others, as SettingsBlock does.
            Set("SteamAccountToken", Token.Text);
            Set("SteamWebApiKey", Key.Text);
            await SaveServerAsync();
            return "saved (encrypted).";
        });
        // Checks the current box contents, which may be unsaved, and logs only the result's
        // Detail.
        Action(Gslt, "Check token", async () => (await SourceGameTools.CheckGsltAsync(Key.Text.Trim(), Token.Text.Trim(), _cts.Token)).Detail);

        var Addons = NewTab("Addons", "Installs into " + SourceGameTools.GameDir(_server) + ". CS2: Metamod 2.0 + gameinfo.gi patch + CounterStrikeSharp (SourceMod does not support CS2). Updates can overwrite gameinfo.gi - re-run after game updates.");
        Action(Addons, "Detect", () => Task.FromResult(SourceGameTools.DetectAddons(_server)));
        Action(Addons, "Install/Update MetaMod", () => SourceGameTools.InstallMetaModAsync(_server, _cts.Token), Confirm: true);
        // CS2 gets Metamod, CounterStrikeSharp and a gameinfo.gi re-patch; other Source games get
        // SourceMod.
        if (SourceGameTools.IsCs2(_server.GameId))
        {
            Action(Addons, "Install/Update CounterStrikeSharp", () => SourceGameTools.InstallCounterStrikeSharpAsync(_server, _cts.Token), Confirm: true);
            // A true result means the file was changed; false means the patch was already present.
            Action(Addons, "Re-patch gameinfo.gi", () => Task.FromResult(SourceGameTools.PatchCs2GameInfo(_server) ? "patched" : "already patched"));
        }
        else
        {
            Action(Addons, "Install/Update SourceMod", () => SourceGameTools.InstallSourceModAsync(_server, _cts.Token), Confirm: true);
        }

        var Maps = NewTab("Maps", "cfg/mapcycle.txt. Workshop collection (GMod, CS2/CS:GO) adds +host_workshop_collection (GMod also -authkey from the Web API key).");
        ListEditor(Maps, "Map cycle (one map per line)", () => SourceGameTools.ReadMapcycle(_server), maps =>
        {
            // The map cycle is written straight to disk, and the record is not saved.
            SourceGameTools.WriteMapcycle(_server, maps);
            return Task.CompletedTask;
        }, 200);
        // The workshop collection setting is shown only for games that support it.
        if (SourceGameTools.SupportsWorkshopCollection(_server.GameId))
        {
            SettingsBlock(Maps, ("Source.WorkshopCollection", "Workshop collection ID", ""));
        }

        Action(Maps, "Status (RCON)", () => RconAsync("status"));
    }

    /// <summary>
    /// A blank value removes the key; otherwise the trimmed value is stored. The record is not
    /// saved here.
    /// </summary>
    private void Set(string Key, string Value)
    {
        if (string.IsNullOrWhiteSpace(Value)) _server.Settings.Remove(Key);
        else _server.Settings[Key] = Value.Trim();
    }

    protected override void Dispose(bool Disposing)
    {
        // Only managed disposal releases the cancellation source; it was already cancelled when
        // the form closed.
        if (Disposing) _cts.Dispose();
        base.Dispose(Disposing);
    }
}
