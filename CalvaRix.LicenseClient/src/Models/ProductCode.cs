namespace CalvaRix.LicenseClient.Models;

/// <summary>
/// Wire-stable numeric codes for the products the shell can launch.
/// </summary>
public enum ProductCode
{
    /// <summary>
    /// Values are wire codes; never renumber or reuse one, and start at 1 so zero matches no
    /// product.
    /// </summary>
    Jalnovo = 1,

    Scienta = 2,

    Leads = 3,

    Kokpit = 4,

    Kayisi = 5,

    ProCost = 6,

    Basarim = 7,

    Strategy = 8,

    Icos = 9,

    Dupus = 10,

    Sahne = 11,

    Kuklabaz = 12,

    Arc = 13,

    Nexus = 14,

    Nesting = 15,

    /// <summary>Sub-product of JALNOVO.</summary>
    JalnovoDrawing = 16,

    /// <summary>Sub-product of JALNOVO.</summary>
    JalnovoBalloon = 17
}
