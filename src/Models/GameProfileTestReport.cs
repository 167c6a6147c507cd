/*
 * Records one game profile test run, with its steps and captured output, and renders it as a
 * plain-text or JSON report. The overall status is recomputed from the steps on every read, so it
 * appears in the text report but not in the JSON.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValnoVik.Models;

public sealed class GameProfileTestReport
{
    /// <summary>
    /// A new report gets a fresh 32-hex-digit ID and the current UTC time as its start.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string GameId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string InstallProvider { get; set; } = "SteamCmd";
    public int SteamAppId { get; set; }
    public string TestInstallPath { get; set; } = string.Empty;
    public DateTimeOffset StartedUtc { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? CompletedUtc { get; set; }
    public List<GameProfileTestStep> Steps { get; set; } = [];
    public List<string> LogLines { get; set; } = [];
    public string ReportTextPath { get; set; } = string.Empty;
    public string ReportJsonPath { get; set; } = string.Empty;

    /// <summary>
    /// The worst status wins, in the order Failed, Warning, Passed. Steps Passed and Warning give
    /// Warning, while no steps, or only steps with other statuses, give NotRun.
    /// </summary>
    [JsonIgnore]
    public GameProfileTestStatus OverallStatus
    {
        get
        {
            if (Steps.Any(step => step.Status == GameProfileTestStatus.Failed))
            {
                return GameProfileTestStatus.Failed;
            }

            if (Steps.Any(step => step.Status == GameProfileTestStatus.Warning))
            {
                return GameProfileTestStatus.Warning;
            }

            if (Steps.Any(step => step.Status == GameProfileTestStatus.Passed))
            {
                return GameProfileTestStatus.Passed;
            }

            return GameProfileTestStatus.NotRun;
        }
    }

    public string BuildTextReport()
    {
        StringBuilder builder = new();

        builder.AppendLine("ValnoVik - Game Profile Test Report");
        builder.AppendLine(new string('=', 54));
        builder.AppendLine($"Game: {DisplayName}");
        builder.AppendLine($"Game ID: {GameId}");
        builder.AppendLine($"Install provider: {InstallProvider}");
        // The Steam App ID line appears only for the SteamCmd provider, matched
        // case-insensitively.
        if (InstallProvider.Equals("SteamCmd", StringComparison.OrdinalIgnoreCase))
        {
            builder.AppendLine($"Steam App ID: {SteamAppId}");
        }
        builder.AppendLine($"Overall status: {OverallStatus}");
        builder.AppendLine($"Started (UTC): {StartedUtc:O}");
        // A missing completion time prints as an empty value after the label.
        builder.AppendLine($"Completed (UTC): {CompletedUtc:O}");
        builder.AppendLine($"Test install: {TestInstallPath}");
        builder.AppendLine();

        builder.AppendLine("Test results");
        builder.AppendLine(new string('-', 54));

        foreach (GameProfileTestStep step in Steps)
        {
            // Durations print to one decimal place, so 12.34 seconds shows as 12.3s.
            builder.AppendLine(
                $"[{step.Status}] {step.Name} ({step.Duration.TotalSeconds:0.0}s)");

            if (!string.IsNullOrWhiteSpace(step.Details))
            {
                builder.AppendLine(step.Details.Trim());
            }

            builder.AppendLine();
        }

        if (LogLines.Count > 0)
        {
            builder.AppendLine("Captured output");
            builder.AppendLine(new string('-', 54));

            // Only the last 500 captured lines are written, which keeps the report bounded for
            // long runs.
            foreach (string line in LogLines.TakeLast(500))
            {
                builder.AppendLine(line);
            }
        }

        return builder.ToString();
    }

    public string BuildJsonReport()
    {
        // Web defaults give camelCase property names, and the enum converter writes step statuses
        // as names rather than numbers.
        JsonSerializerOptions options = new(JsonSerializerDefaults.Web)
        {
            WriteIndented = true,
            Converters =
            {
                new JsonStringEnumConverter()
            }
        };

        return JsonSerializer.Serialize(this, options);
    }
}
