/*
 * Tests for small licensing rules: the activation message chooser, the HTTP status rule for
 * reading a licence, the tier feature map, the forward-only ZamanDamgasi stamp and machine id
 * derivation. Each test builds its inputs directly, and only the stamp test writes files, under a
 * temporary root that is removed in finally.
 */
using System.Net;
using CalvaRix.LicenseClient;
using CalvaRix.LicenseClient.Licensing;
using CalvaRix.LicenseClient.Models;

namespace Security.Tests;

public class LisansKuralTests
{
    /// <summary>
    /// Only the status and the stored flag are set; the other two positional values stay null, so
    /// each message below is chosen by status and flags alone.
    /// </summary>
    private static SignedLicenseStore.ActivationSonuc Sonuc(AuthorizationStatus? d, bool saklandi = false) =>
        new(null, saklandi, d, null);

    [Fact]
    public void AktivasyonMesajlari_DurumaGoreMetin()
    {
        // Setting the second argument to true gives the active text even for Revoked, so that flag
        // outranks the status.
        Assert.Equal("Lisans etkin.", AktivasyonMesajlari.Uret(Sonuc(AuthorizationStatus.Revoked), true, null));
        Assert.StartsWith("Anahtar sunucuda DOĞRULANDI", AktivasyonMesajlari.Uret(Sonuc(AuthorizationStatus.Authorized), false, null));
        Assert.StartsWith("Anahtar sunucuda DOĞRULANDI", AktivasyonMesajlari.Uret(Sonuc(AuthorizationStatus.AuthorizedFromCache), false, null));
        // Authorized with the stored flag set still gives the failure text, so Authorized and
        // AuthorizedFromCache count as verified only when the flag is false.
        Assert.StartsWith("Lisans doğrulanamadı", AktivasyonMesajlari.Uret(Sonuc(AuthorizationStatus.Authorized, true), false, null));
        Assert.StartsWith("Sunucuya ulaşılamadı", AktivasyonMesajlari.Uret(Sonuc(null), false, null));
        Assert.StartsWith("Lisans süresi dolmuş", AktivasyonMesajlari.Uret(Sonuc(AuthorizationStatus.Expired), false, null));
        Assert.StartsWith("Lisans bu makineye bağlanamadı", AktivasyonMesajlari.Uret(Sonuc(AuthorizationStatus.NeedsActivation), false, null));
        // For Denied, a non-blank third argument is returned as is, while whitespace falls back to
        // the fixed text.
        Assert.Equal("sunucu dedi", AktivasyonMesajlari.Uret(Sonuc(AuthorizationStatus.Denied), false, "sunucu dedi"));
        Assert.Equal("Lisans doğrulanamadı — CalvaRix ile iletişime geçin.", AktivasyonMesajlari.Uret(Sonuc(AuthorizationStatus.Denied), false, " "));
    }

    [Fact]
    public void LisansOkumaKurali_YalnizDortYuzDortYok()
    {
        // Only NotFound maps to Yok. A success code maps to Var, while 403 and 100 map to
        // Olculemedi, and HukumVar accepts Yok but not Olculemedi.
        Assert.Equal(LisansOkumaDurumu.Var, LisansOkumaKurali.DurumCoz(HttpStatusCode.NoContent));
        Assert.Equal(LisansOkumaDurumu.Yok, LisansOkumaKurali.DurumCoz(HttpStatusCode.NotFound));
        Assert.Equal(LisansOkumaDurumu.Olculemedi, LisansOkumaKurali.DurumCoz(HttpStatusCode.Forbidden));
        Assert.Equal(LisansOkumaDurumu.Olculemedi, LisansOkumaKurali.DurumCoz(HttpStatusCode.Continue));
        Assert.True(LisansOkumaKurali.HukumVar(LisansOkumaDurumu.Yok));
        Assert.False(LisansOkumaKurali.HukumVar(LisansOkumaDurumu.Olculemedi));
    }

    private enum Ozellik { Goruntule, Olcum, Fmea, Api }

    [Fact]
    public void TierFeatureMap_MirasVeTrial()
    {
        // The three lists belong to Free, Pro and Enterprise, and each tier inherits the lists
        // below it. The last argument is the tier that Trial is treated as.
        var m = new TierFeatureMap<Ozellik>([Ozellik.Goruntule], [Ozellik.Olcum], [Ozellik.Fmea], LicenseTier.Enterprise);
        Assert.False(m.Has(LicenseTier.Free, Ozellik.Olcum));
        Assert.True(m.Has(LicenseTier.Pro, Ozellik.Goruntule));
        Assert.False(m.Has(LicenseTier.Pro, Ozellik.Fmea));
        Assert.Equal([Ozellik.Goruntule, Ozellik.Olcum, Ozellik.Fmea], m.Features(LicenseTier.Enterprise).Order());
        Assert.True(m.Has(LicenseTier.Trial, Ozellik.Fmea));
        Assert.False(m.Has((LicenseTier)9, Ozellik.Olcum));
        // Without a trial argument, Trial still reaches the second list; naming Trial as its own
        // equivalent throws.
        Assert.True(new TierFeatureMap<Ozellik>([], [Ozellik.Api]).Has(LicenseTier.Trial, Ozellik.Api));
        Assert.Throws<ArgumentException>(() => new TierFeatureMap<Ozellik>([], trialEquivalent: LicenseTier.Trial));
    }

    [Fact]
    public void ZamanDamgasi_IleriYururEsikVeGeriAlma()
    {
        var kok = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var simdi = DateTime.UtcNow;
            var z = new ZamanDamgasi("urun", kok);
            Assert.Null(z.Oku());
            Assert.False(z.GeriAlinmisMi());

            var ileri = simdi.AddHours(2);
            z.Ilerlet(ileri);
            Assert.True(z.EtkinZaman() >= ileri);
            z.Ilerlet(simdi);
            Assert.Equal(ileri, z.Oku());
            // A 59-minute advance is not written, since a fresh instance still reads ileri, while
            // a full hour is written. The write threshold is therefore above 59 minutes and at
            // most one hour.
            z.Ilerlet(ileri.AddMinutes(59));
            Assert.Equal(ileri, new ZamanDamgasi("urun", kok).Oku());
            z.Ilerlet(ileri.AddHours(1));
            Assert.Equal(ileri.AddHours(1), new ZamanDamgasi("urun", kok).Oku());
            // The stored value is about three hours ahead of now. The default tolerance does not
            // call that a rollback, but a two-hour tolerance does.
            Assert.False(z.GeriAlinmisMi());
            Assert.True(z.GeriAlinmisMi(TimeSpan.FromHours(2)));

            var tavanli = new ZamanDamgasi("tavan", kok);
            // The second argument caps the stored time, here at two days ahead, and that two-day
            // lead counts as a rollback.
            tavanli.Ilerlet(simdi.AddDays(5), simdi.AddDays(2));
            Assert.Equal(simdi.AddDays(2), tavanli.Oku());
            Assert.True(tavanli.GeriAlinmisMi());
        }
        finally { Directory.Delete(kok, true); }
    }

    [Fact]
    public void MachineIdProvider_KararliKimlikVeAdaylar()
    {
        var id = MachineIdProvider.Get();
        Assert.Matches("^[0-9a-f]{32}$", id);
        // A whitespace salt gives the same id as no salt, while a real salt changes the id. The
        // primary id is also the first candidate.
        Assert.Equal(id, MachineIdProvider.Get(" "));
        Assert.NotEqual(id, MachineIdProvider.Get("tuz"));
        Assert.Equal(id, MachineIdProvider.GetAdaylar()[0]);
        Assert.True(MachineIdProvider.Eslesir(id.ToUpperInvariant()));
        Assert.False(MachineIdProvider.Eslesir(null));
        Assert.False(MachineIdProvider.Eslesir(new string('0', 32)));

        // The duplicate AA11 is dropped, leaving three candidates, and the first candidate depends
        // only on the first argument. Null and no-mac give the same first candidate.
        var adaylar = MachineIdProvider.AdaylariKur("AA11", ["BB22", "AA11", "CC33"], null);
        Assert.Equal(3, adaylar.Count);
        Assert.Equal(MachineIdProvider.AdaylariKur("AA11", [], null)[0], adaylar[0]);
        Assert.Equal(MachineIdProvider.AdaylariKur(null, [], "t")[0], MachineIdProvider.AdaylariKur("no-mac", [], "t")[0]);
    }
}
