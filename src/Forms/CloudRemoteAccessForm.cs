/*
 * Gathers account sign-in, licence activation, PC registration, pairing and relay control into one
 * window, all working on the settings and services of the AppHost. Every button and the relay
 * check box go through RunAsync. RunAsync allows one action at a time, shows the text the action
 * returns or its exception message, and then calls RefreshStatus. RefreshStatus rebuilds every
 * status line from the settings and the relay, syncs the check box without firing its handler, and
 * enables the removal buttons only when there is something to remove. ShowPairingCode and
 * HidePairingCode keep the pairing code text and its QR image in step.
 */
using QRCoder;
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// The Elsatia account, licence, registered PC and cloud relay in one place: sign in with an
/// emailed code, pair this PC with the mobile app through a pairing code and its QR code, turn the
/// relay on or off, and unpair or deactivate this PC.
/// </summary>
public sealed class CloudRemoteAccessForm : ObliForm
{
    /// <summary>
    /// Source of all settings and services. Every status line is read from it on refresh rather
    /// than from state kept in the form.
    /// </summary>
    private readonly AppHost _host;
    private readonly Label _accountStatus = StatusLabel();
    private readonly Label _licenseStatus = StatusLabel();
    private readonly Label _deviceStatus = StatusLabel();
    private readonly Label _relayStatus = StatusLabel();
    /// <summary>
    /// Shows whether remote management is allowed. Its colour is switched between success and
    /// warning on each refresh.
    /// </summary>
    private readonly Label _gateStatus = StatusLabel();
    private readonly TextBox _email = new() { Width = 320 };
    private readonly TextBox _code = new() { Width = 120 };
    private readonly Button _sendCode = new() { Text = "Send sign-in code", Width = 160, Height = 32 };
    private readonly Button _signIn = new() { Text = "Sign in", Width = 110, Height = 32 };
    private readonly Button _signOut = new() { Text = "Sign out", Width = 110, Height = 32 };
    private readonly Button _pair = new() { Text = "Pair this PC", Width = 140, Height = 32 };
    /// <summary>
    /// The pairing code text and the QR picture below are shown and cleared together. The picture
    /// box stays hidden until a code exists.
    /// </summary>
    private readonly Label _pairingCode = new() { AutoSize = true, Font = UiTheme.TitleFont, ForeColor = UiTheme.Accent };
    private readonly PictureBox _qrCode = new() { Width = 220, Height = 220, SizeMode = PictureBoxSizeMode.Zoom, Visible = false };
    private readonly CheckBox _relayEnabled = new() { Text = "Run the cloud relay (remote commands from the mobile app)", AutoSize = true };
    private readonly Button _unpair = new() { Text = "Unpair this PC", Width = 140, Height = 32 };
    private readonly Button _deactivate = new() { Text = "Deactivate on this PC", Width = 170, Height = 32 };
    /// <summary>
    /// Result line under the buttons. It keeps the last non-blank message, because ShowResult
    /// ignores blank ones.
    /// </summary>
    private readonly Label _result = new() { AutoSize = true, MaximumSize = new Size(580, 0) };
    /// <summary>
    /// Set for the length of one RunAsync call, so a second click during an action is ignored
    /// rather than started alongside it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True only while SetRelayCheckSilently changes the check box, so the CheckedChanged handler
    /// can tell a refresh from a user click.
    /// </summary>
    private bool _settingRelayCheck;

    public CloudRemoteAccessForm(AppHost host)
    {
        // The host is required because the constructor reads settings from it straight away.
        _host = host ?? throw new ArgumentNullException(nameof(host));
        Text = "Cloud Remote Access";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(660, 860);
        // The minimum equals the initial 660 by 860 size, so the window can grow but not shrink.
        MinimumSize = Size;

        var content = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(16),
            BackColor = UiTheme.Background
        };

        content.Controls.Add(Header("Status"));
        content.Controls.AddRange([_accountStatus, _licenseStatus, _deviceStatus, _relayStatus, _gateStatus]);
        content.Controls.Add(Header("Elsatia account"));
        content.Controls.Add(Note("Account email (the one you subscribed with). A six-digit sign-in code is emailed to it:"));
        content.Controls.Add(Row(_email, _sendCode));
        content.Controls.Add(Note("Sign-in code from the email:"));
        content.Controls.Add(Row(_code, _signIn, _signOut));
        content.Controls.Add(Header("Pair with the mobile app"));
        content.Controls.Add(Note("Pairing registers this PC to your licence (one of its two computers) and shows a code that the mobile app enters or scans."));
        content.Controls.Add(_pair);
        content.Controls.Add(_pairingCode);
        content.Controls.Add(_qrCode);
        content.Controls.Add(Header("Cloud relay"));
        content.Controls.Add(_relayEnabled);
        content.Controls.Add(Header("Remove"));
        content.Controls.Add(Note("Unpair removes this PC from your licence. Deactivate also forgets the licence and the account session on this PC."));
        content.Controls.Add(Row(_unpair, _deactivate));
        content.Controls.Add(_result);

        // The Cancel result plus CancelButton lets Escape close the form as well as this button.
        var close = new Button { Text = "Close", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
        content.Controls.Add(close);
        Controls.Add(content);
        CancelButton = close;

        UiTheme.StyleTextBox(_email);
        UiTheme.StyleTextBox(_code);
        UiTheme.StylePrimaryButton(_sendCode);
        UiTheme.StylePrimaryButton(_signIn);
        UiTheme.StyleSecondaryButton(_signOut);
        UiTheme.StylePrimaryButton(_pair);
        UiTheme.StyleDangerButton(_unpair);
        UiTheme.StyleDangerButton(_deactivate);
        UiTheme.StyleSecondaryButton(close);

        // Each handler awaits RunAsync, so the busy guard, the result line and the status refresh
        // apply to every action.
        _sendCode.Click += async (_, _) => await RunAsync(SendCodeAsync);
        _signIn.Click += async (_, _) => await RunAsync(SignInAsync);
        _signOut.Click += async (_, _) => await RunAsync(SignOutAsync);
        _pair.Click += async (_, _) => await RunAsync(PairAsync);
        _relayEnabled.CheckedChanged += async (_, _) =>
        {
            // Skipped while the form itself sets the check box; otherwise every refresh that
            // changed it would run SetRelayAsync and restart the relay.
            if (!_settingRelayCheck) await RunAsync(SetRelayAsync);
        };
        _unpair.Click += async (_, _) => await RunAsync(UnpairAsync);
        _deactivate.Click += async (_, _) => await RunAsync(DeactivateAsync);

        var settings = _host.Settings;
        // Prefers the account email and falls back to the licence email when the account email is
        // blank or missing.
        _email.Text = string.IsNullOrWhiteSpace(settings.ElsatiaAccount.CustomerEmail)
            ? settings.License.CustomerEmail
            : settings.ElsatiaAccount.CustomerEmail;
        // A pairing code kept in the settings is shown again when the form opens. Its expiry is
        // read with the null-forgiving operator, relying on an active code always having one.
        if (settings.CloudRelay.HasActivePairingCode)
        {
            ShowPairingCode(new CloudPairingCodeResponse
            {
                PairingCode = settings.CloudRelay.PairingCode,
                ExpiresUtc = settings.CloudRelay.PairingCodeExpiresUtc!.Value,
                DeviceId = settings.CloudRelay.DeviceId,
                Service = settings.CloudRelay.CloudBaseUrl
            });
        }
        RefreshStatus();
    }

    private async Task<string> SendCodeAsync()
    {
        await _host.AccountAuth.RequestLoginCodeAsync(_email.Text);
        return "A sign-in code was sent to " + _email.Text.Trim() + ".";
    }

    private async Task<string> SignInAsync()
    {
        var login = await _host.AccountAuth.VerifyLoginCodeAsync(_email.Text, _code.Text);
        // Cleared only after verification succeeds; a failed verification throws first and leaves
        // the typed code in place.
        _code.Clear();
        return "Signed in as " + login.CustomerEmail + ".";
    }

    private async Task<string> SignOutAsync()
    {
        await _host.AccountAuth.LogoutAsync();
        return "Signed out.";
    }

    /// <summary>
    /// Activates the licence through the signed-in account and registers this PC where that has
    /// not been done yet, then asks for a pairing code.
    /// </summary>
    private async Task<string> PairAsync()
    {
        var settings = _host.Settings;
        // Activation and registration run only for a PC that is not paired yet; an already paired
        // PC goes straight to a new pairing code.
        if (!settings.CloudRelay.IsPaired)
        {
            // The licence is activated with the account's access token only when it is not active
            // already.
            if (!settings.License.IsActivated)
                await _host.LicenseActivation.ActivateWithAccountAsync(_host.AccountAuth.GetAccessToken(), 2);
            await _host.CloudRegistration.RegisterDeviceAsync(settings.CloudRelay.DeviceName);
        }

        // The pairing code service is disposed when this method returns.
        using var pairingCodes = new CloudPairingCodeService(_host);
        var pairing = await pairingCodes.CreateAsync(string.Empty);
        ShowPairingCode(pairing);
        // The expiry is converted to local time and shown as a short time, e.g. 14:35 under a
        // 24-hour culture.
        return $"Enter or scan this code in the mobile app before {pairing.ExpiresUtc.LocalDateTime:t}.";
    }

    private async Task<string> SetRelayAsync()
    {
        // The setting is written before the restart, and the status text is read after the restart
        // has completed.
        _host.Settings.CloudRelay.Enabled = _relayEnabled.Checked;
        await _host.RestartCloudRelayAsync();
        return "Cloud relay: " + _host.Settings.CloudRelay.LastStatus + ".";
    }

    private async Task<string> UnpairAsync()
    {
        // Answering No returns an empty string, which ShowResult skips, so the previous result
        // stays on screen.
        if (!Confirm("Remove this PC from your licence? The mobile app can no longer reach it."))
            return string.Empty;
        await _host.CloudRegistration.UnregisterDeviceAsync();
        await _host.RestartCloudRelayAsync();
        HidePairingCode();
        return "This PC was unpaired.";
    }

    private async Task<string> DeactivateAsync()
    {
        if (!Confirm("Deactivate ValnoVik on this PC? The licence, the pairing and the account session are removed here."))
            return string.Empty;
        // Same order as UnpairAsync: the local change, then the relay restart, then the pairing
        // code and QR image are cleared.
        await _host.LicenseActivation.DeactivateLocalAsync();
        await _host.RestartCloudRelayAsync();
        HidePairingCode();
        return "ValnoVik was deactivated on this PC.";
    }

    /// <summary>
    /// Runs one action with the controls disabled; its outcome, or the service's refusal, is shown
    /// under the buttons and the status is read again.
    /// </summary>
    private async Task RunAsync(Func<Task<string>> action)
    {
        // A call that arrives while another action runs is dropped, not queued.
        if (_busy) return;
        _busy = true;
        // All inputs are disabled while the action runs; afterwards RefreshStatus narrows Sign
        // out, Unpair and Deactivate again to what the state allows.
        SetControlsEnabled(false);
        UseWaitCursor = true;
        try
        {
            ShowResult(await action(), UiTheme.Success);
        }
        catch (Exception ex)
        {
            // Any exception, including a refusal from a service, ends up as text in the danger
            // colour; nothing is rethrown.
            ShowResult(ex.Message, UiTheme.Danger);
        }
        finally
        {
            UseWaitCursor = false;
            // Cleared before RefreshStatus, because RefreshStatus enables the removal buttons only
            // when the form is not busy.
            _busy = false;
            // The form may have been closed while the action was awaited, so its controls are
            // touched only if it is not disposed.
            if (!IsDisposed)
            {
                SetControlsEnabled(true);
                RefreshStatus();
            }
        }
    }

    private void RefreshStatus()
    {
        var settings = _host.Settings;
        var account = settings.ElsatiaAccount;
        var license = settings.License;
        var relay = settings.CloudRelay;

        // Each line has a positive and a negative form. Detail appends a non-blank reason in
        // parentheses, e.g. a LastError of " timed out " gives "Account: signed out (timed out)".
        _accountStatus.Text = account.HasSession
            ? $"Account: signed in as {account.CustomerEmail}" + (string.IsNullOrWhiteSpace(account.DisplayName) ? "" : $" ({account.DisplayName})")
            : "Account: signed out" + Detail(account.LastError);
        _licenseStatus.Text = license.IsActivated
            ? $"Licence: {license.Plan} for {license.CustomerEmail}, {license.ActiveDevices} of {license.MaximumDevices} computers" + Detail(license.SubscriptionStatus)
            : "Licence: " + license.LastStatus + Detail(license.LastError);
        _deviceStatus.Text = relay.IsPaired
            ? $"This PC: registered as {relay.DeviceName}" + (relay.RegistrationExpiresUtc is { } expires ? $" until {expires.LocalDateTime:g}" : "")
            : "This PC: not registered" + Detail(relay.LastError);
        _relayStatus.Text = "Cloud relay: " + relay.LastStatus + (_host.CloudRelay.IsRunning ? " (running)" : "");
        // The feature gate is evaluated again on every refresh, so its text and colour follow the
        // changes each action makes to the settings.
        var gate = _host.CloudProvisioning.EvaluateCloudFeature();
        _gateStatus.Text = gate.IsAllowed ? "Remote management: " + gate.Status : $"Remote management locked: {gate.Status}. {gate.Reason}";
        _gateStatus.ForeColor = gate.IsAllowed ? UiTheme.Success : UiTheme.Warning;

        // The check box follows the stored relay setting without starting SetRelayAsync.
        SetRelayCheckSilently(relay.Enabled);
        _signOut.Enabled = !_busy && account.HasSession;
        _unpair.Enabled = !_busy && relay.IsPaired;
        // Deactivate stays enabled while any one of a licence, a pairing or an account session is
        // present, since it removes all three.
        _deactivate.Enabled = !_busy && (license.IsActivated || relay.IsPaired || account.HasSession);
    }

    private void SetRelayCheckSilently(bool enabled)
    {
        // An unchanged value raises no CheckedChanged, so the flag is raised only when the value
        // really changes.
        if (_relayEnabled.Checked == enabled) return;
        _settingRelayCheck = true;
        // The finally clears the flag even if a handler throws, so later user clicks are not
        // mistaken for a refresh.
        try { _relayEnabled.Checked = enabled; }
        finally { _settingRelayCheck = false; }
    }

    private void SetControlsEnabled(bool enabled)
    {
        // The Close button is not in this list, so the form can still be closed while an action is
        // running.
        foreach (var control in new Control[] { _email, _code, _sendCode, _signIn, _signOut, _pair, _relayEnabled, _unpair, _deactivate })
            control.Enabled = enabled;
    }

    private void ShowPairingCode(CloudPairingCodeResponse pairing)
    {
        _pairingCode.Text = pairing.PairingCode;
        using var generator = new QRCodeGenerator();
        // The payload comes from the pairing response and is encoded at QR error-correction level
        // Q.
        using var data = generator.CreateQrCode(pairing.BuildQrPayload(), QRCodeGenerator.ECCLevel.Q);
        using var qr = new QRCode(data);
        var previous = _qrCode.Image;
        // Uses six pixels per module, black on white, and keeps the quiet-zone border that
        // scanners need around the symbol.
        _qrCode.Image = qr.GetGraphic(6, Color.Black, Color.White, drawQuietZones: true);
        // The old bitmap is disposed only after the new one is assigned, so the picture box never
        // holds a disposed image.
        previous?.Dispose();
        _qrCode.Visible = true;
    }

    private void HidePairingCode()
    {
        _pairingCode.Text = string.Empty;
        _qrCode.Image?.Dispose();
        _qrCode.Image = null;
        _qrCode.Visible = false;
    }

    private void ShowResult(string message, Color color)
    {
        // Blank messages are ignored, so a declined confirmation leaves the last result unchanged.
        // A disposed form is not touched.
        if (IsDisposed || string.IsNullOrWhiteSpace(message)) return;
        _result.Text = message;
        _result.ForeColor = color;
    }

    private bool Confirm(string question) =>
        MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;

    /// <summary>
    /// Example: null or whitespace gives an empty string, and " denied " gives " (denied)".
    /// </summary>
    private static string Detail(string? text) => string.IsNullOrWhiteSpace(text) ? "" : " (" + text.Trim() + ")";

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        // WrapContents false keeps the row's controls on one line.
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = UiTheme.Background };
        row.Controls.AddRange(controls);
        return row;
    }

    /// <summary>
    /// A maximum of 580 by 0 caps the width so long text wraps, with no limit on height.
    /// </summary>
    private static Label StatusLabel() => new()
    {
        AutoSize = true,
        MaximumSize = new Size(580, 0),
        ForeColor = UiTheme.Text,
        Padding = new Padding(0, 2, 0, 2)
    };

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
        MaximumSize = new Size(580, 0),
        ForeColor = UiTheme.MutedText,
        Padding = new Padding(0, 2, 0, 2)
    };

    protected override void Dispose(bool disposing)
    {
        // The QR bitmap is created by this form, so it is released here together with the form's
        // controls.
        if (disposing) _qrCode.Image?.Dispose();
        base.Dispose(disposing);
    }
}
