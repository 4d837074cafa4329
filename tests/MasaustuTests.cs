/*
 * Tests for desktop services: DesktopUpdateService manifest checks, version comparison and
 * downloads with progress and SHA-256 checks, the GuncellemeKurali update rules, product version
 * reading from assembly attributes, and DesktopCrashReporter posting, report limits and log tail
 * reading. A local YerelSunucu serves fixed manifests and a 200,000-byte installer and records
 * requests. DesktopCrashReporter is static and configured in place, so the call order inside its
 * test matters.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalvaRix.DesktopSecurity;
using CalvaRix.LicenseClient;

namespace Security.Tests;

public class MasaustuTests
{
    /// <summary>
    /// Collects each report synchronously and in order, unlike Progress&lt;T&gt;, which posts
    /// callbacks to a synchronization context or the thread pool.
    /// </summary>
    private sealed class Toplayici<T> : IProgress<T>
    {
        public List<T> Liste { get; } = [];
        public void Report(T deger) => Liste.Add(deger);
    }

    /// <summary>
    /// Fixed installer body whose SHA-256 the download test computes as the expected digest.
    /// </summary>
    private static readonly byte[] Kurulum = Encoding.ASCII.GetBytes(new string('k', 200_000));

    /// <summary>
    /// Matches exact paths, and unknown paths return 500 with an empty body, which the error cases
    /// rely on.
    /// </summary>
    private static YerelSunucu GuncellemeSunucusu() => new(i => i.Adres switch
    {
        "/yeni.json" => YerelSunucu.Metin(200, """{"latestVersion":"v1.5.0","mandatory":true,"downloadUrl":"x"}"""),
        "/ayni.json" => YerelSunucu.Metin(200, """{"latestVersion":"1.4"}"""),
        "/bos.json" => YerelSunucu.Metin(200, """{"latestVersion":""}"""),
        "/bozuk.json" => YerelSunucu.Metin(200, "{"),
        "/kur.msi" => (200, "application/octet-stream", Kurulum),
        _ => YerelSunucu.Metin(500, ""),
    });

    [Fact]
    public async Task GuncellemeKontrolu_YeniAyniVeHatalar()
    {
        using var s = GuncellemeSunucusu();
        var g = new DesktopUpdateService(s.Adres + "/yeni.json", "Test", "1.4.0");

        // Manifest version v1.5.0 is newer than the current 1.4.0, and the v prefix is tolerated.
        var (sonuc, manifest, hata) = await g.CheckForUpdatesAsync();
        Assert.Equal(UpdateCheckResult.UpdateAvailable, sonuc);
        Assert.True(manifest!.Mandatory);
        Assert.Null(hata);

        g.ManifestUrl = s.Adres + "/ayni.json";
        // 1.4 equals 1.4.0, so missing parts count as zero.
        Assert.Equal(UpdateCheckResult.UpToDate, (await g.CheckForUpdatesAsync()).result);
        g.ManifestUrl = s.Adres + "/yok";
        // A non-success status gives Error with a null manifest and the status code and reason
        // text.
        Assert.Equal((UpdateCheckResult.Error, null, "HTTP 500 Internal Server Error"), await g.CheckForUpdatesAsync());
        g.ManifestUrl = s.Adres + "/bozuk.json";
        // Unparsable JSON, an empty latestVersion and a blank URL each give their own message.
        Assert.StartsWith("Manifest parse:", (await g.CheckForUpdatesAsync()).errorMessage);
        g.ManifestUrl = s.Adres + "/bos.json";
        Assert.Equal("Manifest format geçersiz", (await g.CheckForUpdatesAsync()).errorMessage);
        g.ManifestUrl = " ";
        Assert.Equal("Manifest URL boş", (await g.CheckForUpdatesAsync()).errorMessage);
    }

    /// <summary>
    /// A v prefix and anything after a hyphen are dropped, missing parts count as zero, and parts
    /// compare numerically, so 1.10 is above 1.9. An empty version sorts lowest.
    /// </summary>
    [Theory]
    [InlineData("v2.5.89", "2.5.89", 0)]
    [InlineData("1.4", "1.4.0", 0)]
    [InlineData("1.4.21-beta", "1.4.21", 0)]
    [InlineData("1.10", "1.9", 1)]
    [InlineData("1.4.2", "1.4.10", -1)]
    [InlineData("", "1.0", -1)]
    [InlineData("1.0", "", 1)]
    public void SurumKarsilastirma(string a, string b, int beklenen) =>
        Assert.Equal(beklenen, DesktopUpdateService.CompareVersions(a, b));

    [Fact]
    public async Task Indirme_IlerlemeVeSha256()
    {
        using var s = GuncellemeSunucusu();
        // A unique slug keeps the slug-Update folder under temp private to this run, and finally
        // removes it.
        var slug = "test-" + Guid.NewGuid().ToString("N");
        var g = new DesktopUpdateService(s.Adres + "/yeni.json", slug, "1.4.0");
        var ozet = Convert.ToHexString(SHA256.HashData(Kurulum)).ToLowerInvariant();
        try
        {
            var ilerleme = new Toplayici<DesktopUpdateService.DownloadProgress>();
            // Progress starts at downloading, passes verifying and ends at done with 100. The file
            // is named slug-Setup-version.msi.
            var r = await g.DownloadAndVerifyAsync(
                new UpdateManifest { LatestVersion = "1.5.0", DownloadUrl = s.Adres + "/kur.msi", Sha256 = ozet }, ilerleme);
            Assert.True(r.Success);
            Assert.True(r.Sha256Verified);
            Assert.EndsWith(slug + "-Setup-1.5.0.msi", r.LocalPath);
            Assert.Equal(Kurulum, File.ReadAllBytes(r.LocalPath!));
            Assert.Equal("downloading", ilerleme.Liste[0].Phase);
            Assert.Contains(ilerleme.Liste, p => p.Phase == "verifying");
            Assert.Equal(100, ilerleme.Liste[^1].PercentComplete);
            Assert.Equal("done", ilerleme.Liste[^1].Phase);

            // A wrong digest fails, and no file for that version is left in the folder.
            var yanlis = await g.DownloadAndVerifyAsync(
                new UpdateManifest { LatestVersion = "1.5.1", DownloadUrl = s.Adres + "/kur.msi", Sha256 = new string('0', 64) });
            Assert.False(yanlis.Success);
            Assert.False(yanlis.Sha256Verified);
            Assert.Equal("SHA-256 doğrulanamadı! Dosya silindi.", yanlis.ErrorMessage);
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(r.LocalPath)!, "*1.5.1*"));

            // With no digest the download succeeds and Sha256Verified is null, meaning not checked
            // rather than failed.
            var ozetsiz = await g.DownloadAndVerifyAsync(new UpdateManifest { LatestVersion = "1.5.2", DownloadUrl = s.Adres + "/kur.msi" });
            Assert.True(ozetsiz.Success);
            Assert.Null(ozetsiz.Sha256Verified);
            Assert.Equal("HTTP 500 Internal Server Error",
                (await g.DownloadAndVerifyAsync(new UpdateManifest { LatestVersion = "2", DownloadUrl = s.Adres + "/yok" })).ErrorMessage);
            Assert.Equal("Manifest veya download URL boş", (await g.DownloadAndVerifyAsync(new UpdateManifest())).ErrorMessage);

            // A blank URL, a blank path and a missing installer file each return false.
            Assert.False(g.LaunchDownload(" "));
            Assert.False(g.LaunchInstaller(""));
            Assert.False(g.LaunchInstaller(Path.Combine(Path.GetTempPath(), slug + "-yok.msi")));
        }
        finally
        {
            var klasor = Path.Combine(Path.GetTempPath(), slug + "-Update");
            if (Directory.Exists(klasor)) Directory.Delete(klasor, true);
        }
    }

    [Fact]
    public void GuncellemeKurali_GelistirmeDesteklenmeyenZorunlu()
    {
        // Null and 0.0.0 count as development builds, while 0.0.1 does not.
        Assert.True(GuncellemeKurali.GelistirmeDerlemesi(null));
        Assert.True(GuncellemeKurali.GelistirmeDerlemesi("0.0.0"));
        Assert.False(GuncellemeKurali.GelistirmeDerlemesi("0.0.1"));

        // With MinSupportedVersion at 1.3, 1.2.9 is unsupported and 1.3.0 is supported; a null
        // manifest counts as supported.
        var eskiyiBirakan = new UpdateManifest { LatestVersion = "2.0", MinSupportedVersion = "1.3" };
        Assert.True(GuncellemeKurali.SurumDesteklenmiyor(eskiyiBirakan, "1.2.9"));
        Assert.False(GuncellemeKurali.SurumDesteklenmiyor(eskiyiBirakan, "1.3.0"));
        Assert.False(GuncellemeKurali.SurumDesteklenmiyor(null, "0.1"));

        // An available update is mandatory when the current version is unsupported or the manifest
        // sets Mandatory. An up-to-date result is not mandatory, even with Mandatory set.
        Assert.True(GuncellemeKurali.Zorunlu(UpdateCheckResult.UpdateAvailable, eskiyiBirakan, "1.2"));
        Assert.False(GuncellemeKurali.Zorunlu(UpdateCheckResult.UpdateAvailable, eskiyiBirakan, "1.4"));
        Assert.True(GuncellemeKurali.Zorunlu(UpdateCheckResult.UpdateAvailable, new UpdateManifest { Mandatory = true }, "1.4"));
        Assert.False(GuncellemeKurali.Zorunlu(UpdateCheckResult.UpToDate, new UpdateManifest { Mandatory = true }, "1.4"));
    }

    [Fact]
    public void UrunSurumu_HashAtilirYerTutucuAtlanir()
    {
        // Builds an in-memory assembly with only an informational version, so ReadProductVersion
        // can be fed any string.
        static Assembly Derleme(string surum) => AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("S" + Guid.NewGuid().ToString("N")),
            AssemblyBuilderAccess.Run,
            [new CustomAttributeBuilder(typeof(AssemblyInformationalVersionAttribute).GetConstructor([typeof(string)])!, [surum])]);
        // Text after + is stripped, and 1.0.0 yields null, as does a null assembly.
        Assert.Equal("2.5.1", DesktopUpdateService.ReadProductVersion(Derleme("2.5.1+abc123")));
        Assert.Null(DesktopUpdateService.ReadProductVersion(Derleme("1.0.0+abc123")));
        Assert.Null(DesktopUpdateService.ReadProductVersion(null));
    }

    [Fact]
    public void CokmeRaporu_GovdeKotaVeManuel()
    {
        using var s = new YerelSunucu(i => YerelSunucu.Metin(i.Adres == "/hata" ? 500 : 200, "{}"));
        // Before Configure, manual reports return false and automatic ones send nothing.
        Assert.False(DesktopCrashReporter.ReportManual("b", "m", true));
        DesktopCrashReporter.Report("otomatik", "Kaydet", new InvalidOperationException("patladı"));
        Assert.Empty(s.Istekler);

        DesktopCrashReporter.Configure(new CrashReporterOptions
        {
            Endpoint = s.Adres + "/api/geri-bildirim", ProductName = "Kayisi",
            VersionProvider = () => "1.4.2", EmailProvider = () => "a@b.c", LogTailProvider = () => "son satır",
        });
        // Two automatic reports in a row produce one request, so automatic reports are limited
        // after the first.
        DesktopCrashReporter.Report("otomatik", "Kaydet", new InvalidOperationException("patladı"));
        DesktopCrashReporter.Report("otomatik", "Kaydet", new InvalidOperationException("yine"));
        Assert.Single(s.Istekler);
        var j = JsonDocument.Parse(s.Istekler[0].Govde).RootElement;
        Assert.Equal("Kayisi", j.GetProperty("productSlug").GetString());
        Assert.Equal("1.4.2", j.GetProperty("version").GetString());
        Assert.Equal("otomatik", j.GetProperty("kanal").GetString());
        // The title joins the context, the exception type name and the message; the body field
        // starts with the exception's ToString form.
        Assert.Equal("Kaydet: InvalidOperationException: patladı", j.GetProperty("baslik").GetString());
        Assert.StartsWith("System.InvalidOperationException: patladı", j.GetProperty("mesaj").GetString());
        Assert.Equal("son satır", j.GetProperty("logTail").GetString());
        Assert.Equal("a@b.c", j.GetProperty("email").GetString());
        Assert.Equal(MachineIdProvider.Get(), j.GetProperty("machineId").GetString());
        Assert.NotEmpty(j.GetProperty("os").GetString()!);

        // A manual report is sent despite the automatic limit, uses kanal manual and, with
        // includeLog false, sends logTail as JSON null. The Endpoint path is kept.
        Assert.True(DesktopCrashReporter.ReportManual("Öneri", "metin", includeLog: false));
        var m = JsonDocument.Parse(s.Istekler[1].Govde).RootElement;
        Assert.Equal("manual", m.GetProperty("kanal").GetString());
        Assert.Equal(JsonValueKind.Null, m.GetProperty("logTail").ValueKind);
        Assert.Equal("/api/geri-bildirim", s.Istekler[1].Adres);

        // Reconfiguring to an endpoint that answers 500 makes ReportManual return false.
        DesktopCrashReporter.Configure(new CrashReporterOptions { Endpoint = s.Adres + "/hata", ProductName = "Kayisi" });
        Assert.False(DesktopCrashReporter.ReportManual("Öneri", "metin", true));
    }

    [Fact]
    public void LogKuyrugu_AcikDosyaninSonu()
    {
        var yol = Path.GetTempFileName();
        try
        {
            // The writer keeps the file open with ReadWrite sharing, so the tail is read while
            // another handle holds it.
            using var yazar = new FileStream(yol, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            yazar.Write(Encoding.ASCII.GetBytes(new string('x', 35_000) + "son"));
            yazar.Flush();
            var kuyruk = DesktopCrashReporter.ReadFileTail(yol);
            // 35,003 bytes are written, and the tail is the last 30,000 characters, ending in the
            // marker; a missing file gives null.
            Assert.Equal(30_000, kuyruk!.Length);
            Assert.EndsWith("xson", kuyruk);
            Assert.Null(DesktopCrashReporter.ReadFileTail(yol + ".yok"));
        }
        finally { File.Delete(yol); }
    }
}
