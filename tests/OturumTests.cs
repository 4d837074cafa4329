/*
 * Exercises the OIDC desktop client against a fake handler that records every request. The handler
 * gives the device endpoint one fixed reply and hands every other call the next queued response,
 * in order. The tests cover the device flow with PKCE, the password grant, refresh, the validity
 * threshold, logout with server revocation, and reading claims from a token payload. Each test
 * builds a fresh client, handler and in-memory store through Kur, seeds tokens with Kaydet, then
 * checks returned values and recorded form bodies. Each non-device request consumes one queued
 * reply, and Dequeue on an empty queue throws.
 */
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using CalvaRix.DesktopAuth;

namespace Security.Tests;

public class OturumTests
{
    /// <summary>
    /// Base64url without padding: '+' becomes '-', '/' becomes '_' and trailing '=' is dropped, so
    /// the result compares directly with a PKCE code_challenge and works as a token segment.
    /// </summary>
    private static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Only the middle segment carries data: the base64url of the given JSON. The outer segments
    /// are fixed filler, so the claims parser's output depends on the payload alone.
    /// </summary>
    private static string Jwt(string payloadJson) => "e30." + B64Url(Encoding.UTF8.GetBytes(payloadJson)) + ".imza";

    /// <summary>
    /// A null yenileme writes a JSON null refresh_token instead of a quoted string, and sure
    /// becomes expires_in in seconds. With $$ raw strings, {{ }} marks interpolation, so the
    /// literal JSON braces need no escaping.
    /// </summary>
    private static HttpResponseMessage Token(string erisim, string? yenileme = "r2", int sure = 300) =>
        SahteHandler.Json(HttpStatusCode.OK,
            $$"""{"access_token":"{{erisim}}","refresh_token":{{(yenileme is null ? "null" : $"\"{yenileme}\"")}},"expires_in":{{sure}}}""");

    /// <summary>
    /// A 400 reply whose body holds only an OAuth error code, which the tests below map to distinct
    /// outcomes.
    /// </summary>
    private static HttpResponseMessage OAuthHata(string hata) =>
        SahteHandler.Json(HttpStatusCode.BadRequest, $$"""{"error":"{{hata}}"}""");

    /// <summary>
    /// Parses the recorded URL-encoded body into form fields.
    /// </summary>
    private static NameValueCollection Form(Istek i) => HttpUtility.ParseQueryString(i.Govde);

    /// <summary>Keycloak gibi cevap veren sahte: device uç noktası sabit, token ucu sıradaki cevabı verir.</summary>
    private static (CalvarixOidcAuthClient Istemci, SahteHandler Handler, InMemoryTokenStorage Depo) Kur(
        params Func<HttpResponseMessage>[] tokenCevaplari)
    {
        // Replies are factories, so a reply can run side effects at the moment its request
        // arrives, as the concurrent-login refresh case does.
        var sira = new Queue<Func<HttpResponseMessage>>(tokenCevaplari);
        // A URL ending in /auth/device gets a fixed reply with a 1 second interval and a 30 second
        // lifetime; any other URL dequeues the next reply.
        var h = new SahteHandler(i => i.Adres.EndsWith("/auth/device")
            ? SahteHandler.Json(HttpStatusCode.OK,
                """{"device_code":"dc1","user_code":"ABCD-EFGH","verification_uri":"http://kc/device","expires_in":30,"interval":1}""")
            : sira.Dequeue()());
        var depo = new InMemoryTokenStorage();
        // The base URL ends in a slash; the device test checks the built endpoint has no doubled
        // slash before realms.
        var secenek = new CalvarixAuthOptions { KeycloakBaseUrl = "http://kc/", Realm = "r1", ClientId = "masaustu", ClientSecret = "gizli" };
        return (new CalvarixOidcAuthClient(secenek, depo, new HttpClient(h)), h, depo);
    }

    /// <summary>
    /// Writes straight into the store, bypassing the client, with expiry kalanSaniye seconds from
    /// now.
    /// </summary>
    private static void Kaydet(InMemoryTokenStorage depo, string erisim, string? yenileme, int kalanSaniye) =>
        depo.SaveToken(new TokenResponse { AccessToken = erisim, RefreshToken = yenileme, AccessTokenExpiresAt = DateTime.UtcNow.AddSeconds(kalanSaniye) });

    [Fact]
    public async Task DeviceFlow_PkceBeklemeVeToken()
    {
        // The first poll gets authorization_pending and the second gets a token, so three requests
        // are expected in all.
        var (c, h, depo) = Kur(() => OAuthHata("authorization_pending"), () => Token("a1"));

        var cihaz = await c.StartDeviceFlowAsync();
        Assert.Equal("ABCD-EFGH", cihaz.UserCode);
        var token = await c.PollForTokenAsync(cihaz);

        Assert.Equal("a1", token.AccessToken);
        Assert.Same(token, depo.GetToken());
        // expires_in 300 becomes an absolute UTC expiry; the 290..300 window allows for elapsed
        // test time.
        Assert.InRange((token.AccessTokenExpiresAt - DateTime.UtcNow).TotalSeconds, 290, 300);
        Assert.Equal("http://kc/realms/r1/protocol/openid-connect/auth/device", h.Istekler[0].Adres);
        var basla = Form(h.Istekler[0]);
        Assert.Equal("masaustu", basla["client_id"]);
        Assert.Equal(CalvarixAuthOptions.VarsayilanKapsam, basla["scope"]);
        Assert.Equal("S256", basla["code_challenge_method"]);
        Assert.Equal("gizli", basla["client_secret"]);
        // Request 0 is the device start, 1 the pending poll and 2 the successful poll.
        Assert.Equal(3, h.Istekler.Count);
        var sorgu = Form(h.Istekler[2]);
        Assert.Equal("http://kc/realms/r1/protocol/openid-connect/token", h.Istekler[2].Adres);
        Assert.Equal("urn:ietf:params:oauth:grant-type:device_code", sorgu["grant_type"]);
        Assert.Equal("dc1", sorgu["device_code"]);
        // Every poll of the same device flow repeats the same verifier.
        Assert.Equal(sorgu["code_verifier"], Form(h.Istekler[1])["code_verifier"]);
        // S256 check: the challenge equals base64url(SHA-256(ASCII bytes of the verifier)).
        Assert.Equal(basla["code_challenge"], B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(sorgu["code_verifier"]!))));
    }

    [Fact]
    public async Task DeviceFlow_YavaslaRetSureDoldu()
    {
        // One reply per call below: slow_down (ended by cancellation), access_denied,
        // expired_token, then a 502 with no OAuth body.
        var (c, h, depo) = Kur(() => OAuthHata("slow_down"), () => OAuthHata("access_denied"),
            () => OAuthHata("expired_token"), () => new HttpResponseMessage(HttpStatusCode.BadGateway));
        var cihaz = await c.StartDeviceFlowAsync();

        // slow_down aralığı 1'den 6 saniyeye çıkarır: 4 saniyede ikinci sorgu gitmemiş olmalı.
        using var iptal = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => c.PollForTokenAsync(cihaz, iptal.Token));
        // Device start plus one poll; a second poll before cancellation would make this 3.
        Assert.Equal(2, h.Istekler.Count);

        Assert.Equal("Kullanici authorization reddetti", (await Assert.ThrowsAsync<InvalidOperationException>(() => c.PollForTokenAsync(cihaz))).Message);
        Assert.Equal("Device code expired", (await Assert.ThrowsAsync<InvalidOperationException>(() => c.PollForTokenAsync(cihaz))).Message);
        // A 502 without an error field is reported as an unknown OAuth error.
        Assert.StartsWith("Bilinmeyen OAuth hatasi", (await Assert.ThrowsAsync<InvalidOperationException>(() => c.PollForTokenAsync(cihaz))).Message);
        await Assert.ThrowsAsync<ArgumentException>(() => c.PollForTokenAsync(new DeviceAuthorizationResponse()));
        // No failure above left a token in the store.
        Assert.Null(depo.GetToken());
    }

    [Fact]
    public async Task ServisHesabi_ParolaGirisi()
    {
        var (c, h, depo) = Kur(() => Token("a1"), () => SahteHandler.Json(HttpStatusCode.Unauthorized, """{"error":"invalid_grant"}"""));

        Assert.Equal("a1", (await c.AcquireByPasswordAsync("servis", "p@ss")).AccessToken);
        var f = Form(h.Istekler[0]);
        // The tuple comparison checks grant type, username and password together.
        Assert.Equal(("password", "servis", "p@ss"), (f["grant_type"], f["username"], f["password"]));
        Assert.Equal("a1", depo.GetToken()!.AccessToken);

        var hata = await Assert.ThrowsAsync<InvalidOperationException>(() => c.AcquireByPasswordAsync("servis", "yanlis"));
        // A failed password grant's message carries both the HTTP status and the OAuth error code.
        Assert.Contains("HTTP 401", hata.Message);
        Assert.Contains("invalid_grant", hata.Message);
        await Assert.ThrowsAsync<ArgumentException>(() => c.AcquireByPasswordAsync(" ", "p"));
        // Only the two real attempts reached the handler; the blank username was rejected before
        // any request.
        Assert.Equal(2, h.Istekler.Count);
    }

    [Fact]
    public async Task Yenileme_DepoyuDegistirirKaliciHatadaSiler()
    {
        var (c, h, depo) = Kur(() => Token("a2", "r2"), () => OAuthHata("invalid_grant"));
        // The token still has 10 s left; RefreshTokenAsync refreshes regardless of remaining
        // lifetime.
        Kaydet(depo, "a1", "r1", 10);
        Assert.Equal("a2", (await c.RefreshTokenAsync()).AccessToken);
        Assert.Equal(("refresh_token", "r1"), (Form(h.Istekler[0])["grant_type"], Form(h.Istekler[0])["refresh_token"]));
        // The store now holds the pair returned by the server.
        Assert.Equal("r2", depo.GetToken()!.RefreshToken);
        await Assert.ThrowsAsync<InvalidOperationException>(() => c.RefreshTokenAsync());
        // invalid_grant counts as permanent, so the stored token is removed.
        Assert.Null(depo.GetToken());
        await Assert.ThrowsAsync<InvalidOperationException>(() => c.RefreshTokenAsync());

        // Sunucu beklerken başka bir giriş yeni token kaydettiyse o korunur; geçici hata silmez.
        TokenResponse? yeni = null;
        (c, _, depo) = Kur(() => { Kaydet(depo, "a9", "r9", 300); yeni = depo.GetToken(); return OAuthHata("invalid_grant"); },
            () => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        // The reply lambda captures the variable depo, which the tuple assignment has already
        // pointed at the new store. So a9 lands in the store the client uses, as if another login
        // finished mid-refresh.
        Kaydet(depo, "a1", "r1", 10);
        await Assert.ThrowsAsync<InvalidOperationException>(() => c.RefreshTokenAsync());
        // The concurrently saved token survives the invalid_grant instead of being cleared.
        Assert.Same(yeni, depo.GetToken());
        Kaydet(depo, "a1", "r1", 10);
        await Assert.ThrowsAsync<InvalidOperationException>(() => c.RefreshTokenAsync());
        // A 503 throws, but the stored token stays.
        Assert.Equal("a1", depo.GetToken()!.AccessToken);
    }

    [Fact]
    public async Task GecerliToken_EsikteYenilerYoksaNull()
    {
        var (c, h, depo) = Kur(() => Token("a2"), () => OAuthHata("invalid_grant"), () => Token("a3"), () => OAuthHata("invalid_grant"));
        // An empty store gives null.
        Assert.Null(await c.GetValidAccessTokenAsync());
        Kaydet(depo, "a1", "r1", 120);
        // 120 s left is outside the refresh threshold: the stored token comes back unchanged and
        // no request is made.
        Assert.Equal("a1", await c.GetValidAccessTokenAsync());
        Assert.Empty(h.Istekler);

        Kaydet(depo, "a1", "r1", 30);
        // 30 s left is inside the threshold, so a refresh runs and its token a2 is returned.
        Assert.Equal("a2", await c.GetValidAccessTokenAsync());
        Kaydet(depo, "a1", "r1", 30);
        // A refresh failing with invalid_grant yields null instead of throwing.
        Assert.Null(await c.GetValidAccessTokenAsync());
        Kaydet(depo, "a1", null, 30);
        Assert.Null(await c.GetValidAccessTokenAsync());
        // Only the a2 refresh and the invalid_grant refresh were sent; the token without a refresh
        // token produced no request.
        Assert.Equal(2, h.Istekler.Count);

        ICalvarixAuthProvider saglayici = c;
        Kaydet(depo, "a1", "r1", 300);
        // Through the provider interface a refresh runs even with 300 s left.
        Assert.Equal("a3", await saglayici.RefreshAccessTokenAsync(default));
        Assert.Null(await saglayici.RefreshAccessTokenAsync(default));
    }

    [Fact]
    public async Task Cikis_YerelTemizlikVeSunucuIptali()
    {
        var (c, h, depo) = Kur(() => new HttpResponseMessage(HttpStatusCode.OK),
            () => new HttpResponseMessage(HttpStatusCode.BadRequest), () => throw new HttpRequestException("kopuk"));
        Kaydet(depo, "a1", "r1", 300);
        // Synchronous Logout only clears the local store; no request is recorded.
        c.Logout();
        Assert.Null(depo.GetToken());

        // With nothing stored, async logout reports there was no session and sends nothing.
        Assert.Equal(CikisDurumu.OturumYoktu, (await c.LogoutAsync()).Durum);
        Assert.Empty(h.Istekler);

        Kaydet(depo, "a1", "r1", 300);
        var iptal = await c.LogoutAsync();
        Assert.Equal((CikisDurumu.SunucudaIptalEdildi, null), (iptal.Durum, iptal.Ayrinti));
        Assert.Null(depo.GetToken());
        Assert.EndsWith("/openid-connect/revoke", h.Istekler[0].Adres);
        // Revocation sends the refresh token with the refresh_token hint.
        Assert.Equal(("r1", "refresh_token"), (Form(h.Istekler[0])["token"], Form(h.Istekler[0])["token_type_hint"]));

        Kaydet(depo, "a1", "r1", 300);
        var red = await c.LogoutAsync();
        // A rejected revoke reports the HTTP status in Ayrinti.
        Assert.Equal((CikisDurumu.SunucuIptalEdilemedi, "HTTP 400"), (red.Durum, red.Ayrinti));
        Kaydet(depo, "a1", "r1", 300);
        // A transport exception is reported by its type name, and the local token is still
        // cleared.
        Assert.Equal("HttpRequestException", (await c.LogoutAsync()).Ayrinti);
        Assert.Null(depo.GetToken());
    }

    [Fact]
    public void NexusIddialari_KimlikVeKiracilar()
    {
        // Memberships mix a number, a numeric string, a duplicate and a non-numeric value. The
        // result is sorted and deduplicated, drops "x", and adds tenant_id 7, giving [1, 3, 7].
        var k = NexusIddialari.Coz(Jwt("""{"sub":"u1","preferred_username":"ali","email":"a@b.c","tenant_memberships":[3,"1",3,"x"],"tenant_id":"7"}"""))!;
        Assert.Equal("u1", k.KullaniciId);
        Assert.Equal("ali", k.Kullanici);
        Assert.Equal([1, 3, 7], k.Kiracilar);
        Assert.Equal((short)7, k.VarsayilanKiraci);

        var e = NexusIddialari.Coz(Jwt("""{"sub":"u2","preferred_username":" ","email":"a@b.c","tenant_memberships":"4"}"""))!;
        // A blank preferred_username falls back to the email.
        Assert.Equal("a@b.c", e.Kullanici);
        // A single string membership becomes a one-element list; with no tenant_id there is no
        // default.
        Assert.Equal([4], e.Kiracilar);
        Assert.Null(e.VarsayilanKiraci);

        // Blank input, input without dots and an undecodable middle segment all give null rather
        // than throwing.
        Assert.Null(NexusIddialari.Coz(" "));
        Assert.Null(NexusIddialari.Coz("tekparca"));
        Assert.Null(NexusIddialari.Coz("a.!!!.c"));
    }
}
