using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// The alert channels of alert-settings.json (Discord, generic webhook, Telegram, ntfy, email) and
/// the severity switches, with a test alert sent through every enabled channel.
/// </summary>
public sealed class AlertSettingsForm : ObliForm
{
    private readonly AppHost _host;
    private readonly AlertSettings _settings;

    private readonly CheckBox _enabled = new() { Name = "enabled", Text = "Send alerts", AutoSize = true };
    private readonly CheckBox _info = new() { Name = "sendInfo", Text = "Info", AutoSize = true };
    private readonly CheckBox _success = new() { Name = "sendSuccess", Text = "Success", AutoSize = true };
    private readonly CheckBox _warnings = new() { Name = "sendWarnings", Text = "Warnings", AutoSize = true };
    private readonly CheckBox _critical = new() { Name = "sendCritical", Text = "Critical", AutoSize = true };
    private readonly CheckBox _discord = new() { Name = "discordEnabled", Text = "Discord webhook", AutoSize = true };
    private readonly TextBox _discordUrl = new() { Name = "discordUrl", Width = 520 };
    private readonly CheckBox _discordStatus = new() { Name = "discordStatus", Text = "Post the status of every server to the webhook, every (minutes):", AutoSize = true };
    private readonly NumericUpDown _discordStatusInterval = new() { Name = "discordStatusInterval", Minimum = 5, Maximum = 1440, Width = 80 };
    private readonly CheckBox _webhook = new() { Name = "webhookEnabled", Text = "Generic webhook (the alert is POSTed as JSON)", AutoSize = true };
    private readonly TextBox _webhookUrl = new() { Name = "webhookUrl", Width = 520 };
    private readonly CheckBox _telegram = new() { Name = "telegramEnabled", Text = "Telegram", AutoSize = true };
    private readonly TextBox _telegramToken = new() { Name = "telegramToken", Width = 300, UseSystemPasswordChar = true };
    private readonly TextBox _telegramChat = new() { Name = "telegramChat", Width = 160 };
    private readonly CheckBox _ntfy = new() { Name = "ntfyEnabled", Text = "ntfy", AutoSize = true };
    private readonly TextBox _ntfyServer = new() { Name = "ntfyServer", Width = 260 };
    private readonly TextBox _ntfyTopic = new() { Name = "ntfyTopic", Width = 160 };
    private readonly TextBox _ntfyToken = new() { Name = "ntfyToken", Width = 200, UseSystemPasswordChar = true };
    private readonly CheckBox _email = new() { Name = "emailEnabled", Text = "Email (SMTP)", AutoSize = true };
    private readonly TextBox _smtpHost = new() { Name = "smtpHost", Width = 220 };
    private readonly NumericUpDown _smtpPort = new() { Name = "smtpPort", Minimum = 1, Maximum = 65535, Width = 80 };
    private readonly CheckBox _smtpSsl = new() { Name = "smtpSsl", Text = "SSL/TLS", AutoSize = true };
    private readonly TextBox _smtpUser = new() { Name = "smtpUser", Width = 180 };
    private readonly TextBox _smtpPassword = new() { Name = "smtpPassword", Width = 180, UseSystemPasswordChar = true };
    private readonly TextBox _emailFrom = new() { Name = "emailFrom", Width = 240 };
    private readonly TextBox _emailTo = new() { Name = "emailTo", Width = 240 };
    private readonly Label _status = new() { Name = "status", AutoSize = true, MaximumSize = new Size(640, 0), Padding = new Padding(0, 6, 0, 0) };
    private readonly Button _test = new() { Name = "test", Text = "Save && send test alert", Width = 190, Height = 32 };

    public AlertSettingsForm(AppHost host)
    {
        _host = host;
        _settings = host.Alerts.GetSettings();
        Text = "Alert Settings";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(720, 820);
        MinimumSize = Size;

        var content = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(16), BackColor = UiTheme.Background };
        content.Controls.Add(Header("Alerts"));
        content.Controls.Add(Note("Crashes, failed backups and updates, scheduled tasks, maintenance and resource alerts are sent to every enabled channel below."));
        content.Controls.Add(_enabled);
        content.Controls.Add(Row(Note("Send severities:"), _info, _success, _warnings, _critical));
        content.Controls.Add(Header("Discord"));
        content.Controls.Add(_discord);
        content.Controls.Add(Note("Webhook URL (https://discord.com/api/webhooks/...):"));
        content.Controls.Add(_discordUrl);
        content.Controls.Add(Row(_discordStatus, _discordStatusInterval));
        content.Controls.Add(Header("Generic webhook"));
        content.Controls.Add(_webhook);
        content.Controls.Add(_webhookUrl);
        content.Controls.Add(Header("Telegram"));
        content.Controls.Add(_telegram);
        content.Controls.Add(Row(Note("Bot token"), _telegramToken, Note("Chat ID"), _telegramChat));
        content.Controls.Add(Header("ntfy"));
        content.Controls.Add(_ntfy);
        content.Controls.Add(Row(Note("Server"), _ntfyServer, Note("Topic"), _ntfyTopic));
        content.Controls.Add(Row(Note("Access token (optional)"), _ntfyToken));
        content.Controls.Add(Header("Email"));
        content.Controls.Add(_email);
        content.Controls.Add(Row(Note("SMTP host"), _smtpHost, Note("Port"), _smtpPort, _smtpSsl));
        content.Controls.Add(Row(Note("User"), _smtpUser, Note("Password"), _smtpPassword));
        content.Controls.Add(Row(Note("From"), _emailFrom, Note("To (; separated)"), _emailTo));

        var save = new Button { Name = "save", Text = "Save", Width = 110, Height = 32 };
        var close = new Button { Text = "Close", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(save);
        UiTheme.StyleSecondaryButton(_test);
        UiTheme.StyleSecondaryButton(close);
        save.Click += (_, _) =>
        {
            if (TrySave())
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        };
        _test.Click += async (_, _) => await TestAsync();
        content.Controls.Add(Row(save, _test, close));
        content.Controls.Add(_status);
        Controls.Add(content);
        CancelButton = close;

        foreach (var box in new[] { _discordUrl, _webhookUrl, _telegramToken, _telegramChat, _ntfyServer, _ntfyTopic, _ntfyToken, _smtpHost, _smtpUser, _smtpPassword, _emailFrom, _emailTo })
            UiTheme.StyleTextBox(box);
        LoadSettings();
    }

    private void LoadSettings()
    {
        _enabled.Checked = _settings.Enabled;
        _info.Checked = _settings.SendInfo;
        _success.Checked = _settings.SendSuccess;
        _warnings.Checked = _settings.SendWarnings;
        _critical.Checked = _settings.SendCritical;
        _discord.Checked = _settings.DiscordEnabled;
        _discordUrl.Text = _settings.DiscordWebhookUrl;
        _discordStatus.Checked = _settings.DiscordServerStatusEnabled;
        _discordStatusInterval.Value = Math.Clamp(_settings.DiscordServerStatusIntervalMinutes, 5, 1440);
        _webhook.Checked = _settings.GenericWebhookEnabled;
        _webhookUrl.Text = _settings.GenericWebhookUrl;
        _telegram.Checked = _settings.TelegramEnabled;
        _telegramToken.Text = _settings.TelegramBotToken;
        _telegramChat.Text = _settings.TelegramChatId;
        _ntfy.Checked = _settings.NtfyEnabled;
        _ntfyServer.Text = _settings.NtfyServerUrl;
        _ntfyTopic.Text = _settings.NtfyTopic;
        _ntfyToken.Text = _settings.NtfyAccessToken;
        _email.Checked = _settings.EmailEnabled;
        _smtpHost.Text = _settings.SmtpHost;
        _smtpPort.Value = Math.Clamp(_settings.SmtpPort, 1, 65535);
        _smtpSsl.Checked = _settings.SmtpUseSsl;
        _smtpUser.Text = _settings.SmtpUsername;
        _smtpPassword.Text = _settings.SmtpPassword;
        _emailFrom.Text = _settings.EmailFrom;
        _emailTo.Text = _settings.EmailTo;
    }

    /// <summary>Writes the form into the loaded settings and saves; false with a message when a field is wrong.</summary>
    private bool TrySave()
    {
        var discordUrl = _discordUrl.Text.Trim();
        if (_discord.Checked && !AlertNotificationService.IsValidDiscordWebhookUrl(discordUrl))
            return Fail("Enter a valid Discord webhook URL (https://discord.com/api/webhooks/...).");
        if (_webhook.Checked && !IsHttpUrl(_webhookUrl.Text))
            return Fail("Enter the generic webhook as an http(s) URL.");
        if (_ntfy.Checked && (!IsHttpUrl(_ntfyServer.Text) || string.IsNullOrWhiteSpace(_ntfyTopic.Text)))
            return Fail("ntfy needs an http(s) server URL and a topic.");
        if (_telegram.Checked && (string.IsNullOrWhiteSpace(_telegramToken.Text) || string.IsNullOrWhiteSpace(_telegramChat.Text)))
            return Fail("Telegram needs a bot token and a chat ID.");
        if (_email.Checked && (string.IsNullOrWhiteSpace(_smtpHost.Text) || string.IsNullOrWhiteSpace(_emailFrom.Text) || string.IsNullOrWhiteSpace(_emailTo.Text)))
            return Fail("Email needs an SMTP host, a sender and a recipient.");

        _settings.Enabled = _enabled.Checked;
        _settings.SendInfo = _info.Checked;
        _settings.SendSuccess = _success.Checked;
        _settings.SendWarnings = _warnings.Checked;
        _settings.SendCritical = _critical.Checked;
        _settings.DiscordEnabled = _discord.Checked;
        _settings.DiscordWebhookUrl = discordUrl;
        _settings.DiscordServerStatusEnabled = _discordStatus.Checked;
        _settings.DiscordServerStatusIntervalMinutes = (int)_discordStatusInterval.Value;
        _settings.GenericWebhookEnabled = _webhook.Checked;
        _settings.GenericWebhookUrl = _webhookUrl.Text.Trim();
        _settings.TelegramEnabled = _telegram.Checked;
        _settings.TelegramBotToken = _telegramToken.Text.Trim();
        _settings.TelegramChatId = _telegramChat.Text.Trim();
        _settings.NtfyEnabled = _ntfy.Checked;
        _settings.NtfyServerUrl = _ntfyServer.Text.Trim();
        _settings.NtfyTopic = _ntfyTopic.Text.Trim();
        _settings.NtfyAccessToken = _ntfyToken.Text.Trim();
        _settings.EmailEnabled = _email.Checked;
        _settings.SmtpHost = _smtpHost.Text.Trim();
        _settings.SmtpPort = (int)_smtpPort.Value;
        _settings.SmtpUseSsl = _smtpSsl.Checked;
        _settings.SmtpUsername = _smtpUser.Text.Trim();
        _settings.SmtpPassword = _smtpPassword.Text;
        _settings.EmailFrom = _emailFrom.Text.Trim();
        _settings.EmailTo = _emailTo.Text.Trim();
        try
        {
            _host.Alerts.SaveSettings(_settings);
            return true;
        }
        catch (Exception ex)
        {
            return Fail("Could not save: " + ex.Message);
        }
    }

    private async Task TestAsync()
    {
        if (!TrySave()) return;
        var channels = new List<string>();
        if (_settings.DiscordEnabled) channels.Add("Discord");
        if (_settings.GenericWebhookEnabled) channels.Add("webhook");
        if (_settings.TelegramEnabled) channels.Add("Telegram");
        if (_settings.NtfyEnabled) channels.Add("ntfy");
        if (_settings.EmailEnabled) channels.Add("email");
        // The test goes out at the lowest severity that is switched on, so the filter lets it pass.
        AlertSeverity? severity = _settings.SendInfo ? AlertSeverity.Info
            : _settings.SendSuccess ? AlertSeverity.Success
            : _settings.SendWarnings ? AlertSeverity.Warning
            : _settings.SendCritical ? AlertSeverity.Critical : null;
        if (!_settings.Enabled || channels.Count == 0 || severity is null)
        {
            Fail("Turn on alerts, at least one severity and at least one channel first.");
            return;
        }

        _test.Enabled = false;
        _status.ForeColor = UiTheme.MutedText;
        _status.Text = "Sending a test alert to " + string.Join(", ", channels) + "...";
        try
        {
            var server = new ServerInstance { Id = "alert-test", Name = Environment.MachineName };
            await Task.Run(() => _host.Alerts.SendServerAlertAsync(server, AlertEventType.Generic, severity.Value,
                "Test alert", "This is a test alert from ValnoVik.", "Sent from Alert Settings at " + DateTime.Now.ToString("g")));
            _status.ForeColor = UiTheme.Success;
            _status.Text = "Test alert sent to " + string.Join(", ", channels) + ".";
        }
        catch (Exception ex)
        {
            Fail(ex.GetBaseException().Message);
        }
        finally
        {
            _test.Enabled = true;
        }
    }

    private bool Fail(string message)
    {
        _status.ForeColor = UiTheme.Danger;
        _status.Text = message;
        return false;
    }

    private static bool IsHttpUrl(string text)
        => Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = UiTheme.Background };
        row.Controls.AddRange(controls);
        return row;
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
        MaximumSize = new Size(640, 0),
        ForeColor = UiTheme.MutedText,
        Padding = new Padding(0, 4, 0, 2)
    };
}
