/*
 * Each test builds an AppHost through NewHost and drives the forms by setting named controls,
 * clicking buttons, and checking labels, grids and saved files. Tests that change saved settings
 * run inside KeepingSettings, and other shared state is restored in finally blocks: the
 * repository's server list, safe mode and logon registration. A modal dialog blocks PerformClick,
 * so a WinForms timer records each dialog and closes it from inside the modal loop. One test runs
 * Program.Main on its own STA thread, and another reads the emailed sign-in code back over HTTP.
 */
using System.IO.Compression;
using System.Text.Json;
using ValnoVik.Forms;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Tests;

/// <summary>
/// The forms of the start that need the AppHost, built directly behind the licence checks
/// (Initialize(false), nothing that passes a check is written). The AppHost collection keeps the
/// tests that share the data folder from running at once; the settings they change are put back.
/// The sign-in test talks to the web stand-in.
/// </summary>
[Collection("AppHost")]
public class StartHostTests
{
    /// <summary>
    /// A single HttpClient is shared by every test in the class.
    /// </summary>
    private static readonly HttpClient Stand = new();

    private static AppHost NewHost()
    {
        var host = new AppHost();
        host.Initialize(false);
        return host;
    }

    /// <summary>
    /// Copies the settings file's bytes before the test and writes them back afterwards, even if
    /// the test throws. If no file existed beforehand, the one the test created is deleted.
    /// </summary>
    private static void KeepingSettings(Action test)
    {
        var settingsFile = new AppPaths().SettingsFile;
        var saved = File.Exists(settingsFile) ? File.ReadAllBytes(settingsFile) : null;
        try { test(); }
        finally
        {
            if (saved is null) File.Delete(settingsFile);
            else File.WriteAllBytes(settingsFile, saved);
        }
    }

    [Fact]
    public void DesktopLoginRefusesAWrongPasswordAndSignsInWithTheRightOne()
    {
        using var host = NewHost();
        // Each test gives PermissionService a fresh folder, so the "owner" and "viewer" users
        // never clash with users made by another test.
        var permissions = new PermissionService(TestEnvironment.NewFolder("login"));
        AsyncBridge.RunSync(() => permissions.CreateUserAsync("owner", "The Owner", "correct horse", PermissionRole.Owner));
        var session = new DesktopSessionService(permissions);
        using var recovery = new DesktopAccountRecoveryService(host, permissions);
        using var form = new DesktopLoginForm(session, recovery, "owner", lockMode: true);
        form.Show();

        Find<TextBox>(form, "password").Text = "wrong horse";
        // With the wrong password the session stays signed out, the form stays open, a status
        // message appears and the password box is cleared.
        Find<Button>(form, "signIn").PerformClick();
        Assert.False(session.IsAuthenticated);
        Assert.True(form.Visible);
        Assert.NotEmpty(Find<Label>(form, "status").Text);
        Assert.Empty(Find<TextBox>(form, "password").Text);

        Find<TextBox>(form, "password").Text = "correct horse";
        Find<Button>(form, "signIn").PerformClick();
        // With the right password the form ends with OK, and the Owner role carries ManageUsers.
        Assert.Equal(DialogResult.OK, form.DialogResult);
        Assert.Equal("owner", session.CurrentUser?.Username);
        Assert.Contains(AppPermission.ManageUsers, session.GrantedPermissions);
    }

    [Fact]
    public void TheMainWindowListsTheServersOpensItsFormsAndLocksAndUnlocks() => KeepingSettings(() => OnTestThread(() =>
    {
        using var host = NewHost();
        // Safe mode must show as "[SAFE MODE]" in the window title. The finally block calls the
        // same method with no arguments to put the mode back for later tests.
        host.SafeModeEnabled = SafeModeService.ResolveStartupMode(new[] { "--safe-mode" });
        // A random suffix keeps the name unique, so the grid check cannot match a server left over
        // from another run.
        var server = new ServerInstance { GameId = "team-fortress-2", Name = "Main window " + Guid.NewGuid().ToString("N").Substring(0, 6) };
        host.Repository.UpsertServer(server);
        var permissions = new PermissionService(TestEnvironment.NewFolder("main"));
        AsyncBridge.RunSync(() => permissions.CreateUserAsync("owner", "The Owner", "correct horse", PermissionRole.Owner));
        var session = new DesktopSessionService(permissions);
        // Signs the owner in by id without a password, so the main window opens already
        // authenticated.
        Assert.True(session.TrySignInTrustedUser(permissions.GetUsers().Single().Id));
        using var recovery = new DesktopAccountRecoveryService(host, permissions);
        try
        {
            using var main = new MainForm(host, session, recovery);
            main.Show();
            Assert.Contains("[SAFE MODE]", main.Text);
            var grid = Descendants(main).OfType<DataGridView>().Single();
            Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), row => row.Cells.Cast<DataGridViewCell>().Any(cell => Equals(cell.Value, server.Name)));

            // Each dialog the buttons open is recorded and closed by a timer that ticks inside its
            // modal loop; the lock dialog is first given a wrong password, then the right one.
            var opened = new List<string>();
            var refusals = new List<string>();
            using var closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += (_, _) =>
            {
                // ToList takes a snapshot first, because closing a form inside the loop changes
                // Application.OpenForms.
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form != main && form.Visible).ToList())
                {
                    opened.Add(dialog.GetType().Name);
                    // The lock dialog gets the wrong password first and its status text is kept.
                    // The right password is then entered, which closes the dialog.
                    if (dialog is DesktopLoginForm)
                    {
                        Find<TextBox>(dialog, "password").Text = "wrong horse";
                        Find<Button>(dialog, "signIn").PerformClick();
                        refusals.Add(Find<Label>(dialog, "status").Text);
                        Find<TextBox>(dialog, "password").Text = "correct horse";
                        Find<Button>(dialog, "signIn").PerformClick();
                    }
                    else
                    {
                        dialog.Close();
                    }
                }
            };
            closer.Start();
            Button Toolbar(string text) => Descendants(main).OfType<Button>().Single(button => button.Text == text);
            // Each click blocks in its dialog's modal loop until the timer closes it. The list
            // therefore grows in click order, and the next assertion compares that order exactly.
            foreach (var text in new[] { "Settings", "Control Center", "Users", "Remote API", "Cloud Remote Access", "About", "Feedback" })
            {
                Toolbar(text).PerformClick();
            }
            Assert.Equal(new[] { "SettingsForm", "AppControlCenterForm", "PermissionsForm", "RemoteApiSettingsForm", "CloudRemoteAccessForm", "AboutForm", "FeedbackForm" }, opened);
            // The licence that the stand-in refuses keeps the licensed pages locked.
            Assert.False(Toolbar("Stability Center").Enabled);

            opened.Clear();
            // OnKeyDown is protected, so reflection calls it to send Ctrl+L without keyboard
            // focus. Together with the toolbar button, this should open the lock dialog twice.
            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(main, new object[] { new KeyEventArgs(Keys.Control | Keys.L) });
            Toolbar("Lock / Switch User").PerformClick();
            // The timer is stopped before the assertions so that no later tick touches the forms.
            closer.Stop();

            Assert.Equal(new[] { "DesktopLoginForm", "DesktopLoginForm" }, opened);
            // Both routes refuse the wrong password with the same message. They end with the same
            // owner signed in and the main window still showing.
            Assert.All(refusals, refusal => Assert.Equal("Invalid username or password.", refusal));
            Assert.Equal("owner", session.CurrentUser?.Username);
            Assert.True(main.Visible);
        }
        finally
        {
            host.Repository.RemoveServer(server.Id);
            SafeModeService.ResolveStartupMode(Array.Empty<string>());
        }
    }));

    [Fact]
    public void AViewerOpensFeedback() => KeepingSettings(() => OnTestThread(() =>
    {
        using var host = NewHost();
        var permissions = new PermissionService(TestEnvironment.NewFolder("viewer"));
        AsyncBridge.RunSync(() => permissions.CreateUserAsync("owner", "The Owner", "correct horse", PermissionRole.Owner));
        var viewer = AsyncBridge.RunSync(() => permissions.CreateUserAsync("viewer", "A Viewer", "correct horse", PermissionRole.Viewer));
        var session = new DesktopSessionService(permissions);
        // A Viewer signs in here, to show that the Feedback button works without owner
        // permissions.
        Assert.True(session.TrySignInTrustedUser(viewer.Id));
        using var recovery = new DesktopAccountRecoveryService(host, permissions);
        using var main = new MainForm(host, session, recovery);
        main.Show();

        var opened = new List<string>();
        using var closer = new System.Windows.Forms.Timer { Interval = 100 };
        closer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form != main && form.Visible).ToList())
            {
                opened.Add(dialog.GetType().Name);
                dialog.Close();
            }
        };
        closer.Start();
        Find<Button>(main, (Button button) => button.Text == "Feedback").PerformClick();
        closer.Stop();
        Assert.Equal(new[] { "FeedbackForm" }, opened);
    }));

    [Fact]
    public void TheLocalApiListensOnlyOnceTheSignInIsPassed() => KeepingSettings(() =>
    {
        // The port is declared outside the using block because it must outlive the host that saved
        // it.
        int port;
        using (var host = NewHost())
        {
            host.Settings.FirstRunSetupComplete = true;
            host.Settings.ApiEnabled = true;
            host.Settings.ApiBindAddress = "127.0.0.1";
            host.Settings.ApiPort = port = StandInGameServer.FreePort();
            host.Settings.ApiToken = AppSettings.CreateSecureToken();
            // Program.Main reads these settings from disk, so they are saved and the host is
            // disposed before Main starts.
            AsyncBridge.RunSync(host.SaveAsync);
        }
        bool Listening()
        {
            // Returns true only when a TCP connection to the API port succeeds; a refused
            // connection throws SocketException.
            try { using var client = new System.Net.Sockets.TcpClient("127.0.0.1", port); return true; }
            catch (System.Net.Sockets.SocketException) { return false; }
        }

        // Program.Main itself, up to the sign-in form that the licence stand-in never lets past;
        // closing that form ends the start.
        var main = new Thread(() => typeof(AppHost).Assembly.GetType("ValnoVik.Program")!
            .GetMethod("Main", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.Invoke(null, null));
        // WinForms forms need an STA thread.
        main.SetApartmentState(ApartmentState.STA);
        main.Start();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        Form? signIn = null;
        // Polls every 100 ms, for up to 60 s, for Main to show the sign-in form.
        while (signIn is null && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(100);
            signIn = Application.OpenForms.OfType<ServerManagerSignInForm>().FirstOrDefault(form => form.Visible);
        }
        Assert.NotNull(signIn);
        // The Sleep in the loop's step runs after each assertion, so the port is probed 20 times
        // over about 2 s while the sign-in form is open.
        for (var probe = 0; probe < 20; probe++, Thread.Sleep(100)) Assert.False(Listening());
        // The form belongs to Main's thread, so Close is queued to that thread with BeginInvoke.
        // Closing it must let Main return within 30 s.
        signIn!.BeginInvoke(new Action(signIn.Close));
        Assert.True(main.Join(TimeSpan.FromSeconds(30)));

        // Past the sign-in, the start runs the services (built behind the licence here).
        using var signedIn = NewHost();
        // A fresh host reads the saved settings, and the API port stays closed until
        // StartRuntimeServices is called.
        Assert.False(Listening());
        signedIn.StartRuntimeServices();
        PumpUntil(Listening, seconds: 15);
    });

    [Fact]
    public void TheAgentSwitchesExitWithTheirCodes() => KeepingSettings(() =>
    {
        // What Program.Main does with the switches before any window.
        int Run(string argument)
        {
            // The argument array begins with the executable name, as a process's command line
            // does. Each switch must be recognised, and its exit code is returned.
            Assert.True(BackgroundAgentService.TryHandleMaintenanceSwitch(new[] { "ValnoVik.exe", argument }, out var exitCode));
            return exitCode;
        }

        // The current logon registration is read first and put back in the finally block, whatever
        // the switches changed.
        var wasRegistered = BackgroundAgentService.IsRegisteredAtLogon();
        try
        {
            Assert.Equal(0, Run("--register-agent"));
            Assert.True(BackgroundAgentService.IsRegisteredAtLogon());
            Assert.Equal(0, Run("--unregister-agent"));
            Assert.False(BackgroundAgentService.IsRegisteredAtLogon());
            Assert.Equal(0, Run("--stop-agent"));

            // The agent runs only on an activated PC, which the licence stand-in never allows.
            using (var host = NewHost())
            {
                host.Settings.BackgroundAgentEnabled = true;
                AsyncBridge.RunSync(host.SaveAsync);
            }
            // With the agent enabled in settings but the PC not activated, Run returns 2.
            Assert.Equal(2, BackgroundAgentHost.Run());
        }
        finally
        {
            BackgroundAgentService.SetRegisteredAtLogon(wasRegistered);
        }
    });

    [Fact]
    public void SettingsAreSavedAndReadBack() => KeepingSettings(() =>
    {
        using var host = NewHost();
        var steamCmd = Path.Combine(TestEnvironment.NewFolder("steamcmd"), "steamcmd.exe");
        using (var form = new SettingsForm(host.Settings))
        {
            form.Show();
            Find<TextBox>(form, "steamCmdPath").Text = steamCmd;
            Find<CheckBox>(form, "confirmDangerous").Checked = false;
            // The value "beta" has to be one of the combo box's items for the selection to take.
            Find<ComboBox>(form, "updateChannel").SelectedItem = "beta";
            Find<Button>(form, "save").PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
        }

        // What the main window does after OK (AsyncBridge, since the form put the WinForms
        // context on this thread).
        host.Settings.Normalize();
        AsyncBridge.RunSync(host.SaveAsync);

        // A new JsonRepository loads the file from disk, so these checks prove the values were
        // saved and not just kept in memory.
        var reread = new JsonRepository(host.Paths);
        reread.Load();
        Assert.Equal(steamCmd, reread.Settings.SteamCmdPath);
        Assert.False(reread.Settings.ConfirmDangerousActions);
        Assert.Equal("beta", reread.Settings.UpdateChannel);
    });

    [Fact]
    public void StabilityCenterListsFindingsAndWritesARedactedBundle() => KeepingSettings(() => OnTestThread(() =>
    {
        using var host = NewHost();
        // SteamCmdPath points into a new, empty folder, which makes the scan report a SteamCMD
        // warning.
        host.Settings.SteamCmdPath = Path.Combine(TestEnvironment.NewFolder("nosteamcmd"), "steamcmd.exe");
        host.Settings.ApiToken = "api-token-for-the-bundle-test";
        AsyncBridge.RunSync(host.SaveAsync);
        Directory.CreateDirectory(host.Paths.Logs);
        // The log line holds the user name and a password= pair, so the bundle's redaction can be
        // checked.
        File.WriteAllText(Path.Combine(host.Paths.Logs, "stability-test.log"), $"started by {Environment.UserName} with password=hunter22{Environment.NewLine}");

        using var form = new StabilityDiagnosticsCenterForm(host);
        form.Show();
        var findings = Find<DataGridView>(form, "findings");
        // The scan runs asynchronously, so the test pumps messages until there are rows and the
        // scan button is enabled again.
        PumpUntil(() => findings.Rows.Count > 0 && Find<Button>(form, "scan").Enabled);
        var rows = findings.Rows.Cast<DataGridViewRow>().Select(row => $"{row.Cells[0].Value} {row.Cells[1].Value}").ToList();
        Assert.Contains("Warning SteamCMD", rows);
        Assert.Contains("Healthy Data folder", rows);

        var status = Find<TextBox>(form, "status");
        Find<Button>(form, "bundle").PerformClick();
        PumpUntil(() => status.Text.EndsWith(".zip", StringComparison.Ordinal));
        // The bundle path is the text after the last ": ". For a status of "Bundle written:
        // C:\b\x.zip" this gives "C:\b\x.zip".
        var zipPath = status.Text.Substring(status.Text.LastIndexOf(": ", StringComparison.Ordinal) + 2);
        using var zip = ZipFile.OpenRead(zipPath);
        string Read(string name)
        {
            using var reader = new StreamReader(zip.GetEntry(name)!.Open());
            return reader.ReadToEnd();
        }

        Assert.Contains("[Warning] SteamCMD", Read("stability-report.txt"));
        Assert.Contains("Runtime:", Read("versions.txt"));
        var settings = Read("settings.json");
        Assert.Contains("[REDACTED]", settings);
        // The saved settings show "[REDACTED]", and the protected token value must not appear
        // anywhere in them.
        Assert.DoesNotContain(host.Settings.ProtectedApiToken, settings);
        var log = Read("logs/stability-test.log");
        Assert.DoesNotContain("hunter22", log);
        Assert.DoesNotContain(Environment.UserName, log);
    }));

    [Fact]
    public void SignInWithTheEmailedCodeReachesActivationAndShowsItsRefusal() => KeepingSettings(() => OnTestThread(() =>
    {
        using var host = NewHost();
        // A unique address lets the record lookup below find only the code sent by this test.
        var email = $"shell-{Guid.NewGuid():N}@example.com";
        using var form = new ServerManagerSignInForm(host, deviceAuthorized: false);
        form.Show();
        var status = Find<Label>(form, "status");
        Find<TextBox>(form, "email").Text = email;
        Find<Button>(form, "sendCode").PerformClick();
        PumpUntil(() => Find<Button>(form, "sendCode").Enabled && status.Text.Length > 0);
        Assert.Contains("code was sent", status.Text);

        using var records = JsonDocument.Parse(AsyncBridge.RunSync(() => Stand.GetStringAsync("https://api.relay.example/__records?kind=signin-code")));
        // Several codes may be recorded for the address, so the last one is taken.
        Find<TextBox>(form, "code").Text = records.RootElement.EnumerateArray().Last(entry => entry.GetProperty("email").GetString() == email).GetProperty("code").GetString();
        Find<Button>(form, "verify").PerformClick();
        // The test waits until verify is enabled again and the status reports the failure.
        PumpUntil(() => Find<Button>(form, "verify").Enabled && status.Text.Contains("failed"));

        Assert.StartsWith("Licence activation failed", status.Text);
        Assert.True(form.Visible);
        Assert.NotEqual(DialogResult.OK, form.DialogResult);
        // Sign-in stores an account session even though activation is refused. Logging out at the
        // end ends that session.
        Assert.True(host.Settings.ElsatiaAccount.HasSession);
        Assert.False(host.Settings.License.IsActivated);
        AsyncBridge.RunSync(() => host.AccountAuth.LogoutAsync());
    }));
}
