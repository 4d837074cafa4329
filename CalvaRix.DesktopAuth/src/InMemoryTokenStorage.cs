/*
 * Keeps a single token reference in memory, guarded by a lock so that get, save and clear from
 * concurrent refresh and logout calls never interleave; saving null throws.
 */
using System;

namespace CalvaRix.DesktopAuth;

/// <summary>Bellek içi token deposu.</summary>
public class InMemoryTokenStorage : ITokenStorage
{
    private TokenResponse? _token;
    private readonly object _lock = new();

    public TokenResponse? GetToken()
    {
        lock (_lock) { return _token; }
    }

    public void SaveToken(TokenResponse token)
    {
        if (token == null) throw new ArgumentNullException(nameof(token));
        lock (_lock) { _token = token; }
    }

    public void ClearToken()
    {
        lock (_lock) { _token = null; }
    }
}
