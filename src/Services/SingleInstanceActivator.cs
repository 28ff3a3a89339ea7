namespace AirFlyout.Services;

/// <summary>
/// Lets a second launch wake the running instance: the second process sets the named event and
/// exits, and the running one, waiting on a pool thread, calls onActivate (App marshals it to the
/// UI thread and opens the settings window).
/// </summary>
public sealed class SingleInstanceActivator : IDisposable
{
    private readonly EventWaitHandle _event;
    private readonly RegisteredWaitHandle _wait;

    public SingleInstanceActivator(Action onActivate)
    {
        _event = new EventWaitHandle(false, EventResetMode.AutoReset, AppEnvironment.SingleInstanceEventName);
        _wait = ThreadPool.RegisterWaitForSingleObject(
            _event, (_, _) => onActivate(), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    /// <summary>Tells the running instance to open its settings window.</summary>
    public static void SignalExisting()
    {
        try
        {
            using var existing = EventWaitHandle.OpenExisting(AppEnvironment.SingleInstanceEventName);
            existing.Set();
        }
        catch { /* The running instance has no event yet or is closing: nothing to wake */ }
    }

    public void Dispose()
    {
        _wait.Unregister(null);
        _event.Dispose();
    }
}
