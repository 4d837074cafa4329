namespace CalvaRix.LicenseClient.Models;

/// <summary>
/// Sunucunun HWID doğrulama cevabı.
/// </summary>
public sealed record VerifyResponse(
    bool Valid,
    string Status,
    ProductCode? Product,
    LicenseTier? Tier,
    DateTime? ValidUntil,
    int? GraceDaysRemaining,
    string? Message,
    string? FeaturesJson
);
