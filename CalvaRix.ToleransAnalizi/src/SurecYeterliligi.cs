/*
 * Computes process capability from a measured series after dropping non-finite values. With fewer
 * than two values it returns only the count and, when there is one value, that value as mean, min
 * and max. Otherwise it returns mean, sample σ (n−1), min and max. Cp/Cpk are filled only when
 * both limits give a positive width and σ is not near zero, and the note explains why they are
 * null.
 */
namespace CalvaRix.ToleransAnalizi;

/// <summary>Birikmiş ölçüm serisinden Cp/Cpk hesabının sonucu.</summary>
public sealed record YeterlilikSonucu(int N, double? Ortalama, double? StdSapma,
    double? Min, double? Max, double? Cp, double? Cpk, string Not);

/// <summary>
/// Ölçülmüş seriyi spesifikasyonla birleştirir.
/// Cp = (USL−LSL)/6σ; Cpk = min((USL−μ)/3σ, (μ−LSL)/3σ). σ, örneklem standart sapmasıdır (n−1).
/// </summary>
public static class SurecYeterliligi
{
    public static YeterlilikSonucu Hesapla(IReadOnlyList<double> veriler, double? asl, double? usl)
    {
        // A null series is treated as empty, and NaN and infinities are skipped.
        var d = (veriler ?? Array.Empty<double>()).Where(double.IsFinite).ToList();
        if (d.Count < 2)
            return new YeterlilikSonucu(d.Count, d.Count == 1 ? d[0] : null, null,
                d.Count == 1 ? d[0] : null, d.Count == 1 ? d[0] : null, null, null,
                "Yetersiz numune (en az 2 ölçüm gerekli).");
        var ort = d.Average();
        var sapma = Math.Sqrt(d.Sum(x => (x - ort) * (x - ort)) / (d.Count - 1));
        double? cp = null, cpk = null; string not = "";
        // A width of u − a ≤ 0 also rejects reversed or equal limits.
        if (asl is not { } a || usl is not { } u || u - a <= 0)
            not = "Spesifikasyon yok — yetenek (Cp/Cpk) hesaplanamaz.";
        else if (sapma <= 1e-9)
            not = "Tüm ölçümler aynı (σ≈0) — yetenek hesaplanamaz.";
        else
        {
            // Example: limits 9.9–10.1, σ 0.02 and mean 10.03 give Cp = 0.2/0.12 ≈ 1.67 and Cpk =
            // min(0.07/0.06, 0.13/0.06) ≈ 1.17.
            cp = (u - a) / (6 * sapma);
            cpk = Math.Min((u - ort) / (3 * sapma), (ort - a) / (3 * sapma));
        }
        return new YeterlilikSonucu(d.Count, ort, sapma, d.Min(), d.Max(), cp, cpk, not);
    }
}
