/*
 * Writes each bot's messages to a per-day log file in its own folder, optionally echoing them to a
 * console callback with the bot name in front, and reads back the last lines for display. Appends
 * and tail reads take the same lock, so on one instance they never overlap.
 */
using Zalrerel.BotManager.Core.Helpers;

namespace Zalrerel.BotManager.Core.Runtime;

public sealed class BotLogger
{
    private readonly string _botName;
    private readonly string _dir;
    private readonly object _lock = new();

    public BotLogger(string logsRoot, string botName)
    {
        _botName = botName;
        _dir = Path.Combine(logsRoot, StateStore.Sanitize(botName));
        Directory.CreateDirectory(_dir);
    }

    /// <summary>
    /// The path is computed on every call, so a write just after local midnight goes to the next
    /// day's yyyy-MM-dd.log.
    /// </summary>
    public string CurrentFile => Path.Combine(_dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log");

    public void Info(string text) => Write("INFO", text, CommandProcessor.InfoMessage);
    public void Success(string text) => Write("OK", text, CommandProcessor.SuccessMessage);
    public void Warn(string text) => Write("WARN", text, CommandProcessor.WarningMessage);
    public void Error(string text) => Write("ERROR", text, CommandProcessor.ErrorMessage);
    public void Log(string text) => Write("LOG", text, CommandProcessor.PlainMessage);
    /// <summary>
    /// Trace passes no console callback, so its text reaches only the file.
    /// </summary>
    public void Trace(string text) => Write("TRACE", text, null);

    private void Write(string level, string text, Action<string>? console)
    {
        if (console != null) console($"[{_botName}] {text}");
        try
        {
            lock (_lock)
                File.AppendAllText(CurrentFile, $"{DateTime.Now:HH:mm:ss.fff} [{level}] {text}{Environment.NewLine}");
        }
        catch { /* log dosyası kilitliyse UI akışını bozma */ }
    }

    /// <summary>Son <paramref name="lines"/> satırı (UI için).</summary>
    public IEnumerable<string> Tail(int lines)
    {
        var f = CurrentFile;
        if (!File.Exists(f)) return Array.Empty<string>();
        lock (_lock)
        {
            var all = File.ReadAllLines(f);
            return all.Skip(Math.Max(0, all.Length - lines)).ToArray();
        }
    }
}
