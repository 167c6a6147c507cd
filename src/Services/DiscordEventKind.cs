/*
 * Kinds of event that can be reported to Discord, from crashes and restarts to updates, wipes and
 * tests.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ValnoVik.Config;
using ValnoVik.Models;

namespace ValnoVik.Services;

public enum DiscordEventKind
{
    Crash,
    UnexpectedStop,
    Restart,
    ScheduledTaskRun,
    ScheduledTaskFailed,
    UpdateApplied,
    PlayerThreshold,
    Test,
    Started,
    Stopped,
    Wipe
}
