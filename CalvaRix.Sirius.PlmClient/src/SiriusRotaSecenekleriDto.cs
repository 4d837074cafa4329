/*
 * Immutable record holding three read-only lists of SiriusSecenekDto; its generated equality
 * compares the list references, not their items.
 */
namespace CalvaRix.Sirius.PlmClient;

public sealed record SiriusRotaSecenekleriDto(
    IReadOnlyList<SiriusSecenekDto> IslemTurleri,
    IReadOnlyList<SiriusSecenekDto> Konumlar,
    IReadOnlyList<SiriusSecenekDto> Makineler);
