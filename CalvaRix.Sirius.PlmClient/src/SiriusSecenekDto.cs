/*
 * Immutable Id and optional Ad pair; records compare by value, so two equal pairs are equal.
 */
namespace CalvaRix.Sirius.PlmClient;

public sealed record SiriusSecenekDto(int Id, string? Ad);
