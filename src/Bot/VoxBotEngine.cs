/*
 * Runs one bot's JavaScript in its own Jint engine, bounded by the sandbox settings. The
 * constructor applies the limits, exposes each IBotHost method as a __h_ global, and then executes
 * the embedded SDK script. LoadBot, CommandsJson and Dispatch call the script functions
 * __zalrerel_attach, __zalrerel_commands and __zalrerel_dispatch. Every call goes through Run,
 * which resets the limits, processes pending promise jobs, and turns script errors and limit
 * breaches into BotScriptException.
 */
namespace Zalrerel.BotManager.Core.Bot;

using System.IO;
using System.Reflection;
using Jint;
using Jint.Runtime;
using Zalrerel.BotManager.Libs;

/// <summary>
/// Her bot kendi izole JS engine'inde çalışır.
///
/// Sınırlar (Settings → Sandbox): her bot mesajı/işleyicisi için maksimum çalışma süresi, yığın belleği,
/// deyim sayısı ve özyineleme derinliği.
/// </summary>
public sealed class VoxBotEngine
{
    private readonly Engine _engine;

    public VoxBotEngine(IBotHost host)
    {
        var sandbox = AppSettings.Current.Sandbox;
        _engine = new Engine(o =>
        {
            // Each limit has a floor, so a zero or tiny setting cannot make the engine unusable.
            // For example, a TimeoutMs of 0 becomes 100 ms, and a MemoryLimitMb of 4 becomes 16 MB
            // (16 * 1024 * 1024 bytes, computed as a long).
            o.TimeoutInterval(TimeSpan.FromMilliseconds(Math.Max(100, sandbox.TimeoutMs)));
            o.LimitMemory(Math.Max(16, sandbox.MemoryLimitMb) * 1024L * 1024L);
            o.MaxStatements(Math.Max(10000, sandbox.MaxStatements));
            o.LimitRecursion(Math.Max(32, sandbox.RecursionLimit));
            o.Strict(false);
            // CLR exceptions thrown by host callbacks become catchable in script code instead of
            // ending the call outright.
            o.CatchClrExceptions(_ => true);
        });

        _engine.SetValue("__h_log", new Action<string, string>(host.Log));
        _engine.SetValue("__h_send", new Func<string, string, bool>(host.Send));
        _engine.SetValue("__h_stateGet", new Func<string, string, string?>(host.StateGet));
        _engine.SetValue("__h_stateSet", new Action<string, string, string?, bool>(host.StateSet));
        _engine.SetValue("__h_stateKeys", new Func<string, string>(host.StateKeys));
        _engine.SetValue("__h_stateDelete", new Action<string>(host.StateDelete));
        _engine.SetValue("__h_stateSave", new Action(host.StateSave));
        // JavaScript numbers arrive as double, so ids are cast to int before they reach the host.
        _engine.SetValue("__h_fetch", new Action<double, string, string>((id, url, opts) => host.Fetch((int)id, url, opts)));
        // The delay is clamped before the cast so a huge value cannot overflow int; for example,
        // 1e12 ms becomes 2147483647.
        _engine.SetValue("__h_setTimer", new Func<double, bool, int>((ms, repeat) => host.SetTimer((int)Math.Min(ms, int.MaxValue), repeat)));
        _engine.SetValue("__h_clearTimer", new Action<double>(id => host.ClearTimer((int)id)));
        _engine.SetValue("__h_meta", new Func<string>(host.MetaJson));

        // The SDK runs inside Run, so a failure there surfaces as a BotScriptException labelled
        // SDK.
        Run(() => _engine.Execute(LoadSdk(), "zalrerel-sdk.js"), "SDK");
    }

    private static string LoadSdk()
    {
        var asm = Assembly.GetExecutingAssembly();
        // First throws if no embedded resource ends with zalrerel-sdk.js.
        var name = asm.GetManifestResourceNames().First(n => n.EndsWith("zalrerel-sdk.js", StringComparison.Ordinal));
        using var stream = asm.GetManifestResourceStream(name)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public string LoadBot(string source, string sourceName)
    {
        Run(() => _engine.Execute(source, sourceName), sourceName);
        // Runs the bot source first, then returns the attach function's result as a string.
        return Run(() => _engine.Invoke("__zalrerel_attach").AsString(), "bot başlatma");
    }

    public string CommandsJson() => Run(() => _engine.Invoke("__zalrerel_commands").AsString(), "komut listesi");

    public void Dispatch(string kind, string payload, Action<string> onError)
    {
        try
        {
            // Script failures go to onError instead of propagating; any exception that is not a
            // BotScriptException still escapes to the caller.
            Run(() => _engine.Invoke("__zalrerel_dispatch", kind, payload), kind);
        }
        catch (BotScriptException e)
        {
            onError(e.Message);
        }
    }

    /// <summary>
    /// Kodu çalıştırır, bekleyen işleri (Promise zincirleri) işler ve engine'in sınır/çalışma
    /// hatalarını BotScriptException'a çevirir.
    /// </summary>
    private T Run<T>(Func<T> action, string where)
    {
        try
        {
            // süre sınırı her çağrıda baştan başlasın
            _engine.Constraints.Reset();
            var result = action();
            // Pending promise jobs started by the call are processed before the result is
            // returned.
            _engine.Advanced.ProcessTasks();
            return result;
        }
        catch (JavaScriptException e)
        {
            // The message is the location, then the JavaScript error, then the script stack on a
            // new line if there is one. TrimEnd drops the trailing space left when there is no
            // stack.
            throw new BotScriptException($"{where}: {e.Error} {(string.IsNullOrEmpty(e.JavaScriptStackTrace) ? "" : "\n" + e.JavaScriptStackTrace)}".TrimEnd(), e);
        }
        catch (System.TimeoutException e)
        {
            throw new BotScriptException($"{where}: süre sınırı aşıldı ({AppSettings.Current.Sandbox.TimeoutMs} ms). Sonsuz döngü olabilir.", e);
        }
        catch (MemoryLimitExceededException e)
        {
            throw new BotScriptException($"{where}: bellek sınırı aşıldı ({AppSettings.Current.Sandbox.MemoryLimitMb} MB).", e);
        }
        catch (StatementsCountOverflowException e)
        {
            throw new BotScriptException($"{where}: komut sayısı sınırı aşıldı. Sonsuz döngü olabilir.", e);
        }
        catch (RecursionDepthOverflowException e)
        {
            throw new BotScriptException($"{where}: özyineleme çok derin ({e.CallChain}).", e);
        }
    }

    /// <summary>
    /// Adapts a void action to the generic overload by returning a dummy 0.
    /// </summary>
    private void Run(Action action, string where) => Run(() => { action(); return 0; }, where);
}

/// <summary>
/// Carries the labelled message and keeps the original engine exception as the inner exception.
/// </summary>
public sealed class BotScriptException(string message, Exception inner) : Exception(message, inner);
