/*
 * Holds the outcome of a CAD import. Success depends only on a part being set, so an error text
 * alone means failure.
 */
namespace Jalnovo.Nesting.Cad;

public sealed class CadImportResult
{
    public CadPart? Parca { get; init; }

    public string? Hata { get; init; }

    public bool Basarili => Parca is not null;

    public static CadImportResult FromHata(string hata) => new() { Hata = hata };

    public static CadImportResult FromParca(CadPart parca) => new() { Parca = parca };
}
