/*
 * Checks and evaluates a tolerance stack of signed dimensions against an optional functional
 * limit. Hesapla first runs Dogrula and throws on the first message it returns. In one pass it
 * builds the worst-case extremes, the mean at each tolerance midpoint and the sum of squared half
 * tolerances. From these it derives the RSS half width, each dimension's share of the variance,
 * two Tutar/Tutmaz verdicts, an estimated ppm outside the limit and plain-text warnings.
 * NormalDagilim supplies Φ(z) for the ppm estimate.
 */
namespace CalvaRix.ToleransAnalizi;

/// <summary>
/// Boyut tolerans zincirini iki yönlü analiz eder: <b>en kötü durum</b> ("aldı yolunu
/// gitti": bütün uçlar aynı anda istenmez yönde uca yaslanır, sığmadı mı çözüm yok) ile
/// <b>istatistiksel toplama</b> (RSS; süreçleri merkeze yaslanmış normal dağılımlı
/// saymak şart).
/// </summary>
public static class ToleransZinciri
{
    /// <summary>Zincirin taşıyabileceği en çok ölçü sayısı.</summary>
    public const int EnCokOlcu = 500;

    /// <summary>
    /// Zinciri doğrular; <b>ilk</b> sorunun Türkçe sebebini gönderir (boşsa sorun yok).
    /// <see cref="Hesapla"/> bunu önden sınar.
    /// </summary>
    public static string? Dogrula(IReadOnlyList<ZincirOlcusu> olculer, FonksiyonelSinir? sinir = null)
    {
        // Empty or null input returns a message and is never treated as valid; the checks below
        // stop at the first failure.
        if (olculer is null || olculer.Count == 0)
        {
            return "Zincirde en az bir ölçü olmalı.";
        }

        if (olculer.Count > EnCokOlcu)
        {
            return $"Zincir en çok {EnCokOlcu} ölçü taşıyabilir.";
        }

        for (var k = 0; k < olculer.Count; k++)
        {
            var o = olculer[k];
            // The message names the dimension by its trimmed name, or by its 1-based position when
            // the name is blank, e.g. "3. ölçü".
            var ad = string.IsNullOrWhiteSpace(o.Ad) ? $"{k + 1}. ölçü" : $"'{o.Ad.Trim()}'";
            // NaN or infinite values stop here, so Hesapla never sums them.
            if (!double.IsFinite(o.Nominal) || !double.IsFinite(o.UstSapma) || !double.IsFinite(o.AltSapma))
            {
                return $"{ad}: nominal ve sapmalar sayı olmalı.";
            }

            if (o.UstSapma < o.AltSapma)
            {
                return $"{ad}: üst sapma alt sapmadan küçük olamaz (ör. ±0,1 → üst +0,1, alt −0,1).";
            }

            if (o.Yon is not (ZincirYonu.Eksi or ZincirYonu.Arti))
            {
                return $"{ad}: yön artı ya da eksi olmalı.";
            }
        }

        // A NaN bound makes this comparison false, so it passes here and is caught by the
        // finiteness check below.
        if (sinir is not null && sinir.Alt is { } a && sinir.Ust is { } u && a > u)
        {
            return "Fonksiyonel sınırda alt değer üst değerden büyük olamaz.";
        }

        if (sinir is not null
            && ((sinir.Alt is { } sa && !double.IsFinite(sa)) || (sinir.Ust is { } su && !double.IsFinite(su))))
        {
            return "Fonksiyonel sınır sayı olmalı.";
        }

        return null;
    }

    /// <summary>
    /// En kötü durum hali her ölçünün uç değerlerini yönüyle toplar; istatistiksel halde
    /// her ölçünün yarı toleransının karesi alınıp toplanır, kökü RSS'i verir.
    /// </summary>
    public static ZincirSonucu Hesapla(IReadOnlyList<ZincirOlcusu> olculer, FonksiyonelSinir? sinir = null)
    {
        var hata = Dogrula(olculer, sinir);
        if (hata is not null)
        {
            throw new ArgumentException(hata, nameof(olculer));
        }

        double toplamNominal = 0, toplamMin = 0, toplamMax = 0, toplamOrta = 0, varyansToplami = 0;
        foreach (var o in olculer)
        {
            // The enum's integer value sets the sign; Dogrula has already limited Yon to Arti or
            // Eksi.
            var y = (int)o.Yon;
            toplamNominal += y * o.Nominal;
            var uzaniyor = o.Nominal + o.UstSapma; // bu ölçü yukarı uzar
            var asagiIniyor = o.Nominal + o.AltSapma; // ve aşağı da iner
            // A positive dimension adds its upper end to the maximum, and a negative one subtracts
            // its lower end. Example: Arti 10 +0.1/−0.05 and Eksi 4 ±0.02 give max 10.1 − 3.98 =
            // 6.12 and min 9.95 − 4.02 = 5.93.
            if (y > 0)
            {
                toplamMax += uzaniyor;
                toplamMin += asagiIniyor;
            }
            else
            {
                toplamMax -= asagiIniyor;
                toplamMin -= uzaniyor;
            }

            // The RSS band is centred on each dimension's tolerance midpoint, not its nominal, so
            // asymmetric deviations shift it.
            toplamOrta += y * (o.Nominal + (o.UstSapma + o.AltSapma) / 2.0);
            var yariTolerans = (o.UstSapma - o.AltSapma) / 2.0;
            varyansToplami += yariTolerans * yariTolerans;
        }

        // With the example's half tolerances 0.075 and 0.02, the squares sum to 0.006025 and the
        // RSS half width is about 0.0776.
        var rssYari = Math.Sqrt(varyansToplami);
        var benderYari = 1.5 * rssYari;
        var katkilar = olculer.Select(o =>
        {
            var yariTolerans = (o.UstSapma - o.AltSapma) / 2.0;
            // The share is the squared half tolerance over the total, e.g. 0.005625 / 0.006025 ≈
            // 0.934. It is 0 when no dimension has tolerance, which avoids dividing by zero.
            return new OlcuKatkisi(o.Ad, yariTolerans, varyansToplami > 0 ? yariTolerans * yariTolerans / varyansToplami : 0);
        }).ToList();

        // A limit with both ends null counts as no limit, so both verdicts become TolerinYok and
        // the ppm stays null.
        var sinirim = sinir is null || sinir.BosMu ? null : sinir;
        var enKotu = sinirim is null
            ? ZincirHukmu.TolerinYok
            : AraliktaMi(toplamMin, toplamMax, sinirim) ? ZincirHukmu.Tutar : ZincirHukmu.Tutmaz;
        var rss = sinirim is null
            ? ZincirHukmu.TolerinYok
            : AraliktaMi(toplamOrta - rssYari, toplamOrta + rssYari, sinirim) ? ZincirHukmu.Tutar : ZincirHukmu.Tutmaz;

        // The sigma taken here is a third of the RSS half width.
        double? hataliOran = sinirim is null ? null : HataliOranPpm(toplamOrta, rssYari / 3.0, sinirim);

        var uyarilar = new List<string>();
        if (varyansToplami == 0)
        {
            uyarilar.Add("Zincirdeki hiçbir ölçüde tolerans yok — sonuç tek bir değerdir, istatistiksel hesap anlamsız.");
        }

        // The check compares half the worst-case width with twice the RSS half width, and only for
        // five or more dimensions with some tolerance.
        if (olculer.Count >= 5 && rssYari > 0 && (toplamMax - toplamMin) / 2.0 > 2.0 * rssYari)
        {
            uyarilar.Add("Beş ve üzeri ölçüde en kötü durum, RSS'in iki katından geniş — istatistiksel sonuç daha gerçekçidir, ama yalnız süreçler merkezliyse.");
        }

        if (sinirim is not null && enKotu == ZincirHukmu.Tutmaz && rss == ZincirHukmu.Tutar)
        {
            uyarilar.Add("En kötü durumda tutmuyor, istatistiksel olarak tutuyor: kabul, süreçlerin merkezde ve kararlı olmasına bağlıdır.");
        }

        // Only positive shares are ranked. On a tie, the stable ordering keeps the earlier
        // dimension.
        var enBuyuk = katkilar.Where(k => k.RssPayi > 0).OrderByDescending(k => k.RssPayi).FirstOrDefault();
        if (sinirim is not null && rss == ZincirHukmu.Tutmaz && enBuyuk is not null)
        {
            uyarilar.Add($"En büyük katkı '{enBuyuk.Ad}' (%{enBuyuk.RssPayi * 100:0}) — önce bu ölçünün toleransını gözden geçirin.");
        }

        return new ZincirSonucu(toplamNominal, toplamMin, toplamMax, toplamOrta, rssYari, benderYari,
            enKotu, rss, hataliOran, katkilar, uyarilar);
    }

    /// <summary>
    /// A missing bound leaves that side open. The 1e-9 slack lets a sum that lands exactly on a
    /// bound, apart from floating-point rounding, count as inside.
    /// </summary>
    private static bool AraliktaMi(double min, double max, FonksiyonelSinir s) =>
        (s.Alt is not { } a || min >= a - 1e-9) && (s.Ust is not { } u || max <= u + 1e-9);

    private static double HataliOranPpm(double ortalama, double sigma, FonksiyonelSinir s)
    {
        // With zero sigma the result is all or nothing. A null bound makes its lifted comparison
        // false, so that side never counts as outside.
        if (sigma <= 0)
        {
            return ortalama < s.Alt || ortalama > s.Ust ? 1_000_000 : 0;
        }

        double disarida = 0;
        if (s.Alt is { } a)
        {
            disarida += NormalDagilim.Kumulatif((a - ortalama) / sigma);
        }

        if (s.Ust is { } u)
        {
            disarida += 1.0 - NormalDagilim.Kumulatif((u - ortalama) / sigma);
        }

        // The probabilities of both tails are summed, capped at 1, and scaled to parts per
        // million.
        return Math.Min(1.0, disarida) * 1_000_000;
    }
}

/// <summary>
/// Fonksiyonel sınır; iki ucu da boşsa sınır yok sayılır.
/// </summary>
public sealed record FonksiyonelSinir(double? Alt, double? Ust)
{
    public bool BosMu => Alt is null && Ust is null;
}

/// <param name="Ad">Ölçünün adı.</param>
/// <param name="YariTolerans">Üst ve alt sapma farkının yarısı.</param>
/// <param name="RssPayi">Yarı tolerans karesinin kareler toplamındaki payı; hepsi birlikte 1.</param>
public sealed record OlcuKatkisi(string Ad, double YariTolerans, double RssPayi);

public sealed record ZincirSonucu(double Nominal, double EnKotuMin, double EnKotuMax, double Orta,
    double RssYari, double BenderYari, ZincirHukmu EnKotuHukmu, ZincirHukmu RssHukmu,
    double? TahminiHataliOranPpm, IReadOnlyList<OlcuKatkisi> Katkilar, IReadOnlyList<string> Uyarilar)
{
    /// <summary>
    /// The RSS and Bender bands are symmetric around Orta.
    /// </summary>
    public double RssMin => Orta - RssYari;
    public double RssMax => Orta + RssYari;
    public double BenderMin => Orta - BenderYari;
    public double BenderMax => Orta + BenderYari;
}

public static class NormalDagilim
{
    /// <summary>Standart normal dağılımın kümülatif fonksiyonu, <c>Φ(z)</c>.</summary>
    public static double Kumulatif(double z) => 0.5 * Erfc(-z / Math.Sqrt(2.0));

    // erfc için polinom yaklaşımı
    private static double Erfc(double x)
    {
        // The polynomial is evaluated on |x|. Negative arguments are then reflected through
        // erfc(−x) = 2 − erfc(x).
        var z = Math.Abs(x);
        var t = 1.0 / (1.0 + 0.5 * z);
        var a = t * Math.Exp(-z * z - 1.26551223
            + t * (1.00002368 + t * (0.37409196 + t * (0.09678418
                + t * (-0.18628806 + t * (0.27886807 + t * (-1.13520398
                    + t * (1.48851587 + t * (-0.82215223 + t * 0.17087277)))))))));
        return x >= 0 ? a : 2.0 - a;
    }
}
