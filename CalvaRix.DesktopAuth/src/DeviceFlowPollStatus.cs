namespace CalvaRix.DesktopAuth;

/// <summary>Tek bir device-flow token sorgusunun sonucu.</summary>
public enum DeviceFlowPollStatus
{
    Success,
    AuthorizationPending,
    SlowDown,
    AccessDenied,
    Expired,
    UnknownError,
}
