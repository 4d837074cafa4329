namespace CalvaRix.LicenseClient.Models;

/// <summary>
/// Result of an authorization check.
/// </summary>
public enum AuthorizationStatus
{
    /// <summary>User has an active license for this product.</summary>
    Authorized,

    /// <summary>Cached authorization is still valid.</summary>
    AuthorizedFromCache,

    /// <summary>No active license / activation grant for this device.</summary>
    NeedsActivation,

    /// <summary>License exists but expired.</summary>
    Expired,

    /// <summary>License suspended.</summary>
    Suspended,

    /// <summary>License revoked.</summary>
    Revoked,

    /// <summary>Generic deny.</summary>
    Denied,

    /// <summary>Could not reach the network.</summary>
    NetworkUnreachable,

    /// <summary>Activation key was invalid.</summary>
    InvalidKey
}
