using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

// Every test that makes windows makes them on this one UI thread: under Mono the awaits of any UI
// thread resume on the first thread that made a control, so windows on a second thread would wait
// for a thread that no longer pumps.
static class UiThread
{
    static readonly BlockingCollection<Action> Work = Start();

    static BlockingCollection<Action> Start()
    {
        var work = new BlockingCollection<Action>();
        var ui = new Thread(() => { foreach (Action run in work.GetConsumingEnumerable()) run(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        return work;
    }

    /// <summary>Queues the work and returns at once.</summary>
    public static void Post(Action run) => Work.Add(run);

    /// <summary>Runs the work there and waits for it; what it throws is thrown here.</summary>
    public static void Run(Action run)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Post(() => { try { run(); } catch (Exception e) { error = e; } finally { done.Set(); } });
        done.Wait();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }
}
