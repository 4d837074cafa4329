/*
 * Immutable page result carrying Items with TotalCount, Page and PageSize; nothing here checks
 * them against each other.
 */
using System.Collections.Generic;

namespace CalvaRix.Sirius.PlmClient;

public sealed record SiriusUrunListesiDto(
    IReadOnlyList<SiriusUrunOzetDto> Items,
    int TotalCount,
    int Page,
    int PageSize);
