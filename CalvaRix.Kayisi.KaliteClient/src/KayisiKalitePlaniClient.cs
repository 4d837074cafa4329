/*
 * Declares the records for one quality-plan item: its characteristic, optional nominal and
 * tolerance bounds, and its measured values with time and source.
 */
namespace CalvaRix.Kayisi.KaliteClient;

public sealed record KayisiKalemOlcumleri(
    string PlanKodu,
    string? PlanRevizyonu,
    int BalonNo,
    string Ozellik,
    decimal? Nominal,
    decimal? TolAlt,
    decimal? TolUst,
    string? Birim,
    int Toplam,
    List<KayisiOlcumDegeri> Olcumler);

public sealed record KayisiOlcumDegeri(
    decimal Deger,
    DateTime OlcumZamani,
    string? Parti,
    string? SeriNo,
    short? Sonuc,
    string Kaynak);
