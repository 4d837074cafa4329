/*
 * Immutable positional record holding one IsAkisOperasyonSonucuDto result; KonumId and IslemTuruId
 * may be null.
 */
namespace CalvaRix.Sirius.PlmClient;

public sealed record IsAkisOperasyonSonucuDto(
    short SoruGrubuId,
    short ZincirKodu,
    bool AdimAcildi,
    int YazilanSoru,
    int? KonumId,
    short? IslemTuruId);
