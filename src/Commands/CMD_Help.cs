/*
 * Console command that prints the help line of every command, in the order
 * CommandProcessor.GetRegisteredCommands returns them.
 */
using Zalrerel.BotManager.Core.Abstract;

namespace Zalrerel.BotManager.Core.Commands;

internal class CMD_Help : VoxCommand
{
    public CMD_Help()
    {
        CMD_Name = "help";
    }

    public override void Execute(string[] args)
    {
        foreach (var cmd in CommandProcessor.GetRegisteredCommands())
        {
            Console.WriteLine(cmd.Help());
        }
    }

    public override string Help()
    {
        return "help : Yardım mesajlarını gösterir.";
    }
}
