using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace CalvaRix.LicenseClient;

/// <summary>
/// Katılımcının makinesinden benzersiz, deterministik bir HWID üretir.
/// MAC + MachineName + OS bilgisi'nin SHA256'sı. Salt verilirse extra güvenlik.
/// </summary>
public static class MachineIdProvider
{
    /// <summary>
    /// Kimlik üret. Salt boş ise hash'e eklenmez.
    /// </summary>
    public static string Get(string? saltOverride = null)
    {
        var parcalar = new List<string>
        {
            Environment.MachineName,
            GetPrimaryMacAddress() ?? "no-mac",
            Environment.OSVersion.Platform.ToString()
        };

        // A null, empty or whitespace-only salt is skipped, so all three give the same ID.
        if (!string.IsNullOrWhiteSpace(saltOverride))
            parcalar.Add(saltOverride);

        // For example "PC1|001A2B3C4D5E|Win32NT", with the salt appended as a fourth part.
        var raw = string.Join("|", parcalar);
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));

        // Hex string 32 karakter (16 byte'lık prefix)
        return Convert.ToHexString(hash)[..32].ToLowerInvariant();
    }

    /// <summary>
    /// Tüm olası kimlik adayları. AYNI makinede farklı ağ stack'i
    /// (VPN/sanal adaptör sırası) bile olsa hep bu listeden biri seçilir. Sunucu tüm
    /// adayları kabul ederse anahtar slot'u tükettikten sonra başka PC'ye atlanmaz —
    /// eski "her farklı MAC = yeni etkinleştirme" göçü kapanır. Sadece fallback; nihai
    /// kimlik geriye uyum için birincil (primary) MAC'tan türetilir.
    /// </summary>
    public static IReadOnlyList<string> GetAdaylar(string? saltOverride = null)
    {
        IEnumerable<string> macler;
        // ToList runs the enumeration inside the try, so adapter enumeration errors fall back to
        // an empty list instead of escaping later.
        try { macler = TumUygunMacler().ToList(); }
        catch { macler = Array.Empty<string>(); }

        return AdaylariKur(GetPrimaryMacAddress(), macler, saltOverride);
    }

    /// <summary>Sunucuya bildirilen kimlik, bu makineden türetilen adaylardan biri mi?</summary>
    public static bool Eslesir(string? kimlik, string? saltOverride = null)
        => !string.IsNullOrWhiteSpace(kimlik)
           && GetAdaylar(saltOverride).Contains(kimlik, StringComparer.OrdinalIgnoreCase);

    public static string GetMachineFriendlyName() => Environment.MachineName;

    public static string GetOsInfo()
    {
        return $"{Environment.OSVersion.Platform} {Environment.OSVersion.Version} ({(Environment.Is64BitOperatingSystem ? "x64" : "x86")})";
    }

    /// <summary>Aday listesini kuran saf çekirdek (test edilebilir, I/O yok).</summary>
    internal static IReadOnlyList<string> AdaylariKur(string? birincilMac, IEnumerable<string> tumMacler, string? saltOverride)
    {
        var adaylar = new List<string>();

        void Ekle(string? mac)
        {
            // A null MAC becomes "no-mac", as in Get, so a machine with no usable adapter still
            // gets one stable candidate.
            var kimlik = Uret(mac ?? "no-mac", saltOverride);
            // The primary MAC normally appears again in the full list, and this check keeps that
            // from making a duplicate candidate.
            if (!adaylar.Contains(kimlik, StringComparer.OrdinalIgnoreCase))
                adaylar.Add(kimlik);
        }

        // Added first so that candidate [0] is always the ID that Get returns.
        Ekle(birincilMac);                       // birincil her zaman ilk aday
        foreach (var mac in tumMacler)
            Ekle(mac);

        return adaylar;
    }

    private static string Uret(string mac, string? saltOverride)
    {
        // Must build the same parts in the same order and format as Get, so that the first
        // candidate equals Get() for the same salt.
        var parcalar = new List<string> { Environment.MachineName, mac, Environment.OSVersion.Platform.ToString() };
        if (!string.IsNullOrWhiteSpace(saltOverride))
            parcalar.Add(saltOverride);

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parcalar)));
        // 32 hex characters keep the first 16 of the 32 digest bytes.
        return Convert.ToHexString(hash)[..32].ToLowerInvariant();
    }

    /// <summary>Loopback, tünel, sanal ve VPN olmayan tüm adaptörlerin MAC'lerini sıralı toplar (kapalı olanlar dahil).</summary>
    private static IEnumerable<string> TumUygunMacler()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
            .Where(n => !n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
            .Where(n => !n.Description.Contains("VPN", StringComparison.OrdinalIgnoreCase))
            .Select(n => n.GetPhysicalAddress().ToString())
            .Where(s => !string.IsNullOrWhiteSpace(s) && s != "000000000000")
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// İlk Up + non-loopback + non-virtual MAC adresini döner. Hiçbiri yoksa null.
    /// Virtual interface'leri (Hyper-V, VMware, WSL) ayıklar — production HWID'si hostun kendi MAC'i olmalı.
    /// </summary>
    private static string? GetPrimaryMacAddress()
    {
        try
        {
            // Only adapters that are Up count here, so the primary ID can change when that adapter
            // goes down. The candidate list covers that case.
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .Where(n => !n.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase))
                .Where(n => !n.Description.Contains("VPN", StringComparison.OrdinalIgnoreCase))
                .Select(n => n.GetPhysicalAddress().ToString())
                .Where(s => !string.IsNullOrWhiteSpace(s) && s != "000000000000")
                .OrderBy(s => s) // deterministik
                .FirstOrDefault();

            return nic;
        }
        catch
        {
            return null;
        }
    }
}
