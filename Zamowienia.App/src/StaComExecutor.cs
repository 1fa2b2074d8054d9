/*
 * Runs queued delegates one at a time, in the order they were added, on one background STA thread,
 * so COM objects are always used from the thread that made them. InvokeAsync turns each call's
 * result, exception or cancellation into a task, Invoke blocks on that task, and Dispose lets the
 * queued work finish.
 */
using System.Collections.Concurrent;

namespace Zamowienia.App;

/// <summary>Jeden wątek STA dla obiektów COM: zadania wykonywane po kolei w tym samym wątku.</summary>
public sealed class StaComExecutor : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly Thread _thread;

    public StaComExecutor()
    {
        _thread = new Thread(() =>
        {
            foreach (var work in _queue.GetConsumingEnumerable())
                work();
        }) { IsBackground = true, Name = "Sfera STA" };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
    }

    public Task<T> InvokeAsync<T>(Func<T> func, CancellationToken ct = default)
    {
        // Continuations run off the STA thread, so code awaiting the task never holds up the
        // queue.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _queue.Add(() =>
        {
            if (ct.IsCancellationRequested) { tcs.TrySetCanceled(ct); return; }
            try { tcs.TrySetResult(func()); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        }, ct);
        return tcs.Task;
    }

    public void Invoke(Action action) =>
        InvokeAsync<object?>(() => { action(); return null; }).GetAwaiter().GetResult();

    public void Dispose()
    {
        _queue.CompleteAdding();
        if (Thread.CurrentThread != _thread)
            _thread.Join();
    }
}
