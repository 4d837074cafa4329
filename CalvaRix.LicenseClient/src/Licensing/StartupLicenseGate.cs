using CalvaRix.LicenseClient.Models;

namespace CalvaRix.LicenseClient.Licensing;

/// <summary>Açılış kapısının özeti.</summary>
/// <param name="Payload">
///     Hangi imzalı lisansın açmaya imkân verdiğinin özeti
///     (<see cref="StartupGateSource.SignedLicense" />'da dolar; diğer durumlarda boştur).
/// </param>
public sealed record StartupGateDecision(
    bool Allowed,
    LicenseTier? Tier,
    StartupGateSource? Source,
    string Reason,
    LicenseTokenPayload? Payload);

/// <summary>
///     Uygulamaya açılış sırasında uygulanan karar kapısı.
/// </summary>
public static class StartupLicenseGate
{
    /// <summary>
    ///     Geliştirme geçidi açık mı?
    /// </summary>
    public static bool DebugBypassAllowed { get; }

    /// <summary>
    ///     Öncelik sırası:
    ///     <list type="number">
    ///         <item>Doğrulanmış imzalı lisans.</item>
    ///         <item>CalvaRix oturumunun (ekosistem) verdiği tier.</item>
    ///         <item>Debug geliştirme geçidi.</item>
    ///     </list>
    ///     Hiçbiri yoksa uygulama AÇILMAZ.
    /// </summary>
    public static StartupGateDecision Enforce(
        SignedLicenseStore store,
        LicenseTier? ssoTier = null)
    {
        // A non-null payload counts as a verified signed license; checking it first makes it win
        // over any session tier passed in.
        LicenseTokenPayload? payload = store.Payload;
        if (payload is not null)
        {
            return new StartupGateDecision(
                true, payload.Tier, StartupGateSource.SignedLicense,
                "İmzalı lisans doğrulandı.", payload);
        }

        if (ssoTier.HasValue)
        {
            // Payload stays null because the tier comes from the session, not a license.
            return new StartupGateDecision(
                true, ssoTier.Value, StartupGateSource.SsoTier,
                "CalvaRix oturumu (ekosistem) tier'ı doğrulandı.", null);
        }

        if (DebugBypassAllowed)
        {
            // Allowed is true but Tier is null, so callers cannot assume a tier whenever opening
            // is allowed.
            return new StartupGateDecision(
                true, null, StartupGateSource.DebugOverride,
                "Debug build — iç geliştirme bypass'ı.", null);
        }

        // The store's own rejection reason wins; otherwise a generic message names the product.
        return new StartupGateDecision(
            false, null, null,
            store.RedNedeni ?? $"{store.ProductDisplayName} için geçerli lisans yok — anahtar gerekli.",
            null);
    }
}
