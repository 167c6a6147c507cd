/*
 * Shows four stacked time-series charts for one chosen server instance: player count, running
 * state, process CPU and process RAM. The constructor builds a picker bar and a four-row grid,
 * then routes the server picker, range picker, Refresh button, one-minute timer and Shown event to
 * RefreshCharts. RefreshCharts reads samples for the selected instance and range from the host's
 * metrics history, aligns every chart to a window ending now, and writes an uptime, peak and
 * sample-count summary.
 */
using ValnoVik.Models;
using ValnoVik.Services;
using Timer = System.Windows.Forms.Timer;

namespace ValnoVik.Forms
{
    // Per-instance time-series history of players, online/offline uptime and process
    // CPU/RAM.
    public sealed class ServerHistoryForm : ObliForm
    {
        private readonly AppHost _host;
        /// <summary>
        /// A copy of the repository's servers taken at construction, so servers added later do not
        /// appear; combo box index i maps to element i because items are added in this same order.
        /// </summary>
        private readonly List<ServerInstance> _servers;
        private readonly ComboBox _server = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
        private readonly ComboBox _range = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        private readonly Label _summary = new() { AutoSize = true, ForeColor = UiTheme.Text, Padding = new Padding(12, 6, 0, 0) };
        private readonly HistoryChartControl _players = new() { Dock = DockStyle.Fill, Title = @"Players", Step = true };
        private readonly HistoryChartControl _uptime = new() { Dock = DockStyle.Fill, Title = @"Online (1 = running)", FixedMax = 1, Step = true, LineColor = UiTheme.Success };
        private readonly HistoryChartControl _cpu = new() { Dock = DockStyle.Fill, Title = @"Process CPU %", FixedMax = 100, LineColor = UiTheme.Warning };
        private readonly HistoryChartControl _ram = new() { Dock = DockStyle.Fill, Title = @"Process RAM (MB)", LineColor = UiTheme.Danger };
        /// <summary>
        /// 60000 ms, so the charts redraw once a minute while the form is open.
        /// </summary>
        private readonly Timer _timer = new() { Interval = 60000 };

        public ServerHistoryForm(AppHost host, ServerInstance? selected = null)
        {
            _host = host;
            _servers = host.Repository.Servers.ToList();
            Text = @"Server History - Players & Uptime";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1000, 760);
            MinimumSize = new Size(760, 560);

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8), BackColor = UiTheme.Background };
            _server.Items.AddRange(_servers.Select(s => (object)s.Name).ToArray());
            _range.Items.AddRange(new object[] { @"Last hour", @"Last 24 hours", @"Last 7 days" });
            UiTheme.StyleComboBox(_server);
            UiTheme.StyleComboBox(_range);
            var refresh = new Button { Text = @"Refresh", Width = 90, Height = 26 };
            UiTheme.StyleSecondaryButton(refresh);
            refresh.Click += (_, _) => RefreshCharts();
            top.Controls.AddRange(new Control[] { _server, _range, refresh, _summary });

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(8), BackColor = UiTheme.Background };
            // Four rows at 25 percent each give every chart an equal share of the height.
            for (var i = 0; i < 4; i++) layout.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            layout.Controls.Add(_players, 0, 0);
            layout.Controls.Add(_uptime, 0, 1);
            layout.Controls.Add(_cpu, 0, 2);
            layout.Controls.Add(_ram, 0, 3);
            Controls.Add(layout);
            // The Fill grid is added before the Top bar so the bar claims its strip first and the
            // grid fills only what remains.
            Controls.Add(top);

            // FindIndex returns -1 when the selected server is not in the list; Max turns that
            // into 0, the first server.
            var selectedIndex = selected is null ? 0 : Math.Max(0, _servers.FindIndex(s => s.Id == selected.Id));
            // With no servers the combo stays at -1, which RefreshCharts reports as "No servers."
            if (_servers.Count > 0) _server.SelectedIndex = selectedIndex;
            // Index 1 is the 24-hour range. Both selections happen before the handlers below are
            // attached, so they trigger no refresh; the first draw comes from Shown.
            _range.SelectedIndex = 1;

            _server.SelectedIndexChanged += (_, _) => RefreshCharts();
            _range.SelectedIndexChanged += (_, _) => RefreshCharts();
            _timer.Tick += (_, _) => RefreshCharts();
            _timer.Start();
            FormClosed += (_, _) => _timer.Dispose();
            Shown += (_, _) => RefreshCharts();
        }

        private void RefreshCharts()
        {
            if (_server.SelectedIndex < 0 || _server.SelectedIndex >= _servers.Count)
            {
                _summary.Text = @"No servers.";
                return;
            }

            var instance = _servers[_server.SelectedIndex];
            // Index 1 and any unexpected index fall to the default arm, 24 hours.
            var range = _range.SelectedIndex switch { 0 => TimeSpan.FromHours(1), 2 => TimeSpan.FromDays(7), _ => TimeSpan.FromHours(24) };
            IReadOnlyList<ServerMetricsSample> samples = _host.MetricsHistory.GetHistory(instance.Id, range);

            // The window ends at the current time rather than the last sample, so a stale history
            // shows empty space at the right edge.
            var end = DateTimeOffset.UtcNow;
            var start = end - range;
            foreach (var chart in new[] { _players, _uptime, _cpu, _ram })
            {
                chart.WindowStart = start;
                chart.WindowEnd = end;
            }

            // Yields null while stopped or when the count is unknown.
            _players.SetPoints(samples.Select(s => (s.T, s.Running ? s.Players.HasValue ? (double?)s.Players.Value : null : null)).ToList());
            // Always 0 or 1, never null, which matches the chart's FixedMax of 1.
            _uptime.SetPoints(samples.Select(s => (s.T, (double?)(s.Running ? 1 : 0))).ToList());
            _cpu.SetPoints(samples.Select(s => (s.T, s.Running ? (double?)s.Cpu : null)).ToList());
            _ram.SetPoints(samples.Select(s => (s.T, s.Running ? (double?)s.RamMb : null)).ToList());

            var uptime = ServerMetricsHistoryService.UptimePercent(samples);
            // Unlike the players chart, this counts samples taken while stopped; Max over int?
            // returns null for an empty set, shown as n/a.
            var peak = samples.Where(s => s.Players.HasValue).Select(s => s.Players).Max();
            _summary.Text = $"Uptime {uptime:0.0}%  |  Peak players {peak?.ToString() ?? @"n/a"}  |  {samples.Count} samples";
        }
    }
}
