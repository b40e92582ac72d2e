/*
 * Prepares press candidates from a captured PDF in one of three modes: qpdf freezes forms and
 * comments, Ghostscript pdfwrite resolves a chosen layer set, or Ghostscript rasterises each page
 * into a rebuilt PDF. Inspect reads the original once to count annotations, list layers and
 * collect appearance holds. Validate turns any hold or mode mismatch into a refusal, and
 * PrepareAsync runs the chosen engine in a temporary work directory. Every candidate must keep the
 * original page count and physical page boxes before it is returned. RenderPreviewAsync uses the
 * same layer-resolved source to draw one bounded PNG page.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using RenraVik.Core;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace RenraVik.Pdf;

public static class PdfFlattening
{
    /// <summary>
    /// Caps the accepted source size at 64 MiB; RemoveResolvedLayerCatalog also uses it as the
    /// total decoded-byte budget across all streams it checks.
    /// </summary>
    private const int SourceLimit = 64 * 1024 * 1024;

    /// <summary>
    /// User-facing description of each mode's limits; the default arm covers rasterisation and any
    /// other enum value.
    /// </summary>
    public static string Scope(FlatteningMode mode) => mode switch
    {
        FlatteningMode.FormsAndComments => "Freeze supported forms and comments from their existing appearance streams. Missing appearances, stale-appearance flags, XFA and signatures hold. Print or screen visibility is explicit. Text and vector appearance content stays vector; verify field values visually.",
        FlatteningMode.SelectedLayers => "Resolve the explicitly selected layers and freeze supported forms/comments with Ghostscript pdfwrite. Vectors, process CMYK and supported Separation colours are retained by the engine, but PDF objects are rewritten. Review all pages and reproof; this is not PDF/X or spot-colour certification.",
        _ => "Explicit full-page RGB rasterisation on white at the chosen DPI. Text, vectors, transparency and live spots become pixels; separations, overprint semantics and output intents are not retained. Use only where an RGB raster result is acceptable, then obtain a new customer/press proof."
    };

    /// <summary>
    /// Uppercase hexadecimal SHA-256, used to fingerprint the captured source and the engine
    /// binaries.
    /// </summary>
    internal static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Follows one level of indirect reference, so callers can test the target object's type
    /// directly.
    /// </summary>
    private static PdfItem? Resolve(PdfItem? item) => item is PdfReference reference ? reference.Value : item;
    private static PdfDictionary? Dict(PdfItem? item) => Resolve(item) as PdfDictionary;

    /// <summary>
    /// Every path that reads a PDF goes through here, so the size, page-count and encryption limits
    /// apply to originals, rewritten sources and engine output alike.
    /// </summary>
    private static PdfDocument Open(byte[] bytes)
    {
        // An empty array is rejected together with anything over the limit, before PDFsharp parses
        // it.
        if (bytes.Length > SourceLimit || bytes.Length == 0) throw new LayoutException("Flattening accepts captured PDFs up to 64 MiB.");
        var document = PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Modify);
        int count = document.PageCount;
        if (count is < 1 or > 100) { document.Dispose(); throw new LayoutException("Flattening review accepts 1–100 pages. Split larger work deliberately."); }
        // Besides PDFsharp's own flag, any dictionary that looks like a standard security handler
        // (/Filter /Standard with /O and /U) also counts as encryption.
        if (document.SecuritySettings.IsEncrypted || document.Internals.GetAllObjects().OfType<PdfDictionary>().Any(d => Resolve(d.Elements["/Filter"]) is PdfName { Value: "/Standard" } && d.Elements.ContainsKey("/O") && d.Elements.ContainsKey("/U")))
        { document.Dispose(); throw new LayoutException("Flattening requires an authorised unencrypted copy."); }
        return document;
    }

    /// <summary>
    /// Returns the source hash, page count, widget and comment counts, the declared layers with
    /// their default visibility, and de-duplicated hold messages; only geometry, layer-count and
    /// malformed-layer problems throw.
    /// </summary>
    public static FlatteningInspection Inspect(byte[] bytes)
    {
        using var original = Open(bytes);
        var holds = new List<string>();
        int widgets = 0, comments = 0;
        if (original.Internals.Catalog.Elements.GetDictionary("/AcroForm") is { } form && form.Elements.ContainsKey("/XFA")) holds.Add("XFA forms require an authoring application export.");
        if (original.Internals.Catalog.Elements.GetDictionary("/AcroForm") is { } catalogForm && catalogForm.Elements.GetBoolean("/NeedAppearances")) holds.Add("The form requests regenerated appearances; existing appearances may be stale.");
        // Any signature field anywhere in the file adds a hold; the repeated messages are merged
        // by Distinct at the end.
        foreach (var dictionary in original.Internals.GetAllObjects().OfType<PdfDictionary>()) if (dictionary.Elements.GetName("/FT") == "/Sig") holds.Add("Signed/signature fields require an authorised unsigned production copy.");
        for (int pageIndex = 0; pageIndex < original.PageCount; pageIndex++)
        {
            var page = original.Pages[pageIndex];
            double unit = page.Elements.ContainsKey("/UserUnit") ? page.Elements.GetReal("/UserUnit") : 1;
            // UserUnit must be finite and in (0, 75000], and rotation a multiple of 90, because
            // later box mapping only handles quarter turns.
            if (!double.IsFinite(unit) || unit <= 0 || unit > 75000 || page.Width.Point <= 0 || page.Height.Point <= 0 || page.Rotate % 90 != 0) throw new LayoutException($"Page {pageIndex + 1} has unsupported page geometry.");
            foreach (var annotationItem in page.Elements.GetArray("/Annots")?.Elements ?? Enumerable.Empty<PdfItem?>())
            {
                if (Dict(annotationItem) is not { } annotation) { holds.Add($"Page {pageIndex + 1}: malformed annotation."); continue; }
                string? subtype = annotation.Elements.GetName("/Subtype");
                // Links are neither counted nor checked, so a file with only links counts as
                // having nothing to flatten.
                if (subtype == "/Link") continue;
                if (subtype == "/Widget") widgets++; else comments++;
                // Popups are counted as comments but need no appearance of their own.
                if (subtype == "/Popup") continue;
                if (Dict(annotation.Elements.GetDictionary("/AP")?.Elements["/N"]) is not { } normal) { holds.Add($"Page {pageIndex + 1}: {subtype} has no existing normal appearance."); continue; }
                // A normal appearance with no stream is a per-state dictionary, as on checkboxes
                // and radio buttons, so the /AS state must select an existing stream.
                if (normal.Stream is null)
                {
                    string? state = annotation.Elements.GetName("/AS");
                    if (string.IsNullOrEmpty(state) || Dict(normal.Elements[state])?.Stream is null) holds.Add($"Page {pageIndex + 1}: {subtype} has no appearance for its selected state.");
                    var parent = annotation.Elements.GetDictionary("/Parent");
                    string? type = annotation.Elements.GetName("/FT");
                    // Field type and value may be inherited from the parent field, so the widget's
                    // own entries win and the parent fills gaps.
                    if (string.IsNullOrEmpty(type)) type = parent?.Elements.GetName("/FT");
                    var value = annotation.Elements["/V"] ?? parent?.Elements["/V"];
                    var dereferenced = Resolve(value);
                    // For button fields the selected value name must equal the appearance state,
                    // otherwise the frozen look would show a different choice from the field
                    // value.
                    if (type == "/Btn" && dereferenced is PdfName selected && selected.Value != state) holds.Add($"Page {pageIndex + 1}: widget value and appearance state disagree.");
                }
            }
        }
        var properties = original.Internals.Catalog.Elements.GetDictionary("/OCProperties");
        var groups = properties?.Elements.GetArray("/OCGs");
        var definition = properties?.Elements.GetDictionary("/D");
        // More than 256 groups is refused outright rather than reported as a hold.
        if (groups?.Elements.Count > 256) throw new LayoutException("Flattening review accepts at most 256 explicitly selectable layers.");
        var defaultOn = (definition?.Elements.GetArray("/ON")?.Elements ?? Enumerable.Empty<PdfItem?>()).Select(Resolve).ToHashSet();
        var defaultOff = (definition?.Elements.GetArray("/OFF")?.Elements ?? Enumerable.Empty<PdfItem?>()).Select(Resolve).ToHashSet();
        // A missing BaseState counts as ON, matching the default configuration rules.
        bool baseOn = definition?.Elements.GetName("/BaseState") != "/OFF";
        var layers = new List<FlatteningLayer>();
        if (groups is not null) for (int i = 0; i < groups.Elements.Count; i++)
        { var group = Dict(groups.Elements[i]) ?? throw new LayoutException("A declared optional-content layer is malformed."); layers.Add(new FlatteningLayer(i, group.Elements.GetString("/Name"), defaultOn.Contains(group) || (baseOn && !defaultOff.Contains(group)))); }
        return new(Hash(bytes), original.PageCount, widgets, comments, layers.ToArray(), holds.Distinct().ToArray());
    }

    public static string? FindGhostscript() => FindExecutable("RENRAVIK_GHOSTSCRIPT", [@"C:\Program Files\gs\gs10.06.0\bin\gswin64c.exe"]);
    public static string? FindQpdf() => FindExecutable("RENRAVIK_QPDF", [@"C:\tools\qpdf\bin\qpdf.exe"]);
    /// <summary>
    /// A configured path is used only when it is fully qualified and exists; otherwise the first
    /// existing fallback is returned, or null when none exists.
    /// </summary>
    private static string? FindExecutable(string variable, string[] fallback)
    {
        string? configured = Environment.GetEnvironmentVariable(variable);
        if (!string.IsNullOrWhiteSpace(configured) && Path.IsPathFullyQualified(configured) && File.Exists(configured)) return Path.GetFullPath(configured);
        return fallback.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Captures the engine's identity: executable hash, companion library hash and self-reported
    /// version text, which later go into the candidate.
    /// </summary>
    private static async Task<FlatteningEngine> Engine(string name, string? executable, string dir, CancellationToken cancel)
    {
        if (executable is null) throw new LayoutException("Install " + name + " and configure its full executable path before using this operation.");
        string? dll = null;
        string? executableDirectory = Path.GetDirectoryName(executable);
        if (name == "Ghostscript")
        {
            // The library name is chosen by whether the launcher file name contains "32"; the
            // launcher must sit next to that library.
            dll = Path.Combine(executableDirectory!, Path.GetFileName(executable).Contains("32", StringComparison.Ordinal) ? "gsdll32.dll" : "gsdll64.dll");
            if (!File.Exists(dll)) throw new LayoutException("Choose the installed Ghostscript launcher beside its gsdll rendering library so the exact engine can be captured.");
        }
        else if (name == "qpdf")
        {
            // qpdf may ship with no library, giving a null dll, but more than one match cannot be
            // attributed to one engine.
            var libraries = Directory.EnumerateFiles(executableDirectory!, "qpdf*.dll").ToArray();
            if (libraries.Length > 1) throw new LayoutException("The qpdf directory contains multiple engine libraries. Use an unambiguous installed qpdf version before preparing a candidate.");
            dll = libraries.SingleOrDefault();
        }
        string executableHash = Hash(File.ReadAllBytes(executable)); string? dllHash = dll is null ? null : Hash(File.ReadAllBytes(dll));
        // Runs the engine with --version under a 10-second limit; stdout and stderr are joined
        // because either may carry the version text.
        var result = await PdfEngineProcess.RunAsync(executable, ["--version"], dir, TimeSpan.FromSeconds(10), cancel);
        if (result.ExitCode != 0) throw new LayoutException(name + " could not report its version.");
        var engine = new FlatteningEngine(name, executable, (result.StandardOutput + result.StandardError).Trim(), executableHash, dll, dllHash);
        engine.Verify(); return engine;
    }

    /// <summary>
    /// Engine runs get 120 seconds; a zero exit code is not enough, because any warning or
    /// font-substitution message in either output stream also holds the result.
    /// </summary>
    private static async Task Run(string executable, List<string> args, string dir, CancellationToken cancel)
    {
        var result = await PdfEngineProcess.RunAsync(executable, args, dir, TimeSpan.FromSeconds(120), cancel);
        string combined = result.StandardError + " " + result.StandardOutput;
        if (result.ExitCode != 0 || Regex.IsMatch(combined, @"\bwarning\b|substituting\s+font|unable\s+to\s+load\s+font", RegexOptions.IgnoreCase)) throw new LayoutException("PDF conversion held: " + combined);
    }

    /// <summary>
    /// Shared Ghostscript switches: stop on the first PDF error, keep declared page orientation,
    /// and choose print or screen annotation appearances through -dPrinted.
    /// </summary>
    private static List<string> Gs(FlatteningOptions options) => ["-dSAFER", "-dBATCH", "-dNOPAUSE", "-dPDFSTOPONERROR", "-dAutoRotatePages=/None", options.Appearance == FlatteningAppearance.Print ? "-dPrinted=true" : "-dPrinted=false"];

    /// <summary>
    /// Accepted options come back with VisibleLayers sorted and set; a null selection falls back to
    /// the layers visible by default.
    /// </summary>
    private static FlatteningOptions Validate(FlatteningInspection inspection, FlatteningOptions options)
    {
        if (!Enum.IsDefined(options.Mode) || !Enum.IsDefined(options.Appearance)) throw new LayoutException("Choose a supported flattening mode and appearance.");
        // Only the three presets pass, even for modes that do not rasterise.
        if (options.Dpi is not (150 or 300 or 600)) throw new LayoutException("Choose an explicit raster preset of 150, 300 or 600 DPI.");
        var visible = options.VisibleLayers ?? inspection.Layers.Where(layer => layer.Visible).Select(layer => layer.Id).ToArray();
        // Rejects duplicate ids and ids not present in the inspection, for example selecting layer
        // 3 when only layers 0 to 2 exist.
        if (visible.Distinct().Count() != visible.Length || visible.Any(id => !inspection.Layers.Any(l => l.Id == id))) throw new LayoutException("Layer selection no longer matches the captured original.");
        // Every appearance hold blocks every mode, rasterisation included.
        if (inspection.AppearanceHolds.Length > 0) throw new LayoutException(string.Join(" ", inspection.AppearanceHolds));
        // Layered files must use SelectedLayers, because qpdf in FormsAndComments mode does not
        // resolve layer visibility.
        if (options.Mode == FlatteningMode.FormsAndComments && inspection.Layers.Length > 0) throw new LayoutException("Choose selected-layer appearance to resolve layered artwork and supported annotations together.");
        if (options.Mode == FlatteningMode.FormsAndComments && inspection.Widgets + inspection.Comments == 0) throw new LayoutException("This captured PDF has no forms or comments to flatten.");
        if (options.Mode == FlatteningMode.SelectedLayers && inspection.Layers.Length == 0) throw new LayoutException("This captured PDF has no optional-content layers.");
        return options with { VisibleLayers = [.. visible.Order()] };
    }

    /// <summary>Build a Ghostscript/qpdf source snapshot in which the selected sets are ON and every other group is OFF.</summary>
    private static byte[] SelectedSource(byte[] bytes, FlatteningOptions options)
    {
        // Reopens the bytes so the rewrite never touches the caller's array; a file without
        // /OCProperties is returned unchanged.
        using var document = Open(bytes);
        var properties = document.Internals.Catalog.Elements.GetDictionary("/OCProperties");
        if (properties is null) return bytes;
        var groups = properties.Elements.GetArray("/OCGs") ?? throw new LayoutException("Layer dictionary has no groups.");
        // BaseState OFF together with explicit ON and OFF lists makes visibility depend only on
        // the selection, not on the original defaults.
        var definition = new PdfDictionary(document); definition.Elements.SetName("/BaseState", "/OFF");
        var on = new PdfArray(document); var off = new PdfArray(document);
        // Ids are matched to /OCGs positions, the same indexing Inspect used; removing /Usage
        // stops print, view or export usage settings from overriding the chosen state.
        for (int i = 0; i < groups.Elements.Count; i++) { (options.VisibleLayers.Contains(i) ? on : off).Elements.Add(groups.Elements[i]); Dict(groups.Elements[i])?.Elements.Remove("/Usage"); }
        definition.Elements["/ON"] = on; definition.Elements["/OFF"] = off;
        // Alternate /Configs are removed so a renderer cannot pick a configuration other than the
        // new default.
        properties.Elements["/D"] = definition; properties.Elements.Remove("/Configs");
        using var stream = new MemoryStream(); document.Save(stream, false); return stream.ToArray();
    }

    /// <summary>
    /// Inspects, validates, always captures Ghostscript's identity, runs the mode's engine, then
    /// re-reads the output and checks page count and box geometry before building the candidate.
    /// </summary>
    public static async Task<FlatteningCandidate> PrepareAsync(byte[] raw, string sourcePath, FlatteningOptions requested, CancellationToken cancellation = default)
    {
        // The array is copied so the bytes hashed by Inspect and stored in the candidate stay as
        // captured even if the caller later changes raw.
        byte[] captured = (byte[])raw.Clone(); var inspection = Inspect(captured); var options = Validate(inspection, requested);
        string dir = PdfEngineProcess.CreateWorkDirectory();
        try
        {
            var engines = new List<FlatteningEngine>(); var gs = await Engine("Ghostscript", FindGhostscript(), dir, cancellation); engines.Add(gs);
            string input = Path.Combine(dir, "captured.pdf"), output = Path.Combine(dir, "candidate.pdf");
            // The engines always read the layer-resolved snapshot rather than the captured bytes.
            await File.WriteAllBytesAsync(input, SelectedSource(captured, options), cancellation);
            if (options.Mode == FlatteningMode.FormsAndComments)
            {
                var qpdf = await Engine("qpdf", FindQpdf(), dir, cancellation); engines.Add(qpdf);
                await Run(qpdf.Path, [input, output, "--flatten-annotations=" + (options.Appearance == FlatteningAppearance.Print ? "print" : "screen")], dir, cancellation);
            }
            else if (options.Mode == FlatteningMode.SelectedLayers)
            {
                // Annotations are drawn into page content and marked content is dropped; images
                // are not downsampled and colours are left unconverted.
                var args = Gs(options); args.AddRange(["-sDEVICE=pdfwrite", "-dCompatibilityLevel=1.7", "-dPreserveMarkedContent=false", "-dPreserveAnnots=false", "-dPreserveOverprintSettings=true", "-sColorConversionStrategy=LeaveColorUnchanged", "-dDownsampleColorImages=false", "-dDownsampleGrayImages=false", "-dDownsampleMonoImages=false", "-sOutputFile=" + output, input]);
                await Run(gs.Path, args, dir, cancellation);
                // The pdfwrite output must still be checked for remaining layer dependencies
                // before its layer catalogue is removed.
                RemoveResolvedLayerCatalog(output);
            }
            else
            {
                using var rawDoc = Open(captured);
                // Limits pixels per page: an A4 page of 595 by 842 points at 600 DPI gives about
                // 4958 by 7017, roughly 34.8 million pixels, so it is refused, while 300 DPI gives
                // about 8.7 million.
                foreach (var page in rawDoc.Pages) { double unit = page.Elements.ContainsKey("/UserUnit") ? page.Elements.GetReal("/UserUnit") : 1; if (page.MediaBox.Width * unit * options.Dpi / 72 * page.MediaBox.Height * unit * options.Dpi / 72 > 30000000) throw new LayoutException("Raster preset exceeds 30 million pixels on a page. Choose a lower DPI or a smaller page."); }
                var args = Gs(options); args.AddRange(["-sDEVICE=png16m", "-dTextAlphaBits=4", "-dGraphicsAlphaBits=4", "-r" + options.Dpi, "-sOutputFile=" + Path.Combine(dir, "page-%04d.png"), input]);
                await Run(gs.Path, args, dir, cancellation);
                // The new document is rebuilt at physical size with no UserUnit or rotation, so
                // each raster fills an upright page.
                using var flattened = new PdfDocument();
                for (int i = 0; i < rawDoc.PageCount; i++)
                {
                    var source = rawDoc.Pages[i]; double unit = source.Elements.ContainsKey("/UserUnit") ? source.Elements.GetReal("/UserUnit") : 1;
                    // Rotation is normalised into 0–359, so -90 becomes 270; quarter turns swap
                    // width and height.
                    int rotation = ((source.Rotate % 360) + 360) % 360; double sourceWidth = source.MediaBox.Width * unit, sourceHeight = source.MediaBox.Height * unit;
                    var page = flattened.AddPage(); page.Width = XUnit.FromPoint(rotation is 90 or 270 ? sourceHeight : sourceWidth); page.Height = XUnit.FromPoint(rotation is 90 or 270 ? sourceWidth : sourceHeight);
                    // Only boxes the source declares are copied, mapped into the new upright frame
                    // so VerifyGeometry can compare them.
                    foreach (string key in new[] { "/CropBox", "/TrimBox", "/BleedBox", "/ArtBox" }) if (source.Elements.ContainsKey(key)) page.Elements.SetRectangle(key, UprightBox(source.Elements.GetRectangle(key), source.MediaBox, unit, rotation));
                    // Ghostscript's %04d names are 1-based, so page index 0 reads page-0001.png.
                    using var image = XImage.FromFile(Path.Combine(dir, $"page-{i + 1:0000}.png")); using var graphics = XGraphics.FromPdfPage(page); graphics.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
                }
                flattened.Save(output);
            }
            var job = PdfJob.FromBytes(await File.ReadAllBytesAsync(output, cancellation), sourcePath);
            // Engine output must have the same page count as the inspected original, otherwise no
            // candidate is produced.
            if (job.Pages.Count != inspection.PageCount) throw new LayoutException("Conversion changed the page count; candidate held.");
            VerifyGeometry(captured, job.SourceBytes());
            var candidate = new FlatteningCandidate(captured, sourcePath, job, options, engines.ToArray());
            candidate.VerifyEngines(); return candidate;
        }
        finally { PdfEngineProcess.DeleteWorkDirectory(dir); }
    }

    /// <summary>
    /// Maps a box into unit-scaled coordinates whose origin is the media box corner, turned upright
    /// for the page rotation. For example, with media 0 0 600 800 and rotation 90, the point (100,
    /// 200) becomes (200, 500).
    /// </summary>
    private static PdfRectangle UprightBox(PdfRectangle box, PdfRectangle media, double unit, int rotation)
    {
        (double, double) Point(double x, double y)
        {
            x = (x - media.X1) * unit; y = (y - media.Y1) * unit;
            return rotation == 90 ? (y, media.Width * unit - x) : rotation == 180 ? (media.Width * unit - x, media.Height * unit - y) : rotation == 270 ? (media.Height * unit - y, x) : (x, y);
        }
        var a = Point(box.X1, box.Y1); var b = Point(box.X2, box.Y2);
        // Corners are reordered after the turn so X1/Y1 stay the lower-left corner.
        return new PdfRectangle(new XPoint(Math.Min(a.Item1, b.Item1), Math.Min(a.Item2, b.Item2)), new XPoint(Math.Max(a.Item1, b.Item1), Math.Max(a.Item2, b.Item2)));
    }

    /// <summary>
    /// Compares every page's five boxes in upright physical points; any edge that moves by more
    /// than 0.02 point, or is not finite, holds the candidate.
    /// </summary>
    private static void VerifyGeometry(byte[] before, byte[] after)
    {
        // Missing boxes are filled in the standard way: Trim, Bleed and Art fall back to the crop
        // box, and the crop box falls back to the media box.
        PdfRectangle Effective(PdfPage page, string key) => key == "/MediaBox" ? page.MediaBox : page.Elements.ContainsKey(key) ? page.Elements.GetRectangle(key) : key == "/CropBox" ? page.MediaBox : Effective(page, "/CropBox");
        PdfRectangle Physical(PdfPage page, string key)
        {
            double unit = page.Elements.ContainsKey("/UserUnit") ? page.Elements.GetReal("/UserUnit") : 1;
            return UprightBox(Effective(page, key), page.MediaBox, unit, ((page.Rotate % 360) + 360) % 360);
        }
        using var a = Open(before); using var b = Open(after);
        // Iterates over the original's page count; PrepareAsync has already checked that both
        // files have the same count.
        for (int pageIndex = 0; pageIndex < a.PageCount; pageIndex++) foreach (string key in new[] { "/MediaBox", "/CropBox", "/TrimBox", "/BleedBox", "/ArtBox" })
        {
            var ra = Physical(a.Pages[pageIndex], key); var rb = Physical(b.Pages[pageIndex], key);
            if (new[] { Math.Abs(ra.X1 - rb.X1), Math.Abs(ra.Y1 - rb.Y1), Math.Abs(ra.X2 - rb.X2), Math.Abs(ra.Y2 - rb.Y2) }.Any(d => !double.IsFinite(d) || d > .02)) throw new LayoutException($"Conversion changed page {pageIndex + 1} physical {key[1..]}; candidate held. Export supported page geometry in the authoring application.");
        }
    }

    /// <summary>
    /// Walks each page and its content streams through resources, XObjects, property lists and
    /// patterns, and refuses any remaining /OC entry, optional-content group dictionary or /OC
    /// operator before dropping /OCProperties.
    /// </summary>
    private static void RemoveResolvedLayerCatalog(string output)
    {
        using var document = Open(File.ReadAllBytes(output));
        // Visited dictionaries are tracked by reference, so shared resources are checked once and
        // reference cycles end.
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        long totalDecoded = 0;
        foreach (var page in document.Pages)
        {
            Inspect(page, 0); foreach (var itemValue in page.Contents.Elements) if (Dict(itemValue) is { } content) Inspect(content, 0);
        }
        document.Internals.Catalog.Elements.Remove("/OCProperties");
        using var stream = new MemoryStream(); document.Save(stream, false); File.WriteAllBytes(output, stream.ToArray());
        void Inspect(PdfDictionary dictionary, int depth)
        {
            // Recursion depth is capped at 40 levels.
            if (depth > 40) throw new LayoutException("Resolved content is too deeply nested to verify.");
            if (!seen.Add(dictionary)) return;
            if (dictionary.Elements.ContainsKey("/OC") || dictionary.Elements.GetName("/Type") is "/OCG" or "/OCMD") throw new LayoutException("The output still depends on optional-content visibility; candidate held.");
            // Images and fonts are skipped; other stream bodies are decoded and searched for the
            // /OC marked-content operator.
            if (dictionary.Stream is not null && dictionary.Elements.GetName("/Subtype") != "/Image" && dictionary.Elements.GetName("/Type") != "/Font")
            {
                var decoded = decode(dictionary);
                // The name must be followed by whitespace, /, [ or <, so longer names that merely
                // begin with /OC do not match.
                if (Regex.IsMatch(Encoding.Latin1.GetString(decoded), @"/OC(?:\s|/|\[|<)")) throw new LayoutException("The output still contains optional-content markers; candidate held.");
            }
            foreach (string child in new[] { "/Resources", "/XObject", "/Properties", "/Pattern" }) if (dictionary.Elements.GetDictionary(child) is { } dictionaryValue)
                { Inspect(dictionaryValue, depth + 1); foreach (var valueItem in dictionaryValue.Elements.Values) if (Dict(valueItem) is { } value) Inspect(value, depth + 1); }
        }
        // Only unfiltered streams or a single FlateDecode without parameters can be checked;
        // others hold. Each stream may decode to at most 16 MiB and all streams together to 64
        // MiB.
        byte[] decode(PdfDictionary dictionary)
        {
            using var decoded = new MemoryStream(); void Write(ReadOnlySpan<byte> value) { if (decoded.Length + value.Length > 16 * 1024 * 1024 || totalDecoded + value.Length > SourceLimit) throw new LayoutException("Converted content exceeds the bounded layer-verification limit."); decoded.Write(value); totalDecoded += value.Length; }
            var filter = Resolve(dictionary.Elements["/Filter"]); if (filter is PdfArray { Elements.Count: 1 } filters) filter = Resolve(filters.Elements[0]);
            if (filter is null) Write(dictionary.Stream.Value);
            else if (filter is not PdfName { Value: "/FlateDecode" or "/Fl" } || dictionary.Elements.ContainsKey("/DecodeParms")) throw new LayoutException("Converted content uses a filter that cannot be verified for remaining layer dependencies.");
            else { using var compressed = new MemoryStream(dictionary.Stream.Value); using var zlib = new ZLibStream(compressed, CompressionMode.Decompress); byte[] buffer = new byte[16 * 1024]; int read; while ((read = zlib.Read(buffer)) != 0) Write(buffer.AsSpan(0, read)); }
            return decoded.ToArray();
        }
    }

    /// <summary>
    /// Renders one 1-based page of the layer-resolved source to PNG; Validate is not called, so
    /// holds do not block previews.
    /// </summary>
    public static async Task<byte[]> RenderPreviewAsync(byte[] raw, int page, FlatteningOptions options, CancellationToken cancellation = default)
    {
        var inspection = Inspect(raw); if (page is < 1 || page > inspection.PageCount) throw new LayoutException("Choose a captured source page.");
        // With no explicit selection, the preview shows the layers that are visible by default.
        if (options.VisibleLayers is null) options = options with { VisibleLayers = inspection.Layers.Where(l => l.Visible).Select(l => l.Id).ToArray() };
        string dir = PdfEngineProcess.CreateWorkDirectory();
        try
        {
            string gs = FindGhostscript() ?? throw new LayoutException("Install Ghostscript to render the original and candidate."); string input = Path.Combine(dir, "preview.pdf"), output = Path.Combine(dir, "preview.png");
            await File.WriteAllBytesAsync(input, SelectedSource(raw, options), cancellation);
            using var original = Open(raw); var source = original.Pages[page - 1]; double unit = source.Elements.ContainsKey("/UserUnit") ? source.Elements.GetReal("/UserUnit") : 1, width = source.MediaBox.Width * unit, height = source.MediaBox.Height * unit;
            // Caps the preview at 100 DPI, 1800 pixels on the longest side and 3 million pixels in
            // total. For A4 the 100 DPI cap wins; for 2384 by 3370 points the 1800-pixel limit
            // gives about 38.46 DPI.
            double resolution = Math.Min(100, Math.Min(129600 / Math.Max(width, height), Math.Sqrt(3000000 / (width * height)) * 72)); if (!double.IsFinite(resolution) || resolution < 1) throw new LayoutException("The page is too large for a bounded appearance preview.");
            // The resolution is written with invariant culture so a comma decimal separator never
            // reaches Ghostscript.
            var args = Gs(options); args.AddRange(["-sDEVICE=png16m", "-dTextAlphaBits=4", "-dGraphicsAlphaBits=4", "-r" + resolution.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture), "-dFirstPage=" + page, "-dLastPage=" + page, "-sOutputFile=" + output, input]);
            await Run(gs, args, dir, cancellation); return await File.ReadAllBytesAsync(output, cancellation);
        }
        finally { PdfEngineProcess.DeleteWorkDirectory(dir); }
    }
}
