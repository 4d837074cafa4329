/*
 * Tests for the licensing client stack against fake transports: LicenseClient routes and
 * fallbacks, LicenseGate online verdicts, cache writes and offline fallback, LicenseToken
 * signature checks, and SignedLicenseStore with StartupLicenseGate. SahteHandler records each
 * request's address, method and body and answers from a lambda. YerelSunucu runs a real local
 * listener for the store, which builds its own client from a base URL. State-writing tests use a
 * GeciciUrun slug, so cache, token and stamp files are separate per test. Tokens are signed with
 * freshly created P-256 keys rather than the embedded ones.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using CalvaRix.LicenseClient;
using CalvaRix.LicenseClient.Licensing;
using CalvaRix.LicenseClient.Models;

namespace Security.Tests;

public class LisansTests
{
    /// <summary>
    /// Signs a payload for this machine with the given key and kid. A null bitis leaves ValidUntil
    /// empty, and the last timestamp is set one minute in the past.
    /// </summary>
    private static string Imzala(ECDsa anahtar, string kid, DateTime? bitis = null, string anahtarMetni = "K-1") =>
        LicenseToken.Sign(new LicenseTokenPayload(7, anahtarMetni, ProductCode.Kayisi, LicenseTier.Pro,
            DeploymentMode.DesktopActivation, 5, ["olcum", "fmea"], MachineIdProvider.Get(), bitis,
            DateTime.UtcNow.AddMinutes(-1)), anahtar, kid);

    /// <summary>
    /// Base64url without padding, used to hand-build a token header.
    /// </summary>
    private static string B64Url(string json) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Wraps the fake handler, so the base address host is never contacted.
    /// </summary>
    private static LicenseClient Istemci(SahteHandler h) =>
        new(new HttpClient(h) { BaseAddress = new Uri("http://lisans.test") });

    [Fact]
    public async Task LicenseClient_RotalarIstekVeCevaplar()
    {
        // Routes by path suffix. Any unmatched path, here session release, gets 204 with no body.
        var h = new SahteHandler(i => i.Adres switch
        {
            var a when a.EndsWith("/activate") => SahteHandler.Json(HttpStatusCode.OK,
                """{"success":true,"activationId":5,"currentActivations":1,"maxActivations":3,"message":"tamam"}"""),
            var a when a.EndsWith("/verify") => SahteHandler.Json(HttpStatusCode.OK,
                """{"valid":true,"status":"Active","product":"Kayisi","tier":2,"validUntil":"2030-01-01T00:00:00Z"}"""),
            var a when a.EndsWith("/deactivate") => SahteHandler.Json(HttpStatusCode.OK, """{"success":true,"message":"kaldırıldı"}"""),
            var a when a.EndsWith("/token") => new HttpResponseMessage(HttpStatusCode.NotFound),
            var a when a.EndsWith("/acquire") => SahteHandler.Json(HttpStatusCode.OK, """{"granted":true,"sessionId":42,"reason":"Ok"}"""),
            var a when a.EndsWith("/heartbeat") => SahteHandler.Json(HttpStatusCode.OK, """{"alive":true}"""),
            _ => new HttpResponseMessage(HttpStatusCode.NoContent),
        });
        using var c = Istemci(h);

        var akt = await c.ActivateAsync(new ActivateRequest("K-1", "m1", "PC", "Linux", "1.2.0"));
        Assert.True(akt.Success);
        Assert.Equal(5, akt.ActivationId);
        Assert.Equal(3, akt.MaxActivations);
        var dog = await c.VerifyAsync(new VerifyRequest("K-1", "m1", "1.2.0"));
        Assert.True(dog.Valid);
        Assert.Equal(ProductCode.Kayisi, dog.Product);
        // Tier 2 in the verify JSON is read as Enterprise. The product arrives as a name here and
        // as a number in the gate test, so both forms parse.
        Assert.Equal(LicenseTier.Enterprise, dog.Tier);
        Assert.Equal("kaldırıldı", (await c.DeactivateAsync(new DeactivateRequest("K-1", "m1", "yeni PC"))).Message);
        // A 404 from the token route yields null instead of an exception.
        Assert.Null(await c.TokenAsync(new TokenRequest("K-1", "m1")));
        var oturum = await c.SessionAcquireAsync(new SessionAcquireRequest("K-1", "m1"));
        Assert.Equal(42, oturum!.SessionId);
        Assert.True((await c.SessionHeartbeatAsync(42))!.Alive);
        await c.SessionReleaseAsync(42);

        // Requests are recorded in call order, which pins each method to its route; session calls
        // sit under /session.
        Assert.Equal(
            ["/api/licensing/activate", "/api/licensing/verify", "/api/licensing/deactivate", "/api/licensing/token",
             "/api/licensing/session/acquire", "/api/licensing/session/heartbeat", "/api/licensing/session/release"],
            h.Istekler.Select(i => new Uri(i.Adres).AbsolutePath));
        Assert.All(h.Istekler, i => Assert.Equal("POST", i.Yontem));
        Assert.Contains("\"LicenseKey\":\"K-1\"", h.Istekler[0].Govde);
        // The session acquire body carries a Product value that the test never passed, so the
        // request type supplies one by default.
        Assert.Contains("\"Product\":\"Jalnovo\"", h.Istekler[4].Govde);
        // Release posts only the session id as JSON.
        Assert.Equal("{\"SessionId\":42}", h.Istekler[6].Govde);
    }

    [Fact]
    public async Task LicenseClient_BosGovdeYedekCevaplar()
    {
        // Every route answers 200 with an empty body. Each method then falls back instead of
        // throwing: activate gets a fixed message, verify is invalid with status Error, deactivate
        // fails and heartbeat is null.
        using var c = Istemci(new SahteHandler(_ => new HttpResponseMessage(HttpStatusCode.OK)));
        Assert.Equal("Boş yanıt.", (await c.ActivateAsync(new ActivateRequest("K", "m", "n", "o", "v"))).Message);
        var v = await c.VerifyAsync(new VerifyRequest("K", "m"));
        Assert.False(v.Valid);
        Assert.Equal("Error", v.Status);
        Assert.False((await c.DeactivateAsync(new DeactivateRequest("K", "m", "r"))).Success);
        Assert.Null(await c.SessionHeartbeatAsync(1));
    }

    [Fact]
    public async Task Gate_GecerliDogrulamaYetkilendirirVeOnbellegeYazar()
    {
        using var urun = new GeciciUrun();
        using var yabanci = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The token route returns a token signed by a foreign key under the current embedded kid,
        // while every other route reports Active, tier 1 and three grace days.
        var h = new SahteHandler(i => i.Adres.EndsWith("/token")
            ? SahteHandler.Json(HttpStatusCode.OK, $$"""{"licJws":"{{Imzala(yabanci, EmbeddedLicenseKeys.CurrentKid)}}"}""")
            : SahteHandler.Json(HttpStatusCode.OK, """{"valid":true,"status":"Active","product":5,"tier":1,"graceDaysRemaining":3}"""));
        var gate = new LicenseGate(Istemci(h), urun.Slug, "1.2.0");

        var r = await gate.AuthorizeAsync("K-1");

        // The verify result alone authorizes; tier 1 is read as Pro, and the cache records this
        // machine and the product.
        Assert.Equal(AuthorizationStatus.Authorized, r.Status);
        Assert.True(r.CanRunApplication);
        Assert.Equal(LicenseTier.Pro, r.Tier);
        var onbellek = new LicenseCache(urun.Slug).Read();
        Assert.Equal(MachineIdProvider.Get(), onbellek!.MachineId);
        Assert.Equal(ProductCode.Kayisi, onbellek.Product);
        // Gömülü anahtarla imzalanmamış .lic saklanmaz.
        Assert.False(gate.SignedTokenFetched);
        Assert.Null(new LicenseCache(urun.Slug).ReadToken());
        Assert.Contains(MachineIdProvider.Get(), h.Istekler[0].Govde);
    }

    [Theory]
    [InlineData("NotFound", AuthorizationStatus.InvalidKey)]
    [InlineData("Expired", AuthorizationStatus.Expired)]
    [InlineData("Suspended", AuthorizationStatus.Suspended)]
    [InlineData("Revoked", AuthorizationStatus.Revoked)]
    [InlineData("NotActivated", AuthorizationStatus.NeedsActivation)]
    [InlineData("Baska", AuthorizationStatus.Denied)]
    public async Task Gate_RetDurumlariEslenirVeOnbellekSilinir(string sunucuDurumu, AuthorizationStatus beklenen)
    {
        using var urun = new GeciciUrun();
        var cache = new LicenseCache(urun.Slug);
        // A cached verification is seeded so the rejection below can be shown to delete it.
        cache.Write(new CachedVerification("K-1", MachineIdProvider.Get(), null, null, null, DateTime.UtcNow, null));
        var h = new SahteHandler(_ => SahteHandler.Json(HttpStatusCode.OK, $$"""{"valid":false,"status":"{{sunucuDurumu}}","message":"ret"}"""));

        var r = await new LicenseGate(Istemci(h), urun.Slug, "1.2.0").AuthorizeAsync("K-1");

        Assert.Equal(beklenen, r.Status);
        // The server message is passed through unchanged.
        Assert.Equal("ret", r.Message);
        Assert.False(r.CanRunApplication);
        Assert.Null(cache.Read());
    }

    [Fact]
    public async Task Gate_AgHatasindaCevrimDisiYedek()
    {
        using var urun = new GeciciUrun();
        var cache = new LicenseCache(urun.Slug);
        // Every request throws HttpRequestException, standing in for no network.
        var h = new SahteHandler(_ => throw new HttpRequestException("bağlantı yok"));
        LicenseGate Gate(TimeSpan? grace = null) => new(Istemci(h), urun.Slug, "1.2.0", grace);

        // With no cache, a network failure gives NetworkUnreachable.
        Assert.Equal(AuthorizationStatus.NetworkUnreachable, (await Gate().AuthorizeAsync("K-1")).Status);

        // The cache entry was verified two days ago and the licence is valid for 30 more days.
        // Under the default grace window this yields AuthorizedFromCache with 4 grace days left.
        cache.Write(new CachedVerification("K-1", MachineIdProvider.Get(), ProductCode.Kayisi, LicenseTier.Pro,
            DateTime.UtcNow.AddDays(30), DateTime.UtcNow.AddDays(-2), null));
        var r = await Gate().AuthorizeAsync("K-1");
        Assert.Equal(AuthorizationStatus.AuthorizedFromCache, r.Status);
        Assert.Equal(4, r.GraceDaysRemaining);
        // A different key does not match the cached entry, so it gets no offline grant.
        Assert.Equal(AuthorizationStatus.NetworkUnreachable, (await Gate().AuthorizeAsync("K-2")).Status);
        // A one-day grace window is shorter than the two days since verification, so the offline
        // grant is refused with the expiry message.
        Assert.StartsWith("Çevrim dışı yetki süresi doldu", (await Gate(TimeSpan.FromDays(1)).AuthorizeAsync("K-1")).Message);

        // Validity ended a day ago but verification was an hour ago. Expiry wins, and the status
        // is Expired while still inside grace.
        cache.Write(new CachedVerification("K-1", MachineIdProvider.Get(), null, null,
            DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddHours(-1), null));
        Assert.Equal(AuthorizationStatus.Expired, (await Gate().AuthorizeAsync("K-1")).Status);

        // İmzalı .lic önce denenir; gömülü anahtarla doğrulanmayan dosya reddedilir.
        using var yabanci = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        cache.WriteToken(Imzala(yabanci, EmbeddedLicenseKeys.CurrentKid));
        var imzali = await Gate().AuthorizeAsync("K-1");
        // The forged token gives Denied rather than the Expired result from the cache, so the
        // token verdict is returned without falling through.
        Assert.Equal(AuthorizationStatus.Denied, imzali.Status);
        Assert.StartsWith("Çevrim dışı lisans doğrulanamadı", imzali.Message);
    }

    [Fact]
    public async Task Gate_AktivasyonVeKaldirmaMakineKimligiGonderir()
    {
        using var urun = new GeciciUrun();
        var h = new SahteHandler(_ => SahteHandler.Json(HttpStatusCode.OK, """{"success":true}"""));
        var gate = new LicenseGate(Istemci(h), urun.Slug, "1.2.0");
        var cache = new LicenseCache(urun.Slug);
        // Seeded so the test can show that deactivation removes the cache entry.
        cache.Write(new CachedVerification("K-1", "m", null, null, null, DateTime.UtcNow, null));

        Assert.True((await gate.ActivateAsync("K-1")).Success);
        Assert.True((await gate.DeactivateAsync("K-1", "yeni PC")).Success);

        // The activation body carries the machine id, the friendly name and the version given to
        // the gate. The deactivation body carries the machine id and the reason.
        var akt = h.Istekler[0].Govde;
        Assert.Contains($"\"MachineId\":\"{MachineIdProvider.Get()}\"", akt);
        Assert.Contains($"\"MachineName\":\"{MachineIdProvider.GetMachineFriendlyName()}\"", akt);
        Assert.Contains("\"AppVersion\":\"1.2.0\"", akt);
        Assert.Contains($"\"MachineId\":\"{MachineIdProvider.Get()}\"", h.Istekler[1].Govde);
        Assert.Contains("\"Reason\":\"yeni PC\"", h.Istekler[1].Govde);
        Assert.Null(cache.Read());
    }

    [Fact]
    public void Token_ImzaDogrulamaVeRetler()
    {
        using var anahtar = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var anahtarlar = new Dictionary<string, ECDsa> { ["k1"] = anahtar };
        // A fixed UTC expiry lets the round trip be checked for exact equality.
        var bitis = new DateTime(2031, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        var jws = Imzala(anahtar, "k1", bitis);

        var r = LicenseToken.Verify(jws, anahtarlar);
        Assert.True(r.Valid);
        Assert.Equal("k1", r.Kid);
        Assert.Equal("K-1", r.Payload!.LicenseKey);
        Assert.Equal(ProductCode.Kayisi, r.Payload.Product);
        Assert.Equal(LicenseTier.Pro, r.Payload.Tier);
        Assert.Equal(["olcum", "fmea"], r.Payload.Modules);
        Assert.Equal(bitis, r.Payload.ValidUntil);
        Assert.Equal(MachineIdProvider.Get(), r.Payload.MachineId);

        // Keeps the original header and signature but takes the payload of a token for K-2, so the
        // signature no longer covers the payload.
        var p = jws.Split('.');
        var baska = Imzala(anahtar, "k1", bitis, "K-2").Split('.');
        var kurcali = LicenseToken.Verify($"{p[0]}.{baska[1]}.{p[2]}", anahtarlar);
        Assert.False(kurcali.Valid);
        Assert.StartsWith("İmza geçersiz", kurcali.Reason);
        // A kid that is absent from the key dictionary is rejected with its own reason.
        Assert.StartsWith("Bilinmeyen key id", LicenseToken.Verify(Imzala(anahtar, "k9"), anahtarlar).Reason);
        // The header is swapped for one declaring HS256, and the declared algorithm is rejected by
        // name.
        var hs = LicenseToken.Verify($"{B64Url("""{"alg":"HS256","kid":"k1"}""")}.{p[1]}.{p[2]}", anahtarlar);
        Assert.Equal("Beklenmeyen alg: HS256", hs.Reason);
        // Fewer than three dot-separated parts count as malformed.
        Assert.StartsWith("Bozuk token", LicenseToken.Verify("a.b", anahtarlar).Reason);

        // A correctly signed but expired token is invalid and flagged Expired, yet it still
        // exposes its payload.
        var eski = LicenseToken.Verify(Imzala(anahtar, "k1", DateTime.UtcNow.AddDays(-1)), anahtarlar);
        Assert.False(eski.Valid);
        Assert.True(eski.Expired);
        Assert.Equal("K-1", eski.Payload!.LicenseKey);
    }

    [Fact]
    public void Store_LicYokkenVeGecersizDosyada()
    {
        using var urun = new GeciciUrun();
        var store = new SignedLicenseStore(ProductCode.Kayisi, urun.Slug, "KAYISI");
        // With no token file, LoadCached leaves no payload and sets the not-found reason.
        store.LoadCached();
        Assert.Null(store.Payload);
        Assert.False(store.HasSignedLicense);
        Assert.Equal("İmzalı lisans (.lic) bulunamadı.", store.RedNedeni);

        // A missing path fails with a message instead of an exception.
        Assert.Equal((false, "Lisans dosyası bulunamadı."), store.ImportLicenseFile(Path.Combine(urun.Klasor, "yok.lic"), out _));
        using var yabanci = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var dosya = Path.Combine(urun.Klasor, "disari.lic");
        // A file signed by a foreign key under the current kid fails the signature check, returns
        // a null payload and is not copied into the cache.
        File.WriteAllText(dosya, Imzala(yabanci, EmbeddedLicenseKeys.CurrentKid));
        var (ok, mesaj) = store.ImportLicenseFile(dosya, out var payload);
        Assert.False(ok);
        Assert.StartsWith("Lisans doğrulanamadı: İmza geçersiz", mesaj);
        Assert.Null(payload);
        Assert.Null(new LicenseCache(urun.Slug).ReadToken());

        // Önbellekteki imzası tutmayan .lic lisans sayılmaz; Clear onu siler.
        new LicenseCache(urun.Slug).WriteToken(File.ReadAllText(dosya));
        // The constructor loads the cached token without LoadCached and rejects it.
        var ikinci = new SignedLicenseStore(ProductCode.Kayisi, urun.Slug, "KAYISI");
        Assert.Null(ikinci.Payload);
        Assert.StartsWith("Lisans doğrulanamadı:", ikinci.RedNedeni);
        var degisti = 0;
        // Clear raises Degisti once, deletes the token file and resets the reason to not-found.
        ikinci.Degisti += () => degisti++;
        ikinci.Clear();
        Assert.Equal(1, degisti);
        Assert.Null(new LicenseCache(urun.Slug).ReadToken());
        Assert.Equal("İmzalı lisans (.lic) bulunamadı.", ikinci.RedNedeni);
    }

    [Fact]
    public async Task Store_AktivasyonBosAnahtarRetVeUlasilamayanSunucu()
    {
        using var urun = new GeciciUrun();
        using var sunucu = new YerelSunucu(i => i.Adres.EndsWith("/verify")
            ? YerelSunucu.Metin(200, """{"valid":false,"status":"InvalidKey","message":"Anahtar yok"}""")
            : YerelSunucu.Metin(200, """{"success":false,"message":"Anahtar yok"}"""));
        // gatewayBaseUrl points the store at the local listener.
        var store = new SignedLicenseStore(ProductCode.Kayisi, urun.Slug, "KAYISI", gatewayBaseUrl: sunucu.Adres);

        // A whitespace key returns an all-null result and sends no request.
        Assert.Equal(new SignedLicenseStore.ActivationSonuc(null, false, null, null),
            await store.ActivateAndFetchDetayliAsync("  ", "1.0.0"));
        Assert.Empty(sunucu.Istekler);

        // A rejected key makes two calls, activate then verify, and the result carries Free,
        // InvalidKey and the server message.
        var ret = await store.ActivateAndFetchDetayliAsync("K-1", "1.0.0");
        Assert.Equal(new SignedLicenseStore.ActivationSonuc(LicenseTier.Free, false, AuthorizationStatus.InvalidKey, "Anahtar yok"), ret);
        Assert.Equal(["/api/licensing/activate", "/api/licensing/verify"], sunucu.Istekler.Select(i => i.Adres));
        // InvalidKey gets its own text, and the store's reason passed as the third argument does
        // not change it.
        Assert.Equal("Anahtar tanınmadı — girdiğiniz anahtarı kontrol edin.",
            AktivasyonMesajlari.Uret(ret, false, store.RedNedeni));

        // Once the listener is disposed, activation gives NetworkUnreachable with no tier, and
        // startup is refused.
        sunucu.Dispose();
        var kopuk = await store.ActivateAndFetchDetayliAsync("K-1", "1.0.0");
        Assert.Equal(AuthorizationStatus.NetworkUnreachable, kopuk.Durum);
        Assert.Null(kopuk.Tier);
        Assert.False(StartupLicenseGate.Enforce(store).Allowed);
    }

    [Fact]
    public void Store_SaatGeriAlinmasiniFarkeder()
    {
        using var urun = new GeciciUrun();
        // With no stamp there is no rollback. A stamp three days ahead, written under the same
        // slug, is seen by a new store.
        Assert.False(new SignedLicenseStore(ProductCode.Kayisi, urun.Slug, "KAYISI").SaatGeriAlinmisMi());
        new ZamanDamgasi(urun.Slug).Ilerlet(DateTime.UtcNow.AddDays(3));
        Assert.True(new SignedLicenseStore(ProductCode.Kayisi, urun.Slug, "KAYISI").SaatGeriAlinmisMi());
    }

    [Fact]
    public void AcilisKapisi_ImzaliLisansSonraSsoYoksaRet()
    {
        using var urun = new GeciciUrun();
        var store = new SignedLicenseStore(ProductCode.Kayisi, urun.Slug, "KAYISI");

        // An SSO tier admits startup without a signed licence, reporting source SsoTier and no
        // payload.
        var sso = StartupLicenseGate.Enforce(store, LicenseTier.Enterprise);
        Assert.True(sso.Allowed);
        Assert.Equal(StartupGateSource.SsoTier, sso.Source);
        Assert.Equal(LicenseTier.Enterprise, sso.Tier);
        Assert.Null(sso.Payload);

        // Without a tier or a licence, startup is refused with the store's reason and no source.
        var ret = StartupLicenseGate.Enforce(store);
        Assert.False(ret.Allowed);
        Assert.Null(ret.Source);
        Assert.Equal("İmzalı lisans (.lic) bulunamadı.", ret.Reason);

        using var yabanci = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // With a forged cached token, an SSO tier still admits startup. Without a tier, startup is
        // refused with the verification failure.
        new LicenseCache(urun.Slug).WriteToken(Imzala(yabanci, EmbeddedLicenseKeys.CurrentKid));
        var sahte = new SignedLicenseStore(ProductCode.Kayisi, urun.Slug, "KAYISI");
        Assert.Equal(StartupGateSource.SsoTier, StartupLicenseGate.Enforce(sahte, LicenseTier.Pro).Source);
        Assert.StartsWith("Lisans doğrulanamadı:", StartupLicenseGate.Enforce(sahte).Reason);
    }
}
