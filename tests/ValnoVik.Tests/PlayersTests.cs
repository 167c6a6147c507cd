/*
 * Runs GameProtocolDispatcher against StandInGameServer processes for each transport: Source RCON,
 * Minecraft RCON, Rust WebRcon and the 7 Days to Die telnet console. Each test takes a free port,
 * starts the server with its flavor and its environment variables or arguments, and calls
 * TestAsync or ExecuteAsync with Settings(port). Every call uses RconTransport.Auto, so only the
 * game id passed alongside differs between transports. Failures reach the caller as
 * InvalidOperationException with a readable message. The class is in no collection and uses no
 * AppHost.
 */
using ValnoVik.Models;
using ValnoVik.Services;
using ValnoVik.Services.GameTools;
using Xunit;

namespace ValnoVik.Tests;

/// <summary>The RCON transports, each against the game server stand-in.</summary>
public class RconTransportTests
{
    /// <summary>
    /// A five-second timeout bounds every call, including the failing ones.
    /// </summary>
    private static RconSettings Settings(int port, RconTransport transport = RconTransport.Auto) =>
        new() { Enabled = true, Host = "127.0.0.1", Port = port, TimeoutSeconds = 5, Transport = transport };

    /// <summary>
    /// The environment variables set the game port, the RCON port and password, a player cap of
    /// 100, and the comma-separated player names.
    /// </summary>
    private static StandInGameServer SourceServer(string flavor, int rconPort, string players)
    {
        return new StandInGameServer(flavor, TestEnvironment.NewFolder(flavor), new Dictionary<string, string>
        {
            ["GAMESERVER_PORT"] = StandInGameServer.FreePort().ToString(),
            ["GAMESERVER_RCON_PORT"] = rconPort.ToString(),
            ["GAMESERVER_RCON_PASSWORD"] = "rcon-secret",
            ["GAMESERVER_MAX_PLAYERS"] = "100",
            ["GAMESERVER_PLAYERS"] = players
        });
    }

    [Fact]
    public async Task Source_rcon_test_accepts_the_right_password_and_refuses_a_wrong_one()
    {
        var port = StandInGameServer.FreePort();
        using var server = SourceServer("source", port, "Alice");

        // TestAsync with the right password returns a result with Success set.
        var ok = await GameProtocolDispatcher.TestAsync(Settings(port), "counter-strike-source", "rcon-secret", CancellationToken.None);
        Assert.True(ok.Success);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            GameProtocolDispatcher.TestAsync(Settings(port), "counter-strike-source", "wrong", CancellationToken.None));
        // A wrong password throws, and the message names the rejection instead of a generic
        // failure.
        Assert.Contains("password was rejected", refused.Message);
    }

    [Fact]
    public async Task A_reply_that_spans_several_packets_arrives_whole()
    {
        var port = StandInGameServer.FreePort();
        // There are 80 long names so that the status reply exceeds the 4096-byte limit of a single
        // Source RCON packet.
        var names = Enumerable.Range(1, 80).Select(i => "Player_With_A_Long_Name_" + i).ToList();
        using var server = SourceServer("source", port, string.Join(",", names));
        // The server prints a line for each player. Waiting for the 80th means all of them are
        // present before "status" is sent.
        server.WaitForLine("\"Player_With_A_Long_Name_80<");

        var result = await GameProtocolDispatcher.ExecuteAsync(Settings(port), "counter-strike-source", "rcon-secret", "status", CancellationToken.None);

        // A reply longer than 4096 bytes proves that several packets were joined into one
        // response.
        Assert.True(result.Response.Length > 4096);
        Assert.All(names, name => Assert.Contains("\"" + name + "\"", result.Response));
        // The reply must end with the server's "#end", so nothing was cut off after the last
        // packet.
        Assert.EndsWith("#end", result.Response);
    }

    [Fact]
    public async Task Minecraft_answers_the_end_marker_differently_and_the_reply_still_ends()
    {
        var port = StandInGameServer.FreePort();
        var folder = TestEnvironment.NewFolder("minecraft");
        // eula.txt is written so the Minecraft flavor will start.
        File.WriteAllText(Path.Combine(folder, "eula.txt"), "eula=true\n");
        using var server = new StandInGameServer("minecraft", folder, new Dictionary<string, string>
        {
            ["GAMESERVER_PORT"] = StandInGameServer.FreePort().ToString(),
            ["GAMESERVER_RCON_PORT"] = port.ToString(),
            ["GAMESERVER_RCON_PASSWORD"] = "rcon-secret",
            ["GAMESERVER_PLAYERS"] = "Steve,Alex"
        });

        var result = await GameProtocolDispatcher.ExecuteAsync(Settings(port), "minecraft-java", "rcon-secret", "list", CancellationToken.None);

        // The whole response must be exactly the list line, so nothing from the end-of-reply
        // exchange leaks into it. No GAMESERVER_MAX_PLAYERS is set here, and the reply reports a
        // max of 16.
        Assert.Equal("There are 2 of a max of 16 players online: Steve, Alex", result.Response);
    }

    [Fact]
    public async Task An_rcon_port_where_nothing_listens_fails_with_a_message()
    {
        // Nothing listens on a fresh free port, so the connection fails with "Could not connect".
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            GameProtocolDispatcher.ExecuteAsync(Settings(StandInGameServer.FreePort()), "counter-strike-source", "x", "status", CancellationToken.None));
        Assert.Contains("Could not connect", error.Message);
    }

    [Fact]
    public async Task Rust_webrcon_runs_commands_and_refuses_a_wrong_password()
    {
        var port = StandInGameServer.FreePort();
        // Rust takes its RCON port, password and web mode as "+" arguments rather than environment
        // variables. Its players are "name:id" pairs.
        using var server = new StandInGameServer("rust", TestEnvironment.NewFolder("rust"),
            new Dictionary<string, string> { ["GAMESERVER_PORT"] = StandInGameServer.FreePort().ToString(), ["GAMESERVER_QUERY_PORT"] = StandInGameServer.FreePort().ToString(), ["GAMESERVER_PLAYERS"] = "Alice:76561198000000001" },
            "+rcon.port", port.ToString(), "+rcon.password", "rcon-secret", "+rcon.web", "1");

        var status = await GameProtocolDispatcher.ExecuteAsync(Settings(port), "rust", "rcon-secret", "status", CancellationToken.None);
        // The status reply lists the player's id followed by the quoted name.
        Assert.Contains("76561198000000001 \"Alice\"", status.Response);

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            GameProtocolDispatcher.TestAsync(Settings(port), "rust", "wrong", CancellationToken.None));
    }

    [Fact]
    public async Task Seven_days_telnet_logs_on_runs_a_command_and_refuses_a_wrong_password()
    {
        var port = StandInGameServer.FreePort();
        var folder = TestEnvironment.NewFolder("7dtd");
        // The telnet port and password live in serverconfig.xml, which the server reads from its
        // folder.
        File.WriteAllText(Path.Combine(folder, "serverconfig.xml"),
            $"<?xml version=\"1.0\"?>\n<ServerSettings>\n  <property name=\"TelnetEnabled\" value=\"true\"/>\n  <property name=\"TelnetPort\" value=\"{port}\"/>\n  <property name=\"TelnetPassword\" value=\"telnet-secret\"/>\n</ServerSettings>\n");
        using var server = new StandInGameServer("sevendays", folder, new Dictionary<string, string>
        {
            ["GAMESERVER_PORT"] = StandInGameServer.FreePort().ToString(),
            ["GAMESERVER_PLAYERS"] = "Alice:76561198000000001,Bob:76561198000000002"
        });

        var list = await GameProtocolDispatcher.ExecuteAsync(Settings(port), "seven-days-to-die", "telnet-secret", "listplayers", CancellationToken.None);
        // listplayers replies with numbered lines and a total, which shows the telnet login
        // succeeded.
        Assert.Contains("1. id=2, Alice,", list.Response);
        Assert.Contains("Total of 2 in the game", list.Response);

        // With a wrong telnet password the command throws instead of returning a reply.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            GameProtocolDispatcher.ExecuteAsync(Settings(port), "seven-days-to-die", "wrong", "listplayers", CancellationToken.None));
    }
}
