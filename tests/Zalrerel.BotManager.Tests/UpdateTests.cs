using Xunit;
using Zalrerel.BotManager.Core.Update;
using Zalrerel.BotManager.Libs;

namespace Zalrerel.BotManager.Tests;

/// <summary>Update status and check, rollback, and release signing.</summary>
public class UpdateTests
{
    /// <summary>The built program under its published name (the apphost), in a folder of its own.</summary>
    private static string PublishedCopy()
    {
        var dir = Wait.TempDir();
        foreach (var f in Directory.GetFiles(AppContext.BaseDirectory))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        return dir;
    }

    private static (int Code, string Output) RunExe(string dir, string stdin, params string[] args)
    {
        using var p = new ProgramProcess(dir, args, exe: Path.Combine(dir, "Zalrerel.BotManager"));
        p.Input(stdin);
        p.CloseInput();
        return (p.WaitForExit(), p.Output);
    }

    [Fact]
    public void Update_status_turns_self_update_off_only_under_dotnet()
    {
        var underDotnet = ProgramProcess.Run(Wait.TempDir(), "update status\nexit\n", "--no-update-check").Output;
        Assert.Contains($"Sürüm: {Config.VERSION} ({UpdateService.CurrentRid()}) | mod: auto", underDotnet);
        Assert.Contains("Durum: Henüz kontrol edilmedi.", underDotnet);
        Assert.Contains("Otomatik kurulum kapalı: uygulama 'dotnet' ile çalıştırılıyor (geliştirme ortamı).", underDotnet);

        var published = RunExe(PublishedCopy(), "update status\nexit\n", "--no-update-check").Output;
        Assert.Contains("Durum: Henüz kontrol edilmedi.", published);
        Assert.DoesNotContain("Otomatik kurulum kapalı", published);
    }

    [Fact]
    public void Start_removes_installed_downloads_and_keeps_newer_ones()
    {
        var dir = PublishedCopy();
        File.WriteAllText(Path.Combine(dir, "appsettings.json"), "{ \"Update\": { \"Mode\": \"off\" } }");
        var updates = Path.Combine(dir, "updates");
        foreach (var v in new[] { "1.0.0", Config.VERSION_NUMBER, "99.0.0", "not-a-version" })
            Directory.CreateDirectory(Path.Combine(updates, v));
        File.WriteAllText(Path.Combine(updates, "handshake-old"), "");
        File.SetLastWriteTimeUtc(Path.Combine(updates, "handshake-old"), DateTime.UtcNow.AddMinutes(-20));
        File.WriteAllText(Path.Combine(updates, "handshake-new"), "");

        var output = RunExe(dir, "update status\nexit\n").Output;
        Assert.Contains("Durum: Kapalı (Update.Mode = off).", output);
        Assert.Equal(["99.0.0", "not-a-version"], Directory.GetDirectories(updates).Select(Path.GetFileName).Order());
        Assert.False(File.Exists(Path.Combine(updates, "handshake-old")));
        Assert.True(File.Exists(Path.Combine(updates, "handshake-new")));
    }

    [Fact]
    public void Update_check_verifies_the_manifest_signature_and_compares_versions()
    {
        var files = Wait.TempDir();
        var key = Path.Combine(files, "..", Guid.NewGuid().ToString("N") + ".pem");
        var trusted = UpdateKeys.TrustedPublicKeys[0];
        UpdateKeys.TrustedPublicKeys[0] = ReleaseSigning.GenerateKey(key);
        try
        {
            string Manifest(string name, string version, bool sign = true)
            {
                var path = Path.Combine(files, name);
                File.WriteAllText(path, $$"""{ "version": "{{version}}", "notes": "yenilikler", "assets": {} }""");
                if (sign) ReleaseSigning.Sign(path, key);
                return name;
            }
            using var server = new StandIn(files);
            using var ws = new Workspace(new { Update = new { Mode = "auto" } });
            string Check(string manifest)
            {
                AppSettings.Current.Update.ManifestUrl = $"{server.Url}/files/{manifest}";
                return ws.Run("update check");
            }

            Check(Manifest("unsigned.json", "99.0.0", sign: false));
            Assert.Equal("İmza dosyası (version.json.sig) bulunamadı; güncelleme reddedildi.", UpdateService.LastStatus);

            var tampered = Manifest("tampered.json", "1.0.0");
            File.WriteAllText(Path.Combine(files, tampered), """{ "version": "99.0.0", "notes": "", "assets": {} }""");
            Assert.Contains("version.json imzası GEÇERSİZ; güncelleme reddedildi.", Check(tampered));

            Assert.Contains($"[Güncelleme] Güncel (v{Config.VERSION_NUMBER}).", Check(Manifest("same.json", Config.VERSION_NUMBER)));
            Check(Manifest("beta.json", "99.0.0-beta"));
            Assert.Equal("Geçersiz sürüm: 99.0.0-beta", UpdateService.LastStatus);

            var newer = Check(Manifest("newer.json", "99.0.0"));
            Assert.Contains($"[Güncelleme] Yeni sürüm: v99.0.0 (sizdeki {Config.VERSION}). yenilikler", newer);
            Assert.Contains("Otomatik kurulamıyor (uygulama 'dotnet' ile çalıştırılıyor", newer);
            Assert.Equal("99.0.0", UpdateService.Available?.Version);
            Assert.Null(UpdateService.ReadyExePath);
            Assert.Contains("Durum: v99.0.0 var, otomatik kurulamıyor", ws.Run("update status"));
        }
        finally { UpdateKeys.TrustedPublicKeys[0] = trusted; }
    }

    [Fact]
    public void Signature_covers_the_exact_bytes()
    {
        var dir = Wait.TempDir();
        var key = Path.Combine(dir, "k.pem");
        var manifest = Path.Combine(dir, "version.json");
        File.WriteAllText(manifest, "{ \"version\": \"3.0.0\" }\n");
        var publicKey = ReleaseSigning.GenerateKey(key);

        var trusted = UpdateKeys.TrustedPublicKeys[0];
        UpdateKeys.TrustedPublicKeys[0] = publicKey;
        try
        {
            var sig = File.ReadAllText(ReleaseSigning.Sign(manifest, key));
            var bytes = File.ReadAllBytes(manifest);
            Assert.True(ReleaseSigning.Verify(bytes, sig + "\n"));
            bytes[^1] = (byte)'\r';
            Assert.False(ReleaseSigning.Verify(bytes, sig));
            Assert.False(ReleaseSigning.Verify(File.ReadAllBytes(manifest), "bu base64 değil"));
        }
        finally { UpdateKeys.TrustedPublicKeys[0] = trusted; }
        Assert.False(ReleaseSigning.Verify(File.ReadAllBytes(manifest), File.ReadAllText(manifest + ".sig")));
    }

    [Fact]
    public void Key_generation_and_signing_from_the_command_line()
    {
        var dir = Wait.TempDir();
        var generated = ProgramProcess.Run(dir, "", "--generate-update-key", "keys/k.pem");
        Assert.Equal(0, generated.Code);
        Assert.Contains("Açık anahtar (Core/Update/UpdateKeys.cs içine):", generated.Output);
        var key = Path.Combine(dir, "keys", "k.pem");
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(key));
        var again = ProgramProcess.Run(dir, "", "--generate-update-key", "keys/k.pem");
        Assert.NotEqual(0, again.Code);
        Assert.Contains("zaten var; üzerine yazılmaz.", again.Output);

        File.WriteAllText(Path.Combine(dir, "version.json"), "{}");
        using (var noKey = new ProgramProcess(dir, ["--sign-manifest", "version.json"], env: new Dictionary<string, string> { ["ZALREREL_UPDATE_KEY"] = "" }))
        {
            Assert.Equal(2, noKey.WaitForExit());
            Assert.Contains("--key <gizli-anahtar.pem> ya da ZALREREL_UPDATE_KEY gerekli.", noKey.Output);
        }
        var withKey = ProgramProcess.Run(dir, "", "--sign-manifest", "version.json", "--key", key);
        Assert.NotEqual(0, withKey.Code);
        Assert.Contains("İmza, exe'ye gömülü açık anahtarlarla doğrulanamadı.", withKey.Output);
        using (var fromEnv = new ProgramProcess(dir, ["--sign-manifest", "version.json"], env: new Dictionary<string, string> { ["ZALREREL_UPDATE_KEY"] = key }))
        {
            Assert.NotEqual(0, fromEnv.WaitForExit());
            Assert.Contains("İmza, exe'ye gömülü açık anahtarlarla doğrulanamadı.", fromEnv.Output);
        }
        Assert.False(File.Exists(Path.Combine(dir, "version.json.sig")));
    }

    [Fact]
    public void Rollback_swaps_in_the_old_executable_when_there_is_one()
    {
        var dir = PublishedCopy();
        var exe = Path.Combine(dir, "Zalrerel.BotManager");
        var none = RunExe(dir, "", "--rollback");
        Assert.Equal(1, none.Code);
        Assert.Contains("Geri dönülecek sürüm yok", none.Output);

        File.Copy(exe, exe + ".old");
        File.AppendAllText(exe + ".old", "eski");
        var length = new FileInfo(exe + ".old").Length;
        var done = RunExe(dir, "", "--rollback");
        Assert.Equal(0, done.Code);
        Assert.Contains("Önceki sürüme dönüldü.", done.Output);
        Assert.Equal(length, new FileInfo(exe).Length);
        Assert.True(File.Exists(exe + ".rollback"));
        Assert.False(File.Exists(exe + ".old"));
    }
}
