/*
 * Describes one imported CAD part. Its identity, file path, dimensions, closed-contour flag and
 * unit source must be set when it is created, while the warnings, contour point lists and contour
 * segment lists are optional and cannot change after init.
 */
using Jalnovo.Nesting.Engine.Models;

namespace Jalnovo.Nesting.Cad;

public sealed class CadPart
{
    public required string Kod { get; init; }

    public required string DosyaYolu { get; init; }

    public required double EnMm { get; init; }

    public required double BoyMm { get; init; }

    public double MmCarpani { get; init; } = 1.0;

    public required bool KapaliKonturVar { get; init; }

    public required string BirimKaynagi { get; init; }

    /// <summary>
    /// The lists default to empty arrays rather than null, so callers can enumerate them without
    /// null checks.
    /// </summary>
    public IReadOnlyList<string> Uyarilar { get; init; } = Array.Empty<string>();

    /// <summary>Kapalı konturların noktaları.</summary>
    public IReadOnlyList<IReadOnlyList<(double X, double Y)>> Konturlar { get; init; } =
        Array.Empty<IReadOnlyList<(double X, double Y)>>();

    /// <summary>Kapalı konturların segmentleri.</summary>
    public IReadOnlyList<IReadOnlyList<KonturSegmenti>> KonturSegmentleri { get; init; } =
        Array.Empty<IReadOnlyList<KonturSegmenti>>();
}
