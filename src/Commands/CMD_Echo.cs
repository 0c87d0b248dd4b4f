/*
 * Console command that prints each argument on its own line. Arguments starting with '$' are
 * instead looked up as variables: loaded bots' names or script paths, or the application version.
 */
using Zalrerel.BotManager.Core.Abstract;

namespace Zalrerel.BotManager.Core.Commands;

internal class CMD_Echo : VoxCommand
{
    public CMD_Echo()
    {
        CMD_Name = "echo";
    }

    public override void Execute(string[] args)
    {
        foreach (string arg in args)
        {
            if (arg.StartsWith("$"))
            {
                EchoVariables(arg);
            }
            else
            {
                Console.WriteLine(arg);
            }
        }
    }

    private void EchoVariables(string arg)
    {
        switch (arg)
        {
            case "$botpath":
            case "$botname":
                // Prints one line per loaded bot, running or not. Names match case-sensitively, so
                // '$BotName' is reported as unknown.
                var running = Runtime.BotRegistry.All.ToList();
                if (running.Count == 0) CommandProcessor.ErrorMessage("Yüklü bot yok.");
                foreach (var b in running)
                    CommandProcessor.InfoMessage(arg == "$botpath" ? b.ScriptPath : b.Name);
                break;
            case "$version":
                CommandProcessor.InfoMessage(Libs.Config.VERSION);
                break;
            default:
                CommandProcessor.ErrorMessage("Bilinmeyen değişken: " + arg);
                break;
        }
    }

    public override string Help()
    {
        return "echo <metin|$botname|$botpath|$version> : Metni ya da değişkeni yazdırır.";
    }
}
