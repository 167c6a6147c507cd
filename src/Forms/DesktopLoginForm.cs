/*
 * Signs a local user in, with normal or lock-screen wording, and offers a password reset by
 * emailed code in a panel that starts hidden. A successful sign-in is the only path that sets
 * DialogResult to OK and closes the form; Exit, Cancel or the close box leave it at Cancel. The
 * recovery panel first has the recovery service send an email. It then passes the username from
 * the sign-in box, the code and the new password to the reset call. Each async handler disables
 * its own button while it waits and re-enables it only if the form is not disposed.
 */
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// Signs a local user in to the desktop session. A forgotten password is reset with the code that
/// the recovery email carries. The caller treats anything but OK as leaving the application.
/// </summary>
public sealed class DesktopLoginForm : ElsatiaForm
{
    private readonly DesktopSessionService _session;
    private readonly DesktopAccountRecoveryService _recovery;
    private readonly TextBox _username = new() { Name = "username", Width = 360 };
    private readonly TextBox _password = new() { Name = "password", Width = 360, UseSystemPasswordChar = true };
    private readonly Button _signInButton = new() { Name = "signIn", Text = "Sign In", Width = 110, Height = 32 };
    private readonly Button _forgotButton = new() { Text = "Forgot password?", Width = 150, Height = 32 };
    /// <summary>
    /// Holds the recovery controls and is hidden until Forgot password is clicked; that button
    /// toggles its visibility.
    /// </summary>
    private readonly FlowLayoutPanel _recoveryPanel = new()
    {
        FlowDirection = FlowDirection.TopDown,
        WrapContents = false,
        AutoSize = true,
        Visible = false,
        BackColor = UiTheme.Background
    };
    private readonly TextBox _resetCode = new() { Width = 200 };
    private readonly TextBox _newPassword = new() { Width = 360, UseSystemPasswordChar = true };
    private readonly TextBox _confirmPassword = new() { Width = 360, UseSystemPasswordChar = true };
    private readonly Button _sendEmailButton = new() { Text = "Send Recovery Email", Width = 170, Height = 32 };
    private readonly Button _resetButton = new() { Text = "Reset Password", Width = 140, Height = 32 };
    /// <summary>
    /// Status line shared by sign-in and recovery. Its colour shows success or failure.
    /// </summary>
    private readonly Label _status = new() { Name = "status", AutoSize = true, MaximumSize = new Size(420, 0) };

    public DesktopLoginForm(DesktopSessionService session, DesktopAccountRecoveryService recovery, string? userName, bool lockMode)
    {
        _session = session;
        _recovery = recovery;
        // lockMode changes only wording: the title, header, note and the exit button's text.
        Text = lockMode ? "ValnoVik is locked" : "Sign in to ValnoVik";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        ClientSize = new Size(460, 560);

        var content = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(16),
            BackColor = UiTheme.Background
        };
        content.Controls.Add(Header(lockMode ? "Desktop locked" : "Local sign-in"));
        content.Controls.Add(Note(lockMode
            ? "Sign in as this user or switch to another local user to unlock. Exit closes ValnoVik; running servers keep running."
            : "Sign in with a local ValnoVik user of this PC."));
        content.Controls.Add(Note("Username:"));
        content.Controls.Add(_username);
        content.Controls.Add(Note("Password:"));
        content.Controls.Add(_password);

        // Its Cancel result, together with CancelButton, makes Escape and this button end the
        // dialog without a sign-in.
        var exit = new Button { Text = lockMode ? "Exit" : "Cancel", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(_signInButton);
        UiTheme.StyleSecondaryButton(_forgotButton);
        UiTheme.StyleSecondaryButton(exit);
        _signInButton.Click += SignInButton_Click;
        _forgotButton.Click += (_, _) =>
        {
            _recoveryPanel.Visible = !_recoveryPanel.Visible;
            // Toggling clears the status, so an old message does not outlive the panel change.
            _status.Text = string.Empty;
        };
        var buttons = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(0, 10, 0, 0) };
        buttons.Controls.AddRange([_signInButton, _forgotButton, exit]);
        content.Controls.Add(buttons);

        _recoveryPanel.Controls.Add(Header("Reset a password"));
        // The destination shown is read from the recovery service once, when the form is built.
        _recoveryPanel.Controls.Add(Note($"A recovery email with the usernames of this PC and an eight-digit code goes to {_recovery.RecoveryDestination}. Enter the username above, the code and a new password."));
        UiTheme.StyleSecondaryButton(_sendEmailButton);
        _sendEmailButton.Click += SendEmailButton_Click;
        _recoveryPanel.Controls.Add(_sendEmailButton);
        _recoveryPanel.Controls.Add(Note("Recovery code:"));
        _recoveryPanel.Controls.Add(_resetCode);
        _recoveryPanel.Controls.Add(Note("New password (at least 8 characters):"));
        _recoveryPanel.Controls.Add(_newPassword);
        _recoveryPanel.Controls.Add(Note("Confirm new password:"));
        _recoveryPanel.Controls.Add(_confirmPassword);
        UiTheme.StylePrimaryButton(_resetButton);
        _resetButton.Click += ResetButton_Click;
        _recoveryPanel.Controls.Add(_resetButton);
        content.Controls.Add(_recoveryPanel);
        content.Controls.Add(_status);
        Controls.Add(content);
        // Enter triggers sign-in.
        AcceptButton = _signInButton;
        CancelButton = exit;
        foreach (var box in new[] { _username, _password, _resetCode, _newPassword, _confirmPassword })
        {
            UiTheme.StyleTextBox(box);
        }

        _username.Text = userName ?? string.Empty;
        // When a username is already filled in, focus starts in the password box.
        ActiveControl = string.IsNullOrWhiteSpace(userName) ? _username : _password;
    }

    private async void SignInButton_Click(object? sender, EventArgs e)
    {
        // Disabled while the request is pending, so Enter or a second click does not start another
        // sign-in.
        _signInButton.Enabled = false;
        try
        {
            var result = await _session.SignInAsync(_username.Text, _password.Text);
            if (result.Success)
            {
                // OK is set only here, after the session service reports success for these
                // credentials.
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // A failed attempt clears the password but keeps the username. A blank message from
            // the service falls back to a generic one.
            _password.Clear();
            ShowStatus(string.IsNullOrWhiteSpace(result.Message) ? "Invalid username or password." : result.Message, false);
        }
        finally
        {
            // The form may have been closed during the await, so the button is touched only if the
            // form is not disposed.
            if (!IsDisposed) _signInButton.Enabled = true;
        }
    }

    private async void SendEmailButton_Click(object? sender, EventArgs e)
    {
        _sendEmailButton.Enabled = false;
        try
        {
            var result = await _recovery.SendRecoveryEmailAsync();
            // On success the service message is followed by the masked address from the result. On
            // failure only the message is shown, in the failure colour.
            ShowStatus(result.Success ? $"{result.Message} The code was sent to {result.MaskedEmail}." : result.Message, result.Success);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            ShowStatus("Could not send the recovery email: " + ex.Message, false);
        }
        finally
        {
            if (!IsDisposed) _sendEmailButton.Enabled = true;
        }
    }

    private async void ResetButton_Click(object? sender, EventArgs e)
    {
        // The two new-password boxes must match exactly, case included, before the service is
        // called. A mismatch returns before any button is disabled.
        if (!_newPassword.Text.Equals(_confirmPassword.Text, StringComparison.Ordinal))
        {
            ShowStatus("The new passwords do not match.", false);
            return;
        }

        _resetButton.Enabled = false;
        try
        {
            // The username comes from the sign-in box above, not from the recovery panel.
            var result = await _recovery.ResetPasswordAsync(_username.Text, _resetCode.Text, _newPassword.Text);
            ShowStatus(result.Message, result.Success);
            if (result.Success)
            {
                // After a successful reset, the code and all password fields are cleared and the
                // panel is hidden. The username stays, so the user can sign in with the new
                // password at once.
                _resetCode.Clear();
                _newPassword.Clear();
                _confirmPassword.Clear();
                _password.Clear();
                _recoveryPanel.Visible = false;
                _password.Focus();
            }
        }
        finally
        {
            if (!IsDisposed) _resetButton.Enabled = true;
        }
    }

    private void ShowStatus(string text, bool success)
    {
        _status.ForeColor = success ? UiTheme.Success : UiTheme.Danger;
        _status.Text = text;
    }

    private static Label Header(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = UiTheme.HeaderFont,
        ForeColor = UiTheme.Text,
        Padding = new Padding(0, 8, 0, 4)
    };

    /// <summary>
    /// Wraps at 420 pixels wide, with no limit on height.
    /// </summary>
    private static Label Note(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(420, 0),
        ForeColor = UiTheme.MutedText,
        Padding = new Padding(0, 6, 0, 2)
    };
}
