/*
 * Checks a JSON update manifest, downloads and hash-checks the installer, and starts it with
 * administrator rights. CheckForUpdatesAsync fetches the manifest and compares its LatestVersion
 * with CurrentVersion through CompareVersions. DownloadAndVerifyAsync then streams DownloadUrl
 * into a temp folder while reporting progress, and compares its SHA-256 with the manifest value
 * when one is given. LaunchInstaller takes the resulting path; in silent mode it can hand over to
 * a PowerShell script that waits for this process to exit first. Every outcome comes back as a
 * result value, tuple or bool rather than an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CalvaRix.LicenseClient;

namespace CalvaRix.DesktopSecurity;

public enum UpdateCheckResult
{
    UpToDate,
    UpdateAvailable,
    Error,
}

public class UpdateManifest
{
    public string LatestVersion { get; set; } = "";
    public string ReleaseDate { get; set; } = "";
    public string[] Changelog { get; set; } = Array.Empty<string>();
    public string DownloadUrl { get; set; } = "";
    /// <summary>
    /// Optional; when blank, the download is accepted unchecked and DownloadResult.Sha256Verified
    /// stays null.
    /// </summary>
    public string? Sha256 { get; set; }
    public bool Mandatory { get; set; }
    public string? MinSupportedVersion { get; set; }
}

public sealed class DesktopUpdateService
{
    public string ManifestUrl { get; set; }
    /// <summary>
    /// One client per instance, shared by the manifest check and the download, with a 10-second
    /// timeout.
    /// </summary>
    private readonly HttpClient _http;

    private readonly string _productSlug;

    /// <summary>Gösterilen/karşılaştırılan sürüm. Verilmezse çalışan (giriş) assembly'nin sürümü.</summary>
    public string CurrentVersion => _versionOverride ?? GetEntryVersion();

    private readonly string? _versionOverride;

    /// <param name="currentVersion">Ana uygulamanın sürümü; verilmezse giriş assembly sürümü kullanılır.</param>
    public DesktopUpdateService(string manifestUrl, string productSlug, string? currentVersion = null)
    {
        ManifestUrl = manifestUrl;
        // The slug names the temp folder and the installer file, so a blank slug becomes "App" to
        // keep those paths valid.
        _productSlug = string.IsNullOrWhiteSpace(productSlug) ? "App" : productSlug;
        _versionOverride = currentVersion;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task<(UpdateCheckResult result, UpdateManifest? manifest, string? errorMessage)>
        CheckForUpdatesAsync(CancellationToken ct = default)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(ManifestUrl))
                return (UpdateCheckResult.Error, null, "Manifest URL boş");

            var response = await _http.GetAsync(ManifestUrl, ct);
            if (!response.IsSuccessStatusCode)
                return (UpdateCheckResult.Error, null, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}");

            var json = await response.Content.ReadAsStringAsync(ct);
            // Case-insensitive matching lets a manifest written with camelCase keys fill these
            // PascalCase properties.
            var manifest = JsonSerializer.Deserialize<UpdateManifest>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (manifest is null || string.IsNullOrWhiteSpace(manifest.LatestVersion))
                return (UpdateCheckResult.Error, null, "Manifest format geçersiz");

            // SemVer kesin - formatta üçten az hane varsa 0 doldurulur, ön-sürüm (1.4.0-beta1) etiket ayıklanır.
            return CompareVersions(manifest.LatestVersion, CurrentVersion) > 0
                ? (UpdateCheckResult.UpdateAvailable, manifest, null)
                : (UpdateCheckResult.UpToDate, manifest, null);
        }
        catch (HttpRequestException ex)
        {
            return (UpdateCheckResult.Error, null, "Network: " + ex.Message);
        }
        catch (TaskCanceledException)
        {
            return (UpdateCheckResult.Error, null, "Sunucu yanıt vermedi (timeout)");
        }
        catch (JsonException ex)
        {
            return (UpdateCheckResult.Error, null, "Manifest parse: " + ex.Message);
        }
        catch (Exception ex)
        {
            return (UpdateCheckResult.Error, null, ex.Message);
        }
    }

    /// <summary>Tarayıcıda indirme sayfasını açar (UseShellExecute=true).</summary>
    public bool LaunchDownload(string downloadUrl)
    {
        if (string.IsNullOrWhiteSpace(downloadUrl)) return false;
        try
        {
            // With UseShellExecute the URL goes to the system's default handler, normally the
            // browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = downloadUrl,
                UseShellExecute = true,
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Installer'ı indir, SHA-256 doğrula, çalıştırabilir path döndür.</summary>
    public async Task<DownloadResult> DownloadAndVerifyAsync(
        UpdateManifest manifest,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var result = new DownloadResult();

        if (manifest == null || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
        {
            result.ErrorMessage = "Manifest veya download URL boş";
            return result;
        }

        try
        {
            var tempDir = Path.Combine(Path.GetTempPath(), _productSlug + "-Update");
            Directory.CreateDirectory(tempDir);

            // The query and fragment of a signed link are not part of the file name.
            var urlExt = Path.GetExtension(manifest.DownloadUrl.Split('?', '#')[0]);
            if (string.IsNullOrEmpty(urlExt)) urlExt = ".exe";
            // FileMode.Create below overwrites an earlier download of the same version at this
            // path.
            var localPath = Path.Combine(tempDir, _productSlug + "-Setup-" + manifest.LatestVersion + urlExt);

            progress?.Report(new DownloadProgress { Phase = "downloading" });

            // ResponseHeadersRead returns once the headers arrive, so the body is copied in 80 KB
            // chunks instead of being buffered whole in memory.
            using (var response = await _http.GetAsync(
                manifest.DownloadUrl,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken))
            {
                if (!response.IsSuccessStatusCode)
                {
                    result.ErrorMessage = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
                    return result;
                }

                // Null when the server sends no Content-Length; progress then reports
                // PercentComplete as 0 until the final "done" report.
                var total = response.Content.Headers.ContentLength;
                var received = 0L;
                var buffer = new byte[81920];

                using (var inStream = await response.Content.ReadAsStreamAsync(cancellationToken))
                using (var outStream = new FileStream(localPath, FileMode.Create, FileAccess.Write,
                           FileShare.None, 81920, true))
                {
                    int read;
                    while ((read = await inStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
                    {
                        await outStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                        received += read;
                        progress?.Report(new DownloadProgress
                        {
                            BytesReceived = received,
                            TotalBytes = total,
                            Phase = "downloading",
                        });
                    }
                }
            }

            // The hash is computed only after the write streams are disposed, so the whole file is
            // on disk when it is read.
            if (!string.IsNullOrWhiteSpace(manifest.Sha256))
            {
                progress?.Report(new DownloadProgress { Phase = "verifying" });
                var actualHash = ComputeSha256(localPath);
                // ComputeSha256 returns uppercase hex; trimming both sides and ignoring case lets
                // a lowercase manifest hash match.
                var ok = string.Equals(actualHash.Trim(), manifest.Sha256.Trim(),
                    StringComparison.OrdinalIgnoreCase);
                result.Sha256Verified = ok;

                if (!ok)
                {
                    // A mismatched file is deleted so LaunchInstaller cannot be handed it; a
                    // failed delete is ignored.
                    try { File.Delete(localPath); } catch { }
                    result.ErrorMessage = "SHA-256 doğrulanamadı! Dosya silindi.";
                    progress?.Report(new DownloadProgress
                    {
                        Phase = "error",
                        ErrorMessage = result.ErrorMessage,
                    });
                    return result;
                }
            }
            else
            {
                result.Sha256Verified = null;
            }

            // The final report uses the size on disk for both counts, so PercentComplete reads 100
            // even when Content-Length was missing.
            var fileSize = new FileInfo(localPath).Length;
            progress?.Report(new DownloadProgress
            {
                BytesReceived = fileSize,
                TotalBytes = fileSize,
                Phase = "done",
            });

            result.LocalPath = localPath;
            result.Success = true;
            return result;
        }
        catch (OperationCanceledException)
        {
            // Cancellation sends no "error" progress report; the caller learns of it only from the
            // returned result.
            result.ErrorMessage = "İndirme iptal edildi";
            return result;
        }
        catch (Exception ex)
        {
            result.ErrorMessage = ex.Message;
            progress?.Report(new DownloadProgress
            {
                Phase = "error",
                ErrorMessage = ex.Message,
            });
            return result;
        }
    }

    /// <summary>İndirilen installer'ı yönetici yetkisiyle çalıştırır. <paramref name="silent"/> ve MSI değilse,
    /// ana süreç kapanana kadar bekleyip installer'ı sessiz parametrelerle başlatan bir PowerShell betiği kullanılır;
    /// betik yazılamazsa installer doğrudan çalıştırılır.</summary>
    public bool LaunchInstaller(string localInstallerPath, bool silent = false)
    {
        if (string.IsNullOrWhiteSpace(localInstallerPath) || !File.Exists(localInstallerPath)) return false;
        try
        {
            var ext = Path.GetExtension(localInstallerPath).ToLowerInvariant();

            // MSI packages skip the waiter script and always go through msiexec below.
            if (silent && ext != ".msi")
            {
                // Çalışan süreç açıkken installer dosyalarını değiştiremez; bekleyici betik süreç bitene
                // kadar (en çok 120 sn) bekler, ardından kurulumu sessizce başlatır.
                var waiterScript = WriteUpdateWaiterScript(localInstallerPath);
                if (waiterScript is not null)
                {
                    // The script runs elevated and hidden and receives this process's id, so it
                    // can wait for the app to close before the installer replaces its files.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{waiterScript}\" "
                                  + $"-ProcId {Process.GetCurrentProcess().Id} -Installer \"{localInstallerPath}\"",
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Hidden,
                    });
                    // True means only that PowerShell was started; the installer's outcome is not
                    // observed.
                    return true;
                }
                // waiter oluşturulamadı -> mevcut (eski) davranışa düş
            }

            // Yönetici yetkisi için UseShellExecute=true + runas.
            var psi = new ProcessStartInfo { UseShellExecute = true, Verb = "runas" };
            if (ext == ".msi")
            {
                psi.FileName = "msiexec";
                // Silent MSI installs use /quiet /norestart; otherwise /qb shows a basic progress
                // UI.
                psi.Arguments = silent ? "/i \"" + localInstallerPath + "\" /quiet /norestart"
                                       : "/i \"" + localInstallerPath + "\" /qb";
            }
            else
            {
                psi.FileName = localInstallerPath;

                // These switches match the ones the waiter script passes, so both silent paths run
                // the installer the same way.
                if (silent)
                    psi.Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /FORCECLOSEAPPLICATIONS /NOCANCEL";
            }

            Process.Start(psi);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Ana sürecin kapanmasını bekleyen, ardından installer'ı sessiz başlatan ve sonunda kendini silen
    /// PowerShell betiğini installer'ın klasörüne yazar.
    /// Başarısız olursa null döndürür.
    /// </summary>
    private static string? WriteUpdateWaiterScript(string installerPath)
    {
        try
        {
            var dir = Path.GetDirectoryName(installerPath);
            if (string.IsNullOrEmpty(dir)) dir = Path.GetTempPath();
            // Written next to the installer, overwriting any earlier copy; an installer path with
            // no directory puts it in the temp folder.
            var script = Path.Combine(dir, "calvarix-update-apply.ps1");
            // Waits up to 120 seconds for the process, pauses 800 ms, runs the installer and waits
            // for it, then deletes the script; each step swallows its own errors.
            File.WriteAllText(script, @"param([int]$ProcId,[string]$Installer)
try { Wait-Process -Id $ProcId -Timeout 120 -ErrorAction SilentlyContinue } catch {}
Start-Sleep -Milliseconds 800
try { Start-Process -FilePath $Installer -ArgumentList '/VERYSILENT','/SUPPRESSMSGBOXES','/NORESTART','/FORCECLOSEAPPLICATIONS','/NOCANCEL' -Wait } catch {}
try { Remove-Item -LiteralPath $PSCommandPath -Force -ErrorAction SilentlyContinue } catch {}
");
            return script;
        }
        catch
        {
            return null;
        }
    }

    public static string ComputeSha256(string filePath)
    {
        using var sha = SHA256.Create();
        // A missing or locked file throws here; inside DownloadAndVerifyAsync that ends in the
        // general catch.
        using var stream = File.OpenRead(filePath);
        var hash = sha.ComputeHash(stream);
        // Gives 64 uppercase hex characters.
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Assembly'den ürün sürümünü okur: önce AssemblyInformationalVersion (sondaki "+hash" eki atılır),
    /// yoksa dosyanın FileVersion değeri. Yer tutucu sürümler (1.0.0, 1.0.0.0, 0.0.0...) atlanır;
    /// hiçbiri bulunamazsa null döner.
    /// </summary>
    public static string? ReadProductVersion(Assembly? asm)
    {
        if (asm is null) return null;

        try
        {
            var info = asm.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
            var raw = info?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var clean = raw;
                var plus = clean.IndexOf('+');
                // "1.4.21+abc123" becomes "1.4.21"; a '+' at index 0 is left in place.
                if (plus > 0) clean = clean[..plus];
                clean = clean.Trim();
                if (!string.IsNullOrWhiteSpace(clean) && !IsPlaceholderVersion(clean))
                    return clean;
            }
        }
        catch { }

        try
        {
            // Location can be empty for an assembly loaded from memory, so the FileVersion
            // fallback is skipped then.
            var file = asm.Location;
            if (!string.IsNullOrEmpty(file))
            {
                var fvi = FileVersionInfo.GetVersionInfo(file);
                var fileVersion = fvi.FileVersion;
                if (!string.IsNullOrWhiteSpace(fileVersion) && !IsPlaceholderVersion(fileVersion))
                    return fileVersion;
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Gerçek sürüm sayılmayan varsayılan/yer tutucu değerler.
    /// </summary>
    private static bool IsPlaceholderVersion(string v) =>
        v == "1.0.0" || v == "1.0.0.0" || v.StartsWith("0.0.0");

    private static string GetEntryVersion()
    {
        try
        {
            // Falls back to the executing assembly when there is no entry assembly, as can happen
            // when the host is not a managed executable.
            var raw = ReadProductVersion(Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly());
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var parts = raw.Split('.');
                // Görsel tutarlılık için ilk üç hane alınır (1.4.21.0 -> 1.4.21).
                if (parts.Length >= 3)
                    return $"{parts[0]}.{parts[1]}.{parts[2]}";
                return raw;
            }
        }
        catch { }
        // "0.0.0" is below 0.0.1, so GuncellemeKurali.GelistirmeDerlemesi treats a build without a
        // usable version as a development build.
        return "0.0.0";
    }

    /// <summary>
    /// İki SemVer benzeri sürümü ilk üç hane üzerinden sayısal karşılaştırır:
    ///   "1.4"      -&gt; [1,4,0]
    ///   "1.4.21"   -&gt; [1,4,21]
    ///   "1.4.21-beta" -&gt; [1,4,21]  (ön-sürüm etiketi atılır)
    ///   "v2.5.89"  -&gt; [2,5,89]
    /// Ön-sürüm etiketi sıralamaya katılmaz: "1.4.21-beta" ile "1.4.21" eşit sayılır.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        // An empty string sorts below any non-empty one, and two empty strings are equal.
        if (string.IsNullOrEmpty(a)) return string.IsNullOrEmpty(b) ? 0 : -1;
        if (string.IsNullOrEmpty(b)) return 1;
        var va = ParseSemver(a);
        var vb = ParseSemver(b);
        for (int i = 0; i < 3; i++)
        {
            if (va[i] > vb[i]) return 1;
            if (va[i] < vb[i]) return -1;
        }
        return 0;
    }

    private static int[] ParseSemver(string v)
    {
        var t = v.Trim().TrimStart('v', 'V');
        // Empty segments are dropped, so "1..4" parses as [1,4,0].
        var parts = t.Split('.', StringSplitOptions.RemoveEmptyEntries);
        var nums = new int[3];
        for (int i = 0; i < 3 && i < parts.Length; i++)
        {
            // "21-beta" gibi parça olabilir; '-' öncesini al, ardından int parse (failed=0)
            var p = parts[i];
            var dash = p.IndexOfAny(new[] { '-', '+' });
            // dash > 0 keeps a segment that starts with '-' or '+' whole; TryParse then decides
            // its value.
            if (dash > 0) p = p[..dash];
            // A segment that does not parse, such as "x", leaves 0 in that slot.
            int.TryParse(p, out nums[i]);
        }
        return nums;
    }

    public class DownloadProgress
    {
        public long BytesReceived { get; set; }
        public long? TotalBytes { get; set; }
        public double PercentComplete
        {
            get
            {
                // An unknown or zero total gives 0 instead of a division by zero; 40960 of 81920
                // bytes gives 50.
                if (TotalBytes is null or <= 0) return 0;
                return (BytesReceived * 100.0) / TotalBytes.Value;
            }
        }
        public string Phase { get; set; } = "";
        public string? ErrorMessage { get; set; }
    }

    public class DownloadResult
    {
        public string? LocalPath { get; set; }
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        /// <summary>
        /// True means the hash matched and null means the manifest had none; a failed check returns
        /// false, with Success false as well.
        /// </summary>
        public bool? Sha256Verified { get; set; }
    }
}
