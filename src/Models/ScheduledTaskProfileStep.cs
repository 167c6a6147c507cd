using System.Text.Json.Serialization;

namespace ValnoVik.Models;

/// <summary>
/// One step of a task profile. Value holds what the step type needs: a command, a message, a
/// number of seconds or a backup scope; it is null when the step needs nothing.
/// </summary>
public sealed class ScheduledTaskProfileStep
{
    public ScheduledTaskStepType Type { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Value { get; set; }
    public bool Enabled { get; set; } = true;

    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Type.ToString() : Name;
}
