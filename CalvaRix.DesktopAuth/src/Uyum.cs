using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaRix.DesktopAuth;

/// <summary>
/// Platform API'leri için ince sarmalayıcılar.
/// </summary>
internal static class Uyum
{
    /// <summary>Yanıt gövdesini metin olarak okur.</summary>
    public static Task<string> GovdeOkuAsync(HttpResponseMessage yanit, CancellationToken ct) =>
        yanit.Content.ReadAsStringAsync(ct);

    /// <summary>Tamponu kriptografik rastgele baytlarla doldurur.</summary>
    public static void RastgeleDoldur(byte[] tampon) =>
        RandomNumberGenerator.Fill(tampon);

    /// <summary>SHA-256 özeti.</summary>
    public static byte[] Sha256(byte[] veri) => System.Security.Cryptography.SHA256.HashData(veri);
}
