using System.Security.Cryptography;

namespace Zalrerel.BotManager.Core.Update
{
    /// <summary>Güncelleme manifesti (version.json) ECDSA-P256 imzasıyla, gömülü açık anahtarlara karşı doğrulanır.
    ///
    /// Anahtar üretimi: Zalrerel.BotManager --generate-update-key &lt;gizli.pem&gt;
    /// İmzalama: Zalrerel.BotManager --sign-manifest &lt;yol/version.json&gt; --key &lt;gizli.pem&gt;  → &lt;yol/version.json&gt;.sig</summary>
    internal static class ReleaseSigning
    {
        /// <summary>Geçersiz imza ya da gömülü anahtarlardan hiçbiriyle eşleşmeme durumunda false.</summary>
        public static bool Verify(byte[] manifestBytes, string signatureBase64)
        {
            byte[] sig;
            // Trim tolerates a trailing newline in the .sig file; bad base64 returns false instead
            // of throwing.
            try { sig = Convert.FromBase64String(signatureBase64.Trim()); }
            catch (FormatException) { return false; }
            // Any single matching key is enough, so more than one key can be trusted at the same
            // time.
            foreach (var keyB64 in UpdateKeys.TrustedPublicKeys)
            {
                if (string.IsNullOrWhiteSpace(keyB64)) continue;
                using var ecdsa = ECDsa.Create();
                // A malformed embedded key throws here instead of returning false.
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(keyB64), out _);
                if (ecdsa.VerifyData(manifestBytes, sig, HashAlgorithmName.SHA256))
                    return true;
            }
            return false;
        }

        /// <summary>En az bir gömülü anahtar tanımlı mı?</summary>
        public static bool HasTrustedKey
            => UpdateKeys.TrustedPublicKeys.Any(k => !string.IsNullOrWhiteSpace(k));

        /// <summary>Yeni ECDSA-P256 anahtarı: gizli anahtarı dosyaya yazar (var olan dosyanın üzerine yazmayı reddeder),
        /// açık anahtarın base64'ünü (SubjectPublicKeyInfo) döndürür.</summary>
        public static string GenerateKey(string privateKeyPath)
        {
            if (File.Exists(privateKeyPath))
                throw new IOException($"{privateKeyPath} zaten var; üzerine yazılmaz.");
            // GetFullPath gives a bare file name a directory, so GetDirectoryName is not empty.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(privateKeyPath))!);
            using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            File.WriteAllText(privateKeyPath, ecdsa.ExportPkcs8PrivateKeyPem());
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(privateKeyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);  // 0600
            return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
        }

        /// <summary>manifestPath (tipik version.json) imzalanır → &lt;manifestPath&gt;.sig.</summary>
        public static string Sign(string manifestPath, string privateKeyPath)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(File.ReadAllText(privateKeyPath));
            // Signs the exact file bytes, so any later edit, including reformatting or line-ending
            // changes, breaks verification.
            string b64 = Convert.ToBase64String(ecdsa.SignData(File.ReadAllBytes(manifestPath), HashAlgorithmName.SHA256));
            // Checking against the embedded keys refuses to write a .sig that this build would
            // reject.
            if (!Verify(File.ReadAllBytes(manifestPath), b64))
                throw new CryptographicException("İmza, exe'ye gömülü açık anahtarlarla doğrulanamadı. UpdateKeys.cs'teki anahtar bu gizli anahtarın eşi değil.");
            string sigPath = manifestPath + ".sig";
            // An existing .sig next to the manifest is overwritten.
            File.WriteAllText(sigPath, b64);
            return sigPath;
        }

        public static string Sha256File(string path)
        {
            using var stream = File.OpenRead(path);
            // Lowercase hex, 64 characters, the same form as ReleaseAsset.Sha256.
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
    }
}
