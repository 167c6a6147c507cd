using System;
using System.Threading.Tasks;

namespace ValnoVik.Services;

/// <summary>
/// Bridges async service code into synchronous contexts. Always hops through the
/// thread pool so a UI-thread caller's SynchronizationContext can't deadlock the
/// continuation.
/// </summary>
public static class AsyncBridge
{
    public static void RunSync(Func<Task> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        // Exceptions come back unwrapped through GetResult rather than as an AggregateException.
        Task.Run(work).GetAwaiter().GetResult();
    }

    public static T RunSync<T>(Func<Task<T>> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        return Task.Run(work).GetAwaiter().GetResult();
    }
}
