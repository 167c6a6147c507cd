/*
 * Drives the main window's pages through their named controls, then checks what they wrote:
 * settings files, user stores, profile JSON files and profile test reports. Tests that write into
 * the shared data folder run inside KeepingFiles, which snapshots the listed files first and puts
 * them back afterwards, so that list must name every file the test may create there. Profiles are
 * built by WriteProfile from a JSON dictionary with an id from NewGameId, and a callback can
 * change the dictionary first. RunProfileTest drives the Profile Test Center and turns its step
 * grid into a lookup by step name. Users are created directly through PermissionService and signed
 * in with SignedIn before a form is built around that session.
 */
using System.IO.Compression;
using System.Text.Json;
using ValnoVik.Forms;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Tests;

/// <summary>
/// The app pages of the main window (Control Center, the first-run wizard, users and permissions,
/// game profiles, the profile test center), built behind the licence checks as the main window
/// opens them. The profile tests run the SteamCMD stand-in (stubs/steamcmd), which lays down the
/// game server stand-in. Files written into the shared data folder are put back.
/// </summary>
[Collection("AppHost")]
public class AppPagesTests
{
    /// <summary>
    /// Resolved once through RepoPath, which climbs from the test output folder to the first folder
    /// holding stubs; the profile tests type this path into the forms in place of a real SteamCMD.
    /// </summary>
    private static readonly string SteamCmdStandIn = RepoPath("stubs", "steamcmd", "steamcmd.exe");

    /// <summary>
    /// Each test builds its own host, initialised the same way every time, and disposes it with
    /// using.
    /// </summary>
    private static AppHost NewHost()
    {
        var host = new AppHost();
        host.Initialize(false);
        return host;
    }

    /// <summary>Runs the test and then puts the files back as they were (or removes them).</summary>
    private static void KeepingFiles(Action test, params string[] files)
    {
        // Snapshot taken before the test body runs: each file's bytes, or null for a file that
        // does not exist yet, kept in the same order as files so saved[i] belongs to files[i].
        var saved = files.Select(file => File.Exists(file) ? File.ReadAllBytes(file) : null).ToList();
        try { test(); }
        finally
        {
            // Restoring runs in finally, so a failed assertion still puts the data folder back; a
            // file that was absent at the start is deleted, and File.Delete does nothing if the
            // test never created it.
            for (var i = 0; i < files.Length; i++)
            {
                if (saved[i] is null) File.Delete(files[i]);
                else File.WriteAllBytes(files[i], saved[i]!);
            }
        }
    }

    private static DesktopSessionService SignedIn(string dataRoot, string username, string password)
    {
        var session = new DesktopSessionService(new PermissionService(dataRoot));
        // A refused sign-in fails the test here rather than surfacing later as an unexplained
        // permission check.
        Assert.True(AsyncBridge.RunSync(() => session.SignInAsync(username, password)).Success);
        return session;
    }

    /// <summary>
    /// Single throws unless exactly one row has this text in the column, so a missing or duplicated
    /// row fails the test here; the cell value is cast to string, so the column must hold strings.
    /// </summary>
    private static DataGridViewRow Row(DataGridView grid, string column, string value) =>
        grid.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Cells[column].Value == value);

    private static void Select(DataGridView grid, DataGridViewRow row)
    {
        // Clearing first leaves this row as the only selected one, whatever the grid had selected
        // before.
        grid.ClearSelection();
        row.Selected = true;
    }

    [Fact]
    public void ControlCenterSettingsAreSavedAndApplied()
    {
        // The default AppPaths gives the shared settings files that this save overwrites; both are
        // listed for KeepingFiles at the end of the test.
        var paths = new AppPaths();
        KeepingFiles(() => OnTestThread(() =>
        {
            using var host = NewHost();
            // The owner is created in a separate test folder, so signing in does not touch the
            // shared user store.
            var users = TestEnvironment.NewFolder("cc-users");
            AsyncBridge.RunSync(() => new PermissionService(users).CreateUserAsync("owner", "Owner", "owner-pass", PermissionRole.Owner));
            var folders = TestEnvironment.NewFolder("cc");
            // The path points into an empty test folder; the test checks that it is saved exactly
            // as typed.
            var steamCmd = Path.Combine(folders, "steamcmd", "steamcmd.exe");
            using var form = new AppControlCenterForm(host, SignedIn(users, "owner", "owner-pass"));
            form.Show();

            Find<TextBox>(form, "steamCmdPath").Text = steamCmd;
            Find<TextBox>(form, "serversFolder").Text = Path.Combine(folders, "servers");
            Find<TextBox>(form, "backupFolder").Text = Path.Combine(folders, "backups");
            Find<TextBox>(form, "exportFolder").Text = Path.Combine(folders, "exports");
            Find<CheckBox>(form, "resourceAlertsOnLaunch").Checked = false;
            Find<CheckBox>(form, "confirmStartStop").Checked = false;
            Find<Button>(form, "save").PerformClick();
            // The status text marks the end of the save, so the test waits for it before reading
            // any settings.
            PumpUntil(() => Find<Label>(form, "status").Text == "Saved and applied.");

            // Applied to the running app's settings, saved with them and in the Control Center store.
            Assert.Equal(steamCmd, host.Settings.SteamCmdPath);
            Assert.False(host.Settings.StartResourceAlertsOnLaunch);
            // A second repository loads the settings from disk, which shows they were written to
            // the file and not only held by the host.
            var reread = new JsonRepository(host.Paths);
            reread.Load();
            Assert.Equal(Path.Combine(folders, "servers"), reread.Settings.DefaultServersPath);
            Assert.False(reread.Settings.ConfirmStartStopActions);
            // This option was not touched on the form and is expected to keep its value through
            // the save.
            Assert.True(reread.Settings.ConfirmDangerousActions);
            // The Control Center keeps its own store, read back here through a new service on the
            // host's data root.
            var store = new AppControlCenterSettingsService(host.Paths.DataRoot).GetSettings();
            Assert.Equal(Path.Combine(folders, "backups"), store.DefaultBackupFolder);
            Assert.False(store.StartResourceAlertsOnLaunch);
            // The export folder did not exist before the save; saving is expected to create it.
            Assert.True(Directory.Exists(Path.Combine(folders, "exports")));
        }), paths.SettingsFile, paths.ControlCenterSettingsFile);
    }

    [Fact]
    public void AFirstRunResumedAtTheReadinessStepOpensThereAndRunsItsChecks() => OnTestThread(() =>
    {
        using var host = NewHost();
        var setup = new FirstRunSetupService(new AppPaths(TestEnvironment.NewFolder("first-run")));
        // Progress is stored with CurrentStep 6 and the wizard is expected to show Step 7 of 8, so
        // the stored step counts from zero.
        setup.SaveProgress(new FirstRunSetupState { CurrentStep = 6 });
        using var wizard = new FirstRunSetupWizardForm(host, setup);
        wizard.Show();

        var checks = Field<ListView>(wizard, "_readinessList");
        // The readiness list fills in after the page opens, so the test waits until it holds at
        // least one item.
        PumpUntil(() => checks.Items.Count > 0, () => Field<Label>(wizard, "_readinessSummaryLabel").Text);
        Assert.Equal("Step 7 of 8", Field<Label>(wizard, "_statusLabel").Text);
        Assert.Contains(checks.Items.Cast<ListViewItem>(), item => item.Text == "SteamCMD");
        wizard.DialogResult = DialogResult.Cancel;
    });

    [Fact]
    public void AModeratorIsCreatedAndSignsInWithTheOwnerActionsLocked() => OnTestThread(() =>
    {
        var users = TestEnvironment.NewFolder("users");
        AsyncBridge.RunSync(() => new PermissionService(users).CreateUserAsync("owner", "The Owner", "owner-pass", PermissionRole.Owner));
        using (var form = new PermissionsForm(users, SignedIn(users, "owner", "owner-pass")))
        {
            form.Show();
            Find<Button>(form, "newUser").PerformClick();
            Find<TextBox>(form, "username").Text = "Mod";
            Find<TextBox>(form, "displayName").Text = "Moderator One";
            Find<TextBox>(form, "password").Text = "moderator-pass";
            Find<ComboBox>(form, "role").SelectedItem = PermissionRole.Moderator;
            Find<Button>(form, "create").PerformClick();
            // Usernames come back in lower case: the user is typed as Mod, but the status, the
            // grid and the later sign-in all use mod.
            PumpUntil(() => Find<Label>(form, "status").Text == "Created mod (Moderator).");
            Assert.Equal("Moderator", Row(Find<DataGridView>(form, "users"), "Username", "mod").Cells["Role"].Value);
        }

        // The new moderator signs in with its own session, whose rights come from the Moderator
        // role: it may start servers but not manage users or settings.
        var moderator = SignedIn(users, "mod", "moderator-pass");
        Assert.False(moderator.HasPermission(AppPermission.ManageUsers));
        Assert.False(moderator.HasPermission(AppPermission.ManageSettings));
        Assert.True(moderator.HasPermission(AppPermission.StartServer));
        using (var form = new PermissionsForm(users, moderator))
        {
            form.Show();
            // Opened with the moderator's session, the form leaves every user-management button
            // disabled.
            Assert.All(new[] { "newUser", "create", "saveChanges", "resetPassword", "delete" }, name => Assert.False(Find<Button>(form, name).Enabled));
        }

        using var host = NewHost();
        // The Control Center is opened with the moderator's session; the save button is disabled
        // and the status explains why before anything is clicked.
        using var controlCenter = new AppControlCenterForm(host, moderator);
        controlCenter.Show();
        Assert.False(Find<Button>(controlCenter, "save").Enabled);
        Assert.Equal("Your role cannot change app settings.", Find<Label>(controlCenter, "status").Text);
    });

    [Fact]
    public void TheLastOwnerCannotBeDemotedDisabledOrDeleted() => OnTestThread(() =>
    {
        var users = TestEnvironment.NewFolder("owners");
        var permissions = new PermissionService(users);
        var owner = AsyncBridge.RunSync(() => permissions.CreateUserAsync("owner", "The Owner", "owner-pass", PermissionRole.Owner));
        var session = SignedIn(users, "owner", "owner-pass");
        using var form = new PermissionsForm(users, session);
        form.Show();
        var grid = Find<DataGridView>(form, "users");
        var status = Find<Label>(form, "status");

        // The signed-in user's row is labelled with (you), so the lookup uses that text rather
        // than the bare username.
        Select(grid, Row(grid, "Username", "owner (you)"));
        Find<ComboBox>(form, "role").SelectedItem = PermissionRole.Admin;
        Find<Button>(form, "saveChanges").PerformClick();
        // Any status text means the first attempt has been answered, and it must be the refusal.
        PumpUntil(() => status.Text.Length > 0);
        Assert.Equal("You cannot disable or demote the last enabled Owner account.", status.Text);
        // The role is put back to Owner, so the second attempt changes only the enabled flag.
        Find<ComboBox>(form, "role").SelectedItem = PermissionRole.Owner;
        Find<CheckBox>(form, "enabled").Checked = false;
        Find<Button>(form, "saveChanges").PerformClick();
        Assert.Equal("You cannot disable or demote the last enabled Owner account.", status.Text);
        // Deleting is tried through the service rather than the form and must throw its own
        // message; the stored role is then checked to show that none of the three refused attempts
        // changed it.
        var deleted = Assert.Throws<InvalidOperationException>(() => AsyncBridge.RunSync(() => permissions.DeleteUserAsync(owner.Id)));
        Assert.Equal("You cannot delete the last enabled Owner account.", deleted.Message);
        Assert.Equal(PermissionRole.Owner, permissions.GetUserById(owner.Id)!.Role);

        // With a second Owner the first may step down; the caller's refresh then takes the rights away.
        AsyncBridge.RunSync(() => permissions.CreateUserAsync("owner2", "Second Owner", "owner2-pass", PermissionRole.Owner));
        // The form is closed and reopened so its grid lists the second Owner; the same session
        // object is kept.
        form.Close();
        using var again = new PermissionsForm(users, session);
        again.Show();
        var againGrid = Find<DataGridView>(again, "users");
        Select(againGrid, Row(againGrid, "Username", "owner (you)"));
        Find<ComboBox>(again, "role").SelectedItem = PermissionRole.Admin;
        Find<Button>(again, "saveChanges").PerformClick();
        PumpUntil(() => Find<Label>(again, "status").Text == "Saved owner.");
        // The session is refreshed after the demotion is saved through the form; as Admin it keeps
        // ManageSettings but loses ManageUsers.
        Assert.True(session.RefreshCurrentUser());
        Assert.False(session.HasPermission(AppPermission.ManageUsers));
        Assert.True(session.HasPermission(AppPermission.ManageSettings));
    });

    /// <summary>
    /// Writes gameId.json from a dictionary, so keys are serialised exactly as written and the
    /// callback can add, replace or remove any key first. By default the profile has a UDP game
    /// port and a TCP RCON port, both 27015.
    /// </summary>
    private static string WriteProfile(string folder, string gameId, Action<Dictionary<string, object>>? change = null)
    {
        var profile = new Dictionary<string, object>
        {
            ["gameId"] = gameId,
            ["displayName"] = "Test Game " + gameId,
            ["steamAppId"] = 232250,
            ["serverExecutable"] = "srcds.exe",
            ["launchTemplate"] = "-console -game tf -ip {bindIp} -port {gamePort} +rcon_password {rconPassword} +maxplayers {maxPlayers}",
            ["defaultPorts"] = new[]
            {
                new { key = "gamePort", name = "Game / query", port = 27015, protocol = "UDP" },
                new { key = "rconPort", name = "RCON", port = 27015, protocol = "TCP" }
            },
            ["defaultSettings"] = new Dictionary<string, string> { ["maxPlayers"] = "12" },
            ["configTemplates"] = new[]
            {
                new
                {
                    // The C# literal holds single backslashes, giving the relative path
                    // tf\cfg\server.cfg.
                    id = "server-cfg", displayName = "server.cfg", filePath = "tf\\cfg\\server.cfg", format = "SourceCfg",
                    fields = new[] { new { key = "hostname", section = "", defaultValue = "{serverName}" } }
                }
            },
            ["backupPaths"] = new[] { "tf\\cfg" },
            ["testSuccessLogMarkers"] = new[] { "VAC secure mode is activated." },
            ["testStartupWaitSeconds"] = 30
        };
        change?.Invoke(profile);
        var file = Path.Combine(folder, gameId + ".json");
        File.WriteAllText(file, JsonSerializer.Serialize(profile));
        return file;
    }

    /// <summary>
    /// The first six hex digits of a new Guid keep ids apart between tests and runs, for example
    /// apppages-broken- followed by six hex digits.
    /// </summary>
    private static string NewGameId(string name) => "apppages-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);

    [Fact]
    public void ValidationListsABrokenProfilesIssues()
    {
        var gameId = NewGameId("broken");
        // Four separate faults are planted: the executable key is removed, the install provider
        // and the process mode are unknown, and port 70000 is above 65535. The grid is expected to
        // count them as 4 errors.
        var file = WriteProfile(new AppPaths().Profiles, gameId, profile =>
        {
            profile.Remove("serverExecutable");
            profile["installProvider"] = "FloppyDisk";
            profile["processMode"] = "Detached";
            profile["defaultPorts"] = new[] { new { key = "gamePort", name = "Game", port = 70000, protocol = "UDP" } };
        });
        KeepingFiles(() =>
        {
            using var host = NewHost();
            using var form = new GameProfilesForm(host);
            form.Show();
            var grid = Find<DataGridView>(form, "profiles");
            Assert.Equal("4 errors", Row(grid, "GameId", gameId).Cells["Issues"].Value);
            // team-fortress-2 is a shipped profile and serves as the known-good row.
            Assert.Equal("OK", Row(grid, "GameId", "team-fortress-2").Cells["Issues"].Value);

            Find<Button>(form, "validate").PerformClick();

            var details = Find<TextBox>(form, "details").Text;
            Assert.Contains($"Test Game {gameId} ({gameId})", details);
            foreach (var issue in new[] { "Error: Missing server executable", "Error: Unknown install provider: FloppyDisk", "Error: Unknown process mode: Detached", "Error: Port is outside 1-65535: gamePort" })
                Assert.Contains(issue, details);
            // The details are expected to leave out profiles that validate cleanly, such as the
            // shipped team-fortress-2.
            Assert.DoesNotContain("Team Fortress 2 (team-fortress-2)", details);
        }, file);
    }

    [Fact]
    public void ReloadPicksUpANewProfileFile()
    {
        var gameId = NewGameId("new");
        // Only the path is worked out here; the file is written after the form has loaded, so the
        // first row count does not include it.
        var file = Path.Combine(new AppPaths().Profiles, gameId + ".json");
        KeepingFiles(() =>
        {
            using var host = NewHost();
            using var form = new GameProfilesForm(host);
            form.Show();
            var grid = Find<DataGridView>(form, "profiles");
            var before = grid.Rows.Count;
            WriteProfile(host.Paths.Profiles, gameId);

            // Reload must refresh both the grid, exactly one row longer, and host.Profiles.
            Find<Button>(form, "reload").PerformClick();

            Assert.Equal(before + 1, grid.Rows.Count);
            Assert.Equal("OK", Row(grid, "GameId", gameId).Cells["Issues"].Value);
            Assert.NotNull(host.Profiles.Get(gameId));
        }, file);
    }

    [Fact]
    public void APackImportAddsItsProfiles()
    {
        // Both ids share the name part but differ in their Guid suffix.
        var ids = new[] { NewGameId("pack"), NewGameId("pack") };
        var profiles = new AppPaths().Profiles;
        KeepingFiles(() => OnTestThread(() =>
        {
            var source = TestEnvironment.NewFolder("pack-src");
            foreach (var id in ids) WriteProfile(source, id);
            // A JSON file without a gameId goes into the pack to check that it is skipped and
            // reported rather than imported.
            File.WriteAllText(Path.Combine(source, "readme.json"), "{\"title\": \"not a profile\"}");
            var pack = Path.Combine(TestEnvironment.NewFolder("pack"), "profiles.zip");
            // By default CreateFromDirectory leaves out the source folder's own name, so the files
            // sit at the zip's root.
            ZipFile.CreateFromDirectory(source, pack);
            using var host = NewHost();
            using var form = new GameProfilesForm(host);
            form.Show();

            Find<TextBox>(form, "packPath").Text = pack;
            Find<Button>(form, "importPack").PerformClick();
            // Only the two real profiles count toward the import; the readme is left out of the
            // total.
            PumpUntil(() => Find<Label>(form, "status").Text == "Imported 2 profile(s).");

            Assert.All(ids, id => Assert.NotNull(host.Profiles.Get(id)));
            Assert.All(ids, id => Row(Find<DataGridView>(form, "profiles"), "GameId", id));
            Assert.Contains("Skipped: readme.json (no gameId).", Find<TextBox>(form, "details").Text);
        }), ids.Select(id => Path.Combine(profiles, id + ".json")).ToArray());
    }

    /// <summary>Runs the selected profile's test from the Profile Test Center and returns its steps.</summary>
    private static Dictionary<string, (string Status, string Details)> RunProfileTest(AppHost host, string gameId, string testRoot, bool acceptEula = false)
    {
        using var form = new GameProfileTestCenterForm(host, null);
        form.Show();
        var profile = Find<ComboBox>(form, "profile");
        // Combo items are matched by their text ending in the game id in brackets, so the display
        // name does not need to be known.
        profile.SelectedItem = profile.Items.Cast<object>().Single(item => item.ToString()!.EndsWith("(" + gameId + ")"));
        Find<TextBox>(form, "steamCmdPath").Text = SteamCmdStandIn;
        Find<TextBox>(form, "testRoot").Text = testRoot;
        Find<TextBox>(form, "bindIp").Text = "127.0.0.1";
        Find<CheckBox>(form, "acceptMinecraftEula").Checked = acceptEula;
        Find<Button>(form, "run").PerformClick();
        PumpUntil(() => Find<Button>(form, "run").Enabled, seconds: 120);
        Assert.StartsWith("Overall: ", Find<Label>(form, "status").Text);
        // ToDictionary throws on a repeated key, so each step name must appear once in the grid.
        return Find<DataGridView>(form, "steps").Rows.Cast<DataGridViewRow>()
            .ToDictionary(row => (string)row.Cells["Step"].Value, row => ((string)row.Cells["Status"].Value, (string)row.Cells["Details"].Value));
    }

    /// <summary>
    /// A shipped profile's test, with the form's default options, passes on the stand-ins as on a
    /// real server: every port of the profile is open. Satisfactory's RCON step warns, as it does
    /// on a real server, since its HTTPS API's self-signed certificate is trusted per server.
    /// </summary>
    [Theory]
    [InlineData("team-fortress-2", null)]
    [InlineData("ark-survival-evolved", null)]
    [InlineData("rust", null)]
    [InlineData("seven-days-to-die", null)]
    [InlineData("terraria", null)]
    [InlineData("palworld", null)]
    [InlineData("satisfactory", "RCON")]
    [InlineData("factorio", null)]
    [InlineData("counter-strike-2", null)]
    [InlineData("minecraft-java", null)]
    public void AShippedProfileTestedOnTheStandInsEndsAsOnARealServer(string gameId, string? warningStep) => OnTestThread(() =>
    {
        using var host = NewHost();
        var testRoot = TestEnvironment.NewFolder("profile-tests");

        // Only the Minecraft Java profile gets the EULA box ticked; every other profile runs with
        // it cleared.
        var steps = RunProfileTest(host, gameId, testRoot, acceptEula: gameId == "minecraft-java");

        Assert.Equal("Passed", steps["Verify ports"].Status);
        Assert.DoesNotContain("not open", steps["Verify ports"].Details);
        // Each step must pass or be skipped, except that the step named by warningStep may warn;
        // && binds tighter than ||, and with warningStep null the key comparison is false for
        // every step, so no warning is allowed.
        Assert.All(steps, step => Assert.True(step.Value.Status is "Passed" or "Skipped" || step.Key == warningStep && step.Value.Status == "Warning",
            $"{step.Key}: {step.Value.Status} {step.Value.Details}"));
        // The report is kept, the test copy is not, and the server list never saw it.
        var report = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(testRoot, "Reports"), "*.txt")));
        Assert.Contains("Overall status: " + (warningStep is null ? "Passed" : "Warning"), report);
        Assert.Contains(steps["Verify ports"].Details.Trim(), report);
        // Afterwards the test root holds only Reports, which shows that the server's test copy was
        // removed.
        Assert.Equal(new[] { "Reports" }, Directory.GetDirectories(testRoot).Select(Path.GetFileName));
        // The test run must not add a server entry to the app's repository.
        Assert.DoesNotContain(host.Repository.Servers, server => server.GameId == gameId);
    });

    [Fact]
    public void AProfileWithAMissingExecutableFailsAtTheStart()
    {
        var gameId = NewGameId("noexe");
        var file = WriteProfile(new AppPaths().Profiles, gameId, profile => profile["serverExecutable"] = "bin\\missing_server.exe");
        KeepingFiles(() => OnTestThread(() =>
        {
            using var host = NewHost();

            var steps = RunProfileTest(host, gameId, TestEnvironment.NewFolder("profile-tests"));

            Assert.Equal("Passed", steps["Install test copy"].Status);
            Assert.Contains("The server executable was not laid down", steps["Install test copy"].Details);
            Assert.Equal("Failed", steps["Start server"].Status);
            Assert.StartsWith("Server executable not found: ", steps["Start server"].Details);
            // Once the start fails, every later step is Skipped, Stop server included.
            Assert.All(new[] { "Verify ports", "Steam query", "RCON", "Stop server" }, name => Assert.Equal("Skipped", steps[name].Status));
        }), file);
    }

    [Fact]
    public void AFatalMarkerFailsTheStartAndTheTestServerIsStillStopped()
    {
        var gameId = NewGameId("fatal");
        var file = WriteProfile(new AppPaths().Profiles, gameId, profile => profile["testFatalLogMarkers"] = new[] { "Connection to Steam servers successful." });
        KeepingFiles(() =>
        {
            using var host = NewHost();
            var options = new GameProfileTestOptions { SteamCmdPath = SteamCmdStandIn, TestRoot = TestEnvironment.NewFolder("profile-tests"), BindIp = "127.0.0.1" };

            var report = AsyncBridge.RunSync(() => new GameProfileTestService(host).RunAsync(host.Profiles.Get(gameId)!, options));

            var steps = report.Steps.ToDictionary(step => step.Name);
            Assert.Equal(GameProfileTestStatus.Failed, report.OverallStatus);
            Assert.Equal(GameProfileTestStatus.Failed, steps["Start server"].Status);
            Assert.Equal("Fatal marker seen: Connection to Steam servers successful.", steps["Start server"].Details);
            Assert.All(new[] { "Verify ports", "Steam query", "RCON" }, name => Assert.Equal(GameProfileTestStatus.Skipped, steps[name].Status));
            // Unlike the missing-executable case, where Stop server is skipped, the server is
            // still stopped here after the fatal marker, and that step passes.
            Assert.Equal(GameProfileTestStatus.Passed, steps["Stop server"].Status);
            // The JSON report is written even though the run failed.
            Assert.True(File.Exists(report.ReportJsonPath));
        }, file);
    }

    private static string RepoPath(params string[] parts)
    {
        // Climbs from the test binaries folder to the first folder holding stubs; if no such
        // folder exists, dir ends as null and dir! throws a NullReferenceException.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
        // The parts are appended to that folder, so RepoPath("stubs", "steamcmd", "steamcmd.exe")
        // gives stubs/steamcmd/steamcmd.exe under it.
        return Path.Combine(new[] { dir!.FullName }.Concat(parts).ToArray());
    }
}
