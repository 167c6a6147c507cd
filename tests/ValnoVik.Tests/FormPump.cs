namespace ValnoVik.Tests;

/// <summary>
/// Runs a form's async handlers in a test under Mono. Mono installs its
/// WindowsFormsSynchronizationContext whenever a control is made, and every such context posts to
/// one control of the first thread that made one, so a test on another thread never sees its
/// continuations. Click makes this queue the context just before the click; Until runs the queue
/// and the window messages until the condition holds.
/// </summary>
internal static class FormPump
{
    private sealed class Queue : SynchronizationContext
    {
        private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback Callback, object? State)> _items = new();

        public override void Post(SendOrPostCallback d, object? state) => _items.Enqueue((d, state));

        public void Drain()
        {
            while (_items.TryDequeue(out var item)) item.Callback(item.State);
        }
    }

    private static readonly Queue Continuations = new();

    public static void Click(Button button)
    {
        SynchronizationContext.SetSynchronizationContext(Continuations);
        button.PerformClick();
    }

    public static void Until(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "The form did not finish in time.");
            Continuations.Drain();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
