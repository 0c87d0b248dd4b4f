/*
 * Starts the built program as a child process in a fresh temp directory through ProgramProcess,
 * feeds it stdin and sends it signals, then asserts on exit codes and the captured output. Run
 * returns the exit code and the output. The disposable form lets a test wait for text, close stdin
 * or signal the program while it runs.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace Zalrerel.BotManager.Tests;

/// <summary>The console and the command line, through the built program.</summary>
public class ConsoleTests
{
    [Fact]
    public void Options_help_and_unknown_exit_codes()
    {
        var dir = Wait.TempDir();
        // --help exits with 0 and prints the usage line. An unknown option, or --bot without a
        // value, exits with 2.
        var help = ProgramProcess.Run(dir, "", "--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("Kullanım: Zalrerel.BotManager [--bot <ad>[,<ad>]] [--headless]", help.Output);

        var unknown = ProgramProcess.Run(dir, "", "--nope");
        Assert.Equal(2, unknown.Code);
        Assert.Contains("Bilinmeyen parametre: --nope", unknown.Output);

        Assert.Equal(2, ProgramProcess.Run(dir, "", "--bot").Code);
    }

    [Fact]
    public void Interactive_prompt_runs_commands_and_exits()
    {
        var (code, output) = ProgramProcess.Run(Wait.TempDir(), "help\necho a | version\nnope\necho $version\nexit\n", "--no-update-check");

        Assert.Equal(0, code);
        Assert.Contains("Zalrerel Bot Manager Version : v", output);
        foreach (var line in new[] { "help :", "exit :", "cclear :", "version :", "echo <metin", "bot list |", "update [check|status]" })
            Assert.Contains(line, output);
        // "echo a | version": both commands, in order.
        var a = output.IndexOf("$ a\n", StringComparison.Ordinal);
        // a > 0 shows that the echo output was found before the test looks for the version text
        // after it.
        Assert.True(a > 0, output);
        Assert.True(output.IndexOf("Zalrerel Bot Manager Version", a, StringComparison.Ordinal) > a);
        Assert.Contains("Komut 'nope' bulunamadı. Komutları listelemek için 'help' yazın.", output);
        // Some line of output must be an HH:MM:SS time, a space and a three-part version.
        Assert.Matches(@"\d\d:\d\d:\d\d v\d+\.\d+\.\d+\n", output);
        Assert.EndsWith("Görüşürüz ;)", output.TrimEnd());
    }

    [Fact]
    public void Headless_and_closed_stdin_end_on_SIGTERM()
    {
        using var headless = new ProgramProcess(Wait.TempDir(), ["--headless", "--no-update-check"]);
        // Headless with no --bot warns but keeps running. SIGTERM ends it with code 0 and the
        // farewell line.
        headless.WaitFor("konsolsuz modda çalışıyor");
        Assert.Contains("--headless ile en az bir --bot verilmeli.", headless.Output);
        headless.Sigterm();
        Assert.Equal(0, headless.WaitForExit());
        Assert.Contains("Görüşürüz ;)", headless.Output);

        // Closed stdin keeps the program (and its bots) running until a signal.
        using var piped = new ProgramProcess(Wait.TempDir(), ["--no-update-check"]);
        piped.CloseInput();
        piped.WaitFor("Version :");
        // The pause gives the program time to exit at end of input, which it must not do.
        Thread.Sleep(300);
        Assert.DoesNotContain("Görüşürüz", piped.Output);
        piped.Sigterm();
        Assert.Equal(0, piped.WaitForExit());
        Assert.Contains("Görüşürüz ;)", piped.Output);
    }

    [Fact]
    public void Prompt_with_redirected_output_ends_on_Ctrl_C_and_SIGTERM()
    {
        // Redirected output without --headless still reads commands from stdin, which stays open.
        foreach (var signal in new Action<ProgramProcess>[] { p => p.Sigint(), p => p.Sigterm() })
        {
            using var prompt = new ProgramProcess(Wait.TempDir(), ["--no-update-check"]);
            prompt.WaitFor("Version :");
            signal(prompt);
            // Both SIGINT and SIGTERM must end the prompt with code 0 within ten seconds.
            Assert.Equal(0, prompt.WaitForExit(10000));
            Assert.Contains("Görüşürüz ;)", prompt.Output);
        }
    }

    [Fact]
    public void Settings_file_written_when_missing_and_defaults_when_malformed()
    {
        var dir = Wait.TempDir();
        // A first run in an empty directory writes appsettings.json with defaults, such as the API
        // base URL and five messages per rate window, and creates the bots folder.
        Assert.Equal(0, ProgramProcess.Run(dir, "exit\n", "--no-update-check").Code);
        var written = JObject.Parse(File.ReadAllText(Path.Combine(dir, "appsettings.json")));
        Assert.Equal("https://zalrerel.com", (string?)written["ApiBaseUrl"]);
        Assert.Equal(5, (int)written["RateLimit"]!["MessagesPerWindow"]!);
        Assert.True(Directory.Exists(Path.Combine(dir, "bots")));

        var bad = Wait.TempDir();
        // A truncated settings file is reported and defaults are used for the run. The file is
        // left exactly as it was, and the bots folder is still created.
        File.WriteAllText(Path.Combine(bad, "appsettings.json"), "{ \"BotsDirectory\": ");
        var (code, output) = ProgramProcess.Run(bad, "exit\n", "--no-update-check");
        Assert.Equal(0, code);
        Assert.Contains("[Ayarlar] appsettings.json okunamadı, varsayılanlar kullanılıyor:", output);
        Assert.Equal("{ \"BotsDirectory\": ", File.ReadAllText(Path.Combine(bad, "appsettings.json")));
        Assert.True(Directory.Exists(Path.Combine(bad, "bots")));
    }
}
