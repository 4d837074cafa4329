namespace CalvaRix.LicenseClient.Models;

/// <summary>
/// Sunucunun aktivasyon endpoint'ine gönderilecek şema.
/// </summary>
public sealed record ActivateRequest(
    string LicenseKey,
    string MachineId,
    string MachineName,
    string OsInfo,
    string AppVersion
);
