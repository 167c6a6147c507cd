/*
 * Gathers a server's status, process state, paths and lists of issues, files, log lines and
 * suggested fixes. ToText renders them as a plain-text report with a titled, underlined heading
 * for each section.
 */
namespace ValnoVik.Models;

public sealed class CrashDiagnosticReport
{
    public string ServerId { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string GameId { get; set; } = string.Empty;
    public string GameName { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;
    public string Health { get; set; } = string.Empty;

    /// <summary>
    /// Set when the object is created, so a report built early and filled in later shows the
    /// earlier time.
    /// </summary>
    public DateTimeOffset GeneratedUtc { get; set; } = DateTimeOffset.UtcNow;
    public bool ProcessRunning { get; set; }
    public bool OperationBusy { get; set; }
    public string CurrentOperation { get; set; } = string.Empty;

    public string InstallPath { get; set; } = string.Empty;
    public bool InstallPathExists { get; set; }

    public string ExecutablePath { get; set; } = string.Empty;
    public bool ExecutableExists { get; set; }

    /// <summary>
    /// Each list entry is printed as one report line exactly as stored, with no numbering or
    /// bullets.
    /// </summary>
    public List<string> HealthReasons { get; set; } = new();
    public List<string> PortIssues { get; set; } = new();
    public List<string> BackupIssues { get; set; } = new();
    public List<string> ConfigFiles { get; set; } = new();
    public List<string> LogFiles { get; set; } = new();
    public List<string> LastLogLines { get; set; } = new();
    public List<string> SuggestedFixes { get; set; } = new();

    /// <summary>
    /// Builds the report top to bottom. A fixed header and the Process and Paths sections come from
    /// scalar fields, then seven list sections follow in a set order, separated by blank lines.
    /// </summary>
    public string ToText()
    {
        // GeneratedUtc is printed without conversion, so the time is UTC only when its offset is
        // zero, as with the default. Booleans print as True or False, and an empty operation
        // prints None.
        var lines = new List<string>
        {
            "Elsatia-ServerManager Crash Diagnostics Report",
            "================================================",
            $"Generated UTC: {GeneratedUtc:yyyy-MM-dd HH:mm:ss}",
            "Server: " + ServerName,
            "Server ID: " + ServerId,
            $"Game: {GameName} ({GameId})",
            "Status: " + Status,
            "Health: " + Health,
            "",
            "Process",
            "-------",
            $"Process Running: {ProcessRunning}",
            $"Operation Busy: {OperationBusy}",
            "Current Operation: " + (string.IsNullOrWhiteSpace(CurrentOperation) ? "None" : CurrentOperation),
            "",
            "Paths",
            "-----",
            "Install Path: " + InstallPath,
            $"Install Path Exists: {InstallPathExists}",
            "Executable Path: " + ExecutablePath,
            $"Executable Exists: {ExecutableExists}",
            "",
            "Health Reasons",
            "--------------"
        };

        // Each list section prints a single placeholder line when empty instead of leaving its
        // heading bare, and every section below repeats this.
        lines.AddRange(HealthReasons.Count == 0 ? new[] { "No health issues detected." } : HealthReasons);

        lines.Add("");
        lines.Add("Port Issues");
        lines.Add("-----------");
        lines.AddRange(PortIssues.Count == 0 ? new[] { "No port issues detected." } : PortIssues);

        lines.Add("");
        lines.Add("Backup Issues");
        lines.Add("-------------");
        lines.AddRange(BackupIssues.Count == 0 ? new[] { "No backup issues detected." } : BackupIssues);

        lines.Add("");
        lines.Add("Config Files");
        lines.Add("------------");
        lines.AddRange(ConfigFiles.Count == 0 ? new[] { "No config files found or configured." } : ConfigFiles);

        lines.Add("");
        lines.Add("Log Files");
        lines.Add("---------");
        lines.AddRange(LogFiles.Count == 0 ? new[] { "No log files found." } : LogFiles);

        lines.Add("");
        lines.Add("Last Log Lines");
        lines.Add("--------------");
        lines.AddRange(LastLogLines.Count == 0 ? new[] { "No log lines available." } : LastLogLines);

        lines.Add("");
        lines.Add("Suggested Fixes");
        lines.Add("---------------");
        lines.AddRange(SuggestedFixes.Count == 0 ? new[] { "No suggested fixes." } : SuggestedFixes);

        // Lines are joined with the platform newline and no trailing newline after the last line.
        return string.Join(Environment.NewLine, lines);
    }
}
