/*
 * Talks to a Keycloak realm's device-authorization, token and revoke endpoints to get, keep and
 * drop OAuth tokens for a desktop client. StartDeviceFlowAsync creates a PKCE verifier and returns
 * the server's codes with that verifier attached. PollForTokenAsync then polls the token endpoint
 * with that same object until the user approves; AcquireByPasswordAsync is a direct alternative.
 * Each successful grant stamps a client-side expiry and saves the token to the ITokenStorage, the
 * one piece of shared state. GetValidAccessTokenAsync and RefreshTokenAsync read that store and
 * renew through RefreshInternalAsync under one semaphore. The logout methods take the same
 * semaphore before clearing, so a refresh cannot save a token after a logout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaRix.DesktopAuth;

/// <summary>
/// Keycloak OIDC istemcisi — device flow (PKCE S256), servis-hesabı girişi,
/// refresh ve çıkış/iptal.
/// </summary>
public class CalvarixOidcAuthClient : ICalvarixAuthProvider, ICalvarixDeviceFlowClient, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly CalvarixAuthOptions _options;
    private readonly ITokenStorage _storage;
    /// <summary>
    /// True only when the constructor created the HttpClient itself; Dispose disposes the client
    /// only in that case and leaves a caller-supplied client to its owner.
    /// </summary>
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// Guards every refresh and the local clear in Logout and LogoutAsync. It is not reentrant, so code
    /// already holding it must call RefreshInternalAsync, never RefreshTokenAsync.
    /// </summary>
    private readonly SemaphoreSlim _refreshKilidi = new SemaphoreSlim(1, 1);

    public CalvarixOidcAuthClient(
        CalvarixAuthOptions options,
        ITokenStorage? storage = null,
        HttpClient? httpClient = null)
    {
        // Validation runs before any field is set, so a blank base URL, realm or client id fails
        // here instead of producing a malformed endpoint URL on the first request.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        if (string.IsNullOrWhiteSpace(options.KeycloakBaseUrl))
            throw new ArgumentException("KeycloakBaseUrl bos olamaz", nameof(options));
        if (string.IsNullOrWhiteSpace(options.Realm))
            throw new ArgumentException("Realm bos olamaz", nameof(options));
        if (string.IsNullOrWhiteSpace(options.ClientId))
            throw new ArgumentException("ClientId bos olamaz", nameof(options));

        // Without a storage argument, tokens live only in this instance's memory.
        _storage = storage ?? new InMemoryTokenStorage();
        // The 30-second timeout applies only to a client created here; a passed-in client keeps
        // its own settings.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _ownsHttpClient = httpClient == null;
    }

    /// <summary>
    /// TrimEnd lets a base URL ending in '/' still yield a single slash before
    /// "realms/{realm}/...", and the same holds for TokenUrl and RevokeUrl.
    /// </summary>
    private string DeviceAuthorizeUrl =>
        $"{_options.KeycloakBaseUrl.TrimEnd('/')}/realms/{_options.Realm}/protocol/openid-connect/auth/device";

    private string TokenUrl =>
        $"{_options.KeycloakBaseUrl.TrimEnd('/')}/realms/{_options.Realm}/protocol/openid-connect/token";

    private string RevokeUrl =>
        $"{_options.KeycloakBaseUrl.TrimEnd('/')}/realms/{_options.Realm}/protocol/openid-connect/revoke";

    /// <summary>Device authorize flow start.</summary>
    public async Task<DeviceAuthorizationResponse> StartDeviceFlowAsync(CancellationToken ct = default)
    {
        // PKCE S256: verifier istemcide kalır, yalnız challenge gönderilir.
        var codeVerifier = GeneratePkceVerifier();
        var form = new Dictionary<string, string>
        {
            ["client_id"] = _options.ClientId,
            ["scope"] = _options.Scope,
            // challenge = base64url(sha256(verifier)).
            ["code_challenge"] = ComputePkceChallengeS256(codeVerifier),
            ["code_challenge_method"] = "S256"
        };
        // The secret is added only when configured, so a public client sends just its id, the
        // scope and the PKCE challenge.
        if (!string.IsNullOrWhiteSpace(_options.ClientSecret))
            form["client_secret"] = _options.ClientSecret;

        using var content = new FormUrlEncodedContent(form);
        using var response = await _httpClient.PostAsync(DeviceAuthorizeUrl, content, ct);
        var body = await response.Content.ReadAsStringAsync(ct);

        // A non-success status throws with the raw response body in the message, so Keycloak's
        // error text reaches the caller.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"Device authorization fail (HTTP {(int)response.StatusCode}): {body}");

        // Deserialize returns null for a literal JSON null body, and that case is turned into an
        // exception here.
        var dar = JsonSerializer.Deserialize<DeviceAuthorizationResponse>(body, JsonOpts)
                  ?? throw new InvalidOperationException("Device authorize response parse fail");
        // Verifier yalnız bellekte tutulur, serileştirilmez.
        dar.CodeVerifier = codeVerifier;
        // The caller must pass this same object to PollForTokenAsync, because the verifier is kept
        // nowhere else.
        return dar;
    }

    /// <summary>Poll üzerine. Kullanıcı authorize etmediyse bekler.</summary>
    public async Task<TokenResponse> PollForTokenAsync(
        DeviceAuthorizationResponse device,
        CancellationToken ct = default)
    {
        // The device response must come from StartDeviceFlowAsync or carry a device code; a
        // missing CodeVerifier is tolerated, and the poll then omits code_verifier.
        if (device == null) throw new ArgumentNullException(nameof(device));
        if (string.IsNullOrWhiteSpace(device.DeviceCode))
            throw new ArgumentException("DeviceCode bos olamaz", nameof(device));

        // The interval is clamped to at least one second, so a zero or negative server value
        // cannot make the loop poll without pause.
        int currentInterval = Math.Max(1, device.Interval);
        var startedAt = DateTime.UtcNow;
        // The deadline counts from the start of polling, not from when the code was issued; with
        // ExpiresIn 600 the loop gives up about ten minutes after this call, and a zero or
        // negative value skips the loop and throws the timeout at once.
        var expiresAt = startedAt.AddSeconds(device.ExpiresIn);

        while (DateTime.UtcNow < expiresAt)
        {
            ct.ThrowIfCancellationRequested();
            // The wait comes before each request, so even the first poll happens one interval
            // after the call; cancelling ct ends the wait with an OperationCanceledException.
            await Task.Delay(TimeSpan.FromSeconds(currentInterval), ct);

            var (result, token, error) = await PollOnceAsync(
                device.DeviceCode, device.CodeVerifier, ct);
            switch (result)
            {
                case DeviceFlowPollStatus.Success:
                    // PollOnceAsync reports Success whenever the status is 2xx, even if the body
                    // deserialized to null, so that case is rejected here.
                    if (token == null)
                        throw new InvalidOperationException("Token null donduyse Success status'u tutarsiz");
                    // The absolute expiry is derived at receipt; for example, expires_in 300 means
                    // five minutes after this line, and GetValidAccessTokenAsync compares against
                    // that stamp.
                    token.AccessTokenExpiresAt = DateTime.UtcNow.AddSeconds(token.ExpiresIn);
                    _storage.SaveToken(token);
                    return token;

                case DeviceFlowPollStatus.AuthorizationPending:
                    // Pending keeps the current interval and polls again after the next delay.
                    continue;

                case DeviceFlowPollStatus.SlowDown:
                    // Each slow_down lengthens every later wait by five seconds; starting from
                    // interval 5, two slow_down replies lead to 15-second waits.
                    currentInterval += 5;
                    continue;

                case DeviceFlowPollStatus.AccessDenied:
                    throw new InvalidOperationException("Kullanici authorization reddetti");

                case DeviceFlowPollStatus.Expired:
                    throw new InvalidOperationException("Device code expired");

                // Any unrecognised error ends polling; error carries the server's
                // error_description, or else the raw error code or "unknown".
                default:
                    throw new InvalidOperationException($"Bilinmeyen OAuth hatasi: {error}");
            }
        }

        // Reached only when the deadline passes while the server still answers pending or
        // slow_down.
        throw new InvalidOperationException("Device flow timeout — kullanici authorize etmedi");
    }

    /// <summary>Refresh token ile yeni access token al.</summary>
    /// <remarks>
    /// Eşzamanlı refresh çağrıları _refreshKilidi ile serileştirilir.
    /// </remarks>
    public async Task<TokenResponse> RefreshTokenAsync(CancellationToken ct = default)
    {
        // WaitAsync sits outside the try, so if ct cancels before the semaphore is acquired, no
        // Release runs for a slot that was never taken.
        await _refreshKilidi.WaitAsync(ct).ConfigureAwait(false);
        try { return await RefreshInternalAsync(ct).ConfigureAwait(false); }
        finally { _refreshKilidi.Release(); }
    }

    private async Task<TokenResponse> RefreshInternalAsync(CancellationToken ct)
    {
        // The store is read afresh after the lock is held, so a refresh queued behind another one
        // uses the refresh token that the earlier refresh saved.
        var current = _storage.GetToken();
        if (current == null || string.IsNullOrWhiteSpace(current.RefreshToken))
            throw new InvalidOperationException("Refresh token yok — yeniden StartDeviceFlowAsync gerek");

        // Kalıcı hatada yalnız bu çağrının kullandığı refresh-token hâlâ depodaysa
        // temizlenir; başka bir çağrının kaydettiği taze token korunur.
        var kullanilanRefresh = current.RefreshToken;

        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = kullanilanRefresh,
            ["client_id"] = _options.ClientId
        };
        if (!string.IsNullOrWhiteSpace(_options.ClientSecret))
            form["client_secret"] = _options.ClientSecret;

        using var content = new FormUrlEncodedContent(form);
        using var response = await _httpClient.PostAsync(TokenUrl, content, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // invalid_grant kalıcı bir durum — depodaki token aynı kullanılmış
            // refresh-token'ı taşıyorsa temizlenir.
            if (KaliciRefreshHatasi(body))
            {
                // The store is re-read rather than compared with the start-of-call value; if it
                // now holds a different refresh token, another path saved it and it is kept.
                // Errors without invalid_grant, such as an HTTP 500, leave the store untouched so
                // a later attempt can reuse the token.
                var suan = _storage.GetToken();
                if (suan != null && suan.RefreshToken == kullanilanRefresh)
                    _storage.ClearToken();
            }
            throw new InvalidOperationException(
                $"Token refresh fail (HTTP {(int)response.StatusCode}): {body}");
        }

        var token = JsonSerializer.Deserialize<TokenResponse>(body, JsonOpts)
                    ?? throw new InvalidOperationException("Refresh response parse fail");
        // Like the other grants, the response gives only a relative lifetime, so the absolute
        // expiry is stamped before saving.
        token.AccessTokenExpiresAt = DateTime.UtcNow.AddSeconds(token.ExpiresIn);
        _storage.SaveToken(token);
        return token;
    }

    private static bool KaliciRefreshHatasi(string body)
    {
        // This is a case-insensitive substring test on the raw body, so invalid_grant anywhere,
        // including inside error_description, counts. A null body yields null, which compares as
        // false.
        return body?.IndexOf("invalid_grant", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Servis-hesabı girişi: OAuth2 Resource Owner Password grant.
    /// </summary>
    /// <remarks>
    /// Keycloak istemcisinde "Direct access grants" AÇIK olmalı.
    /// </remarks>
    public async Task<TokenResponse> AcquireByPasswordAsync(
        string username, string password, CancellationToken ct = default)
    {
        // Only the username is checked; the password goes into the form as given.
        if (string.IsNullOrWhiteSpace(username))
            throw new ArgumentException("Kullanıcı adı boş", nameof(username));

        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "password",
            ["client_id"] = _options.ClientId,
            ["username"] = username,
            ["password"] = password,
            ["scope"] = _options.Scope
        };
        if (!string.IsNullOrWhiteSpace(_options.ClientSecret))
            form["client_secret"] = _options.ClientSecret;

        using var content = new FormUrlEncodedContent(form);
        using var response = await _httpClient.PostAsync(TokenUrl, content, ct);
        var body = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                $"Servis-hesabı girişi başarısız (HTTP {(int)response.StatusCode}): {body}");

        var token = JsonSerializer.Deserialize<TokenResponse>(body, JsonOpts)
                    ?? throw new InvalidOperationException("ROPC token parse fail");
        // A successful login stamps the expiry and replaces whatever token the store held before,
        // whichever flow produced it.
        token.AccessTokenExpiresAt = DateTime.UtcNow.AddSeconds(token.ExpiresIn);
        _storage.SaveToken(token);
        return token;
    }

    /// <summary>Geçerli access token — threshold yakın ise otomatik refresh.</summary>
    public async Task<string?> GetValidAccessTokenAsync(CancellationToken ct = default)
    {
        // This fast path reads without the lock, so the common case of a still-fresh token costs
        // no waiting.
        var current = _storage.GetToken();
        if (current == null) return null;

        var timeUntilExpiry = current.AccessTokenExpiresAt - DateTime.UtcNow;
        // With the default threshold of 60, a token expiring in 90 seconds is returned as is,
        // while one expiring in 45 seconds, or already expired, goes on to refresh.
        if (timeUntilExpiry.TotalSeconds >= _options.RefreshThresholdSeconds)
            return current.AccessToken;

        // Without a refresh token, a token near expiry yields null instead of a soon-stale value.
        if (string.IsNullOrWhiteSpace(current.RefreshToken))
            return null;

        // Double-checked locking: kilit alındıktan sonra depo yeniden kontrol edilir;
        // başka bir çağrı token'ı zaten yenilediyse tekrar refresh yapılmaz.
        await _refreshKilidi.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // This re-check inside the lock returns the token another caller just renewed, or null
            // if a logout cleared the store in between.
            var ikinci = _storage.GetToken();
            if (ikinci == null) return null;
            if ((ikinci.AccessTokenExpiresAt - DateTime.UtcNow).TotalSeconds
                >= _options.RefreshThresholdSeconds)
                return ikinci.AccessToken;
            if (string.IsNullOrWhiteSpace(ikinci.RefreshToken))
                return null;
            try
            {
                // This calls RefreshInternalAsync, not RefreshTokenAsync, because the semaphore is
                // already held here and is not reentrant; the other method would wait on itself.
                var refreshed = await RefreshInternalAsync(ct).ConfigureAwait(false);
                return refreshed.AccessToken;
            }
            catch
            {
                // Any refresh failure becomes null for the caller, including invalid_grant, which
                // may also have cleared the store.
                return null;
            }
        }
        finally
        {
            _refreshKilidi.Release();
        }
    }

    /// <summary>
    /// Lokal depoyu silerek çıkış yap. Sunucu oturumu İPTAL EDİLMEZ.
    /// </summary>
    public void Logout()
    {
        // Like LogoutAsync, the clear waits for a refresh in flight, so that refresh cannot save
        // its token after the logout.
        _refreshKilidi.Wait();
        // Only local state is removed; the refresh token stays valid at the server until it
        // expires or is revoked.
        try { _storage.ClearToken(); }
        finally { _refreshKilidi.Release(); }
    }

    /// <summary>
    /// Yerel temizlik + sunucuda refresh token iptali tek çağrıda.
    /// İstisna dışarı çıkmaz — sunucu iptali başarısızsa
    /// <see cref="CikisDurumu.SunucuIptalEdilemedi"/> olarak raporlanır.
    /// </summary>
    public async Task<CikisSonucu> LogoutAsync(CancellationToken ct = default)
    {
        // Temizlik de refresh ile aynı kilitle serileştirilir.
        await _refreshKilidi.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        // The lock above is awaited with CancellationToken.None, so a cancelled ct still gets the
        // local clear; ct only bounds the server call further down.
        string? refreshRef;
        try
        {
            // The refresh token is captured and the store cleared in one locked step, so the value
            // revoked is exactly the one removed.
            refreshRef = _storage.GetToken()?.RefreshToken;
            _storage.ClearToken();
        }
        finally { _refreshKilidi.Release(); }

        // Nothing to revoke means no network call; OturumYoktu also covers a stored token that has
        // no refresh token.
        if (string.IsNullOrWhiteSpace(refreshRef))
            return new CikisSonucu(CikisDurumu.OturumYoktu, null);

        var form = new Dictionary<string, string>
        {
            ["token"] = refreshRef!,
            ["token_type_hint"] = "refresh_token",
            ["client_id"] = _options.ClientId
        };
        if (!string.IsNullOrWhiteSpace(_options.ClientSecret))
            form["client_secret"] = _options.ClientSecret;

        // The linked source ends the revoke on the caller's ct or after IptalZamanAsimi (10
        // seconds), whichever comes first.
        using var sure = CancellationTokenSource.CreateLinkedTokenSource(ct);
        sure.CancelAfter(IptalZamanAsimi);

        // On cancellation the detail checks ct: it reads "iptal edildi" if the caller cancelled,
        // otherwise the timeout fired and it reads "zaman aşımı". An HttpRequestException reports
        // its type name.
        try
        {
            using var content = new FormUrlEncodedContent(form);
            using var yanit = await _httpClient.PostAsync(RevokeUrl, content, sure.Token)
                .ConfigureAwait(false);
            // A non-success status is reported with its code, for example "HTTP 400"; by this
            // point the local clear has already happened.
            return yanit.IsSuccessStatusCode
                ? new CikisSonucu(CikisDurumu.SunucudaIptalEdildi, null)
                : new CikisSonucu(CikisDurumu.SunucuIptalEdilemedi, $"HTTP {(int)yanit.StatusCode}");
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // Yerel temizlik zaten oldu; istisna tırmanmaz.
            return new CikisSonucu(CikisDurumu.SunucuIptalEdilemedi,
                ex is OperationCanceledException
                    ? (ct.IsCancellationRequested ? "iptal edildi" : "zaman aşımı")
                    : ex.GetType().Name);
        }
    }

    /// <summary>
    /// This explicit interface method goes through the locked RefreshTokenAsync and turns every
    /// failure, including a missing refresh token, into null.
    /// </summary>
    async Task<string?> ICalvarixAuthProvider.RefreshAccessTokenAsync(CancellationToken ct)
    {
        try { return (await RefreshTokenAsync(ct)).AccessToken; }
        catch { return null; }
    }

    /// <summary>
    /// Makes exactly one token-endpoint request and classifies the reply into a status, the token
    /// on success, and an error text otherwise; waiting and retrying are left to PollForTokenAsync.
    /// </summary>
    private async Task<(DeviceFlowPollStatus, TokenResponse?, string?)> PollOnceAsync(
        string deviceCode, string codeVerifier, CancellationToken ct)
    {
        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "urn:ietf:params:oauth:grant-type:device_code",
            ["device_code"] = deviceCode,
            ["client_id"] = _options.ClientId
        };
        // PKCE code_verifier — start'ta istemcide üretildi.
        if (!string.IsNullOrWhiteSpace(codeVerifier))
            form["code_verifier"] = codeVerifier;
        if (!string.IsNullOrWhiteSpace(_options.ClientSecret))
            form["client_secret"] = _options.ClientSecret;

        using var content = new FormUrlEncodedContent(form);
        using var response = await _httpClient.PostAsync(TokenUrl, content, ct);
        var body = await response.Content.ReadAsStringAsync(ct);

        if (response.IsSuccessStatusCode)
        {
            var token = JsonSerializer.Deserialize<TokenResponse>(body, JsonOpts);
            return (DeviceFlowPollStatus.Success, token, null);
        }

        OAuthErrorResponse? error = null;
        // An error body that cannot be parsed is ignored, and the reply is treated as error code
        // "unknown", which maps to UnknownError.
        try { error = JsonSerializer.Deserialize<OAuthErrorResponse>(body, JsonOpts); } catch { }

        var errStr = error?.Error ?? "unknown";
        // Only these four RFC 8628 codes keep or end the flow in a known way; exact,
        // case-sensitive matches are required.
        var status = errStr switch
        {
            "authorization_pending" => DeviceFlowPollStatus.AuthorizationPending,
            "slow_down" => DeviceFlowPollStatus.SlowDown,
            "expired_token" => DeviceFlowPollStatus.Expired,
            "access_denied" => DeviceFlowPollStatus.AccessDenied,
            _ => DeviceFlowPollStatus.UnknownError
        };

        // The third element prefers error_description and falls back to the error code itself.
        return (status, null, error?.ErrorDescription ?? errStr);
    }

    // ============================================================
    // PKCE — RFC 7636 verifier/challenge helpers
    // ============================================================

    /// <summary>PKCE verifier (RFC 7636 4.1) — 64 rastgele bayt, base64url.</summary>
    internal static string GeneratePkceVerifier()
    {
        // 64 random bytes encode to 86 base64url characters (88 minus two '=' pads). That is
        // inside the 43–128 length RFC 7636 allows and uses only its unreserved characters.
        var raw = new byte[64];
        Uyum.RastgeleDoldur(raw);
        return Base64UrlEncode(raw);
    }

    /// <summary>challenge = BASE64URL(SHA256(ASCII(verifier)))</summary>
    internal static string ComputePkceChallengeS256(string verifier)
    {
        // ASCII encoding is exact because the verifier contains only base64url characters; the
        // 32-byte hash becomes a 43-character challenge after one '=' is trimmed.
        var hash = Uyum.Sha256(Encoding.ASCII.GetBytes(verifier));
        return Base64UrlEncode(hash);
    }

    /// <summary>
    /// Base64url — RFC 7636 Appendix A.
    /// - `+` → `-`, `/` → `_`, son `=` padding strip
    /// </summary>
    internal static string Base64UrlEncode(byte[] bytes)
    {
        // Trimming padding before the swaps is safe because '=' is not touched by them; for
        // example, "a+b/cw==" becomes "a-b_cw".
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public void Dispose()
    {
        // Only a client created by the constructor is disposed; a caller-supplied one stays usable
        // elsewhere.
        if (_ownsHttpClient) _httpClient?.Dispose();
        // After this, any call that waits on the semaphore throws ObjectDisposedException.
        _refreshKilidi.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// These options are shared by every deserialization here, matching names without regard to
    /// case on top of the JsonPropertyName mappings in the response types.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>Sunucu iptal isteği için zaman aşımı.</summary>
    internal static readonly TimeSpan IptalZamanAsimi = TimeSpan.FromSeconds(10);
}
