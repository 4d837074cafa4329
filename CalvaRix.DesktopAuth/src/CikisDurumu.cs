namespace CalvaRix.DesktopAuth;

/// <summary>Çıkışta sunucu iptalinin sonucu.</summary>
public enum CikisDurumu
{
    /// <summary>Depoda refresh token yoktu; sunucuya gidilmedi.</summary>
    OturumYoktu,
    SunucudaIptalEdildi,
    SunucuIptalEdilemedi,
}
