/*
 * Keeps per-server daily schedules in memory, saves them as JSON and runs due backups or restarts
 * from a timer. Public methods change the list under a lock, rewrite the whole file after each
 * change and hand back copies, so outside edits never touch stored entries. The timer, armed only
 * by Start, fires a tick that picks schedules due at the current local day and minute, stamps them
 * and saves before running them one after another. Scheduled runs go through the operation
 * coordinator and record outcomes and failures in the event log rather than throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ValnoVik.Models;

namespace ValnoVik.Services;

public sealed class ScheduledActionService : IDisposable
{
    /// <summary>
    /// Guards _schedules; SaveLocked is only called while this lock is held.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _scheduleFile;
    /// <summary>
    /// Web defaults give camelCase property names; enums such as DayOfWeek are written as names,
    /// and reading ignores case.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };
    private readonly JsonRepository _repository;
    private readonly ServerRestartUpdateService _restartUpdates;
    private readonly BackupService _backups;
    private readonly EventLogService _events;
    private readonly ServerOperationCoordinator _operations;
    private readonly ServerProfileTransferService _profileTransfers;
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Master entries; they leave the class only through Clone.
    /// </summary>
    private List<ServerSchedule> _schedules = [];
    private bool _started;
    /// <summary>
    /// Set while a tick runs, so a timer callback that arrives while a long backup or restart is
    /// still awaited returns at once.
    /// </summary>
    private bool _runningTick;

    public ScheduledActionService(
        AppPaths paths,
        JsonRepository repository,
        ServerRestartUpdateService restartUpdates,
        BackupService backups,
        EventLogService events,
        ServerOperationCoordinator operations,
        ServerProfileTransferService profileTransfers)
    {
        _scheduleFile = paths.SchedulesFile;
        _repository = repository;
        _restartUpdates = restartUpdates;
        _backups = backups;
        _events = events;
        _operations = operations;
        _profileTransfers = profileTransfers;
        // Infinite due time and period mean the timer never fires until Start changes it; the task
        // is discarded because TickAsync catches its own exceptions.
        _timer = new System.Threading.Timer(_ => _ = TickAsync(), null, System.Threading.Timeout.InfiniteTimeSpan, System.Threading.Timeout.InfiniteTimeSpan);
        Load();
    }

    public void Start()
    {
        // Repeated calls are ignored, so the first timer setting stays.
        if (_started)
        {
            return;
        }

        _started = true;
        // First tick after 15 seconds, then every 30, so a minute is normally checked twice;
        // LastRunKey keeps the second check from running the same schedule again.
        _timer.Change(TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30));
    }

    public IReadOnlyList<ServerSchedule> ListSchedules()
    {
        lock (_lock)
        {
            // TimeOfDay is a zero-padded "hh:mm" string after Normalize, so string order matches
            // time order, e.g. "04:00" before "23:30".
            return _schedules.OrderBy(schedule => schedule.ServerId).ThenBy(schedule => schedule.TimeOfDay).Select(Clone).ToList();
        }
    }

    public IReadOnlyList<ServerSchedule> ListSchedulesForServer(string serverId)
    {
        lock (_lock)
        {
            return _schedules
                .Where(schedule => string.Equals(schedule.ServerId, serverId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(schedule => schedule.TimeOfDay)
                .Select(Clone)
                .ToList();
        }
    }

    public ServerSchedule AddSchedule(ServerSchedule schedule)
    {
        if (string.IsNullOrWhiteSpace(schedule.ServerId))
        {
            throw new InvalidOperationException("Schedule server ID is required.");
        }

        // Validation happens before the lock; a missing server throws and nothing is stored.
        if (_repository.GetServer(schedule.ServerId) is null)
        {
            throw new InvalidOperationException("Schedule server was not found.");
        }

        // Normalize changes the caller's object too, so the returned clone carries the generated
        // Id and filled defaults.
        Normalize(schedule);
        lock (_lock)
        {
            // An entry with the same Id is replaced, so this also serves as an update; the
            // replaced entry moves to the end of the list.
            _schedules.RemoveAll(existing => string.Equals(existing.Id, schedule.Id, StringComparison.OrdinalIgnoreCase));
            // A clone is stored so later changes to the caller's object do not reach the list.
            _schedules.Add(Clone(schedule));
            SaveLocked();
        }

        _events.Add(schedule.ServerId, "Schedule", "Added schedule: " + schedule.Name);
        return Clone(schedule);
    }

    public ServerSchedule ToggleSchedule(string scheduleId, bool? enabled = null)
    {
        lock (_lock)
        {
            var schedule = _schedules.FirstOrDefault(item => string.Equals(item.Id, scheduleId, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Schedule not found.");
            // Null flips the current state; a value sets it directly.
            schedule.Enabled = enabled ?? !schedule.Enabled;
            schedule.UpdatedAtUtc = DateTime.UtcNow;
            SaveLocked();
            _events.Add(schedule.ServerId, "Schedule", "Schedule " + (schedule.Enabled ? "enabled" : "disabled") + ": " + schedule.Name);
            return Clone(schedule);
        }
    }

    public void DeleteSchedule(string scheduleId)
    {
        ServerSchedule? removed = null;
        lock (_lock)
        {
            var index = _schedules.FindIndex(item => string.Equals(item.Id, scheduleId, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                throw new InvalidOperationException("Schedule not found.");
            }

            // Kept so the event can be logged after the lock is released.
            removed = _schedules[index];
            _schedules.RemoveAt(index);
            SaveLocked();
        }

        if (removed is not null)
        {
            _events.Add(removed.ServerId, "Schedule", "Deleted schedule: " + removed.Name);
        }
    }

    private async Task TickAsync()
    {
        if (_runningTick)
        {
            return;
        }

        _runningTick = true;
        try
        {
            // Local time, because TimeOfDay and DaysOfWeek describe wall-clock times; the key
            // holds year, month, day, hour and minute digits, one value per minute.
            var now = DateTime.Now;
            var runKey = now.ToString("yyyyMMddHHmm");
            List<ServerSchedule> due;
            lock (_lock)
            {
                // Clones let the actions run on a snapshot outside the lock.
                due = _schedules.Where(schedule => IsDue(schedule, now, runKey)).Select(Clone).ToList();
                foreach (var schedule in due)
                {
                    // The run key is written to the master entry and saved before any action
                    // starts, so a later tick in the same minute skips it, even if the action then
                    // fails.
                    var current = _schedules.FirstOrDefault(item => item.Id == schedule.Id);
                    if (current is not null)
                    {
                        current.LastRunKey = runKey;
                        current.UpdatedAtUtc = DateTime.UtcNow;
                    }
                }

                if (due.Count > 0)
                {
                    SaveLocked();
                }
            }

            // Actions run one at a time and outside the lock, so list and edit calls are not
            // blocked by long operations.
            foreach (var schedule in due)
            {
                await ExecuteScheduleAsync(schedule).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _events.Add("system", "Schedule", ex.Message, "Error");
        }
        finally
        {
            // Cleared in finally so an exception does not stop later ticks.
            _runningTick = false;
        }
    }

    private async Task ExecuteScheduleAsync(ServerSchedule schedule)
    {
        // The server is looked up again because it may have been removed since the schedule was
        // added.
        var server = _repository.GetServer(schedule.ServerId);
        if (server is null)
        {
            _events.Add(schedule.ServerId, "Schedule", "Scheduled server was not found.", "Warning");
            return;
        }

        // Type is matched without regard to case; any other value is logged as a warning and
        // nothing runs.
        var type = schedule.Type.Trim();
        try
        {
            if (type.Equals("Backup", StringComparison.OrdinalIgnoreCase))
            {
                await _operations.RunAsync(server, "Scheduled Backup: " + schedule.Name, async token =>
                {
                    await _backups.CreateBackupAsync(server, token);
                }).ConfigureAwait(false);
                _events.Add(server.Id, "Schedule", "Scheduled backup completed: " + schedule.Name + ".");
            }
            else if (type.Equals("Restart", StringComparison.OrdinalIgnoreCase))
            {
                await _operations.RunAsync(server, "Scheduled Restart: " + schedule.Name, async token =>
                {
                    await _restartUpdates.RestartAsync(server, token);
                }).ConfigureAwait(false);
                _events.Add(server.Id, "Schedule", "Scheduled restart completed: " + schedule.Name + ".");
            }
            else
            {
                _events.Add(server.Id, "Schedule", "Unknown schedule type: " + schedule.Type, "Warning");
            }
        }
        catch (ServerOperationBusyException ex)
        {
            // A busy coordinator is logged as a Warning, other failures as Error.
            _events.Add(server.Id, "Schedule", ex.Message, "Warning");
        }
        catch (Exception ex)
        {
            _events.Add(server.Id, "Schedule", ex.Message, "Error");
        }
    }

    private static bool IsDue(ServerSchedule schedule, DateTime now, string runKey)
    {
        // A matching LastRunKey means this schedule already ran in the current minute.
        if (!schedule.Enabled || schedule.LastRunKey == runKey)
        {
            return false;
        }

        if (!schedule.DaysOfWeek.Contains(now.DayOfWeek))
        {
            return false;
        }

        // Only hour and minute are compared, so "04:00" is due from 04:00:00 to 04:00:59; an
        // unparseable time is never due.
        return TimeSpan.TryParse(schedule.TimeOfDay, out var time) && time.Hours == now.Hour && time.Minutes == now.Minute;
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_scheduleFile))
            {
                _schedules = [];
                return;
            }

            var json = File.ReadAllText(_scheduleFile);
            // A JSON null literal yields an empty list.
            _schedules = JsonSerializer.Deserialize<List<ServerSchedule>>(json, _jsonOptions) ?? [];
            foreach (var schedule in _schedules)
            {
                Normalize(schedule);
            }
        }
        catch (Exception ex)
        {
            // A failed load starts with no schedules, and the next save writes that empty list
            // over the file.
            _schedules = [];
            // Keep a copy of the unreadable file so that the next save does not destroy its contents.
            try
            {
                if (File.Exists(_scheduleFile))
                {
                    // The copy name ends with a UTC timestamp to the second.
                    File.Copy(_scheduleFile, _scheduleFile + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss"), overwrite: true);
                }
            }
            catch (Exception copyEx)
            {
                // A failed copy is logged on its own, before the load error below.
                _events.Add("system", "Schedule", "Could not keep a copy of the schedule file: " + copyEx.Message, "Error");
            }

            _events.Add("system", "Schedule", "Could not load schedules: " + ex.Message, "Error");
        }
    }

    private void SaveLocked()
    {
        // "." covers a file path with no directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(_scheduleFile) ?? ".");
        var temp = _scheduleFile + ".tmp";
        // Writing a temporary file and then moving it over the real one leaves the previous file
        // whole if writing fails.
        File.WriteAllText(temp, JsonSerializer.Serialize(_schedules, _jsonOptions));
        File.Move(temp, _scheduleFile, overwrite: true);
    }

    private static void Normalize(ServerSchedule schedule)
    {
        schedule.Id = string.IsNullOrWhiteSpace(schedule.Id) ? Guid.NewGuid().ToString("N") : schedule.Id;
        // The default name uses the raw Type and TimeOfDay, e.g. "Backup" and "4:00" give "Backup
        // at 4:00".
        schedule.Name = string.IsNullOrWhiteSpace(schedule.Name) ? schedule.Type + " at " + schedule.TimeOfDay : schedule.Name.Trim();
        schedule.Type = string.IsNullOrWhiteSpace(schedule.Type) ? "Restart" : schedule.Type.Trim();
        // A parsable time is padded, e.g. "4:5" becomes "04:05"; anything unparsable becomes
        // "04:00".
        schedule.TimeOfDay = TimeSpan.TryParse(schedule.TimeOfDay, out var parsed) ? parsed.ToString(@"hh\:mm") : "04:00";
        // An empty day list means every day; duplicate days are removed.
        schedule.DaysOfWeek = schedule.DaysOfWeek.Count == 0
            ? Enum.GetValues<DayOfWeek>().ToList()
            : schedule.DaysOfWeek.Distinct().ToList();
        // UpdatedAtUtc is reset on every normalize, including each load, while an existing
        // CreatedAtUtc is kept.
        schedule.UpdatedAtUtc = DateTime.UtcNow;
        if (schedule.CreatedAtUtc == default) schedule.CreatedAtUtc = schedule.UpdatedAtUtc;
    }

    private static ServerSchedule Clone(ServerSchedule schedule)
    {
        return new ServerSchedule
        {
            Id = schedule.Id,
            ServerId = schedule.ServerId,
            Name = schedule.Name,
            Type = schedule.Type,
            TimeOfDay = schedule.TimeOfDay,
            DaysOfWeek = schedule.DaysOfWeek.ToList(),
            Enabled = schedule.Enabled,
            LastRunKey = schedule.LastRunKey,
            CreatedAtUtc = schedule.CreatedAtUtc,
            UpdatedAtUtc = schedule.UpdatedAtUtc
        };
    }

    public void Dispose()
    {
        // Stops further callbacks; a tick already running is not waited for.
        _timer.Dispose();
    }
}
