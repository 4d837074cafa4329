/*
 * Reads tenant and user identity from a JWT access token by base64url-decoding its payload
 * segment, with no signature check. Coz gets the payload from Iddialar and gathers numeric tenant
 * ids from the membership claim and tenant_id into a sorted, duplicate-free set. It then picks a
 * display name from the first non-blank string claim in a fixed order. It returns null for a blank
 * token or an undecodable payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace CalvaRix.DesktopAuth;

/// <summary>
/// JWT payload'ından (imza doğrulaması YOK) okunan Nexus kimliği.
/// </summary>
public sealed class NexusKimlikBilgisi
{
    public NexusKimlikBilgisi(
        string? kullaniciId,
        string? kullanici,
        IReadOnlyList<short> kiracilar,
        short? varsayilanKiraci)
    {
        KullaniciId = kullaniciId;
        Kullanici = kullanici;
        Kiracilar = kiracilar;
        VarsayilanKiraci = varsayilanKiraci;
    }

    /// <summary>`sub` claim'i.</summary>
    public string? KullaniciId { get; }

    /// <summary>`preferred_username`/`email`/`sub` sırası — UI gösterimi.</summary>
    public string? Kullanici { get; }

    /// <summary>Üye olunan tüm kiracılar.</summary>
    public IReadOnlyList<short> Kiracilar { get; }

    /// <summary>`tenant_id` claim'i.</summary>
    public short? VarsayilanKiraci { get; }
}

/// <summary>
/// Nexus özel claim adları.
/// </summary>
public static class NexusIddialari
{
    public const string UyelikClaim = "tenant_memberships";
    public const string TekilClaim = "tenant_id";

    /// <summary>
    /// Access token içindeki Nexus kimliğini okur; okunamazsa null.
    /// </summary>
    public static NexusKimlikBilgisi? Coz(string? jeton)
    {
        if (string.IsNullOrWhiteSpace(jeton)) return null;
        var iddialar = Iddialar(jeton);
        if (iddialar == null) return null;

        var e = iddialar.Value;
        // The SortedSet drops duplicates and orders the ids; for example, memberships [7, "3", 7]
        // and tenant_id 12 give Kiracilar [3, 7, 12] and VarsayilanKiraci 12.
        var kume = new SortedSet<short>();
        if (e.TryGetProperty(UyelikClaim, out var dizi))
        {
            // Array elements are read through ToString, so numbers and numeric strings both count;
            // a non-array value is treated as a single id.
            if (dizi.ValueKind == JsonValueKind.Array)
                foreach (var oge in dizi.EnumerateArray())
                    Ekle(kume, oge.ToString());
            else
                Ekle(kume, dizi.ToString());
        }
        short? varsayilan = null;
        if (e.TryGetProperty(TekilClaim, out var t))
        {
            // tenant_id is also added to the set, and it is parsed the same way both times, so a
            // default tenant is always one of Kiracilar.
            Ekle(kume, t.ToString());
            if (short.TryParse(t.ToString(), out var tekil)) varsayilan = tekil;
        }

        // Accepts only non-blank JSON string values; a number or an empty string under the name
        // yields null.
        string? Metin(string ad) =>
            e.TryGetProperty(ad, out var v) && v.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(v.GetString())
                ? v.GetString() : null;

        // The first claim that yields a value wins, so "sub" serves as the display name only when
        // both others are missing or blank.
        var yedekler = new[] { "preferred_username", "email", "sub" };
        string? kullanici = null;
        foreach (var alan in yedekler)
        {
            var deger = Metin(alan);
            if (deger != null) { kullanici = deger; break; }
        }

        return new NexusKimlikBilgisi(
            Metin("sub"), kullanici, kume.ToArray(), varsayilan);
    }

    private static void Ekle(SortedSet<short> kume, string ham)
    {
        // Values that are not integers or fall outside the short range, such as "abc" or 40000,
        // are dropped silently.
        if (short.TryParse(ham, out var deger)) kume.Add(deger);
    }

    private static JsonElement? Iddialar(string jeton)
    {
        try
        {
            var parcalar = jeton.Split('.');
            // The payload is the second dot-separated segment; a token with no dot at all is
            // rejected here.
            if (parcalar.Length < 2) return null;

            // base64url → base64 (pad'li).
            var tampon = parcalar[1].Replace('-', '+').Replace('_', '/');
            // Pads the length to a multiple of four; 22 characters gain two '=', while 24 gain
            // none because (4 - 0) % 4 is 0.
            tampon = tampon.PadRight(tampon.Length + (4 - tampon.Length % 4) % 4, '=');
            using var belge = JsonDocument.Parse(Convert.FromBase64String(tampon));
            // Clone is needed because the JsonDocument is disposed when this scope ends, which
            // would invalidate RootElement.
            return belge.RootElement.Clone();
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            // Bad base64 or a payload that is not JSON both yield null, which Coz passes on as
            // null.
            return null;
        }
    }
}
