/*
 * Console command that clears the console window.
 */
using Zalrerel.BotManager.Core.Abstract;

namespace Zalrerel.BotManager.Core.Commands;

internal class CMD_CClear : VoxCommand
{
    public override void Execute(string[] args)
    {
        Console.Clear();
    }

    public override string Help()
    {
        return "cclear : Konsol ekranını temizler.";
    }
}
