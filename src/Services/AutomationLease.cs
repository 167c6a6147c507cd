using System;
using System.Threading;
using System.Threading.Tasks;

namespace ValnoVik.Services;

/// <summary>
/// Process-wide advisory lease for server automation. Exactly one ElsatiaManager session
/// may believe it owns auto-update/auto-restart/watch monitoring at a time.
///
/// The lease is a named mutex held on a dedicated background thread; the operating
/// system releases it when the process exits or is killed. The process-local counter
/// lets this process tell whether another live process owns the lease.
/// </summary>
public sealed class AutomationLease : IDisposable
{
    public const string MutexName = @"Global\ValnoVik.AutomationLease.v1";
    public const string LegacyLocalMutexName = @"Local\ValnoVik.AutomationLease.v1";

    private static int s_heldInThisProcess;

    private readonly Thread _thread;
    private readonly ManualResetEventSlim _release = new(false);
    private int _disposed;

    private AutomationLease(Thread thread) => _thread = thread;

    /// <summary>Whether ARK/server state is currently owned by a different ElsatiaManager process.</summary>
    public static bool IsHeldElsewhere()
    {
        // When this process holds the lease, nothing else can, and probing here would only fail
        // against our own mutex.
        if (Volatile.Read(ref s_heldInThisProcess) > 0)
            return false;

        // The probe briefly takes the lease when it is free; disposing it at once releases it
        // again.
        using var probe = TryAcquire();
        return probe is null;
    }

    /// <summary>
    /// Attempts to take the cross-process lease. Returns null when the lease is
    /// already held.
    /// </summary>
    public static AutomationLease? TryAcquire()
    {
        // Continuations run asynchronously so the waiting caller never resumes on the lease
        // thread, which stays blocked until release.
        var acquired = new TaskCompletionSource<AutomationLease?>(TaskCreationOptions.RunContinuationsAsynchronously);
        AutomationLease? lease = null;

        var thread = new Thread(() =>
        {
            Mutex? mutex = null;
            var owned = false;
            try
            {
                mutex = OpenMutex();

                try { owned = mutex.WaitOne(0); }
                // This thread now owns the mutex. Treat it as ours and release it below.
                catch (AbandonedMutexException) { owned = true; }

                if (!owned)
                {
                    acquired.TrySetResult(null);
                    return;
                }

                // Counted before the result is published, so IsHeldElsewhere sees our ownership as
                // soon as TryAcquire returns.
                Interlocked.Increment(ref s_heldInThisProcess);
                acquired.TrySetResult(lease);

                // Blocks until Dispose signals the release.
                lease!._release.Wait();
            }
            catch
            {
                // Any failure while opening or waiting reports the lease as unavailable rather
                // than throwing to the caller.
                acquired.TrySetResult(null);
            }
            finally
            {
                if (owned)
                {
                    Interlocked.Decrement(ref s_heldInThisProcess);
                    // A mutex can only be released by the thread that owns it, which is why the
                    // whole lease lives on this one thread.
                    try { mutex!.ReleaseMutex(); }
                    catch (ApplicationException) { }
                }

                mutex?.Dispose();
            }
        })
        {
            // A background thread never keeps the process alive; on exit the operating system
            // releases the mutex.
            IsBackground = true,
            Name = "Elsatia Automation Lease"
        };

        // Assign `lease` before starting the thread so the worker publishes it.
        lease = new AutomationLease(thread);
        thread.Start();
        return acquired.Task.GetAwaiter().GetResult();
    }

    private static Mutex OpenMutex()
    {
        // Prefer the Global scope; fall back to the session-local scope when the
        // global object cannot be created or opened.
        try
        {
            return new Mutex(false, MutexName);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException or WaitHandleCannotBeOpenedException)
        {
            return new Mutex(false, LegacyLocalMutexName);
        }
    }

    /// <summary>Releases the lease. Safe from any thread and idempotent.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _release.Set();
        // The wait is capped so Dispose cannot hang; the event is disposed even if the worker has
        // not finished yet.
        _thread.Join(TimeSpan.FromSeconds(2));
        _release.Dispose();
    }
}
