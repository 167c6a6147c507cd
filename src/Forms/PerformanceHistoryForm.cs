/*
 * Shows a window that charts one server's player count, CPU and RAM history over a chosen time
 * range, with optional peak lines, crash/restart markers, a summary line and CSV export. The
 * constructor builds the layout, fills the server and range pickers, and routes the pickers, the
 * checkboxes, the Refresh button, a 30-second timer and the first Shown event to RefreshCharts.
 * RefreshCharts reads the series from the host's performance history, pushes it to the three
 * charts and keeps it in _current. ExportCsv writes _current, so an export holds what the last
 * refresh showed and does not read the history again.
 */
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

public sealed class PerformanceHistoryForm : ElsatiaForm
{
    /// <summary>
    /// The order here must match the items added to _range, because SelectedWindow looks up the
    /// window by the combo box's selected index.
    /// </summary>
    private static readonly (string Text, TimeSpan Window)[] Ranges =
    [
        ("Last hour", TimeSpan.FromHours(1)),
        ("Last 24 hours", TimeSpan.FromHours(24)),
        ("Last 7 days", TimeSpan.FromDays(7)),
        ("Last 30 days", TimeSpan.FromDays(30))
    ];

    private readonly AppHost _host;
    /// <summary>
    /// Sorted by name, ignoring case, and loaded into _server in the same order, so a combo box
    /// index is also an index into this list.
    /// </summary>
    private readonly List<ServerInstance> _servers;
    private readonly ComboBox _server = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
    private readonly ComboBox _range = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
    private readonly CheckBox _showPeaks = new CheckBox { Text = "Show peaks", Checked = true, AutoSize = true, Padding = new Padding(8, 4, 0, 0) };
    private readonly CheckBox _showMarkers = new CheckBox { Text = "Crash/restart markers", Checked = true, AutoSize = true, Padding = new Padding(8, 4, 0, 0) };
    private readonly Label _stats = new Label { Dock = DockStyle.Top, Height = 46, ForeColor = UiTheme.Text, Padding = new Padding(12, 4, 12, 0) };
    private readonly Label _status = new Label { Dock = DockStyle.Bottom, Height = 22, ForeColor = UiTheme.MutedText, Padding = new Padding(12, 2, 12, 0) };
    private readonly HistoryChartControl _players = new HistoryChartControl { Dock = DockStyle.Fill, Title = "Players (avg, peak faint)", EmptyText = "No player data for this range." };
    private readonly HistoryChartControl _cpu = new HistoryChartControl { Dock = DockStyle.Fill, Title = "CPU % (avg, peak faint)", LineColor = UiTheme.Warning, EmptyText = "No CPU data for this range." };
    private readonly HistoryChartControl _ram = new HistoryChartControl { Dock = DockStyle.Fill, Title = "RAM MB (avg, peak faint)", LineColor = UiTheme.Danger, EmptyText = "No RAM data for this range." };
    private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 30_000 };
    /// <summary>
    /// Series from the last refresh, and the data that ExportCsv writes. It is reset to empty when
    /// the history read fails.
    /// </summary>
    private IReadOnlyList<PerformancePoint> _current = Array.Empty<PerformancePoint>();

    public PerformanceHistoryForm(AppHost host, ServerInstance? selected = null)
    {
        _host = host;
        _servers = host.Repository.Servers.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
        Text = "Performance History";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1080, 800);
        MinimumSize = new Size(780, 580);

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 42,
            Padding = new Padding(8),
            BackColor = UiTheme.Background,
            WrapContents = false
        };
        _server.Items.AddRange(_servers.Select(s => (object)s.Name).ToArray());
        _range.Items.AddRange(Ranges.Select(r => (object)r.Text).ToArray());
        UiTheme.StyleComboBox(_server);
        UiTheme.StyleComboBox(_range);
        var refresh = new Button { Text = "Refresh", Width = 90, Height = 26 };
        UiTheme.StyleSecondaryButton(refresh);
        refresh.Click += (_, _) => RefreshCharts();
        var export = new Button { Text = "Export CSV...", Width = 110, Height = 26 };
        UiTheme.StylePrimaryButton(export);
        export.Click += (_, _) => ExportCsv();
        _showPeaks.ForeColor = UiTheme.Text;
        _showMarkers.ForeColor = UiTheme.Text;
        _showPeaks.CheckedChanged += (_, _) => RefreshCharts();
        _showMarkers.CheckedChanged += (_, _) => RefreshCharts();
        top.Controls.AddRange([_server, _range, refresh, export, _showPeaks, _showMarkers]);

        var charts = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(8),
            BackColor = UiTheme.Background
        };
        // Three equal percentage rows give each chart about a third of the height.
        for (var i = 0; i < 3; i++) charts.RowStyles.Add(new RowStyle(SizeType.Percent, 33.3f));
        charts.Controls.Add(_players, 0, 0);
        charts.Controls.Add(_cpu, 0, 1);
        charts.Controls.Add(_ram, 0, 2);

        // The Fill panel is added first so that the Top and Bottom controls added after it take
        // their edges before it fills the rest. Because top is added after _stats, it sits above
        // the stats label.
        Controls.Add(charts);
        Controls.Add(_stats);
        Controls.Add(top);
        Controls.Add(_status);

        // FindIndex returns -1 for a server that is no longer listed, and Math.Max turns that into
        // the first entry.
        var startIndex = selected is null ? 0 : Math.Max(0, _servers.FindIndex(s => s.Id == selected.Id));
        // With no servers, SelectedIndex stays -1, so SelectedServer is null and the form only
        // shows "No servers.".
        if (_servers.Count > 0) _server.SelectedIndex = startIndex;
        _range.SelectedIndex = 1;
        // The change handlers are attached only after the initial selections are set, so setting
        // them here does not refresh. The first refresh happens on Shown.
        _server.SelectedIndexChanged += (_, _) => RefreshCharts();
        _range.SelectedIndexChanged += (_, _) => RefreshCharts();
        _timer.Tick += (_, _) => RefreshCharts();
        _timer.Start();
        FormClosed += (_, _) => { _timer.Dispose(); };
        Shown += (_, _) => RefreshCharts();
    }

    private ServerInstance? SelectedServer => _server.SelectedIndex >= 0 && _server.SelectedIndex < _servers.Count ? _servers[_server.SelectedIndex] : null;
    /// <summary>
    /// The clamp maps an unselected range (-1) to the first entry instead of indexing out of
    /// bounds.
    /// </summary>
    private TimeSpan SelectedWindow => Ranges[Math.Clamp(_range.SelectedIndex, 0, Ranges.Length - 1)].Window;

    private void RefreshCharts()
    {
        var server = SelectedServer;
        // With no server, only the stats text changes. Charts and status keep whatever they showed
        // before.
        if (server is null)
        {
            _stats.Text = "No servers.";
            return;
        }
        var window = SelectedWindow;
        var now = DateTimeOffset.UtcNow;
        var start = now - window;
        // If the read fails, the charts get empty point lists, and the stats are computed over an
        // empty series.
        try
        {
            _current = _host.PerformanceHistory.GetSeries(server.Id, window);
        }
        catch (Exception ex)
        {
            _current = Array.Empty<PerformancePoint>();
            _status.Text = "Could not read history: " + ex.Message;
        }
        foreach (var chart in new[] { _players, _cpu, _ram })
        {
            chart.WindowStart = start;
            chart.WindowEnd = now;
        }
        _players.SetPoints(_current.Select(p => ToChartPoint(p, p.PlayersAvg)).ToList());
        _cpu.SetPoints(_current.Select(p => ToChartPoint(p, p.CpuAvg)).ToList());
        _ram.SetPoints(_current.Select(p => ToChartPoint(p, p.RamAvg)).ToList());
        // Peak series appear only for windows longer than 24 hours, so only for the 7- and 30-day
        // ranges. For the 1-hour and 24-hour ranges the peak lines are cleared even when the box
        // is checked.
        var peaks = _showPeaks.Checked && window > TimeSpan.FromHours(24);
        _players.SetSecondaryPoints(peaks ? _current.Select(p => ToChartPoint(p, p.PlayersMax)).ToList() : new List<(DateTimeOffset, double?)>());
        _cpu.SetSecondaryPoints(peaks ? _current.Select(p => ToChartPoint(p, p.CpuMax)).ToList() : new List<(DateTimeOffset, double?)>());
        _ram.SetSecondaryPoints(peaks ? _current.Select(p => ToChartPoint(p, p.RamMax)).ToList() : new List<(DateTimeOffset, double?)>());
        IReadOnlyList<(DateTimeOffset T, Color Color, string Tooltip)> markers = Array.Empty<(DateTimeOffset, Color, string)>();
        // Markers from the window start are capped at the most recent 200. A kind of exactly
        // "Crash" becomes a red "crash" marker, and any other kind is treated as a restart.
        if (_showMarkers.Checked)
            markers = _host.PerformanceHistory.GetMarkers(server.Id, start).TakeLast(200)
                .Select(m => (m.T, m.Kind == "Crash" ? UiTheme.Danger : UiTheme.Success, m.Kind == "Crash" ? "crash" : "restart")).ToList();
        // Formats an optional statistic, or returns "n/a" when it has no value.
        static string F(double? v, string fmt) => v is { } d ? d.ToString(fmt) : "n/a";
        _players.SetMarkers(markers);
        _cpu.SetMarkers(markers);
        _ram.SetMarkers(markers);
        var stats = PerformanceHistoryService.ComputeStats(_current);
        // Counts come from the capped marker list, so with 250 markers in range only the last 200
        // are counted. Restarts are whatever is not tagged as a crash.
        var crashes = markers.Count(m => m.Tooltip == "crash");
        var restarts = markers.Count - crashes;
        // The second line includes crash and restart counts only while markers are shown;
        // otherwise it gives just the point count.
        _stats.Text = $"Uptime {stats.UptimePercent:0.0}%   |   Players avg {F(stats.PlayersAvg, "0.0")}  peak {F(stats.PlayersPeak, "0")}"
            + $"   |   CPU avg {F(stats.CpuAvg, "0.0")}%  peak {F(stats.CpuPeak, "0.0")}%   |   RAM avg {F(stats.RamAvg, "0")} MB  peak {F(stats.RamPeak, "0")} MB"
            + (_showMarkers.Checked ? $"\r\n{crashes} crash(es), {restarts} restart(s) in range   |   {stats.Points} data points" : $"\r\n{stats.Points} data points");
        // The status line is always overwritten here, so an error text set by a failed read above
        // is replaced in the same refresh and never stays visible.
        _status.Text = _host.AutomationActive
            ? "Sampling every 30 s in this process. Raw 24 h, 5-minute averages 30 days, hourly 1 year."
            : "This window is not the automation owner; samples are recorded by the background agent (or the process holding automation).";
    }

    /// <summary>
    /// A point whose Up is zero or less keeps its timestamp but drops its value. For example, Up 0
    /// with CpuAvg 40 gives (T, null).
    /// </summary>
    internal static (DateTimeOffset, double?) ToChartPoint(PerformancePoint p, double? v)
        => (p.T, p.Up > 0 ? v : null);

    private void ExportCsv()
    {
        var server = SelectedServer;
        // Export needs a server and at least one point from the last refresh.
        if (server is null || _current.Count == 0)
        {
            MessageBox.Show(this, "Nothing to export for this server and range.", "Export CSV", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Replaces each character that is invalid in a file name with '_'. For example, "EU: Main"
        // becomes "EU_ Main".
        var safe = new string(server.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        // The default file name is stamped with local time, while the chart window is computed in
        // UTC.
        using var dialog = new SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv",
            FileName = $"{safe}-performance-{DateTime.Now:yyyyMMdd-HHmm}.csv",
            Title = "Export performance history"
        };
        // Cancelling the dialog returns without a message or a status change.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            PerformanceHistoryService.ExportCsv(dialog.FileName, server.Name, _current);
            _status.Text = $"Exported {_current.Count} rows to {dialog.FileName}";
        }
        catch (Exception ex)
        {
            // On failure the error is shown in a dialog and the status line keeps its previous
            // text.
            MessageBox.Show(this, ex.Message, "Export failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
