namespace CalvaRix.ToleransAnalizi;

/// <summary>Monte Carlo'da bir ölçünün dağılım türü.</summary>
public enum DagilimTuru
{
    /// <summary>Tolerans bandı ±3σ sayılır.</summary>
    Normal,
    /// <summary>Bant içinde düzgün dağılım.</summary>
    Duzgun,
    /// <summary>Ölçülmüş ortalama ve σ ile normal dağılım.</summary>
    Olculmus,
}

/// <summary>
/// Bir ölçünün dağılımı. Ortalama, StdSapma ve OrnekSayisi yalnız <see cref="DagilimTuru.Olculmus"/> için okunur.
/// </summary>
public sealed record OlcuDagilimi(DagilimTuru Tur, double? Ortalama = null, double? StdSapma = null, int? OrnekSayisi = null);
