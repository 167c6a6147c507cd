/*
 * Loads the Discord alert settings from the host's alert service into checkboxes, two webhook
 * boxes and a player threshold spinner, and writes them back when the user saves. Both Save and
 * "Save + Send test" go through TrySave. TrySave checks the webhook input, copies every control
 * value onto the settings object, saves it and then calls InvalidateSettings on the Discord event
 * service. The test then re-reads the saved settings, sends through the Discord event service and
 * lists one line per webhook result. A validation error shows a warning box and stops both the
 * close and the test.
 */
namespace ValnoVik.Forms;

using ValnoVik.Models;
using ValnoVik.Services;

/// <summary>
/// Configuration window for the outbound Discord event alerts.
/// The test button saves the settings and sends a test message to every configured webhook.
/// </summary>
public sealed class DiscordEventAlertsForm : ElsatiaForm
{
    /// <summary>
    /// Provides Alerts, which reads and saves the settings, and DiscordEvents, which is invalidated
    /// after a save and sends the test.
    /// </summary>
    private readonly AppHost _host;
    private readonly CheckBox _enabled;
    private readonly TextBox _primary;
    private readonly TextBox _extra;
    private readonly CheckBox _crash;
    private readonly CheckBox _unexpected;
    private readonly CheckBox _restart;
    private readonly CheckBox _taskRun;
    private readonly CheckBox _taskFail;
    private readonly CheckBox _update;
    private readonly CheckBox _startStop;
    private readonly CheckBox _wipe;
    private readonly CheckBox _players;
    private readonly NumericUpDown _threshold;
    private readonly Label _result;

    public DiscordEventAlertsForm(AppHost host)
    {
        _host = host;
        Text = "Discord Event Alerts";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(660, 760);
        // Pins the minimum size to the starting 660x760, so the window can be enlarged but not
        // shrunk below it.
        MinimumSize = Size;

        // A top-down flow with wrapping off gives a single column, and AutoScroll adds a scrollbar
        // when the controls are taller than the window.
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(16),
            BackColor = UiTheme.Background
        };

        panel.Controls.Add(Header("Discord event alerts"));
        panel.Controls.Add(Note("Rich embeds for server events. Runs in this window, or in the background agent when the window is closed."));
        _enabled = new CheckBox { Text = "Send Discord event alerts", AutoSize = true };
        panel.Controls.Add(_enabled);

        panel.Controls.Add(Header("Webhooks"));
        panel.Controls.Add(Note("Primary webhook (shared with the Alerts window):"));
        // Masks the primary webhook URL on screen.
        _primary = new TextBox { Width = 460, UseSystemPasswordChar = true };
        panel.Controls.Add(_primary);
        panel.Controls.Add(Note("Additional webhooks, one per line:"));
        _extra = new TextBox { Width = 460, Height = 90, Multiline = true, ScrollBars = ScrollBars.Vertical, WordWrap = false };
        panel.Controls.Add(_extra);
        panel.Controls.Add(Note("Webhook URLs are stored encrypted with Windows DPAPI (this Windows account only)."));

        panel.Controls.Add(Header("Send an alert when"));
        _crash = new CheckBox { Text = "Server crashed", AutoSize = true };
        _unexpected = new CheckBox { Text = "Server stopped unexpectedly (clean exit nobody asked for)", AutoSize = true };
        _restart = new CheckBox { Text = "Server restarted (manual, scheduled or crash recovery)", AutoSize = true };
        _taskRun = new CheckBox { Text = "Scheduled task / task chain ran", AutoSize = true };
        _taskFail = new CheckBox { Text = "Scheduled task / task chain failed", AutoSize = true };
        _update = new CheckBox { Text = "Server or Workshop update applied", AutoSize = true };
        _startStop = new CheckBox { Text = "Server started / stopped normally", AutoSize = true };
        _wipe = new CheckBox { Text = "Map wipe started / completed / failed (Rust Game Tools)", AutoSize = true };
        panel.Controls.AddRange(new Control[] { _crash, _unexpected, _restart, _taskRun, _taskFail, _update, _startStop, _wipe });
        var playersRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        _players = new CheckBox { Text = "Player count reaches", AutoSize = true };
        // This range matches the Math.Clamp in the constructor, because assigning a Value outside
        // Minimum..Maximum to a NumericUpDown throws.
        _threshold = new NumericUpDown { Minimum = 1, Maximum = 1000, Width = 80 };
        playersRow.Controls.Add(_players);
        playersRow.Controls.Add(_threshold);
        playersRow.Controls.Add(new Label
        {
            Text = "players (checked every 2 min, alerts once per rise)",
            AutoSize = true,
            ForeColor = UiTheme.MutedText,
            Padding = new Padding(4, 6, 0, 0)
        });
        panel.Controls.Add(playersRow);
        panel.Controls.Add(Note("Sends are rate limited per webhook, retried with backoff, and repeat alerts for the same server/event are suppressed for 60 seconds."));

        var save = new Button { Text = "Save", Width = 110, Height = 32 };
        var test = new Button { Text = "Save + Send test", Width = 150, Height = 32 };
        var close = new Button { Text = "Close", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(save);
        UiTheme.StyleSecondaryButton(test);
        UiTheme.StyleSecondaryButton(close);
        // The window closes with OK only after a successful save; on failure TrySave has already
        // shown the error and the window stays open.
        save.Click += (_, _) =>
        {
            if (TrySave())
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        };
        // Any save or send error is handled inside SendTestAsync, so this handler only awaits it.
        test.Click += async (_, _) => await SendTestAsync(test);
        var actions = new FlowLayoutPanel { AutoSize = true };
        actions.Controls.AddRange(new Control[] { save, test, close });
        panel.Controls.Add(actions);

        // A zero maximum height with a 560 px width lets a long multi-line result wrap and grow
        // downward.
        _result = new Label { AutoSize = true, MaximumSize = new Size(560, 0) };
        panel.Controls.Add(_result);
        Controls.Add(panel);
        // Escape triggers the Close button, whose DialogResult is Cancel.
        CancelButton = close;

        UiTheme.StyleTextBox(_primary);
        UiTheme.StyleTextBox(_extra);
        var alerts = host.Alerts.GetSettings();
        _enabled.Checked = alerts.DiscordEventAlertsEnabled;
        _primary.Text = alerts.DiscordWebhookUrl;
        // A null list of additional webhooks shows as an empty box.
        _extra.Text = string.Join(Environment.NewLine, alerts.DiscordAdditionalWebhookUrls ?? new List<string>());
        _crash.Checked = alerts.DiscordNotifyCrash;
        _unexpected.Checked = alerts.DiscordNotifyUnexpectedStop;
        _restart.Checked = alerts.DiscordNotifyRestart;
        _taskRun.Checked = alerts.DiscordNotifyScheduledTaskRun;
        _taskFail.Checked = alerts.DiscordNotifyScheduledTaskFail;
        _update.Checked = alerts.DiscordNotifyUpdateApplied;
        _startStop.Checked = alerts.DiscordNotifyStartStop;
        _wipe.Checked = alerts.DiscordNotifyWipe;
        _players.Checked = alerts.DiscordNotifyPlayerThreshold;
        // Clamps out-of-range stored values so the spinner assignment cannot throw, for example 0
        // becomes 1 and 5000 becomes 1000.
        _threshold.Value = Math.Clamp(alerts.DiscordPlayerThreshold, 1, 1000);
    }

    private bool TrySave()
    {
        try
        {
            // Starts from the settings the service returns, so properties this form does not edit
            // keep their current values when saved.
            var alerts = _host.Alerts.GetSettings();
            // Splitting on both CR and LF with empty entries removed turns "a\r\nb\r\n" into
            // ["a","b"], so blank lines never count as webhooks.
            var extra = AlertNotificationService.NormalizeWebhookList(
                _extra.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
            var primary = _primary.Text.Trim();
            // A blank primary webhook is allowed; only a non-empty one must pass the Discord URL
            // check.
            if (primary.Length > 0 && !AlertNotificationService.IsValidDiscordWebhookUrl(primary))
            {
                throw new InvalidOperationException("The primary webhook URL is not a valid Discord webhook (https://discord.com/api/webhooks/...).");
            }
            // Turning alerts on needs at least one webhook, either primary or additional; turning
            // them off with none is accepted.
            if (_enabled.Checked && primary.Length == 0 && extra.Count == 0)
            {
                throw new InvalidOperationException("Add at least one Discord webhook URL, or turn Discord event alerts off.");
            }

            // Values are copied only after both checks pass, so nothing is saved when validation
            // throws.
            alerts.DiscordWebhookUrl = primary;
            alerts.DiscordAdditionalWebhookUrls = extra;
            alerts.DiscordEventAlertsEnabled = _enabled.Checked;
            alerts.DiscordNotifyCrash = _crash.Checked;
            alerts.DiscordNotifyUnexpectedStop = _unexpected.Checked;
            alerts.DiscordNotifyRestart = _restart.Checked;
            alerts.DiscordNotifyScheduledTaskRun = _taskRun.Checked;
            alerts.DiscordNotifyScheduledTaskFail = _taskFail.Checked;
            alerts.DiscordNotifyUpdateApplied = _update.Checked;
            alerts.DiscordNotifyStartStop = _startStop.Checked;
            alerts.DiscordNotifyWipe = _wipe.Checked;
            alerts.DiscordNotifyPlayerThreshold = _players.Checked;
            alerts.DiscordPlayerThreshold = (int)_threshold.Value;
            // A separate Discord flag that this form does not show is turned off when the primary
            // webhook is blank; this code never turns it on.
            if (alerts.DiscordEnabled && primary.Length == 0)
            {
                alerts.DiscordEnabled = false;
            }

            _host.Alerts.SaveSettings(alerts);
            // Called only after SaveSettings succeeds, so the Discord event service is notified
            // only about settings that have been written.
            _host.DiscordEvents.InvalidateSettings();
            return true;
        }
        catch (Exception ex)
        {
            // Shows both validation messages and any save error as a warning, then reports failure
            // to the caller.
            MessageBox.Show(this, ex.Message, "Discord Event Alerts", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    private async Task SendTestAsync(Button test)
    {
        // The test always saves first, and nothing is sent if the save fails.
        if (!TrySave())
        {
            return;
        }

        // Disabling the button stops overlapping tests; the finally block turns it back on even
        // when the send throws.
        test.Enabled = false;
        _result.ForeColor = UiTheme.MutedText;
        _result.Text = "Sending test...";
        try
        {
            // Uses settings read fresh from the service after the save, not the control values,
            // and passes no cancellation token.
            var results = await _host.DiscordEvents.SendTestAsync(_host.Alerts.GetSettings(), default);
            // An empty result list means no webhook could be used, which is reported as a warning.
            if (results.Count == 0)
            {
                _result.ForeColor = UiTheme.Warning;
                _result.Text = "No valid Discord webhook URLs are configured.";
            }
            else
            {
                // Green only when every webhook succeeded; for example two OK and one FAILED shows
                // a warning colour with three lines, each holding the masked URL and its detail.
                _result.ForeColor = results.All(r => r.Success) ? UiTheme.Success : UiTheme.Warning;
                _result.Text = string.Join(Environment.NewLine, results.Select(r => $"{(r.Success ? "OK" : "FAILED")}  {r.MaskedUrl}  {r.Detail}"));
            }
        }
        catch (Exception ex)
        {
            _result.ForeColor = UiTheme.Danger;
            _result.Text = "Test failed: " + ex.Message;
        }
        finally
        {
            test.Enabled = true;
        }
    }

    /// <summary>
    /// Section heading with extra space above it to separate groups.
    /// </summary>
    private static Label Header(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = UiTheme.HeaderFont,
        ForeColor = UiTheme.Text,
        Padding = new Padding(0, 10, 0, 4)
    };

    /// <summary>
    /// Muted help text that wraps at 580 px to fit the panel.
    /// </summary>
    private static Label Note(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MaximumSize = new Size(580, 0),
        ForeColor = UiTheme.MutedText,
        Padding = new Padding(0, 2, 0, 2)
    };
}
