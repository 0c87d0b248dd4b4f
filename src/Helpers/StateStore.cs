/*
 * Keeps each bot's persistent key/value state as in-memory JObjects, one per sanitized file name,
 * loaded from the bot's folder at construction. Setters change an object and mark its name in
 * _dirty. A one-minute timer, a persist request or Dispose then writes the dirty files. Each
 * JObject is locked on its own for reads and edits, while _ioLock serializes disk writes and
 * deletes so a save and a delete of the same file cannot interleave.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zalrerel.BotManager.Core.Commands;

namespace Zalrerel.BotManager.Core.Helpers;

/// <summary>
/// Botun kalıcı durumu (state.* API'si).
///
/// Her dosya (varsayılan "general") için durumu belleğe yüklenmiş bir
/// JSON belgesi olarak saklar. Değişen dosyalar dakikada bir (ya da
/// persist istendiğinde hemen) dosya başına atomik olarak (geçici dosyaya
/// yazıp üzerine taşıma) kaydedilir. Her botun dosyaları kendi klasöründedir.
/// </summary>
public sealed class StateStore : IDisposable
{
    private static readonly Regex SafeName = new("[^A-Za-z0-9_\\-]", RegexOptions.Compiled);

    private readonly string _dir;
    private readonly System.Threading.Timer _autoSave;
    private readonly ConcurrentDictionary<string, JObject> _files = new();
    private readonly ConcurrentDictionary<string, bool> _dirty = new();
    private readonly object _ioLock = new();

    public StateStore(string statesRoot, string botName)
    {
        _dir = Path.Combine(statesRoot, Sanitize(botName));
        Directory.CreateDirectory(_dir);
        foreach (var f in Directory.GetFiles(_dir, "*.json"))
        {
            try
            {
                // The key is the file name without its extension. Unreadable files are skipped but
                // left on disk, and a later save under that name replaces them.
                _files[Path.GetFileNameWithoutExtension(f)] = JObject.Parse(File.ReadAllText(f));
            }
            catch (Exception ex)
            {
                CommandProcessor.WarningMessage($"[State] Bozuk dosya atlandı: {f} ({ex.Message})");
            }
        }

        // The first save runs one minute after construction, then every minute, on a thread-pool
        // thread.
        _autoSave = new System.Threading.Timer(_ => Save(), null,
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public int FileCount => _files.Count;

    public static string Sanitize(string name)
    {
        // Blank names map to 'general', and characters other than letters, digits, '_' and '-'
        // become '_'. The result is then cut to 64 characters; for example, 'my bot!' becomes
        // 'my_bot_'.
        var s = SafeName.Replace(string.IsNullOrWhiteSpace(name) ? "general" : name, "_");
        return s.Length > 64 ? s[..64] : s;
    }

    // ---- API ----

    /// <summary>Yoksa null döndürür.</summary>
    public string? GetJson(string file, string key)
    {
        if (!_files.TryGetValue(Sanitize(file), out var obj)) return null;
        // Returns the value as compact JSON text, so a string value comes back quoted.
        lock (obj) return obj.TryGetValue(key, out var tok) ? tok.ToString(Formatting.None) : null;
    }

    public void SetJson(string file, string key, string? json, bool persist)
    {
        file = Sanitize(file);
        // The file's object is created on its first write.
        var obj = _files.GetOrAdd(file, _ => new JObject());
        lock (obj)
        {
            // Null or the text 'undefined' deletes the key. Any other text must be valid JSON, or
            // JToken.Parse throws before the file is marked dirty.
            if (json == null || json == "undefined")
                obj.Remove(key);
            else
                obj[key] = JToken.Parse(json);
        }
        _dirty[file] = true;
        if (persist) SaveFile(file);
    }

    public string KeysJson(string file)
    {
        if (!_files.TryGetValue(Sanitize(file), out var obj)) return "[]";
        lock (obj)
        {
            return JsonConvert.SerializeObject(obj.Properties().Select(p => p.Name).ToList());
        }
    }

    public void DeleteFile(string file)
    {
        file = Sanitize(file);
        _files.TryRemove(file, out _);
        _dirty.TryRemove(file, out _);
        lock (_ioLock)
        {
            var path = Path.Combine(_dir, file + ".json");
            if (File.Exists(path)) File.Delete(path);
        }
    }

    // ---- Kalıcılık ----

    public int Save()
    {
        var saved = 0;
        // Works on a copy of the dirty names so SetJson can mark new ones meanwhile, and returns
        // how many files were written.
        foreach (var file in _dirty.Keys.ToList())
            if (SaveFile(file)) saved++;
        return saved;
    }

    private bool SaveFile(string file)
    {
        if (!_files.TryGetValue(file, out var obj)) return false;
        // The flag is cleared before writing, so a SetJson during the write marks the file again
        // and the next pass saves it.
        _dirty.TryRemove(file, out _);
        try
        {
            string text;
            lock (obj) text = obj.ToString(Formatting.Indented);
            lock (_ioLock)
            {
                // A DeleteFile since the lookup above has removed this object; writing it would
                // bring the deleted state back. A file set again since then is saved next time.
                if (!_files.TryGetValue(file, out var current) || current != obj)
                { if (current != null) _dirty[file] = true; return false; }
                var path = Path.Combine(_dir, file + ".json");
                var tmp = path + ".tmp";
                // Writing to a .tmp file and then moving it over the target keeps the previous
                // file intact if writing fails midway.
                File.WriteAllText(tmp, text);
                File.Move(tmp, path, overwrite: true);
            }
            return true;
        }
        catch (Exception ex)
        {
            // A failed write is marked dirty again, so the next timer tick retries it.
            _dirty[file] = true;
            CommandProcessor.ErrorMessage($"[State] '{file}' kaydedilemedi: {ex.Message}");
            return false;
        }
    }

    public void Dispose()
    {
        // The timer is stopped first, then pending changes get one last save.
        _autoSave.Dispose();
        Save();
    }
}
