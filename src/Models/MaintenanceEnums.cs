/*
 * Maintenance schedule kinds and run states, which System.Text.Json writes as member-name strings
 * because of the converter attribute.
 */
using System.Text.Json.Serialization;

namespace ValnoVik.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MaintenanceScheduleType
{
    ManualOnly,
    OneTime,
    Daily,
    Weekly,
    Monthly
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MaintenanceRunStatus
{
    Scheduled,
    Running,
    Completed,
    Failed,
    Cancelled,
    Postponed,
    Skipped
}
