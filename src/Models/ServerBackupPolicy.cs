/*
 * Per-server backup policy with defaults for automatic backups, validation, notifications and
 * scheduling. Normalize clamps the hourly interval and rewrites both schedule times as two-digit
 * hh:mm, leaving every other field as it was loaded.
 */
using System;

namespace ValnoVik.Models
{
    public sealed class ServerBackupPolicy
    {
        public bool Enabled { get; set; } = true;
        public bool AutoBackupBeforeRestart { get; set; } = true;
        public bool AutoBackupBeforeUpdate { get; set; } = true;
        public bool AutoRollbackOnFailedRestart { get; set; }
        public BackupScope AutomaticBackupScope { get; set; }
        public bool ValidateAfterCreate { get; set; } = true;
        public bool NotifyOnSuccess { get; set; } = true;
        public bool NotifyOnFailure { get; set; } = true;
        public bool ScheduleEnabled { get; set; }
        public BackupScheduleFrequency ScheduleFrequency { get; set; } = BackupScheduleFrequency.Daily;
        public int HourlyInterval { get; set; } = 6;
        public string DailyTime { get; set; } = "03:45";
        public string WeeklyTime { get; set; } = "03:45";
        public DayOfWeek WeeklyDay { get; set; } = DayOfWeek.Sunday;
        public DateTime? LastScheduledBackupUtc { get; set; }

        public void Normalize()
        {
            // Between 1 and 168 hours, so hourly runs are at most one week apart.
            HourlyInterval = Math.Clamp(HourlyInterval, 1, 168);
            DailyTime = NormalizeTime(DailyTime, "03:45");
            WeeklyTime = NormalizeTime(WeeklyTime, "03:45");
        }

        /// <summary>
        /// Parses with TimeSpan.TryParse, drops days and seconds, and formats the result as
        /// two-digit hours and minutes. For example "3:5:59" becomes "03:05" and "1.02:30" becomes
        /// "02:30"; a null or unparseable value becomes fallback.
        /// </summary>
        private static string NormalizeTime(string value, string fallback)
        {
            if (!TimeSpan.TryParse(value, out var time)) return fallback;
            return new TimeSpan(time.Hours, time.Minutes, 0).ToString(@"hh\:mm");
        }
    }
}
