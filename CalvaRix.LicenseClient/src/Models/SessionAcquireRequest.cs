using System.Text.Json.Serialization;

namespace CalvaRix.LicenseClient.Models;

/// <summary>
/// Session acquire isteği — Floating Session Lease endpoint'i.
/// Client açılışta gönderir.
///
/// MachineName server tarafında okunabilir cihaz etiketi olarak kullanılır.
///
/// Product: request'in hangi uygulamadan geldiğini server'a söyler (default "Jalnovo").
///
/// AppVersion: opsiyonel sürüm stamp'i.
///
/// Takeover: düşen lease'in onayı. Takeover=false default'tur.
///
/// MachineIdCandidates: HWID migration için ek makine kimliği adayları.
/// Server önce MachineId, sonra adaylarla eşleştirme yapar.
/// </summary>
public sealed record SessionAcquireRequest(
    string LicenseKey,
    string MachineId,
    string? MachineName = null,
    string Product = "Jalnovo",
    string? AppVersion = null,
    bool Takeover = false,
    IReadOnlyList<string>? MachineIdCandidates = null);
