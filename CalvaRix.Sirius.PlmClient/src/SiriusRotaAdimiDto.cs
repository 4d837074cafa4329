/*
 * Immutable positional record in which only ZincirKodu is non-nullable; the other six members may
 * be null.
 */
namespace CalvaRix.Sirius.PlmClient;

public sealed record SiriusRotaAdimiDto(
    short ZincirKodu,
    short? IslemTuruId,
    string? IslemTuruAdi,
    int? KonumId,
    string? KonumAdi,
    short? IsAkisSoruGrubuId,
    short? IsAkisSoruGrubuIdAra);
