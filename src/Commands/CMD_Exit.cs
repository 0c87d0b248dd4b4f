/*
 * Console command that only sets Bootstrap.MustExit; it stops nothing itself.
 */
using Zalrerel.BotManager.Core.Abstract;

namespace Zalrerel.BotManager.Core.Commands;

internal class CMD_Exit : VoxCommand
{
    public override void Execute(string[] args)
    {
        Bootstrap.MustExit = true;
    }

    public override string Help()
    {
        return "exit : Uygulamayı kapatır.";
    }
}
