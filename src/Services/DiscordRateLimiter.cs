/*
 * Admits a user's command only if fewer than perMinute earlier admissions fall within the last
 * minute; a perMinute of zero or less disables the limit, and refused calls are never queued.
 */
using System.Collections.Concurrent;

namespace ValnoVik.Services;

/// <summary>
/// Thread-safe sliding 60-second window per Discord user for command execution.
/// </summary>
public sealed class DiscordRateLimiter
{
    private readonly ConcurrentDictionary<ulong, Queue<DateTimeOffset>> _hits = new();

    public bool TryAcquire(ulong userId, int perMinute, DateTimeOffset now)
    {
        if (perMinute <= 0)
        {
            return true;
        }

        var queue = _hits.GetOrAdd(userId, _ => new Queue<DateTimeOffset>());

        lock (queue)
        {
            // A hit exactly one minute old counts as expired: with perMinute 2 and hits at 0s and
            // 30s, a call at 60s drops the first hit and is admitted.
            while (queue.Count > 0 && now - queue.Peek() >= TimeSpan.FromMinutes(1))
            {
                queue.Dequeue();
            }

            if (queue.Count >= perMinute)
            {
                return false;
            }

            queue.Enqueue(now);
            return true;
        }
    }
}
