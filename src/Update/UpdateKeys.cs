/*
 * Holds the base64 public keys that ReleaseSigning.Verify tries in turn; blank entries are
 * skipped.
 */
namespace Zalrerel.BotManager.Core.Update
{
    internal static class UpdateKeys
    {
        public static readonly string[] TrustedPublicKeys =
        { "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkb6l3X4ZIMceo2Fsub7oEJoy1qe8/mibNzMgnK7ZR5VAGsqhFoQdb1f4ZcnsilVagxjRLi3vOc8KhtzStfJfFQ==" };
    }
}
