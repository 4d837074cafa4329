// KAYISI kalite sunucusunun (/api/v1/...) ve Nexus iş merkezi kütüğünün (/api/nexus/procost/workstations)
// yerine geçen sahte sunucu. Her yol, Keycloak yerine geçen sunucunun verdiği bearer token'ı ister.
// Planlar, belgeler, muayeneler ve FMEA satırları bellekte tutulur; FMEA listesi ve iş merkezleri veri/'den okunur.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalvaRix.Kayisi.KaliteClient;

namespace CalvaRix.Stubs;

public sealed class KayisiSunucusu
{
    private sealed record Plan(long Id, string Kod, KayisiPlanImportDto Dto);
    private sealed record Belge(long PlanId, KayisiArsivSonuc Sonuc);
    private sealed record Muayene(long Id, DateTime Zaman, MuayeneImportDto Dto);

    private sealed class FmeaKaydi
    {
        public long Id { get; set; }
        public string No { get; set; } = "";
        public string Baslik { get; set; } = "";
        public string Durum { get; set; } = "";
        public string Tur { get; set; } = "";
        public string UrunKodu { get; set; } = "";
        public bool AktifRevizyon { get; set; }
        public int SatirSayisi { get; set; }
        public int PuansizSatir { get; set; }
        public int? UrunId { get; set; }
        public long? RevizyonId { get; set; }
        [JsonIgnore] public List<KayisiFmeaTaslakSatiri> Satirlar { get; } = [];
    }

    private readonly string _veri;
    private readonly KeycloakSunucusu _oturum;
    private readonly List<Plan> _planlar = [];
    private readonly List<Belge> _belgeler = [];
    private readonly List<Muayene> _muayeneler = [];
    private readonly List<FmeaKaydi> _fmealar;
    private readonly object _kilit = new();

    public KayisiSunucusu(string veri, KeycloakSunucusu oturum)
    {
        _veri = veri;
        _oturum = oturum;
        _fmealar = JsonSerializer.Deserialize<List<FmeaKaydi>>(
            File.ReadAllText(Path.Combine(veri, "fmea.json")), JsonSerializerOptions.Web)!;
    }

    public void Esle(WebApplication app)
    {
        var v1 = Korumali(app.MapGroup("/api/v1"));
        v1.MapPost("/kontrol-planlari/import", (KayisiPlanImportDto dto, HttpRequest r) =>
            PlanKaydet(dto, PlanKodu.Uret(dto.CizimNo, dto.Revizyon, dto.ParcaNo), r));
        v1.MapPost("/kontrol-planlari/import/operation", (KayisiPlanImportDto dto, HttpRequest r) =>
        {
            try { return PlanKaydet(dto, PlanKodu.Operasyon(dto.CizimNo, dto.Revizyon, dto.OperasyonKodu!), r); }
            catch (ArgumentException ex) { return Hata(400, ex.Message); }
        });
        v1.MapPost("/kontrol-planlari/{id:long}/dokumanlar", Arsivle);
        v1.MapGet("/kontrol-planlari/olcumler", Olcumler);
        v1.MapPost("/muayeneler/import", MuayeneKaydet);
        v1.MapPost("/muayeneler/import/operation", MuayeneKaydet);
        v1.MapGet("/fmea", (string? tur, string? urunKodu, bool? aktifRevizyon) =>
        {
            lock (_kilit)
                return _fmealar.Where(f => (tur is null || f.Tur.Equals(tur, StringComparison.OrdinalIgnoreCase))
                                           && (urunKodu is null || f.UrunKodu.Equals(urunKodu, StringComparison.OrdinalIgnoreCase))
                                           && (aktifRevizyon != true || f.AktifRevizyon)).ToList();
        });
        v1.MapPost("/fmea/{id:long}/satirlar/toplu", SatirEkle);
        Korumali(app.MapGroup("/api/nexus")).MapGet("/procost/workstations", () =>
            Results.Text(File.ReadAllText(Path.Combine(_veri, "isMerkezleri.json")), "application/json"));
    }

    private RouteGroupBuilder Korumali(RouteGroupBuilder g) =>
        g.AddEndpointFilter(async (ctx, next) =>
            _oturum.GecerliMi(ctx.HttpContext.Request.Headers.Authorization) ? await next(ctx) : Results.Unauthorized());

    private IResult PlanKaydet(KayisiPlanImportDto dto, string? kod, HttpRequest r)
    {
        if (string.IsNullOrWhiteSpace(kod)) return Hata(400, "Çizim no ya da parça no gerekli.");
        lock (_kilit)
        {
            var mevcut = _planlar.FirstOrDefault(p => p.Kod == kod);
            if (mevcut is not null)
                return Results.Json(new { planId = mevcut.Id, kod, hata = $"'{kod}' kodlu plan zaten var." }, statusCode: 409);
            var plan = new Plan(_planlar.Count + 1, kod, dto);
            _planlar.Add(plan);
            return Results.Json(new KayisiImportResult
            {
                PlanId = plan.Id, Kod = kod, KriterSayisi = dto.Sorular.Count,
                ViewUrl = $"{r.Scheme}://{r.Host}/kontrol-planlari/{plan.Id}",
            });
        }
    }

    private async Task<IResult> Arsivle(long id, HttpRequest r)
    {
        var form = await r.ReadFormAsync();
        var dosya = form.Files["dosya"];
        if (dosya is null || dosya.Length == 0) return Hata(400, "Dosya gerekli.");
        using var bellek = new MemoryStream();
        await dosya.CopyToAsync(bellek);
        var ozet = Convert.ToHexString(SHA256.HashData(bellek.ToArray())).ToLowerInvariant();
        lock (_kilit)
        {
            var plan = _planlar.FirstOrDefault(p => p.Id == id);
            if (plan is null) return Hata(404, "Kontrol planı bulunamadı.");
            if (form["planKodu"] != plan.Kod) return Hata(400, "Plan kodu bu planınkiyle uyuşmuyor.");
            var onceki = _belgeler.FirstOrDefault(b => b.PlanId == id && b.Sonuc.Sha256 == ozet);
            if (onceki is not null) return Results.Json(onceki.Sonuc with { ZatenVardi = true });
            var sonuc = new KayisiArsivSonuc(_belgeler.Count + 1, $"DOK-{_belgeler.Count + 1:D4}", dosya.FileName, ozet, false);
            _belgeler.Add(new Belge(id, sonuc));
            return Results.Json(sonuc);
        }
    }

    private IResult MuayeneKaydet(MuayeneImportDto dto)
    {
        lock (_kilit)
        {
            var m = new Muayene(_muayeneler.Count + 1, DateTime.UtcNow, dto);
            _muayeneler.Add(m);
            return Results.Json(new MuayeneImportResult
            {
                MuayeneId = m.Id, MuayeneNo = $"MY-{m.Id:D5}", KriterSayisi = dto.Kriterler.Count,
                Sonuc = dto.Kriterler.Any(k => k.Sonuc.Equals("RET", StringComparison.OrdinalIgnoreCase)) ? "RET" : "KABUL",
            });
        }
    }

    private IResult Olcumler(string planKodu, int balonNo, int? enCok)
    {
        lock (_kilit)
        {
            var plan = _planlar.FirstOrDefault(p => p.Kod == planKodu.Trim());
            if (plan is null) return Hata(404, $"'{planKodu}' kodlu plan yok.");
            var sorular = plan.Dto.Sorular.Where(s => s.BalonNo == balonNo).ToList();
            if (sorular.Count == 0) return Hata(404, $"Planda {balonNo} numaralı balon yok.");
            if (sorular.Count > 1) return Hata(409, $"{balonNo} numaralı balon planda {sorular.Count} kalemde var.");
            var degerler = _muayeneler.Where(m => m.Dto.KontrolPlani == plan.Kod).OrderByDescending(m => m.Id)
                .SelectMany(m => m.Dto.Kriterler.Where(k => k.BalonNo == balonNo).SelectMany(k => k.Olcumler ?? [])
                    .Select(d => new KayisiOlcumDegeri(d, m.Zaman, m.Dto.Parti, null, null, m.Dto.Kaynak)))
                .ToList();
            var s = sorular[0];
            return Results.Json(new KayisiKalemOlcumleri(plan.Kod, plan.Dto.Revizyon, balonNo, s.Metin,
                (decimal?)s.Nominal, (decimal?)s.TolAlt, (decimal?)s.TolUst, s.Birim,
                degerler.Count, [.. degerler.Take(enCok ?? 500)]));
        }
    }

    private IResult SatirEkle(long id, List<KayisiFmeaTaslakSatiri> satirlar)
    {
        lock (_kilit)
        {
            var fmea = _fmealar.FirstOrDefault(f => f.Id == id);
            if (fmea is null) return Hata(404, "FMEA bulunamadı.");
            // Taslak satırlar puan (S/O/D) taşımaz: hepsi puansız eklenir.
            fmea.Satirlar.AddRange(satirlar);
            fmea.SatirSayisi += satirlar.Count;
            fmea.PuansizSatir += satirlar.Count;
            var uyarilar = satirlar.Select((s, i) => (s, i)).Where(x => string.IsNullOrWhiteSpace(x.s.HataModu))
                .Select(x => $"{x.i + 1}. satırda hata modu yok.").ToList();
            return Results.Json(new { eklenen = satirlar.Count, puansiz = satirlar.Count, uyarilar });
        }
    }

    private static IResult Hata(int durum, string mesaj) => Results.Json(new { hata = mesaj }, statusCode: durum);
}
