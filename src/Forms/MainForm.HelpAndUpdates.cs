/*
 * Handles the main window's help, diagnostics, profile transfer, SteamCMD repair, secondary
 * windows, crash alerts and update actions. Most click handlers first call RequirePermission and
 * stop when it returns false; several async ones run their work through UiSafe.RunAsync and
 * RunUiTaskAsync. The update code shares state across methods: RefreshDownloadStatusAsync stores
 * the latest check results in _pendingServerManagerUpdate and _pendingGameProfileUpdate and sets
 * the status labels and download buttons. DownloadGameProfiles_Click reuses the cached game
 * profile result, while CheckUpdates_Click always checks again. Both update paths, and the
 * rollback path, end by exiting the application or refreshing the status labels.
 */
using System.Diagnostics;
using ValnoVik.Models;
using ValnoVik.Services;
using ValnoVik.Services.Addons;

namespace ValnoVik.Forms
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Maps an operation name to the timeline entry for its start. The match is exact and
        /// case-sensitive: "Backup" gives BackupStarted, but "backup" or any unlisted name falls
        /// through to Info.
        /// </summary>
        private static ServerStatusTimelineType GetTimelineStartedType(string operationName)
        {
            return operationName switch
            {
                "Start" => ServerStatusTimelineType.Starting,
                "Stop" => ServerStatusTimelineType.Stopping,
                "Restart" => ServerStatusTimelineType.Restarting,
                "Install / Update" => ServerStatusTimelineType.Updating,
                "Backup" => ServerStatusTimelineType.BackupStarted,
                _ => ServerStatusTimelineType.Info
            };
        }

        /// <summary>
        /// Completion counterpart of GetTimelineStartedType, with the same keys. A new operation
        /// name must be added to both switches, or one side of its start/finish pair will be logged
        /// as Info.
        /// </summary>
        private static ServerStatusTimelineType GetTimelineCompletedType(string operationName)
        {
            return operationName switch
            {
                "Start" => ServerStatusTimelineType.Started,
                "Stop" => ServerStatusTimelineType.Stopped,
                "Restart" => ServerStatusTimelineType.Restarted,
                "Install / Update" => ServerStatusTimelineType.Updated,
                "Backup" => ServerStatusTimelineType.BackupCreated,
                _ => ServerStatusTimelineType.Info
            };
        }

        /// <summary>
        /// Opens the activity viewer as a modal dialog. The using declaration disposes it once
        /// ShowDialog returns, because WinForms does not dispose forms shown modally when they
        /// close.
        /// </summary>
        private void Activity_Click(object? sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.ViewLogs))
                return;

            using var form = new ActivityForm(_host);
            form.ShowDialog(this);
        }

        /// <summary>
        /// The order is permission, then a selected server, then the save dialog, then the export
        /// as a UI task. Returning at any step before the export writes nothing.
        /// </summary>
        private async void ExportProfile_Click(object? sender, EventArgs e)
        {
            await UiSafe.RunAsync(this, async () =>
            {
                if (!RequirePermission(AppPermission.ViewServers))
                    return;

                var server = GetSelectedServer();
                if (server is null)
                {
                    MessageBox.Show(this, "Select a server first.", "Export Profile", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The suggested name goes through SafeFileName, so a server name with characters
                // that are invalid in file names still gives a usable default. OverwritePrompt
                // makes the dialog ask before replacing an existing file.
                using var dialog = new SaveFileDialog
                {
                    Title = "Export Server Profile",
                    Filter = "Elsatia Server Profile (*.elsatia-server.json)|*.elsatia-server.json|JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                    FileName = SafeFileName(server.Name) + ".elsatia-server.json",
                    AddExtension = true,
                    OverwritePrompt = true
                };

                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                // The dialog is declared with using in the enclosing lambda and this task is
                // awaited, so dialog.FileName is still readable inside it. The console line and
                // message box appear only after ExportAsync completes without throwing.
                await RunUiTaskAsync($"Exporting profile for {server.Name}...", async () =>
                {
                    await _host.ProfileTransfers.ExportAsync(server, dialog.FileName);
                    AppendConsole($"Exported server profile: {dialog.FileName}");
                    MessageBox.Show(this, dialog.FileName, "Profile Exported", MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            }, "MainForm.ExportProfile_Click", true);
        }

        private async void ImportProfile_Click(object? sender, EventArgs e)
        {
            await UiSafe.RunAsync(this, async () =>
            {
                // The || short-circuits, so RequireCloudProvisioning is only consulted once the
                // EditServer permission check has passed.
                if (!RequirePermission(AppPermission.EditServer) || !RequireCloudProvisioning())
                    return;

                using var dialog = new OpenFileDialog
                {
                    Title = "Import Server Profile",
                    Filter = "Elsatia Server Profile (*.elsatia-server.json)|*.elsatia-server.json|JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                    CheckFileExists = true,
                    Multiselect = false
                };

                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                await RunUiTaskAsync("Importing server profile...", async () =>
                {
                    // The importer receives the current server list and the default servers
                    // folder. The server it returns is upserted into the repository before
                    // SaveAsync, so the saved data includes it. The install path shown afterwards
                    // is the one on the returned object.
                    var imported = await _host.ProfileTransfers.ImportAsync(dialog.FileName, _host.Repository.Servers, _host.Settings.DefaultServersPath);
                    _host.Repository.UpsertServer(imported);
                    await _host.SaveAsync();
                    AppendConsole($"Imported server profile: {imported.Name}");
                    AppendConsole($"Install path: {imported.InstallPath}");
                    MessageBox.Show(this, $"Imported server profile:\n\n{imported.Name}\n\nInstall Path:\n{imported.InstallPath}", "Profile Imported", MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            }, "MainForm.ImportProfile_Click", true);
        }

        /// <summary>
        /// Replaces every character that Path.GetInvalidFileNameChars reports with '_', then trims
        /// whitespace from the ends. On Windows, "My:Server " becomes "My_Server". If nothing is
        /// left after trimming, as with "" or "   ", it returns "server-profile". A name made only
        /// of invalid characters, such as "::", still becomes "__", not the fallback.
        /// </summary>
        private static string SafeFileName(string value)
        {
            var invalid = Path.GetInvalidFileNameChars().ToHashSet();
            var safe = new string(value.Select(character => invalid.Contains(character) ? '_' : character).ToArray());
            safe = safe.Trim();
            return string.IsNullOrWhiteSpace(safe) ? "server-profile" : safe;
        }

        /// <summary>
        /// Looks for a help file in a fixed order beside the executable and opens the first one
        /// that exists. After the first existing file it returns even if opening fails, so later
        /// candidates and the built-in help are used only when none of the files exist.
        /// </summary>
        private void HelpReadme_Click(object? sender, EventArgs e)
        {
            var candidates = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "README.md"),
                Path.Combine(AppContext.BaseDirectory, "README.txt"),
                Path.Combine(AppContext.BaseDirectory, "Docs", "README.md"),
                Path.Combine(AppContext.BaseDirectory, "Docs", "ValnoVik_README_UserGuide.md")
            };

            foreach (var candidate in candidates)
            {
                if (!File.Exists(candidate))
                    continue;

                try
                {
                    // UseShellExecute = true makes Windows open the file with its associated
                    // application. Without it, Process.Start would try to run the .md or .txt file
                    // as a program; on .NET the default is false.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = candidate,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, $"Could not open README file:\n\n{candidate}\n\n{ex.Message}", "Help / README", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                return;
            }

            ShowBuiltInHelp();
        }

        /// <summary>
        /// Only reached from HelpReadme_Click after none of the README candidates exist, which is
        /// why the text ends with that statement. The closing quotes of the raw string literal sit
        /// at column 0, so no indentation is stripped from the message lines.
        /// </summary>
        private void ShowBuiltInHelp()
        {
            var message = """
Elsatia-ServerManager Help

Basic Flow:
1. Run the first-time setup wizard.
2. Choose a safe server folder, such as C:\ElsatiaServers.
3. Use Find SteamCMD or Repair SteamCMD if needed.
4. Click Add Server.
5. Select a game profile and create the server.
6. Select the server and click Server Details, or double-click the server row.
7. Use Server Details to install, start, stop, restart, backup, restore, configure, and manage mods.

Useful Buttons:
- Server Details: opens the full control page for the selected server.
- Game Profiles: validates, reloads, and imports game profile packs.
- Activity: shows recent operations, warnings, and errors.
- Monitoring: shows CPU, RAM, network, and running server usage.
- Check For Updates: checks your update server for app updates.
- Find SteamCMD / Repair SteamCMD: locates or repairs SteamCMD.

Important Tips:
- Avoid installing servers in Program Files, Desktop, Documents, or OneDrive.
- Open Server Details before running server-specific actions.
- Use C:\ElsatiaServers or D:\ElsatiaServers for game server folders.
- If SteamCMD fails, use Repair SteamCMD first.

README.md was not found beside the app, so this built-in help message was shown instead.
""";

            MessageBox.Show(this, message, "Elsatia-ServerManager Help", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The wizard's dialog result is not checked. The server list, dashboard summary and launch
        /// monitor preferences are reloaded after every close, so anything the wizard changed shows
        /// up in the main window.
        /// </summary>
        private void SetupWizard_Click(object? sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.ManageSettings))
                return;

            using var wizard = new FirstRunSetupWizardForm(_host, new FirstRunSetupService(_host.Paths));
            wizard.ShowDialog(this);
            LoadServers();
            UpdateDashboardSummary();
            ApplyLaunchMonitorPreferences();
        }

        /// <summary>
        /// Asks for confirmation before anything runs. After RepairSteamCmdAsync completes, the
        /// success message reads _host.Settings.SteamCmdPath, so it shows the path as it stands
        /// after the repair.
        /// </summary>
        private async void RepairSteamCmd_Click(object? sender, EventArgs e)
        {
            await UiSafe.RunAsync(this, async () =>
            {
                if (!RequirePermission(AppPermission.ManageSettings))
                    return;

                var answer = MessageBox.Show(
                    this,
                    "Repair SteamCMD?\n\nThis will close any running steamcmd.exe process, back up the current SteamCMD folder, download a fresh copy from Valve, run first-time setup, and save the repaired SteamCMD path.\n\nDo not do this while a server install/update is currently running.",
                    "Repair SteamCMD",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (answer != DialogResult.Yes)
                    return;

                await RunUiTaskAsync("Repairing SteamCMD...", async () =>
                {
                    await _host.SteamCmd.RepairSteamCmdAsync();
                    MessageBox.Show(this, $"SteamCMD was repaired successfully.\n\nPath:\n{_host.Settings.SteamCmdPath}", "SteamCMD Repaired", MessageBoxButtons.OK, MessageBoxIcon.Information);
                });
            }, "MainForm.RepairSteamCmd_Click", true);
        }

        /// <summary>
        /// Same modal pattern as Activity_Click, gated on the ViewMetrics permission.
        /// </summary>
        private void Monitoring_Click(object? sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.ViewMetrics))
                return;

            using var form = new MonitoringForm(_host);
            form.ShowDialog(this);
        }

        /// <summary>
        /// Checks the Server Manager feed and the game profile feed in turn and updates the labels,
        /// the download buttons and the cached results. The _checkingDownloadStatus flag is set
        /// before the first await, so a second call made while a check is in progress returns at
        /// once instead of queuing. The flag is cleared in finally even if showing the message box
        /// throws.
        /// </summary>
        private async Task RefreshDownloadStatusAsync(bool showErrors)
        {
            if (_checkingDownloadStatus)
                return;

            _checkingDownloadStatus = true;
            _serverManagerUpdateStatusLabel.Text = "Server Manager: checking...";
            _gameProfileUpdateStatusLabel.Text = "Game profiles: checking...";
            // Both download buttons stay hidden until a check succeeds. Only the
            // Update*DownloadStatus methods make them visible again, so a failed check leaves its
            // button hidden.
            _downloadServerManagerButton.Visible = false;
            _downloadGameProfilesButton.Visible = false;

            var errors = new List<string>();

            try
            {
                // Each feed has its own try/catch, so a failure in the Server Manager check still
                // lets the game profile check run. Errors are collected for one combined message.
                try
                {
                    var update = await _updateService.CheckForUpdateAsync();
                    _pendingServerManagerUpdate = update;
                    UpdateServerManagerDownloadStatus(_pendingServerManagerUpdate);
                }
                catch (Exception ex)
                {
                    // Clearing the cache on failure matters: DownloadGameProfiles_Click checks
                    // again only when its cached result is null.
                    _pendingServerManagerUpdate = null;
                    _serverManagerUpdateStatusLabel.Text = "Server Manager: update check unavailable";
                    _serverManagerUpdateStatusLabel.ForeColor = UiTheme.Warning;
                    errors.Add($"Server Manager: {ex.Message}");
                }

                try
                {
                    var update = await _gameProfileUpdateService.CheckForUpdateAsync();
                    _pendingGameProfileUpdate = update;
                    UpdateGameProfileDownloadStatus(_pendingGameProfileUpdate);
                }
                catch (Exception ex)
                {
                    _pendingGameProfileUpdate = null;
                    _gameProfileUpdateStatusLabel.Text = "Game profiles: update check unavailable";
                    _gameProfileUpdateStatusLabel.ForeColor = UiTheme.Warning;
                    errors.Add($"Game profiles: {ex.Message}");
                }

                // Automatic refreshes pass false, so failures show only in the labels. Errors pop
                // up only when the caller asks for them.
                if (showErrors && errors.Count > 0)
                {
                    MessageBox.Show(
                        this,
                        "Some download checks could not be completed.\n\n" + string.Join("\n\n", errors),
                        "Download Check",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            finally
            {
                _checkingDownloadStatus = false;
            }
        }

        /// <summary>
        /// Button visibility is set from IsUpdateAvailable before any branch, so it is set on every
        /// path, including "no release published". The manifest check comes first, so an
        /// unpublished manifest never shows a version number.
        /// </summary>
        private void UpdateServerManagerDownloadStatus(UpdateCheckResult update)
        {
            _downloadServerManagerButton.Visible = update.IsUpdateAvailable;

            if (!update.Manifest.Available)
            {
                _serverManagerUpdateStatusLabel.Text = "Server Manager: no release published";
                _serverManagerUpdateStatusLabel.ForeColor = UiTheme.MutedText;
                return;
            }

            if (update.IsUpdateAvailable)
            {
                _serverManagerUpdateStatusLabel.Text = $"Server Manager {update.LatestVersion} ready";
                _serverManagerUpdateStatusLabel.ForeColor = UiTheme.Success;
            }
            else
            {
                _serverManagerUpdateStatusLabel.Text = $"Server Manager {update.CurrentVersion} is current";
                _serverManagerUpdateStatusLabel.ForeColor = UiTheme.MutedText;
            }
        }

        /// <summary>
        /// The compatibility check comes before the manifest check, so a pack that needs a newer
        /// Server Manager shows that warning even when other states also apply. Button visibility
        /// is set from IsUpdateAvailable before any branch, as in the Server Manager version.
        /// </summary>
        private void UpdateGameProfileDownloadStatus(GameProfileUpdateCheckResult update)
        {
            _downloadGameProfilesButton.Visible = update.IsUpdateAvailable;

            if (!update.IsCompatible)
            {
                _gameProfileUpdateStatusLabel.Text = $"Game profiles {update.LatestVersion} require a newer Server Manager";
                _gameProfileUpdateStatusLabel.ForeColor = UiTheme.Warning;
                return;
            }

            if (!update.Manifest.Available)
            {
                _gameProfileUpdateStatusLabel.Text = "Game profiles: no pack published";
                _gameProfileUpdateStatusLabel.ForeColor = UiTheme.MutedText;
                return;
            }

            if (update.IsUpdateAvailable)
            {
                _gameProfileUpdateStatusLabel.Text = $"Game profiles {update.LatestVersion} ready";
                _gameProfileUpdateStatusLabel.ForeColor = UiTheme.Success;
            }
            else
            {
                _gameProfileUpdateStatusLabel.Text = $"Game profiles {update.InstalledVersion} are current";
                _gameProfileUpdateStatusLabel.ForeColor = UiTheme.MutedText;
            }
        }

        /// <summary>
        /// Downloads and installs the game profile pack after the user confirms. The button is
        /// disabled for the whole run. The finally block sets its enabled state from the session's
        /// current ManageTemplates permission, not to true, and restores its original caption.
        /// </summary>
        private async void DownloadGameProfiles_Click(object? sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.ManageTemplates))
                return;

            _downloadGameProfilesButton.Enabled = false;
            var originalText = _downloadGameProfilesButton.Text;

            try
            {
                // Reuses the result of the last refresh without contacting the service. A new
                // check happens only when nothing is cached, meaning no check has run yet or the
                // last one failed. Either way the label is redrawn from the result in use.
                var update = _pendingGameProfileUpdate ?? await _gameProfileUpdateService.CheckForUpdateAsync();
                _pendingGameProfileUpdate = update;
                UpdateGameProfileDownloadStatus(update);

                if (!update.IsUpdateAvailable)
                {
                    MessageBox.Show(
                        this,
                        "The installed game profiles are already current.",
                        "Game Profiles",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // An empty release note list gives a placeholder sentence instead of an empty
                // section in the prompt.
                string releaseNotes = update.Manifest.ReleaseNotes.Count == 0
                    ? "No release notes were provided."
                    : string.Join(Environment.NewLine, update.Manifest.ReleaseNotes);

                var answer = MessageBox.Show(
                    this,
                    $"A new game profile pack is ready.\n\n" +
                    $"Installed: {update.InstalledVersion}\n" +
                    $"Available: {update.LatestVersion}\n\n" +
                    $"Release notes:\n{releaseNotes}\n\n" +
                    "Download and install the profile pack now? Existing profile files will be backed up before they are replaced.",
                    "Game Profiles Ready",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);

                if (answer != DialogResult.Yes)
                    return;

                _downloadGameProfilesButton.Text = "Downloading...";
                // The download is outside the inner try. If it throws, there is no package path to
                // clean up and the outer catch reports the error. Once a path exists, the inner
                // finally deletes it whether installing succeeds or fails.
                var packagePath = await _gameProfileUpdateService.DownloadPackageAsync(update);
                try
                {
                    _downloadGameProfilesButton.Text = "Installing...";
                    var importResult = await _gameProfilePackImporter.ImportAsync(packagePath, _host.Paths.Profiles, true);
                    // A pack that imports zero profiles is treated as a failure. The exception
                    // skips MarkInstalled and the reloads and reaches the outer catch as an error
                    // message, so the installed version is never advanced for an empty pack.
                    if (importResult.ImportedCount == 0)
                        throw new InvalidDataException("The downloaded profile pack did not contain any JSON game profiles.");

                    // This runs only after a successful import. The new version is recorded first,
                    // then profiles are reloaded from disk, then the server list is reloaded so
                    // rows use the new profiles.
                    _gameProfileUpdateService.MarkInstalled(update.LatestVersion);
                    _host.Profiles.Load();
                    LoadServers();
                    MessageBox.Show(
                        this,
                        $"Game profiles {update.LatestVersion} were installed.\n\n{importResult.Summary}",
                        "Game Profiles Installed",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                finally
                {
                    GameProfileUpdateService.TryDeletePackage(packagePath);
                }

                // Refreshes the labels without error pop-ups. If another check is already running,
                // the reentrancy guard makes this call return at once.
                await RefreshDownloadStatusAsync(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    this,
                    "Game profile update failed:\n\n" + ex.Message,
                    "Game Profile Update Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                _downloadGameProfilesButton.Enabled = _session.HasPermission(AppPermission.ManageTemplates);
                _downloadGameProfilesButton.Text = originalText;
            }
        }

        /// <summary>
        /// Shows a tray balloon for a crash alert when tray alerts are enabled and the form still
        /// has a live window handle. BeginInvoke posts the tray update to the UI thread, so the
        /// handler works whichever thread raises the event.
        /// </summary>
        private void CrashWatchdog_AlertRaised(object? sender, CrashWatchdogAlert alert)
        {
            if (!_host.Settings.CrashTrayAlertsEnabled || IsDisposed || !IsHandleCreated)
            {
                return;
            }

            // The handle can be destroyed between the check above and BeginInvoke, and BeginInvoke
            // then throws. That exception is logged and ignored so a closing form does not fail
            // the alert source.
            try
            {
                BeginInvoke(new Action(() =>
                {
                    // The tray icon is checked again when the posted action runs, because it may
                    // be gone by then even though it existed when the alert arrived.
                    if (_trayIcon is null) return;
                    _trayIcon.BalloonTipTitle = "Server crash: " + alert.ServerName;
                    _trayIcon.BalloonTipText = alert.Message;
                    _trayIcon.BalloonTipIcon = alert.IsError ? ToolTipIcon.Error : ToolTipIcon.Warning;
                    // 8000 is the balloon timeout in milliseconds. Windows may apply its own
                    // display duration instead.
                    _trayIcon.ShowBalloonTip(8000);
                }));
            }
            catch (Exception ex)
            {
                QuietLog.Ignored(ex);
            }
        }

        /// <summary>
        /// A null candidate means no kept package exists, and the user is only informed. After
        /// confirmation, RestorePreviousVersion runs first, then the event is logged, then the app
        /// exits. If the restore throws, nothing is logged, the app stays open, and the catch shows
        /// the message.
        /// </summary>
        private void RestorePreviousVersion_Click(object? sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.ManageSettings))
                return;

            try
            {
                var candidate = UpdateService.FindRollbackCandidate();
                if (candidate is null)
                {
                    MessageBox.Show(this, "No previous version is kept on this PC yet.\n\nServer Manager keeps a verified copy of each update package it installs, so a rollback becomes available after the next update is installed.", "Restore Previous Version", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (MessageBox.Show(this,
                        $"Restore ValnoVik {candidate.Version}?\n\nThe kept package is re-checked (size, SHA-256 and publisher signature) before the updater runs. Server Manager will close while the previous version is installed.",
                        "Restore Previous Version", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }

                UpdateService.RestorePreviousVersion(candidate);
                _host.Events.Add("system", "Update", $"Rollback to {candidate.Version} started.");
                System.Windows.Forms.Application.Exit();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Restore Previous Version", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs the stability diagnostics, exports the bundle and reveals the file in Explorer. The
        /// wait cursor is turned off before each message box so the cursor is not busy while a
        /// dialog waits for input. The finally block turns it off again for any other exit.
        /// </summary>
        private async void DiagnosticsBundle_Click(object? sender, EventArgs e)
        {
            UseWaitCursor = true;
            try
            {
                var report = await _host.StabilityDiagnostics.RunAsync();
                var bundlePath = await _host.StabilityDiagnostics.ExportDiagnosticBundleAsync(report);
                UseWaitCursor = false;
                MessageBox.Show(this, $"Diagnostics bundle created (logs, settings, versions; tokens, passwords, GSLTs, webhook URLs and keys are redacted):\n\n{bundlePath}", "Diagnostics Bundle", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Explorer's "/select," argument opens the folder with the file highlighted. The
                // path is quoted so paths with spaces work. Any failure here is swallowed because
                // the bundle has already been written and reported.
                try { Process.Start("explorer.exe", "/select,\"" + bundlePath + "\""); } catch { /* the bundle exists; only showing it failed. */ }
            }
            catch (Exception ex)
            {
                UseWaitCursor = false;
                MessageBox.Show(this, "Could not create the diagnostics bundle: " + ex.Message, "Diagnostics Bundle", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Unlike the game profile download, this always checks the feed again and replaces the
        /// cached result. Both buttons' captions are saved first so the finally block can restore
        /// them on every exit, including the early returns.
        /// </summary>
        private async void CheckUpdates_Click(object? sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.ManageSettings))
                return;

            var originalCheckButtonText = btnCheckUpdates.Text;
            var originalDownloadButtonText = _downloadServerManagerButton.Text;

            btnCheckUpdates.Enabled = false;
            _downloadServerManagerButton.Enabled = false;
            btnCheckUpdates.Text = "Checking...";
            _downloadServerManagerButton.Text = "Checking...";
            UseWaitCursor = true;

            try
            {
                var update = await _updateService.CheckForUpdateAsync();
                _pendingServerManagerUpdate = update;
                UpdateServerManagerDownloadStatus(update);

                // An unpublished manifest and an up-to-date install are separate messages. Only
                // when IsUpdateAvailable is true does the flow go on to the install prompt.
                if (!update.Manifest.Available)
                {
                    MessageBox.Show(
                        "The update service is online, but an ValnoVik update has not been published yet.",
                        "No Update Published",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                if (!update.IsUpdateAvailable)
                {
                    MessageBox.Show(
                        $"ValnoVik is already up to date.\n\n" +
                        $"Current version: {update.CurrentVersion}\n" +
                        $"Published version: {update.LatestVersion}\n" +
                        $"Channel: {update.Channel}",
                        "No Update Available",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // The notes are joined without a fallback, so an empty list leaves the "Release
                // notes:" section blank in the prompt.
                var releaseNotes = string.Join(Environment.NewLine, update.Manifest.ReleaseNotes);
                var answer = MessageBox.Show(
                    $"An ValnoVik update is available.\n\n" +
                    $"Current version: {update.CurrentVersion}\n" +
                    $"Latest version: {update.LatestVersion}\n\n" +
                    $"Release notes:\n{releaseNotes}\n\n" +
                    $"The complete ValnoVik product will be updated. Install now?",
                    "Update Available",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);

                if (answer == DialogResult.Yes)
                {
                    btnCheckUpdates.Text = "Downloading...";
                    _downloadServerManagerButton.Text = "Downloading...";
                    _serverManagerUpdateStatusLabel.Text = $"Server Manager {update.LatestVersion}: downloading update...";

                    // The application exits only after DownloadAndLaunchUpdaterAsync completes. If
                    // it throws, the catch marks the label as failed and the app stays open.
                    // Application.Exit does not end this method, so the finally block still runs
                    // and restores the captions and enabled states.
                    await _updateService.DownloadAndLaunchUpdaterAsync(update);

                    btnCheckUpdates.Text = "Launching updater...";
                    _downloadServerManagerButton.Text = "Launching updater...";
                    _serverManagerUpdateStatusLabel.Text = $"Server Manager {update.LatestVersion}: launching updater...";
                    System.Windows.Forms.Application.Exit();
                }
            }
            catch (Exception ex)
            {
                _serverManagerUpdateStatusLabel.Text = "Server Manager update failed.";
                MessageBox.Show(
                    "Update failed:\n\n" + ex.Message,
                    "Update Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Both buttons are re-enabled from the session's ManageSettings permission, not to
                // true.
                var canUseDownloads = _session.HasPermission(AppPermission.ManageSettings);
                btnCheckUpdates.Enabled = canUseDownloads;
                _downloadServerManagerButton.Enabled = canUseDownloads;
                btnCheckUpdates.Text = originalCheckButtonText;
                _downloadServerManagerButton.Text = originalDownloadButtonText;
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Keeps at most one console window. An existing, undisposed window is brought forward and
        /// refreshed. The FormClosed handler clears the field, so the next click builds a new one.
        /// </summary>
        private void OpenConsoleWindow_Click(object? sender, EventArgs e)
        {
            if (!RequirePermission(AppPermission.ViewLogs))
                return;

            if (_activityConsoleForm is not null && !_activityConsoleForm.IsDisposed)
            {
                _activityConsoleForm.Show();
                _activityConsoleForm.BringToFront();
                _activityConsoleForm.Activate();
                LoadSelectedConsoleTail();
                return;
            }

            _activityConsoleForm = new ActivityConsoleForm();
            _activityConsoleForm.RefreshRequested += (_, _) => LoadSelectedConsoleTail();
            _activityConsoleForm.FormClosed += (_, _) => _activityConsoleForm = null;
            var server = GetSelectedServer();
            // The new window is first filled from _consoleBuffer under the selected server's name,
            // or "Activity" when nothing is selected. LoadSelectedConsoleTail then refreshes it
            // after Show, and RefreshRequested reuses that method.
            _activityConsoleForm.SetConsoleText(server?.Name ?? "Activity", _consoleBuffer.ToString());
            _activityConsoleForm.Show(this);
            LoadSelectedConsoleTail();
        }

        /// <summary>
        /// Shared by the details button and row double-click paths. The server list is reloaded
        /// after the modal details form closes, so any changes made there show up in the grid.
        /// </summary>
        private void OpenSelectedServerDetails()
        {
            if (!RequirePermission(AppPermission.ViewServers))
                return;

            var server = GetSelectedServer();
            if (server is null)
            {
                MessageBox.Show(this, "Select a server first.", "Server Details", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using var form = new ServerDetailsForm(_host, server, _session);
            form.ShowDialog(this);
            LoadServers();
        }
    }
}
