/*
 * Immutable records that only hold data: a result bundles sample summary statistics, a defect
 * count, nullable ratio and capability figures, histogram bins, per-input contributions and
 * warnings.
 */
using System.Collections.Generic;

namespace CalvaRix.ToleransAnalizi;

public sealed record HistogramKutusu(
    double Alt,
    double Ust,
    int Sayi);

public sealed record MonteCarloKatkisi(
    string Ad,
    double StdSapma,
    double VaryansPayi,
    DagilimTuru Tur);

/// <summary>
/// The nullable ppm, confidence-bound, Cp and Cpk members can be null, so readers must check them
/// before use.
/// </summary>
public sealed record MonteCarloSonucu(
    int N,
    int Tohum,
    double Ortalama,
    double StdSapma,
    double Min,
    double Max,
    double Yuzde0135,
    double Yuzde50,
    double Yuzde99865,
    int HataliSayisi,
    double? HataliOranPpm,
    double? GuvenAltPpm,
    double? GuvenUstPpm,
    double? Cp,
    double? Cpk,
    IReadOnlyList<HistogramKutusu> Histogram,
    IReadOnlyList<MonteCarloKatkisi> Katkilar,
    IReadOnlyList<string> Uyarilar);
