namespace CalvaRix.LicenseClient.Licensing;

public enum LisansOkumaDurumu
{
    /// <summary>
    /// Var and Yok are the only values HukumVar treats as a verdict.
    /// </summary>
    Var,
    Yok,
    // okunamadi — bu bir hukum DEGIL
    Olculemedi
}
