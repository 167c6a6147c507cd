/*
 * Edits the resource alert settings held by a ResourceAlertService created for this form, plus one
 * host setting for starting the checks at launch. The constructor lays out the controls and loads
 * the service's settings into them, clamping each value to its control's range. Save writes the
 * controls back through the service and persists the launch option only when it changed. Check now
 * saves first, then runs every check once and lists each result in the grid.
 */
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// Resource alert thresholds (CPU, RAM, free disk, missing process), the check interval, streak and
/// cooldown, whether the checks start with the app, and a check run on demand.
/// </summary>
public sealed class ResourceAlertsForm : ObliForm
{
    private readonly AppHost _host;
    private readonly ResourceAlertService _service;

    private readonly CheckBox _enabled = new() { Name = "enabled", Text = "Resource alerts enabled", AutoSize = true };
    private readonly CheckBox _startOnLaunch = new() { Name = "startOnLaunch", Text = "Start checking when ValnoVik starts", AutoSize = true };
    /// <summary>
    /// These ranges bound what can be saved: an interval of 15 seconds to one hour, 1 to 20 checks
    /// in a row, and a cooldown of 1 minute to 1440 minutes, one day.
    /// </summary>
    private readonly NumericUpDown _interval = new() { Name = "interval", Minimum = 15, Maximum = 3600, Width = 80 };
    private readonly NumericUpDown _streak = new() { Name = "streak", Minimum = 1, Maximum = 20, Width = 80 };
    private readonly NumericUpDown _cooldown = new() { Name = "cooldown", Minimum = 1, Maximum = 1440, Width = 80 };
    private readonly CheckBox _cpu = new() { Name = "cpuEnabled", Text = "CPU % >=", AutoSize = true };
    private readonly NumericUpDown _cpuThreshold = new() { Name = "cpuThreshold", Minimum = 1, Maximum = 100, Width = 80 };
    private readonly CheckBox _ram = new() { Name = "ramEnabled", Text = "RAM MB >=", AutoSize = true };
    /// <summary>
    /// RAM steps by 256 MB per arrow click, up to 1048576 MB. Free disk allows one decimal place
    /// and goes down to 0 GB.
    /// </summary>
    private readonly NumericUpDown _ramThreshold = new() { Name = "ramThreshold", Minimum = 1, Maximum = 1048576, Increment = 256, Width = 100 };
    private readonly CheckBox _disk = new() { Name = "diskEnabled", Text = "Free disk GB <=", AutoSize = true };
    private readonly NumericUpDown _diskThreshold = new() { Name = "diskThreshold", Minimum = 0, Maximum = 100000, DecimalPlaces = 1, Width = 100 };
    private readonly CheckBox _missing = new() { Name = "missingEnabled", Text = "Server marked running but its process is gone", AutoSize = true };
    private readonly DataGridView _results = new() { Name = "results", Width = 640, Height = 220, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly Label _status = new() { Name = "status", AutoSize = true, MaximumSize = new Size(640, 0), Padding = new Padding(0, 6, 0, 0) };

    public ResourceAlertsForm(AppHost host)
    {
        _host = host;
        _service = new ResourceAlertService(host);
        Text = "Resource Alerts";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(720, 760);
        // The minimum size equals the starting size, so the dialog can grow but not shrink below
        // it.
        MinimumSize = Size;

        var content = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16), BackColor = UiTheme.Background };
        content.Controls.Add(Header("Resource alerts"));
        content.Controls.Add(Note("Each running server is checked on the interval below. An alert goes to the channels of Alert Settings once a limit has been crossed on that many checks in a row, and at most once per cooldown."));
        content.Controls.Add(_enabled);
        content.Controls.Add(_startOnLaunch);
        content.Controls.Add(Row(Note("Check every (seconds)"), _interval, Note("Checks in a row"), _streak, Note("Cooldown (minutes)"), _cooldown));
        content.Controls.Add(Header("Limits"));
        content.Controls.Add(Row(_cpu, _cpuThreshold));
        content.Controls.Add(Row(_ram, _ramThreshold));
        content.Controls.Add(Row(_disk, _diskThreshold));
        content.Controls.Add(_missing);
        content.Controls.Add(Note("Per-server auto-restart on sustained load is set in each server's Performance settings and runs with these checks."));

        var save = new Button { Name = "save", Text = "Save", Width = 110, Height = 32 };
        var check = new Button { Name = "checkNow", Text = "Check now", Width = 110, Height = 32 };
        var close = new Button { Text = "Close", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(save);
        UiTheme.StyleSecondaryButton(check);
        UiTheme.StyleSecondaryButton(close);
        // Save closes the dialog with OK only when saving succeeded. On failure the error stays in
        // the status line and the form stays open.
        save.Click += async (_, _) =>
        {
            if (await SaveAsync())
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        };
        check.Click += async (_, _) =>
        {
            // The button stays off for the whole check, including its save, so repeated clicks
            // cannot start overlapping checks.
            check.Enabled = false;
            try { await CheckNowAsync(); }
            finally { check.Enabled = true; }
        };
        content.Controls.Add(Row(save, check, close));
        content.Controls.Add(_status);
        UiTheme.StyleGrid(_results);
        _results.Columns.Add("Server", "Server");
        _results.Columns.Add("Metric", "Metric");
        _results.Columns.Add("Result", "Result");
        _results.Columns.Add("Alert", "Alert sent");
        content.Controls.Add(_results);
        Controls.Add(content);
        CancelButton = close;

        var settings = _service.GetSettings();
        _enabled.Checked = settings.Enabled;
        _startOnLaunch.Checked = host.Settings.StartResourceAlertsOnLaunch;
        // Every stored value is clamped first because NumericUpDown throws for values outside its
        // range. A stored interval of 5 seconds, for example, loads as 15 and is saved as 15.
        _interval.Value = Math.Clamp(settings.CheckIntervalSeconds, 15, 3600);
        _streak.Value = Math.Clamp(settings.ConsecutiveChecksRequired, 1, 20);
        _cooldown.Value = Math.Clamp(settings.AlertCooldownMinutes, 1, 1440);
        _cpu.Checked = settings.CpuEnabled;
        // The double thresholds are clamped and converted to decimal for the controls; SaveAsync
        // converts them back to double.
        _cpuThreshold.Value = (decimal)Math.Clamp(settings.CpuThresholdPercent, 1, 100);
        _ram.Checked = settings.RamEnabled;
        _ramThreshold.Value = (decimal)Math.Clamp(settings.RamThresholdMb, 1, 1048576);
        _disk.Checked = settings.DiskEnabled;
        _diskThreshold.Value = (decimal)Math.Clamp(settings.DiskFreeThresholdGb, 0, 100000);
        _missing.Checked = settings.MissingProcessEnabled;
    }

    private async Task<bool> SaveAsync()
    {
        try
        {
            _service.SaveSettings(new ResourceAlertSettings
            {
                Enabled = _enabled.Checked,
                CheckIntervalSeconds = (int)_interval.Value,
                ConsecutiveChecksRequired = (int)_streak.Value,
                AlertCooldownMinutes = (int)_cooldown.Value,
                CpuEnabled = _cpu.Checked,
                CpuThresholdPercent = (double)_cpuThreshold.Value,
                RamEnabled = _ram.Checked,
                RamThresholdMb = (double)_ramThreshold.Value,
                DiskEnabled = _disk.Checked,
                DiskFreeThresholdGb = (double)_diskThreshold.Value,
                MissingProcessEnabled = _missing.Checked,
            });
            // The launch option lives in the host's settings, not in the alert settings. It is
            // written to the repository only when it differs from the stored value.
            if (_host.Settings.StartResourceAlertsOnLaunch != _startOnLaunch.Checked)
            {
                _host.Settings.StartResourceAlertsOnLaunch = _startOnLaunch.Checked;
                await _host.Repository.SaveAsync();
            }
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, from the service or the repository, is shown instead of thrown, and the
            // false result keeps the form open.
            _status.ForeColor = UiTheme.Danger;
            _status.Text = "Could not save: " + ex.Message;
            return false;
        }
    }

    private async Task CheckNowAsync()
    {
        // Check now always saves first, so the run uses what the form shows; a failed save stops
        // it before any check.
        if (!await SaveAsync()) return;
        _status.ForeColor = UiTheme.MutedText;
        _status.Text = "Checking...";
        var log = new List<string>();
        try
        {
            // The checks run on a thread-pool thread so the form stays responsive, and the log
            // callback may be called from there, hence the lock. The await resumes on the UI
            // thread, where the grid is filled.
            var results = await Task.Run(() => _service.CheckAllAsync(line => { lock (log) log.Add(line); }));
            _results.Rows.Clear();
            foreach (var result in results)
                _results.Rows.Add(result.ServerName, result.MetricType, result.ThresholdExceeded ? result.Message + " (" + result.Details + ")" : "OK", result.AlertTriggered ? "Yes" : "");
            // With no results, any log lines the service wrote are appended to explain why.
            // Otherwise the counts are summarised, for example "6 check(s), 2 over a limit, 1
            // alert(s) sent."
            _status.Text = results.Count == 0
                ? "Nothing to check (alerts are off or no server is set up)." + (log.Count > 0 ? " " + string.Join(" ", log) : "")
                : $"{results.Count} check(s), {results.Count(r => r.ThresholdExceeded)} over a limit, {results.Count(r => r.AlertTriggered)} alert(s) sent.";
        }
        catch (Exception ex)
        {
            _status.ForeColor = UiTheme.Danger;
            // GetBaseException reaches the innermost cause when the failure arrives wrapped, such
            // as in an AggregateException.
            _status.Text = "Check failed: " + ex.GetBaseException().Message;
        }
    }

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
        Padding = new Padding(0, 10, 0, 4)
    };

    private static Label Note(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(640, 0),
        ForeColor = UiTheme.MutedText,
        Padding = new Padding(0, 4, 0, 2)
    };
}
