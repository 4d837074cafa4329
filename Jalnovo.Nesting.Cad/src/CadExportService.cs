/*
 * Turns each sheet of a nesting solution into its own DWG file by way of an intermediate DXF. The
 * public method awaits the Eyeshot unlock, then on a background task converts the sheets in order
 * and collects the output paths. For each sheet, the Engine's DXF text goes to a temporary file
 * and is read back with the import service's reader. Its layers, blocks, text styles and line
 * types are then packed into the shapes a WriteAutodesk constructor needs, and that writer is
 * built by reflection from the x64 translator assembly. The temporary file is deleted whether or
 * not writing succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using devDept.Eyeshot;
using devDept.Eyeshot.Entities;
using devDept.Eyeshot.Translators;
using devDept.Geometry;

using Jalnovo.Nesting.Engine.Export;
using Jalnovo.Nesting.Engine.Geometry;
using Jalnovo.Nesting.Engine.Models;

namespace Jalnovo.Nesting.Cad;

/// <summary>
/// Nesting çıktısını DWG olarak yazar. Akış:
///   SheetLayout → DxfExporter.ExportSheet (Engine) → geçici DXF → Eyeshot
///     okuyucusuyla bellek modeli → Layer/Block/TextStyle/LineType paketiyle
///     Eyeshot WriteAutodesk → "klasor/onek-NN.dwg".
/// WriteAutodesk x64 çevirmen asamblesinden YANSIMAYLA, headless kurucusuyla
/// kurulur. İşlem Task.Run içinde yürür.
/// </summary>
public static class CadExportService
{
    public static async Task<IReadOnlyList<string>> ExportSolutionDwgAsync(
        NestingSolution solution, string klasor, string dosyaOnEki,
        CancellationToken ct = default, MikroBaglantiAyari? mikro = null, double kerfMm = 0)
    {
        ArgumentNullException.ThrowIfNull(solution);
        // The unlock finishes before the background work starts, so every sheet conversion runs
        // after it.
        await EyeshotBootstrap.EnsureUnlockedAsync(ct).ConfigureAwait(false);
        return await Task.Run<IReadOnlyList<string>>(() =>
        {
            var yollar = new List<string>(solution.Sheets.Count);
            foreach (var sheet in solution.Sheets)
            {
                // Cancellation is checked only between sheets, so a sheet already being written
                // still completes. Files written before cancellation stay on disk, but their paths
                // are not returned because the exception replaces the result.
                ct.ThrowIfCancellationRequested();
                // The sheet number is padded to at least two digits: prefix "kesim" with SheetNo 3
                // gives "kesim-03.dwg", and 123 gives "kesim-123.dwg".
                string yol = Path.Combine(klasor, $"{dosyaOnEki}-{sheet.SheetNo:00}.dwg");
                SheetToDwg(sheet, yol, mikro, kerfMm);
                yollar.Add(yol);
            }
            return yollar;
        }, ct).ConfigureAwait(false);
    }

    private static void SheetToDwg(SheetLayout sheet, string dwgYolu, MikroBaglantiAyari? mikro, double kerfMm)
    {
        string dxf = DxfExporter.ExportSheet(sheet, mikro, kerfMm);
        // A GUID-based name keeps concurrent exports from sharing one file in the common temp
        // folder.
        string geciciDxf = Path.Combine(Path.GetTempPath(), $"jalnovo-nesting-{Guid.NewGuid():N}.dxf");
        File.WriteAllText(geciciDxf, dxf);
        try
        {
            // A null reader becomes an exception carrying the reader's error text; because it is
            // thrown inside try, the finally still removes the temp file.
            ReadFileAsyncWithBlocks reader = CadImportService.OkuyucuAc(geciciDxf, "dxf", out string? hata)
                ?? throw new InvalidOperationException("ara DXF okunamadı: " + hata);

            // Dosyadaki katman tablosu boş okunursa katmanlar varlıklardan türetilir.
            var katmanlar = Koleksiyon<Layer>(reader, "Layers").ToList();
            if (katmanlar.Count == 0)
                katmanlar = KatmanlariTuret(reader.Entities);

            // Entities are copied into a list because the constructor takes IList<Entity>. Every
            // table is turned into a case-insensitive dictionary, and a missing table becomes an
            // empty one.
            var yazici = CreateWriteAutodesk(reader.Entities.ToList(),
                katmanlar,
                DictYap(reader.Blocks, b => b.Name),
                DictYap(Koleksiyon<TextStyle>(reader, "TextStyles"), t => t.Name),
                DictYap(Koleksiyon<LineType>(reader, "LineTypes"), l => l.Name),
                dwgYolu);
            // DoWork runs synchronously on the task's thread, and the DWG is produced here.
            yazici.DoWork();
        }
        finally
        {
            // Delete failures are swallowed so they cannot hide an exception thrown while writing.
            try { File.Delete(geciciDxf); } catch { /* best-effort */ }
        }
    }

    /// <summary>
    /// WriteAutodesk'i YANSIMAYLA kurar: önce tam 11 parametreli headless
    /// imza aranır, yoksa ilk parametresi IList&lt;Entity&gt;, altıncısı string
    /// olan herhangi bir 11 parametreli kurucu kullanılır.
    /// </summary>
    private static WriteFileAsync CreateWriteAutodesk(
        System.Collections.Generic.IList<Entity> entities,
        System.Collections.Generic.IEnumerable<Layer> layers,
        System.Collections.Generic.IDictionary<string, Block> blocks,
        System.Collections.Generic.IDictionary<string, TextStyle> textStyles,
        System.Collections.Generic.IDictionary<string, LineType> lineTypes,
        string dosyaYolu)
    {
        Assembly trAsm = EyeshotBootstrap.LoadX64TranslatorAssembly();
        // Looks the type up by its full name first, then by a case-insensitive simple-name match
        // among the exported types.
        Type wrType = trAsm.GetType("devDept.Eyeshot.Translators.WriteAutodesk")
            ?? trAsm.GetExportedTypes().FirstOrDefault(t => t.Name.Equals("WriteAutodesk", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("x64 çevirmen asamblesinde WriteAutodesk tipi yok — asamble sürümünü kontrol edin.");

        // Values must stay in the same order as argT. The three bool flags are positional, and
        // their meaning is set by the constructor.
        object[] argVals =
        [
            entities,                          // IList<Entity>
            layers,                            // IEnumerable<Layer>
            blocks,                            // IDictionary<string, Block>
            textStyles,                        // IDictionary<string, TextStyle>
            lineTypes,                         // IDictionary<string, LineType>
            dosyaYolu,                         // string
            linearUnitsType.Millimeters,       // linearUnitsType — çizim mm
            true,
            false,
            lineWeightUnitsType.Millimeters,   // lineWeightUnitsType
            true,
        ];

        // Headless (Bitmap'siz) kurucu — IEnumerable<Layer> paketli.
        Type[] argT =
        [
            typeof(IList<Entity>), typeof(IEnumerable<Layer>), typeof(IDictionary<string, Block>),
            typeof(IDictionary<string, TextStyle>), typeof(IDictionary<string, LineType>),
            typeof(string), typeof(linearUnitsType), typeof(bool),
            typeof(bool), typeof(lineWeightUnitsType), typeof(bool),
        ];

        ConstructorInfo? ctor = wrType.GetConstructor(argT);
        // The fallback only checks the parameter count and the first and sixth parameter types.
        // The other values must still convert, or Invoke throws.
        ctor ??= wrType.GetConstructors().FirstOrDefault(c =>
        {
            var ps = c.GetParameters();
            return ps.Length == 11 && ps[0].ParameterType == typeof(IList<Entity>) && ps[5].ParameterType == typeof(string);
        });
        if (ctor is null)
            throw new InvalidOperationException("WriteAutodesk için beklenen headless kurucu bulunamadı — Eyeshot x64 asamble sürümü değişmiş olabilir.");

        try
        {
            return (WriteFileAsync)ctor.Invoke(argVals);
        }
        catch (TargetInvocationException tie) when (tie.InnerException is not null)
        {
            // Unwraps the reflection wrapper so callers see the writer's own exception.
            throw tie.InnerException;
        }
    }

    private static IDictionary<string, T> DictYap<T>(IEnumerable<T>? kaynak, Func<T, string> ad)
    {
        // When names differ only in case, TryAdd keeps the first item: "Plaka" then "PLAKA" leaves
        // only "Plaka".
        var d = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        if (kaynak is not null)
            foreach (T item in kaynak)
                d.TryAdd(ad(item), item);
        return d;
    }

    /// <summary>
    /// A missing property, a null value, or a value that is not IEnumerable&lt;T&gt; all yield an
    /// empty sequence.
    /// </summary>
    private static IEnumerable<T> Koleksiyon<T>(object okuyucu, string ozellik)
        => (okuyucu.GetType().GetProperty(ozellik)?.GetValue(okuyucu) as IEnumerable<T>) ?? [];

    /// <summary>
    /// Varlıklardaki tüm LayerName değerlerine renk-kodlu katman nesneleri üretir
    /// (plaka=mavi, etiket=yeşil, artik=sarı, diğerleri siyah).
    /// </summary>
    private static List<Layer> KatmanlariTuret(IEnumerable<Entity> entities)
    {
        // Layer "0" is always present, even if no entity uses it; entities with null or empty
        // layer names add nothing.
        var adlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "0" };
        foreach (Entity e in entities)
            if (!string.IsNullOrEmpty(e.LayerName))
                adlar.Add(e.LayerName);
        // The colour is chosen on the lowercased name, so "PLAKA" gets blue and any unlisted name
        // gets black.
        return adlar.Select(ad => new Layer(ad, ad.ToLowerInvariant() switch
        {
            "plaka" => Color.Blue,
            "etiket" => Color.Green,
            "artik" => Color.Yellow,
            _ => Color.Black,
        })).ToList();
    }
}
