using System;
using System.Globalization;
using System.IO;

namespace CalvaRix.LicenseClient.Licensing;

/// <summary>
/// Etkin zaman damgası — sistem saatine GÜVENİLMEYEN, gözlemlenmiş-geçerli zaman kanalı.
///
/// <para>Saati GERİ almaya karşı, yalnızca ileri yürüyen ve dosyada saklanan bir damga tutar;
/// etkin zaman hiçbir zaman bu damganın gerisine düşmez.</para>
/// </summary>
public sealed class ZamanDamgasi
{
    private readonly string _yol;
    private readonly object _kilit = new();
    private DateTime? _bellek;                 // dosya I/O azaltmak için süreçle-sınırlı önbellek

    // Yazma eşiği: bir saatten az ilerleme yok sayılır — damga dosyası en fazla saatte bir değişir.
    private static readonly TimeSpan YazmaEsigi = TimeSpan.FromHours(1);

    public ZamanDamgasi(string productSlug)
        : this(productSlug, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) { }

    /// <summary>Test/izole senaryolar için kök dizin dışarıdan verilir.</summary>
    internal ZamanDamgasi(string productSlug, string kokDizin)
    {
        var dizin = Path.Combine(kokDizin, "CalvaRix", productSlug);
        // On failure the path is still set; later writes fail silently and reads find no file.
        try { Directory.CreateDirectory(dizin); } catch { /* yazma olmadan da çalışır */ }
        _yol = Path.Combine(dizin, "zaman.damga");
    }

    /// <summary>
    /// <b>Etkin zaman</b> (UTC): max(sistem saati, gözlemlenmiş damga).
    /// Zaman yolculuğunda (saat geri alınırken damga yürüdüyse) damga kazanır.
    /// <b>Tüm yetki kararları bunu kullanmalı, DateTime.UtcNow DEĞİL</b>.
    /// </summary>
    public DateTime EtkinZaman()
    {
        var simdi = DateTime.UtcNow;
        var damga = Oku();
        return (damga is { } d && d > simdi) ? d : simdi;
    }

    /// <summary>
    /// Saklı damga sistem saatinden <paramref name="esik"/>'ten (varsayılan 24 saat) fazla
    /// ilerideyse saat geri alınmış sayılır. Damga yoksa false.
    /// </summary>
    public bool GeriAlinmisMi(TimeSpan? esik = null)
    {
        if (Oku() is not { } damga) return false;
        return damga - DateTime.UtcNow > (esik ?? TimeSpan.FromHours(24));
    }

    /// <summary>
    /// Gözlenen zamanı (verilmişse <paramref name="tavan"/> ile sınırlayarak) damgaya işler.
    /// Damga yalnızca ileri ve en az <see cref="YazmaEsigi"/> kadar ilerleyince yazılır.
    /// </summary>
    public void Ilerlet(DateTime gozlenen, DateTime? tavan = null)
    {
        // Only Local is converted; Unspecified values are compared as they stand.
        if (gozlenen.Kind == DateTimeKind.Local) gozlenen = gozlenen.ToUniversalTime();
        if (tavan is { } t && gozlenen > t) gozlenen = t;
        lock (_kilit)
        {
            var mevcut = OkuIcten();
            // Backward steps also give a negative difference and return here; e.g. stored 10:00,
            // observed 10:59 is dropped, observed 11:00 is written.
            if (mevcut is { } m0 && gozlenen - m0 < YazmaEsigi) return;
            if (mevcut is { } m && gozlenen <= m) return;
            // Memory is set before the write, so a failed write still advances the stamp for this
            // process.
            _bellek = gozlenen;
            try { File.WriteAllText(_yol, gozlenen.ToString("O")); } catch { /* salt ileri; durum bellekte tutulur */ }
        }
    }

    /// <summary>Şu an saklı damga (UTC) ya da yoksa null.</summary>
    public DateTime? Oku()
    {
        lock (_kilit) return OkuIcten();
    }

    private DateTime? OkuIcten()
    {
        // A loaded stamp is never reread, but a null result is, so a missing or unreadable file is
        // checked again on every call.
        if (_bellek is { } b) return b;
        try
        {
            if (!File.Exists(_yol)) return _bellek = null;
            var satir = File.ReadAllText(_yol).Trim();
            if (DateTime.TryParse(satir, null, DateTimeStyles.RoundtripKind, out var d))
                return _bellek = d.Kind == DateTimeKind.Utc ? d : d.ToUniversalTime();
            return _bellek = null;
        }
        catch { return _bellek = null; }
    }
}
