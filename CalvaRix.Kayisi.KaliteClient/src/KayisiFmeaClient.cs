/*
 * Calls a KAYISI HTTP API for design FMEAs. A GET reads FMEA summaries filtered by product code
 * and active revision, and a POST sends a batch of draft rows to one FMEA in a single request.
 * Both calls set their headers through BasliklarAsync just before sending and read the body as a
 * string before checking the status. On a non-success status they throw HttpRequestException with
 * a message built by Hata. The write path also parses the reply and rejects it unless the reported
 * row count matches the number sent.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace CalvaRix.Kayisi.KaliteClient;

/// <summary>KAYISI FMEA özeti — belge no, başlık, durum, satır sayıları, ürün ve revizyon.</summary>
public sealed class KayisiFmeaOzeti
{
    public long Id { get; set; }
    public string No { get; set; } = "";
    public string Baslik { get; set; } = "";
    public string Durum { get; set; } = "";
    public int SatirSayisi { get; set; }
    public int PuansizSatir { get; set; }
    public int? UrunId { get; set; }
    public long? RevizyonId { get; set; }
}

/// <summary>Taslak tasarım FMEA satırı — yalnız düz alanlar.
/// <see cref="Kaynak"/> her satırda ZORUNLU.</summary>
public sealed class KayisiFmeaTaslakSatiri
{
    public string? Fonksiyon { get; set; }
    public string? HataModu { get; set; }
    public string? Etki { get; set; }
    public string? Neden { get; set; }
    public string? OnleyiciKontrol { get; set; }
    public string? MevcutKontrol { get; set; }
    public string? OnerilenAksiyon { get; set; }
    /// <summary>Ağaç nesnesi adları.</summary>
    public string? UstOgeAdi { get; set; }
    public string? OdakOgeAdi { get; set; }
    public string? OgeFonksiyonu { get; set; }
    public string? OgeGereksinimi { get; set; }
    /// <summary>
    /// The default is empty, and TaslakYazAsync rejects blank values, so callers must set this on
    /// every row.
    /// </summary>
    public string Kaynak { get; set; } = "";
}

/// <summary>KAYISI FMEA yazımının özeti — kaç satır yazıldı, kaçı puansız ve
/// KAYISI'nın döndürdüğü uyarılar.</summary>
public sealed record KayisiFmeaYazimSonucu(int Eklenen, int Puansiz, IReadOnlyList<string> Uyarilar);

/// <summary>KAYISI FMEA istemcisi. Aktif revizyonlu tasarım FMEA'larını listeler ve
/// taslak FMEA satırlarını KAYISI'nın toplu-satır yoluna yazar.</summary>
public sealed class KayisiFmeaClient
{
    /// <summary>
    /// Shared instance used only when the constructor gets no HttpClient, so its 60-second timeout
    /// applies only in that case.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly Func<Task<string>> _tokenSaglayici;

    public KayisiFmeaClient(string baseUrl, Func<Task<string>> tokenSaglayici, HttpClient? httpClient = null)
    {
        _http = httpClient ?? Http;
        _baseUrl = (baseUrl ?? "").TrimEnd('/');
        // The provider is awaited on every request in BasliklarAsync, so each call gets whatever
        // token it returns at that moment.
        _tokenSaglayici = tokenSaglayici ?? throw new ArgumentNullException(nameof(tokenSaglayici));
    }

    /// <summary>Ürün koduna göre aktif revizyonlu tasarım FMEA'larını KAYISI'nın /fmea listesinden okur.</summary>
    public async Task<IReadOnlyList<KayisiFmeaOzeti>> AktifRevizyonTasarimFmeaAsync(
        string urunKodu, string? aktifKiraci = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(urunKodu))
        {
            throw new ArgumentException("Ürün kodu zorunlu.");
        }
        // The type filter is fixed and escaped to "Tasarim%20FMEA". The product code is trimmed
        // and escaped, so " AB 12 " is sent as "AB%2012".
        string sorgu = $"tur={Uri.EscapeDataString("Tasarim FMEA")}&urunKodu={Uri.EscapeDataString(urunKodu.Trim())}&aktifRevizyon=true";
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{_baseUrl}/api/v1/fmea?{sorgu}");
        await BasliklarAsync(req, aktifKiraci);
        using var r = await _http.SendAsync(req, ct);
        // The body is read before the status check so that error text from the server can feed the
        // exception message.
        string govde = await r.Content.ReadAsStringAsync(ct);
        if (!r.IsSuccessStatusCode)
        {
            throw new HttpRequestException(Hata((int)r.StatusCode, govde));
        }
        // A JSON body of null deserializes to null, which is turned into an exception rather than
        // returned.
        return JsonSerializer.Deserialize<List<KayisiFmeaOzeti>>(govde, KayisiExportClient.JsonOpts)
               ?? throw new InvalidOperationException("KAYISI FMEA listesi okunamadı.");
    }

    /// <summary>Taslak tasarım FMEA satırlarını KAYISI'nın toplu-satır yolu üzerinden yazar.
    /// KAYISI'nın bildirdiği eklenen satır sayısı gönderilenle tutmazsa hata verir;
    /// puansız satır sayısı ve uyarılar <see cref="KayisiFmeaYazimSonucu"/> içinde döner.</summary>
    public async Task<KayisiFmeaYazimSonucu> TaslakYazAsync(
        long fmeaId, IReadOnlyList<KayisiFmeaTaslakSatiri> satirlar, string? aktifKiraci = null,
        CancellationToken ct = default)
    {
        if (fmeaId <= 0)
        {
            throw new ArgumentException("FMEA kimliği zorunlu.");
        }
        // An empty batch is rejected before any token is fetched or request is sent.
        if (satirlar.Count == 0)
        {
            throw new ArgumentException("Yazılacak satır yok.");
        }
        // Every row is checked first, so a single blank source rejects the whole batch and nothing
        // is posted.
        if (satirlar.Any(s => string.IsNullOrWhiteSpace(s.Kaynak)))
        {
            throw new ArgumentException("Her satırın kaynağı zorunlu.");
        }
        using var req = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/v1/fmea/{fmeaId}/satirlar/toplu")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(satirlar, KayisiExportClient.JsonOpts),
                Encoding.UTF8, "application/json"),
        };
        await BasliklarAsync(req, aktifKiraci);
        using var r = await _http.SendAsync(req, ct);
        string govde = await r.Content.ReadAsStringAsync(ct);
        if (!r.IsSuccessStatusCode)
        {
            throw new HttpRequestException(Hata((int)r.StatusCode, govde));
        }
        using var j = JsonDocument.Parse(govde);
        var k = j.RootElement;
        // A missing or non-integer "eklenen" becomes -1. The list has at least one row, so that
        // always fails the count check below.
        int eklenen = k.TryGetProperty("eklenen", out var e) && e.TryGetInt32(out int ei) ? ei : -1;
        // Unlike "eklenen", a missing "puansiz" is not checked and reaches the result as -1.
        int puansiz = k.TryGetProperty("puansiz", out var p) && p.TryGetInt32(out int pi) ? pi : -1;
        // Non-string items in "uyarilar" are dropped silently. A missing or non-array field yields
        // an empty list.
        var uyarilar = k.TryGetProperty("uyarilar", out var u) && u.ValueKind == JsonValueKind.Array
            ? u.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
            : new List<string>();
        // For example, if 5 rows are sent and the reply says 4, this throws instead of returning
        // the result.
        if (eklenen != satirlar.Count)
        {
            throw new InvalidOperationException(
                $"KAYISI {satirlar.Count} satırdan {eklenen} satır yazdığını bildirdi — kayıt doğrulanamadı, FMEA'yı kontrol edin.");
        }
        return new KayisiFmeaYazimSonucu(eklenen, puansiz, uyarilar);
    }

    private async Task BasliklarAsync(HttpRequestMessage req, string? aktifKiraci)
    {
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _tokenSaglayici());
        if (!string.IsNullOrWhiteSpace(aktifKiraci))
        {
            // The tenant header is added only when a non-blank value is given, and it is trimmed
            // first.
            req.Headers.TryAddWithoutValidation("X-Active-Tenant", aktifKiraci.Trim());
        }
    }

    /// <summary>
    /// A non-blank message from KayisiExportClient.CakismayiCoz wins. Otherwise known statuses map
    /// to fixed text, and any other status, such as 500, gives "KAYISI 500 döndü.".
    /// </summary>
    public static string Hata(int durum, string govde)
    {
        string mesaj = KayisiExportClient.CakismayiCoz(govde).Hata;
        if (!string.IsNullOrWhiteSpace(mesaj)) return mesaj;
        return durum switch
        {
            401 => "KAYISI oturumu doğrulamadı — yeniden giriş yapın.",
            403 => "KAYISI'da tasarım FMEA'sı yazma yetkiniz yok (kalite rolü ya da “Tasarım FMEA yazma” yetkisi gerekir).",
            404 => "KAYISI'da kayıt bulunamadı.",
            _ => $"KAYISI {durum} döndü.",
        };
    }
}
