/*
 * Shapes the JSON bodies exchanged with the Keycloak endpoints, mapping snake_case field names
 * through JsonPropertyName; property defaults stand in when a response omits a field.
 */
using System;
using System.Text.Json.Serialization;

namespace CalvaRix.DesktopAuth;

/// <summary>POST /realms/{realm}/protocol/openid-connect/auth/device response.</summary>
public class DeviceAuthorizationResponse
{
    [JsonPropertyName("device_code")]
    public string DeviceCode { get; set; } = "";

    [JsonPropertyName("user_code")]
    public string UserCode { get; set; } = "";

    [JsonPropertyName("verification_uri")]
    public string VerificationUri { get; set; } = "";

    [JsonPropertyName("verification_uri_complete")]
    public string? VerificationUriComplete { get; set; }

    /// <summary>
    /// If the server omits expires_in, PollForTokenAsync allows 600 seconds from the start of
    /// polling.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; } = 600;

    /// <summary>
    /// The default of 5 applies when interval is absent; the poller raises any value below 1 to 1.
    /// </summary>
    [JsonPropertyName("interval")]
    public int Interval { get; set; } = 5;

    /// <summary>
    /// PKCE S256 verifier (RFC 7636) — yalnız istemcide üretilip tutulur,
    /// serileştirilmez.
    /// </summary>
    [JsonIgnore]
    public string? CodeVerifier { get; set; }
}

/// <summary>/token endpoint response.</summary>
public class TokenResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = "";

    /// <summary>
    /// Null or blank means no refresh is possible: GetValidAccessTokenAsync returns null near
    /// expiry and RefreshTokenAsync throws.
    /// </summary>
    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }

    [JsonPropertyName("refresh_expires_in")]
    public int? RefreshExpiresIn { get; set; }

    [JsonPropertyName("token_type")]
    public string TokenType { get; set; } = "Bearer";

    /// <summary>
    /// Every grant path turns this value into AccessTokenExpiresAt when the token is received, so
    /// the 3600 default applies only if the response omits expires_in.
    /// </summary>
    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; } = 3600;

    [JsonPropertyName("scope")]
    public string? Scope { get; set; }

    /// <summary>İstemci tarafında hesaplanan bitiş zamanı (Keycloak response'ta dönmüyor).</summary>
    [JsonPropertyName("_clientExpiresAt")]
    public DateTime AccessTokenExpiresAt { get; set; }
}

/// <summary>OAuth2 error response (RFC 6749 5.2).</summary>
public class OAuthErrorResponse
{
    /// <summary>
    /// The poller maps this code to a status, and an empty or unrecognised value becomes
    /// UnknownError.
    /// </summary>
    [JsonPropertyName("error")]
    public string Error { get; set; } = "";

    [JsonPropertyName("error_description")]
    public string? ErrorDescription { get; set; }
}
