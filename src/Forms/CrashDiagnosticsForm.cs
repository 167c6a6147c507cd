/*
 * Shows a crash diagnostics report for one server and lets the user rebuild it, copy it or export
 * it as a zip. BuildReport runs when the form loads and on Refresh. It asks the host's diagnostics
 * service for a report, keeps the report in _report and shows its text. Copy and Export both use
 * that stored report and do nothing until one exists. Failures are caught and shown in the danger
 * colour in the status line at the bottom instead of being thrown.
 */
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// Crash diagnostics for one server: the report CrashDiagnosticService builds (process, paths,
/// health, ports, backups, configs, log tail, suggested fixes) and its export as a zip.
/// </summary>
public sealed class CrashDiagnosticsForm : ObliForm
{
    private readonly AppHost _host;
    private readonly ServerInstance _server;
    /// <summary>
    /// Null until the first successful build. A rebuild whose service call throws keeps the
    /// previous report.
    /// </summary>
    private CrashDiagnosticReport? _report;

    /// <summary>
    /// Word wrap is off and both scroll bars are on, so report lines keep their layout in the
    /// fixed-width font.
    /// </summary>
    private readonly TextBox _reportBox = new() { Name = "report", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };
    private readonly Label _status = new() { Name = "status", Dock = DockStyle.Bottom, Height = 24, ForeColor = UiTheme.MutedText, Padding = new Padding(12, 4, 12, 0) };

    public CrashDiagnosticsForm(AppHost host, ServerInstance server)
    {
        _host = host;
        _server = server;
        Text = "Crash Diagnostics - " + server.Name;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(960, 700);
        MinimumSize = new Size(700, 480);

        UiTheme.StyleTextBox(_reportBox);
        _reportBox.Font = new Font(FontFamily.GenericMonospace, 9);

        var refresh = new Button { Name = "refresh", Text = "Refresh" };
        var export = new Button { Name = "export", Text = "Export ZIP" };
        var copy = new Button { Name = "copy", Text = "Copy report" };
        var close = new Button { Text = "Close", DialogResult = DialogResult.Cancel };
        UiTheme.StyleSecondaryButton(refresh);
        UiTheme.StylePrimaryButton(export);
        UiTheme.StyleSecondaryButton(copy);
        UiTheme.StyleSecondaryButton(close);
        refresh.Click += (_, _) => BuildReport();
        export.Click += (_, _) => ExportZip();
        // Does nothing until a report has been built.
        copy.Click += (_, _) => { if (_report is not null) { Clipboard.SetText(_report.ToText()); ShowStatus("Report copied to the clipboard.", false); } };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8), BackColor = UiTheme.Background };
        buttons.Controls.AddRange([refresh, export, copy, close]);

        // The Fill text box is added before the top button bar and the bottom status line, so
        // docking lays those two out first and the report takes the space left.
        Controls.Add(_reportBox);
        Controls.Add(buttons);
        Controls.Add(_status);
        CancelButton = close;
        ActiveControl = export;

        // The first report is built on Load, once the form is about to be shown, rather than in
        // the constructor.
        Load += (_, _) => BuildReport();
    }

    private void BuildReport()
    {
        try
        {
            _report = _host.CrashDiagnostics.BuildReport(_server);
            _reportBox.Text = _report.ToText();
            // Example: "Report built 14:03:12: 2 suggested fix(es)."
            ShowStatus($"Report built {DateTime.Now:T}: {_report.SuggestedFixes.Count} suggested fix(es).", false);
        }
        catch (Exception ex)
        {
            ShowStatus("Could not build the report: " + ex.Message, true);
        }
    }

    private void ExportZip()
    {
        // Before a report exists the click is ignored.
        if (_report is null) return;
        try
        {
            // Shows whatever the export returns, after "Exported: ".
            ShowStatus("Exported: " + _host.CrashDiagnostics.ExportReportZip(_server, _report), false);
        }
        catch (Exception ex)
        {
            ShowStatus("Export failed: " + ex.Message, true);
        }
    }

    private void ShowStatus(string text, bool error)
    {
        _status.ForeColor = error ? UiTheme.Danger : UiTheme.MutedText;
        _status.Text = text;
    }
}
