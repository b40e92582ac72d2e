/*
 * Checks typed page edits, turns them into worker requests, and reports page geometry and PDF
 * quality. Each page operation must carry exactly the fields that belong to its kind. Its page
 * selection is expanded against the source page count, and its numbers are range-checked. The
 * result is a ToolRequest with an explanation and the warnings the reviewer must see. Other
 * helpers group page sizes, project page boxes for display and list the quality tool schemas. The
 * inspection methods first check the job's expected revision and then analyse the source bytes
 * without changing them.
 */
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.PrintIntelligence;
using System.Text.Json;
using RenraVik.Pdf;
using RenraVik.Workflow;
using DesktopInterchange;

namespace RenraVik.Control;

public sealed partial class ControlService : IControlService, IDisposable
{
    /// <summary>
    /// Checks run in a fixed order: kind, field set, required fields, page expansion, then
    /// kind-specific ranges. Each case then packs its values into the positional ToolRequest slots
    /// for its worker verb.
    /// </summary>
    private static (ToolRequest Request, string Explanation, string[] Warnings) MapPageOperation(PageOperation op, PdfJob source)
    {
        // Each typed operation has one acknowledged field set. Reject cross-variant
        // payloads before numeric page expansion or a reconstruction worker can launch.
        if (!Enum.IsDefined(op.Kind))
                throw new ArgumentException("Choose a supported operation kind from pages.tools.");
        // Each entry records whether the caller supplied that optional field, whatever kind was
        // chosen.
        var present = new Dictionary<string, bool>
        {
            ["pageOrder"] = op.PageOrder is not null, ["totalCopies"] = op.TotalCopies.HasValue,
            ["clockwiseDegrees"] = op.ClockwiseDegrees.HasValue, ["afterPage"] = op.AfterPage.HasValue,
            ["blankCount"] = op.BlankCount.HasValue, ["resize"] = op.Resize is not null,
            ["trim"] = op.Trim is not null, ["shift"] = op.Shift is not null, ["box"] = op.Box is not null,
            ["bleedMm"] = op.BleedMm.HasValue, ["text"] = op.Text is not null,
            ["mask"] = op.Mask is not null, ["peel"] = op.Peel.HasValue,
        };
        // Extract, Reverse and Delete have no arm and get an empty set, so they accept no extra
        // field and need none.
        var allowed = op.Kind switch {
            PageOperationKind.Reorder => new[] { "pageOrder" },
            PageOperationKind.Duplicate => new[] { "totalCopies" },
            PageOperationKind.Rotate => new[] { "clockwiseDegrees" },
            PageOperationKind.InsertBlank => new[] { "afterPage", "blankCount" },
            PageOperationKind.ResizePercent => new[] { "resize" },
            PageOperationKind.Trim => new[] { "trim" },
            PageOperationKind.Shift => new[] { "shift" },
            PageOperationKind.SetBox => new[] { "box" },
            PageOperationKind.MirroredBleed => new[] { "bleedMm" },
            PageOperationKind.Text => new[] { "text" },
            PageOperationKind.Mask => new[] { "mask" },
            PageOperationKind.Peel => new[] { "peel" },
            _ => Array.Empty<string>()
        };
        // For example, a Rotate step that also sends blankCount yields extra = ["blankCount"] and
        // is rejected.
        var extra = present.Where(p => p.Value).Select(p => p.Key).Except(allowed).ToArray();
        if (extra.Length != 0)
                throw new ArgumentException("These fields do not belong to " + op.Kind +
                    ": " + string.Join(", ", extra) + ". Use a separate step.");
        // Every allowed field must be present, which is why later cases can dereference
        // op.Resize!, op.BleedMm!.Value and similar without a null check.
        foreach (string required in allowed)
                if (!present[required])
                        throw new ArgumentException("The " + op.Kind + " operation requires " + required + ".");
        // Runs for every kind, even those that send "all" to the worker, so op.Pages must always
        // be a nonempty, valid selection.
        int[] pages = SelectPages(op.Pages, source.Pages.Count);
        // SelectPages yields zero-based indexes, so each is shifted back to one-based; [0, 2]
        // becomes "1,3".
        string pageExpression = string.Join(",", pages.Select(i => i + 1));
        // Rejects NaN, infinities and values outside the inclusive bounds, naming the offending
        // field in the message.
        static void Finite(double value, double minimum, double maximum, string name)
        {
            if (!double.IsFinite(value) || value < minimum || value > maximum)
                    throw new ArgumentException($"{name} must be a finite number from {minimum} to {maximum}.");
        }
        // This shared warning goes to the reconstructing edits; rotate, shift, box, bleed, text,
        // mask and peel return their own warnings instead.
        string[] resultWarnings = { "Review the resulting PDF. Document-level metadata, bookmarks and links are not guaranteed to survive page reconstruction; captured originals remain available." };
        switch (op.Kind)
        {
            case PageOperationKind.Reorder:
                // The order is parsed against the same page count and sent whole to shuffle, so it
                // alone fixes the output sequence.
                int[] order = SelectPages(op.PageOrder, source.Pages.Count);
                return (new ToolRequest("shuffle", "all", 0, 0, 0, 0, string.Join(",", order.Select(i => i + 1)), "", 0), $"Use exact page order {op.PageOrder}.", resultWarnings);
            case PageOperationKind.Extract:
                return (new ToolRequest("extract", pageExpression, 0, 0, 0, 0, "", "", 0), $"Keep pages in order {op.Pages}.", resultWarnings);
            case PageOperationKind.Reverse:
                // Duplicates are dropped and positions sorted, so each selected slot is written
                // exactly once.
                int[] selected = pages.Distinct().Order().ToArray();
                int[] reversed = selected.Reverse().ToArray();
                int[] complete = Enumerable.Range(0, source.Pages.Count).ToArray();
                // Only selected positions get the mirrored page. With 5 pages and Pages "2,4,5",
                // the selection is [1,3,4] and its reverse is [4,3,1], so complete becomes
                // [0,4,2,3,1] and is sent as "1,5,3,4,2".
                for (int i = 0; i < selected.Length; i++)
                        complete[selected[i]] = reversed[i];
                return (new ToolRequest("shuffle", "all", 0, 0, 0, 0, string.Join(",", complete.Select(i => i + 1)), "", 0), $"Reverse selected positions {op.Pages}; preserve other positions.", resultWarnings);
            case PageOperationKind.Duplicate:
                // The count includes the original, so 2 means one extra copy.
                if (op.TotalCopies is < 2 or > 100)
                        throw new ArgumentException("totalCopies must be 2–100 including the original copy.");
                return (new ToolRequest("duplicate", pageExpression, op.TotalCopies.Value, 0, 0, 0, "", "", 0), $"Make {op.TotalCopies} adjacent total copies of pages {op.Pages}.", resultWarnings);
            case PageOperationKind.Delete:
                return (new ToolRequest("delete", pageExpression, 0, 0, 0, 0, "", "", 0), $"Delete pages {op.Pages}.", resultWarnings);
            case PageOperationKind.Rotate:
                // Only quarter turns are accepted; 0, 360 and negative values are rejected.
                if (op.ClockwiseDegrees is not (90 or 180 or 270))
                        throw new ArgumentException("clockwiseDegrees must be 90, 180 or 270.");
                return (new ToolRequest("rotate", pageExpression, op.ClockwiseDegrees.Value, 0, 0, 0, "", "", 0), $"Rotate pages {op.Pages} clockwise {op.ClockwiseDegrees}°.", Array.Empty<string>());
            case PageOperationKind.InsertBlank:
                // afterPage 0 inserts before the first page, and afterPage equal to the page count
                // appends at the end.
                if (op.AfterPage < 0 || op.AfterPage > source.Pages.Count || op.BlankCount is < 1 or > 100)
                        throw new ArgumentException("afterPage must be zero through current page count; blankCount must be 1–100.");
                return (new ToolRequest("insert", "all", op.AfterPage.Value, op.BlankCount.Value, 0, 0, "", "", 0), $"Insert {op.BlankCount} blank pages after {op.AfterPage}; inherit preceding/first media size.", resultWarnings.Append("Inserted blanks have a MediaBox but no explicit trim/bleed boxes. Establish these if required.").ToArray());
            case PageOperationKind.ResizePercent:
                // The last slot is 0 when artwork scales with the media and 1 when artwork keeps
                // its size.
                Finite(op.Resize!.Percent, 0.1, 1000, "resize.percent");
                return (new ToolRequest("resize", pageExpression, 0, 0, op.Resize.Percent, 0, "", "", op.Resize.ScaleArtwork ? 0 : 1), $"Resize pages {op.Pages} to {op.Resize.Percent:0.###}% media; {(op.Resize.ScaleArtwork ? "scale artwork too." : "keep artwork size and centre it.")}", resultWarnings.Append("Resize normalizes rotation/UserUnit and removes optional Crop/Trim/Bleed/Art boxes. Re-establish the intended boundaries; reduced paper can crop artwork.").ToArray());
            case PageOperationKind.Trim:
                // Edges may be negative, which adds paper instead of trimming it.
                foreach (double side in new[] { op.Trim!.LeftMm, op.Trim.TopMm, op.Trim.RightMm, op.Trim.BottomMm })
                        Finite(side, -2000, 2000, "trim edge");
                return (new ToolRequest("trim", pageExpression, op.Trim.LeftMm, op.Trim.TopMm, op.Trim.RightMm, op.Trim.BottomMm, "", "", 0), $"Adjust paper edges on pages {op.Pages}; positive trims, negative adds paper.", resultWarnings.Append("Trim normalizes the page and removes optional boxes. Cropped content is not securely deleted and may remain recoverable.").ToArray());
            case PageOperationKind.Shift:
                // Both offsets are in millimetres and may be negative to move content left or up.
                Finite(op.Shift!.RightMm, -2000, 2000, "shift.rightMm");
                Finite(op.Shift.DownMm, -2000, 2000, "shift.downMm");
                return (new ToolRequest("shift", pageExpression, op.Shift.RightMm, op.Shift.DownMm, 0, 0, "", "", 0), $"Move artwork {op.Shift.RightMm:0.###} mm right and {op.Shift.DownMm:0.###} mm down on pages {op.Pages}.", new[] { "Page boundaries stay fixed. Shifted content can fall outside the visible sheet; inspect the result." });
            case PageOperationKind.SetBox:
                // The enum value is checked first so that an undefined box never reaches the
                // worker as a name.
                if (!Enum.IsDefined(op.Box!.Box))
                        throw new ArgumentException("Choose CropBox, TrimBox, BleedBox or ArtBox.");
                // && binds tighter than ||, so this rejects both "default plus insets" and
                // "neither".
                if (op.Box.UsePdfDefault && op.Box.Insets is not null || !op.Box.UsePdfDefault && op.Box.Insets is null)
                        throw new ArgumentException("SetBox needs either insets or usePdfDefault=true, not both.");
                // When PDF defaults are requested, zero insets fill the numeric slots and the last
                // slot carries the flag 1.
                PageEdgeInsets insets = op.Box.Insets ?? new(0, 0, 0, 0);
                // Insets must be non-negative, so a box can only shrink inward from its reference.
                foreach (double side in new[] { insets.LeftMm, insets.TopMm, insets.RightMm, insets.BottomMm })
                        Finite(side, 0, 2000, "box inset");
                return (new ToolRequest("pageboxes", pageExpression, insets.LeftMm, insets.TopMm, insets.RightMm, insets.BottomMm, op.Box.Box.ToString(), "", op.Box.UsePdfDefault ? 1 : 0), $"{(op.Box.UsePdfDefault ? "Use PDF defaults for " : "Set explicit insets for ")}{op.Box.Box} on pages {op.Pages}.", new[] { "Changing boundaries does not add missing artwork or securely remove hidden content. Inspect trim and bleed suitability." });
            case PageOperationKind.MirroredBleed:
                // Bleed is limited to 0.1–10 mm of mirrored content.
                Finite(op.BleedMm!.Value, 0.1, 10, "bleedMm");
                return (new ToolRequest("repairbleed", pageExpression, op.BleedMm.Value, 0, 0, 0, "", "", 0), $"Mirror {op.BleedMm:0.###} mm beyond explicit trim on pages {op.Pages}.", new[] { "Mirrored bleed needs visual approval. Text, faces or motifs near an edge can mirror badly; the tool does not infer appropriate replacement artwork." });
            case PageOperationKind.Text:
                PageTextOptions text = op.Text!;
                // Control characters, including line breaks, are rejected, which keeps the text on
                // one line.
                if (string.IsNullOrWhiteSpace(text.Value) || text.Value.Length > PackageCommandTextLimit || text.Value.Any(char.IsControl))
                        throw new ArgumentException("text.value must be 1–4,096 printable characters on one line.");
                // Any other known placeholder token is refused rather than passed through as
                // literal text.
                if (new[] { "{file}", "{date}", "{number}", "{0000}" }.Any(text.Value.Contains))
                        throw new ArgumentException("Only {page} and {pages} placeholders are supported by this API.");
                Finite(text.XMm, 0, 2000, "text.xMm");
                Finite(text.YMm, 0, 2000, "text.yMm");
                // The font size travels in the final integer slot of the request.
                if (text.FontSizePt is < 4 or > 144)
                        throw new ArgumentException("fontSizePt must be 4–144.");
                return (new ToolRequest("text", pageExpression, text.XMm, text.YMm, 0, 0, text.Value, "", text.FontSizePt), $"Add tagged black text on pages {op.Pages}.", new[] { "Text uses the bundled font and must fit on one line. Complex-script shaping and complete glyph coverage are not certified; review the result." });
            case PageOperationKind.Mask:
                PageMaskOptions mask = op.Mask!;
                Finite(mask.XMm, 0, 2000, "mask.xMm"); Finite(mask.YMm, 0, 2000, "mask.yMm");
                // The minimum of .01 mm rejects zero-width or zero-height masks.
                Finite(mask.WidthMm, .01, 2000, "mask.widthMm"); Finite(mask.HeightMm, .01, 2000, "mask.heightMm");
                return (new ToolRequest("mask", pageExpression, mask.XMm, mask.YMm, mask.WidthMm, mask.HeightMm, "", "", 0), $"Cover a rectangle with white tape on pages {op.Pages}.", new[] { "MASKING IS NOT REDACTION. Underlying text, images and vector content remain in the PDF and can be recovered. Use a reviewed redaction workflow for confidential information." });
            case PageOperationKind.Peel:
                // The enum value is checked before mapping, so an undefined value cannot fall
                // through to "all".
                if (!Enum.IsDefined(op.Peel!.Value))
                    throw new ArgumentException("Choose Text, Mask or AllRenraVikOverlays.");
                // Text and Mask map to their worker words; every other defined value, including
                // AllRenraVikOverlays, maps to "all".
                string peelKind = op.Peel.Value switch { OverlayPeelKind.Text => "text", OverlayPeelKind.Mask => "mask", _ => "all" };
                return (new ToolRequest("peel", pageExpression, 0, 0, 0, 0, peelKind, "", 0), $"Remove {op.Peel} tagged overlays on pages {op.Pages}.", new[] { "Only top-level RenraVik overlay tags are removed. Arbitrary PDF objects and overlays wrapped into nested forms by later transformations are not peeled." });
            // Reached only for a defined kind that has no case above.
            default:
                throw new ArgumentException("This page operation is not implemented.");
        }
    }

    /// <summary>
    /// Runs 1–32 mapped operations in order, each on the previous step's result, then checks the
    /// final document. Nothing is saved here; a failing step throws before any caller commits.
    /// </summary>
    private static PagePreparation PreparePages(PdfJob source, PageOperation[] operations, PrintCheckOptions? checks, CancellationToken cancellation)
    {
        if (operations is null || operations.Length is < 1 or > 32 || operations.Any(o => o is null))
                throw new ArgumentException("Supply an ordered list of 1–32 supported page operations.");
        var document = source; var steps = new List<PageStepSummary>(); var findings = new List<PageToolFinding>();
        foreach (var op in operations)
        {
                cancellation.ThrowIfCancellationRequested();
                var (request, explanation, warnings) = MapPageOperation(op, document);
                var result = DocumentTools.Apply(document, request);
                if (result.Pages.Count > 2000) throw new ArgumentException("A page batch may produce at most 2,000 pages.");
                steps.Add(new(steps.Count + 1, op.Kind, explanation, Summarize(document), Summarize(result), warnings));
                findings.AddRange(warnings.Select(new PageOperationFindingScope { op = op }.NeedsReview));
                document = result;
        }
        cancellation.ThrowIfCancellationRequested();
        findings.AddRange(PrintInspection.Check(document, checks ?? new()).Items.Select(i => new PageToolFinding(i.Outcome.ToString(), i.Title, i.Detail, i.Group, i.Page, i.Tool)));
        return new(document, Summarize(source), [.. steps], [.. findings]);
    }

    /// <summary>
    /// Limits length and control characters before parsing, then treats an expansion with no pages
    /// as an error rather than a no-op.
    /// </summary>
    private static int[] SelectPages(string expression, int count)
    {
        if (string.IsNullOrWhiteSpace(expression) || expression.Length > 8192 || expression.Any(char.IsControl))
                throw new ArgumentException("Use a nonempty one-based page selection of at most 8,192 printable characters.");
        var result = PageRange.Parse(expression, count, false);
        if (result.Length == 0)
                throw new ArgumentException("The page selection is empty for this document.");
        return result;
    }

    /// <summary>
    /// Media sizes are rounded to four decimals before grouping, so 595.27559 and 595.2756 count as
    /// one size group.
    /// </summary>
    private static DocumentSummary Summarize(PdfJob source) => new(source.Pages.Count, source.ByteLength, source.Sha256,
        source.Pages.Select(p => p.Size(BoxKind.MediaBox, 0)).GroupBy(s => (Width: Math.Round(s.Width, 4), Height: Math.Round(s.Height, 4)))
            .Select(g => new SizeGroup(g.Key.Width, g.Key.Height, g.Count())).ToArray());

    /// <summary>
    /// Builds a one-based page view with every page box projected into the upright orientation,
    /// using the media height.
    /// </summary>
    private static PageView Describe(SourcePage page)
    {
        var size = page.Size(BoxKind.MediaBox, 0);
        var upright = PageGeometry.Upright(page);
        var boxes = Enum.GetValues<PageBoxKind>().Select(kind =>
        {
            var box = PageGeometry.Box(page, kind);
            // The label says where an implicit box comes from: the page's CropBox if it has one,
            // otherwise the MediaBox.
            string source = box.Explicit ? "Explicit" : page.CropBox is not null ? "CropBox" : "MediaBox";
            // Colours are fixed per kind; Art and any kind not listed share the final default
            // colour.
            string colour = kind switch
            {
                PageBoxKind.Media => "#4B5563", PageBoxKind.Crop => "#2563EB",
                PageBoxKind.Trim => "#DC2626", PageBoxKind.Bleed => "#16A34A", _ => "#9333EA",
            };
            return new PageBoxView(kind + "Box", colour, box.Explicit, source, PageGeometry.Project(box.Bounds, upright, size.Height));
        }).ToArray();
        return new PageView(page.Index + 1, size.Width, size.Height, page.Rotation, page.UserUnit, boxes);
    }

    /// <summary>
    /// The last argument is true for the four inspect and read tools and false for the two prepare
    /// tools.
    /// </summary>
    private static ControlTool[] PdfQualityTools()
    {
        return new[]
        {
            ToolSchemas.Tool<CompressionInspectArgs>("pdf.compression.inspect", "Inspect eligible image resources and an explicitly approximate pixel-area size estimate. Read-only source/revision bound. Masks, ICC/CMYK and unsupported codecs remain untouched; no guaranteed size.", true),
            ToolSchemas.Tool<CompressionPrepareArgs>("pdf.compression.prepare", "Explicitly acknowledge lossy image downsampling/recompression. Retain measured candidate PDF, embedded original/options project, asset CSV/XLSX and report as one idempotent review revision. Current source stays unchanged; no automatic publication.", false),
            ToolSchemas.Tool<IntegrityInspectArgs>("pdf.integrity.inspect", "Read-only bounded parser, page geometry/content, font and navigation findings for the exact source. Actionable warnings/not-checked statuses; no repair, antivirus or PDF-standard certification.", true),
            ToolSchemas.Tool<IntegrityPrepareArgs>("pdf.integrity.prepare", "Retain exact structural findings, CSV/XLSX and original-snapshot review project as one revision. Does not repair or alter source PDF.", false),
            ToolSchemas.Tool<QualityInspectArgs>("pdf.quality.inspect", "Validate retained compression/integrity review against the current source and revision. Stale reviews are rejected; historical downloads remain labelled.", true),
            ToolSchemas.Tool<QualityReadArgs>("pdf.quality.read", "Download bounded chunks only from this retained quality review. Verify SHA-256/length. Historical-source hash is explicit; no arbitrary paths or automatic printing.", true)
        };
    }

    private object InspectCompression(CompressionInspectArgs a, CancellationToken token)
    {
        // The revision is checked before the source is loaded, so an out-of-date caller fails
        // before any analysis runs.
        SuiteJob job = store.Get(a.JobId); Expected(job, a.ExpectedRevision);
        PdfJob source = Source(job);
        CompressionAnalysis analysis = PdfCompression.Analyse(source, a.Options, token);
        return new { jobId = job.Id, revision = job.Revision, analysis, readOnly = true };
    }

    private object InspectIntegrity(IntegrityInspectArgs a, CancellationToken token)
    {
        SuiteJob job = store.Get(a.JobId); Expected(job, a.ExpectedRevision);
        PdfJob source = Source(job);
        // Blocks the calling thread until the async integrity inspection finishes or the token
        // cancels it.
        IntegrityReport report = PdfIntegrityWorker.InspectAsync(source.SourceBytes(), token).GetAwaiter().GetResult();
        return new { jobId = job.Id, revision = job.Revision, report, readOnly = true };
    }

    private byte[] QualityTableBytes(DesktopInterchange.Table table, bool excel, CancellationToken token)
    {
        // A fresh GUID name under the workflow root keeps concurrent exports from sharing a file.
        string path = System.IO.Path.Combine(store.WorkflowRoot, "quality-" + Guid.NewGuid().ToString("N") + (excel ? ".xlsx" : ".csv"));
        try
        {
            // The table is written to disk, read back whole, and the file is removed in finally
            // even when writing fails or is cancelled.
            if (excel) DesktopInterchange.Tabular.WriteXlsx(path, table, token, null); else DesktopInterchange.Tabular.WriteCsv(path, table, true, token, null);
            return File.ReadAllBytes(path);
        }
        finally { if (File.Exists(path)) File.Delete(path); }
    }
}
