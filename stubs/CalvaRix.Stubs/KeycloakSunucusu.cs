// Keycloak oturum sunucusunun (/realms/{realm}/protocol/openid-connect/...) yerine geçen sahte sunucu:
// device flow (PKCE S256), parola ve refresh grant'leri, refresh token iptali. Kullanıcılar
// veri/kullanicilar.json'dan okunur; access token'lar imzasız JWT'dir ve 300 saniye geçerlidir.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CalvaRix.Stubs;

public sealed class KeycloakSunucusu
{
    public const int ErisimSuresi = 300;

    private sealed record Kullanici(string KullaniciAdi, string Parola, string Sub, string Email, short[] Kiracilar, short Kiraci);

    private sealed class Cihaz(string realm, string kullaniciKodu, string challenge)
    {
        public string Realm { get; } = realm;
        public string KullaniciKodu { get; } = kullaniciKodu;
        public string Challenge { get; } = challenge;
        public DateTime BitisUtc { get; } = DateTime.UtcNow.AddMinutes(10);
        public Kullanici? Onaylayan { get; set; }
    }

    private readonly List<Kullanici> _kullanicilar;
    private readonly Dictionary<string, Cihaz> _cihazlar = [];
    private readonly Dictionary<string, Kullanici> _yenilemeler = [];
    private readonly Dictionary<string, DateTime> _erisimler = [];
    private readonly object _kilit = new();

    public KeycloakSunucusu(string veri) =>
        _kullanicilar = JsonSerializer.Deserialize<List<Kullanici>>(
            File.ReadAllText(Path.Combine(veri, "kullanicilar.json")), JsonSerializerOptions.Web)!;

    /// <summary>"Bearer …" başlığı bu sunucunun verdiği, süresi dolmamış bir access token mı?</summary>
    public bool GecerliMi(string? yetki)
    {
        if (yetki is null || !yetki.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        lock (_kilit)
            return _erisimler.TryGetValue(yetki["Bearer ".Length..], out var bitis) && bitis > DateTime.UtcNow;
    }

    public void Esle(WebApplication app)
    {
        var g = app.MapGroup("/realms/{realm}/protocol/openid-connect");
        g.MapPost("/auth/device", async (string realm, HttpRequest r) => CihazBaslat(realm, await r.ReadFormAsync(), r));
        g.MapPost("/token", async (string realm, HttpRequest r) => Token(realm, await r.ReadFormAsync()));
        g.MapPost("/revoke", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            lock (_kilit) _yenilemeler.Remove(f["token"].ToString());
            return Results.Ok();
        });
        // Kişinin tarayıcıda yaptığı onay: verification_uri_complete açılınca kod ilk kullanıcı adına onaylanır.
        app.MapGet("/realms/{realm}/device", (string realm, string user_code) =>
        {
            lock (_kilit)
            {
                var cihaz = _cihazlar.Values.FirstOrDefault(c => c.Realm == realm && c.KullaniciKodu == user_code);
                if (cihaz is null) return Results.NotFound("Kod bulunamadı.");
                cihaz.Onaylayan = _kullanicilar[0];
                return Results.Text($"{user_code} onaylandı ({cihaz.Onaylayan.KullaniciAdi}).");
            }
        });
    }

    private IResult CihazBaslat(string realm, IFormCollection f, HttpRequest r)
    {
        if (f["code_challenge_method"] != "S256" || string.IsNullOrEmpty(f["code_challenge"]))
            return Hata("invalid_request", "PKCE S256 gerekli.");
        var cihazKodu = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var kullaniciKodu = RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ", 4) + "-" +
                            RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ", 4);
        lock (_kilit) _cihazlar[cihazKodu] = new Cihaz(realm, kullaniciKodu, f["code_challenge"].ToString());
        var dogrulama = $"{r.Scheme}://{r.Host}/realms/{realm}/device";
        // The polling interval is fixed at 1 second here, while Keycloak's default device polling
        // interval is 5 seconds.
        return Results.Json(new
        {
            device_code = cihazKodu, user_code = kullaniciKodu, verification_uri = dogrulama,
            verification_uri_complete = dogrulama + "?user_code=" + kullaniciKodu, expires_in = 600, interval = 1,
        });
    }

    /// <summary>
    /// This stub never reads or checks client_id, whereas Keycloak rejects token requests that do
    /// not name a known client.
    /// </summary>
    private IResult Token(string realm, IFormCollection f)
    {
        lock (_kilit)
        {
            switch (f["grant_type"].ToString())
            {
                case "urn:ietf:params:oauth:grant-type:device_code":
                    if (!_cihazlar.TryGetValue(f["device_code"].ToString(), out var cihaz) || cihaz.Realm != realm)
                        return Hata("invalid_grant", "Cihaz kodu bilinmiyor.");
                    if (cihaz.BitisUtc < DateTime.UtcNow)
                        return Hata("expired_token", "Cihaz kodunun süresi doldu.");
                    if (cihaz.Onaylayan is null)
                        return Hata("authorization_pending", "Kullanıcı henüz onaylamadı.");
                    if (B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString()))) != cihaz.Challenge)
                        return Hata("invalid_grant", "PKCE doğrulaması tutmadı.");
                    _cihazlar.Remove(f["device_code"].ToString());
                    return TokenVer(cihaz.Onaylayan, f["scope"]);
                case "password":
                    var k = _kullanicilar.FirstOrDefault(u => u.KullaniciAdi == f["username"] && u.Parola == f["password"]);
                    return k is null ? Hata("invalid_grant", "Invalid user credentials", 401) : TokenVer(k, f["scope"]);
                case "refresh_token":
                    // Remove makes each refresh token usable once here. With default realm
                    // settings, Keycloak accepts a refresh token again until it expires or its
                    // session ends.
                    return _yenilemeler.Remove(f["refresh_token"].ToString(), out var sahip)
                        ? TokenVer(sahip, f["scope"])
                        : Hata("invalid_grant", "Refresh token geçersiz.");
                default:
                    return Hata("unsupported_grant_type", "Desteklenmeyen grant_type.");
            }
        }
    }

    /// <summary>Yeni access ve refresh token verir; çağıran kilidi tutar.</summary>
    private IResult TokenVer(Kullanici k, string? kapsam)
    {
        var bitis = DateTimeOffset.UtcNow.AddSeconds(ErisimSuresi);
        var yuk = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["sub"] = k.Sub, ["preferred_username"] = k.KullaniciAdi, ["email"] = k.Email,
            ["tenant_memberships"] = k.Kiracilar, ["tenant_id"] = k.Kiraci,
            ["exp"] = bitis.ToUnixTimeSeconds(), ["jti"] = Guid.NewGuid().ToString("N"),
        });
        var erisim = B64Url("""{"alg":"none","typ":"JWT"}"""u8.ToArray()) + "." + B64Url(yuk) + ".";
        var yenileme = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _erisimler[erisim] = bitis.UtcDateTime;
        _yenilemeler[yenileme] = k;
        return Results.Json(new
        {
            access_token = erisim, refresh_token = yenileme, token_type = "Bearer",
            expires_in = ErisimSuresi, refresh_expires_in = 1800, scope = kapsam ?? "",
        });
    }

    private static IResult Hata(string kod, string aciklama, int durum = 400) =>
        Results.Json(new { error = kod, error_description = aciklama }, statusCode: durum);

    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
