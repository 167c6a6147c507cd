/*
 * Buffers lines from any thread and appends them to one file once a second from a timer, or when
 * Flush or Dispose is called. A separate counter tracks queued lines so Enqueue can refuse lines
 * past the cap. A count of refused lines becomes a single notice line at the next flush. Each
 * flush rotates the file by size before appending.
 */
using System.Collections.Concurrent;

namespace ValnoVik.Services;

/// <summary>
/// Queues log lines and writes them to the log file from a background timer.
/// The queued-line cap keeps abnormal high-throughput output bounded until the next flush.
/// </summary>
public sealed class RuntimeLogWriter : IDisposable
{
    /// <summary>
    /// 10 MiB. Passed with ArchivesToKeep to the rotation helper before every append.
    /// </summary>
    public const long MaximumBytes = 10L * 1024L * 1024L;
    public const int ArchivesToKeep = 2;
    private const int MaximumQueuedLines = 50_000;

    private readonly System.Threading.Timer _timer;
    private readonly ConcurrentQueue<string> _queue = new();
    private readonly object _flushLock = new();
    private readonly string _path;
    /// <summary>
    /// Kept alongside the queue so the cap check is one Interlocked increment.
    /// </summary>
    private int _queued;
    private long _dropped;
    private bool _disposed;

    public RuntimeLogWriter(string path)
    {
        _path = path;
        _timer = new System.Threading.Timer(_ => Flush(), null,
            TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    public string Path => _path;

    public void Enqueue(string line)
    {
        if (_disposed)
        {
            return;
        }

        // Increments first and undoes it on overflow. With 50,000 lines queued, the next line is
        // counted, rolled back and recorded as dropped.
        if (System.Threading.Interlocked.Increment(ref _queued) > MaximumQueuedLines)
        {
            System.Threading.Interlocked.Decrement(ref _queued);
            System.Threading.Interlocked.Increment(ref _dropped);
            return;
        }

        _queue.Enqueue(line);
    }

    public void Flush()
    {
        // Avoids taking the lock and opening the file when there is nothing to write.
        if (_queue.IsEmpty && System.Threading.Interlocked.Read(ref _dropped) == 0)
        {
            return;
        }

        // Lets only one flush run at a time, so timer ticks and explicit calls do not interleave
        // lines.
        lock (_flushLock)
        {
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path) ?? ".");

                LogFileRotation.RotateIfNeeded(_path, MaximumBytes, ArchivesToKeep);
                using var stream = new System.IO.FileStream(
                    _path, System.IO.FileMode.Append, System.IO.FileAccess.Write,
                    System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete, 64 * 1024);
                using var writer = new System.IO.StreamWriter(stream, new System.Text.UTF8Encoding(false));
                // Reads and clears the count in one step, so drops recorded during this flush are
                // reported by the next one.
                var dropped = System.Threading.Interlocked.Exchange(ref _dropped, 0);
                if (dropped > 0)
                {
                    writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [Elsatia] {dropped} console line(s) dropped because the log could not keep up.");
                }
                while (_queue.TryDequeue(out var line))
                {
                    System.Threading.Interlocked.Decrement(ref _queued);
                    writer.WriteLine(line);
                }
            }
            catch
            {
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _timer.Dispose();
        // The final flush writes whatever is still queued after the timer stops.
        Flush();
    }
}
