/*
 * Sends automatic crash reports and manual feedback as JSON POSTs to a configured endpoint, and
 * reads the end of a log file. Configure stores the options in one static field; Report and
 * ReportManual read it and build the payload from truncated text, the optional providers, a
 * machine id and an OS string. Both send synchronously and never throw. Report shares a
 * lock-guarded timestamp that lets at most one automatic report through per 60 seconds, while
 * ReportManual has no limit and returns whether the server answered with a success status.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CalvaRix.DesktopSecurity;

/// <summary>
/// Masaüstü eklenti otomatik çökme raporu + manuel geri bildirim istemcisi.
/// Sunucu: POST {Endpoint}  { productSlug, version, kanal, baslik, mesaj, logTail?, email?, machineId, os }.
///
/// Kanal çağıran tarafından verilir; manuel geri bildirim "manual" kanalıyla gider.
/// Ana uygulama Configure() ile VersionProvider/LogTailProvider/EmailProvider verir; log kuyruğu çağrı başına
/// okunur. Ağ hatası/timeout asla eklentiyi düşürmez; otomatik raporlarda 60 sn kota.
/// </summary>
public sealed class CrashReporterOptions
{
    /// <summary>
    /// A blank endpoint turns reporting off: IsConfigured is false, Report returns at once and
    /// ReportManual returns false.
    /// </summary>
    public string Endpoint { get; init; } = "";
    public string ProductName { get; init; } = "";
    /// <summary>
    /// When null, GetVersion falls back to the entry assembly's version; a null result or a throw
    /// becomes "?".
    /// </summary>
    public Func<string>? VersionProvider { get; init; }
    public Func<string>? EmailProvider { get; init; }
    /// <summary>
    /// Called once per report, so the tail is as fresh as the moment of sending; ReadFileTail fits
    /// this shape when wrapped in a lambda.
    /// </summary>
    public Func<string>? LogTailProvider { get; init; }
}

public static class DesktopCrashReporter
{
    /// <summary>
    /// ReadFileTail seeks this many bytes back from the end of the file.
    /// </summary>
    private const int LogTailChars = 30000;
    /// <summary>
    /// Shared by all callers; each send method copies it into a local first, so a Configure call in
    /// the middle of a send does not mix two option sets.
    /// </summary>
    private static CrashReporterOptions? _opt;

    public static void Configure(CrashReporterOptions options)
    {
        _opt = options;
    }

    public static bool IsConfigured => _opt is not null && !string.IsNullOrWhiteSpace(_opt.Endpoint);

    /// <summary>Otomatik çökme/başarısız istisna raporu (sessiz; throw etmez).</summary>
    public static void Report(string kanal, string source, Exception ex)
    {
        var opt = _opt;
        if (opt is null || string.IsNullOrWhiteSpace(opt.Endpoint)) return;
        try
        {
            lock (_gate)
            {
                // The timestamp is set before the POST, so a report that then fails still uses up
                // the window, and a second crash 20 seconds later is dropped.
                if ((DateTime.UtcNow - _lastSentUtc).TotalSeconds < 60) return; // flood koruma
                _lastSentUtc = DateTime.UtcNow;
            }

            // The title is source, exception type name and message, e.g. "Loader: IOException:
            // disk full", cut to 490 characters.
            var payload = JsonSerializer.Serialize(new
            {
                productSlug = opt.ProductName,
                version = GetVersion(opt),
                kanal,
                baslik = Truncate($"{source}: {ex.GetType().Name}: {ex.Message}", 490),
                mesaj = Truncate(FlattenException(ex), 19000),
                logTail = SafeInvoke(opt.LogTailProvider),
                email = SafeInvoke(opt.EmailProvider),
                machineId = GetMachineId(),
                os = GetOsInfo(),
            });

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            // The response is discarded; with the 3-second timeout a slow server costs the caller
            // at most about that long, and any failure lands in the empty catch.
            _ = http.PostAsync(opt.Endpoint, content).GetAwaiter().GetResult();
        }
        catch
        {
            // sessiz - eklentinin devam etmesi önemli
        }
    }

    /// <summary>Manuel geri bildirim raporu (UI mesajı). Başarı döner; hata olursa sessizce false (UI kendi durumunu gösterir).</summary>
    public static bool ReportManual(string baslik, string mesaj, bool includeLog)
    {
        var opt = _opt;
        if (opt is null || string.IsNullOrWhiteSpace(opt.Endpoint)) return false;
        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                productSlug = opt.ProductName,
                version = GetVersion(opt),
                kanal = "manual",
                baslik = Truncate(string.IsNullOrWhiteSpace(baslik) ? "Geri bildirim" : baslik, 490),
                mesaj = Truncate(mesaj ?? "", 19000),
                logTail = includeLog ? SafeInvoke(opt.LogTailProvider) : null,
                email = SafeInvoke(opt.EmailProvider),
                machineId = GetMachineId(),
                os = GetOsInfo(),
            });

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            // Only a 2xx status counts as success; a timeout or network error reaches the catch
            // and gives false.
            using var response = http.PostAsync(opt.Endpoint, content).GetAwaiter().GetResult();
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Başka bir süreç tarafından açık tutulan dosyalar için de çalışan log kuyruğu okuyucusu.</summary>
    public static string? ReadFileTail(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // For a 100000-byte file the read starts at 70000; a shorter file is read from 0.
            // FileShare.ReadWrite lets this open succeed while a logger still holds the file for
            // writing.
            var start = Math.Max(0, fs.Length - LogTailChars);
            fs.Seek(start, SeekOrigin.Begin);
            using var reader = new StreamReader(fs, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch
        {
            return null;
        }
    }

    private static string GetVersion(CrashReporterOptions opt)
    {
        try
        {
            if (opt.VersionProvider is not null) return opt.VersionProvider.Invoke() ?? "?";
            return System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "?";
        }
        catch { return "?"; }
    }

    private static string? GetMachineId()
    {
        try
        {
            // Lisans istemcisiyle aynı makine kimliği.
            return CalvaRix.LicenseClient.MachineIdProvider.Get(null);
        }
        catch { return null; }
    }

    private static string GetOsInfo()
    {
        try { return Environment.OSVersion.VersionString + " (" + (Environment.Is64BitOperatingSystem ? "x64" : "x86") + ")"; }
        catch { return "?"; }
    }

    private static string? SafeInvoke(Func<string>? f)
    {
        try { return f?.Invoke(); }
        catch { return null; }
    }

    private static string FlattenException(Exception ex)
    {
        var sb = new StringBuilder();
        var current = ex;
        var depth = 0;
        // Walks at most six levels down the InnerException chain, writing a "--- Inner ---"
        // separator only when another level follows.
        while (current is not null && depth++ < 6)
        {
            sb.AppendLine($"{current.GetType().FullName}: {current.Message}");
            sb.AppendLine(current.StackTrace ?? "(stack yok)");
            current = current.InnerException;
            if (current is not null) sb.AppendLine("--- Inner ---");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Counts UTF-16 characters; callers pass non-null text, and ReportManual substitutes "" for a
    /// null message.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max];

    /// <summary>
    /// MinValue makes the first automatic report always pass the 60-second check.
    /// </summary>
    private static DateTime _lastSentUtc = DateTime.MinValue;
    private static readonly object _gate = new();
}
