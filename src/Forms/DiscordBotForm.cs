/*
 * Edits the Discord bot settings in a dialog. The constructor builds a scrolling top-down layout
 * and then fills every control from the stored settings, including one grid row per known command
 * and one per repository server. Save calls TrySave, which checks and parses every field into a
 * new settings object, passes it to the bot service and logs an event; any exception becomes a
 * warning box and the dialog stays open. A stored token is never put back into the textbox: a
 * placeholder stands in for it, and CurrentToken chooses between the stored secret and newly typed
 * text.
 */
using ValnoVik.Models;
using ValnoVik.Services;

namespace ValnoVik.Forms;

public sealed class DiscordBotForm : ObliForm
{
    /// <summary>
    /// Shown in the token box when a token is already stored; the form compares the box text with
    /// this value to tell whether the user replaced the token.
    /// </summary>
    private const string TokenPlaceholder = "••••••••••••••••";
    private readonly AppHost _host;
    /// <summary>
    /// True while the token box holds exactly the placeholder. The constructor sets it when a
    /// stored token exists, and it is recomputed on every text change.
    /// </summary>
    private bool _tokenUnchanged;

    private readonly CheckBox _enabled = new() { Text = "Run the Discord bot", AutoSize = true };
    private readonly TextBox _token = new() { Width = 460, UseSystemPasswordChar = true };
    private readonly TextBox _guild = new() { Width = 240 };
    private readonly TextBox _viewRoles = new() { Width = 460 };
    private readonly TextBox _controlRoles = new() { Width = 460 };
    private readonly CheckBox _modsCommand = new()
    {
        Text = "Register /mods [server] (view roles; lists installed mods/plugins)",
        AutoSize = true
    };
    private readonly CheckBox _kickBan = new() { Text = "Also register /kick and /ban (control roles only)", AutoSize = true };
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(580, 0) };
    private readonly Label _result = new() { AutoSize = true, MaximumSize = new Size(580, 0) };
    /// <summary>
    /// The range 0 to 120 matches the clamp used when loading, because assigning a Value outside
    /// Minimum..Maximum would throw.
    /// </summary>
    private readonly NumericUpDown _rateLimit = new() { Minimum = 0, Maximum = 120, Width = 80 };
    private readonly TextBox _auditChannel = new() { Width = 240 };
    private readonly CheckBox _cleanupGuilds = new() { Text = "Remove this bot's commands from any other Discord server it is in", AutoSize = true };
    /// <summary>
    /// Both grids have a read-only label column and an editable role ID column. Each row's Tag
    /// holds the key that ReadGrid writes back.
    /// </summary>
    private readonly DataGridView _commandRoles = RoleGrid("Command");
    private readonly DataGridView _serverRoles = RoleGrid("Server");

    public DiscordBotForm(AppHost host)
    {
        _host = host;
        Text = "Discord Bot";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(700, 860);
        // The minimum equals the starting size, so the window can grow but not shrink.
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

        content.Controls.Add(Header("Discord bot"));
        content.Controls.Add(Note("Slash commands: /status /players /start /stop /restart /backup /say. The bot runs in whichever Obli process holds automation (this window or the background agent), so it only ever connects once."));
        content.Controls.Add(_enabled);
        content.Controls.Add(Header("Connection"));
        content.Controls.Add(Note("Bot token (Discord Developer Portal → your app → Bot → Reset Token). Stored encrypted with Windows DPAPI:"));
        content.Controls.Add(_token);
        content.Controls.Add(Note("Guild (Discord server) ID — enable Developer Mode, right-click the server → Copy Server ID:"));
        content.Controls.Add(_guild);
        content.Controls.Add(Note("Invite the bot with the 'bot' and 'applications.commands' scopes. No privileged intents are needed."));
        content.Controls.Add(Header("Permissions"));
        content.Controls.Add(Note("View role IDs (/status, /players), comma separated. Leave empty to allow everyone in the guild:"));
        content.Controls.Add(_viewRoles);
        content.Controls.Add(Note("Control role IDs (/start /stop /restart /backup /say /kick /ban), comma separated. Discord administrators are always allowed:"));
        content.Controls.Add(_controlRoles);
        content.Controls.Add(_kickBan);
        content.Controls.Add(_modsCommand);
        content.Controls.Add(Note("Stop and restart ask for a confirmation button (60 s, invoker only). Every command is written to the Events log as \"Discord Bot\"."));

        content.Controls.Add(Header("Granular permissions (1.19)"));
        content.Controls.Add(Note("Per-command roles: when a command has role IDs here, ONLY those roles (and administrators) can run it, replacing the view/control role above. Leave blank to use the tier."));
        content.Controls.Add(_commandRoles);
        content.Controls.Add(Note("Per-server roles: when a server has role IDs here, only those roles (and administrators) can see it in /status, autocomplete or control it. Leave blank for no restriction."));
        content.Controls.Add(_serverRoles);
        content.Controls.Add(Note("Rate limit (commands per user per minute, 0 = unlimited; administrators are exempt):"));
        content.Controls.Add(_rateLimit);
        content.Controls.Add(Note("Audit channel ID (optional): every command, allowed or denied, is posted there. Must be a text channel in the guild above."));
        content.Controls.Add(_auditChannel);
        content.Controls.Add(Note("Guild pinning: the bot ignores commands from every server except the guild ID above."));
        content.Controls.Add(_cleanupGuilds);


        var save = new Button { Text = "Save", Width = 110, Height = 32 };
        var test = new Button { Text = "Test connection", Width = 150, Height = 32 };
        var close = new Button { Text = "Close", Width = 110, Height = 32, DialogResult = DialogResult.Cancel };
        UiTheme.StylePrimaryButton(save);
        UiTheme.StyleSecondaryButton(test);
        UiTheme.StyleSecondaryButton(close);
        // The dialog closes with OK only when TrySave succeeds; on failure TrySave has already
        // shown the message, and the user's input stays in place.
        save.Click += (_, _) =>
        {
            if (TrySave())
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        };
        // The async lambda has no caller to observe exceptions, which is why TestAsync catches its
        // own.
        test.Click += async (_, _) => await TestAsync(test);
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange([save, test, close]);
        content.Controls.Add(buttons);
        content.Controls.Add(_result);
        content.Controls.Add(_status);
        Controls.Add(content);
        // Close carries DialogResult.Cancel and is the CancelButton, so Escape also closes without
        // saving.
        CancelButton = close;
        UiTheme.StyleTextBox(_token);
        UiTheme.StyleTextBox(_guild);
        UiTheme.StyleTextBox(_viewRoles);
        UiTheme.StyleTextBox(_controlRoles);
        UiTheme.StyleTextBox(_auditChannel);

        var loaded = host.DiscordBot.LoadSettings();
        _enabled.Checked = loaded.Enabled;
        _guild.Text = loaded.GuildId;
        _viewRoles.Text = string.Join(", ", loaded.ViewRoleIds);
        _controlRoles.Text = string.Join(", ", loaded.ControlRoleIds);
        _kickBan.Checked = loaded.AllowKickBan;
        _modsCommand.Checked = loaded.AllowModsCommand;
        // A stored value of 500, for example, shows as 120, and saving then persists 120.
        _rateLimit.Value = Math.Clamp(loaded.RateLimitPerMinute, 0, 120);
        _auditChannel.Text = loaded.AuditChannelId;
        _cleanupGuilds.Checked = loaded.RemoveCommandsFromOtherGuilds;
        // Rows come from the policy's command list, not from stored keys. Stored entries for names
        // outside that list have no row, so the next save drops them.
        foreach (var command in DiscordPermissionPolicy.AllCommands)
        {
            // FirstOrDefault over key/value pairs returns a default pair with a null Value when no
            // key matches ignoring case, so ?? [] leaves the cell empty.
            var existing = loaded.CommandRoleIds.FirstOrDefault(kv => kv.Key.Equals(command, StringComparison.OrdinalIgnoreCase)).Value ?? [];
            var row = _commandRoles.Rows.Add("/" + command, string.Join(", ", existing));
            // The visible cell carries a leading slash, so the Tag keeps the bare command name
            // used as the saved key.
            _commandRoles.Rows[row].Tag = command;
        }

        // Rows are sorted by name ignoring case, but each row is keyed by server Id in its Tag.
        // Entries for servers no longer in the repository get no row and vanish on the next save.
        foreach (var server in host.Repository.Servers.ToList().OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            var existing = loaded.ServerRoleIds.FirstOrDefault(kv => kv.Key.Equals(server.Id, StringComparison.OrdinalIgnoreCase)).Value ?? [];
            var row = _serverRoles.Rows.Add(server.Name, string.Join(", ", existing));
            _serverRoles.Rows[row].Tag = server.Id;
        }

        // When a token exists, only the placeholder is shown and the token itself stays out of the
        // UI.
        if (DiscordBotService.HasToken(loaded))
        {
            _token.Text = TokenPlaceholder;
            _tokenUnchanged = true;
        }
        // Typing anything clears the flag, and restoring the exact placeholder sets it again,
        // which means the stored token is reused.
        _token.TextChanged += (_, _) => _tokenUnchanged = _token.Text == TokenPlaceholder;
        _status.ForeColor = UiTheme.MutedText;
        // StatusText is read only when this process holds automation; otherwise fixed text points
        // to the Events log.
        _status.Text = "Bot status: " + (_host.AutomationActive
            ? _host.DiscordBot.StatusText
            : "managed by the background agent (see Events log)");
    }

    /// <summary>
    /// Returns the token to save or test. While unchanged, it reloads the settings and unprotects
    /// the stored token; a failed unprotect gives an empty string, which TrySave treats as no token
    /// and rejects if the bot is enabled.
    /// </summary>
    private string CurrentToken()
    {
        if (_tokenUnchanged)
            return SecretProtectionService.TryUnprotectFromStorage(_host.DiscordBot.LoadSettings().ProtectedToken, out var existing)
                ? existing ?? string.Empty : string.Empty;
        return _token.Text.Trim();
    }

    /// <summary>
    /// Splits on commas, semicolons, spaces and line breaks, so "1, 2;3" yields three IDs. A part
    /// that is not a ulong aborts the whole save with a message naming the label and the bad text.
    /// Duplicates go while first-seen order is kept, and empty input gives an empty list.
    /// </summary>
    private static List<string> ParseRoles(string text, string label)
    {
        var roles = new List<string>();
        foreach (var part in text.Split([',', ';', ' ', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (!ulong.TryParse(part, out _)) throw new InvalidOperationException($"{label}: \"{part}\" is not a numeric role ID.");
            roles.Add(part);
        }
        return roles.Distinct().ToList();
    }

    private static DataGridView RoleGrid(string firstColumn)
    {
        var grid = new DataGridView
        {
            Width = 600,
            Height = 170,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            SelectionMode = DataGridViewSelectionMode.CellSelect
        };
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = firstColumn, ReadOnly = true, FillWeight = 35 });
        grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Role IDs (comma separated)", FillWeight = 65 });
        return grid;
    }

    /// <summary>
    /// EndEdit commits a cell still being edited, so a value the user has not confirmed is still
    /// read. Rows without a string Tag are skipped, and only rows with at least one ID are stored,
    /// so a blank row means no override. Error labels read, for example, "/status roles".
    /// </summary>
    private static Dictionary<string, List<string>> ReadGrid(DataGridView grid, string label)
    {
        grid.EndEdit();
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.Tag is not string key) continue;
            var ids = ParseRoles(row.Cells[1].Value?.ToString() ?? string.Empty, $"{row.Cells[0].Value} {label}");
            if (ids.Count > 0) result[key] = ids;
        }
        return result;
    }


    /// <summary>
    /// Empty text is allowed and returned as empty; otherwise the trimmed text must parse as ulong,
    /// and the text, not the number, is returned.
    /// </summary>
    private static string ParseOptionalId(string text, string label)
    {
        var value = text.Trim();
        return value.Length == 0 || ulong.TryParse(value, out _)
            ? value
            : throw new InvalidOperationException(label + " must be numeric.");
    }

    /// <summary>
    /// Every check and parse runs before SaveSettings, so any exception leaves the stored settings
    /// untouched. A disabled bot may be saved without a token or guild, but a guild that is entered
    /// must still be numeric.
    /// </summary>
    private bool TrySave()
    {
        try
        {
            var token = CurrentToken();
            var guild = _guild.Text.Trim();
            if (guild.Length > 0 && !ulong.TryParse(guild, out _)) throw new InvalidOperationException("Guild ID must be numeric.");
            if (_enabled.Checked && (token.Length == 0 || guild.Length == 0)) throw new InvalidOperationException("Enter a bot token and guild ID, or turn the bot off.");

            // An empty token is stored as an empty string rather than protected. A kept token is
            // unprotected and protected again on each save.
            var settings = new DiscordBotSettings
            {
                Enabled = _enabled.Checked,
                ProtectedToken = token.Length == 0 ? string.Empty : SecretProtectionService.ProtectForStorage(token),
                GuildId = guild,
                ViewRoleIds = ParseRoles(_viewRoles.Text, "View roles"),
                ControlRoleIds = ParseRoles(_controlRoles.Text, "Control roles"),
                AllowKickBan = _kickBan.Checked,
                AllowModsCommand = _modsCommand.Checked,
                RateLimitPerMinute = (int)_rateLimit.Value,
                AuditChannelId = ParseOptionalId(_auditChannel.Text, "Audit channel ID"),
                RemoveCommandsFromOtherGuilds = _cleanupGuilds.Checked,
                CommandRoleIds = ReadGrid(_commandRoles, "roles"),
                ServerRoleIds = ReadGrid(_serverRoles, "roles"),
            };
            _host.DiscordBot.SaveSettings(settings);
            // The event text records only whether the bot is enabled.
            _host.Events.Add("system", "Discord Bot", settings.Enabled ? "Discord bot settings saved (enabled)." : "Discord bot settings saved (disabled).");
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Discord Bot", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// The button stays disabled for the whole test so runs cannot overlap, and finally re-enables
    /// it on every path.
    /// </summary>
    private async Task TestAsync(Button test)
    {
        test.Enabled = false;
        _result.ForeColor = UiTheme.MutedText;
        _result.Text = "Testing...";
        try
        {
            var info = await Task.Run(() => DiscordBotService.TestConnectionAsync(CurrentToken(), _guild.Text.Trim()));
            // A reply starting with "OK" shows in the success colour and any other reply as a
            // warning; a thrown exception shows in the danger colour with its innermost message.
            _result.ForeColor = info.StartsWith("OK", StringComparison.Ordinal) ? UiTheme.Success : UiTheme.Warning;
            _result.Text = info;
        }
        catch (Exception ex)
        {
            _result.ForeColor = UiTheme.Danger;
            _result.Text = "Test failed: " + ex.GetBaseException().Message;
        }
        finally
        {
            test.Enabled = true;
            // The status line is refreshed after each test with the same rule the constructor
            // uses.
            _status.Text = "Bot status: " + (_host.AutomationActive
                ? _host.DiscordBot.StatusText
                : "managed by the background agent (see Events log)");
        }
    }

    private static Label Header(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = UiTheme.HeaderFont,
        ForeColor = UiTheme.Text,
        Padding = new Padding(0, 10, 0, 4)
    };

    /// <summary>
    /// A zero maximum height lets notes wrap at 580 pixels and grow downward as far as their text
    /// needs.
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
