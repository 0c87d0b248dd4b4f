namespace Zalrerel.BotManager.Core.Runtime;

/// <summary>
/// Bir botun yaşam döngüsü durumları.
/// </summary>
internal enum BotStatus
{
    Loaded,
    Starting,
    Running,
    Reconnecting,
    Stopped,
    Failed
}
