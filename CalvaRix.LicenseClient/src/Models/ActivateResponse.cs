namespace CalvaRix.LicenseClient.Models;

/// <summary>
/// Sunucunun aktivasyon cevabı.
/// </summary>
public sealed record ActivateResponse(
    bool Success,
    long? ActivationId,
    DateTime? ActivatedAt,
    int CurrentActivations,
    int MaxActivations,
    string? Message
);
