/*
 * Wraps the licensing HTTP endpoints: each call posts a JSON request and reads the body back with
 * the same serializer options. Activate, verify and deactivate parse the body whatever the status
 * code and substitute a failed response when the body is empty. Token requests give null on a
 * non-success status, and session calls give null on an empty body. Network failures and JSON
 * errors are not caught here; LicenseGate decides which of them mean the client is offline.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalvaRix.LicenseClient.Models;

namespace CalvaRix.LicenseClient;

public sealed class LicenseClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    /// <summary>
    /// Case-insensitive property names and enums written as strings apply both to outgoing requests
    /// and to parsed responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Creates and owns its HttpClient, with an 8-second default timeout. Because every request
    /// path starts with a slash, it resolves from the host root of baseUrl.
    /// </summary>
    public LicenseClient(string baseUrl, TimeSpan? timeout = null)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl),
            Timeout = timeout ?? TimeSpan.FromSeconds(8),
        };
        _ownsHttp = true;
    }

    /// <summary>
    /// The client is borrowed here, so Dispose leaves it open and its lifetime stays with the
    /// caller.
    /// </summary>
    public LicenseClient(HttpClient httpClient)
    {
        _http = httpClient;
        _ownsHttp = false;
    }

    public async Task<ActivateResponse> ActivateAsync(ActivateRequest req, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/licensing/activate", req, JsonOpts, ct);
        var parsed = await ReadAsync<ActivateResponse>(resp, ct);
        return parsed ?? new ActivateResponse(false, null, null, 0, 0, "Boş yanıt.");
    }

    public async Task<VerifyResponse> VerifyAsync(VerifyRequest req, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/licensing/verify", req, JsonOpts, ct);
        var parsed = await ReadAsync<VerifyResponse>(resp, ct);
        // Status "Error" falls into the default branch of LicenseGate's status mapping, so an
        // empty verify body ends up as Denied.
        return parsed ?? new VerifyResponse(false, "Error", null, null, null, null, "Boş yanıt.", null);
    }

    public async Task<DeactivateResponse> DeactivateAsync(DeactivateRequest req, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/licensing/deactivate", req, JsonOpts, ct);
        var parsed = await ReadAsync<DeactivateResponse>(resp, ct);
        return parsed ?? new DeactivateResponse(false, "Boş yanıt.");
    }

    /// <summary>Imzali .lic (JWS) al — makine baglama. EC-P256 JWS.</summary>
    public async Task<TokenResponse?> TokenAsync(TokenRequest req, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/licensing/token", req, JsonOpts, ct);
        // A failed status returns null before the body is read, so no error payload is parsed for
        // tokens.
        if (!resp.IsSuccessStatusCode) return null;
        return await ReadAsync<TokenResponse>(resp, ct);
    }

    public async Task<SessionAcquireResponse?> SessionAcquireAsync(
        SessionAcquireRequest req, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync("/api/licensing/session/acquire", req, JsonOpts, ct);
        return await ReadAsync<SessionAcquireResponse>(resp, ct);
    }

    public async Task<SessionHeartbeatResponse?> SessionHeartbeatAsync(long sessionId, CancellationToken ct = default)
    {
        var resp = await _http.PostAsJsonAsync(
            "/api/licensing/session/heartbeat", new SessionHeartbeatRequest(sessionId), JsonOpts, ct);
        return await ReadAsync<SessionHeartbeatResponse>(resp, ct);
    }

    public async Task SessionReleaseAsync(long sessionId, CancellationToken ct = default)
    {
        await _http.PostAsJsonAsync(
            "/api/licensing/session/release", new SessionReleaseRequest(sessionId), JsonOpts, ct);
    }

    /// <summary>
    /// Blank or whitespace-only content returns default; malformed JSON throws JsonException out to
    /// the caller.
    /// </summary>
    private static async Task<T?> ReadAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        var content = await resp.Content.ReadAsStringAsync(ct);
        if (string.IsNullOrWhiteSpace(content)) return default;
        return JsonSerializer.Deserialize<T>(content, JsonOpts);
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }
}
