namespace CalvaRix.DesktopAuth;

/// <summary>
/// CalvaRix desktop OIDC auth options.
/// </summary>
public class CalvarixAuthOptions
{
    /// <summary>Varsayılan <see cref="Scope"/>.</summary>
    public const string VarsayilanKapsam = "openid profile email offline_access";

    /// <summary>
    /// OAuth issuer base URL — Keycloak.
    /// </summary>
    public string KeycloakBaseUrl { get; set; } = "https://kayit.calvarix.example";

    public string Realm { get; set; } = "calvarix";

    public string ClientId { get; set; } = "jalnovo-desktop";

    /// <summary>
    /// Sent with every request, but only when non-blank.
    /// </summary>
    public string? ClientSecret { get; set; }

    /// <summary>offline_access — refresh_token ile uzun süreli oturum.</summary>
    public string Scope { get; set; } = VarsayilanKapsam;

    /// <summary>Access token kalan süresi bu saniyenin altındaysa auto-refresh.</summary>
    public int RefreshThresholdSeconds { get; set; } = 60;
}
