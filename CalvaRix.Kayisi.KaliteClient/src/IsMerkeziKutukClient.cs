/*
 * Fetches the shared work-centre list from the gateway and turns it into a result that is full,
 * empty or failed. ListeleAsync gets a fresh bearer token, sends the GET and maps non-success
 * statuses through DurumMesaji. Otherwise it passes the body and media type to Coz, which parses,
 * filters, deduplicates and sorts the records. Apart from caller cancellation, every failure path
 * becomes an IsMerkeziSonucu with a message, so callers can branch on Durum instead of catching
 * exceptions.
 */
namespace CalvaRix.Kayisi.KaliteClient;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Ortak İŞ MERKEZİ kütüğü — sunucudaki
/// (<c>/api/nexus/procost/workstations</c>) bölümlerin listesi.
/// <c>GET …/workstations</c> çağrılır, kodsuz kayıtlar çıkarılır, aynı kodlu kayıtlar
/// büyük/küçük harf gözetmeden tekilleştirilir.
/// </summary>
public sealed class IsMerkeziKutukClient
{
    /// <summary>Kütüğün gateway üzerindeki ucu.</summary>
    public const string Yol = "/api/nexus/procost/workstations";

    private readonly string _gatewayBaseUrl;
    private readonly Func<Task<string>> _tokenSaglayici;
    /// <summary>
    /// One static client is shared by every instance; its 20-second timeout does not cancel ct, so
    /// a timeout ends up in the general catch as a failure result.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public IsMerkeziKutukClient(string gatewayBaseUrl, Func<Task<string>> tokenSaglayici)
    {
        // Trimming the trailing slash keeps exactly one slash before Yol. A null address becomes
        // empty, which ListeleAsync reports as a failure rather than the constructor throwing.
        _gatewayBaseUrl = (gatewayBaseUrl ?? "").TrimEnd('/');
        _tokenSaglayici = tokenSaglayici ?? throw new ArgumentNullException(nameof(tokenSaglayici));
    }

    public async Task<IsMerkeziSonucu> ListeleAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_gatewayBaseUrl))
            return IsMerkeziSonucu.Basarisiz("Sunucu adresi ayarlanmamış.");
        try
        {
            // The token provider is awaited on every call, so each request carries whatever token
            // it currently returns.
            var token = await _tokenSaglayici();
            using var req = new HttpRequestMessage(HttpMethod.Get, _gatewayBaseUrl + Yol);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var resp = await Http.SendAsync(req, ct);
            var govde = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                return IsMerkeziSonucu.Basarisiz(DurumMesaji(resp.StatusCode));
            // The media type goes along so Coz can reject an HTML page even when the status was
            // successful.
            return Coz(govde, resp.Content.Headers.ContentType?.MediaType);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Timeouts, network errors and token-provider exceptions all end here as a failure
            // message.
            return IsMerkeziSonucu.Basarisiz("İş merkezi kütüğüne ulaşılamadı: " + ex.Message);
        }
    }

    /// <summary>JSON dizisini çözer; boş/kodsuz kayıt > <c>Bos</c>, HTML > hata.</summary>
    public static IsMerkeziSonucu Coz(string govde, string icerikTipi)
    {
        // An HTML content type is treated as a wrong address, before the body is examined.
        if (icerikTipi != null && icerikTipi.Contains("html", StringComparison.OrdinalIgnoreCase))
            return IsMerkeziSonucu.Basarisiz("Sunucu JSON yerine web sayfası döndürdü — adres yanlış olabilir.");
        var t = (govde ?? "").TrimStart();
        // A body starting with '<' is also caught when the content type is missing or misleading.
        if (t.StartsWith("<", StringComparison.Ordinal))
            return IsMerkeziSonucu.Basarisiz("Sunucu JSON yerine web sayfası döndürdü — adres yanlış olabilir.");
        if (t.Length == 0)
            return IsMerkeziSonucu.Bos();
        try
        {
            using var doc = JsonDocument.Parse(t);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return IsMerkeziSonucu.Basarisiz("Beklenmeyen yanıt biçimi.");
            var liste = new List<IsMerkezi>();
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                var kod = Metin(e, "kod");
                // Records without a string "kod" are skipped, so an array containing only such
                // records yields Bos rather than a failure.
                if (string.IsNullOrWhiteSpace(kod)) continue;
                liste.Add(new IsMerkezi(kod.Trim(), Metin(e, "ad")?.Trim() ?? ""));
            }
            // Codes "b", "B", "a" give two groups. The first "b" survives because grouping keeps
            // input order, and the result sorts as "a", "b".
            return liste.Count == 0 ? IsMerkeziSonucu.Bos()
                : IsMerkeziSonucu.Doldu(liste
                    .GroupBy(x => x.Kod, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
                    .OrderBy(x => x.Kod, StringComparer.CurrentCulture).ToList());
        }
        catch (JsonException)
        {
            return IsMerkeziSonucu.Basarisiz("Sunucu yanıtı çözümlenemedi.");
        }
    }

    /// <summary>
    /// Returns null for non-object elements, missing properties and non-string values such as
    /// numbers.
    /// </summary>
    private static string Metin(JsonElement e, string ad)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    public static string DurumMesaji(HttpStatusCode kod) => kod switch
    {
        HttpStatusCode.Unauthorized    => "Oturum geçersiz — yeniden giriş yapın.",
        HttpStatusCode.Forbidden       => "İş merkezi kütüğünü görme yetkiniz yok.",
        HttpStatusCode.NotFound        => "İş merkezi ucu bulunamadı — sunucu adresini kontrol edin.",
        HttpStatusCode.InternalServerError => "Sunucu hatası (500). Kiracı bilgisi çözülemiyor olabilir — yöneticinize bildirin.",
        _ => $"İş merkezi kütüğüne ulaşılamadı ({(int)kod}).",
    };
}

/// <summary>Tek bir iş merkezi (bölüm).</summary>
public sealed record IsMerkezi(string Kod, string Ad)
{
    /// <summary>Açılan listede gösterilen etiket: "Kod — Ad" (ad yoksa yalnız kod).</summary>
    public string Etiket => string.IsNullOrWhiteSpace(Ad) || Ad == Kod ? Kod : $"{Kod} — {Ad}";
}

/// <summary>
/// Durum separates an empty list from an unreachable server. The factories never leave Kayitlar
/// null, and Hata is set only on failure.
/// </summary>
public sealed record IsMerkeziSonucu(KutukDurumu Durum, IReadOnlyList<IsMerkezi> Kayitlar, string Hata)
{
    public static IsMerkeziSonucu Doldu(IReadOnlyList<IsMerkezi> k) => new(KutukDurumu.Dolu, k, null);
    public static IsMerkeziSonucu Bos() => new(KutukDurumu.Bos, [], null);
    public static IsMerkeziSonucu Basarisiz(string mesaj) => new(KutukDurumu.Erisilemedi, [], mesaj);
}
