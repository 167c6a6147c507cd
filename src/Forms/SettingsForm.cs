/*
 * Builds one scrolling column of folder, backup, confirmation, tray, update and cache controls and
 * fills them from the settings object, clamping numbers into the spinners' ranges. Ticking the
 * background-agent box gates the start-at-logon box, which is read from the Windows startup
 * registration and not from the settings. Save first checks that both folders are set, then
 * applies any change to the logon registration, and only after that copies every control value
 * into the settings object and closes with OK. A blank folder or a failed registry change shows
 * its reason in the status label and returns with the settings untouched.
 */
using ValnoVik.Models;
using ValnoVik.Services;
using ValnoVik.Services.Addons;

namespace ValnoVik.Forms;

/// <summary>
/// Edits the general settings in place; on OK the caller normalizes and saves them and restarts
/// the services that read them. Only the start-at-logon entry is written here, because it lives
/// in the Windows user's startup list rather than in the settings file.
/// </summary>
public sealed class SettingsForm : ElsatiaForm
{
    /// <summary>
    /// Edited in place, and only by a successful save; cancelling leaves every value as it was.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly TextBox _steamCmdPath = new() { Name = "steamCmdPath", Width = 440 };
    private readonly TextBox _serversPath = new() { Name = "serversPath", Width = 440 };
    private readonly TextBox _backupPath = new() { Name = "backupPath", Width = 440 };
    private readonly CheckBox _backupRetention = new() { Name = "backupRetention", Text = "Delete old automatic backups", AutoSize = true };
    /// <summary>
    /// Setting NumericUpDown.Value outside Minimum to Maximum throws, which is why the constructor
    /// clamps the stored values into 1–500 and 1–3650.
    /// </summary>
    private readonly NumericUpDown _backupCount = new() { Name = "backupCount", Minimum = 1, Maximum = 500, Width = 80 };
    private readonly NumericUpDown _backupAge = new() { Name = "backupAge", Minimum = 1, Maximum = 3650, Width = 80 };
    private readonly CheckBox _confirmStartStop = new() { Name = "confirmStartStop", Text = "Ask before starting, stopping or restarting a server", AutoSize = true };
    private readonly CheckBox _confirmDangerous = new() { Name = "confirmDangerous", Text = "Ask before deleting, restoring or other destructive actions", AutoSize = true };
    private readonly CheckBox _minimizeToTray = new() { Name = "minimizeToTray", Text = "Minimize to the system tray", AutoSize = true };
    private readonly CheckBox _closeToTray = new() { Name = "closeToTray", Text = "Closing the window keeps ValnoVik running in the tray", AutoSize = true };
    private readonly CheckBox _backgroundAgent = new() { Name = "backgroundAgent", Text = "Keep automation running in the background agent after the window closes", AutoSize = true };
    private readonly CheckBox _startAtLogon = new() { Name = "startAtLogon", Text = "Start the background agent when I sign in to Windows", AutoSize = true };
    /// <summary>
    /// DropDownList allows only the listed channels to be chosen, with no free text.
    /// </summary>
    private readonly ComboBox _updateChannel = new() { Name = "updateChannel", DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly TextBox _curseForgeCache = new() { Name = "curseForgeCache", Width = 440 };
    /// <summary>
    /// Shows only the reasons a save was refused, so it is red from the start.
    /// </summary>
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(560, 0), ForeColor = UiTheme.Danger };

    public SettingsForm(AppSettings settings)
    {
        _settings = settings;
        Text = "Settings";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(640, 820);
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
        content.Controls.Add(Header("Folders and tools"));
        content.Controls.Add(Note("SteamCMD (steamcmd.exe):"));
        // Each path row pairs a text box with a Browse button that runs the given action; SteamCMD
        // picks a file, while the other rows pick folders.
        content.Controls.Add(PathRow(_steamCmdPath, BrowseSteamCmd));
        content.Controls.Add(Note("Default folder for new servers:"));
        content.Controls.Add(PathRow(_serversPath, () => BrowseFolder(_serversPath)));
        content.Controls.Add(Note("Backup folder:"));
        content.Controls.Add(PathRow(_backupPath, () => BrowseFolder(_backupPath)));
        content.Controls.Add(Header("Backups"));
        content.Controls.Add(_backupRetention);
        content.Controls.Add(Row(Note("Keep at most this many backups per server:"), _backupCount));
        content.Controls.Add(Row(Note("Delete backups older than (days):"), _backupAge));
        content.Controls.Add(Header("Confirmations"));
        content.Controls.Add(_confirmStartStop);
        content.Controls.Add(_confirmDangerous);
        content.Controls.Add(Header("Tray and background agent"));
        content.Controls.Add(_minimizeToTray);
        content.Controls.Add(_closeToTray);
        content.Controls.Add(_backgroundAgent);
        content.Controls.Add(_startAtLogon);
        // Checked once when the form opens, so this note does not follow the agent starting or
        // stopping while the form is shown.
        content.Controls.Add(Note(BackgroundAgentService.IsAgentRunning()
            ? "The background agent is running now."
            : "The background agent is not running now."));
        content.Controls.Add(Header("Updates"));
        content.Controls.Add(Row(Note("Update channel:"), _updateChannel));
        content.Controls.Add(Header("CurseForge"));
        content.Controls.Add(Note("CurseForge search and downloads use the API key configured on Elsatia Cloud Relay. Download cache folder (empty for the default):"));
        content.Controls.Add(PathRow(_curseForgeCache, () => BrowseFolder(_curseForgeCache)));

        var save = new Button { Name = "save", Text = "Save", Width = 110, Height = 32 };
        var cancel = new Button { Text = "Cancel", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(save);
        UiTheme.StyleSecondaryButton(cancel);
        save.Click += SaveButton_Click;
        var buttons = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(0, 12, 0, 0) };
        buttons.Controls.AddRange([save, cancel]);
        content.Controls.Add(buttons);
        content.Controls.Add(_status);
        Controls.Add(content);
        AcceptButton = save;
        CancelButton = cancel;
        foreach (var box in new[] { _steamCmdPath, _serversPath, _backupPath, _curseForgeCache })
        {
            UiTheme.StyleTextBox(box);
        }

        UiTheme.StyleComboBox(_updateChannel);
        // The list holds exactly the two policy values, which Save reads back through
        // SelectedItem.
        _updateChannel.Items.AddRange([UpdateChannelPolicy.Stable, UpdateChannelPolicy.Beta]);

        _steamCmdPath.Text = settings.SteamCmdPath;
        _serversPath.Text = settings.DefaultServersPath;
        _backupPath.Text = settings.DefaultBackupPath;
        _backupRetention.Checked = settings.BackupRetentionEnabled;
        // For example, a stored 0 shows as 1 and a stored 1000 shows as 500; saving then writes
        // the clamped value.
        _backupCount.Value = Math.Clamp(settings.BackupRetentionMaxBackupsPerServer, 1, 500);
        _backupAge.Value = Math.Clamp(settings.BackupRetentionMaxAgeDays, 1, 3650);
        _confirmStartStop.Checked = settings.ConfirmStartStopActions;
        _confirmDangerous.Checked = settings.ConfirmDangerousActions;
        _minimizeToTray.Checked = settings.MinimizeToTray;
        _closeToTray.Checked = settings.CloseToTray;
        _backgroundAgent.Checked = settings.BackgroundAgentEnabled;
        // The registry entry is the truth for start at logon; the setting only mirrors it.
        _startAtLogon.Checked = settings.BackgroundAgentEnabled && BackgroundAgentService.IsRegisteredAtLogon();
        // Start at logon can be changed only while the background agent is ticked.
        _startAtLogon.Enabled = _backgroundAgent.Checked;
        // Unticking the agent also unticks start at logon, so Save then removes any logon
        // registration; ticking the agent again does not restore it.
        _backgroundAgent.CheckedChanged += (_, _) =>
        {
            _startAtLogon.Enabled = _backgroundAgent.Checked;
            if (!_backgroundAgent.Checked) _startAtLogon.Checked = false;
        };
        // When no item ends up selected, Save falls back to Stable.
        _updateChannel.SelectedItem = UpdateChannelPolicy.Normalize(settings.UpdateChannel);
        _curseForgeCache.Text = settings.CurseForgeDownloadCachePath;
    }

    private void SaveButton_Click(object? sender, EventArgs e)
    {
        // Only the two folders are required; the SteamCMD path and the cache folder may be saved
        // empty.
        if (string.IsNullOrWhiteSpace(_serversPath.Text) || string.IsNullOrWhiteSpace(_backupPath.Text))
        {
            _status.Text = "Choose a servers folder and a backup folder.";
            return;
        }

        try
        {
            // The registry is touched only when the wanted state differs from the current one. It
            // is done before any value is copied, so a failure returns with the settings unchanged
            // and the form still open.
            if (_startAtLogon.Checked != BackgroundAgentService.IsRegisteredAtLogon())
            {
                BackgroundAgentService.SetRegisteredAtLogon(_startAtLogon.Checked);
            }
        }
        catch (Exception ex)
        {
            _status.Text = "Could not change the Windows startup entry: " + ex.Message;
            return;
        }

        _settings.SteamCmdPath = _steamCmdPath.Text.Trim();
        _settings.DefaultServersPath = _serversPath.Text.Trim();
        _settings.DefaultBackupPath = _backupPath.Text.Trim();
        _settings.BackupRetentionEnabled = _backupRetention.Checked;
        // The spinners have no decimal places and stay within int range, so the conversion yields
        // the whole number shown.
        _settings.BackupRetentionMaxBackupsPerServer = decimal.ToInt32(_backupCount.Value);
        _settings.BackupRetentionMaxAgeDays = decimal.ToInt32(_backupAge.Value);
        _settings.ConfirmStartStopActions = _confirmStartStop.Checked;
        _settings.ConfirmDangerousActions = _confirmDangerous.Checked;
        _settings.MinimizeToTray = _minimizeToTray.Checked;
        _settings.CloseToTray = _closeToTray.Checked;
        _settings.BackgroundAgentEnabled = _backgroundAgent.Checked;
        // Stored as the mirror of the logon registration already applied above.
        _settings.StartWithWindows = _startAtLogon.Checked;
        // With no channel selected, SelectedItem is null and Stable is stored.
        _settings.UpdateChannel = _updateChannel.SelectedItem as string ?? UpdateChannelPolicy.Stable;
        _settings.CurseForgeDownloadCachePath = _curseForgeCache.Text.Trim();

        // OK hands the edited settings back to the caller, which saves them.
        DialogResult = DialogResult.OK;
        Close();
    }

    private void BrowseSteamCmd()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "Locate steamcmd.exe",
            Filter = "SteamCMD (steamcmd.exe)|steamcmd.exe|Programs (*.exe)|*.exe",
            FileName = _steamCmdPath.Text
        };
        if (dialog.ShowDialog(this) == DialogResult.OK) _steamCmdPath.Text = dialog.FileName;
    }

    private void BrowseFolder(TextBox target)
    {
        // The box's current folder is used as the starting point; the box changes only when the
        // dialog returns OK.
        using var dialog = new FolderBrowserDialog { SelectedPath = target.Text };
        if (dialog.ShowDialog(this) == DialogResult.OK) target.Text = dialog.SelectedPath;
    }

    private static FlowLayoutPanel PathRow(TextBox box, Action browse)
    {
        var button = new Button { Text = "Browse...", Width = 90, Height = 26 };
        UiTheme.StyleSecondaryButton(button);
        button.Click += (_, _) => browse();
        return Row(box, button);
    }

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        // WrapContents false keeps a box and its button or a note and its spinner on one line, and
        // the empty margin lines rows up with the other controls in the column.
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        row.Controls.AddRange(controls);
        return row;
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
        MaximumSize = new Size(560, 0),
        ForeColor = UiTheme.MutedText,
        Padding = new Padding(0, 6, 0, 2)
    };
}
