/*
 * Keeps one process-wide registry of bot runtimes, keyed case-insensitively by script name, where
 * the names come from the .js files in the configured bots directory. LoadAsync lets only one load
 * run at a time through a single-slot semaphore and replaces an inactive entry with a new runtime.
 * StartAsync, ReloadAsync and UnloadAsync are built on Get and LoadAsync. Watch attaches one
 * FileSystemWatcher per bot. Its change events are throttled to one per second per bot and trigger
 * a delayed ReloadAsync on the thread pool.
 */
using System.Collections.Concurrent;
using Zalrerel.BotManager.Libs;

namespace Zalrerel.BotManager.Core.Runtime;

/// <summary>Yüklü botları ve otomatik yeniden yüklemeyi yönetir.</summary>
internal static class BotRegistry
{
    /// <summary>
    /// Keys ignore case, so "MyBot" and "mybot" reach the same runtime; entries are stored under
    /// the name as it appears on disk.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BotRuntime> _bots = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, FileSystemWatcher> _watchers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Time of the last file event that scheduled a reload, per bot. OnFileChanged drops any
    /// further events that arrive within one second of it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> _lastReload = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Allows one holder at a time, so two concurrent loads of the same name cannot both build and
    /// register a runtime.
    /// </summary>
    private static readonly SemaphoreSlim _lock = new(1, 1);

    /// <summary>
    /// Returns a copied list, so callers can enumerate it while bots are added or removed.
    /// </summary>
    public static IReadOnlyCollection<BotRuntime> All => _bots.Values.ToList();

    public static BotRuntime? Get(string name)
        => _bots.TryGetValue(name, out var rt) ? rt : null;

    public static IEnumerable<string> AvailableBotNames()
    {
        var dir = AppSettings.Current.BotsDirectory;
        // A missing directory gives an empty list. Files whose names start with an underscore,
        // such as "_shared.js", are skipped, and the result is sorted ignoring case.
        return Directory.Exists(dir)
            ? Directory.GetFiles(dir, "*.js").Select(Path.GetFileNameWithoutExtension).Where(n => n != null && !n.StartsWith('_')).Select(n => n!).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            : [];
    }

    /// <summary>
    /// Maps user input to the on-disk casing, e.g. "MYBOT" becomes "MyBot" when MyBot.js exists,
    /// and gives null when no such script is found.
    /// </summary>
    public static string? ResolveName(string name)
        => AvailableBotNames().FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static async Task<BotRuntime?> LoadAsync(string name)
    {
        await _lock.WaitAsync();
        try
        {
            var resolved = ResolveName(name);
            if (resolved == null)
            {
                CommandProcessor.ErrorMessage($"'{name}' adında bot yok ({AppSettings.Current.BotsDirectory}/{name}.js).");
                return null;
            }
            // An active runtime is returned unchanged with a warning. A stopped, failed or merely
            // loaded one is disposed and replaced.
            if (_bots.TryGetValue(resolved, out var existing))
            {
                if (existing.IsActive)
                {
                    CommandProcessor.WarningMessage($"'{resolved}' çalışıyor. Yeniden yüklemek için: bot reload {resolved}");
                    return existing;
                }
                existing.Dispose();
                _bots.TryRemove(resolved, out _);
            }

            var rt = new BotRuntime(resolved, AppSettings.Current);
            // A runtime that fails to load is disposed and never registered, so the old entry
            // stays removed and the caller gets null.
            if (!rt.Load())
            {
                rt.Dispose();
                return null;
            }
            _bots[resolved] = rt;
            PrintLoaded(rt);
            return rt;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Bot varsa onu başlatır, yoksa yükleyip başlatır.</summary>
    public static async Task<bool> StartAsync(string name)
    {
        var rt = Get(name);
        // A stopped runtime has had its loop and engine torn down and cannot start again, so a new
        // one is loaded first. A runtime in the Loaded status is started as it is.
        if (rt == null || rt.Status is BotStatus.Stopped or BotStatus.Failed)
            rt = await LoadAsync(name);
        if (rt == null)
            return false;
        return await rt.StartAsync();
    }

    public static async Task StopAsync(string name)
    {
        var rt = Get(name);
        if (rt == null)
        {
            CommandProcessor.WarningMessage($"'{name}' yüklü değil.");
            return;
        }
        await rt.StopAsync();
    }

    public static async Task StopAllAsync()
    {
        // Watchers are disposed before the bots stop, so file edits during shutdown no longer
        // schedule reloads.
        foreach (var watcher in _watchers.Values) watcher.Dispose();
        _watchers.Clear();
        // Only active bots are stopped, all of them concurrently; loaded but idle ones are left
        // alone.
        await Task.WhenAll(_bots.Values.Where(b => b.IsActive).Select(b => b.StopAsync()));
    }

    public static async Task UnloadAsync(string name)
    {
        if (Get(name) is not { } bot) return;
        Unwatch(name);
        await bot.StopAsync();
        bot.Dispose();
        // Removes the entry under the runtime's own resolved name rather than the raw input.
        _bots.TryRemove(bot.Name, out _);
        CommandProcessor.InfoMessage($"'{bot.Name}' kaldırıldı.");
    }

    public static async Task<bool> ReloadAsync(string name)
    {
        var bot = Get(name);
        // Records whether the bot was running before the stop. A bot that was only loaded is
        // reloaded but not started again.
        var wasActive = bot?.IsActive ?? false;
        if (bot != null)
        {
            await bot.StopAsync();
            bot.Dispose();
            _bots.TryRemove(bot.Name, out _);
        }
        var fresh = await LoadAsync(name);
        // Example: a bot that was idle returns true as soon as the load succeeds. A bot that was
        // running returns the result of its new StartAsync.
        return fresh != null && (!wasActive || await fresh.StartAsync());
    }

    public static bool Watch(string name)
    {
        var resolved = ResolveName(name);
        if (resolved == null) return false;
        // A second Watch for the same bot returns true without creating another watcher.
        if (_watchers.ContainsKey(resolved)) return true;

        // The filter "MyBot.*" matches both MyBot.js and MyBot.json, along with any other
        // extension; OnFileChanged keeps only .js and .json.
        var watcher = new FileSystemWatcher(Path.GetFullPath(AppSettings.Current.BotsDirectory))
        {
            Filter = resolved + ".*",
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
        };
        watcher.Changed += (_, e) => OnFileChanged(resolved, e.FullPath);
        // A rename is treated like a content change, using the new path.
        watcher.Renamed += (_, e) => OnFileChanged(resolved, e.FullPath);
        watcher.EnableRaisingEvents = true;
        _watchers[resolved] = watcher;
        return true;
    }

    public static bool Unwatch(string name)
    {
        var key = _watchers.Keys.FirstOrDefault(k => k.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (key == null || !_watchers.TryRemove(key, out var watcher)) return false;
        watcher.Dispose();
        return true;
    }

    public static bool IsWatched(string name) => _watchers.ContainsKey(name);

    private static void OnFileChanged(string name, string path)
    {
        // Editörler tek kayıt için art arda birkaç olay üretir; JSON'daki jeton da.
        if (!path.EndsWith(".js", StringComparison.OrdinalIgnoreCase) && !path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return;
        var now = DateTime.UtcNow;
        // Example: events at 0.0 s and 0.4 s schedule a single reload, while a further event at
        // 1.2 s schedules another.
        if (_lastReload.TryGetValue(name, out var last) && now - last < TimeSpan.FromSeconds(1)) return;
        _lastReload[name] = now;
        // Runs on the thread pool so the watcher callback returns at once. The 300 ms delay gives
        // the writer time to finish before the script is read again.
        _ = Task.Run(async () =>
        {
            await Task.Delay(300);
            CommandProcessor.InfoMessage($"[{name}] Dosya değişti, yeniden yükleniyor...");
            await ReloadAsync(name);
        });
    }

    private static void PrintLoaded(BotRuntime bot)
    {
        var token = bot.Credentials.BotToken ?? "";
        // Example: the 12-character token "abcdefghijkl" shows as "abcd****ijkl". A token of 8
        // characters or fewer, or a missing one, shows only "****".
        var masked = token.Length > 8 ? token[..4] + "****" + token[^4..] : "****";
        CommandProcessor.SuccessMessage("================================================");
        CommandProcessor.SuccessMessage($"  Bot yüklendi: {bot.Name}");
        CommandProcessor.SuccessMessage("================================================");
        CommandProcessor.InfoMessage($"  Dosya:       {bot.ScriptPath}");
        CommandProcessor.InfoMessage($"  Ad / Sürüm:  {(string.IsNullOrEmpty(bot.Info.Name) ? bot.Name : bot.Info.Name)} {bot.Info.Version}");
        CommandProcessor.InfoMessage($"  Açıklama:    {(string.IsNullOrEmpty(bot.Info.Description) ? "-" : bot.Info.Description)}");
        CommandProcessor.InfoMessage($"  Komutlar:    {bot.Info.Commands}{(bot.Info.Legacy ? " (v1 tarzı bot, uyumluluk modu)" : "")}");
        CommandProcessor.InfoMessage($"  Bot token:   {masked}  (kaynak: {bot.Credentials.Source})");
        CommandProcessor.SuccessMessage("================================================");
    }
}
