/*
 * Data types for the server setup flow: a step with an identifier and title, the options chosen
 * for a new server, and a mutable state object. The state holds the server being built together
 * with its options, the completed steps, any warnings, the step that failed, the last error and an
 * update time.
 */
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed record ServerSetupStep(string Id, string Title);

public sealed class ServerSetupOptions
{
    public string GameId { get; set; } = "";
    public string Name { get; set; } = "";
    public string InstallPath { get; set; } = "";
    /// <summary>
    /// Port keys are compared without case, like the server's own port dictionary.
    /// </summary>
    public Dictionary<string, int> Ports { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public int MaxPlayers { get; set; } = 10;
    public string Password { get; set; } = "";

    public bool InstallFiles { get; set; } = true;
    public bool OpenFirewall { get; set; }
    public bool EnableUpnp { get; set; }
    public bool ApplyResourceLimits { get; set; }
    /// <summary>
    /// Both limits default to 0, and ApplyResourceLimits defaults to off.
    /// </summary>
    public long MemoryLimitMb { get; set; }
    public int CpuLimitPercent { get; set; }
    public bool EnableDiscordAlerts { get; set; }
    public bool CreateSchedule { get; set; } = true;
    public bool AutoStart { get; set; }
    /// <summary>
    /// Kept as text in hours-and-minutes form; this file does not parse it.
    /// </summary>
    public string RestartTime { get; set; } = "04:00";
    public bool StartWhenDone { get; set; } = true;
}

public sealed class ServerSetupState
{
    public ServerInstance Server { get; set; } = new();
    public ServerSetupOptions Options { get; set; } = new();
    public List<string> CompletedSteps { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    /// <summary>
    /// Both stay null until a step fails.
    /// </summary>
    public string? FailedStep { get; set; }
    public string? LastError { get; set; }
    public DateTimeOffset UpdatedUtc { get; set; } = DateTimeOffset.UtcNow;
}
