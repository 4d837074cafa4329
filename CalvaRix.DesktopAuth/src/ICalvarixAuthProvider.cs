namespace CalvaRix.DesktopAuth;

/// <summary>Access token yenileyen sağlayıcı; yenilenemezse null.</summary>
public interface ICalvarixAuthProvider
{
    Task<string?> RefreshAccessTokenAsync(CancellationToken ct);
}

/// <summary>Device flow (PKCE S256) çağrıları.</summary>
public interface ICalvarixDeviceFlowClient
{
    Task<DeviceAuthorizationResponse> StartDeviceFlowAsync(CancellationToken ct = default);

    Task<TokenResponse> PollForTokenAsync(DeviceAuthorizationResponse device, CancellationToken ct = default);
}
