namespace CalvaRix.DesktopAuth;

/// <summary>Token deposu — istemci oturumu buraya yazar ve buradan okur.</summary>
public interface ITokenStorage
{
    TokenResponse? GetToken();

    void SaveToken(TokenResponse token);

    void ClearToken();
}
