// Lisans sunucusunun (/api/licensing/...) yerine geçen sahte sunucu. Her isteği REDDEDER:
// anahtar tanımaz, aktivasyon yapmaz, imzalı lisans (.lic) vermez, oturum açmaz.
using CalvaRix.LicenseClient.Models;

namespace CalvaRix.Stubs;

public static class LisansSunucusu
{
    private const string Red = "Bu yerel sunucu lisans sunucusunun yerine geçer ve hiçbir anahtarı kabul etmez.";

    public static void Esle(WebApplication app)
    {
        var g = app.MapGroup("/api/licensing");
        g.MapPost("/verify", (VerifyRequest r) =>
            new VerifyResponse(false, "InvalidKey", null, null, null, null, $"'{r.LicenseKey}' tanınmadı. {Red}", null));
        g.MapPost("/activate", (ActivateRequest r) =>
            new ActivateResponse(false, null, null, 0, 0, $"'{r.LicenseKey}' etkinleştirilemedi. {Red}"));
        g.MapPost("/deactivate", (DeactivateRequest r) => new DeactivateResponse(false, Red));
        g.MapPost("/token", (TokenRequest r) => Results.NotFound());
        g.MapPost("/session/acquire", (SessionAcquireRequest r) =>
            new SessionAcquireResponse(false, null, null, null, "InvalidKey", Red));
        g.MapPost("/session/heartbeat", (SessionHeartbeatRequest r) => new SessionHeartbeatResponse(false));
        g.MapPost("/session/release", (SessionReleaseRequest r) => Results.NoContent());
    }
}
