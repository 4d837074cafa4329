/*
 * These xUnit tests check the KAYISI client classes. Most tests give a client an HttpClient whose
 * handler returns a canned reply chosen from the request and records each request's address,
 * headers, method and body. The tests then assert the URL, the Bearer and tenant headers, the JSON
 * or multipart body, how replies are parsed, and how error statuses become exceptions or messages.
 * Argument checks are proven by counting recorded requests, which shows that a rejected call never
 * reached the handler. The work-centre test uses a local server instead. The PlanKodu test calls
 * pure functions with traced inputs.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalvaRix.Kayisi.KaliteClient;

namespace Security.Tests;

public class KayisiTests
{
    /// <summary>
    /// Tests expect this fixed token to appear as "Bearer tk1" in the Authorization header.
    /// </summary>
    private static readonly Func<Task<string>> Belirtec = () => Task.FromResult("tk1");

    /// <summary>
    /// The plan has two questions, so a matching reply reports two criteria. Passing an operation
    /// code switches the client to the import/operation path.
    /// </summary>
    private static KayisiPlanImportDto Plan(string? operasyon = null) => new()
    {
        Kaynak = "JALNOVO", CizimNo = "D1", Revizyon = "A", ParcaNo = "P-1", OperasyonKodu = operasyon,
        Sorular = [new() { BalonNo = 1, Metin = "Çap", Nominal = 10 }, new() { BalonNo = 2, Metin = "Boy", Nominal = 20 }],
    };

    /// <summary>
    /// The handler is returned alongside the client so tests can read its recorded requests. The
    /// base address ends in a slash, and the asserted URLs show no double slash.
    /// </summary>
    private static (KayisiExportClient, SahteHandler) Istemci(Func<Istek, HttpResponseMessage> cevap)
    {
        var h = new SahteHandler(cevap);
        return (new KayisiExportClient("http://kayisi/", Belirtec, new HttpClient(h)), h);
    }

    [Fact]
    public async Task PlanAktarimi_YolGovdeVeBasariKosulu()
    {
        var (c, h) = Istemci(_ => SahteHandler.Json(HttpStatusCode.OK, """{"planId":12,"kod":"KP-JALNOVO-D1-A","kriterSayisi":2}"""));
        var r = await c.ImportAsync(Plan());
        Assert.Equal((12L, "KP-JALNOVO-D1-A"), (r.PlanId, r.Kod));
        Assert.Equal("http://kayisi/api/v1/kontrol-planlari/import", h.Istekler[0].Adres);
        Assert.Equal("Bearer tk1", h.Istekler[0].Basliklar["Authorization"]);
        var govde = JsonDocument.Parse(h.Istekler[0].Govde).RootElement;
        Assert.Equal("D1", govde.GetProperty("cizimNo").GetString());
        Assert.Equal(2, govde.GetProperty("sorular").GetArrayLength());

        // An operation code selects the operation path. A 49-character code fails in
        // PlanKodu.Operasyon before sending, so only two requests are recorded.
        await c.ImportAsync(Plan("OP10"));
        Assert.Equal("http://kayisi/api/v1/kontrol-planlari/import/operation", h.Istekler[1].Adres);
        await Assert.ThrowsAsync<ArgumentException>(() => c.ImportAsync(Plan(new string('9', 49))));
        Assert.Equal(2, h.Istekler.Count);

        // This reply differs from the first one in kod and in reporting 1 criterion for 2 sent
        // questions. The client treats such a 200 reply as a failure.
        var (eksik, _) = Istemci(_ => SahteHandler.Json(HttpStatusCode.OK, """{"planId":12,"kod":"K","kriterSayisi":1}"""));
        await Assert.ThrowsAsync<InvalidOperationException>(() => eksik.ImportAsync(Plan()));
    }

    [Fact]
    public async Task PlanAktarimi_CakismaVeHatalar()
    {
        // A 409 that carries a planId becomes KayisiCakismaException, with the reply's hata text
        // as its message.
        var (c, _) = Istemci(_ => SahteHandler.Json(HttpStatusCode.Conflict, """{"planId":7,"kod":"KP-JALNOVO-D1-A","hata":"Plan zaten var."}"""));
        var cakisma = await Assert.ThrowsAsync<KayisiCakismaException>(() => c.ImportAsync(Plan()));
        Assert.Equal((7L, "KP-JALNOVO-D1-A", "Plan zaten var."), (cakisma.PlanId, cakisma.Kod, cakisma.Message));

        // A 409 without a planId cannot be reported as a conflict, so it surfaces as
        // InvalidOperationException.
        var (kimliksiz, _) = Istemci(_ => SahteHandler.Json(HttpStatusCode.Conflict, "{}"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => kimliksiz.ImportAsync(Plan()));
        var (eski, _) = Istemci(_ => new HttpResponseMessage(HttpStatusCode.NotFound));
        Assert.Contains("import/operation", (await Assert.ThrowsAsync<HttpRequestException>(() => eski.ImportAsync(Plan("OP10")))).Message);
        // The 500-character error body is cut to 400 characters followed by "..." in the exception
        // message.
        var (bozuk, _) = Istemci(_ => SahteHandler.Json(HttpStatusCode.InternalServerError, new string('e', 500)));
        Assert.EndsWith(new string('e', 400) + "...", (await Assert.ThrowsAsync<HttpRequestException>(() => bozuk.ImportAsync(Plan()))).Message);
    }

    [Fact]
    public async Task Arsiv_CokParcaliYuklemeVeRetler()
    {
        var (c, h) = Istemci(_ => SahteHandler.Json(HttpStatusCode.OK,
            """{"dokumanId":3,"kod":"DOK-3","dosyaAdi":"plan.pdf","sha256":"ab","zatenVardi":false}"""));
        var klasor = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var pdf = Path.Combine(klasor, "plan.PDF");
            File.WriteAllText(pdf, "%PDF-1.4 deneme");
            var r = await c.ArchiveAsync(12, "KP-1", pdf);
            Assert.Equal(3, r.DokumanId);
            Assert.Equal("http://kayisi/api/v1/kontrol-planlari/12/dokumanlar", h.Istekler[0].Adres);
            Assert.StartsWith("multipart/form-data", h.Istekler[0].Basliklar["Content-Type"]);
            // The file name keeps its original case, "plan.PDF", and is still sent as
            // application/pdf. This shows the extension check ignores case.
            Assert.Contains("name=dosya; filename=plan.PDF", h.Istekler[0].Govde);
            Assert.Contains("application/pdf", h.Istekler[0].Govde);
            Assert.Contains("%PDF-1.4 deneme", h.Istekler[0].Govde);
            Assert.Contains("KP-1", h.Istekler[0].Govde);

            var docx = Path.Combine(klasor, "plan.docx");
            var bos = Path.Combine(klasor, "bos.xlsx");
            File.WriteAllText(docx, "x");
            File.WriteAllText(bos, "");
            // A .docx file, an empty file, plan id 0 and a blank plan code are each rejected
            // before sending. Only the first upload is recorded.
            await Assert.ThrowsAsync<ArgumentException>(() => c.ArchiveAsync(12, "KP-1", docx));
            await Assert.ThrowsAsync<ArgumentException>(() => c.ArchiveAsync(12, "KP-1", bos));
            await Assert.ThrowsAsync<ArgumentException>(() => c.ArchiveAsync(0, "KP-1", pdf));
            await Assert.ThrowsAsync<ArgumentException>(() => c.ArchiveAsync(12, " ", pdf));
            Assert.Single(h.Istekler);
        }
        finally { Directory.Delete(klasor, true); }
    }

    [Fact]
    public async Task KalemOlcumleri_OkurVeHataMetni()
    {
        var (c, h) = Istemci(i => i.Adres.Contains("balonNo=4")
            ? SahteHandler.Json(HttpStatusCode.NotFound, """{"hata":"Balon 4 yok."}""")
            : SahteHandler.Json(HttpStatusCode.OK, """
                {"planKodu":"KP 1","balonNo":2,"ozellik":"Çap","nominal":10,"tolAlt":-0.1,"tolUst":0.1,"birim":"mm","toplam":3,
                 "olcumler":[{"deger":10.02,"olcumZamani":"2026-12-01T10:00:00Z","parti":"L1","kaynak":"muayene"}]}
                """));
        // The plan code is trimmed and escaped (" KP 1 " becomes "KP%201"), enCok is sent as 50,
        // and the tenant goes into the X-Active-Tenant header.
        var r = await c.KalemOlcumleriAsync(" KP 1 ", 2, "5", 50);
        Assert.Equal("http://kayisi/api/v1/kontrol-planlari/olcumler?planKodu=KP%201&balonNo=2&enCok=50", h.Istekler[0].Adres);
        Assert.Equal("5", h.Istekler[0].Basliklar["X-Active-Tenant"]);
        Assert.Equal((3, 10.02m, "L1"), (r.Toplam, r.Olcumler[0].Deger, r.Olcumler[0].Parti));
        // On a 404 the reply's hata text becomes the exception message, and without a tenant
        // argument no tenant header is sent.
        Assert.Equal("Balon 4 yok.", (await Assert.ThrowsAsync<HttpRequestException>(() => c.KalemOlcumleriAsync("KP 1", 4))).Message);
        Assert.False(h.Istekler[1].Basliklar.ContainsKey("X-Active-Tenant"));
        await Assert.ThrowsAsync<ArgumentException>(() => c.KalemOlcumleriAsync("KP 1", 0));

        // For a 409 the message is fixed text even when the body is HTML. With no body, the
        // message only names the status.
        Assert.StartsWith("Planda bu balon numarası", KayisiExportClient.OlcumHatasi(409, "<html>"));
        Assert.Equal("KAYISI 502 döndü.", KayisiExportClient.OlcumHatasi(502, null));
    }

    [Fact]
    public async Task Muayene_OperasyonYoluVeBasariKosulu()
    {
        var h = new SahteHandler(_ => SahteHandler.Json(HttpStatusCode.OK, """{"muayeneId":4,"muayeneNo":"M-4","kriterSayisi":1,"sonuc":"KABUL"}"""));
        var c = new KayisiMuayeneClient("http://kayisi", Belirtec, new HttpClient(h));
        MuayeneImportDto Muayene(string? plan, int kriter = 1) => new()
        {
            Kaynak = "JALNOVO", KontrolPlani = plan,
            Kriterler = [.. Enumerable.Range(1, kriter).Select(b => new MuayeneKriterDto { BalonNo = b, Kriter = "Çap", Sonuc = "KABUL" })],
        };

        Assert.Equal("M-4", (await c.ImportAsync(Muayene("KP-JALNOVO-D1-A"))).MuayeneNo);
        // An operation-based plan code from PlanKodu.Operasyon routes the inspection to
        // /import/operation. An ordinary code or a null plan uses /import.
        await c.ImportAsync(Muayene(PlanKodu.Operasyon("D1", "A", "OP10")));
        await c.ImportAsync(Muayene(null));
        Assert.Equal(["/api/v1/muayeneler/import", "/api/v1/muayeneler/import/operation", "/api/v1/muayeneler/import"],
            h.Istekler.Select(i => new Uri(i.Adres).AbsolutePath));
        // The reply reports one criterion while two were sent, and the client rejects this
        // mismatch.
        await Assert.ThrowsAsync<InvalidOperationException>(() => c.ImportAsync(Muayene("KP-1", 2)));

        var red = new KayisiMuayeneClient("http://kayisi", Belirtec, new HttpClient(new SahteHandler(_ => new HttpResponseMessage(HttpStatusCode.Forbidden))));
        Assert.StartsWith("KAYISI muayene aktarım hatası: 403", (await Assert.ThrowsAsync<HttpRequestException>(() => red.ImportAsync(Muayene("KP-1")))).Message);
    }

    [Fact]
    public async Task Fmea_ListeVeTaslakYazimi()
    {
        // GET requests receive the FMEA list. A POST to FMEA 404 receives a 404, and any other
        // POST gets a reply whose uyarilar mixes a string and a number.
        var h = new SahteHandler(i => i.Yontem == "GET"
            ? SahteHandler.Json(HttpStatusCode.OK, """[{"id":9,"no":"DFMEA-9","baslik":"Mil","durum":"Aktif","satirSayisi":4}]""")
            : i.Adres.Contains("/fmea/404/")
                ? SahteHandler.Json(HttpStatusCode.NotFound, "{}")
                : SahteHandler.Json(HttpStatusCode.OK, """{"eklenen":1,"puansiz":1,"uyarilar":["Puan yok",3]}"""));
        var c = new KayisiFmeaClient("http://kayisi/", Belirtec, new HttpClient(h));

        // The product code and tenant are trimmed. The query always asks for tur "Tasarim FMEA"
        // with aktifRevizyon=true.
        var liste = await c.AktifRevizyonTasarimFmeaAsync(" P 1 ", " 5 ");
        Assert.Equal(("DFMEA-9", 4), (liste[0].No, liste[0].SatirSayisi));
        Assert.Equal("http://kayisi/api/v1/fmea?tur=Tasarim%20FMEA&urunKodu=P%201&aktifRevizyon=true", h.Istekler[0].Adres);
        Assert.Equal("5", h.Istekler[0].Basliklar["X-Active-Tenant"]);
        await c.AktifRevizyonTasarimFmeaAsync("P1");
        Assert.False(h.Istekler[1].Basliklar.ContainsKey("X-Active-Tenant"));

        var satir = new KayisiFmeaTaslakSatiri { HataModu = "Çatlak", Kaynak = "JALNOVO" };
        var r = await c.TaslakYazAsync(9, [satir]);
        Assert.Equal((1, 1), (r.Eklenen, r.Puansiz));
        // The number 3 in uyarilar is dropped, leaving only the string warning.
        Assert.Equal(["Puan yok"], r.Uyarilar);
        Assert.Equal("http://kayisi/api/v1/fmea/9/satirlar/toplu", h.Istekler[2].Adres);
        Assert.Equal("Çatlak", JsonDocument.Parse(h.Istekler[2].Govde).RootElement[0].GetProperty("hataModu").GetString());

        // An empty row list and a row without HataModu are rejected before sending, so the request
        // count stays 3.
        await Assert.ThrowsAsync<ArgumentException>(() => c.TaslakYazAsync(9, []));
        await Assert.ThrowsAsync<ArgumentException>(() => c.TaslakYazAsync(9, [satir, new KayisiFmeaTaslakSatiri()]));
        Assert.Equal(3, h.Istekler.Count);
        // Two rows are sent but the reply reports one added, which the client treats as a failure.
        await Assert.ThrowsAsync<InvalidOperationException>(() => c.TaslakYazAsync(9, [satir, satir]));
        Assert.Equal("KAYISI'da kayıt bulunamadı.", (await Assert.ThrowsAsync<HttpRequestException>(() => c.TaslakYazAsync(404, [satir]))).Message);

        Assert.Equal("FMEA kilitli.", KayisiFmeaClient.Hata(403, """{"hata":"FMEA kilitli."}"""));
        Assert.StartsWith("KAYISI oturumu doğrulamadı", KayisiFmeaClient.Hata(401, ""));
    }

    [Fact]
    public async Task IsMerkezi_ListeTekillestirmeVeHatalar()
    {
        // Requests without "Bearer tk1" get 401. The list contains a trimmed lowercase duplicate
        // code, an entry without a code and a numeric code.
        using var s = new YerelSunucu(i => i.Basliklar["Authorization"] != "Bearer tk1"
            ? YerelSunucu.Metin(401, "")
            : YerelSunucu.Metin(200, """[{"kod":"M02","ad":"Torna"},{"kod":" m01 ","ad":"Freze"},{"kod":"M01","ad":"Tekrar"},{"ad":"Kodsuz"},{"kod":12}]"""));
        var r = await new IsMerkeziKutukClient(s.Adres + "/", Belirtec).ListeleAsync();
        Assert.Equal(KutukDurumu.Dolu, r.Durum);
        // " m01 " is trimmed and kept with its own name, while the later "M01" is dropped as a
        // case-insensitive duplicate. Entries without a string code are skipped. The rest are
        // ordered ignoring case and labelled "code — name".
        Assert.Equal(["m01 — Freze", "M02 — Torna"], r.Kayitlar.Select(k => k.Etiket));
        Assert.Equal(IsMerkeziKutukClient.Yol, s.Istekler[0].Adres);

        // A 401 and a blank base address both give Erisilemedi instead of an exception.
        var yetkisiz = await new IsMerkeziKutukClient(s.Adres, () => Task.FromResult("baska")).ListeleAsync();
        Assert.Equal((KutukDurumu.Erisilemedi, "Oturum geçersiz — yeniden giriş yapın."), (yetkisiz.Durum, yetkisiz.Hata));
        Assert.Equal(KutukDurumu.Erisilemedi, (await new IsMerkeziKutukClient(" ", Belirtec).ListeleAsync()).Durum);

        // A blank body, or an array with no usable code, gives Bos. A null content type is
        // accepted.
        Assert.Equal(KutukDurumu.Bos, IsMerkeziKutukClient.Coz("  ", "application/json").Durum);
        Assert.Equal(KutukDurumu.Bos, IsMerkeziKutukClient.Coz("""[{"ad":"x"}]""", null!).Durum);
        // An HTML content type, or a body starting with "<" after spaces, is reported as a web
        // page even when the body is "[]". An object and broken JSON get their own messages.
        Assert.StartsWith("Sunucu JSON yerine web sayfası", IsMerkeziKutukClient.Coz("[]", "text/html").Hata);
        Assert.StartsWith("Sunucu JSON yerine web sayfası", IsMerkeziKutukClient.Coz(" <html>", null!).Hata);
        Assert.Equal("Beklenmeyen yanıt biçimi.", IsMerkeziKutukClient.Coz("{}", null!).Hata);
        Assert.Equal("Sunucu yanıtı çözümlenemedi.", IsMerkeziKutukClient.Coz("[", null!).Hata);
        Assert.Equal("İş merkezi kütüğüne ulaşılamadı (503).", IsMerkeziKutukClient.DurumMesaji(HttpStatusCode.ServiceUnavailable));
    }

    [Fact]
    public void PlanKodu_OperasyonVeUret()
    {
        // Each trimmed field is prefixed with its length, so " D1 ", "A", "10" hash the text
        // "2:D11:A2:10". The result is appended as upper-case hex to "KP-JALNOVO-OP-".
        var beklenen = "KP-JALNOVO-OP-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("2:D11:A2:10")));
        Assert.Equal(beklenen, PlanKodu.Operasyon(" D1 ", "A", "10"));
        // The length prefixes keep "AB"+"C" and "A"+"BC" from producing the same hash input.
        Assert.NotEqual(PlanKodu.Operasyon("AB", "", "C"), PlanKodu.Operasyon("A", "", "BC"));
        Assert.Equal(PlanKodu.Operasyon("D1", null!, "10"), PlanKodu.Operasyon("D1", " ", "10"));
        // The 14-character prefix plus 64 hex digits gives 78 characters whatever the operation
        // code's length. The 49-character code is still rejected.
        Assert.Equal(78, PlanKodu.Operasyon("D1", "A", new string('9', 48)).Length);
        Assert.Throws<ArgumentException>(() => PlanKodu.Operasyon("D1", "A", new string('9', 49)));
        Assert.Throws<ArgumentException>(() => PlanKodu.Operasyon(" ", "A", "10"));

        // Runs of spaces in the drawing number collapse to a single hyphen, and the trimmed
        // revision is appended after another hyphen.
        Assert.Equal("KP-JALNOVO-AB-12-X-B", PlanKodu.Uret("AB 12  X", " B "));
        Assert.Equal("KP-JALNOVO-D1", PlanKodu.Uret("D1", null));
        // With a blank drawing number, the part number is returned exactly as given, spaces
        // included.
        Assert.Equal(" P 1 ", PlanKodu.Uret(" ", "A", " P 1 "));
        Assert.True(PlanKodu.DeterministikMi("D1", ""));
        // A code counts as deterministic only when a drawing number is present, even if the
        // revision is empty.
        Assert.False(PlanKodu.DeterministikMi(" ", "A"));
    }
}
