/*
 * Keeps two per-product files in the user's application-data folder: a JSON snapshot of the last
 * successful online verification, and the raw signed license token. Every read and write swallows
 * I/O and parse errors. A missing, locked or corrupt file therefore looks the same as an absent
 * one, so callers check for null rather than catching.
 */
using System.Text.Json;

namespace CalvaRix.LicenseClient;

public sealed record CachedVerification(
    string LicenseKey,
    string MachineId,
    CalvaRix.LicenseClient.Models.ProductCode? Product,
    CalvaRix.LicenseClient.Models.LicenseTier? Tier,
    DateTime? ValidUntil,
    DateTime LastVerifiedAt,
    string? FeaturesJson);

public sealed class LicenseCache
{
    private readonly string _path;
    private readonly string _licPath;

    /// <summary>
    /// Creates the folder up front so the later writes need no directory check; the slug becomes
    /// one path segment under CalvaRix.
    /// </summary>
    public LicenseCache(string productSlug)
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "CalvaRix", productSlug);
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "license.cache.json");
        _licPath = Path.Combine(folder, "license.lic");
    }

    public CachedVerification? Read()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var json = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<CachedVerification>(json);
        }
        catch { return null; }
    }

    public void Write(CachedVerification entry)
    {
        try
        {
            var json = JsonSerializer.Serialize(entry, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(_path, json);
        }
        catch { }
    }

    /// <summary>
    /// Removes both files, so a rejected verification or a deactivation also discards any stored
    /// signed token.
    /// </summary>
    public void Clear()
    {
        try { if (File.Exists(_path)) File.Delete(_path); } catch { }
        try { if (File.Exists(_licPath)) File.Delete(_licPath); } catch { }
    }

    /// <summary>Imzalı offline lisansı (.lic / JWS) diske yazar.</summary>
    public void WriteToken(string jws)
    {
        try { File.WriteAllText(_licPath, jws); } catch { }
    }

    public string? ReadToken()
    {
        // The text is trimmed here, which is why callers compare the result against a trimmed
        // token.
        try { return File.Exists(_licPath) ? File.ReadAllText(_licPath).Trim() : null; }
        catch { return null; }
    }
}
