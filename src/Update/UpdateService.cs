/*
 * Keeps the running executable up to date. A timer or a user request fetches a release manifest
 * and accepts it only when its detached signature verifies. It then downloads the package for the
 * current runtime identifier, checks its size and hash, and extracts the new executable into a
 * per-version folder under updates. Installing renames the current executable to a backup and
 * copies the new one into place. It then exits for systemd, or starts the new process and waits
 * for a handshake file, rolling back and skip-listing the version if none appears. One single-slot
 * semaphore keeps checks and installs from overlapping.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Zalrerel.BotManager.Core.Runtime;
using Zalrerel.BotManager.Libs;

namespace Zalrerel.BotManager.Core.Update;

internal static class UpdateService
{
    /// <summary>
    /// CheckAsync and ApplyAndRestart both take this with a zero timeout, so a second caller gives
    /// up at once instead of queuing.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);
    private static Timer? _checkTimer, _applyTimer;
    private static string[] _baseArgs = Array.Empty<string>();
    private static bool _headless;

    /// <summary>
    /// Set once a newer signed manifest passes the version and skip checks. ReadyExePath and
    /// ReadyVersion are set only after hash checking and extraction, and a failed handshake clears
    /// them again.
    /// </summary>
    public static ReleaseManifest? Available { get; private set; }
    public static string? ReadyExePath { get; private set; }
    public static string? ReadyVersion { get; private set; }
    public static string LastStatus { get; private set; } = "Henüz kontrol edilmedi.";
    public static DateTime? LastCheck { get; private set; }

    private static UpdateSettings Settings => AppSettings.Current.Update;
    /// <summary>
    /// Null falls back to auto, and the value is trimmed and lower-cased. Only off, notify and auto
    /// are tested, so any other value downloads like auto but never installs on a schedule.
    /// </summary>
    private static string Mode => (Settings.Mode ?? "auto").Trim().ToLowerInvariant();
    private static string ExePath => Environment.ProcessPath ?? "";
    private static string ExeDir => Path.GetDirectoryName(ExePath) ?? AppContext.BaseDirectory;
    private static string UpdatesDir => Path.Combine(ExeDir, "updates");
    private static string OldExePath => ExePath + ".old";       // olası geri dönüş için
    private static string SkipFile => Path.Combine(UpdatesDir, "skip.json");

    public static void Start(string[] baseArgs, bool headless)
    {
        _baseArgs = baseArgs;
        _headless = headless;
        CleanupOldDownloads();
        // Old downloads are pruned even when updates are off; with off, no timer is created.
        if (Mode == "off") { LastStatus = "Kapalı (Update.Mode = off)."; return; }

        // The interval is at least one hour, so CheckIntervalHours 0 gives 1 h. The first check
        // runs 5 s after start, and its task is discarded because CheckAsync records failures in
        // LastStatus.
        var interval = TimeSpan.FromHours(Math.Max(1, Settings.CheckIntervalHours));
        _checkTimer = new Timer(_ => _ = CheckAsync(userInitiated: false), null, TimeSpan.FromSeconds(5), interval);
        if (headless)   // GUI'de kurma, kapanışta ApplyOnExit ile yapılır
            _applyTimer = new Timer(_ => TryScheduledApply(), null,
                TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    /// <summary>Bu kurulum otomatik kurabiliyor mu?</summary>
    public static bool CanSelfUpdate(out string reason)
    {
        // Only the published executable can swap itself. Under the dotnet host, the process path
        // names dotnet instead. The name is compared whole: on Linux and macOS it has no extension.
        var exeName = Path.GetFileName(ExePath);
        if (!exeName.Equals("Zalrerel.BotManager", StringComparison.OrdinalIgnoreCase) &&
            !exeName.Equals("Zalrerel.BotManager.exe", StringComparison.OrdinalIgnoreCase))
        { reason = "uygulama 'dotnet' ile çalıştırılıyor (geliştirme ortamı)"; return false; }
        if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
        { reason = "Docker içinde: güncelleme yeni imajla yapılır"; return false; }
        if (!ReleaseSigning.HasTrustedKey)
        { reason = "bu derlemede güncelleme imza anahtarı yok"; return false; }
        // Write access is probed with a throwaway file in the updates folder; any failure,
        // including creating the folder, reports the executable's folder as not writable.
        try
        {
            Directory.CreateDirectory(UpdatesDir);
            var probe = Path.Combine(UpdatesDir, ".write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
        }
        catch { reason = $"'{ExeDir}' klasörüne yazılamıyor"; return false; }
        reason = ""; return true;
    }

    public static async Task<bool> CheckAsync(bool userInitiated)
    {
        // WaitAsync(0) returns false at once while another check or install holds the gate; only a
        // user request is told why.
        if (!await _gate.WaitAsync(0))
        {
            if (userInitiated) CommandProcessor.InfoMessage("[Güncelleme] Zaten kontrol ediliyor.");
            return false;
        }
        try
        {
            LastCheck = DateTime.Now;
            var m = await FetchVerifiedManifestAsync();
            if (m == null) return false;

            // Both versions must parse as System.Version. Components compare numerically, so
            // remote 1.10.0 beats local 1.9.3.
            if (!Version.TryParse(m.Version, out var remote) || !Version.TryParse(Config.VERSION_NUMBER, out var local))
            { LastStatus = "Geçersiz sürüm: " + m.Version; return false; }

            if (remote <= local)
            { LastStatus = $"Güncel (v{Config.VERSION_NUMBER})."; if (userInitiated) CommandProcessor.SuccessMessage("[Güncelleme] " + LastStatus); return false; }
            if (!userInitiated && IsSkipped(m.Version))
            { LastStatus = $"v{m.Version} daha önce başarısız oldu, otomatik denenmiyor ('update' ile zorlanabilir)."; return false; }

            Available = m;
            if (ReadyVersion == m.Version) return true; // zaten indirilmiş

            CommandProcessor.WarningMessage(
                $"[Güncelleme] Yeni sürüm: v{m.Version} (sizdeki {Config.VERSION})." +
                (string.IsNullOrWhiteSpace(m.Notes) ? "" : " " + m.Notes));

            // This runs after the version is announced, so an install that cannot replace itself
            // still shows a download link, preferring the platform asset URL over the manifest's
            // own.
            if (!CanSelfUpdate(out var why))
            {
                LastStatus = $"v{m.Version} var, otomatik kurulamıyor: {why}.";
                CommandProcessor.WarningMessage($"[Güncelleme] Otomatik kurulamıyor ({why}). İndir: {AssetFor(m)?.Url ?? m.Url}");
                return false;
            }
            // In notify mode an automatic check stops before downloading; a user-initiated check
            // downloads in any mode.
            if (Mode == "notify" && !userInitiated)
            { LastStatus = $"v{m.Version} var. Kurmak için: update"; CommandProcessor.WarningMessage("[Güncelleme] Kurmak için: update"); return false; }

            return await DownloadAsync(m);
        }
        catch (Exception ex)
        {
            // Network, parse and download errors end here, including a package larger than
            // declared. The message goes to LastStatus, and the gate is still released in finally.
            LastStatus = "Kontrol başarısız: " + ex.Message;
            if (userInitiated) CommandProcessor.ErrorMessage("[Güncelleme] " + LastStatus);
            return false;
        }
        finally { _gate.Release(); }
    }

    /// <summary>version.json'ı indirir ve imzayı doğrular. İmzası tutmayan manifest ASLA kullanılmaz.</summary>
    private static async Task<ReleaseManifest?> FetchVerifiedManifestAsync()
    {
        var url = Settings.ManifestUrl;
        if (string.IsNullOrWhiteSpace(url)) { LastStatus = "ManifestUrl boş."; return null; }
        using var http = NewClient(TimeSpan.FromSeconds(15));

        // A failed manifest request throws to CheckAsync's handler; only a failed request for the
        // .sig file is handled here.
        var bytes = await http.GetByteArrayAsync(url);
        string sig;
        try { sig = await http.GetStringAsync(url + ".sig"); }
        catch (HttpRequestException)
        { LastStatus = "İmza dosyası (version.json.sig) bulunamadı; güncelleme reddedildi."; Warn(LastStatus); return null; }

        if (!ReleaseSigning.HasTrustedKey)
        { LastStatus = "Bu derlemede imza anahtarı yok; güncelleme doğrulanamaz."; return null; }

        if (!ReleaseSigning.Verify(bytes, sig))
        {
            LastStatus = "version.json imzası GEÇERSİZ; güncelleme reddedildi. (Sunucudaki dosya değiştirilmiş olabilir.)";
            CommandProcessor.ErrorMessage("[Güncelleme] " + LastStatus);
            return null;
        }
        return JsonConvert.DeserializeObject<ReleaseManifest>(Encoding.UTF8.GetString(bytes));
    }
    private static async Task<bool> DownloadAsync(ReleaseManifest m)
    {
        var asset = AssetFor(m);
        if (asset == null) { LastStatus = $"v{m.Version} bu platform ({CurrentRid()}) için yayınlanmamış."; Warn(LastStatus); return false; }
        // Before downloading, the manifest must give a positive size of at most 300 MiB
        // (314,572,800 bytes) and a 64-character SHA-256 string.
        if (asset.Size <= 0 || asset.Size > 300L * 1024 * 1024 || asset.Sha256.Length != 64)
        { LastStatus = "Manifest'teki paket bilgisi geçersiz."; Warn(LastStatus); return false; }

        var dir = Path.Combine(UpdatesDir, m.Version);
        Directory.CreateDirectory(dir);
        var zip = Path.Combine(dir, "package.zip");

        LastStatus = $"v{m.Version} indiriliyor..."; CommandProcessor.InfoMessage("[Güncelleme] " + LastStatus);
        // ResponseHeadersRead streams the body rather than buffering it, so the loop can stop as
        // soon as more bytes arrive than were declared.
        using (var http = NewClient(TimeSpan.FromMinutes(15)))
        using (var resp = await http.GetAsync(asset.Url, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            await using var src = await resp.Content.ReadAsStreamAsync();
            await using var dst = File.Create(zip);
            var buf = new byte[81920];
            long total = 0; int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                total += n;
                if (total > asset.Size) throw new InvalidDataException("İndirilen dosya manifest'te yazan boyuttan büyük.");
                await dst.WriteAsync(buf.AsMemory(0, n));
            }
        }
        // The file must match the declared size exactly, which catches a short download. Its
        // SHA-256 must also equal the manifest value, compared case-insensitively.
        if (new FileInfo(zip).Length != asset.Size || !ReleaseSigning.Sha256File(zip).Equals(asset.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(zip);
            LastStatus = "İndirilen paketin özeti (SHA-256) tutmuyor; silindi.";
            CommandProcessor.ErrorMessage("[Güncelleme] " + LastStatus);
            return false;
        }

        var exeName = Path.GetFileName(ExePath);
        var extracted = Path.Combine(dir, exeName + ".new");
        using (var za = ZipFile.OpenRead(zip))
        {
            // An entry matches only when its full path equals the running executable's file name,
            // so the executable must sit at the archive root.
            var entry = za.Entries.FirstOrDefault(e => e.FullName.Equals(exeName, StringComparison.OrdinalIgnoreCase));
            if (entry == null) { LastStatus = $"Pakette {exeName} yok."; Warn(LastStatus); return false; }
            entry.ExtractToFile(extracted, overwrite: true);
        }
        File.Delete(zip);
        // Outside Windows, the extracted file gets mode 755 (owner read/write/execute, group and
        // others read/execute) so it can run after the swap.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(extracted, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                                            UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                                            UnixFileMode.OtherRead | UnixFileMode.OtherExecute);

        ReadyExePath = extracted;   // dezip edilmiş dosya (nokta.exe.new)
        ReadyVersion = m.Version;
        // Only headless auto mode installs without a user command, so only that case promises a
        // scheduled install.
        LastStatus = _headless && Mode == "auto"
            ? $"v{m.Version} hazır; {(Settings.ApplyAt == "now" ? "hemen" : Settings.ApplyAt + "'te")} kurulacak."
            : $"v{m.Version} hazır; uygulama kapanınca kurulacak (hemen kurmak için: update).";
        CommandProcessor.SuccessMessage("[Güncelleme] " + LastStatus);
        // With ApplyAt set to now, the install starts on a pool thread and is not awaited.
        if (_headless && Mode == "auto" && Settings.ApplyAt == "now") _ = Task.Run(TryScheduledApply);
        return true;
    }

    /// <summary>
    /// İndirilen sürümü kur ve bu süreci yeni sürümle değiştir.
    /// Akış: botları kapat → exe takas et → yeni süreci BAŞLAT ve el sıkışmasını (handshake)
    /// bekle → tamam: eski süreç çıkar (auto-start yok); yok/çöktüyse: eski sürüme geri dön.
    /// </summary>
    public static bool ApplyAndRestart()
    {
        if (ReadyExePath == null || !File.Exists(ReadyExePath))
        { CommandProcessor.WarningMessage("[Güncelleme] Kurulmaya hazır sürüm yok."); return false; }
        // If a check or another install holds the gate, this call does nothing and reports
        // failure.
        if (!_gate.Wait(0)) return false;
        try
        {
            var newVer = ReadyVersion!;
            // Active bot names are captured before stopping, so the same set can be restarted on
            // failure or passed to the new process.
            var bots = BotRegistry.All.Where(b => b.IsActive).Select(b => b.Name).ToList();
            CommandProcessor.WarningMessage($"[Güncelleme] v{newVer} kuruluyor. Botlar kısa süreliğine durduruluyor: " + (bots.Count == 0 ? "-" : string.Join(", ", bots)));
            BotRegistry.StopAllAsync().Wait(TimeSpan.FromSeconds(15));

            // When the swap fails, the executable is unchanged, so the bots are restarted and
            // nothing more is attempted.
            if (!SwapIn())          // exe'yi yerinde değiştir
            { RestartBots(bots); return false; }

            if (Environment.GetEnvironmentVariable("INVOCATION_ID") != null)
            {
                // systemd: gerçek exe'yi Restart=always yeniden başlatır; kendimiz başlatırsak çift örnek doğar.
                CommandProcessor.InfoMessage("[Güncelleme] systemd altında: süreç kapanıyor, servis yeni sürümle yeniden başlatacak.");
                Bootstrap.ExitForUpdate();
                return true;
            }

            var handshakeFile = Path.Combine(UpdatesDir, $"handshake-{Guid.NewGuid():N}");
            var psi = new ProcessStartInfo(ExePath) { UseShellExecute = false, WorkingDirectory = Environment.CurrentDirectory };
            foreach (var a in _baseArgs) psi.ArgumentList.Add(a);
            // Active bots are passed as one comma-separated value; for example, bots a and b give
            // --bot a,b.
            if (bots.Count > 0) { psi.ArgumentList.Add("--bot"); psi.ArgumentList.Add(string.Join(",", bots)); }
            psi.ArgumentList.Add("--update-handshake"); psi.ArgumentList.Add(handshakeFile);

            Process? child = null;
            try { child = Process.Start(psi); } catch (Exception ex) { CommandProcessor.ErrorMessage("[Güncelleme] Yeni sürüm başlatılamadı: " + ex.Message); }

            var deadline = DateTime.UtcNow.AddSeconds(30);
            // Polls every 250 ms for up to 30 s. It stops early when the handshake file appears or
            // the child exits, and a failed start leaves child null and skips the wait.
            while (child != null && DateTime.UtcNow < deadline && !File.Exists(handshakeFile) && !child.HasExited)
                Thread.Sleep(250);

            // Success needs only the file to exist; a child that wrote it and then exited still
            // counts.
            if (child != null && File.Exists(handshakeFile))
            {
                try { File.Delete(handshakeFile); } catch { }
                Bootstrap.ExitForUpdate();      // yeni süreç ayakta; bu süreç çıkar (auto-start yok)
                return true;
            }

            CommandProcessor.ErrorMessage($"[Güncelleme] v{newVer} 30 sn içinde ayağa kalkmadı. Eski sürüme dönülüyor.");
            // The child and any processes it started are killed and given up to 5 s to exit before
            // the old executable is moved back.
            try { if (child is { HasExited: false }) { child.Kill(entireProcessTree: true); child.WaitForExit(5000); } } catch { }
            RollbackSwap();
            MarkSkipped(newVer);
            ReadyExePath = null; ReadyVersion = null;
            LastStatus = $"v{newVer} kurulamadı, v{Config.VERSION_NUMBER}'de kalındı.";
            RestartBots(bots);   // geri dönülen sürüm hâlâ çalışıyor: botları geri başlat
            return false;
        }
        finally { _gate.Release(); }
    }

    /// <summary>Sessiz kurulum: süreç zaten kapanıyor, sadece exe'yi değiştirip çık (headless 'update' komutu).</summary>
    public static void ApplyOnExit()
    {
        // Any mode: outside auto a package is downloaded only on the user's request, and its status
        // promised the install on close.
        if (ReadyExePath == null || !File.Exists(ReadyExePath)) return;
        // Only the file swap happens here. No new process is started and no handshake is awaited,
        // so the new version takes effect on the next launch.
        if (SwapIn())
            CommandProcessor.SuccessMessage($"[Güncelleme] v{ReadyVersion} kuruldu; bir sonraki açılışta etkin. (Sorun olursa: --rollback)");
    }

    /// <summary>exe → exe.old, dezip edilen exe → exe. Çalışıp çalışmadığı fark etmeksizin güvenli
    /// (Linux inode mantığı; Windows'ta aynı dizindeki çalışan exe yeniden adlandırılabilir).</summary>
    private static bool SwapIn()
    {
        try
        {
            // Any earlier backup is deleted first, because File.Move without overwrite fails when
            // the .old name already exists.
            if (File.Exists(OldExePath)) File.Delete(OldExePath);
            File.Move(ExePath, OldExePath);                 // çalışan exe'yi yedek isme al
            try { File.Copy(ReadyExePath!, ExePath); }      // yeni dosyayı orijinal ismiyle yerleştir
            catch { File.Move(OldExePath, ExePath); throw; } // hata olursa geri çevir
            return true;
        }
        catch (Exception ex)
        { CommandProcessor.ErrorMessage("[Güncelleme] Dosya değiştirilemedi: " + ex.Message); return false; }
    }
    private static void RollbackSwap()
    {
        try { File.Move(OldExePath, ExePath, overwrite: true); }
        catch (Exception ex) { CommandProcessor.ErrorMessage($"[Güncelleme] Geri alma başarısız: {ex.Message}. Elle: {OldExePath} → {ExePath}"); }
    }

    /// <summary>Önceki sürüme dön: mevcut exe → exe.rollback, exe.old → exe. (Yeniden başlatma sizde.)</summary>
    public static int ManualRollback()
    {
        if (!File.Exists(OldExePath)) { Console.Error.WriteLine("Geri dönülecek sürüm yok (" + OldExePath + ")."); return 1; }
        var bad = ExePath + ".rollback";
        if (File.Exists(bad)) File.Delete(bad);
        // The current executable is kept as .rollback, replacing any earlier one, before the
        // backup takes its name.
        File.Move(ExePath, bad);
        File.Move(OldExePath, ExePath);
        Console.WriteLine("Önceki sürüme dönüldü. Uygulamayı yeniden açın. (Geri alınan sürüm: " + bad + ")");
        return 0;
    }
    private static void TryScheduledApply()
    {
        if (ReadyExePath == null || Mode != "auto") return;
        // Unless ApplyAt is now, it must equal the local time as HH:mm; for example, 03:30 matches
        // any tick from 03:30:00 to 03:30:59.
        if (Settings.ApplyAt != "now" && DateTime.Now.ToString("HH:mm") != Settings.ApplyAt) return;
        ApplyAndRestart();
    }
    static void RestartBots(List<string> bots)
    {
        foreach (var name in bots)
            BotRegistry.StartAsync(name).GetAwaiter().GetResult();
    }

    /// <summary>Yeni süreç: sürümü el sıkışma dosyasına yaz ve haber ver.</summary>
    public static void CompleteHandshake(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        try
        {
            // The old process waits only for this file to exist; ApplyAndRestart never reads the
            // version text inside it.
            File.WriteAllText(path, Config.VERSION_NUMBER);
            CommandProcessor.SuccessMessage($"[Güncelleme] {Config.APPNAME} {Config.VERSION} sürümüne güncellendi.");
        }
        catch { }   // eski süreç beklemeyi zaman aşımıyla bırakır
    }

    // ---------------- yardımcılar ----------------

    public static string CurrentRid()
        => (OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux")
         + "-" + (RuntimeInformation.ProcessArchitecture switch
         {
             Architecture.X64 => "x64",
             Architecture.Arm64 => "arm64",
             Architecture.X86 => "x86",
             var a => a.ToString().ToLowerInvariant()
         });

    /// <summary>
    /// Assets are keyed by runtime identifier, such as win-x64 or linux-arm64; with no entry for
    /// the current one, the result is null.
    /// </summary>
    private static ReleaseAsset? AssetFor(ReleaseManifest m)
        => m.Assets.TryGetValue(CurrentRid(), out var a) ? a : null;

    private static bool IsSkipped(string version)
    {
        // skip.json holds a JSON array of version strings; a missing, unreadable or malformed file
        // counts as not skipped.
        try { return File.Exists(SkipFile) && JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(SkipFile))!.Contains(version); }
        catch { return false; }
    }
    private static void MarkSkipped(string version)
    {
        try
        {
            // A JSON null is treated as an empty list. The version is added at most once, the
            // whole list is rewritten, and any error is ignored.
            var list = File.Exists(SkipFile) ? JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(SkipFile)) ?? new() : new List<string>();
            if (!list.Contains(version)) list.Add(version);
            File.WriteAllText(SkipFile, JsonConvert.SerializeObject(list));
        }
        catch { }
    }
    private static void CleanupOldDownloads()
    {
        try
        {
            if (!Directory.Exists(UpdatesDir)) return;
            foreach (var dir in Directory.GetDirectories(UpdatesDir))     // kurulmuş/eski sürüm klasörleri
            {
                // Only folders named as a version at or below the running one are removed; running
                // 2.1.0 deletes 2.0.5 and 2.1.0 but keeps 2.2.0.
                if (Version.TryParse(Path.GetFileName(dir), out var v) && Version.TryParse(Config.VERSION_NUMBER, out var cur) && v <= cur)
                    Directory.Delete(dir, true);
            }
            foreach (var f in Directory.GetFiles(UpdatesDir, "handshake-*"))   // çökmüş güncellemelerden kalan el sıkışma dosyaları
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > TimeSpan.FromMinutes(10)) File.Delete(f);
        }
        catch { }
    }
    private static HttpClient NewClient(TimeSpan timeout)
    {
        // Each call builds its own client with the given timeout (15 s for the manifest, 15 min
        // for the package) and a user agent carrying the version and runtime identifier.
        var c = new HttpClient { Timeout = timeout };
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"ZalrerelBotManager/{Config.VERSION_NUMBER} ({CurrentRid()})");
        return c;
    }
    private static void Warn(string s) => CommandProcessor.WarningMessage("[Güncelleme] " + s);
}
