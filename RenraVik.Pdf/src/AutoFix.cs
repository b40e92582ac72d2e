/*
 * Turns a print-check report into issues, each with repair routes and advice, and applies the
 * white-overprint repair in page batches. Both public methods first reject a report whose source
 * hash differs from the job's. Explain keeps only non-passing findings and picks routes by the
 * finding's title, tool or group, in a fixed order. A route either names a tool to open, carries a
 * prepared ToolRequest, or carries layout settings. RepairSupportedWhite passes the updated job
 * from one batch to the next, records one step per applied batch and collects the findings it
 * could not fix.
 */
using System.Globalization;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// One plain-language finding with only repairs the software can make safely.
/// </summary>
public record AutoFixIssue(PrintCheck Finding, AutoFixRoute[] Routes, string Missing);

/// <summary>
/// Planning converts findings into open tools or a transactional job.
/// </summary>
public static class AutoFix
{
    /// <summary>
    /// Returns one issue per warning or failure, in the report's order; passing findings produce
    /// nothing.
    /// </summary>
    public static AutoFixIssue[] Explain(PdfJob source, PrintCheckReport report)
    {
        // The hash check ensures page indices and box geometry in the findings describe the same
        // bytes as the job's pages.
        if (source.Sha256 != report.SourceSha256)
            throw new LayoutException("The PDF changed. Run Auto Fix again before choosing a repair.");
        return report.Items.Where(f => f.Outcome != CheckOutcome.Pass).Select(f => Explain(source, report, f)).ToArray();
    }

    /// <summary>
    /// The first matching branch wins. For example, "Finished size is not explicit" without a page
    /// falls through to the later tests instead of getting the confirm-trim request.
    /// </summary>
    static AutoFixIssue Explain(PdfJob source, PrintCheckReport report, PrintCheck f)
    {
        var routes = new List<AutoFixRoute>();
        // A tool route carries no request or settings and repeats its id as the tool to open; a
        // request route carries the prepared request and an empty tool field.
        void Tool(string id, string label, string why) => routes.Add(new AutoFixRoute(id, label, why, null, null, id));
        void Request(string id, string label, string why, ToolRequest request) => routes.Add(new AutoFixRoute(id, label, why, request, null, ""));
        // Page indices are zero-based but labels are one-based, so index 0 becomes "1"; a finding
        // without a page targets "all". Invariant culture keeps the digits unlocalized.
        var page = f.Page is null ? "all" : (f.Page.Value + 1).ToString(CultureInfo.InvariantCulture);
        string advice = "";
        if (f.Title == "White object set to overprint")
        {
            routes.Add(new AutoFixRoute("white", "Repair supported white overprint", "Disable overprint only for proven exact-white path/text paints. Intentional coloured/black overprint is preserved. Unsupported or near-white content stays reported.", null, null, ""));
            advice = "If the repair cannot safely identify this paint, correct it in the source artwork or use an object/separation editor. Screen previews do not simulate overprint.";
        }
        else if (f.Title == "Finished size is not explicit" && f.Page is { } pageIndex)
        {
            var sourcePage = source.Pages[pageIndex];
            var size = sourcePage.Size(BoxKind.MediaBox);
            // The trim box is projected into upright page space using the media height. The
            // request then passes its X and Y offsets plus the space left to the far edges. For
            // example, media 600×800 with a visible box X=10, Y=20, W=580, H=760 gives 10, 20, 10,
            // 20.
            var visible = PageGeometry.Project(sourcePage.Box(BoxKind.TrimBox), PageGeometry.Upright(sourcePage), size.Height);
            Request("confirm-trim", "Use the current visible boundary as trim", "Keep the current fallback finished size and store it explicitly. Choose this only if it is the intended cut size.",
                new("pageboxes", page, visible.X, visible.Y, size.Width - visible.X - visible.Width, size.Height - visible.Y - visible.Height, "TrimBox"));
            Tool("pageboxes", "Enter a different finished size…", "Set the intended trim boundary using exact insets. Artwork is not scaled.");
        }
        else if (f.Title == "Bleed space is too small")
        {
            // Mirrored bleed is offered only for a specific page that already has an explicit
            // TrimBox, and it uses the bleed amount required by the check options.
            if (f.Page is { } pageWithMissingBleed && source.Pages[pageWithMissingBleed].TrimBox is not null)
                Request("mirror", "Generate mirrored edge bleed", "Reflect edge artwork outside the finished trim. Text, motifs and corners may look wrong: inspect the candidate before applying.",
                    new("repairbleed", page, report.Options.Bleed));
            Tool("pageboxes", "Declare bleed already in the artwork…", "Change the bleed boundary only when suitable artwork already extends beyond trim. Changing a box does not create artwork.");
            // The advice uses the same TrimBox test. A page lacking TrimBox is told to settle the
            // finished size before generating bleed.
            advice = f.Page is { } bleedPage && source.Pages[bleedPage].TrimBox is null
                ? "The intended TrimBox is missing. Confirm the finished size first; then generate bleed or obtain the original artwork with bleed."
                : "For unsuitable mirrored edges, obtain artwork extended by the designer. Adding blank paper or lowering the required bleed does not repair the artwork.";
        }
        else if (f.Title == "BleedBox uses a default" && f.Page is { } pageNeedingExplicitBleed)
        {
            var sourcePage = source.Pages[pageNeedingExplicitBleed];
            var size = sourcePage.Size(BoxKind.MediaBox);
            // The current bleed boundary falls back from CropBox to MediaBox, with the same inset
            // arithmetic as the trim request above.
            var current = PageGeometry.Project(sourcePage.CropBox ?? sourcePage.MediaBox, PageGeometry.Upright(sourcePage), size.Height);
            Request("declare-bleed", "Store the existing bleed boundary", "Make the current fallback boundary explicit without inventing artwork. A separate insufficient-bleed finding can remain.",
                new("pageboxes", page, current.X, current.Y, size.Width - current.X - current.Width, size.Height - current.Y - current.Height, "BleedBox"));
            Tool("pageboxes", "Choose another bleed boundary…", "Declare the actual available artwork beyond trim.");
        }
        else if (f.Tool == "pageboxes")
        {
            Tool("pageboxes", "Correct the declared boundary…", "Set insets within the physical paper and keep BleedBox outside TrimBox.");
            Tool("resize", "Change the paper size…", "Add paper if the declared boundary is intentional. Review whether artwork must scale or remain at 100%.");
            advice = "The intended physical size is needed before choosing which boundary to change.";
        }
        else if (f.Title == "Trim size and orientation" && f.Page is not null)
        {
            // The target is always the first page's trim size, whichever page was flagged. The two
            // requests share its width and height and differ only in the trailing arguments of the
            // second.
            var target = source.Pages[0].Size(BoxKind.TrimBox);
            Request("fit-size", "Fit artwork to the first page's size", "Scale proportionally into a new page matching page 1's finished size. Inspect the new borders and bleed.", new("resize", page, target.Width, target.Height));
            Request("canvas-size", "Match paper at 100% artwork size", "Centre unchanged-size artwork on the new paper. Content outside the paper may be clipped.", new("resize", page, target.Width, target.Height, 0, 0, "", "", 1));
            advice = "Mixed page sizes may be intentional. Keep them if required by the job; do not apply a size correction just to clear the warning.";
        }
        else if (f.Title is "Imposition cannot be built" or "Layout value needs correcting")
        {
            // Layout diagnostics interpret the finding's detail text; each fix becomes a settings
            // route numbered "layout-0", "layout-1" and so on, with no tool request.
            var problem = LayoutDiagnostics.Explain(source.Pages, report.Layout, f.Detail);
            routes.AddRange(problem.Fixes.Select((fix, i) => new AutoFixRoute("layout-" + i, fix.Label, fix.Explanation, null, fix.Settings, "")));
            advice = problem.Advice;
        }
        else if (f.Tool == "fontrepair")
        {
            Tool("fontrepair", "Find and preview a replacement font…", "Use an installed embeddable font with reliable character mappings. Substitution needs a fresh proof.");
            advice = "An embeddable original/replacement font and reliable character mapping are required. Unmapped glyphs need source correction; Auto Fix cannot reconstruct them reliably.";
        }
        else if (f.Title == "Thin or hairline stroke")
        {
            Tool("thinlines", "Choose thin strokes to widen…", "Select intended strokes and target width. Fine detail and registration marks must not be widened blindly.");
            advice = "Filled shapes, text outlines and unsupported transforms require source/object editing. Check the printed size after imposition scaling.";
        }
        else if (f.Title == "Image resolution is too low")
        {
            // Low resolution gets advice only; no route is offered.
            advice = "Obtain a higher-resolution original, rescan at a higher optical resolution, or reduce the image's printed size. Upsampling and editing a DPI label do not restore missing detail.";
        }
        else if (f.Title == "Page count")
        {
            Tool("insert", "Insert missing or blank pages…", "Supply the missing original pages, or deliberately add blanks in the required positions.");
            Tool("delete", "Remove unwanted pages…", "Choose the surplus pages explicitly; Auto Fix cannot infer the intended content.");
            advice = "The intended page order and missing/surplus content must be identified.";
        }
        else if (f.Group == "Colour / standards")
        {
            Tool("iccartwork", "Review ICC conversion options…", "Supply the source RGB profile and printer CMYK profile, then select supported paints/photos. This does not certify PDF/X or unsupported colour content.");
            advice = "The printer's output requirements/profile and source colour profile are needed. Unsupported separations or standards need specialist preflight.";
        }
        else if (f.Title == "Skipped by your selection")
            advice = "Enable this check group in Check before print and run again. An unrequested test has no repair result.";
        else advice = f.Detail + "\nThis requires visual approval, missing source information or specialist inspection; there is no automatic content change for this finding.";
        // The advice text fills the issue's Missing field; it may be empty when a branch sets
        // none.
        return new AutoFixIssue(f, routes.ToArray(), advice);
    }

    /// <summary>Applies one selected transactional repair and returns reviewed replacements.</summary>
    public static AutoFixResult RepairSupportedWhite(PdfJob source, PrintCheckReport report, int? page = null, CancellationToken cancellation = default)
    {
        if (source.Sha256 != report.SourceSha256)
            throw new LayoutException("The source changed after inspection. Check again before fixing.");
        // Collects distinct, sorted one-based page numbers. The optional page filter is compared
        // with the finding's zero-based index, so findings on indices 4, 2 and 4 become [3, 5].
        var indices = report.Items.Where(f => f.Title == "White object set to overprint" && f.Page is not null && (page is null || f.Page == page)).Select(f => f.Page!.Value + 1).Distinct().Order().ToArray();
        var current = source;
        var steps = new List<ToolRequest>();
        var skipped = new List<string>();
        int changed = 0;
        // One decision covers at most 100 pages. Each batch is previewed before it is applied;
        // an unsafe page grouped with a safe page is reported without silent removal.
        foreach (var batch in indices.Chunk(100))
        {
            // Cancellation between batches throws, so the caller gets no result even for batches
            // already applied to the working job.
            cancellation.ThrowIfCancellationRequested();
            var request = new WhiteOverprintRepairRequest(batch);
            // Each preview runs on the job as changed by the earlier batches, not on the original
            // source.
            var review = WhiteOverprintRepair.Preview(current, request, cancellation);
            // Unfixable findings become notes prefixed with their page. Batches still apply their
            // eligible paints alongside them.
            skipped.AddRange(review.Findings.Where(f => !f.Fixable).Select(f => "Page " + f.Page + ": " + f.Message));
            // A batch with no eligible paints is neither applied nor recorded as a step.
            if (review.EligiblePaints == 0) continue;
            // Apply receives the fingerprint from this batch's preview, so the applied request
            // matches the one just reviewed.
            var result = WhiteOverprintRepair.Apply(current, request, review.ReviewFingerprint, cancellation);
            current = result.Job;
            changed += result.ChangedPaints;
            // The step names the batch's pages as a comma-separated list, such as "3,5", and
            // carries the repair journal.
            steps.Add(new("whiteoverprint", string.Join(",", batch), 0, 0, 0, 0, result.Journal));
        }
        // Notes are deduplicated; ChangedPaints is the sum over applied batches.
        return new AutoFixResult(current, steps.ToArray(), changed, [.. skipped.Distinct()]);
    }
}
/// <summary>
/// Document is the job after the last applied batch, or the source itself when no batch applied.
/// </summary>
public record AutoFixResult(PdfJob Document, ToolRequest[] Steps, int ChangedPaints, string[] Notes);
