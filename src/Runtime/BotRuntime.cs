/*
 * Runs one bot script. Load reads the .js file, lets the script engine report its metadata on a
 * dedicated event loop, and resolves credentials without opening any network connection.
 * StartAsync then logs in, builds the rate limiter and WebSocketManager, and turns connection,
 * disconnection and message events into posts on the loop. Calls from the script arrive through
 * the IBotHost members, which check allowed actions, send through the rate limiter and provide
 * timers, state and fetches. StopAsync runs the script's stop handler, drains queued sends,
 * cancels, logs out and tears everything down, after which this instance cannot start again.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zalrerel.BotManager.Core.Bot;
using Zalrerel.BotManager.Core.Classes;
using Zalrerel.BotManager.Core.Helpers;
using Zalrerel.BotManager.Core.Network;
using Zalrerel.BotManager.Libs;

namespace Zalrerel.BotManager.Core.Runtime;

/// <summary>
/// Bir botun çalışma zamanı: script kapsayıcısı, olay döngüsü, zamanlayıcılar,
/// WebSocket/API bileşenleri ve hız sınırlayıcı.
/// </summary>
internal sealed class BotRuntime : IBotHost, IDisposable
{
    /// <summary>Tek script'in kurabileceği en fazla zamanlayıcı (unutulmuş setInterval sızıntısına karşı).</summary>
    private const int MaxTimers = 500;

    private const int MaxConcurrentFetches = 8;

    /// <summary>Bota izin verilen işlemler.</summary>
    private static readonly HashSet<string> AllowedActions = new(StringComparer.Ordinal)
    {
        "msg_send", "msg_delete", "typing_start", "typing_stop", "usr_activity", "update_presence",
        "get_room_users", "get_online_friends", "find_user_voice_room", "join_room", "leave_room",
        "move_user", "deafen_user", "undeafen_user", "kick_from_room",
    };

    private readonly AppSettings _settings;
    /// <summary>
    /// Never recreated. Once StopAsync or Dispose cancels it, this instance's logins and fetches
    /// receive a cancelled token, which is why the registry builds a new runtime in order to start
    /// again.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Stays null until Load succeeds and goes back to null in DisposeLoop; every member that uses
    /// it checks for null first.
    /// </summary>
    private BotEventLoop? _loop;
    private VoxBotEngine? _engine;
    private StateStore? _state;
    private RateLimiter? _limiter;
    private WebSocketManager? _ws;
    private ApiManager? _api;
    /// <summary>
    /// Set from the login response, replaced by ReloginAsync, and reported to the script through
    /// MetaJson.
    /// </summary>
    private string _userKey = "";
    private string _nickname = "";

    // En fazla bu kadar betik-talep-araç çağrısı eşzamanlı çalışır; kilitlenen sunucu için üst sınır.
    private readonly SemaphoreSlim _fetchSlots = new(MaxConcurrentFetches);

    public string Name { get; }
    public string ScriptPath { get; }
    public BotStatus Status { get; private set; } = BotStatus.Stopped;
    public string StatusDetail { get; private set; } = "";
    public BotInfo Info { get; private set; } = new();
    public BotCredentials Credentials { get; private set; } = new();
    public DateTime? StartedAt { get; private set; }
    public int ConnectCount { get; private set; }
    public int ErrorCount { get; private set; }
    public BotLogger Logger { get; }
    /// <summary>
    /// Starting counts as active, so a second StartAsync during login returns true without logging
    /// in again.
    /// </summary>
    public bool IsActive => Status is BotStatus.Running or BotStatus.Reconnecting or BotStatus.Starting;

    public BotRuntime(string name, AppSettings settings)
    {
        Name = name;
        _settings = settings;
        // Example: the name "MyBot" gives BotsDirectory combined with "MyBot.js", so the
        // registry's name is also the file name.
        ScriptPath = Path.Combine(settings.BotsDirectory, name + ".js");
        Logger = new BotLogger(settings.LogsDirectory, name);
    }

    // ------------------------------------------------------------------
    // Yaşam döngüsü
    // ------------------------------------------------------------------

    /// <summary>Script'i okur ve module.exports kontratını yoklar. Ağ bağlantısı açmaz.</summary>
    public bool Load()
    {
        if (!File.Exists(ScriptPath))
        {
            Logger.Error($"Bot dosyası bulunamadı: {ScriptPath}");
            return false;
        }

        var source = File.ReadAllText(ScriptPath);
        // Exceptions reported by the loop are counted in ErrorCount and logged, so a failing
        // handler does not stop the bot.
        _loop = new BotEventLoop(Name, ex =>
        {
            ErrorCount++;
            Logger.Error($"Olay döngüsü hatası: {ex.Message}");
        });
        _state = new StateStore(_settings.StatesDirectory, Name);

        try
        {
            // The engine is created inside the loop call, so it lives on the same loop that later
            // dispatches every event to it. The load is passed a 30-second limit.
            var infoJson = _loop.Invoke(() =>
            {
                _engine = new VoxBotEngine(this);
                return _engine.LoadBot(source, Path.GetFileName(ScriptPath));
            }, TimeSpan.FromSeconds(30));
            // If the script reports JSON that deserializes to null, default metadata is used
            // instead.
            Info = JsonConvert.DeserializeObject<BotInfo>(infoJson) ?? new BotInfo();
        }
        catch (Exception ex)
        {
            // Unwrap takes out one AggregateException layer, so the log shows the script's own
            // error message.
            Logger.Error($"Bot yüklenemedi: {Unwrap(ex).Message}");
            DisposeLoop();
            return false;
        }

        Credentials = BotCredentials.Resolve(Name, _settings.BotsDirectory, Info.BotToken, Info.ApiKey);
        Info.BotToken = Info.ApiKey = null; // kimlik bilgileri yalnızca Credentials'ta tutulur
        if (!Credentials.IsComplete)
        {
            Logger.Error($"Bot token veya API key eksik. '{Path.Combine(_settings.BotsDirectory, Name + ".json")}' dosyasına ekleyin (şablon için: bot new).");
            DisposeLoop();
            return false;
        }
        // A Source starting with "JS" means the credentials came from the script file rather than
        // a separate JSON file.
        if (Credentials.Source.StartsWith("JS", StringComparison.Ordinal))
        {
            Logger.Warn($"Kimlik bilgileri JS dosyasından okundu. Botu paylaşırken anahtarınız da gider; '{Name}.json' dosyasına taşıyın.");
        }

        // Loaded is not an active status, so the registry's StartAsync and this StartAsync both go
        // ahead from here.
        Status = BotStatus.Loaded;
        StatusDetail = "";
        return true;
    }

    /// <summary>Login + WebSocket bağlantısı + kayıptan kurtarma. Kopunca kendi yeniden bağlanır.</summary>
    public async Task<bool> StartAsync()
    {
        if (_engine == null || _loop == null)
        {
            Logger.Error("Bot yüklenmemiş.");
            return false;
        }
        if (IsActive)
        {
            Logger.Warn("Bot zaten çalışıyor.");
            return true;
        }

        Status = BotStatus.Starting;
        Logger.Info("API login deneniyor...");

        // A failed login before this one left its ApiManager here.
        _api?.Dispose();
        _api = new ApiManager();
        if (!await _api.LoginBotAsync(Credentials.ApiKey, Credentials.BotToken, _cts.Token))
        {
            // The failed ApiManager stays in _api until the next StartAsync or DisposeLoop
            // disposes it.
            Fail($"Login başarısız: {_api.LastError}");
            return false;
        }
        _userKey = _api.BotUserKey;
        _nickname = _api.BotNickname;
        Logger.Success($"Login başarılı ({_nickname}). WebSocket'e bağlanılıyor: {_settings.WebSocketUrl}");

        var rate = _settings.RateLimit;
        // A new limiter is built for each start from the current settings, with its warnings
        // routed to this bot's log.
        _limiter = new RateLimiter(rate.MessagesPerWindow, rate.WindowSeconds, rate.MaxQueuedMessages, Logger.Warn);
        // ReloginAsync is handed to the socket manager as a callback that returns a new cookie
        // header, or null when the login fails.
        _ws = new WebSocketManager(_settings.WebSocketUrl, _api.CookieHeader, ReloginAsync);

        _ws.Connected += () =>
        {
            ConnectCount++;
            Status = BotStatus.Running;
            StatusDetail = "";
            Logger.Success(ConnectCount == 1 ? "WebSocket bağlantısı açıldı." : $"Yeniden bağlanıldı (#{ConnectCount}).");
            // Runs on every connection, including reconnects; a ConnectCount of 1 marks the first
            // connection.
            Post("connected", "{}");
        };
        _ws.Disconnected += reason =>
        {
            if (_cts.IsCancellationRequested) return; // kasıtlı durdurma
            Status = BotStatus.Reconnecting;
            StatusDetail = reason;
            Post("disconnected", JsonConvert.SerializeObject(new { reason }));
        };
        _ws.MessageReceived += text =>
        {
            // Only the trace log is cut to 2000 characters plus an ellipsis; the script always
            // receives the full text.
            Logger.Trace($"<< {(text.Length > 2000 ? text[..2000] + "…" : text)}");
            Post("ws", text);
        };
        _ws.Warning += Logger.Warn;
        _ws.Fatal += msg =>
        {
            // StopAsync keeps the Failed status, so the registry reloads this bot on the next
            // start. It runs first, so it still sees the bot active and logs out; the Failed
            // status is set before it passes its first wait.
            _ = StopAsync();
            Fail(msg);
        };

        // StartAsync returns true once the socket has been started, not once it has connected;
        // Running is set later by the Connected handler.
        StartedAt = DateTime.Now;
        _ws.Start();
        return true;
    }

    /// <summary>Oturum sona erince arka plan yeniden login yapar; çerezi döndürür.</summary>
    private async Task<string?> ReloginAsync(CancellationToken ct)
    {
        // The new session logs in before the current one is touched, so a failed relogin leaves
        // _api as it was and returns null.
        var api = new ApiManager();
        if (!await api.LoginBotAsync(Credentials.ApiKey, Credentials.BotToken, ct))
        {
            Logger.Error($"Yeniden login başarısız: {api.LastError}");
            api.Dispose();
            return null;
        }
        var old = _api;
        _api = api;
        // The old manager is disposed only after _api points at the new one.
        old?.Dispose();
        _userKey = api.BotUserKey;
        _nickname = api.BotNickname;
        Logger.Success("Yeniden login başarılı.");
        return api.CookieHeader;
    }

    public async Task StopAsync()
    {
        // Returns early only after a completed stop. A Failed bot goes through teardown again,
        // with each step guarded by a null check.
        if (_cts.IsCancellationRequested && Status == BotStatus.Stopped)
            return;
        // Captured before any state changes; it decides below whether a logout is needed.
        var wasActive = IsActive;

        if (_loop != null && _engine != null)
        {
            // Any exception from the stop handler, which has a 5-second limit, is logged as a
            // warning and shutdown continues.
            try { _loop.Invoke(() => { _engine.Dispatch("stop", "", OnScriptError); return 0; }, TimeSpan.FromSeconds(5)); }
            catch (Exception ex) { Logger.Warn($"onStop tamamlanamadı: {ex.Message}"); }
        }

        if (_limiter != null)
        {
            // Waits at most 20 × 100 ms, about two seconds, for queued sends to drain before the
            // socket is closed.
            for (var i = 0; i < 20 && _limiter.Pending > 0; i++) // kuyrukta kalan giden mesajları bekle
                await Task.Delay(100);
        }

        // Cancellation comes after the drain, so queued messages still had an open socket to go
        // out on.
        _cts.Cancel();
        if (_ws != null) await _ws.StopAsync();
        // Logs out only a session that was active and has an API key.
        if (_api != null && wasActive && Credentials.ApiKey != null)
            await _api.LogoutAsync(Credentials.ApiKey); // en son login'i düzgünce kapat
        DisposeLoop();
        // Failed is kept so the registry reloads this bot on its next start instead of reusing it.
        if (Status != BotStatus.Failed) Status = BotStatus.Stopped;
        Logger.Info("Bot durduruldu.");
    }

    private void Fail(string message)
    {
        Status = BotStatus.Failed;
        StatusDetail = message;
        Logger.Error(message);
    }

    // ------------------------------------------------------------------
    // Konsol yardımcıları
    // ------------------------------------------------------------------

    public string? CommandsJson()
    {
        if (_loop == null || _engine == null) return null;
        // Any failure, including an engine error, is reported to the console as null.
        try { return _loop.Invoke(() => _engine.CommandsJson(), TimeSpan.FromSeconds(5)); }
        catch { return null; }
    }

    public int PendingEvents => _loop?.PendingCount ?? 0;
    public int ActiveTimers => _loop?.TimerCount ?? 0;
    public int PendingMessages => _limiter?.Pending ?? 0;

    /// <summary>Olayı bot döngüsüne verir. Döngü o sırada kapanıyorsa sessizce düşer.</summary>
    private void Post(string kind, string payload)
    {
        // Local copies keep a concurrent DisposeLoop from turning either field to null between the
        // check and the post.
        var loop = _loop;
        var engine = _engine;
        if (loop == null || engine == null) return;
        loop.Post(() => engine.Dispatch(kind, payload, OnScriptError));
    }

    private void OnScriptError(string message)
    {
        ErrorCount++;
        Logger.Error(message);
    }

    // ------------------------------------------------------------------
    // IBotHost — yalnızca olay döngüsü üzerinden çağrılır
    // ------------------------------------------------------------------

    void IBotHost.Log(string level, string text)
    {
        // Unknown levels fall through to the plain Logger.Log.
        switch (level)
        {
            case "error": Logger.Error(text); break;
            case "warn": Logger.Warn(text); break;
            case "info": Logger.Info(text); break;
            case "trace": Logger.Trace(text); break;
            default: Logger.Log(text); break;
        }
    }

    bool IBotHost.Send(string action, string dataJson)
    {
        // The action name is checked with ordinal comparison, so "MSG_SEND" is rejected.
        if (!AllowedActions.Contains(action))
        {
            Logger.Warn($"'{action}' işlemine botlar için izin verilmiyor.");
            return false;
        }
        var ws = _ws;
        // A disconnected socket makes the call return false; nothing is queued for later.
        if (ws == null || !ws.IsConnected) return false;
        // The payload is only checked to parse as JSON; the original string is what gets sent.
        try { JToken.Parse(dataJson); }
        catch { Logger.Warn($"'{action}' için geçersiz veri."); return false; }

        Logger.Trace($">> {action} {dataJson}");
        var limiter = _limiter;
        // Only msg_send counts toward the rate window and the queue cap, while room actions bypass
        // both. A full queue makes the call return false.
        return limiter != null && limiter.Enqueue(() => ws.SendActionAsync(action, dataJson), action == "msg_send");
    }

    string? IBotHost.StateGet(string file, string key) => _state?.GetJson(file, key);
    void IBotHost.StateSet(string file, string key, string json, bool persist) => _state?.SetJson(file, key, json, persist);
    /// <summary>
    /// Without a state store the script sees an empty key list.
    /// </summary>
    string IBotHost.StateKeys(string file) => _state?.KeysJson(file) ?? "[]";
    void IBotHost.StateDelete(string file) => _state?.DeleteFile(file);
    void IBotHost.StateSave() => _state?.Save();

    void IBotHost.Fetch(int requestId, string url, string optionsJson)
    {
        // The token is captured once, so a later stop cancels both the wait for a slot and the
        // request.
        var ct = _cts.Token;
        _ = Task.Run(async () =>
        {
            // At most eight fetches run at once. The slot is released in finally even when the
            // request throws.
            await _fetchSlots.WaitAsync(ct).ConfigureAwait(false);
            string payload;
            try { payload = await HttpManager.FetchAsync(url, optionsJson, ct); }
            finally { _fetchSlots.Release(); }
            // The result is posted back through the loop together with requestId, so the script
            // can pair it with the request that started it.
            Post("fetch", JsonConvert.SerializeObject(new { requestId, payload }));
        }, ct);
    }

    int IBotHost.SetTimer(int ms, bool repeat)
    {
        var loop = _loop ?? throw new InvalidOperationException("Bot durmuş.");
        // Throws into the script once 500 timers are active, rather than letting them pile up.
        if (loop.TimerCount >= MaxTimers)
            throw new InvalidOperationException($"En fazla {MaxTimers} zamanlayıcı kurulabilir (clearTimeout/clearInterval unutulmuş olabilir).");
        // id is declared before the call so the lambda captures the variable and sees the assigned
        // value. If SetTimer returns 7, every firing dispatches "7".
        var id = 0;
        id = loop.SetTimer(ms, repeat, () => _engine?.Dispatch("timer", id.ToString(), OnScriptError));
        return id;
    }

    void IBotHost.ClearTimer(int id) => _loop?.ClearTimer(id);

    /// <summary>
    /// sessionId is ConnectCount, which grows by one with each connection, and ownerUserKey is
    /// always empty.
    /// </summary>
    string IBotHost.MetaJson()
        => JsonConvert.SerializeObject(new { botName = Name, userKey = _userKey, nickname = _nickname, ownerUserKey = "", owners = Credentials.Owners, sessionId = ConnectCount, version = Config.VERSION_NUMBER });

    // ------------------------------------------------------------------
    // Temizlik
    // ------------------------------------------------------------------

    private void DisposeLoop()
    {
        // Each part is set to null after disposal, so the repeated calls from Load failures,
        // StopAsync and Dispose skip parts already released.
        _limiter?.Dispose();
        _limiter = null;
        _ws?.Dispose();
        _ws = null;
        _api?.Dispose();
        _api = null;
        _loop?.Dispose();
        _loop = null;
        _engine = null;
        _state?.Dispose();
        _state = null;
    }

    /// <summary>
    /// Unwraps only one level, and only when an inner exception exists.
    /// </summary>
    private static Exception Unwrap(Exception ex)
        => ex is AggregateException { InnerException: { } inner } ? inner : ex;

    public void Dispose()
    {
        // Cancels and tears down without running the script's stop handler or logging out;
        // StopAsync does those.
        _cts.Cancel();
        DisposeLoop();
    }
}
