using System.Collections.Concurrent;

namespace Zalrerel.BotManager.Core.Runtime;

public sealed class BotEventLoop : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new(new ConcurrentQueue<Action>(), boundedCapacity: 10_000);
    private readonly ConcurrentDictionary<int, Timer> _timers = new();
    private readonly Thread _thread;
    private readonly Action<Exception> _onError;
    private int _timerSeq;

    private volatile bool _stopped;
    public BotEventLoop(string name, Action<Exception> onError)
    {
        _onError = onError;
        _thread = new Thread(Run, maxStackSize: 16 * 1024 * 1024)
        { IsBackground = true, Name = "bot:" + name };
        _thread.Start();
    }

    // Zaten döngü thread'indeyken gerçek kuyrukla bekleyip kendi kendini kilitlemektense satır içi çalıştırıyoruz.
    public bool IsOnLoopThread => ReferenceEquals(Thread.CurrentThread, _thread);

    public int PendingCount => _queue.Count;

    public bool Post(Action action)
    {
        if (_stopped) return false;
        // TryAdd with no timeout fails immediately at 10,000 queued items instead of blocking the
        // poster. Dispose may complete the queue after the check above; TryAdd then throws, and
        // the action is dropped as it would be once stopped.
        bool added;
        try { added = _queue.TryAdd(action); }
        catch (InvalidOperationException) { return false; }
        if (!added)
        { _onError(new InvalidOperationException("Olay kuyruğu dolu (10000). Bot çok yavaş işliyor; olay atlandı.")); return false; }
        return true;
    }

    /// <summary>Bot thread'inde çalıştır ve sonucu bekle.</summary>
    public T Invoke<T>(Func<T> func, TimeSpan timeout)
    {
        // Runs inline on the loop thread, because a queued item could never run while this thread
        // waits on it.
        if (IsOnLoopThread) return func();
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!Post(() =>
        {
            try { tcs.SetResult(func()); }
            catch (Exception ex) { tcs.SetException(ex); }
        })) throw new InvalidOperationException("Bot olay döngüsü durmuş.");
        // On timeout, func may still run later; its result is then discarded.
        if (!tcs.Task.Wait(timeout)) throw new TimeoutException("Bot zamanında yanıt vermedi.");
        return tcs.Task.Result;
    }

    public int SetTimer(int delayMs, bool repeat, Action callback)
    {
        var id = Interlocked.Increment(ref _timerSeq);
        // Repeating timers fire no faster than every 10 ms; a negative one-shot delay becomes 0.
        delayMs = Math.Max(repeat ? 10 : 0, delayMs);
        var timer = new Timer(_ =>
        {
            if (!repeat && _timers.TryRemove(id, out var once))
            {
                once.Dispose();
            }

            Post(() =>
            {
                // ClearTimer, ateşlenen olay kuyrukta beklerken çağrılmış olabilir.
                if (repeat && !_timers.ContainsKey(id)) return;
                callback();
            });
        }, null, Timeout.Infinite, Timeout.Infinite);
        // The timer is created stopped and only started after it is stored, so every firing finds
        // its id in _timers.
        _timers[id] = timer;
        timer.Change(delayMs, repeat ? delayMs : Timeout.Infinite);
        return id;
    }

    public void ClearTimer(int id)
    {
        if (_timers.TryRemove(id, out var t)) t.Dispose();
    }

    public int TimerCount => _timers.Count;

    private void Run()
    {
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            // After Dispose, actions still queued are dropped unrun.
            if (_stopped) return;
            try { action(); }
            catch (Exception ex) { _onError(ex); }
        }
    }

    public void Dispose()
    {
        _stopped = true;
        foreach (var id in _timers.Keys.ToList()) ClearTimer(id);
        _queue.CompleteAdding();
        // Döngü thread'inin kendi içinden çağrılınca Join edilmez: thread kendini beklerdi.
        if (!IsOnLoopThread) _thread.Join(TimeSpan.FromSeconds(3));
    }
}
