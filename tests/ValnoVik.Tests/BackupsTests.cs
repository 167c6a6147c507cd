/*
 * Tests backup creation, validation, retention, restore and deletion, and the moving, cloning and
 * packaging of servers. They also cover maintenance runs, repair actions and the crash report.
 * Each test uses a fresh AppHost and a fresh install from AddServerAsync, which holds a launcher
 * script, a config under tf/cfg and a map. That gives backups, snapshots and SHA-256 comparisons
 * files of known content. Most tests call the services directly; the Backup, Maintenance and Crash
 * Diagnostics forms are driven on the test thread with PumpUntil. xUnit builds a new instance per
 * test, so the field initializer saves the shared files before each test and Dispose writes them
 * back or deletes them.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using ValnoVik.Forms;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Tests;

/// <summary>
/// Backups, migration, maintenance, repair and crash diagnostics on stand-in Team Fortress 2
/// servers (srcds.exe runs stubs/gameserver/gameserver.py; updates go through the SteamCMD
/// stand-in). Migration and maintenance sit behind the licence gate: the host is built directly
/// (Initialize(false)) and nothing that passes a check is written. The shared data files that
/// the tests write are put back after each test.
/// </summary>
[Collection("AppHost")]
public class BackupsTests : IDisposable
{
    /// <summary>
    /// The install tool that updates and file validation run through. It is set as SteamCmdPath
    /// wherever a test updates or reinstalls a server.
    /// </summary>
    private static readonly string SteamCmdStandIn = Path.Combine(StandInGameServer.RepositoryRoot, "stubs", "steamcmd", "steamcmd.exe");
    private static readonly AppPaths SharedPaths = new();
    /// <summary>
    /// The four shared files under the app's data folder that hosts in these tests write to.
    /// </summary>
    private static readonly string[] SharedFiles = [SharedPaths.SettingsFile, SharedPaths.ServersFile, SharedPaths.MaintenancePlansFile, SharedPaths.MaintenanceHistoryFile];
    /// <summary>
    /// Evaluated once per test, since xUnit creates a new class instance for each. A null entry
    /// marks a file that did not exist.
    /// </summary>
    private readonly List<byte[]?> _saved = SharedFiles.Select(file => File.Exists(file) ? File.ReadAllBytes(file) : null).ToList();

    public void Dispose()
    {
        // Runs after every test, even a failed one: an absent file is deleted again and an
        // existing one rewritten.
        for (var i = 0; i < SharedFiles.Length; i++)
        {
            if (_saved[i] is null) File.Delete(SharedFiles[i]);
            else File.WriteAllBytes(SharedFiles[i], _saved[i]!);
        }
    }

    // ------------------------------------------------------------------ backups

    [Fact]
    public async Task BackupFromTheContextMenuIsAValidZipKeptByRetentionRestoredAndDeleted()
    {
        using var host = NewHost();
        // With a limit of two, the third backup makes retention drop the oldest file.
        host.Settings.BackupRetentionMaxBackupsPerServer = 2;
        var server = await AddServerAsync(host, "Backup");
        var config = Path.Combine(server.InstallPath, "tf", "cfg", "server.cfg");

        // As the context menu's Create Backup runs it, three times.
        var paths = new List<string>();
        for (var i = 0; i < 3; i++)
            await host.Operations.RunAsync(server, "Backup", async token => paths.Add(await host.Backups.CreateBackupAsync(server, token)));

        var listed = host.Backups.ListBackups(server);
        // Two are kept, the newest (paths[2]) among them, and the first file is gone.
        Assert.Equal(2, listed.Count);
        Assert.Contains(paths[2], listed.Select(b => b.Path));
        Assert.False(File.Exists(paths[0]));
        Assert.Equal(host.Backups.GetBackupRoot(server), Path.GetDirectoryName(paths[2]));
        using (var zip = ZipFile.OpenRead(paths[2]))
        {
            var entries = zip.Entries.Select(e => e.FullName).ToList();
            // The archive has a manifest at its root and the saved files under payload/save-data/.
            // The default scope is save data only, so the map is left out.
            Assert.Contains("elsatia-backup-manifest.json", entries);
            Assert.Contains(entries, e => e.StartsWith("payload/save-data/") && e.EndsWith("server.cfg"));
            Assert.DoesNotContain(entries, e => e.EndsWith("ctf_test.bsp"));
        }

        var validation = await host.Backups.ValidateBackupAsync(paths[2]);
        Assert.True(validation.IsValid, string.Join(" | ", validation.Errors));
        Assert.Equal(BackupScope.SaveDataOnly, validation.Manifest!.Scope);
        Assert.Equal(BackupTrigger.Manual, validation.Manifest.Trigger);
        // Validation reports the archive's SHA-256, which must equal a hash of the file computed
        // independently here.
        Assert.Equal(Sha256(paths[2]), validation.Sha256);

        // Restore over a changed file, as the Backup & Recovery Center runs it.
        File.WriteAllText(config, "hostname \"changed\"\n");
        await host.Operations.RunAsync(server, "Restore Backup", token => host.Backups.RestoreBackupAsync(server, paths[2], token));
        // Restore brings back the exact text AddServerAsync wrote for a server named "Backup".
        Assert.Equal("hostname \"Backup\"\nsv_cheats 0\n", File.ReadAllText(config));

        await host.Backups.DeleteBackupAsync(server, paths[2]);
        Assert.False(File.Exists(paths[2]));
        Assert.Single(host.Backups.ListBackups(server));
        // Restores are logged as Recovery events that name the backup path.
        Assert.Contains(host.Events.ReadRecent(50, server.Id), e => e.Type == "Recovery" && e.Message == "Restored backup: " + paths[2]);
    }

    [Fact]
    public async Task FullServerRestoreRemovesLaterFilesAndRestoreRefusesAPathOutsideTheServer()
    {
        using var host = NewHost();
        var server = await AddServerAsync(host, "Full");
        // FullServer scope takes the whole install, unlike the default save-data backup above.
        var backup = await host.Backups.CreateBackupAsync(server, BackupScope.FullServer, BackupTrigger.Manual);
        var map = Path.Combine(server.InstallPath, "tf", "maps", "ctf_test.bsp");
        var original = File.ReadAllBytes(map);
        File.WriteAllBytes(map, [1, 2, 3]);
        // A file the backup never saw; a full restore must remove it.
        File.WriteAllText(Path.Combine(server.InstallPath, "added-later.txt"), "x");

        await host.Backups.RestoreBackupAsync(server, backup);

        Assert.Equal(original, File.ReadAllBytes(map));
        Assert.False(File.Exists(Path.Combine(server.InstallPath, "added-later.txt")));
        // The launcher script is present after the restore too, so the whole tree came back.
        Assert.True(File.Exists(Path.Combine(server.InstallPath, "srcds.exe")));

        // Delete only acts inside this server's backup folder.
        var elsewhere = Path.Combine(TestEnvironment.NewFolder("elsewhere"), "other.zip");
        File.Copy(backup, elsewhere);
        await Assert.ThrowsAnyAsync<Exception>(() => host.Backups.DeleteBackupAsync(server, elsewhere));
        Assert.True(File.Exists(elsewhere));
    }

    [Fact]
    public async Task ACorruptedZipFailsValidationIsNotRestoredAndRetentionKeepsTheLastValidBackup()
    {
        using var host = NewHost();
        host.Settings.BackupRetentionMaxBackupsPerServer = 2;
        var server = await AddServerAsync(host, "Corrupt");
        var good = await host.Backups.CreateBackupAsync(server, BackupScope.FullServer, BackupTrigger.Manual);
        // Backdated an hour so the corrupt files written next are newer by write time.
        File.SetLastWriteTimeUtc(good, DateTime.UtcNow.AddHours(-1));
        var root = host.Backups.GetBackupRoot(server);

        // Cut off the archive's directory, and overwrite the header of an entry in another.
        var truncated = Path.Combine(root, "truncated.zip");
        // Keeps only the first half of the archive. A ZIP's central directory sits at the end, so
        // it is lost.
        File.WriteAllBytes(truncated, File.ReadAllBytes(good).Take((int)new FileInfo(good).Length / 2).ToArray());
        var flipped = Path.Combine(root, "flipped.zip");
        var bytes = File.ReadAllBytes(good);
        // Searching from offset 1 skips the header at the very start and finds the next ZIP local
        // file header signature, "PK" followed by bytes 3 and 4.
        var header = Enumerable.Range(1, bytes.Length - 4).First(i => bytes[i] == 'P' && bytes[i + 1] == 'K' && bytes[i + 2] == 3 && bytes[i + 3] == 4);
        // Scrambles the 30-byte fixed part of that local header, so its entry can no longer be
        // read while the central directory stays intact.
        for (var i = header; i < header + 30; i++) bytes[i] ^= 0x5A;
        File.WriteAllBytes(flipped, bytes);

        foreach (var bad in new[] { truncated, flipped })
        {
            var result = await host.Backups.ValidateBackupAsync(bad);
            Assert.False(result.IsValid);
            Assert.NotEmpty(result.Errors);
        }

        var config = Path.Combine(server.InstallPath, "tf", "cfg", "server.cfg");
        File.WriteAllText(config, "changed");
        // A restore from an archive that cannot be opened throws InvalidDataException and leaves
        // the changed config as it was.
        await Assert.ThrowsAsync<InvalidDataException>(() => host.Backups.RestoreBackupAsync(server, truncated));
        Assert.Equal("changed", File.ReadAllText(config));

        // The two newest are corrupt, so retention deletes nothing rather than the only good one.
        await host.Backups.CleanupOldBackupsAsync(server, 2, 30);
        Assert.True(File.Exists(good));
        Assert.Contains(host.Events.ReadRecent(50, server.Id), e => e.Message == "Retention cleanup skipped because no recent backup passed validation.");

        // The newest is corrupt and the only valid one is past the age limit: that one stays too.
        File.Delete(flipped);
        // Forty days is past the 30-day limit, and the only newer file, truncated.zip, is still
        // corrupt.
        File.SetLastWriteTimeUtc(good, DateTime.UtcNow.AddDays(-40));
        await host.Backups.CleanupOldBackupsAsync(server, 2, 30);
        Assert.True(File.Exists(good));
    }

    [Fact]
    public void TheBackupCenterListsStorageAndTheNextScheduledBackupAndValidatesTheSelection() => OnTestThread(() =>
    {
        using var host = NewHost();
        var server = AsyncBridge.RunSync(() => AddServerAsync(host, "Center"));
        // A daily 03:45 schedule gives CalculateNextScheduledBackup a time, which the summary must
        // show as yyyy-MM-dd HH:mm.
        server.BackupPolicy = new ServerBackupPolicy { ScheduleEnabled = true, ScheduleFrequency = BackupScheduleFrequency.Daily, DailyTime = "03:45" };
        var backup = AsyncBridge.RunSync(() => host.Backups.CreateBackupAsync(server, BackupScope.FullServer, BackupTrigger.Manual));
        var next = host.Backups.CalculateNextScheduledBackup(server)!.Value;

        using var form = new BackupBrowserForm(host, server);
        form.Show();
        var grid = Find<DataGridView>(form, "backups");
        // The first cell of the first row is the backup's file name without ".zip".
        Assert.Equal(Path.GetFileNameWithoutExtension(backup), grid.Rows[0].Cells[0].Value);
        var summary = Find<Label>(form, "summary").Text;
        Assert.StartsWith("1 backup(s)", summary);
        Assert.Contains("next scheduled backup: " + next.ToString("yyyy-MM-dd HH:mm"), summary);
        Assert.Contains(host.Backups.GetBackupRoot(server), summary);

        Find<Button>(form, "validate").PerformClick();
        // With one backup listed, validate acts on that one.
        PumpUntil(() => Find<Label>(form, "status").Text == "The backup passed validation.");
        Assert.StartsWith(Path.GetFileNameWithoutExtension(backup) + ": VALID", Find<TextBox>(form, "details").Text);
    });

    // ------------------------------------------------------------------ migration

    [Fact]
    public async Task PreflightRefusesTooLittleSpaceAFullDestinationAndABusyServer()
    {
        using var host = NewHost();
        var server = await AddServerAsync(host, "Preflight");
        var destination = Path.Combine(TestEnvironment.NewFolder("dest"), "moved");

        // A sparse file far larger than the disk: it takes no space but counts at its length.
        using (var huge = new FileStream(Path.Combine(server.InstallPath, "huge.pak"), FileMode.CreateNew)) huge.SetLength(1L << 43);
        var tooBig = await host.Migrations.PreflightAsync(server.InstallPath, destination);
        Assert.False(tooBig.CanProceed);
        Assert.Contains(tooBig.Errors, e => e.StartsWith("The destination needs at least"));
        // Move runs the same preflight and refuses before creating the destination.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => host.Migrations.MoveServerAsync(server, destination, keepRollbackCopy: true));
        Assert.StartsWith("Migration preflight failed", refused.Message);
        Assert.False(Directory.Exists(destination));
        // Removed so the later preflights see only the four install files.
        File.Delete(Path.Combine(server.InstallPath, "huge.pak"));

        var full = TestEnvironment.NewFolder("full");
        File.WriteAllText(Path.Combine(full, "keep.txt"), "x");
        // Preflight reports each refusal as an error string; a non-empty folder and a folder
        // inside the source are both refused.
        Assert.Contains("The destination folder already exists and is not empty. Choose a new empty folder.", (await host.Migrations.PreflightAsync(server.InstallPath, full)).Errors);
        Assert.Contains("The destination cannot be inside the source server folder.", (await host.Migrations.PreflightAsync(server.InstallPath, Path.Combine(server.InstallPath, "sub"))).Errors);
        var ok = await host.Migrations.PreflightAsync(server.InstallPath, destination);
        Assert.True(ok.CanProceed);
        // The 4 files are srcds.exe, server.cfg, ctf_test.bsp and ctf_test.nav.
        Assert.Equal(4, ok.SourceFiles);

        var release = new TaskCompletionSource<bool>();
        // An operation that lasts until release is set holds the server's lock, so the move finds
        // the server busy.
        var holder = host.Operations.RunAsync(server, "Install / Update", _ => release.Task);
        await Assert.ThrowsAsync<ServerOperationBusyException>(() => host.Migrations.MoveServerAsync(server, destination, keepRollbackCopy: true));
        release.SetResult(true);
        await holder;
        // The refused move left the saved install path unchanged.
        Assert.Equal(server.InstallPath, host.Repository.GetServer(server.Id)!.InstallPath);
    }

    [Fact]
    public async Task ARunningServerIsMovedToANewFolderAndStartedThere()
    {
        using var host = NewHost();
        var server = await AddServerAsync(host, "Move");
        var source = server.InstallPath;
        var before = Snapshot(source);
        // Started first, so the move has to stop it, back it up, copy, then start it at the new
        // path.
        await host.Processes.StartAsync(server, CancellationToken.None);
        var destination = Path.Combine(TestEnvironment.NewFolder("dest"), "moved");
        var stages = new List<string>();

        // Stages are recorded as soon as each is reported; Distinct later collapses repeats.
        var result = await host.Migrations.MoveServerAsync(server, destination, keepRollbackCopy: true, new Inline<ServerMigrationProgress>(p => stages.Add(p.Stage)));

        Assert.True(result.Succeeded);
        Assert.Equal(destination, server.InstallPath);
        // Reload reads the saved file, showing the new path was written and not just set on the
        // object.
        Assert.Equal(destination, Reload(host).GetServer(server.Id)!.InstallPath);
        Assert.Equal(before, Snapshot(destination));
        // With keepRollbackCopy the source folder is gone, but an identical copy sits at
        // RollbackPath.
        Assert.False(Directory.Exists(source));
        Assert.Equal(before, Snapshot(result.RollbackPath!));
        Assert.True(host.Processes.IsRunning(server.Id));
        // The safety backup is tagged PreMigration.
        Assert.Equal(BackupTrigger.PreMigration, (await host.Backups.ValidateBackupAsync(result.SafetyBackupPath!)).Manifest!.Trigger);
        // The five stages must appear in this order.
        Assert.Equal(new[] { "Stopping server", "Creating safety backup", "Copying and verifying", "Starting migrated server", "Finalizing migration" }, stages.Distinct());
        await host.Processes.StopAsync(server, CancellationToken.None);
    }

    [Fact]
    public async Task AFailedCopyRollsTheMoveBack()
    {
        using var host = NewHost();
        var server = await AddServerAsync(host, "Rollback");
        var source = server.InstallPath;
        var before = Snapshot(source);
        var destination = Path.Combine(TestEnvironment.NewFolder("dest"), "moved");
        var locks = new List<FileStream>();

        // Once the first file is copied, the files not yet copied are held open without sharing,
        // so the next copy fails.
        var progress = new Inline<ServerMigrationProgress>(p =>
        {
            // Acts once, on the first copy report. After that locks.Count > 0 keeps later reports
            // from opening more handles.
            if (p.Stage != "Copying and verifying" || locks.Count > 0) return;
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                if (!File.Exists(Path.Combine(destination, file.Substring(source.Length + 1))))
                    locks.Add(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None));
        });
        try
        {
            await Assert.ThrowsAsync<IOException>(() => host.Migrations.MoveServerAsync(server, destination, keepRollbackCopy: false, progress));
        }
        finally
        {
            // The handles are released even if the assert fails, so later cleanup and later tests
            // can open the files.
            locks.ForEach(l => l.Dispose());
        }

        // Shows that the lock branch ran, so the failure came from the held files.
        Assert.NotEmpty(locks);
        Assert.Equal(source, server.InstallPath);
        Assert.Equal(source, Reload(host).GetServer(server.Id)!.InstallPath);
        // The rollback removed the partial destination and left the source files and the saved
        // path as before.
        Assert.False(Directory.Exists(destination));
        Assert.Equal(before, Snapshot(source));
    }

    [Fact]
    public async Task AServerIsClonedOnOtherPortsAndAPackageIsExportedAndImportedWithItsChecksums()
    {
        using var host = NewHost();
        var server = await AddServerAsync(host, "Source");
        var before = Snapshot(server.InstallPath);

        // The clone's ports are the source's plus 10; for example, a game port of 40000 becomes
        // 40010.
        var clone = await host.Migrations.CloneServerAsync(server, server.Name + " Copy", Path.Combine(TestEnvironment.NewFolder("clone"), "copy"), 10);
        var copy = clone.CreatedServer!;
        Assert.NotEqual(server.Id, copy.Id);
        Assert.Equal(server.Ports["gamePort"] + 10, copy.Ports["gamePort"]);
        Assert.Equal(before, Snapshot(copy.InstallPath));
        Assert.Equal(before, Snapshot(server.InstallPath));
        Assert.NotNull(Reload(host).GetServer(copy.Id));
        // A second clone with the same name and offset is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Migrations.CloneServerAsync(server, server.Name + " Copy", Path.Combine(TestEnvironment.NewFolder("clone"), "again"), 10));

        var package = Path.Combine(TestEnvironment.NewFolder("package"), "source.zip");
        var export = await host.Migrations.ExportPackageAsync(server, package);
        Assert.Equal(package, export.PackagePath);
        ElsatiaMigrationManifest manifest;
        using (var zip = ZipFile.OpenRead(package))
        using (var stream = zip.GetEntry("manifest.json")!.Open())
            manifest = JsonSerializer.Deserialize<ElsatiaMigrationManifest>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        // The manifest lists every install file by relative path, each with the same SHA-256 as
        // the snapshot.
        Assert.Equal(before.Keys.OrderBy(k => k), manifest.Files.Select(f => f.RelativePath).OrderBy(k => k));
        Assert.All(manifest.Files, f => Assert.Equal(before[f.RelativePath], f.Sha256));

        var target = Path.Combine(TestEnvironment.NewFolder("import"), "imported");
        var imported = await host.Migrations.ImportPackageAsync(package, target, "Imported", 20);
        Assert.True(imported.Succeeded);
        Assert.Equal(before, Snapshot(target));
        Assert.Equal("Imported", Reload(host).GetServer(imported.CreatedServer!.Id)!.Name);
        Assert.Equal(target, imported.CreatedServer.InstallPath);

        // The same package with one payload file changed fails its checksum and leaves nothing.
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Update))
        {
            var entry = zip.GetEntry("payload/install/tf/cfg/server.cfg")!;
            entry.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("payload/install/tf/cfg/server.cfg").Open());
            writer.Write("hostname \"Tampered\"\nsv_cheats 1\n");
        }
        var tamperedTarget = Path.Combine(TestEnvironment.NewFolder("import"), "tampered");
        // The import checks extracted files against the manifest and throws, naming the changed
        // file's relative path.
        var tampered = await Assert.ThrowsAsync<InvalidDataException>(() => host.Migrations.ImportPackageAsync(package, tamperedTarget, "Tampered", 30));
        Assert.Equal("Imported file failed verification: tf/cfg/server.cfg", tampered.Message);
        // Nothing is left of the failed import: no folder and no server entry.
        Assert.False(Directory.Exists(tamperedTarget));
        Assert.DoesNotContain(Reload(host).Servers, s => s.Name == "Tampered");
    }

    // ------------------------------------------------------------------ maintenance

    [Fact]
    public void MaintenanceRunNowGoesThroughItsStagesAndIsWrittenToHistory() => OnTestThread(() =>
    {
        using var host = NewHost();
        // Needed because the plan updates the game.
        host.Settings.SteamCmdPath = SteamCmdStandIn;
        var server = AsyncBridge.RunSync(() => AddServerAsync(host, "Maint"));
        AsyncBridge.RunSync(() => host.Processes.StartAsync(server, CancellationToken.None));
        var plan = NewPlan(server);
        plan.CreateBackup = true;
        plan.UpdateServer = true;
        plan.RestartAfterMaintenance = true;
        AsyncBridge.RunSync(() => host.Maintenance.SavePlanAsync(plan));
        var stages = new List<string>();
        // Progress events may arrive off the test thread, so the list is locked on both write and
        // read.
        host.Maintenance.ProgressChanged += (_, e) => { lock (stages) stages.Add(e.Stage); };

        using var form = new MaintenanceCenterForm(host, server);
        form.Show();
        var plans = Find<DataGridView>(form, "plans");
        Assert.Equal(plan.Name, plans.Rows[0].Cells[0].Value);
        // The ManualOnly schedule shows as "Manual only" in the third column.
        Assert.Equal("Manual only", plans.Rows[0].Cells[2].Value);
        Find<Button>(form, "runNow").PerformClick();
        // The status reads "<plan name>: Maintenance completed successfully." once the run ends.
        PumpUntil(() => Find<Label>(form, "status").Text == plan.Name + ": Maintenance completed successfully.");

        lock (stages)
            Assert.Equal(new[] { "Starting", "Stopping server", "Backup", "Game update", "Starting server", "Health check", "Completed" }, stages.Distinct());
        var history = host.Maintenance.GetHistory(server.Id).Single();
        Assert.Equal(MaintenanceRunStatus.Completed, history.Status);
        Assert.True(File.Exists(history.BackupPath));
        // The maintenance backup validates and is tagged PreUpdate.
        Assert.Equal(BackupTrigger.PreUpdate, AsyncBridge.RunSync(() => host.Backups.ValidateBackupAsync(history.BackupPath)).Manifest!.Trigger);
        Assert.Equal("Completed", Find<DataGridView>(form, "history").Rows[0].Cells[3].Value);
        // RestartAfterMaintenance left the server running at the end.
        Assert.True(host.Processes.IsRunning(server.Id));
        Assert.Equal(MaintenanceRunStatus.Completed, host.Maintenance.GetPlan(plan.Id)!.LastStatus);
        AsyncBridge.RunSync(() => host.Processes.StopAsync(server, CancellationToken.None));
    });

    [Fact]
    public async Task MaintenanceWarnsPlayersAndIsCancelledDuringTheCountdown()
    {
        using var host = NewHost();
        var server = await AddServerAsync(host, "Warn");
        await host.Processes.StartAsync(server, CancellationToken.None);
        var plan = NewPlan(server);
        plan.SendPlayerWarnings = true;
        // One warning, one minute before. The template fills {ServerName} and {Minutes}, giving
        // for example "Maintenance of Warn ab12cd in 1 minute".
        plan.WarningOffsetsMinutes = [1];
        plan.WarningMessageTemplate = "Maintenance of {ServerName} in {Minutes} minute";
        plan.RestartAfterMaintenance = true;
        await host.Maintenance.SavePlanAsync(plan);

        // Not awaited yet: the run waits out its countdown while the test watches the console and
        // cancels it.
        var run = host.Maintenance.RunNowAsync(plan.Id);
        // The warning reaching the server console shows the countdown has started.
        await UntilAsync(() => host.Processes.ReadConsoleTail(server, 200).Any(l => l.Contains("Maintenance of " + server.Name + " in 1 minute")));
        Assert.True(host.Maintenance.IsRunning(plan.Id));
        // Cancel returns true because a run for this plan is in progress.
        Assert.True(host.Maintenance.Cancel(plan.Id));
        await run;

        var history = host.Maintenance.GetHistory(server.Id).Single();
        Assert.Equal((MaintenanceRunStatus.Cancelled, "Cancelled"), (history.Status, history.Stage));
        Assert.Equal(MaintenanceRunStatus.Cancelled, host.Maintenance.GetPlan(plan.Id)!.LastStatus);
        Assert.False(host.Maintenance.IsRunning(plan.Id));
        // Cancelling released the server's operation lock.
        Assert.False(host.Operations.IsBusy(server.Id));
        // The server is still running, since the run was cancelled before it stopped anything.
        Assert.True(host.Processes.IsRunning(server.Id));
        await host.Processes.StopAsync(server, CancellationToken.None);
    }

    [Fact]
    public async Task MaintenanceIsPostponedWhilePlayersAreOnlineAndByHand()
    {
        using var host = NewHost();
        var server = await AddServerAsync(host, "Players");
        await host.Processes.StartAsync(server, CancellationToken.None);
        // The server script is told to add a player by name; waiting for that name in the console
        // confirms the player is online.
        await host.Processes.SendCommandAsync(server.Id, "stub-join Gordon");
        await UntilAsync(() => host.Processes.ReadConsoleTail(server, 200).Any(l => l.Contains("Gordon")));
        var plan = NewPlan(server);
        plan.RestartAfterMaintenance = true;
        plan.BlockWhenPlayersOnline = true;
        plan.PlayerPostponeMinutes = 15;
        await host.Maintenance.SavePlanAsync(plan);

        // Awaited to the end: with one player online the run postpones instead of stopping the
        // server.
        await host.Maintenance.RunNowAsync(plan.Id);

        var history = host.Maintenance.GetHistory(server.Id).Single();
        Assert.Equal(MaintenanceRunStatus.Postponed, history.Status);
        Assert.Equal("Maintenance was postponed because 1 player(s) are online.", history.Message);
        var saved = host.Maintenance.GetPlan(plan.Id)!;
        Assert.Equal(MaintenanceRunStatus.Postponed, saved.LastStatus);
        // PlayerPostponeMinutes of 15 puts the next run 15 minutes ahead; the range allows for
        // time spent since.
        Assert.InRange(saved.NextRunUtc!.Value - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(14), TimeSpan.FromMinutes(15));
        Assert.True(host.Processes.IsRunning(server.Id));

        // A manual postpone of 45 minutes replaces the next run time and writes its own message.
        await host.Maintenance.PostponeAsync(plan.Id, 45);
        saved = host.Maintenance.GetPlan(plan.Id)!;
        Assert.Equal("Postponed for 45 minute(s).", saved.LastMessage);
        Assert.InRange(saved.NextRunUtc!.Value - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(44), TimeSpan.FromMinutes(45));
        await host.Processes.StopAsync(server, CancellationToken.None);
    }

    // ------------------------------------------------------------------ repair and crash diagnostics

    [Fact]
    public async Task ABrokenServerGetsItsRepairsAndEachOneRuns()
    {
        using var host = NewHost();
        host.Settings.SteamCmdPath = SteamCmdStandIn;
        var server = await AddServerAsync(host, "Broken");
        // Several faults at once: the install folder is gone, the query port is above 65535, the
        // status claims Running with no process, and an endless operation holds the busy state.
        Directory.Delete(server.InstallPath, true);
        server.Ports["queryPort"] = 70000;
        server.Status = ServerStatus.Running;
        var release = new TaskCompletionSource<bool>();
        var stuck = host.Operations.RunAsync(server, "Install / Update", _ => release.Task);

        // Actions come back in a fixed order, which the list asserted below checks.
        var actions = host.Repairs.GetRecommendedActions(server);

        Assert.Equal(new[]
        {
            ServerRepairActionType.CreateInstallFolder, ServerRepairActionType.ValidateServerFiles, ServerRepairActionType.ClearBusyState,
            ServerRepairActionType.CheckPorts, ServerRepairActionType.CreateBackupFolder, ServerRepairActionType.RefreshStatus
        }, actions.Select(a => a.Type).ToArray());
        var results = new Dictionary<ServerRepairActionType, ServerRepairResult>();
        foreach (var action in actions)
            results[action.Type] = await host.Repairs.RunAsync(server, action.Type);

        Assert.True(results[ServerRepairActionType.CreateInstallFolder].Success);
        // In the form's order the file check comes before the busy state is cleared, so it is
        // refused the first time and runs once the lock is gone.
        Assert.Equal(server.Name + " is busy with: Install / Update", results[ServerRepairActionType.ValidateServerFiles].Message);
        Assert.Equal("Busy state cleared.", results[ServerRepairActionType.ClearBusyState].Message);
        Assert.False(host.Operations.IsBusy(server.Id));
        // Second run, now that the busy state is gone; it reinstalls srcds.exe through
        // SteamCmdStandIn.
        var validate = await host.Repairs.RunAsync(server, ServerRepairActionType.ValidateServerFiles);
        Assert.True(validate.Success, validate.Message);
        Assert.True(File.Exists(Path.Combine(server.InstallPath, "srcds.exe")));
        Assert.Equal((false, "Port conflicts or invalid ports were found."), (results[ServerRepairActionType.CheckPorts].Success, results[ServerRepairActionType.CheckPorts].Message));
        // CreateBackupFolder made the server's backup root.
        Assert.True(Directory.Exists(host.Backups.GetBackupRoot(server)));
        Assert.Equal("Server status refreshed: Stopped.", results[ServerRepairActionType.RefreshStatus].Message);
        // The refresh found no process and saved Stopped.
        Assert.Equal(ServerStatus.Stopped, Reload(host).GetServer(server.Id)!.Status);
        // Only CheckPorts and RefreshStatus are still recommended, with the query port still
        // 70000.
        Assert.Equal(new[] { ServerRepairActionType.CheckPorts, ServerRepairActionType.RefreshStatus }, host.Repairs.GetRecommendedActions(server).Select(a => a.Type).ToArray());
        // Lets the held operation finish so the test ends with no task pending.
        release.SetResult(true);
        await stuck;
    }

    [Fact]
    public void TheCrashReportOfACrashedServerShowsItsLogAndIsExportedAsAZip() => OnTestThread(() =>
    {
        using var host = NewHost();
        var server = AsyncBridge.RunSync(() => AddServerAsync(host, "Crash"));
        AsyncBridge.RunSync(() => host.Processes.StartAsync(server, CancellationToken.None));
        Directory.CreateDirectory(Path.Combine(server.InstallPath, "tf", "logs"));
        // A log with a FATAL ERROR line in the server's tf/logs folder, for the report to pick up.
        File.WriteAllText(Path.Combine(server.InstallPath, "tf", "logs", "L0101000.log"), "L 01/01/2025 - 10:00:00: Loading map \"ctf_2fort\"\nL 01/01/2025 - 10:00:05: FATAL ERROR: Host_Error: model not found\n");
        // stub-crash makes the server script exit so the process counts as crashed; the status is
        // then polled until Crashed.
        AsyncBridge.RunSync(() => host.Processes.SendCommandAsync(server.Id, "stub-crash 3"));
        AsyncBridge.RunSync(() => UntilAsync(() => server.Status == ServerStatus.Crashed));

        using var form = new CrashDiagnosticsForm(host, server);
        form.Show();
        var report = Find<TextBox>(form, "report").Text;
        Assert.Contains("Status: Crashed", report);
        Assert.Contains("Process Running: False", report);
        Assert.Contains("FATAL ERROR: Host_Error: model not found", report);
        Assert.Contains("Review the latest log for error/fatal/exception lines.", report);

        Find<Button>(form, "export").PerformClick();
        var status = Find<Label>(form, "status").Text;
        Assert.StartsWith("Exported: ", status);
        // The status carries the zip's path after the "Exported: " prefix.
        var zipPath = status.Substring("Exported: ".Length);
        // Exports land in the app's diagnostics folder.
        Assert.Equal(host.Paths.Diagnostics, Path.GetDirectoryName(zipPath));
        using var zip = ZipFile.OpenRead(zipPath);
        // Entry names are normalized to "/" before comparing, since the zip may store backslashes.
        Assert.Contains("logs/L0101000.log", zip.Entries.Select(e => e.FullName.Replace('\\', '/')));
        using var reader = new StreamReader(zip.GetEntry("crash-diagnostics-report.txt")!.Open());
        Assert.Contains("Server: " + server.Name, reader.ReadToEnd());
    });

    // ------------------------------------------------------------------ helpers

    private sealed class Inline<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Calls the action inside Report itself, unlike Progress&lt;T&gt;, which posts to a
        /// captured context. Reports are therefore seen in order, on the reporting thread.
        /// </summary>
        public void Report(T value) => report(value);
    }

    /// <summary>
    /// The backup folder's default lies under Mono's Documents folder, which does not follow the
    /// tests' HOME, so each host writes its backups to a test folder instead.
    /// </summary>
    private static AppHost NewHost()
    {
        var host = new AppHost();
        host.Initialize(false);
        // Each host gets its own backup folder, so ListBackups in one test never sees another
        // test's files.
        host.Settings.DefaultBackupPath = TestEnvironment.NewFolder("backups");
        return host;
    }

    /// <summary>
    /// ManualOnly, so the plan runs only when a test calls RunNowAsync or clicks Run Now; a
    /// 2-second health check delay keeps runs short.
    /// </summary>
    private static MaintenancePlan NewPlan(ServerInstance server) => new()
    {
        ServerId = server.Id,
        Name = "Plan for " + server.Name,
        Enabled = true,
        ScheduleType = MaintenanceScheduleType.ManualOnly,
        HealthCheckDelaySeconds = 2
    };

    /// <summary>
    /// A stopped TF2 server of its own: srcds.exe runs the game server stand-in, with a config file
    /// (the profile's save data) and a map.
    /// </summary>
    private static async Task<ServerInstance> AddServerAsync(AppHost host, string name)
    {
        var install = TestEnvironment.NewFolder("tf2");
        var executable = Path.Combine(install, "srcds.exe");
        // srcds.exe is a shell script that runs StandInGameServer.Script with python3, passing all
        // arguments through.
        File.WriteAllText(executable, "#!/bin/sh\nexec python3 '" + StandInGameServer.Script + "' \"$@\"\n");
        // chmod +x makes the script executable so it can be started as a process. The test waits
        // for chmod to exit.
        using (var chmod = Process.Start(new ProcessStartInfo("chmod", "+x \"" + executable + "\"") { UseShellExecute = false })!) chmod.WaitForExit();
        Directory.CreateDirectory(Path.Combine(install, "tf", "cfg"));
        File.WriteAllText(Path.Combine(install, "tf", "cfg", "server.cfg"), "hostname \"" + name + "\"\nsv_cheats 0\n");
        Directory.CreateDirectory(Path.Combine(install, "tf", "maps"));
        // 300,000 random bytes from a fixed seed give the same content every run and large data
        // for the zip and hash tests.
        var map = new byte[300_000];
        new Random(7).NextBytes(map);
        File.WriteAllBytes(Path.Combine(install, "tf", "maps", "ctf_test.bsp"), map);
        File.WriteAllText(Path.Combine(install, "tf", "maps", "ctf_test.nav"), "nav");
        var server = new ServerInstance
        {
            GameId = "team-fortress-2",
            Name = name + " " + Guid.NewGuid().ToString("N").Substring(0, 6),
            InstallPath = install,
            Ports = new(StringComparer.OrdinalIgnoreCase) { ["gamePort"] = FreeUdpPort() },
            Settings = new(StringComparer.OrdinalIgnoreCase) { ["bindIp"] = "127.0.0.1", ["maxPlayers"] = "12", ["mapName"] = "ctf_2fort" },
            ExtraLaunchArguments = ["+sv_lan 1"],
        };
        // Saved through the repository, so Reload in a test finds the server.
        host.Repository.UpsertServer(server);
        await host.SaveAsync();
        return server;
    }

    /// <summary>Relative path ('/') to SHA-256 of every file under the folder.</summary>
    private static Dictionary<string, string> Snapshot(string folder) =>
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .ToDictionary(f => f.Substring(folder.Length + 1).Replace('\\', '/'), Sha256);

    private static string Sha256(string path)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(path);
        // Lowercase hex without dashes, the form that validation.Sha256 and the manifest hashes
        // are compared against.
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    private static JsonRepository Reload(AppHost host)
    {
        // A separate repository loaded from disk, so asserts see what was saved rather than the
        // host's in-memory objects.
        var repository = new JsonRepository(host.Paths);
        repository.Load();
        return repository;
    }

    private static int FreeUdpPort()
    {
        // Binding to port 0 lets the system choose a port. The port is read back and the socket
        // closed, so it is free but not reserved.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }
}
