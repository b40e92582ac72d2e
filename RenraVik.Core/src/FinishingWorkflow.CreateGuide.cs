/*
 * Checks operator-entered finishing limits against an imposed layout and turns them into a
 * finishing guide with HOLD/CHECK findings, extra instruction steps and a new fingerprint. Create
 * validates and copies the settings, builds the base rehearsal, and derives products, fold lines,
 * signature thicknesses and cut splits from it. Every finding goes into one shared list, which the
 * cut rehearsal also appends to; the review, the assumptions step and the warnings are built only
 * after it is complete. RequireUsable is the gate that throws while any HOLD remains, and Recreate
 * reruns the same path from a stored guide.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenraVik.Core;

/// <summary>Explicit operator assumptions applied to a bound finishing rehearsal. Zero limits are unspecified; nothing is inferred.</summary>
public static class FinishingWorkflow
{
    /// <summary>
    /// A new options object is built on every access; the string-enum converter writes enums by
    /// name, which makes the settings JSON and the fingerprint use names rather than numbers.
    /// </summary>
    private static JsonSerializerOptions Json => new() { Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Formats with up to three decimals in invariant culture, e.g. 210.5 gives "210.5" and 1.23456
    /// gives "1.235".
    /// </summary>
    private static string Mm(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    private static string Refs(IEnumerable<int> ns) => string.Join(", ", ns);

    /// <summary>
    /// Hold always throws, and the attribute lets flow analysis treat code after a Hold call as
    /// unreachable.
    /// </summary>
    [DoesNotReturn]
    private static void Hold(string code, string message) => throw new FinishingException(code, message);

    public static FinishingGuide Create(LayoutPlan plan, StockProfile stock, string artworkSha256,
        FinishingWorkflowSettings settings, string title = "Finishing rehearsal")
    {
        // Validation runs on the caller's object first, so malformed settings throw before any
        // copy or rehearsal work.
        Validate(settings);
        // A JSON round trip yields a separate settings graph, so later changes to the caller's
        // object cannot alter the review or the fingerprint.
        settings = JsonSerializer.Deserialize<FinishingWorkflowSettings>(
            JsonSerializer.Serialize(settings, Json), Json)!;
        var guide = FinishingRehearsal.Create(plan, stock, artworkSha256, title);
        // From here on, checks use the plan and stock carried by the base guide, the same values
        // the returned guide holds.
        plan = guide.Plan; stock = guide.Stock;
        var findings = new List<FinishingWorkflowFinding>();
        void Finding(string level, string code, string message) => findings.Add(new FinishingWorkflowFinding(level, code, message));
        var products = Products(guide);
        // Stays empty unless a cover is accepted; later stock lookups and thickness sums treat an
        // empty array as "all body stock".
        var coverForms = Array.Empty<int>();
        bool booklet = guide.BookletLeaves.Length > 0;
        if (settings.OuterCoverStock is { } cover)
        {
            FinishingRehearsal.Create(plan, cover, artworkSha256, title);
            // A cover is accepted only when the booklet leaves carry exactly one distinct
            // signature number.
            if (!booklet || guide.BookletLeaves.Select(l => l.SignatureNumber).Distinct().Count() != 1)
                Finding("HOLD","cover-scope","A separate-stock outer leaf requires a recognised single-signature booklet. Multi-signature covers and dedicated book-cover imposition need a separate operator plan.");
            else
            {
                // The outer leaf is taken to be leaf number 1, and its forms are the ones printed
                // on cover stock.
                coverForms = guide.BookletLeaves.Single(l => l.LeafNumber == 1).FormNumbers;
                // A 0.1 mm tolerance applies, so a 210.05 mm cover on a 210 mm sheet passes.
                if (Math.Abs(cover.Width - plan.Settings.SheetWidth) > 0.1 ||
                    Math.Abs(cover.Height - plan.Settings.SheetHeight) > 0.1)
                    Finding("HOLD","cover-size","The entered cover sheet dimensions must match this imposed sheet orientation. Make a separate layout if the cover uses another sheet size.");
            }
        }
        var folds = FoldChecks(guide, settings, products, coverForms);
        bool needsFoldMap = plan.Settings.Mode == LayoutMode.Booklet || plan.Settings.Mode == LayoutMode.Folded;
        // A booklet or folded layout without mapped folds becomes a HOLD only under the
        // required-parallel grain rule, and a CHECK otherwise.
        if (needsFoldMap && folds.Length == 0) Finding(settings.GrainRule == FinishingGrainRule.RequireParallelFinalFold ? "HOLD" : "CHECK", "fold-map",
            "No reliable fold map is available for this altered layout. Final-fold grain cannot be established; use a separate operator plan.");
        if (folds.Length > 0 && settings.GrainRule == FinishingGrainRule.RequireParallelFinalFold &&
            (Math.Abs(stock.Width - plan.Settings.SheetWidth) > .1 || Math.Abs(stock.Height - plan.Settings.SheetHeight) > .1))
            Finding("HOLD","grain-sheet-size","The body stock dimensions do not match this sheet orientation. Correct the stock orientation before relying on the required final-fold grain rule.");
        // The size limit is applied after the fold map has already been built.
        if (folds.Length > 10000) Hold("finishing-workflow-size","Divide the job: this workflow supports at most 10,000 mapped folds.");
        // Each stock, relation and final-fold combination gives one finding. For example, three
        // final folds across the grain under the required rule yield a single HOLD "grain-across",
        // while Unknown or earlier-fold relations stay CHECK.
        foreach (var group in folds.GroupBy(f => (f.StockName, f.Relation, f.FinalFold)))
            if (group.Key.Relation != "Parallel")
            {
                bool hold = settings.GrainRule == FinishingGrainRule.RequireParallelFinalFold && group.Key.FinalFold;
                Finding(hold ? "HOLD" : "CHECK","grain-" + group.Key.Relation.ToLowerInvariant(),
                    $"{group.Key.StockName}: {group.Count()} {(group.Key.FinalFold ? "final" : "earlier")} fold(s) have {group.Key.Relation.ToLowerInvariant()} grain relation. Forms {Refs(group.Select(f => f.FormNumber).Distinct())}. Confirm stock orientation and trial creasing/folding.");
            }
        if (folds.Length > 0 && settings.Creasing == FinishingCreasePlan.Unspecified)
            Finding("CHECK","creasing-unspecified","Decide whether and how to score or crease on the actual printed stock. No universal gsm threshold or crease tooling is inferred.");
        if (folds.Length > 0 && (settings.MaxFoldWidthMm == 0 || settings.MaxFoldHeightMm == 0))
            Finding("CHECK","fold-limits-unspecified","Fold feed-size limits are not fully entered; verify the flat product and feed orientation against the intended folder.");
        // Because && binds tighter than ||, exceeding either entered dimension triggers the HOLD.
        // A zero limit is skipped, and the 0.001 mm tolerance lets 420.0005 pass a 420 limit.
        foreach (var p in products.Where(p => p.Folded))
            if (settings.MaxFoldWidthMm > 0 && p.Bounds.Width > settings.MaxFoldWidthMm + .001 || settings.MaxFoldHeightMm > 0 && p.Bounds.Height > settings.MaxFoldHeightMm + .001)
                Finding("HOLD","fold-size",$"Form {p.Form}, product {p.Unit}: flat {Mm(p.Bounds.Width)} × {Mm(p.Bounds.Height)} mm exceeds the entered fold dimensions in this sheet orientation. Confirm another feed orientation explicitly; none was substituted.");
        // Each folded leaf counts two layers of caliper, and leaves on cover forms use the cover
        // caliper. For example, three body leaves at 0.1 mm plus a 0.25 mm cover give 2 × 0.55 =
        // 1.1 mm.
        FinishingSignatureThickness[] thicknesses = guide.BookletLeaves.GroupBy(l => l.SignatureNumber).Select(g => new FinishingSignatureThickness(g.Key,
            g.Count(), 2d * g.Sum(l => l.FormNumbers.Intersect(coverForms).Any() ? settings.OuterCoverStock!.Caliper : stock.Caliper))).ToArray();
        foreach (var sig in thicknesses)
            if (settings.MaxStitchThicknessMm > 0 && sig.NominalThicknessMm > settings.MaxStitchThicknessMm + 1e-6)
                Finding("HOLD","stitch-thickness",$"Signature {sig.SignatureNumber}: nominal folded stack {Mm(sig.NominalThicknessMm)} mm exceeds entered stitching limit {Mm(settings.MaxStitchThicknessMm)} mm. This is a layer/caliper estimate, not compressed thickness or a spine calculation.");
        if (thicknesses.Length > 0 && settings.MaxStitchThicknessMm == 0)
            Finding("CHECK","stitch-limit-unspecified","No stitching thickness limit was entered. Confirm binding method and capacity using the complete stock dummy; multiple signatures are not assumed to be saddle-stitched together.");
        // Uses the thicker of the body and cover calipers for every sheet in the lift, e.g. 0.12
        // mm × 500 sheets = 60 mm.
        double stackMax = Math.Max(stock.Caliper, settings.OuterCoverStock?.Caliper ?? 0) * settings.SheetsPerLift;
        if (settings.MaxCutStackHeightMm > 0 && stackMax > settings.MaxCutStackHeightMm + 1e-6)
            Finding("HOLD","cut-lift",$"{settings.SheetsPerLift} sheets at the thickest entered caliper give {Mm(stackMax)} mm, above the entered cut-stack limit {Mm(settings.MaxCutStackHeightMm)} mm. Reduce the lift and check clamping with the operator.");
        if (settings.Cuts.Length > 0 && settings.MaxCutStackHeightMm == 0)
            Finding("CHECK","cut-limit-unspecified","No cut-stack height limit is entered. The geometric rehearsal does not validate clamp clearance, stability or minimum cutting strip.");
        // Blank padding placements have no source page, so they never count as a position for an
        // insert.
        var sourcePlacements = guide.Forms.SelectMany(f => f.Placements).Where(p => p.SourcePageNumber.HasValue).ToArray();
        foreach (var insert in settings.Inserts)
        {
            // The scope HOLD and the page or size checks are independent, so one insert can
            // collect several findings.
            if (!booklet || guide.BookletLeaves.Select(l => l.SignatureNumber).Distinct().Count() != 1)
                Finding("HOLD","insert-scope","Loose insert '" + insert.Name + "' requires a recognised single-signature booklet for its reading-page position.");
            if (!sourcePlacements.Any(p => p.SourcePageNumber == insert.AfterSourcePage))
                Finding("HOLD","insert-page",$"Loose insert '{insert.Name}': source page {insert.AfterSourcePage} is absent; blank padding is not a source page.");
            else
            {
                // Only the first placement of the source page is measured.
                var page = sourcePlacements.First(p => p.SourcePageNumber == insert.AfterSourcePage);
                // A rotation that is not a multiple of 180 swaps width and height to recover the
                // reading-page rectangle.
                double pageW = page.Rotation % 180 == 0 ? page.WidthMm : page.HeightMm;
                double pageH = page.Rotation % 180 == 0 ? page.HeightMm : page.WidthMm;
                if (insert.WidthMm > pageW + .001 || insert.HeightMm > pageH + .001)
                    Finding("HOLD","insert-size",$"Loose insert '{insert.Name}' exceeds the {Mm(pageW)} × {Mm(pageH)} mm reading-page rectangle. No rotation, folding or trimming of the insert is implied.");
            }
        }
        // Cut HOLDs are appended to the same list here, so this must run before the review
        // snapshot and the assumptions text are built.
        var cuts = RehearseCuts(guide, settings, products, findings);
        var review = new FinishingWorkflowReview(settings, findings.ToArray(), folds, cuts, thicknesses, coverForms);
        var extra = new List<FinishingStep>();
        // Step number 0 is a placeholder that is renumbered when the steps are merged.
        void AddExtra(string id, string label, string instruction, int[]? forms = null)
        {
            // Without an explicit form list, a step covers every output form.
            forms ??= guide.Forms.Select(f => f.FormNumber).ToArray();
            extra.Add(new FinishingStep(0, "workflow-" + id, label, instruction,
                "These instructions bind operator-entered assumptions to the captured layout; they do not qualify equipment or record completed work.",
                ["Check the actual stock dummy, both printed faces, feed orientation and equipment setup.", "Stop if the physical result or job requirements disagree with this rehearsal."], forms,
                guide.Forms.Where(f => forms.Contains(f.FormNumber)).Select(f => f.PhysicalSheetNumber).Distinct().ToArray(),
                "Mapped geometry / operator-entered assumptions"));
        }
        // The assumptions step is the only one whose label changes with HOLD status, and it
        // repeats every finding in order.
        AddExtra("assumptions", review.HasHolds ? "HOLD — revise finishing assumptions" : "Review finishing assumptions",
            settings.EquipmentNote + "\nCreasing: " + settings.Creasing + "; grain rule: " + settings.GrainRule +
            ". Entered fold width/height: " + Mm(settings.MaxFoldWidthMm) + " / " + Mm(settings.MaxFoldHeightMm) +
            " mm; stitching stack: " + Mm(settings.MaxStitchThicknessMm) + " mm; cut stack: " + Mm(settings.MaxCutStackHeightMm) +
            " mm (zero means unspecified). Lift: " + settings.SheetsPerLift + " sheet(s), nominal maximum " + Mm(stackMax) + " mm.\n" +
            string.Join("\n", findings.Select(f => f.Level + ": " + f.Message)));
        if (coverForms.Length > 0)
        {
            var coverStock = settings.OuterCoverStock!; var leaf = guide.BookletLeaves.Single(l => l.LeafNumber == 1);
            AddExtra("cover", "Separate the outer-cover stock run", $"Use {coverStock.Name}, {Mm(coverStock.Gsm)} gsm, entered caliper {Mm(coverStock.Caliper)} mm, grain {coverStock.Grain}, for output forms {Refs(coverForms)} only. Source positions: {string.Join(", ", leaf.SourcePageNumbers.Select(p => p?.ToString(CultureInfo.InvariantCulture) ?? "blank"))}. These pages already belong to this booklet; no pages are added. Print these forms as a separate stock run with their existing front/back or two-pass pairing. Use body stock {stock.Name} for the remaining leaves. Keep the four cover positions joined, fold, then place this leaf outside the body leaves. No automatic stock routing occurs.", coverForms);
        }
        foreach (var fold in folds.GroupBy(f => f.FormNumber))
            AddExtra("fold-" + fold.Key, "Rehearse folds on form " + fold.Key,
                string.Join("\n", fold.Select(f => $"Product {f.UnitNumber}, fold {f.Order}{(f.FinalFold ? " (final)" : "")}: ({Mm(f.X1)}, {Mm(f.Y1)}) to ({Mm(f.X2)}, {Mm(f.Y2)}) mm; {f.Axis}; {f.StockName}; grain {f.Relation.ToLowerInvariant()}.")) +
                "\nCoordinates refer to the original output-form top-left before calibration. Follow the fold-template sequence or booklet nesting steps; these are not fold-plate settings.", [fold.Key]);
        foreach (var cut in cuts)
            AddExtra("cut-" + cut.Number, $"Cut rehearsal {cut.Number}: {(cut.Accepted ? "geometric split" : "HOLD")}",
                $"Form {cut.Request.FormNumber}, piece {cut.Request.Piece}, {cut.Request.Axis.ToString().ToLowerInvariant()} line {Mm(cut.Request.OffsetMm)} mm from that piece's left/top. {cut.Explanation}\n" +
                string.Join("; ", cut.Pieces.Select(p => $"{p.Id}: left {Mm(p.Bounds.X)}, top {Mm(p.Bounds.Y)}, {Mm(p.Bounds.Width)} × {Mm(p.Bounds.Height)} mm")) +
                ". Both resulting pieces remain in the rehearsal. Independently confirm reverse-side alignment, actual trim/bleed and a safe cutting order; these are not back-gauge commands.", [cut.Request.FormNumber]);
        foreach (var sig in thicknesses)
            AddExtra("thickness-" + sig.SignatureNumber, "Check signature " + sig.SignatureNumber + " stock stack", $"{sig.FoldedLeaves} folded leaf/leaves; two layers per leaf give nominal {Mm(sig.NominalThicknessMm)} mm. The separate cover, where selected, replaces the outer body leaf in this arithmetic. Creep, compression, stitch deformation and a bound-book spine are not calculated. Prove the complete dummy.");
        for (int i = 0; i < settings.Inserts.Length; i++)
        {
            var insert = settings.Inserts[i];
            AddExtra("insert-" + (i + 1), "Add loose insert: " + insert.Name, $"After binding and final trim, place {insert.CopiesPerBook} loose copy/copies of '{insert.Name}' immediately after source page {insert.AfterSourcePage} in reading order. Insert size {Mm(insert.WidthMm)} × {Mm(insert.HeightMm)} mm, entered caliper {Mm(insert.CaliperMm)} mm. These externally supplied pieces are not printed, imposed or attached by this job and are excluded from the stitching estimate. Check orientation, retention and packing on the assembled sample.");
        }
        // Workflow steps go after the first two base steps and everything is renumbered from 1.
        // For example, five base steps and three extra steps give numbers 1–8, with the extra
        // steps at 3–5.
        var steps = guide.Steps.Take(2).Concat(extra).Concat(guide.Steps.Skip(2)).Select((s, i) => s with { Number = i + 1 }).ToArray();
        // SHA-256 over the JSON of a version tag, the base fingerprint and the copied settings,
        // written as 64 lowercase hex characters; any settings change alters it.
        string fp = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { Version = "RenraVik.FinishingWorkflow.v1", Base = guide.BasisFingerprint, Settings = settings }, Json))).ToLowerInvariant();
        return guide with { BasisFingerprint = fp, Steps = steps, Workflow = review,
            Warnings = guide.Warnings.Concat(findings.Select(f => f.Level + ": " + f.Message)).ToArray(),
            Limitations = guide.Limitations.Append("Workflow limits and cover/insert stock are operator-entered assumptions retained with this plan. Zero limits are unspecified. Cut splits refer only to the named output form before calibration and never constitute a machine program. Perfect binding, spine sizing and dedicated book-cover layouts are outside this workflow.").ToArray() };
    }

    /// <summary>
    /// A guide without workflow settings is rebuilt as a plain rehearsal. Otherwise Create reruns
    /// with the stored settings, so validation and every finding are re-evaluated, and each omitted
    /// argument falls back to the guide's own value.
    /// </summary>
    internal static FinishingGuide Recreate(FinishingGuide guide, LayoutPlan? plan = null, StockProfile? stock = null,
        string? artwork = null, string? title = null) =>
        guide.Workflow is null
            ? FinishingRehearsal.Create(plan ?? guide.Plan, stock ?? guide.Stock, artwork ?? guide.ArtworkSha256, title ?? guide.Title)
            : Create(plan ?? guide.Plan, stock ?? guide.Stock, artwork ?? guide.ArtworkSha256, guide.Workflow.Settings, title ?? guide.Title);

    /// <summary>
    /// Runs the base verification first, then throws while the attached review still reports any
    /// HOLD.
    /// </summary>
    public static void RequireUsable(FinishingGuide guide)
    {
        FinishingRehearsal.Verify(guide);
        if (guide.Workflow?.HasHolds == true)
            Hold("finishing-workflow-hold","Resolve the HOLD findings in finishing assumptions and review the revised guide before keeping or exporting production instructions.");
    }

    /// <summary>
    /// Folded is true for folded units and booklet spreads, and false for single placed pages.
    /// </summary>
    private sealed record Product(int Form, int Unit, FoldRectangle Bounds, bool Folded);

    private static Product[] Products(FinishingGuide g)
    {
        // In folded mode each fold unit's trim is one product; a missing folding map yields no
        // products.
        if (g.Plan.Settings.Mode == LayoutMode.Folded)
            return g.Plan.Folding?.Units.Select(u => new Product(u.FormNumber, u.UnitNumber, u.Trim, true)).ToArray() ?? [];
        var list = new List<Product>();
        foreach (var form in g.Forms)
        {
            if (g.Plan.Settings.Mode == LayoutMode.Booklet && g.BookletLeaves.Length > 0)
            {
                // Consecutive placements are paired into spreads numbered from 1. With five
                // placements, units 1 and 2 use placements 0–1 and 2–3, and the fifth is not used.
                for (int i = 0; i + 1 < form.Placements.Length; i += 2)
                {
                    var row = form.Placements.Skip(i).Take(2).ToArray();
                    // The spread bounds are the smallest rectangle covering both pages.
                    double x = row.Min(p => p.Xmm), y = row.Min(p => p.Ymm);
                    list.Add(new Product(form.FormNumber, i / 2 + 1, new FoldRectangle(x, y, row.Max(p => p.Xmm + p.WidthMm) - x, row.Max(p => p.Ymm + p.HeightMm) - y), true));
                }
            }
            else foreach (var p in form.Placements.Where(p => p.SourcePageNumber.HasValue))
                list.Add(new Product(form.FormNumber, p.PlacementNumber, new FoldRectangle(p.Xmm, p.Ymm, p.WidthMm, p.HeightMm), false));
        }
        return list.ToArray();
    }

    /// <summary>
    /// Bundles the inputs and the shared output list so that Add can append fold checks through one
    /// reference.
    /// </summary>
    private sealed record FoldContext(int[] coverForms, FinishingWorkflowSettings s, FinishingGuide g, List<FinishingFoldCheck> result);

    private static FinishingFoldCheck[] FoldChecks(FinishingGuide g, FinishingWorkflowSettings s, Product[] products, int[] coverForms)
    {
        var c = new FoldContext(coverForms, s, g, new List<FinishingFoldCheck>());
        // Folded units contribute their own lines in order; the line with the highest order number
        // in a unit is its final fold.
        if (c.g.Plan.Settings.Mode == LayoutMode.Folded && c.g.Plan.Folding is not null)
        {
            foreach (var unit in c.g.Plan.Folding.Units)
                foreach (var line in unit.Lines.OrderBy(l => l.Order))
                    Add(unit.FormNumber, unit.UnitNumber, line.Order, line.Order == unit.Lines.Max(x => x.Order), line.X1, line.Y1, line.X2, line.Y2, ref c);
        }
        else if (c.g.BookletLeaves.Length > 0)
            foreach (var product in products)
            {
                // Recovers the same two placements that Products paired, and relies on Forms being
                // indexed by form number minus one.
                var row = c.g.Forms[product.Form - 1].Placements.Skip((product.Unit - 1) * 2).Take(2).ToArray();
                var b = product.Bounds;
                // Pages that sit further apart in X than in Y are side by side, so the spine fold
                // is the vertical centre line. For example, 148 mm pages at X 10 and 158 fold at X
                // 158; otherwise the fold is the horizontal centre line.
                if (Math.Abs(row[0].Xmm - row[1].Xmm) >= Math.Abs(row[0].Ymm - row[1].Ymm))
                    Add(product.Form, product.Unit, 1, true, b.X + b.Width / 2, b.Y, b.X + b.Width / 2, b.Y + b.Height, ref c);
                else
                    Add(product.Form, product.Unit, 1, true, b.X, b.Y + b.Height / 2, b.X + b.Width, b.Y + b.Height / 2, ref c);
            }
        return c.result.ToArray();
    }

    private static FinishingCutResult[] RehearseCuts(FinishingGuide g, FinishingWorkflowSettings s, Product[] products, List<FinishingWorkflowFinding> findings)
    {
        // Pieces are tracked per form, and a form's list starts as the whole sheet with ID "sheet"
        // only when a cut first names that form.
        var pieces = new Dictionary<int, List<FinishingCutPiece>>();
        var results = new List<FinishingCutResult>();
        for (int idx = 0; idx < s.Cuts.Length; idx++)
        {
            var c = s.Cuts[idx];
            // Only the upper bound is checked here; Validate has already rejected form numbers
            // below 1.
            if (c.FormNumber > g.FormCount) Hold("finishing-cut-form","A cut references a missing output form.");
            if (!pieces.TryGetValue(c.FormNumber, out var list)) pieces[c.FormNumber] = list = [new("sheet", new FoldRectangle(0,0,g.Plan.Settings.SheetWidth,g.Plan.Settings.SheetHeight))];
            FinishingCutPiece? request = list.SingleOrDefault(p => p.Id == c.Piece);
            string? error = null; bool vertical = c.Axis == FinishingCutAxis.Vertical;
            // Manual layouts, booklets without leaves and folded layouts without units have no
            // product bounds, so every cut on them is rejected.
            if (g.Plan.Settings.Mode == LayoutMode.Manual || g.Plan.Settings.Mode == LayoutMode.Booklet && g.BookletLeaves.Length == 0 || g.Plan.Settings.Mode == LayoutMode.Folded && products.Length == 0)
                error = "Product boundaries are not established for this custom layout. No split was accepted.";
            else if (request is null) error = "That piece does not exist at this step; a prior cut may be held or the piece was already split.";
            else
            {
                var b = request.Bounds;
                // The offset is measured from the piece's left or top edge, while line is an
                // absolute sheet coordinate. For example, a piece at X 100 with offset 50 gives a
                // line at 150.
                double extent = vertical ? b.Width : b.Height, line = (vertical ? b.X : b.Y) + c.OffsetMm;
                // With a 0.001 mm tolerance, a line on or outside an edge is refused.
                if (c.OffsetMm <= .001 || c.OffsetMm >= extent - .001) error = "The line must fall strictly inside the selected piece.";
                else if (products.Where(p => p.Form == c.FormNumber).Any(p => vertical
                    ? line > p.Bounds.X + .001 && line < p.Bounds.X + p.Bounds.Width - .001 && Math.Min(b.Y+b.Height,p.Bounds.Y+p.Bounds.Height) > Math.Max(b.Y,p.Bounds.Y)+.001
                    : line > p.Bounds.Y + .001 && line < p.Bounds.Y + p.Bounds.Height - .001 && Math.Min(b.X+b.Width,p.Bounds.X+p.Bounds.Width) > Math.Max(b.X,p.Bounds.X)+.001))
                    error = "This cut crosses a finished page or joined folded product. Keep booklet spreads and leaflet panels joined; no split was accepted.";
                else
                {
                    // The split piece is replaced by two new IDs built from the cut's position,
                    // e.g. the third cut creates "cut3a" and "cut3b", which later cuts can name.
                    list.Remove(request);
                    list.Add(new("cut" + (idx + 1) + "a", vertical ? new FoldRectangle(b.X,b.Y,c.OffsetMm,b.Height) : new FoldRectangle(b.X,b.Y,b.Width,c.OffsetMm)));
                    list.Add(new("cut" + (idx + 1) + "b", vertical ? new FoldRectangle(line,b.Y,b.Width-c.OffsetMm,b.Height) : new FoldRectangle(b.X,line,b.Width,b.Height-c.OffsetMm)));
                }
            }
            // Each rejected cut adds its own HOLD, and the result records the form's pieces as
            // they stand after this cut.
            if (error is not null) findings.Add(new("HOLD","cut-" + (idx + 1),error));
            results.Add(new(idx + 1, c, error is null, error ?? "The line preserves the mapped products on this form. It does not establish a safe physical cutting sequence.", list.ToArray()));
        }
        return results.ToArray();
    }

    private static void Add(int form, int unit, int order, bool final, double x1, double y1, double x2, double y2, ref FoldContext state)
    {
        // Cover forms use the cover stock, and every other form uses the guide's body stock.
        var stock = state.coverForms.Contains(form) ? state.s.OuterCoverStock! : state.g.Stock;
        bool vertical = Math.Abs(x1 - x2) < .001;
        // A vertical fold is parallel when the grain runs along the height, and a horizontal fold
        // is parallel when it runs along the width; unknown grain always gives "Unknown".
        var relation = stock.Grain == GrainDirection.Unknown ? "Unknown" :
            (vertical ? stock.Grain == GrainDirection.AlongHeight : stock.Grain == GrainDirection.AlongWidth) ? "Parallel" : "Across";
        state.result.Add(new(form, unit, order, final, vertical ? "Vertical" : "Horizontal", stock.Grain, relation, stock.Name, x1, y1, x2, y2));
    }

    private static void Validate(FinishingWorkflowSettings s)
    {
        // A null settings object makes bad true before any member access, so the Hold below throws
        // before the insert and cut loops read s.
        bool bad = s is null || s.Version != 1 || !RequiredText(s.EquipmentNote, 500) || !Enum.IsDefined(s.GrainRule) || !Enum.IsDefined(s.Creasing) ||
            s.SheetsPerLift is < 1 or > 10_000 || new[] { s.MaxFoldWidthMm, s.MaxFoldHeightMm }.Any(v => !double.IsFinite(v) || v < 0 || v > 2_500) ||
            new[] { s.MaxStitchThicknessMm, s.MaxCutStackHeightMm }.Any(v => !double.IsFinite(v) || v < 0 || v > 1_000) ||
            s.Inserts is null || s.Inserts.Length > 16 || s.Cuts is null || s.Cuts.Length > 64;
        if (bad) Hold("finishing-workflow-settings","Use workflow version 1, a bounded equipment note, valid finite limits (zero = unspecified), 1–10,000 sheets/lift, at most 16 inserts and 64 cuts.");
        foreach (var i in s.Inserts)
            if (i is null || !RequiredText(i.Name, 120) || i.AfterSourcePage is < 1 or > 20_000 || i.CopiesPerBook is < 1 or > 100 ||
                new[] { i.WidthMm, i.HeightMm }.Any(v => !double.IsFinite(v) || v < 1 || v > 2_500) ||
                !double.IsFinite(i.CaliperMm) || i.CaliperMm <= 0 || i.CaliperMm > 10)
                Hold("finishing-insert","Each loose insert needs a name, actual source page, 1–100 copies/book, finite dimensions 1–2,500 mm and caliper greater than zero up to 10 mm.");
        foreach (var c in s.Cuts)
            if (c is null || c.FormNumber is < 1 or > 2000 || !RequiredText(c.Piece, 16) || !Enum.IsDefined(c.Axis) || !double.IsFinite(c.OffsetMm) || c.OffsetMm <= 0 || c.OffsetMm > 2_500)
                Hold("finishing-cut","Each cut needs a real form, existing piece ID, vertical/horizontal axis and finite offset greater than zero up to 2,500 mm.");
    }

    /// <summary>
    /// Requires a non-blank string within the length limit and free of control characters; null
    /// fails.
    /// </summary>
    internal static bool RequiredText(string? v, int max) => !string.IsNullOrWhiteSpace(v) && v.Length <= max && !v.Any(char.IsControl);
}
