namespace CalvaRix.LicenseClient.Licensing;

/// <summary>
/// Which mechanism granted the desktop app its right to start.
/// </summary>
public enum StartupGateSource
{
    /// <summary>License-key activation accepted (cached signed license).</summary>
    SignedLicense = 1,

    /// <summary>
    /// User signed in via SSO with a qualifying tier.
    /// </summary>
    SsoTier = 2,

    /// <summary>Debug override.</summary>
    DebugOverride = 3
}
