/*
 * Client-side records for a workflow question transfer to the PLM. One transfer carries a
 * product's control type, chain, location, group and questions, and may add per-operation groups,
 * each with its own questions.
 */
using System.Collections.Generic;

namespace CalvaRix.Sirius.PlmClient;

/// <summary>
/// İş akışı soru aktarımı için istemci tarafı DTO'lar.
/// </summary>
public sealed record IsAkisSorusuAktarDto(
    int UrunId,
    string KontrolTuru,
    short? ZincirKodu,
    int? KonumId,
    string GrupKodu,
    string GrupAdi,
    string OlcumSikligi,
    IReadOnlyList<IsAkisSoruYazDto> Sorular,
    IReadOnlyList<IsAkisOperasyonDto>? Operasyonlar = null);

public sealed record IsAkisOperasyonDto(
    short? ZincirKodu,
    int? KonumId,
    short? IslemTuruId,
    string GrupKodu,
    string GrupAdi,
    string OlcumSikligi,
    IReadOnlyList<IsAkisSoruYazDto> Sorular);

/// <summary>
/// A single question row, shared by the top-level and per-operation question lists; limits, sample
/// count and device id are nullable.
/// </summary>
public sealed record IsAkisSoruYazDto(
    string Soru, bool OlcumMu, decimal? MinimumDeger, decimal? MaksimumDeger, short? OrnekSayisi, int? OlcuCihaziId,
    string? ParcadakiYeri, string? KontrolOlcutu, string? BeklenenCevap);
