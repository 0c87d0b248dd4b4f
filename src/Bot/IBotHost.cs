/*
 * Declares the host operations a bot script can call: logging, sending actions, per-file JSON
 * state get, set, list, delete and save, fetches keyed by a request id, timers, and metadata
 * returned as JSON.
 */
namespace Zalrerel.BotManager.Core.Bot;

/// <summary>
/// JS'in çağırabildiği tek sınır.
/// </summary>
public interface IBotHost
{
    void Log(string level, string text);
    bool Send(string action, string dataJson);
    string? StateGet(string file, string key);
    void StateSet(string file, string key, string json, bool persist);
    string StateKeys(string file);
    void StateDelete(string file);
    void StateSave();
    void Fetch(int requestId, string url, string optionsJson);
    int SetTimer(int ms, bool repeat);
    void ClearTimer(int id);
    string MetaJson();
}
