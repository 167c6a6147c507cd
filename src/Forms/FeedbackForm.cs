/*
 * Collects feedback and hands it to FeedbackService.OpenFeedbackEmail, which builds the mail
 * draft. The only check is that the message is not blank. If the draft opens, the dialog closes
 * with OK. If anything throws, the form stays open and the status line gives the feedback address
 * so the user can still send the feedback by hand.
 */
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// Writes feedback into a mail draft for the feedback address; nothing is sent from here.
/// </summary>
public sealed class FeedbackForm : ElsatiaForm
{
    /// <summary>
    /// DropDownList keeps the user from typing a free value, so SelectedItem is always one of the
    /// four categories added below.
    /// </summary>
    private readonly ComboBox _category = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly TextBox _name = new() { Width = 420 };
    private readonly TextBox _email = new() { Width = 420 };
    private readonly TextBox _message = new() { Width = 420, Height = 160, Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly CheckBox _includeDiagnostics = new() { Text = "Include basic diagnostics", AutoSize = true };
    /// <summary>
    /// A single label shows both the validation error and the failure to open mail, in different
    /// colors.
    /// </summary>
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(440, 0) };

    public FeedbackForm()
    {
        Text = "Leave Feedback";
        StartPosition = FormStartPosition.CenterParent;
        // A fixed dialog with no minimize or maximize; the content panel scrolls if the fields
        // outgrow the 480x600 client area.
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(480, 600);

        var content = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(16),
            BackColor = UiTheme.Background
        };
        content.Controls.Add(new Label { Text = "Feedback", AutoSize = true, Font = UiTheme.HeaderFont, ForeColor = UiTheme.Text });
        content.Controls.Add(Note($"Your mail program opens with a draft to {FeedbackService.FeedbackEmail}; you can review it before sending."));
        content.Controls.Add(Note("Category:"));
        content.Controls.Add(_category);
        content.Controls.Add(Note("Name (optional):"));
        content.Controls.Add(_name);
        content.Controls.Add(Note("Reply email (optional):"));
        content.Controls.Add(_email);
        content.Controls.Add(Note("Feedback:"));
        content.Controls.Add(_message);
        content.Controls.Add(_includeDiagnostics);
        content.Controls.Add(Note("Diagnostics add the app folder, the computer name and the OS and .NET versions."));

        var open = new Button { Text = "Open Email Draft", Width = 150, Height = 32 };
        var cancel = new Button { Text = "Cancel", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(open);
        UiTheme.StyleSecondaryButton(cancel);
        open.Click += OpenButton_Click;
        var buttons = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(0, 12, 0, 0) };
        buttons.Controls.AddRange([open, cancel]);
        content.Controls.Add(buttons);
        content.Controls.Add(_status);
        Controls.Add(content);
        CancelButton = cancel;
        UiTheme.StyleComboBox(_category);
        foreach (var box in new[] { _name, _email, _message })
        {
            UiTheme.StyleTextBox(box);
        }

        _category.Items.AddRange(["Bug report", "Feature request", "Question", "Other"]);
        // Starting on the first category means SelectedItem is never null, which the cast in
        // OpenButton_Click relies on.
        _category.SelectedIndex = 0;
    }

    private void OpenButton_Click(object? sender, EventArgs e)
    {
        // A message that is empty or only whitespace is refused before any mail program is
        // started.
        if (string.IsNullOrWhiteSpace(_message.Text))
        {
            ShowStatus("Write your feedback first.", UiTheme.Danger);
            return;
        }

        try
        {
            // Name, email and message are passed untrimmed. The diagnostics flag decides whether
            // the service adds the details described in the form's note.
            FeedbackService.OpenFeedbackEmail((string)_category.SelectedItem!, _name.Text, _email.Text, _message.Text, _includeDiagnostics.Checked);
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            ShowStatus($"No mail program could be opened ({ex.Message}). Send your feedback to {FeedbackService.FeedbackEmail}.", UiTheme.Warning);
        }
    }

    private void ShowStatus(string text, Color color)
    {
        _status.ForeColor = color;
        _status.Text = text;
    }

    private static Label Note(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(440, 0),
        ForeColor = UiTheme.MutedText,
        Padding = new Padding(0, 6, 0, 2)
    };
}
