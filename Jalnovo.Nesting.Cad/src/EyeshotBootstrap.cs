/*
 * Prepares the Eyeshot CAD library for use. One method unlocks its license at most once per
 * process, using a runtime key fetched from a relay. The other returns the x64 DWG translator
 * assembly, loading it from the application folder if needed. The unlock state lives in static
 * fields guarded by a one-slot semaphore.
 */
using System.IO;
using System.Linq;
using devDept;
using JALNOVO.Core.Services;

namespace Jalnovo.Nesting.Cad;

/// <summary>CAD işlem ömrü için Eyeshot lisans tutacağı.</summary>
public static class EyeshotBootstrap
{
    private static readonly SemaphoreSlim Kilit = new(1, 1);
    private static bool _acildi;

    /// <summary>Eyeshot lisans kilidini bir kez açar.</summary>
    public static async Task EnsureUnlockedAsync(CancellationToken ct = default)
    {
        if (_acildi) return;
        await Kilit.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // This is checked again after taking the lock because another caller may have finished
            // unlocking while this one waited.
            if (_acildi) return;
            var key = await DevDeptLicenseRelay.GetRuntimeKeyAsync(null).ConfigureAwait(false);
            if (string.IsNullOrEmpty(key))
                throw new InvalidOperationException("Eyeshot çalışma zamanı anahtarı alınamadı.");
            try
            {
                // It calls Unlock(string) through reflection when that method is found and
                // otherwise calls it directly.
                var unlock = typeof(LicenseManager).GetMethod("Unlock", new[] { typeof(string) });
                if (unlock is not null) unlock.Invoke(null, new object?[] { key });
                else LicenseManager.Unlock(key);
            }
            finally { DevDeptLicenseRelay.TryZeroString(ref key); }
            // This is set only after a successful unlock, so if an exception is thrown, later
            // calls can try again.
            _acildi = true;
        }
        finally { Kilit.Release(); }
    }

    /// <summary>x64 DWG çevirmen asamblesini döner; yüklü değilse uygulama klasöründen yükler.</summary>
    public static System.Reflection.Assembly LoadX64TranslatorAssembly()
    {
        // An assembly that is already loaded is reused, matched by name ignoring case, so it is
        // not loaded a second time.
        var mevcut = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a =>
            a.GetName().Name?.Equals("devDept.Eyeshot.x64.v2023", StringComparison.OrdinalIgnoreCase) == true);
        if (mevcut is not null) return mevcut;

        var yol = Path.Combine(AppContext.BaseDirectory, "devDept.Eyeshot.x64.v2023.dll");
        if (!File.Exists(yol))
            throw new FileNotFoundException(
                "DWG okuyucu asamblesi bulunamadı (devDept.Eyeshot.x64.v2023.dll). Uygulama çıktısına x64 çevirmen dosyaları kopyalanmamış.",
                yol);
        return System.Reflection.Assembly.LoadFrom(yol);
    }
}
