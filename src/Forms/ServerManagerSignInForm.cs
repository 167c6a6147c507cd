/*
 * Both sign-in buttons pass a deferred account call to SignInAsync, which runs it and, for a PC
 * not yet authorized, activates the licence with the returned access token, registers the PC with
 * the cloud relay and saves the settings. The code button only asks the account service to email a
 * code and never closes the form. While any of these calls runs, SetBusy disables all three action
 * buttons, so two requests cannot overlap. The form ends with OK only after every required step
 * has succeeded. A failure leaves it open and names the step that failed.
 */
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// Signs in to the Elsatia account, by a code emailed to the account or by an access key. Unless
/// this PC is already authorized, the licence is then activated for it and the PC registered.
/// Any refusal is shown here and the form stays open; closing it without OK ends the start.
/// </summary>
public sealed class ServerManagerSignInForm : ElsatiaForm
{
    /// <summary>
    /// Passed with the access token to ActivateWithAccountAsync; it matches the "two computers" in
    /// the intro note.
    /// </summary>
    private const int RequestedDeviceLimit = 2;
    private readonly AppHost _host;
    /// <summary>
    /// Decides whether SignInAsync runs licence activation and PC registration, and which intro
    /// note is shown.
    /// </summary>
    private readonly bool _deviceAuthorized;
    private readonly TextBox _email = new() { Name = "email", Width = 400 };
    private readonly TextBox _code = new() { Name = "code", Width = 200 };
    private readonly TextBox _accessKey = new() { Width = 400, UseSystemPasswordChar = true };
    private readonly Button _sendCodeButton = new() { Name = "sendCode", Text = "Email Me a Code", Width = 150, Height = 32 };
    private readonly Button _verifyButton = new() { Name = "verify", Text = "Sign In", Width = 110, Height = 32 };
    private readonly Button _accessKeyButton = new() { Text = "Sign In with Access Key", Width = 190, Height = 32 };
    /// <summary>
    /// A maximum height of 0 sets no height limit, so long messages wrap at 460 pixels and the
    /// label grows downward.
    /// </summary>
    private readonly Label _status = new() { Name = "status", AutoSize = true, MaximumSize = new Size(460, 0) };

    public ServerManagerSignInForm(AppHost host, bool deviceAuthorized)
    {
        _host = host;
        _deviceAuthorized = deviceAuthorized;
        Text = "Sign in to ValnoVik";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(500, 560);

        var content = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(16),
            BackColor = UiTheme.Background
        };
        content.Controls.Add(Header("Elsatia account"));
        content.Controls.Add(Note(deviceAuthorized
            ? "Sign in to the account that holds the ValnoVik licence of this PC."
            : "Sign in to the account that holds your ValnoVik licence. This PC is then activated and registered as one of the licence's two computers."));
        content.Controls.Add(Note("Account email:"));
        content.Controls.Add(_email);
        content.Controls.Add(_sendCodeButton);
        content.Controls.Add(Note("Sign-in code from the email:"));
        content.Controls.Add(_code);
        content.Controls.Add(_verifyButton);
        content.Controls.Add(Header("Access key"));
        content.Controls.Add(Note("Instead of a code, an account with an access key can sign in with the email above and that key:"));
        content.Controls.Add(_accessKey);
        content.Controls.Add(_accessKeyButton);

        // Its DialogResult closes the modal form with Cancel; as the CancelButton set below, Esc
        // does the same.
        var cancel = new Button { Text = "Cancel", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
        UiTheme.StyleSecondaryButton(_sendCodeButton);
        UiTheme.StylePrimaryButton(_verifyButton);
        UiTheme.StyleSecondaryButton(_accessKeyButton);
        UiTheme.StyleSecondaryButton(cancel);
        _sendCodeButton.Click += SendCodeButton_Click;
        // The lambda reads the email and code boxes only when SignInAsync invokes it, so it uses
        // the text present at click time inside the busy state and error handling; the returned
        // task is discarded because SignInAsync catches the errors itself.
        _verifyButton.Click += (_, _) => _ = SignInAsync(() => _host.AccountAuth.VerifyLoginCodeAsync(_email.Text, _code.Text));
        _accessKeyButton.Click += (_, _) => _ = SignInAsync(() => _host.AccountAuth.LoginWithAccessKeyAsync(_email.Text, _accessKey.Text));
        var buttons = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(0, 12, 0, 0) };
        buttons.Controls.Add(cancel);
        content.Controls.Add(buttons);
        content.Controls.Add(_status);
        Controls.Add(content);
        CancelButton = cancel;
        foreach (var box in new[] { _email, _code, _accessKey })
        {
            UiTheme.StyleTextBox(box);
        }

        // The last used account email is prefilled, so often only the code or the key needs
        // typing.
        _email.Text = host.Settings.ElsatiaAccount.CustomerEmail;
    }

    /// <summary>
    /// This is an async void event handler, so every awaited failure is caught here and shown
    /// rather than left to reach the message loop.
    /// </summary>
    private async void SendCodeButton_Click(object? sender, EventArgs e)
    {
        SetBusy(true);
        try
        {
            await _host.AccountAuth.RequestLoginCodeAsync(_email.Text);
            // The message shows the trimmed address, while the request above receives the box's
            // text as typed.
            ShowStatus($"A sign-in code was sent to {_email.Text.Trim()}. Enter it below.", UiTheme.Success);
            _code.Focus();
        }
        catch (Exception ex)
        {
            ShowStatus(ex.Message, UiTheme.Danger);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async Task SignInAsync(Func<Task<Models.ElsatiaAccountLoginResponse>> signIn)
    {
        SetBusy(true);
        // Updated before each stage so the catch can name the stage that failed; for example, an
        // exception from RegisterDeviceAsync shows "PC registration failed: ..." and is logged
        // under "PC registration".
        var step = "Sign-in";
        try
        {
            ShowStatus("Signing in...", UiTheme.MutedText);
            var login = await signIn();
            // Logged as soon as the account call returns, so a later activation failure still
            // leaves a record of the sign-in.
            _host.Events.Add("security", "Elsatia Account Sign-in", $"Signed in to the Elsatia account {login.CustomerEmail}.");
            if (!_deviceAuthorized)
            {
                step = "Licence activation";
                ShowStatus("Activating the licence for this PC...", UiTheme.MutedText);
                // The token from the login just made authorizes the activation.
                await _host.LicenseActivation.ActivateWithAccountAsync(login.AccessToken, RequestedDeviceLimit);
                step = "PC registration";
                ShowStatus("Registering this PC...", UiTheme.MutedText);
                // A new registration replaces any old pairing of this PC.
                _host.Settings.CloudRelay.ClearPairing();
                await _host.CloudRegistration.RegisterDeviceAsync(Environment.MachineName);
                // The relay is enabled and the settings are saved only after both activation and
                // registration have succeeded.
                _host.Settings.CloudRelay.Enabled = true;
                await _host.SaveAsync();
            }

            // OK is set only on the path where every step succeeded; the caller treats any other
            // result as an abandoned start.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            _host.Events.Add("security", step, ex.Message, "Warning");
            ShowStatus($"{step} failed: {ex.Message}", UiTheme.Danger);
        }
        finally
        {
            // This also runs after a successful Close, which is why SetBusy checks IsDisposed
            // first.
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        if (IsDisposed) return;
        UseWaitCursor = busy;
        // The chained assignment sets all three buttons to the same state; Cancel is left enabled.
        _sendCodeButton.Enabled = _verifyButton.Enabled = _accessKeyButton.Enabled = !busy;
    }

    private void ShowStatus(string text, Color color)
    {
        _status.ForeColor = color;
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

    private static Label Note(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(460, 0),
        ForeColor = UiTheme.MutedText,
        Padding = new Padding(0, 6, 0, 2)
    };
}
