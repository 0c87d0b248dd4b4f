using Zalrerel.BotManager.Core.Abstract;
using Zalrerel.BotManager.Core.Update;
using Zalrerel.BotManager.Libs;

namespace Zalrerel.BotManager.Core.Commands;

internal class CMD_Update : VoxCommand
{
    public CMD_Update()
    {
        CMD_Name = "update";
    }

    public override void Execute(string[] args)
    {
        var sub = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        switch (sub)
        {
            case "check":
                // userInitiated: true reports the outcome on the console and ignores the skip list.
                UpdateService.CheckAsync(userInitiated: true).GetAwaiter().GetResult();
                break;
            case "status":
                // reason says why self-update is off and is printed only when canSelf is false.
                var canSelf = UpdateService.CanSelfUpdate(out var reason);
                CommandProcessor.InfoMessage(
                    $"Sürüm: {Config.VERSION} ({UpdateService.CurrentRid()}) | mod: {AppSettings.Current.Update.Mode}");
                CommandProcessor.InfoMessage("Durum: " + UpdateService.LastStatus +
                                             (UpdateService.LastCheck is { } c ? $" (son kontrol {c:HH:mm})" : ""));
                if (!canSelf) CommandProcessor.WarningMessage("Otomatik kurulum kapalı: " + reason + ".");
                break;
            case "":
                // 'update' tek başına → güncelleme bulunursa kurar, bulunmazsa bir şey yapmaz
                if (UpdateService.ReadyExePath == null)
                    UpdateService.CheckAsync(userInitiated: true).GetAwaiter().GetResult();
                if (UpdateService.ReadyExePath != null)
                    UpdateService.ApplyAndRestart();
                break;
            default:
                CommandProcessor.WarningMessage(Help());
                break;
        }
    }

    public override string Help()
    {
        return "update [check|status] : Yeni sürümü kontrol eder; 'update' tek başına bulursa hemen kurar ve yeniden başlatır.";
    }
}
