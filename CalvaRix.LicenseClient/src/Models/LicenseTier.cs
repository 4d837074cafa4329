namespace CalvaRix.LicenseClient.Models;

/// <summary>
/// Tier of a license.
/// </summary>
public enum LicenseTier
{
    /// <summary>
    /// Explicit values keep stored and transmitted tiers stable; Trial is last, so numeric order
    /// does not rank tiers.
    /// </summary>
    Free = 0,

    Pro = 1,

    Enterprise = 2,

    Trial = 3
}
