// Örnek: altı kitaplığın işlerini stubs/ altındaki yerel sahte sunucuya karşı sırayla çalıştırır.
// Kullanım: dotnet run --project example -- [taban adres, varsayılan http://127.0.0.1:5080]
using CalvaRix.DesktopAuth;
using CalvaRix.DesktopSecurity;
using CalvaRix.Kayisi.KaliteClient;
using CalvaRix.LicenseClient;
using CalvaRix.LicenseClient.Licensing;
using CalvaRix.LicenseClient.Models;
using CalvaRix.Sirius.PlmClient;
using CalvaRix.ToleransAnalizi;

var baz = (args.Length > 0 ? args[0] : "http://127.0.0.1:5080").TrimEnd('/');
// Counts failed steps. Adim increments it, and the final message and the exit code read it.
var hatalar = 0;

// Runs one step and catches every exception it throws. A failing step is printed with its name and
// counted, and later steps still run. The KAYISI step therefore runs even when the session step
// failed.
async Task Adim(string ad, Func<Task> is_)
{
    try { await is_(); }
    catch (Exception ex)
    {
        hatalar++;
        Console.WriteLine($"[{ad}] HATA: {ex.GetType().Name}: {ex.Message}");
    }
}

void Yaz(string ad, string metin) => Console.WriteLine($"[{ad}] {metin}");

// This step only prints each option with its target description, so it completes synchronously.
await Adim("Sirius", () =>
{
    foreach (var (anahtar, ad) in SiriusKontrolTuru.Secenekler)
        Yaz("Sirius", $"{ad} → {SiriusKontrolTuru.HedefAciklamasi(anahtar)}");
    return Task.CompletedTask;
});

await Adim("Tolerans", () =>
{
    // Each dimension is given as name, nominal, two tolerance values and direction. Taking Eksi as
    // subtraction, the nominals net to 50 − 20 − 10 = 20, which lies inside the 19.7..20.1
    // functional limit below.
    ZincirOlcusu[] zincir =
    [
        new("Gövde", 50, 0.1, -0.1, ZincirYonu.Arti),
        new("Burç", 20, 0.05, -0.05, ZincirYonu.Eksi),
        new("Pul", 10, 0.2, 0, ZincirYonu.Eksi),
    ];
    var sinir = new FonksiyonelSinir(19.7, 20.1);
    var z = ToleransZinciri.Hesapla(zincir, sinir);
    Yaz("Tolerans", $"en kötü {z.EnKotuMin:0.###}..{z.EnKotuMax:0.###} → {z.EnKotuHukmu}; RSS {z.RssMin:0.###}..{z.RssMax:0.###} → {z.RssHukmu}");
    // One distribution is given per chain dimension, in the same order: normal for Gövde and Burç,
    // uniform for Pul. The run draws 20,000 samples.
    var mc = MonteCarlo.Simule(zincir, [new(DagilimTuru.Normal), new(DagilimTuru.Normal), new(DagilimTuru.Duzgun)], sinir, 20_000);
    Yaz("Tolerans", $"Monte Carlo: ort. {mc.Ortalama:0.####}, σ {mc.StdSapma:0.####}, hatalı {mc.HataliOranPpm:0} ppm, Cp {mc.Cp:0.##}, Cpk {mc.Cpk:0.##}");
    // Six measured values are checked against the same 19.7 and 20.1 limits as the chain.
    var y = SurecYeterliligi.Hesapla([19.92, 19.88, 19.95, 19.90, 19.86, 19.93], 19.7, 20.1);
    Yaz("Tolerans", $"seri: n {y.N}, Cp {y.Cp:0.##}, Cpk {y.Cpk:0.##}");
    return Task.CompletedTask;
});

// One client serves both the session step and the token provider used by the KAYISI step. It is
// created outside Adim, so a failure here is not counted as a step and ends the program.
using var oturum = new CalvarixOidcAuthClient(new CalvarixAuthOptions { KeycloakBaseUrl = baz });
await Adim("Oturum", async () =>
{
    var token = await oturum.AcquireByPasswordAsync("kalite.muhendisi", "Kalite-2026");
    // The null-forgiving operator means a token that cannot be decoded throws inside the step, and
    // Adim counts it as a failure.
    var kimlik = NexusIddialari.Coz(token.AccessToken)!;
    Yaz("Oturum", $"parola ile giriş: {kimlik.Kullanici}, kiracı {kimlik.VarsayilanKiraci}, üyelikler [{string.Join(", ", kimlik.Kiracilar)}]");
    var cihaz = await oturum.StartDeviceFlowAsync();
    Yaz("Oturum", $"cihaz kodu {cihaz.UserCode}; kişi {cihaz.VerificationUriComplete} adresini açar");
    // Plays the person's browser. On the local server, a GET on verification_uri_complete approves
    // the code, so it must happen before polling or polling stays pending.
    using (var tarayici = new HttpClient())
        (await tarayici.GetAsync(cihaz.VerificationUriComplete)).EnsureSuccessStatusCode();
    var cihazToken = await oturum.PollForTokenAsync(cihaz);
    Yaz("Oturum", $"device flow tamam: {NexusIddialari.Coz(cihazToken.AccessToken)?.Kullanici}, {cihazToken.ExpiresIn} sn");
});

await Adim("Lisans", async () =>
{
    Yaz("Lisans", $"makine kimliği {MachineIdProvider.Get()}");
    var store = new SignedLicenseStore(ProductCode.Kayisi, "CalvaRixOrnek", "KAYISI", gatewayBaseUrl: baz);
    var aktivasyon = await store.ActivateAndFetchDetayliAsync("ORNEK-0000-0000-0000", "1.0.0");
    Yaz("Lisans", $"aktivasyon {aktivasyon.Durum}: {AktivasyonMesajlari.Uret(aktivasyon, false, store.RedNedeni)}");
    var karar = StartupLicenseGate.Enforce(store);
    Yaz("Lisans", $"açılış kapısı {(karar.Allowed ? "AÇIK" : "kapalı")}: {karar.Reason}");
    // This step succeeds only when the key is rejected. An open gate or any status other than
    // InvalidKey is thrown as a failure.
    if (karar.Allowed || aktivasyon.Durum != AuthorizationStatus.InvalidKey)
        throw new InvalidOperationException("Lisans sunucusu yerine geçen sunucu anahtarı reddetmeliydi.");
});

await Adim("Güncelleme", async () =>
{
    var servis = new DesktopUpdateService(baz + "/guncelleme/manifest.json", "CalvaRixOrnek", "1.0.0");
    var (sonuc, manifest, hata) = await servis.CheckForUpdatesAsync();
    // A check error is turned into an exception so that Adim records it. Any other result is
    // expected to carry a manifest.
    if (sonuc == UpdateCheckResult.Error) throw new InvalidOperationException(hata);
    Yaz("Güncelleme", $"{sonuc}: {manifest!.LatestVersion}, zorunlu: {GuncellemeKurali.Zorunlu(sonuc, manifest, servis.CurrentVersion)}");
    // The local server computes the manifest's SHA-256 from the same file it serves, so
    // verification is expected to pass.
    var indirme = await servis.DownloadAndVerifyAsync(manifest);
    if (!indirme.Success) throw new InvalidOperationException(indirme.ErrorMessage);
    Yaz("Güncelleme", $"indirildi: {indirme.LocalPath}, SHA-256 doğrulandı: {indirme.Sha256Verified}");
    // The reporter is configured before ReportManual. A false return is thrown so the step fails.
    DesktopCrashReporter.Configure(new CrashReporterOptions
    {
        Endpoint = baz + "/api/geri-bildirim", ProductName = "CalvaRixOrnek", VersionProvider = () => "1.0.0",
    });
    if (!DesktopCrashReporter.ReportManual("Örnek geri bildirim", "Örnek programdan gönderildi.", includeLog: false))
        throw new InvalidOperationException("Geri bildirim gönderilemedi.");
    Yaz("Geri bildirim", "gönderildi");
});

// The token is fetched again on every KAYISI call. When no valid token exists the provider returns
// an empty string, and the protected routes answer 401.
Func<Task<string>> belirtec = async () => await oturum.GetValidAccessTokenAsync() ?? "";
await Adim("KAYISI", async () =>
{
    var kayisi = new KayisiExportClient(baz, belirtec);
    var plan = new KayisiPlanImportDto
    {
        Kaynak = "JALNOVO", CizimNo = "CZ-100", Revizyon = "B", ParcaNo = "P-100", ParcaAd = "Tahrik mili", UrunKodu = "P-100",
        Sorular =
        [
            new() { BalonNo = 1, Metin = "Çap Ø20", Nominal = 20, TolAlt = -0.05, TolUst = 0.05, Birim = "mm", Sira = 1 },
            new() { BalonNo = 2, Metin = "Boy 120", Nominal = 120, TolAlt = -0.2, TolUst = 0.2, Birim = "mm", Sira = 2 },
        ],
    };
    // The server derives the plan code from CizimNo, Revizyon and ParcaNo. The result gives the id
    // and code that the later calls use.
    var aktarim = await kayisi.ImportAsync(plan);
    Yaz("KAYISI", $"plan aktarıldı: #{aktarim.PlanId} {aktarim.Kod}, {aktarim.KriterSayisi} kriter");
    // The second import of the same plan must raise KayisiCakismaException. If it succeeds, the
    // InvalidOperationException below is not caught here and reaches Adim as a failure.
    try
    {
        await kayisi.ImportAsync(plan);
        throw new InvalidOperationException("Aynı plan ikinci kez kabul edildi.");
    }
    catch (KayisiCakismaException ex) { Yaz("KAYISI", $"ikinci aktarım çakıştı: {ex.Message} (#{ex.PlanId})"); }

    // The archive client accepts only non-empty files with a .pdf extension. A short PDF-looking
    // text file in the temp folder is enough.
    var pdf = Path.Combine(Path.GetTempPath(), "calvarix-ornek-plan.pdf");
    await File.WriteAllTextAsync(pdf, "%PDF-1.4\n% CalvaRix örnek kontrol planı\n%%EOF\n");
    var arsiv = await kayisi.ArchiveAsync(aktarim.PlanId, aktarim.Kod, pdf);
    Yaz("KAYISI", $"arşivlendi: {arsiv.Kod} {arsiv.DosyaAdi} sha256 {arsiv.Sha256[..12]}…");

    // KontrolPlani is set to the imported plan's code, so the measurements query below finds these
    // three values under balloon 1.
    var muayene = await new KayisiMuayeneClient(baz, belirtec).ImportAsync(new MuayeneImportDto
    {
        Kaynak = "JALNOVO", Urun = "P-100", Parti = "L-42", KontrolPlani = aktarim.Kod,
        Kriterler = [new() { BalonNo = 1, Kriter = "Çap Ø20", Sonuc = "KABUL", Sira = 1, Olcumler = [20.01m, 19.98m, 20.02m] }],
    });
    Yaz("KAYISI", $"muayene {muayene.MuayeneNo}: {muayene.Sonuc}");
    var olcum = await kayisi.KalemOlcumleriAsync(aktarim.Kod, 1);
    Yaz("KAYISI", $"balon 1 ({olcum.Ozellik}): {olcum.Toplam} ölçüm [{string.Join(", ", olcum.Olcumler.Select(o => o.Deger))}]");

    var fmea = new KayisiFmeaClient(baz, belirtec);
    var liste = await fmea.AktifRevizyonTasarimFmeaAsync("P-100");
    Yaz("KAYISI", $"tasarım FMEA: {string.Join(", ", liste.Select(f => $"{f.No} ({f.SatirSayisi} satır)"))}");
    // liste[0] throws when no design FMEA exists for the product, which fails the step.
    var yazim = await fmea.TaslakYazAsync(liste[0].Id,
        [new() { Fonksiyon = "Tork iletir", HataModu = "Kama yuvası çatlar", Etki = "Güç kesilir", Neden = "Çentik etkisi", Kaynak = "JALNOVO" }]);
    Yaz("KAYISI", $"taslak satır yazıldı: {yazim.Eklenen}, puansız {yazim.Puansiz}");

    var merkezler = await new IsMerkeziKutukClient(baz, belirtec).ListeleAsync();
    // Any state other than Dolu is treated as a failure, with the client's error text as the
    // message.
    if (merkezler.Durum != KutukDurumu.Dolu) throw new InvalidOperationException(merkezler.Hata);
    Yaz("KAYISI", $"iş merkezleri: {string.Join("; ", merkezler.Kayitlar.Select(m => m.Etiket))}");
});

Console.WriteLine(hatalar == 0 ? "Örnek tamamlandı." : $"Örnek {hatalar} adımda başarısız.");
// The exit code is 1 when at least one step failed.
return hatalar == 0 ? 0 : 1;
