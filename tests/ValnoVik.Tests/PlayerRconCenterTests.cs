/*
 * Drives the player and RCON center against running game server processes. PlayerRig joins an
 * AppHost, adds servers, saves RCON settings, starts servers, joins players through console
 * commands and, on Dispose, stops whatever is still running. A server either gets a wrapper around
 * the StandInGameServer script or is installed by the host's installer. Form tests run on one
 * shared WinForms thread through OnUiThreadAsync, click buttons with ClickAsync and wait for
 * status text, grid rows or audit entries. PlayerRconRuleTests call the service directly to check
 * its refusals, its audited failures, its kept temporary bans and the escaping in its command
 * templates.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using ValnoVik.Forms;
using ValnoVik.Models;
using ValnoVik.Services;
using ValnoVik.Services.Addons;

namespace ValnoVik.Tests;

/// <summary>
/// Every AppHost in the test run shares the data folder under the test HOME, so the classes that
/// build one run one at a time.
/// </summary>
[CollectionDefinition("AppHost")]
public class AppHostCollection
{
}

/// <summary>
/// An AppHost joined as Initialize(false) joins it, with servers whose executables are small
/// wrappers around the game server stand-in, started through the host's process service.
/// </summary>
internal sealed class PlayerRig : IDisposable
{
    /// <summary>
    /// Each rig builds its own host; Dispose disposes it only after stopping the rig's servers.
    /// </summary>
    public readonly AppHost Host = new();
    /// <summary>
    /// Every server added through this rig, kept so that Dispose can stop the ones still running.
    /// </summary>
    private readonly List<ServerInstance> _servers = new();

    public PlayerRig()
    {
        Host.Initialize(false);
    }

    /// <summary>
    /// A server whose executable is a wrapper running the stand-in in the given flavor. With no
    /// executable, and for Minecraft Java, the host's installer lays down its files as a user's
    /// install does: the SteamCMD stand-in, a GitHub release or Mojang's server.jar.
    /// </summary>
    public async Task<ServerInstance> AddServerAsync(string gameId, string? executable = null, string? flavor = null, Action<ServerInstance>? configure = null)
    {
        var install = TestEnvironment.NewFolder(gameId);
        // A wrapper is written only when an executable is named and the flavor is not minecraft;
        // all other servers are set up by the installer further down.
        var wrapped = executable != null && flavor != "minecraft";
        if (wrapped)
        {
            var wrapper = Path.Combine(install, executable!);
            Directory.CreateDirectory(Path.GetDirectoryName(wrapper)!);
            // The script sets the flavor, removes the startup delay and execs python3, so the
            // process the host starts becomes the server itself and receives every argument.
            File.WriteAllText(wrapper, $"#!/bin/sh\nGAMESERVER_FLAVOR={flavor} GAMESERVER_STARTUP_DELAY=0 exec python3 '{StandInGameServer.Script}' \"$@\"\n");
            // The wrapper needs the execute bit before it can be started directly, and waiting for
            // chmod to exit makes sure the bit is set first.
            using var chmod = Process.Start(new ProcessStartInfo("chmod", "+x \"" + wrapper + "\"") { UseShellExecute = false })!;
            chmod.WaitForExit();
        }
        // One free port serves as both the game port and the RCON port, and a second port serves
        // queries; if FreePort returned 27015, gamePort and rconPort would both be 27015.
        var port = StandInGameServer.FreePort();
        var server = new ServerInstance
        {
            GameId = gameId,
            Name = gameId + " " + port,
            InstallPath = install,
            Ports = new(StringComparer.OrdinalIgnoreCase) { ["gamePort"] = port, ["rconPort"] = port, ["queryPort"] = StandInGameServer.FreePort() },
            Settings = new(StringComparer.OrdinalIgnoreCase) { ["bindIp"] = "127.0.0.1", ["maxPlayers"] = "16", ["mapName"] = "de_dust2" }
        };
        // Profile defaults fill only the keys still unset, so bindIp, maxPlayers and mapName above
        // take precedence; an unknown game id makes Get return null and this line throw.
        foreach (var pair in Host.Profiles.Get(gameId)!.DefaultSettings.Where(p => !server.Settings.ContainsKey(p.Key))) server.Settings[pair.Key] = pair.Value;
        // The callback runs after the defaults have been applied, so it can override any setting.
        configure?.Invoke(server);
        if (!wrapped)
        {
            // The installer is pointed at the steamcmd executable under the repository's stubs
            // folder before it installs.
            Host.Repository.Settings.SteamCmdPath = Path.Combine(StandInGameServer.RepositoryRoot, "stubs", "steamcmd", "steamcmd.exe");
            await Host.GameInstaller.InstallOrUpdateAsync(server, Host.Profiles.Get(gameId)!, false, false);
        }
        if (flavor != "minecraft")
        {
            // The stand-in's own settings file carries the ports for flavors whose launch line has none.
            var file = Path.Combine(install, "stub-server.json");
            // An existing stub-server.json is edited in place so that its other keys survive; when
            // there is none, a new object is written.
            var settings = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : new JsonObject();
            settings["port"] = port;
            settings["queryPort"] = server.Ports["queryPort"];
            File.WriteAllText(file, settings.ToJsonString());
        }
        else
        {
            // The minecraft flavor reads eula.txt and server.properties instead, so its ports are
            // written there.
            File.WriteAllText(Path.Combine(install, "eula.txt"), "eula=true\n");
            File.WriteAllText(Path.Combine(install, "server.properties"), $"server-port={port}\nquery.port={server.Ports["queryPort"]}\n");
        }
        // The server is upserted and the host is saved before it is returned, so lookups such as
        // GetServer find it.
        Host.Repository.UpsertServer(server);
        await Host.SaveAsync();
        _servers.Add(server);
        return server;
    }

    /// <summary>Saves RCON settings as the center's Save does, with the given password.</summary>
    public Task EnableRconAsync(ServerInstance server, string password)
    {
        // The clone keeps server.Rcon untouched until SaveSettingsAsync applies the new values,
        // including a short timeout.
        var settings = server.Rcon.Clone();
        settings.Enabled = true;
        settings.TimeoutSeconds = 5;
        // With replacePassword set, the given password replaces the stored one even when it is
        // empty; the rule test relies on that to leave the server with no saved password.
        return Host.PlayerRcon.SaveSettingsAsync(server, settings, password, replacePassword: true);
    }

    public async Task StartAsync(ServerInstance server, params string[] players)
    {
        // The server counts as ready only once the console shows "Server started.", not as soon as
        // the process exists.
        await Host.Processes.StartAsync(server, CancellationToken.None);
        try { await UntilAsync(() => Output(server).Any(l => l.Contains("Server started."))); }
        catch (TimeoutException) { throw new TimeoutException("The server did not start:\n" + string.Join("\n", Output(server))); }
        // Players join one after another, each through a stub-join console command.
        foreach (var player in players) await Host.Processes.SendCommandAsync(server.Id, "stub-join " + player);
        // The wait ends when the text before the first space of the last player's string appears
        // anywhere in the console.
        if (players.Length > 0) await UntilAsync(() => Output(server).Count(l => l.Contains(players.Last().Split(' ')[0])) > 0);
    }

    /// <summary>
    /// All the waits and output assertions search at most the last 1000 console lines.
    /// </summary>
    public IReadOnlyList<string> Output(ServerInstance server) => Host.Processes.ReadConsoleTail(server, 1000);

    public IReadOnlyList<RconAuditEntry> Audit(ServerInstance server) => Host.PlayerRcon.ReadAudit(server.Id);

    /// <summary>
    /// audit: false keeps these checking commands out of the audit log, so tests that count or
    /// order audit entries see only the center's own actions.
    /// </summary>
    public async Task<string> RconAsync(ServerInstance server, string command) =>
        (await Host.PlayerRcon.ExecuteCommandAsync(server, command, "test", audit: false)).Response;

    /// <summary>
    /// Lazy creates the UI thread on first use; every later OnUiThreadAsync call in the run shares
    /// it.
    /// </summary>
    private static readonly Lazy<SynchronizationContext> UiContext = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            // The control is created on the new thread, so BeginInvoke and Invoke through it run
            // work on that thread.
            var control = new Control();
            control.CreateControl();
            var context = new ControlContext(control);
            SynchronizationContext.SetSynchronizationContext(context);
            // The context is published only once it is installed; Application.Run then keeps the
            // message loop alive to run posted work.
            ready.SetResult(context);
            Application.Run();
        }) { IsBackground = true };
        // WinForms needs a single-threaded apartment, and it has to be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The first caller blocks until the new thread has published its context.
        return ready.Task.Result;
    });

    /// <summary>
    /// Posts to the UI thread through a control made there. (Mono's WindowsFormsSynchronizationContext
    /// posts through a control of the first thread that touched the class, which is not this one.)
    /// </summary>
    private sealed class ControlContext(Control control) : SynchronizationContext
    {
        /// <summary>
        /// Post queues the callback through BeginInvoke without waiting, while Send below waits for
        /// it through Invoke.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) => control.BeginInvoke(d, state);

        public override void Send(SendOrPostCallback d, object? state) => control.Invoke(d, state);

        /// <summary>
        /// A copy returns this same instance, so every copy posts to the same control.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>
    /// Runs a test body on one shared thread with a WinForms message loop, as on the program's UI
    /// thread (Mono's WinForms keeps to one UI thread).
    /// </summary>
    public static Task OnUiThreadAsync(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        // The async lambda starts on the UI thread, and its awaits resume there because that
        // thread's current context is the ControlContext.
        UiContext.Value.Post(async _ =>
        {
            try
            {
                await body();
                done.SetResult(true);
            }
            catch (Exception ex)
            {
                // Exceptions, including assertion failures, go into the returned task, so the test
                // fails on its own thread instead of the error being lost on the UI thread.
                done.SetException(ex);
            }
        }, null);
        return done.Task;
    }

    public void Dispose()
    {
        // Only servers that are still running are stopped, each with up to ten seconds of waiting;
        // errors from a stop are ignored so that Host.Dispose still runs.
        foreach (var server in _servers.Where(s => Host.Processes.IsRunning(s.Id)))
        {
            try { Host.Processes.StopAsync(server, CancellationToken.None).Wait(10000); } catch { }
        }
        Host.Dispose();
    }
}

/// <summary>
/// Each test here opens the center form for one server as a signed-in owner and checks the outcome
/// in the form, on the server and in the audit log.
/// </summary>
[Collection("AppHost")]
public class PlayerRconCenterTests
{
    /// <summary>
    /// Each call creates a new user folder holding one owner and signs in; that user's display name
    /// becomes the actor in audit entries and shared bans.
    /// </summary>
    private static async Task<DesktopSessionService> OwnerSessionAsync()
    {
        var permissions = new PermissionService(TestEnvironment.NewFolder("users"));
        await permissions.CreateUserAsync("owner", "Olivia Owner", "owner-password", PermissionRole.Owner);
        var session = new DesktopSessionService(permissions);
        Assert.True((await session.SignInAsync("owner", "owner-password")).Success);
        return session;
    }

    private static Button Button(Control form, string text) => Find<Button>(form, b => b.Text == text);

    /// <summary>
    /// The status line is the label docked at the bottom of the form.
    /// </summary>
    private static string Status(Form form) => Find<Label>(form, l => l.Dock == DockStyle.Bottom).Text;

    /// <summary>Brings the button's tab forward (PerformClick needs a visible button) and clicks it.</summary>
    private static async Task ClickAsync(Form form, string button, Func<bool> done)
    {
        var target = Button(form, button);
        // Walks up from the button and selects each enclosing tab page in its parent TabControl,
        // innermost first.
        for (Control? c = target; c != null; c = c.Parent)
            if (c is TabPage page) ((TabControl)page.Parent!).SelectedTab = page;
        target.PerformClick();
        // A click is finished only once the caller's condition holds and the button, looked up
        // again by its text, is enabled again.
        await UntilAsync(() => done() && Button(form, button).Enabled);
    }

    /// <summary>
    /// The caller owns the returned rig and disposes it; the server is started with RCON already
    /// enabled under a known password.
    /// </summary>
    private static async Task<(PlayerRig Rig, ServerInstance Server)> RunningSourceServerAsync(params string[] players)
    {
        var rig = new PlayerRig();
        var server = await rig.AddServerAsync("counter-strike-source", "srcds.exe", "source");
        await rig.EnableRconAsync(server, "rcon-secret");
        await rig.StartAsync(server, players);
        return (rig, server);
    }

    [Fact]
    public async Task Settings_are_saved_and_the_connection_test_passes_then_fails_with_a_wrong_password()
    {
        // Form events and awaits all resume on the shared UI thread.
        await PlayerRig.OnUiThreadAsync(async () =>
        {
            using var rig = new PlayerRig();
            var server = await rig.AddServerAsync("counter-strike-source", "srcds.exe", "source");
            using var form = new PlayerRconCenterForm(rig.Host, server, await OwnerSessionAsync());
            form.Show();
            Find<CheckBox>(form, c => c.Text.StartsWith("Enable RCON")).Checked = true;
            // The first text box that masks its input is taken as the RCON password field.
            var password = Find<TextBox>(form, t => t.UseSystemPasswordChar);
            password.Text = "rcon-secret";
            await ClickAsync(form, "Save Settings", () => Status(form) == "Settings saved.");

            var saved = rig.Host.Repository.GetServer(server.Id)!.Rcon;
            Assert.True(saved.Enabled);
            // The form sets no port, so the saved RCON port equals the game port, which the rig
            // made the same as the RCON port.
            Assert.Equal(server.Ports["gamePort"], saved.Port);
            Assert.Equal("rcon-secret", PlayerRconService.GetPasswordForTools(saved));
            // The password can be read back through GetPasswordForTools, yet it never appears as
            // plain text in the servers file.
            Assert.DoesNotContain("rcon-secret", File.ReadAllText(rig.Host.Paths.ServersFile));

            // The start writes the password into cstrike/cfg/server.cfg, where srcds reads it.
            await rig.StartAsync(server);
            // The server is now running with the saved password, so the connection test passes.
            await ClickAsync(form, "Test Connection", () => Status(form).StartsWith("Test"));
            Assert.StartsWith("Test passed", Status(form));

            // Only the text box changes: the connection test uses the typed password, which the
            // server rejects.
            password.Text = "not-the-password";
            await ClickAsync(form, "Test Connection", () => Status(form).StartsWith("Test failed"));
            Assert.Contains("password was rejected", Status(form));
        });
    }

    [Fact]
    public async Task Players_are_listed_and_kicked_and_the_kick_is_audited()
    {
        await PlayerRig.OnUiThreadAsync(async () =>
        {
            // Each player string is a name followed by an id, sent through the server console when
            // the server starts.
            var (rig, server) = await RunningSourceServerAsync("Alice 76561198000000001", "Bob 76561198000000002");
            using var _ = rig;
            using var form = new PlayerRconCenterForm(rig.Host, server, await OwnerSessionAsync());
            form.Show();
            // The player grid is the one with an Identifier column, and each row's Tag holds the
            // RconPlayer behind it.
            var grid = Find<DataGridView>(form, g => g.Columns.Contains("Identifier"));

            await ClickAsync(form, "Refresh Players", () => grid.Rows.Count == 2);
            Assert.Equal(new[] { "Alice", "Bob" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value));
            Assert.Equal("STEAM_1:1:19867136", ((RconPlayer)grid.Rows[0].Tag).Identifier);

            grid.Rows[1].Selected = true;
            // The reason box is found by its width of 260.
            Find<TextBox>(form, t => t.Width == 260).Text = "AFK";
            await ClickAsync(form, "Kick", () => grid.Rows.Count == 1);

            // The kick must show up both on the server console and in the audit log, where the
            // command is the exact text that was sent.
            Assert.Contains(rig.Output(server), l => l.Contains("\"Bob<") && l.Contains("Kicked: AFK"));
            var kick = rig.Audit(server).First(a => a.Action == "Kick");
            Assert.True(kick.Success);
            // The actor is the signed-in user's display name, compared in lower case.
            Assert.Equal("olivia owner", kick.Actor.ToLowerInvariant());
            Assert.Equal("kickid STEAM_1:0:19867137 AFK", kick.Command);
        });
    }

    [Fact]
    public async Task A_ban_reaches_the_server_and_the_shared_list_which_another_server_applies()
    {
        await PlayerRig.OnUiThreadAsync(async () =>
        {
            var (rig, server) = await RunningSourceServerAsync("Griefer 76561198000000009");
            using var _ = rig;
            var session = await OwnerSessionAsync();
            using (var form = new PlayerRconCenterForm(rig.Host, server, session))
            {
                form.Show();
                var grid = Find<DataGridView>(form, g => g.Columns.Contains("Identifier"));
                await ClickAsync(form, "Refresh Players", () => grid.Rows.Count == 1);
                grid.Rows[0].Selected = true;
                Find<TextBox>(form, t => t.Width == 260).Text = "griefing";
                await ClickAsync(form, "Ban", () => grid.Rows.Count == 0);
            }

            // The ban is checked on the server over RCON, and in the shared list under the data
            // root, where it is recorded by identifier together with the reason and the actor.
            Assert.Contains("Griefer", await rig.RconAsync(server, "ban list"));
            var shared = SharedBanListService.ForDataRoot(rig.Host.Paths.DataRoot).GetAll().Single(e => e.Name == "STEAM_1:1:19867140");
            Assert.Equal("griefing", shared.Reason);
            Assert.Equal("Olivia Owner", shared.AddedBy);

            // The second server starts after the ban, so it can only get the ban by applying the
            // shared list.
            var other = await rig.AddServerAsync("counter-strike-source", "srcds.exe", "source");
            await rig.EnableRconAsync(other, "rcon-secret");
            await rig.StartAsync(other);
            using (var form = new PlayerRconCenterForm(rig.Host, other, session))
            {
                form.Show();
                // The click counts as done once the second server's audit log holds a "Shared ban"
                // entry.
                await ClickAsync(form, "Apply All to This Server", () => rig.Audit(other).Any(a => a.Action == "Shared ban"));
            }
            Assert.Contains("STEAM_1:1:19867140", await rig.RconAsync(other, "ban list"));
        });
    }

    [Fact]
    public void A_hand_broken_shared_ban_file_is_not_saved_over_by_a_new_ban()
    {
        var file = Path.Combine(TestEnvironment.NewFolder("shared-bans"), "shared-bans.json");
        // The JSON is cut off after the first entry, so the file cannot be parsed.
        var broken = "[{\"Name\":\"Griefer\",\"Reason\":\"griefing\"},";
        File.WriteAllText(file, broken);
        var bans = new SharedBanListService(file);

        // Reading the broken file yields an empty list, but writing throws a JsonException, so the
        // unreadable entries are never overwritten by a list holding only the new entry.
        Assert.Empty(bans.GetAll());
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => bans.AddOrUpdate("Cheater", "aimbot", "Olivia Owner"));
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => bans.Remove("Griefer"));
        // The file still holds exactly the text that was written.
        Assert.Equal(broken, File.ReadAllText(file));
    }

    [Fact]
    public async Task Whitelist_broadcast_and_a_console_command_are_sent_answered_and_audited()
    {
        await PlayerRig.OnUiThreadAsync(async () =>
        {
            using var rig = new PlayerRig();
            // Here RCON is enabled through the form and not through EnableRconAsync, and the
            // server is started only after that save.
            var server = await rig.AddServerAsync("minecraft-java", "java.exe", "minecraft");
            using var form = new PlayerRconCenterForm(rig.Host, server, await OwnerSessionAsync());
            form.Show();
            Find<CheckBox>(form, c => c.Text.StartsWith("Enable RCON")).Checked = true;
            Find<TextBox>(form, t => t.UseSystemPasswordChar).Text = "rcon-secret";
            await ClickAsync(form, "Save Settings", () => Status(form) == "Settings saved.");
            await rig.StartAsync(server);

            // Text boxes are told apart by width: 200 for the player, and 560 for both the
            // broadcast and the command, each found by the button beside it.
            Find<TextBox>(form, t => t.Width == 200).Text = "Notch";
            await ClickAsync(form, "Whitelist Add", () => rig.Audit(server).Any(a => a.Action == "Whitelist add"));
            var broadcast = Find<TextBox>(form, t => t.Width == 560 && t.Parent!.Controls.Cast<Control>().Any(c => c.Text == "Send Broadcast"));
            broadcast.Text = "Restart at noon";
            await ClickAsync(form, "Send Broadcast", () => rig.Audit(server).Any(a => a.Action == "Broadcast"));
            var command = Find<TextBox>(form, t => t.Width == 560 && t.Parent!.Controls.Cast<Control>().Any(c => c.Text == "Send Command"));
            command.Text = "whitelist list";
            await ClickAsync(form, "Send Command", () => rig.Audit(server).Any(a => a.Action == "Command"));

            // The whitelist is stored as whitelist.json in the install folder, with the added name
            // as its single entry.
            var whitelist = JsonNode.Parse(File.ReadAllText(Path.Combine(server.InstallPath, "whitelist.json")))!.AsArray();
            Assert.Equal("Notch", whitelist.Single()!["name"]!.GetValue<string>());
            Assert.Contains(rig.Output(server), l => l.EndsWith("[Server] Restart at noon"));
            var console = Find<TextBox>(form, t => t.Multiline && t.ReadOnly);
            Assert.Contains("There are 1 whitelisted player(s): Notch", console.Text);
            // Audit entries come newest first, so the three actions appear in reverse click order;
            // the broadcast is recorded as the say command that was actually sent.
            Assert.Equal(new[] { "Command", "Broadcast", "Whitelist add" }, rig.Audit(server).Select(a => a.Action).Take(3));
            Assert.Equal("say Restart at noon", rig.Audit(server)[1].Command);
            var auditGrid = Find<DataGridView>(form, g => g.Columns.Contains("Actor"));
            // The audit grid on the form shows the same three entries.
            Assert.Equal(3, auditGrid.Rows.Count);
        });
    }

    [Fact]
    public async Task A_temporary_ban_from_the_center_is_scheduled_and_lifted_when_it_expires()
    {
        await PlayerRig.OnUiThreadAsync(async () =>
        {
            var (rig, server) = await RunningSourceServerAsync("Cheater 76561198000000005");
            using var _ = rig;
            using (var form = new PlayerRconCenterForm(rig.Host, server, await OwnerSessionAsync()))
            {
                form.Show();
                // The ban targets the identifier typed into the 200-wide box, and the
                // NumericUpDown found by its Maximum holds the length, here 30 minutes.
                Find<TextBox>(form, t => t.Width == 200).Text = "STEAM_1:1:19867138";
                Find<NumericUpDown>(form, n => n.Maximum == 525600).Value = 30;
                await ClickAsync(form, "Temporary Ban", () => rig.Host.PlayerRcon.ReadTemporaryBans(server.Id).Count == 1);
            }
            var entry = rig.Host.PlayerRcon.ReadTemporaryBans(server.Id).Single();
            Assert.True(entry.IsActive);
            // Expiry minus creation must come to 30 minutes, with a little slack for timing.
            Assert.InRange((entry.ExpiresUtc - entry.CreatedUtc).TotalMinutes, 29.9, 30.1);
            Assert.Contains("There are 1 ban(s): Cheater", await rig.RconAsync(server, "ban list"));
            Assert.Contains(rig.Output(server), l => l.Contains("\"Cheater<") && l.Contains("Banned"));

            // A ban that is already due is lifted by the release timer (first run ten seconds after Start).
            var due = rig.Host.PlayerRcon.ScheduleTemporaryBan(server, new RconPlayer { Name = "Cheater", Identifier = "STEAM_1:1:19867138" }, TimeSpan.FromMilliseconds(10), "spam", "test");
            rig.Host.PlayerRcon.Start();
            await UntilAsync(() => !rig.Host.PlayerRcon.ReadTemporaryBans(server.Id).Single(e => e.Id == due.Id).IsActive, 30);

            Assert.Contains("There are 0 ban(s)", await rig.RconAsync(server, "ban list"));
            // The lift is the newest audit entry, recorded as a removeid command for the
            // identifier.
            var release = rig.Audit(server).First();
            Assert.Equal("Temporary ban expired", release.Action);
            Assert.Equal("removeid STEAM_1:1:19867138", release.Command);
            // A single release attempt was enough, and the entry records it.
            Assert.Equal(1, rig.Host.PlayerRcon.ReadTemporaryBans(server.Id).Single(e => e.Id == due.Id).ReleaseAttempts);
        });
    }
}

/// <summary>The rules under the center's jobs: what is refused, what fails and what is kept.</summary>
[Collection("AppHost")]
public class PlayerRconRuleTests
{
    [Fact]
    public async Task Commands_are_refused_while_rcon_is_disabled_or_has_no_saved_password()
    {
        using var rig = new PlayerRig();
        var server = await rig.AddServerAsync("counter-strike-source", "srcds.exe", "source");

        // A newly added server has RCON disabled, so the command is refused.
        var disabled = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Host.PlayerRcon.ExecuteCommandAsync(server, "status", "test"));
        Assert.Contains("RCON is disabled", disabled.Message);

        // Enabling RCON with an empty password leaves no password saved, which gives the second
        // refusal.
        await rig.EnableRconAsync(server, "");
        var noPassword = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Host.PlayerRcon.ExecuteCommandAsync(server, "status", "test"));
        Assert.Equal("No RCON password has been saved for this server.", noPassword.Message);
        // Neither refusal writes anything to the audit log.
        Assert.Empty(rig.Audit(server));
    }

    [Fact]
    public async Task A_command_to_a_stopped_server_is_audited_as_failed_and_a_due_ban_stays_active_with_its_error()
    {
        using var rig = new PlayerRig();
        var server = await rig.AddServerAsync("counter-strike-source", "srcds.exe", "source");
        await rig.EnableRconAsync(server, "rcon-secret");

        // The server was never started, so the broadcast cannot connect; unlike the refusals
        // above, this failure is audited together with its error.
        await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Host.PlayerRcon.ExecuteCommandAsync(server, "say hi", "test", "Broadcast"));
        var failed = rig.Audit(server).Single();
        Assert.False(failed.Success);
        Assert.Contains("Could not connect", failed.Details);

        // A due ban on the stopped server cannot be lifted: the attempt is counted, the error is
        // kept and the entry stays active under the same id.
        var due = rig.Host.PlayerRcon.ScheduleTemporaryBan(server, new RconPlayer { Name = "Eve", Identifier = "STEAM_1:0:1" }, TimeSpan.FromMilliseconds(10), null, "test");
        rig.Host.PlayerRcon.Start();
        await UntilAsync(() => rig.Host.PlayerRcon.ReadTemporaryBans(server.Id).Single().ReleaseAttempts == 1, 30);
        var kept = rig.Host.PlayerRcon.ReadTemporaryBans(server.Id).Single();
        Assert.True(kept.IsActive);
        Assert.Contains("Could not connect", kept.LastError);
        Assert.Equal(due.Id, kept.Id);
    }

    [Fact]
    public void Player_values_cannot_break_out_of_a_command_template()
    {
        using var rig = new PlayerRig();
        // The name carries a quote, a semicolon and a newline, and the reason below carries a CR
        // LF pair.
        var player = new RconPlayer { Name = "Eve\"; quit\nsay pwned", Identifier = "" };

        var command = rig.Host.PlayerRcon.BuildPlayerCommand("kick \"{name}\" \"{reason}\"", player, "bye\r\nquit");

        // The quote is escaped with a backslash and every line break becomes a space, so
        // "bye\r\nquit" turns into "bye  quit" with two spaces, and no value can start a second
        // command.
        Assert.Equal("kick \"Eve\\\"; quit say pwned\" \"bye  quit\"", command);
        // A message made only of spaces is refused.
        Assert.Throws<InvalidOperationException>(() => rig.Host.PlayerRcon.BuildMessageCommand("say {message}", "  "));
        // A 400-day duration is refused before any server is contacted.
        Assert.Throws<InvalidOperationException>(() => rig.Host.PlayerRcon.ScheduleTemporaryBan(new ServerInstance(), player, TimeSpan.FromDays(400), null, "test"));
    }
}
