namespace ValnoVik.Tests;

/// <summary>
/// Takes a form's continuations on the test's own thread, which drains them while it pumps.
/// (Mono's WindowsFormsSynchronizationContext posts to the first thread that made a control, which
/// a later test's thread never pumps.)
/// </summary>
internal sealed class TestThreadContext : SynchronizationContext
{
    public static readonly TestThreadContext Shared = new();

    private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _queue = new();

    public override void Post(SendOrPostCallback d, object? state) => _queue.Enqueue((d, state));

    public void Drain()
    {
        while (_queue.TryDequeue(out var item)) item.Callback(item.State);
    }
}
