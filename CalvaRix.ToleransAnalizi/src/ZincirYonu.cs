namespace CalvaRix.ToleransAnalizi;

/// <summary>Ölçünün zincirdeki yönü; tamsayı değeri toplamda işaret olarak kullanılır.</summary>
public enum ZincirYonu
{
    Eksi = -1,
    Arti = 1,
}
