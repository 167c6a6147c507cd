/*
 * Runs the main window's first appearance, its startup checks, hiding to and restoring from the
 * system tray, and the lock/switch-user flow, and builds the header and the download-status strip.
 * On first show the form maximizes itself on small screens and starts a download-status refresh
 * and a stability scan without awaiting either. It then either runs the configured auto-starts or
 * reports Safe Mode. The flags _autoStartChecked and _shownTrayMessage limit auto-start and the
 * tray balloon to once per form instance. ExitApplication sets _allowExit before closing.
 */
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

public sealed partial class MainForm : Form
{
    private async void MainForm_Shown(object? sender, EventArgs e)
    {
        await UiSafe.RunAsync(this, async () =>
        {
            FitToAvailableScreen();
            // Both tasks are discarded rather than awaited, so auto-start below begins without
            // waiting for the refresh or the scan to finish.
            _ = RefreshDownloadStatusAsync(false);
            _ = RunStartupStabilityScanAsync();

            if (!_host.SafeModeEnabled)
            {
                await AutoStartConfiguredServersOnceAsync();
            }
            else
            {
                _statusLabel.Text = "Safe Mode active. Open Stability Center to scan and repair this installation.";
            }
        }, "MainForm.MainForm_Shown", true);
    }

    /// <summary>
    /// An error count takes priority over warnings. Warnings are reported only outside Safe Mode,
    /// so that the Safe Mode message written in MainForm_Shown is not overwritten. Errors still
    /// overwrite it and also raise a tray balloon when a tray icon exists.
    /// </summary>
    private async Task RunStartupStabilityScanAsync()
    {
        try
        {
            var report = await _host.StabilityDiagnostics.RunAsync();
            if (report.ErrorCount > 0)
            {
                _statusLabel.Text = $"Stability scan found {report.ErrorCount} error(s) and {report.WarningCount} warning(s). Open Stability Center.";
                if (_trayIcon is not null)
                {
                    _trayIcon.BalloonTipTitle = "ValnoVik needs attention";
                    _trayIcon.BalloonTipText = $"The startup stability scan found {report.ErrorCount} error(s). Open Stability Center for details.";
                    _trayIcon.BalloonTipIcon = ToolTipIcon.Warning;
                    _trayIcon.ShowBalloonTip(5000);
                }
            }
            else if (report.WarningCount > 0 && !_host.SafeModeEnabled)
            {
                _statusLabel.Text = $"Startup stability scan completed with {report.WarningCount} warning(s).";
            }
        }
        catch (Exception ex)
        {
            _host.Events.Add("system", "Stability Scan", ex.Message, "Warning");
        }
    }

    private void FitToAvailableScreen()
    {
        var workingArea = Screen.FromControl(this).WorkingArea;
        // A 1366x768 working area maximizes the window because 768 <= 800, while a 1920x1040 area
        // leaves the window state unchanged.
        if (workingArea.Width <= 1100 || workingArea.Height <= 800)
        {
            WindowState = FormWindowState.Maximized;
        }
    }

    /// <summary>
    /// The window is sent to the tray only when the MinimizeToTray setting is on and the resize has
    /// just minimized the window. Every other resize is ignored.
    /// </summary>
    private void MainForm_Resize(object? sender, EventArgs e)
    {
        if (!_host.Settings.MinimizeToTray)
        {
            return;
        }

        if (WindowState != FormWindowState.Minimized)
        {
            return;
        }

        HideToTray();
    }

    /// <summary>
    /// The window is hidden even when no tray icon exists. The balloon is shown at most once,
    /// because _shownTrayMessage is never reset here.
    /// </summary>
    private void HideToTray()
    {
        Hide();
        ShowInTaskbar = false;

        if (_trayIcon is null)
        {
            return;
        }

        if (_shownTrayMessage)
        {
            return;
        }

        _shownTrayMessage = true;
        _trayIcon.BalloonTipTitle = "Elsatia-ServerManager";
        _trayIcon.BalloonTipText = "Still running in the system tray.";
        _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
        _trayIcon.ShowBalloonTip(3000);
    }

    private void RestoreFromTray()
    {
        // The window is not shown while no session is authenticated, so opening it from the tray
        // cannot bypass a locked desktop.
        if (!_session.IsAuthenticated)
        {
            return;
        }

        Show();
        ShowInTaskbar = true;

        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }

        Activate();
    }

    private void ExitApplication()
    {
        _allowExit = true;

        // The tray icon is made invisible before Close so that it does not stay in the
        // notification area after exit.
        if (_trayIcon is not null)
        {
            _trayIcon.Visible = false;
        }

        Close();
    }

    private async Task AutoStartConfiguredServersOnceAsync()
    {
        if (_autoStartChecked)
        {
            return;
        }

        // The flag is set before the await, so a second call that arrives while servers are still
        // starting returns at once. An example is the lock button path after a re-login.
        _autoStartChecked = true;

        await RunUiTaskAsync("Starting configured auto-start servers...", async () =>
        {
            await _host.AutoStart.StartConfiguredServersAsync();
        });
    }

    private Panel CreateHeaderPanel()
    {
        var header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 74,
            BackColor = UiTheme.Background,
            Padding = new Padding(16, 10, 16, 10)
        };

        var picture = new PictureBox
        {
            Width = 48,
            Height = 48,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent
        };

        // The icon is optional; if the file is missing, the picture box stays empty.
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "icon.png");
        if (File.Exists(iconPath))
        {
            picture.Image = Image.FromFile(iconPath);
        }

        var title = new Label
        {
            Text = "Elsatia-ServerManager",
            ForeColor = UiTheme.Text,
            Font = UiTheme.TitleFont,
            AutoSize = true,
            Location = new Point(76, 10)
        };

        var subtitle = new Label
        {
            Text = "Steam Dedicated Server Control",
            ForeColor = UiTheme.MutedText,
            Font = UiTheme.SubtitleFont,
            AutoSize = true,
            Location = new Point(78, 42)
        };

        _sessionLabel.AutoSize = true;
        _sessionLabel.ForeColor = UiTheme.MutedText;
        _sessionLabel.Font = UiTheme.SubtitleFont;
        _sessionLabel.TextAlign = ContentAlignment.MiddleRight;
        _sessionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        _lockButton.Text = "Lock / Switch User";
        _lockButton.AutoSize = true;
        _lockButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // LockDesktop is called after the window is hidden, and the session state is checked again
        // afterwards. If the session is authenticated, the event is logged, session display and
        // permissions are reapplied, the window is shown again and the scan reruns. The auto-start
        // call does nothing if auto-start has already been checked. If no user is authenticated
        // after locking, the application exits.
        _lockButton.Click += (_, _) =>
        {
            _host.Events.Add("auth", "Logout", _session.CurrentUser?.Username ?? "Unknown", "Information");
            Hide();
            LockDesktop();
            if (_session.IsAuthenticated)
            {
                _host.Events.Add("auth", "Login", _session.CurrentUser?.Username ?? "Unknown", "Information");
                UpdateSessionDisplay();
                ApplyDesktopPermissions();
                Show();
                ShowInTaskbar = true;
                Activate();
                _ = RunStartupStabilityScanAsync();
                if (!_host.SafeModeEnabled)
                {
                    _ = AutoStartConfiguredServersOnceAsync();
                }
                else
                {
                    _statusLabel.Text = "Safe Mode active. Open Stability Center to scan and repair this installation.";
                }
            }
            else
            {
                ExitApplication();
            }
        };
        UiTheme.StyleSecondaryButton(_lockButton);

        header.Controls.Add(picture);
        header.Controls.Add(title);
        header.Controls.Add(subtitle);
        header.Controls.Add(_sessionLabel);
        header.Controls.Add(_lockButton);

        // Right-aligned layout keeps the lock button 16 px from the right edge and the session
        // label 14 px to its left. For example, with a header 1200 wide, a button 150 wide and a
        // label 120 wide, the button sits at x=1034 and the label at x=900.
        header.Resize += (_, _) =>
        {
            _lockButton.Location = new Point(header.Width - _lockButton.Width - 16, 18);
            _sessionLabel.Location = new Point(
                _lockButton.Left - _sessionLabel.Width - 14,
                18);
        };
        // Asks the header for a layout pass whenever the session text changes, because a new text
        // changes the label's auto-sized width.
        _sessionLabel.TextChanged += (_, _) => header.PerformLayout();
        // The same positions are set once here so the controls are placed before any Resize event
        // occurs.
        _lockButton.Location = new Point(header.Width - _lockButton.Width - 16, 18);
        _sessionLabel.Location = new Point(
            _lockButton.Left - _sessionLabel.Width - 14,
            18);

        return header;
    }

    private Control CreateDownloadStatusPanel()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            WrapContents = false,
            BackColor = UiTheme.PanelAlt,
            Padding = new Padding(8, 4, 8, 4)
        };

        _serverManagerUpdateStatusLabel = CreateDownloadStatusLabel("Server Manager: checking...");
        panel.Controls.Add(_serverManagerUpdateStatusLabel);
        _downloadServerManagerButton = CreateButton(
            "Download Server Manager",
            CheckUpdates_Click,
            AppPermission.ManageSettings,
            true);
        // The download button starts hidden and stays out of the strip's flow until something sets
        // Visible to true.
        _downloadServerManagerButton.Visible = false;
        panel.Controls.Add(_downloadServerManagerButton);

        // A plain "|" label separates the Server Manager status from the game profile status. Its
        // top padding of 8 matches the status labels.
        panel.Controls.Add(new Label
        {
            Text = "|",
            AutoSize = true,
            ForeColor = UiTheme.MutedText,
            Padding = new Padding(6, 8, 6, 0)
        });

        _gameProfileUpdateStatusLabel = CreateDownloadStatusLabel("Game profiles: checking...");
        panel.Controls.Add(_gameProfileUpdateStatusLabel);
        _downloadGameProfilesButton = CreateButton(
            "Download Game Profiles",
            DownloadGameProfiles_Click,
            AppPermission.ManageTemplates,
            true);
        _downloadGameProfilesButton.Visible = false;
        panel.Controls.Add(_downloadGameProfilesButton);
        // This button is created with a null permission argument, unlike the two download buttons.
        // It passes true so the refresh differs from the startup call, which passes false.
        panel.Controls.Add(CreateButton("Refresh Downloads", async (_, _) =>
        {
            await RefreshDownloadStatusAsync(true);
        }, null, false));

        return panel;
    }

    /// <summary>
    /// The 8 px top padding lowers the text to line up with the buttons next to it in the
    /// non-wrapping flow panel.
    /// </summary>
    private static Label CreateDownloadStatusLabel(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            ForeColor = UiTheme.Text,
            Font = UiTheme.SubtitleFont,
            Padding = new Padding(0, 8, 4, 0),
            Margin = new Padding(4, 0, 4, 0)
        };
    }
}
