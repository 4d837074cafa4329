/*
 * Validates a tolerance chain that has one distribution per dimension, then runs a Monte Carlo
 * study of the stack result. Each trial draws every dimension's value and adds it to the stack
 * result, multiplied by the integer value of its direction. Simule calls Dogrula first and throws
 * on any reason it returns. It then turns each distribution into a centre, scale and sigma, runs
 * the seeded trials, and summarizes them: mean, sample σ, percentiles, out-of-limit count with a
 * Wilson interval, Cp/Cpk, histogram and each dimension's variance share. Yuzdelik and Histogram
 * expect an already sorted array.
 */
namespace CalvaRix.ToleransAnalizi;

/// <summary>Monte Carlo simülasyonu (Z = Σ yön·X).</summary>
public static class MonteCarlo
{
    public const int VarsayilanTohum = 20261014;
    public const int VarsayilanDeneme = 100_000;
    public const int EnCokDeneme = 1_000_000;
    public const int EnAzOlcum = 10;
    /// <summary>
    /// Caps trials × dimensions, which is checked in Dogrula.
    /// </summary>
    public const long EnCokCekim = 50_000_000;
    private const int KutuSayisi = 40;

    /// <summary>
    /// Parametreler uygulanamıyorsa Türkçe gerekçe; uygulanıyorsa <b>null</b>. Kullanıcı düzeltebilsin
    /// diye hata fırlatmadan döner; <see cref="Simule"/> aynı kuralları kullanır.
    /// </summary>
    public static string? Dogrula(IReadOnlyList<ZincirOlcusu> olculer,
                                  IReadOnlyList<OlcuDagilimi> dagilimlar,
                                  FonksiyonelSinir? sinir, int deneme)
    {
        var ger = ToleransZinciri.Dogrula(olculer, sinir);
        if (ger is not null) return ger;
        if (dagilimlar is null || dagilimlar.Count != olculer.Count)
            return "Her ölçünün bir dağılımı olmalı.";
        if (deneme < 1000 || deneme > EnCokDeneme)
            return $"Deneme sayısı 1 000 ile {EnCokDeneme:N0} arasında olmalı.";
        // The cast to long keeps the product from overflowing int. For example, 1,000,000 trials ×
        // 60 dimensions gives 60,000,000, which is rejected.
        if ((long)deneme * olculer.Count > EnCokCekim)
            return "Deneme sayısı bu zincir uzunluğu için fazla — azaltın.";
        for (var i = 0; i < olculer.Count; i++)
        {
            var d = dagilimlar[i];
            // Messages name the dimension by its trimmed name, or by its position when the name is
            // blank.
            var ad = string.IsNullOrWhiteSpace(olculer[i].Ad) ? $"{i + 1}. ölçü" : "'" + olculer[i].Ad.Trim() + "'";
            if (!Enum.IsDefined(d.Tur)) return ad + ": dağılım türü tanınmadı.";
            if (d.Tur == DagilimTuru.Olculmus)
            {
                // Both values must be present and finite, and σ must be strictly positive.
                if (d.Ortalama is not { } x || !double.IsFinite(x) ||
                    d.StdSapma is not { } s || !double.IsFinite(s) || s <= 0)
                    return ad + ": ölçülmüş dağılım için ortalama ve sıfırdan büyük σ gerekli.";
                if (d.OrnekSayisi is not { } n || n < EnAzOlcum)
                    return $"{ad}: ölçülmüş dağılım için en az {EnAzOlcum} ölçüm gerekli (var: {d.OrnekSayisi ?? 0}).";
            }
        }
        return null;
    }

    /// <param name="dagilimlar">Her ölçü için dağılım (sırası zincirle aynı).</param>
    /// <param name="deneme">1 000–1 000 000.</param>
    /// <exception cref="ArgumentException">Değerler uygulanamıyorsa — nedeniyle birlikte (Türkçe).</exception>
    public static MonteCarloSonucu Simule(IReadOnlyList<ZincirOlcusu> olculer,
                                          IReadOnlyList<OlcuDagilimi> dagilimlar,
                                          FonksiyonelSinir? sinir = null,
                                          int deneme = VarsayilanDeneme,
                                          int tohum = VarsayilanTohum)
    {
        var hata = Dogrula(olculer, dagilimlar, sinir, deneme);
        if (hata is not null) throw new ArgumentException(hata, nameof(olculer));
        var k = olculer.Count;
        var tur = new DagilimTuru[k]; var orta = new double[k]; var olcek = new double[k];
        var isaret = new int[k]; var sigma = new double[k];
        var uyarilar = new List<string>();
        for (var i = 0; i < k; i++)
        {
            var o = olculer[i]; var d = dagilimlar[i];
            tur[i] = d.Tur; isaret[i] = (int)o.Yon;
            var alt = o.Nominal + o.AltSapma; var ust = o.Nominal + o.UstSapma;
            switch (d.Tur)
            {
                case DagilimTuru.Normal:
                    // The tolerance band is taken as ±3σ. For example, nominal 10 with ±0.06 gives
                    // centre 10 and σ 0.02.
                    orta[i] = (alt + ust) / 2; olcek[i] = (ust - alt) / 6; sigma[i] = olcek[i]; break;
                case DagilimTuru.Duzgun:
                    // For the uniform case, orta and olcek hold the lower and upper bounds rather
                    // than a centre and scale, and the sampling step relies on this. σ is the band
                    // width divided by √12.
                    orta[i] = alt; olcek[i] = ust; sigma[i] = (ust - alt) / Math.Sqrt(12); break;
                case DagilimTuru.Olculmus:
                    // Ortalama nominalin değil ölçülen ortalamanın etrafına kurulur.
                    orta[i] = d.Ortalama!.Value; olcek[i] = d.StdSapma!.Value; sigma[i] = olcek[i];
                    // Series of 10–29 samples pass Dogrula but add a warning here.
                    if (d.OrnekSayisi is { } en && en < 30)
                        uyarilar.Add($"'{olculer[i].Ad}': yalnız {d.OrnekSayisi} ölçüm — σ tahmini kaba, sonuç yön gösterir, kanıt değildir.");
                    if (orta[i] < alt || orta[i] > ust)
                        uyarilar.Add($"'{olculer[i].Ad}': ölçülen ortalama tolerans bandının DIŞINDA — süreç merkezden kaymış.");
                    break;
                // Reached only by a defined type that has no case above, because Dogrula already
                // rejects undefined values.
                default: throw new ArgumentOutOfRangeException(nameof(dagilimlar), d.Tur, "Bilinmeyen dağılım");
            }
        }

        // A fixed seed makes repeated runs with the same inputs reproduce the same trials.
        var rast = new Random(tohum);
        var sonuclar = new double[deneme];
        for (var b = 0; b < deneme; b++)
        {
            double z = 0;
            for (var i = 0; i < k; i++)
            {
                // A uniform draw gives lower + (upper − lower)·U with U in [0,1). The other types
                // give centre + σ·standard normal.
                var x = tur[i] == DagilimTuru.Duzgun
                    ? orta[i] + (olcek[i] - orta[i]) * rast.NextDouble()
                    : orta[i] + olcek[i] * StandartNormal(rast);
                z += isaret[i] * x;
            }
            sonuclar[b] = z;
        }
        var ort = sonuclar.Average();
        // Sample standard deviation with n−1. deneme is at least 1000, so the divisor is never
        // zero.
        var sapma = Math.Sqrt(sonuclar.Sum(x => (x - ort) * (x - ort)) / (deneme - 1));
        // Sorting a copy keeps sonuclar in trial order. The sorted copy feeds min, max, the
        // percentiles and the histogram.
        var sirali = (double[])sonuclar.Clone();
        Array.Sort(sirali);
        var disarda = 0;
        // The 1e-12 margin counts values lying exactly on a limit as inside.
        if (sinir is not null && !sinir.BosMu)
            foreach (var z in sonuclar)
                if ((sinir.Alt is { } a && z < a - 1e-12) || (sinir.Ust is { } u && z > u + 1e-12)) disarda++;
        (double Alt, double Ust)? aralik = sinir is null || sinir.BosMu ? null : Wilson(disarda, deneme);
        double? cp = null, cpk = null;
        // Cp and Cpk need both limits, a positive width and non-zero spread. A one-sided limit
        // leaves them null.
        if (sinir is { Alt: { } sa, Ust: { } su } && su > sa && sapma > 1e-12)
        {
            cp = (su - sa) / (6 * sapma);
            cpk = Math.Min((su - ort) / (3 * sapma), (ort - sa) / (3 * sapma));
        }
        // Contributions use the analytic σ of each distribution, not the simulated spread. Since σ
        // is squared, direction has no effect, and the shares add up to 1 whenever the variance is
        // positive.
        var varyans = sigma.Sum(x => x * x);
        var katki = olculer.Select((o, i) => new MonteCarloKatkisi(o.Ad, sigma[i],
            varyans > 0 ? sigma[i] * sigma[i] / varyans : 0.0, tur[i])).ToList();
        // With zero failures the Wilson upper bound reduces to z²/(n+z²). For 100,000 trials this
        // is about 3.84e-5, or roughly 38.4 ppm.
        if (sinir is not null && !sinir.BosMu && disarda == 0)
            uyarilar.Add($"{deneme:N0} denemede sınır dışı sonuç çıkmadı — %95 güvenle oran {aralik!.Value.Ust * 1e6:0.#} ppm'in altında; daha düşük oranı kanıtlamak için deneme sayısını artırın.");

        // The 0.135% and 99.865% percentiles match ±3σ of a normal distribution. The ppm figure is
        // disarda/deneme·1e6.
        return new MonteCarloSonucu(deneme, tohum, ort, sapma,
            sirali[0], sirali[^1], Yuzdelik(sirali, 0.00135), Yuzdelik(sirali, 0.50), Yuzdelik(sirali, 0.99865),
            disarda, sinir is null || sinir.BosMu ? null : (double)disarda / deneme * 1e6,
            aralik?.Alt * 1e6, aralik?.Ust * 1e6, cp, cpk,
            Histogram(sirali), katki, uyarilar);
    }

    /// <summary>
    /// Box–Muller transform using only the cosine branch. The loop keeps u1 away from zero so that
    /// Log stays finite.
    /// </summary>
    private static double StandartNormal(Random r)
    {
        double u1; do { u1 = r.NextDouble(); } while (u1 <= double.Epsilon);
        var u2 = r.NextDouble();
        return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
    }

    private static double Yuzdelik(double[] sirali, double p)
    {
        // Linear interpolation between neighbouring ranks. For 100,000 samples and p = 0.5, konum
        // is 49,999.5, which lands halfway between sirali[49999] and sirali[50000].
        var konum = p * (sirali.Length - 1);
        var alt = (int)Math.Floor(konum);
        var oran = konum - alt;
        // When the position falls on the last index there is no next element, so that element is
        // returned as is.
        return alt + 1 >= sirali.Length ? sirali[alt] : sirali[alt] + oran * (sirali[alt + 1] - sirali[alt]);
    }

    private static (double Alt, double Ust) Wilson(int x, int n)
    {
        // The normal quantile for a two-sided 95% interval.
        const double z = 1.959963984540054;
        var p = x / (double)n;
        var paydaSbt = 1 + z * z / n;
        var merkez = (p + z * z / (2 * n)) / paydaSbt;
        var pay = z * Math.Sqrt(p * (1 - p) / n + z * z / (4.0 * n * n)) / paydaSbt;
        // Clamped so the interval stays within [0, 1].
        return (Math.Max(0, merkez - pay), Math.Min(1, merkez + pay));
    }

    private static IReadOnlyList<HistogramKutusu> Histogram(double[] sirali)
    {
        var min = sirali[0]; var max = sirali[^1];
        // When all values are equal, the width would be zero, so a single bin holding every sample
        // is returned.
        if (max - min <= 1e-15)
            return new[] { new HistogramKutusu(min, max, sirali.Length) };
        var genislik = (max - min) / KutuSayisi;
        var sayac = new int[KutuSayisi];
        foreach (var x in sirali)
            sayac[Math.Min(KutuSayisi - 1, (int)((x - min) / genislik))]++;
        return sayac.Select((c, i) => new HistogramKutusu(min + i * genislik, min + (i + 1) * genislik, c)).ToList();
    }
}
