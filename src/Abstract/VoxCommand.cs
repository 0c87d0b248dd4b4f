namespace Zalrerel.BotManager.Core.Abstract;

using Interfaces;

/// <summary>
/// Komut adı CMD_Name'den, o boşsa sınıf adındaki CMD_ öneki atılarak belirlenir.
/// </summary>
internal abstract class VoxCommand : IVoxCommand
{
    protected string CMD_Name = "";

    public void Register() => CommandProcessor.RegisterCommand(this);

    public string GetName()
    {
        // With no CMD_Name, a class CMD_Ping becomes "ping". Every CMD_ is removed, matched in any
        // case.
        return !string.IsNullOrEmpty(CMD_Name)
            ? CMD_Name
            : GetType().Name.Replace("CMD_", "", StringComparison.OrdinalIgnoreCase).ToLowerInvariant();
    }

    public abstract void Execute(string[] args);
    public abstract string Help();
}
