namespace CalvaRix.ToleransAnalizi;

/// <summary>Zincirin fonksiyonel sınıra göre hükmü; sınır yoksa <see cref="TolerinYok"/>.</summary>
public enum ZincirHukmu
{
    TolerinYok,
    Tutar,
    Tutmaz,
}
