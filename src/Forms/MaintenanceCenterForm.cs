/*
 * Lets an operator create, edit, schedule and start maintenance plans through the maintenance
 * service on AppHost, and follow their progress. The field initializers build the editor controls,
 * and the constructor lays them out and wires the buttons, the timer and the service events.
 * LoadPlans rebuilds both grids, LoadSelected copies the selected plan into the editor, and
 * ReadEditor copies the editor back into that same object before each save. _editing is the plan
 * object the editor belongs to, and every one of these methods shares it. Service events arrive
 * off the UI thread, are passed through BeginInvoke, and are unsubscribed when the form closes.
 */
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// Maintenance Center: the maintenance plans (of the given server, or of all servers), the
/// selected plan's schedule and work, save, delete, postpone, run now and cancel, the running
/// plan's progress, and the run history. The lists are read again every 30 seconds and whenever
/// the service says the plans changed.
/// </summary>
public sealed class MaintenanceCenterForm : ObliForm
{
    private readonly AppHost _host;
    private readonly ServerInstance? _server;
    /// <summary>
    /// Snapshot of the repository's servers sorted by name, taken once in the constructor.
    /// _serverBox lists the names in this same order, so a combo index is also an index into this
    /// list. Servers added elsewhere do not show up until the form is opened again.
    /// </summary>
    private readonly List<ServerInstance> _servers;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30000 };
    /// <summary>
    /// The plan object the editor fields belong to. It may be an unsaved draft from StartNew.
    /// ReadEditor writes straight into it, and it is null after a delete.
    /// </summary>
    private MaintenancePlan? _editing;
    /// <summary>
    /// Count of RunNowAsync calls still awaiting the service. While it is above zero, FormClosing
    /// refuses to close the form.
    /// </summary>
    private int _manualRuns;
    /// <summary>
    /// Set while LoadPlans rebuilds the plan rows. Clearing and reselecting rows raises
    /// SelectionChanged, and without this flag each raise would reload the editor and overwrite
    /// unsaved edits.
    /// </summary>
    private bool _loading;

    private readonly DataGridView _plans = Grid("plans");
    private readonly DataGridView _history = Grid("history");
    private readonly TextBox _name = new() { Name = "name", Width = 240 };
    private readonly ComboBox _serverBox = new() { Name = "server", DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly CheckBox _enabled = Check("enabled", "Enabled");
    private readonly ComboBox _scheduleType = new() { Name = "scheduleType", DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    private readonly DateTimePicker _oneTime = new() { Name = "oneTime", Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", Width = 150 };
    private readonly DateTimePicker _time = TimePicker("time");
    private readonly ComboBox _day = new() { Name = "day", DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
    private readonly NumericUpDown _dayOfMonth = Number("dayOfMonth", 1, 31);
    private readonly CheckBox _warnings = Check("warnings", "Warn players at (minutes before)");
    private readonly TextBox _warningOffsets = new() { Name = "warningOffsets", Width = 90 };
    private readonly TextBox _warningMessage = new() { Name = "warningMessage", Width = 330 };
    private readonly CheckBox _notifyDiscord = Check("notifyDiscord", "Notify Discord");
    private readonly CheckBox _backup = Check("backup", "Back up first");
    private readonly ComboBox _backupScope = new() { Name = "backupScope", DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
    private readonly CheckBox _updateServer = Check("updateServer", "Update the server");
    private readonly CheckBox _updateMods = Check("updateMods", "Update Workshop mods");
    private readonly CheckBox _installRules = Check("installRules", "Apply Workshop install rules");
    private readonly CheckBox _updateMap = Check("updateMap", "Update the selected map");
    private readonly CheckBox _restart = Check("restart", "Start the server afterwards");
    private readonly CheckBox _rollback = Check("rollback", "Roll back on failure");
    private readonly NumericUpDown _retries = Number("retries", 0, 5);
    private readonly NumericUpDown _healthDelay = Number("healthDelay", 2, 120);
    private readonly CheckBox _blockPlayers = Check("blockPlayers", "Wait while players are online");
    private readonly CheckBox _forcePlayers = Check("forcePlayers", "Run anyway");
    private readonly NumericUpDown _playerPostpone = Number("playerPostpone", 1, 1440);
    private readonly CheckBox _quietHours = Check("quietHours", "Quiet hours from");
    private readonly DateTimePicker _quietStart = TimePicker("quietStart");
    private readonly DateTimePicker _quietEnd = TimePicker("quietEnd");
    private readonly NumericUpDown _postponeMinutes = Number("postponeMinutes", 1, 1440);
    private readonly ProgressBar _progress = new() { Name = "progress", Width = 260, Height = 18, Minimum = 0, Maximum = 100, Margin = new Padding(4, 10, 4, 4) };
    private readonly Label _stage = new() { Name = "stage", AutoSize = true, ForeColor = UiTheme.MutedText, Padding = new Padding(0, 9, 0, 0) };
    private readonly Label _status = new() { Name = "status", Dock = DockStyle.Bottom, Height = 24, ForeColor = UiTheme.MutedText, Padding = new Padding(12, 4, 12, 0) };
    private readonly Button _runNow = new() { Name = "runNow", Text = "Run now" };
    private readonly Button _cancel = new() { Name = "cancel", Text = "Cancel run" };

    public MaintenanceCenterForm(AppHost host, ServerInstance? server)
    {
        _host = host;
        _server = server;
        // Case-insensitive ordering, so "alpha" and "Beta" sort as a, B and not by character code.
        _servers = host.Repository.Servers.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
        Text = server is null ? "Maintenance Center" : "Maintenance Center - " + server.Name;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1180, 860);
        MinimumSize = new Size(980, 700);

        _plans.Columns.Add("Name", "Plan");
        _plans.Columns.Add("Server", "Server");
        _plans.Columns.Add("Schedule", "Schedule");
        _plans.Columns.Add("Next", "Next run");
        _plans.Columns.Add("Last", "Last result");
        _plans.Columns.Add("Message", "Last message");
        // Picking a different row loads that plan into the editor, except during a rebuild in
        // LoadPlans.
        _plans.SelectionChanged += (_, _) => { if (!_loading) LoadSelected(); };
        _history.Columns.Add("Started", "Started");
        _history.Columns.Add("Plan", "Plan");
        _history.Columns.Add("Server", "Server");
        _history.Columns.Add("Status", "Status");
        _history.Columns.Add("Stage", "Stage");
        _history.Columns.Add("Duration", "Duration");
        _history.Columns.Add("Message", "Message");

        _serverBox.Items.AddRange(_servers.Select(s => (object)s.Name).ToArray());
        // The three enum combos map index to enum value by casting, here and in LoadSelected and
        // ReadEditor. This holds only while each enum's values run 0, 1, 2… in declaration order.
        // For DayOfWeek, index 0 is Sunday and index 6 is Saturday.
        _scheduleType.Items.AddRange(Enum.GetNames(typeof(MaintenanceScheduleType)));
        _day.Items.AddRange(Enum.GetNames(typeof(DayOfWeek)));
        _backupScope.Items.AddRange(Enum.GetNames(typeof(BackupScope)));
        foreach (var combo in new[] { _serverBox, _scheduleType, _day, _backupScope }) UiTheme.StyleComboBox(combo);
        foreach (var box in new[] { _name, _warningOffsets, _warningMessage }) UiTheme.StyleTextBox(box);
        _scheduleType.SelectedIndexChanged += (_, _) => UpdateScheduleFields();
        // Default amount for the Postpone button. It is never read from a plan.
        _postponeMinutes.Value = 30;

        var editor = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(8), BackColor = UiTheme.Background };
        editor.Controls.Add(Row(Muted("Name"), _name, Muted("Server"), _serverBox, _enabled));
        editor.Controls.Add(Row(Muted("Schedule"), _scheduleType, Muted("once at"), _oneTime, Muted("at"), _time, Muted("on"), _day, Muted("day of month"), _dayOfMonth));
        editor.Controls.Add(Row(_warnings, _warningOffsets, Muted("message"), _warningMessage, _notifyDiscord));
        editor.Controls.Add(Row(_backup, _backupScope, _updateServer, _updateMods, _installRules, _updateMap));
        editor.Controls.Add(Row(_restart, Muted("start retries"), _retries, Muted("health check after (s)"), _healthDelay, _rollback));
        editor.Controls.Add(Row(_blockPlayers, Muted("retry after (min)"), _playerPostpone, _forcePlayers, _quietHours, _quietStart, Muted("to"), _quietEnd));

        var newButton = new Button { Name = "new", Text = "New" };
        var save = new Button { Name = "save", Text = "Save" };
        var delete = new Button { Name = "delete", Text = "Delete" };
        var postpone = new Button { Name = "postpone", Text = "Postpone (min)" };
        var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel };
        UiTheme.StyleSecondaryButton(newButton);
        UiTheme.StylePrimaryButton(save);
        UiTheme.StyleDangerButton(delete);
        UiTheme.StyleSecondaryButton(postpone);
        UiTheme.StyleSecondaryButton(_runNow);
        UiTheme.StyleDangerButton(_cancel);
        UiTheme.StyleSecondaryButton(close);
        newButton.Click += (_, _) => StartNew();
        save.Click += async (_, _) => await SaveAsync();
        delete.Click += async (_, _) => await DeleteAsync();
        postpone.Click += async (_, _) => await PostponeAsync();
        _runNow.Click += async (_, _) => await RunNowAsync();
        _cancel.Click += (_, _) => CancelRun();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 0, 8, 4), BackColor = UiTheme.Background };
        buttons.Controls.AddRange([newButton, save, delete, postpone, _postponeMinutes, _runNow, _cancel, close, _progress, _stage]);

        var lower = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = UiTheme.Background };
        lower.Panel1.Controls.Add(_plans);
        lower.Panel1.Controls.Add(Header("Plans"));
        lower.Panel2.Controls.Add(_history);
        lower.Panel2.Controls.Add(Header("History"));
        // Fill is added first so it takes whatever space the top and bottom strips leave. The
        // editor is added after the button bar so it docks above it, and the status label docks
        // along the bottom.
        Controls.Add(lower);
        Controls.Add(buttons);
        Controls.Add(editor);
        Controls.Add(_status);
        // Escape presses Close. FormClosing below can still cancel that close while a manual run
        // is going.
        CancelButton = close;

        _host.Maintenance.ProgressChanged += OnProgress;
        _host.Maintenance.PlansChanged += OnPlansChanged;
        // Keeps the plan being edited selected across refreshes, so the editor is not reloaded
        // from the service.
        _timer.Tick += (_, _) => LoadPlans(_editing?.Id);
        _timer.Start();
        FormClosing += (_, e) =>
        {
            // Only runs started from this form block closing. Scheduled runs and runs started
            // elsewhere do not.
            if (_manualRuns == 0) return;
            e.Cancel = true;
            ShowStatus("A maintenance run started here is still going. Cancel it or wait for it to finish.", true);
        };
        FormClosed += (_, _) =>
        {
            // The handlers are removed so the service no longer calls into a closed form or keeps
            // it referenced.
            _timer.Dispose();
            _host.Maintenance.ProgressChanged -= OnProgress;
            _host.Maintenance.PlansChanged -= OnPlansChanged;
        };

        Load += (_, _) =>
        {
            // With no id, the first plan is selected and loaded. With no plans at all, the editor
            // starts on an unsaved draft.
            LoadPlans(null);
            if (_plans.Rows.Count == 0) StartNew();
        };
    }

    /// <summary>
    /// MultiSelect is off, so the count is 0 or 1. The Tag holds the MaintenancePlan that LoadPlans
    /// or StartNew attached.
    /// </summary>
    private MaintenancePlan? SelectedPlan => _plans.SelectedRows.Count == 1 ? _plans.SelectedRows[0].Tag as MaintenancePlan : null;

    /// <summary>
    /// Reading the lists again keeps the editor as it is while the same plan stays selected, so a
    /// refresh never throws away edits that are not saved yet.
    /// </summary>
    private void LoadPlans(string? selectId)
    {
        if (IsDisposed) return;
        // A form opened for one server lists only that server's plans. Otherwise it lists all
        // plans.
        var plans = _server is null ? _host.Maintenance.GetPlans() : _host.Maintenance.GetPlansForServer(_server.Id);
        _loading = true;
        try
        {
            // An unsaved draft from StartNew is not in the service's list, so its row disappears
            // here. _editing is not touched, so the editor and Save still work on the draft.
            _plans.Rows.Clear();
            foreach (var plan in plans)
            {
                // Plans never run that still have the Scheduled status show "-" as the last
                // result, not the word Scheduled.
                var index = _plans.Rows.Add(plan.Name, ServerName(plan.ServerId), plan.DisplaySchedule, plan.IsRunning ? "running" : plan.DisplayNextRun,
                    plan.LastRunUtc is null && plan.LastStatus == MaintenanceRunStatus.Scheduled ? "-" : plan.LastStatus.ToString(), plan.LastMessage);
                _plans.Rows[index].Tag = plan;
                // With no id, the first row is selected. With an id that matches nothing, no row
                // ends up selected.
                _plans.Rows[index].Selected = selectId is null ? index == 0 : plan.Id == selectId;
            }
        }
        finally
        {
            _loading = false;
        }

        // The editor is reloaded only when the selection now points at a different plan. After a
        // delete, _editing is null, so the first row's plan is loaded. An empty list leaves the
        // old values on screen.
        if (SelectedPlan is { } selected && selected.Id != _editing?.Id) LoadSelected();

        _history.Rows.Clear();
        // At most 200 runs, filtered by the form's server when it has one.
        foreach (var entry in _host.Maintenance.GetHistory(_server?.Id, 200))
        {
            var index = _history.Rows.Add(entry.DisplayStarted, entry.PlanName, entry.ServerName, entry.Status.ToString(), entry.Stage, entry.DisplayDuration, entry.Message);
            // Column 3 is Status. Any status other than the three listed, for example Scheduled,
            // is shown in the warning color.
            _history.Rows[index].Cells[3].Style.ForeColor = entry.Status switch
            {
                MaintenanceRunStatus.Completed => UiTheme.Success,
                MaintenanceRunStatus.Failed => UiTheme.Danger,
                MaintenanceRunStatus.Running => UiTheme.Accent,
                _ => UiTheme.Warning
            };
        }

        UpdateRunButtons();
    }

    private void LoadSelected()
    {
        if (SelectedPlan is not { } plan) return;
        _editing = plan;
        _name.Text = plan.Name;
        // FindIndex gives -1 when the plan's server is not in the snapshot, which leaves the combo
        // empty. ReadEditor then refuses to save with "Choose a server.".
        _serverBox.SelectedIndex = _servers.FindIndex(s => s.Id.Equals(plan.ServerId, StringComparison.OrdinalIgnoreCase));
        _enabled.Checked = plan.Enabled;
        _scheduleType.SelectedIndex = (int)plan.ScheduleType;
        // A plan with no one-time moment shows one hour from now. That value is stored only if the
        // plan is saved as OneTime.
        _oneTime.Value = (plan.OneTimeLocal ?? DateTimeOffset.Now.AddHours(1)).LocalDateTime;
        // The picker needs a full DateTime, so today's date is added. Only the time of day is read
        // back in ReadEditor.
        _time.Value = DateTime.Today + plan.TimeOfDay;
        _day.SelectedIndex = (int)plan.DayOfWeek;
        // NumericUpDown throws when Value falls outside Minimum and Maximum, so stored values are
        // clamped first. A stored DayOfMonth of 0 shows as 1 and is saved back as 1.
        _dayOfMonth.Value = Math.Clamp(plan.DayOfMonth, 1, 31);
        _warnings.Checked = plan.SendPlayerWarnings;
        _warningOffsets.Text = string.Join(",", plan.WarningOffsetsMinutes);
        _warningMessage.Text = plan.WarningMessageTemplate;
        _notifyDiscord.Checked = plan.NotifyDiscord;
        _backup.Checked = plan.CreateBackup;
        _backupScope.SelectedIndex = (int)plan.BackupScope;
        _updateServer.Checked = plan.UpdateServer;
        _updateMods.Checked = plan.UpdateWorkshopMods;
        _installRules.Checked = plan.ApplyWorkshopInstallRules;
        _updateMap.Checked = plan.UpdateSelectedMap;
        _restart.Checked = plan.RestartAfterMaintenance;
        _rollback.Checked = plan.RollbackOnFailure;
        _retries.Value = Math.Clamp(plan.StartupRetryCount, 0, 5);
        // The same clamping applies here. A HealthCheckDelaySeconds of 0 displays as 2, so the
        // next save stores 2.
        _healthDelay.Value = Math.Clamp(plan.HealthCheckDelaySeconds, 2, 120);
        _blockPlayers.Checked = plan.BlockWhenPlayersOnline;
        _forcePlayers.Checked = plan.ForceWithPlayersOnline;
        _playerPostpone.Value = Math.Clamp(plan.PlayerPostponeMinutes, 1, 1440);
        _quietHours.Checked = plan.QuietHoursEnabled;
        _quietStart.Value = DateTime.Today + plan.QuietHoursStart;
        _quietEnd.Value = DateTime.Today + plan.QuietHoursEnd;
        UpdateScheduleFields();
        UpdateRunButtons();
    }

    private void StartNew()
    {
        // With nothing selected, the SelectionChanged this raises makes LoadSelected return early.
        _plans.ClearSelection();
        var plan = new MaintenancePlan
        {
            ServerId = (_server ?? _servers.FirstOrDefault())?.Id ?? string.Empty,
            Name = "Nightly maintenance",
            Enabled = true,
            ScheduleType = MaintenanceScheduleType.Daily,
            TimeOfDay = new TimeSpan(4, 0, 0),
            DayOfWeek = DayOfWeek.Monday,
            DayOfMonth = 1,
            SendPlayerWarnings = true,
            WarningOffsetsMinutes = [15, 5, 1],
            CreateBackup = true,
            BackupScope = BackupScope.FullServer,
            UpdateServer = true,
            RestartAfterMaintenance = true,
            RollbackOnFailure = true,
            BlockWhenPlayersOnline = true,
            PlayerPostponeMinutes = 15,
            QuietHoursStart = new TimeSpan(18, 0, 0),
            QuietHoursEnd = new TimeSpan(23, 0, 0),
            StartupRetryCount = 2,
            HealthCheckDelaySeconds = 20
        };
        plan.Normalize();
        // The draft exists only as this row's Tag until Save. GetPlan returns null for it, which
        // is why Postpone and Run now refuse it.
        var row = _plans.Rows.Add(plan.Name, ServerName(plan.ServerId), "(new, not saved)", "-", "-", "");
        _plans.Rows[row].Tag = plan;
        _plans.Rows[row].Selected = true;
        // Called directly as well, so the editor is filled whether or not setting Selected raised
        // the selection event. Running it twice only copies the same values again.
        LoadSelected();
    }

    /// <summary>Copies the editor into the plan being edited; null with a message when something is missing.</summary>
    private MaintenancePlan? ReadEditor()
    {
        // Nothing on the plan changes until every check has passed. A rejected edit leaves
        // _editing exactly as it was.
        if (_editing is null) return null;
        if (_serverBox.SelectedIndex < 0) { ShowStatus("Choose a server.", true); return null; }
        var offsets = new List<int>();
        // Commas, spaces and semicolons all separate entries, so "15, 5;1" gives [15, 5, 1]. Empty
        // text gives an empty list, and "5m" fails the whole read.
        foreach (var part in _warningOffsets.Text.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (!int.TryParse(part, out var minutes)) { ShowStatus("Warning times are whole minutes separated by commas, for example 15,5,1.", true); return null; }
            offsets.Add(minutes);
        }

        // The edits go into the plan object itself, the one the grid row holds. If the save then
        // throws, the object keeps the edited values.
        var plan = _editing;
        plan.Name = _name.Text;
        plan.ServerId = _servers[_serverBox.SelectedIndex].Id;
        plan.Enabled = _enabled.Checked;
        // Math.Max turns the -1 of an empty combo into the first enum value.
        plan.ScheduleType = (MaintenanceScheduleType)Math.Max(0, _scheduleType.SelectedIndex);
        // The one-time moment is replaced only for OneTime plans. Other schedule types keep
        // whatever was stored. The picker's time is taken with the local time zone's offset.
        plan.OneTimeLocal = plan.ScheduleType == MaintenanceScheduleType.OneTime ? new DateTimeOffset(_oneTime.Value) : plan.OneTimeLocal;
        plan.TimeOfDay = _time.Value.TimeOfDay;
        plan.DayOfWeek = (DayOfWeek)Math.Max(0, _day.SelectedIndex);
        plan.DayOfMonth = (int)_dayOfMonth.Value;
        plan.SendPlayerWarnings = _warnings.Checked;
        plan.WarningOffsetsMinutes = offsets;
        plan.WarningMessageTemplate = _warningMessage.Text;
        plan.NotifyDiscord = _notifyDiscord.Checked;
        plan.CreateBackup = _backup.Checked;
        plan.BackupScope = (BackupScope)Math.Max(0, _backupScope.SelectedIndex);
        plan.UpdateServer = _updateServer.Checked;
        plan.UpdateWorkshopMods = _updateMods.Checked;
        plan.ApplyWorkshopInstallRules = _installRules.Checked;
        plan.UpdateSelectedMap = _updateMap.Checked;
        plan.RestartAfterMaintenance = _restart.Checked;
        plan.RollbackOnFailure = _rollback.Checked;
        plan.StartupRetryCount = (int)_retries.Value;
        plan.HealthCheckDelaySeconds = (int)_healthDelay.Value;
        plan.BlockWhenPlayersOnline = _blockPlayers.Checked;
        plan.ForceWithPlayersOnline = _forcePlayers.Checked;
        plan.PlayerPostponeMinutes = (int)_playerPostpone.Value;
        plan.QuietHoursEnabled = _quietHours.Checked;
        plan.QuietHoursStart = _quietStart.Value.TimeOfDay;
        plan.QuietHoursEnd = _quietEnd.Value.TimeOfDay;
        return plan;
    }

    private async Task SaveAsync()
    {
        if (ReadEditor() is not { } plan) return;
        await TryAsync(async () =>
        {
            await _host.Maintenance.SavePlanAsync(plan);
            // Reselecting the saved plan's id keeps the editor as it is, because that plan is
            // already the one being edited.
            LoadPlans(plan.Id);
            ShowStatus("Saved " + plan.Name + ". Next run: " + plan.DisplayNextRun, false);
        });
    }

    private async Task DeleteAsync()
    {
        if (SelectedPlan is not { } plan) return;
        if (MessageBox.Show(this, "Delete the maintenance plan " + plan.Name + "?", "Delete Plan", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        await TryAsync(async () =>
        {
            await _host.Maintenance.DeletePlanAsync(plan.Id);
            // Cleared before the reload so LoadPlans sees a different selection and fills the
            // editor from the first remaining plan.
            _editing = null;
            LoadPlans(null);
            ShowStatus("Deleted " + plan.Name + ".", false);
        });
    }

    private async Task PostponeAsync()
    {
        // GetPlan returns null for a draft that was never saved, and for a plan removed meanwhile.
        if (SelectedPlan is not { } plan || _host.Maintenance.GetPlan(plan.Id) is null) { ShowStatus("Save the plan first.", true); return; }
        await TryAsync(async () =>
        {
            await _host.Maintenance.PostponeAsync(plan.Id, (int)_postponeMinutes.Value);
            LoadPlans(plan.Id);
            ShowStatus($"Postponed {plan.Name} for {_postponeMinutes.Value} minute(s).", false);
        });
    }

    private async Task RunNowAsync()
    {
        if (SelectedPlan is not { } plan || _host.Maintenance.GetPlan(plan.Id) is null) { ShowStatus("Save the plan first.", true); return; }
        // Incremented before the first await, so closing is blocked for the whole run, including
        // the stage after cancelling.
        _manualRuns++;
        _progress.Value = 0;
        ShowStatus("Running " + plan.Name + "...", false);
        try
        {
            // Awaits the entire run. Stage updates arrive meanwhile through OnProgress.
            await _host.Maintenance.RunNowAsync(plan.Id);
            var saved = _host.Maintenance.GetPlan(plan.Id);
            // The outcome is read from the stored plan after the run. Only a Failed status is
            // shown in the error color.
            ShowStatus(plan.Name + ": " + (saved?.LastMessage ?? "finished."), saved?.LastStatus is MaintenanceRunStatus.Failed);
        }
        catch (Exception ex)
        {
            ShowStatus(plan.Name + " failed: " + ex.Message, true);
        }
        finally
        {
            // Runs on success and on failure, so the close block is released and the grids show
            // the final state.
            _manualRuns--;
            LoadPlans(plan.Id);
        }
    }

    private void CancelRun()
    {
        if (SelectedPlan is not { } plan) return;
        // Cancel only signals the run and returns right away. RunNowAsync's finally block
        // refreshes the lists when the run actually ends.
        ShowStatus(_host.Maintenance.Cancel(plan.Id) ? "Cancelling " + plan.Name + "..." : plan.Name + " is not running.", false);
    }

    private void UpdateRunButtons()
    {
        // Run now is enabled only for a selected plan that is not running, and Cancel only for a
        // selected plan that is running. An unsaved draft still enables Run now, and RunNowAsync
        // then rejects it.
        var running = SelectedPlan is { } plan && _host.Maintenance.IsRunning(plan.Id);
        _runNow.Enabled = SelectedPlan is not null && !running;
        _cancel.Enabled = running;
    }

    /// <summary>Raised off the UI thread; shown only for the plan that is selected.</summary>
    private void OnProgress(object? sender, MaintenanceProgressEventArgs e)
    {
        // BeginInvoke needs a window handle, so events that arrive before the form is shown or
        // after it closes are dropped.
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                // The check is repeated on the UI thread because the form may have closed, or the
                // selection changed, since the event was queued.
                if (IsDisposed || SelectedPlan?.Id != e.PlanId) return;
                // ProgressBar throws outside 0–100, so out-of-range percentages are clamped. For
                // example, 120 shows as 100.
                _progress.Value = Math.Clamp(e.Percent, 0, 100);
                _stage.Text = e.Stage + ": " + e.Message;
                UpdateRunButtons();
            }));
        }
        catch (InvalidOperationException ex) { QuietLog.Ignored(ex); }
    }

    private void OnPlansChanged(object? sender, EventArgs e)
    {
        if (IsDisposed || !IsHandleCreated) return;
        // The refresh runs on the UI thread and keeps the plan being edited selected.
        try { BeginInvoke(new Action(() => LoadPlans(_editing?.Id))); }
        catch (InvalidOperationException ex) { QuietLog.Ignored(ex); }
    }

    private async Task TryAsync(Func<Task> work)
    {
        // Every failure becomes a red status line and goes no further, so the async button
        // handlers never throw.
        try { await work(); }
        catch (Exception ex) { ShowStatus(ex.Message, true); }
    }

    private void UpdateScheduleFields()
    {
        // A schedule type outside the four handled here leaves all four fields disabled.
        var type = (MaintenanceScheduleType)Math.Max(0, _scheduleType.SelectedIndex);
        _oneTime.Enabled = type == MaintenanceScheduleType.OneTime;
        _time.Enabled = type is MaintenanceScheduleType.Daily or MaintenanceScheduleType.Weekly or MaintenanceScheduleType.Monthly;
        _day.Enabled = type == MaintenanceScheduleType.Weekly;
        _dayOfMonth.Enabled = type == MaintenanceScheduleType.Monthly;
    }

    private string ServerName(string serverId) =>
        _servers.FirstOrDefault(s => s.Id.Equals(serverId, StringComparison.OrdinalIgnoreCase))?.Name ?? "(missing server)";

    private void ShowStatus(string text, bool error)
    {
        // Async continuations can finish after the form is gone, so writing to a disposed label is
        // skipped.
        if (IsDisposed) return;
        _status.ForeColor = error ? UiTheme.Danger : UiTheme.MutedText;
        _status.Text = text;
    }

    /// <summary>
    /// Both grids are read-only with single full-row selection. The selection rules in SelectedPlan
    /// depend on this.
    /// </summary>
    private static DataGridView Grid(string name)
    {
        var grid = new DataGridView { Name = name, Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
        UiTheme.StyleGrid(grid);
        return grid;
    }

    private static CheckBox Check(string name, string text) => new() { Name = name, Text = text, AutoSize = true, ForeColor = UiTheme.Text, Margin = new Padding(3, 6, 3, 3) };

    /// <summary>
    /// The range set here is the one LoadSelected clamps stored values into.
    /// </summary>
    private static NumericUpDown Number(string name, int minimum, int maximum) =>
        new() { Name = name, Minimum = minimum, Maximum = maximum, Width = 60, BackColor = UiTheme.InputBackground, ForeColor = UiTheme.Text };

    /// <summary>
    /// Time-only pickers. The date part is ignored when read back.
    /// </summary>
    private static DateTimePicker TimePicker(string name) =>
        new() { Name = name, Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Width = 70 };

    /// <summary>
    /// One editor line. WrapContents is off, so a line grows wider and does not break.
    /// </summary>
    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = UiTheme.Background, Margin = new Padding(0, 2, 0, 2) };
        row.Controls.AddRange(controls);
        return row;
    }

    private static Label Muted(string text) => new() { Text = text, AutoSize = true, ForeColor = UiTheme.MutedText, Padding = new Padding(0, 7, 4, 0) };

    private static Label Header(string text) => new() { Text = text, Dock = DockStyle.Top, Height = 24, Font = UiTheme.HeaderFont, ForeColor = UiTheme.Text, Padding = new Padding(8, 4, 8, 0) };
}
