/*
 * Contract for commands: run with string arguments, register, and supply help text.
 */
namespace Zalrerel.BotManager.Core.Abstract.Interfaces;

internal interface IVoxCommand
{
    void Execute(string[] args);
    void Register();
    string Help();
}
