/*
 * Shows a window with a grid of every server's health summary, sorted most severe first, and a
 * details pane for the selected row. The grid is rebuilt when the form is shown, on each 30-second
 * timer tick, on each crash-loop event from the health service, and after every action. The
 * rollback, backup-update-restart and app-update-check actions all pass through RunAsync. The
 * _busy flag lets only one of them run at a time, and each run gets a fresh
 * CancellationTokenSource that is cancelled when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms
{
    /// <summary>
    /// Health &amp; diagnostics center: per-server CPU/RAM/crash status, crash-loop alerts
    /// with mod rollback, the backup-update-restart chain, and application updates.
    /// </summary>
    public sealed class HealthCenterForm : ElsatiaForm
    {
        private readonly AppHost _host;
        private readonly DataGridView _grid;
        private readonly TextBox _details;
        private readonly Label _status;
        private readonly Label _appUpdate;
        private readonly System.Windows.Forms.Timer _timer;
        private readonly Button _rollback;
        private readonly Button _chain;
        /// <summary>
        /// Kept in the same order as the grid rows, because Selected maps a grid row index straight
        /// into this list; the two must always be rebuilt together.
        /// </summary>
        private List<ServerHealthSummary> _rows = new List<ServerHealthSummary>();
        private CancellationTokenSource? _cts;
        /// <summary>
        /// True while RunAsync is running; ShowDetails reads it to disable the rollback and chain
        /// buttons.
        /// </summary>
        private bool _busy;

        public HealthCenterForm(AppHost host)
        {
            _host = host;
            Text = "Health & Update Center";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(1120, 720);
            MinimumSize = new Size(820, 520);

            _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells };
            _details = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            _status = new Label { Dock = DockStyle.Bottom, Height = 24, ForeColor = UiTheme.MutedText, Padding = new Padding(10, 4, 10, 0) };
            _appUpdate = new Label { AutoSize = true, ForeColor = UiTheme.MutedText, Margin = new Padding(12, 9, 4, 4), Text = "App version: " + Application.ProductVersion };
            // 30000 ms is 30 s, matching the "auto every 30 s" text in the status bar.
            _timer = new System.Windows.Forms.Timer { Interval = 30000 };
            UiTheme.StyleGrid(_grid);
            UiTheme.StyleTextBox(_details);

            _grid.Columns.Add("Server", "Server");
            _grid.Columns.Add("Status", "Status");
            _grid.Columns.Add("Health", "Health");
            _grid.Columns.Add("Cpu", "CPU avg / peak (24 h)");
            _grid.Columns.Add("Ram", "RAM avg / peak MB (24 h)");
            _grid.Columns.Add("Trend", "RAM trend (6 h)");
            _grid.Columns.Add("Crashes", "Crashes (1 h)");
            _grid.Columns.Add("Issues", "Anomalies");
            _grid.SelectionChanged += (_, _) => ShowDetails();

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8), BackColor = UiTheme.Background, WrapContents = false };
            var refresh = Btn("Refresh", (_, _) => RefreshRows(), primary: true); _rollback = Btn("Roll back last mod change", async (_, _) => await RollbackAsync(), danger: true);
            _chain = Btn("Backup, update && restart", async (_, _) => await BackupUpdateRestartAsync());
            // Passes the selected server, or null when nothing is selected; the using disposes the
            // dialog after ShowDialog returns.
            var performance = Btn("Performance history", (_, _) => { using var form = new PerformanceHistoryForm(_host, Selected?.Server); form.ShowDialog(this); });
            var update = Btn("Check for app update", async (_, _) => await CheckAppUpdateAsync());
            bar.Controls.AddRange(new Control[] { refresh, _rollback, _chain, performance, update, _appUpdate });

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 360, BackColor = UiTheme.Background };
            split.Panel1.Controls.Add(_grid);
            split.Panel2.Controls.Add(_details);

            // The Fill control is added before the Top bar and the Bottom status label so WinForms
            // docks it last and it takes only the space left between them.
            Controls.Add(split);
            Controls.Add(bar);
            Controls.Add(_status);

            // Unsubscribed again in FormClosed, so the service stops calling into a closed form.
            _host.HealthCenter.CrashLoopDetected += OnCrashLoop;
            _timer.Tick += (_, _) => RefreshRows();
            _timer.Start();
            // Disposing the timer stops further ticks, and cancelling _cts signals any running
            // action through its token.
            FormClosed += (_, _) => { _timer.Dispose(); _cts?.Cancel(); _host.HealthCenter.CrashLoopDetected -= OnCrashLoop; };
            Shown += (_, _) => RefreshRows();
        }

        /// <summary>
        /// Null unless exactly one row is selected and its index still falls inside _rows, which
        /// guards against a stale row during a rebuild.
        /// </summary>
        private ServerHealthSummary? Selected => _grid.SelectedRows.Count == 1 && _grid.SelectedRows[0].Index < _rows.Count ? _rows[_grid.SelectedRows[0].Index] : null;

        private Button Btn(string text, EventHandler click, bool primary = false, bool danger = false)
        {
            var b = new Button { Text = text, AutoSize = true, Height = 28, Margin = new Padding(4) };
            if (primary) UiTheme.StylePrimaryButton(b); else if (danger) UiTheme.StyleDangerButton(b); else UiTheme.StyleSecondaryButton(b);
            b.Click += click;
            return b;
        }

        /// <summary>
        /// The event may arrive off the UI thread, so BeginInvoke moves the refresh onto it.
        /// BeginInvoke throws InvalidOperationException when the window handle is missing or being
        /// destroyed; that case is logged and ignored. All rows are refreshed, not just serverId.
        /// </summary>
        private void OnCrashLoop(object? sender, string serverId)
        {
            if (IsDisposed) return;
            try { BeginInvoke(new Action(RefreshRows)); }
            catch (InvalidOperationException ex) { QuietLog.Ignored(ex); }
        }

        private void RefreshRows()
        {
            if (IsDisposed) return;
            // The Id is captured before the rows are rebuilt so the same server can be reselected
            // afterwards by Id rather than by position.
            var selectedId = Selected?.Server.Id;
            // Severity ranks Critical 0, Warning 1 and anything else 2, and ties are ordered by
            // name. For example, Beta (Warning), alpha (OK) and Gamma (Critical) come out as
            // Gamma, Beta, alpha.
            _rows = _host.Repository.Servers.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).Select(s => _host.HealthCenter.Summarize(s))
                .OrderBy(r => r.OverallSeverity switch { "Critical" => 0, "Warning" => 1, _ => 2 }).ThenBy(r => r.Server.Name, StringComparer.OrdinalIgnoreCase).ToList();
            _grid.Rows.Clear();
            foreach (var r in _rows)
            {
                // Values follow the column order. The Health cell reads CRASH LOOP when flagged,
                // but its colour still follows OverallSeverity. Trend format "+0;-0;0" gives 12.4
                // as "+12%", -3.6 as "-4%", exactly 0 as "0%", and null as "-".
                var index = _grid.Rows.Add(r.Server.Name, r.Server.Status.ToString(), r.CrashLoop ? "CRASH LOOP" : r.OverallSeverity,
                    FormatPair(r.Stats24h.CpuAvg, r.Stats24h.CpuPeak, "%"), FormatPair(r.Stats24h.RamAvg, r.Stats24h.RamPeak, ""),
                    r.RamTrendPercent is { } t ? $"{t:+0;-0;0}%" : "-", r.CrashesLastHour,
                    r.Anomalies.Count == 0 ? "-" : string.Join("; ", r.Anomalies.Select(a => a.Kind)));
                var severityColor = r.OverallSeverity switch { "Critical" => UiTheme.Danger, "Warning" => UiTheme.Warning, _ => UiTheme.Success };
                // Cell 2 is the Health column.
                _grid.Rows[index].Cells[2].Style.ForeColor = severityColor;
                if (r.Server.Id == selectedId) _grid.Rows[index].Selected = true;
            }

            var critical = _rows.Count(r => r.OverallSeverity == "Critical");
            var warning = _rows.Count(r => r.OverallSeverity == "Warning");
            _status.Text = $"{_rows.Count} servers | {critical} critical | {warning} warning | refreshed {DateTime.Now:t} (auto every 30 s)";
            // Called after the rebuild so the button states and the details text match the
            // restored selection.
            ShowDetails();
        }

        /// <summary>
        /// With avg null the result is "-". With peak null the peak falls back to avg, so avg 41.6
        /// with unit "%" gives "42% / 42%".
        /// </summary>
        private static string FormatPair(double? avg, double? peak, string unit)
            => avg is null ? "-" : $"{avg:0}{unit} / {(peak ?? avg):0}{unit}";

        private void ShowDetails()
        {
            var r = Selected;
            // Rollback needs a recorded mod backup; the chain needs only a selected server. Both
            // are off while an action runs.
            _rollback.Enabled = !_busy && r?.LastModBackup is not null;
            _chain.Enabled = !_busy && r is not null;
            // With no selection the text depends on whether any servers exist at all.
            if (r is null) { _details.Text = _rows.Count == 0 ? "No servers yet." : "Select a server to see details."; return; }

            var lines = new List<string> { $"{r.Server.Name}  ({r.Server.GameId})  -  {r.OverallSeverity}", "" };
            if (r.CrashLoop)
            {
                lines.Add($"CRASH LOOP: {r.CrashesLastHour} crashes in the last hour ({HealthCenterService.CrashLoopThreshold}+ within {HealthCenterService.CrashLoopWindow.TotalMinutes:0} min).");
                lines.Add(r.LastModBackup is null
                    ? "No mod backup exists, so there is nothing to roll back automatically. Check the crash log in Live Console / Crash Diagnostics."
                    : $"Suggested fix: stop the server and press \"Roll back last mod change\" (backup from {r.LastModBackup.CreatedLocal:g}: {r.LastModBackup.Reason}).");
                lines.Add(string.Empty);
            }

            if (r.Check is not null)
            {
                lines.Add($"Health check: {r.Check.Status} (score {r.Check.Score})");
                lines.AddRange(r.Check.Reasons.Select(x => "  - " + x));
                lines.Add(string.Empty);
            }

            lines.Add("Anomalies:");
            if (r.Anomalies.Count == 0) lines.Add("  none detected");
            lines.AddRange(r.Anomalies.Select(a => "  [" + a.Severity + "] " + a.Message));
            lines.Add(string.Empty);
            lines.Add($"Last 24 h: uptime {r.Stats24h.UptimePercent:0}% | CPU {FormatPair(r.Stats24h.CpuAvg, r.Stats24h.CpuPeak, "%")} | RAM {FormatPair(r.Stats24h.RamAvg, r.Stats24h.RamPeak, " MB")} | players {FormatPair(r.Stats24h.PlayersAvg, r.Stats24h.PlayersPeak, "")}");
            lines.Add(r.LastModBackup is null ? "Last mod backup: none" : $"Last mod backup: {r.LastModBackup.CreatedLocal:g} ({r.LastModBackup.Reason})");
            _details.Text = string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Runs one labelled action with wait cursor, status text and error reporting. Only the
        /// listed exception types are caught and shown in a message box; any other exception
        /// propagates to the awaiting click handler. The finally block always clears _busy and, if
        /// the form still exists, refreshes the rows, which re-enables the buttons.
        /// </summary>
        private async Task RunAsync(string label, Func<CancellationToken, Task> work)
        {
            // A second call while one is running returns immediately without doing anything.
            if (_busy) return;
            _busy = true;
            // The previous run has finished because _busy was false, so its source can be disposed
            // before it is replaced.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            UseWaitCursor = true;
            // Disables the rollback and chain buttons now that _busy is set.
            ShowDetails();
            _status.Text = label + "...";
            try
            {
                // In this form the token is cancelled only by the FormClosed handler.
                await work(_cts.Token);
                _status.Text = label + " finished.";
            }
            catch (OperationCanceledException)
            {
                _status.Text = label + " cancelled.";
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or UnauthorizedAccessException or System.Net.Http.HttpRequestException or System.IO.InvalidDataException or System.Text.Json.JsonException)
            {
                _status.Text = label + " failed.";
                // The form may have closed during the await, so no dialog is shown on a disposed
                // owner.
                if (!IsDisposed) MessageBox.Show(this, ex.Message, label, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _busy = false;
                if (!IsDisposed) { UseWaitCursor = false; RefreshRows(); }
            }
        }

        private async Task RollbackAsync()
        {
            // The summary is captured before any await so the action keeps targeting this server
            // even if a refresh replaces _rows meanwhile.
            var summary = Selected;
            if (summary?.LastModBackup is null) return;
            // Rollback is refused while the server process is running.
            if (_host.Processes.IsRunning(summary.Server.Id)) { MessageBox.Show(this, "Stop the server first, then roll back.", "Roll back mods", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            var confirm = MessageBox.Show(this,
                $"Restore the mods/plugins of \"{summary.Server.Name}\" to the backup from {summary.LastModBackup.CreatedLocal:g}?\r\n\r\nReason recorded: {summary.LastModBackup.Reason}",
                "Roll back last mod change", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirm != DialogResult.Yes) return;
            // The progress callback discards its messages; only the final status is shown.
            await RunAsync("Roll back mods", ct => _host.HealthCenter.RollBackLastModChangeAsync(summary.Server, _ => { }, ct));
        }

        private async Task BackupUpdateRestartAsync()
        {
            var summary = Selected;
            if (summary is null) return;
            // Confirmation is required because the restart disconnects players.
            var confirm = MessageBox.Show(this, $"Back up, update and restart \"{summary.Server.Name}\" now? Players will be disconnected while it restarts.", "Backup, update & restart", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;
            await RunAsync("Backup, update & restart", ct => _host.HealthCenter.BackupUpdateRestartAsync(summary.Server, ct));
        }

        private async Task CheckAppUpdateAsync()
        {
            // The lambda is awaited on the UI thread, so the label updates after the await also
            // run there.
            await RunAsync("App update check", async ct =>
            {
                // On failure the label keeps its previous text and RunAsync reports the error.
                var result = await HealthCenterService.CheckAppUpdateAsync(ct);
                _appUpdate.Text = result.IsUpdateAvailable ? $"Update available: {result.CurrentVersion} -> {result.LatestVersion} (use Settings > Updates to install)" : "Up to date (" + result.CurrentVersion + ")";
                _appUpdate.ForeColor = result.IsUpdateAvailable ? UiTheme.Warning : UiTheme.Success;
            });
        }
    }
}
