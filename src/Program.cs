/*
 * Entry point: sets UTF-8 console output, then hands all arguments to Bootstrap.Run.
 */
using Zalrerel.BotManager.Core;

internal class Program
{
    private static int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        return Bootstrap.Run(args);
    }
}
