/*
 * Runs the interactive prompt and sends typed lines to the registered commands. All console output
 * goes through one lock, so text from other threads does not interleave with the prompt.
 * RunInteractive reads lines until Bootstrap.MustExit is set or stdin ends, and Process splits
 * each line into pipe-separated commands and looks each one up by name. Bootstrap sets Headless
 * before any output, which switches writing to timestamped, uncoloured lines.
 */
using System.Collections.Generic;
using Zalrerel.BotManager.Core.Abstract;
using Zalrerel.BotManager.Core.Runtime;

namespace Zalrerel.BotManager.Core
{
    internal static class CommandProcessor
    {
        private static readonly List<VoxCommand> RegisteredCommands = new();
        internal static bool Headless { get; set; }
        private static readonly object ConsoleLock = new();

        public static void RunInteractive()
        {
            // The version banner comes from the registered version command, so RegisterAllCommands
            // must already have run.
            Process("version");
            while (!Bootstrap.MustExit)
            {
                lock (ConsoleLock) Console.Write("$ ");
                string? input;
                try { input = Console.ReadLine(); }
                catch (IOException) { input = null; }
                // Null means end of input, and an IOException from ReadLine is treated the same
                // way.
                if (input == null)
                {
                    // stdin kapandı (pipe bitti); botlar çalışmaya devam etsin diye kapanış sinyali beklenir
                    Bootstrap.WaitForShutdown();
                    return;
                }
                Process(input);
            }
        }

        public static void Process(string input)
        {
            // Example: "echo a | help" gives two commands, "echo" with args ["a"] and "help" with
            // none; empty pieces between pipes are dropped.
            foreach (var command in input.Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                var name = parts[0];
                var args = parts.Skip(1).ToArray();

                var cmd = RegisteredCommands.Find(c => c.GetName().Equals(name, StringComparison.OrdinalIgnoreCase));
                if (cmd == null)
                {
                    ErrorMessage($"Komut '{name}' bulunamadı. Komutları listelemek için 'help' yazın.");
                    continue;
                }
                try { cmd.Execute(args); }
                catch (Exception ex) { ErrorMessage($"Komut '{name}' çalıştırılırken hata oluştu: {ex.Message}"); }
                // Once a command has set MustExit, the remaining piped commands on the same line
                // are skipped.
                if (Bootstrap.MustExit) break;
            }
        }

        internal static void RegisterCommand(VoxCommand command) => RegisteredCommands.Add(command);
        internal static List<VoxCommand> GetRegisteredCommands() => RegisteredCommands;

        internal static void ErrorMessage(string text) => Write(text, ConsoleColor.Red);
        internal static void WarningMessage(string text) => Write(text, ConsoleColor.Yellow);
        internal static void SuccessMessage(string text) => Write(text, ConsoleColor.Green);
        internal static void InfoMessage(string text) => Write(text, ConsoleColor.Cyan);
        internal static void PlainMessage(string text) => Write(text, null);

        private static void Write(string text, ConsoleColor? color)
        {
            lock (ConsoleLock)
            {
                if (Headless)
                {
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {text}");
                    return;
                }
                // The previous colour is put back after each line so a coloured message does not
                // tint later plain output.
                var saved = Console.ForegroundColor;
                if (color.HasValue) Console.ForegroundColor = color.Value;
                Console.WriteLine(text);
                Console.ForegroundColor = saved;
            }
        }
    }
}
