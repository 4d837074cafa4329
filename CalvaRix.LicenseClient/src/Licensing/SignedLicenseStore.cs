using System.Text.Json;

using CalvaRix.LicenseClient.Models;

namespace CalvaRix.LicenseClient.Licensing;

/// <summary>
/// İmzalı lisans deposu (<c>.lic</c>). Arayüzler/uygulamalar payload'u buradan okur;
/// sunucu kararına bakmadan özellik kapılamayı YEREL yapar:
/// imza (gömülü anahtar) + ürün + makine-bağlı + SÜRE ≤ valid_until + offline_grace(.lic'den).
/// </summary>
public sealed class SignedLicenseStore
{
    private readonly LicenseCache _cache;
    private readonly ZamanDamgasi _zaman; // geri-alınmış-saat tespiti
    private LicenseTokenPayload? _payload;
    private string? _redNedeni;
    private bool _loaded;

    /// <summary>Bu ürünün kodu.</summary>
    public ProductCode Product { get; }
    /// <summary>Bu ürünün gateway ürün slug'ı.</summary>
    public string ProductSlug { get; }
    /// <summary>Bu ürünün gösterim adı; Türkçe mesajlarda kullanılır.</summary>
    public string ProductDisplayName { get; }
    /// <summary>Bu ürünün varsayılan offline-grace penceresi (<c>offline_grace_days</c> yoksa).</summary>
    public int DefaultOfflineGraceDays { get; }
    /// <summary>Doğrudan gateway tabanı.</summary>
    public string GatewayBaseUrl { get; }

    public event Action? Degisti;

    private readonly object _kilit = new();

    public SignedLicenseStore(
        ProductCode product,
        string productSlug,
        string productDisplayName,
        int defaultOfflineGraceDays = 30,
        string gatewayBaseUrl = "https://api.license-gateway.example"
    )
    {
        Product = product;
        ProductSlug = productSlug;
        ProductDisplayName = productDisplayName;
        DefaultOfflineGraceDays = defaultOfflineGraceDays;
        GatewayBaseUrl = gatewayBaseUrl;
        _cache = new LicenseCache(productSlug);
        _zaman = new ZamanDamgasi(productSlug);
    }

    /// <summary>Gizlilik-dostu makine kimliği (gateway'deki machine_id; ham makine adı GÖNDERİLMEZ).</summary>
    public static string MachineId => MachineIdProvider.Get();

    /// <summary>Yazılımla gelen dosyayı (önbellek / Uygulama Verisi) okur — HTTP YOK; arayüz açılırken anında hazır.</summary>
    public void LoadCached()
    {
        lock (_kilit)
        {
            // Sets _loaded even on failure, so a later EnsureLoaded does not read the file again.
            _loaded = true;
            _payload = ReadValidPayload(out _redNedeni);
        }
    }

    /// <summary>Payload tembelce yüklenir (ilk okuyan okusun → dosyadaki lisansı görür).</summary>
    private void EnsureLoaded()
    {
        lock (_kilit)
        {
            if (_loaded)
                return;
            _loaded = true;
            _payload = ReadValidPayload(out _redNedeni);
        }
    }

    /// <summary>Geçerli imzalı lisans payload'u; yoksa/bozuksa null (→ Free).</summary>
    public LicenseTokenPayload? Payload
    {
        get
        {
            EnsureLoaded();
            lock (_kilit)
            {
                // Süre dolduysa her okumada derecelendir.
                if (_payload is not null && !SuresiGecerli(_payload, out string? sureDoldu))
                {
                    _payload = null;
                    _redNedeni = sureDoldu;
                }
                return _payload;
            }
        }
    }

    /// <summary>Etkin kademe (lisans yoksa null).</summary>
    public LicenseTier? SignedTier => Payload?.Tier;

    public bool HasSignedLicense => Payload is not null;

    /// <summary>Aktif lisans bağlama türü (kapsam göstergesi).</summary>
    public BindingType? CurrentBinding => Payload?.Binding;

    /// <summary>Lisans süresi bitiş zamanı.</summary>
    public DateTime? ValidUntil => Payload?.ValidUntil;

    /// <summary>Lisans yokken nedeni metni (geçerli lisans varken null).</summary>
    public string? RedNedeni
    {
        get
        {
            // Reading Payload runs the lazy load and the expiry check first, so the reason
            // returned reflects the current state.
            _ = Payload; // güncelle
            lock (_kilit)
                return _payload is null ? _redNedeni : null;
        }
    }

    private LicenseTokenPayload? ReadValidPayload(out string? redNedeni)
    {
        try
        {
            string? jws = _cache.ReadToken();
            if (jws is null)
            {
                redNedeni = "İmzalı lisans (.lic) bulunamadı.";
                return null;
            }
            LicenseTokenResult sonuc = VerifySigned(jws);
            // offline path: süresi dolmuş token "expired" yolu KABUL edilir (süre denetimi grace ile aşağıda yapılır).
            // İmza geçersizse yine de reddedilir.
            bool expiredToleransi = !sonuc.Valid && sonuc.Expired && sonuc.Payload is not null;
            // An expired token is let through only when the verifier still returned its payload;
            // expiry is then judged below against valid_until plus the offline grace, so a licence
            // can run offline for the grace days after expiry. Any other failure, such as a bad
            // signature, is rejected.
            if ((!sonuc.Valid && !expiredToleransi) || sonuc.Payload is null)
            {
                redNedeni = "Lisans doğrulanamadı: " + (sonuc.Reason ?? "imza geçersiz");
                return null;
            }
            LicenseTokenPayload p = sonuc.Payload;
            if (p.Product != Product)
            {
                redNedeni = $"Lisans {ProductDisplayName} için değil (ürün kodu: {p.Product}).";
                return null;
            }
            if (!BindingMatches(p, out redNedeni))
                return null; // başka makineye bağlı
            if (!SuresiGecerli(p, out redNedeni))
                return null;
            redNedeni = null;
            return p;
        }
        catch (Exception ex)
        {
            redNedeni = "Lisans okunamadı: " + ex.Message;
            // Any exception while reading or verifying leaves no licence (Free) and the message
            // becomes the reason.
            return null; // fail-closed
        }
    }

    /// <summary>Lisansın bu makineye uyduğu (Machine binding). User-bağlı henüz desteklenmiyor.</summary>
    private static bool BindingMatches(LicenseTokenPayload p, out string? redNedeni)
    {
        switch (p.Binding)
        {
            case BindingType.Machine:
                // Only the machine id is compared, through MachineIdProvider.Eslesir.
                if (MachineIdProvider.Eslesir(p.MachineId))
                {
                    redNedeni = null;
                    return true;
                }
                redNedeni = "Bu lisans başka bir makineye bağlı (makine kimliği eşleşmiyor).";
                return false;
            // User-bound licences are always rejected, even with a valid signature.
            case BindingType.User:
                redNedeni = "Kullanıcı-bağlı lisanslar bu sürümde henüz desteklenmiyor.";
                return false;
            default:
                redNedeni = "Bilinmeyen lisans bağlama türü.";
                return false;
        }
    }

    /// <summary>
    /// Son-gözlenen-zaman güncellemesiyle süre denetimi
    /// (saat geri alınsa da etkin zaman yalnız ileri gider).
    /// </summary>
    private bool SuresiGecerli(LicenseTokenPayload p, out string? redNedeni)
    {
        // The effective time comes from ZamanDamgasi rather than the raw clock, so the cutoff
        // comparison is made against that value.
        DateTime nowKullanilan = _zaman.EtkinZaman();
        // A null valid_until counts as lifetime: the cutoff is set 100 years past the effective
        // time, so it cannot be reached in practice.
        DateTime valid = p.ValidUntil ?? nowKullanilan.AddYears(100); // null=ömür-boyu
        // The grace comes from the licence when it is above zero, otherwise from
        // DefaultOfflineGraceDays; zero or negative grace in the file falls back to the default.
        // Example: valid_until 1 March with grace 30 gives a last usable moment of 31 March.
        DateTime sonSahipKullanmaMax = valid.AddDays(p.OfflineGraceDays > 0 ? p.OfflineGraceDays : DefaultOfflineGraceDays);
        // Ilerlet is called on every check, passed or failed, with the current UTC time and the
        // cutoff.
        _zaman.Ilerlet(DateTime.UtcNow, sonSahipKullanmaMax);
        if (nowKullanilan > sonSahipKullanmaMax)
        {
            redNedeni = "Lisans süresi (offline pencere dahil) doldu.";
            return false;
        }
        redNedeni = null;
        return true;
    }

    /// <summary>Saat geri alınması tespiti.</summary>
    public bool SaatGeriAlinmisMi() => _zaman.GeriAlinmisMi();

    /// <summary>Gömülü anahtarlarla imza doğrulaması; anahtarlar iş bitince bırakılır.</summary>
    private static LicenseTokenResult VerifySigned(string jws)
    {
        // The keys are disposed once verification finishes, so each call resolves a fresh set.
        Dictionary<string, System.Security.Cryptography.ECDsa> keys = EmbeddedLicenseKeys.Resolve();
        try
        {
            return LicenseToken.Verify(jws, keys);
        }
        finally
        {
            foreach (System.Security.Cryptography.ECDsa key in keys.Values)
                key.Dispose();
        }
    }

    /// <summary>
    /// İmzalı lisans dosyasını içe aktarır (.lic); doğrulanırsa önbelleğe yazar ve etkinleştirir.
    /// Ürün uyuşmazlığı ya da başka makineye bağlılık = ret.
    /// </summary>
    public (bool ok, string message) ImportLicenseFile(string path, out LicenseTokenPayload? payload)
    {
        payload = null;
        try
        {
            if (!File.Exists(path))
                return (false, "Lisans dosyası bulunamadı.");
            string jws = File.ReadAllText(path).Trim();
            LicenseTokenResult sonuc = VerifySigned(jws);
            // Import requires a fully valid token; unlike the cached read, an expired token is
            // refused here even inside the grace window.
            if (!sonuc.Valid || sonuc.Payload is null)
                return (false, "Lisans doğrulanamadı: " + sonuc.Reason);
            LicenseTokenPayload p = sonuc.Payload;
            if (p.Product != Product)
                return (false, $"Bu lisans {ProductDisplayName} için değil (ürün kodu: {p.Product}).");
            if (!BindingMatches(p, out string? bindingRed))
                return (false, bindingRed!);
            // The token is written to the cache before memory is updated, so if the write throws,
            // the in-memory state stays unchanged and the catch reports failure.
            _cache.WriteToken(jws);
            lock (_kilit)
            {
                _payload = p;
                _redNedeni = null;
                _loaded = true;
            }
            payload = p;
            Degisti?.Invoke();
            return (true, "Lisans etkin.");
        }
        catch (Exception ex)
        {
            return (false, "Lisans içe aktarılamadı: " + ex.Message);
        }
    }

    /// <summary>Lisans dosyasını siler.</summary>
    public void Clear()
    {
        _cache.Clear();
        lock (_kilit)
        {
            _payload = null;
            _redNedeni = "İmzalı lisans (.lic) bulunamadı.";
            _loaded = true;
        }
        Degisti?.Invoke();
    }

    /// <summary>Anahtar gir: aktive + imzalı token iste (cache'e de yazar); kademeyi döndürür.</summary>
    public async Task<LicenseTier?> ActivateAndFetchAsync(string licenseKey, string appVersion, CancellationToken ct = default)
    {
        return (await ActivateAndFetchDetayliAsync(licenseKey, appVersion, ct).ConfigureAwait(false)).Tier;
    }

    /// <summary>Etkinleştirme sonucu (kademe, imzalı lisansın saklanıp saklanmadığı, <see cref="Durum"/> ve sunucu mesajı).</summary>
    public sealed record ActivationSonuc(
        LicenseTier? Tier,
        bool ImzaliLisansSaklandi,
        AuthorizationStatus? Durum,
        string? SunucuMesaji
    );

    /// <summary>Etkinleştirme + ayrıntı (<see cref="LicenseGate"/> üzerinden; ardından önbellekteki imzalı lisans yeniden okunur).</summary>
    public async Task<ActivationSonuc> ActivateAndFetchDetayliAsync(string licenseKey, string appVersion, CancellationToken ct = default)
    {
        // An empty or blank key returns an all-null result without touching the network.
        if (string.IsNullOrWhiteSpace(licenseKey))
            return new ActivationSonuc(null, false, null, null);
        try
        {
            using System.Net.Http.HttpClient http = new() { BaseAddress = new Uri(GatewayBaseUrl), Timeout = TimeSpan.FromSeconds(20) };
            using LicenseClient client = new(http);
            LicenseGate gate = new(client, ProductSlug, appVersion, expectedProduct: Product);
            try
            {
                // An activation failure is swallowed on purpose; authorisation still runs and
                // decides the outcome.
                await gate.ActivateAsync(licenseKey, ct).ConfigureAwait(false);
            }
            catch
            {
                /* sessiz sarkma: yetkilendirme yine denenir */ }
            LicenseGateResult result = await gate.AuthorizeAsync(licenseKey, ct).ConfigureAwait(false);
            LicenseTokenPayload? yeniPayload;
            lock (_kilit)
            {
                // The cache is read again because the gate may have written a new signed token
                // during authorisation; the in-memory state then follows the file and not the
                // server response.
                _payload = ReadValidPayload(out _redNedeni);
                _loaded = true;
                yeniPayload = _payload;
            }
            // Kapı imzalı lisansı önbelleğe yazmış olabilir ⇒ abonelere bildir (dosyadan tekrar okusunlar).
            Degisti?.Invoke();
            // The tier comes from the signed payload only when a token was fetched in this call
            // and passed local checks; otherwise it comes from the server result, and only when
            // the product matches.
            if (result.CanRunApplication)
            {
                // İmzalı token bu istekte alındıysa ve doğrulandıysa kademe payload'dan gelir.
                if (yeniPayload is not null && gate.SignedTokenFetched)
                    return new ActivationSonuc(yeniPayload.Tier, true, result.Status, result.Message);
                // İmzalı payload yok: kademe yalnız aynı ürünün sunucu yanıtından alınır.
                if (result.Product is not null && result.Product == Product)
                    return new ActivationSonuc(result.Tier.GetValueOrDefault(), false, result.Status, result.Message);
                // A server answer for another product is not read as a tier for this one.
                return new ActivationSonuc(null, false, result.Status, result.Message); // başka ürün anahtarı: yorumlanamaz
            }
            // Sunucu yetkisiz dedi (süresi dolmuş, iptal, askıda, geçersiz anahtar) ⇒ Free.
            if (result.Status is AuthorizationStatus.Expired or AuthorizationStatus.Revoked or AuthorizationStatus.Suspended or AuthorizationStatus.InvalidKey)
                return new ActivationSonuc(LicenseTier.Free, false, result.Status, result.Message);
            return new ActivationSonuc(null, false, result.Status, result.Message); // diğer durumlar: kademe belirlenmez
        }
        catch
        {
            // Network, timeout or cancellation errors give an all-null result instead of throwing
            // to the caller.
            return new ActivationSonuc(null, false, null, null); // sessiz sarkma
        }
    }
}
