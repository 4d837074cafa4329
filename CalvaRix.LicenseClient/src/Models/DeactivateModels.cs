using System.Text.Json.Serialization;

namespace CalvaRix.LicenseClient.Models;

/// <summary>
/// Manuel deaktivasyon isteği. Client tarafında bir UI "Bu cihazdan lisansı kaldır"
/// aksiyonuna bağlanır; kullanıcı vendor'a gitmeden yeni makinede lisansı
/// kullanabilir.
/// </summary>
public sealed record DeactivateRequest(string LicenseKey, string MachineId, string Reason);

/// <summary>
/// Sunucu yanıtı. Success=true ise Message bilgilendirme amaçlı; false ise
/// red sebebi UI tarafında gösterilir.
/// </summary>
public sealed record DeactivateResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("message")] string? Message);
