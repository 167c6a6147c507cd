/*
 * Exercises the server process lifecycle end to end. Each test builds a Rig that wires a
 * repository, game profiles, an event log, an operation coordinator and a process service over its
 * own data folder. It adds Team Fortress 2 servers whose srcds.exe is a shell script that execs
 * gameserver.py, then starts, commands, stops, kills or re-adopts their processes. Results are
 * checked four ways: the in-memory status, the saved repository read back from disk, the event
 * log, and the console tail. Command lines are read from /proc/<pid>/cmdline, so the tests need
 * Linux with python3 on the path.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Tests;

/// <summary>
/// Servers of the shipped Team Fortress 2 profile whose srcds.exe is a small shell wrapper that
/// runs the game server stand-in (stubs/gameserver/gameserver.py). The services are joined as
/// AppHost.Initialize joins them.
/// </summary>
public class ServerLifecycleTests
{
    /// <summary>
    /// Holds one test's services. Field initialisers run before the constructor, so Paths and
    /// Operations exist first and the constructor builds the rest in dependency order.
    /// </summary>
    private sealed class Rig : IDisposable
    {
        /// <summary>
        /// A new folder per Rig keeps one test's saved servers, process records and events away
        /// from every other test.
        /// </summary>
        public readonly AppPaths Paths = new(TestEnvironment.NewFolder("lifecycle-data"));
        public readonly JsonRepository Repository;
        public readonly GameProfileService Profiles;
        public readonly EventLogService Events;
        public readonly ServerOperationCoordinator Operations = new();
        public readonly ServerProcessService Processes;

        public Rig()
        {
            // The folders must exist before the repository and the profiles load from them.
            Paths.EnsureCreated();
            Repository = new JsonRepository(Paths);
            Repository.Load();
            Profiles = new GameProfileService(Paths);
            Profiles.Load();
            Events = new EventLogService(Paths);
            // Built last because the process service takes the repository, profiles and event log.
            Processes = NewProcesses();
            // The repository asks this Rig's first process service whether a server runs locally;
            // a service made later by NewProcesses is not the one consulted here.
            Repository.IsServerManagedLocally = id => Processes.IsRunning(id);
        }

        /// <summary>
        /// Each call makes a separate process service over the same data, which the adoption test
        /// uses as a later session finding a process the first one recorded.
        /// </summary>
        public ServerProcessService NewProcesses() => new(Repository, Profiles, Events);

        /// <summary>
        /// Each server gets its own install folder and a free UDP game port on 127.0.0.1. With
        /// withExecutable false the folder stays empty, so a start fails on the missing srcds.exe.
        /// The server is saved before returning, so a reloaded repository sees it.
        /// </summary>
        public async Task<ServerInstance> AddServerAsync(string name, bool withExecutable = true)
        {
            var install = TestEnvironment.NewFolder("tf2");
            if (withExecutable) LayDownWrapper(Path.Combine(install, "srcds.exe"));
            var server = new ServerInstance
            {
                GameId = "team-fortress-2",
                Name = name,
                InstallPath = install,
                Ports = new(StringComparer.OrdinalIgnoreCase) { ["gamePort"] = FreeUdpPort() },
                Settings = new(StringComparer.OrdinalIgnoreCase) { ["bindIp"] = "127.0.0.1", ["maxPlayers"] = "12", ["mapName"] = "ctf_2fort" },
                ExtraLaunchArguments = ["+sv_lan 1"],
            };
            Repository.UpsertServer(server);
            await Repository.SaveAsync();
            return server;
        }

        /// <summary>
        /// Keeps only Process events from the 100 most recent for this server; Reverse puts them
        /// oldest first, so in the first test events[0] is the start and events[1] the stop.
        /// </summary>
        public IReadOnlyList<ServerEvent> ProcessEvents(ServerInstance server) =>
            Events.ReadRecent(100, server.Id).Where(e => e.Type == "Process").Reverse().ToList();

        /// <summary>
        /// Only the process service is disposed, and its KillServersOnDispose flag decides whether
        /// running servers end with it.
        /// </summary>
        public void Dispose() => Processes.Dispose();
    }

    [Fact]
    public async Task StartConsoleCommandAndStop()
    {
        using var rig = new Rig();
        var server = await rig.AddServerAsync("Alpha");
        var changes = new List<ServerStatus>();
        // The handler appends under a lock, since ServerChanged may be raised off the test thread
        // while the list is in use.
        rig.Processes.ServerChanged += (_, s) => { lock (changes) changes.Add(s.Status); };

        // Run through the coordinator with an operation name, so the server is marked busy for the
        // duration of the start.
        await rig.Operations.RunAsync(server, "Start", token => rig.Processes.StartAsync(server, token));

        Assert.Equal(ServerStatus.Running, server.Status);
        Assert.True(rig.Processes.IsRunning(server.Id));
        // The console tail fills in asynchronously, so the test polls for the start banner; every
        // line must carry the server id in brackets.
        await UntilAsync(() => Tail(rig, server).Any(l => l.Contains("Server started. (stub flavor source")));
        Assert.All(Tail(rig, server), line => Assert.StartsWith($"[{server.Id}] ", line));
        // Template tokens, the extra argument and the bind address reached the process.
        var commandLine = File.ReadAllText($"/proc/{rig.Processes.TryGetProcess(server.Id)!.Id}/cmdline").Replace('\0', ' ');
        // The /proc entry separates arguments with NUL bytes. After the replacement, one
        // contiguous substring proves the template order: game folder, ip, port, max players, map,
        // then the extra argument.
        Assert.Contains($"-game tf -ip 127.0.0.1 -port {server.Ports["gamePort"]} +maxplayers 12 +map ctf_2fort +sv_lan 1", commandLine);

        // Saved as running, with the process recorded for a later session.
        var saved = Reload(rig).GetServer(server.Id)!;
        // Reload reads a fresh repository from disk, so this checks the saved file rather than the
        // instance the test holds.
        Assert.Equal(ServerStatus.Running, saved.Status);
        Assert.Equal(ServerProcessService.RecordedProcessState.Running, rig.Processes.GetRecordedProcessState(saved));

        // Commands go to the process's console. After the join, the query below must report one
        // player against maxPlayers 12, giving "1/12".
        await rig.Processes.SendCommandAsync(server.Id, "stub-join Gordon");
        await rig.Processes.SendCommandAsync(server.Id, "say hello there");
        // Waiting for the echoed say text shows both commands were read before the query runs.
        await UntilAsync(() => Tail(rig, server).Any(l => l.Contains("hello there")));
        Assert.Equal("1/12", await new SteamServerQueryService().GetPlayerTextAsync(server));

        await rig.Operations.RunAsync(server, "Stop", token => rig.Processes.StopAsync(server, token));

        Assert.Equal(ServerStatus.Stopped, server.Status);
        Assert.False(rig.Processes.IsRunning(server.Id));
        Assert.Equal(ServerStatus.Stopped, Reload(rig).GetServer(server.Id)!.Status);
        Assert.Equal(ServerProcessService.RecordedProcessState.None, rig.Processes.GetRecordedProcessState(server));
        // The exact sequence proves one change per transition, in order, across the start and the
        // stop.
        Assert.Equal(new[] { ServerStatus.Starting, ServerStatus.Running, ServerStatus.Stopping, ServerStatus.Stopped }, changes.ToArray());
        var events = rig.ProcessEvents(server);
        Assert.StartsWith("Server started (PID ", events[0].Message);
        Assert.Equal("Server stopped.", events[1].Message);
        Assert.Equal("Info", events[1].Severity);
        // With the process gone, nothing answers the query, and it yields an empty string rather
        // than throwing.
        Assert.Equal(string.Empty, await new SteamServerQueryService().GetPlayerTextAsync(server));
    }

    [Fact]
    public async Task SecondOperationOnABusyServerIsRefused()
    {
        using var rig = new Rig();
        var server = await rig.AddServerAsync("Bravo", withExecutable: false);
        // The first operation stays pending until release is set, so the server is busy when the
        // second request arrives.
        var release = new TaskCompletionSource<bool>();
        var first = rig.Operations.RunAsync(server, "Install / Update", _ => release.Task);

        var busy = await Assert.ThrowsAsync<ServerOperationBusyException>(() =>
            rig.Operations.RunAsync(server, "Start", token => rig.Processes.StartAsync(server, token)));

        // The refusal names the server and the operation holding it, in the form "<name> is busy
        // with: <operation>".
        Assert.Equal("Bravo is busy with: Install / Update", busy.Message);
        Assert.Equal(server.Id, busy.ServerId);
        Assert.Equal("Install / Update", rig.Operations.GetCurrentOperation(server.Id));
        release.SetResult(true);
        // Awaiting the first operation lets the coordinator clear the busy mark before the next
        // start.
        await first;
        Assert.False(rig.Operations.IsBusy(server.Id));

        // Free again: the start runs, and fails on the missing executable without leaving the server busy or running.
        await Assert.ThrowsAsync<FileNotFoundException>(() =>
            rig.Operations.RunAsync(server, "Start", token => rig.Processes.StartAsync(server, token)));
        // A start that throws still releases the server and leaves its status at Stopped.
        Assert.False(rig.Operations.IsBusy(server.Id));
        Assert.Equal(ServerStatus.Stopped, server.Status);
    }

    [Fact]
    public async Task AServerWithItsPresetKilledByItsPidIsACrashThatTheWatchdogRestarts()
    {
        using var rig = new Rig();
        var server = await rig.AddServerAsync("Charlie");
        // As Add Server applies the preset that the profile offers; then a shorter cooldown.
        GameServerPresetApplyService.Apply(server, rig.Profiles.Get("team-fortress-2")!.Presets.Single());
        // A five-second cooldown with a five-second backoff cap keeps the restart inside the
        // 40-second wait below.
        server.Settings["CrashRestartCooldownSeconds"] = "5";
        rig.Repository.Settings.CrashRestartMaxBackoffSeconds = 5;
        // The watchdog is built now but started only after the crash is asserted, so the Crashed
        // state and the exit event can be seen before any restart replaces them.
        using var watchdog = new ServerCrashWatchdogService(rig.Repository, rig.Processes, rig.Operations, rig.Events, rig.Repository.SaveAsync);
        await rig.Processes.StartAsync(server, CancellationToken.None);
        var firstPid = rig.Processes.TryGetProcess(server.Id)!.Id;
        await UntilAsync(() => Tail(rig, server).Any(l => l.Contains("Server started.")));

        // Killing by PID bypasses StopAsync, so the service sees an exit it did not ask for.
        Process.GetProcessById(firstPid).Kill();

        await UntilAsync(() => server.Status == ServerStatus.Crashed);
        Assert.False(rig.Processes.IsRunning(server.Id));
        var exit = rig.ProcessEvents(server).Last();
        // The unrequested exit is logged at Error severity, with the exit code of the killed
        // process.
        Assert.Equal("Server exited with code 137.", exit.Message);
        Assert.Equal("Error", exit.Severity);

        watchdog.Start();
        await UntilAsync(() => rig.Processes.IsRunning(server.Id) && server.Status == ServerStatus.Running, seconds: 40);
        Assert.Equal(ServerStatus.Running, server.Status);
        // A different PID proves a new process was launched, not the old one found again.
        Assert.NotEqual(firstPid, rig.Processes.TryGetProcess(server.Id)!.Id);
        Assert.Contains(rig.Events.ReadRecent(50, server.Id), e => e.Type == "CrashWatchdog" && e.Message == "Attempting automatic restart after crash.");
    }

    [Fact]
    public async Task ClusteredArkServersStartWithTheirSharedClusterFolder()
    {
        using var rig = new Rig();
        var servers = new List<ServerInstance>();
        foreach (var name in new[] { "Island", "Center" })
        {
            var server = new ServerInstance
            {
                GameId = "ark-survival-evolved",
                Name = name,
                InstallPath = TestEnvironment.NewFolder("ark"),
                Ports = new(StringComparer.OrdinalIgnoreCase) { ["gamePort"] = FreeUdpPort(), ["queryPort"] = FreeUdpPort(), ["rconPort"] = StandInGameServer.FreePort() },
            };
            // The profile decides where the executable sits inside the install folder, so its
            // parent directory is created before the script is written there.
            var executable = rig.Profiles.ResolveExecutable(rig.Profiles.Get(server.GameId)!, server);
            Directory.CreateDirectory(Path.GetDirectoryName(executable)!);
            LayDownWrapper(executable);
            // As Add Server does: the first server names a new cluster, the second joins it.
            ArkClusterService.ConfigureCluster(server, "Valno Cluster", ArkClusterService.PveMode, null, rig.Paths.DataRoot,
                ArkClusterService.GetExistingClusters(servers).FirstOrDefault());
            // Added without saving; the starts below work from these in-memory instances.
            rig.Repository.UpsertServer(server);
            servers.Add(server);
        }
        var folder = ArkClusterService.GetClusterDirectory(servers[0]);
        Assert.Equal(folder, ArkClusterService.GetClusterDirectory(servers[1]));
        // Configuring the cluster only fixes the path; the folder appears once a server starts.
        Assert.False(Directory.Exists(folder));

        foreach (var server in servers)
        {
            await rig.Processes.StartAsync(server, CancellationToken.None);
            var commandLine = File.ReadAllText($"/proc/{rig.Processes.TryGetProcess(server.Id)!.Id}/cmdline").Replace('\0', ' ');
            // The trailing space checks that the folder path ends the argument, so a longer path
            // sharing the same prefix would not pass.
            Assert.Contains("-ClusterDirOverride=" + folder + " ", commandLine);
        }
        Assert.True(Directory.Exists(folder));
        // Stopped explicitly so no game process outlives the test.
        foreach (var server in servers) await rig.Processes.StopAsync(server, CancellationToken.None);
    }

    [Fact]
    public async Task AutoStartStartsOnlyTheMarkedServers()
    {
        using var rig = new Rig();
        var marked = await rig.AddServerAsync("Delta");
        // One server is marked by the AutoStart property, the next by the AutoStartWithManager
        // setting, and the third by neither.
        marked.AutoStart = true;
        var bySetting = await rig.AddServerAsync("Echo");
        bySetting.Settings["AutoStartWithManager"] = "true";
        var unmarked = await rig.AddServerAsync("Foxtrot");

        // The service gets the coordinator and the event log alongside the repository and process
        // service.
        await new ServerAutoStartService(rig.Repository, rig.Processes, rig.Operations, rig.Events).StartConfiguredServersAsync();

        Assert.True(rig.Processes.IsRunning(marked.Id));
        Assert.True(rig.Processes.IsRunning(bySetting.Id));
        Assert.False(rig.Processes.IsRunning(unmarked.Id));
        // The unmarked server is left alone, still Stopped.
        Assert.Equal(ServerStatus.Stopped, unmarked.Status);
    }

    [Fact]
    public async Task ALaterSessionAdoptsARecordedProcessAndSeesWhenItIsGone()
    {
        using var rig = new Rig();
        var server = await rig.AddServerAsync("Golf");
        var first = rig.Processes;
        // Started on the first service, whose process record is what the later session reads.
        await first.StartAsync(server, CancellationToken.None);
        var pid = first.TryGetProcess(server.Id)!.Id;
        // As when the app closes with the background agent in use: the server keeps running.
        first.KillServersOnDispose = false;
        first.Dispose();
        // The saved file still says Running after the first service is disposed, because its
        // process was left alive.
        Assert.Equal(ServerStatus.Running, Reload(rig).GetServer(server.Id)!.Status);

        using var later = rig.NewProcesses();
        // The later service reports the recorded process as running and adopted, with the same
        // PID.
        Assert.True(later.IsRunning(server.Id));
        Assert.True(later.IsAdopted(server.Id));
        Assert.Equal(pid, later.TryGetProcess(server.Id)!.Id);
        // Commands to an adopted process are refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => later.SendCommandAsync(server.Id, "status"));

        // An adopted process can still be stopped.
        await later.StopAsync(server, CancellationToken.None);
        Assert.Equal(ServerStatus.Stopped, server.Status);
        Assert.False(later.IsRunning(server.Id));

        // A record whose process has ended reads as Gone (what the agent's sweep acts on).
        server.Settings["Process.Id"] = pid.ToString();
        Assert.Equal(ServerProcessService.RecordedProcessState.Gone, later.GetRecordedProcessState(server));
        Assert.False(later.IsRunning(server.Id));
        // ClearRecordedProcess removes that record, after which the state reads None.
        ServerProcessService.ClearRecordedProcess(server);
        Assert.Equal(ServerProcessService.RecordedProcessState.None, later.GetRecordedProcessState(server));
    }

    /// <summary>
    /// The server's last 200 console lines, as the process service keeps them.
    /// </summary>
    private static IReadOnlyList<string> Tail(Rig rig, ServerInstance server) => rig.Processes.ReadConsoleTail(server, 200);

    /// <summary>
    /// A second repository loaded from the Rig's folder sees only what was saved.
    /// </summary>
    private static JsonRepository Reload(Rig rig)
    {
        var repository = new JsonRepository(rig.Paths);
        repository.Load();
        return repository;
    }

    /// <summary>
    /// Port 0 lets the OS pick a free loopback UDP port. The socket closes on return, so the port
    /// is only likely, not certain, to stay free until the server binds it.
    /// </summary>
    private static int FreeUdpPort()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// The profile's executable as the SteamCMD stand-in lays it down: a shell script that execs the
    /// game server stand-in, so the process id is the stand-in's own.
    /// </summary>
    private static void LayDownWrapper(string path)
    {
        // "$@" passes every argument through unchanged, and the single quotes keep a script path
        // with spaces as one word.
        File.WriteAllText(path, "#!/bin/sh\nexec python3 '" + GameServerScript + "' \"$@\"\n");
        // The script needs the execute bit before the process service can launch it, and waiting
        // for chmod makes sure the bit is set before returning.
        using var chmod = Process.Start(new ProcessStartInfo("chmod", "+x \"" + path + "\"") { UseShellExecute = false })!;
        chmod.WaitForExit();
    }

    /// <summary>
    /// Looked up once for the class; if the script is not found, the type initialiser throws and
    /// every test that touches it fails.
    /// </summary>
    private static readonly string GameServerScript = FindGameServerScript();

    private static string FindGameServerScript()
    {
        // Walks up from the test binaries' folder to the filesystem root, so the script is found
        // at any build output depth.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "stubs", "gameserver", "gameserver.py");
            if (File.Exists(candidate)) return candidate;
        }

        throw new FileNotFoundException("stubs/gameserver/gameserver.py was not found above the test folder.");
    }
}
