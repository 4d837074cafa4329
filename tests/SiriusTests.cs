/*
 * Checks the inspection-type helper. Known keys get display names, unknown keys pass through and
 * null gives an empty string. Some types target a route step and others the product. Every offered
 * option key is valid, while a display label is not.
 */
using CalvaRix.Sirius.PlmClient;

namespace Security.Tests;

public class SiriusTests
{
    [Fact]
    public void KontrolTuru_EtiketHedefVeGecerlilik()
    {
        Assert.Equal("Ön Seri Kontrol", SiriusKontrolTuru.Ad(SiriusKontrolTuru.OnSeri));
        Assert.Equal("Ddl:Bilinmez", SiriusKontrolTuru.Ad("Ddl:Bilinmez"));
        Assert.Equal("", SiriusKontrolTuru.Ad(null!));

        Assert.True(SiriusKontrolTuru.RotaAdimindaMi(SiriusKontrolTuru.OnSeri));
        Assert.True(SiriusKontrolTuru.RotaAdimindaMi(SiriusKontrolTuru.Ara));
        Assert.False(SiriusKontrolTuru.RotaAdimindaMi(SiriusKontrolTuru.GirdiKalite));
        Assert.False(SiriusKontrolTuru.RotaAdimindaMi(SiriusKontrolTuru.SonKontrol));
        Assert.Equal("rota adımına", SiriusKontrolTuru.HedefAciklamasi(SiriusKontrolTuru.Ara));
        Assert.Equal("ürüne", SiriusKontrolTuru.HedefAciklamasi("Ddl:Bilinmez"));

        Assert.All(SiriusKontrolTuru.Secenekler, s => Assert.True(SiriusKontrolTuru.Gecerli(s.Anahtar)));
        Assert.False(SiriusKontrolTuru.Gecerli("Son Kontrol (ÇKK)"));
    }
}
