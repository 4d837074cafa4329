/*
 * Immutable record in which only KiraciId and UrunId are non-nullable; every other field may be
 * null.
 */
namespace CalvaRix.Sirius.PlmClient;

public sealed record SiriusBelgeBaglantisiDto(
    short KiraciId,
    int UrunId,
    string? UrunKodu,
    string? ProjeKodu,
    long? RevizyonId,
    string? RevizyonKodu);
