/*
 * Lets the user list, edit, delete and immediately run scheduled task profiles, with a log box
 * that shows either a live run or recent ScheduledTask events. The form keeps one profile object
 * in _editing. LoadSelected fills the editor from a grid row's profile, and StartNew fills it with
 * a fresh, unsaved one. ReadEditor validates the controls and writes them back into that same
 * object, which SaveAsync and RunNowAsync then hand to ScheduledTaskProfileService. The _running
 * flag is shared state: while a run is in progress it blocks closing the form, a second run, and
 * the reloading of history.
 */
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// Task profiles: a list of profiles, the selected one's schedule (manual, every X hours, daily,
/// weekly or cron) and steps, run now, and the run history from the event log.
/// </summary>
public sealed class ScheduledTaskProfilesForm : ObliForm
{
    private readonly AppHost _host;
    private readonly ScheduledTaskProfileService _service;
    /// <summary>
    /// Sorted by name once at construction. Each index in this list matches the same index in the
    /// _server combo, and ReadEditor relies on that to map the selected item back to a server Id.
    /// </summary>
    private readonly List<ServerInstance> _servers;
    /// <summary>
    /// The profile the editor is bound to. It is the object from a grid row's Tag or one made by
    /// StartNew, and ReadEditor writes into it directly.
    /// </summary>
    private ScheduledTaskProfile? _editing;
    /// <summary>
    /// True from the start of RunNowAsync until its finally block. It blocks FormClosing, a second
    /// run, and LoadHistory.
    /// </summary>
    private bool _running;

    private readonly DataGridView _profiles = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly TextBox _name = new() { Width = 260 };
    private readonly ComboBox _server = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly CheckBox _enabled = new() { Text = "Enabled", AutoSize = true };
    private readonly ComboBox _scheduleType = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    /// <summary>
    /// The 1 to 720 range is why LoadSelected clamps IntervalHours before assigning it, since
    /// NumericUpDown rejects values outside its range.
    /// </summary>
    private readonly NumericUpDown _interval = new() { Minimum = 1, Maximum = 720, Width = 70 };
    private readonly DateTimePicker _time = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 80 };
    private readonly ComboBox _day = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    private readonly TextBox _cron = new() { Width = 160 };
    private readonly Label _cronPreview = new() { AutoSize = true, ForeColor = UiTheme.MutedText, Padding = new Padding(0, 6, 0, 0) };
    private readonly DataGridView _steps = new() { Dock = DockStyle.Fill, AllowUserToAddRows = true, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly TextBox _history = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 24, ForeColor = UiTheme.MutedText, Padding = new Padding(12, 4, 12, 0) };
    private readonly Button _runNow = new() { Text = "Run now", Width = 100, Height = 30 };

    public ScheduledTaskProfilesForm(AppHost host)
    {
        _host = host;
        _service = new ScheduledTaskProfileService(host);
        // The list is fixed for the life of the form, so servers added elsewhere while it is open
        // do not appear here.
        _servers = host.Repository.Servers.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
        Text = "Scheduled Task Profiles";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1100, 780);
        MinimumSize = new Size(900, 640);

        UiTheme.StyleGrid(_profiles);
        _profiles.Columns.Add("Name", "Profile");
        _profiles.Columns.Add("Server", "Server");
        _profiles.Columns.Add("Schedule", "Schedule");
        _profiles.Columns.Add("Enabled", "Enabled");
        _profiles.Columns.Add("Last", "Last run");
        _profiles.Columns.Add("Next", "Next run");
        _profiles.SelectionChanged += (_, _) => LoadSelected();

        UiTheme.StyleGrid(_steps);
        var typeColumn = new DataGridViewComboBoxColumn { HeaderText = "Step", FillWeight = 30, FlatStyle = FlatStyle.Flat };
        // Step cells hold enum names as strings, which ReadEditor parses back with Enum.TryParse.
        typeColumn.Items.AddRange(Enum.GetNames(typeof(ScheduledTaskStepType)));
        _steps.Columns.Add(typeColumn);
        _steps.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Name", FillWeight = 25 });
        _steps.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Value (command, message, seconds, backup scope)", FillWeight = 40 });
        _steps.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "On", FillWeight = 8 });
        // A step row the user starts typing into defaults to a console command that is switched
        // on.
        _steps.DefaultValuesNeeded += (_, e) => { e.Row.Cells[0].Value = nameof(ScheduledTaskStepType.SendConsoleCommand); e.Row.Cells[3].Value = true; };

        _server.Items.AddRange(_servers.Select(s => (object)s.Name).ToArray());
        // The position of each item is used directly as the ScheduledTaskProfileScheduleType
        // value, in both directions. This order must stay in step with the enum's numeric values.
        _scheduleType.Items.AddRange(["Manual only", "Every X hours", "Daily", "Weekly", "Cron"]);
        // Enum.GetNames lists DayOfWeek in value order, Sunday = 0, so the combo index equals the
        // DayOfWeek value.
        _day.Items.AddRange(Enum.GetNames(typeof(DayOfWeek)));
        foreach (var combo in new[] { _server, _scheduleType, _day }) UiTheme.StyleComboBox(combo);
        UiTheme.StyleTextBox(_name);
        UiTheme.StyleTextBox(_cron);
        UiTheme.StyleTextBox(_history);
        _scheduleType.SelectedIndexChanged += (_, _) => UpdateScheduleFields();
        _cron.TextChanged += (_, _) => UpdateCronPreview();

        var editor = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8), BackColor = UiTheme.Background };
        editor.Controls.Add(Row(Muted("Name"), _name, Muted("Server"), _server, _enabled));
        editor.Controls.Add(Row(Muted("Schedule"), _scheduleType, Muted("every (hours)"), _interval, Muted("at"), _time, Muted("on"), _day));
        editor.Controls.Add(Row(Muted("Cron (min hour day month weekday)"), _cron, _cronPreview));

        var newButton = new Button { Text = "New", Width = 90, Height = 30 };
        var save = new Button { Text = "Save", Width = 90, Height = 30 };
        var delete = new Button { Text = "Delete", Width = 90, Height = 30 };
        var close = new Button { Text = "Close", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
        UiTheme.StyleSecondaryButton(newButton);
        UiTheme.StylePrimaryButton(save);
        UiTheme.StyleDangerButton(delete);
        UiTheme.StyleSecondaryButton(_runNow);
        UiTheme.StyleSecondaryButton(close);
        newButton.Click += (_, _) => StartNew();
        save.Click += async (_, _) => await SaveAsync();
        delete.Click += async (_, _) => await DeleteAsync();
        _runNow.Click += async (_, _) => await RunNowAsync();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(8, 0, 8, 4), BackColor = UiTheme.Background };
        buttons.Controls.AddRange([newButton, save, delete, _runNow, close]);

        // Seven stacked rows: the profile grid (28%), editor, buttons, steps header, steps grid
        // (40%), history header and history box (32%). The auto-sized rows take their natural
        // height first.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(8), BackColor = UiTheme.Background };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 28));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 32));
        layout.Controls.Add(_profiles, 0, 0);
        layout.Controls.Add(editor, 0, 1);
        layout.Controls.Add(buttons, 0, 2);
        layout.Controls.Add(Header("Steps (run in order; the run stops at the first failed step)"), 0, 3);
        layout.Controls.Add(_steps, 0, 4);
        layout.Controls.Add(Header("Run log and history"), 0, 5);
        layout.Controls.Add(_history, 0, 6);
        Controls.Add(layout);
        Controls.Add(_status);
        CancelButton = close;

        // Loading waits for Shown, so the grid exists on screen before rows are selected. With no
        // saved profiles the editor opens on a new one instead of staying empty.
        Shown += (_, _) => { LoadProfiles(null); if (_profiles.Rows.Count == 0) StartNew(); };
        // Closing is refused while a run is in progress, which keeps the Log callback and the
        // finally block in RunNowAsync from working on a closed form.
        FormClosing += (_, e) => { if (_running) e.Cancel = true; };
    }

    private void LoadProfiles(string? selectId)
    {
        // Profiles are reloaded from the service on every call, so the displayed Last and Next
        // columns reflect the service's current state.
        var profiles = _service.GetProfiles().OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        _profiles.Rows.Clear();
        foreach (var profile in profiles)
        {
            // Server Ids are matched case-insensitively. A profile whose server no longer exists
            // still shows, labelled "(missing server)".
            var server = _servers.FirstOrDefault(s => s.Id.Equals(profile.ServerId, StringComparison.OrdinalIgnoreCase));
            var row = _profiles.Rows.Add(profile.Name, server?.Name ?? "(missing server)", profile.DisplaySchedule,
                profile.Enabled ? "Yes" : "No", profile.DisplayLastRun, profile.IsRunning ? "running" : profile.DisplayNextRun);
            _profiles.Rows[row].Tag = profile;
        }
        // Rows are selected only once their Tag is set, so the editor always loads a profile.
        var index = Math.Max(0, profiles.FindIndex(p => p.Id == selectId));
        if (profiles.Count > 0)
        {
            _profiles.Rows[index].Selected = true;
            LoadSelected();
        }
        // Reloading the list also refreshes the history box, unless a run is in progress.
        LoadHistory();
    }

    private void LoadSelected()
    {
        // Rows without a profile Tag, or an empty selection such as after StartNew clears it,
        // leave the editor unchanged.
        if (_profiles.SelectedRows.Count == 0 || _profiles.SelectedRows[0].Tag is not ScheduledTaskProfile profile) return;
        _editing = profile;
        _name.Text = profile.Name;
        // Yields -1, which shows no server, when the profile's server is missing. ReadEditor then
        // refuses to save until one is chosen.
        _server.SelectedIndex = _servers.FindIndex(s => s.Id.Equals(profile.ServerId, StringComparison.OrdinalIgnoreCase));
        _enabled.Checked = profile.Enabled;
        _scheduleType.SelectedIndex = (int)profile.ScheduleType;
        _interval.Value = Math.Clamp(profile.IntervalHours, 1, 720);
        // Only the hour and minute of this value are read back in ReadEditor. For example, a
        // TimeOfDay of 06:30:45 is saved again as 06:30.
        _time.Value = DateTime.Today + profile.TimeOfDay;
        _day.SelectedIndex = (int)profile.DayOfWeek;
        _cron.Text = profile.CronExpression;
        _steps.Rows.Clear();
        foreach (var step in profile.Steps)
            _steps.Rows.Add(step.Type.ToString(), step.Name, step.Value ?? "", step.Enabled);
        // Called last so the enabled state of the inputs and the cron preview match the schedule
        // type just loaded.
        UpdateScheduleFields();
    }

    private void StartNew()
    {
        // With no row selected, the new profile is not in the grid until SaveAsync stores it and
        // reloads the list.
        _profiles.ClearSelection();
        _editing = new ScheduledTaskProfile { Name = "New task profile", ScheduleType = ScheduledTaskProfileScheduleType.DailyAtTime };
        _name.Text = _editing.Name;
        // Defaults to the first server by name. With no servers configured nothing is selected,
        // and ReadEditor reports "Choose a server.".
        _server.SelectedIndex = _servers.Count > 0 ? 0 : -1;
        _enabled.Checked = true;
        _scheduleType.SelectedIndex = (int)_editing.ScheduleType;
        _interval.Value = _editing.IntervalHours;
        _time.Value = DateTime.Today + _editing.TimeOfDay;
        _day.SelectedIndex = (int)_editing.DayOfWeek;
        _cron.Text = "";
        _steps.Rows.Clear();
        UpdateScheduleFields();
    }

    private void UpdateScheduleFields()
    {
        // An unselected combo gives -1, which Math.Max treats as index 0, the manual-only type.
        var type = (ScheduledTaskProfileScheduleType)Math.Max(0, _scheduleType.SelectedIndex);
        _interval.Enabled = type == ScheduledTaskProfileScheduleType.EveryXHours;
        _time.Enabled = type is ScheduledTaskProfileScheduleType.DailyAtTime or ScheduledTaskProfileScheduleType.WeeklyAtTime;
        _day.Enabled = type == ScheduledTaskProfileScheduleType.WeeklyAtTime;
        _cron.Enabled = type == ScheduledTaskProfileScheduleType.Cron;
        // The preview depends on whether _cron is enabled, so it is recomputed after the enabled
        // states change.
        UpdateCronPreview();
    }

    private void UpdateCronPreview()
    {
        if (!_cron.Enabled) { _cronPreview.Text = ""; return; }
        // A failed parse shows the parser's error text in the danger colour as the user types.
        if (!CronSchedule.TryParse(_cron.Text, out var cron, out var error) || cron is null)
        {
            _cronPreview.ForeColor = UiTheme.Danger;
            _cronPreview.Text = error;
            return;
        }
        // A parsed expression may have no future match, in which case next is null and the preview
        // reads "Never runs".
        var next = cron.GetNextOccurrence(DateTime.Now);
        _cronPreview.ForeColor = UiTheme.MutedText;
        _cronPreview.Text = next is { } at ? "Next: " + at.ToString("yyyy-MM-dd HH:mm") : "Never runs";
    }

    /// <summary>Copies the editor into the profile; null with a message when something is missing.</summary>
    private ScheduledTaskProfile? ReadEditor()
    {
        // Every validation check returns before anything is assigned, so a rejected edit leaves
        // the profile's stored fields as they were.
        if (_editing is null) return null;
        if (string.IsNullOrWhiteSpace(_name.Text)) { ShowStatus("Enter a profile name.", true); return null; }
        if (_server.SelectedIndex < 0) { ShowStatus("Choose a server.", true); return null; }
        var type = (ScheduledTaskProfileScheduleType)Math.Max(0, _scheduleType.SelectedIndex);
        // The cron text is only checked when Cron is the chosen type. For other types the text is
        // still stored, trimmed, but never validated.
        if (type == ScheduledTaskProfileScheduleType.Cron && !CronSchedule.TryParse(_cron.Text, out _, out var error))
        {
            ShowStatus("Cron: " + error, true);
            return null;
        }
        var steps = new List<ScheduledTaskProfileStep>();
        foreach (DataGridViewRow row in _steps.Rows)
        {
            // Skips the blank row the grid keeps for adding steps, and any row whose type cell is
            // empty or not an enum name.
            if (row.IsNewRow || !Enum.TryParse<ScheduledTaskStepType>(row.Cells[0].Value as string, out var stepType)) continue;
            var value = (row.Cells[2].Value as string)?.Trim();
            steps.Add(new ScheduledTaskProfileStep
            {
                Type = stepType,
                Name = (row.Cells[1].Value as string)?.Trim() ?? "",
                Value = string.IsNullOrEmpty(value) ? null : value,
                Enabled = row.Cells[3].Value is not false,
            });
        }
        _editing.Name = _name.Text.Trim();
        // Safe index because the check above guarantees SelectedIndex is 0 or more, and the combo
        // items mirror _servers.
        _editing.ServerId = _servers[_server.SelectedIndex].Id;
        _editing.Enabled = _enabled.Checked;
        _editing.ScheduleType = type;
        _editing.IntervalHours = (int)_interval.Value;
        _editing.TimeOfDay = new TimeSpan(_time.Value.Hour, _time.Value.Minute, 0);
        _editing.DayOfWeek = (DayOfWeek)Math.Max(0, _day.SelectedIndex);
        _editing.CronExpression = _cron.Text.Trim();
        _editing.Steps = steps;
        return _editing;
    }

    private async Task SaveAsync()
    {
        // Validation failures have already been shown in the status bar by ReadEditor, so nothing
        // more is reported here.
        var profile = ReadEditor();
        if (profile is null) return;
        try
        {
            await _service.SaveProfileAsync(profile);
            // Reloads with this profile's Id so the saved profile stays selected and its displayed
            // Next run is refreshed.
            LoadProfiles(profile.Id);
            ShowStatus($"Saved \"{profile.Name}\". Next run: {profile.DisplayNextRun}", false);
        }
        catch (Exception ex)
        {
            ShowStatus("Save failed: " + ex.Message, true);
        }
    }

    private async Task DeleteAsync()
    {
        if (_editing is null) return;
        if (MessageBox.Show(this, $"Delete the task profile \"{_editing.Name}\"?", "Delete task profile", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // Deletion errors are not caught here. The list is reloaded and the editor reset only
        // after the service call returns.
        await _service.DeleteProfileAsync(_editing.Id);
        LoadProfiles(null);
        StartNew();
        ShowStatus("Deleted.", false);
    }

    private async Task RunNowAsync()
    {
        if (_running) return;
        // Runs what is in the editor rather than the last saved copy, because the editor is
        // validated and saved first.
        var profile = ReadEditor();
        if (profile is null) return;
        _running = true;
        _runNow.Enabled = false;
        // Cleared so the box shows only this run's live log lines until the run finishes.
        _history.Clear();
        // The service calls Log from a worker thread. BeginInvoke queues the append on the UI
        // thread, and the disposed check skips lines that arrive after the form is gone.
        void Log(string line) { if (!IsDisposed) BeginInvoke(new Action(() => _history.AppendText(line + Environment.NewLine))); }
        try
        {
            // The run is looked up by Id in the service, so the edited profile must be saved first
            // for the run to use its current steps and server.
            await _service.SaveProfileAsync(profile);
            // Task.Run keeps the service's work off the UI thread, which stays responsive and
            // keeps handling the queued log appends.
            var result = await Task.Run(() => _service.RunProfileAsync(profile.Id, Log));
            // On failure the last message the run produced is shown as the reason.
            ShowStatus(result.Success ? $"\"{profile.Name}\" completed ({result.StepCount} step(s))." : $"\"{profile.Name}\" failed: {result.Messages.LastOrDefault()}", !result.Success);
        }
        catch (Exception ex)
        {
            ShowStatus("Run failed: " + ex.Message, true);
        }
        finally
        {
            // _running is cleared before LoadProfiles, so LoadHistory then replaces the live log
            // with the event history, which is refreshed to include this run's entries.
            _running = false;
            _runNow.Enabled = true;
            LoadProfiles(profile.Id);
        }
    }

    private void LoadHistory()
    {
        // Leaves the live run log in place when SaveAsync reloads the list during a run.
        if (_running) return;
        // Takes the 200 most recent events of every type and keeps only ScheduledTask ones, so
        // fewer than 200 lines may appear.
        var lines = _host.Events.ReadRecent(200)
            .Where(e => e.Type == "ScheduledTask")
            .Select(e => $"{e.CreatedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}  [{e.Severity}]  {e.Message}");
        _history.Text = string.Join(Environment.NewLine, lines);
    }

    private void ShowStatus(string text, bool error)
    {
        _status.ForeColor = error ? UiTheme.Danger : UiTheme.MutedText;
        _status.Text = text;
    }

    /// <summary>
    /// Lays out one horizontal line of controls without wrapping, so a label stays next to its
    /// input.
    /// </summary>
    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = UiTheme.Background };
        row.Controls.AddRange(controls);
        return row;
    }

    private static Label Header(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = UiTheme.HeaderFont,
        ForeColor = UiTheme.Text,
        Padding = new Padding(8, 6, 0, 0)
    };

    private static Label Muted(string text) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = UiTheme.MutedText,
        Padding = new Padding(0, 6, 0, 0)
    };
}
