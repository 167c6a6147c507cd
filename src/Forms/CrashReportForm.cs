/*
 * After a crash, shows the error message, a support reference taken from the report zip, and the
 * zip's path. Buttons open a mail draft or the report's folder. Both buttons go through Run, which
 * reports success or failure in the status line. On failure it repeats the zip path so the user
 * can still find the file. The form only opens programs through CrashReportService and does not
 * send the report itself.
 */
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// Shown after a crash: the support reference of the redacted report zip, a mail draft to send it
/// and a way to find the file. Nothing is sent without the user.
/// </summary>
public sealed class CrashReportForm : ElsatiaForm
{
    /// <summary>
    /// Path of the saved report. Both buttons use it, and the failure message quotes it.
    /// </summary>
    private readonly string _zipPath;
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(520, 0), ForeColor = UiTheme.MutedText };

    public CrashReportForm(string zipPath, string message)
    {
        _zipPath = zipPath;
        Text = "ValnoVik Crash Report";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        // TopMost keeps the dialog above other windows. The fixed dialog border without maximize
        // or minimize keeps the layout at 560 by 400.
        TopMost = true;
        ClientSize = new Size(560, 400);

        var content = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(16),
            BackColor = UiTheme.Background
        };
        content.Controls.Add(new Label
        {
            Text = "ValnoVik ran into a problem",
            AutoSize = true,
            Font = UiTheme.HeaderFont,
            ForeColor = UiTheme.Danger
        });
        content.Controls.Add(Note(message));
        content.Controls.Add(Note("A crash report was saved. Paths, user and computer names, tokens and passwords in it are redacted."));
        content.Controls.Add(Note("Support reference:"));
        // A read-only text box rather than a label, so the reference can be selected and copied.
        content.Controls.Add(new TextBox
        {
            Name = "reference",
            Text = CrashReportService.GetSupportReference(zipPath),
            ReadOnly = true,
            Width = 260,
            Font = UiTheme.HeaderFont,
            BackColor = UiTheme.InputBackground,
            ForeColor = UiTheme.Accent,
            BorderStyle = BorderStyle.FixedSingle
        });
        content.Controls.Add(Note("Report file:"));
        // Read-only but selectable, so the path can be copied when opening the folder fails.
        var pathBox = new TextBox { Text = zipPath, ReadOnly = true, Width = 520 };
        UiTheme.StyleTextBox(pathBox);
        content.Controls.Add(pathBox);
        // The address comes from the CrashReportService constant.
        content.Controls.Add(Note($"To send it, attach the file to an email to {CrashReportService.ReportEmail}."));

        var email = new Button { Text = "Email Report", Width = 130, Height = 32 };
        var open = new Button { Text = "Show Report File", Width = 150, Height = 32 };
        var close = new Button { Text = "Close", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(email);
        UiTheme.StyleSecondaryButton(open);
        UiTheme.StyleSecondaryButton(close);
        // The success text asks the user to attach the file to the draft by hand.
        email.Click += (_, _) => Run(() => CrashReportService.OpenEmailDraft(_zipPath), "Your mail program was opened with the reference; attach the report file to the email.", "open a mail draft");
        open.Click += (_, _) => Run(() => CrashReportService.OpenReportInExplorer(_zipPath), "The folder of the report was opened.", "open the report folder");
        var buttons = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(0, 10, 0, 0) };
        buttons.Controls.AddRange([email, open, close]);
        content.Controls.Add(buttons);
        content.Controls.Add(_status);
        Controls.Add(content);
        CancelButton = close;
    }

    /// <summary>
    /// Runs one button action. The what argument completes the failure sentence, e.g. "Could not
    /// open a mail draft (reason). The report is at" followed by the path.
    /// </summary>
    private void Run(Action action, string done, string what)
    {
        try
        {
            action();
            _status.ForeColor = UiTheme.MutedText;
            _status.Text = done;
        }
        catch (Exception ex)
        {
            // A failure shows in the warning colour and leaves the form open.
            _status.ForeColor = UiTheme.Warning;
            _status.Text = $"Could not {what} ({ex.Message}). The report is at {_zipPath}";
        }
    }

    /// <summary>
    /// Wraps at 520 pixels wide, with no limit on height.
    /// </summary>
    private static Label Note(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(520, 0),
        ForeColor = UiTheme.MutedText,
        Padding = new Padding(0, 6, 0, 2)
    };
}
