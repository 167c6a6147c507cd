using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// Live figures: the machine's CPU, RAM and network, and each running server's process CPU and RAM,
/// refreshed every two seconds; the way to Health Center and Server History.
/// </summary>
public sealed class MonitoringForm : ObliForm
{
    private readonly AppHost _host;
    private readonly SystemUsageMonitor _system = new();
    private readonly ProcessResourceMonitor _processes = new();
    private readonly Label _cpu = Figure("hostCpu");
    private readonly Label _ram = Figure("hostRam");
    private readonly Label _network = Figure("hostNetwork");
    private readonly Label _totals = Figure("serverTotals");
    private readonly DataGridView _servers = new() { Name = "servers", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 2000 };

    public MonitoringForm(AppHost host)
    {
        _host = host;
        Text = "Monitoring";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(900, 600);
        MinimumSize = new Size(700, 460);

        var figures = new TableLayoutPanel { Dock = DockStyle.Top, Height = 110, ColumnCount = 2, RowCount = 4, Padding = new Padding(12, 8, 12, 0), BackColor = UiTheme.Background };
        figures.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        figures.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddFigure(figures, 0, "Host CPU", _cpu);
        AddFigure(figures, 1, "Host RAM", _ram);
        AddFigure(figures, 2, "Network", _network);
        AddFigure(figures, 3, "Running servers", _totals);

        UiTheme.StyleGrid(_servers);
        _servers.Columns.Add("Name", "Server");
        _servers.Columns.Add("Status", "Status");
        _servers.Columns.Add("Pid", "PID");
        _servers.Columns.Add("Cpu", "CPU %");
        _servers.Columns.Add("Ram", "RAM MB");
        _servers.Columns.Add("Uptime", "Uptime");

        var health = new Button { Name = "healthCenter", Text = "Health Center", Width = 130, Height = 30 };
        var history = new Button { Name = "serverHistory", Text = "Server History", Width = 130, Height = 30 };
        var close = new Button { Text = "Close", Width = 100, Height = 30, DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(health);
        UiTheme.StyleSecondaryButton(history);
        UiTheme.StyleSecondaryButton(close);
        health.Click += (_, _) =>
        {
            using var form = new HealthCenterForm(_host);
            form.ShowDialog(this);
        };
        history.Click += (_, _) =>
        {
            using var form = new ServerHistoryForm(_host, SelectedServer);
            form.ShowDialog(this);
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8), BackColor = UiTheme.Background };
        buttons.Controls.AddRange([health, history, close]);

        Controls.Add(_servers);
        Controls.Add(figures);
        Controls.Add(buttons);
        CancelButton = close;

        _timer.Tick += (_, _) => RefreshFigures();
        Shown += (_, _) => { RefreshFigures(); _timer.Start(); };
        FormClosed += (_, _) => _timer.Dispose();
    }

    private ServerInstance? SelectedServer => _servers.SelectedRows.Count > 0 ? _servers.SelectedRows[0].Tag as ServerInstance : null;

    private void RefreshFigures()
    {
        try
        {
            var usage = _system.GetSnapshot();
            _cpu.Text = usage.CpuText;
            _ram.Text = usage.RamText;
            _network.Text = usage.NetworkText;
        }
        catch (Exception ex)
        {
            _cpu.Text = "unavailable: " + ex.Message;
        }

        var selectedId = SelectedServer?.Id;
        var totalCpu = 0.0;
        var totalRam = 0L;
        var running = 0;
        _servers.Rows.Clear();
        foreach (var server in _host.Repository.Servers.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList())
        {
            var process = _host.Processes.TryGetProcess(server.Id);
            string pid = "", cpu = "", ram = "", uptime = "";
            if (process is not null)
            {
                try
                {
                    var usage = _processes.GetUsage(process);
                    running++;
                    totalCpu += usage.CpuPercent;
                    totalRam += usage.RamMb;
                    pid = process.Id.ToString();
                    cpu = usage.CpuPercent.ToString("0.0");
                    ram = usage.RamMb.ToString("N0");
                    var up = DateTime.Now - process.StartTime;
                    uptime = up.TotalDays >= 1 ? $"{(int)up.TotalDays}d {up:hh\\:mm}" : up.ToString(@"hh\:mm\:ss");
                }
                catch (InvalidOperationException)
                {
                    // The process exited between the lookup and the reading.
                }
            }
            var row = _servers.Rows.Add(server.Name, server.Status, pid, cpu, ram, uptime);
            _servers.Rows[row].Tag = server;
            if (server.Id == selectedId) _servers.Rows[row].Selected = true;
        }
        _totals.Text = $"{running} running: {totalCpu:0.0}% CPU, {totalRam:N0} MB RAM";
    }

    private static void AddFigure(TableLayoutPanel panel, int row, string caption, Label value)
    {
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        panel.Controls.Add(new Label { Text = caption, AutoSize = true, ForeColor = UiTheme.MutedText, Padding = new Padding(0, 3, 0, 0) }, 0, row);
        panel.Controls.Add(value, 1, row);
    }

    private static Label Figure(string name) => new()
    {
        Name = name,
        AutoSize = true,
        Font = UiTheme.HeaderFont,
        ForeColor = UiTheme.Text,
        Padding = new Padding(0, 2, 0, 0)
    };
}
