/*
 * Loads a PDF into an in-memory snapshot and validates it: it rejects encryption, bad rotations,
 * bad UserUnit values and malformed page boxes, warns about forms, layers and annotations, and
 * counts font and image resources. Export rebuilds the renravik plan from the stored pages and
 * turns each used source page into one reusable form XObject. It then writes every sheet's content
 * stream with clips, marks and registration targets, and adds labels, imprint, control strip and
 * calibration. Saved bytes may then pass through sheet editing and page naming. SaveNew writes
 * them to a separate path.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// Immutable once built: every member reads the private snapshot, so the file on disk is never
/// touched after FromBytes.
/// </summary>
public sealed class PdfJob
{
    /// <summary>
    /// The only copy of the PDF bytes that later methods read; callers only ever receive clones of
    /// it.
    /// </summary>
    private readonly byte[] bytes;
    public string SourcePath { get; }
    /// <summary>
    /// Uppercase hex SHA-256 of the snapshot, computed once in the constructor; Export compares it
    /// through SheetNames.Matches before applying stored sheet names.
    /// </summary>
    public string Sha256 { get; }
    public long ByteLength => bytes.Length;
    public IReadOnlyList<SourcePage> Pages { get; }
    public int ImageResources { get; }
    public int FontResources { get; }
    public int AnnotationCount { get; }
    public bool Encrypted => false;
    /// <summary>
    /// Compares each page's media size with page 0 using a 0.05 tolerance, so a page of 595.27 ×
    /// 841.89 against one of 595.3 × 841.9 still counts as the same size.
    /// </summary>
    public bool MixedSizes => Pages.Select(p => p.Size(BoxKind.Media)).Any(z => Math.Abs(z.Width - Pages[0].Size(BoxKind.Media).Width) > .05 || Math.Abs(z.Height - Pages[0].Size(BoxKind.Media).Height) > .05);
    /// <summary>
    /// Returns a clone so callers cannot alter the bytes behind Sha256.
    /// </summary>
    public byte[] SourceBytes() => (byte[])bytes.Clone();
    /// <summary>
    /// Reads back the /RenraVikLayout string that Export writes into the catalog when
    /// IncludeLayoutInfo is set; this is useful when the loaded file is itself an imposed output.
    /// </summary>
    public string LayoutInformation()
    {
        using var stream = new MemoryStream(bytes);
        using var document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
        return document.Internals.Catalog.Elements.GetString("/RenraVikLayout");
    }

    /// <summary>
    /// Deduplicated, human-readable notes collected by FromBytes; empty when nothing needed
    /// flagging.
    /// </summary>
    public string[] ImportWarnings { get; private set; } = Array.Empty<string>();

    private PdfJob(string path, byte[] snapshot, IReadOnlyList<SourcePage> pages, int images, int fonts, int annotations)
    {
        SourcePath = path;
        bytes = snapshot;
        Pages = pages;
        ImageResources = images;
        FontResources = fonts;
        AnnotationCount = annotations;
        Sha256 = Convert.ToHexString(SHA256.HashData(snapshot));
    }

    /// <summary>
    /// Checks the size on disk first so that an oversized file is rejected before it is read into
    /// memory; 256L * 1024 * 1024 is the same 268,435,456 limit used elsewhere.
    /// </summary>
    public static PdfJob Open(string path)
    {
        var info = new FileInfo(path);
        if (info.Length > 256L * 1024 * 1024) throw new LayoutException("This preview supports PDFs up to 256 MB.");
        return FromBytes(File.ReadAllBytes(path), path);
    }

    /// <summary>
    /// Unlike FromBytes, which only warns, this path refuses forms and layers outright. It then
    /// copies the pages into a new, unencrypted document and passes that through the normal
    /// FromBytes checks.
    /// </summary>
    public static PdfJob OpenProtected(string path, string ownerPassword)
    {
        if (new FileInfo(path).Length > 268_435_456) throw new LayoutException("This preview supports PDFs up to 256 MB.");
        // The first open, in Modify mode, uses the owner password and only inspects the catalog;
        // the pages themselves are read by the separate Import open below.
        using var protectedCheck = PdfReader.Open(path, ownerPassword, PdfDocumentOpenMode.Modify);
        var acrobatForm = protectedCheck.Internals.Catalog.Elements.GetDictionary("/AcroForm");
        if (acrobatForm is not null && (acrobatForm.Elements.ContainsKey("/XFA") || acrobatForm.Elements.GetArray("/Fields")?.Elements.Count > 0))
            throw new LayoutException("This protected PDF has interactive form data. Flatten an authorised copy before importing it.");
        if (protectedCheck.Internals.Catalog.Elements.ContainsKey("/OCProperties"))
            throw new LayoutException("This protected PDF contains optional-content layers. Export a flattened authorised copy so hidden layers are not changed during imposition.");
        using var owner = PdfReader.Open(path, ownerPassword, PdfDocumentOpenMode.Import);
        using var cleaned = new PdfDocument();
        cleaned.Options.ColorMode = PdfColorMode.Undefined;
        cleaned.Version = owner.Version;
        cleaned.Info.Title = owner.Info.Title;
        cleaned.Info.Author = owner.Info.Author;
        cleaned.Info.Subject = owner.Info.Subject;
        cleaned.Info.Keywords = owner.Info.Keywords;
        // Only the pages and four Info fields carry over, so the rebuilt file has no encryption
        // dictionary and passes the encryption test in FromBytes.
        foreach (PdfPage page in owner.Pages) DocumentTools.CopyPage(cleaned, page);
        using var output = new MemoryStream();
        cleaned.Save(output, false);
        return FromBytes(output.ToArray(), path);
    }

    public static PdfJob FromBytes(byte[] snapshot, string path)
    {
        try
        {
            if (snapshot.Length > 268_435_456) throw new LayoutException("This preview supports PDFs up to 256 MB.");
            // The clone keeps later changes to the caller's array from reaching the stored bytes
            // or the hash.
            var copy = (byte[])snapshot.Clone();
            using var stream = new MemoryStream(copy);
            using var document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
            // Looks for any standard-security dictionary with /O and /U entries, even when the
            // reader does not report the document as encrypted.
            bool tamperedEncryption = document.Internals.GetAllObjects().OfType<PdfDictionary>().Any(d => d.Elements["/Filter"] is PdfName f && f.Value == "/Standard" && d.Elements.ContainsKey("/O") && d.Elements.ContainsKey("/U"));
            if (document.SecuritySettings.IsEncrypted || tamperedEncryption) throw new LayoutException("Encrypted/password-protected PDFs are not supported in this proof. Save an unencrypted copy using an authorised PDF editor; the original has not been changed.");
            // Zero pages or more than 2,000 pages stops the import before any per-page work.
            if (document.PageCount <= 0 || document.PageCount > 2000) throw new LayoutException("This preview accepts 1–2,000 source pages per job.");
            var warnings = new List<string>();
            var acroForm = document.Internals.Catalog.Elements.GetDictionary("/AcroForm");
            // XFA data or a non-empty /Fields array counts as form data; an empty AcroForm shell
            // adds no warning.
            if (acroForm is not null && (acroForm.Elements.ContainsKey("/XFA") || acroForm.Elements.GetArray("/Fields")?.Elements.Count > 0))
                warnings.Add("Interactive form data: values or widgets may not appear in imposed output. Check appearance before printing; flatten a copy if necessary.");
            if (document.Internals.Catalog.Elements.ContainsKey("/OCProperties"))
                warnings.Add("Optional-content layers: imposed output may show a different layer state. Check appearance before printing; flatten a copy if necessary.");
            var pages = new List<SourcePage>();
            int annotations = 0;
            for (int index = 0; index < document.PageCount; index++)
            {
                var page = document.Pages[index];
                // Normalises to 0–359: -90 becomes 270 and 450 becomes 90. Only multiples of 90
                // pass the next check.
                int rotate = ((page.Rotate % 360) + 360) % 360;
                if (rotate % 90 != 0) throw new LayoutException($"Page {index + 1} uses an unsupported rotation ({page.Rotate}°).");
                // A missing /UserUnit means 1. Non-finite values, zero or less, and values above
                // 75,000 all stop the import.
                double userUnit = page.Elements.ContainsKey("/UserUnit") ? page.Elements.GetReal("/UserUnit") : 1;
                if (!double.IsFinite(userUnit) || userUnit <= 0 || userUnit > 75_000d) throw new LayoutException($"Page {index + 1} has an invalid PDF UserUnit.");
                // MediaBox is required. The other boxes are optional, but Valid still throws when
                // a box is present with non-finite corners or a non-positive width or height.
                PdfBox Box(string key) => Valid(key) ?? throw new LayoutException($"Page {index + 1} has no {key.TrimStart('/')}.");
                PdfBox? Valid(string key)
                {
                    if (!page.Elements.ContainsKey(key)) return null;
                    var r = page.Elements.GetRectangle(key);
                    if (new[] { r.X1, r.Y1, r.X2, r.Y2 }.Any(v => !double.IsFinite(v)) || r.Width <= 0 || r.Height <= 0) throw new LayoutException($"Page {index + 1} has an invalid {key.TrimStart('/')}.");
                    return new PdfBox(r.X1, r.Y1, r.Width, r.Height);
                }
                // ArtBox is set through an initialiser, so it gets the same validation without
                // being a constructor argument.
                pages.Add(new SourcePage(index, Box("/MediaBox"), Valid("/CropBox"), Valid("/TrimBox"), Valid("/BleedBox"), rotate, userUnit) { ArtBox = Valid("/ArtBox") });
                var annots = page.Elements.GetArray("/Annots");
                if (annots is not null) foreach (var item in annots.Elements)
                    {
                        var annotation = Resolve(item) as PdfDictionary;
                        // Link annotations are counted silently. Any other subtype, or an entry
                        // that does not resolve to a dictionary, also adds a page warning; repeats
                        // on one page are collapsed by Distinct below.
                        if (annotation?.Elements.GetName("/Subtype") != "/Link") warnings.Add($"Page {index + 1} has form fields or visible annotations which imposition may omit. Check output before printing.");
                        annotations++;
                    }
            }
            // Reference equality lets one shared resource, font or image dictionary be counted
            // once across all pages.
            var allResources = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            int fonts = 0, images = 0;
            foreach (var page in document.Pages) CollectResources(page.Elements.GetDictionary("/Resources"), 0, allResources, ref fonts, ref images);
            return new PdfJob(Path.GetFullPath(path), copy, pages, images, fonts, annotations) { ImportWarnings = warnings.Distinct().ToArray() };
        }
        catch (LayoutException) { throw; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { throw new LayoutException("Unable to open this PDF. It may be password-protected, damaged or unsupported. The file has not been changed. " + ex.Message); }
    }

    private static PdfItem? Resolve(PdfItem item) => item is PdfSharp.Pdf.Advanced.PdfReference r ? r.Value : item;
    /// <summary>
    /// Walks the page resources and recurses into form XObjects. The shared seen set stops repeats
    /// and cycles, and the depth limit of 40 stops deep nesting.
    /// </summary>
    private static void CollectResources(PdfDictionary? resources, int depth, HashSet<PdfDictionary> seen, ref int fonts, ref int images)
    {
        if (resources is null || depth > 40 || !seen.Add(resources)) return;
        var fontResources = resources.Elements.GetDictionary("/Font");
        if (fontResources is not null) foreach (var item in fontResources.Elements.Values)
                if (Resolve(item) is PdfDictionary font && seen.Add(font)) fonts++;
        var xobjects = resources.Elements.GetDictionary("/XObject");
        if (xobjects is not null) foreach (var item in xobjects.Elements.Values)
            {
                if (Resolve(item) is not PdfDictionary x || !seen.Add(x)) continue;
                if (x.Elements.GetName("/Subtype") == "/Image") images++;
                else if (x.Elements.GetName("/Subtype") == "/Form") CollectResources(x.Elements.GetDictionary("/Resources"), depth + 1, seen, ref fonts, ref images);
            }
    }

    /// <summary>
    /// Formats numbers for PDF operators with an invariant decimal point and up to eight decimals,
    /// trailing zeros dropped: 3.0 gives "3" and 12.5 gives "12.5".
    /// </summary>
    private static string N(double n) => n.ToString("0.########", CultureInfo.InvariantCulture);
    public byte[] Export(LayoutPlan plan, int? onlySide = null, IReadOnlyList<ToolRequest> editingCommands = null, bool previewMarks = false)
    {
        // Only the settings of the plan passed in are used; the sheets are recomputed from the
        // validated pages so the output always matches this job.
        plan = Imposer.Create(Pages, plan.Settings);
        var s = plan.Settings;
        if (onlySide is { } chosen && (chosen < 0 || chosen >= plan.Sheets.Count)) throw new LayoutException("Choose an output side present in the renravik plan.");
        bool editedSheet = s.SheetEdits?.Any(e => e.Target == SheetEditTarget.Sheet) == true;
        // Example: a 10-page booklet leaves 10 % 4 = 2, so the last-page imprint is refused.
        if (s.Imprint.Enabled && s.Mode == LayoutMode.Booklet && s.Imprint.Placement == "Last page" && Pages.Count % 4 != 0) throw new LayoutException("A last-page imprint needs a complete four-page booklet. Choose First page, or insert blank source pages before imposition so the last page is a finished booklet page.");
        if (s.Imprint.Enabled && !plan.Sheets.SelectMany(z => z.Placements).Any(p => p.SourceIndex is { } sourceIndex && s.Imprint.OnPage(sourceIndex, Pages.Count))) throw new LayoutException("The chosen imprint page is not in this output. Choose Every page or include that source page.");
        using var stream = new MemoryStream(bytes);
        using var source = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
        using var doc = new PdfDocument();
        // Undefined colour mode: PDFsharp adds no DeviceRGB /Group to the sheets, which the colour
        // checks would flag.
        doc.Options.ColorMode = PdfColorMode.Undefined;
        doc.Version = Math.Max(17, source.Version);
        doc.Info.Title = "RenraVik imposed document";
        doc.Info.Creator = "RenraVik " + typeof(PdfJob).Assembly.GetName().Version?.ToString(3);
        // With sheet edits present, every sheet is built even for a single side, and onlySide is
        // handed on to SheetEditingPdf.Apply instead.
        var sheets = onlySide is { } only && !editedSheet ? new[] { plan.Sheets[only] } : plan.Sheets.ToArray();
        var prototypes = new Dictionary<int, PdfDictionary>();
        // Each distinct source page becomes one form XObject, however many times it is placed.
        foreach (var sourceIndex in sheets.SelectMany(z => z.Placements).Where(p => p.SourceIndex is not null).Select(p => p.SourceIndex!.Value).Distinct())
        {
            var original = source.Pages[sourceIndex];
            var originalResources = original.Elements.GetDictionary("/Resources") ?? new PdfDictionary(source);
            if (original.Elements.GetDictionary("/Resources") is null) original.Elements["/Resources"] = originalResources;
            // The page's transparency /Group is parked in its resources under a unique key. After
            // AddPage imports the page, the imported copy is read from the staging resources and
            // attached to the form, and then the key is removed from both dictionaries.
            var resourceKey = "/RenraVikGroup" + Guid.NewGuid().ToString("N");
            var originalGroup = original.Elements["/Group"];
            if (originalGroup is not null)
            {
                // A direct per-page copy keeps a shared resource dictionary from being imported
                // once and reused without this page's key.
                originalResources = originalResources.Clone();
                original.Elements["/Resources"] = originalResources;
                originalResources.Elements[resourceKey] = originalGroup;
            }
            // The staging page exists only to import the page content and resources into doc; it
            // is removed once the form holds them.
            var staging = doc.AddPage(original);
            var form = new PdfDictionary(doc);
            form.Elements.SetName("/Type", "/XObject");
            form.Elements.SetName("/Subtype", "/Form");
            form.Elements.SetInteger("/FormType", 1);
            var safeCrop = Pages[sourceIndex].Box(s.Box);
            if (s.Bleed > 0)
            {
                // The bleed is converted with Units.Pt and divided by UserUnit so it is in page
                // units; with UserUnit 2, a bleed is half as many page units. The grown box is
                // clipped to the BleedBox (or MediaBox) and to the MediaBox.
                double sourceBleed = Units.Pt(s.Bleed) / Pages[sourceIndex].UserUnit;
                safeCrop = new PdfBox(safeCrop.X - sourceBleed, safeCrop.Y - sourceBleed, safeCrop.Width + 2 * sourceBleed, safeCrop.Height + 2 * sourceBleed).Intersect(Pages[sourceIndex].BleedBox ?? Pages[sourceIndex].MediaBox).Intersect(Pages[sourceIndex].MediaBox);
            }
            form.Elements["/BBox"] = new PdfRectangle(new XPoint(safeCrop.X, safeCrop.Y), new XPoint(safeCrop.Right, safeCrop.Top));
            var sourceResources = staging.Elements.GetDictionary("/Resources")!;
            var sourceGroup = sourceResources.Elements[resourceKey];
            if (sourceGroup is not null) form.Elements["/Group"] = sourceGroup;
            sourceResources.Elements.Remove(resourceKey);
            originalResources.Elements.Remove(resourceKey);
            // Uses the indirect reference when the resources have one, so the form and the import
            // share the same object instead of a copy.
            form.Elements["/Resources"] = (PdfItem)sourceResources.Reference ?? sourceResources;
            // Merges the page's content streams into one. Its still-encoded bytes become the form
            // stream, so /Filter and /DecodeParms must be copied for readers to decode them.
            var content = staging.Contents.CreateSingleContent();
            form.CreateStream(content.Stream.Value);
            var filter = content.Elements["/Filter"];
            if (filter is not null) form.Elements["/Filter"] = filter.Clone();
            var decodeParms = content.Elements["/DecodeParms"];
            if (decodeParms is not null) form.Elements["/DecodeParms"] = decodeParms;
            doc.Internals.AddObject(form);
            prototypes[sourceIndex] = form;
            // The form was registered with AddObject, so it survives the removal of its staging
            // page.
            doc.Pages.Remove(staging);
        }
        foreach (var side in sheets)
        {
            var sheet = doc.AddPage();
            sheet.Width = XUnit.FromMillimeter(s.SheetWidth);
            sheet.Height = XUnit.FromMillimeter(s.SheetHeight);
            var resources = new PdfDictionary(doc);
            var xobjects = new PdfDictionary(doc);
            resources.Elements["/XObject"] = xobjects;
            sheet.Elements["/Resources"] = resources;
            var commands = new StringBuilder();
            var artworkTransforms = SheetEditing.ArtworkTransforms(plan, side);
            foreach (var p in side.Placements.Where(p => p.SourceIndex is not null))
            {
                // Each sheet names its forms /P plus the source index in its own XObject
                // dictionary.
                int key = p.SourceIndex!.Value; xobjects.Elements["/P" + key] = prototypes[key].Reference!;
                var m = Imposer.Transform(Pages[key], p, s);
                var shift = artworkTransforms.GetValueOrDefault(p.Slot, SheetEditing.Identity);
                m = SheetEditing.Compose(shift, m);
                // The clip is the placement grown by the bleed, with y flipped from top-down
                // millimetres to PDF's bottom-up origin. With a 450 mm sheet, Y 10, height 100 and
                // bleed 3, the bottom edge is 450 − 10 − 100 − 3 = 337 mm. No clip is added when
                // nothing is shifted and there is no bleed.
                string bleedClip = shift != SheetEditing.Identity || p.ContentShiftX != 0 || p.ContentShiftY != 0 || s.Bleed > 0 ? $"{N(Units.Pt(p.X - s.Bleed))} {N(Units.Pt(s.SheetHeight - p.Y - p.Height - s.Bleed))} {N(Units.Pt(p.Width + 2 * s.Bleed))} {N(Units.Pt(p.Height + 2 * s.Bleed))} re W n " : "";
                var boundedClip = FoldOutput.Clip(plan, side, p);
                // A fold clip from FoldOutput replaces the bleed clip entirely.
                if (boundedClip is not null) bleedClip = $"{N(Units.Pt(boundedClip.X))} {N(Units.Pt(s.SheetHeight - boundedClip.Y - boundedClip.Height))} {N(Units.Pt(boundedClip.Width))} {N(Units.Pt(boundedClip.Height))} re W n ";
                // q/Q confine each clip and matrix to one placement, so later placements and marks
                // start from the untransformed sheet.
                commands.AppendLine($"q {bleedClip}{N(m.A)} {N(m.B)} {N(m.C)} {N(m.D)} {N(m.E)} {N(m.F)} cm /P{key} Do Q");
            }
            // Opens the marks block: black stroke and fill, 0.35 pt lines. It is closed by the
            // final Q below.
            commands.AppendLine("q 0 G 0 g 0.35 w");
            // Puts crop and box marks in the registration colour as well; /PSRegistration is
            // defined in the resources only when the same flag is set.
            if (s.RegistrationMarks) commands.AppendLine("/PSRegistration CS 1 SCN");
            // Takes millimetres measured from the sheet's top-left corner and emits a stroked
            // segment in points with y flipped.
            void Line(double x1, double y1, double x2, double y2) => commands.AppendLine($"{N(Units.Pt(x1))} {N(Units.Pt(s.SheetHeight - y1))} m {N(Units.Pt(x2))} {N(Units.Pt(s.SheetHeight - y2))} l S");
            if (s.CropMarks && s.BoxMarks is null)
            {
                // With folding, trim edges come from the folding units of this form (FormNumber is
                // side.Index + 1); without it, they come from the occupied placements.
                var trims = plan.Folding is { } fold ? fold.Units.Where(u => u.FormNumber == side.Index + 1).Select(u => (u.Trim.X, u.Trim.Y, u.Trim.Width, u.Trim.Height)).ToArray() : side.Placements.Where(p => p.SourceIndex is not null).Select(p => (p.X, p.Y, p.Width, p.Height)).ToArray();
                foreach (var x in trims.SelectMany(p => new[] { p.X, p.X + p.Width }).Distinct())
                {
                    // Each tick runs from 3 mm to 1 mm outside the top and bottom margins' inner
                    // edge, leaving a 1 mm gap. Distinct draws edges shared by neighbouring cells
                    // only once.
                    Line(x, s.Top - 3, x, s.Top - 1); Line(x, s.SheetHeight - s.Bottom + 1, x, s.SheetHeight - s.Bottom + 3);
                }
                foreach (var y in trims.SelectMany(p => new[] { p.Y, p.Y + p.Height }).Distinct())
                {
                    Line(s.Left - 3, y, s.Left - 1, y); Line(s.SheetWidth - s.Right + 1, y, s.SheetWidth - s.Right + 3, y);
                }
            }
            if (s.CropMarks && s.BoxMarks is not null)
            {
                var set = BoxMarks.Create(Pages, plan, side, previewMarks);
                foreach (var m in set.Strokes)
                {
                    // Primary strokes are solid and secondary ones are dashed 2 on, 1 off; each
                    // stroke is wrapped in q/Q so its width and dash do not leak.
                    commands.AppendLine($"q {N(m.Weight)} w {(m.Primary ? "[]" : "[2 1]")} 0 d"); Line(m.X1, m.Y1, m.X2, m.Y2); commands.AppendLine("Q");
                }
            }
            if (s.Mode == LayoutMode.Folded)
            {
                commands.AppendLine("q [1.5 1.5] 0 d");
                FoldOutput.FoldTicks(plan, side, Line);
                commands.AppendLine("Q");
            }
            if (s.RegistrationMarks)
            {
                var colorSpaces = new PdfDictionary(doc);
                resources.Elements["/ColorSpace"] = colorSpaces;
                var tint = new PdfDictionary(doc);
                // A type-2 function with N = 1 maps tint t linearly from 0 % to t × 100 % in all
                // four CMYK inks. /All in the Separation array paints on every plate.
                tint.Elements.SetInteger("/FunctionType", 2);
                tint.Elements["/Domain"] = new PdfLiteral("[0 1]");
                tint.Elements["/C0"] = new PdfLiteral("[0 0 0 0]");
                tint.Elements["/C1"] = new PdfLiteral("[1 1 1 1]");
                tint.Elements.SetInteger("/N", 1);
                doc.Internals.AddObject(tint);
                var separation = new PdfArray(doc);
                separation.Elements.Add(new PdfName("/Separation"));
                separation.Elements.Add(new PdfName("/All"));
                separation.Elements.Add(new PdfName("/DeviceCMYK"));
                separation.Elements.Add(tint.Reference!);
                colorSpaces.Elements["/PSRegistration"] = separation;
                commands.AppendLine("q /PSRegistration CS 1 SCN");
                // One target per corner, 3.5 mm in from both edges: a ±2 mm cross and a 1.2
                // mm-radius circle drawn as 24 straight segments of 15° (π/12).
                foreach (var r in new[] { (3.5, 3.5), (s.SheetWidth - 3.5, 3.5), (3.5, s.SheetHeight - 3.5), (s.SheetWidth - 3.5, s.SheetHeight - 3.5) })
                {
                    double x = r.Item1, y = r.Item2;
                    Line(x - 2, y, x + 2, y); Line(x, y - 2, x, y + 2);
                    for (int i = 0; i < 24; i++)
                    {
                        double a = i * Math.PI / 12, b = (i + 1) * Math.PI / 12;
                        Line(x + 1.2 * Math.Cos(a), y + 1.2 * Math.Sin(a), x + 1.2 * Math.Cos(b), y + 1.2 * Math.Sin(b));
                    }
                }
                commands.AppendLine("Q");
            }
            commands.AppendLine("Q");
            // Written as a new stream after any existing content, so the graphics drawn below with
            // XGraphics stack on top of it.
            var pageContent = sheet.Contents.AppendContent();
            pageContent.CreateStream(Encoding.ASCII.GetBytes(commands.ToString()));
            if (s.CropMarks)
            {
                if (s.BoxMarks?.Labels == true)
                {
                    // Rebuilds the mark set only for its legend text, with the same arguments as
                    // the strokes above.
                    string legend = BoxMarks.Create(Pages, plan, side, previewMarks).Legend;
                    if (legend.Length > 0)
                    {
                        DocumentTools.EnsureFont();
                        using var graphics = XGraphics.FromPdfPage(sheet);
                        var legendFont = new XFont("RenraVik Sans", 6);
                        // The legend starts at 8 mm, so the width allowed is the sheet width minus
                        // 8 mm on each side.
                        if (graphics.MeasureString(legend, legendFont).Width > Units.Pt(s.SheetWidth - 16)) throw new LayoutException("The box-mark legend is too wide for this sheet. Disable labels or select fewer mark sets.");
                        graphics.DrawString(legend, legendFont, XBrushes.Black, new XPoint(Units.Pt(8), Units.Pt(3.5)));
                    }
                }
            }
            if (s.SheetLabel) DeliveryPdf.SheetLabel(sheet, $"RenraVik | {s.Mode} | {s.WorkStyle} | form {side.Index + 1}/{plan.Sheets.Count}", s.SheetWidth);

            ImprintOutput.Draw(sheet, Pages, side, s);
            ProductionMarks.ControlStrip(sheet, s);
            if (s.Calibration.Enabled)
            {
                // Paired work styles use the second calibration side for odd sheet indices, such
                // as the backs of sheets 0/1.
                var m = s.Calibration.Side(ProductionMath.Paired(s) && side.Index % 2 == 1).Transform(s.SheetWidth, s.SheetHeight);
                // Runs after all other drawing on the sheet, so the prepended q…cm and appended Q
                // wrap everything, including labels, imprint and control strip.
                sheet.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes($"q {N(m.A)} {N(m.B)} {N(m.C)} {N(m.D)} {N(m.E)} {N(m.F)} cm\n"));
                sheet.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("\nQ\n"));
            }
        }
        // This is the value that LayoutInformation reads back from a reloaded output.
        if (s.IncludeLayoutInfo) doc.Internals.Catalog.Elements.SetString("/RenraVikLayout", CommandRecordViews.LayoutInformation(s, Pages, plan.Sheets, editingCommands ?? Array.Empty<ToolRequest>()));
        using var output = new MemoryStream();
        doc.Save(output, false);
        // Sheet edits are applied to the saved bytes, so they see the finished sheets.
        var sheetProtected = editedSheet ? SheetEditingPdf.Apply(output.ToArray(), plan, onlySide, SourcePath) : output.ToArray();
        // Names are written only when they were recorded for this exact source hash and plan; a
        // single-side export takes the one name for that index.
        if (s.SheetNames is { } names && names.Matches(Sha256, plan))
        {
            using var namedStream = new MemoryStream(sheetProtected);
            using var named = PdfReader.Open(namedStream, PdfDocumentOpenMode.Modify);
            var selected = onlySide is { } namedSide ? new string[] { names.Names[namedSide] } : names.Names;
            PageNames.Write(named, selected);
            using var namedOutput = new MemoryStream();
            named.Save(namedOutput, false);
            return namedOutput.ToArray();
        }
        return sheetProtected;
    }

    /// <summary>
    /// Refuses the source path, comparing case-insensitively. Bytes go to a uniquely named temp
    /// file first and are then moved into place, so an interrupted write never leaves a partial
    /// output. The finally block removes the temp file if the move failed.
    /// </summary>
    public void SaveNew(string destination, byte[] imposedBytes, bool replaceExisting = false)
    {
        string output = Path.GetFullPath(destination);
        if (string.Equals(output, SourcePath, StringComparison.OrdinalIgnoreCase)) throw new LayoutException("Choose a new filename. RenraVik keeps the source PDF unchanged.");
        string temp = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temp, imposedBytes); File.Move(temp, output, replaceExisting); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
