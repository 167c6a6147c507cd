/*
 * Runs the SteamCMD find-or-install flow, keeps the activity console text, and refreshes server
 * metrics on a timer for the main form. Console lines go through AppendConsole, which moves them
 * to the UI thread, keeps a capped in-memory buffer and forwards them to the activity console
 * window while one is open. LoadSelectedConsoleTail replaces that buffer with the selected
 * server's log tail. A 3-second timer drives RefreshServerMetricsAsync, which fills network,
 * player, CPU and RAM text on each row in _rows and then redraws the grid and dashboard.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Being async void, any exception escaping here would go unobserved, so the whole body sits in
    /// one try/catch. The button stays disabled throughout so a second click cannot start a
    /// parallel scan or install.
    /// </summary>
    private async void FindSteamCmd_Click(object? sender, EventArgs e)
    {
        if (!RequirePermission(AppPermission.ManageSettings))
            return;

        btnFindSteamCmd.Enabled = false;
        btnFindSteamCmd.Text = "Scanning...";

        try
        {
            var oldPath = _host.Settings.SteamCmdPath;

            // Progress<T> captures the UI synchronization context when it is created here, so
            // discovery and install messages reach the status label and console on the UI thread.
            IProgress<string> progress = new Progress<string>(message =>
            {
                _statusLabel.Text = message;
                AppendConsole(message);
            });

            var foundPath = await _steamCmdDiscovery.FindSteamCmdAsync(oldPath, progress);

            if (!string.IsNullOrWhiteSpace(foundPath))
            {
                _host.Settings.SteamCmdPath = foundPath;
                // The found path is persisted at once, so later runs skip the scan.
                await _host.SaveAsync();

                MessageBox.Show(
                    this,
                    "SteamCMD was found and saved:\n\n" + foundPath,
                    "SteamCMD Found",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                _statusLabel.Text = "SteamCMD found.";
            }
            else
            {
                var choice = MessageBox.Show(
                    this,
                    "SteamCMD was not found on this computer.\n\n" +
                    "Do you want Elsatia-ServerManager to download and install SteamCMD automatically from Valve?\n\n" +
                    "Yes = Download and install automatically\n" +
                    "No = Open Valve SteamCMD website\n" +
                    "Cancel = Do nothing",
                    "SteamCMD Not Found",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);

                if (choice == DialogResult.Yes)
                {
                    btnFindSteamCmd.Text = "Installing...";

                    // If the install throws, the catch below reports it, and the saved path is
                    // left unchanged because the assignment is never reached.
                    var installedPath = await _steamCmdDiscovery.InstallSteamCmdAsync(progress);

                    _host.Settings.SteamCmdPath = installedPath;
                    await _host.SaveAsync();

                    MessageBox.Show(
                        this,
                        "SteamCMD was installed and saved:\n\n" + installedPath,
                        "SteamCMD Installed",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);

                    _statusLabel.Text = "SteamCMD installed.";
                }
                else if (choice == DialogResult.No)
                {
                    _steamCmdDiscovery.OpenOfficialSteamCmdPage();
                    _statusLabel.Text = "Opened SteamCMD website.";
                }
                else
                {
                    _statusLabel.Text = "SteamCMD scan cancelled.";
                }
            }
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "SteamCMD scan/install failed.";

            MessageBox.Show(
                this,
                "SteamCMD setup failed:\n\n" + ex.Message,
                "SteamCMD Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            // Re-enabling follows the session's permission rather than a plain true, so a session
            // without ManageSettings keeps the button disabled.
            btnFindSteamCmd.Enabled = _session.HasPermission(AppPermission.ManageSettings);
            btnFindSteamCmd.Text = "Find SteamCMD";
        }
    }

    /// <summary>
    /// With no selection, the accumulated activity buffer is shown. With a selection, the buffer is
    /// replaced by the server's last 500 lines, so later AppendConsole lines continue after that
    /// tail.
    /// </summary>
    private void LoadSelectedConsoleTail()
    {
        var server = GetSelectedServer();
        if (server is null)
        {
            SetActivityConsoleTextSafely("Activity", _consoleBuffer.ToString());
            return;
        }

        var lines = _host.Processes.ReadConsoleTail(server, 500);
        var text = lines.Count == 0
            ? $"No console output is available for {server.Name}."
            : string.Join(Environment.NewLine, lines) + Environment.NewLine;

        _consoleBuffer.Clear();
        _consoleBuffer.Append(text);
        SetActivityConsoleTextSafely(server.Name, text);
    }

    private void AppendConsole(string line)
    {
        // Lines that arrive once shutdown has begun are dropped, so nothing touches controls that
        // are being torn down.
        if (_shutdownInProgress || _shutdownComplete || IsDisposed || Disposing)
            return;

        // A background caller re-posts this same method to the UI thread, so _consoleBuffer is
        // only changed there. If no handle exists yet, the line is lost.
        if (InvokeRequired)
        {
            if (!IsHandleCreated)
                return;

            try
            {
                BeginInvoke(() => AppendConsole(line));
            }
            catch (ObjectDisposedException)
            {
                // The owner form closed while this background callback was still running.
            }
            catch (InvalidOperationException)
            {
                // The owner form handle/disposal race during shutdown.
            }

            return;
        }

        // Once the buffer passes 200,000 characters, it is wiped and restarted with a notice, and
        // the window is re-synced before the new line is added. For example, a 200,050-character
        // buffer becomes the notice plus the incoming line.
        if (_consoleBuffer.Length > 200_000)
        {
            _consoleBuffer.Clear();
            _consoleBuffer.AppendLine("Console history was trimmed.");
            SetActivityConsoleTextSafely(GetSelectedServer()?.Name ?? "Activity", _consoleBuffer.ToString());
        }

        _consoleBuffer.AppendLine(line);
        AppendActivityConsoleLineSafely(line);
    }

    private void SetActivityConsoleTextSafely(string sourceName, string text)
    {
        // The field is copied to a local, so the checks and the call use the same instance.
        // Clearing the field after a disposal error makes later calls return early until a new
        // window is assigned.
        var console = _activityConsoleForm;
        if (console is null || console.IsDisposed || console.Disposing)
            return;

        try
        {
            console.SetConsoleText(sourceName, text);
        }
        catch (ObjectDisposedException)
        {
            _activityConsoleForm = null;
        }
        catch (InvalidOperationException)
        {
            _activityConsoleForm = null;
        }
    }

    private void AppendActivityConsoleLineSafely(string line)
    {
        // Same local copy and disposal handling as SetActivityConsoleTextSafely, used for single
        // lines.
        var console = _activityConsoleForm;
        if (console is null || console.IsDisposed || console.Disposing)
            return;

        try
        {
            console.AppendLine(line);
        }
        catch (ObjectDisposedException)
        {
            _activityConsoleForm = null;
        }
        catch (InvalidOperationException)
        {
            _activityConsoleForm = null;
        }
    }

    private void StartMetricsTimer()
    {
        _metricsTimer.Interval = 3000;
        // Each call to this method adds another Tick handler to the timer.
        _metricsTimer.Tick += async (_, _) => await UiSafe.RunAsync(null, RefreshServerMetricsAsync, "MainForm.MetricsTimer", false);
        _metricsTimer.Start();
    }

    private async Task RefreshServerMetricsAsync()
    {
        // Ticks keep firing while player queries are awaited. This flag makes any tick that
        // arrives mid-pass return at once, so passes never overlap.
        if (_metricsRefreshing) return;
        _metricsRefreshing = true;
        try
        {
            // One network sample is taken per pass and shared by every row.
            var network = _networkMonitor.GetUsage();

            foreach (var row in _rows)
            {
                var server = _host.Repository.GetServer(row.Id);
                // Rows whose server is no longer in the repository keep their previous values.
                if (server is null) continue;

                row.Network = network.DisplayText;

                // Queries are awaited one row at a time, so a pass takes longer as the number of
                // servers grows.
                row.Players = await _steamQuery.GetPlayerTextAsync(server);

                var process = _host.Processes.TryGetProcess(server.Id);
                var resource = _processMonitor.GetUsage(process);

                row.Cpu = resource.CpuText;
                row.Ram = resource.RamText;
            }

            _serverGrid.Refresh();
            ApplyCloudProvisioningGate();
            UpdateDashboardSummary();
        }
        catch (Exception ex)
        {
            // An error in any row ends the pass, which skips the remaining rows and the grid and
            // dashboard refresh for that tick.
            AppendConsole("Metrics error: " + ex.Message);
        }
        finally
        {
            _metricsRefreshing = false;
        }
    }

    private bool IsOperationBusy(ServerInstance server)
        => _host.Operations.IsBusy(server.Id);

    /// <summary>
    /// Metric fields start as "?" and keep that text until a metrics pass fills them in.
    /// </summary>
    private sealed class ServerRow
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Game { get; set; } = "";
        public string Cluster { get; set; } = "-";
        public string Category { get; set; } = "";
        public string Tags { get; set; } = "";
        public string Status { get; set; } = "";
        public string Health { get; set; } = "?";
        public string Players { get; set; } = "?";
        public string Cpu { get; set; } = "?";
        public string Ram { get; set; } = "?";
        public string Network { get; set; } = "?";
        public string Ports { get; set; } = "";
        public string InstallPath { get; set; } = "";
    }
}
