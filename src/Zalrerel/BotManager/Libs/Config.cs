using System.Reflection;

namespace Zalrerel.BotManager.Libs
{
    /// <summary>
    /// Both version fields are computed once at type initialization; without the informational
    /// version attribute they are "0.0.0" and "v0.0.0".
    /// </summary>
    internal static class Config
    {
        public const string APPNAME = "Zalrerel Bot Manager";

        // SemVer — build metadata'sı ("+abc123") olmadan, gerçek güncelleştirme
        // karşılaştırması için. Kaynak: <Version> (derleme sırasında exe'ye gömülür).
        public static readonly string VERSION_NUMBER =
            (typeof(Config).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? "0.0.0").Split('+')[0];

        // Ekranda gösterilen, önekli sürüm (örn. "v2.2").
        public static readonly string VERSION = "v" + VERSION_NUMBER;
    }
}
