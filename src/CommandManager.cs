/*
 * Registers the built-in console commands with CommandProcessor, which keeps them in a list and
 * resolves names against it.
 */
using Zalrerel.BotManager.Core.Abstract;
using Zalrerel.BotManager.Core.Commands;

namespace Zalrerel.BotManager.Core
{
    internal class CommandManager
    {
        public static void RegisterAllCommands()
        {
            // Lookup takes the first name match, so this order decides which command wins if two
            // share a name.
            CommandProcessor.RegisterCommand(new CMD_Help());
            CommandProcessor.RegisterCommand(new CMD_Exit());
            CommandProcessor.RegisterCommand(new CMD_CClear());
            CommandProcessor.RegisterCommand(new CMD_Version());
            CommandProcessor.RegisterCommand(new CMD_Echo());
            CommandProcessor.RegisterCommand(new CMD_BOT());
            CommandProcessor.RegisterCommand(new CMD_Update());
        }
    }
}
