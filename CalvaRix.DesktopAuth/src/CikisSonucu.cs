namespace CalvaRix.DesktopAuth;

/// <summary>
/// <see cref="CalvarixOidcAuthClient.LogoutAsync"/> dönüşü — yerel temizlik her
/// zaman yapılır; bu değer SUNUCU iptalinin sonucunu taşır.
/// </summary>
public sealed class CikisSonucu
{
    /// <summary>
    /// Ayrinti is null both for a successful revocation and when no session was stored.
    /// </summary>
    public CikisSonucu(CikisDurumu durum, string? ayrinti)
    {
        Durum = durum;
        Ayrinti = ayrinti;
    }

    public CikisDurumu Durum { get; }

    /// <summary>Ayrıntı (HTTP durum kodu, istisna tipi vb.).</summary>
    public string? Ayrinti { get; }
}
