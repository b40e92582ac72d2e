/*
 * Rewrites PDF jobs page by page. Each operation reads the source bytes into an import-mode
 * PDFsharp document, builds a fresh output document from copied, normalized or newly drawn pages,
 * saves it and wraps the bytes as a new PdfJob. Apply is the main dispatcher: it refuses or
 * delegates the kinds bound to a reviewed source revision and runs the rest through shared
 * helpers. CopyPage imports a page unchanged, Form turns a page into a form XObject, Place draws
 * such a form through an Imposer matrix, and Normalized redraws a page upright at the origin so
 * that later drawing and box arithmetic can use plain millimetres from the corner. Overlays drawn
 * by stamps, masks, text and OCR are tagged on their own content stream so Peel can remove them
 * later. Book covers, indexed bundles, variable-data merges and searchable OCR layers have their
 * own entry points built on these helpers, and any text drawing first calls EnsureFont, which
 * installs one shared font resolver.
 */
using RenraVik.Core;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using Microsoft.VisualBasic.FileIO;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace RenraVik.Pdf;

public static class DocumentTools
{
    /// <summary>
    /// Lock object that serialises the check-and-set of the process-wide PDFsharp font resolver in
    /// EnsureFont.
    /// </summary>
    static readonly object fontGate = new();

    /// <summary>
    /// Builds a one-page cover sheet sized by the book-cover plan, paints the background colour,
    /// then places each chosen source page into its panel as a clipped form XObject. A second copy
    /// of the saved result receives dashed panel, safe-area and cut guides, so the returned
    /// prepared PDF carries no guide marks. Notes collect one line per panel that says what was
    /// placed or left blank.
    /// </summary>
    internal static BookCoverPrepared BuildBookCover(PdfJob source, BookCoverOptions options)
    {
        BookCoverDocument.Validate(options);
        // The 80 MiB limit is checked on the raw source bytes before any parsing.
        if (source.SourceBytes().Length > 80 * 1024 * 1024) throw new LayoutException("Cover artwork input exceeds 80 MiB.");
        var plan = BookCovers.Plan(options.Geometry);
        var notes = new List<string>(plan.Notes);
        using var input = new MemoryStream(source.SourceBytes());
        // Import mode is what lets Form and CopyPage bring these pages into the new document.
        using var artDoc = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        using var document = new PdfDocument();
        // PDFsharp stores versions as integers such as 14 or 17, so the output is at least 17 (PDF
        // 1.7), or the source's own version when that is higher.
        document.Version = Math.Max(17, artDoc.Version);
        var page = document.AddPage();
        SetSize(page, plan.Width, plan.Height);
        // The plan measures from the top-left in millimetres, while PDF boxes measure from the
        // bottom-left in points. The cut rectangle's bottom edge is therefore the plan height
        // minus the cut top minus the cut height. Example: a 300 mm tall sheet with the cut at Y 3
        // and height 294 gives a TrimBox bottom of 3 mm.
        page.Elements["/TrimBox"] = Rect(Units.Pt(plan.Cut.X), Units.Pt(plan.Height - plan.Cut.Y - plan.Cut.Height), Units.Pt(plan.Cut.Width), Units.Pt(plan.Cut.Height));
        // The bleed box is the whole sheet, so everything outside the trim counts as bleed.
        page.Elements["/BleedBox"] = page.Elements["/MediaBox"].Clone();
        using (var graphics = XGraphics.FromPdfPage(page))
        {
            var colour = options.Background;
            // The colour string is read as three two-digit hex pairs at character positions 1–6,
            // so it must be in #RRGGBB form. The rectangle covers the whole page beneath all
            // artwork.
            graphics.DrawRectangle(new XSolidBrush(XColor.FromArgb(Convert.ToInt32(colour.Substring(1, 2), 16), Convert.ToInt32(colour.Substring(3, 2), 16), Convert.ToInt32(colour.Substring(5, 2), 16))), 0, 0, page.Width.Point, page.Height.Point);
        }

        // Full-spread mode treats the whole sheet as one region, so one source page is scaled
        // across back, spine and front together. In any other mode each planned panel is filled
        // separately.
        var regions = options.ArtworkMode == CoverArtworkMode.FullSpread
            ? new[] { new CoverRectangle("Full spread", 0, 0, plan.Width, plan.Height) }
            : plan.Panels;
        foreach (var region in regions)
        {
            // Each region takes at most one artwork entry with its role, and SingleOrDefault
            // throws if two entries share a role. Artwork page numbers are one-based, and zero
            // means the panel keeps only the background.
            var artwork = (options.Artwork ?? []).SingleOrDefault(a => a.Role == region.Role);
            if (artwork == null || artwork.Page == 0) { notes.Add(region.Role + ": deliberately blank/background only."); continue; }
            if (artwork.Page > source.Pages.Count) throw new LayoutException($"{region.Role}: source page {artwork.Page} does not exist.");
            var sourcePage = artDoc.Pages[artwork.Page - 1];
            var annotations = sourcePage.Elements.GetArray("/Annots");
            // Form copies only contents, resources and group into the XObject, so a source page
            // with annotations is refused rather than losing them.
            if (annotations != null && annotations.Elements is { Count: > 0 }) throw new LayoutException(region.Role + ": flatten/review source annotations before cover placement.");
            var info = source.Pages[artwork.Page - 1];
            // The box is measured in the same units as the plan regions, so the ratios below are
            // pure scale factors.
            var box = info.Size(artwork.Box, 0);
            // Contain takes the smaller ratio so the whole box fits. Crop-to-fill takes the larger
            // so the panel is covered and the excess is clipped. Any other fit keeps the natural
            // size. Example: a 148 × 210 box in a 150 × 220 panel gives 1.0135 for contain and
            // 1.0476 for crop-to-fill.
            var fitScale = artwork.Fit switch
            {
                CoverArtworkFit.Contain => Math.Min(region.Width / box.Width, region.Height / box.Height),
                CoverArtworkFit.CropToFill => Math.Max(region.Width / box.Width, region.Height / box.Height),
                _ => 1
            };
            // ScalePercent applies on top of the fit, so 100 keeps the fitted size and 50 halves
            // it.
            var scale = fitScale * artwork.ScalePercent / 100;
            var width = box.Width * scale;
            var height = box.Height * scale;
            // The artwork is centred in its region and then moved by the user offsets, which are
            // in millimetres.
            var x = region.X + (region.Width - width) / 2 + artwork.OffsetX;
            var y = region.Y + (region.Height - height) / 2 + artwork.OffsetY;
            // Except for crop-to-fill, the placement must stay inside the panel within 0.001 mm of
            // rounding. Contain at 100% with no offset passes; a larger scale or an offset that
            // pushes an edge out is refused.
            if (artwork.Fit != CoverArtworkFit.CropToFill && (x < region.X - 0.001 || y < region.Y - 0.001 || x + width > region.X + region.Width + 0.001 || y + height > region.Y + region.Height + 0.001))
                throw new LayoutException(region.Role + ": artwork leaves its panel. Choose explicit Crop to fill, reduce scale or correct the offset.");

            var clipL = region.X; var clipR = region.X + region.Width;
            var clipB = region.Y; var clipT = region.Y + region.Height;
            // In the default artwork mode the clip opens to the full sheet height. For the
            // outermost panels it also opens to the sheet's left and right edges, so artwork that
            // overruns those outer edges shows in the bleed instead of being cut at the panel
            // line. Inner panel edges keep the panel boundary, so neighbouring panels cannot paint
            // over each other.
            if (options.ArtworkMode == default(CoverArtworkMode))
            {
                clipB = 0; clipT = plan.Height;
                if (region.X == plan.Panels.Min(r => r.X)) clipL = 0;
                if (region.X + region.Width == plan.Panels.Max(r => r.X + r.Width)) clipR = plan.Width;
            }
            // Form imports the source page into this document and turns it into a form XObject.
            // The temporary imported page is removed again, leaving the cover as the only page.
            var form = Form(document, artDoc.Pages[artwork.Page - 1], info);
            var resources = page.Elements.GetDictionary("/Resources") ?? new PdfDictionary(document);
            page.Elements["/Resources"] = resources;
            var xo = resources.Elements.GetDictionary("/XObject") ?? new PdfDictionary(document);
            resources.Elements["/XObject"] = xo;
            // Names count up from the entries already in the XObject dictionary. Entries are only
            // added in this loop, so each placement gets a fresh name.
            var name = "/Cover" + (xo.Elements.Count + 1);
            xo.Elements[name] = form.Reference;
            // The placement and layout rectangles are the same because the cover has no separate
            // cell. Imposer.Transform folds the source rotation, chosen box and scale into one
            // matrix against the sheet height.
            var layout = new Placement(0, artwork.Page - 1, x, y, width, height, scale, info.Rotation, x, y, width, height);
            var m = Imposer.Transform(info, layout, new LayoutSettings { SheetHeight = plan.Height, Box = artwork.Box });
            // The appended stream saves the graphics state, clips to the region in points with Y
            // flipped to PDF's bottom-left origin, applies the matrix, paints the form and
            // restores the state. No clip or matrix carries over into the next region.
            page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes($"q {N(Units.Pt(clipL))} {N(Units.Pt(plan.Height - clipT))} {N(Units.Pt(clipR - clipL))} {N(Units.Pt(clipT - clipB))} re W n {N(m.A)} {N(m.B)} {N(m.C)} {N(m.D)} {N(m.E)} {N(m.F)} cm {name} Do Q\n"));
            // Notes record the effective percentage; for example, a fit of 1.0135 at 100% prints
            // as 101.35%.
            notes.Add($"{region.Role}: source {artwork.Page}, {artwork.Box}, {scale * 100:0.###}%, offset {artwork.OffsetX:0.###}/{artwork.OffsetY:0.###} mm{(artwork.Fit == CoverArtworkFit.CropToFill ? "; intentional clipping." : ".")}");
        }

        // Passing false keeps the memory stream open so its bytes can be read. The 100 MiB limit
        // applies to the saved cover.
        using var output = new MemoryStream(); document.Save(output, false); if (output.Length > 100 * 1024 * 1024) throw new LayoutException("Prepared cover exceeds 100 MiB.");
        var prepared = PdfJob.FromBytes(output.ToArray(), source.SourcePath);
        using var preparedStream = new MemoryStream(prepared.SourceBytes());
        // The prepared bytes are reopened in PDFsharp's default modify mode, so the guides are
        // drawn on a separate document and the prepared cover stays untouched.
        using var guide = PdfReader.Open(preparedStream);
        // Guides include text, so the shared font resolver must be installed before any XFont is
        // built.
        EnsureFont();
        using (var graphics = XGraphics.FromPdfPage(guide.Pages[0]))
        {
            var dash = new XPen(XColors.DarkOrange, .7) { DashStyle = XDashStyle.Dash };
            var font = new XFont("RenraVik Sans", 8);
            // XGraphics measures from the top-left in points, so plan panel coordinates are only
            // converted with Units.Pt and need no Y flip, unlike the PDF boxes above.
            foreach (var panel in plan.Panels)
            {
                graphics.DrawRectangle(dash, Units.Pt(panel.X), Units.Pt(panel.Y), Units.Pt(panel.Width), Units.Pt(panel.Height));
                // Labels are skipped on panels 10 mm wide or narrower, such as a thin spine.
                if (panel.Width > 10) graphics.DrawString(panel.Role, font, XBrushes.DarkBlue, new XPoint(Units.Pt(panel.X + 2), Units.Pt(panel.Y + 5)));
                var inset = plan.Settings.SafeInset;
                // The dotted safe-area rectangle is inset on every side. It is drawn only when the
                // panel exceeds twice the inset in both directions, so its width and height are
                // always positive.
                if (panel.Width > 2 * inset && panel.Height > 2 * inset) graphics.DrawRectangle(new XPen(XColors.Green, .4) { DashStyle = XDashStyle.Dot }, Units.Pt(panel.X + inset), Units.Pt(panel.Y + inset), Units.Pt(panel.Width - 2 * inset), Units.Pt(panel.Height - 2 * inset));
            }
            graphics.DrawRectangle(new XPen(XColors.Red, .8), Units.Pt(plan.Cut.X), Units.Pt(plan.Cut.Y), Units.Pt(plan.Cut.Width), Units.Pt(plan.Cut.Height));
            graphics.DrawString("GUIDE ONLY", new XFont("RenraVik Sans", 7), XBrushes.Red, new XPoint(3, 9));
        }
        using var guideOutput = new MemoryStream(); guide.Save(guideOutput, false);
        // The result keeps the source hash, a fingerprint of the source and options, the plan and
        // the notes next to both documents.
        return new BookCoverPrepared(prepared, PdfJob.FromBytes(guideOutput.ToArray(), "cover-guide.pdf"), plan, options, source.Sha256, BookCoverDocument.Fingerprint(source, options), notes.ToArray());
    }

    /// <summary>
    /// Formats numbers for content streams with the invariant culture and at most eight decimals,
    /// so a comma decimal separator never enters a PDF operator. Examples: 2.0 gives "2" and
    /// 0.123456789 gives "0.12345679".
    /// </summary>
    static string N(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds a PdfRectangle from a lower-left corner and a size, in whatever unit the caller
    /// passes; every caller here passes points or user-space units.
    /// </summary>
    static PdfRectangle Rect(double x, double y, double w, double h) => new(new XPoint(x, y), new XPoint(x + w, y + h));

    /// <summary>
    /// Runs one recorded tool request on a job and returns the new job. Kinds tied to one reviewed
    /// PDF revision throw with guidance, and several kinds delegate to other modules. The remaining
    /// kinds share one flow: it opens the source and builds a page order from the range and kind,
    /// then reorders, inserts, tiles, joins or edits pages. The numeric-field check guards only the
    /// kinds dispatched after it.
    /// </summary>
    public static PdfJob Apply(PdfJob job, ToolRequest request)
    {
        // The licence check runs first for every kind, before any parsing.
        Licensing.RequireTool(request.Kind);
        if (request.Kind == "cropbleed")
        {
            var specification = JsonSerializer.Deserialize<CropBleedSpecification>(request.Text) ?? throw new LayoutException("Invalid crop/bleed command.");
            // Only version 1 of the crop/bleed JSON command is accepted.
            if (specification.Version != 1) throw new LayoutException("Unsupported crop/bleed command version.");
            return CropBleed.Prepare(job, specification.Pages, specification.Preset);
        }
        if (request.Kind is "cover-body" or "document-assembly") throw new LayoutException("Cover/body assembly retains reviewed source revisions. Open the saved workspace or assembled job; choose and review both inputs again for a different booklet.");
        if (request.Kind == "book-cover") return BookCoverDocument.Prepare(job, BookCoverDocument.ReadOptions(Encoding.UTF8.GetBytes(request.Text))).Document;
        // These kinds hold results reviewed against one exact PDF, so replay on any source is
        // refused outright.
        if (request.Kind is "reviewed-import" or "flattening" or "objectedit" or "vectorredaction" or "fontrepairreviewed" or "new-tags") throw new LayoutException("This operation contains an exact reviewed PDF revision. Changed artwork, object identities, layer states or flattening settings require a fresh interactive review. Use the retained reviewed result for repeat output.");
        // The variable-data bundle is read with a 64 MiB bound before preparation.
        if (request.Kind == "variable-merge") return VariableData.Prepare(job, VariableData.ReadBounded(request.File, 64 * 1024 * 1024)).Document;
        if (request.Kind == "sheet-edits-v1")
        {
            // The compatibility record must compare equal to the guard record. When it does, this
            // step leaves the job unchanged.
            if (request != RecipeFiles.SheetEditsGuard) throw new LayoutException("The renravik compatibility record is changed. Restore the complete sequence.");
            return job;
        }
        if (request.Kind == "accessibility") throw new LayoutException("This job includes manually reviewed existing accessibility tags. Tag identities and reading order belong to that exact PDF and cannot be replayed blindly. Review tagged reading order on the new source, or export the saved reviewed PDF using Reading PDF · keep existing tags.");
        if (request.Kind == "thinlines") throw new LayoutException("This job includes individually reviewed thin-line changes. They cannot be replayed blindly on another PDF. Open Repair selected thin lines and review the new source, or use the saved corrected PDF for repeat output.");
        if (request.Kind == "neutralrgb") throw new LayoutException("This job includes manually reviewed neutral RGB cleanup. It cannot be replayed blindly on another PDF. Open Neutral RGB cleanup and review the new source, or use the saved corrected PDF for repeat output.");
        if (request.Kind == "iccartwork") throw new LayoutException("This job contains a reviewed ICC artwork conversion with specific profiles and image/paint identities. It cannot run blindly on another PDF. Open ICC colours · photos, text & paths to review the new source, or use the exact corrected PDF saved in this job.");
        if (request.Kind == "iccconvert") throw new LayoutException("This job includes a reviewed ICC conversion using specific colour profiles and selected paint identities. It cannot be replayed blindly on another PDF. Open ICC colour conversion and review the new source, or use the exact corrected PDF retained in the saved job.");
        if (request.Kind == "whiteoverprint") throw new LayoutException("This job includes a manually reviewed white-overprint repair. It cannot be replayed blindly on another PDF. Open Repair white overprint and review the new source, or use the saved corrected PDF for repeat output.");
        if (request.Kind == "registration-capture") throw new LayoutException("Registration stores a manually reviewed source-bound raster result. Reopen registration for a different source; use the corrected saved PDF for repeats.");
        if (request.Kind == "scancleanup") throw new LayoutException("This job includes manually reviewed scan cleanup. It cannot be replayed blindly on another PDF. Open Straighten & clean scans and review the new source, or use the saved corrected PDF for repeat output.");
        if (request.Kind == "redaction") throw new LayoutException("This job includes manually reviewed redaction. It cannot be replayed blindly on another PDF. Open True redaction and review the new source; use the saved sanitized PDF for repeat output.");
        if (request.Kind == "standardise") return PageStandardisation.Replay(job, request);
        if (request.Kind == "draw-page") return DrawPage.Replay(job, request);
        if (request.Kind == "navigation") return DocumentNavigation.Apply(job, JsonSerializer.Deserialize<NavigationChanges>(request.Text) ?? throw new LayoutException("Navigation settings are missing."));
        if (request.Kind == "links") return DocumentNavigation.Links(job, request);
        if (request.Kind == "fontrepair") return FontRecovery.Replace(job, [new FontReplacement(request.Text, request.File)]).Document;
        if (request.Kind == "ocr") return AddOcr(job, JsonSerializer.Deserialize<OcrRecord>(request.Text) ?? throw new LayoutException("Missing reviewed OCR record."));
        // The remaining kinds read A–D as millimetres or counts, so non-finite values and
        // magnitudes over 10,000 are refused here. Kinds dispatched above this line never reach
        // the check.
        if (new[] { request.A, request.B, request.C, request.D }.Any(x => !double.IsFinite(x) || Math.Abs(x) > 10000)) throw new LayoutException("Enter finite dimensions within 10,000 mm.");
        if (request.Kind is "pageboxes" or "repairbleed") return PreparePages(job, request);
        if (request.Kind == "variable")
        {
            // Option 0 gives one CSV record per page; option 1 repeats the first page once per
            // record. C is the type size in points, from 4 to 144.
            if (request.Option is not (0 or 1)) throw new LayoutException("Choose one record per page or repeat the first page.");
            return Variable(job, request.File, request.Text, request.A, request.B, CheckedInt(request.C, 4, 144, "type size"), request.Option == 1);
        }
        if (request.Kind == "unimpose") return ExtractImposed(job);
        if (request.Kind == "merge" && string.IsNullOrWhiteSpace(request.File)) throw new LayoutException("Choose a PDF to append.");
        // Peel accepts a single overlay tag, or "all" for every tagged overlay.
        if (request.Kind == "peel" && request.Text is not ("all" or "mask" or "text" or "pdfstamp")) throw new LayoutException("Choose all, mask, text or pdfstamp for Peel.");
        if (request.Kind is "resize" or "join" or "evenodd" && request.Option is not (0 or 1)) throw new LayoutException("Method must be 0 or 1; see the field hint.");
        using var input = new MemoryStream(job.SourceBytes());
        using var original = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        using var output = new PdfDocument();
        output.Options.ColorMode = PdfColorMode.Undefined;
        output.Version = Math.Max(17, original.Version);
        // The range becomes zero-based page indices. A set is enough because most kinds only ask
        // whether a page is selected.
        var selected = PageRange.Parse(request.Range, job.Pages.Count).ToHashSet();
        // Existing page labels are read once. If there are none, retainedLabels stays null and
        // Save writes no labels.
        PageNames.TryRead(original, out var retainedLabels);
        var order = Enumerable.Range(0, job.Pages.Count).ToArray();
        // A shuffle order is parsed from Text, not Range. Negative entries in any order become
        // blank pages further down.
        if (request.Kind == "shuffle") order = PageRange.Parse(request.Text, job.Pages.Count, true);
        if (request.Kind == "reverse") order = order.Reverse().ToArray();
        // Option 0 puts the even indices (odd page numbers) first, then the rest. Option 1
        // interleaves the two halves: for 5 pages the half is 3, the pairs are (0,3), (1,4) and
        // (2,5), and dropping 5 gives 0,3,1,4,2.
        if (request.Kind == "evenodd") order = request.Option == 0
            ? order.Where(i => i % 2 == 0).Concat(order.Where(i => i % 2 == 1)).ToArray()
            : Enumerable.Range(0, (order.Length + 1) / 2).SelectMany(i => new[] { i, i + (order.Length + 1) / 2 }).Where(i => i < order.Length).ToArray();
        if (request.Kind == "delete") order = order.Where(i => !selected.Contains(i)).ToArray();
        // Extract keeps the order in which the range was written, whereas delete keeps document
        // order.
        if (request.Kind == "extract") order = PageRange.Parse(request.Range, job.Pages.Count);
        // A is the total number of copies of each selected page, from 1 to 100, so A = 1 leaves
        // the document as it was.
        if (request.Kind == "duplicate") order = order.SelectMany(i => selected.Contains(i) ? Enumerable.Repeat(i, CheckedInt(request.A, 1, 100, "copies")) : [i]).ToArray();
        if (request.Kind == "move")
        {
            // The one-based destination becomes a position in the list of unselected pages, not
            // the original list, and is clamped to that list's end. Example: with six pages, pages
            // 2–3 selected and destination 5, rest is 0,3,4,5, and inserting at 4 yields
            // 0,3,4,5,1,2. Selected pages keep their relative order.
            var destination = CheckedInt(request.A, 1, job.Pages.Count, "destination page") - 1;
            var moved = order.Where(selected.Contains).ToArray();
            var rest = order.Where(i => !selected.Contains(i)).ToList(); rest.InsertRange(Math.Min(destination, rest.Count), moved); order = rest.ToArray();
        }
        // This check applies to every kind that reaches here; for kinds that do not reorder, order
        // is still the identity array.
        if (order.Length == 0 || order.Length > 2000) throw new LayoutException("The result must contain between 1 and 2,000 pages.");
        // Stripinfo is handled as a pure reorder: every page is copied in order into the fresh
        // output document with no other change.
        if (request.Kind is "shuffle" or "reverse" or "evenodd" or "extract" or "delete" or "duplicate" or "stripinfo" or "move")
        {
            // Blank pages take the page-box size of the first source page.
            foreach (var index in order) if (index < 0) { var blank = output.AddPage(); blank.Width = XUnit.FromMillimeter(job.Pages[0].Size(BoxKind.PageBox, 0).Width); blank.Height = XUnit.FromMillimeter(job.Pages[0].Size(BoxKind.PageBox, 0).Height); } else CopyPage(output, original.Pages[index]);
            // Labels follow the pages they belong to, and blank pages get an empty label.
            return Save(retainedLabels == null ? null : order.Select(i => i < 0 ? "" : retainedLabels[i]).ToArray());
        }
        if (request.Kind is "insert" or "merge")
        {
            // Merge always appends after the last page. Insert places pages after page A, where 0
            // means before the first page. B = 0 is read as one copy.
            var after = request.Kind == "merge" ? job.Pages.Count : CheckedInt(request.A, 0, job.Pages.Count, "insert after");
            var copies = CheckedInt(request.B == 0 ? 1 : request.B, 1, 100, "copies");
            // Without a file, the insertion is a blank page, counted as one page per copy in the
            // limit below.
            var insert = string.IsNullOrWhiteSpace(request.File) ? null : PdfJob.Open(request.File);
            using var insertInput = insert == null ? null : new MemoryStream(insert.SourceBytes());
            using var inserted = insertInput == null ? null : PdfReader.Open(insertInput, PdfDocumentOpenMode.Import);
            if (job.Pages.Count + copies * (insert?.Pages.Count ?? 1) > 2000) throw new LayoutException("The combined document exceeds 2,000 pages.");
            // The loop runs one step past the last page, so an insertion after the final page
            // happens once all original pages are copied.
            for (var i = 0; i <= job.Pages.Count; i++)
            {
                // Blank inserts take the size of the page just before the insertion point, or of
                // the first page when inserting at the front.
                if (i == after) for (var c = 0; c < copies; c++) if (inserted != null) { foreach (var p in inserted.Pages) CopyPage(output, p); } else { var blank = output.AddPage(); var ps = job.Pages[Math.Max(0, after - 1)].Size(BoxKind.PageBox, 0); blank.Width = XUnit.FromMillimeter(ps.Width); blank.Height = XUnit.FromMillimeter(ps.Height); }
                if (i < job.Pages.Count) CopyPage(output, original.Pages[i]);
            }
            string[]? insertedNames = null;
            if (inserted != null) PageNames.TryRead(inserted, out insertedNames);
            // With no labels on either side, Save falls back to the null retained labels and
            // writes none.
            if (retainedLabels == null && insertedNames == null) return Save();
            // Missing labels on either side are filled with empty strings, so the combined list
            // matches the output page count and Save writes it. Example: three labelled pages plus
            // 2 copies of a one-page unlabelled insert after page 1 give L1, "", "", L2, L3.
            var before = retainedLabels ?? Enumerable.Repeat("", job.Pages.Count).ToArray();
            var insertLabels = insertedNames ?? Enumerable.Repeat("", insert?.Pages.Count ?? 1).ToArray();
            return Save(before.Take(after).Concat(Enumerable.Range(0, copies).SelectMany(_ => insertLabels)).Concat(before.Skip(after)).ToArray());
        }
        if (request.Kind == "tile")
        {
            // Columns and rows are 1–20 each. C is the overlap in millimetres.
            var columns = CheckedInt(request.A, 1, 20, "tile columns"); var rows = CheckedInt(request.B, 1, 20, "tile rows");
            var overlap = request.C;
            if (overlap < 0) throw new LayoutException("Tile overlap must be non-negative.");
            // Unselected pages stay single and each selected page becomes rows × columns tiles;
            // the total must stay within 2,000.
            if (job.Pages.Count - selected.Count + selected.Count * rows * columns > 2000) throw new LayoutException("Tiling exceeds 2,000 pages.");
            foreach (var index in order)
            {
                if (!selected.Contains(index)) { CopyPage(output, original.Pages[index]); continue; }
                var size = job.Pages[index].Size(BoxKind.PageBox, 0);
                // Neighbouring tiles share the overlap, so a tile is (page + (n − 1) × overlap) /
                // n long. Example: a 420 mm wide page in 2 columns with a 10 mm overlap gives 215
                // mm tiles starting at 0 and 205 mm.
                var tileWidth = (size.Width + (columns - 1) * overlap) / columns;
                var tileHeight = (size.Height + (rows - 1) * overlap) / rows;
                // An overlap as large as a tile would leave a zero or negative step between tiles.
                if (overlap >= Math.Min(tileWidth, tileHeight)) throw new LayoutException("Overlap must be smaller than each tile.");
                for (var row = 0; row < rows; row++) for (var col = 0; col < columns; col++)
                {
                    // Each tile starts from its own normalized copy of the page. All tiles draw
                    // the same source and differ only in their shift and size.
                    var page = Normalized(output, original.Pages[index], job.Pages[index]);
                    var ox = col * (tileWidth - overlap); var oy = row * (tileHeight - overlap);
                    // The content is shifted so the tile's region lands at the page origin. Rows
                    // count from the top, so the vertical shift is measured from the bottom edge.
                    // Example: a 297 mm page in 2 rows without overlap has 148.5 mm tiles; row 0
                    // shifts down by 148.5 mm and row 1 by 0.
                    WrapContent(page, 1, 0, 0, 1, -Units.Pt(ox), -Units.Pt(size.Height - oy - tileHeight));
                    // SetSize then shrinks the MediaBox to the tile, clipping everything outside
                    // it and dropping the copied page boxes.
                    SetSize(page, tileWidth, tileHeight);
                }
            }
            return Save();
        }
        if (request.Kind == "join")
        {
            // Join pairs pages 1–2, 3–4 and so on over the whole document, independent of the
            // range. A is the gap between the two pages in millimetres.
            var gap = request.A;
            if (gap is < 0 or > 100) throw new LayoutException("Join gap must be between 0 and 100 mm.");
            for (var index = 0; index < job.Pages.Count; index += 2)
            {
                var first = job.Pages[index].Size(BoxKind.PageBox, 0);
                // A trailing odd page is sized as if paired with a copy of itself, which leaves
                // empty space where the second page would be.
                var second = index + 1 < job.Pages.Count ? job.Pages[index + 1].Size(BoxKind.PageBox, 0) : first;
                var vertical = request.Option == 1;
                // Side by side, the widths and the gap add up and the taller page sets the height.
                // Stacked (option 1), the heights and the gap add up and the wider page sets the
                // width. Example: two 210 × 297 pages with a 5 mm gap side by side give a 425 ×
                // 297 page.
                var width = vertical ? Math.Max(first.Width, second.Width) : first.Width + second.Width + gap;
                var height = vertical ? first.Height + second.Height + gap : Math.Max(first.Height, second.Height);
                var page = output.AddPage(); SetSize(page, width, height);
                Place(output, page, original.Pages[index], job.Pages[index], 0, 0, 1);
                // The second page is offset by the first page's width, or by its height when
                // stacked, plus the gap.
                if (index + 1 < job.Pages.Count) Place(output, page, original.Pages[index + 1], job.Pages[index + 1], vertical ? 0 : first.Width + gap, vertical ? first.Height + gap : 0, 1);
            }
            return Save();
        }
        foreach (var index in order)
        {
            if (!selected.Contains(index)) { CopyPage(output, original.Pages[index]); continue; }
            if (request.Kind == "rotate")
            {
                var page = CopyPage(output, original.Pages[index]);
                // A is the quarter turn added to the existing rotation, and the sum wraps at 360.
                // Example: an existing 270 plus 180 gives 90.
                var add = CheckedInt(request.A, 0, 270, "rotation");
                if (add % 90 != 0) throw new LayoutException("Use 0, 90, 180 or 270 degrees.");
                page.Rotate = (page.Rotate + add) % 360;
            }
            else if (request.Kind == "bleeds")
            {
                var page = (PdfDictionary)CopyPage(output, original.Pages[index]);
                // The boxes are set on a direct copy, so the MediaBox and the insets are in the
                // page's own user-space units. Dividing the point values by UserUnit keeps them
                // right when the page uses a larger unit.
                var mediaBox = job.Pages[index].MediaBox;
                var trimInset = Units.Pt(request.A) / job.Pages[index].UserUnit;
                var bleed = Units.Pt(request.B) / job.Pages[index].UserUnit;
                // The trim inset must leave a positive page, and the bleed may not exceed the
                // inset, because the BleedBox grows outward from the TrimBox and must stay inside
                // the MediaBox.
                if (trimInset < 0 || bleed < 0 || trimInset * 2 >= Math.Min(mediaBox.Width, mediaBox.Height) || bleed > trimInset)
                    throw new LayoutException("Trim inset must leave a positive page; bleed must be between zero and the trim inset.");
                // Example: a 5 mm trim inset with 3 mm of bleed puts the TrimBox 5 mm and the
                // BleedBox 2 mm in from each MediaBox edge.
                page.Elements["/TrimBox"] = Rect(mediaBox.X + trimInset, mediaBox.Y + trimInset, mediaBox.Width - 2 * trimInset, mediaBox.Height - 2 * trimInset);
                page.Elements["/BleedBox"] = Rect(mediaBox.X + trimInset - bleed, mediaBox.Y + trimInset - bleed, mediaBox.Width - 2 * (trimInset - bleed), mediaBox.Height - 2 * (trimInset - bleed));
            }
            else
            {
                // Overlay kinds only add drawing on top, so they keep a direct copy when the page
                // is upright, at unit scale and at the origin. Every other kind, and any page that
                // is rotated, scaled or offset, is redrawn by Normalized so millimetre positions
                // match the visible page.
                var needsPaint = request.Kind is "text" or "mask" or "pdfstamp" or "peel";
                var info = job.Pages[index];
                var page = needsPaint && info.Rotation == 0 && info.UserUnit == 1d && info.MediaBox.X == 0 && info.MediaBox.Y == 0 ? CopyPage(output, original.Pages[index]) : Normalized(output, original.Pages[index], info);
                // size is the upright page box in millimetres, which is also the size of a
                // normalized page.
                var size = info.Size(BoxKind.PageBox, 0);
                if (request.Kind == "trim")
                {
                    // A, B, C and D trim the left, top, right and bottom edges. The content moves
                    // left by A and down by D because PDF measures from the bottom. Example: 5 mm
                    // off every edge of a 210 × 297 page gives 200 × 287.
                    var width = size.Width - request.A - request.C;
                    var height = size.Height - request.B - request.D;
                    if (width < 1 || height < 1 || width > 2000 || height > 2000) throw new LayoutException("Trimming leaves an invalid page size. Negative edge amounts add paper.");
                    WrapContent(page, 1, 0, 0, 1, -Units.Pt(request.A), -Units.Pt(request.D)); SetSize(page, width, height);
                }
                else if (request.Kind == "shift") WrapContent(page, 1, 0, 0, 1, Units.Pt(request.A), -Units.Pt(request.B));
                else if (request.Kind == "resize")
                {
                    // C is a percentage of the current size; C = 0 switches to an exact A × B size
                    // in millimetres.
                    if (request.C != 0 && request.C is < 0.1 or > 1000) throw new LayoutException("Percentage must be 0.1–1,000%; use zero only for an exact-dimension recipe.");
                    var width = request.C > 0 ? size.Width * request.C / 100 : request.A;
                    var height = request.C > 0 ? size.Height * request.C / 100 : request.B;
                    if (width is < 20 or > 2000 || height is < 20 or > 2000) throw new LayoutException("New page size must be 20–2,000 mm. Reduce the percentage or enter valid dimensions.");
                    // Option 0 scales the content to fit the new size while keeping proportions;
                    // option 1 leaves it at its original size. Either way the content is centred.
                    // Example: 210 × 297 into 300 × 300 scales by 1.0101 and leaves about 43.9 mm
                    // on each side.
                    var scale = request.Option == 0 ? Math.Min(width / size.Width, height / size.Height) : 1;
                    WrapContent(page, scale, 0, 0, scale, Units.Pt((width - size.Width * scale) / 2), Units.Pt((height - size.Height * scale) / 2)); SetSize(page, width, height);
                }
                else if (request.Kind == "mask")
                {
                    // A and B are the top-left corner and C and D the width and height, all in
                    // millimetres. XGraphics measures from the top-left, so no Y flip is needed.
                    Bounds(request.A, request.B, request.C, request.D, size.Width, size.Height);
                    using (var g = XGraphics.FromPdfPage(page)) g.DrawRectangle(XBrushes.White, Units.Pt(request.A), Units.Pt(request.B), Units.Pt(request.C), Units.Pt(request.D));
                    // XGraphics appends its drawing as a new content stream, so tagging the last
                    // stream marks exactly this mask for a later peel.
                    TagLast(page, "mask");
                }
                else if (request.Kind == "text")
                {
                    EnsureFont();
                    // C and D are the counter's start and increment. The value for this page feeds
                    // {number} and {0000}.
                    var text = Expand(request.Text, index, job.Pages.Count, job.SourcePath, WholeStampCounter(request.C, request.D, index));
                    if (request.A < 0 || request.B < 0 || request.A >= size.Width || request.B >= size.Height) throw new LayoutException("Text position must be on the page.");
                    // Option 0 means the default 10 pt; any other option value is the point size
                    // itself.
                    var pointSize = request.Option == 0 ? 10 : request.Option; if (pointSize is < 4 or > 144) throw new LayoutException("Text size must be 4–144 pt.");
                    using (var g = XGraphics.FromPdfPage(page))
                    {
                        var font = new XFont("RenraVik Sans", pointSize); var measured = g.MeasureString(text, font);
                        // The measured text must fit between its top-left position and the page's
                        // right and bottom edges. It is never wrapped or shrunk.
                        if (measured.Width > Units.Pt(size.Width - request.A) || measured.Height > Units.Pt(size.Height - request.B)) throw new LayoutException($"Text on page {index + 1} does not fit. Reduce type size or change its position.");
                        g.DrawString(text, font, XBrushes.Black, new XRect(Units.Pt(request.A), Units.Pt(request.B), measured.Width, measured.Height), XStringFormats.TopLeft);
                    }
                    TagLast(page, "text");
                }
                else if (request.Kind == "pdfstamp")
                {
                    var stampJob = PdfJob.Open(request.File);
                    // Option selects the one-based stamp page. C is the scale in percent, so C = 0
                    // gives a zero-sized rectangle that Bounds refuses.
                    var stampIndex = CheckedInt(request.Option, 1, stampJob.Pages.Count, "stamp page") - 1;
                    var scale = request.C / 100;
                    using var stampInput = new MemoryStream(stampJob.SourceBytes());
                    using var stamp = PdfReader.Open(stampInput, PdfDocumentOpenMode.Import);
                    var ss = stampJob.Pages[stampIndex].Size(BoxKind.PageBox, 0);
                    Bounds(request.A, request.B, ss.Width * scale, ss.Height * scale, size.Width, size.Height);
                    // Place appends the stamp as the page's last content stream, which TagLast
                    // then marks as "pdfstamp".
                    Place(output, page, stamp.Pages[stampIndex], stampJob.Pages[stampIndex], request.A, request.B, scale); TagLast(page, "pdfstamp");
                }
                else if (request.Kind == "peel") Peel(page, request.Text);
                else throw new LayoutException("Unknown document operation: " + request.Kind);
            }
        }
        return Save();
        // Save writes labels only when their count equals the output page count. Reorder and
        // insert kinds pass remapped labels; other kinds fall back to the original labels, which
        // are kept only if the page count did not change.
        PdfJob Save(string[]? names = null)
        {
            if (names == null) names = retainedLabels;
            if (names is { Length: var n } && n == output.PageCount) PageNames.Write(output, names);
            using var stream = new MemoryStream(); output.Save(stream, false); return PdfJob.FromBytes(stream.ToArray(), job.SourcePath);
        }
    }

    /// <summary>
    /// Accepts only a finite whole number in [min, max] and returns it as an int. Values such as
    /// 2.5, NaN and out-of-range numbers throw with the field label.
    /// </summary>
    public static int CheckedInt(double value, int min, int max, string label)
    { if (!double.IsFinite(value) || value != Math.Truncate(value) || value < min || value > max) throw new LayoutException($"{label} must be a whole number from {min} to {max}."); return (int)value; }
    /// <summary>
    /// All arguments are in millimetres. The rectangle needs a positive size and must lie fully
    /// within the page, measured from its top-left.
    /// </summary>
    static void Bounds(double x, double y, double w, double h, double pw, double ph) { if (x < 0 || y < 0 || w <= 0 || h <= 0 || x + w > pw || y + h > ph) throw new LayoutException("The rectangle must fit inside the page."); }

    public static PdfSharp.Pdf.PdfPage CopyPage(PdfDocument output, PdfSharp.Pdf.PdfPage source)
    {
        // Carry the page group across the import through a temporary resource
        // entry, then remove that entry from both pages again.
        var resources = source.Elements.GetDictionary("/Resources");
        // The source gets a Resources dictionary if it had none, so there is a place to park the
        // group entry during the import.
        if (resources == null) { resources = new PdfDictionary(source.Owner); source.Elements["/Resources"] = resources; }
        // A GUID-based name cannot collide with a real resource name on the page.
        var groupResource = "/PSGroup" + Guid.NewGuid().ToString("N");
        var group = source.Elements["/Group"];
        if (group != null) { resources = resources.Clone(); source.Elements["/Resources"] = resources; resources.Elements[groupResource] = group; }
        var copy = output.AddPage(source);
        var copyResources = copy.Elements.GetDictionary("/Resources")!;
        // If the import carried the parked group over, it becomes the copy's page group.
        if (copyResources.Elements[groupResource] is { } copiedGroup) copy.Elements["/Group"] = copiedGroup;
        // The temporary entry is removed from both the copy and the source, so neither keeps it
        // and later copies of the same source start clean.
        copyResources.Elements.Remove(groupResource); resources.Elements.Remove(groupResource);
        // UserUnit is carried over explicitly, so the copy's box coordinates keep their scale.
        if (source.Elements.ContainsKey("/UserUnit")) copy.Elements.SetReal("/UserUnit", source.Elements.GetReal("/UserUnit"));
        return copy;
    }

    /// <summary>
    /// Converts a page into a form XObject owned by output. A page from another document is first
    /// imported with CopyPage; a page already in output is used directly. The form shares the
    /// page's resources and group and uses the source MediaBox as its bounding box. The page is
    /// then removed from output, so callers must not keep using it as a page.
    /// </summary>
    static PdfDictionary Form(PdfDocument output, PdfSharp.Pdf.PdfPage source, SourcePage info)
    {
        var page = source.Owner == output ? source : CopyPage(output, source);
        var form = new PdfDictionary(output);
        form.Elements.SetName("/Type", "/XObject"); form.Elements.SetName("/Subtype", "/Form");
        form.Elements["/BBox"] = Rect(info.MediaBox.X, info.MediaBox.Y, info.MediaBox.Width, info.MediaBox.Height);
        form.Elements["/Resources"] = page.Elements["/Resources"];
        if (page.Elements["/Group"] is { } group) form.Elements["/Group"] = group;
        // CreateSingleContent merges the content streams into one. Its encoded bytes are copied
        // together with /Filter and /DecodeParms, so the form decodes exactly as the page did.
        var stream = page.Contents.CreateSingleContent();
        form.CreateStream(stream.Stream.Value);
        if (stream.Elements["/Filter"] is { } filter) form.Elements["/Filter"] = filter.Clone();
        if (stream.Elements["/DecodeParms"] is { } decode) form.Elements["/DecodeParms"] = decode;
        // The form is registered as an indirect object so pages can refer to it by reference.
        output.Internals.AddObject(form);
        output.Pages.Remove(page);
        return form;
    }

    /// <summary>
    /// Draws a source page onto target at x, y in millimetres with a uniform scale. The form gets a
    /// GUID name in the target's XObject resources. Imposer.Transform builds the matrix from the
    /// page's rotation and page box against the target height in millimetres. The drawing is
    /// appended, so it lands above any existing content.
    /// </summary>
    static void Place(PdfDocument output, PdfSharp.Pdf.PdfPage target, PdfSharp.Pdf.PdfPage source, SourcePage info, double x, double y, double scale)
    {
        var form = Form(output, source, info);
        var resources = target.Elements.GetDictionary("/Resources") ?? new PdfDictionary(output);
        target.Elements["/Resources"] = resources;
        var xobjects = resources.Elements.GetDictionary("/XObject") ?? new PdfDictionary(output);
        resources.Elements["/XObject"] = xobjects;
        var name = "/Part" + Guid.NewGuid().ToString("N");
        xobjects.Elements[name] = form.Reference;
        var size = info.Size(BoxKind.PageBox, 0);
        var placement = new Placement(0, info.Index, x, y, size.Width * scale, size.Height * scale, scale, info.Rotation, x, y, size.Width * scale, size.Height * scale);
        var m = Imposer.Transform(info, placement, new LayoutSettings { SheetHeight = Units.Mm(target.Height.Point), Box = BoxKind.PageBox });
        target.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes($"q {N(m.A)} {N(m.B)} {N(m.C)} {N(m.D)} {N(m.E)} {N(m.F)} cm {name} Do Q\n"));
    }

    /// <summary>
    /// Creates an upright page the size of the source page box, with its MediaBox at the origin and
    /// no UserUnit, and places the source there as a form. Rotation, non-zero origins and user-unit
    /// scale are thereby baked into the drawing, so later code can work in plain millimetres from
    /// the corner.
    /// </summary>
    static PdfSharp.Pdf.PdfPage Normalized(PdfDocument output, PdfSharp.Pdf.PdfPage source, SourcePage info)
    {
        var size = info.Size(BoxKind.PageBox, 0);
        var page = output.AddPage(); SetSize(page, size.Width, size.Height);
        Place(output, page, source, info, 0, 0, 1);
        // The matrix used for drawing also maps the other page boxes, so they keep their position
        // relative to the artwork.
        var matrix = Imposer.Transform(info, new Placement(0, info.Index, 0, 0, size.Width, size.Height, 1, info.Rotation, 0, 0, size.Width, size.Height), new LayoutSettings { SheetHeight = size.Height, Box = BoxKind.PageBox });
        foreach (var item in new[] { ("/CropBox", info.CropBox), ("/TrimBox", info.TrimBox), ("/BleedBox", info.BleedBox), ("/ArtBox", info.ArtBox) })
        {
            // Boxes absent on the source stay absent, since SetSize already removed them.
            if (item.Item2 == null) continue;
            // All four corners are mapped because a rotation can turn a side edge into a top or
            // bottom edge. The minimum and maximum of the mapped corners give the new upright box.
            var corners = new[] { matrix.Apply(item.Item2.X, item.Item2.Y), matrix.Apply(item.Item2.Right, item.Item2.Y), matrix.Apply(item.Item2.X, item.Item2.Top), matrix.Apply(item.Item2.Right, item.Item2.Top) };
            var left = corners.Min(p => p.Item1); var bottom = corners.Min(p => p.Item2);
            page.Elements[item.Item1] = Rect(left, bottom, corners.Max(p => p.Item1) - left, corners.Max(p => p.Item2) - bottom);
        }
        return page;
    }

    /// <summary>
    /// Produces a one-page PDF holding the normalized copy of a single page, for previews.
    /// </summary>
    public static PdfJob PreviewPage(PdfJob job, int index)
    {
        if (index < 0 || index >= job.Pages.Count) throw new LayoutException("Select a source page to preview.");
        using var input = new MemoryStream(job.SourceBytes());
        using var original = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        using var output = new PdfDocument(); output.Version = Math.Max(17, original.Version);
        var page = Normalized(output, original.Pages[index], job.Pages[index]);
        // Preview the imported artwork rather than any artificial working/bleed box.
        page.Elements["/CropBox"] = page.Elements["/MediaBox"];
        using var memory = new MemoryStream(); output.Save(memory, false); return PdfJob.FromBytes(memory.ToArray(), job.SourcePath);
    }

    /// <summary>
    /// Reverses an imposed PDF whose catalog carries layout JSON. Each source page was placed as a
    /// form named "/P" plus its source index, and each such form is recovered onto a page of its
    /// own with its bounding box, rotation and user unit. Output pages follow source-index order. A
    /// source index that appears on several sheets is taken from the first sheet that uses it.
    /// </summary>
    public static PdfJob ExtractImposed(PdfJob job)
    {
        using var input = new MemoryStream(job.SourceBytes());
        using var original = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        using var output = new PdfDocument();
        output.Options.ColorMode = PdfColorMode.Undefined;
        var text = original.Internals.Catalog.Elements.GetString("/RenraVikLayout");
        if (string.IsNullOrEmpty(text)) throw new LayoutException("This PDF has no RenraVik 0.2 layout information. Use Tile / divide pages for simple untagged grids.");
        using var document = JsonDocument.Parse(text);
        // A layout whose settings record any sheet edits is refused before the sheets are scanned.
        if (document.RootElement.TryGetProperty("Settings", out var settings) && settings.TryGetProperty("SheetEdits", out var edits) && edits.ValueKind == JsonValueKind.Array && edits.GetArrayLength() > 0) throw new LayoutException("This imposed PDF includes renravik edits. Unimposition cannot reconstruct their source geometry reliably; open its saved job or repeat package for the retained source pages.");
        var pages = JsonSerializer.Deserialize<SourcePage[]>(document.RootElement.GetProperty("Pages")) ?? throw new LayoutException("Missing source page information.");
        // The recorded source pages are capped at 2,000, the same page limit used elsewhere.
        if (pages.Length > 2000) throw new LayoutException("Layout information has too many source pages.");
        var found = new SortedDictionary<int, int>();
        for (var outputIndex = 0; outputIndex < original.PageCount; outputIndex++)
        {
            var xobjects = original.Pages[outputIndex].Elements.GetDictionary("/Resources")?.Elements.GetDictionary("/XObject");
            if (xobjects == null) continue;
            // Only keys made of "/P" plus a whole number are used. Other names, such as the
            // GUID-based "/Part" names from Place, fail the integer parse and are skipped.
            // Example: "/P3" recovers source index 3.
            foreach (var key in xobjects.Elements.Keys.Where(k => k.StartsWith("/P")))
                if (int.TryParse(key[2..], out var index) && index >= 0 && index < pages.Length) found.TryAdd(index, outputIndex);
        }
        foreach (var (index, outputIndex) in found)
        {
            // The sheet page is copied into output only so its forms are imported; the copy is
            // removed again once the form is reused.
            var copy = CopyPage(output, original.Pages[outputIndex]);
            var form = copy.Elements.GetDictionary("/Resources")!.Elements.GetDictionary("/XObject")!.Elements.GetDictionary("/P" + index)!;
            if (form.Elements.GetName("/Subtype") != "/Form") throw new LayoutException("An imposed source is not a PDF form.");
            var box = form.Elements.GetRectangle("/BBox");
            // The new page takes the form's bounding box as its MediaBox and CropBox and gets its
            // recorded rotation back.
            var sourcePage = output.AddPage(); sourcePage.Elements["/MediaBox"] = box; sourcePage.Elements["/CropBox"] = box; sourcePage.Rotate = pages[index].Rotation;
            if (pages[index].UserUnit != 1) sourcePage.Elements.SetReal("/UserUnit", pages[index].UserUnit);
            // The form is drawn once with no transform, so its content lands exactly in the
            // recovered box.
            var originalXObjects = new PdfDictionary(output); originalXObjects.Elements["/Original"] = form.Reference;
            var resources = new PdfDictionary(output); resources.Elements["/XObject"] = originalXObjects;
            sourcePage.Elements["/Resources"] = resources; sourcePage.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("q /Original Do Q\n"));
            // Removing the copied sheet leaves the form in place, because the new page's resources
            // still refer to it.
            output.Pages.Remove(copy);
        }
        if (output.PageCount == 0) throw new LayoutException("No recoverable RenraVik page forms were found.");
        using var stream = new MemoryStream(); output.Save(stream, false); return PdfJob.FromBytes(stream.ToArray(), job.SourcePath);
    }

    /// <summary>
    /// Resets a page to an upright, unscaled w × h millimetre page with its MediaBox at the origin,
    /// and drops every other page box. Callers that need boxes set them afterwards.
    /// </summary>
    static void SetSize(PdfSharp.Pdf.PdfPage p, double w, double h)
    { p.Rotate = 0; p.Elements.Remove("/UserUnit"); p.Width = XUnit.FromMillimeter(w); p.Height = XUnit.FromMillimeter(h); p.Elements["/MediaBox"] = Rect(0, 0, Units.Pt(w), Units.Pt(h)); foreach (var k in new[] { "/CropBox", "/TrimBox", "/BleedBox", "/ArtBox" }) p.Elements.Remove(k); }
    /// <summary>
    /// Prepends a save-state and a matrix and appends a matching restore. All existing content is
    /// drawn through the matrix, while anything appended later is drawn in untransformed page
    /// space.
    /// </summary>
    static void WrapContent(PdfSharp.Pdf.PdfPage p, double a, double b, double c, double d, double e, double f)
    { p.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes($"q {N(a)} {N(b)} {N(c)} {N(d)} {N(e)} {N(f)} cm\n")); p.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("\nQ\n")); }
    /// <summary>
    /// Marks the page's last content stream with a /RenraVikOverlay kind, so Peel can find and
    /// remove that overlay later.
    /// </summary>
    static void TagLast(PdfSharp.Pdf.PdfPage p, string kind) => p.Contents.Elements.GetDictionary(p.Contents.Elements.Count - 1)!.Elements.SetString("/RenraVikOverlay", kind);
    /// <summary>
    /// Removes the content streams tagged with the given kind, or every tagged stream when kind is
    /// "all". It walks from the end, so a removal never shifts streams not yet checked. Untagged
    /// content is never removed.
    /// </summary>
    static void Peel(PdfSharp.Pdf.PdfPage p, string kind) { for (var i = p.Contents.Elements.Count - 1; i >= 0; i--) { var stream = p.Contents.Elements.GetDictionary(i)!; if (stream.Elements.GetString("/RenraVikOverlay") == kind || (kind == "all" && stream.Elements.ContainsKey("/RenraVikOverlay"))) p.Contents.Elements.RemoveAt(i); } }
    /// <summary>
    /// Fills placeholders: {page} is the one-based page number, {pages} the page count, {file} the
    /// file name without extension and {number} the counter. {0000} is the counter padded to four
    /// digits (7 gives 0007), and {date} is today's date as yyyy-MM-dd. The replacements run in
    /// that order over the whole string.
    /// </summary>
    public static string Expand(string text, int index, int count, string path, long number) => text.Replace("{page}", (index + 1).ToString()).Replace("{pages}", count.ToString()).Replace("{file}", Path.GetFileNameWithoutExtension(path)).Replace("{number}", number.ToString()).Replace("{0000}", number.ToString("D4")).Replace("{date}", DateTime.Today.ToString("yyyy-MM-dd"));

    /// <summary>
    /// Generates test pages. Each has a tinted background, a border 12 pt in, a two-digit page
    /// number in the centre and a small "TOP" mark that shows orientation. The count is 1–2,000 and
    /// the sizes are 20–2,000 mm.
    /// </summary>
    public static PdfJob Sample(int count, double width, double height, string path)
    {
        CheckedInt(count, 1, 2000, "page count");
        if (width is < 20 or > 2000 || height is < 20 or > 2000) throw new LayoutException("Sample page size must be 20–2,000 mm.");
        EnsureFont();
        using var document = new PdfDocument();
        for (var page = 0; page < count; page++)
        {
            var p = document.AddPage(); SetSize(p, width, height);
            using var g = XGraphics.FromPdfPage(p);
            g.DrawRectangle(new XSolidBrush(XColor.FromArgb(234, 242, 245)), 0, 0, p.Width.Point, p.Height.Point);
            g.DrawRectangle(new XPen(XColor.FromArgb(33, 106, 124), .6), 12, 12, p.Width.Point - 24, p.Height.Point - 24);
            // The number is 52 pt or a third of the shorter side, whichever is smaller, so it fits
            // on small pages. "D2" pads single digits, so page 1 prints as 01.
            var size = Math.Min(52, Math.Min(p.Width.Point, p.Height.Point) / 3);
            g.DrawString((page + 1).ToString("D2"), new XFont("RenraVik Sans", size), XBrushes.DarkSlateGray, new XRect(0, 0, p.Width.Point, p.Height.Point), XStringFormats.Center);
            g.DrawString("TOP", new XFont("RenraVik Sans", 7), XBrushes.Black, new XRect(0, 16, p.Width.Point, 14), XStringFormats.TopCenter);
        }
        using var output = new MemoryStream(); document.Save(output, false); return PdfJob.FromBytes(output.ToArray(), path);
    }

    /// <summary>
    /// Merges a CSV into text placed at x, y millimetres from each page's top-left. The first row
    /// is the header, and every later row is one record with the same number of fields. Each record
    /// fills its own page: either the matching source page or a copy of the first page. The drawn
    /// text is tagged "text" so Peel can remove it.
    /// </summary>
    public static PdfJob Variable(PdfJob job, string csv, string template, double x, double y, int pointSize, bool repeatTemplate)
    {
        // The csv argument is a file path read as UTF-8; quoted fields may contain commas.
        using var parser = new TextFieldParser(csv, Encoding.UTF8) { TextFieldType = FieldType.Delimited, HasFieldsEnclosedInQuotes = true };
        parser.SetDelimiters(",");
        var header = parser.ReadFields() ?? throw new LayoutException("CSV needs a header row.");
        // Duplicate column names would make {name} placeholders ambiguous, so the header must be
        // unique.
        if (header.Distinct().Count() != header.Length) throw new LayoutException("CSV column names must be unique.");
        // The record limit is checked after each row is added, so a 2,001st record throws.
        var records = new List<string[]>(); while (!parser.EndOfData) { var fields = parser.ReadFields()!; if (fields.Length != header.Length) throw new LayoutException("CSV row has a different number of columns from its header."); records.Add(fields); if (records.Count > 2000) throw new LayoutException("At most 2,000 CSV records are supported."); }
        if (records.Count == 0) throw new LayoutException("CSV has no records.");
        if (!repeatTemplate && records.Count != job.Pages.Count) throw new LayoutException("Use one CSV record per source page, or repeat the first page.");
        // Repeating the template replays the shuffle kind with "1,1,…", giving a job with the
        // first page repeated once per record; 3 records give the order 1,1,1.
        var repeater = repeatTemplate ? Apply(job, new ToolRequest("shuffle", "all", 0, 0, 0, 0, string.Join(',', Enumerable.Repeat("1", records.Count)), "", 0)) : job;
        using var input = new MemoryStream(repeater.SourceBytes());
        using var original = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        using var output = new PdfDocument(); EnsureFont();
        for (var i = 0; i < records.Count; i++)
        {
            var text = template;
            // CSV fields are substituted before the built-in placeholders, so a column named page
            // overrides {page}. The counter is the one-based record number.
            for (var c = 0; c < header.Length; c++) text = text.Replace("{" + header[c] + "}", records[i][c]);
            text = Expand(text, i, records.Count, job.SourcePath, i + 1);
            // Anything still in braces after both passes is an unknown field, and the merge stops
            // instead of printing the raw placeholder.
            if (Regex.IsMatch(text, @"\{[^}]+\}")) throw new LayoutException("The text contains an unknown CSV field.");
            var page = Normalized(output, original.Pages[i], repeater.Pages[i]);
            using (var g = XGraphics.FromPdfPage(page))
            {
                var font = new XFont("RenraVik Sans", pointSize); var measured = g.MeasureString(text, font);
                // Text is not wrapped or shrunk: the whole measured block must fit between its
                // position and the page's right and bottom edges.
                if (x < 0 || y < 0 || Units.Pt(x) + measured.Width > page.Width.Point || Units.Pt(y) + measured.Height > page.Height.Point) throw new LayoutException($"CSV record {i + 1} does not fit. Reduce type size or text length.");
                g.DrawString(text, font, XBrushes.Black, new XRect(Units.Pt(x), Units.Pt(y), measured.Width, measured.Height), XStringFormats.TopLeft);
            }
            TagLast(page, "text");
        }
        using var stream = new MemoryStream(); output.Save(stream, false); return PdfJob.FromBytes(stream.ToArray(), job.SourcePath);
    }

    /// <summary>
    /// Installs the shared font resolver once per process. The null check under the lock keeps
    /// concurrent callers from each installing one. Call this before creating any XFont.
    /// </summary>
    public static void EnsureFont()
    {
        lock (fontGate)
        {
            if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new FontResolver();
        }
    }

    /// <summary>
    /// Builds an indexed bundle. Every source page is normalized and the sources are appended in
    /// order. A new document then gets an A4 contents page first, an optional A4 cover before each
    /// entry, the entry pages, a footer reference on every page, and finally bookmarks and page
    /// labels. Progress runs 0–50 for normalizing, 50–80 for copying and 80–95 for footers. Pages
    /// are copied by a running index, so entries must follow assembly order with matching page
    /// counts.
    /// </summary>
    internal static byte[] BuildIndexedBundle(IReadOnlyList<IndexedBundle.Input> sources, IndexedBundle.Options settings, IReadOnlyList<IndexedBundle.Entry> entries, CancellationToken token, IProgress<int>? progress)
    {
        EnsureFont();
        var normalized = new List<AssemblySource>();
        var total = sources.Sum(item => item.Document.Pages.Count); var steps = 0;
        foreach (var input in sources)
        {
            using var source = new MemoryStream(input.Document.SourceBytes());
            using var doc = PdfReader.Open(source, PdfDocumentOpenMode.Import);
            using var output = new PdfDocument();
            // Progress is scaled to 50 over the total page count of all sources.
            for (var page = 0; page < doc.PageCount; page++) { token.ThrowIfCancellationRequested(); Normalized(output, doc.Pages[page], input.Document.Pages[page]); progress?.Report(++steps * 50 / total); }
            using var bytes = new MemoryStream(); output.Save(bytes, false);
            normalized.Add(new AssemblySource(input.Id, input.Title, PdfJob.FromBytes(bytes.ToArray(), input.Document.SourcePath)));
        }
        // Every source is taken whole and appended in input order.
        var ordering = DocumentAssembly.Map(normalized, normalized.Select(item => new AssemblyRange(item.Id, "all", false)).ToArray(), AssemblyOrder.Append, AssemblyRemainder.RequireEqual);
        using var assembled = new MemoryStream(DocumentAssembly.Prepare(normalized, ordering, "Assembled.pdf").Document.SourceBytes());
        using var assembledDocument = PdfReader.Open(assembled, PdfDocumentOpenMode.Import); using var bundle = new PdfDocument();
        bundle.Info.Title = settings.Title;
        // The first page is reserved for the contents. The contents are drawn only once all pages
        // exist, so link targets resolve.
        var firstReferencePage = bundle.AddPage(); firstReferencePage.Width = XUnit.FromMillimeter(210); firstReferencePage.Height = XUnit.FromMillimeter(297);
        var p = 0; foreach (var entry in entries)
        {
            token.ThrowIfCancellationRequested();
            if (settings.AttachmentCovers)
            {
                var cover = bundle.AddPage(); cover.Width = XUnit.FromMillimeter(210); cover.Height = XUnit.FromMillimeter(297);
                using var graphics = XGraphics.FromPdfPage(cover);
                TextLine(graphics, "Attachment " + entry.Order, 40, 65, 510, 24);
                TextLine(graphics, entry.Title, 40, 115, 510, 20);
                TextLine(graphics, "Content: " + entry.ContentReference + " to " + entry.LastReference, 40, 165, 510, 13);
                TextLine(graphics, "Original PDF: " + entry.SourcePages + " pages", 40, 200, 510, 12);
                TextLine(graphics, "Snapshot SHA256", 40, 245, 510, 10);
                TextLine(graphics, entry.SourceSha256, 40, 265, 510, 8);
            }
            // p walks the assembled document continuously across entries, so each entry consumes
            // exactly its SourcePages pages.
            for (var local = 0; local < entry.SourcePages; local++) { token.ThrowIfCancellationRequested(); CopyPage(bundle, assembledDocument.Pages[p++]); }
            progress?.Report(50 + 30 * entry.Order / entries.Count);
        }
        // Draw contents after all output page identities are fixed. Targets are stored by PDF reference.
        using (var graphics = XGraphics.FromPdfPage(bundle.Pages[0]))
        {
            TextLine(graphics, settings.Title, 40, 45, 510, 22);
            TextLine(graphics, "CONTENTS — printed references match PDF page labels", 40, 82, 510, 11);
            foreach (var entry in entries)
            {
                // Rows are 65 pt apart, starting 120 pt from the top of the contents page.
                var y = 120 + (entry.Order - 1) * 65;
                TextLine(graphics, entry.Order + ". " + entry.Title, 40, y, 500, 15);
                TextLine(graphics, "Open " + entry.EntryReference + " | content " + entry.ContentReference + " to " + entry.LastReference, 40, y + 24, 500, 11);
                // The link rectangle is converted to PDF's bottom-up space: it starts 3 pt above
                // the row and is 48 pt tall. Example on A4 (841.89 pt): row 1 at y 120 gives a
                // rectangle from 676.89 to 724.89 pt, which covers 117–165 pt from the top. The
                // target is the entry's cover when it has one, otherwise its first content page,
                // one-based.
                AddBundleLink(bundle, bundle.Pages[0], 40, bundle.Pages[0].Height.Point - y - 45, 510, 48, entry.CoverPage ?? entry.ContentStartPage);
            }
        }
        for (var page = 0; page < bundle.PageCount; page++)
        {
            token.ThrowIfCancellationRequested();
            var target = bundle.Pages[page];
            using var graphics = XGraphics.FromPdfPage(target);
            var reference = IndexedBundle.Reference(settings, page + 1);
            // The same Reference function produces the printed footer here and the page labels
            // below, which is why the two match.
            TextLine(graphics, reference, 15, target.Height.Point - 22, target.Width.Point - 30, 9);
            progress?.Report(80 + 15 * (page + 1) / bundle.PageCount);
        }
        var totalOutputPages = bundle.PageCount;
        using var bundleStream = new MemoryStream(); bundle.Save(bundleStream, false);
        // Bookmarks point at the same pages as the contents links. The labels cover every output
        // page, numbered from 1.
        var document = DocumentNavigation.Apply(PdfJob.FromBytes(bundleStream.ToArray(), "indexed-bundle.pdf"), new NavigationChanges(entries.Select(e => new BookmarkEntry(e.CoverPage ?? e.ContentStartPage, e.Title, 0)).ToArray(), Enumerable.Range(1, totalOutputPages).Select(number => IndexedBundle.Reference(settings, number)).ToArray()));
        token.ThrowIfCancellationRequested(); return document.SourceBytes();
    }

    /// <summary>
    /// Draws one line at the largest size, from size down to 6 pt in 0.5 pt steps, that fits the
    /// width, and throws if even 6 pt does not fit. Example: a 15 pt heading that fits only at 12.5
    /// pt is drawn after five reductions.
    /// </summary>
    static void TextLine(XGraphics g, string text, double x, double y, double width, double size)
    {
        for (var s = size; s >= 6; s -= .5)
        {
            var font = new XFont("RenraVik Sans", s);
            if (g.MeasureString(text, font).Width <= width) { g.DrawString(text, font, XBrushes.Black, new XRect(x, y, width, s * 1.6), XStringFormats.TopLeft); return; }
        }
        throw new LayoutException("A bundle heading or reference is too long to fit. Shorten the title/prefix and prepare again.");
    }

    /// <summary>
    /// Adds a borderless link annotation over a rectangle given in PDF points from the bottom-left.
    /// The link jumps to the one-based target page fitted to the window. The page's annotation
    /// array is created if it had none.
    /// </summary>
    static void AddBundleLink(PdfDocument doc, PdfSharp.Pdf.PdfPage page, double x, double y, double width, double height, int target)
    {
        var link = new PdfDictionary(doc);
        link.Elements.SetName("/Type", "/Annot"); link.Elements.SetName("/Subtype", "/Link");
        link.Elements["/Rect"] = new PdfArray(doc, new PdfReal(x), new PdfReal(y), new PdfReal(x + width), new PdfReal(y + height));
        link.Elements["/Border"] = new PdfArray(doc, new PdfInteger(0), new PdfInteger(0), new PdfInteger(0));
        link.Elements["/Dest"] = new PdfArray(doc, doc.Pages[target - 1].Reference, new PdfName("/Fit"));
        doc.Internals.AddObject(link);
        var annots = page.Elements.GetArray("/Annots") ?? new PdfArray(doc);
        annots.Elements.Add(link.Reference);
        page.Elements["/Annots"] = annots;
    }

    /// <summary>Add an invisible text layer that uses the reviewed captured OCR font.</summary>
    internal static PdfJob AddCapturedOcr(PdfJob source, OcrRecord record)
    {
        // The font review must pass; otherwise only its HOLD findings are reported, one per line.
        var review = OcrFonts.Review(source, record);
        if (!review.CanApply) throw new LayoutException(string.Join("\n", review.Findings.Where(f => f.StartsWith("HOLD"))));
        var face = OcrFonts.Face(record.Font!);
        using var input = new MemoryStream(source.SourceBytes());
        using var original = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        using var output = new PdfDocument();
        output.Version = Math.Max(17, original.Version);
        var fontName = "/" + face.Name;
        // Glyph metrics are rescaled from the face's units per em to the 1,000-unit glyph space
        // PDF uses; a face with 2,048 units gives a factor of about 0.488.
        var scale = 1000.0 / face.Units;
        PdfDictionary Stream(byte[] bytes)
        {
            var d = new PdfDictionary(output);
            d.CreateStream(bytes);
            output.Internals.AddObject(d);
            return d;
        }
        PdfItem Scaled(int v) => new PdfReal(v * scale);
        var file = Stream(face.Data);
        // Length1 records the uncompressed length of the embedded TrueType data, as PDF requires
        // for FontFile2.
        file.Elements.SetInteger("/Length1", face.Data.Length);
        var descriptor = new PdfDictionary(output);
        descriptor.Elements.SetName("/Type", "/FontDescriptor");
        descriptor.Elements.SetName("/FontName", fontName);
        // Flag 32 is the PDF nonsymbolic flag. The cap height below reuses the ascent.
        descriptor.Elements.SetInteger("/Flags", 32);
        descriptor.Elements["/FontBBox"] = new PdfArray(output, face.Bounds.Select(Scaled).ToArray());
        descriptor.Elements.SetReal("/Ascent", face.Ascent * scale);
        descriptor.Elements.SetReal("/Descent", face.Descent * scale);
        descriptor.Elements.SetReal("/CapHeight", face.Ascent * scale);
        descriptor.Elements.SetInteger("/ItalicAngle", 0);
        descriptor.Elements.SetInteger("/StemV", 80);
        descriptor.Elements["/FontFile2"] = file.Reference;
        output.Internals.AddObject(descriptor);
        // Each reviewed character gets a CID counting up from 1 in review order, keyed by its code
        // point. A character listed twice makes ToDictionary throw.
        var codes = review.Characters.Select((c, i) => (c, i + 1)).ToDictionary(p => p.c.Unicode);
        // The CIDToGIDMap holds two bytes per CID, the big-endian glyph id, indexed from CID 0.
        // CID 0 stays zero because no character uses it.
        var cidMap = new byte[(codes.Count + 1) * 2];
        var widths = new PdfArray(output);
        // The /W array has the form [1 [w1 w2 …]]: widths for consecutive CIDs starting at 1, in
        // the order the CIDs were assigned.
        widths.Elements.Add(new PdfInteger(1));
        var advances = new PdfArray(output);
        foreach (var (check, gid) in codes.Values) { cidMap[gid * 2] = (byte)(check.Glyph >> 8); cidMap[gid * 2 + 1] = (byte)check.Glyph; advances.Elements.Add(new PdfReal(face.Width(check.Unicode))); }
        widths.Elements.Add(advances);
        var system = new PdfDictionary(output);
        system.Elements.SetString("/Registry", "Adobe"); system.Elements.SetString("/Ordering", "Identity"); system.Elements.SetInteger("/Supplement", 0);
        var cid = new PdfDictionary(output);
        cid.Elements.SetName("/Type", "/Font"); cid.Elements.SetName("/Subtype", "/CIDFontType2");
        cid.Elements.SetName("/BaseFont", fontName); cid.Elements["/CIDSystemInfo"] = system; cid.Elements["/FontDescriptor"] = descriptor.Reference;
        cid.Elements["/CIDToGIDMap"] = Stream(cidMap).Reference; cid.Elements["/W"] = widths;
        output.Internals.AddObject(cid);
        // The ToUnicode CMap maps each two-byte CID back to its character, so the invisible text
        // can be searched and copied.
        var unicode = new StringBuilder("/CIDInit /ProcSet findresource begin 12 dict begin begincmap " +
            "/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def /CMapName /RenraVikOCR def /CMapType 2 def 1 begincodespacerange <0000> <FFFF> endcodespacerange\n");
        // Entries are written in blocks of at most 100, the limit for one beginbfchar block. Each
        // entry maps a four-digit hex CID to the character's UTF-16BE hex.
        foreach (var batch in codes.Values.Chunk(100))
        {
            unicode.AppendLine(batch.Length + " beginbfchar");
            foreach (var (check, gid) in batch) unicode.AppendLine($"<{gid:X4}> <{Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(check.Character))}>");
            unicode.AppendLine("endbfchar");
        }
        unicode.Append("endcmap CMapName currentdict /CMap defineresource pop end end");
        var type0 = new PdfDictionary(output);
        type0.Elements.SetName("/Type", "/Font"); type0.Elements.SetName("/Subtype", "/Type0"); type0.Elements.SetName("/BaseFont", fontName);
        // Identity-H makes each two-byte code in the text string the CID itself.
        type0.Elements.SetName("/Encoding", "/Identity-H");
        type0.Elements["/DescendantFonts"] = new PdfArray(output, cid.Reference);
        type0.Elements["/ToUnicode"] = Stream(Encoding.ASCII.GetBytes(unicode.ToString())).Reference;
        output.Internals.AddObject(type0);
        for (var p = 0; p < original.PageCount; p++)
        {
            var recognition = record.Pages.SingleOrDefault(v => v.Page == p);
            var info = source.Pages[p];
            // Pages without recognition are copied as they are. Recognised pages are normalized
            // unless already upright, unscaled and at the origin, so word coordinates in
            // millimetres from the top-left match the page.
            var page = recognition == null || (info.Rotation == 0 && info.UserUnit == 1 && info.MediaBox.X == 0 && info.MediaBox.Y == 0) ? CopyPage(output, original.Pages[p]) : Normalized(output, original.Pages[p], info);
            if (recognition != null)
            {
                // The existing content, whether one stream or an array, is bracketed by new q and
                // Q streams. Any graphics state it leaves behind therefore cannot affect the
                // overlay appended after it.
                var contents = page.Elements["/Contents"];
                if (contents is PdfReference reference) contents = reference.Value;
                var array = new PdfArray(output);
                array.Elements.Add(Stream(Encoding.ASCII.GetBytes("q\n")).Reference);
                if (contents is PdfArray values) foreach (var item in values.Elements) array.Elements.Add(item);
                else if (page.Elements["/Contents"] is { } existing) array.Elements.Add(existing);
                array.Elements.Add(Stream(Encoding.ASCII.GetBytes("Q\n")).Reference);
                var resources = page.Elements.GetDictionary("/Resources")!;
                var fonts = resources.Elements.GetDictionary("/Font") ?? new PdfDictionary(output);
                resources.Elements["/Font"] = fonts;
                // An X is appended until the font name is unused in this page's font resources.
                var name = "/PSOCR";
                while (fonts.Elements.ContainsKey(name)) name += "X";
                fonts.Elements[name] = type0.Reference;
                var text = new StringBuilder("q\n");
                foreach (var word in recognition.Words)
                {
                    var runes = word.Text.EnumerateRunes().ToArray();
                    // Widths are in thousandths of an em and the text is set at 10 pt, so the
                    // natural advance in points is the width sum divided by 100. The height is the
                    // span from ascent to descent at 10 pt.
                    var advance = runes.Sum(r => face.Width(r.Value)) / 100.0;
                    var height = (face.Ascent - face.Descent) * 10.0 / face.Units;
                    if (advance <= 0) throw new LayoutException("An OCR word has no positive glyph advance; review that word/font.");
                    var x = Units.Pt(word.X);
                    var glyphHeight = Units.Pt(word.Height);
                    // The baseline sits below the word's top edge by the ascent's share of the
                    // word height. Example: an ascent of 800, a descent of -200 and a 10 pt tall
                    // word put the baseline 8 pt below the top.
                    var y = page.Height.Point - Units.Pt(word.Y) - glyphHeight * face.Ascent / (face.Ascent - face.Descent);
                    // Render mode 3 draws the glyphs invisibly, and spacing, scaling and rise are
                    // reset. The text matrix stretches the run to the word's width and height, so
                    // a selection matches the scanned word.
                    text.AppendLine($"BT {name} 10 Tf 3 Tr 0 Tc 0 Tw 100 Tz 0 Ts {N(Units.Pt(word.Width) / advance)} 0 0 {N(glyphHeight / height)} {N(x)} {N(y)} Tm <{string.Concat(runes.Select(r => codes[r.Value].Item2.ToString("X4")))}> Tj ET");
                }
                text.Append("Q\n");
                var overlay = Stream(Encoding.ASCII.GetBytes(text.ToString()));
                // The overlay stream carries the "ocr" tag, which sets it apart from the page's
                // own content.
                overlay.Elements.SetString("/RenraVikOverlay", "ocr");
                array.Elements.Add(overlay.Reference);
                page.Elements["/Contents"] = array;
            }
        }
        // The catalog note records the language, the source hash and the font hash of the review
        // used.
        output.Internals.Catalog.Elements.SetString("/RenraVikOcr", "Reviewed OCR layer · " + record.Language + " · source " + source.Sha256 + " · font " + review.FontSha256);
        return PdfJob.FromBytes(PdfSaveCompatibility.Save(output), source.SourcePath);
    }

    /// <summary>
    /// Handles the pageboxes and repairbleed kinds. Selected pages are normalized first, so box
    /// edits and bleed work on upright pages at the origin; unselected pages are copied unchanged.
    /// Pageboxes sets one box from edge insets or removes it. Repairbleed enlarges the page and
    /// fills the bleed strips with mirrored artwork from inside the trim.
    /// </summary>
    private static PdfJob PreparePages(PdfJob job, ToolRequest request)
    {
        // Option 0 sets the named box, and option 1 removes it.
        if (request.Kind == "pageboxes" && (request.Text is not ("MediaBox" or "CropBox" or "TrimBox" or "BleedBox" or "ArtBox") || request.Option is not (0 or 1))) throw new LayoutException("Choose a page box and Set or Use PDF default.");
        if (request.Kind == "pageboxes" && request.Text == "MediaBox" && request.Option == 1) throw new LayoutException("MediaBox is required. Use Page sizes to add paper or change the overall dimensions.");
        if (request.Kind == "repairbleed" && (request.A < .1 || request.A > 10)) throw new LayoutException("Mirrored bleed must be between 0.1 and 10 mm.");
        var selected = PageRange.Parse(request.Range, job.Pages.Count).ToHashSet();
        using var input = new MemoryStream(job.SourceBytes());
        using var original = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        using var output = new PdfDocument();
        output.Options.ColorMode = PdfColorMode.Undefined;
        output.Version = Math.Max(17, original.Version);
        for (var pageIndex = 0; pageIndex < job.Pages.Count; pageIndex++)
        {
            if (!selected.Contains(pageIndex)) { CopyPage(output, original.Pages[pageIndex]); continue; }
            var info = job.Pages[pageIndex]; var size = info.Size(BoxKind.PageBox, 0);
            var page = Normalized(output, original.Pages[pageIndex], info);
            if (request.Kind == "pageboxes")
            {
                var key = "/" + request.Text;
                // Removing the key leaves the standard PDF default for that box in effect.
                // ValidateBoxes still checks the other boxes.
                if (request.Option == 1) page.Elements.Remove(key);
                else
                {
                    // A, B, C and D are the left, top, right and bottom insets in millimetres, and
                    // they must leave a positive rectangle.
                    if (new[] { request.A, request.B, request.C, request.D }.Any(x => x < 0) || request.A + request.C >= size.Width || request.B + request.D >= size.Height)
                        throw new LayoutException($"Page {pageIndex + 1}: edge insets must be non-negative and leave a positive rectangle within {size.Width:0.##} × {size.Height:0.##} mm.");
                    // The rectangle starts at the left and bottom insets because PDF boxes measure
                    // from the lower-left. Example: 3 mm on each side of a 210 × 297 page gives a
                    // box at 3, 3 sized 204 × 291 mm.
                    page.Elements[key] = Rect(Units.Pt(request.A), Units.Pt(request.D), Units.Pt(size.Width - request.A - request.C), Units.Pt(size.Height - request.B - request.D));
                }
                ValidateBoxes(page, pageIndex + 1);
            }
            else
            {
                // The source must have its own TrimBox; the normalized version of it is read from
                // the page below.
                if (info.TrimBox == null) throw new LayoutException($"Page {pageIndex + 1} has no explicit TrimBox. Use Edit PDF boxes to confirm the finished size before generating bleed.");
                ValidateBoxes(page, pageIndex + 1);
                var trim = page.Elements.GetRectangle("/TrimBox");
                var b = Units.Pt(request.A); var width = Units.Pt(size.Width); var height = Units.Pt(size.Height);
                // A bleed of half the trim size or more would make opposite mirrored strips
                // overlap.
                if (b * 2 >= Math.Min(trim.Width, trim.Height)) throw new LayoutException($"Page {pageIndex + 1}: reduce bleed below half the finished page size.");
                // Paper is added on a side only where the trim sits closer to that edge than the
                // bleed. Example: a TrimBox touching the left edge with 3 mm of bleed adds 3 mm on
                // the left; a trim already 5 mm in adds nothing.
                var left = Math.Max(0, b - trim.X1); var bottom = Math.Max(0, b - trim.Y1);
                var right = Math.Max(0, trim.X2 + b - width); var top = Math.Max(0, trim.Y2 + b - height);
                if (Units.Mm(width + left + right) > 2000 || Units.Mm(height + top + bottom) > 2000) throw new LayoutException("Adding bleed would exceed the 2,000 mm page limit.");
                // The form info describes the normalized page as a box from the origin at its size
                // in points.
                var formInfo = new SourcePage(0, new PdfBox(0, 0, width, height), null, null, null, 0, 1);
                // The page already belongs to output, so Form reuses it and removes it from the
                // document; bleedPage takes its place in page order.
                var form = Form(output, page, formInfo);
                var bleedPage = output.AddPage(); SetSize(bleedPage, Units.Mm(width + left + right), Units.Mm(height + top + bottom));
                var resources = new PdfDictionary(output); var xobjects = new PdfDictionary(output); xobjects.Elements["/Artwork"] = form.Reference; resources.Elements["/XObject"] = xobjects; bleedPage.Elements["/Resources"] = resources;
                // x, y, right2 and top2 are the trim edges on the enlarged page.
                var x = trim.X1 + left; var y = trim.Y1 + bottom; var right2 = trim.X2 + left; var top2 = trim.Y2 + bottom;
                bleedPage.Elements["/CropBox"] = bleedPage.Elements["/MediaBox"];
                bleedPage.Elements["/TrimBox"] = Rect(x, y, trim.Width, trim.Height);
                bleedPage.Elements["/BleedBox"] = Rect(x - b, y - b, trim.Width + 2 * b, trim.Height + 2 * b);
                if (info.ArtBox != null) { var a = PageGeometry.Project(info.ArtBox, PageGeometry.Upright(info), size.Height); bleedPage.Elements["/ArtBox"] = Rect(Units.Pt(a.X) + left, Units.Pt(size.Height - a.Y - a.Height) + bottom, Units.Pt(a.Width), Units.Pt(a.Height)); }
                var content = new StringBuilder();
                void Draw(double sx, double sy, double tx, double ty, double sourceX, double sourceY, double clipW, double clipH)
                    => content.AppendLine($"q {N(sourceX)} {N(sourceY)} {N(clipW)} {N(clipH)} re W n {N(sx)} 0 0 {N(sy)} {N(tx)} {N(ty)} cm /Artwork Do Q");
                // The artwork is first drawn unmirrored, shifted by the added paper and clipped to
                // the whole page.
                Draw(1, 1, left, bottom, 0, 0, width + left + right, height + top + bottom);
                // The left and right strips reflect the artwork across the trim's vertical edges.
                // A flip with translation 2x − left maps the point at trim edge x onto itself, so
                // the strip just outside the trim shows the artwork just inside it, mirrored. Each
                // strip is clipped to the bleed width and the trim height and drawn over the base.
                Draw(-1, 1, 2 * x - left, bottom, x - b, y, b, trim.Height); Draw(-1, 1, 2 * right2 - left, bottom, right2, y, b, trim.Height);
                // The bottom and top strips do the same across the trim's horizontal edges.
                Draw(1, -1, left, 2 * y - bottom, x, y - b, trim.Width, b); Draw(1, -1, left, 2 * top2 - bottom, x, top2, trim.Width, b);
                // Each corner is flipped both ways around its trim corner and fills the b × b
                // square outside it.
                foreach (var flipX in new[] { false, true }) foreach (var flipY in new[] { false, true })
                {
                    var ox = flipX ? right2 : x; var oy = flipY ? top2 : y;
                    Draw(-1, -1, 2 * ox - left, 2 * oy - bottom, flipX ? right2 : x - b, flipY ? top2 : y - b, b, b);
                }
                bleedPage.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(content.ToString()));
                // The page is marked with the bleed amount, so the repair stays visible in the
                // file.
                bleedPage.Elements.SetString("/RenraVikBleedRepair", $"Mirrored {request.A:0.###} mm; inspect edge artwork before production.");
            }
        }
        using var stream = new MemoryStream(); output.Save(stream, false); return PdfJob.FromBytes(stream.ToArray(), job.SourcePath);
    }

    /// <summary>
    /// Checks, with a 0.01 pt tolerance, that every box present lies inside the MediaBox and that
    /// the BleedBox contains the TrimBox when both exist. It throws, naming the page and the box.
    /// </summary>
    private static void ValidateBoxes(PdfSharp.Pdf.PdfPage page, int number)
    {
        static bool Contains(PdfRectangle outer, PdfRectangle inner) => inner.X1 >= outer.X1 - .01 && inner.Y1 >= outer.Y1 - .01 && inner.X2 <= outer.X2 + .01 && inner.Y2 <= outer.Y2 + .01;
        var media = page.Elements.GetRectangle("/MediaBox");
        foreach (var key in new[] { "/CropBox", "/TrimBox", "/BleedBox", "/ArtBox" })
            if (page.Elements.ContainsKey(key) && !Contains(media, page.Elements.GetRectangle(key))) throw new LayoutException($"Page {number}: {key[1..]} would extend outside MediaBox. Adjust that boundary first or use Page sizes to add paper.");
        if (page.Elements.ContainsKey("/TrimBox") && page.Elements.ContainsKey("/BleedBox") && !Contains(page.Elements.GetRectangle("/BleedBox"), page.Elements.GetRectangle("/TrimBox"))) throw new LayoutException($"Page {number}: BleedBox must contain TrimBox. Enlarge BleedBox or use its PDF default before increasing trim.");
    }

    /// <summary>
    /// Adds an invisible searchable text layer from a reviewed OCR record. Records that carry a
    /// captured font go to AddCapturedOcr. Otherwise the bundled font is used, and the record must
    /// match this exact source revision.
    /// </summary>
    public static PdfJob AddOcr(PdfJob source, OcrRecord record)
    {
        if (record.Font != null) return AddCapturedOcr(source, record);
        if (record.SourceSha256 != source.Sha256) throw new LayoutException("This reviewed OCR belongs to a different PDF revision. Recognise and review this document again; old OCR coordinates cannot be replayed onto different artwork.");
        // Duplicate page numbers are refused because each page takes its words from a single
        // record.
        if (record.Pages.Length == 0 || record.Pages.All(p => p.Words.Length == 0) || record.Pages.Select(p => p.Page).Distinct().Count() != record.Pages.Length) throw new LayoutException("Recognise at least one page with words; duplicate page records are not allowed.");
        EnsureFont();
        var face = new TrueTypeFont(Path.Combine(AppContext.BaseDirectory, "Fonts", "NotoSans-Regular.ttf"));
        foreach (var page in record.Pages)
        {
            // Pages tilted by more than 2 degrees are refused, since words are placed as upright
            // boxes.
            if (page.Page < 0 || page.Page >= source.Pages.Count || Math.Abs(page.Angle) > 2) throw new LayoutException("Searchable layers need a valid upright page. Deskew/reorient this page, then recognise it again.");
            var size = source.Pages[page.Page].Size(BoxKind.PageBox, 0);
            foreach (var word in page.Words)
            {
                // Word boxes are in millimetres from the page's top-left and may overrun the page
                // by 0.1 mm. Word text is limited to 500 characters.
                if (word.Text.Length > 500 || !new[] { word.X, word.Y, word.Width, word.Height }.All(double.IsFinite) || word.Width <= 0 || word.Height <= 0 || word.X < 0 || word.Y < 0 || word.X + word.Width > size.Width + .1 || word.Y + word.Height > size.Height + .1) throw new LayoutException("OCR word bounds are outside the page.");
                // Every character must have a glyph in the bundled font, which is the same file
                // the font resolver serves for drawing.
                if (word.Text.EnumerateRunes().Any(r => face.Glyph(r.Value) == 0)) throw new LayoutException("The OCR contains characters absent from the bundled text-layer font. Export the UTF-8 transcript; a font supporting that language is needed for a dependable searchable layer.");
            }
        }
        using var input = new MemoryStream(source.SourceBytes()); using var original = PdfReader.Open(input, PdfDocumentOpenMode.Import); using var output = new PdfDocument();
        output.Version = Math.Max(17, original.Version);
        for (var pageIndex = 0; pageIndex < source.Pages.Count; pageIndex++)
        {
            var recognition = record.Pages.SingleOrDefault(p => p.Page == pageIndex);
            // Pages without words are copied as they are.
            if (recognition == null || recognition.Words.Length == 0) { CopyPage(output, original.Pages[pageIndex]); continue; }
            var info = source.Pages[pageIndex];
            var page = info.Rotation == 0 && info.UserUnit == 1 && info.MediaBox.X == 0 && info.MediaBox.Y == 0 ? CopyPage(output, original.Pages[pageIndex]) : Normalized(output, original.Pages[pageIndex], info);
            using (var g = XGraphics.FromPdfPage(page))
            {
                // A Unicode TrueType font actually embedded in the PDF keeps the
                // OCR text-layer decision independent of the workstation fonts.
                var font = new XFont("RenraVik Sans", 10);
                foreach (var word in recognition.Words.Where(w => w.Text.Length > 0))
                {
                    // Words are measured at 10 pt, then scaled separately in x and y so the drawn
                    // text fills the word's box. A zero-width measurement is skipped, since its
                    // scale would divide by zero.
                    var measured = g.MeasureString(word.Text, font);
                    if (measured.Width <= 0) continue;
                    var state = g.Save();
                    g.TranslateTransform(Units.Pt(word.X), Units.Pt(word.Y));
                    g.ScaleTransform(Units.Pt(word.Width) / measured.Width, Units.Pt(word.Height) / measured.Height);
                    g.DrawString(word.Text, font, XBrushes.Black, new XRect(0, 0, measured.Width, measured.Height), XStringFormats.TopLeft);
                    g.Restore(state);
                }
            }
            // The words went into the last content stream. Its decoded bytes are wrapped in q 3 Tr
            // … Q so every word renders invisibly, and the filter entries are removed because the
            // new bytes are stored unencoded.
            var item = page.Contents.Elements.GetDictionary(page.Contents.Elements.Count - 1)!;
            var bytes = item.Stream.UnfilteredValue;
            item.Elements.Remove("/Filter"); item.Elements.Remove("/DecodeParms");
            item.Stream.Value = Encoding.ASCII.GetBytes("q 3 Tr\n").Concat(bytes).Concat(Encoding.ASCII.GetBytes("\nQ")).ToArray();
            item.Elements.SetString("/RenraVikOverlay", "ocr");
        }
        output.Internals.Catalog.Elements.SetString("/RenraVikOcr", "Reviewed OCR layer · " + record.Language + " · source " + source.Sha256);
        return PdfJob.FromBytes(PdfSaveCompatibility.Save(output), source.SourcePath);
    }

    /// <summary>
    /// Returns start + increment × index for a zero-based page index. Start and increment are whole
    /// numbers within ±10,000, and the product is computed as a long under checked arithmetic.
    /// Example: start 100, step 5 and page index 3 give 115.
    /// </summary>
    public static long WholeStampCounter(double start, double increment, int sourceIndex)
    {
        var first = CheckedInt(start, -10000, 10000, "counter start (whole number)");
        var step = CheckedInt(increment, -10000, 10000, "counter increment (whole number)");
        checked { return first + (long)step * sourceIndex; }
    }

    /// <summary>
    /// Draws one prepared text label on each page that has an entry in labels, keyed by zero-based
    /// page index, at the position and size from options. Other pages are copied unchanged. Stamps
    /// are tagged "text", and page labels are kept because the page count does not change. Progress
    /// reports the number of pages done.
    /// </summary>
    internal static PdfJob ApplyStampBatch(PdfJob job, IReadOnlyDictionary<int, string> labels, StampBatch.Options options, CancellationToken token, IProgress<int>? progress)
    {
        EnsureFont();
        using var input = new MemoryStream(job.SourceBytes());
        using var original = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        using var output = new PdfDocument();
        output.Version = Math.Max(17, original.Version);
        PageNames.TryRead(original, out var names);
        for (var page = 0; page < original.PageCount; page++)
        {
            token.ThrowIfCancellationRequested();
            var info = job.Pages[page];
            if (!labels.TryGetValue(page, out var text)) { CopyPage(output, original.Pages[page]); progress?.Report(page + 1); continue; }
            var pageCopy = info.Rotation == 0 && info.UserUnit == 1 && info.MediaBox.X == 0 && info.MediaBox.Y == 0 ? CopyPage(output, original.Pages[page]) : Normalized(output, original.Pages[page], info);
            var size = info.Size(BoxKind.PageBox, 0);
            using (var g = XGraphics.FromPdfPage(pageCopy))
            {
                var font = new XFont("RenraVik Sans", options.PointSize);
                var measured = g.MeasureString(text, font);
                // The position must be on the page, and the measured text must fit up to the right
                // and bottom edges; it is never wrapped.
                if (options.LeftMm >= size.Width || options.TopMm >= size.Height || measured.Width > Units.Pt(size.Width - options.LeftMm) || measured.Height > Units.Pt(size.Height - options.TopMm))
                    throw new LayoutException($"Stamp on page {page + 1} does not fit. Reduce text/type size or change position.");
                g.DrawString(text, font, XBrushes.Black, new XRect(Units.Pt(options.LeftMm), Units.Pt(options.TopMm), measured.Width, measured.Height), XStringFormats.TopLeft);
            }
            TagLast(pageCopy, "text");
            progress?.Report(page + 1);
        }
        if (names is not null && names.Length == output.PageCount) PageNames.Write(output, names);
        // Cancellation is checked again after saving, so a cancel requested during the save still
        // throws.
        using var outputStream = new MemoryStream(); output.Save(outputStream, false); token.ThrowIfCancellationRequested(); return PdfJob.FromBytes(outputStream.ToArray(), job.SourcePath);
    }

    /// <summary>
    /// Builds a merged PDF in two passes. The first pass lays out output pages per record from the
    /// plan's page section, padded to an even length when asked. The second pass normalizes each
    /// source page and draws that record's text, images and barcodes on it. It returns the
    /// document, the hashes, the page map and a JSON summary.
    /// </summary>
    internal static MergePreparation MergeVariableData(PdfJob source, byte[] bundle)
    {
        if (source.SourceBytes().Length > 64 * 1024 * 1024) throw new LayoutException("Merge templates support PDF sources up to 64 MiB.");
        var (plan, table, _, images) = VariableData.Open(bundle);
        var records = VariableData.Records(plan, table);
        var output = new List<MergeOutputPage>();
        foreach (var record in records)
        {
            // The section comes from the record's own pages column when the plan names one, and
            // otherwise from the template pages shared by all records.
            var selected = PageRange.Parse(plan.PagesColumn.Length == 0 ? plan.TemplatePages : table.Rows[record][VariableData.Column(table, plan.PagesColumn)], source.Pages.Count);
            if (selected.Length == 0) throw new LayoutException($"Record {record + 1}: its page section is empty.");
            // An odd section gains one blank page when padding to even is on; a 3-page section
            // becomes 4, with the last page blank.
            var length = selected.Length + ((plan.PadSectionsToEven && selected.Length % 2 == 1) ? 1 : 0);
            // Each element's page range is parsed against the padded section length for every
            // record before any page is built.
            foreach (var element in plan.Elements) PageRange.Parse(element.Pages, length);
            // Each entry records its one-based output page, record and source page, its place in
            // and the length of the section, and whether it is blank. Blank entries use source
            // page 0.
            for (var sectionPage = 0; sectionPage < length; sectionPage++) output.Add(new MergeOutputPage(output.Count + 1, record + 1, sectionPage < selected.Length ? selected[sectionPage] + 1 : 0, sectionPage + 1, length, sectionPage >= selected.Length));
            // The limit is checked after each record, so the first record that pushes the total
            // past 2,000 pages stops the plan.
            if (output.Count > 2000) throw new LayoutException("The merged output exceeds 2,000 pages. Reduce the selected records or section lengths.");
        }
        EnsureFont();
        var font = new TrueTypeFont(Path.Combine(AppContext.BaseDirectory, "Fonts", "NotoSans-Regular.ttf"));
        using var input = new MemoryStream(source.SourceBytes());
        using var original = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        using var final = new PdfDocument(); final.Version = Math.Max(17, original.Version);
        var renderedElements = 0;
        var barcodeModules = 0;
        foreach (var target in output)
        {
            PdfSharp.Pdf.PdfPage page;
            if (target.Blank)
            {
                // A blank page copies the size and boxes of the page just before it. One always
                // exists, because a section holds at least one real page before padding.
                var blank = final.AddPage(); var last = final.Pages[final.Pages.Count - 2];
                blank.Width = last.Width; blank.Height = last.Height;
                foreach (var key in new[] { "/CropBox", "/TrimBox", "/BleedBox", "/ArtBox" })
                    if (last.Elements[key] is { } box) blank.Elements[key] = box.Clone();
                continue;
            }
            page = Normalized(final, original.Pages[target.SourcePage - 1], source.Pages[target.SourcePage - 1]);
            var record = target.Record - 1;
            foreach (var element in plan.Elements)
            {
                // An element draws only when its condition includes the record and its range,
                // counted within the section, contains this section page.
                if (!VariableData.Include(element, table, record) || !PageRange.Parse(element.Pages, target.SectionPages).Contains(target.SectionPage - 1)) continue;
                // The counter covers the whole merge, not one record.
                if (++renderedElements > 20000) throw new LayoutException("A merge supports at most 20,000 rendered elements. Split this batch into smaller record selections.");
                var value = VariableData.Expand(element.Value, table, record, target.Page, target.SectionPage, target.SectionPages);
                // An empty value is skipped, unless the element is required, in which case the
                // merge stops.
                if (string.IsNullOrWhiteSpace(value)) { if (element.Required) throw new LayoutException($"Record {target.Record}, element {element.Id}: its required value is empty."); continue; }
                // Element coordinates are millimetres from the page's top-left, converted to
                // points. Only the right and bottom edges are checked against the page.
                var x = Units.Pt(element.X); var y = Units.Pt(element.Y); var w = Units.Pt(element.Width); var h = Units.Pt(element.Height);
                if (x + w > page.Width.Point + .001 || y + h > page.Height.Point + .001) throw new LayoutException($"Record {target.Record}, section page {target.SectionPage}: element '{element.Id}' leaves its page.");
                if (element.Kind == MergeElementKind.Text)
                {
                    foreach (var rune in value.EnumerateRunes())
                    {
                        var category = Rune.GetUnicodeCategory(rune);
                        // Accepted text is limited to U+0020–U+052F (Latin, Greek and Cyrillic),
                        // general punctuation U+2000–U+206F and currency symbols U+20A0–U+20CF.
                        // Combining, control and format characters are refused, and every
                        // character must have a glyph in the bundled font.
                        var supportedText = rune.Value is >= 0x20 and <= 0x052F or >= 0x2000 and <= 0x206F or >= 0x20A0 and <= 0x20CF;
                        var unsupportedCategory = category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark or UnicodeCategory.Control or UnicodeCategory.Format;
                        if (!supportedText || unsupportedCategory || font.Glyph(rune.Value) == 0) throw new LayoutException($"Record {target.Record}, {element.Id}: U+{rune.Value:X4} needs a supported glyph or shaping engine. This text merge supports single-line Latin/Greek/Cyrillic with explicit glyph coverage; normalize/review combining text first.");
                    }
                    using var g = XGraphics.FromPdfPage(page);
                    var xfont = new XFont("RenraVik Sans", element.FontSize); var measured = g.MeasureString(value, xfont);
                    // The text must fit its box at the given size; it is not wrapped or shrunk.
                    if (measured.Width > w + .001 || measured.Height > h + .001) throw new LayoutException($"Record {target.Record}, {element.Id}: text exceeds its {element.Width:0.##} × {element.Height:0.##} mm box. Widen it or reduce type size.");
                    // The element colour must be a #RRGGBB string, read as three hex pairs.
                    var colour = XColor.FromArgb(Convert.ToInt32(element.Colour.Substring(1, 2), 16), Convert.ToInt32(element.Colour.Substring(3, 2), 16), Convert.ToInt32(element.Colour.Substring(5, 2), 16));
                    g.DrawString(value, xfont, new XSolidBrush(colour), new XRect(x, y, w, h), XStringFormats.TopLeft);
                }
                else if (element.Kind == MergeElementKind.Image)
                {
                    // Backslashes become forward slashes, so image keys match whichever separator
                    // the path used.
                    var key = value.Replace('\\', '/');
                    if (!images.TryGetValue(key, out var imageBytes)) throw new LayoutException($"Record {target.Record}: image '{key}' was not captured. Capture the merge again.");
                    using var imageStream = new MemoryStream(imageBytes); using var image = XImage.FromStream(imageStream);
                    using var g = XGraphics.FromPdfPage(page);
                    // The image is scaled from its pixel size to fit the box while keeping
                    // proportions, then centred. Example: a 400 × 200 pixel image in a 100 × 100
                    // pt box is drawn 100 × 50 pt, 25 pt below the box top.
                    var scale = Math.Min(w / image.PixelWidth, h / image.PixelHeight); var dw = image.PixelWidth * scale; var dh = image.PixelHeight * scale;
                    g.DrawImage(image, x + (w - dw) / 2, y + (h - dh) / 2, dw, dh);
                }
                else MergeBarcode(page, element, value, x, y, w, h, target.Record, ref barcodeModules);
            }
        }
        // The 256 MiB limit applies to the saved file.
        using var outputStream = new MemoryStream(); final.Save(outputStream, false); if (outputStream.Length > 256L * 1024 * 1024) throw new LayoutException("Merged PDF exceeds 256 MiB.");
        var document = PdfJob.FromBytes(outputStream.ToArray(), source.SourcePath);
        // The summary ties the source, bundle and result hashes together with the plan name and
        // the record and page counts.
        var summary = JsonSerializer.Serialize(new { Version = 1, Kind = "variable-merge", SourceSha256 = source.Sha256, BundleSha256 = VariableData.Hash(bundle), ResultSha256 = document.Sha256, Plan = plan.Name, Records = records.Length, Pages = output.Count, Scope = "Captured text/pictures/vector barcodes; no automatic approval or barcode print verification" });
        return new MergePreparation(document, source.Sha256, VariableData.Hash(bundle), output.ToArray(), summary);
    }

    /// <summary>
    /// Draws a QR code or Code 128 symbol as filled vector rectangles inside the element box, in
    /// points from the page's top-left as passed in. The symbol is centred and backed by a white
    /// rectangle of the drawn size. Its module count is added to the batch-wide counter.
    /// </summary>
    static void MergeBarcode(PdfSharp.Pdf.PdfPage pageObject, MergeElement merge, string rendered, double left, double bottom, double targetWidth, double targetHeight, int recordNumber, ref int barcodeModules)
    {
        var isQr = merge.Kind == MergeElementKind.Qr;
        // QR accepts up to 1,000 characters. Code 128 accepts up to 80 printable ASCII characters,
        // from space to tilde.
        if (rendered.Length > (isQr ? 1000 : 80) || (!isQr && rendered.Any(c => c < ' ' || c > '~'))) throw new LayoutException($"Record {recordNumber}, {merge.Id}: QR allows at most 1,000 characters; Code 128 allows 1–80 printable ASCII characters.");
        // The margin is the quiet zone built into the matrix: 4 cells for QR and 20 for Code 128,
        // so the white background covers it.
        var hints = new Dictionary<ZXing.EncodeHintType, object> { { ZXing.EncodeHintType.MARGIN, isQr ? 4 : 20 } };
        // QR text is encoded as UTF-8 with error correction level M.
        if (isQr) { hints[ZXing.EncodeHintType.CHARACTER_SET] = "UTF-8"; hints[ZXing.EncodeHintType.ERROR_CORRECTION] = ZXing.QrCode.Internal.ErrorCorrectionLevel.M; }
        ZXing.Common.BitMatrix matrix;
        // Asking for a 1 × 1 size leaves ZXing to return its smallest matrix, one cell per module.
        // Encoding errors are reported with ZXing's message.
        try { matrix = new ZXing.MultiFormatWriter().encode(rendered, isQr ? ZXing.BarcodeFormat.QR_CODE : ZXing.BarcodeFormat.CODE_128, 1, 1, hints); }
        catch (Exception exception) { throw new LayoutException("Cannot encode this barcode: " + exception.Message); }
        // The counter accumulates across every barcode in the merge, not per record.
        barcodeModules += matrix.Width * matrix.Height; if (barcodeModules > 5_000_000) throw new LayoutException("The batch exceeds five million barcode modules. Select fewer records per merge.");
        // QR modules are square and sized from the box's smaller side. Code 128 modules share the
        // box width, and each bar spans the full height. Example: a 33-module QR matrix in a 30 mm
        // square gives about 0.91 mm per module.
        var module = isQr ? Math.Min(targetWidth, targetHeight) / matrix.Width : targetWidth / matrix.Width;
        // Modules under 0.25 mm, and Code 128 symbols under 10 mm tall, are refused.
        if (module < Units.Pt(.25) || (!isQr && targetHeight < Units.Pt(10))) throw new LayoutException($"Record {recordNumber}, {merge.Id}: enlarge the symbol to at least 0.25 mm per module, and 10 mm height for Code 128. A real printed scan remains required.");
        var drawnWidth = isQr ? module * matrix.Width : targetWidth;
        var drawnHeight = isQr ? module * matrix.Height : targetHeight;
        // Centring moves the symbol by half the unused width and height inside the element box.
        left += (targetWidth - drawnWidth) / 2; bottom += (targetHeight - drawnHeight) / 2;
        // The white background is filled first, then the fill colour switches to black for the
        // modules. Coordinates are flipped from top-down to PDF's bottom-up space.
        var content = new StringBuilder($"q 1 g {N(left)} {N(pageObject.Height.Point - bottom - drawnHeight)} {N(drawnWidth)} {N(drawnHeight)} re f 0 g\n");
        // Each set cell becomes one rectangle: a module square at its row for QR, a full-height
        // bar for Code 128.
        for (var row = 0; row < matrix.Height; row++) for (var column = 0; column < matrix.Width; column++) if (matrix[column, row]) content.AppendLine($"{N(left + column * module)} {N(pageObject.Height.Point - bottom - (isQr ? (row + 1) * module : drawnHeight))} {N(module)} {N(isQr ? module : drawnHeight)} re");
        // All module rectangles are filled as one path before the state is restored.
        content.AppendLine("f Q");
        // The barcode is a separate appended stream, so it is drawn above the page's existing
        // content.
        pageObject.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(content.ToString()));
    }

    /// <summary>
    /// Resolves every family, bold or not, italic or not, to one face and serves the bundled
    /// NotoSans-Regular.ttf file for it. "RenraVik Sans" and any other family name therefore
    /// render with that file, and no bold or italic face exists.
    /// </summary>
    private sealed class FontResolver : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new("RenraVik");

        /// <summary>
        /// The file is read from the Fonts folder beside the application each time PDFsharp asks
        /// for this face.
        /// </summary>
        public byte[] GetFont(string faceName) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Fonts", "NotoSans-Regular.ttf"));
    }
}
