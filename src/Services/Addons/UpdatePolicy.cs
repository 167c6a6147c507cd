/*
 * Pure policy helpers for add-on updates and restarts. Channel names collapse to stable or beta,
 * and beta adds a query flag to the manifest address. Crash restarts get a doubling delay and an
 * hourly cap, and backup pruning picks files to delete while sparing the newest. None of them hold
 * state, so callers pass in clocks, counts and lists.
 */
using System.Net;

namespace ValnoVik.Services.Addons;

/// <summary>Channel de mise à jour: stable reste le défaut.</summary>
public static class UpdateChannelPolicy
{
    public const string Stable = "stable";
    public const string Beta = "beta";
    /// <summary>
    /// Any value other than beta, in any case and with surrounding spaces trimmed, becomes stable,
    /// including null, blank or unknown names.
    /// </summary>
    public static string Normalize(string? channel) => string.Equals(channel?.Trim(), Beta, StringComparison.OrdinalIgnoreCase) ? Beta : Stable;

    public static Uri BuildManifestUri(Uri baseUri, string? channel)
    {
        ArgumentNullException.ThrowIfNull(baseUri);
        if (Normalize(channel) != Beta) return baseUri;
        var query = baseUri.Query.TrimStart('?');
        // An existing query is kept and the flag appended, so base?x=1 becomes
        // base?x=1&channel=beta, while a base with no query gets just ?channel=beta.
        return new UriBuilder(baseUri) { Query = query.Length == 0 ? "channel=beta" : query + "&channel=beta" }.Uri;
    }

    public static bool ShouldFallbackToStable(string? channel, HttpStatusCode status)
        => Normalize(channel) == Beta && status == HttpStatusCode.NotFound;
}

/// <summary>Backoff exponentiel et limite horaire des redémarrages après crash.</summary>
public static class CrashRestartBackoff
{
    public static TimeSpan ComputeDelay(int restartsInWindow, int baseSeconds, int capSeconds)
    {
        var initial = Math.Max(1, baseSeconds);
        var cap = Math.Max(initial, capSeconds);
        // Clamping the exponent to 30 keeps the power of two bounded; with base 5 and cap 300,
        // three restarts give 5*8=40 seconds and six give 320, trimmed to 300.
        var exponent = Math.Clamp(restartsInWindow, 0, 30);
        var delay = initial * Math.Pow(2, exponent);
        return TimeSpan.FromSeconds(Math.Min(cap, delay));
    }
    public static bool IsLimitReached(IEnumerable<DateTimeOffset> restarts, DateTimeOffset now, int maxPerHour)
        => restarts.Count(time => now - time <= TimeSpan.FromHours(1)) >= Math.Max(1, maxPerHour);
}

/// <summary>Rétention des sauvegardes: la plus récente est toujours conservée.</summary>
public static class BackupRetentionPolicy
{
    public sealed record Item(string Path, DateTimeOffset TimestampUtc);
    public static IReadOnlyList<Item> SelectForDeletion(IEnumerable<Item> items, int keepCount, int maxAgeDays, DateTimeOffset now)
    {
        var ordered = items.OrderByDescending(item => item.TimestampUtc).ToList();
        var keep = Math.Max(1, keepCount);
        var oldest = maxAgeDays <= 0 ? (DateTimeOffset?)null : now.AddDays(-maxAgeDays);
        var deletion = new List<Item>();
        // Starting at index 1 spares the newest backup even when it is older than the age limit or
        // keepCount is zero.
        for (var index = 1; index < ordered.Count; index++)
        {
            var beyondKeepCount = index >= keep;
            var beyondAge = oldest.HasValue && ordered[index].TimestampUtc < oldest.Value;
            if (beyondKeepCount || beyondAge) deletion.Add(ordered[index]);
        }
        return deletion;
    }
}
