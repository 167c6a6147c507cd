/*
 * Builds chat-style broadcast commands and sends them to a running server's console through the
 * host's process service. Templates and warning offsets come from per-server settings, with
 * fallbacks to the game profile and built-in defaults. ReplaceTokens fills placeholders such as
 * {Message} and {TimeRemaining}. SendRestartWarningsAsync times each warning against a single
 * start time, sending the largest fitting offset first and each later one when the remaining time
 * reaches it.
 */
using ValnoVik.Models;

namespace ValnoVik.Services;

/// <summary>
/// Handles game-console/RCON broadcast commands and restart countdown warnings.
///
/// This is intentionally SERVER-level. It does not replace backups, schedulers,
/// update checks, or process lifecycle logic.
/// </summary>
public sealed class ServerBroadcastWarningService
{
    /// <summary>
    /// These setting keys are shared with SaveSettingsAsync. The getters treat whitespace values as
    /// unset, so saving an empty field brings back the fallback.
    /// </summary>
    public const string CommandTemplateKey = "Broadcast.CommandTemplate";
    public const string MessageTemplateKey = "Broadcast.MessageTemplate";
    public const string WarningOffsetsKey = "Broadcast.WarningOffsetsSeconds";

    private readonly AppHost _host;

    public ServerBroadcastWarningService(AppHost host)
    {
        _host = host;
    }

    /// <summary>
    /// Precedence is the server setting first, then the profile's BroadcastCommandTemplate, then a
    /// default chosen from the game id.
    /// </summary>
    public string GetCommandTemplate(ServerInstance server)
    {
        if (server.Settings.TryGetValue(CommandTemplateKey, out var value) &&
            !string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        var metadataCommand = _host.Profiles.Get(server.GameId)?.BroadcastCommandTemplate;
        if (!string.IsNullOrWhiteSpace(metadataCommand))
        {
            return metadataCommand.Trim();
        }

        return GetDefaultCommandTemplate(server.GameId);
    }

    public string GetMessageTemplate(ServerInstance server)
    {
        if (server.Settings.TryGetValue(MessageTemplateKey, out var value) &&
            !string.IsNullOrWhiteSpace(value))
        {
            return value.Trim();
        }

        return "Server restarting in {TimeRemaining}.";
    }

    /// <summary>
    /// Example: "300, 60, abc, 60, -5" becomes [300, 60], because unparsable entries map to -1 and
    /// are dropped along with other non-positive values and duplicates. A non-blank value made only
    /// of invalid entries yields an empty list, not the defaults.
    /// </summary>
    public IReadOnlyList<int> GetWarningOffsetsSeconds(ServerInstance server)
    {
        if (!server.Settings.TryGetValue(WarningOffsetsKey, out var raw) ||
            string.IsNullOrWhiteSpace(raw))
        {
            return new List<int> { 900, 600, 300, 60 };
        }

        return raw
            .SplitTrimmed(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(value => int.TryParse(value, out var parsed) ? parsed : -1)
            .Where(seconds => seconds > 0)
            .Distinct()
            .OrderByDescending(seconds => seconds)
            .ToList();
    }

    public async Task SaveSettingsAsync(
        ServerInstance server,
        string commandTemplate,
        string messageTemplate,
        string warningOffsetsSeconds)
    {
        server.Settings[CommandTemplateKey] = commandTemplate.Trim();
        server.Settings[MessageTemplateKey] = messageTemplate.Trim();
        server.Settings[WarningOffsetsKey] = warningOffsetsSeconds.Trim();

        _host.Repository.UpsertServer(server);
        await _host.SaveAsync();
    }

    public async Task SendBroadcastNowAsync(
        ServerInstance server,
        string message,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(message))
        {
            throw new InvalidOperationException("Broadcast message is empty.");
        }

        // Because {Message} is replaced first, tokens typed into the message are expanded too.
        // With zero seconds passed, {TimeRemaining} becomes "0 seconds" and {Minutes} becomes 1.
        var command = BuildCommand(server, message, 0, 0);

        log?.Invoke("Sending broadcast command:");
        log?.Invoke(command);
        await _host.Processes.SendCommandAsync(server.Id, command);
    }

    public async Task SendRestartWarningsAsync(
        ServerInstance server,
        int restartInSeconds,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        if (restartInSeconds <= 0)
        {
            throw new InvalidOperationException("Restart warning duration must be greater than zero seconds.");
        }

        // Offsets longer than the restart window are dropped. Example with the defaults and 600
        // seconds: 600, 300 and 60 remain.
        var offsets = GetWarningOffsetsSeconds(server)
            .Where(seconds => seconds <= restartInSeconds)
            .OrderByDescending(seconds => seconds)
            .ToList();

        if (offsets.Count == 0)
        {
            log?.Invoke("No warning offsets are within the restart window.");
            return;
        }

        // Every target time is measured from this single start, so time spent sending one warning
        // does not push back the next. For 600 seconds, the 600 warning goes out at once, the 300
        // warning after about 300 seconds and the 60 warning after about 540. The method returns
        // after the last warning and performs no restart itself.
        var startedUtc = DateTimeOffset.UtcNow;

        foreach (var secondsRemaining in offsets)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var elapsedSeconds = restartInSeconds - secondsRemaining;
            var targetUtc = startedUtc.AddSeconds(elapsedSeconds);
            var delay = targetUtc - DateTimeOffset.UtcNow;

            if (delay > TimeSpan.Zero)
            {
                log?.Invoke($"Waiting until {FormatTimeRemaining(secondsRemaining)} warning...");
                await Task.Delay(delay, cancellationToken);
            }

            var message = BuildMessage(server, secondsRemaining, restartInSeconds);
            var command = BuildCommand(server, message, secondsRemaining, restartInSeconds);

            log?.Invoke($"Broadcast: {message}");
            log?.Invoke($"Command: {command}");
            await _host.Processes.SendCommandAsync(server.Id, command);
        }
    }

    private string BuildMessage(
        ServerInstance server,
        int secondsRemaining,
        int totalSeconds)
    {
        var template = GetMessageTemplate(server);
        // The message template gets an empty {Message}, and BuildCommand then inserts the built
        // text into the command template.
        return ReplaceTokens(template, server, message: "", secondsRemaining, totalSeconds);
    }

    private string BuildCommand(
        ServerInstance server,
        string message,
        int secondsRemaining,
        int totalSeconds)
    {
        var template = GetCommandTemplate(server);
        return ReplaceTokens(template, server, message, secondsRemaining, totalSeconds);
    }

    /// <summary>
    /// Replacements ignore case and run in this order, so text inserted for {Message} is itself
    /// scanned for the later tokens. {Minutes} rounds down with a floor of 1, so 30 seconds gives 1
    /// and 150 gives 2.
    /// </summary>
    private static string ReplaceTokens(
        string value,
        ServerInstance server,
        string message,
        int secondsRemaining,
        int totalSeconds)
    {
        return value
            .Replace("{Message}", message, StringComparison.OrdinalIgnoreCase)
            .Replace("{ServerName}", server.Name, StringComparison.OrdinalIgnoreCase)
            .Replace("{GameId}", server.GameId, StringComparison.OrdinalIgnoreCase)
            .Replace("{Seconds}", secondsRemaining.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{Minutes}", Math.Max(1, secondsRemaining / 60).ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{TimeRemaining}", FormatTimeRemaining(secondsRemaining), StringComparison.OrdinalIgnoreCase)
            .Replace("{TotalSeconds}", totalSeconds.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{TotalMinutes}", Math.Max(1, totalSeconds / 60).ToString(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only whole minutes are shown from 60 seconds up, so 90 gives "1 minute" and 45 gives "45
    /// seconds".
    /// </summary>
    private static string FormatTimeRemaining(int seconds)
    {
        if (seconds >= 60)
        {
            var minutes = seconds / 60;
            return minutes == 1 ? "1 minute" : $"{minutes} minutes";
        }

        return seconds == 1 ? "1 second" : $"{seconds} seconds";
    }

    /// <summary>
    /// Substrings of the lowercased id are matched in this order, so an id that matches the first
    /// check wins over the later ones. Unknown ids get "say {Message}".
    /// </summary>
    private static string GetDefaultCommandTemplate(string gameId)
    {
        var normalized = gameId.Trim().ToLowerInvariant();

        if (normalized.Contains("asa") || normalized.Contains("ark"))
        {
            return "ServerChat \"{Message}\"";
        }

        if (normalized.Contains("minecraft"))
        {
            return "say {Message}";
        }

        if (normalized.Contains("satisfactory"))
        {
            return "server.Broadcast {Message}";
        }

        if (normalized.Contains("conan"))
        {
            return "broadcast {Message}";
        }

        return "say {Message}";
    }
}
