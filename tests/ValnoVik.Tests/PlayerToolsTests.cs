/*
 * Checks the player tools of an AppHost against game servers that PlayerRig starts, covering what
 * the tools read from console output and what they send back. OnlineAsync starts a server with the
 * given players and waits until GetOnline reports all of them, so each test begins from a known
 * online list. Actions go through ExecuteAsync, which returns a message string. The tests then
 * poll GetOnline, GetHistory and GetLists to see the effect. GameToolsHooksTests covers the hooks
 * around stop and restart. Both classes are in the "AppHost" collection, so xUnit never runs them
 * in parallel with each other.
 */
using System.Text.Json.Nodes;
using ValnoVik.Models;
using ValnoVik.Services;
using ValnoVik.Services.GameTools;

namespace ValnoVik.Tests;

/// <summary>The console player tools: online list and history from the output, console commands, Minecraft list files.</summary>
[Collection("AppHost")]
public class PlayerToolsTests
{
    /// <summary>A running stand-in server of the game, once the tools see every given player online.</summary>
    private static async Task<(PlayerRig Rig, ServerInstance Server)> OnlineAsync(string gameId, string executable, string flavor, params string[] players)
    {
        var rig = new PlayerRig();
        var server = await rig.AddServerAsync(gameId, executable, flavor);
        await rig.StartAsync(server, players);
        // The online list is filled from output lines as they arrive, so the helper waits on the
        // count instead of reading it once. For example, it waits until the count is 2 when "Steve
        // …" and "Alex …" are passed.
        await UntilAsync(() => rig.Host.PlayerTools.GetOnline(server.Id).Count == players.Length);
        return (rig, server);
    }

    [Fact]
    public async Task The_online_list_and_the_history_follow_the_join_and_leave_lines()
    {
        // Each player is given as "name id", and the tools are expected to split it into Name and
        // Id.
        var (rig, server) = await OnlineAsync("minecraft-bedrock", "bedrock_server.exe", "bedrock", "Steve 2535400000000001", "Alex 2535400000000002");
        using var _ = rig;
        var tools = rig.Host.PlayerTools;

        // Steve is passed first but the assertion expects Alex first, so the online list is not in
        // join order.
        Assert.Equal(new[] { ("Alex", "2535400000000002"), ("Steve", "2535400000000001") }, tools.GetOnline(server.Id).Select(p => (p.Name, p.Id)));

        await rig.Host.Processes.SendCommandAsync(server.Id, "stub-leave Steve");
        // Waiting for Steve's departure before stopping makes his Left entry come before Alex's in
        // the history.
        await UntilAsync(() => tools.GetOnline(server.Id).Count == 1);
        // Stopping the server must clear the online list and record a Left event for every player
        // still online, which here is Alex.
        await rig.Host.Processes.StopAsync(server, CancellationToken.None);

        Assert.Empty(tools.GetOnline(server.Id));
        // The history is ordered by CreatedUtc here, so the test does not depend on the order
        // GetHistory returns.
        var history = tools.GetHistory(server.Id).OrderBy(e => e.CreatedUtc).Select(e => (e.PlayerName, e.Event)).ToList();
        Assert.Equal(new[] { ("Steve", "Joined"), ("Alex", "Joined"), ("Steve", "Left"), ("Alex", "Left") }, history);
        // The search matches on the player id, so searching Steve's id returns only Steve's
        // entries.
        Assert.All(tools.GetHistory(server.Id, search: "2535400000000001"), e => Assert.Equal("Steve", e.PlayerName));
    }

    [Fact]
    public async Task A_kick_and_an_allowlist_entry_go_through_the_console_and_into_the_history()
    {
        var (rig, server) = await OnlineAsync("minecraft-bedrock", "bedrock_server.exe", "bedrock", "Steve 2535400000000001");
        using var _ = rig;
        var tools = rig.Host.PlayerTools;

        // The arguments are the target, the reason and the acting user. With the bedrock template
        // the name is quoted and the reason follows unquoted.
        var kicked = await tools.ExecuteAsync(server, PlayerAction.Kick, "Steve", "spawn camping", "Olivia");
        // An empty reason adds nothing after the quoted name, as the expected "allowlist add
        // \"Alex\"" shows.
        var allowed = await tools.ExecuteAsync(server, PlayerAction.WhitelistAdd, "Alex", "", "Olivia");

        Assert.Equal("Sent via console: kick \"Steve\" spawn camping", kicked);
        Assert.Equal("Sent via console: allowlist add \"Alex\"", allowed);
        // The kick only takes effect once the server prints Steve's departure, so the test waits
        // for the list to empty.
        await UntilAsync(() => tools.GetOnline(server.Id).Count == 0);
        // The Kicked entry carries Steve's id taken from the online list, and its Details combine
        // the reason and the actor as "reason by actor".
        Assert.Contains(tools.GetHistory(server.Id), e => e.Event == "Kicked" && e.PlayerId == "2535400000000001" && e.Details == "spawn camping by Olivia");
        // GetLists records who added each allowlist entry, here the actor passed to ExecuteAsync.
        var list = tools.GetLists(server).Whitelist.Single();
        Assert.Equal(("Alex", "Olivia"), (list.Name, list.AddedBy));
        // The bedrock profile has no Ban template, so GetUnavailableReason returns this text
        // instead of allowing the action.
        Assert.Equal("This game profile has no Ban command template.", tools.GetUnavailableReason(server, PlayerAction.Ban));
    }

    /// <summary>Each game's own join and leave lines, as its server prints them, and its kick command where it has one.</summary>
    [Theory]
    [InlineData("team-fortress-2", "srcds.exe", "source", "STEAM_1:0:19867137", "kick \"Bob\"")]
    [InlineData("rust", "RustDedicated.exe", "rust", "76561198000000002", "kick \"Bob\" \"afk\"")]
    [InlineData("seven-days-to-die", "7DaysToDieServer.exe", "sevendays", "Steam_76561198000000002", "kick \"Bob\" \"afk\"")]
    [InlineData("ark-survival-ascended", "ShooterGame/Binaries/Win64/ArkAscendedServer.exe", "ark", "76561198000000002", "KickPlayer 76561198000000002")]
    [InlineData("palworld", "PalServer.exe", "palworld", "steam_76561198000000002", "KickPlayer steam_76561198000000002")]
    [InlineData("project-zomboid", "StartServer64.bat", "zomboid", "76561198000000002", "kickuser \"Bob\"")]
    [InlineData("conan-exiles", "ConanSandboxServer.exe", "conan", "", null)]
    public async Task Two_players_join_one_leaves_and_the_online_list_follows_them(string gameId, string executable, string flavor, string bobId, string? kick)
    {
        // Each data row has a flavor, the id the tools must report for Bob, and the expected kick
        // text. The ids differ from the raw id passed in, for example prefixed with "Steam_" or
        // "steam_", and Conan expects an empty id. A null kick means the profile has no Kick
        // template, so the test stops after checking the online list.
        var (rig, server) = await OnlineAsync(gameId, executable, flavor, "Alice 76561198000000001", "Bob 76561198000000002");
        using var _ = rig;
        var tools = rig.Host.PlayerTools;
        Assert.Equal(new[] { "Alice", "Bob" }, tools.GetOnline(server.Id).Select(p => p.Name));

        await rig.Host.Processes.SendCommandAsync(server.Id, "stub-leave Alice");
        await UntilAsync(() => tools.GetOnline(server.Id).Count == 1);

        // Bob's id must come out in each game's own form, as given by bobId.
        Assert.Equal(("Bob", bobId), tools.GetOnline(server.Id).Select(p => (p.Name, p.Id)).Single());
        if (kick == null) return;
        // The kick template decides what is sent. Some games kick by quoted name, with or without
        // the reason, and some use KickPlayer with the id.
        Assert.Equal("Sent via console: " + kick, await tools.ExecuteAsync(server, PlayerAction.Kick, "Bob", "afk", "Olivia"));
        await UntilAsync(() => tools.GetOnline(server.Id).Count == 0);
    }

    [Fact]
    public async Task Minecraft_list_files_are_edited_while_the_server_is_stopped()
    {
        // This server is never started, so every action below runs against a stopped server.
        using var rig = new PlayerRig();
        var server = await rig.AddServerAsync("minecraft-java", "java.exe", "minecraft");
        var tools = rig.Host.PlayerTools;
        var bans = Path.Combine(server.InstallPath, "banned-players.json");

        // With the server stopped, a ban is written straight into banned-players.json and the
        // outcome message says so.
        var outcome = await tools.ExecuteAsync(server, PlayerAction.Ban, "Griefer_01", "tnt", "Olivia");
        await tools.ExecuteAsync(server, PlayerAction.WhitelistAdd, "Alex", "", "Olivia");

        Assert.Equal("Server is stopped; updated banned-players.json directly.", outcome);
        var ban = JsonNode.Parse(File.ReadAllText(bans))!.AsArray().Single()!;
        // The uuid is the one the account lookup returns for Griefer_01. The test does not derive
        // it from the name.
        Assert.Equal("3f1c2b7a-9d8e-4c5b-8a7f-6e5d4c3b2a19", ban["uuid"]!.GetValue<string>());
        Assert.Equal("tnt", ban["reason"]!.GetValue<string>());
        var lists = tools.GetLists(server);
        Assert.Equal("Griefer_01", lists.Bans.Single().Name);
        // The allowlist entry also gets its id from the account lookup, so Name and Id both appear
        // in GetLists.
        Assert.Equal(("Alex", "6ab43178-89fd-4905-97f6-0f67d9d76fd9"), (lists.Whitelist.Single().Name, lists.Whitelist.Single().Id));

        // An account Mojang does not know leaves the file as it was; kick needs a running server.
        var before = File.ReadAllText(bans);
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => tools.ExecuteAsync(server, PlayerAction.Ban, "NoSuchPlayer_x", "", "Olivia"));
        Assert.Equal("Could not find a Mojang account named 'NoSuchPlayer_x'.", unknown.Message);
        Assert.Equal(before, File.ReadAllText(bans));
        // Kick has no offline path: it throws unless the server is running.
        await Assert.ThrowsAsync<InvalidOperationException>(() => tools.ExecuteAsync(server, PlayerAction.Kick, "Alex", "", "Olivia"));

        // Unban is given "griefer_01" and still removes the "Griefer_01" entry, so names match
        // without regard to case.
        await tools.ExecuteAsync(server, PlayerAction.Unban, "griefer_01", "", "Olivia");
        Assert.Empty(tools.GetLists(server).Bans);
        // Editing the list file leaves a ".bak" copy beside it.
        Assert.True(File.Exists(bans + ".bak"));
    }

    [Fact]
    public void Names_cannot_smuggle_commands_or_template_tokens()
    {
        // Sanitize turns the double quote into an apostrophe and removes ';', the braces and the
        // NUL. "Eve\"; quit{id}\0" becomes "Eve' quitid".
        Assert.Equal("Eve' quitid", PlayerToolsService.Sanitize("Eve\"; quit{id}\0"));
        // A token with no value in the dictionary is left in the output unchanged.
        Assert.Equal("kick Eve {unknown}", PlayerToolsService.FillTemplate("kick {name} {unknown}", new Dictionary<string, string> { ["name"] = "Eve" }));
        // Substitution makes one pass: the value "{id}" put in for {name} is not expanded again
        // into "x".
        Assert.Equal("ban {id}", PlayerToolsService.FillTemplate("ban {name}", new Dictionary<string, string> { ["name"] = "{id}", ["id"] = "x" }));
    }
}

/// <summary>The lifecycle hooks that GameToolsHooks.Register joins to the process and restart services.</summary>
[Collection("AppHost")]
public class GameToolsHooksTests
{
    [Fact]
    public async Task The_world_is_saved_over_rcon_before_the_server_stops()
    {
        // Each hook test builds its own rig and disposes it with a using.
        using var rig = new PlayerRig();
        var server = await rig.AddServerAsync("counter-strike-source", "srcds.exe", "source");
        // RCON must be enabled before the start so the stop hook has a channel to send its save
        // command.
        await rig.EnableRconAsync(server, "rcon-secret");
        await rig.StartAsync(server);

        await rig.Host.Processes.StopAsync(server, CancellationToken.None);

        var output = rig.Output(server).ToList();
        // The save must finish before the server begins shutting down, so "World saved" has to
        // come first in the output.
        Assert.True(output.FindIndex(l => l.EndsWith("World saved")) < output.FindIndex(l => l.Contains("Server shutting down")));
        // The save is also recorded as an event for the server, which the test finds among the
        // last 50 events.
        Assert.Contains(rig.Host.Events.ReadRecent(50, server.Id), e => e.Message == "Saved world before stop (writeid).");
    }

    [Fact]
    public async Task A_restart_with_a_countdown_announces_it_over_rcon_and_waits()
    {
        using var rig = new PlayerRig();
        // The countdown value is in minutes, as the announcement "restarting in 2 minutes" below
        // shows.
        var server = await rig.AddServerAsync("counter-strike-source", "srcds.exe", "source", s => s.Settings[GameToolsHooks.RestartCountdownKey] = "2");
        await rig.EnableRconAsync(server, "rcon-secret");
        await rig.StartAsync(server);
        using var cancel = new CancellationTokenSource();

        var restart = rig.Host.RestartUpdates.RestartAsync(server, cancel.Token);
        await UntilAsync(() => rig.Output(server).Any(l => l.EndsWith("[Server] Server restarting in 2 minutes.")));
        // One second into a two-minute countdown the restart is still waiting and the server is
        // still running.
        await Task.Delay(1000);

        Assert.False(restart.IsCompleted);
        Assert.True(rig.Host.Processes.IsRunning(server.Id));
        // Cancelling during the countdown ends the restart with OperationCanceledException and
        // leaves the server running.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => restart);
        Assert.True(rig.Host.Processes.IsRunning(server.Id));
    }

    [Fact]
    public async Task A_seven_days_restart_is_postponed_during_the_blood_moon()
    {
        using var rig = new PlayerRig();
        // The game time "Day 7, 22:00" in stub-server.json is what the hook reads as a blood moon
        // in progress.
        var server = await rig.AddServerAsync("seven-days-to-die", configure: s =>
            File.WriteAllText(Path.Combine(s.InstallPath, "stub-server.json"), "{\"gameTime\": \"Day 7, 22:00\"}"));
        await rig.EnableRconAsync(server, "telnet-secret");
        await rig.StartAsync(server);

        // The postponement is reported as an InvalidOperationException, and the server is never
        // stopped.
        var postponed = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Host.RestartUpdates.RestartAsync(server, CancellationToken.None));

        // The message is compared only up to "22:0", so the rest of its time text is not fixed by
        // this test.
        Assert.StartsWith("Restart postponed: blood moon in progress (Day 7, 22:0", postponed.Message);
        // For this game, EnableRconAsync writes the telnet password into serverconfig.xml.
        Assert.Contains("<property name=\"TelnetPassword\" value=\"telnet-secret\"", File.ReadAllText(Path.Combine(server.InstallPath, "serverconfig.xml")));
        Assert.True(rig.Host.Processes.IsRunning(server.Id));
    }

    [Fact]
    public async Task A_banned_bedrock_player_is_kicked_on_joining()
    {
        using var rig = new PlayerRig();
        // The ban list is written before the start. Since bedrock has no Ban template, the hook
        // enforces the ban by kicking the player when they join.
        var server = await rig.AddServerAsync("minecraft-bedrock", "bedrock_server.exe", "bedrock", s => MinecraftTools.SetBedrockBans(s, new[] { "Griefer" }));
        await rig.StartAsync(server, "Griefer 2535400000000009");

        await UntilAsync(() => rig.Output(server).Any(l => l.Contains("Player disconnected: Griefer")));
        Assert.Contains(rig.Host.Events.ReadRecent(50, server.Id), e => e.Message == "Bedrock ban enforced: kicked Griefer.");
    }
}
