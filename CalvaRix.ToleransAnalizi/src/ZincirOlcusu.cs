namespace CalvaRix.ToleransAnalizi;

/// <summary>Zincirdeki tek bir boyut. Alt/ÜstSapma nominale göre, pozitif = ölçüm büyür.</summary>
public sealed record ZincirOlcusu(string Ad, double Nominal, double UstSapma, double AltSapma,
                                  ZincirYonu Yon);
