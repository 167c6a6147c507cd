/*
 * Drives the local Elsatia Remote app through _host.ElsatiaRemote. Every button command and the
 * status refresh go through RunAsync, which runs one command at a time with the buttons locked and
 * turns failures into status text. Each response goes through ShowStatusOf, which redraws the
 * state and details lines and remembers the app version it reports. The release feed is fetched
 * once, when the form is shown. ShowRelease compares that feed with the last reported version, so
 * it runs both after the fetch and after every status; whichever finishes last shows the current
 * comparison.
 */
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

/// <summary>
/// The link to the Elsatia Remote desktop app over its integration pipe: its state, sharing this
/// computer, connecting to another one with its six-digit code, and whether the release feed has
/// a newer build than the one running.
/// </summary>
public sealed class ElsatiaRemoteIntegrationForm : ObliForm
{
    private readonly AppHost _host;
    private readonly Label _state = new() { Name = "state", AutoSize = true, MaximumSize = new Size(560, 0) };
    private readonly Label _details = new() { Name = "details", AutoSize = true, MaximumSize = new Size(560, 0), ForeColor = UiTheme.MutedText };
    private readonly Label _release = new() { Name = "release", AutoSize = true, MaximumSize = new Size(560, 0), ForeColor = UiTheme.MutedText, Text = "Checking for Elsatia Remote releases…" };
    private readonly TextBox _accessCode = new() { Name = "accessCode", Width = 120, MaxLength = 11 };
    private readonly TextBox _targetName = new() { Name = "targetName", Width = 240 };
    private readonly Label _status = new() { Name = "status", AutoSize = true, MaximumSize = new Size(560, 0) };
    private readonly Button _refresh = new() { Name = "refresh", Text = "Refresh", Width = 110, Height = 32 };
    private readonly Button _open = new() { Name = "open", Text = "Open Elsatia Remote", Width = 170, Height = 32 };
    private readonly Button _share = new() { Name = "share", Text = "Share this computer", Width = 170, Height = 32 };
    private readonly Button _connect = new() { Name = "connect", Text = "Connect", Width = 110, Height = 32 };
    private readonly Button _disconnect = new() { Name = "disconnect", Text = "Disconnect", Width = 110, Height = 32 };
    /// <summary>
    /// Empty until a status response reports a version; the release line compares against this
    /// value.
    /// </summary>
    private string _installedVersion = string.Empty;
    /// <summary>
    /// Null until the feed fetch finishes; until then the release label keeps its "Checking" text.
    /// </summary>
    private ElsatiaRemoteFeedInfo? _feed;
    /// <summary>
    /// Set while a command runs, so a second click, or the Shown refresh, is dropped rather than
    /// run alongside it.
    /// </summary>
    private bool _busy;

    public ElsatiaRemoteIntegrationForm(AppHost host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        Text = "Elsatia Remote";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(620, 520);
        MinimumSize = new Size(560, 420);

        var content = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(16),
            BackColor = UiTheme.Background
        };

        content.Controls.Add(Header("Elsatia Remote"));
        content.Controls.Add(Note("Remote desktop to this or another server computer. ValnoVik talks to the Elsatia Remote app running on this computer; it starts the app when needed."));
        content.Controls.Add(_state);
        content.Controls.Add(_details);
        content.Controls.Add(_release);
        content.Controls.Add(Row(_refresh, _open, _share));
        content.Controls.Add(Header("Connect to another computer"));
        content.Controls.Add(Note("Six-digit access code shown by Elsatia Remote on the other computer, and a name for it:"));
        content.Controls.Add(Row(_accessCode, _targetName));
        content.Controls.Add(Row(_connect, _disconnect));
        content.Controls.Add(_status);

        var close = new Button { Text = "Close", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(_open);
        foreach (var button in new[] { _refresh, _share, _connect, _disconnect, close })
            UiTheme.StyleSecondaryButton(button);
        content.Controls.Add(close);
        Controls.Add(content);
        CancelButton = close;
        UiTheme.StyleTextBox(_accessCode);
        UiTheme.StyleTextBox(_targetName);

        // Every click goes through RunAsync with a short name, which becomes part of the error
        // context for unexpected failures.
        _refresh.Click += async (_, _) => await RunAsync(RefreshStatusAsync, "Refresh");
        _open.Click += async (_, _) => await RunAsync(async () => ShowResponse(await _host.ElsatiaRemote.ActivateAsync()), "Open");
        // Sharing describes this computer by machine name and cloud-relay device id. It sends the
        // local API base URL only while the API is enabled, and an empty string otherwise.
        _share.Click += async (_, _) => await RunAsync(async () => ShowResponse(await _host.ElsatiaRemote.StartSharingAsync(new ElsatiaRemoteTargetContext
        {
            TargetName = Environment.MachineName,
            TargetDeviceId = _host.Settings.CloudRelay.DeviceId,
            BaseUrl = _host.Settings.ApiEnabled ? LocalApiSecurityService.BuildBaseUrl(_host.Settings) : string.Empty
        })), "Share");
        // The access code is sent exactly as typed. A blank target name is replaced with "Remote
        // computer"; any other name is trimmed.
        _connect.Click += async (_, _) => await RunAsync(async () => ShowResponse(await _host.ElsatiaRemote.ConnectAsync(_accessCode.Text, new ElsatiaRemoteTargetContext
        {
            TargetName = string.IsNullOrWhiteSpace(_targetName.Text) ? "Remote computer" : _targetName.Text.Trim()
        })), "Connect");
        _disconnect.Click += async (_, _) => await RunAsync(async () => ShowResponse(await _host.ElsatiaRemote.DisconnectAsync()), "Disconnect");
        Shown += async (_, _) =>
        {
            // The status refresh runs before the release check, so the first release line already
            // compares against the installed version.
            await RunAsync(RefreshStatusAsync, "Refresh");
            // The release check is outside RunAsync, so it does not lock the buttons, and it fails
            // without a dialog.
            await UiSafe.RunAsync(this, CheckReleaseAsync, "ElsatiaRemoteIntegrationForm.Release", showDialog: false);
        };
    }

    private async Task RefreshStatusAsync()
    {
        var response = await _host.ElsatiaRemote.GetStatusAsync();
        ShowStatusOf(response);
        _status.Text = response.Message;
        // A failed status query is shown in the warning color; ShowResponse uses the danger color
        // for failed commands.
        _status.ForeColor = response.Success ? UiTheme.Success : UiTheme.Warning;
    }

    private async Task CheckReleaseAsync()
    {
        _feed = await ElsatiaRemoteFeedService.FetchAsync(SharedHttp.Api);
        ShowRelease();
    }

    /// <summary>
    /// Runs one pipe command with the buttons locked. The integration service's own refusals (no
    /// app installed, a bad access code, no answer in time) are shown as they are worded.
    /// </summary>
    private async Task RunAsync(Func<Task> work, string name)
    {
        if (_busy) return;
        _busy = true;
        SetButtons(false);
        try
        {
            await work();
        }
        catch (Exception ex) when (ex is InvalidOperationException or FileNotFoundException or TimeoutException or IOException
                                   or System.ComponentModel.Win32Exception)
        {
            _status.Text = ex.Message;
            _status.ForeColor = UiTheme.Danger;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Wrapping the exception in a faulted task hands it to UiSafe, which reports it like
            // any other UI failure under this form's name.
            await UiSafe.RunAsync(this, () => Task.FromException(ex), "ElsatiaRemoteIntegrationForm." + name);
        }
        finally
        {
            _busy = false;
            // The form may have closed while the command was awaited; touching disposed buttons is
            // avoided.
            if (!IsDisposed) SetButtons(true);
        }
    }

    private void ShowResponse(ElsatiaRemoteCommandResponse response)
    {
        ShowStatusOf(response);
        _status.Text = response.Message;
        _status.ForeColor = response.Success ? UiTheme.Success : UiTheme.Danger;
    }

    /// <summary>
    /// Used by both status refreshes and command responses, so any response that carries a status
    /// refreshes all three info lines.
    /// </summary>
    private void ShowStatusOf(ElsatiaRemoteCommandResponse response)
    {
        // A response without a status is drawn from an empty status object, so the labels are
        // still rewritten rather than left stale.
        var status = response.Status ?? new ElsatiaRemoteIntegrationStatus();
        _installedVersion = status.Version ?? string.Empty;
        // The version is left out when blank, giving "Product: State" instead of "Product Version:
        // State".
        _state.Text = string.IsNullOrWhiteSpace(status.Version)
            ? $"{status.Product}: {status.State}"
            : $"{status.Product} {status.Version}: {status.State}";
        var parts = new List<string>
        {
            status.Sharing ? "Sharing this computer" : "Not sharing",
            status.ViewerConnected ? "viewer connected" : "no viewer connected"
        };
        if (!string.IsNullOrWhiteSpace(status.TargetName)) parts.Add("target: " + status.TargetName);
        if (!string.IsNullOrWhiteSpace(status.ServerName)) parts.Add("server: " + status.ServerName);
        if (status.OneClickApprovalPending) parts.Add("one-click approval pending");
        // Sharing and viewer state always appear first; the optional parts follow, so an idle app
        // shows "Not sharing, no viewer connected.".
        _details.Text = string.Join(", ", parts) + ".";
        ShowRelease();
    }

    private void ShowRelease()
    {
        if (_feed is null) return;
        _release.Text = ElsatiaRemoteFeedService.Describe(_feed, _installedVersion);
        // The warning color is used only when the feed's version is newer than the installed one.
        _release.ForeColor = ElsatiaRemoteFeedService.IsNewer(_feed.Version, _installedVersion) ? UiTheme.Warning : UiTheme.MutedText;
    }

    /// <summary>
    /// The Close button is not in this list, so the form can always be closed while a command runs.
    /// </summary>
    private void SetButtons(bool enabled)
    {
        foreach (var button in new[] { _refresh, _open, _share, _connect, _disconnect })
            button.Enabled = enabled;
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
        MaximumSize = new Size(560, 0),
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
