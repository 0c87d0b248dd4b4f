/*
 * Sends queued actions one at a time from a single background pump, so counted actions never
 * exceed a set number per sliding time window. Enqueue adds to a concurrent queue and releases a
 * semaphore once per item. PumpAsync waits on that semaphore, dequeues, and for counted items
 * drops timestamps older than the window, then waits for the oldest one to expire when the window
 * is full. Uncounted items skip both the window and the queue cap.
 */
using System.Collections.Concurrent;

namespace Zalrerel.BotManager.Core.Runtime;

/// <summary>
/// Giden işlemler için kaydırmalı-pencere hız sınırlayıcı.
///
/// Eşik aşılacaksa işlem hemen gönderilmez, kuyrukta bekletilir.
/// Kuyruğun üst sınırı vardır: dolu kuyruk = botun döngüye girdiği işareti, fazlası atılır.
/// </summary>
public sealed class RateLimiter : IDisposable
{
    private readonly int _perWindow;
    private readonly TimeSpan _window;
    private readonly int _maxQueue;
    private readonly Action<string> _warn;
    private readonly Queue<DateTime> _sent = new(); // yalnızca pompa kullanır
    private readonly ConcurrentQueue<(Func<Task> send, bool counts)> _pending = new();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _cts = new();
    private bool _warnedFull;

    public RateLimiter(int perWindow, int windowSeconds, int maxQueue, Action<string> warn)
    {
        // Zero or negative settings are raised to 1, so the window and the cap are never empty.
        _perWindow = Math.Max(1, perWindow);
        _window = TimeSpan.FromSeconds(Math.Max(1, windowSeconds));
        _maxQueue = Math.Max(1, maxQueue);
        _warn = warn;
        _ = Task.Run(PumpAsync);
    }

    public int Pending => _pending.Count;

    /// <summary>İşlemi kuyruğa alır. Kuyruk doluysa false döner (işlem atılır). Sınırsız seçeneği oda işlemleri içindir.</summary>
    public bool Enqueue(Func<Task> send, bool countsTowardLimit = true)
    {
        // The cap compares against every pending item, counted or not, but only counted items are
        // ever rejected. The warning appears once, until a counted item is accepted again.
        if (countsTowardLimit && _pending.Count >= _maxQueue)
        {
            if (!_warnedFull)
            {
                _warn($"Mesaj sırası dolu ({_maxQueue}); fazla mesajlar atılıyor. Bot döngüye girmiş olabilir.");
                _warnedFull = true;
            }
            return false;
        }
        if (countsTowardLimit)
            _warnedFull = false;
        _pending.Enqueue((send, countsTowardLimit));
        _signal.Release();
        return true;
    }

    private async Task PumpAsync()
    {
        var ct = _cts.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // One release per enqueued item keeps the semaphore count equal to the queue
                // length.
                await _signal.WaitAsync(ct);
                if (!_pending.TryDequeue(out var item))
                    continue;

                if (item.counts)
                {
                    var now = DateTime.UtcNow;
                    while (_sent.Count > 0 && now - _sent.Peek() >= _window)
                        _sent.Dequeue();

                    if (_sent.Count >= _perWindow)
                    {
                        // Example: with 5 per 10 s and sends at 0–4 s, a sixth at 6 s waits 10 −
                        // (6 − 0) = 4 s. The oldest timestamp is then dropped and the new send
                        // time recorded.
                        var wait = _window - (now - _sent.Peek());
                        if (wait > TimeSpan.Zero)
                            await Task.Delay(wait, ct); // konsol uyarısı yok — rate limit konsola yazılmaz
                        _sent.Dequeue();
                    }
                    _sent.Enqueue(DateTime.UtcNow);
                }

                // A failed send is only warned about, and the pump moves on to the next item.
                try { await item.send(); }
                catch (Exception ex) { _warn($"{(item.counts ? "Mesaj" : "İşlem")} gönderilemedi: {ex.Message}"); }
            }
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        _cts.Cancel();
        _signal.Dispose();
    }
}
