/*
 * Exercises the installers and updaters: SteamCMD install, update with a pre-update backup, and
 * failure output; SteamCMD discovery, repair and workshop download; a server jar chosen by version
 * and checked by SHA-1, then started and stopped; direct-download and GitHub-release installs
 * checked by SHA-256; update-feed channels and refusal of unsigned packages; profile pack import;
 * and install-provider rules. Each test builds its own services over a fresh folder through
 * NewServices. The AppHost collection keeps these tests from running in parallel with others in
 * that collection, which matters because some change process-wide environment variables.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ValnoVik.Models;
using ValnoVik.Services;
using ValnoVik.Services.Addons;

namespace ValnoVik.Tests;

/// <summary>
/// The installers and updaters against the stand-ins: SteamCMD (stubs/steamcmd) and the web
/// stand-in's Mojang, GitHub, SteamCMD download and update-feed hosts.
/// </summary>
[Collection("AppHost")]
public class InstallTests
{
    /// <summary>
    /// Resolved once by walking up from the test output folder to the one that holds stubs. The
    /// executable at this path is what SteamCmdService runs once SteamCmdPath points at it.
    /// </summary>
    private static readonly string SteamCmdStandIn = RepoPath("stubs", "steamcmd", "steamcmd.exe");

    [Fact]
    public async Task SteamServerIsInstalledThenUpdatedWithABackupAndAFailureShowsSteamCmdOutput()
    {
        // A fresh data folder per test means the backup list starts empty and the repository holds
        // only the servers added here.
        var (paths, repo, events, backups, profiles) = NewServices();
        repo.Settings.SteamCmdPath = SteamCmdStandIn;
        var steamCmd = new SteamCmdService(paths, repo, events, backups);
        var server = AddServer(paths, repo, "valheim");
        var statuses = new List<ServerStatus>();
        var output = new List<string>();
        // The handler records the server's status at the moment each output line arrives, which is
        // how the transient Installing and Updating states are observed. The lock guards both
        // lists in case lines arrive on another thread.
        steamCmd.OutputReceived += (_, line) => { lock (output) { output.Add(line); statuses.Add(server.Status); } };
        var profile = profiles.Get("valheim")!;

        // The first run into an empty folder is an install, so no backup is taken even though one
        // is requested, as the empty backup list shows.
        await steamCmd.InstallOrUpdateAsync(server, profile, validate: false, createPreUpdateBackup: true);

        Assert.True(File.Exists(Path.Combine(server.InstallPath, "valheim_server.exe")));
        Assert.Contains(ServerStatus.Installing, statuses);
        Assert.Equal(ServerStatus.Stopped, repo.GetServer(server.Id)!.Status);
        Assert.Empty(backups.ListBackups(server));

        statuses.Clear();
        // The second run over existing files is an update: the status passes through Updating and
        // exactly one backup is made.
        await steamCmd.InstallOrUpdateAsync(server, profile, validate: true, createPreUpdateBackup: true);

        Assert.Contains(ServerStatus.Updating, statuses);
        Assert.Equal(ServerStatus.Stopped, server.Status);
        Assert.Single(backups.ListBackups(server));
        Assert.Contains(output, line => line.Contains("Success! App '896660'"));

        // The SteamCMD executable reads this variable and reports a failed install. The thrown
        // message carries its error line, and the status still returns to Stopped.
        Environment.SetEnvironmentVariable("STEAMCMD_STUB_FAIL", "1");
        try
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                steamCmd.InstallOrUpdateAsync(server, profile, validate: false, createPreUpdateBackup: false));
            Assert.Contains("ERROR! Failed to install app '896660'", error.Message);
            Assert.Equal(ServerStatus.Stopped, server.Status);
        }
        finally
        {
            // Cleared in finally so a failing assertion cannot leave later SteamCMD runs failing
            // too.
            Environment.SetEnvironmentVariable("STEAMCMD_STUB_FAIL", null);
        }
    }

    [Fact]
    public async Task SteamCmdIsFoundAndRepairedFromValvesDownload()
    {
        var (paths, repo, events, backups, _) = NewServices();
        var discovery = new SteamCmdDiscoveryService();
        // Given an explicit executable path, discovery returns it as a full path.
        Assert.Equal(Path.GetFullPath(SteamCmdStandIn), await discovery.FindSteamCmdAsync(SteamCmdStandIn, null));

        // The download's steamcmd.exe runs the stand-in in STEAMCMD_STUB_HOME.
        Environment.SetEnvironmentVariable("STEAMCMD_STUB_HOME", Path.GetDirectoryName(SteamCmdStandIn));
        Directory.CreateDirectory(paths.SteamCmd);
        // A text file in place of the executable gives repair a broken install to replace.
        File.WriteAllText(Path.Combine(paths.SteamCmd, "steamcmd.exe"), "broken");
        var steamCmd = new SteamCmdService(paths, repo, events, backups);

        // Repair moves the old folder aside into a single SteamCMD-backup-* directory under the
        // data root, installs a working executable, and points SteamCmdPath at it, where discovery
        // then finds it.
        await steamCmd.RepairSteamCmdAsync();

        Assert.Equal(Path.Combine(paths.SteamCmd, "steamcmd.exe"), repo.Settings.SteamCmdPath);
        Assert.Single(Directory.GetDirectories(paths.DataRoot, "SteamCMD-backup-*"));
        Assert.Equal(repo.Settings.SteamCmdPath, await discovery.FindSteamCmdAsync(paths.SteamCmd, null));
        var server = AddServer(paths, repo, "valheim");
        // The workshop item lands under steamapps/workshop/content/<app id>/<item id> inside the
        // server's install path. The app id is taken from the profile passed here.
        await steamCmd.UpdateWorkshopItemAsync(server, new GameProfile { DisplayName = "Valheim", SteamAppId = 896660 }, "123456");
        Assert.True(Directory.Exists(Path.Combine(server.InstallPath, "steamapps", "workshop", "content", "896660", "123456")));
    }

    [Fact]
    public async Task MinecraftServerJarOfTheChosenVersionIsInstalledWithItsHashChecked()
    {
        var (paths, repo, events, backups, profiles) = NewServices();
        var minecraft = new MinecraftJavaServerInstallService(repo, events, backups);
        var server = AddServer(paths, repo, "minecraft-java");
        // This setting chooses which server jar is downloaded. The metadata read back afterwards
        // records the same version.
        server.Settings["minecraftVersion"] = "1.16.5";

        await minecraft.InstallOrUpdateAsync(server, profiles.Get("minecraft-java")!, validate: false, createPreUpdateBackup: true);

        // The expected hash comes from the live manifest: find the entry whose id is 1.16.5,
        // follow its url, and read downloads.server.sha1 from that document.
        var versionJson = await DownloadJsonAsync("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json",
            m => m.GetProperty("versions").EnumerateArray().First(v => v.GetProperty("id").GetString() == "1.16.5").GetProperty("url").GetString()!);
        var expectedSha1 = versionJson.GetProperty("downloads").GetProperty("server").GetProperty("sha1").GetString();
        using (var sha1 = SHA1.Create())
        using (var jar = File.OpenRead(Path.Combine(server.InstallPath, "server.jar")))
            Assert.Equal(expectedSha1, Hex(sha1.ComputeHash(jar)));
        var metadata = MinecraftJavaServerInstallService.TryReadInstalledMetadata(server.InstallPath);
        Assert.Equal(new MinecraftJavaInstallMetadata("1.16.5", 8), metadata);
        Assert.Equal(ServerStatus.Stopped, server.Status);

        // With no eula.txt the EULA is not accepted. A commented-out true followed by eula=false
        // also counts as not accepted, while eula=TRUE is accepted, so the value is compared
        // without regard to case.
        Assert.False(MinecraftJavaServerInstallService.IsEulaAccepted(server.InstallPath));
        File.WriteAllText(Path.Combine(server.InstallPath, "eula.txt"), "#eula=true\neula=false\n");
        Assert.False(MinecraftJavaServerInstallService.IsEulaAccepted(server.InstallPath));
        File.WriteAllText(Path.Combine(server.InstallPath, "eula.txt"), "# By changing the setting below to TRUE...\neula=TRUE\n");
        Assert.True(MinecraftJavaServerInstallService.IsEulaAccepted(server.InstallPath));

        // Expects a java executable on PATH. The banner becomes the assertion message if parsing
        // fails. A path that does not exist returns false rather than throwing.
        Assert.True(MinecraftJavaServerInstallService.TryGetJavaMajorVersion("java", out var major, out var banner), banner);
        Assert.True(major >= 8);
        Assert.False(MinecraftJavaServerInstallService.TryGetJavaMajorVersion(Path.Combine(server.InstallPath, "no-java"), out _, out _));

        // The installed jar starts (it runs the game server stand-in) and stops.
        server.Settings["javaMaxMemory"] = "1G";
        // A free port, with rcon and query off, keeps the started process from contending for
        // ports with other listeners.
        File.WriteAllText(Path.Combine(server.InstallPath, "server.properties"),
            $"server-port={FreePort()}\nenable-rcon=false\nenable-query=false\n");
        using var processes = new ServerProcessService(repo, profiles, events);
        await processes.StartAsync(server, CancellationToken.None);
        // Polls the console tail up to 100 times at 100 ms intervals, about ten seconds, for the
        // "Done (" line that marks a finished start.
        for (var i = 0; i < 100 && !processes.ReadConsoleTail(server, 100).Any(l => l.Contains("Done (")); i++) await Task.Delay(100);
        Assert.Contains(processes.ReadConsoleTail(server, 100), l => l.Contains("Done ("));
        await processes.StopAsync(server, CancellationToken.None);
        Assert.False(processes.IsRunning(server.Id));
    }

    [Fact]
    public async Task DirectDownloadAndGitHubReleaseAreHashCheckedAndAWrongHashLeavesNothing()
    {
        var (paths, repo, events, backups, _) = NewServices();
        var external = new ExternalServerInstallService(repo, events, backups);

        // A direct download, unpacked with its single top folder ("addons/") stripped.
        var direct = AddServer(paths, repo, "counter-strike-2");
        var url = "https://github.com/roflmuffin/CounterStrikeSharp/releases/download/v1.0.305/counterstrikesharp-build-305-windows-1a2b3c4.zip";
        // The hash is computed from the same URL at run time, so it matches whatever bytes the
        // host serves.
        var directProfile = new GameProfile
        {
            DisplayName = "CSS", InstallProvider = "DirectDownload",
            InstallSource = new ExternalInstallSource { Url = url, Sha256 = await Sha256Of(url), Extract = true }
        };
        await external.InstallOrUpdateAsync(direct, directProfile, false, true);
        Assert.True(File.Exists(Path.Combine(direct.InstallPath, "counterstrikesharp", "api", "CounterStrikeSharp.API.txt")));

        // A GitHub release asset picked by pattern, checked against GitHub's digest; a preserved
        // file that exists is kept.
        var rust = AddServer(paths, repo, "rust");
        // This file exists before the install at a path listed in PreservePaths, and its "mine"
        // content must survive the install.
        var kept = Path.Combine(rust.InstallPath, "RustDedicated_Data", "Managed", "Oxide.Core.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(kept)!);
        File.WriteAllText(kept, "mine");
        var rustProfile = new GameProfile
        {
            DisplayName = "Oxide", InstallProvider = "GitHubRelease",
            InstallSource = new ExternalInstallSource
            {
                GitHubRepo = "OxideMod/Oxide.Rust", AssetPattern = "Oxide.Rust.*", Extract = true, StripTopLevelFolder = false,
                PreservePaths = ["RustDedicated_Data/Managed/Oxide.Core.dll"]
            }
        };
        // With StripTopLevelFolder false the archive keeps its layout, so RustDedicated_Data ends
        // up directly under the install path.
        await external.InstallOrUpdateAsync(rust, rustProfile, false, false);
        Assert.True(File.Exists(Path.Combine(rust.InstallPath, "RustDedicated_Data", "Managed", "Oxide.Rust.dll")));
        Assert.Equal("mine", File.ReadAllText(kept));

        var wrong = AddServer(paths, repo, "counter-strike-2");
        // Replaces the expected hash with one the downloaded bytes do not have.
        directProfile.InstallSource.Sha256 = new string('0', 64);
        // The mismatch throws InvalidDataException naming SHA-256. No install folder remains
        // afterwards, and the status is back to Stopped.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => external.InstallOrUpdateAsync(wrong, directProfile, false, true));
        Assert.Contains("SHA-256", error.Message);
        Assert.False(Directory.Exists(wrong.InstallPath));
        Assert.Equal(ServerStatus.Stopped, wrong.Status);
    }

    [Fact]
    public async Task TShockIsInstalledFromItsGitHubReleaseThenStartsAndListsAPlayerWhoJoins()
    {
        // PlayerRig supplies the host. StartAsync is given the player name that must later appear
        // as the only player online.
        using var rig = new PlayerRig();
        var server = await rig.AddServerAsync("terraria-tshock");

        await rig.StartAsync(server, "Guide");

        await UntilAsync(() => rig.Host.PlayerTools.GetOnline(server.Id).Count == 1);
        Assert.Equal("Guide", rig.Host.PlayerTools.GetOnline(server.Id).Single().Name);
    }

    [Fact]
    public async Task AppUpdateIsFoundOnItsChannelAndAnUnsignedPackageIsNeverInstalledOrRestored()
    {
        const string feed = "https://updates.servermanager.example/api/updates/server-manager";
        // The channel is supplied through a delegate. Beta comes back as beta, so channel names
        // are compared and reported in lowercase.
        var stable = await new UpdateService(feed, () => "stable").CheckForUpdateAsync();
        Assert.True(stable.IsUpdateAvailable);
        Assert.Equal(("1.0.0", "1.1.0", "stable"), (stable.CurrentVersion, stable.LatestVersion, stable.Channel));
        Assert.Equal(["Stand-in release 1.1.0."], stable.Manifest.ReleaseNotes);
        var beta = await new UpdateService(feed, () => "Beta").CheckForUpdateAsync();
        Assert.Equal(("1.2.0", "beta"), (beta.LatestVersion, beta.Channel));

        // The feed carries no publisher signature, and this build pins no signing key.
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => new UpdateService(feed).DownloadAndLaunchUpdaterAsync(stable));
        Assert.Contains("signature", refused.Message);
        // No package has been kept yet, so there is nothing to roll back to.
        Assert.Null(UpdateService.FindRollbackCandidate());

        var package = Path.Combine(TestEnvironment.NewFolder("rollback"), "old.zip");
        File.WriteAllText(package, "previous version");
        string sha;
        using (var sha256 = SHA256.Create())
            sha = Hex(sha256.ComputeHash(File.ReadAllBytes(package)));
        var store = UpdateRollbackStore.CreateDefault();
        // The package is kept with its true SHA-256 and length but a signature that does not
        // verify, so restoring fails on the signature.
        store.Keep(package, "0.9.0", sha, new FileInfo(package).Length, "not-a-signature");
        var candidate = UpdateService.FindRollbackCandidate();
        Assert.Equal("0.9.0", candidate!.Version);
        Assert.Contains("signature", Assert.Throws<InvalidDataException>(() => UpdateService.RestorePreviousVersion(candidate)).Message);
        // After bytes are appended the stored package no longer matches its hash. The error now
        // names SHA-256 instead of the signature, which shows the hash is checked before the
        // signature.
        File.AppendAllText(store.GetPackagePath(candidate), "changed");
        Assert.Contains("SHA-256", Assert.Throws<InvalidDataException>(() => UpdateService.RestorePreviousVersion(candidate)).Message);
    }

    [Fact]
    public async Task ProfilePackIsDownloadedImportedWithABackupAndListedAfterReload()
    {
        var paths = new AppPaths(TestEnvironment.NewFolder("profiles"));
        Directory.CreateDirectory(paths.Profiles);
        var oldValheim = Path.Combine(paths.Profiles, "valheim.json");
        // An older valheim.json gives the import something to back up and replace.
        File.WriteAllText(oldValheim, "{\"gameId\":\"valheim\",\"displayName\":\"Old Valheim\"}");
        var updates = new GameProfileUpdateService(paths, "https://updates.servermanager.example/api/updates/game-profiles");

        var check = await updates.CheckForUpdateAsync();
        Assert.True(check.IsUpdateAvailable && check.IsCompatible);
        // With no version recorded yet, the installed version reads none.
        Assert.Equal(("none", "2025.3.1"), (check.InstalledVersion, check.LatestVersion));

        var package = await updates.DownloadPackageAsync(check);
        // The import overwrites existing profiles after copying the replaced valheim.json under
        // ProfileBackups, as the backup assertion below checks.
        var result = await new GameProfilePackImportService().ImportAsync(package, paths.Profiles, true);
        // Recording the installed version is what makes the final check report no update.
        updates.MarkInstalled(check.LatestVersion);
        GameProfileUpdateService.TryDeletePackage(package);

        Assert.False(File.Exists(package));
        Assert.True(result.ImportedCount > 10, result.Summary);
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(paths.DataRoot, "ProfileBackups"), "valheim.json", SearchOption.AllDirectories));
        Assert.Contains("Old Valheim", File.ReadAllText(backup));
        var profiles = new GameProfileService(paths);
        profiles.Load();
        Assert.Equal("Valheim", profiles.Get("valheim")!.DisplayName);
        Assert.False((await updates.CheckForUpdateAsync()).IsUpdateAvailable);

        // A zip without game profiles imports nothing.
        var empty = Path.Combine(TestEnvironment.NewFolder("pack"), "empty.zip");
        using (var zip = ZipFile.Open(empty, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("notes.json").Open()))
                writer.Write("{\"title\":\"no profile\"}");
        Assert.Equal(0, (await new GameProfilePackImportService().ImportAsync(empty, paths.Profiles, true)).ImportedCount);
    }

    /// <summary>
    /// Null normalizes to SteamCmd, and surrounding spaces and letter case are ignored. Among these
    /// cases, SteamCmd, MinecraftJava and GitHubRelease support managed install, and only
    /// GitHubRelease counts as external.
    /// </summary>
    [Theory]
    [InlineData(null, "SteamCmd", true, false)]
    [InlineData(" minecraftjava ", "MinecraftJava", true, false)]
    [InlineData("GitHubRelease", "GitHubRelease", true, true)]
    [InlineData("Manual", "Manual", false, false)]
    [InlineData("Ftp", "Ftp", false, false)]
    public void InstallProviderRules(string? provider, string normalized, bool managed, bool external)
    {
        var profile = new GameProfile { InstallProvider = provider! };
        Assert.Equal(normalized, GameInstallProvider.Normalize(provider));
        Assert.Equal(managed, GameInstallProvider.SupportsManagedInstall(profile));
        Assert.Equal(external, GameInstallProvider.IsExternal(profile));
    }

    /// <summary>
    /// Builds the services the installers share over a fresh folder. DefaultBackupPath gives
    /// BackupService a place inside that folder to write.
    /// </summary>
    private static (AppPaths, JsonRepository, EventLogService, BackupService, GameProfileService) NewServices()
    {
        var paths = new AppPaths(TestEnvironment.NewFolder("install"));
        paths.EnsureCreated();
        var repo = new JsonRepository(paths);
        repo.Load();
        repo.Settings.DefaultBackupPath = Path.Combine(paths.DataRoot, "ServerBackups");
        var profiles = new GameProfileService(paths);
        profiles.Load();
        var events = new EventLogService(paths);
        return (paths, repo, events, new BackupService(paths, repo, profiles, events, new AlertNotificationService(paths.DataRoot)), profiles);
    }

    private static ServerInstance AddServer(AppPaths paths, JsonRepository repo, string gameId)
    {
        // A random folder name under Servers keeps every server's install path unique and
        // initially absent.
        var server = new ServerInstance { GameId = gameId, Name = gameId + " test", InstallPath = Path.Combine(paths.Servers, Guid.NewGuid().ToString("N")) };
        repo.UpsertServer(server);
        return server;
    }

    private static async Task<string> Sha256Of(string url)
    {
        using var client = new HttpClient();
        using var sha = SHA256.Create();
        return Hex(sha.ComputeHash(await client.GetByteArrayAsync(url)));
    }

    /// <summary>
    /// Downloads a manifest, lets pick choose a URL from it, then downloads that document. Clone is
    /// needed because both JsonDocuments are disposed when the method returns.
    /// </summary>
    private static async Task<JsonElement> DownloadJsonAsync(string manifestUrl, Func<JsonElement, string> pick)
    {
        using var client = new HttpClient();
        using var manifest = JsonDocument.Parse(await client.GetStringAsync(manifestUrl));
        using var version = JsonDocument.Parse(await client.GetStringAsync(pick(manifest.RootElement)));
        return version.RootElement.Clone();
    }

    /// <summary>
    /// Binding to port 0 lets the operating system choose a free port, which is read back and then
    /// released for the server to use.
    /// </summary>
    private static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// BitConverter gives bytes 0x1F, 0xA0 as 1F-A0; removing the dash and lowercasing gives 1fa0.
    /// </summary>
    private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();

    /// <summary>
    /// Walks up parent folders from the output directory until one contains stubs. If none does,
    /// dir ends as null and the ! dereference throws.
    /// </summary>
    private static string RepoPath(params string[] parts)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
        return Path.Combine(new[] { dir!.FullName }.Concat(parts).ToArray());
    }
}
