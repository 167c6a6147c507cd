/*
 * Drives the WinForms server pages against a real AppHost. WithHost creates and initialises a host
 * on the test thread, points it at the SteamCMD script, turns off confirmation prompts, and
 * restores the shared settings file afterwards. Helpers add saved servers with free ports, sign in
 * a user of a chosen role, and click a page's buttons, pumping messages until the status label
 * reports the outcome. Modal dialogs a page opens are caught by the Dialogs timer, which answers
 * them by type or closes them so the page's flow continues. Each test then checks labels, grids,
 * files and the repository read back from disk.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using ValnoVik.Forms;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Tests;

/// <summary>
/// The server pages (Server Details, notes, duplicate, config editor, preflight, port forwarding)
/// on stand-in servers, built behind the licence checks (Initialize(false), an owner signed in to
/// the desktop session). The dialogs a page opens are answered by a watcher on the WinForms queue.
/// Port forwarding talks to the NAT-PMP stand-in, so the test run must be inside its namespace
/// (stubs/natpmp/netns.sh).
/// </summary>
[Collection("AppHost")]
public class ServerPagesTests
{
    /// <summary>
    /// The steamcmd.exe under the repository's stubs folder; setting it as SteamCmdPath makes the
    /// host's SteamCMD actions run it.
    /// </summary>
    private static readonly string SteamCmdStandIn = Path.Combine(StandInGameServer.RepositoryRoot, "stubs", "steamcmd", "steamcmd.exe");

    /// <summary>
    /// A host behind the licence checks with the SteamCMD stand-in and no confirmation prompts;
    /// the settings file is put back afterwards, since every host shares the data folder.
    /// </summary>
    private static void WithHost(Action<AppHost> test)
    {
        // A default AppPaths points at the shared data folder. Its settings bytes are kept so
        // whatever a test saves there can be undone.
        var settingsFile = new AppPaths().SettingsFile;
        var saved = File.Exists(settingsFile) ? File.ReadAllBytes(settingsFile) : null;
        try
        {
            OnTestThread(() =>
            {
                // The host lives only for the test body and is disposed on the thread it was
                // created on.
                using var host = new AppHost();
                host.Initialize(false);
                host.Settings.SteamCmdPath = SteamCmdStandIn;
                // With both confirmations off, button clicks run their action straight away
                // instead of stopping at a prompt.
                host.Settings.ConfirmStartStopActions = false;
                host.Settings.ConfirmDangerousActions = false;
                test(host);
            });
        }
        finally
        {
            // If no settings file existed before, the one a test created is removed; otherwise the
            // earlier bytes are written back exactly.
            if (saved is null) File.Delete(settingsFile);
            else File.WriteAllBytes(settingsFile, saved);
        }
    }

    /// <summary>
    /// Creates users in a new folder on each call: always the owner, and for any other role a
    /// second user "pages" holding that role. The session signs in as the user for the requested
    /// role, and the test fails if sign-in does not succeed. The returned session is what a page
    /// receives to decide which buttons it enables.
    /// </summary>
    private static DesktopSessionService SignIn(PermissionRole role)
    {
        var permissions = new PermissionService(TestEnvironment.NewFolder("pages-users"));
        AsyncBridge.RunSync(() => permissions.CreateUserAsync("owner", "The Owner", "correct horse", PermissionRole.Owner));
        if (role != PermissionRole.Owner) AsyncBridge.RunSync(() => permissions.CreateUserAsync("pages", "Pages User", "correct horse", role));
        var session = new DesktopSessionService(permissions);
        Assert.True(AsyncBridge.RunSync(() => session.SignInAsync(role == PermissionRole.Owner ? "owner" : "pages", "correct horse")).Success);
        return session;
    }

    private static int FreePort()
    {
        // Draws candidates from StandInGameServer.FreePort until both the port and the next one
        // can be bound for UDP on all interfaces. A SocketException on either simply moves on to
        // the next candidate, and both sockets are released before the port is returned.
        while (true)
        {
            var port = StandInGameServer.FreePort();
            try
            {
                using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
                using var udp2 = new UdpClient(new IPEndPoint(IPAddress.Any, port + 1));
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }

    /// <summary>
    /// Names end with six hex characters of a new Guid, so servers added by different tests in the
    /// shared data folder stay apart. Every listed port key gets its own free port. The full-server
    /// backup scope means a backup takes in the install folder, which the restore check relies on.
    /// The server is saved before any page sees it.
    /// </summary>
    private static ServerInstance AddServer(AppHost host, string gameId, params string[] portKeys)
    {
        var server = new ServerInstance
        {
            GameId = gameId,
            Name = "Pages " + gameId + " " + Guid.NewGuid().ToString("N")[..6],
            InstallPath = TestEnvironment.NewFolder("pages-" + gameId),
            Settings = new(StringComparer.OrdinalIgnoreCase) { ["bindIp"] = "127.0.0.1", ["maxPlayers"] = "8", ["mapName"] = "ctf_2fort" },
        };
        foreach (var key in portKeys) server.Ports[key] = FreePort();
        server.BackupPolicy.AutomaticBackupScope = BackupScope.FullServer;
        host.Repository.UpsertServer(server);
        AsyncBridge.RunSync(host.SaveAsync);
        return server;
    }

    /// <summary>
    /// Answers each modal dialog once, by its type (closing the ones with no answer), while a
    /// page runs its own dialog loop.
    /// </summary>
    private sealed class Dialogs : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks on the UI thread even while a modal dialog runs its own message
        /// loop, so it can reach dialogs that block the click that opened them.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
        private readonly Dictionary<Type, Action<Form>> _answers = new();
        public readonly List<Form> Seen = new();

        public Dialogs()
        {
            _timer.Tick += (_, _) =>
            {
                // ToList snapshots the open forms because answering or closing one changes
                // Application.OpenForms during the loop; Seen keeps a dialog from being handled
                // twice.
                foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !Seen.Contains(f)).ToList())
                {
                    Seen.Add(form);
                    // A form with no registered answer is closed unanswered, which ends the page's
                    // wait on it.
                    if (_answers.TryGetValue(form.GetType(), out var answer)) answer(form);
                    else form.Close();
                }
            };
            _timer.Start();
        }

        /// <summary>
        /// Answers are keyed by the dialog's exact runtime type, so a later On for the same type
        /// replaces the earlier one; returning this allows chaining after the constructor.
        /// </summary>
        public Dialogs On<T>(Action<T> answer) where T : Form
        {
            _answers[typeof(T)] = form => answer((T)form);
            return this;
        }

        /// <summary>
        /// Unlike the answer lookup, this also counts subclasses of T.
        /// </summary>
        public bool Saw<T>() => Seen.Any(f => f is T);

        /// <summary>
        /// Disposing the timer stops it, so dialogs shown after the test body are no longer
        /// touched.
        /// </summary>
        public void Dispose() => _timer.Dispose();
    }

    /// <summary>
    /// The wait ends on the expected text or on any status containing failed or refused, allowing
    /// up to 120 seconds for installs. On timeout, the message shows both status and log. The final
    /// assertion turns a failure or refusal into a failed test.
    /// </summary>
    private static void Click(Form page, string button, string done)
    {
        var status = Find<Label>(page, "status");
        Find<Button>(page, button).PerformClick();
        PumpUntil(() => status.Text.Contains(done) || status.Text.Contains("failed") || status.Text.Contains("refused"), () => status.Text + " | " + Find<TextBox>(page, "log").Text, seconds: 120);
        Assert.Contains(done, status.Text);
    }

    [Fact]
    public void ServerDetailsRunsEachActionOnAStandInServer() => WithHost(host =>
    {
        var server = AddServer(host, "project-zomboid", "gamePort", "directPort");
        using var page = new ServerDetailsForm(host, server, SignIn(PermissionRole.Owner));
        // When the notes dialog opens, text is typed and saved, so the overview's notes preview
        // can be checked later.
        using var dialogs = new Dialogs().On<ServerNotesForm>(notes =>
        {
            Find<TextBox>(notes, "notes").Text = "Wipe on Fridays";
            Find<Button>(notes, "save").PerformClick();
        });
        page.Show();

        // A finished Install leaves StartServer64.bat in the install folder.
        Click(page, "install", "Install / Update completed.");
        Assert.True(File.Exists(Path.Combine(server.InstallPath, "StartServer64.bat")));

        // Each action runs to its completion text before the process state is checked; a restart
        // must leave the server running.
        Click(page, "start", "Start completed.");
        Assert.True(host.Processes.IsRunning(server.Id));
        Click(page, "restart", "Restart completed.");
        Assert.True(host.Processes.IsRunning(server.Id));
        Click(page, "stop", "Stop completed.");
        Assert.False(host.Processes.IsRunning(server.Id));

        var marker = Path.Combine(server.InstallPath, "marker.txt");
        // The marker is written before the backup and changed after it, so reading "before" once
        // the restore ends proves the restore rewrote the install folder from that backup.
        File.WriteAllText(marker, "before");
        var tabs = Find<TabControl>(page, "tabs");
        tabs.SelectedTab = Find<TabPage>(page, "backupsTab");
        // Counted first because the grid may already list backups; the new one must add exactly
        // one row.
        var earlier = host.Backups.ListBackups(server).Count;
        Click(page, "createBackup", "Backup completed.");
        var backups = Find<DataGridView>(page, "backups");
        Assert.Equal(earlier + 1, backups.Rows.Count);
        File.WriteAllText(marker, "after");
        backups.ClearSelection();
        // Rows map to backups through their Tag, and the newest by CreatedUtc is the one just
        // made.
        backups.Rows.Cast<DataGridViewRow>().OrderBy(r => ((BackupService.ServerBackupInfo)r.Tag).CreatedUtc).Last().Selected = true;
        Click(page, "restore", "Restore completed.");
        Assert.Equal("before", File.ReadAllText(marker));

        tabs.SelectedTab = Find<TabPage>(page, "modsTab");
        Find<TabControl>(page, "modKinds").SelectedTab = Find<TabPage>(page, "workshopTab");
        Find<TextBox>(page, "workshopId").Text = "2169435993";
        // Add and Update are separate steps: after the update, one item reports as downloaded, its
        // folder exists, and its name fills the grid.
        Click(page, "addWorkshop", "Added Workshop item 2169435993");
        Click(page, "updateWorkshop", "Workshop: 1 item(s) downloaded, 0 failed");
        Assert.True(Directory.Exists(ServerWorkshopModService.ItemFolder(server, "108600", "2169435993")));
        Assert.Equal("Brita's Weapon Pack", Find<DataGridView>(page, "workshopMods").Rows[0].Cells[1].Value);

        tabs.SelectedTab = Find<TabPage>(page, "overviewTab");
        // The notes button opens ServerNotesForm, which the watcher fills and saves; the preview
        // label changes once the page takes the result.
        Find<Button>(page, "notes").PerformClick();
        PumpUntil(() => Find<Label>(page, "notesPreview").Text == "Wipe on Fridays", () => Find<Label>(page, "notesPreview").Text);
        // Each of these opens a modal dialog that the watcher closes unanswered, so PerformClick
        // returns and the next button can be clicked.
        foreach (var button in new[] { "config", "files", "gameTools", "history", "portForwarding" })
        {
            Find<Button>(page, button).PerformClick();
        }
        Assert.True(dialogs.Saw<ServerConfigEditorForm>() && dialogs.Saw<FileManagerForm>() && dialogs.Saw<GameToolsForm>() && dialogs.Saw<ServerHistoryForm>() && dialogs.Saw<PortForwardingForm>());
        // A fresh repository read from disk shows the notes were saved, not just held in memory.
        var reread = new JsonRepository(host.Paths);
        reread.Load();
        Assert.Equal("Wipe on Fridays", reread.GetServer(server.Id)!.Notes);
    });

    [Fact]
    public void ServerDetailsDisablesWhatTheRoleMayNotDo() => WithHost(host =>
    {
        var server = AddServer(host, "team-fortress-2", "gamePort");
        // In a Viewer session, start, install and restore are disabled, while opening the file
        // manager stays allowed.
        using var page = new ServerDetailsForm(host, server, SignIn(PermissionRole.Viewer));
        page.Show();

        Assert.False(Find<Button>(page, "start").Enabled);
        Assert.False(Find<Button>(page, "install").Enabled);
        Assert.False(Find<Button>(page, "restore").Enabled);
        Assert.True(Find<Button>(page, "files").Enabled);
    });

    [Fact]
    public void AddServerRefusesAnUnsafeFolderAndSavesTheServerItCreates() => WithHost(host =>
    {
        using var dialogs = new Dialogs();
        using var form = new AddServerForm(host.Profiles.All, host.Settings.DefaultServersPath, null, host.Repository.Servers);
        form.Show();
        Field<ComboBox>(form, "_gameCombo").SelectedItem = host.Profiles.Get("team-fortress-2");
        Field<TextBox>(form, "_nameBox").Text = "Added " + Guid.NewGuid().ToString("N")[..6];
        var create = (Button)form.AcceptButton;

        // "/" is refused: the watcher records an "Unsafe Install Path" dialog, no server is
        // created, and the form does not close with OK.
        Field<TextBox>(form, "_pathBox").Text = "/";
        create.PerformClick();
        Assert.Contains(dialogs.Seen, f => f.Text == "Unsafe Install Path");
        Assert.Null(form.Server);
        Assert.NotEqual(DialogResult.OK, form.DialogResult);

        var folder = TestEnvironment.NewFolder("pages-added");
        Field<TextBox>(form, "_pathBox").Text = folder;
        create.PerformClick();
        // With a fresh empty folder, the same click succeeds and the form closes with OK.
        Assert.Equal(DialogResult.OK, form.DialogResult);

        // What the main window does after OK: upsert the new server and save.
        host.Repository.UpsertServer(form.Server!);
        AsyncBridge.RunSync(host.SaveAsync);
        var reread = new JsonRepository(host.Paths);
        reread.Load();
        var saved = reread.GetServer(form.Server!.Id)!;
        Assert.Equal("team-fortress-2", saved.GameId);
        Assert.Equal(folder, saved.InstallPath);
        // The saved server carries exactly the port keys the profile lists as defaults.
        Assert.Equal(host.Profiles.Get("team-fortress-2")!.DefaultPorts.Select(p => p.Key).OrderBy(k => k), saved.Ports.Keys.OrderBy(k => k));
        // The new server is saved with crash restart on and a daily backup enabled, checked
        // together as one tuple.
        Assert.Equal(("True", true), (saved.Settings["AutoRestartOnCrash"], saved.Schedule.DailyBackupEnabled));
    });

    [Fact]
    public void AddServerOffersEveryGameAPresetWithBackupsAndCrashRecovery() => WithHost(host =>
    {
        using var form = new AddServerForm(host.Profiles.All, host.Settings.DefaultServersPath, null, host.Repository.Servers);
        form.Show();
        var games = Field<ComboBox>(form, "_gameCombo");
        var presets = Field<ComboBox>(form, "_presetCombo");

        // One entry per built-in profile file, so a profile that fails to load shows up as a count
        // mismatch.
        Assert.Equal(Directory.GetFiles(host.Paths.BuiltInProfiles, "*.json").Length, games.Items.Count);
        foreach (GameProfile game in games.Items)
        {
            games.SelectedItem = game;
            // Choosing a game changes the preset selection, which must enable both backups and
            // crash recovery; the failure message names the game.
            var preset = presets.SelectedItem as GameServerPreset;
            Assert.True(presets.Enabled && preset is { EnableBackups: true, EnableCrashRecovery: true }, game.DisplayName + " offers no preset with backups and crash recovery.");
        }
    });

    [Fact]
    public void SetupWizardInstallsCreatesAndStartsAServer() => WithHost(host =>
    {
        using var dialogs = new Dialogs();
        using var form = new ServerSetupWizardForm(host);
        form.Show();
        Field<ListBox>(form, "_gameList").SelectedItem = host.Profiles.Get("team-fortress-2");
        Field<TextBox>(form, "_nameBox").Text = "Wizard " + Guid.NewGuid().ToString("N")[..6];
        Field<TextBox>(form, "_pathBox").Text = TestEnvironment.NewFolder("pages-wizard");
        // Every row of the wizard's ports grid gets a free port, so the new server's start is not
        // blocked by a port in use.
        foreach (DataGridViewRow row in Field<DataGridView>(form, "_portsGrid").Rows) row.Cells["Port"].Value = FreePort().ToString();
        Field<CheckBox>(form, "_scheduleBox").Checked = false;

        Field<Button>(form, "_primary").PerformClick();
        var result = Field<Label>(form, "_result");
        // Setup runs in the background. It counts as done once the private _running flag is false,
        // a server has been created, and the result no longer reads "Setting up", with up to 120
        // seconds allowed.
        PumpUntil(() => !Field<bool>(form, "_running") && form.CreatedServer != null && !result.Text.StartsWith("Setting up"), () => result.Text, 120);

        var server = form.CreatedServer!;
        try
        {
            Assert.Contains("is set up", result.Text);
            Assert.Same(server, host.Repository.GetServer(server.Id));
            Assert.True(File.Exists(Path.Combine(server.InstallPath, "srcds.exe")));
            Assert.True(host.Processes.IsRunning(server.Id));
        }
        finally
        {
            // Stopped in the finally block, so a failed assertion never leaves the process
            // running.
            AsyncBridge.RunSync(() => host.Processes.StopAsync(server, CancellationToken.None));
        }
    });

    [Fact]
    public void NotesAreSavedAndShownAgain() => WithHost(host =>
    {
        var server = AddServer(host, "team-fortress-2", "gamePort");
        using (var form = new ServerNotesForm(server))
        {
            form.Show();
            Find<TextBox>(form, "notes").Text = "Admin: Alice\r\nMods: none";
            Find<Button>(form, "save").PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }
        // What the main window does after OK: upsert the same instance and save.
        host.Repository.UpsertServer(server);
        AsyncBridge.RunSync(host.SaveAsync);

        var reread = new JsonRepository(host.Paths);
        reread.Load();
        // Built from the server as read back from disk, not from the instance edited above.
        using var again = new ServerNotesForm(reread.GetServer(server.Id)!);
        // Typed with \r\n, the reloaded text is expected with Environment.NewLine between the
        // lines.
        Assert.Equal("Admin: Alice" + Environment.NewLine + "Mods: none", Find<TextBox>(again, "notes").Text);
    });

    [Fact]
    public void DuplicateGetsItsOwnFolderAndPortsAndRefusesAFolderInsideAnotherServers() => WithHost(host =>
    {
        var source = AddServer(host, "team-fortress-2", "gamePort", "clientPort");
        // rconPort shares gamePort on purpose, so the copy must keep the two equal after its new
        // ports are picked.
        source.Ports["rconPort"] = source.Ports["gamePort"];
        // A setting that points inside the source folder, which the copy must move into its own
        // folder.
        source.Settings["logFolder"] = Path.Combine(source.InstallPath, "logs");
        using var form = new DuplicateServerForm(host, source);
        form.Show();
        var status = Find<Label>(form, "status");

        Find<TextBox>(form, "folder").Text = Path.Combine(source.InstallPath, "copy");
        Find<Button>(form, "create").PerformClick();
        // A folder inside the source's install folder is refused as overlapping, and nothing is
        // created.
        Assert.Contains("overlaps the folder of " + source.Name, status.Text);
        Assert.Null(form.DuplicatedServer);

        var folder = TestEnvironment.NewFolder("pages-duplicate");
        Find<TextBox>(form, "folder").Text = folder;
        Find<TextBox>(form, "name").Text = source.Name;
        Find<Button>(form, "create").PerformClick();
        // A fresh folder but the source's own name is refused as already existing.
        Assert.Contains("already exists", status.Text);

        Find<TextBox>(form, "name").Text = source.Name + " Two";
        Find<Button>(form, "create").PerformClick();

        Assert.Equal(DialogResult.OK, form.DialogResult);
        var copy = form.DuplicatedServer!;
        Assert.NotEqual(source.Id, copy.Id);
        Assert.Equal(folder, copy.InstallPath);
        Assert.Equal(Path.Combine(folder, "logs"), copy.Settings["logFolder"]);
        Assert.Equal(source.Ports.Keys.OrderBy(k => k), copy.Ports.Keys.OrderBy(k => k));
        // None of the copy's ports equals a port of any saved server, the source included.
        Assert.Empty(copy.Ports.Values.Intersect(host.Repository.Servers.SelectMany(s => s.Ports.Values)));
        Assert.Equal(copy.Ports["gamePort"], copy.Ports["rconPort"]);
        // The app's own conflict scan also finds nothing wrong with the copy's ports.
        Assert.False(host.PortConflicts.ScanCandidate(null, copy.Name, copy.GameId, copy.Ports).HasErrors);
    });

    [Fact]
    public void ConfigEditorWritesAChangedFieldToTheGamesFileAndReadsItBack() => WithHost(host =>
    {
        var server = AddServer(host, "team-fortress-2", "gamePort");
        var profile = host.Profiles.Get("team-fortress-2")!;
        var cfg = Path.Combine(server.InstallPath, "tf", "cfg", "server.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg)!);
        // Two lines, so the check can tell the edited key from one left alone.
        File.WriteAllText(cfg, "hostname \"Old Name\"\nsv_cheats 0\n");

        using (var form = new ServerConfigEditorForm(host, server, profile))
        {
            form.Show();
            Assert.Equal(cfg, Find<Label>(form, "path").Text);
            var fields = Find<DataGridView>(form, "fields");
            // Column 0 holds the key and column 2 the value read from the file.
            var hostname = fields.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "hostname");
            Assert.Equal("Old Name", hostname.Cells[2].Value);
            hostname.Cells[2].Value = "New Name";
            Find<Button>(form, "save").PerformClick();
            Assert.StartsWith("Saved.", Find<Label>(form, "status").Text);
        }

        var text = File.ReadAllText(cfg);
        Assert.Contains("hostname \"New Name\"", text);
        // The untouched key survives the save unchanged.
        Assert.Contains("sv_cheats 0", text);
        // The file written is the one the game reads: nothing else appeared in the install folder.
        Assert.Equal(new[] { cfg }, Directory.GetFiles(server.InstallPath, "*", SearchOption.AllDirectories));
        // A new editor rereads the file, so the new value must come from disk.
        using var again = new ServerConfigEditorForm(host, server, profile);
        Assert.Equal("New Name", Find<DataGridView>(again, "fields").Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "hostname").Cells[2].Value);
    });

    [Fact]
    public void ConfigEditorLeavesAnUnreadableXmlFileAsItIsAndSaysSo() => WithHost(host =>
    {
        var server = AddServer(host, "seven-days-to-die", "gamePort");
        var xml = Path.Combine(server.InstallPath, "serverconfig.xml");
        // The root element is never closed, so the file cannot be parsed.
        File.WriteAllText(xml, "<ServersSettings><property name=\"ServerName\" value=\"Kept\"/>");

        using var form = new ServerConfigEditorForm(host, server, host.Profiles.Get("seven-days-to-die")!);
        form.Show();
        Find<Button>(form, "save").PerformClick();

        // Saving reports the path it could not save, and the file's text stays exactly as it was.
        Assert.StartsWith("Could not save " + xml, Find<Label>(form, "status").Text);
        Assert.Equal("<ServersSettings><property name=\"ServerName\" value=\"Kept\"/>", File.ReadAllText(xml));
    });

    [Fact]
    public void StartIsRefusedWithTheCheckShownForAMissingExecutableOrAPortInUse() => WithHost(host =>
    {
        var server = AddServer(host, "team-fortress-2", "gamePort");
        using var page = new ServerDetailsForm(host, server, SignIn(PermissionRole.Owner));
        var shown = new List<string>();
        using var dialogs = new Dialogs().On<PreflightCheckForm>(form =>
        {
            // Only FAIL rows are kept, each as column 1 and column 2 joined by a colon and a
            // space.
            shown.AddRange(Find<DataGridView>(form, "checks").Rows.Cast<DataGridViewRow>()
                .Where(r => (string)r.Cells[0].Value == "FAIL").Select(r => r.Cells[1].Value + ": " + r.Cells[2].Value));
            form.Close();
        });
        page.Show();

        // The install folder is empty, so the only failing check is the missing executable, and
        // the start is refused.
        Find<Button>(page, "start").PerformClick();
        PumpUntil(() => shown.Count > 0, () => Find<Label>(page, "status").Text + " | " + Find<TextBox>(page, "log").Text);
        Assert.StartsWith("Start refused", Find<Label>(page, "status").Text);
        Assert.Equal("Server Runtime: Server executable was not found: " + Path.Combine(server.InstallPath, "srcds.exe"), Assert.Single(shown));

        // A minimal script makes the executable check pass, and a listener bound to the game port
        // makes the port check the one that fails.
        File.WriteAllText(Path.Combine(server.InstallPath, "srcds.exe"), "#!/bin/sh\n");
        var holder = new TcpListener(IPAddress.Any, server.Ports["gamePort"]);
        holder.Start();
        shown.Clear();
        Find<Button>(page, "start").PerformClick();
        PumpUntil(() => shown.Count > 0, () => Find<Label>(page, "status").Text + " | " + Find<TextBox>(page, "log").Text);
        // Stopped right after the check ran and before any assertion can throw, so the port is not
        // held past this step.
        holder.Stop();
        Assert.Equal($"Ports: gamePort port {server.Ports["gamePort"]} is already in use.", Assert.Single(shown));
        // Neither refused start left a process behind.
        Assert.False(host.Processes.IsRunning(server.Id));
    });

    [Fact]
    public void PortsAreMappedAndUnmappedAtTheRouterAndTheCheckReportsWhatItSees() => WithHost(host =>
    {
        var gateway = PortForwardingService.GetLocalAndGateway().Gateway;
        // Outside the NAT-PMP namespace the gateway differs, and the test fails at once with the
        // steps to run it there.
        Assert.True(gateway?.ToString() == "10.77.0.1", "Run the tests inside the NAT-PMP stand-in's namespace: bash stubs/natpmp/netns.sh up, then bash stubs/natpmp/netns.sh exec <test command>.");
        var server = AddServer(host, "minecraft-java", "gamePort");
        var port = server.Ports["gamePort"];
        // A listener on the game port gives the reachability check something to find open.
        var listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        try
        {
            using var form = new PortForwardingForm(host, server);
            form.Show();
            var results = Find<TextBox>(form, "results");
            // The form asks for exactly one mapping: the game port over TCP.
            Assert.Equal($"{port} TCP", string.Join(" ", Find<DataGridView>(form, "requests").Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[1].Value} {r.Cells[2].Value}")));

            Find<Button>(form, "map").PerformClick();
            PumpUntil(() => Find<Button>(form, "map").Enabled && results.Text.Contains("mapped"), () => results.Text);
            Assert.Matches($@"^TCP {port} \(.*\): mapped via NAT-PMP$", results.Text);
            Assert.Equal("NAT-PMP", Find<DataGridView>(form, "mappings").Rows[0].Cells[2].Value);
            // The router's own table, read from its state file, now holds the TCP mapping on the
            // same external port.
            Assert.Equal(port, RouterTable().Single(m => m.Protocol == "TCP").External);

            Find<Button>(form, "checkReachability").PerformClick();
            PumpUntil(() => Find<Button>(form, "map").Enabled && results.Text.Contains("TCP " + port), () => results.Text);
            Assert.Contains("Public IP: 203.0.113.7", results.Text);
            // While the port is mapped, the listener is reported OPEN, together with the public
            // address.
            Assert.Contains($"TCP {port}: OPEN", results.Text);

            Find<Button>(form, "unmap").PerformClick();
            PumpUntil(() => Find<Button>(form, "map").Enabled && results.Text.StartsWith("Removed"), () => results.Text);
            // Unmapping empties both the router table and the form's mappings grid.
            Assert.Equal("Removed 1 of 1 router port mapping(s).", results.Text);
            Assert.Empty(RouterTable());
            Assert.Equal(0, Find<DataGridView>(form, "mappings").Rows.Count);

            Find<Button>(form, "checkReachability").PerformClick();
            PumpUntil(() => Find<Button>(form, "map").Enabled && results.Text.Contains("TCP " + port), () => results.Text);
            // After unmapping, the same port reads CLOSED even though the listener is still up, so
            // the result depends on the mapping.
            Assert.Contains($"TCP {port}: CLOSED", results.Text);
        }
        finally
        {
            // Stopped in finally, so the game port is freed whatever the outcome.
            listener.Stop();
        }
    });

    /// <summary>
    /// One row of the router table: the protocol and the external port.
    /// </summary>
    private sealed record Mapping(string Protocol, int External);

    /// <summary>The NAT-PMP stand-in's table, as it writes it.</summary>
    private static List<Mapping> RouterTable()
    {
        // The state folder comes from NATPMP_STATE when it is set, otherwise from a fixed folder
        // under /run; mappings.json there is parsed into Mapping rows.
        var state = Environment.GetEnvironmentVariable("NATPMP_STATE") ?? "/run/valnovik-natpmp";
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(state, "mappings.json")));
        return doc.RootElement.GetProperty("mappings").EnumerateArray()
            .Select(m => new Mapping(m.GetProperty("protocol").GetString()!, m.GetProperty("external").GetInt32())).ToList();
    }
}
