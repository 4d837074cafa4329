using System.Text.Json.Serialization;

namespace CalvaRix.LicenseClient.Models;

/// <summary>
/// Token endpoint'i request body'si.
/// </summary>
public sealed record TokenRequest(string LicenseKey, string MachineId);

/// <summary>
/// Server'dan dönen JWS + geçerlilik bilgisi.
/// </summary>
public sealed record TokenResponse(
    [property: JsonPropertyName("licJws")]          string LicJws,
    [property: JsonPropertyName("validUntil")]      DateTime? ValidUntil,
    [property: JsonPropertyName("offlineGraceDays")] int OfflineGraceDays);

/// <summary>
/// UI / caller'a dönen sade kapı sonucu. Ham JWS burada yer almaz.
/// CanRunApplication alanı UI'ın kilit/aç kararı için kanonik sinyaldir.
/// </summary>
public sealed record LicenseGateResult(
    AuthorizationStatus Status,
    ProductCode? Product,
    LicenseTier? Tier,
    DateTime? ValidUntil,
    int? GraceDaysRemaining,
    string? Message,
    string? FeaturesJson)
{
    /// <summary>
    /// Authorized veya AuthorizedFromCache ise true.
    /// </summary>
    public bool CanRunApplication =>
        Status is AuthorizationStatus.Authorized
            or AuthorizationStatus.AuthorizedFromCache;
}
