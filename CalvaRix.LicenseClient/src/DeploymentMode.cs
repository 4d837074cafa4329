namespace CalvaRix.LicenseClient;

/// <summary>
/// Routing mode the platform was deployed in.
/// </summary>
public enum DeploymentMode
{
    /// <summary>
    /// Cloud-first.
    /// </summary>
    CloudOnline,

    /// <summary>
    /// License-key activation on the desktop.
    /// </summary>
    DesktopActivation,

    /// <summary>
    /// On-premises, air-gapped installation.
    /// </summary>
    OnPremAirgapped
}
