/*
 * Exercises the mod features end to end against local services for Modrinth, CurseForge, the Steam
 * Web API and SteamCMD: Modrinth planning, installing, updating, adopting, rolling back and pack
 * import; CurseForge key handling; plain mod zips; Steam Workshop downloads and install rules; and
 * mod-list packages. Every test shares one lazily built AppHost, so its repository, settings and
 * CurseForge key persist from test to test. Each test makes its own servers in fresh folders
 * through AddServer or FabricServer. Install state is then driven through ModManagerService or the
 * workshop services, and the result is checked on disk and in stored state.
 */
using System.IO.Compression;
using System.Text.Json;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Tests;

/// <summary>
/// Mods against the stand-ins: the web stand-in's Modrinth, CurseForge and Steam Web API hosts
/// (stubs/web/mods.py, gametools.py) and the SteamCMD stand-in's Workshop downloads. The collection
/// keeps these apart from other tests that change the SteamCMD stand-in's environment.
/// </summary>
[Collection("SteamCMD stand-in")]
public class ModsTests
{
    /// <summary>
    /// Saved as the CurseForge key only inside the CurseForge test, which clears the key again in
    /// its finally block.
    /// </summary>
    private const string CurseForgeKey = "$2a$10$standInCurseForgeKeyForTestsOnly0000000000000000000000";
    /// <summary>
    /// Steam Workshop item ID that the Workshop tests expect to download under the name "Brita's
    /// Weapon Pack".
    /// </summary>
    private const string WeaponPack = "2169435993";
    /// <summary>
    /// Second Workshop item ID, named "Tsar's Common Library"; its folder holds
    /// mods/Mod&lt;id&gt;/mod.info, which the link and copy rules check.
    /// </summary>
    private const string CommonLibrary = "2392709985";
    /// <summary>
    /// Walks five folders up from the test build output to the repository root, then down to the
    /// steamcmd.exe that serves Workshop downloads.
    /// </summary>
    private static readonly string SteamCmdStandIn = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs", "steamcmd", "steamcmd.exe"));

    /// <summary>
    /// One host for the whole class, built on first use, so servers, settings and saved keys
    /// persist from one test to the next; the collection attribute keeps other SteamCMD tests from
    /// running alongside.
    /// </summary>
    private static readonly Lazy<AppHost> Host = new(() =>
    {
        var host = new AppHost();
        // Points SteamCMD at the local executable before any Workshop test asks the host to
        // download.
        host.Initialize(false);
        host.Settings.SteamCmdPath = SteamCmdStandIn;
        return host;
    });

    // ------------------------------------------------------------------ Minecraft (Modrinth)

    [Fact]
    public async Task ModrinthSearchThenPlanInstallsTheModWithItsRequiredDependency()
    {
        var (mods, server) = FabricServer();
        // FabricServer's launcher jar and minecraftVersion setting are what give the fabric /
        // 1.20.1 / mods result asserted next.
        var platform = mods.DetectPlatform(server);
        Assert.Equal(("fabric", "1.20.1", "mods"), (platform.Loader, platform.GameVersion, platform.ModsFolder));

        var hit = (await mods.Modrinth.SearchAsync("glowbugs", "mod", platform.Loader, platform.GameVersion, 0, default)).First();
        // Asks only for versions whose loaders fit the detected platform for a plain mod and whose
        // game version matches, then keeps the one PickBest chooses.
        var version = ModManagerService.PickBest(await mods.Modrinth.GetVersionsAsync(hit.ProjectId, ModManagerService.CompatibleLoaders(platform, ManagedModKind.Mod), platform.GameVersion, default));
        var plan = await mods.PlanAsync(server, [new ModPlanItem { Version = version!, Kind = ManagedModKind.Mod, Title = hit.Title }], default);

        // The plan lists the requested mod first, followed by the dependency it pulled in,
        // although only one item was requested.
        Assert.Equal(new[] { "Glowbugs 1.1.0", "Lumen Lib 1.0.0" }, plan.Items.Select(i => i.Title + " " + i.Version.VersionNumber));
        Assert.True(plan.Items[1].IsDependency);
        Assert.Empty(plan.Warnings);

        var result = await mods.ExecutePlanAsync(server, plan, null, default);

        Assert.Equal(2, result.Applied);
        var state = mods.Load(server);
        Assert.Equal(new[] { "Glowbugs", "Lumen Lib" }, state.Mods.Select(m => m.Name).OrderBy(n => n));
        // Every recorded SHA-1 must match the jar actually written, so the stored state describes
        // the files on disk.
        foreach (var entry in state.Mods)
            Assert.Equal(entry.Sha1, ModHttp.HashFile(Path.Combine(server.InstallPath, "mods", entry.FileName)).Sha1);
        // The dependency is recorded on the requesting mod by Modrinth project ID, not by version
        // ID.
        Assert.Equal(new[] { "LmnLib01" }, state.Mods.Single(m => m.Name == "Glowbugs").RequiredProjectIds);
    }

    [Fact]
    public async Task APlanFlagsAModIncompatibleWithAnInstalledOneAndADownloadWithTheWrongHashIsRejected()
    {
        var (mods, server) = FabricServer();
        // Installing this version also brings in its dependency, which is why two mods are
        // expected in state later on.
        await InstallAsync(mods, server, "GlwB1100");

        var shadowCull = (await mods.Modrinth.GetVersionAsync("ShdC0300", default))!;
        var plan = await mods.PlanAsync(server, [new ModPlanItem { Version = shadowCull, Kind = ManagedModKind.Mod, Title = "Shadow Cull" }], default);
        // An incompatibility is only a warning in the description; it does not block
        // ExecutePlanAsync, which is called next.
        Assert.Contains("WARNING: Shadow Cull is incompatible with installed Glowbugs.", plan.Describe());

        // Changing the expected SHA-512 on the shared version object, after planning, makes the
        // downloaded file fail verification during execution.
        shadowCull.PrimaryFile!.Sha512 = new string('0', 128);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => mods.ExecutePlanAsync(server, plan, null, default));
        Assert.Contains("sha512 mismatch", error.Message);
        // A failed download leaves no jar in mods and no leftover file in the per-server staging
        // folder under the data root.
        Assert.False(File.Exists(Path.Combine(server.InstallPath, "mods", "shadow-cull-0.3.0.jar")));
        Assert.Empty(Directory.GetFiles(Path.Combine(Host.Value.Paths.DataRoot, "mod-manager", server.Id, "staging")));
        // The two mods installed before the failed plan are still recorded, so the failure changed
        // nothing in state.
        Assert.Equal(2, mods.Load(server).Mods.Count);
        // GetVersionAsync gives null for an unknown ID instead of throwing.
        Assert.Null(await mods.Modrinth.GetVersionAsync("no-such-version", default));
    }

    [Fact]
    public async Task ModsAreDisabledEnabledAndRemovedAndChangesWhileRunningWaitForTheNextStart()
    {
        var (mods, server) = FabricServer();
        await InstallAsync(mods, server, "GlwB1100");
        var glowbugs = mods.Load(server).Mods.Single(m => m.Name == "Glowbugs");
        var jar = Path.Combine(server.InstallPath, "mods", glowbugs.FileName);

        // Disabling renames the jar with a .disabled suffix and keeps its record, with Enabled set
        // to false.
        await mods.SetEnabledAsync(server, [glowbugs.Id], false, null, default);
        Assert.True(File.Exists(jar + ".disabled") && !File.Exists(jar));
        Assert.False(mods.Load(server).Mods.Single(m => m.Id == glowbugs.Id).Enabled);

        // While the server counts as running, the change is queued: the result says Queued and the
        // file keeps its .disabled name.
        server.Status = ServerStatus.Running;
        var queued = await mods.SetEnabledAsync(server, [glowbugs.Id], true, null, default);
        Assert.True(queued.Queued);
        Assert.True(File.Exists(jar + ".disabled"));
        server.Status = ServerStatus.Stopped;
        // The start hook applies the queued change and clears the pending list, so the status must
        // be Stopped again before it runs.
        await Host.Value.Processes.BeforeStartAsync!(server, default);
        Assert.True(File.Exists(jar) && !File.Exists(jar + ".disabled"));
        Assert.Empty(mods.Load(server).Pending);

        // Removing every recorded mod deletes the jars, leaving both the state and the mods folder
        // empty.
        await mods.RemoveAsync(server, mods.Load(server).Mods.Select(m => m.Id).ToList(), null, default);
        Assert.Empty(mods.Load(server).Mods);
        Assert.Empty(Directory.GetFiles(Path.Combine(server.InstallPath, "mods")));
    }

    [Fact]
    public async Task UpdatesAreFoundForTheServersLoaderAndGameVersionAndApplied()
    {
        var (mods, server) = FabricServer();
        // Installs the older Glowbugs version so that exactly one newer, compatible version is
        // available.
        await InstallAsync(mods, server, "GlwB1000");

        var candidate = Assert.Single(await mods.CheckUpdatesAsync(server, null, default));
        Assert.Equal(("Glowbugs", "1.1.0"), (candidate.Entry.Name, candidate.Latest.VersionNumber));

        // UpdateAllAsync returns how many mods it updated; the dependency is already current, so
        // only one counts.
        Assert.Equal(1, await mods.UpdateAllAsync(server, null, default));

        var glowbugs = mods.Load(server).Mods.Single(m => m.Name == "Glowbugs");
        Assert.Equal(("1.1.0", "glowbugs-1.1.0.jar"), (glowbugs.VersionNumber, glowbugs.FileName));
        Assert.NotNull(glowbugs.UpdatedUtc);
        // The update swaps the Glowbugs jar for the new file name and removes the old one, and
        // leaves the dependency's jar alone.
        Assert.Equal(new[] { "glowbugs-1.1.0.jar", "lumen-lib-1.0.0.jar" }, Directory.GetFiles(Path.Combine(server.InstallPath, "mods")).Select(Path.GetFileName).OrderBy(n => n));
        // Once updated, nothing more is offered.
        Assert.Empty(await mods.CheckUpdatesAsync(server, null, default));
    }

    [Fact]
    public async Task UnmanagedJarsAreAdoptedAndIdentifiedOnModrinthByTheirHash()
    {
        var (mods, server) = FabricServer();
        var folder = Path.Combine(server.InstallPath, "mods");
        var glowbugs = (await mods.Modrinth.GetVersionAsync("GlwB1000", default))!.PrimaryFile!;
        // Downloads a real Glowbugs jar under an unrelated file name, so it can only be recognised
        // by its hash.
        await ModHttp.DownloadAsync(glowbugs.Url, Path.Combine(folder, "fireflies.jar"), 1 << 20, null, default);
        // A jar the host cannot recognise, already disabled through its suffix.
        File.WriteAllBytes(Path.Combine(folder, "homemade.jar.disabled"), [1, 2, 3]);

        // Both unmanaged files are adopted: one matched on Modrinth by hash, the other kept as a
        // manual entry.
        Assert.Equal(2, await mods.AdoptUnmanagedAsync(server, null, default));

        var state = mods.Load(server);
        var identified = state.Mods.Single(m => m.FileName == "fireflies.jar");
        Assert.Equal((ManagedModSource.Modrinth, "Glowbugs", "GlwB1000"), (identified.Source, identified.Name, identified.VersionId));
        // The adopted entry is stored under the name without the .disabled suffix, and is marked
        // disabled.
        var manual = state.Mods.Single(m => m.FileName == "homemade.jar");
        Assert.Equal((ManagedModSource.Manual, false), (manual.Source, manual.Enabled));
        // Running adoption again finds nothing, since both files are now managed.
        Assert.Equal(0, await mods.AdoptUnmanagedAsync(server, null, default));
    }

    [Fact]
    public async Task TheHealthCenterRollsBackTheLastModChangeFromItsSnapshot()
    {
        var (mods, server) = FabricServer();
        await InstallAsync(mods, server, "GlwB1100");
        // Remembers the file list after the install (mod plus dependency) so the rollback can be
        // compared against it.
        var before = mods.Load(server).Mods.Select(m => m.FileName).OrderBy(n => n).ToList();
        await mods.RemoveAsync(server, mods.Load(server).Mods.Where(m => m.Name == "Glowbugs").Select(m => m.Id).ToList(), null, default);
        // An unmanaged file added after the snapshot; the rollback must remove it, since the
        // folder is compared with the exact earlier list.
        File.WriteAllText(Path.Combine(server.InstallPath, "mods", "added-later.jar"), "x");
        // RemoveAsync takes a snapshot with reason "remove" before it deletes files.
        Assert.Equal("remove", Host.Value.HealthCenter.LastModBackup(server).Reason);

        await Host.Value.HealthCenter.RollBackLastModChangeAsync(server, _ => { }, default);

        Assert.Equal(before, mods.Load(server).Mods.Select(m => m.FileName).OrderBy(n => n));
        Assert.Equal(before, Directory.GetFiles(Path.Combine(server.InstallPath, "mods")).Select(Path.GetFileName).OrderBy(n => n));
        // The rollback first snapshots the current state, so the newest backup afterwards is
        // "before-rollback".
        Assert.Equal("before-rollback", Host.Value.HealthCenter.LastModBackup(server).Reason);

        // Rolling back to the oldest of a full set of snapshots keeps that snapshot.
        var folder = mods.BackupDir(server);
        // Sorting by file name puts the earliest snapshot first, as backup names start with a
        // timestamp.
        var oldest = Directory.GetFiles(folder, "*.zip").OrderBy(Path.GetFileName).First();
        // Pads the folder to 20 zips with copies whose 9999 prefix sorts after every real
        // snapshot, so the original stays the oldest by name.
        for (var i = Directory.GetFiles(folder, "*.zip").Length; i < 20; i++)
            File.Copy(oldest, Path.Combine(folder, $"99990101-000000-{i:000}_copy.zip"));
        await mods.RestoreBackupAsync(server, oldest, null, default);
        Assert.True(File.Exists(oldest));
    }

    [Fact]
    public async Task AModrinthPackIsImportedWithItsServerFilesOverridesAndHashesAndUnsafeEntriesSkipped()
    {
        var (mods, server) = FabricServer();
        var glowbugs = (await mods.Modrinth.GetVersionAsync("GlwB1100", default))!.PrimaryFile!;
        var lumen = (await mods.Modrinth.GetVersionAsync("LmnL1000", default))!.PrimaryFile!;
        // Builds one pack index entry; env is left out unless given, and url replaces the file's
        // Modrinth download link when given.
        object PackFile(string path, ModFileInfo file, string? env = null, string? url = null) => new
        {
            path,
            hashes = new { sha1 = file.Sha1, sha512 = file.Sha512 },
            env = env is null ? null : new { client = "required", server = env },
            downloads = new[] { url ?? file.Url },
            fileSize = file.Size
        };
        var pack = Path.Combine(TestEnvironment.NewFolder("mrpack"), "swamp.mrpack");
        using (var zip = ZipFile.Open(pack, ZipArchiveMode.Create))
        {
            // Five files: two plain server mods, one marked unsupported on the server, one
            // downloaded from another host, and one whose path climbs out of the install folder.
            var index = new
            {
                formatVersion = 1, game = "minecraft", versionId = "1.0", name = "Swamp Pack",
                dependencies = new Dictionary<string, string> { ["minecraft"] = "1.20.1", ["fabric-loader"] = "0.15.11" },
                files = new[]
                {
                    PackFile("mods/glowbugs-1.1.0.jar", glowbugs),
                    PackFile("mods/lumen-lib-1.0.0.jar", lumen, "required"),
                    PackFile("mods/shaders.jar", lumen, "unsupported"),
                    PackFile("mods/elsewhere.jar", lumen, url: "https://example.org/elsewhere.jar"),
                    PackFile("mods/../../escape.jar", lumen),
                }
            };
            using (var writer = new StreamWriter(zip.CreateEntry("modrinth.index.json").Open()))
                writer.Write(JsonSerializer.Serialize(index));
            // Override files are unpacked relative to the install folder; the config file is
            // expected there after import, while eula.txt is not.
            using (var writer = new StreamWriter(zip.CreateEntry("overrides/config/glowbugs.toml").Open())) writer.Write("density = 3");
            using (var writer = new StreamWriter(zip.CreateEntry("overrides/eula.txt").Open())) writer.Write("eula=true");
        }

        // ReadMrpack reports name, version, game version and loader from the index, then 4 server
        // files (the unsupported one left out) and 1.
        Assert.Equal(new MrpackInfo("Swamp Pack", "1.0", "1.20.1", "fabric", 4, 1), ModManagerService.ReadMrpack(pack));
        // The import count is 3, yet only the two jars from the Modrinth files reach the mods
        // folder; the other-host and escaping entries never land there.
        Assert.Equal(3, await mods.ImportMrpackAsync(server, pack, null, default));

        Assert.Equal("density = 3", File.ReadAllText(Path.Combine(server.InstallPath, "config", "glowbugs.toml")));
        Assert.False(File.Exists(Path.Combine(server.InstallPath, "eula.txt")));
        Assert.Equal(new[] { "glowbugs-1.1.0.jar", "lumen-lib-1.0.0.jar" }, Directory.GetFiles(Path.Combine(server.InstallPath, "mods")).Select(Path.GetFileName).OrderBy(n => n));
        Assert.All(mods.Load(server).Mods, m => Assert.Equal(ManagedModSource.Modrinth, m.Source));
        // The import takes a snapshot tagged "modpack", which is listed first.
        Assert.Equal("modpack", mods.ListBackups(server).First().Reason);
    }

    // ------------------------------------------------------------------ CurseForge

    [Fact]
    public async Task CurseForgeModsNeedTheApiKeyAndInstallWithTheirDependencyAndCheckedHash()
    {
        var (mods, server) = FabricServer();
        // An empty key leaves CurseForge unconfigured, and a search then throws before any request
        // goes out.
        mods.CurseForge.SaveKey("");
        Assert.False(mods.CurseForge.IsConfigured);
        await Assert.ThrowsAsync<InvalidOperationException>(() => mods.CurseForge.SearchAsync("lantern", "mod", "fabric", "1.20.1", 0, default));
        mods.CurseForge.SaveKey("not-a-key");
        // A wrong key gets as far as the server, and the rejection comes back as an
        // HttpRequestException.
        Assert.Contains("rejected the API key", (await Assert.ThrowsAsync<HttpRequestException>(() => mods.CurseForge.SearchAsync("lantern", "mod", "fabric", "1.20.1", 0, default))).Message);
        mods.CurseForge.SaveKey(CurseForgeKey);
        try
        {
            var hit = (await mods.CurseForge.SearchAsync("lantern", "mod", "fabric", "1.20.1", 0, default)).First();
            Assert.Equal("Lantern Lights", hit.Title);
            var file = ModManagerService.PickBest(await mods.CurseForge.GetFilesAsync(hit.ProjectId, "fabric", "1.20.1", default))!;
            // A second project whose best file the plan refuses, reported in Errors rather than
            // listed among Items.
            var sealedVaults = ModManagerService.PickBest(await mods.CurseForge.GetFilesAsync("910003", "fabric", "1.20.1", default))!;

            var plan = await mods.PlanAsync(server, [new ModPlanItem { Version = file, Kind = ManagedModKind.Mod, Title = hit.Title }, new ModPlanItem { Version = sealedVaults, Kind = ManagedModKind.Mod }], default);
            // The plan holds Lantern Lights plus its Wick Core dependency; the second title comes
            // from the dependency, as its item was given no Title.
            Assert.Equal(new[] { "Lantern Lights Lantern Lights 1.5.0", "Wick Core Wick Core 3.0.1" }, plan.Items.Select(i => i.Title + " " + i.Version.VersionNumber));
            Assert.Contains(plan.Errors, e => e.Contains("does not allow third-party downloads"));

            // Two files applied: the mod and its dependency, with the refused project left out.
            Assert.Equal(2, (await mods.ExecutePlanAsync(server, plan, null, default)).Applied);
            var lantern = mods.Load(server).Mods.Single(m => m.ProjectId == "910001");
            Assert.Equal((ManagedModSource.CurseForge, "5100007"), (lantern.Source, lantern.VersionId));
            Assert.Equal(file.PrimaryFile!.Sha1, ModHttp.HashFile(Path.Combine(server.InstallPath, "mods", "lantern-lights-1.5.0.jar")).Sha1);
        }
        finally
        {
            // Clears the key even when an assert fails, because the host is shared and the next
            // test expects CurseForge to be unconfigured.
            mods.CurseForge.SaveKey("");
        }
    }

    [Fact]
    public async Task CurseForgeThroughTheCloudIsRefusedWithoutALicencedPairedDevice()
    {
        // host.CurseForge is the host's own CurseForge client, separate from the ModManagerService
        // one used above.
        var host = Host.Value;
        Assert.False(host.CurseForge.IsConfigured);
        // With no key configured, search throws with a message about device registration instead
        // of contacting anything.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => host.CurseForge.SearchModsAsync(83374, "lantern"));
        Assert.Contains("registered with Elsatia Cloud Relay", error.Message);
        // Downloading is refused in the same way, even for a file marked available.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.CurseForge.DownloadFileAsync(new CurseForgeFile { Id = 1, ModId = 1, IsAvailable = true }));
    }

    // ------------------------------------------------------------------ other games' mod zips

    [Fact]
    public async Task AModZipIsInstalledFromAFileAndRemovedAndAnAsaServerTakesProjectIdsAsLaunchArguments()
    {
        var host = Host.Value;
        var server = AddServer("seven-days-to-die");
        var zip = ModZip("BetterBackpacks", ("ModInfo.xml", "<xml/>"), ("Config/items.xml", "<items/>"));

        // A manual zip is unpacked into Mods/<zip name> under the install folder and recorded on
        // the stored server under the given display name.
        var mod = await host.Mods.InstallZipAsync(server, zip, ModSourceType.ManualZip, displayName: "Better Backpacks", version: "2.1");

        Assert.Equal(Path.Combine(server.InstallPath, "Mods", "BetterBackpacks"), mod.InstalledPath);
        Assert.True(File.Exists(Path.Combine(mod.InstalledPath, "Config", "items.xml")));
        Assert.Equal("Better Backpacks", host.Repository.GetServer(server.Id)!.Mods.Single().Name);
        // A zip whose entry climbs two folders up must be refused, and nothing may be written
        // outside the install folder.
        var escaping = ModZip("Sneaky", ("../../outside.txt", "x"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Mods.InstallZipAsync(server, escaping, ModSourceType.ManualZip));
        Assert.False(File.Exists(Path.Combine(server.InstallPath, "outside.txt")));

        // With deleteFiles set, the record and its unpacked folder both go.
        await host.Mods.RemoveModRecordAsync(server, mod.Id, deleteFiles: true);
        Assert.Empty(server.Mods);
        Assert.False(Directory.Exists(mod.InstalledPath));

        var asa = AddServer("ark-survival-ascended");
        // This game does not take mod zips, so installing one throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Mods.InstallZipAsync(asa, zip, ModSourceType.CurseForgeManualZip));
        // The IDs are trimmed and joined with commas into a single -mods= launch argument, in the
        // order given.
        await host.Mods.ConfigureArkAscendedProjectIdsAsync(asa, ["928793", " 900062 "]);
        Assert.Contains("-mods=928793,900062", asa.ExtraLaunchArguments);
        // Removing a record without deleting files still rebuilds the argument from the remaining
        // IDs.
        await host.Mods.RemoveModRecordAsync(asa, asa.Mods.First().Id, deleteFiles: false);
        Assert.Contains("-mods=900062", asa.ExtraLaunchArguments);
    }

    // ------------------------------------------------------------------ Steam Workshop

    [Fact]
    public async Task EnabledWorkshopItemsAreDownloadedWhenSteamHasANewerCopyOrTheyAreMissing()
    {
        var host = Host.Value;
        var server = AddServer("project-zomboid");
        var workshop = new ServerWorkshopModService(host);
        // The Workshop app ID comes from the game when no override is set; the import test later
        // overrides it through AppIdSetting.
        Assert.Equal("108600", workshop.GetWorkshopAppId(server));
        // The list has one enabled item, one disabled item and one ID that Steam does not know.
        await workshop.SaveModsAsync(server, [new() { WorkshopId = WeaponPack }, new() { WorkshopId = CommonLibrary, Enabled = false }, new() { WorkshopId = "999000111" }]);

        var results = await workshop.UpdateEnabledModsAsync(server, null, default);

        // Only enabled items are tried; the unknown item fails and keeps its ID as its name, and
        // the disabled one is absent from the results.
        Assert.Equal(new[] { ("Brita's Weapon Pack", true), ("999000111", false) }, results.Select(r => (r.Name, r.Success)));
        Assert.True(Directory.Exists(ServerWorkshopModService.ItemFolder(server, "108600", WeaponPack)));
        Assert.False(Directory.Exists(ServerWorkshopModService.ItemFolder(server, "108600", CommonLibrary)));
        var listed = workshop.GetMods(server);
        // The download records the time Steam reports as the item's last update.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1736000000), listed[0].LastUpdatedUtc);

        // Drops the unknown item and enables the library, so the next run has one missing item and
        // one already current.
        listed.RemoveAt(2);
        listed[1].Enabled = true;
        await workshop.SaveModsAsync(server, listed);
        Assert.Equal(new[] { ("Tsar's Common Library", "Downloaded.") }, (await workshop.UpdateEnabledModsAsync(server, null, default)).Select(r => (r.Name, r.Message)));
        // With every enabled item present and current, a further run does nothing and returns no
        // results.
        Assert.Empty(await workshop.UpdateEnabledModsAsync(server, null, default));

        listed = workshop.GetMods(server);
        // Marks the item with an earlier time than Steam reports, so the next run sees a newer
        // copy and downloads again.
        listed[0].LastUpdatedUtc = DateTimeOffset.FromUnixTimeSeconds(1700000000);
        await workshop.SaveModsAsync(server, listed);
        Assert.Equal("Updated.", Assert.Single(await workshop.UpdateEnabledModsAsync(server, null, default)).Message);
    }

    [Fact]
    public async Task InstallRulesLinkTheEnabledItemsWriteTheirIdsAndLaunchArgumentAndCountFailedRules()
    {
        var host = Host.Value;
        var server = AddServer("project-zomboid");
        var workshop = new ServerWorkshopModService(host);
        await workshop.SaveModsAsync(server, [new() { WorkshopId = WeaponPack }, new() { WorkshopId = CommonLibrary }]);
        await workshop.UpdateEnabledModsAsync(server, null, default);
        // A settings file with an empty WorkshopItems line, between two lines that must stay as
        // they are.
        var ini = Path.Combine(server.InstallPath, "ZomboidData", "Server", "servertest.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(ini)!);
        File.WriteAllLines(ini, ["PVP=true", "WorkshopItems=", "Public=false"]);
        var rules = new ServerWorkshopInstallRuleService(host);
        await rules.SaveRulesAsync(server,
        [
            new() { Type = WorkshopModInstallRuleType.LinkWorkshopItemFolder, TargetPath = "{installPath}\\workshop-linked" },
            new() { Type = WorkshopModInstallRuleType.WriteEnabledModIdsFile, TargetPath = "ZomboidData\\Server\\servertest.ini", Value = "WorkshopItems={modIds}", Separator = ";" },
            new() { Type = WorkshopModInstallRuleType.EnsureLaunchArgument, Value = "-workshopItems={modIds}" },
        ]);

        // All three rules run over the two downloaded, enabled items.
        Assert.True((await rules.ApplyEnabledModsAsync(server, null, default)).Success);

        var linked = Path.Combine(server.InstallPath, "workshop-linked");
        Assert.True(File.Exists(Path.Combine(linked, CommonLibrary, "mods", "Mod" + CommonLibrary, "mod.info")));
        Assert.Equal(new[] { "PVP=true", $"WorkshopItems={WeaponPack};{CommonLibrary}", "Public=false" }, File.ReadAllLines(ini));
        // The launch argument joins the IDs with commas, since that rule sets no separator.
        Assert.Contains($"-workshopItems={WeaponPack},{CommonLibrary}", host.Repository.GetServer(server.Id)!.ExtraLaunchArguments);

        var listed = workshop.GetMods(server);
        listed[1].Enabled = false;
        listed.Add(new WorkshopModEntry { WorkshopId = "999000111" });
        await workshop.SaveModsAsync(server, listed);
        // The library is now disabled and the new item has never been downloaded, so its link rule
        // fails while the other rules still apply.
        var result = await rules.ApplyEnabledModsAsync(server, null, default);

        Assert.Equal((false, 1), (result.Success, result.FailedRuleCount));
        // Disabling removes the item's link but keeps its downloaded folder under the Workshop
        // content path.
        Assert.False(Directory.Exists(Path.Combine(linked, CommonLibrary)));
        Assert.True(Directory.Exists(ServerWorkshopModService.ItemFolder(server, "108600", CommonLibrary)));
        Assert.Equal($"WorkshopItems={WeaponPack};999000111", File.ReadAllLines(ini)[1]);
        // The old launch argument is replaced, not added to, so only one entry is left.
        Assert.Equal(new[] { $"-workshopItems={WeaponPack},999000111" }, server.ExtraLaunchArguments);
    }

    [Fact]
    public async Task WithUpdateOnStartTheEnabledItemsAreFetchedAndPlacedBeforeTheServerStarts()
    {
        var host = Host.Value;
        var server = AddServer("project-zomboid");
        var workshop = new ServerWorkshopModService(host);
        await workshop.SaveModsAsync(server, [new() { WorkshopId = WeaponPack }]);
        await new ServerWorkshopInstallRuleService(host).SaveRulesAsync(server, [new() { Type = WorkshopModInstallRuleType.CopyWorkshopItemContents, TargetPath = "{installPath}\\ZomboidData\\Workshop" }]);
        var copied = Path.Combine(server.InstallPath, "ZomboidData", "Workshop", "mods", "Mod" + WeaponPack, "mod.info");

        // Without UpdateOnStartSetting, the start hook neither downloads nor copies Workshop
        // items.
        await host.Processes.BeforeStartAsync!(server, default);
        Assert.False(File.Exists(copied));

        server.Settings[ServerWorkshopModService.UpdateOnStartSetting] = "true";
        // With the setting on, the hook downloads the enabled item and then runs the copy rule
        // before returning.
        await host.Processes.BeforeStartAsync!(server, default);

        Assert.True(File.Exists(copied));
        Assert.NotNull(workshop.GetMods(server)[0].LastUpdatedUtc);
    }

    // ------------------------------------------------------------------ mod-list packages

    [Fact]
    public async Task AModListIsExportedToAPackageAndImportedIntoAnotherServer()
    {
        var host = Host.Value;
        var source = AddServer("project-zomboid");
        var workshop = new ServerWorkshopModService(host);
        // A non-default app ID, so the import can show that the package carries it over.
        source.Settings[ServerWorkshopModService.AppIdSetting] = "108601";
        await workshop.SaveModsAsync(source, [new() { Name = "Weapons", WorkshopId = WeaponPack }, new() { WorkshopId = CommonLibrary, Enabled = false }]);
        // A managed zip mod, so the package holds both Workshop entries and installed files.
        await host.Mods.InstallZipAsync(source, ModZip("MapTweaks", ("map.txt", "tweak")), ModSourceType.ManualZip, version: "1.0");
        var package = Path.Combine(TestEnvironment.NewFolder("modlist"), "zomboid.vvmods");
        var transfer = new ModListTransferService(host);

        await transfer.ExportAsync(source, host.Profiles.Get(source.GameId), package);

        var target = AddServer("project-zomboid");
        // The target already lists the weapon item under another name and disabled; merging must
        // update this entry, not add a second one.
        await workshop.SaveModsAsync(target, [new() { Name = "old name", WorkshopId = WeaponPack, Enabled = false }]);
        var result = await transfer.ImportAsync(target, package, WorkshopModImportMode.Merge, applyWorkshopAppId: true);

        // One Workshop entry added, one updated, and the zip mod installed on the target.
        Assert.Equal((1, 1, 1, 0, 0), (result.WorkshopImported, result.WorkshopUpdated, result.ManagedInstalled, result.ManagedSkipped, result.ManagedFailed));
        // Merge takes the name and enabled flag from the package; the library had no name in the
        // source and comes through as an empty string.
        Assert.Equal(new[] { ("Weapons", WeaponPack, true), ("", CommonLibrary, false) }, workshop.GetMods(target).Select(m => (m.Name, m.WorkshopId, m.Enabled)));
        Assert.Equal("108601", host.Repository.GetServer(target.Id)!.Settings[ServerWorkshopModService.AppIdSetting]);
        Assert.Equal("tweak", File.ReadAllText(Path.Combine(target.InstallPath, "Mods", "MapTweaks", "map.txt")));
        // Writing the package inside the source server's install folder is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => transfer.ExportAsync(source, null, Path.Combine(source.InstallPath, "inside.zip")));
    }

    // ------------------------------------------------------------------ helpers

    private static (ModManagerService Mods, ServerInstance Server) FabricServer()
    {
        // A Fabric server on game version 1.20.1 with an empty launcher jar and an empty mods
        // folder, as the Modrinth and CurseForge tests expect.
        var server = AddServer("minecraft-fabric");
        server.Settings["minecraftVersion"] = "1.20.1";
        File.WriteAllText(Path.Combine(server.InstallPath, "fabric-server-launch.jar"), "");
        Directory.CreateDirectory(Path.Combine(server.InstallPath, "mods"));
        return (new ModManagerService(Host.Value), server);
    }

    private static ServerInstance AddServer(string gameId)
    {
        // Each server gets a new folder of its own and is stored in the shared repository, so
        // services that look servers up by ID can find it.
        var server = new ServerInstance { GameId = gameId, Name = gameId + " (mods test)", InstallPath = TestEnvironment.NewFolder(gameId) };
        Host.Value.Repository.UpsertServer(server);
        return server;
    }

    private static async Task InstallAsync(ModManagerService mods, ServerInstance server, string versionId)
    {
        // Plans by Modrinth version ID with no title, then executes, so required dependencies are
        // installed as well.
        var version = (await mods.Modrinth.GetVersionAsync(versionId, default))!;
        var plan = await mods.PlanAsync(server, [new ModPlanItem { Version = version, Kind = ManagedModKind.Mod }], default);
        await mods.ExecutePlanAsync(server, plan, null, default);
    }

    private static string ModZip(string name, params (string Entry, string Text)[] files)
    {
        // Entry names are written as given, so a caller can build entries that climb out of the
        // target folder.
        var path = Path.Combine(TestEnvironment.NewFolder("zip"), name + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (entry, text) in files)
            using (var writer = new StreamWriter(zip.CreateEntry(entry).Open())) writer.Write(text);
        return path;
    }
}
