using CalvaRix.LicenseClient.Models;

namespace CalvaRix.LicenseClient.Licensing;

/// <summary>
/// Aktivasyonun sonucunu kullanıcıya gösterilecek metne çevirir.
/// </summary>
public static class AktivasyonMesajlari
{
    // imzali lisans dosyasi alinamadiginda — bu CalvaRix sunucusundaki bir sorun, musterinin anahtari degil
    public static string Uret(SignedLicenseStore.ActivationSonuc s, bool acilisIzniVar, string? redNedeni)
    {
        // Opening permission overrides any status, so a granted opening always reads as active
        // whatever s.Durum holds.
        if (acilisIzniVar)
        {
            return "Lisans etkin.";
        }

        // This must run before the switch: Authorized and AuthorizedFromCache have no arm there and
        // would otherwise fall to the generic rejection text, blaming the key.
        if (s.Durum is AuthorizationStatus.Authorized or AuthorizationStatus.AuthorizedFromCache
            && !s.ImzaliLisansSaklandi)
        {
            return "Anahtar sunucuda DOĞRULANDI, ancak imzalı lisans dosyası alınamadı. " +
                   "Anahtarınız geçerlidir — sorun CalvaRix sunucusundadır. " +
                   "Aşağıdaki makine kimliğiyle birlikte CalvaRix'a başvurun.";
        }

        // A null status is reported like an unreachable server. Unlisted statuses show redNedeni
        // only when it has non-blank text.
        return s.Durum switch
        {
            null or AuthorizationStatus.NetworkUnreachable =>
                "Sunucuya ulaşılamadı — internet bağlantınızı kontrol edip yeniden deneyin.",
            AuthorizationStatus.InvalidKey =>
                "Anahtar tanınmadı — girdiğiniz anahtarı kontrol edin.",
            AuthorizationStatus.Suspended =>
                "Lisans askıya alınmış — CalvaRix ile iletişime geçin.",
            AuthorizationStatus.Revoked =>
                "Lisans iptal edilmiş — CalvaRix ile iletişime geçin.",
            AuthorizationStatus.Expired =>
                "Lisans süresi dolmuş — yenileme için CalvaRix ile iletişime geçin.",
            AuthorizationStatus.NeedsActivation =>
                "Lisans bu makineye bağlanamadı — aktivasyon hakkı dolmuş olabilir. CalvaRix ile iletişime geçin.",
            _ => string.IsNullOrWhiteSpace(redNedeni)
                ? "Lisans doğrulanamadı — CalvaRix ile iletişime geçin."
                : redNedeni!,
        };
    }
}
