namespace CalvaRix.Kayisi.KaliteClient;

using System.Collections.Generic;
using System.Text.RegularExpressions;

public class KayisiPlanImportDto
{
    public string Kaynak { get; set; } = "";
    public string CizimNo { get; set; } = "";
    public string ParcaNo { get; set; } = "";
    public string ParcaAd { get; set; } = "";
    public string Revizyon { get; set; } = "";
    public string Asama { get; set; } = "Girdi";
    public int? PlmProductId { get; set; }
    public long? PlmRevisionId { get; set; }
    public short? PlmTenantId { get; set; }
    public string? PlmServer { get; set; }
    /// <summary>PLM proje kodu.</summary>
    public string? PlmProjectCode { get; set; }
    public string? SourceGroupId { get; set; }
    public string? UrunKodu { get; set; }
    public string? Musteri { get; set; }
    public string? OperasyonRef { get; set; }
    public string? OperasyonKodu { get; set; }
    public string? Olusturan { get; set; }
    public List<KayisiSoruDto> Sorular { get; set; } = new();
}

public class KayisiSoruDto
{
    public int BalonNo { get; set; }
    public string Metin { get; set; } = "";
    public double? Nominal { get; set; }
    public double? TolAlt { get; set; }
    public double? TolUst { get; set; }
    public string? Birim { get; set; }
    public string SoruTipi { get; set; } = "OLCUM";
    public string? BeklenenCevap { get; set; }
    public string? OlcumAleti { get; set; }
    public string? Kritiklik { get; set; }
    public string? DimTipi { get; set; }
    public int Sira { get; set; }
    public string? IsMerkeziKodu { get; set; }
    public int OrnekSayisi { get; set; } = 1;

    /// <summary>Karakteristiğin kaynak sayfa numarası.</summary>
    public short? SayfaNo { get; set; }

    /// <summary>Kalibrasyon kaydının kimliği.</summary>
    public long? KalibrasyonId { get; set; }

    public string? GdtTipi { get; set; }
    public double? GdtBolge { get; set; }
    public bool? GdtCapBolgesi { get; set; }
    public string? GdtMalzemeKosulu { get; set; }
    public string? GdtDatumlar { get; set; }
}

public class KayisiImportResult
{
    public long PlanId { get; set; }
    public string Kod { get; set; } = "";
    public int KriterSayisi { get; set; }
    public string? ViewUrl { get; set; }
}

/// <summary>
/// Plan kaydında kod çakışmasını bildirir; çakışan planın kimliğini ve kodunu taşır.
/// </summary>
public sealed class KayisiCakismaException : System.Net.Http.HttpRequestException
{
    public long PlanId { get; }
    public string Kod { get; }

    public KayisiCakismaException(string mesaj, long planId, string kod)
        : base(mesaj)
    {
        PlanId = planId;
        Kod = kod;
    }
}

public class MuayeneImportDto
{
    public string Kaynak { get; set; } = "";
    public string? Urun { get; set; }
    public string? Parti { get; set; }
    public string? KontrolPlani { get; set; }
    public string? KontrolEden { get; set; }
    public string Asama { get; set; } = "Girdi";
    public int Miktar { get; set; } = 1;
    public List<MuayeneKriterDto> Kriterler { get; set; } = new();
}

public class MuayeneKriterDto
{
    public int BalonNo { get; set; }
    public string Kriter { get; set; } = "";
    public string? Spesifikasyon { get; set; }
    public string? Olcum { get; set; }
    public string Sonuc { get; set; } = "";
    public int Sira { get; set; }
    public List<decimal>? Olcumler { get; set; }
}

public class MuayeneImportResult
{
    public long MuayeneId { get; set; }
    public string MuayeneNo { get; set; } = "";
    public int KriterSayisi { get; set; }
    public string Sonuc { get; set; } = "";
}

/// <summary>
/// Deterministik, revizyonu bilinen çizimlerde elle kod üretmeden paylaşılabilir
/// bir muayene planı anahtarı. Operasyon kodu aynı çizimin farklı proseslerinin
/// farklı planlarla yaşamasını sağlar; operasyon yoksa mevcut çizim planı anahtarı
/// korunur.
/// </summary>
public static class PlanKodu
{
    /// <summary>
    /// Both Operasyon and Uret codes start with this prefix, so changing it changes every generated
    /// key.
    /// </summary>
    public const string JalnovoOnEki = "KP-JALNOVO";

    /// <summary>
    /// Operasyon dahil deterministik plan kodu. Sabit ön ek plan türünü açık eder,
    /// alanlar uzunluk ön ekiyle girilir, hesaplanan kök bilerek küçük harfe
    /// çevrilmez.
    /// </summary>
    public static string Operasyon(string drawing, string revision, string operation)
    {
        drawing = drawing?.Trim();
        // A missing revision becomes "" and is still written as "0:", so null and blank revisions
        // give the same code.
        revision = revision?.Trim() ?? "";
        operation = operation?.Trim();
        // Both checks run after trimming, so surrounding spaces do not count toward the
        // 48-character limit.
        if (string.IsNullOrEmpty(drawing) || string.IsNullOrEmpty(operation)
            || operation.Length > 48)
            throw new System.ArgumentException("Operasyon planında çizim no ve en fazla 48 karakterli operasyon kodu zorunludur.");

        // The length prefixes keep the fields apart: ("AB","C") gives "2:AB1:C" and ("A","BC")
        // gives "1:A2:BC", so the hashes differ. Drawing "D1", revision "A", operation "10" gives
        // "2:D11:A2:10".
        var canonical = UzunlukOnEkli(drawing) + UzunlukOnEkli(revision) + UzunlukOnEkli(operation);
        var bytes = System.Text.Encoding.UTF8.GetBytes(canonical);
        var digest = System.Security.Cryptography.SHA256.HashData(bytes);
        // ToHexString gives 64 uppercase hex characters, so every code is 10 + 4 + 64 = 78
        // characters long.
        return JalnovoOnEki + "-OP-" + System.Convert.ToHexString(digest);
    }

    /// <summary>
    /// Invariant culture keeps the length digits the same on every machine, which keeps the hash
    /// stable.
    /// </summary>
    internal static string UzunlukOnEkli(string value) =>
        value.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + value;

    /// <summary>
    /// This is true exactly when cizimNo is non-blank after trimming, because no fallback is
    /// passed.
    /// </summary>
    public static bool DeterministikMi(string cizimNo, string revizyon)
        => Uret(cizimNo, revizyon) is not null;

    /// <summary>Çizim no yoksa parça no yedeğini döndürür; varsa çizim no ve revizyondan kod üretir.</summary>
    public static string? Uret(string? cizimNo, string? revizyon, string? parcaNoYedegi = null)
    {
        var dr = cizimNo?.Trim();
        // The fallback comes back as given: it is not trimmed, gets no prefix and keeps its
        // spaces.
        if (string.IsNullOrEmpty(dr)) return parcaNoYedegi;
        var rv = revizyon?.Trim();
        var kod = string.IsNullOrEmpty(rv) ? $"{JalnovoOnEki}-{dr}" : $"{JalnovoOnEki}-{dr}-{rv}";
        // Each whitespace run becomes one hyphen. Drawing "AB 12  X" with revision "B" gives
        // "KP-JALNOVO-AB-12-X-B", so "AB 12" and "AB-12" give the same code.
        return Regex.Replace(kod, @"\s+", "-");
    }
}

/// <summary>
/// Arşive kaydedilen belgenin sonucu. <c>ZatenVardi</c> belgenin önceden kayıtlı
/// olup olmadığını bildirir.
/// </summary>
public sealed record KayisiArsivSonuc(
    long DokumanId, string Kod, string DosyaAdi, string Sha256, bool ZatenVardi);
