/*
 * Tests tolerance stack-up analysis on a three-dimension chain. It covers worst-case and RSS
 * results with verdicts against functional limits, input validation messages, seeded Monte Carlo
 * simulation, and process capability from raw measurements. The shared chain adds A and subtracts
 * B and C; C's one-sided tolerance moves the band centre below nominal.
 */
using CalvaRix.ToleransAnalizi;

namespace Security.Tests;

public class ToleransTests
{
    // Nominal 50 − 20 − 10 = 20; en kötü 19.65..20.15; bant ortası 19.9, RSS yarısı 0.15.
    private static readonly ZincirOlcusu[] Zincir =
    [
        new("A", 50, 0.1, -0.1, ZincirYonu.Arti),
        new("B", 20, 0.05, -0.05, ZincirYonu.Eksi),
        new("C", 10, 0.2, 0, ZincirYonu.Eksi),
    ];

    /// <summary>
    /// Distributions pair with Zincir by position: A and B normal, C uniform.
    /// </summary>
    private static OlcuDagilimi[] Normal3 => [new(DagilimTuru.Normal), new(DagilimTuru.Normal), new(DagilimTuru.Duzgun)];

    [Fact]
    public void Zincir_EnKotuVeRss_EksiYonluOlcuyle()
    {
        var s = ToleransZinciri.Hesapla(Zincir, new FonksiyonelSinir(19.7, 20.1));
        Assert.Equal(20, s.Nominal, 9);
        Assert.Equal(19.65, s.EnKotuMin, 9);
        Assert.Equal(20.15, s.EnKotuMax, 9);
        Assert.Equal(19.9, s.Orta, 9);
        // Half tolerances are 0.1, 0.05 and 0.1, so sqrt(0.01 + 0.0025 + 0.01) = 0.15.
        Assert.Equal(0.15, s.RssYari, 9);
        // 0.225 is 1.5 × the RSS half-width.
        Assert.Equal(0.225, s.BenderYari, 9);
        // The worst case 19.65..20.15 overruns 19.7..20.1, while RSS 19.75..20.05 fits inside.
        Assert.Equal(ZincirHukmu.Tutmaz, s.EnKotuHukmu);
        Assert.Equal(ZincirHukmu.Tutar, s.RssHukmu);
        Assert.Contains(s.Uyarilar, u => u.StartsWith("En kötü durumda tutmuyor"));
        // The per-dimension RSS shares add up to 1.
        Assert.Equal(1.0, s.Katkilar.Sum(k => k.RssPayi), 9);
    }

    [Fact]
    public void Zincir_HukumlerSinirlaDegisir()
    {
        var sinirsiz = ToleransZinciri.Hesapla(Zincir);
        // Without limits both verdicts are "no tolerance" and no defect rate is estimated; a limit
        // object with both sides null behaves the same.
        Assert.Equal(ZincirHukmu.TolerinYok, sinirsiz.EnKotuHukmu);
        Assert.Equal(ZincirHukmu.TolerinYok, sinirsiz.RssHukmu);
        Assert.Null(sinirsiz.TahminiHataliOranPpm);
        Assert.Equal(ZincirHukmu.TolerinYok, ToleransZinciri.Hesapla(Zincir, new FonksiyonelSinir(null, null)).RssHukmu);

        var genis = ToleransZinciri.Hesapla(Zincir, new FonksiyonelSinir(19.6, 20.2));
        // 19.6..20.2 contains the whole worst-case range.
        Assert.Equal(ZincirHukmu.Tutar, genis.EnKotuHukmu);

        var dar = ToleransZinciri.Hesapla(Zincir, new FonksiyonelSinir(19.8, null));
        // With only a lower limit of 19.8, the RSS lower end of 19.75 falls below it, so the ppm
        // estimate is positive.
        Assert.Equal(ZincirHukmu.Tutmaz, dar.RssHukmu);
        Assert.True(dar.TahminiHataliOranPpm > 0);
        Assert.Contains(dar.Uyarilar, u => u.StartsWith("En büyük katkı 'A'"));
    }

    [Fact]
    public void Zincir_DogrulamaMesajlari()
    {
        Assert.Equal("Zincirde en az bir ölçü olmalı.", ToleransZinciri.Dogrula([]));
        // Messages use the trimmed name (' X ' becomes 'X'); an upper deviation below the lower
        // one is an error.
        Assert.StartsWith("'X': üst sapma alt sapmadan küçük",
            ToleransZinciri.Dogrula([new ZincirOlcusu(" X ", 1, -0.1, 0.1, ZincirYonu.Arti)]));
        // An unnamed dimension is named by its 1-based position; direction value 0 is neither plus
        // nor minus.
        Assert.Equal("1. ölçü: yön artı ya da eksi olmalı.",
            ToleransZinciri.Dogrula([new ZincirOlcusu("", 1, 0.1, -0.1, (ZincirYonu)0)]));
        Assert.StartsWith("'N': nominal", ToleransZinciri.Dogrula([new ZincirOlcusu("N", double.NaN, 0, 0, ZincirYonu.Arti)]));
        Assert.StartsWith("Fonksiyonel sınırda alt değer", ToleransZinciri.Dogrula(Zincir, new FonksiyonelSinir(2, 1)));
        Assert.Equal("Fonksiyonel sınır sayı olmalı.", ToleransZinciri.Dogrula(Zincir, new FonksiyonelSinir(double.NaN, 1)));
        Assert.Null(ToleransZinciri.Dogrula(Zincir, new FonksiyonelSinir(19, 21)));
        // Hesapla throws on input that Dogrula reports.
        Assert.Throws<ArgumentException>(() => ToleransZinciri.Hesapla([]));
    }

    [Fact]
    public void MonteCarlo_TohumlaTekrarlanir_CpYalnizIkiSinirla()
    {
        var sinir = new FonksiyonelSinir(19.7, 20.1);
        // Seed 7 reproduces the same mean and defect count; seed 8 gives a different mean.
        var a = MonteCarlo.Simule(Zincir, Normal3, sinir, 5000, 7);
        var b = MonteCarlo.Simule(Zincir, Normal3, sinir, 5000, 7);
        var c = MonteCarlo.Simule(Zincir, Normal3, sinir, 5000, 8);
        Assert.Equal(a.Ortalama, b.Ortalama);
        Assert.Equal(a.HataliSayisi, b.HataliSayisi);
        Assert.NotEqual(a.Ortalama, c.Ortalama);
        // The simulated mean matches the band centre 19.9 to two places.
        Assert.Equal(19.9, a.Ortalama, 2);
        // The histogram buckets account for every one of the 5000 trials.
        Assert.Equal(5000, a.Histogram.Sum(h => h.Sayi));
        Assert.NotNull(a.Cp);
        Assert.NotNull(a.Cpk);
        Assert.Equal(1.0, a.Katkilar.Sum(k => k.VaryansPayi), 9);

        // Cp and Cpk need both limits: with one side they are null, but ppm is still computed.
        // With no limits ppm is null too.
        var tekYanli = MonteCarlo.Simule(Zincir, Normal3, new FonksiyonelSinir(19.7, null), 5000);
        Assert.Null(tekYanli.Cp);
        Assert.Null(tekYanli.Cpk);
        Assert.NotNull(tekYanli.HataliOranPpm);
        Assert.Null(MonteCarlo.Simule(Zincir, Normal3, null, 1000).HataliOranPpm);
    }

    [Fact]
    public void MonteCarlo_OlculmusDagilimKurallari()
    {
        OlcuDagilimi[] Ile(OlcuDagilimi d) => [d, new(DagilimTuru.Normal), new(DagilimTuru.Normal)];
        // One distribution for three dimensions is rejected, and 999 trials is below the 1 000
        // minimum.
        Assert.Equal("Her ölçünün bir dağılımı olmalı.", MonteCarlo.Dogrula(Zincir, [new(DagilimTuru.Normal)], null, 1000));
        Assert.StartsWith("Deneme sayısı 1 000 ile", MonteCarlo.Dogrula(Zincir, Normal3, null, 999));
        // The measured distribution takes mean, σ and sample count: σ 0 is rejected, and 9 samples
        // is below the 10 minimum.
        Assert.Equal("'A': ölçülmüş dağılım için ortalama ve sıfırdan büyük σ gerekli.",
            MonteCarlo.Dogrula(Zincir, Ile(new(DagilimTuru.Olculmus, 50, 0, 30)), null, 1000));
        Assert.Equal("'A': ölçülmüş dağılım için en az 10 ölçüm gerekli (var: 9).",
            MonteCarlo.Dogrula(Zincir, Ile(new(DagilimTuru.Olculmus, 50, 0.02, 9)), null, 1000));
        Assert.Equal("'A': dağılım türü tanınmadı.", MonteCarlo.Dogrula(Zincir, Ile(new((DagilimTuru)9)), null, 1000));
        // A measured distribution with no parameters makes Simule throw.
        Assert.Throws<ArgumentException>(() => MonteCarlo.Simule(Zincir, Ile(new(DagilimTuru.Olculmus)), null, 1000));

        // Ölçülen ortalama nominalin değil kendi etrafında: 50.2 bandın dışında, 12 ölçüm kaba.
        var s = MonteCarlo.Simule(Zincir, Ile(new(DagilimTuru.Olculmus, 50.2, 0.01, 12)), null, 2000);
        // A is sampled around 50.2 and C is centred at 10.1, so 50.2 − 20 − 10.1 = 20.1.
        Assert.Equal(20.1, s.Ortalama, 2);
        Assert.Contains(s.Uyarilar, u => u.Contains("yalnız 12 ölçüm"));
        Assert.Contains(s.Uyarilar, u => u.Contains("DIŞINDA"));
    }

    [Fact]
    public void SurecYeterliligi_CpCpkVeYetersizDurumlar()
    {
        // NaN is dropped, so N is 3. The sample σ of 9, 10, 11 is 1, so Cp = (12 − 7) / 6 = 5/6
        // and Cpk = min(12 − 10, 10 − 7) / 3 = 2/3.
        var s = SurecYeterliligi.Hesapla([9, double.NaN, 10, 11], 7, 12);
        Assert.Equal(3, s.N);
        Assert.Equal(1.0, s.StdSapma!.Value, 9);
        Assert.Equal(5.0 / 6, s.Cp!.Value, 9);
        Assert.Equal(2.0 / 3, s.Cpk!.Value, 9);
        Assert.Equal("", s.Not);

        // With a single value the mean is still reported, but σ is null.
        var tek = SurecYeterliligi.Hesapla([5], 1, 9);
        Assert.Equal(5, tek.Ortalama);
        Assert.Null(tek.StdSapma);
        Assert.StartsWith("Yetersiz numune", tek.Not);

        var specsiz = SurecYeterliligi.Hesapla([9, 10, 11], 7, null);
        Assert.Null(specsiz.Cp);
        Assert.StartsWith("Spesifikasyon yok", specsiz.Not);
        // Zero spread gets its own note instead of a Cp value.
        Assert.StartsWith("Tüm ölçümler aynı", SurecYeterliligi.Hesapla([4, 4, 4], 1, 9).Not);
    }
}
