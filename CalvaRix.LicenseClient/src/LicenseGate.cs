/*
 * Decides whether the app may run for a license key on this machine, asking the server first and
 * falling back to local evidence when the network fails. AuthorizeAsync verifies online. On
 * success it saves a cache snapshot and then tries to fetch and store a signed token; on rejection
 * it clears both files. On a network error it first tries the stored signed token, and it uses the
 * cached snapshot only if no token file exists. Each offline path is bounded by a grace period
 * that defaults to seven days.
 */
using System.Net.Sockets;
using CalvaRix.LicenseClient.Models;

namespace CalvaRix.LicenseClient;

public sealed class LicenseGate
{
    private readonly LicenseClient _client;
    private readonly LicenseCache _cache;
    private readonly string _productSlug;
    private readonly string _appVersion;
    private readonly TimeSpan _offlineGrace;
    /// <summary>
    /// When set, a signed token is stored only if its payload names this product; null accepts any
    /// product.
    /// </summary>
    private readonly ProductCode? _expectedProduct;

    public LicenseGate(LicenseClient client, string productSlug, string appVersion,
        TimeSpan? offlineGrace = null, ProductCode? expectedProduct = null)
    {
        _client = client;
        _cache = new LicenseCache(productSlug);
        _productSlug = productSlug;
        _appVersion = appVersion;
        _offlineGrace = offlineGrace ?? TimeSpan.FromDays(7);
        _expectedProduct = expectedProduct;
    }

    /// <summary>Yanit verildi ve imzali .lic dogrulandi mi?</summary>
    public bool SignedTokenFetched { get; private set; }

    public async Task<LicenseGateResult> AuthorizeAsync(string licenseKey, CancellationToken ct = default)
    {
        // Reset first so a value from an earlier call never survives a run that fetches no token.
        SignedTokenFetched = false;
        var machineId = MachineIdProvider.Get();
        var req = new VerifyRequest(licenseKey, machineId, _appVersion);

        try
        {
            var resp = await _client.VerifyAsync(req, ct);
            if (resp.Valid)
            {
                _cache.Write(new CachedVerification(
                    licenseKey, machineId, resp.Product, resp.Tier, resp.ValidUntil,
                    DateTime.UtcNow, resp.FeaturesJson));
                // Failures while fetching the token are swallowed inside, so they never change the
                // Authorized result.
                await TryFetchSignedTokenAsync(licenseKey, machineId, ct);
                return new LicenseGateResult(
                    AuthorizationStatus.Authorized,
                    resp.Product, resp.Tier, resp.ValidUntil, resp.GraceDaysRemaining,
                    null, resp.FeaturesJson);
            }
            // Any non-valid answer removes both the snapshot and the token, so a later offline
            // fallback for this key finds nothing to use.
            _cache.Clear();
            var status = resp.Status switch
            {
                "NotFound" or "InvalidKey" => AuthorizationStatus.InvalidKey,
                "Expired" => AuthorizationStatus.Expired,
                "Suspended" => AuthorizationStatus.Suspended,
                "Revoked" => AuthorizationStatus.Revoked,
                "NotActivated" => AuthorizationStatus.NeedsActivation,
                _ => AuthorizationStatus.Denied,
            };
            return new LicenseGateResult(
                status, resp.Product, resp.Tier, resp.ValidUntil,
                null, resp.Message, null);
        }
        catch (Exception ex) when (IsNetworkError(ex))
        {
            // Only exceptions matched by IsNetworkError reach the offline path; others, such as
            // malformed JSON, propagate to the caller.
            return TryOfflineFallback(licenseKey, machineId);
        }
    }

    public Task<ActivateResponse> ActivateAsync(string licenseKey, CancellationToken ct = default)
    {
        var req = new ActivateRequest(
            licenseKey,
            MachineIdProvider.Get(),
            MachineIdProvider.GetMachineFriendlyName(),
            MachineIdProvider.GetOsInfo(),
            _appVersion);
        return _client.ActivateAsync(req, ct);
    }

    public Task<DeactivateResponse> DeactivateAsync(string licenseKey, string? reason = null, CancellationToken ct = default)
    {
        // The local files are removed before the server call, so they are gone even if
        // deactivation then fails or throws.
        _cache.Clear();
        return _client.DeactivateAsync(
            new DeactivateRequest(licenseKey, MachineIdProvider.Get(), reason), ct);
    }

    private async Task TryFetchSignedTokenAsync(string licenseKey, string machineId, CancellationToken ct)
    {
        try
        {
            TokenRequest treq = new(licenseKey, machineId);
            var tresp = await _client.TokenAsync(treq, ct);
            if (tresp == null || string.IsNullOrEmpty(tresp.LicJws))
                {
                return;
            }
            // The token is kept only if it verifies against the embedded keys and its machine id
            // equals the one sent in the request.
            var verified = LicenseToken.Verify(tresp.LicJws, EmbeddedLicenseKeys.Resolve());
            if (verified.Valid && verified.Payload != null
                && verified.Payload.MachineId == machineId)
            {
                if (_expectedProduct == null || verified.Payload.Product == _expectedProduct.Value)
                {
                    _cache.WriteToken(tresp.LicJws);
                    // WriteToken hides write failures. Reading the file back and comparing it with
                    // the trimmed token is what confirms the token actually reached disk.
                    SignedTokenFetched = string.Equals(
                        _cache.ReadToken(), tresp.LicJws.Trim(), StringComparison.Ordinal);
                }
            }
        }
        catch
        {
            // Token istegi opsiyonel — legacy offline cache kullanilacak
        }
    }

    /// <summary>
    /// Returns null only when no token file exists, which lets the caller try the snapshot instead.
    /// Once a token is present, every outcome is final, including Denied for a token that fails
    /// verification.
    /// </summary>
    private LicenseGateResult? TrySignedOfflineFallback(string licenseKey, string machineId)
    {
        var jws = _cache.ReadToken();
        if (jws == null) return null;
        var verify = LicenseToken.Verify(jws, EmbeddedLicenseKeys.Resolve());
        // An expired token that still yields a payload is accepted here, because the grace window
        // below decides how long past expiry it keeps working.
        var expiredButValid = !verify.Valid && verify.Expired && verify.Payload != null;
        if ((!verify.Valid && !expiredButValid) || verify.Payload == null)
            return new LicenseGateResult(
                AuthorizationStatus.Denied, null, null, null, null,
                "Çevrim dışı lisans doğrulanamadı (imza geçersiz). İnternete bağlanın.", null);

        var p = verify.Payload;
        if (!MachineIdProvider.Eslesir(p.MachineId, null) || !string.Equals(p.LicenseKey, licenseKey, StringComparison.Ordinal))
            return new LicenseGateResult(
                AuthorizationStatus.NetworkUnreachable, null, null, null, null,
                "Bu makine için imzalı offline lisans yok.", null);

        // A missing expiry counts as 100 years from now. The payload's OfflineGraceDays wins when
        // it is positive; otherwise the gate's grace applies. For example, ValidUntil at day 10
        // with 7 grace days ends offline use at day 17, and a check at day 12.4 gives graceLeft 4
        // after truncation.
        var validUntil = p.ValidUntil ?? DateTime.UtcNow.AddYears(100);
        var grace = p.OfflineGraceDays > 0 ? p.OfflineGraceDays : _offlineGrace.TotalDays;
        var offlineEnd = validUntil.AddDays(grace);
        if (DateTime.UtcNow > offlineEnd)
            return new LicenseGateResult(
                AuthorizationStatus.Expired, p.Product, p.Tier, p.ValidUntil, 0,
                "Çevrim dışı lisans süresi doldu. İnternete bağlanın.", null);

        var graceLeft = (int)Math.Max(0, (offlineEnd - DateTime.UtcNow).TotalDays);
        return new LicenseGateResult(
            AuthorizationStatus.AuthorizedFromCache, p.Product, p.Tier, p.ValidUntil, graceLeft,
            $"Çevrim dışı doğrulama (imzalı .lic, kalan {graceLeft} gün).",
            p.Modules.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(p.Modules) : null);
    }

    private LicenseGateResult TryOfflineFallback(string licenseKey, string machineId)
    {
        var signed = TrySignedOfflineFallback(licenseKey, machineId);
        if (signed != null)
        {
            return signed;
        }

        // The snapshot must carry the same key and the same machine id, both compared exactly.
        var cached = _cache.Read();
        if (cached == null || cached.LicenseKey != licenseKey || cached.MachineId != machineId)
        {
            return new LicenseGateResult(
                AuthorizationStatus.NetworkUnreachable, null, null, null, null,
                "Lisans sunucusuna ulaşılamadı ve önbellekte bu makine için doğrulama yok.", null);
        }

        // Age counts from the last successful online verification, not from license expiry. For
        // example, a check 2.5 days after verifying with 7 days of grace leaves 4.5 days, reported
        // as 4.
        var age = DateTime.UtcNow - cached.LastVerifiedAt;
        if (age > _offlineGrace)
            return new LicenseGateResult(
                AuthorizationStatus.NetworkUnreachable, cached.Product, cached.Tier,
                cached.ValidUntil, 0,
                $"Çevrim dışı yetki süresi doldu ({_offlineGrace.TotalDays:0} gün). İnternete bağlanın.", null);

        // This is checked after the grace window, so a stale snapshot reports NetworkUnreachable
        // even when the license has also expired.
        if (cached.ValidUntil.HasValue && cached.ValidUntil.Value < DateTime.UtcNow)
            return new LicenseGateResult(
                AuthorizationStatus.Expired, cached.Product, cached.Tier, cached.ValidUntil, 0,
                "Lisans süresi (cache) doldu.", null);

        var remaining = _offlineGrace - age;
        return new LicenseGateResult(
            AuthorizationStatus.AuthorizedFromCache, cached.Product, cached.Tier, cached.ValidUntil,
            (int)Math.Max(0, remaining.TotalDays),
            $"Çevrim dışı doğrulama (kalan {(int)Math.Max(0, remaining.TotalDays)} gün).",
            cached.FeaturesJson);
    }

    /// <summary>
    /// HttpClient timeouts surface as TaskCanceledException, so they count as offline along with
    /// request failures and socket errors.
    /// </summary>
    private static bool IsNetworkError(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or TimeoutException ||
        ex.InnerException is SocketException;
}
