/*
 * HTTP test doubles and a temporary folder helper. SahteHandler sits inside an HttpClient, records
 * each request, then returns a reply computed from it. YerelSunucu serves real HTTP on loopback
 * for clients that build their own HttpClient. GeciciUrun gives a unique product slug whose
 * application-data folder is deleted on dispose. Both fakes add to their request list under a lock
 * on that list.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Security.Tests;

/// <summary>Kaydedilen bir istek: yöntem, tam adres, gövde ve başlıklar.</summary>
public sealed record Istek(string Yontem, string Adres, string Govde, Dictionary<string, string> Basliklar);

/// <summary>Sunucu yerine cevap veren sahte HttpMessageHandler; gelen istekleri kaydeder.</summary>
public sealed class SahteHandler(Func<Istek, HttpResponseMessage> cevap) : HttpMessageHandler
{
    public List<Istek> Istekler { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // The body is read before the reply is computed, so the reply function can inspect it.
        var govde = req.Content is null ? "" : await req.Content.ReadAsStringAsync(ct);
        // Request and content headers are merged, with multiple values joined by commas and keys
        // compared case-insensitively.
        var basliklar = req.Headers.Concat(req.Content?.Headers ?? Enumerable.Empty<KeyValuePair<string, IEnumerable<string>>>())
            .ToDictionary(h => h.Key, h => string.Join(",", h.Value), StringComparer.OrdinalIgnoreCase);
        // Records the full absolute URI; YerelSunucu records only path and query.
        var istek = new Istek(req.Method.Method, req.RequestUri!.AbsoluteUri, govde, basliklar);
        lock (Istekler) Istekler.Add(istek);
        return cevap(istek);
    }

    public static HttpResponseMessage Json(HttpStatusCode kod, string json) =>
        new(kod) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

/// <summary>127.0.0.1'de dinleyen küçük HTTP sunucusu; kendi HttpClient'ını kuran istemciler için.</summary>
public sealed class YerelSunucu : IDisposable
{
    private readonly HttpListener _dinleyici = new();
    private readonly Func<Istek, (int Kod, string Tip, byte[] Govde)> _cevap;

    public string Adres { get; }
    public List<Istek> Istekler { get; } = [];

    public YerelSunucu(Func<Istek, (int Kod, string Tip, byte[] Govde)> cevap)
    {
        _cevap = cevap;
        // Port 0 makes the OS pick a free port; the TCP listener is stopped so HttpListener can
        // bind that port.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        Adres = $"http://127.0.0.1:{port}";
        _dinleyici.Prefixes.Add(Adres + "/");
        _dinleyici.Start();
        // The accept loop runs in the background and is not awaited.
        _ = Task.Run(DonguAsync);
    }

    public static (int, string, byte[]) Metin(int kod, string govde, string tip = "application/json") =>
        (kod, tip, Encoding.UTF8.GetBytes(govde));

    private async Task DonguAsync()
    {
        // Serves one request at a time; GetContextAsync throwing after Close ends the loop.
        while (_dinleyici.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _dinleyici.GetContextAsync(); }
            catch { return; }
            using var okuyucu = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            var istek = new Istek(ctx.Request.HttpMethod, ctx.Request.Url!.PathAndQuery, await okuyucu.ReadToEndAsync(),
                ctx.Request.Headers.AllKeys.ToDictionary(k => k!, k => ctx.Request.Headers[k]!, StringComparer.OrdinalIgnoreCase));
            lock (Istekler) Istekler.Add(istek);
            var (kod, tip, govde) = _cevap(istek);
            ctx.Response.StatusCode = kod;
            ctx.Response.ContentType = tip;
            // Content length is set before writing the body, and Close then finishes the response.
            ctx.Response.ContentLength64 = govde.Length;
            await ctx.Response.OutputStream.WriteAsync(govde);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _dinleyici.Close();
}

/// <summary>Testin kendi ürün slug'ı; Uygulama Verisi altındaki klasörü sonunda silinir.</summary>
public sealed class GeciciUrun : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each instance gets its own folder.
    /// </summary>
    public string Slug { get; } = "test-" + Guid.NewGuid().ToString("N");

    public string Klasor => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalvaRix", Slug);

    public void Dispose()
    {
        // The delete is recursive and is skipped when the folder was never created.
        if (Directory.Exists(Klasor)) Directory.Delete(Klasor, true);
    }
}
