/*
 * Starts the desktop app, or sends the process down a maintenance path or a headless agent path
 * chosen by command-line switches. On the interactive path it picks safe mode, runs first-run
 * setup, checks the account and this PC (falling back to offline grace), makes sure an enabled
 * local user is signed in, then runs the main form. Startup is marked as started before the host
 * is built and as successful only once the UI reaches a deliberate end. Global exception handlers
 * and the startup catch all go through ShowCrashReport, which uses the shared _crashReportShown
 * flag so only one report shows at a time.
 */
using ValnoVik.Forms;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik
{
    internal static class Program
    {
        /// <summary>
        /// Set to 1 while a crash report is being captured or shown and 0 otherwise. It is an int
        /// so that Interlocked.CompareExchange can claim it and Volatile.Write can release it.
        /// </summary>
        private static int _crashReportShown;

        [STAThread]
        private static void Main()
        {
            ApplicationConfiguration.Initialize();

            var arguments = Environment.GetCommandLineArgs();
            // Checked before exception handlers or safe mode are set up, so a maintenance run
            // exits with the exit code the service returns and never touches the UI.
            if (BackgroundAgentService.TryHandleMaintenanceSwitch(arguments, out var maintenanceExitCode))
            {
                Environment.ExitCode = maintenanceExitCode;
                return;
            }
            // Matches case-insensitively anywhere in the list, which from GetCommandLineArgs also
            // holds the executable path as its first element.
            if (arguments.Any(arg => arg.Equals("--agent", StringComparison.OrdinalIgnoreCase)))
            {
                Environment.ExitCode = BackgroundAgentHost.Run();
                return;
            }

            // Registered only on the interactive path, before any form exists, so faults in the
            // setup and sign-in dialogs are reported too.
            RegisterGlobalExceptionHandlers();
            var safeMode = SafeModeService.ResolveStartupMode(Environment.GetCommandLineArgs());
            if (!safeMode && SafeModeService.ShouldRecommendSafeMode())
            {
                var answer = MessageBox.Show(
                    "ValnoVik detected repeated crashes or incomplete startups.\r\n\r\nStart in Safe Mode? Scheduled maintenance, background automation, Cloud Relay, API hosting, and server auto-start will remain disabled so you can run diagnostics.",
                    "ValnoVik Stability Check",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (answer == DialogResult.Yes)
                {
                    // Accepting the prompt resolves the mode again from a made-up argument list,
                    // as if the app had been launched with that switch.
                    safeMode = SafeModeService.ResolveStartupMode(new[] { "--safe-mode" });
                }
            }

            // Paired with MarkStartupSuccessful in the finally block and in the Shown handler. A
            // run that throws before startupObserved is set leaves only the started mark behind.
            SafeModeService.MarkStartupStarted(safeMode);
            // Set when a dialog is cancelled or the main form closes normally, so a user's choice
            // to quit is not counted as a failed startup.
            var startupObserved = false;
            var continueBackgroundAgent = false;
            try
            {
                using var host = new AppHost { SafeModeEnabled = safeMode };
                host.Initialize(false);
                var setupService = new FirstRunSetupService(host.Paths);
                // Migration runs before ShouldRun so that completion recorded the older way stops
                // the wizard from showing again.
                setupService.MigrateLegacyCompletion(host.Settings);
                if (setupService.ShouldRun(host.Settings))
                {
                    using var setupWizard = new FirstRunSetupWizardForm(host, setupService);
                    if (setupWizard.ShowDialog() != DialogResult.OK)
                    {
                        startupObserved = true;
                        return;
                    }
                }
                // Even when the wizard was not shown, a completed or skipped state is copied into
                // settings and saved so later checks can rely on the flag alone.
                if (!host.Settings.FirstRunSetupComplete)
                {
                    var state = setupService.GetState();
                    if (state.Completed || state.Skipped)
                    {
                        host.Settings.FirstRunSetupComplete = true;
                        AsyncBridge.RunSync(host.SaveAsync);
                    }
                }
                var permissions = new PermissionService(host.Paths.DataRoot);
                var session = new DesktopSessionService(permissions);
                using var recoveryService = new DesktopAccountRecoveryService(host, permissions);
                var rememberedSessions = new RememberedDesktopSessionStore(host.Paths);
                var accountAuthorized = false;
                var deviceAuthorized = false;
                var rememberedSessionRestored = false;
            	var usedOfflineGrace = false;
            	var offlineGraceMessage = string.Empty;

                // Mono posts every form's continuations through a control made by the first thread that
                // touches WindowsFormsSynchronizationContext: make it on this thread, not the splash's.
                _ = new WindowsFormsSynchronizationContext();
                var splash = StartupSplash.Show("Checking your account and this PC...");
                // Three outcomes: valid moves on to device checks, unavailable tries offline
                // grace, and any other result leaves both flags false, so the sign-in form is
                // shown below.
                var accountValidation = AsyncBridge.RunSync(() => host.AccountAuth.ValidateCurrentSessionDetailedAsync());
                if (accountValidation.IsValid)
                {
                    accountAuthorized = true;
                    try
                    {
                        // A paired PC with no proof-key binding time is bound before device
                        // validation runs.
                        if (host.Settings.CloudRelay.IsPaired && !host.Settings.CloudRelay.DeviceProofBoundUtc.HasValue)
                        {
                            _ = AsyncBridge.RunSync(() => host.CloudRegistration.EnsureDeviceProofKeyBoundAsync());
                        }
                        // An invalid (not unavailable) device result re-registers this PC: it
                        // activates the license with the account token, clears the old pairing,
                        // registers under the machine name, turns the relay on and saves. Only
                        // then is the device counted as authorized.
                        var deviceValidation = AsyncBridge.RunSync(() => host.CloudRegistration.ValidateCurrentDeviceDetailedAsync());
                        if (deviceValidation.IsValid)
                        {
                            deviceAuthorized = true;
                        }
                        else if (deviceValidation.IsUnavailable)
                        {
                            usedOfflineGrace = host.OfflineGrace.TryEnterOfflineGrace(out offlineGraceMessage);
                        }
                        else
                        {
                            var accessToken = host.AccountAuth.GetAccessToken();
                            _ = AsyncBridge.RunSync(() => host.LicenseActivation.ActivateWithAccountAsync(accessToken, 2));
                            host.Settings.CloudRelay.ClearPairing();
                            _ = AsyncBridge.RunSync(() => host.CloudRegistration.RegisterDeviceAsync(Environment.MachineName));
                            host.Settings.CloudRelay.Enabled = true;
                            AsyncBridge.RunSync(host.SaveAsync);
                            deviceAuthorized = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure here is logged. Only a transient connectivity failure tries
                        // offline grace. Otherwise deviceAuthorized stays false while
                        // accountAuthorized is true, so the sign-in form opens with
                        // deviceAuthorized false.
                        host.Events.Add("security", "Registered PC Validation", $"Could not validate or renew this registered PC: {ex.Message}", "Warning");
                        if (OfflineGraceService.IsTransientConnectivityFailure(ex))
                        {
                            usedOfflineGrace = host.OfflineGrace.TryEnterOfflineGrace(out offlineGraceMessage);
                        }
                    }
                }
                else if (accountValidation.IsUnavailable)
                {
                    usedOfflineGrace = host.OfflineGrace.TryEnterOfflineGrace(out offlineGraceMessage);
                }

                // Closed before any dialog below can open, so it does not sit over the sign-in or
                // bootstrap forms.
                splash.Dispose();

                // Offline grace counts as both checks passing, and the reason message is logged as
                // a warning.
                if (usedOfflineGrace)
                {
                    accountAuthorized = true;
                    deviceAuthorized = true;
                    host.Events.Add("security", "Offline Grace", offlineGraceMessage, "Warning");
                }

                // A remembered local user is tried only once both checks pass. If that sign-in
                // fails, the store is cleared so the same user id is not tried again next time.
                if (accountAuthorized && deviceAuthorized &&
                    rememberedSessions.TryGetUserId(host.Settings, out var rememberedUserId))
                {
                    rememberedSessionRestored = session.TrySignInTrustedUser(rememberedUserId);
                    if (!rememberedSessionRestored)
                    {
                        rememberedSessions.Clear();
                    }
                }

                if (!accountAuthorized || !deviceAuthorized)
                {
                    // Returning OK is taken to mean that both the account and the device are now
                    // authorized.
                    using var signIn = new ServerManagerSignInForm(host, deviceAuthorized);
                    if (signIn.ShowDialog() != DialogResult.OK)
                    {
                        startupObserved = true;
                        return;
                    }
                    accountAuthorized = true;
                    deviceAuthorized = true;
                }

                var preferredUsername = string.Empty;
                // With no Owner user yet, the bootstrap form creates one, and its username becomes
                // the preferred sign-in below.
                if (!permissions.HasOwnerUser())
                {
                    using var bootstrap = new OwnerBootstrapForm(permissions);
                    if (bootstrap.ShowDialog() != DialogResult.OK)
                    {
                        startupObserved = true;
                        return;
                    }

                    preferredUsername = bootstrap.CreatedUsername;
                }

                if (!session.IsAuthenticated)
                {
                    // The enabled user named by the bootstrap form is looked up
                    // case-insensitively. If there is no such user, for example because "Admin"
                    // was created but is disabled, the first enabled Owner is used instead.
                    var preferredUser = string.IsNullOrWhiteSpace(preferredUsername)
                        ? null
                        : permissions.GetUsers().FirstOrDefault(user =>
                            user.Enabled &&
                            user.Username.Equals(preferredUsername, StringComparison.OrdinalIgnoreCase));
                    preferredUser ??= permissions.GetUsers().FirstOrDefault(user =>
                        user.Enabled &&
                        user.Role == PermissionRole.Owner);
                    if (preferredUser is null || !session.TrySignInTrustedUser(preferredUser.Id))
                    {
                        // Caught by the outer catch, which shows a crash report. startupObserved
                        // stays false.
                        throw new InvalidOperationException("An enabled local Owner account is required after Elsatia account sign-in.");
                    }
                    rememberedSessions.Save(preferredUser.Id, host.Settings);
                }

                var authenticatedUser = session.CurrentUser;
                host.Events.Add("security", rememberedSessionRestored ? "Remembered Elsatia Sign-in" : "Elsatia Account Sign-in", authenticatedUser is null
                    ? "Elsatia account sign-in completed."
                    : rememberedSessionRestored
                        ? $"Remembered sign-in restored for {authenticatedUser.Username} ({authenticatedUser.Role}) on this registered PC."
                        : $"Elsatia account sign-in authorized {authenticatedUser.Username} ({authenticatedUser.Role}) on this registered PC.");
                // The background agent is stopped before this process starts its own runtime
                // services. The finally block may start it again after the window closes.
                BackgroundAgentService.RequestAgentStop();
                host.StartRuntimeServices();
                using var mainForm = new MainForm(host, session, recoveryService);
                // Startup counts as successful as soon as the window first shows, not only when it
                // closes.
                mainForm.Shown += (_, _) => SafeModeService.MarkStartupSuccessful();
                Application.Run(mainForm);
                startupObserved = true;
                // Only reached when Application.Run returns normally, so a crash never restarts
                // the agent.
                continueBackgroundAgent = !safeMode && host.Settings.BackgroundAgentEnabled;
            }
            catch (Exception ex)
            {
                ShowCrashReport(ex, "Application Startup", false);
            }
            finally
            {
                if (startupObserved)
                {
                    SafeModeService.MarkStartupSuccessful();
                }
                if (startupObserved && continueBackgroundAgent)
                {
                    // Agent start errors are swallowed after the UI has closed.
                    try { BackgroundAgentService.EnsureAgentRunning(); } catch { /* the UI close must not fail over the worker. */ }
                }
            }
        }

        private static void RegisterGlobalExceptionHandlers()
        {
            // CatchException sends UI-thread exceptions to ThreadException instead of ending the
            // process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            Application.ThreadException += (_, e) =>
                ShowCrashReport(e.Exception, "Windows Forms UI Thread", false, blockCaller: true);

            // Objects thrown that are not exceptions are wrapped so the report always has an
            // Exception. IsTerminating becomes the terminating flag, so the report then exits the
            // process.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                ShowCrashReport(
                    e.ExceptionObject as Exception ?? new InvalidOperationException($"Non-exception object thrown: {e.ExceptionObject}"),
                    "AppDomain Unhandled Exception",
                    e.IsTerminating);

            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                // This prevents the process from tearing down for runtimes where this flag exists.
                e.SetObserved();
                // blockCaller is false, so the thread raising the event is not held while the
                // dialog is open.
                ShowCrashReport(e.Exception, "Unobserved Task Exception", terminating: false, blockCaller: false);
            };
        }

        private static void ShowCrashReport(Exception exception, string source, bool terminating, bool blockCaller = true)
        {
            // Only the caller that changes the flag from 0 to 1 goes on. A concurrent caller
            // returns at once, unless the runtime is terminating, in which case it exits with code
            // 1.
            if (Interlocked.CompareExchange(ref _crashReportShown, 1, 0) != 0)
            {
                if (terminating)
                {
                    Environment.Exit(1);
                }

                return;
            }

            string? zipPath = null;
            try
            {
                // Both steps share one try. If RecordCrash throws, zipPath stays null and the
                // plain fallback message is shown.
                SafeModeService.RecordCrash(exception, source);
                zipPath = CrashReportService.CreateCrashReport(exception, source);
            }
            catch
            {
                // The fallback message below must still appear if report capture fails.
            }

            // A local function so the same dialog logic can run on the current thread or on a new
            // STA thread.
            void showDialog()
            {
                try
                {
                    if (zipPath is not null)
                    {
                        using var dialog = new CrashReportForm(zipPath, exception.Message);
                        dialog.ShowDialog();
                    }
                    else
                    {
                        MessageBox.Show(
                            "ValnoVik crashed, but the crash reporter also failed.",
                            "ValnoVik Crash",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                }
                catch
                {
                    // Never recursively fault from the crash reporter.
                }
                finally
                {
                    // Released after the dialog closes, whether or not it succeeded, so a later
                    // crash can be reported again.
                    Volatile.Write(ref _crashReportShown, 0);
                }
            }

            // Windows Forms dialogs need an STA thread. The dialog runs inline only when the
            // current thread is STA and the caller asked to block. Otherwise it gets its own STA
            // thread.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA && blockCaller)
            {
                showDialog();
            }
            else
            {
                // When the crash is not terminating, the thread is a background thread so it does
                // not keep the process alive after the app exits.
                var thread = new Thread(showDialog)
                {
                    IsBackground = !terminating,
                    Name = "Elsatia Crash Reporter"
                };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();

                // Joined when blocking is requested or the runtime is terminating, so
                // Environment.Exit waits until the user closes the dialog. The unobserved-task
                // path does neither and returns at once.
                if (blockCaller || terminating)
                {
                    thread.Join();
                }
            }

            if (terminating)
            {
                Environment.Exit(1);
            }
        }
    }
}
