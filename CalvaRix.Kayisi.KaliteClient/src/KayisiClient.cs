/*
 * Two HTTP clients post JSON to a KAYISI server and check its replies: KayisiExportClient imports
 * control plans, uploads a PDF or XLSX to a plan's documents and reads measured values for one
 * balloon, while KayisiMuayeneClient imports inspection records. Each call awaits the token
 * delegate and sends its result as a Bearer header, through an injected HttpClient or a shared
 * static one. Both imports pick an /operation endpoint from the DTO, turn failure codes into
 * exceptions with the body cut to 400 characters, and reject a 2xx reply whose ids or criterion
 * count don't match what was sent.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalvaRix.Kayisi.KaliteClient;

/// <summary>AKILLI.TEKNİK KONTROL planını KAYISI Kontrol Planları'na aktarır: <c>POST /api/v1/kontrol-planlari/import</c>.
/// Kullanıcının girişli KAYISI oturum belirtiçini ister; “Bearer” önekini kendisi ekler.</summary>
public class KayisiExportClient
{
    /// <summary>
    /// Used by every instance built without an injected client; the 60-second timeout applies only
    /// to this shared client.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Internal so KayisiMuayeneClient serializes with the same settings: PlanId is written as
    /// planId, and replies are read in either casing.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly Func<Task<string>> _tokenSaglayici;

    public KayisiExportClient(string baseUrl, Func<Task<string>> tokenSaglayici)
        : this(baseUrl, tokenSaglayici, httpClient: null)
    {
    }

    /// <summary>Testlerde sahte HttpMessageHandler ile <see cref="HttpClient"/> eşleştirmek için.</summary>
    public KayisiExportClient(string baseUrl, Func<Task<string>> tokenSaglayici, HttpClient? httpClient)
    {
        _http = httpClient ?? Http;
        // Trailing slashes are stripped so the absolute paths appended later don't form a double
        // slash; a null base becomes empty.
        _baseUrl = (baseUrl ?? "").TrimEnd('/');
        // A null delegate fails at construction rather than on the first request.
        _tokenSaglayici = tokenSaglayici ?? throw new ArgumentNullException(nameof(tokenSaglayici));
    }

    /// <summary>Kontrol planını aktarır. Çakışmada <see cref="KayisiCakismaException"/>; diğer hatalarda ilgili istisna.</summary>
    public async Task<KayisiImportResult> ImportAsync(KayisiPlanImportDto dto, CancellationToken cancellationToken = default)
    {
        // The token is requested on every call, so the delegate can return a refreshed value; if
        // it throws, nothing is sent.
        var token = await _tokenSaglayici();
        // A non-blank OperasyonKodu selects the operation endpoint; null, empty or whitespace
        // keeps the plain import path.
        var operation = !string.IsNullOrWhiteSpace(dto.OperasyonKodu);
        if (operation)
        {
            // Runs before the request is built, so an exception from it ends the import with
            // nothing posted.
            PlanKodu.Operasyon(dto.CizimNo, dto.Revizyon, dto.OperasyonKodu!);
        }
        var url = _baseUrl + (operation ? "/api/v1/kontrol-planlari/import/operation" : "/api/v1/kontrol-planlari/import");
        using var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(dto, JsonOpts), Encoding.UTF8, "application/json")
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await _http.SendAsync(req, cancellationToken);
        // The body is read before the status is checked because the 409 and error branches both
        // need its text.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        // A 404 here is reported as a missing server feature, and nothing is sent to the plain
        // import path instead.
        if (operation && response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            throw new HttpRequestException(
                "KAYISI sunucusunda operasyon aktarım sürümü kurulu değil (import/operation). Eski aktarım yoluna geçilmedi.");
        }
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            var (planId, kod, hata) = CakismayiCoz(body);
            // A 409 without a positive planId and a non-blank kod can't identify the existing
            // plan, so it surfaces as InvalidOperationException instead of KayisiCakismaException.
            if (planId <= 0 || string.IsNullOrWhiteSpace(kod))
            {
                throw new InvalidOperationException("KAYISI çakışma bildirdi ancak mevcut planın kimliği okunamadı. Aktarım doğrulanamadı.");
            }
            // The server's hata text wins; otherwise kod "A-1" gives "'A-1' kodlu plan zaten
            // var.".
            throw new KayisiCakismaException(hata ?? $"'{kod}' kodlu plan zaten var.", planId, kod);
        }

        if (!response.IsSuccessStatusCode)
        {
            // A 1000-character body becomes its first 400 characters plus "..."; 400 or fewer are
            // kept whole.
            var ozet = body.Length <= 400 ? body : body[..400] + "...";
            throw new HttpRequestException($"KAYISI import hatası: {(int)response.StatusCode} {response.ReasonPhrase}. {ozet}");
        }

        var sonuc = JsonSerializer.Deserialize<KayisiImportResult>(body, JsonOpts);
        // A 2xx reply must still carry a positive PlanId, a non-blank Kod and a KriterSayisi equal
        // to the Sorular sent; 12 sent and 11 counted throws, and so does an empty Sorular.
        if (sonuc is null || sonuc.PlanId <= 0 || string.IsNullOrWhiteSpace(sonuc.Kod)
            || sonuc.KriterSayisi <= 0 || sonuc.KriterSayisi != dto.Sorular.Count)
        {
            throw new InvalidOperationException(
                "KAYISI kayıt kimliği, kodu veya kriter sayısını doğrulamadı. Başarılı aktarım sayılmadı; yeniden göndermeden sunucudaki kontrol planını kontrol edin.");
        }

        return sonuc;
    }

    public async Task<KayisiArsivSonuc> ArchiveAsync(long planId, string planCode, string path,
        CancellationToken ct = default)
    {
        if (planId <= 0 || string.IsNullOrWhiteSpace(planCode)) throw new ArgumentException("Kontrol planı kimliği ve kodu zorunlu.");
        var uzanti = Path.GetExtension(path).ToLowerInvariant();
        // The extension is lowered first, so ".PDF" passes.
        if (uzanti is not (".pdf" or ".xlsx")) throw new ArgumentException("Yalnız PDF ve XLSX arşivlenebilir.");
        using var file = File.OpenRead(path);
        // The limit is 50 × 1024 × 1024 = 52,428,800 bytes; the using on the stream closes it when
        // this check throws.
        if (file.Length == 0 || file.Length > 50L * 1024 * 1024) throw new ArgumentException("Dosya boş veya 50 MB'tan büyük.");
        using var form = new MultipartFormDataContent();
        using var fileContent = new StreamContent(file);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(uzanti == ".pdf" ? "application/pdf"
            : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
        form.Add(fileContent, "dosya", Path.GetFileName(path));
        form.Add(new StringContent(planCode), "planKodu");
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/api/v1/kontrol-planlari/{planId}/dokumanlar") { Content = form };
        // The token is requested only after the file passes its checks, so a rejected file
        // triggers no token call.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await _tokenSaglayici());
        using var response = await _http.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        // The body is cut to 400 characters with no "..." added.
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"QDMS arşiv aktarımı başarısız: {(int)response.StatusCode}. {body[..Math.Min(body.Length, 400)]}");
        // A body that is the JSON literal null deserializes to null and becomes
        // InvalidOperationException.
        return JsonSerializer.Deserialize<KayisiArsivSonuc>(body, JsonOpts) ?? throw new InvalidOperationException("QDMS yanıtı okunamadı.");
    }

    /// <summary>KAYISI'deki kontrol planının bir balonundaki ÖLÇÜLEN DEĞERLERİ okur.</summary>
    public async Task<KayisiKalemOlcumleri> KalemOlcumleriAsync(string planKodu, int balonNo,
        string? aktifKiraci = null, int enCok = 500, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(planKodu) || balonNo <= 0)
            throw new ArgumentException("Plan kodu ve balon no zorunlu.");
        var token = await _tokenSaglayici();
        using var req = new HttpRequestMessage(HttpMethod.Get,
            $"{_baseUrl}/api/v1/kontrol-planlari/olcumler?planKodu={Uri.EscapeDataString(planKodu.Trim())}&balonNo={balonNo}&enCok={enCok}");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The tenant header is added only for a non-blank value, trimmed and without header
        // validation.
        if (!string.IsNullOrWhiteSpace(aktifKiraci)) req.Headers.TryAddWithoutValidation("X-Active-Tenant", aktifKiraci.Trim());
        using var response = await _http.SendAsync(req, ct);
        var body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(OlcumHatasi((int)response.StatusCode, body));
        return JsonSerializer.Deserialize<KayisiKalemOlcumleri>(body, JsonOpts)
               ?? throw new InvalidOperationException("KAYISI ölçüm yanıtı okunamadı.");
    }

    /// <summary>KAYISI yanıtını arayana anlaşılır biçime çevirir.</summary>
    public static string OlcumHatasi(int durum, string? govde)
    {
        // Only the hata field is used; a blank, non-object or unparseable body yields null and the
        // status decides.
        var mesaj = CakismayiCoz(govde).Hata;
        if (!string.IsNullOrWhiteSpace(mesaj)) return mesaj;
        // A 500 with a plain-text body gives "KAYISI 500 döndü.".
        return durum switch
        {
            401 => "KAYISI oturumu doğrulamadı — “Firma / Bağlantı” ile yeniden giriş yapın.",
            403 => "KAYISI kontrol planlarını görme yetkiniz yok.",
            404 => "KAYISI'de plan ya da balon bulunamadı.",
            409 => "Planda bu balon numarası birden çok kalemde var — hangisi olduğu belirsiz.",
            _ => $"KAYISI {durum} döndü."
        };
    }

    /// <summary>KAYISI'nin 409 yanıtını çözer: hangi mevcut planın çakıştığı (id + kod) ve okunabilir ileti.
    /// Okunamayan gövde için: planId 0, kod boş, ileti yok.</summary>
    public static (long PlanId, string Kod, string? Hata) CakismayiCoz(string? govde)
    {
        // Empty, whitespace, non-JSON or non-object bodies yield (0, "", null) rather than throwing,
        // so callers can test planId <= 0.
        if (string.IsNullOrWhiteSpace(govde)) return (0, "", null);
        try
        {
            using var doc = JsonDocument.Parse(govde);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return (0, "", null);
            // planId counts only as a JSON number that fits in a long; a fractional or
            // out-of-range value reads as 0.
            var id = root.TryGetProperty("planId", out var pid) && pid.TryGetInt64(out var lng) ? lng : 0L;
            // kod and hata are taken only when they are JSON strings; otherwise they give "" and
            // null.
            var kod = root.TryGetProperty("kod", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() ?? "" : "";
            var hata = root.TryGetProperty("hata", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString() : null;
            return (id, kod, hata);
        }
        catch (JsonException) { return (0, "", null); }
    }
}

/// <summary>Muayene kayıtlarını KAYISI'ye aktarır.</summary>
public class KayisiMuayeneClient
{
    /// <summary>
    /// A separate shared instance from the export client's, with its own 60-second timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    private readonly HttpClient _http;
    private readonly string _baseUrl;
    private readonly Func<Task<string>> _tokenSaglayici;

    public KayisiMuayeneClient(string baseUrl, Func<Task<string>> tokenSaglayici)
        : this(baseUrl, tokenSaglayici, httpClient: null)
    {
    }

    public KayisiMuayeneClient(string baseUrl, Func<Task<string>> tokenSaglayici, HttpClient? httpClient)
    {
        _http = httpClient ?? Http;
        _baseUrl = (baseUrl ?? "").TrimEnd('/');
        _tokenSaglayici = tokenSaglayici ?? throw new ArgumentNullException(nameof(tokenSaglayici));
    }

    public async Task<MuayeneImportResult> ImportAsync(MuayeneImportDto dto, CancellationToken cancellationToken = default)
    {
        var token = await _tokenSaglayici();
        // An ordinal, case-sensitive prefix on KontrolPlani selects the operation endpoint; a null
        // KontrolPlani keeps the plain import.
        var operation = dto.KontrolPlani?.StartsWith("KP-JALNOVO-OP-", StringComparison.Ordinal) ?? false;
        using var req = new HttpRequestMessage(HttpMethod.Post,
            _baseUrl + (operation ? "/api/v1/muayeneler/import/operation" : "/api/v1/muayeneler/import"))
        {
            Content = new StringContent(JsonSerializer.Serialize(dto, KayisiExportClient.JsonOpts), Encoding.UTF8, "application/json")
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        using var response = await _http.SendAsync(req, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        // Without a 409 or 404 branch here, each failure code becomes HttpRequestException with
        // the body cut as in the plan import.
        if (!response.IsSuccessStatusCode)
        {
            var ozet = body.Length <= 400 ? body : body[..400] + "...";
            throw new HttpRequestException($"KAYISI muayene aktarım hatası: {(int)response.StatusCode} {response.ReasonPhrase}. {ozet}");
        }

        var sonuc = JsonSerializer.Deserialize<MuayeneImportResult>(body, KayisiExportClient.JsonOpts);
        // Beyond a positive id and a non-blank number, the reply needs a non-blank Sonuc and a
        // KriterSayisi equal to the Kriterler sent.
        if (sonuc is null
            || sonuc.MuayeneId <= 0
            || string.IsNullOrWhiteSpace(sonuc.MuayeneNo)
            || string.IsNullOrWhiteSpace(sonuc.Sonuc)
            || sonuc.KriterSayisi <= 0
            || sonuc.KriterSayisi != dto.Kriterler.Count)
        {
            throw new InvalidOperationException(
                "KAYISI muayene kimliği, numarası veya kriter sayısını doğrulamadı. Başarılı aktarım sayılmadı; yeniden göndermeden muayene kaydını kontrol edin.");
        }
        return sonuc;
    }
}
