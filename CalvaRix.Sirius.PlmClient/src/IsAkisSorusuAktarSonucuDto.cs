/*
 * Immutable result record pairing Uyarilar strings with optional IsAkisOperasyonSonucuDto entries;
 * Operasyonlar stays null unless a caller passes it.
 */
using System.Collections.Generic;

namespace CalvaRix.Sirius.PlmClient;

public sealed record IsAkisSorusuAktarSonucuDto(
    short SoruGrubuId,
    short ZincirKodu,
    bool AdimAcildi,
    int YazilanSoru,
    IReadOnlyList<string> Uyarilar,
    IReadOnlyList<IsAkisOperasyonSonucuDto>? Operasyonlar = null);
