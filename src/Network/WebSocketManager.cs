/*
 * Keeps one WebSocket connection to the message server alive for a bot, passing each received text
 * message to MessageReceived and sending actions framed as __act text. Start launches RunAsync on
 * the thread pool, which connects with the stored cookie header and runs ReceiveLoopAsync until
 * the socket closes. It then waits with doubling, jittered delays and tries again. When the server
 * rejects the session, the relogin callback is asked for a fresh cookie header; three failures in
 * a row raise Fatal and end the loop. The socket being used is published in _ws so SendActionAsync
 * and StopAsync can reach it from other threads.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Zalrerel.BotManager.Libs;

namespace Zalrerel.BotManager.Core.Network
{
    /// <summary>
    /// Yüksek seviyeli ZalreRel mesaj bağlağı: oturum kapanınca düğümlü üstel
    /// geri çekilme ile yeniden bağlanılır, gerekirse yeniden login ile taze
    /// çerezle tekrar girilir.
    /// </summary>
    public sealed class WebSocketManager : IDisposable
    {
        private readonly string _url;
        /// <summary>
        /// Returns a new cookie header, or null when login failed; any exception it throws is
        /// turned into a Warning by SafeRelogin.
        /// </summary>
        private readonly Func<CancellationToken, Task<string?>> _relogin;
        /// <summary>
        /// Replaced after a successful relogin and used for every later connection attempt.
        /// </summary>
        private string _cookieHeader;
        /// <summary>
        /// Set only during a connection attempt and cleared in that attempt's finally block, so it
        /// is null between attempts and IsConnected then reports false.
        /// </summary>
        private ClientWebSocket? _ws;
        private CancellationTokenSource? _cts;
        private Task? _runTask;
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Raised on the run task after each successful connect, reconnects included.
        /// </summary>
        public event Action? Connected;
        public event Action<string>? Disconnected;
        public event Action<string>? MessageReceived;
        public event Action<string>? Warning;
        /// <summary>
        /// Raised when relogin has failed three times in a row; after it no further connection
        /// attempts are made.
        /// </summary>
        public event Action<string>? Fatal;

        public bool IsConnected => _ws?.State == WebSocketState.Open;

        public WebSocketManager(string url, string cookieHeader, Func<CancellationToken, Task<string?>> relogin)
        {
            _url = url;
            _cookieHeader = cookieHeader;
            _relogin = relogin;
        }

        public void Start()
        {
            _cts = new CancellationTokenSource();
            // StopAsync cancels the token created here and waits on this task.
            _runTask = Task.Run(() => RunAsync(_cts.Token));
        }

        private async Task RunAsync(CancellationToken ct)
        {
            var rc = AppSettings.Current.Reconnect;
            // Milliseconds until the next attempt; reset to the initial value after a successful
            // relogin or after a connection that stayed up longer than 30 seconds.
            var delay = rc.InitialDelayMs;
            var failedRelogins = 0;
            var rnd = new Random();

            while (!ct.IsCancellationRequested)
            {
                var needRelogin = false;
                var openedAt = DateTime.MinValue;
                var reason = "";

                using (var ws = new ClientWebSocket())
                {
                    // The header is read on every attempt, so a value replaced by relogin is used
                    // on the next connect.
                    ws.Options.SetRequestHeader("Cookie", _cookieHeader);
                    ws.Options.SetRequestHeader("User-Agent", $"ZalrerelBotManager/{Config.VERSION_NUMBER}");
                    ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                    _ws = ws;
                    try
                    {
                        await ws.ConnectAsync(new Uri(_url), ct);
                        openedAt = DateTime.UtcNow;
                        Connected?.Invoke();

                        var closed = await ReceiveLoopAsync(ws, ct);
                        needRelogin = closed.NeedRelogin;
                        reason = closed.Reason;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (WebSocketException ex) when (ex.Message.Contains("401") || ex.Message.Contains("403"))
                    {
                        // Bağlantı hiç kurulamadı: oturum geçersiz.
                        needRelogin = true;
                        // A failed connect counts as a rejected session only when the exception
                        // message contains 401 or 403; other connect failures just retry with
                        // backoff.
                        reason = ex.Message;
                    }
                    catch (Exception ex)
                    {
                        reason = ex.Message;
                    }
                    finally
                    {
                        _ws = null;
                    }
                }

                if (ct.IsCancellationRequested) break;

                // Fires only for connections that actually opened; failed connects are reported
                // only through Warning below.
                if (openedAt != DateTime.MinValue)
                    Disconnected?.Invoke(reason);
                // Uzun süre yaşamış bir bağlantı kopunca geri çekilmeyi baştan kur.
                if (openedAt != DateTime.MinValue && DateTime.UtcNow - openedAt > TimeSpan.FromSeconds(30))
                    delay = rc.InitialDelayMs;

                if (needRelogin)
                {
                    Warning?.Invoke($"Oturum sunucu tarafından reddedildi ({reason}). Yeniden login olunuyor...");
                    var fresh = await SafeRelogin(ct);
                    if (fresh != null)
                    {
                        _cookieHeader = fresh;
                        failedRelogins = 0;
                        delay = rc.InitialDelayMs;
                        continue; // yeni oturumla hemen bağlan
                    }
                    // Counts consecutive relogin failures and is reset by any success, so three
                    // failures in a row end the loop with Fatal.
                    if (++failedRelogins >= 3)
                    {
                        Fatal?.Invoke("Yeniden login 3 kez başarısız oldu. Bot token yenilenmiş ya da bot silinmiş olabilir.");
                        return;
                    }
                }

                // For example, a delay of 1000 ms adds 0–249 ms of jitter, and the next delay
                // becomes 2000 ms, capped at MaxDelayMs. Delays under 8 ms get no jitter.
                var jitter = rnd.Next(0, Math.Max(1, delay / 4));
                Warning?.Invoke($"Bağlantı yok ({(string.IsNullOrEmpty(reason) ? "kapandı" : reason)}). {Math.Round((delay + jitter) / 1000.0, 1)} sn sonra tekrar denenecek.");
                try { await Task.Delay(delay + jitter, ct); }
                catch (OperationCanceledException) { break; }
                delay = Math.Min(rc.MaxDelayMs, delay * 2);
            }
        }

        private async Task<string?> SafeRelogin(CancellationToken ct)
        {
            try { return await _relogin(ct); }
            catch (Exception ex) { Warning?.Invoke("Yeniden login hatası: " + ex.Message); return null; }
        }

        /// <summary>
        /// Returns when the server sends a close frame or the socket leaves Open. NeedRelogin is
        /// true after a PolicyViolation close or once an invalid_user message has been seen.
        /// </summary>
        private async Task<(bool NeedRelogin, string Reason)> ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
        {
            var buffer = new byte[16 * 1024];
            var needRelogin = false;
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    // Not cancelled by ct: cancelling a pending receive aborts the socket, which
                    // would cut StopAsync's close handshake. StopAsync's close ends this receive.
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        var status = ws.CloseStatus;
                        var desc = ws.CloseStatusDescription ?? "";
                        // Our own close frame is sent back so the handshake completes; errors are
                        // ignored because the connection is ending anyway.
                        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
                        return (status == WebSocketCloseStatus.PolicyViolation || needRelogin,
                                $"sunucu kapattı: {(int?)status} {desc}".Trim());
                    }
                    // Frames are gathered until EndOfMessage. A message over 16 MB throws, which
                    // ends this attempt through RunAsync's general catch.
                    if (ms.Length + result.Count > 16 * 1024 * 1024)
                        throw new InvalidDataException("Mesaj 16 MB sınırını aşıyor.");
                    ms.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                // Binary messages are read in full and then discarded.
                if (result.MessageType != WebSocketMessageType.Text) continue;
                // GetBuffer avoids a copy; the stream's length marks the valid part of it.
                var json = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                if (string.IsNullOrWhiteSpace(json)) continue;

                // invalid_user bir mesaj değil, bağlantı durumudur.
                if (json.Contains("\"invalid_user\"", StringComparison.Ordinal))
                {
                    // The substring test avoids parsing every message. Only a parsed action equal
                    // to invalid_user is swallowed, and receiving continues until the server
                    // closes. Messages that fail to parse or carry another action are passed on.
                    try
                    {
                        var parsed = Newtonsoft.Json.Linq.JObject.Parse(json);
                        if ((string?)parsed["action"] == "invalid_user")
                        {
                            needRelogin = true;
                            Warning?.Invoke($"Sunucu oturumu geçersiz saydı ({(string?)parsed["dev_data"]}).");
                            continue;
                        }
                    }
                    catch (JsonException) { }
                }
                MessageReceived?.Invoke(json);
            }
            // Reached when the socket stops being Open or the token is cancelled.
            return (needRelogin, needRelogin ? "invalid_user" : "bağlantı kapandı");
        }

        public async Task<bool> SendActionAsync(string action, string dataJson)
        {
            // Reads the published socket once and returns false instead of queueing when there is
            // no open connection.
            var ws = _ws;
            if (ws == null || ws.State != WebSocketState.Open) return false;

            // __act çerçevesi: eylem adı ve JSON verisi.
            var inner = JsonConvert.ToString(action);
            // dataJson is inserted as-is, so it must already be valid JSON. For example, action
            // move with {"x":1} gives __act:{"action":"move","data":{"x":1}}.
            var text = "__act:{\"action\":" + inner + ",\"data\":" + dataJson + "}";
            var bytes = Encoding.UTF8.GetBytes(text);

            // ClientWebSocket allows only one send at a time, so concurrent callers are serialized
            // here. The state is checked again inside the lock because the socket may close while
            // a caller waits.
            await _sendLock.WaitAsync();
            try
            {
                if (ws.State != WebSocketState.Open) return false;
                // Sending on the run token lets a stop cancel a pending send; any such failure
                // returns false.
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts?.Token ?? CancellationToken.None);
                return true;
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
            {
                return false;
            }
            finally { _sendLock.Release(); }
        }

        public async Task StopAsync()
        {
            // Captured before cancelling, because RunAsync clears _ws once its attempt ends.
            var ws = _ws;
            _cts?.Cancel();
            if (ws is { State: WebSocketState.Open })
            {
                try
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    // The handshake is limited to 3 seconds. Completing it ends the pending
                    // receive, so RunAsync sees the cancelled token and exits.
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "Bot durduruldu", timeout.Token);
                }
                catch { /* sonlandırırken hatayı yut */ }
            }
            if (_runTask != null)
            {
                // Waits at most 5 seconds for the run loop; a timeout or error is ignored.
                try { await _runTask.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
            }
        }

        public void Dispose()
        {
            // Cancels the run loop without closing the socket or waiting for it; StopAsync is the
            // path that closes the connection gracefully.
            _cts?.Cancel();
            _sendLock.Dispose();
        }
    }
}
