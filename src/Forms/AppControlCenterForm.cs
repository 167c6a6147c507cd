using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// The general settings kept in the Control Center store: SteamCMD, the default folders, what
/// starts with the app and the confirmations. Saving writes the store, applies the values to the
/// app settings and saves those; the caller then reloads what depends on them. Also exports a
/// diagnostics zip.
/// </summary>
public sealed class AppControlCenterForm : ElsatiaForm
{
    private readonly AppHost _host;
    private readonly DesktopSessionService _session;
    private readonly AppControlCenterSettingsService _settings;

    private readonly TextBox _steamCmdPath = new() { Name = "steamCmdPath", Width = 440 };
    private readonly TextBox _serversFolder = new() { Name = "serversFolder", Width = 440 };
    private readonly TextBox _backupFolder = new() { Name = "backupFolder", Width = 440 };
    private readonly TextBox _exportFolder = new() { Name = "exportFolder", Width = 440 };
    private readonly CheckBox _resourceAlertsOnLaunch = new() { Name = "resourceAlertsOnLaunch", Text = "Start resource alerts when ValnoVik starts", AutoSize = true };
    private readonly CheckBox _scheduledTasksOnLaunch = new() { Name = "scheduledTasksOnLaunch", Text = "Start scheduled task profiles when ValnoVik starts", AutoSize = true };
    private readonly CheckBox _confirmStartStop = new() { Name = "confirmStartStop", Text = "Ask before starting, stopping or restarting a server", AutoSize = true };
    private readonly CheckBox _confirmDangerous = new() { Name = "confirmDangerous", Text = "Ask before deleting, restoring or other destructive actions", AutoSize = true };
    private readonly Label _lastSaved = new() { Name = "lastSaved", AutoSize = true, ForeColor = UiTheme.MutedText };
    private readonly Label _status = new() { Name = "status", AutoSize = true, MaximumSize = new Size(600, 0), Padding = new Padding(0, 6, 0, 0) };
    private readonly Button _save = new() { Name = "save", Text = "Save && Apply", Width = 130, Height = 32 };
    private readonly Button _export = new() { Name = "exportDiagnostics", Text = "Export diagnostics", Width = 160, Height = 32 };

    public AppControlCenterForm(AppHost host, DesktopSessionService session)
    {
        _host = host;
        _session = session;
        _settings = new AppControlCenterSettingsService(host.Paths.DataRoot);
        Text = "Control Center";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(660, 720);
        MinimumSize = new Size(600, 500);

        var content = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(16),
            BackColor = UiTheme.Background
        };
        var user = session.CurrentUser;
        content.Controls.Add(Note(user is null ? "Not signed in." : $"Signed in as {user.DisplayName} ({user.Role})."));
        content.Controls.Add(Header("Folders and tools"));
        content.Controls.Add(Note("SteamCMD (steamcmd.exe):"));
        content.Controls.Add(_steamCmdPath);
        content.Controls.Add(Note("Default folder for new servers:"));
        content.Controls.Add(_serversFolder);
        content.Controls.Add(Note("Default backup folder:"));
        content.Controls.Add(_backupFolder);
        content.Controls.Add(Note("Default export folder (diagnostics, exported profiles):"));
        content.Controls.Add(_exportFolder);
        content.Controls.Add(Header("On launch"));
        content.Controls.Add(_resourceAlertsOnLaunch);
        content.Controls.Add(_scheduledTasksOnLaunch);
        content.Controls.Add(Header("Confirmations"));
        content.Controls.Add(_confirmStartStop);
        content.Controls.Add(_confirmDangerous);
        content.Controls.Add(Header("Data"));
        content.Controls.Add(Note("Data folder: " + _settings.DataFolder));
        content.Controls.Add(Note("App folder: " + _settings.GetAppFolder()));
        content.Controls.Add(_lastSaved);

        var close = new Button { Text = "Close", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(_save);
        UiTheme.StyleSecondaryButton(_export);
        UiTheme.StyleSecondaryButton(close);
        _save.Click += async (_, _) => await UiSafe.RunAsync(this, SaveAsync, "Control Center save");
        _export.Click += async (_, _) => await UiSafe.RunAsync(this, ExportAsync, "Diagnostics export");
        var buttons = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(0, 12, 0, 0) };
        buttons.Controls.AddRange([_save, _export, close]);
        content.Controls.Add(buttons);
        content.Controls.Add(_status);
        Controls.Add(content);
        CancelButton = close;
        foreach (var box in new[] { _steamCmdPath, _serversFolder, _backupFolder, _exportFolder })
        {
            UiTheme.StyleTextBox(box);
        }

        // The app settings are the live values; the store only adds when they were last saved.
        var current = AppControlCenterSettingsService.CreateSnapshot(host.Settings);
        _steamCmdPath.Text = current.SteamCmdPath;
        _serversFolder.Text = current.DefaultServersFolder;
        _backupFolder.Text = current.DefaultBackupFolder;
        _exportFolder.Text = string.IsNullOrWhiteSpace(current.DefaultExportFolder) ? _settings.GetSettings().DefaultExportFolder : current.DefaultExportFolder;
        _resourceAlertsOnLaunch.Checked = current.StartResourceAlertsOnLaunch;
        _scheduledTasksOnLaunch.Checked = current.StartScheduledTasksOnLaunch;
        _confirmStartStop.Checked = current.ConfirmStartStopActions;
        _confirmDangerous.Checked = current.ConfirmDangerousActions;
        _lastSaved.Text = _settings.HasSavedSettings ? "Last saved: " + _settings.GetSettings().DisplayLastSaved : "Not saved yet.";

        var allowed = session.HasPermission(AppPermission.ManageSettings);
        _save.Enabled = allowed;
        _export.Enabled = allowed;
        if (!allowed) _status.Text = "Your role cannot change app settings.";
    }

    private async Task SaveAsync()
    {
        if (!_session.HasPermission(AppPermission.ManageSettings))
        {
            ShowStatus("Your role cannot change app settings.", UiTheme.Danger);
            return;
        }

        if (string.IsNullOrWhiteSpace(_serversFolder.Text) || string.IsNullOrWhiteSpace(_backupFolder.Text))
        {
            ShowStatus("Choose a servers folder and a backup folder.", UiTheme.Danger);
            return;
        }

        var snapshot = new AppControlCenterSettings
        {
            SteamCmdPath = _steamCmdPath.Text.Trim(),
            DefaultServersFolder = _serversFolder.Text.Trim(),
            DefaultBackupFolder = _backupFolder.Text.Trim(),
            DefaultExportFolder = _exportFolder.Text.Trim(),
            StartResourceAlertsOnLaunch = _resourceAlertsOnLaunch.Checked,
            StartScheduledTasksOnLaunch = _scheduledTasksOnLaunch.Checked,
            ConfirmStartStopActions = _confirmStartStop.Checked,
            ConfirmDangerousActions = _confirmDangerous.Checked
        };

        _save.Enabled = false;
        try
        {
            // The store creates the folders first, so a folder that cannot be made stops the save
            // before anything changes.
            try
            {
                _settings.SaveSettings(snapshot);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                ShowStatus("Could not save: " + ex.Message, UiTheme.Danger);
                return;
            }

            AppControlCenterSettingsService.ApplyTo(_host.Settings, snapshot);
            _host.Settings.ControlCenterSettingsMigrated = true;
            await _host.SaveAsync();
            _lastSaved.Text = "Last saved: " + snapshot.DisplayLastSaved;
            ShowStatus("Saved and applied.", UiTheme.Success);
        }
        finally
        {
            _save.Enabled = true;
        }
    }

    private async Task ExportAsync()
    {
        _export.Enabled = false;
        try
        {
            var zip = await _settings.ExportDiagnosticsZipAsync(_exportFolder.Text.Trim());
            ShowStatus("Diagnostics saved to " + zip, UiTheme.Success);
        }
        finally
        {
            _export.Enabled = true;
        }
    }

    private void ShowStatus(string text, Color color)
    {
        _status.ForeColor = color;
        _status.Text = text;
    }

    private static Label Header(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = UiTheme.HeaderFont,
        ForeColor = UiTheme.Text,
        Padding = new Padding(0, 10, 0, 4)
    };

    private static Label Note(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(600, 0),
        ForeColor = UiTheme.MutedText,
        Padding = new Padding(0, 6, 0, 2)
    };
}
