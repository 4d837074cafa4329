/*
 * Turns a DXF or DWG file, or a list of Eyeshot entities that are already loaded, into one part
 * summary: its size in millimetres, its closed outlines as points and segments, and warnings.
 * ImportAsync checks the path and extension, unlocks the CAD kernel and then runs ImportCore on
 * the thread pool. ImportCore opens the file through the reader chain in TryReaders, turns the
 * drawing unit into a millimetre factor and explodes block references. ExtractPart samples each
 * curve, joins open pieces whose ends touch, picks the largest closed loop as the main contour and
 * measures only the contours inside its box. One warning list is passed through all these steps
 * and ends up on the result, and engine exceptions come back as error results.
 */
using System.Globalization;
using System.IO;
using Jalnovo.Nesting.Engine.Models;
using devDept.Eyeshot.Entities;
using devDept.Eyeshot.Translators;
using devDept.Geometry;

namespace Jalnovo.Nesting.Cad;

/// <summary>
/// CAD açma: DXF/DWG → parça özeti.
///
/// <para>Okuyucu sırası: <c>ReadDXF</c> (yalnız .dxf) → reflection ile <c>ReadAutodesk</c>
/// → <c>ReadDWG</c> (yedek). Blok ref'ler <c>ExplodeDeep</c> ile patlatılır. Okumadan önce
/// <c>EyeshotBootstrap.EnsureUnlockedAsync</c> çağrılır.</para>
///
/// <para>Motor exception'ı yukarı sızmaz → hata sonucu. Ana kontur = en büyük alanlı kapalı
/// döngü; ana sınır kutusu içindeki diğer kapalı konturlar aynı parçanın iç delikleri sayılır
/// ve <see cref="CadImportResult"/> ile ayrı konturlar olarak teslim edilir.</para>
/// </summary>
public static class CadImportService
{
    /// <summary>Örneklenmiş tek kontur: noktalar, kapalılık, sınır kutusu ve segmentler.</summary>
    private sealed record Kontur(
        List<(double x, double y)> Noktalar, bool Kapali,
        double MinX, double MinY, double MaxX, double MaxY,
        List<KonturSegmenti> Segmentler)
    {
        /// <summary>Nokta dizisinin (shoelace) alanı.</summary>
        public double Alan()
        {
            // Shoelace sum of cross products of consecutive points, with the last point wrapping
            // to the first. Example: the square (0,0),(10,0),(10,10),(0,10) gives 0+100+100+0 =
            // 200, halved to an area of 100. Taking the absolute value makes the area the same for
            // clockwise and counter-clockwise point order.
            double toplam = 0;
            for (var i = 0; i < Noktalar.Count; i++)
            {
                var (ax, ay) = Noktalar[i];
                var (bx, by) = Noktalar[(i + 1) % Noktalar.Count];
                toplam += ax * by - bx * ay;
            }
            return Math.Abs(toplam) / 2.0;
        }

        /// <summary>Bu kontur, <paramref name="dis"/> konturun sınır kutusunun
        /// (<paramref name="tol"/> tolerans payıyla) içinde mi?</summary>
        public bool BboxIcinde(Kontur dis, double tol) =>
            MinX >= dis.MinX - tol && MinY >= dis.MinY - tol
            && MaxX <= dis.MaxX + tol && MaxY <= dis.MaxY + tol;
    }

    internal const double KirisToleransMm = 0.05; // 50 µm — eğri örnekleme kiriş sapma toleransı
    /// <summary>
    /// The parameter range is first cut into this many equal intervals, so a curve whose midpoints
    /// all lie on their chords still yields the start point plus up to this many end points.
    /// </summary>
    private const int BaslangicAralik = 8;
    /// <summary>
    /// Subdivision depth allowed inside one initial interval; depth 10 allows at most 1024 pieces
    /// per interval.
    /// </summary>
    private const int MaksDerinlik = 10;
    /// <summary>
    /// Once the output list holds this many points, each pending subdivision call adds only its end
    /// point and stops refining, so the list can grow slightly past this count.
    /// </summary>
    private const int MaksNokta = 4096;
    /// <summary>Blok ExplodeDeep derinlik sınırı — kendine dönüşlü blok kaydına karşı.</summary>
    private const int MaksBlokDerinligi = 5;

    /// <summary>Arayüz girişi: yol → parça özeti (uyarılarıyla).</summary>
    public static async Task<CadImportResult> ImportAsync(string filePath, CancellationToken ct = default)
    {
        // The bare file name is used in every error message, so users see the name without the
        // folder.
        string ad = Path.GetFileName(filePath);
        if (!File.Exists(filePath))
            return CadImportResult.FromHata($"{ad}: dosya bulunamadı.");
        // The extension is lower-cased without its dot, so ".DXF" becomes "dxf" and passes the
        // check.
        string ext = Path.GetExtension(filePath).TrimStart('.').ToLowerInvariant();
        if (ext is not ("dxf" or "dwg"))
            return CadImportResult.FromHata($"{ad}: desteklenmeyen uzantı (yalnız .dxf ve .dwg).");
        try
        {
            // Any failure here, cancellation included, becomes an error result rather than an
            // exception.
            await EyeshotBootstrap.EnsureUnlockedAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return CadImportResult.FromHata($"CAD çekirdeği başlatılamadı: {ex.Message}");
        }
        // The token is passed only to Task.Run, so it can stop the work before it starts but not
        // while ImportCore is running.
        return await Task.Run(() => ImportCore(filePath, ext, ad), ct).ConfigureAwait(false);
    }

    /// <summary>Hazır Eyeshot nesnelerinden parça özeti (dosya okunmadan); ünite çarpanı
    /// çağırandan gelir.</summary>
    public static CadImportResult FromEntities(IReadOnlyList<Entity> entities, double mmFactor, string kod,
        string birimKaynagi = "harici")
    {
        try
        {
            // No file is read here, so the warning list starts empty and the path stored on the
            // part is an empty string.
            return ExtractPart(entities.ToList(), mmFactor, birimKaynagi, new List<string>(), kod, "");
        }
        catch (Exception ex)
        {
            return CadImportResult.FromHata($"{kod}: geometri çıkarma hatası — {Kisalt(ex.Message)}");
        }
    }

    /// <summary>Eyeshot okuyucu + blok patlatma + ünite çarpanı; parça çıkarımı
    /// <see cref="ExtractPart"/>.</summary>
    private static CadImportResult ImportCore(string filePath, string ext, string ad)
    {
        var uyarilar = new List<string>();

        // When TryReaders returns null it has always set hata to the combined messages of every
        // reader it tried.
        ReadFileAsyncWithBlocks? reader = TryReaders(filePath, ext, out string? hata);
        if (reader is null) return CadImportResult.FromHata($"{ad}: {hata}");

        try
        {
            // The unit is read before blocks are exploded, so a unit warning comes before any
            // block warning in the list.
            double mmCarpani = UnitsToMmFactor(reader.Units, uyarilar, out string birimKaynagi);
            var entities = ExplodeBlocks(reader, uyarilar);
            // The part code is the file name without its extension.
            return ExtractPart(entities, mmCarpani, birimKaynagi, uyarilar,
                Path.GetFileNameWithoutExtension(filePath), filePath);
        }
        catch (Exception ex)
        {
            return CadImportResult.FromHata($"{ad}: geometri çıkarma hatası — {Kisalt(ex.Message)}");
        }
    }

    /// <summary>DWG/DXF dosyasını motorla açar (okuyucu sırası <see cref="TryReaders"/> ile aynı).</summary>
    internal static ReadFileAsyncWithBlocks? OkuyucuAc(string filePath, string ext, out string? hata)
        => TryReaders(filePath, ext, out hata);

    private static ReadFileAsyncWithBlocks? TryReaders(string filePath, string ext, out string? hata)
    {
        var denemeler = new List<string>();
        // ReadDXF is tried only for .dxf files; DWG files go straight to ReadAutodesk and then
        // ReadDWG.
        if (ext == "dxf")
        {
            try
            {
                var okuyucu = new ReadDXF(filePath);
                okuyucu.DoWork();
                // A reader that opens the file but returns no entities counts as a failure, so the
                // next reader gets a try and the reason is recorded.
                if (okuyucu.Entities is { Length: > 0 })
                {
                    hata = null;
                    return okuyucu;
                }
                denemeler.Add("Eyeshot DXF okuyucu içerik bulamadı");
            }
            catch (Exception ex)
            {
                denemeler.Add($"Eyeshot DXF okuyucu: {Kisalt(ex.Message)}");
            }
        }

        // ReadAutodesk reflection ile bulunur; bulunamaz veya içerik dönmezse ReadDWG denenir.
        try
        {
            // Returns null when the translator type cannot be found or created; in that case no
            // message is added and ReadDWG is tried next.
            var autodesk = CreateReadAutodesk(filePath);
            if (autodesk is not null)
            {
                autodesk.DoWork();
                if (autodesk.Entities is { Length: > 0 })
                {
                    hata = null;
                    return autodesk;
                }
                denemeler.Add("ReadAutodesk içerik bulamadı (boş çizim olabilir)");
            }
        }
        catch (Exception ex)
        {
            // Calling a constructor through reflection wraps its exception in a
            // TargetInvocationException, so the inner message is preferred when there is one.
            denemeler.Add($"ReadAutodesk: {Kisalt((ex.InnerException ?? ex).Message)}");
        }

        try
        {
            // The null and the two true flags are the same arguments that CreateReadAutodesk
            // passes to the four-argument ReadAutodesk constructor.
            var dwg = new ReadDWG(filePath, null, true, true);
            dwg.DoWork();
            if (dwg.Entities is { Length: > 0 })
            {
                hata = null;
                return dwg;
            }
            denemeler.Add("ReadDWG içerik bulamadı (boş/şifreli/bozuk çizim olabilir)");
        }
        catch (Exception ex)
        {
            denemeler.Add($"ReadDWG: {Kisalt(ex.Message)}");
        }
        // Joins the message of each failed attempt, for example "okunamadı — ReadAutodesk: …;
        // ReadDWG: …."
        hata = $"okunamadı — {string.Join("; ", denemeler)}.";
        return null;
    }

    /// <summary>ReadAutodesk x64 çevirici derlemesinden reflection ile bulunur ve oluşturulur.</summary>
    private static ReadFileAsyncWithBlocks? CreateReadAutodesk(string filePath)
    {
        var asm = EyeshotBootstrap.LoadX64TranslatorAssembly();
        // Looks the type up by its full name first and then by simple name, ignoring case, among
        // the assembly's exported types.
        var tip = asm.GetType("devDept.Eyeshot.Translators.ReadAutodesk")
            ?? asm.GetExportedTypes().FirstOrDefault(
                t => t.Name.Equals("ReadAutodesk", StringComparison.OrdinalIgnoreCase));
        if (tip is null) return null;
        // Prefers the same four-argument constructor signature as ReadDWG; otherwise a
        // one-argument constructor is used through Activator, which throws if none exists, and
        // TryReaders catches that.
        var ctor = tip.GetConstructor(new[] { typeof(string), typeof(string), typeof(bool), typeof(bool) });
        // The "as" cast gives null when the created object is not a ReadFileAsyncWithBlocks, and
        // TryReaders treats that like a type that was not found.
        return (ctor is not null
                ? ctor.Invoke(new object?[] { filePath, null, true, true })
                : Activator.CreateInstance(tip, filePath)) as ReadFileAsyncWithBlocks;
    }

    /// <summary>Blok ref'leri dünya konumunda öz entity'lere açar. Açılamayanlar uyarı
    /// sayacına birikir.</summary>
    private static List<Entity> ExplodeBlocks(ReadFileAsyncWithBlocks reader, List<string> uyarilar)
    {
        var sonuc = new List<Entity>();
        int patlatilamayan = 0;
        // Recursive collector: plain entities go straight to the result, and each block reference
        // is replaced by its exploded contents.
        void Topla(Entity entity, int derinlik)
        {
            if (entity is BlockReference br)
            {
                // The depth counts nested explode levels. A reference met at depth 5 is counted
                // and skipped, so a block that contains itself stops after five rounds instead of
                // recursing without end.
                if (derinlik >= MaksBlokDerinligi || reader.Blocks is null)
                {
                    patlatilamayan++; // derinlik sınırı / blok deposu yok
                    return;
                }
                try
                {
                    // Exploded contents can hold further block references, so every piece goes
                    // back through Topla one level deeper.
                    var acilan = br.ExplodeDeep(reader.Blocks, true);
                    if (acilan is null) { patlatilamayan++; return; }
                    foreach (var e in acilan) Topla(e, derinlik + 1);
                }
                catch
                {
                    patlatilamayan++;
                }
                return;
            }
            sonuc.Add(entity);
        }
        foreach (var e in reader.Entities) Topla(e, 0);
        // All failed references are reported as one warning that gives the total count.
        if (patlatilamayan > 0)
        {
            uyarilar.Add($"{patlatilamayan} blok referansı açılamadı — " +
                "dosyayı CAD'de patlatılmış (explode) kaydedin.");
        }
        return sonuc;
    }

    /// <summary>Açık konturların uç-uca zinciri: uçlar
    /// <c>TOL = max(0.1, köşegen×0.0001)</c> içinde buluşursa birleştirilir; başı ve sonu
    /// buluşan zincir (en az 3 nokta) kapalı kontur sayılır.</summary>
    private static List<Kontur> AcikKonturlariZincirle(List<Kontur> konturlar)
    {
        // Open pieces with fewer than two points take no part in chaining and are dropped from the
        // returned list.
        var kapaliKonturlar = konturlar.Where(k => k.Kapali).ToList();
        var acikKonturlar = konturlar.Where(k => !k.Kapali && k.Noktalar.Count >= 2).ToList();
        // With nothing to chain, the input list is returned unchanged.
        if (acikKonturlar.Count == 0) return konturlar;

        double minX = konturlar.Min(k => k.MinX), minY = konturlar.Min(k => k.MinY);
        double maxX = konturlar.Max(k => k.MaxX), maxY = konturlar.Max(k => k.MaxY);
        // The join tolerance scales with the diagonal of all contours. Example: a 2000×1000
        // drawing has a diagonal of about 2236.07, giving 0.2236; a 300×400 drawing gives
        // 500×0.0001 = 0.05, which is raised to the 0.1 floor.
        double aralik = Math.Sqrt(Math.Pow(maxX - minX, 2) + Math.Pow(maxY - minY, 2));
        double tol = Math.Max(0.1, aralik * 0.0001);
        // Distances are compared squared against this value, so no square root is needed per test.
        double tolKare = tol * tol;

        // Çalışma kopyaları: nokta ve segment dizileri birlikte zincirlenir; ters ekleme
        // her ikisine uygulanır (KonturSegmenti.TersCevir yön tersleme).
        var acikZincir = new List<(List<(double x, double y)> nokta, List<KonturSegmenti> segment)>(
            acikKonturlar.Select(a => (nokta: a.Noktalar.ToList(), segment: a.Segmentler.ToList())));
        // Closed contours pass through untouched and come first in the result; the chains are
        // appended after them.
        var sonuc = new List<Kontur>(kapaliKonturlar);

        // Reversing a piece means reversing the order of its segments and flipping each one, so
        // the segment list keeps following the point list.
        List<KonturSegmenti> Ters(List<KonturSegmenti> dizi)
        {
            var ters = new List<KonturSegmenti>(dizi.Count);
            for (var i = dizi.Count - 1; i >= 0; i--) ters.Add(dizi[i].TersCevir());
            return ters;
        }

        while (acikZincir.Count > 0)
        {
            // The first remaining piece starts a new chain and is removed, so each piece ends up
            // in exactly one chain.
            var (zincirNoktalari, zincirSegmentleri) = acikZincir[0];
            acikZincir.RemoveAt(0);
            bool artti = true;
            while (artti)
            {
                artti = false;
                // Both chain ends are read again on each pass, because every join moves one of
                // them.
                var (curStart, curEnd) = (zincirNoktalari[0], zincirNoktalari[zincirNoktalari.Count - 1]);
                for (var i = 0; i < acikZincir.Count; i++)
                {
                    var (a1, a2) = (acikZincir[i].nokta[0], acikZincir[i].nokta[acikZincir[i].nokta.Count - 1]);
                    // Four cases in this order: the chain end meets a piece's start (append as
                    // is), the chain end meets its end (append reversed), the chain start meets
                    // its end (prepend as is), the chain start meets its start (prepend reversed).
                    // The shared point is added only once.
                    if (Dist2(curEnd, a1) <= tolKare)
                    { zincirNoktalari.AddRange(acikZincir[i].nokta.Skip(1)); zincirSegmentleri.AddRange(acikZincir[i].segment); }
                    else if (Dist2(curEnd, a2) <= tolKare)
                    { for (int k = acikZincir[i].nokta.Count - 2; k >= 0; k--) zincirNoktalari.Add(acikZincir[i].nokta[k]);
                      // Points are walked backwards from the next-to-last one, so the touching end
                      // point is not doubled.
                      zincirSegmentleri.AddRange(Ters(acikZincir[i].segment)); }
                    else if (Dist2(curStart, a2) <= tolKare)
                    { zincirNoktalari.InsertRange(0, acikZincir[i].nokta.Take(acikZincir[i].nokta.Count - 1));
                      // Take(Count-1) leaves out the piece's last point, which matches the current
                      // chain start.
                      zincirSegmentleri.InsertRange(0, acikZincir[i].segment); }
                    else if (Dist2(curStart, a1) <= tolKare)
                    { var revAcik = acikZincir[i].nokta.ToList(); revAcik.Reverse();
                      zincirNoktalari.InsertRange(0, revAcik.Take(revAcik.Count - 1));
                      // The piece is reversed first, so its last point is now the shared one and
                      // is dropped the same way.
                      zincirSegmentleri.InsertRange(0, Ters(acikZincir[i].segment)); }
                    else continue;
                    // After a join the scan starts over from index 0 with the new ends; when
                    // several pieces touch, the first one in list order wins.
                    acikZincir.RemoveAt(i);
                    artti = true;
                    break;
                }
            }
            // Başlangıç/bitiş tol içinde buluşuyorsa KAPALI say.
            bool yeniKapali = zincirNoktalari.Count >= 3 && Dist2(zincirNoktalari[0], zincirNoktalari[zincirNoktalari.Count - 1]) <= tolKare;
            // A closed chain loses its repeated end point only when it differs from the first
            // point; an exactly equal copy stays, and it adds nothing to the shoelace area.
            if (yeniKapali && Dist2(zincirNoktalari[0], zincirNoktalari[zincirNoktalari.Count - 1]) > 0.0) zincirNoktalari.RemoveAt(zincirNoktalari.Count - 1);
            double nMinX = zincirNoktalari.Min(p => p.x), nMinY = zincirNoktalari.Min(p => p.y),
                   nMaxX = zincirNoktalari.Max(p => p.x), nMaxY = zincirNoktalari.Max(p => p.y);
            // The chain is marked closed only if at least three points remain after that removal.
            sonuc.Add(new Kontur(zincirNoktalari, yeniKapali && zincirNoktalari.Count >= 3,
                nMinX, nMinY, nMaxX, nMaxY, zincirSegmentleri));
        }
        return sonuc;
    }

    /// <summary>Eyeshot nesnelerinden parça ölçüsü + kapalı kontur + uyarılar.
    /// Ana kontur = en büyük alanlı kapalı döngü; ana sınır kutusu dışında kalan konturlar
    /// ölçüye katılmaz. Sıfır geometri → hata sonucu.</summary>
    private static CadImportResult ExtractPart(List<Entity> entities, double mmFactor,
        string birimKaynagi, List<string> uyarilar, string kod, string dosyaYolu)
    {
        int metinSayisi = 0;
        int desteklenmeyenSayisi = 0;
        var konturlar = new List<Kontur>();
        foreach (Entity entity in entities)
        {
            // Text: çizim anotasyonu — ölçüye katılmaz, ayrı sayılır
            if (entity is Text) { metinSayisi++; continue; }
            // Anything that is not a curve, such as hatches or surfaces, is counted for the
            // warning at the end and is not measured.
            if (entity is not ICurve curve) { desteklenmeyenSayisi++; continue; }
            if (curve.IsPoint) { desteklenmeyenSayisi++; continue; }
            var noktalar = SampleCurve(entity, curve);
            // A curve that yields fewer than two points, for example because its domain is empty
            // or its start point cannot be computed, is also counted as unsupported.
            if (noktalar.Count < 2) { desteklenmeyenSayisi++; continue; }
            // The loop fills the box from the sampled points, not from the entity, so curved
            // pieces are measured within the chord tolerance.
            double minXv = double.MaxValue, minYv = double.MaxValue, maxXv = double.MinValue, maxYv = double.MinValue;
            foreach (var (px, py) in noktalar)
            {
                if (px < minXv) minXv = px; if (py < minYv) minYv = py;
                if (px > maxXv) maxXv = px; if (py > maxYv) maxYv = py;
            }
            // Closedness comes from the curve itself; open pieces may become closed later through
            // chaining.
            konturlar.Add(new Kontur(noktalar, curve.IsClosed, minXv, minYv, maxXv, maxYv,
                SegmentUret(entity, noktalar)));
        }
        if (konturlar.Count == 0)
            return CadImportResult.FromHata($"{kod}: ölçülebilir kontur bulunamadı.");

        // Chaining runs before the main contour is chosen, so a border drawn as separate lines can
        // still become the main outline.
        konturlar = AcikKonturlariZincirle(konturlar);

        // Ana = en büyük alanlı kapalı döngü; diğer kapalı konturlar (iç delik / alternatif görünüş)
        var kapali = konturlar.Where(k => k.Kapali).ToList();
        bool kapaliVar = kapali.Count > 0;
        Kontur? ana = null;
        List<Kontur> sayilan;
        if (kapaliVar)
        {
            // The main contour is the closed loop with the largest shoelace area; on equal areas
            // the earlier one in the list wins.
            Kontur a = kapali.OrderByDescending(k => k.Alan()).First();
            ana = a;
            // Ana sınır kutusu DIŞINDA (tolerans kadar) kalan konturlar ölçüye KATILMAZ
            double tol = Math.Max(a.MaxX - a.MinX, a.MaxY - a.MinY) * 0.001;
            // Open pieces are also kept when their box lies inside the main box, so they can still
            // widen the measured size up to that tolerance.
            sayilan = konturlar.Where(k => ReferenceEquals(k, a) || k.BboxIcinde(a, tol)).ToList();
            // The count covers closed and open contours left outside.
            int disarida = konturlar.Count - sayilan.Count;
            if (disarida > 0)
                uyarilar.Add($"{disarida} kontur ana (en büyük kapalı) konturun dışında kaldığı için " +
                             $"ölçüye katılmadı — dosya çoklu görünüş/antet içeriyor olabilir, ölçüyü kontrol edin.");
            if (kapali.Count > 1)
            {
                // Lists at most the three largest closed loops by area, as width×height in
                // millimetres with invariant-culture formatting.
                string boyutlar = string.Join(", ", kapali.OrderByDescending(k => k.Alan()).Take(3)
                    .Select(k => string.Create(CultureInfo.InvariantCulture,
                        $"{(k.MaxX - k.MinX) * mmFactor:0.#}×{(k.MaxY - k.MinY) * mmFactor:0.#}")));
                uyarilar.Add($"Dosyada {kapali.Count} kapalı kontur var; en büyükleri (mm): {boyutlar}.");
            }
            // Dış kontur kutusunu neredeyse dolduran bir dikdörtgense ve içinde büyük bir kapalı
            // kontur varsa teknik resim çerçevesi/antet uyarısı.
            double dikdortgenAlan = (a.MaxX - a.MinX) * (a.MaxY - a.MinY);
            // The largest other closed loop that was kept inside the main box, if there is one.
            var ic = sayilan.Where(k => !ReferenceEquals(k, a) && k.Kapali)
                .OrderByDescending(k => k.Alan()).FirstOrDefault();
            // Frame test: the main loop fills more than 98% of its own box, so it is nearly a
            // rectangle, and the inner loop covers at least 10% of its area. Example: a 1000×700
            // rectangle with a 400×300 inner loop gives 120000/700000 ≈ 17%, so the warning is
            // added.
            if (dikdortgenAlan > 0 && a.Alan() / dikdortgenAlan > 0.98 && ic is not null
                && ic.Alan() / a.Alan() >= 0.10)
            {
                double icW = (ic.MaxX - ic.MinX) * mmFactor, icH = (ic.MaxY - ic.MinY) * mmFactor;
                uyarilar.Add(string.Create(CultureInfo.InvariantCulture,
                    $"En dış kontur dikdörtgen bir çerçeve — teknik resim antedi olabilir. " +
                    $"İçindeki en büyük kapalı kontur: {icW:0.##} × {icH:0.##} mm. Parça ölçüsünü kontrol edin."));
            }
        }
        else
        {
            sayilan = konturlar;
            // Without a closed loop every contour is measured, and no outline is handed on.
            uyarilar.Add("Kapalı kontur bulunamadı (FI-103) — tüm çizgilerin sınır kutusu " +
                         "kullanıldı, ölçüyü kontrol edin.");
        }

        // Yalnız sayılan konturların kutusu ölçülür.
        double gMinX = sayilan.Min(k => k.MinX), gMinY = sayilan.Min(k => k.MinY),
               gMaxX = sayilan.Max(k => k.MaxX), gMaxY = sayilan.Max(k => k.MaxY);
        // The size is the box of the kept contours times the unit factor; a single horizontal line
        // has a height of 0 and leads to the error below.
        double olcumW = (gMaxX - gMinX) * mmFactor, olcumH = (gMaxY - gMinY) * mmFactor;
        if (olcumW <= 0 || olcumH <= 0)
            return CadImportResult.FromHata($"{kod}: sıfır boyutlu geometri (en={olcumW:0.###}, boy={olcumH:0.###} mm).");
        // The warning about unsupported objects is added after the contour warnings.
        if (desteklenmeyenSayisi > 0) uyarilar.Add($"{desteklenmeyenSayisi} desteklenmeyen nesne (yüzey/tarama vb.) ölçü hesabına katılmadı.");
        // Ana kontur başa, ardından sayılan diğer kapalı konturlar alana göre azalan sırayla.
        var sunulan = new List<Kontur>();
        // When there is no main contour, the list stays empty, so the part carries no outlines
        // even though it has a size.
        if (ana is not null)
        {
            sunulan.Add(ana);
            sunulan.AddRange(sayilan
                .Where(k => !ReferenceEquals(k, ana) && k.Kapali && k.Noktalar.Count >= 3)
                .OrderByDescending(k => k.Alan()));
        }
        // Every outline point and segment is moved so that the lower-left corner of the measured
        // box becomes (0,0) and is then scaled to millimetres; the size is rounded to two
        // decimals.
        return CadImportResult.FromParca(new CadPart
        {
            Kod = kod, DosyaYolu = dosyaYolu,
            EnMm = Math.Round(olcumW, 2), BoyMm = Math.Round(olcumH, 2),
            KapaliKonturVar = kapaliVar, BirimKaynagi = birimKaynagi, MmCarpani = mmFactor,
            Uyarilar = uyarilar,
            Konturlar = sunulan.Select(k => (IReadOnlyList<(double x, double y)>)k.Noktalar
                .Select(p => ((p.x - gMinX) * mmFactor, (p.y - gMinY) * mmFactor)).ToList()).ToList(),
            KonturSegmentleri = sunulan.Select(k =>
                (IReadOnlyList<KonturSegmenti>)k.Segmentler
                    .Select(s => s.OlcekleVeOtele(
                        mmFactor,
                        ox: -gMinX * mmFactor,
                        oy: -gMinY * mmFactor)).ToList()).ToList()
        });
    }

    /// <summary>Nesneden segment dizisi (doğru/yay); tanınmayan tipler örneklenmiş
    /// noktalardan doğru parçalarına çevrilir. Bkz. <see cref="SegmentTopla"/>.</summary>
    private static List<KonturSegmenti> SegmentUret(Entity entity,
        List<(double x, double y)> noktalar)
    {
        // Segments are built separately from the points, so arcs and circles can stay exact where
        // their type is known.
        var hedef = new List<KonturSegmenti>();
        SegmentTopla(entity, noktalar, hedef);
        if (hedef.Count == 0)
            NoktalardanDogrular(noktalar, hedef); // güvenlik ağı — hiç segment yakalanamadı
        return hedef;
    }

    /// <summary>Bilinen eğri tiplerini segmentlere ayrıştırır: <see cref="Arc"/> →
    /// <see cref="YaySegmenti"/> (doğrulanamazsa doğrular), <see cref="Circle"/> → tam yay,
    /// <see cref="CompositeCurve"/> → alt eğriler, <see cref="Line"/> → <see cref="DogruSegmenti"/>,
    /// <see cref="LinearPath"/> → köşe noktaları arası doğrular. Diğer tipler segment üretmez.</summary>
    private static void SegmentTopla(object entity, List<(double x, double y)> noktalar,
        List<KonturSegmenti> hedef)
    {
        switch (entity)
        {
            case Arc arc:
            {
                // The true arc is used only when the sampled points confirm it; otherwise it
                // becomes straight lines between samples.
                var arcYay = YayTuret(arc, noktalar);
                if (arcYay is not null) { hedef.Add(arcYay); break; }
                NoktalardanDogrular(noktalar, hedef);
                break;
            }
            case Circle circle:
            {
                // The start angle is taken from the first sampled point, so the circle segment
                // begins where the sampled points begin; start and end angle are the same.
                double bas = Math.Atan2(noktalar[0].y - circle.Center.Y, noktalar[0].x - circle.Center.X)
                    * 180.0 / Math.PI;
                hedef.Add(new YaySegmenti((circle.Center.X, circle.Center.Y), circle.Radius,
                    bas, bas, true, true));
                break;
            }
            // Only circles inside a composite curve stay round; all other sub-curves, arcs
            // included, become straight lines between their own samples.
            case CompositeCurve cc when cc.CurveList is { Count: > 0 } liste:
                foreach (var c in liste)
                {
                    if (c is null) continue;
                    // Sub-curves that are not entities are sampled through their domain alone.
                    var altNoktalar = c is Entity cEntity ? SampleCurve(cEntity, c) : SampleICurve(c);
                    if (altNoktalar.Count < 2) continue;
                    if (c is Circle) SegmentTopla(c, altNoktalar, hedef);
                    else NoktalardanDogrular(altNoktalar, hedef);
                }
                break;
            case Line line:
                // The Z coordinate is dropped; only X and Y are kept.
                hedef.Add(new DogruSegmenti(
                    (line.StartPoint.X, line.StartPoint.Y),
                    (line.EndPoint.X, line.EndPoint.Y)));
                break;
            case LinearPath:
            {
                // One straight segment per pair of consecutive vertices; no closing segment is
                // added between the last and the first vertex.
                var v = ((Entity)entity).Vertices;
                if (v is { Length: > 1 })
                {
                    for (var i = 0; i < v.Length - 1; i++)
                        hedef.Add(new DogruSegmenti(
                            (v[i].X, v[i].Y),
                            (v[i + 1].X, v[i + 1].Y)));
                }
                break;
            }
        }
    }

    /// <summary>Örneklenmiş noktaların (ilk, orta, son) yayın çemberi üzerinde olduğunu doğrular
    /// ve yön (CCW) bilgisiyle <see cref="YaySegmenti"/> üretir; doğrulanamazsa <c>null</c>.</summary>
    private static YaySegmenti? YayTuret(Arc a, List<(double x, double y)> noktalar)
    {
        // Three points are needed for the start, middle and end check.
        if (noktalar.Count < 3) return null;
        double cx = a.Center.X, cy = a.Center.Y, r = a.Radius;
        if (r <= 0) return null;
        // Each tested point must lie on the circle within max(0.01, 0.1% of the radius). Example:
        // r = 50 allows 0.05 and r = 5 allows 0.01.
        foreach (var (px, py) in new[] { noktalar[0], noktalar[noktalar.Count / 2], noktalar[^1] })
        {
            double d = Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
            if (Math.Abs(d - r) > Math.Max(0.01, r * 0.001)) return null;
        }
        // Yön: orta nokta, başlangıçtan CCW ölçülen açıda bitişten önce geliyorsa yay CCW.
        double baslangicAci = Aci(noktalar[0], cx, cy);
        double ortaAci = Aci(noktalar[noktalar.Count / 2], cx, cy);
        double bitisAci = Aci(noktalar[^1], cx, cy);
        // Direction test: with a start at 0°, middle at 45° and end at 90°, 45 ≤ 90 gives CCW.
        // With a start at 90°, middle at 45° and end at 0°, the CCW distances are 315 and 270, so
        // the arc is clockwise.
        bool ccwAci = CcwFark(baslangicAci, ortaAci) <= CcwFark(baslangicAci, bitisAci) + 1e-9;
        // Both angles are normalised to [0, 360) before they are stored.
        return new YaySegmenti((cx, cy), r, Norm(baslangicAci), Norm(bitisAci), ccwAci, false);

        static double CcwFark(double from, double to)
        {
            // The C# remainder keeps the sign, so a negative remainder is moved up by 360 to give
            // the counter-clockwise distance in [0, 360).
            double f = (to - from) % 360.0;
            return f < 0 ? f + 360.0 : f;
        }
        static double Norm(double aci) { aci %= 360.0; return aci < 0 ? aci + 360.0 : aci; }
        static double Aci((double x, double y) p, double cx, double cy)
            => Math.Atan2(p.y - cy, p.x - cx) * 180.0 / Math.PI;
    }

    /// <summary>
    /// Turns n points into n−1 straight segments; fewer than two points gives none.
    /// </summary>
    private static void NoktalardanDogrular(List<(double x, double y)> noktalar, List<KonturSegmenti> hedef)
    {
        for (int i = 0; i < noktalar.Count - 1; i++)
            hedef.Add(new DogruSegmenti(noktalar[i], noktalar[i + 1]));
    }

    /// <summary>Entity olmayan eğriler için <c>Domain</c> üzerinden uyarlamalı örnekleme.</summary>
    private static List<(double x, double y)> SampleICurve(ICurve curve)
    {
        var xs = new List<(double x, double y)>();
        Interval dom = curve.Domain;
        double low = dom.Low, high = dom.High;
        // An empty, reversed or NaN domain gives an empty list, which the caller treats as nothing
        // sampled.
        if (double.IsNaN(low) || double.IsNaN(high) || high <= low) return xs;
        return OrnekleUyarlamali(curve, low, high);
    }

    /// <summary>Eğriden 2B nokta dizisi: <see cref="LinearPath"/> köşe noktaları doğrudan;
    /// diğer eğriler <c>Domain</c> üzerinden uyarlamalı örneklenir.</summary>
    private static List<(double x, double y)> SampleCurve(Entity entity, ICurve curve)
    {
        var xs = new List<(double x, double y)>();

        // LinearPath: vertices are authoritative.
        if (entity is LinearPath lp && lp.Vertices is { Length: > 1 } vs)
        {
            // Vertices are copied one to one without sampling, with Z dropped.
            foreach (Point3D v in vs)
                xs.Add((v.X, v.Y));
            return xs;
        }

        Interval dom = curve.Domain;
        double low = dom.Low;
        double high = dom.High;
        // Same domain check as in SampleICurve; an empty list makes ExtractPart count the entity
        // as unsupported.
        if (double.IsNaN(low) || double.IsNaN(high) || high <= low) return xs;
        return OrnekleUyarlamali(curve, low, high);
    }

    private static List<(double x, double y)> OrnekleUyarlamali(ICurve curve, double low, double high)
        => OrnekleUyarlamali(t =>
        {
            Point3D p = curve.PointAt(t);
            // A null point is passed on as null, so the sampler skips that parameter.
            if (p is null) return null;
            return (p.X, p.Y);
        }, low, high);

    /// <summary>Uyarlamalı örnekleme: aralık önce <see cref="BaslangicAralik"/> parçaya bölünür;
    /// her parçada orta noktanın kirişten sapması <see cref="KirisToleransMm"/> üstündeyse alt
    /// aralıklarda derinleşilir (<see cref="MaksDerinlik"/> / <see cref="MaksNokta"/> sınırlı).</summary>
    internal static List<(double x, double y)> OrnekleUyarlamali(
        Func<double, (double x, double y)?> nokta, double low, double high)
    {
        var noktalar = new List<(double x, double y)>();
        // If the start point cannot be computed, the result is empty.
        if (nokta(low) is not { } nokta0) return noktalar;
        noktalar.Add(nokta0);
        var bas = nokta0;
        double basT = low;
        for (var i = 1; i <= BaslangicAralik; i++)
        {
            // Interval ends are computed from low each time, not by adding steps, so the last one
            // lands exactly on high.
            double t1 = low + (high - low) * i / BaslangicAralik;
            var p1nullable = nokta(t1);
            // When an interval end cannot be computed, it is skipped and the next interval starts
            // from the last good point, so that piece spans a wider parameter range.
            if (p1nullable is not { } p1) continue;
            // UyarlaBol adds only end points; the start is already in the list, so no point is
            // doubled.
            UyarlaBol(basT, t1, bas, p1, noktalar, 0, nokta);
            bas = p1;
            basT = t1;
        }
        return noktalar;
    }

    /// <summary><paramref name="p"/> noktasının <paramref name="p0"/>→<paramref name="p1"/>
    /// kirişinden dik uzaklığı (kiriş çok kısaysa <paramref name="p0"/>'a uzaklık).</summary>
    private static double KiristenSapma((double x, double y) p, (double x, double y) p0, (double x, double y) p1)
    {
        // Perpendicular distance is the cross product of the chord and the point's offset, divided
        // by the chord length. Example: chord (0,0)→(10,0) and point (5,0.2) give |0 − 10×0.2|/10
        // = 0.2.
        double dx = p1.x - p0.x, dy = p1.y - p0.y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // Below 1e-9 the chord counts as a single point, and plain distance is used to avoid
        // dividing by nearly zero.
        if (len < 1e-9)
            return Math.Sqrt((p.x - p0.x) * (p.x - p0.x) + (p.y - p0.y) * (p.y - p0.y));
        return Math.Abs(dy * (p.x - p0.x) - dx * (p.y - p0.y)) / len;
    }

    private static void UyarlaBol(double t0, double t1, (double x, double y) p0, (double x, double y) p1,
        List<(double x, double y)> cikti, int derinlik, Func<double, (double x, double y)?> nokta)
    {
        // At the limit the piece is accepted as a straight chord, so the end point is still added
        // and the output stays connected.
        if (derinlik >= MaksDerinlik || cikti.Count >= MaksNokta)
        {
            cikti.Add(p1);
            return;
        }
        double tm = (t0 + t1) * 0.5;
        var pmNullable = nokta(tm);
        // If the middle cannot be computed, the chord is accepted rather than split.
        if (pmNullable is not { } pm)
        {
            cikti.Add(p1);
            return;
        }
        // Example: a middle point 0.2 off its chord is above 0.05, so the piece is split; 0.03
        // would be accepted.
        if (KiristenSapma(pm, p0, p1) <= KirisToleransMm)
        {
            // Kiriş yeterince yakın: orta nokta eklenmez.
            cikti.Add(p1);
            return;
        }
        // The left half is handled before the right half, so points are added in parameter order.
        UyarlaBol(t0, tm, p0, pm, cikti, derinlik + 1, nokta);
        UyarlaBol(tm, t1, pm, p1, cikti, derinlik + 1, nokta);
    }

    /// <summary>İki nokta arası uzaklığın karesi.</summary>
    internal static double Dist2((double x, double y) a, (double x, double y) b)
    {
        // Kept squared so callers can compare it against a squared tolerance.
        double dx = a.x - b.x;
        double dy = a.y - b.y;
        return dx * dx + dy * dy;
    }

    /// <summary>Çizim ünitesi → mm çarpanı ve birim kaynağı; tanınmayan ünitede mm varsayılır
    /// ve uyarı eklenir.</summary>
    private static double UnitsToMmFactor(linearUnitsType units, List<string> uyarilar, out string kaynak)
    {
        // Factor that turns one drawing unit into millimetres. Example: in inches a width of 4
        // units becomes 4×25.4 = 101.6 mm.
        double? u = units switch
        {
            linearUnitsType.Millimeters => 1,
            linearUnitsType.Centimeters => 10,
            linearUnitsType.Decimeters => 100,
            linearUnitsType.Meters => 1000,
            linearUnitsType.Kilometers => 1000000,
            linearUnitsType.Microns => 0.001,
            linearUnitsType.Inches => 25.4,
            linearUnitsType.Feet => 304.8,
            linearUnitsType.Yards => 914.4,
            linearUnitsType.Mils => 0.0254,
            _ => null,
        };
        if (u.HasValue)
        {
            // The source text records the unit name read from the file, for example
            // "dosya:Inches".
            kaynak = $"dosya:{units}";
            return u.Value;
        }

        kaynak = "varsayılan:mm";
        string birimAdi = units.ToString();
        // Drawings without a unit and drawings with an unknown unit both fall back to a factor of
        // 1, but they get different warnings.
        if (birimAdi is "Unitless" or "None" or "Undefined")
            uyarilar.Add("Çizimde birim tanımlı değil — mm varsayıldı (FI-104).");
        else
            uyarilar.Add($"Çizim birimi tanınamadı ({units}) — mm varsayıldı, ölçüleri kontrol edin.");
        return 1.0;
    }

    /// <summary>
    /// Messages longer than 300 characters are cut to their first 300 characters and end with an
    /// ellipsis.
    /// </summary>
    private static string Kisalt(string mesaj) =>
        mesaj.Length <= 300 ? mesaj : string.Concat(mesaj.AsSpan(0, 300), "…");
}
