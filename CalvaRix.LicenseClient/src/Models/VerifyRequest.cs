namespace CalvaRix.LicenseClient.Models;

/// <summary>
/// Sunucunun HWID doğrulama endpoint'ine gönderilecek şema.
/// </summary>
public sealed record VerifyRequest(
    string LicenseKey,
    string MachineId,
    string? AppVersion = null
);
