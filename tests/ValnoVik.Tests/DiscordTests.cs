using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Discord;
using Discord.Rest;
using Discord.WebSocket;
using ValnoVik.Forms;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Tests;

/// <summary>
/// The Discord bot on the Discord.Net stand-in (stubs/Discord: a registered bot, a guild, users
/// that run commands), the webhook alerts and status posts against the web stand-in on
/// https://discord.com (its /__records lists each post). Hosts are built behind the licence
/// checks; the settings files the tests write are removed again.
/// </summary>
[Collection("AppHost")]
public class DiscordTests
{
    /// <summary>
    /// The one guild the bot is pinned to, plus fixed role ids used as the view role, the control
    /// role and a per-server role.
    /// </summary>
    private const ulong Guild = 700000000000000001;
    private const ulong ViewRole = 700000000000000011;
    private const ulong ControlRole = 700000000000000012;
    private const ulong AlphaRole = 700000000000000013;
    /// <summary>
    /// One HttpClient shared by every test for the control and records endpoints.
    /// </summary>
    private static readonly HttpClient Stand = new();

    // ------------------------------------------------------------------ policy rules

    [Fact]
    public void PolicyAnswersOnlyThePinnedGuildAndHonoursTheCommandSwitches()
    {
        // Kick/ban and /mods are switched off, so the first checks cover refusals.
        var settings = new DiscordBotSettings { GuildId = Guild.ToString(), AllowKickBan = false, AllowModsCommand = false };

        // Wrong guild, no guild (a DM), and settings with no pinned guild are all refused.
        Assert.Equal("This bot only answers in its own Discord server.", DiscordPermissionPolicy.Check(settings, Guild + 1, true, [], "status", null));
        Assert.NotNull(DiscordPermissionPolicy.Check(settings, null, true, [], "status", null));
        Assert.NotNull(DiscordPermissionPolicy.Check(new DiscordBotSettings(), null, true, [], "status", null));
        // Switched-off commands are refused to administrators too.
        Assert.Equal("/kick and /ban are turned off in the bot settings.", DiscordPermissionPolicy.Check(settings, Guild, true, [], "BAN", null));
        Assert.Equal("/mods is turned off in the bot settings.", DiscordPermissionPolicy.Check(settings, Guild, true, [], "mods", null));

        settings.AllowKickBan = settings.AllowModsCommand = true;
        // With the switches on, an administrator may ban on a server id that has no role entry.
        Assert.Null(DiscordPermissionPolicy.Check(settings, Guild, true, [], "ban", "any"));
        // A non-administrator with no roles may run /mods, so /mods counts as a view command.
        Assert.Null(DiscordPermissionPolicy.Check(settings, Guild, false, [], "mods", null));
    }

    [Fact]
    public void PolicyRoleTiersAndPerCommandRoles()
    {
        var settings = new DiscordBotSettings { GuildId = Guild.ToString() };
        // Asks as a non-administrator in the pinned guild holding the given roles, with no server
        // named.
        string? Check(string command, params ulong[] roles) => DiscordPermissionPolicy.Check(settings, Guild, false, [.. roles], command, null);

        // No view roles: everyone may view; no control roles: only administrators control.
        Assert.Null(Check("status"));
        // Holding only a view role does not allow /start while no control roles are set.
        Assert.Equal("You don't have a role that may use /start.", Check("start", ViewRole));
        Assert.Null(DiscordPermissionPolicy.Check(settings, Guild, true, [], "start", null));
        // Unknown commands count as control.
        Assert.NotNull(Check("wipe"));

        // Once view roles exist, a user without any role may not view. A control role also allows
        // viewing.
        settings.ViewRoleIds = [ViewRole.ToString()];
        // The padded entry still matches ControlRole, so entries are trimmed before they are
        // compared; the other two entries give no access.
        settings.ControlRoleIds = [" " + ControlRole, "not-a-role", "0"];
        Assert.NotNull(Check("players"));
        Assert.Null(Check("players", ViewRole));
        Assert.Null(Check("players", ControlRole));
        Assert.Null(Check("restart", ControlRole));
        Assert.NotNull(Check("restart", ViewRole));

        // A command's own roles replace its tier, both ways.
        settings.CommandRoleIds = new() { ["RESTART"] = [ViewRole.ToString()], ["status"] = [AlphaRole.ToString()] };
        Assert.Null(Check("restart", ViewRole));
        // The control role no longer allows /restart because the command's own list replaced the
        // tier; /stop, with no list, keeps the control tier.
        Assert.NotNull(Check("restart", ControlRole));
        Assert.NotNull(Check("status", ViewRole));
        Assert.Null(Check("status", AlphaRole));
        Assert.Null(Check("stop", ControlRole));
    }

    [Fact]
    public void PolicyServerRolesHideAServerFromOtherRoles()
    {
        var settings = new DiscordBotSettings { GuildId = Guild.ToString(), ControlRoleIds = [ControlRole.ToString()] };
        // Only holders of AlphaRole may see "alpha-id"; servers without an entry stay visible to
        // everyone.
        settings.ServerRoleIds = new(StringComparer.OrdinalIgnoreCase) { ["alpha-id"] = [AlphaRole.ToString()] };

        Assert.True(DiscordPermissionPolicy.CanSeeServer(settings, false, [], "bravo-id"));
        // The server id is matched without case, and a control role does not grant sight of a
        // restricted server; only administrators see everything.
        Assert.False(DiscordPermissionPolicy.CanSeeServer(settings, false, [ControlRole], "ALPHA-ID"));
        Assert.True(DiscordPermissionPolicy.CanSeeServer(settings, false, [AlphaRole], "alpha-id"));
        Assert.True(DiscordPermissionPolicy.CanSeeServer(settings, true, [], "alpha-id"));

        Assert.Equal("You don't have access to that server.", DiscordPermissionPolicy.Check(settings, Guild, false, [ControlRole], "start", "alpha-id"));
        // The server role adds no command: the tier still applies.
        Assert.NotNull(DiscordPermissionPolicy.Check(settings, Guild, false, [AlphaRole], "start", "alpha-id"));
        // /start on alpha-id needs both roles: AlphaRole to see it and ControlRole for the tier.
        Assert.Null(DiscordPermissionPolicy.Check(settings, Guild, false, [AlphaRole, ControlRole], "start", "alpha-id"));
        Assert.Null(DiscordPermissionPolicy.Check(settings, Guild, false, [ControlRole], "start", "bravo-id"));
    }

    // ------------------------------------------------------------------ bot

    [Fact]
    public void BotSettingsAreSavedAndTheTokenIsChecked()
    {
        // A fresh token per test keeps bot registrations from different tests apart.
        var token = NewToken();
        DiscordRestClient.RegisterBot(token, "ValnoBot", new Dictionary<ulong, string> { [Guild] = "Valno Guild" });
        using var host = NewHost();
        try
        {
            OnTestThread(() =>
            {
                using (var form = new DiscordBotForm(host))
                {
                    form.Show();
                    Field<CheckBox>(form, "_enabled").Checked = true;
                    Field<TextBox>(form, "_token").Text = token;
                    Field<TextBox>(form, "_guild").Text = Guild.ToString();
                    // The same role typed twice with a "; " separator is saved as a single entry.
                    Field<TextBox>(form, "_controlRoles").Text = ControlRole + "; " + ControlRole;
                    Field<CheckBox>(form, "_kickBan").Checked = true;

                    // Test connection gives three kinds of result: guild found, token fine but bot
                    // not in that guild, and a token rejected with HTTP 401.
                    Assert.Equal("OK: logged in as ValnoBot; guild \"Valno Guild\" found.", TestConnection(form));
                    Field<TextBox>(form, "_guild").Text = (Guild + 5).ToString();
                    Assert.StartsWith($"Token OK (logged in as ValnoBot), but the bot is not in guild {Guild + 5}.", TestConnection(form));
                    Field<TextBox>(form, "_token").Text = "not-a-registered-token";
                    Assert.StartsWith("Test failed: The server responded with error 401", TestConnection(form));

                    Field<TextBox>(form, "_token").Text = token;
                    Field<TextBox>(form, "_guild").Text = Guild.ToString();
                    // Valid token and guild are put back first, so the saved file holds the
                    // registered token.
                    Find<Button>(form, b => b.Text == "Save").PerformClick();
                    Assert.Equal(DialogResult.OK, form.DialogResult);
                }

                var saved = host.DiscordBot.LoadSettings();
                Assert.True(saved.Enabled && saved.AllowKickBan);
                Assert.Equal(Guild.ToString(), saved.GuildId);
                Assert.Equal([ControlRole.ToString()], saved.ControlRoleIds);
                // The stored file must not contain the token in plain text.
                Assert.DoesNotContain(token, File.ReadAllText(Path.Combine(host.Paths.DataRoot, "discord-bot.json")));

                // Reopened, the form shows a placeholder and tests with the stored token.
                using var reopened = new DiscordBotForm(host);
                reopened.Show();
                Assert.NotEqual(token, Field<TextBox>(reopened, "_token").Text);
                // Testing without typing a token uses the stored one, and it still logs in.
                Assert.StartsWith("OK: logged in as ValnoBot", TestConnection(reopened));
                reopened.Close();
            });
        }
        finally
        {
            // The settings file is removed so later hosts do not start an enabled bot.
            File.Delete(Path.Combine(host.Paths.DataRoot, "discord-bot.json"));
        }
    }

    [Fact]
    public async Task BotRegistersItsCommandsAndRunsThemOnAServer()
    {
        // BotRig fills in the enabled flag, guild, token and rate limit; this test adds the
        // control role and turns kick/ban on.
        using var bot = await BotRig.StartAsync(new DiscordBotSettings
        {
            ControlRoleIds = [ControlRole.ToString()],
            AllowKickBan = true,
        });
        var server = await bot.AddServerAsync("Alpha");
        // A non-administrator guild member, id 11, holding only the control role.
        var op = new SocketGuildUser(bot.Guild, 11, "op", false, ControlRole);

        // All ten commands are registered in this order; /mods is included because it was not
        // switched off here.
        Assert.Equal(["status", "players", "start", "stop", "restart", "backup", "say", "mods", "kick", "ban"],
            bot.Guild.RegisteredCommands.Select(c => c.Name));
        Assert.StartsWith("Connected as ValnoBot in \"Valno Guild\" (10 commands)", bot.Host.DiscordBot.StatusText);

        var status = await bot.RunAsync(op, "status");
        // /status is deferred and answered in a followup embed; the red circle marks Alpha as not
        // running.
        Assert.True(status.Deferred);
        Assert.Contains(status.Followups[0].Embed!.Fields, f => f.Name == "🔴 Alpha");

        // The server option "alpha" finds the server by name regardless of case.
        var start = await bot.RunAsync(op, "start", ("server", "alpha"));
        Assert.Equal("▶️ **Alpha** started.", start.Followups[0].Content);
        Assert.True(bot.Host.Processes.IsRunning(server.Id));

        // This console line makes the game-server script report a join; the test waits until
        // PlayerTools lists one player online.
        await bot.Host.Processes.SendCommandAsync(server.Id, "stub-join Gordon");
        await UntilAsync(() => bot.Host.PlayerTools.GetOnline(server.Id).Count == 1);
        // The player autocomplete uses the server option given by name and matches "gor" to Gordon
        // regardless of case.
        var names = await bot.Client.ReceiveAutocompleteAsync(op, "kick", "player", "gor", new Dictionary<string, object> { ["server"] = "Alpha" });
        await UntilAsync(() => names.Suggestions != null);
        Assert.Equal("Gordon", names.Suggestions!.Single().Name);
        var players = await bot.RunAsync(op, "players");
        Assert.StartsWith("Gordon (", players.Followups[0].Embed!.Fields.Single(f => f.Name == "Alpha").Value);

        // The server is given by id here; the two-line message is sent as one line with a space
        // and shows up in the console tail.
        var say = await bot.RunAsync(op, "say", ("server", server.Id), ("message", "hello\nthere"));
        Assert.Equal("📢 Broadcast sent to **Alpha**: hello there", say.Followups[0].Content);
        await UntilAsync(() => ConsoleTail(bot, server).Any(l => l.Contains("hello there")));

        var mods = await bot.RunAsync(op, "mods", ("server", "Alpha"));
        Assert.Equal("Mods & plugins", mods.Followups[0].Embed!.Title);
        Assert.Contains("No managed mods.", mods.Followups[0].Embed!.Fields.Single().Value);

        // The reply quotes the backup location in backticks.
        var backup = await bot.RunAsync(op, "backup", ("server", "Alpha"));
        Assert.StartsWith("💾 Backup of **Alpha** created: `", backup.Followups[0].Content);

        // The kick must empty the online list before the ban runs.
        var kick = await bot.RunAsync(op, "kick", ("server", "Alpha"), ("player", "Gordon"), ("reason", "afk"));
        Assert.Equal("👢 Kicked **Gordon** on **Alpha**.", kick.Followups[0].Content);
        await UntilAsync(() => bot.Host.PlayerTools.GetOnline(server.Id).Count == 0);
        var ban = await bot.RunAsync(op, "ban", ("server", "Alpha"), ("player", "Gordon"));
        Assert.Equal("🔨 Banned **Gordon** on **Alpha**.", ban.Followups[0].Content);

        // Restart asks first; the button only answers its own user.
        var restart = await bot.RunAsync(op, "restart", ("server", "Alpha"));
        // The confirmation is private to the caller and carries the 60-second expiry text.
        Assert.True(restart.Response!.Ephemeral);
        Assert.Equal("Really **restart** **Alpha**? (expires in 60 seconds)", restart.Response.Content);
        var confirm = restart.Response.Components!.Buttons[0];
        Assert.Equal(("Yes, restart Alpha", ButtonStyle.Danger), (confirm.Label, confirm.Style));
        // A second member with the same control role presses the button and is turned away.
        var stranger = await bot.Client.ReceiveButtonPressAsync(new SocketGuildUser(bot.Guild, 12, "other", false, ControlRole), confirm.CustomId);
        await UntilAsync(() => stranger.HasResponded);
        Assert.Equal("Only the person who ran the command can confirm it.", stranger.Response!.Content);
        // Up to 60 seconds are allowed because a restart first updates through SteamCMD and then
        // starts the process again.
        var pressed = await bot.Client.ReceiveButtonPressAsync(op, confirm.CustomId);
        await UntilAsync(() => pressed.Followups.Count == 1, 60);
        Assert.Equal("Confirmed: restart Alpha...", pressed.UpdatedMessage!.Content);
        Assert.Equal("🔄 **Alpha** restarted by op.", pressed.Followups[0].Content);
        Assert.True(bot.Host.Processes.IsRunning(server.Id));
        // A second press of the same button is refused, so each confirmation works once.
        var again = await bot.Client.ReceiveButtonPressAsync(op, confirm.CustomId);
        await UntilAsync(() => again.HasResponded);
        Assert.Equal("This confirmation has expired. Run the command again.", again.Response!.Content);

        var stop = await bot.RunAsync(op, "stop", ("server", "Alpha"));
        // Buttons[1] cancels and the server keeps running; the second /stop confirms with
        // Buttons[0].
        var cancel = await bot.Client.ReceiveButtonPressAsync(op, stop.Response!.Components!.Buttons[1].CustomId);
        await UntilAsync(() => cancel.HasResponded);
        Assert.Equal("Cancelled.", cancel.UpdatedMessage!.Content);
        Assert.True(bot.Host.Processes.IsRunning(server.Id));
        stop = await bot.RunAsync(op, "stop", ("server", "Alpha"));
        var stopped = await bot.Client.ReceiveButtonPressAsync(op, stop.Response!.Components!.Buttons[0].CustomId);
        await UntilAsync(() => stopped.Followups.Count == 1, 60);
        Assert.Equal("⏹️ **Alpha** stopped by op.", stopped.Followups[0].Content);
        Assert.False(bot.Host.Processes.IsRunning(server.Id));

        // Every bot command leaves a "Discord Bot" event on the server naming the user, the
        // command and the outcome.
        var audit = bot.Host.Events.ReadRecent(200, server.Id).Where(e => e.Type == "Discord Bot").Select(e => e.Message).ToList();
        Assert.Contains("op ran /stop: ok (confirmed)", audit);
        Assert.Contains("op ran /kick: ok", audit);
    }

    [Fact]
    public async Task BotRefusesUsersWithoutTheRoleAndSuggestsOnlyVisibleServers()
    {
        // View and control roles are set and /mods is off.
        using var bot = await BotRig.StartAsync(new DiscordBotSettings
        {
            ControlRoleIds = [ControlRole.ToString()],
            ViewRoleIds = [ViewRole.ToString()],
            AllowModsCommand = false,
        });
        // Names carry a tag of this run, so servers that other tests left do not match.
        var tag = Guid.NewGuid().ToString("N").Substring(0, 6);
        // Without an executable these servers never run; only visibility and permissions are
        // tested.
        var alpha = await bot.AddServerAsync("Alpha " + tag, withExecutable: false);
        var bravo = await bot.AddServerAsync("Bravo " + tag, withExecutable: false);
        await bot.AddServerAsync("Charlie " + tag, withExecutable: false);
        var settings = bot.Host.DiscordBot.LoadSettings();
        // Alpha is limited to AlphaRole. The settings are saved through SaveAndReconnectAsync so
        // the bot picks them up on a new connection.
        settings.ServerRoleIds[alpha.Id] = [AlphaRole.ToString()];
        await bot.SaveAndReconnectAsync(settings);
        var viewer = new SocketGuildUser(bot.Guild, 21, "viewer", false, ViewRole);

        // A switched-off command is not registered at all.
        Assert.DoesNotContain("mods", bot.Guild.RegisteredCommands.Select(c => c.Name));
        // The refusal is private, the server stays stopped, and the denial is recorded in the
        // server's events.
        var refused = await bot.RunAsync(viewer, "start", ("server", bravo.Id));
        Assert.Equal("You don't have a role that may use /start.", refused.Response!.Content);
        Assert.True(refused.Response.Ephemeral);
        Assert.False(bot.Host.Processes.IsRunning(bravo.Id));
        var hidden = await bot.RunAsync(viewer, "status", ("server", alpha.Id));
        Assert.Equal("You don't have access to that server.", hidden.Response!.Content);
        // A plain SocketUser, not a guild member, counts as a DM and is refused.
        var dm = await bot.RunAsync(new SocketUser(22, "dm"), "status");
        Assert.Equal("Use the bot inside its server, not in DMs.", dm.Response!.Content);
        Assert.Contains(bot.Host.Events.ReadRecent(200, bravo.Id), e => e.Message == "viewer ran /start: denied: You don't have a role that may use /start.");

        // The viewer's suggestions leave out Alpha, and the names come sorted.
        Assert.Equal(["Bravo " + tag, "Charlie " + tag], (await bot.SuggestAsync(viewer, "status", tag)).Select(s => s.Name));
        var alphaMember = new SocketGuildUser(bot.Guild, 23, "alpha", false, ViewRole, AlphaRole);
        Assert.Equal(["Alpha " + tag, "Bravo " + tag, "Charlie " + tag], (await bot.SuggestAsync(alphaMember, "players", tag)).Select(s => s.Name));
        // The match is on any part of the name, without case: "LIE tag" fits only "Charlie tag".
        Assert.Equal(["Charlie " + tag], (await bot.SuggestAsync(viewer, "status", "LIE " + tag)).Select(s => s.Name));
        // A suggestion's Name is the server name and its Value the server id; an administrator
        // sees Alpha.
        Assert.Equal(alpha.Id, (await bot.SuggestAsync(new SocketGuildUser(bot.Guild, 24, "admin", true), "status", "alpha " + tag)).Single().Value);
        // Commands the user may not run suggest nothing.
        Assert.Empty(await bot.SuggestAsync(viewer, "start", tag));
    }

    // ------------------------------------------------------------------ webhooks

    [Fact]
    public async Task EventAlertsReachTheWebhookOnceAndTheTestMessageIsSent()
    {
        // A fresh webhook id, so the records can be filtered down to this test's posts.
        var (webhookId, url) = NewWebhook();
        using var host = NewHost();
        var server = await AddServerAsync(host, "Delta");
        // The alert settings are restored in finally whatever happens in between.
        var original = host.Alerts.GetSettings();
        try
        {
            // The first post is answered 429 and sent again after retry_after.
            await ControlAsync("{\"discord429\": 1, \"retryAfter\": 0.2}");
            OnTestThread(() =>
            {
                using var form = new DiscordEventAlertsForm(host);
                form.Show();
                Field<CheckBox>(form, "_enabled").Checked = true;
                Field<TextBox>(form, "_primary").Text = url;
                // Every event kind is switched off except start/stop.
                foreach (var name in new[] { "_crash", "_unexpected", "_restart", "_taskRun", "_taskFail", "_update", "_wipe", "_players" })
                    Field<CheckBox>(form, name).Checked = false;
                Field<CheckBox>(form, "_startStop").Checked = true;

                Find<Button>(form, b => b.Text == "Save + Send test").PerformClick();
                var result = Field<Label>(form, "_result");
                // The label reads "Sending test..." until the send finishes.
                PumpUntil(() => result.Text.Length > 0 && result.Text != "Sending test...", () => result.Text);
                // The webhook is masked: the first and last four characters of the id, with the
                // token shown as ****; an id 912345678 would show as 9123...5678.
                Assert.Equal($"OK  discord.com/webhooks/{webhookId.Substring(0, 4)}...{webhookId.Substring(webhookId.Length - 4)}/****  ", result.Text);
                form.Close();
            });

            // Only one record exists, so the attempt answered 429 left none and the retry was sent
            // once.
            var test = Assert.Single(await PostsAsync(webhookId));
            Assert.Equal("Test alert: -", test.GetProperty("embeds")[0].GetProperty("title").GetString());
            Assert.True(host.Alerts.GetSettings().DiscordEventAlertsEnabled);

            // DiscordEvents.Start begins forwarding events; the start goes through
            // Operations.RunAsync like a user action.
            host.DiscordEvents.Start();
            await host.Operations.RunAsync(server, "Start", t => host.Processes.StartAsync(server, t));
            // The same event again and an event kind that is not chosen send nothing more.
            host.Events.Add(server.Id, "Process", "Server started (PID 1).");
            host.Events.Add(server.Id, "Update", "Server update applied.");
            // Two posts are expected, the test message and the start. The three-second wait then
            // shows the repeated event and the Update event were not posted.
            var posts = await PostsAsync(webhookId, 2);
            await Task.Delay(3000);
            Assert.Equal(2, (await PostsAsync(webhookId)).Count);
            var embed = posts[1].GetProperty("embeds").EnumerateArray().Single();
            Assert.Equal("Server started: Delta", embed.GetProperty("title").GetString());
            // The embed fields come in this order, with the event name in the second field.
            Assert.Equal(["Server", "Event", "Host", "Game"], embed.GetProperty("fields").EnumerateArray().Select(f => f.GetProperty("name").GetString()));
            Assert.Equal("Started", embed.GetProperty("fields")[1].GetProperty("value").GetString());
        }
        finally
        {
            // The server is stopped before removal so no process is left running.
            if (host.Processes.IsRunning(server.Id)) StopServer(host, server);
            host.Alerts.SaveSettings(original);
            RemoveServer(host, server);
        }
    }

    [Fact]
    public async Task StatusPostsFollowTheirInterval()
    {
        var (webhookId, url) = NewWebhook();
        using var host = NewHost();
        var server = await AddServerAsync(host, "Echo");
        var original = host.Alerts.GetSettings();
        try
        {
            // Switched on in Alert Settings, at the shortest interval the box takes.
            using (var form = new AlertSettingsForm(host))
            {
                form.Show();
                Field<CheckBox>(form, "_enabled").Checked = true;
                Field<CheckBox>(form, "_discord").Checked = true;
                Field<TextBox>(form, "_discordUrl").Text = url;
                Field<CheckBox>(form, "_discordStatus").Checked = true;
                Field<NumericUpDown>(form, "_discordStatusInterval").Value = 5;
                Find<Button>(form, b => b.Text == "Save").PerformClick();
            }
            var settings = host.Alerts.GetSettings();
            Assert.True(settings.DiscordServerStatusEnabled);
            Assert.Equal(5, settings.DiscordServerStatusIntervalMinutes);
            // TickAsync and _lastSentUtc are private. Reflection runs one tick at once and moves
            // the last-sent time, so the test does not wait out real minutes.
            var tick = typeof(DiscordServerStatusService).GetMethod("TickAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;
            var lastSent = typeof(DiscordServerStatusService).GetField("_lastSentUtc", BindingFlags.Instance | BindingFlags.NonPublic)!;
            Task Tick() => (Task)tick.Invoke(host.DiscordStatus, [])!;

            // The first tick posts at once because nothing has been sent yet.
            await Tick();
            var post = Assert.Single(await PostsAsync(webhookId));
            var embed = post.GetProperty("embeds")[0];
            Assert.Equal("Server status: " + Environment.MachineName, embed.GetProperty("title").GetString());
            var field = embed.GetProperty("fields").EnumerateArray().Single(f => f.GetProperty("name").GetString() == "🔴 Echo");
            // The field value lists game, status, the map from mapName, each port with its
            // protocol, and the mod counts, one per line.
            Assert.Equal($"Game: Team Fortress 2\nStatus: Offline\nMap: ctf_2fort\nPorts: gamePort: {server.Ports["gamePort"]}/UDP\nMods: 0 enabled, 0 installed",
                field.GetProperty("value").GetString());

            // Not again within the five minutes; again after them.
            lastSent.SetValue(host.DiscordStatus, DateTimeOffset.UtcNow.AddMinutes(-4));
            await Tick();
            Assert.Single(await PostsAsync(webhookId));
            // 4 minutes ago is inside the 5-minute interval and sends nothing; 5.5 minutes ago is
            // past it and sends.
            lastSent.SetValue(host.DiscordStatus, DateTimeOffset.UtcNow.AddMinutes(-5.5));
            await Tick();
            Assert.Equal(2, (await PostsAsync(webhookId, 2)).Count);

            settings.DiscordServerStatusEnabled = false;
            host.Alerts.SaveSettings(settings);
            // Clearing the last-sent time leaves only the disabled switch to stop this tick.
            lastSent.SetValue(host.DiscordStatus, null);
            await Tick();
            Assert.Equal(2, (await PostsAsync(webhookId)).Count);
        }
        finally
        {
            host.Alerts.SaveSettings(original);
            RemoveServer(host, server);
        }
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>A host running automation (so the bot runs), a registered bot and its guild.</summary>
    private sealed class BotRig : IDisposable
    {
        /// <summary>
        /// Servers to stop and remove in Dispose, and the SteamCMD path to put back.
        /// </summary>
        private readonly List<ServerInstance> _servers = new();
        private string _token = "";
        private string _steamCmdPath = "";

        public AppHost Host { get; private set; } = null!;
        public DiscordSocketClient Client { get; private set; } = null!;
        /// <summary>
        /// Looked up on the current Client each time, so it follows the new client after a
        /// reconnect.
        /// </summary>
        public SocketGuild Guild => Client.GetGuild(DiscordTests.Guild)!;

        public static async Task<BotRig> StartAsync(DiscordBotSettings settings)
        {
            // The token is registered in two guilds; the settings pin the bot to the first.
            var rig = new BotRig { _token = NewToken() };
            DiscordRestClient.RegisterBot(rig._token, "ValnoBot", new Dictionary<ulong, string> { [DiscordTests.Guild] = "Valno Guild", [DiscordTests.Guild + 1] = "Other Guild" });
            rig.Host = NewHost();
            // /restart updates through SteamCMD first: the SteamCMD stand-in.
            rig._steamCmdPath = rig.Host.Settings.SteamCmdPath;
            rig.Host.Settings.SteamCmdPath = Path.Combine(StandInGameServer.RepositoryRoot, "stubs", "steamcmd", "steamcmd.exe");
            settings.Enabled = true;
            settings.GuildId = DiscordTests.Guild.ToString();
            // The token is saved only in protected form, as the real settings store it.
            settings.ProtectedToken = SecretProtectionService.ProtectForStorage(rig._token);
            settings.RateLimitPerMinute = 0;
            rig.Host.DiscordBot.SaveSettings(settings);
            // Starting the runtime services starts the bot; WaitForCommandsAsync allows it 30
            // seconds to report a connection.
            rig.Host.StartRuntimeServices();
            await rig.WaitForCommandsAsync();
            return rig;
        }

        public async Task SaveAndReconnectAsync(DiscordBotSettings settings)
        {
            var previous = Client;
            Host.DiscordBot.SaveSettings(settings);
            // Saving makes the bot connect again; the wait ends when FindConnected returns a
            // client other than the previous one, then the commands are awaited.
            await UntilAsync(() => DiscordSocketClient.FindConnected(_token) is { } c && c != previous);
            await WaitForCommandsAsync();
        }

        private async Task WaitForCommandsAsync()
        {
            await UntilAsync(() => Host.DiscordBot.StatusText.StartsWith("Connected as", StringComparison.Ordinal), 30);
            // The client is taken only after the status reports a connection, so it is the live
            // one.
            Client = DiscordSocketClient.FindConnected(_token)!;
        }

        public async Task<ServerInstance> AddServerAsync(string name, bool withExecutable = true)
        {
            var server = await DiscordTests.AddServerAsync(Host, name, withExecutable, factorio: true);
            _servers.Add(server);
            return server;
        }

        public async Task<SocketSlashCommand> RunAsync(SocketUser user, string command, params (string Name, object Value)[] options)
        {
            // The options become a name-to-value dictionary; an answer may take up to 60 seconds.
            var interaction = await Client.ReceiveSlashCommandAsync(user, command, options.ToDictionary(o => o.Name, o => o.Value));
            // Deferred answers are done once a followup is there.
            await UntilAsync(() => interaction.HasResponded && (!interaction.Deferred || interaction.Followups.Count > 0), 60);
            return interaction;
        }

        public async Task<IReadOnlyList<AutocompleteResult>> SuggestAsync(SocketUser user, string command, string typed)
        {
            var interaction = await Client.ReceiveAutocompleteAsync(user, command, "server", typed);
            // Suggestions stays null until the bot has answered the autocomplete.
            await UntilAsync(() => interaction.Suggestions != null);
            return interaction.Suggestions!;
        }

        public void Dispose()
        {
            // Running servers are stopped before removal; then the SteamCMD path is restored and
            // saved, the host disposed and the bot settings file deleted.
            foreach (var server in _servers)
            {
                if (Host.Processes.IsRunning(server.Id)) StopServer(Host, server);
                RemoveServer(Host, server);
            }

            Host.Settings.SteamCmdPath = _steamCmdPath;
            // Dispose cannot await, so the save runs on the thread pool and is waited for.
            Task.Run(() => Host.Repository.SaveAsync()).Wait();
            Host.Dispose();
            File.Delete(Path.Combine(Host.Paths.DataRoot, "discord-bot.json"));
        }
    }

    private static void StopServer(AppHost host, ServerInstance server) =>
        Task.Run(() => host.Processes.StopAsync(server, CancellationToken.None)).Wait(TimeSpan.FromSeconds(30));

    private static AppHost NewHost()
    {
        var host = new AppHost();
        host.Initialize(false);
        return host;
    }

    /// <summary>
    /// Each call yields a new token of the form "bot." plus a GUID.
    /// </summary>
    private static string NewToken() => "bot." + Guid.NewGuid().ToString("N");

    private static (string Id, string Url) NewWebhook()
    {
        // The id is "9", then the UTC ticks from their fifth digit on, then three random digits:
        // all digits and unlikely to repeat across runs.
        var id = "9" + DateTime.UtcNow.Ticks.ToString().Substring(4) + new Random().Next(100, 999);
        return (id, $"https://discord.com/api/webhooks/{id}/tok-{Guid.NewGuid():N}");
    }

    /// <summary>
    /// A Team Fortress 2 server, or a Factorio one (whose console lines and kick and ban the program
    /// knows), whose executable runs the game server stand-in.
    /// </summary>
    private static async Task<ServerInstance> AddServerAsync(AppHost host, string name, bool withExecutable = true, bool factorio = false)
    {
        var install = TestEnvironment.NewFolder("discord-server");
        if (withExecutable)
        {
            // The executable is a shell script that runs StandInGameServer.Script with python3,
            // choosing the console flavour through GAMESERVER_FLAVOR; chmod makes it executable.
            var exe = Path.Combine(install, factorio ? "bin/x64/factorio.exe" : "srcds.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
            File.WriteAllText(exe, $"#!/bin/sh\nGAMESERVER_FLAVOR={(factorio ? "factorio" : "source")} exec python3 '{StandInGameServer.Script}' \"$@\"\n");
            using var chmod = Process.Start(new ProcessStartInfo("chmod", "+x \"" + exe + "\"") { UseShellExecute = false })!;
            chmod.WaitForExit();
        }

        var server = new ServerInstance
        {
            GameId = factorio ? "factorio" : "team-fortress-2",
            Name = name,
            InstallPath = install,
            Ports = new(StringComparer.OrdinalIgnoreCase) { ["gamePort"] = FreeUdpPort(), ["rconPort"] = StandInGameServer.FreePort() },
            Settings = new(StringComparer.OrdinalIgnoreCase) { ["bindIp"] = "127.0.0.1", ["maxPlayers"] = "12", ["mapName"] = "ctf_2fort", ["rconPassword"] = "" },
        };
        if (!factorio) server.Ports.Remove("rconPort");
        host.Repository.UpsertServer(server);
        await host.Repository.SaveAsync();
        return server;
    }

    private static int FreeUdpPort()
    {
        // Binding to port 0 lets the system pick a free loopback port, which is read back before
        // the socket closes.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }

    private static void RemoveServer(AppHost host, ServerInstance server)
    {
        host.Repository.RemoveServer(server.Id);
        // The removal is saved at once so the next host does not load the server.
        Task.Run(() => host.Repository.SaveAsync()).Wait();
    }

    private static IReadOnlyList<string> ConsoleTail(BotRig bot, ServerInstance server) => bot.Host.Processes.ReadConsoleTail(server, 200);

    private static async Task ControlAsync(string json)
    {
        // EnsureSuccessStatusCode makes the test fail if the control request is refused.
        using var response = await Stand.PostAsync("https://discord.com/__control", new StringContent(json, Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
    }

    /// <summary>The payloads posted to one webhook, oldest first; waits for at least `atLeast`.</summary>
    private static async Task<List<JsonElement>> PostsAsync(string webhookId, int atLeast = 0)
    {
        // Polls every 200 ms for up to 30 seconds. With atLeast 0 it returns after the first read;
        // at the deadline it returns what it has, and the caller's count check catches a
        // shortfall.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var records = JsonDocument.Parse(await Stand.GetStringAsync("https://discord.com/__records?kind=discord")).RootElement;
            // Clone keeps each payload usable apart from the parsed document.
            var posts = records.EnumerateArray().Where(r => r.GetProperty("webhookId").GetString() == webhookId).Select(r => r.GetProperty("payload").Clone()).ToList();
            if (posts.Count >= atLeast || DateTime.UtcNow > deadline) return posts;
            await Task.Delay(200);
        }
    }

    private static string TestConnection(DiscordBotForm form)
    {
        var result = Field<Label>(form, "_result");
        Find<Button>(form, b => b.Text == "Test connection").PerformClick();
        // The label reads "Testing..." until the connection test finishes.
        PumpUntil(() => result.Text != "Testing...", () => result.Text);
        return result.Text;
    }
}
