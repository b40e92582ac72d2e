/*
 * Runs a fixed sequence of preflight checks on a PDF job and gathers the findings into one report.
 * Options are validated first. Every finding then passes through the local Time helper, which
 * works out a group from the title and drops the finding if that group is disabled. Geometry
 * checks use the job's page model. An optional imposition attempt follows, then the source bytes
 * are reopened with PDFsharp to scan font and image resources page by page. Content and colour
 * findings, standing not-checked notes and one entry per deselected group are appended last.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// Deterministic production measurements which a customer can verify. This is not a
/// full fixup engine and deliberately does not claim ICC, separation, certification or
/// output-device analysis where such analysis would require a proper PDF engine.
/// </summary>
public static class PrintInspection
{
    /// <summary>
    /// These are the names that options.Selected is validated against. Time only ever yields Page
    /// boxes, Bleed, Fonts, Images / DPI, Layout or Colour / standards, so Lines and Overprint
    /// entries come only from ContentInspection or the skipped-group loop.
    /// </summary>
    public static readonly string[] Groups =
    [
        "Page boxes", "Bleed", "Fonts", "Images / DPI", "Lines", "Overprint", "Layout",
        "Colour / standards"
    ];

    public static PrintCheckReport Check(PdfJob job, PrintCheckOptions options,
        LayoutSettings? layout = null)
    {
        // Bleed is in millimetres and an ExpectedPages of 0 accepts any count. Validation runs
        // before any measuring, so a bad profile fails as a whole and never yields a partial
        // report.
        if (!double.IsFinite(options.Bleed) || options.Bleed is < 0 or > 10 ||
            options.ExpectedPages is < 0 or > 2000)
            throw new LayoutException("Required bleed must be 0–10 mm; expected pages must be 0–2,000 (0 means any count).");
        var items = new List<PrintCheck>();
        // IsFinite is needed because NaN fails both range comparisons and would otherwise slip
        // through the pattern.
        if (!double.IsFinite(options.MinimumDpi) || options.MinimumDpi is < 36 or > 2400 ||
            !double.IsFinite(options.MinimumLinePt) || options.MinimumLinePt is < 0 or > 10)
            throw new LayoutException("Image resolution must be 36–2,400 DPI; minimum line width 0–10 pt.");
        // A null selection passes. A single unknown name rejects the whole profile.
        if (options.Selected is { } chosen && chosen.Any(g => !Groups.Contains(g)))
            throw new LayoutException("Unknown check group in the profile.");
        // The group is taken from the title in this order: font (any case), Image (exact case),
        // bleed (any case), then Imposition or Colour as prefixes, otherwise Page boxes. For
        // example, "BleedBox does not contain TrimBox" and "Mirrored bleed needs visual approval"
        // both become Bleed, while "Deep resources not inspected" becomes Page boxes. A new title
        // must contain the right word or it is filtered under the wrong group.
        void Time(CheckOutcome outcome, string title, string detail, int? page = null,
            PageRectangle? area = null, string tool = "")
        {
            string group = title.Contains("font", StringComparison.OrdinalIgnoreCase) ? "Fonts" :
                title.Contains("Image") ? "Images / DPI" : title.Contains("bleed", StringComparison.OrdinalIgnoreCase) ? "Bleed" :
                title.StartsWith("Imposition") ? "Layout" : title.StartsWith("Colour") ? "Colour / standards" : "Page boxes";
            if (!options.Enabled(group)) return;
            items.Add(new PrintCheck(outcome, title, detail, page, area, tool) { Group = group });
        }
        // This is the reference size for MatchFirstTrim. Index 0 is read unconditionally, so the
        // job needs at least one page.
        var size0 = job.Pages[0].Size(BoxKind.Trim);
        Time(options.ExpectedPages == 0 || options.ExpectedPages == job.Pages.Count ?
            CheckOutcome.Pass : CheckOutcome.Error, "Page count",
            $"Document: {job.Pages.Count} pages." +
            (options.ExpectedPages == 0 ? " No required count was set."
             : $" Required: {options.ExpectedPages}. Use insert/extract to correct the job."));
        foreach (var page in job.Pages)
        {
            var size = page.Size(BoxKind.Media);
            // Projects a PDF box into the coordinates given by PageGeometry.Upright for this page,
            // using the media height. Both the highlight rectangles and the bleed arithmetic below
            // use this space.
            PageRectangle Area(PdfBox box) => PageGeometry.Project(box, PageGeometry.Upright(page), size.Height);
            var paper = new PageRectangle(0, 0, size.Width, size.Height);
            Time(CheckOutcome.Pass, "Physical page", $"{size.Width:0.##} × {size.Height:0.##} mm · rotation {page.Rotation}° · UserUnit {page.UserUnit:0.###}.", page.Index, paper);
            // Every box except MediaBox is compared against MediaBox, but only boxes marked
            // Explicit are reported.
            foreach (var kind in Enum.GetValues<PageBoxKind>().Where(k => k != PageBoxKind.Media))
            {
                DisplayBox display = PageGeometry.Box(page, kind);
                if (display.Explicit && !Contains(page.MediaBox, display.Bounds))
                    Time(CheckOutcome.Error, kind + "Box outside paper",
                        "This boundary extends beyond MediaBox. Edit its insets or add paper using Page sizes. The highlighted rectangle is the declared boundary.",
                        page.Index, Area(display.Bounds), "pageboxes");
            }
            // The highlighted area is the fallback trim that the later bleed and size checks
            // measure against.
            if (page.TrimBox is null)
                Time(CheckOutcome.Warning, "Finished size is not explicit",
                    "TrimBox is absent. The current layout falls back to CropBox/MediaBox. Confirm the intended cut size in Edit PDF boxes before generating bleed.",
                    page.Index, Area(page.Box(BoxKind.Trim)), "pageboxes");
            else Time(CheckOutcome.Pass, "Finished trim is explicit",
                $"{page.Size(BoxKind.Trim).Width:0.##} × {page.Size(BoxKind.Trim).Height:0.##} mm.", page.Index, Area(page.TrimBox));
            PdfBox trim = page.Box(BoxKind.Trim);
            // The bleed boundary is the explicit BleedBox, else CropBox, else MediaBox, clipped to
            // MediaBox so no margin counts space beyond the paper.
            PdfBox bleed = (page.BleedBox ?? page.CropBox ?? page.MediaBox).Intersect(
                page.MediaBox);
            // This only applies when both boxes are stored; fallback boxes are covered by the
            // margin test below.
            if (page.TrimBox is not null && page.BleedBox is not null && !Contains(page.BleedBox, page.TrimBox))
                Time(CheckOutcome.Error, "BleedBox does not contain TrimBox",
                    "The declared bleed boundary cuts inside the finished boundary. Edit BleedBox to include TrimBox before generating or retaining bleed.",
                    page.Index, Area(page.BleedBox), "pageboxes");
            if (options.Bleed > 0)
            {
                var trimArea = Area(trim);
                var bleedArea = Area(bleed);
                // Each margin is the distance from a trim edge to the matching bleed edge.
                // Example: trim X 3 with width 210 and bleed X 0 with width 216 give left 3 and
                // right 216 − 3 − 210 = 3. A negative value means the trim extends past the bleed
                // boundary.
                double left = trimArea.X - bleedArea.X;
                double right = bleedArea.X + bleedArea.Width - trimArea.X - trimArea.Width;
                double top = trimArea.Y - bleedArea.Y;
                double bottom = bleedArea.Y + bleedArea.Height - trimArea.Y - trimArea.Height;
                // The smallest margin decides. The 0.02 mm tolerance lets 2.985 pass a required 3.
                bool enough = new[] { left, right, top, bottom }.Min() >= options.Bleed - .02;
                Time(enough ? CheckOutcome.Pass : CheckOutcome.Warning,
                    enough ? "Bleed space is sufficient" : "Bleed space is too small",
                    $"Required {options.Bleed:0.##} mm. Available L {left:0.##}, T {top:0.##}, R {right:0.##}, B {bottom:0.##} mm. " +
                    (enough ? "This checks box geometry, not whether artwork fills the band."
                     : "Confirm trim, then preview Generate mirrored bleed or obtain corrected artwork. Mirroring is unsuitable for some designs."),
                    page.Index, trimArea, enough ? "" : "repairbleed");
                // This only appears when bleed is required, because only then does the fallback
                // affect a measurement.
                if (page.BleedBox is null)
                    Time(CheckOutcome.Warning, "BleedBox uses a default",
                        "No explicit BleedBox is stored. The checker used CropBox, then MediaBox. Edit PDF boxes to declare existing bleed, or generate bleed if artwork is missing.",
                        page.Index, Area(bleed), "pageboxes");
            }
            if (options.MatchFirstTrim)
            {
                var s = page.Size(BoxKind.Trim);
                // Width and height must each agree within 0.05 mm. A page of the same size turned
                // the other way (width and height swapped) therefore counts as different.
                bool same = Math.Abs(s.Width - size0.Width) < .05 && Math.Abs(s.Height - size0.Height) < .05;
                Time(same ? CheckOutcome.Pass : CheckOutcome.Warning, "Trim size and orientation",
                    $"Page {page.Index + 1}: {s.Width:0.##} × {s.Height:0.##} mm; page 1: {size0.Width:0.##} × {size0.Height:0.##} mm. " +
                    (same ? "Matches the first page." : "Confirm that mixed sizes/orientations are intentional, or use Page sizes."),
                    page.Index, Area(trim), same ? "" : "resize");
            }
        }
        // A LayoutException from imposition becomes an Error finding instead of aborting the
        // report. Other exceptions propagate.
        if (layout is not null)
        {
            try
            {
                LayoutPlan plan = Imposer.Create(job.Pages, layout);
                Time(CheckOutcome.Pass, "Imposition fits",
                    $"{plan.Sheets.Count} output sides; {plan.BlankCount} blank positions. Check all sides for intended ordering.");
            }
            catch (LayoutException exception)
            {
                Time(CheckOutcome.Error, "Imposition cannot be built",
                    exception.Message + " Return to Layout for validated fix suggestions.");
            }
        }

        // Resource scanning needs the real PDF objects, so the source bytes are reopened in import
        // mode. PDF pages are matched to job pages by the same index.
        using var stream = new MemoryStream(job.SourceBytes());
        using var document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
        foreach (var page in job.Pages)
        {
            // This reference set is shared per page by resource, font and image dictionaries. Each
            // object is reported once per page even when several Forms reuse it, and cyclic Form
            // references stop.
            var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            int images = 0;
            int fonts = 0;
            // Walks one resource dictionary and, through Form XObjects, the resources they invoke.
            // path is the chain of Form keys traversed, used to locate findings.
            void Resources(PdfDictionary? resources, string path, int depth)
            {
                if (resources is null || !seen.Add(resources)) return;
                // The dictionary is marked seen before the depth test, so one first met beyond
                // depth 30 is not inspected later at a shallower depth.
                if (depth > 30)
                {
                    Time(CheckOutcome.NotChecked, "Deep resources not inspected", path + ": recursion limit reached.", page.Index);
                    return;
                }
                // Testing the group here skips the embedding lookup entirely when font checks are
                // off.
                if (options.Enabled("Fonts"))
                {
                    var font = resources.Elements.GetDictionary("/Font");
                    if (font is not null)
                        foreach (var key in font.Elements.Keys)
                        {
                            PdfDictionary? value = Dictionary(font.Elements[key]);
                            if (value is null || !seen.Add(value)) continue;
                            fonts++;
                            bool embedded = FontRecovery.Embedded(value);
                            string name = value.Elements.GetName("/BaseFont");
                            // An unembedded font is an Error only when the profile requires
                            // embedding, otherwise a Warning. Only unembedded fonts get the
                            // fontrepair tool.
                            Time(embedded ? CheckOutcome.Pass :
                                options.RequireEmbeddedFonts ? CheckOutcome.Error : CheckOutcome.Warning,
                                embedded ? "Embedded font resource" : "Unembedded font resource",
                                $"{path}{key}: {name}. " + (embedded ? "Font program is present."
                                    : "The original font program is absent. Recover missing fonts can embed an installed exact/similar or manually selected TTF when character mappings are reliable. Replacement can alter glyphs, spacing and line endings: preview every affected page and obtain a new customer proof. Unsupported encodings or absent replacement glyphs need the original font/source or specialist text reconstruction.") +
                                    " Resource presence is inspected; actual text usage and glyph coverage are not traced.", page.Index, tool: embedded ? "" : "fontrepair");
                        }
                }
                var xobjects = resources.Elements.GetDictionary("/XObject");
                if (xobjects is not null)
                    foreach (var key in xobjects.Elements.Keys)
                    {
                        var value = Dictionary(xobjects.Elements[key]);
                        if (value is null) continue;
                        // If image checks are off or the image was already seen, control falls to
                        // the Form test, which an image never passes, so the image is skipped.
                        if (options.Enabled("Images / DPI") && value.Elements.GetName("/Subtype") == "/Image" && seen.Add(value))
                        {
                            images++;
                            Time(CheckOutcome.Pass, "Image resource dimensions",
                                $"{path}{key}: {value.Elements.GetInteger("/Width")} × {value.Elements.GetInteger("/Height")} pixels. See painted image findings for effective resolution.",
                                page.Index);
                        }
                        else if (value.Elements.GetName("/Subtype") == "/Form")
                            Resources(value.Elements.GetDictionary("/Resources"), path + key + "/", depth + 1);
                    }
            }
            Resources(document.Pages[page.Index].Elements.GetDictionary("/Resources"), "", 0);
            // The presence of this page entry alone triggers the mirrored-bleed warning. Its
            // string value opens the finding text.
            if (document.Pages[page.Index].Elements.ContainsKey("/RenraVikBleedRepair"))
                Time(CheckOutcome.Warning, "Mirrored bleed needs visual approval",
                    document.Pages[page.Index].Elements.GetString("/RenraVikBleedRepair") +
                    " Mirrored text or motifs may look wrong; review all four edges and corners.",
                    page.Index, PageGeometry.Project(page.Box(BoxKind.Trim), PageGeometry.Upright(page), page.Size(BoxKind.Media).Height));
        }
        // This is a catalog-level note with no page. Null and empty values add nothing.
        string recovery = document.Internals.Catalog.Elements.GetString("/RenraVikFontRecovery");
        if (recovery is { Length: > 0 })
            Time(CheckOutcome.Warning, "Font replacements need customer reproof", recovery);
        // These findings are appended directly, so Time's group filter does not apply to them.
        items.AddRange(ContentInspection.Check(document, job, options, layout));
        if (options.Enabled("Colour / standards"))
        {
            try
            {
                foreach (var page in PdfColourInspection.Inspect(job).Pages)
                {
                    // NeedsReview becomes NotChecked. MonoCandidate and ColourDetected are both
                    // recorded as Pass.
                    string verdict = page.Verdict switch
                    {
                        PdfColourVerdict.MonoCandidate => "supported mono painting only",
                        PdfColourVerdict.ColourDetected => "colour painting detected",
                        _ => "additional inspection needed"
                    };
                    // At most 24 evidence entries are listed per page.
                    var details = string.Join("\n", page.Evidence.Take(24).Select(e => $"{e.Location}: {e.Detail} ({e.Occurrences})"));
                    // page.Page is turned into the zero-based index used elsewhere (page 1 becomes
                    // 0).
                    Time(page.Verdict == PdfColourVerdict.NeedsReview ?
                        CheckOutcome.NotChecked : CheckOutcome.Pass, "Colour: " + verdict,
                        $"Paint evidence: {page.MonoPaints} mono, {page.ColourPaints} colour, {page.NeutralRgbPaints} neutral RGB, {page.UnresolvedPaints} unresolved.\n{details}\n" +
                        "Inspects actual painting commands and invoked resources, including nested Forms. MonoCandidate means only supported DeviceGray/CMYK K-only paint was found, not certified visible monochrome or printer billing. Clipping, occlusion, transparency/overprint blending and physical output are not simulated; hidden or covered colour can be counted. RGB-neutral paint needs review because conversion/billing can use colour. ICC, spot/pattern/shading, Type3, inline images and unqualified resources remain explicit review findings. Colour images are not decoded for pixel neutrality. No ICC conversion, separations, ink coverage, PDF/X, repair or approval is performed.",
                        page.Page - 1);
                }
            }
            catch (LayoutException exception)
            {
                // Only LayoutException is caught. The group then holds this single NotChecked
                // entry instead of per-page results.
                Time(CheckOutcome.NotChecked, "Colour inspection could not complete",
                    exception.Message + " No mono/colour conclusion was guessed. Use Inspect PDF colour for a separate review.");
            }
        }
        // These standing notes go through Time, so each appears only when its derived group
        // (Bleed, Colour / standards, Fonts) is enabled.
        foreach (var (group, note) in new[]
        {
            ("Artwork in bleed", "Geometric space does not prove edge artwork coverage or suitability. Inspect the preview."),
            ("Colour and production standards", "No ICC conversion, separation preview, ink-coverage calculation or PDF/X certification is performed. Not fixable by toggling an export setting: obtain the printer's output profile and use a colour-managed authoring/prepress tool."),
            ("Fonts and complex resources", "Glyph coverage and actual font usage are not certified. Type 3 glyph painting and pattern contents require specialist inspection.")
        })
        {
            Time(CheckOutcome.NotChecked, group, note);
        }
        // Skipped groups are added directly because Time would discard them. Each gets one
        // NotChecked entry so the report shows what was not run.
        foreach (string group in Groups.Where(g => !options.Enabled(g)))
            items.Add(new PrintCheck(CheckOutcome.NotChecked, "Skipped by your selection",
                group + " checks were not requested.") { Group = group });
        // The report is tied to the job's SHA-256, a UTC timestamp, the options and the layout
        // used.
        return new PrintCheckReport(job.Sha256, DateTime.UtcNow, options, items.ToArray(), layout);
    }

    /// <summary>
    /// Every edge has a 0.01 tolerance, so boxes that coincide up to rounding still count as
    /// inside.
    /// </summary>
    static bool Contains(PdfBox outer, PdfBox inner) =>
        inner.X >= outer.X - .01 && inner.Y >= outer.Y - .01 &&
        inner.Right <= outer.Right + .01 && inner.Top <= outer.Top + .01;
    /// <summary>
    /// Follows an indirect reference to its target or accepts an inline dictionary. Anything else
    /// yields null.
    /// </summary>
    static PdfDictionary? Dictionary(PdfItem item) =>
        (item as PdfReference)?.Value as PdfDictionary ?? item as PdfDictionary;
}
