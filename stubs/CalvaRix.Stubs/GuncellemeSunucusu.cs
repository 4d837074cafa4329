// Güncelleme sunucusunun (manifest ve kurulum dosyası) ve çökme/geri bildirim ucunun (/api/geri-bildirim)
// yerine geçen sahte sunucu. Manifest veri/guncelleme.json'dan kurulur; indirme adresi ve SHA-256,
// bu sunucunun da verdiği veri/CalvaRixSetup.msi dosyasından hesaplanır.
using System.Text.Json;
using CalvaRix.DesktopSecurity;

namespace CalvaRix.Stubs;

public sealed class GuncellemeSunucusu(string veri)
{
    private const string Kurulum = "CalvaRixSetup.msi";

    public void Esle(WebApplication app)
    {
        app.MapGet("/guncelleme/manifest.json", (HttpRequest r) =>
        {
            var m = JsonSerializer.Deserialize<UpdateManifest>(
                File.ReadAllText(Path.Combine(veri, "guncelleme.json")), JsonSerializerOptions.Web)!;
            m.DownloadUrl = $"{r.Scheme}://{r.Host}/guncelleme/{Kurulum}";
            m.Sha256 = DesktopUpdateService.ComputeSha256(Path.Combine(veri, Kurulum));
            return Results.Json(m);
        });
        app.MapGet("/guncelleme/" + Kurulum, () => Results.File(Path.Combine(veri, Kurulum), "application/octet-stream"));
        app.MapPost("/api/geri-bildirim", (JsonElement govde) =>
        {
            string? Alan(string ad) => govde.ValueKind == JsonValueKind.Object && govde.TryGetProperty(ad, out var v)
                                       && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            if (string.IsNullOrWhiteSpace(Alan("productSlug")) || string.IsNullOrWhiteSpace(Alan("baslik")))
                return Results.BadRequest(new { hata = "productSlug ve baslik zorunlu." });
            Console.WriteLine($"geri bildirim [{Alan("kanal")}] {Alan("baslik")}");
            return Results.Ok(new { alindi = true });
        });
    }
}
