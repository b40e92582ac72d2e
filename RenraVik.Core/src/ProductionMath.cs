/*
 * Turns an imposed LayoutPlan into a priced CostEstimate, feasibility findings and finishing
 * instructions. Estimate counts runs, sheets and clicks from the plan's forms. When RunCosts
 * carries a per-form colour map, Estimate first rebuilds a fingerprinted FormColourPlan through
 * DescribeForms and rejects the map unless its fingerprint, artwork hash and form numbers still
 * match. CompareStocks re-fits the same pages onto each candidate stock, runs Check on the result
 * and prices only candidates with no error findings. Paired, PhysicalSheets and Impressions are
 * shared by all of these so sheet and click counts agree. Check and FinishingPlan both hold
 * geometry-based output when whole-sheet edits changed the layout.
 */
using System.Globalization;

namespace RenraVik.Core;

/// <summary>Costing/time estimates and explicit production feasibility checks.</summary>
public static class ProductionMath
{
    /// <summary>
    /// Attached verbatim to every FormCostBreakdown so the per-form click figures carry the rule
    /// that produced them; see the waste-click step in BuildFormBreakdown.
    /// </summary>
    public const string FormWastePolicy =
        "Paper is charged for actual good, make-ready and waste sheets. Clicks conservatively charge every form for a whole extra run whenever any partial run of waste remains; waste clicks can exceed the impressions needed for those waste sheets. This does not distribute waste to individual forms or add whole-run rounding sheets to the paper charge.";
    /// <summary>
    /// Used for breakdowns whose colour map has no artwork hash, so the classification vouches only
    /// for geometry and positions.
    /// </summary>
    public const string FormClassification =
        "Operator-assigned colour/mono for output PDF forms, including imposed marks; no artwork colour detection or printer billing measurement. A colour work-and-turn/tumble form is charged as colour on both passes. The plan fingerprint verifies geometry and source-page positions, not changed artwork bytes with identical geometry; review assignments when artwork changes.";
    /// <summary>
    /// Chosen instead of FormClassification when the colour map carries ArtworkSha256, which
    /// ValidateFormColours has already matched against the caller-supplied hash of the working PDF.
    /// </summary>
    public const string BoundFormClassification =
        "Operator-assigned colour/mono for output PDF forms, including imposed marks; no artwork colour detection or printer billing measurement. A colour work-and-turn/tumble form is charged as colour on both passes. The plan fingerprint verifies geometry and source-page positions; ArtworkSha256 additionally binds the exact reviewed working PDF bytes. Any artwork-byte change requires fresh colour/mono review, including same-size replacement artwork. The caller must obtain the actual hash from its captured working PDF, not from the map.";

    /// <summary>Describes output forms for a complete per-form colour assignment.</summary>
    public static FormColourPlan DescribeForms(LayoutPlan plan, string? artworkSha256 = null)
    {
        // Rejects null or incomplete plans before anything is serialized, so the fingerprint is
        // never taken over a partial plan.
        ValidateCostPlan(plan);
        // A null hash leaves the plan unbound; a supplied one is normalized to upper case so it
        // compares with the map's hash however the caller cased it.
        string? artworkSha = NormalizeArtworkSha(artworkSha256, "working artwork");
        try
        {
            // The fingerprint covers a version tag, the settings with IncludeLayoutInfo forced
            // off, and every sheet's index and placements. Changing layout, order, placement or
            // calibration therefore invalidates a saved map, while toggling IncludeLayoutInfo does
            // not. Artwork bytes are not part of it.
            string signatureText = System.Text.Json.JsonSerializer.Serialize(new
            {
                Version = "RenraVik.FormColours.v1",
                Settings = plan.Settings with { IncludeLayoutInfo = false },
                Forms = plan.Sheets.Select(s => new { s.Index, s.Placements }).ToArray()
            });
            byte[] hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(signatureText));
            // Produces 64 lower-case hex characters, the only form ValidateFormColours accepts for
            // a saved fingerprint.
            string fingerprint = Convert.ToHexString(hash).ToLowerInvariant();
            // Every form gets the same impressions per run: 2 when Imposer.Combined holds for the
            // work style, matching Impressions, otherwise 1.
            int impressions = Imposer.Combined(plan.Settings.WorkStyle) ? 2 : 1;
            // Form numbers are 1-based in sheet order, matching the numbers a colour map uses;
            // source pages become distinct 1-based numbers, and placements without a source index
            // are skipped.
            var forms = plan.Sheets.Select((s, i) => new FormDescription(i + 1, s.Label,
                s.Placements.Where(p => p.SourceIndex is not null).Select(p => p.SourceIndex!.Value + 1).Distinct().ToArray(), impressions)).ToArray();
            // The normalized hash travels with the plan so ValidateFormColours can compare it with
            // the map's bound hash.
            return new FormColourPlan(fingerprint, forms) { ArtworkSha256 = artworkSha };
        }
        catch (ArgumentException ex) { throw new LayoutException("The output plan contains non-finite or unsupported values. Rebuild a valid layout before assigning form colours. " + ex.Message); }
    }

    /// <summary>
    /// Throws LayoutException for a null plan, missing settings or sheets, fewer than 1 or more
    /// than 20,000 forms, or any null sheet, placement list or placement. The null-conditional
    /// makes a null plan fail here rather than with a NullReferenceException.
    /// </summary>
    private static void ValidateCostPlan(LayoutPlan plan)
    {
        if (plan?.Settings is null || plan.Sheets is null || plan.Sheets.Count is < 1 or > 20000 ||
            plan.Sheets.Any(s => s is null || s.Placements is null || s.Placements.Any(p => p is null)))
            throw new LayoutException("Costing needs a valid output plan with 1–20,000 forms and complete placement information. Rebuild the layout first.");
    }

    /// <summary>
    /// Checks a saved map against the freshly described plan and returns the set of colour form
    /// numbers. Artwork binding is checked first, then the fingerprint, then the numbers, so a
    /// stale map is reported as stale rather than as having bad numbers.
    /// </summary>
    private static HashSet<int> ValidateFormColours(FormColourPlan plan, FormColourMap assignment)
    {
        string? expectedArtwork = NormalizeArtworkSha(assignment.ArtworkSha256, "saved colour-map artwork");
        // A bound map with no caller hash is refused, so the map's own hash can never serve as
        // evidence for itself.
        if (expectedArtwork is not null && plan.ArtworkSha256 is null)
            throw new LayoutException("This colour map is bound to reviewed artwork. Supply the SHA-256 of the actual captured working PDF before estimating; do not use the map's own hash as evidence. Review the forms again if the artwork changed.");
        if (expectedArtwork is not null && expectedArtwork != plan.ArtworkSha256)
            throw new LayoutException("Per-form colour assignments are stale: the working PDF bytes changed, even if page sizes and positions look the same. Review the current output forms and assign colour/mono again. No estimate was made with the old artwork assignments.");
        // Only 64 lower-case hex characters pass, the exact form DescribeForms produces;
        // upper-case letters fail here even though NormalizeArtworkSha accepts them.
        if (assignment.PlanFingerprint is not { Length: 64 } fingerprint || fingerprint.Any(c => !(c is >= '0' and <= '9' or >= 'a' and <= 'f')))
            throw new LayoutException("The per-form colour map is missing a valid plan fingerprint. Review the current output forms and save fresh colour/mono assignments.");
        // Uses an ordinal comparison: any change that alters the serialized plan yields a
        // different SHA-256 and is rejected here.
        if (!string.Equals(assignment.PlanFingerprint, plan.PlanFingerprint, StringComparison.Ordinal))
            throw new LayoutException("Per-form colour assignments are stale: the output layout, form order, placement, marks or calibration changed. Review the current output forms and assign colour/mono again. No estimate was made with the old assignments.");
        // Null is refused, while an empty array is a valid all-mono assignment. A list longer than
        // the form count must contain a duplicate or out-of-range number, so it fails early.
        if (assignment.ColourFormNumbers is null || assignment.ColourFormNumbers.Length > plan.Forms.Length)
            throw new LayoutException("Supply a colour-form list, with at most one entry per output form. An empty list explicitly assigns every form as mono; null is not a reviewed assignment.");
        var result = new HashSet<int>();
        // HashSet.Add returns false on a repeat, so a number listed twice is caught in the same
        // pass as range errors; with 3 forms, [1, 3, 3] fails on the second 3.
        foreach (int number in assignment.ColourFormNumbers)
            if (number < 1 || number > plan.Forms.Length || !result.Add(number))
                throw new LayoutException($"Colour form numbers must be unique whole numbers from 1 to {plan.Forms.Length}, matching output PDF page order. Correct the duplicate or out-of-range assignment and review the forms again.");
        return result;
    }

    /// <summary>
    /// Splits the run-level click charge by form. Each form's good clicks are its impressions per
    /// run times good runs, and its waste clicks are the same times the extra charged runs; the
    /// rate follows the form's colour flag.
    /// </summary>
    private static FormCostBreakdown BuildFormBreakdown(FormColourPlan plan, HashSet<int> colours, int goodRuns, int chargedRuns, RunCosts costs)
    {
        var forms = plan.Forms.Select(form =>
        {
            bool colour = colours.Contains(form.FormNumber);
            // Example: 63 good runs of a form with 2 impressions per run give 126 good clicks.
            int goodClicks = checked(goodRuns * form.ImpressionsPerRun);
            // Conservative click rule: a partial non-good tail is charged for the whole overrun. Whole paper waste is deliberately
            // not distributed across forms or separately included in PaperStock.LinearMeters/Money.
            int wasteClicks = checked((chargedRuns - goodRuns) * form.ImpressionsPerRun);
            int totalClicks = checked(goodClicks + wasteClicks);
            decimal rate = colour ? costs.ColourClick : costs.MonoClick;
            return new FormClickCost(form.FormNumber, form.Label, form.SourcePageNumbers, colour, form.ImpressionsPerRun,
                goodClicks, wasteClicks, totalClicks, rate, totalClicks * rate);
        }).ToArray();
        // Bound maps carry the reviewed artwork hash by identity, so name the stronger classification.
        bool bound = costs.FormColours?.ArtworkSha256 is not null;
        // The breakdown records plan.ArtworkSha256 only for bound maps; for an unbound map it
        // stays null even if the caller passed a hash to Estimate.
        return new FormCostBreakdown(plan.PlanFingerprint, chargedRuns, chargedRuns - goodRuns, forms, FormWastePolicy, bound ? BoundFormClassification : FormClassification)
        { ArtworkSha256 = bound ? plan.ArtworkSha256 : null };
    }

    /// <summary>
    /// Null means no binding and passes through. Anything else must be 64 hex characters in either
    /// case and is returned in upper case, so later equality checks ignore the caller's casing.
    /// </summary>
    private static string? NormalizeArtworkSha(string? value, string description)
    {
        if (value is null) return null;
        if (value is not { Length: 64 } || value.Any(c => !(c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F')))
            throw new LayoutException($"The {description} SHA-256 is malformed. Supply exactly 64 hexadecimal characters from the captured PDF, then review colour/mono assignments again; an empty hash is not a legacy map.");
        return value.ToUpperInvariant();
    }

    /// <summary>
    /// Prices each candidate stock as an independent re-fit of the same pages. A failing candidate
    /// is captured as a row with only a message, so one bad stock never stops the comparison.
    /// </summary>
    public static StockComparison[] CompareStocks(IReadOnlyList<SourcePage> pages, LayoutSettings current, StockProfile[] stocks, EquipmentProfile machine, RunCosts costs)
    {
        // Manual mode is refused up front, before any plan is built.
        if (current.Mode == LayoutMode.Manual)
            throw new LayoutException("Automatic cost comparison needs a grid or booklet arrangement, not manual placements.");
        // The current plan is built only to count its impressions for the all-colour check below.
        LayoutPlan currentPlan = Imposer.Create(pages, current);
        // A per-form map is tied to one fingerprint that no re-fitted candidate would reproduce,
        // so it is rejected rather than reused.
        if (costs.FormColours is not null)
            throw new LayoutException("Per-form colour assignments belong to the reviewed output plan. Stock alternatives change the form geometry, order or yield and require fresh assignments. Review each candidate's output forms and assign colour/mono again, or deliberately choose an all-mono/all-colour whole-run assumption before comparing stocks. No assignments were copied.");
        // Only 0 colour sides (all mono) or every impression of the current plan (all colour) is
        // accepted; for a 4-impression plan, 1, 2 or 3 fails.
        if (costs.ColourSidesPerRun != 0 && costs.ColourSidesPerRun != Impressions(currentPlan))
            throw new LayoutException("Automatic stock comparison currently needs an all-mono or all-colour job. Mixed jobs need separate per-form colour assignments for each candidate.");
        var outcomes = new List<StockComparison>();
        // At most 100 candidates are evaluated; any later entries are ignored.
        foreach (StockProfile candidate in stocks.Take(100))
        {
            try
            {
                // A zero or negative price would sort a candidate as cheapest, so it becomes a
                // failure row instead.
                if (candidate.PricePerSheet <= 0) throw new LayoutException("Enter an actual paper price before comparing this stock.");
                // AutoFit may return the sheet rotated relative to the candidate's width and
                // height, which the orientation check below detects. Scaling is fixed at actual
                // size so every candidate is priced on 100% artwork.
                LayoutSettings settings = Imposer.AutoFit(pages, current with
                {
                    SheetWidth = candidate.Width,
                    SheetHeight = candidate.Height,
                    // Finishing limits are calculated against actual sheet geometry. Retain physical stock grain, but a
                    // rotated fit cannot reuse grain coordinates supplied from the original feed orientation.
                    Calibration = new PrinterCalibration("No correction", "", "", "", null, null, null, false),
                    Scaling = Scaling.ActualSize
                });
                LayoutPlan plan = Imposer.Create(pages, settings);
                // Orientation counts as swapped only for non-square stock whose fitted width
                // equals the candidate height and vice versa, within 0.01; a square sheet never
                // swaps grain.
                bool swappedOrientation = Math.Abs(candidate.Width - candidate.Height) > 0.01 &&
                    Math.Abs(settings.SheetWidth - candidate.Height) < 0.01 && Math.Abs(settings.SheetHeight - candidate.Width) < 0.01;
                // Check and Estimate receive the stock in its fitted orientation, so the
                // stock-size check matches. Grain swaps axis with it, and any value other than the
                // two axes becomes Unknown.
                var candidateStock = candidate with
                {
                    Width = settings.SheetWidth,
                    Height = settings.SheetHeight,
                    Grain = swappedOrientation
                        ? candidate.Grain switch
                        {
                            GrainDirection.AlongWidth => GrainDirection.AlongHeight,
                            GrainDirection.AlongHeight => GrainDirection.AlongWidth,
                            _ => GrainDirection.Unknown
                        }
                        : candidate.Grain
                };
                // Any Error finding discards the candidate, with all error texts joined into its
                // message; warnings are kept in the note instead.
                var findings = Check(plan, candidateStock, machine);
                ProductionFinding[] errors = findings.Where(f => f.Level == "Error").ToArray();
                if (errors.Length > 0) throw new LayoutException(string.Join(" ", errors.Select(f => f.Problem)));
                // Units per run follow the layout: booklet across × down, repeat or folded rows ×
                // columns, doubled when Imposer.Combined holds, otherwise 1. Example: a 2 × 3
                // repeat grid with a combined work style gives 12 units per run.
                int outputUnits = settings.Mode == LayoutMode.Booklet
                    ? settings.BookletAcross * settings.BookletDown * (Imposer.Combined(settings.WorkStyle) ? 2 : 1) : settings.Mode is LayoutMode.Repeat or LayoutMode.Folded ? settings.Rows * settings.Columns * (Imposer.Combined(settings.WorkStyle) ? 2 : 1) : 1;
                // Do not invent punched sides per run: keep an all-mono job mono, or charge every impression of an all-colour job as colour.
                var estimateCost = costs with { UnitsPerRun = outputUnits, ColourSidesPerRun = costs.ColourSidesPerRun == 0 ? 0 : Impressions(plan) };
                var estimate = Estimate(plan, candidateStock, estimateCost);
                string warnings = string.Join(" ", findings.Where(f => f.Level == "Warning").Select(f => f.Problem));
                outcomes.Add(new StockComparison(candidate.Name, settings, estimate, outputUnits, "100% artwork. Quantity means complete sets of all input originals. Setup/finishing times and plate count use your entered values; adjust them for this alternative. Calibration is off until the correct machine/stock profile is selected. " + warnings, candidateStock, estimateCost));
            }
            catch (LayoutException ex) { outcomes.Add(new StockComparison(candidate.Name, null, null, 0, ex.Message, null, null)); }
        }
        // Priced candidates come first, cheapest total first. Failures follow in their input
        // order, because OrderBy is stable and their secondary key is always -1.
        return outcomes.OrderBy(r => r.Estimate is null).ThenBy(r => r.Estimate?.Total ?? -1).ToArray();
    }

    /// <summary>
    /// True when forms are counted two per physical sheet; a combined work style never pairs,
    /// because Impressions already counts both passes within one form.
    /// </summary>
    public static bool Paired(LayoutSettings s) => !Imposer.Combined(s.WorkStyle) && (s.WorkStyle is not PressWorkStyle.Duplex || s.Mode is LayoutMode.Booklet or LayoutMode.Folded || s.Duplex != DuplexMode.None && s.Mode is LayoutMode.NUp or LayoutMode.CutStack);
    /// <summary>
    /// Paired plans round up: 5 forms occupy (5 + 1) / 2 = 3 sheets.
    /// </summary>
    public static int PhysicalSheets(LayoutPlan p) => Paired(p.Settings) ? (p.Sheets.Count + 1) / 2 : p.Sheets.Count;
    /// <summary>
    /// Combined work styles count two impressions per form; checked arithmetic turns overflow into
    /// an OverflowException.
    /// </summary>
    public static int Impressions(LayoutPlan p) => Imposer.Combined(p.Settings.WorkStyle) ? checked(p.Sheets.Count * 2) : p.Sheets.Count;
    /// <summary>
    /// Maps a physical-sheet range back to form indices. When paired, sheet i yields forms 2i and
    /// 2i + 1, and the second is dropped when it passes the last form, so with 5 forms sheet 2
    /// yields only form 4.
    /// </summary>
    public static int[] RecoveryForms(LayoutPlan plan, string physicalSheets) => PageRange.Parse(physicalSheets, PhysicalSheets(plan), false).SelectMany(i => Paired(plan.Settings) ? new[] { i * 2, i * 2 + 1 }.Where(n => n < plan.Sheets.Count) : new[] { i }).ToArray();

    /// <summary>
    /// Prices a job in whole runs of the plan. With a colour map, colour sides per run come from
    /// the reviewed forms and replace cost.ColourSidesPerRun; without one, the caller's figure is
    /// used as given.
    /// </summary>
    public static CostEstimate Estimate(LayoutPlan plan, StockProfile stock, RunCosts cost, string? artworkSha256 = null)
    {
        ValidateCostPlan(plan);
        ArgumentNullException.ThrowIfNull(stock); ArgumentNullException.ThrowIfNull(cost);
        string? artworkSha = NormalizeArtworkSha(artworkSha256, "working artwork");
        // The form plan is rebuilt from the plan being priced and the supplied hash, so a saved
        // map is always checked against the current layout.
        FormColourPlan? formColours = cost.FormColours is null ? null : DescribeForms(plan, artworkSha);
        HashSet<int>? colourForms = formColours is null ? null : ValidateFormColours(formColours, cost.FormColours!);
        int colourSidesPerRun = formColours is null ? cost.ColourSidesPerRun : formColours.Forms.Where(f => colourForms!.Contains(f.FormNumber)).Sum(f => f.ImpressionsPerRun);
        // All inputs are range-checked together, so one LayoutException covers any bad value;
        // colour sides cannot exceed the plan's impressions per run.
        if (cost.Quantity is < 1 or > 10000000 || cost.UnitsPerRun is < 1 or > 10000 || cost.MakeReadySheets is < 0 or > 1_000_000 ||
            !double.IsFinite(cost.WastePercent) || cost.WastePercent is < 0 or > 100 || colourSidesPerRun is < 0 || colourSidesPerRun > Impressions(plan) || cost.PlateCount is < 0 or > 100000 ||
            new[] { stock.PricePerSheet, cost.MonoClick, cost.ColourClick, cost.PlateCost, cost.LabourPerHour }.Any(x => x < 0 || x > 1000000) ||
            new[] { cost.SetupMinutes, cost.CutMinutes, cost.FoldMinutes, cost.OtherMinutes }.Any(x => !double.IsFinite(x) || x < 0 || x > 1000000))
            throw new LayoutException("Enter positive quantities, valid per-run colour impressions, waste 0–100%, and non-negative costs and time.");
        // Runs are rounded up: 250 items at 4 per run need (250 + 3) / 4 = 63 runs.
        int goodRuns = checked(cost.Quantity + cost.UnitsPerRun - 1) / cost.UnitsPerRun;
        int goodSheets = checked(goodRuns * PhysicalSheets(plan));
        // The waste percentage is rounded up once for the whole job, then make-ready is added: 126
        // good sheets at 5% give ceil(6.3) = 7, plus 10 make-ready = 17.
        int wasteSheets = checked((int)Math.Ceiling(goodSheets * cost.WastePercent / 100) + cost.MakeReadySheets);
        int chargedSheets = checked(goodSheets + wasteSheets);
        // Waste sheets become whole extra runs for clicks only: 17 waste sheets at 2 sheets per
        // run add ceil(8.5) = 9, so 72 runs are charged while paper stays at 143 sheets.
        int chargedRuns = checked(goodRuns + (int)Math.Ceiling(wasteSheets / (double)PhysicalSheets(plan)));
        // Each charged run splits into colour and mono impressions: 72 runs of a 4-impression plan
        // with 1 colour side give 72 colour and 216 mono clicks.
        int colour = checked(chargedRuns * colourSidesPerRun);
        int mono = checked(chargedRuns * (Impressions(plan) - colourSidesPerRun));
        decimal paper = chargedSheets * stock.PricePerSheet; decimal clicks = colour * cost.ColourClick + mono * cost.MonoClick;
        // Minutes are summed and divided by 60 before the hourly rate applies, so 60 minutes in
        // total cost exactly one hour's labour.
        decimal plates = cost.PlateCount * cost.PlateCost; decimal labour = (decimal)((cost.SetupMinutes + cost.CutMinutes + cost.FoldMinutes + cost.OtherMinutes) / 60) * cost.LabourPerHour;
        decimal total = paper + clicks + plates + labour;
        var formBreakdown = formColours is null ? null : BuildFormBreakdown(formColours, colourForms!, goodRuns, chargedRuns, cost);
        // The per-unit cost divides by the ordered quantity, not by the rounded-up run capacity.
        return new CostEstimate(goodRuns, goodSheets, wasteSheets, chargedSheets, colour, mono, paper, clicks, plates, labour, total, total / cost.Quantity, cost.Currency)
        {
            FormBreakdown = formBreakdown
        };
    }
    /// <summary>
    /// Reports production problems as findings instead of throwing; only invalid stock or machine
    /// numbers throw. Findings accumulate independently, so one call reports every failed limit.
    /// </summary>
    public static IReadOnlyList<ProductionFinding> Check(LayoutPlan p, StockProfile stock, EquipmentProfile machine)
    {
        var result = new List<ProductionFinding>(); var s = p.Settings;
        if (new[] { stock.Width, stock.Height, stock.Gsm, stock.Caliper, machine.MinWidth, machine.MinHeight, machine.MaxWidth, machine.MaxHeight, machine.MaxGsm, machine.MinGsm, machine.MaxStitchThickness, machine.MaxCutStackHeight, machine.MaxFoldWidth, machine.MaxFoldHeight, machine.Left, machine.Right, machine.Top, machine.Bottom }.Any(v => !double.IsFinite(v) || v < 0) || stock.Width <= 0 || stock.Height <= 0 || stock.Caliper <= 0 ||
            machine.MaxWidth < machine.MinWidth || machine.MaxHeight < machine.MinHeight)
            throw new LayoutException("Stock and equipment dimensions must be finite and valid. Enter measured caliper greater than zero.");
        void Add(string level, string problem, string remedy) => result.Add(new ProductionFinding(level, problem, remedy));
        // A 0.1 mm tolerance absorbs rounding between the stock record and the layout's sheet
        // size.
        if (Math.Abs(stock.Width - s.SheetWidth) > .1 || Math.Abs(stock.Height - s.SheetHeight) > .1)
            Add("Error", "Purchased stock dimensions do not match this layout orientation.", "Match the stock width/height to the loaded sheet, or rotate the layout and check the feed edge again.");
        if (s.SheetWidth < machine.MinWidth || s.SheetWidth > machine.MaxWidth || s.SheetHeight < machine.MinHeight || s.SheetHeight > machine.MaxHeight)
            Add("Error", "The sheet is outside the configured machine size range.", "Select a compatible machine, a permitted sheet size, or a different feed orientation.");
        if (stock.Gsm < machine.MinGsm || stock.Gsm > machine.MaxGsm)
            Add("Error", $"{stock.Gsm:0.#} gsm is outside {machine.MinGsm:0.#}–{machine.MaxGsm:0.#} gsm for this machine.", "Use supported stock or change machine; duplex limits may be narrower than simplex.");
        if (stock.Machines is { Length: > 0 } && !stock.Machines.Contains(machine.Name, StringComparer.OrdinalIgnoreCase))
            Add("Error", "This stock is not listed for the selected machine.", "Choose an approved stock/machine combination or update the stock record after a physical qualification.");
        // Only a warning, raised for any paired or combined layout, so the estimate can still
        // proceed on a manual second pass.
        if (!machine.Duplex && (Paired(s) || Imposer.Combined(s.WorkStyle)))
            Add("Warning", "Automatic duplex is unavailable on this machine profile.", "Plan a separately verified manual second pass or choose a duplex-capable device.");
        // When whole-sheet edits changed geometry, the loop below runs over an empty collection
        // and the fold-size check is skipped, so no geometric check vouches for coordinates that
        // no longer match the output.
        bool transformedGeometry = SheetEditing.ChangesWholeSheetGeometry(s);
        if (transformedGeometry)
            Add("Warning", "Automatic finishing, cutting and feed directions are held: whole-sheet edits changed the relationship between artwork, marks and the original placement geometry. Review the final renravik PDF and qualify the transformed trim, fold and feed positions with the operator; the original layout coordinates are not final machine settings.",
                "Printable-area and finishing geometry checks require review of the final transformed PDF; these checks have not certified it.");
        // Geometry-transformed plans cannot be certified from the original coordinates. Omit those misleading geometric checks until the actual transformed PDF is rendered/reviewed.
        foreach (var side in transformedGeometry ? [] : p.Sheets)
        {
            // Odd-indexed forms of a paired plan take the calibration's Side(true); all other
            // forms use Side(false).
            Matrix calibration = s.Calibration.Side(Paired(s) && side.Index % 2 == 1).Transform(s.SheetWidth, s.SheetHeight);
            // The four bleed-expanded corners of each sourced placement are tested, and one corner
            // outside the margins flags the whole form.
            bool outside = side.Placements.Where(x => x.SourceIndex is not null).Any(x =>
                new[] { (x.X - s.Bleed, x.Y - s.Bleed), (x.X + x.Width + s.Bleed, x.Y - s.Bleed), (x.X - s.Bleed, x.Y + x.Height + s.Bleed), (x.X + x.Width + s.Bleed, x.Y + x.Height + s.Bleed) }.Any(point =>
                {
                    // The y coordinate is measured from the bottom edge before Units.Pt and
                    // flipped back after Units.Mm, so the matrix works bottom-up while the margin
                    // comparison uses top-down layout coordinates.
                    var calibrated = calibration.Apply(Units.Pt(point.Item1), Units.Pt(s.SheetHeight - point.Item2));
                    double xm = Units.Mm(calibrated.Item1), ym = s.SheetHeight - Units.Mm(calibrated.Item2);
                    // A 0.001 mm slack keeps a corner that lies exactly on a margin from being
                    // reported.
                    return xm < machine.Left - .001 || xm > s.SheetWidth - machine.Right + .001 || ym < machine.Top - .001 || ym > s.SheetHeight - machine.Bottom + .001;
                }));
            if (outside) Add("Error", $"Form {side.Index + 1}: artwork or retained bleed crosses the machine's printable area after calibration.", "Increase margins, reduce the grid, change sheet size or correct the calibration. Check crop/control marks separately.");
        }
        if (s.Mode == LayoutMode.Booklet)
        {
            // Distinct source pages are rounded up to a multiple of four, halved into leaves and
            // multiplied by caliper: 10 pages become 12, which is 6 leaves, or 0.6 mm at 0.1 mm
            // caliper.
            double closedThickness = (p.Sheets.SelectMany(x => x.Placements).Where(x => x.SourceIndex is not null).Select(x => x.SourceIndex!.Value).Distinct().Count() + 3) / 4 * 4 / 2d * stock.Caliper;
            if (closedThickness > machine.MaxStitchThickness)
                Add("Error", $"Estimated closed booklet thickness {closedThickness:0.###} mm exceeds the {machine.MaxStitchThickness:0.###} mm stitch limit.", "Use thinner stock, fewer pages or another binding method. Smaller gathered signatures do not reduce the finished book's total thickness.");
            if (stock.Grain == GrainDirection.Unknown)
                Add("Warning", "Stock grain is unknown.", "Record the grain direction and verify that it follows the fold; make a folded sample.");
            // A spread is taken as twice the placement width and compared with the fold width,
            // with 0.1 mm slack; the height is compared directly.
            if (!transformedGeometry && p.Sheets.SelectMany(x => x.Placements).Any(x => x.Width * 2 > machine.MaxFoldWidth + .1 || x.Height > machine.MaxFoldHeight + .1))
                Add("Warning", "A booklet spread may exceed the configured folding size.", "Check the cut spread dimensions and folding machine feed before production.");
        }
        if (s.Mode == LayoutMode.Folded)
            result.AddRange(FoldingProduction.Check(p, stock, machine));
        // Pass is added only when nothing at all was recorded, so a single warning suppresses it.
        if (result.Count == 0) Add("Pass", "Configured size, stock and printable-area checks passed.", "These are checks against your supplied limits; verify a physical first sheet and finishing sample.");
        return result;
    }
    /// <summary>
    /// The two held cases return before any coordinates are listed, and folded layouts defer
    /// entirely to FoldingProduction.
    /// </summary>
    public static string FinishingPlan(LayoutPlan p, StockProfile stock)
    {
        if (BoxMarks.DifferentCutBoundary(p.Settings))
            return "Automatic cutting references are held: primary PDF box marks differ from placement rectangles. Use the selected box marks with a reviewed cutting plan, or the Gang Run Planner cutting guide.";
        if (SheetEditing.ChangesWholeSheetGeometry(p.Settings))
            return "Automatic finishing, cutting and feed directions are held: whole-sheet edits changed the relationship between artwork, marks and the original placement geometry. Review the final renravik PDF and qualify the transformed trim, fold and feed positions with the operator; the original layout coordinates are not final machine settings.";
        if (p.Settings.Mode == LayoutMode.Folded)
            return FoldingProduction.Instructions(p, stock);
        var s = p.Settings; var placements = p.Sheets.SelectMany(x => x.Placements).Where(x => x.SourceIndex is not null).ToArray();
        // Collects the left and right edges of every sourced placement, removes duplicates at 0.01
        // mm and sorts them; two 90 mm items at X = 10 and X = 100 give 10, 100, 190. Invariant
        // culture keeps the decimal point regardless of locale.
        string x = string.Join(", ", placements.SelectMany(x => new[] { x.X, x.X + x.Width }).DistinctBy(x => Math.Round(x, 2)).Order().Select(x => x.ToString("0.##", CultureInfo.InvariantCulture)));
        string y = string.Join(", ", placements.SelectMany(x => new[] { x.Y, x.Y + x.Height }).DistinctBy(x => Math.Round(x, 2)).Order().Select(x => x.ToString("0.##", CultureInfo.InvariantCulture)));
        // Step 4 has one wording for cut stacks, one for booklets, and a third shared by every
        // other mode.
        return $"1. Confirm the revision, sheet size and feed edge. Print a numbered first sheet at 100%.\n2. Inspect fronts and backs; approve registration before running the quantity.\n3. Trim boundary references from LEFT: {x} mm; from TOP: {y} mm. These are drawing coordinates, not a programmed guillotine sequence. Plan clamp-safe cuts with your operator.\n4. {(s.Mode == LayoutMode.CutStack ? "Keep piles in slot order; gather and check the first/last item of every set." : s.Mode == LayoutMode.Booklet ? "Separate repeated spreads, fold each leaf towards the spine, gather by signature and inspect a complete numbered dummy before binding." : "Separate positions and collate in source order; inspect both sides of the finished item.")}\n5. Verify finished dimensions and quantity, then pack to the delivery instructions.\nStock: {stock.Name}; {stock.Gsm:0.#} gsm; measured caliper {stock.Caliper:0.###} mm; grain {stock.Grain}.\nCreep estimate for nested leaves: (number of leaves - 1) × measured caliper; this is a starting estimate requiring a folded sample.";
    }
}
