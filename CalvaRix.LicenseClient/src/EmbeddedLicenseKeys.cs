/*
 * Turns the embedded PEM public keys into ECDsa verifiers keyed by key id. LicenseGate hands that
 * map to LicenseToken.Verify whenever it checks a signed offline license.
 */
using System.Security.Cryptography;

namespace CalvaRix.LicenseClient;

public static class EmbeddedLicenseKeys
{
    public const string CurrentKid = "calvarix-lic-2026";

    // Public keys only (PEM). Never embed the private scalar in the exe.
    private static readonly IReadOnlyDictionary<string, string> Pems =
        new Dictionary<string, string>
        {
            ["calvarix-lic-2026"] = """
                -----BEGIN PUBLIC KEY-----
                MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE5vGQrC6EzsH8Snb2z/f9hCJvRRdC
                hV7WwQydsNXwTLCkUmHwEJ9MhC0yBCWY9f7vhI3EzW0A0iwews1t7oMdvg==
                -----END PUBLIC KEY-----
                """,
        };

    /// <summary>
    /// Builds new ECDsa objects on every call, one per Pems entry, so each caller gets instances no
    /// other call shares.
    /// </summary>
    public static Dictionary<string, ECDsa> Resolve()
    {
        var map = new Dictionary<string, ECDsa>();
        foreach (var (kid, pem) in Pems)
        {
            var ec = ECDsa.Create();
            ec.ImportFromPem(pem.AsSpan());
            map[kid] = ec;
        }
        return map;
    }
}
