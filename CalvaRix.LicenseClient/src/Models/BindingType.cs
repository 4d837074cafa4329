namespace CalvaRix.LicenseClient.Models;

/// <summary>
/// What the license is bound to.
/// </summary>
public enum BindingType
{
    /// <summary>Bound to a machine.</summary>
    Machine = 0,

    /// <summary>Bound to a specific user identity.</summary>
    User = 1
}
