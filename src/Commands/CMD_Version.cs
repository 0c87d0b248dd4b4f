/*
 * Console command that prints a fixed multi-line text banner, then the application name and
 * version from Config.
 */
using Zalrerel.BotManager.Core.Abstract;

namespace Zalrerel.BotManager.Core.Commands;

internal class CMD_Version : VoxCommand
{
    public override void Execute(string[] args)
    {
        CommandProcessor.SuccessMessage("___    __                                   \r\n__ |  / /_________  ____________  _________ \r\n__ | / /_  __ \\_  |/_/_  __ \\  / / /__  __ \\\r\n__ |/ / / /_/ /_>  < _  / / / /_/ /__  /_/ /\r\n_____/  \\____//_/|_| /_/ /_/\\__,_/ _  .___/ \r\n                                   /_/      ");
        Console.WriteLine(Libs.Config.APPNAME + " Version : " + Libs.Config.VERSION);
    }

    public override string Help()
    {
        return "version : Derleyici sürümünü gösterir.";
    }
}
