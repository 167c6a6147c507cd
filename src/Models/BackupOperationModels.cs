/*
 * Enums for backup scope, trigger and schedule frequency. The converter attribute makes
 * System.Text.Json write member names as strings, so renaming a member changes stored text.
 */
using System.Text.Json.Serialization;

namespace ValnoVik.Models;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BackupScope
{
    SaveDataOnly,
    ConfigurationOnly,
    FullServer
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BackupTrigger
{
    Manual,
    Scheduled,
    PreRestart,
    PreUpdate,
    PreRestore,
    PreMigration,
    RollbackSafety,
    Imported
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BackupScheduleFrequency
{
    Hourly,
    Daily,
    Weekly
}
