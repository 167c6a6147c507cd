/*
 * Drives GameToolsForm through its own buttons, one test per game tab, then checks the files,
 * stored settings and server replies that each button produced. OnUi runs each test body on the UI
 * thread with a fresh PlayerRig, whose Host and Repository the tests read. StandIn starts a
 * StandInGameServer on a server's configured ports when a tab needs a live server. RunAsync is the
 * shared path: it selects the button's tab, answers any confirmation dialog, clicks, waits for the
 * log entry and returns the text that follows the button name. Field finds a text box by the
 * caption of its label.
 */
using System.Text.Json.Nodes;
using System.Windows.Forms;
using ValnoVik.Forms;
using ValnoVik.Models;
using ValnoVik.Services.GameTools;

namespace ValnoVik.Tests;

/// <summary>
/// Game Tools, one job per game tab, run from the form's own buttons: each reads or writes the
/// game's files and, where the tab talks to the server, talks to the game server stand-in or the
/// web stand-in. Dune's tab runs cmd.exe and PowerShell only (Windows) and is not run here.
/// </summary>
[Collection("AppHost")]
public class GameToolsTests
{
    /// <summary>Clicks a tool button (answering OK to its confirmation) and returns what it logged.</summary>
    private static async Task<string> RunAsync(Form form, string button, int seconds = 30)
    {
        var target = Find<Button>(form, b => b.Text == button);
        // Walks up from the button through its parents and selects every TabPage on the way, so
        // the button's tab is showing even when tabs are nested.
        for (Control? c = target; c != null; c = c.Parent)
            if (c is TabPage page) ((TabControl)page.Parent!).SelectedTab = page;
        // The log is the read-only, multiline, fill-docked text box. Its current length marks
        // where this click's output starts, so earlier entries are ignored.
        var log = Find<TextBox>(form, t => t.Multiline && t.ReadOnly && t.Dock == DockStyle.Fill);
        var start = log.TextLength;
        // The timer checks every 50 ms for a modal form and closes it with OK. Without it, a
        // confirmation dialog opened by the click would wait for an answer and the test would
        // never go on.
        var confirm = new System.Windows.Forms.Timer { Interval = 50 };
        confirm.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
            if (dialog != null) dialog.DialogResult = DialogResult.OK;
        };
        confirm.Start();
        try
        {
            target.PerformClick();
            // The run counts as finished only when the log shows "] " followed by the button text
            // and the button is enabled again. The seconds argument sets how long the wait lasts.
            await UntilAsync(() => log.Text.Substring(start).Contains("] " + button) && target.Enabled, seconds);
        }
        finally
        {
            // Disposing the timer in finally stops it from answering dialogs even when the wait
            // fails.
            confirm.Dispose();
        }
        var entry = log.Text.Substring(start);
        // Returns the text after "] " and the button text, trimmed. For example, an entry ending
        // in "] Detect: MetaMod" gives ": MetaMod", which is why the assertions expect a leading
        // colon on success.
        return entry.Substring(entry.IndexOf("] " + button, StringComparison.Ordinal) + 2 + button.Length).Trim();
    }

    /// <summary>
    /// Finds the label with exactly this caption and returns the first TextBox among its parent's
    /// controls. This assumes the label and its box share a parent.
    /// </summary>
    private static TextBox Field(Form form, string label) =>
        (TextBox)Find<Label>(form, l => l.Text == label).Parent!.Controls.Cast<Control>().First(c => c is TextBox);

    /// <summary>
    /// Adds the server's gamePort and queryPort to the caller's environment map, changing that map,
    /// and passes it with the install path and arguments. A server without both port entries makes
    /// the indexer throw KeyNotFoundException.
    /// </summary>
    private static StandInGameServer StandIn(ServerInstance server, string flavor, IDictionary<string, string> env, params string[] arguments)
    {
        env["GAMESERVER_PORT"] = server.Ports["gamePort"].ToString();
        env["GAMESERVER_QUERY_PORT"] = server.Ports["queryPort"].ToString();
        return new StandInGameServer(flavor, server.InstallPath, env, arguments);
    }

    /// <summary>
    /// The rig is created and disposed inside the UI-thread callback, so the test body and the
    /// controls it creates run on that thread. The rig is disposed when the body ends, even if it
    /// fails.
    /// </summary>
    private static Task OnUi(Func<PlayerRig, Task> body) => PlayerRig.OnUiThreadAsync(async () =>
    {
        using var rig = new PlayerRig();
        await body(rig);
    });

    [Fact]
    public Task Minecraft_lists_are_merged_across_java_servers_and_rcon_is_enabled_in_server_properties() => OnUi(async rig =>
    {
        // Two servers of different Java flavors each start with a different whitelisted player.
        // After the sync, both names must appear in both files.
        var first = await rig.AddServerAsync("minecraft-paper", "java.exe", "wrapper");
        var second = await rig.AddServerAsync("minecraft-java", "java.exe", "wrapper");
        File.WriteAllText(Path.Combine(first.InstallPath, "whitelist.json"), "[{\"uuid\":\"8667ba71-b85a-4004-af54-457a9734eed7\",\"name\":\"Steve\"}]");
        File.WriteAllText(Path.Combine(second.InstallPath, "whitelist.json"), "[{\"uuid\":\"6ab43178-89fd-4905-97f6-0f67d9d76fd9\",\"name\":\"Alex\"}]");
        await rig.EnableRconAsync(first, "rcon-secret");
        using var form = new GameToolsForm(rig.Host, first);
        form.Show();

        // The log only has to report a count of servers written. The merged content is checked
        // after both buttons have run.
        Assert.Contains(" servers written; ", await RunAsync(form, "Sync lists across Java servers"));
        // The port is typed before the click because the RCON button takes it from this field. The
        // final assertion shows that the port is also stored on the saved server's Rcon.Port,
        // beside the saved password written into server.properties.
        Field(form, "RCON port").Text = "25590";
        await RunAsync(form, "Enable RCON in server.properties (uses saved RCON password)");

        foreach (var server in new[] { first, second })
        {
            var names = JsonNode.Parse(File.ReadAllText(Path.Combine(server.InstallPath, "whitelist.json")))!.AsArray().Select(n => n!["name"]!.GetValue<string>());
            Assert.Contains("Alex", names);
            Assert.Contains("Steve", names);
        }
        var properties = File.ReadAllText(Path.Combine(first.InstallPath, "server.properties"));
        Assert.Contains("enable-rcon=true", properties);
        Assert.Contains("rcon.port=25590", properties);
        Assert.Contains("rcon.password=rcon-secret", properties);
        Assert.Equal(25590, rig.Host.Repository.GetServer(first.Id)!.Rcon.Port);
    });

    [Fact]
    public Task Bedrock_bans_are_saved_and_taken_out_of_the_allowlist() => OnUi(async rig =>
    {
        var server = await rig.AddServerAsync("minecraft-bedrock", "bedrock_server.exe", "bedrock");
        File.WriteAllText(Path.Combine(server.InstallPath, "allowlist.json"), "[{\"ignoresPlayerLimit\":false,\"name\":\"Griefer\"},{\"ignoresPlayerLimit\":false,\"name\":\"Steve\"}]");
        using var form = new GameToolsForm(rig.Host, server);
        form.Show();

        // The entered text has a blank line and surrounding spaces. Saving trims entries and drops
        // empty ones, leaving exactly two bans. A banned name that is also in allowlist.json is
        // removed from it, and the other entry stays.
        Find<TextBox>(form, t => t.Multiline && !t.ReadOnly).Text = "Griefer\r\n\r\n 2535400000000009 ";
        await RunAsync(form, "Save Banned gamertags or XUIDs");

        Assert.Equal(new[] { "Griefer", "2535400000000009" }, MinecraftTools.GetBedrockBans(rig.Host.Repository.GetServer(server.Id)!));
        var allowed = JsonNode.Parse(File.ReadAllText(Path.Combine(server.InstallPath, "allowlist.json")))!.AsArray();
        Assert.Equal("Steve", allowed.Single()!["name"]!.GetValue<string>());
    });

    [Fact]
    public Task Ark_settings_are_written_to_the_ini_and_players_are_listed_over_rcon() => OnUi(async rig =>
    {
        var server = await rig.AddServerAsync("ark-survival-evolved", "ShooterGameServer", "ark");
        Directory.CreateDirectory(ArkTools.ConfigFolder(server));
        File.WriteAllText(ArkTools.GameUserSettingsPath(server), "[ServerSettings]\nDifficultyOffset=0.5\n\n[SessionSettings]\nSessionName=Old\n");
        await rig.EnableRconAsync(server, "admin-secret");
        // The launch argument carries the RCON port and admin password in query-string form, and
        // GAMESERVER_PLAYERS supplies one player as name and id.
        using var standIn = StandIn(server, "ark", new Dictionary<string, string> { ["GAMESERVER_PLAYERS"] = "Rex:76561198000000077" },
            $"TheIsland?listen?RCONPort={server.Rcon.Port}?ServerAdminPassword=admin-secret");
        using var form = new GameToolsForm(rig.Host, server);
        form.Show();

        // The settings grid is the one placed in a FlowLayoutPanel on the GameUserSettings tab.
        // One existing key is changed, and one key not yet in the file is filled in.
        var grid = Find<DataGridView>(form, g => g.Parent is FlowLayoutPanel && ((TabPage)g.Parent.Parent!).Text == "GameUserSettings");
        grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "DifficultyOffset").Cells[1].Value = "1.0";
        grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "XPMultiplier").Cells[1].Value = "2";
        // Both edits count as written, and the log says a .obli-bak copy was kept. The untouched
        // SessionSettings value must stay in the file.
        Assert.Equal(": 2 values written (a .obli-bak copy was kept).", await RunAsync(form, "Save to file"));
        var players = await RunAsync(form, "List players");

        var ini = File.ReadAllText(ArkTools.GameUserSettingsPath(server));
        Assert.Contains("DifficultyOffset=1.0", ini);
        Assert.Contains("XPMultiplier=2", ini);
        Assert.Contains("SessionName=Old", ini);
        // The player list numbers entries from 0 and joins the name and the id with a comma.
        Assert.Contains("0. Rex, 76561198000000077", players);
    });

    [Fact]
    public Task Rust_wipe_schedule_and_map() => OnUi(async rig =>
    {
        var server = await rig.AddServerAsync("rust", "RustDedicated", "rust");
        using var form = new GameToolsForm(rig.Host, server);
        form.Show();

        // The text box captions are the only way to find these fields, so changing a caption
        // breaks the lookup.
        Field(form, "Cadence (Off/ForcedMonthly/Weekly/Biweekly)").Text = "Weekly";
        Field(form, "Day (weekly/biweekly)").Text = "Monday";
        await RunAsync(form, "Save settings");
        var next = await RunAsync(form, "Show next wipe");
        Field(form, "Seed").Text = "12345";
        Field(form, "Size").Text = "4000";
        await RunAsync(form, "Save seed/size");

        var saved = rig.Host.Repository.GetServer(server.Id)!;
        Assert.Equal("Weekly", saved.Settings["Rust.WipeCadence"]);
        // The logged text is ": <date> (local)". The colon, the space and the " (local)" suffix
        // are stripped so DateTime.Parse can read the date, and its weekday must be Monday or
        // Thursday.
        Assert.Contains(DateTime.Parse(next.TrimStart(':', ' ').Replace(" (local)", "")).DayOfWeek, new[] { DayOfWeek.Monday, DayOfWeek.Thursday });
        // The seed and size are stored under worldSeed and worldSize, while the cadence uses the
        // Rust.WipeCadence key.
        Assert.Equal(("12345", "4000"), (saved.Settings["worldSeed"], saved.Settings["worldSize"]));

        Field(form, "Cadence (Off/ForcedMonthly/Weekly/Biweekly)").Text = "Off";
        await RunAsync(form, "Save settings");
        // With the cadence set to Off, the next-wipe button reports only ": Off".
        Assert.Equal(": Off", await RunAsync(form, "Show next wipe"));
    });

    [Fact]
    public void A_biweekly_rust_wipe_falls_two_weeks_after_the_forced_wipe()
    {
        var forced = RustTools.ForcedWipeUtc(2026, 1);
        // Take the forced wipe of the first month as day D. Asking one hour after it for a
        // biweekly wipe on Thursday at 14:00 UTC must give D plus 14 days at 14:00, so the
        // biweekly count starts at the forced wipe.
        var next = RustTools.NextWipeUtc(RustWipeCadence.Biweekly, forced.AddHours(1), DayOfWeek.Thursday, new TimeOnly(14, 0), TimeZoneInfo.Utc);
        Assert.Equal(forced.Date.AddDays(14).AddHours(14), next);
    }

    [Theory]
    [InlineData("Oxide", "oxide")]
    [InlineData("Carbon", "carbon")]
    public Task Rust_mod_framework_is_installed_detected_and_takes_a_umod_plugin(string framework, string folder) => OnUi(async rig =>
    {
        // This server is added with only its game id, with no executable or flavor.
        var server = await rig.AddServerAsync("rust");
        using var form = new GameToolsForm(rig.Host, server);
        form.Show();

        var installed = await RunAsync(form, "Install/Update " + framework);
        var detected = await RunAsync(form, "Detect");
        Field(form, "uMod plugin name (e.g. Kits)").Text = "Kits";
        await RunAsync(form, "Install plugin");

        // The install log begins with the framework name and "extracted", and Detect reports the
        // framework name alone. For both frameworks the plugin lands as a C# file under the
        // framework's plugins folder, using the Oxide.Plugins namespace.
        Assert.StartsWith($": {framework}: extracted ", installed);
        Assert.Equal(": " + framework, detected);
        Assert.Contains("namespace Oxide.Plugins", File.ReadAllText(Path.Combine(server.InstallPath, folder, "plugins", "Kits.cs")));
    });

    [Fact]
    public Task Valheim_lists_are_written_and_thunderstore_mods_are_installed_with_their_dependencies() => OnUi(async rig =>
    {
        // The callback passed to AddServerAsync sets Valheim.SaveDirInInstall to true on the
        // server's settings.
        var server = await rig.AddServerAsync("valheim", "valheim_server", "valheim", s => s.Settings["Valheim.SaveDirInInstall"] = "true");
        using var form = new GameToolsForm(rig.Host, server);
        form.Show();

        // The admin list and mod list editors are told apart only by height, 80 and 140, so
        // changing either height breaks these lookups.
        Find<TextBox>(form, t => t.Multiline && !t.ReadOnly && t.Height == 80).Text = "76561198000000001\r\nnot-an-id\r\nXbox_1234";
        await RunAsync(form, "Save adminlist.txt");
        Find<TextBox>(form, t => t.Multiline && !t.ReadOnly && t.Height == 140).Text = "Azumatt-AzuCraftyBoxes";
        await RunAsync(form, "Save Mods");
        var synced = await RunAsync(form, "Sync mods now");

        // The entry "not-an-id" is dropped, while the numeric id and the third entry are kept in
        // order.
        Assert.Equal(new[] { "76561198000000001", "Xbox_1234" }, ValheimTools.ReadList(server, "adminlist"));
        // Sync logs several lines, and the last one reports two packages: the listed mod plus one
        // dependency, which InstalledMods then lists as well. The package's config file goes under
        // BepInEx/config, and icon.png is not copied into the plugin folder.
        Assert.Equal(": 2 packages installed.", synced.Split('\n').Last().Trim());
        Assert.True(ValheimTools.IsBepInExInstalled(server));
        Assert.Equal(new[] { "Azumatt-AzuCraftyBoxes", "ValheimModding-Jotunn" }, ValheimTools.InstalledMods(server));
        Assert.True(File.Exists(Path.Combine(server.InstallPath, "BepInEx", "config", "Azumatt.AzuCraftyBoxes.cfg")));
        Assert.False(File.Exists(Path.Combine(server.InstallPath, "BepInEx", "plugins", "Azumatt-AzuCraftyBoxes", "icon.png")));
    });

    [Fact]
    public Task Palworld_settings_reach_the_ini_and_the_rest_api_answers() => OnUi(async rig =>
    {
        var server = await rig.AddServerAsync("palworld");
        await rig.EnableRconAsync(server, "admin-secret");
        using var form = new GameToolsForm(rig.Host, server);
        form.Show();

        await RunAsync(form, "Preset: Casual");
        // The Casual preset fills in five overrides. Saving writes them to the ini together with
        // the saved RCON password as AdminPassword and the RCON port as RESTAPIPort, so the REST
        // calls reuse the RCON settings. ExpRate is written with six decimals.
        Assert.Equal(": 5 overrides saved; restart to apply.", await RunAsync(form, "Save + write ini"));
        await rig.StartAsync(server, "Lamball 76561198000000042");
        var players = await RunAsync(form, "Players (REST)");

        var ini = File.ReadAllText(PalworldTools.SettingsPath(server));
        Assert.Contains("ExpRate=2.000000", ini);
        Assert.Contains("AdminPassword=\"admin-secret\"", ini);
        Assert.Contains($"RESTAPIPort={server.Rcon.Port}", ini);
        // The REST player list gives one comma-separated line per player, with the id carrying a
        // steam_ prefix.
        Assert.Contains("Lamball,steam_76561198000000042,Lamball", players);
    });

    [Fact]
    public Task Zomboid_mods_and_sandbox_vars_are_written_and_the_admin_tab_talks_rcon() => OnUi(async rig =>
    {
        var server = await rig.AddServerAsync("project-zomboid", "StartServer64.bat", "zomboid", s => s.Settings["adminPassword"] = "admin-secret");
        Directory.CreateDirectory(ZomboidTools.ConfigFolder(server));
        // The ini starts with PVP set and WorkshopItems and Mods empty, and the sandbox file holds
        // nested Lua-style tables.
        File.WriteAllText(ZomboidTools.IniPath(server), "PVP=true\nWorkshopItems=\nMods=\n");
        File.WriteAllText(ZomboidTools.SandboxPath(server), "SandboxVars = {\n    VERSION = 5,\n    Zombies = 4,\n    ZombieLore = {\n        Speed = 2,\n    },\n}\n");
        await rig.EnableRconAsync(server, "admin-secret");
        using var standIn = StandIn(server, "zomboid", new Dictionary<string, string> { ["GAMESERVER_RCON_PORT"] = server.Rcon.Port.ToString(), ["GAMESERVER_RCON_PASSWORD"] = "admin-secret", ["GAMESERVER_PLAYERS"] = "Kate" });
        using var form = new GameToolsForm(rig.Host, server);
        form.Show();

        var mods = Find<TabPage>(form, p => p.Text == "Mods");
        // The Mods tab's multiline editors are found two levels below its first control, in layout
        // order: the first holds workshop ids and the second holds mod names.
        var editors = mods.Controls[0].Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<TextBox>().Where(t => t.Multiline).ToList();
        editors[0].Text = "2169435993\r\n2392709985";
        editors[1].Text = "BritaWeapons\r\ntsarslib";
        await RunAsync(form, "Write to server ini");
        var grid = Find<DataGridView>(form, g => ((TabPage)g.Parent!.Parent!).Text == "Sandbox");
        // Nested table keys appear in the grid as dotted paths such as ZombieLore.Speed.
        // LuaSandboxVars.Read returns the same dotted key after the save.
        grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "ZombieLore.Speed").Cells[1].Value = "1";
        await RunAsync(form, "Save to file");
        var players = await RunAsync(form, "Players");

        var ini = ZomboidTools.ReadIni(server);
        // Each editor's lines are joined with semicolons into one ini value, and PVP, which was
        // not edited, keeps its value.
        Assert.Equal("2169435993;2392709985", ini["WorkshopItems"]);
        Assert.Equal("BritaWeapons;tsarslib", ini["Mods"]);
        Assert.Equal("true", ini["PVP"]);
        Assert.Equal("1", LuaSandboxVars.Read(File.ReadAllText(ZomboidTools.SandboxPath(server))).First(kv => kv.Key == "ZombieLore.Speed").Value);
        // The player list shows the connected player with a leading hyphen.
        Assert.Contains("-Kate", players);
    });

    [Fact]
    public Task Seven_days_serverconfig_is_edited_and_the_blood_moon_is_checked_over_telnet() => OnUi(async rig =>
    {
        var server = await rig.AddServerAsync("seven-days-to-die");
        await rig.EnableRconAsync(server, "telnet-secret");
        using var form = new GameToolsForm(rig.Host, server);
        form.Show();

        var grid = Find<DataGridView>(form, g => ((TabPage)g.Parent!.Parent!).Text == "serverconfig.xml");
        // The telnet password is kept out of the grid, yet after saving the file holds TelnetPort
        // set to the RCON port and TelnetPassword set to the saved secret, taken from the RCON
        // settings.
        Assert.DoesNotContain(grid.Rows.Cast<DataGridViewRow>(), r => (string?)r.Cells[0].Value == "TelnetPassword");
        grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "ServerName").Cells[1].Value = "Horde Night";
        await RunAsync(form, "Save to file");
        await rig.StartAsync(server);
        var check = await RunAsync(form, "Check now");

        var config = File.ReadAllText(SevenDaysTools.ConfigPath(server));
        Assert.Contains("<property name=\"ServerName\" value=\"Horde Night\"", config);
        Assert.Contains($"<property name=\"TelnetPort\" value=\"{server.Rcon.Port}\"", config);
        Assert.Contains("<property name=\"TelnetPassword\" value=\"telnet-secret\"", config);
        // The check must report day 1 at some minute past 08:00 and a blood moon six days away.
        Assert.Matches(@"^: Day 1 08:\d\d; next blood moon in 6 day\(s\)\.$", check);
    });

    [Fact]
    public Task Satisfactory_is_claimed_then_queried_saved_and_its_saves_listed_over_the_https_api() => OnUi(async rig =>
    {
        var server = await rig.AddServerAsync("satisfactory", "FactoryServer", "satisfactory");
        using var standIn = StandIn(server, "satisfactory", new Dictionary<string, string> { ["GAMESERVER_PLAYERS"] = "Pioneer" });
        // StandInGameServer prints a line naming its certificate's SHA-256 fingerprint. The text
        // after "SHA-256 ", with the trailing ")" removed, is the value to trust.
        var fingerprint = standIn.WaitForLine("certificate SHA-256 ").Split(new[] { "SHA-256 " }, StringSplitOptions.None)[1].TrimEnd(')');
        server.Rcon.Host = "localhost";
        // The HTTPS API listens on the game port, so the RCON host and port are pointed at it
        // before EnableRconAsync saves them.
        server.Rcon.Port = server.Ports["gamePort"];
        await rig.EnableRconAsync(server, "pioneer-secret");
        using var form = new GameToolsForm(rig.Host, server);
        form.Show();

        Field(form, "Trusted certificate SHA-256").Text = fingerprint;
        // Trusting a fingerprint binds it to host and port.
        Assert.Equal($": trusted for localhost:{server.Ports["gamePort"]}.", await RunAsync(form, "Trust certificate"));

        Field(form, "Admin password (claim)").Text = "pioneer-secret";
        Assert.Equal(": claimed. Save the same password in Player & RCON.", await RunAsync(form, "Claim server"));
        var state = await RunAsync(form, "State");
        await RunAsync(form, "Save now");
        var saves = await RunAsync(form, "List saves");

        // The state JSON reports one connected player, matching the single name in
        // GAMESERVER_PLAYERS.
        Assert.Contains("\"numConnectedPlayers\": 1", state);
        Assert.Contains("Stub Session | elsatia_", saves);
        var again = await RunAsync(form, "Claim server");
        // The first claim succeeds, and a second one fails with a 403 status. A failure entry
        // begins with "failed:" and has no leading colon, unlike a success.
        Assert.StartsWith("failed: Response status code", again);
        Assert.Contains("403", again);
    });

    [Fact]
    public Task Source_gslt_check_addons_map_cycle_and_status() => OnUi(async rig =>
    {
        var server = await rig.AddServerAsync("counter-strike-source", "srcds", "source");
        await rig.EnableRconAsync(server, "rcon-secret");
        using var standIn = StandIn(server, "source", new Dictionary<string, string> { ["GAMESERVER_RCON_PASSWORD"] = "rcon-secret", ["GAMESERVER_PLAYERS"] = "Gordon" });
        using var form = new GameToolsForm(rig.Host, server);
        form.Show();

        Field(form, "GSLT").Text = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA";
        Field(form, "Steam Web API key (optional)").Text = "0123456789ABCDEF0123456789ABCDEF";
        await RunAsync(form, "Save");
        // Check token reads the field's current text. After the field changes without a save, the
        // second token is reported as banned while the stored SteamAccountToken stays the first
        // one.
        var valid = await RunAsync(form, "Check token");
        Field(form, "GSLT").Text = "BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBB";
        var banned = await RunAsync(form, "Check token");
        var metamod = await RunAsync(form, "Install/Update MetaMod");
        await RunAsync(form, "Install/Update SourceMod");
        var detected = await RunAsync(form, "Detect");
        // The map cycle editor is found by its height of 200. The line containing a space and a
        // semicolon is dropped, leaving two maps in order.
        Find<TextBox>(form, t => t.Multiline && !t.ReadOnly && t.Height == 200).Text = "de_dust2\r\ncs_office\r\nbad map;quit";
        await RunAsync(form, "Save Map cycle");
        var status = await RunAsync(form, "Status (RCON)");

        Assert.Equal(": Token is valid.", valid);
        Assert.Equal(": Token is BANNED.", banned);
        Assert.Equal("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA", GameToolSupport.Setting(rig.Host.Repository.GetServer(server.Id)!, "SteamAccountToken"));
        // The MetaMod install log names the archive, its file count and a sha256 value.
        Assert.StartsWith(": mmsource-1.12.0-git1210-windows.zip (2 files, sha256 ", metamod);
        Assert.Equal(": MetaMod, SourceMod", detected);
        Assert.Equal(new[] { "de_dust2", "cs_office" }, SourceGameTools.ReadMapcycle(server));
        Assert.Contains("\"Gordon\"", status);
    });
}
