/*
 * Maps the four Sirius workflow control-type codes to Turkish display labels and says whether each
 * targets a route step or the product. Ad and Gecerli both scan Secenekler linearly, so a new code
 * constant must also be listed there to get a label or pass validation.
 */
using System.Collections.Generic;

namespace CalvaRix.Sirius.PlmClient;

/// <summary>
/// Sirius'ün standart <c>LookUpItem_DDL</c> tablosundaki İş Akışı Kontrol Türleri kodları.
/// Kullanıcı bunlara değil Türkçe etiketlere dokunur;
/// değerler aktarım çağrısında (<c>IsAkisSorusuAktarDto.KontrolTuru</c>) PLM'e gider.
/// </summary>
public static class SiriusKontrolTuru
{
    public const string GirdiKalite = "Ddl:InputQualityControl";
    public const string OnSeri = "Ddl:FrontSeriesControl";
    public const string Ara = "Ddl:IntervalControl";
    public const string SonKontrol = "Ddl:FinalControl";

    public static readonly IReadOnlyList<(string Anahtar, string Ad)> Secenekler =
    [
        (GirdiKalite, "Girdi Kalite Kontrol (GKK)"),
        (OnSeri, "Ön Seri Kontrol"),
        (Ara, "Ara Kontrol"),
        (SonKontrol, "Son Kontrol (ÇKK)"),
    ];

    public static string Ad(string anahtar)
    {
        foreach (var (a, ad) in Secenekler)
            if (a == anahtar) return ad;
        // An unknown code comes back unchanged as its own label, and a null code becomes an empty
        // string.
        return anahtar ?? "";
    }

    /// <summary>
    /// Only front-series and interval controls attach to a route step; the other codes, including
    /// null or unknown ones, count as targeting the product.
    /// </summary>
    public static bool RotaAdimindaMi(string anahtar) => anahtar is OnSeri or Ara;

    public static string HedefAciklamasi(string anahtar) => RotaAdimindaMi(anahtar) ? "rota adımına" : "ürüne";

    public static bool Gecerli(string anahtar)
    {
        foreach (var (a, _) in Secenekler)
            if (a == anahtar) return true;
        return false;
    }
}
