/*
 * Turns the HTTP status of a license read into Var, Yok or Olculemedi; HukumVar says whether that
 * result is a verdict.
 */
using System.Net;

namespace CalvaRix.LicenseClient.Licensing;

public static class LisansOkumaKurali
{
    // yalnizca 404 'yok' sayilir; 2xx disindaki diger cevaplar okunamadi demektir
    public static LisansOkumaDurumu DurumCoz(HttpStatusCode kod)
    {
        // This runs before the range test, which would otherwise turn 404 into Olculemedi.
        if (kod == HttpStatusCode.NotFound)
        {
            return LisansOkumaDurumu.Yok;
        }

        // Ambiguous is 300, so only 200–299 reach Var: 204 gives Var, while 500 or 302 give
        // Olculemedi.
        if (kod is < HttpStatusCode.OK or >= HttpStatusCode.Ambiguous)
        {
            return LisansOkumaDurumu.Olculemedi;
        }

        return LisansOkumaDurumu.Var;
    }

    // Olculemedi hukum DEGIL
    public static bool HukumVar(LisansOkumaDurumu durum) => durum != LisansOkumaDurumu.Olculemedi;
}
