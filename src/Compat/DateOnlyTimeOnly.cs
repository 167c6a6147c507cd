// net48 has no DateOnly or TimeOnly and no package serves them there: the smallest shims with
// the members that RustTools and GameToolsHooks use.
namespace System
{
    public readonly struct DateOnly
    {
        private readonly DateTime _date;

        public DateOnly(int year, int month, int day) => _date = new DateTime(year, month, day);

        private DateOnly(DateTime date) => _date = date.Date;

        public int Year => _date.Year;
        public int Month => _date.Month;
        public int Day => _date.Day;
        public DayOfWeek DayOfWeek => _date.DayOfWeek;

        public DateOnly AddDays(int days) => new(_date.AddDays(days));
    }

    public readonly struct TimeOnly
    {
        private readonly TimeSpan _time;

        public TimeOnly(int hour, int minute) => _time = new TimeSpan(hour, minute, 0);

        private TimeOnly(TimeSpan time) => _time = time;

        public TimeSpan ToTimeSpan() => _time;

        public static bool TryParse(string? s, out TimeOnly result)
        {
            result = default;
            if (!DateTime.TryParse(s, Globalization.CultureInfo.CurrentCulture, Globalization.DateTimeStyles.NoCurrentDateDefault, out var parsed)
                || parsed.Date != DateTime.MinValue.Date)
                return false;
            result = new TimeOnly(parsed.TimeOfDay);
            return true;
        }
    }
}
