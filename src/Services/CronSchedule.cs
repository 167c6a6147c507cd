/*
 * Parses a five-field cron expression into lookup tables and finds the next local minute that
 * matches. TryParse is the only way to get an instance. It fills boolean arrays indexed directly
 * by field value and records whether the day-of-month and weekday fields were restricted.
 * GetNextOccurrence walks forward from a given time, jumping by month, day, hour or minute
 * depending on which table rejects the candidate first. DayMatches combines the two day tables,
 * and the restriction flags decide how they are combined.
 */
namespace ValnoVik.Services;

/// <summary>Minimal 5-field cron parser (MINUTE HOUR DAY-OF-MONTH MONTH DAY-OF-WEEK) with slash/range/list support.</summary>
public sealed class CronSchedule
{
    private static readonly string[] DayNames = ["SUN", "MON", "TUE", "WED", "THU", "FRI", "SAT"];
    private static readonly string[] MonthNames = ["JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC"];

    private readonly bool[] _minutes = new bool[60];
    private readonly bool[] _hours = new bool[24];
    /// <summary>
    /// Sized 32 so that day numbers 1–31 index directly, leaving index 0 unused. The months table
    /// leaves index 0 unused in the same way.
    /// </summary>
    private readonly bool[] _days = new bool[32];
    private readonly bool[] _months = new bool[13];
    private readonly bool[] _weekdays = new bool[7];
    private bool _dayRestricted;
    private bool _weekdayRestricted;

    private CronSchedule() { }

    public static bool TryParse(string expression, out CronSchedule? schedule, out string error)
    {
        schedule = null;
        error = "";
        // A null expression is treated as empty and fails the five-field check.
        string[] parts = (expression ?? "").SplitTrimmed(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 5)
        {
            error = "A cron expression needs 5 fields: minute hour day-of-month month day-of-week (e.g. \"0 4 * * *\").";
            return false;
        }

        var cron = new CronSchedule();
        try
        {
            Fill(parts[0], 0, 59, cron._minutes);
            Fill(parts[1], 0, 23, cron._hours);
            Fill(parts[2], 1, 31, cron._days);
            // Month names map from their zero-based list position plus 1, so "JAN" is 1 and "DEC"
            // is 12.
            Fill(parts[3], 1, 12, cron._months, MonthNames, 1);

            // Sunday accepts both 0 and 7.
            bool[] dayOfWeekValues = new bool[8];
            // The weekday field is parsed into an 8-slot table so 7 is accepted. Index 7 is then
            // folded into 0 to match DayOfWeek, where Sunday is 0. Names use offset 0, so "SUN" is
            // 0 and "FRI" is 5.
            Fill(parts[4], 0, 7, dayOfWeekValues, DayNames);
            for (int i = 0; i < 7; i++) cron._weekdays[i] = dayOfWeekValues[i];
            if (dayOfWeekValues[7]) cron._weekdays[0] = true;

            cron._dayRestricted = parts[2] != "*";
            cron._weekdayRestricted = parts[4] != "*";
        }
        catch (FormatException ex)
        {
            error = ex.Message;
            return false;
        }

        schedule = cron;
        return true;
    }

    private static void Fill(string field, int min, int max, bool[] target, string[]? names = null, int nameOffset = 0)
    {
        foreach (string raw in field.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            string part = raw.Trim().ToUpperInvariant();
            int step = 1;
            int slash = part.IndexOf('/');
            if (slash >= 0)
            {
                // A zero or negative step is rejected, because the marking loop would never
                // advance.
                if (!int.TryParse(part[(slash + 1)..], out step) || step <= 0)
                    throw new FormatException($"Invalid step in \"{raw}\".");
                part = part[..slash];
            }

            int from, to;
            if (part == "*")
            {
                from = min;
                to = max;
            }
            else if (part.Contains('-'))
            {
                string[] range = part.Split('-');
                if (range.Length != 2)
                    throw new FormatException($"Invalid range \"{raw}\".");
                from = ParseValue(range[0], names, nameOffset, raw);
                to = ParseValue(range[1], names, nameOffset, raw);
            }
            else
            {
                from = ParseValue(part, names, nameOffset, raw);
                // A single value with a step runs to the field maximum, so "5/20" in minutes marks
                // 5, 25 and 45.
                to = slash >= 0 ? max : from;
            }

            // Reversed ranges such as "10-5" and out-of-range values are rejected instead of
            // wrapping around.
            if (from < min || to > max || from > to)
                throw new FormatException($"Value out of range ({min}-{max}) in \"{raw}\".");

            for (int value = from; value <= to; value += step)
                target[value] = true;
        }
    }

    private static int ParseValue(string text, string[]? names, int nameOffset, string rawPart)
    {
        // Numbers are tried first, then names. Fill has already upper-cased the text, so "fri"
        // matches "FRI".
        if (int.TryParse(text, out int value)) return value;
        if (names is not null)
        {
            int index = Array.IndexOf(names, text);
            if (index >= 0) return index + nameOffset;
        }
        throw new FormatException($"Invalid value \"{text}\" in \"{rawPart}\".");
    }

    public DateTime? GetNextOccurrence(DateTime fromLocal)
    {
        // Seconds are dropped and the search starts one minute later, so a time of 03:59:30 gives
        // 04:00 as the first candidate. The DateTime Kind is kept.
        DateTime candidate = new DateTime(fromLocal.Year, fromLocal.Month, fromLocal.Day, fromLocal.Hour, fromLocal.Minute, 0, fromLocal.Kind).AddMinutes(1);
        // The search is bounded to four years. An expression that can never match, such as "0 0 30
        // 2 *", returns null instead of looping forever.
        DateTime limit = fromLocal.AddYears(4);

        while (candidate <= limit)
        {
            if (!_months[candidate.Month])
            {
                // Jumps to midnight on the first of the next month, because no time in the current
                // month can match.
                candidate = new DateTime(candidate.Year, candidate.Month, 1, 0, 0, 0, candidate.Kind).AddMonths(1);
                continue;
            }

            if (!DayMatches(candidate))
            {
                candidate = candidate.Date.AddDays(1);
                continue;
            }

            if (!_hours[candidate.Hour])
            {
                // Jumps to the start of the next hour on the same day.
                candidate = candidate.Date.AddHours(candidate.Hour + 1);
                continue;
            }

            if (!_minutes[candidate.Minute])
            {
                candidate = candidate.AddMinutes(1);
                continue;
            }

            return candidate;
        }

        return null;
    }

    /// <summary>
    /// When both day fields are restricted, either one matching is enough, so "0 0 1 * MON" fires
    /// on the 1st and on every Monday. Otherwise the unrestricted table is all true, and the result
    /// depends on the other field alone.
    /// </summary>
    private bool DayMatches(DateTime date)
    {
        bool dayOfMonth = _days[date.Day];
        bool weekday = _weekdays[(int)date.DayOfWeek];

        if (_dayRestricted && _weekdayRestricted) return dayOfMonth || weekday;
        return dayOfMonth && weekday;
    }
}
