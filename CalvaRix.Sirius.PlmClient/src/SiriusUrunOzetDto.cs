/*
 * Immutable row type used as each element of SiriusUrunListesiDto.Items; only UrunId is
 * non-nullable.
 */
namespace CalvaRix.Sirius.PlmClient;

public sealed record SiriusUrunOzetDto(
    int UrunId,
    string? UrunKodu,
    string? Adi,
    string? UrunTuru);
