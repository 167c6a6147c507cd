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

/// <summary>Finding a form's controls and waiting on them, for every test class.</summary>
internal static class FormTest
{
    public static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    public static T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        Descendants(root).OfType<T>().FirstOrDefault(match) ?? throw new InvalidOperationException("No matching " + typeof(T).Name);

    /// <summary>A private field of a form (or any object), read by reflection.</summary>
    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(owner)!;

    public static IEnumerable<Control> Descendants(Control control) =>
        control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    /// <summary>Runs the test with TestThreadContext.Shared as this thread's context, then puts the previous one back.</summary>
    public static void OnTestThread(Action test)
    {
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(TestThreadContext.Shared);
        try { test(); }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    /// <summary>Runs the form's continuations and window messages until the value appears.</summary>
    public static T PumpUntil<T>(Func<T?> read, Func<string>? showing = null, int seconds = 90) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            TestThreadContext.Shared.Drain();
            Application.DoEvents();
            if (read() is { } value) return value;
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The form did not finish in time; it shows: " + showing?.Invoke());
            Thread.Sleep(10);
        }
    }

    public static void PumpUntil(Func<bool> condition, Func<string>? showing = null, int seconds = 90) =>
        PumpUntil(() => condition() ? "" : null, showing, seconds);

    public static async Task UntilAsync(Func<bool> condition, int seconds = 15, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Condition of line {line} not met in time.");
            await Task.Delay(50);
        }
    }
}
