/*
 * Edits the local API settings without touching the live settings until a save passes validation.
 * Loading copies the host's settings into the controls. BuildCandidate turns the controls back
 * into a fresh, normalized settings object. SaveAsync checks that object with the API's start
 * rules, copies it field by field onto the host's settings, persists them and restarts the API.
 * Certificate creation works from the same candidate but only fills the thumbprint and HTTPS box,
 * leaving the save to the user; two derived displays, the certificate status and the HTTP.sys
 * command, are recomputed from the controls.
 */
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// Local API settings: on/off, the exact bind address and port, the token, CORS origins, the file
/// manager routes and HTTPS. Saving checks the candidate with the same rules the API starts under,
/// stores the settings and restarts the API on them.
/// </summary>
public sealed class RemoteApiSettingsForm : ObliForm
{
    private readonly AppHost _host;
    private readonly CheckBox _enabled = new() { Name = "enabled", Text = "Run the local API", AutoSize = true };
    private readonly TextBox _bindAddress = new() { Name = "bindAddress", Width = 240 };
    /// <summary>
    /// The range matches TCP port numbers and bounds every port that can be saved from this form.
    /// </summary>
    private readonly NumericUpDown _port = new() { Name = "port", Minimum = 1, Maximum = 65535, Width = 100 };
    private readonly TextBox _token = new() { Name = "token", Width = 460, UseSystemPasswordChar = true };
    private readonly CheckBox _showToken = new() { Name = "showToken", Text = "Show token", AutoSize = true };
    private readonly CheckBox _allowInsecureLan = new() { Name = "allowInsecureLan", Text = "Allow plain HTTP on a LAN address (token and traffic readable on the network)", AutoSize = true };
    private readonly CheckBox _corsEnabled = new() { Name = "corsEnabled", Text = "Allow browser pages from these origins (CORS)", AutoSize = true };
    private readonly TextBox _origins = new() { Name = "origins", Width = 460, Height = 60, Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly CheckBox _fileManager = new() { Name = "fileManager", Text = "Allow the file manager routes (/api/servers/{id}/files)", AutoSize = true };
    private readonly CheckBox _useTls = new() { Name = "useTls", Text = "Serve HTTPS with this certificate", AutoSize = true };
    private readonly TextBox _thumbprint = new() { Name = "thumbprint", Width = 460 };
    private readonly Label _certificateStatus = new() { Name = "certificateStatus", AutoSize = true, MaximumSize = new Size(580, 0), ForeColor = UiTheme.MutedText };
    private readonly TextBox _httpSysCommands = new() { Name = "httpSysCommands", Width = 580, Height = 44, Multiline = true, ReadOnly = true };
    private readonly Label _status = new() { Name = "status", AutoSize = true, MaximumSize = new Size(580, 0) };
    private readonly Button _save = new() { Name = "save", Text = "Save and restart API", Width = 170, Height = 32 };
    private readonly Button _createCertificate = new() { Name = "createCertificate", Text = "Create HTTPS certificate…", Width = 200, Height = 32 };

    public RemoteApiSettingsForm(AppHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        Text = "Local API";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(660, 820);
        MinimumSize = new Size(620, 500);

        var content = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(16),
            BackColor = UiTheme.Background
        };

        var newToken = new Button { Text = "New token", Width = 110, Height = 28 };
        var copyToken = new Button { Text = "Copy", Width = 80, Height = 28 };
        UiTheme.StyleSecondaryButton(newToken);
        UiTheme.StyleSecondaryButton(copyToken);
        // A new token only replaces the box text; nothing is stored, and clients keep using the
        // old token until Save.
        newToken.Click += (_, _) =>
        {
            _token.Text = AppSettings.CreateSecureToken();
            ShowStatus("A new token is ready; clients need it once you save.", UiTheme.Warning);
        };
        copyToken.Click += (_, _) =>
        {
            // Blank boxes are not copied, and the copied value is trimmed to match what
            // BuildCandidate stores.
            if (!string.IsNullOrWhiteSpace(_token.Text)) Clipboard.SetText(_token.Text.Trim());
        };
        // Masking is the inverse of the check box: ticking it shows the token in clear.
        _showToken.CheckedChanged += (_, _) => _token.UseSystemPasswordChar = !_showToken.Checked;

        content.Controls.Add(Header("Local API"));
        content.Controls.Add(Note("Lets the web dashboard, scripts and other ValnoVik computers (Fleet Center) read and control this computer's servers. Every request needs the token below (Authorization: Bearer … or X-Elsatia-Token)."));
        content.Controls.Add(_enabled);
        content.Controls.Add(Header("Address"));
        content.Controls.Add(Note("Bind address: 127.0.0.1 for this computer only, or one private LAN address of this computer. Every-interface and public addresses are refused."));
        content.Controls.Add(Row(_bindAddress, Note("Port:"), _port));
        content.Controls.Add(_allowInsecureLan);
        content.Controls.Add(Header("Token"));
        content.Controls.Add(_token);
        content.Controls.Add(Row(newToken, copyToken, _showToken));
        content.Controls.Add(Header("Browser access"));
        content.Controls.Add(_corsEnabled);
        content.Controls.Add(Note("Origins, one per line or comma separated, for example https://dashboard.example:8443:"));
        content.Controls.Add(_origins);
        content.Controls.Add(_fileManager);
        content.Controls.Add(Header("HTTPS"));
        content.Controls.Add(_useTls);
        content.Controls.Add(Note("Certificate thumbprint (local machine personal store):"));
        content.Controls.Add(_thumbprint);
        content.Controls.Add(_certificateStatus);
        content.Controls.Add(Note("Creating a certificate asks for administrator approval and runs the Windows set-up script (PowerShell, HTTP.sys binding)."));
        content.Controls.Add(_createCertificate);
        content.Controls.Add(Note("HTTP.sys set-up command for an elevated PowerShell window (Windows only):"));
        content.Controls.Add(_httpSysCommands);

        var close = new Button { Text = "Close", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(_save);
        UiTheme.StyleSecondaryButton(_createCertificate);
        UiTheme.StyleSecondaryButton(close);
        // Both actions run through UiSafe.RunAsync with a fixed tag naming the action.
        _save.Click += async (_, _) => await UiSafe.RunAsync(this, SaveAsync, "RemoteApiSettingsForm.Save");
        _createCertificate.Click += async (_, _) => await UiSafe.RunAsync(this, CreateCertificateAsync, "RemoteApiSettingsForm.CreateCertificate");
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange([_save, close]);
        content.Controls.Add(buttons);
        content.Controls.Add(_status);
        Controls.Add(content);
        CancelButton = close;

        foreach (var box in new[] { _bindAddress, _token, _origins, _thumbprint, _httpSysCommands })
            UiTheme.StyleTextBox(box);
        // The command line depends on address, port and HTTPS, so each of these refreshes it. The
        // certificate status is refreshed only when the thumbprint box loses focus, and on load.
        _bindAddress.TextChanged += (_, _) => UpdateDerivedText();
        _port.ValueChanged += (_, _) => UpdateDerivedText();
        _useTls.CheckedChanged += (_, _) => UpdateDerivedText();
        _thumbprint.Leave += (_, _) => UpdateCertificateStatus();

        // Loading comes after all handlers are attached, so filling the controls already fires the
        // derived-text handlers. LoadSettings also refreshes both derived displays itself at the
        // end.
        LoadSettings();
    }

    private void LoadSettings()
    {
        var settings = _host.Settings;
        _enabled.Checked = settings.ApiEnabled;
        _bindAddress.Text = settings.ApiBindAddress;
        // Clamped because NumericUpDown throws for a value outside its range; a stored port of 0,
        // for example, loads as 1.
        _port.Value = Math.Clamp(settings.ApiPort, 1, 65535);
        _token.Text = settings.ApiToken;
        _allowInsecureLan.Checked = settings.ApiAllowInsecureLan;
        _corsEnabled.Checked = settings.ApiCorsEnabled;
        // Stored origins are comma separated but are shown one per line. SafeOrigins falls back to
        // a plain split when they fail to parse.
        _origins.Text = string.Join(Environment.NewLine, SafeOrigins(settings.ApiAllowedOrigins));
        _fileManager.Checked = settings.ApiFileManagerEnabled;
        _useTls.Checked = settings.ApiUseTls;
        _thumbprint.Text = settings.ApiCertificateThumbprint;
        UpdateDerivedText();
        UpdateCertificateStatus();
        // A token that could not be decrypted takes priority over the running state in the status
        // line.
        if (settings.ApiTokenDecryptionFailed)
            ShowStatus("The saved token could not be decrypted for this Windows user; enter or create a new one.", UiTheme.Warning);
        else
            ShowStatus(_host.Api.IsRunning ? "Running on " + LocalApiSecurityService.BuildBaseUrl(settings) : "The local API is not running.", UiTheme.MutedText);
    }

    /// <summary>
    /// The form's values on a fresh settings object, so a refused candidate never touches the
    /// live settings.
    /// </summary>
    private AppSettings BuildCandidate()
    {
        // Origins may mix lines and commas. For example, "a" CR LF "b, c" splits on CR, LF and
        // comma into "a", "b" and " c", which are then trimmed and rejoined as "a,b,c". The form
        // has no control for the request body limit, so it is carried over from the live settings.
        var candidate = new AppSettings
        {
            ApiEnabled = _enabled.Checked,
            ApiBindAddress = _bindAddress.Text.Trim(),
            ApiPort = decimal.ToInt32(_port.Value),
            ApiToken = _token.Text.Trim(),
            ApiAllowInsecureLan = _allowInsecureLan.Checked,
            ApiCorsEnabled = _corsEnabled.Checked,
            ApiAllowedOrigins = string.Join(",", _origins.Text.Split(['\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries).Select(o => o.Trim()).Where(o => o.Length > 0)),
            ApiFileManagerEnabled = _fileManager.Checked,
            ApiUseTls = _useTls.Checked,
            ApiCertificateThumbprint = LocalApiSecurityService.NormalizeThumbprint(_thumbprint.Text),
            ApiMaxRequestBodyBytes = _host.Settings.ApiMaxRequestBodyBytes
        };
        // Normalize runs before any check, so validation sees the values as they would be stored.
        candidate.Normalize();
        return candidate;
    }

    private async Task SaveAsync()
    {
        var candidate = BuildCandidate();
        // NormalizeThumbprint yields an empty string for text it cannot use. An empty result from
        // non-blank text, with HTTPS on, is therefore reported as a malformed thumbprint before
        // any other check runs.
        if (candidate.ApiUseTls && candidate.ApiCertificateThumbprint.Length == 0 && _thumbprint.Text.Trim().Length > 0)
        {
            ShowStatus("The certificate thumbprint must be 40 hexadecimal digits.", UiTheme.Danger);
            return;
        }

        // Start rules are applied only when the API is to run; a disabled candidate is saved as
        // entered. A refusal arrives as InvalidOperationException, whose message is shown, and
        // nothing is saved.
        if (candidate.ApiEnabled)
        {
            try
            {
                LocalApiSecurityService.ValidateForStart(candidate);
            }
            catch (InvalidOperationException refused)
            {
                ShowStatus(refused.Message, UiTheme.Danger);
                return;
            }
        }

        var settings = _host.Settings;
        settings.ApiEnabled = candidate.ApiEnabled;
        settings.ApiBindAddress = candidate.ApiBindAddress;
        settings.ApiPort = candidate.ApiPort;
        // The token and its decryption-failed flag change together, and only when the token text
        // actually differs. Saving other options over an unreadable token therefore keeps the
        // warning.
        if (!string.Equals(settings.ApiToken, candidate.ApiToken, StringComparison.Ordinal))
        {
            settings.ApiToken = candidate.ApiToken;
            settings.ApiTokenDecryptionFailed = false;
        }

        settings.ApiAllowInsecureLan = candidate.ApiAllowInsecureLan;
        settings.ApiCorsEnabled = candidate.ApiCorsEnabled;
        settings.ApiAllowedOrigins = candidate.ApiAllowedOrigins;
        settings.ApiFileManagerEnabled = candidate.ApiFileManagerEnabled;
        settings.ApiUseTls = candidate.ApiUseTls;
        settings.ApiCertificateThumbprint = candidate.ApiCertificateThumbprint;

        // Save stays disabled through both the write and the restart. It is re-enabled only if the
        // form still exists once they finish.
        _save.Enabled = false;
        try
        {
            // Settings are written before the restart, so a failed start still leaves them saved,
            // as the failure message says.
            await _host.SaveAsync();
            await _host.RestartApiAsync();
            // After saving, the box shows the token as the live settings now hold it.
            _token.Text = settings.ApiToken;
            ShowStatus(settings.ApiEnabled
                ? "Saved. The local API is running on " + LocalApiSecurityService.BuildBaseUrl(settings) + "."
                : "Saved. The local API is off.", UiTheme.Success);
        }
        catch (Exception startFailed) when (startFailed is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter and propagates to the caller. Any other
            // failure from saving or restarting lands here.
            ShowStatus("Saved, but the API did not start: " + startFailed.Message, UiTheme.Danger);
        }
        finally
        {
            if (!IsDisposed) _save.Enabled = true;
        }
    }

    private async Task CreateCertificateAsync()
    {
        // The certificate is set up from the unsaved form values, such as bind address and port,
        // rather than from the live settings.
        var candidate = BuildCandidate();
        _createCertificate.Enabled = false;
        try
        {
            ShowStatus("Waiting for the elevated HTTPS set-up…", UiTheme.MutedText);
            var result = await LocalApiCertificateService.CreateAndBindAsync(candidate);
            // A returned thumbprint fills the box even when the set-up failed, but HTTPS is ticked
            // only on success. Nothing is stored until Save.
            if (!string.IsNullOrWhiteSpace(result.Thumbprint))
            {
                _thumbprint.Text = result.Thumbprint;
                _useTls.Checked = result.Success;
            }

            UpdateCertificateStatus();
            ShowStatus(result.Message + (result.Success ? " Save to serve HTTPS." : string.Empty), result.Success ? UiTheme.Success : UiTheme.Danger);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            // Only invalid-operation, Win32 and I/O failures are reported here; any other
            // exception goes on to UiSafe.RunAsync.
            ShowStatus("HTTPS set-up could not run: " + ex.Message, UiTheme.Danger);
        }
        finally
        {
            if (!IsDisposed) _createCertificate.Enabled = true;
        }
    }

    private void UpdateCertificateStatus()
    {
        // An empty normalized thumbprint means either no text or text that is not a thumbprint,
        // and the raw text tells the two apart.
        string thumbprint = LocalApiSecurityService.NormalizeThumbprint(_thumbprint.Text);
        if (thumbprint.Length == 0)
        {
            _certificateStatus.Text = _thumbprint.Text.Trim().Length == 0 ? "No certificate configured." : "Not a 40-digit thumbprint.";
            return;
        }

        try
        {
            // The certificate is checked against the bind address as parsed. An address that fails
            // parsing throws InvalidOperationException, and its message becomes the status.
            var result = LocalApiSecurityService.ValidateServerCertificate(thumbprint, LocalApiSecurityService.ParseAndValidateBindAddress(_bindAddress.Text).ToString());
            _certificateStatus.Text = result.Message;
            _certificateStatus.ForeColor = result.IsValid ? UiTheme.Success : UiTheme.Warning;
        }
        catch (InvalidOperationException ex)
        {
            _certificateStatus.Text = ex.Message;
            _certificateStatus.ForeColor = UiTheme.Warning;
        }
    }

    private void UpdateDerivedText()
    {
        // Only the fields the listener prefix needs are set, on a throwaway settings object.
        var prefixSettings = new AppSettings
        {
            ApiBindAddress = _bindAddress.Text.Trim(),
            ApiPort = decimal.ToInt32(_port.Value),
            ApiUseTls = _useTls.Checked
        };
        _httpSysCommands.Text = $"netsh http add urlacl url={LocalApiSecurityService.BuildListenerPrefix(prefixSettings)} user=\"{Environment.UserDomainName}\\{Environment.UserName}\"";
    }

    private static IReadOnlyList<string> SafeOrigins(string origins)
    {
        try
        {
            // Stored origins that fail strict parsing are still shown, split on commas and
            // trimmed, so the user can correct them rather than lose them.
            return LocalApiSecurityService.ParseAllowedOrigins(origins);
        }
        catch (InvalidOperationException)
        {
            return origins.Split(',').Select(o => o.Trim()).Where(o => o.Length > 0).ToList();
        }
    }

    private void ShowStatus(string text, Color color)
    {
        _status.Text = text;
        _status.ForeColor = color;
    }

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
        Padding = new Padding(0, 4, 0, 2)
    };

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        row.Controls.AddRange(controls);
        return row;
    }
}
