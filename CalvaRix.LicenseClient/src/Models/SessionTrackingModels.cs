namespace CalvaRix.LicenseClient.Models;

/// <summary>
/// Response for session acquire request.
/// </summary>
public sealed record SessionAcquireResponse(
    bool Granted,
    long? SessionId,
    string? BusyMachine,
    DateTime? BusyMachineLastSeen,
    string Reason,
    string? Message
);

/// <summary>
/// Request to send session heartbeat.
/// </summary>
public sealed record SessionHeartbeatRequest(
    long SessionId
);

/// <summary>
/// Response from session heartbeat.
/// </summary>
public sealed record SessionHeartbeatResponse(
    bool Alive
);

/// <summary>
/// Request to release a session.
/// </summary>
public sealed record SessionReleaseRequest(
    long SessionId
);
