namespace CalvaRix.DesktopSecurity;

/// <summary>
/// İstemci-tarafı güncelleme kuralları — arayüzden bağımsız saf mantık; güncelleme ekranı bunu çağırır.
/// </summary>
public static class GuncellemeKurali
{
    /// <summary>
    /// Sürüm bilinmiyorsa ya da 0.0.1'den küçükse (ör. 0.0.0) çalışan derleme geliştirme derlemesi sayılır.
    /// </summary>
    public static bool GelistirmeDerlemesi(string? mevcutSurum) =>
        string.IsNullOrWhiteSpace(mevcutSurum) || DesktopUpdateService.CompareVersions(mevcutSurum, "0.0.1") < 0;

    /// <summary>
    /// Kurulu sürüm, manifest'teki MinSupportedVersion'dan düşükse true döner.
    /// </summary>
    public static bool SurumDesteklenmiyor(UpdateManifest? manifest, string mevcutSurum) =>
        manifest is not null &&
        !string.IsNullOrWhiteSpace(manifest.MinSupportedVersion) &&
        DesktopUpdateService.CompareVersions(manifest.MinSupportedVersion, mevcutSurum) > 0;

    /// <summary>
    /// Gerçek zorunluluk: manifest Mandatory, ya da kurulu sürüm desteklenmiyor — yalnız güncelleme varsa.
    /// </summary>
    public static bool Zorunlu(UpdateCheckResult sonuc, UpdateManifest? manifest, string mevcutSurum) =>
        sonuc == UpdateCheckResult.UpdateAvailable &&
        manifest is not null &&
        (manifest.Mandatory || SurumDesteklenmiyor(manifest, mevcutSurum));
}
