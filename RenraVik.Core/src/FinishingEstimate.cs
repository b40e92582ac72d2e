/*
 * Converts operator-entered finishing rates into cutting, folding, creasing and binding minutes
 * for one layout, and decides whether those minutes may replace the times already in the run
 * costs. ValidateProfile range-checks the profile and throws on bad input. Create then builds a
 * cost estimate and form descriptor, derives run, sheet, set, fold, score-line and cutter-lift
 * counts, and turns each operation into a row through the local Add. Every problem or warning goes
 * into one findings list, and any "Error" finding blocks applying. Matches re-runs Create on
 * current inputs and compares the serialized results, so a stored estimate stays usable only while
 * nothing has changed.
 */
using System.Buffers.Binary;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace RenraVik.Core;

/// <summary>Explicitly entered speeds and allowances. It never estimates machine performance.</summary>
public static class FinishingEstimate
{
    /// <summary>
    /// Returned unchanged in every estimate so that the meaning of each rate unit travels with the
    /// numbers.
    /// </summary>
    public const string Scope =
        "Operator-entered effective speeds, setup minutes and handling allowances; no live machine data. Folding rate means complete fold sequences per individual leaflet or booklet leaf, not individual fold-line strokes. Creasing rate means individual scored lines. Cutting uses operator-planned strokes per lift, never a generated safe cutter program. Binding rate means complete sets, including any required gathering within that supplied rate. Physical samples and equipment qualification remain necessary.";

    public static void ValidateProfile(FinishingRateProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (string.IsNullOrWhiteSpace(profile.Name) || profile.Name.Length > 120 || profile.Name.Any(char.IsControl))
            throw new LayoutException("Name the finishing-rate profile using 1–120 printable characters.");
        // Pairing each rate with its label lets one loop check all four operations and name the
        // failing one in the message.
        foreach (var (label, rate) in new (string Label, FinishingOperationRate Rate)[] {
            ("Cutting", profile.Cutting), ("Folding", profile.Folding), ("Creasing", profile.Creasing), ("Binding", profile.Binding)})
        {
            // The finiteness test has to come before the range tests: NaN compares false against
            // every bound, so without it a NaN speed would pass them.
            bool malformed = rate is null || rate.Machine is null || rate.Machine.Length > 160 ||
                rate.Machine.Any(char.IsControl) ||
                new[] { rate.UnitsPerHour, rate.SetupMinutes, rate.AllowancePercent }.Any(v => !double.IsFinite(v)) ||
                rate.UnitsPerHour < 0 || rate.UnitsPerHour > 10_000_000 ||
                rate.SetupMinutes < 0 || rate.SetupMinutes > 1_000_000 ||
                rate.AllowancePercent < 0 || rate.AllowancePercent > 1000;
            if (malformed)
                throw new LayoutException($"{label}: enter a machine label up to 160 characters, a finite effective speed up to 10,000,000 units/hour, setup up to 1,000,000 minutes and handling allowance 0–1,000%.");
        }
        // A CutsPerLift of zero is accepted here, and Create reports it later as a finding.
        // SheetsPerLift of at least 1 keeps the lift size used in Create's ceiling division at one
        // or more.
        if (profile.SheetsPerLift is < 1 or > 100_000 ||
            profile.CutsPerLift is < 0 or > 1000 ||
            !double.IsFinite(profile.OtherMinutesToRetain) ||
            profile.OtherMinutesToRetain is < 0 or > 1_000_000)
            throw new LayoutException("Enter 1–100,000 sheets per cutter lift, 0–1,000 planned strokes per lift and retained other time 0–1,000,000 minutes.");
    }

    /// <summary>
    /// Throws only on null arguments, an invalid profile, a missing artwork hash or arithmetic
    /// overflow. Every other problem becomes a finding and leaves CanApply false.
    /// </summary>
    public static FinishingTimeEstimate Create(
        LayoutPlan plan, StockProfile stock, EquipmentProfile equipment, RunCosts costs, FinishingRateProfile profile,
        string artworkSha256)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(equipment);
        ArgumentNullException.ThrowIfNull(costs);
        ValidateProfile(profile);
        var cost = ProductionMath.Estimate(plan, stock, costs, artworkSha256);
        var descriptor = ProductionMath.DescribeForms(plan, artworkSha256);
        if (descriptor.ArtworkSha256 is null)
            throw new LayoutException("Finishing estimates require the actual working PDF SHA-256.");
        var rehearsal = FinishingRehearsal.Create(plan, stock, descriptor.ArtworkSha256, "Finishing rehearsal");
        // Only non-passing checks are kept. Problem and Warning below append to this same list,
        // and any "Error" entry in it prevents applying.
        var findings = ProductionMath.Check(plan, stock, equipment).Where(f => f.Level != "Pass").ToList();
        var settings = plan.Settings;
        bool combined = Imposer.Combined(settings.WorkStyle);
        // Works as a multiplier of 2 for combined work styles and 1 otherwise. For example, a
        // combined booklet 2 across by 2 down yields 2 × 2 × 2 = 8 complete sets per run.
        int findingsPerRun = combined ? 2 : 1;
        // Manual layouts have no derivable yield, so null means "use the entered UnitsPerRun". The
        // checked products throw OverflowException, which Matches treats as a mismatch.
        int? yield = settings.Mode switch
        {
            LayoutMode.Booklet => checked(settings.BookletAcross * settings.BookletDown * findingsPerRun),
            LayoutMode.Repeat or LayoutMode.Folded => checked(settings.Rows * settings.Columns * findingsPerRun),
            LayoutMode.Manual => null,
            _ => findingsPerRun
        };
        // A mismatch is an error, not a correction, so costs.UnitsPerRun is never overwritten.
        if (yield is { } expectedYield && expectedYield != costs.UnitsPerRun)
            Problem($"Entered yield is {costs.UnitsPerRun}; this layout produces {yield} complete sets per run of all forms.",
                "Correct Finished items per complete run in Cost & waste, then reopen the estimate. Different source products together count as one complete set; no yield was silently changed.");
        else if (yield is null)
            Warning("Manual placement does not establish complete product yield or folding boundaries.",
                "The physical-sheet and binding counts use your explicitly entered complete-set yield. Verify a complete set; automatic folding/creasing is unavailable for this layout.");

        int physicalSheetsPerRun = ProductionMath.PhysicalSheets(plan);
        // Waste sheets are rounded up to whole runs. For example, 150 waste sheets with 4 physical
        // sheets per run gives ceil(37.5) = 38 extra runs.
        int wasteFinishingRuns = profile.FinishWaste
            ? (int)Math.Ceiling(cost.WasteSheets / (double)physicalSheetsPerRun) : 0;
        int finishingRuns = checked(cost.Runs + wasteFinishingRuns);
        long sheetsToFinish = checked((long)finishingRuns * physicalSheetsPerRun);
        // For example, 500 runs plus 38 waste runs gives 538 finishing runs, which is 2,152 sheets
        // at 4 per run.
        long setsToFinish = checked((long)finishingRuns * costs.UnitsPerRun);

        long? foldsPerLayout = null, creasesPerLayout = null;
        // For booklets each leaf copy is one fold cycle and one score line, so both counts are the
        // summed copies per sheet.
        if (settings.Mode == LayoutMode.Booklet && rehearsal.BookletLeaves.Length != 0)
        {
            foldsPerLayout = rehearsal.BookletLeaves.Sum(l => (long)l.CopiesPerSheet);
            creasesPerLayout = foldsPerLayout;
        }
        else if (settings.Mode == LayoutMode.Folded && plan.Folding is { } folding)
        {
            // Without combined work, only units on odd-numbered forms are counted.
            var units = combined ? folding.Units.ToArray()
                : folding.Units.Where(u => (u.FormNumber & 1) == 1).ToArray();
            var template = Folding.Template(settings.Fold);
            // Counts are accepted only when the mapped units exactly match sheets × yield and
            // every unit has the template's line count. For example, 2 sheets with a 3 × 2 grid
            // needs 12 units. yield is non-null here because the Folded branch always sets it. If
            // the check fails, the counts stay null and Folding or Creasing becomes a problem
            // below.
            if (units.Length == checked(physicalSheetsPerRun * yield!.Value) && units.All(u => u.Lines.Count == template.Lines.Count) &&
                folding.Units.All(u => u.FormNumber >= 1 && u.FormNumber <= plan.Sheets.Count))
            {
                foldsPerLayout = units.Length;
                creasesPerLayout = units.Sum(u => (long)u.Lines.Count);
            }
        }
        // Per-layout counts scale by finishing runs. For example, 12 units × 538 runs gives 6,456
        // fold cycles.
        long? foldCycles = foldsPerLayout is null ? null : foldsPerLayout.Value * finishingRuns;
        long? scoreLines = creasesPerLayout is null ? null : creasesPerLayout.Value * finishingRuns;

        int cutsPerLift = 0;
        long cutLifts = 0;
        if (profile.Cutting.Enabled)
        {
            // Gives the whole sheets that fit under the cutter height. For example, 100 / 0.1
            // caliper allows 1,000 sheets.
            double maxStack = Math.Floor(equipment.MaxCutStackHeight / stock.Caliper);
            if (maxStack < 1)
                Problem("The entered cutter height cannot accommodate one sheet at this caliper.",
                    "Correct measured caliper/cutter capacity or choose suitable equipment.");
            else
            {
                // Despite its name, cutsPerLift holds sheets per lift: the entered value, capped
                // at 100,000 and at the height limit.
                cutsPerLift = (int)Math.Min(profile.SheetsPerLift, Math.Min(100_000, maxStack));
                // Each physical-sheet position forms its own pile of finishingRuns sheets, and
                // piles are never merged. For example, 4 piles × ceil(538 / 250) = 4 × 3 = 12
                // lifts.
                cutLifts = checked(physicalSheetsPerRun * (((long)finishingRuns + cutsPerLift - 1) / cutsPerLift));
                if (cutsPerLift < profile.SheetsPerLift)
                    Warning($"Cutter lift reduced from {profile.SheetsPerLift} to {cutsPerLift} sheets by the entered height/caliper limit.",
                        "Confirm the safe clamp and stock conditions. Height arithmetic is not a machine safety qualification.");
            }
            // Checked whether or not the height limit failed, so both problems can be reported
            // together.
            if (profile.CutsPerLift < 1)
                Problem("Cutting is selected but no planned strokes per lift were supplied.", "Enter the operator's complete cut sequence count per lift, including separation and trim. Page edges are not a safe cutting sequence.");
        }
        if (profile.Folding.Enabled && foldCycles is null)
            Problem("A supported complete leaflet/leaf fold count could not be derived from this layout.",
                "Use a recognised folded-product or nested-booklet layout, or leave Folding off and retain manually entered folding time.");
        if (profile.Creasing.Enabled && scoreLines is null)
            Problem("A supported score-line count could not be derived from this layout.",
                "Use a recognised folded-product or nested-booklet layout, or retain a manual other-finishing allowance.");
        if (profile.FinishWaste)
            Warning($"Waste finishing uses {wasteFinishingRuns} extra complete runs ({(long)wasteFinishingRuns * physicalSheetsPerRun} physical sheets) for {cost.WasteSheets} print waste/make-ready sheets.",
                "This deliberately assumes all those extra runs receive finishing, including binding. It may overestimate spoilage finishing; turn this off if press waste is discarded. Extra rounding does not change the paper purchase count.");
        if (setsToFinish > costs.Quantity)
            Warning($"Finishing includes {setsToFinish} complete sets versus {costs.Quantity} ordered.",
                "Full-run yield rounding and any selected waste runs are finished. Remove excess work manually only after planning how the run is split.");
        if (profile.Binding.Enabled)
            Warning("Binding speed is an entered rate for each complete set of all source originals.",
                "Confirm the binding method, gathering, covers, glue/cooling and machine capacity. Include gathering in the effective rate or retained other allowance; no method or capability was inferred.");

        // Add appends rows in cut, fold, crease, bind order. Minutes reads them by id, so it must
        // run only after all four Add calls.
        var operations = new List<FinishingOperationEstimate>();
        void Add(string id, string label, FinishingOperationRate rate, string unit, long? count, string assumptions)
        {
            // A disabled operation counts as resolved so it never blocks applying. An enabled one
            // needs a count, a positive rate and a machine label.
            bool resolved = !rate.Enabled || (count is not null && rate.UnitsPerHour > 0 && !string.IsNullOrWhiteSpace(rate.Machine));
            if (rate.Enabled && rate.UnitsPerHour <= 0)
                Problem($"{label}: enter a measured or specified effective processing rate greater than zero.",
                    "Use the rate for this stock, pattern and work method. RenraVik supplies no nominal machine speed.");
            if (rate.Enabled && string.IsNullOrWhiteSpace(rate.Machine))
                Problem($"{label}: identify the machine or manual work method.", "Enter the equipment name or a clear manual-operation label with the rate assumptions.");
            // For example, 6,456 cycles at 3,000 per hour gives 129.12 run minutes. A 10%
            // allowance adds 12.912, and 30 minutes of setup makes 172.032 in total.
            double run = resolved && rate.Enabled ? count!.Value / rate.UnitsPerHour * 60 : 0;
            double allowance = run * rate.AllowancePercent / 100.0;
            double total = rate.Enabled && resolved ? rate.SetupMinutes + run + allowance : 0;
            // An oversized or non-finite total zeroes the row and marks it unresolved. That alone
            // makes CanApply false, so the time can never reach the costs.
            if (!double.IsFinite(total) || total > 1_000_000)
            {
                resolved = false;
                run = 0;
                allowance = 0;
                total = 0;
                Problem($"{label} calculated time exceeds 1,000,000 minutes.",
                    "Check quantity/rate units or divide the job. No oversized time will be applied; the unresolved row carries no usable time.");
            }
            // Builds the human-readable working shown with the row, using the same numbers that
            // went into the totals.
            string calc = !rate.Enabled ? "Not selected; existing category time is retained unless another selected operation replaces that category." :
                !resolved ? "Unresolved: supply the missing count/rate/method." :
                $"{count} {unit} ÷ {N(rate.UnitsPerHour)} per hour × 60 = {N(run)} run minutes; + {N(rate.AllowancePercent)}% handling ({N(allowance)} min) + {N(rate.SetupMinutes)} total job setup = {N(total)} min.";
            operations.Add(new FinishingOperationEstimate(id, label, rate.Enabled, resolved, unit, count,
                rate.UnitsPerHour, rate.SetupMinutes, run, allowance, total, calc, assumptions));
        }

        // Strokes are lifts × entered strokes per lift, for example 12 × 8 = 96. With no usable
        // lift size the count is null, so the row stays unresolved.
        Add("cut", "Cutting", profile.Cutting, "cutter strokes", cutsPerLift <= 0 ? null : checked(cutLifts * profile.CutsPerLift),
            $"{physicalSheetsPerRun} separate physical-sheet piles × ceiling({finishingRuns} sheets per pile ÷ {cutsPerLift} sheets per lift) = {cutLifts} lifts; each lift uses the entered {profile.CutsPerLift} strokes. Different piles are not merged. The operator must include all needed sub-pile cutting/repositioning in this uniform stroke count/rate.");
        Add("fold", "Folding", profile.Folding, "complete fold cycles", foldCycles,
            $"{foldsPerLayout?.ToString() ?? "unknown"} complete leaf/leaflet units per layout run × {finishingRuns} finishing runs. The effective speed must cover the whole selected fold pattern, including any refeeding. Individual fold lines are not assumed to be separate machine feeds.");
        Add("crease", "Creasing", profile.Creasing, "individual scored lines", scoreLines,
            $"{creasesPerLayout?.ToString() ?? "unknown"} mapped fold-boundary lines per run × {finishingRuns} finishing runs. Scoring follows one face only; reverse-side lines are not double-counted. Multiple simultaneous tooling positions require an effective line rate.");
        // Binding always has a count, so only a missing rate or machine label can leave it
        // unresolved.
        Add("bind", "Binding / gathering", profile.Binding, "complete sets", setsToFinish,
            $"{finishingRuns} finishing runs × {costs.UnitsPerRun} entered complete sets/run. The set contains all input originals/products, not one binding operation per leaflet or signature unless your effective set rate accounts for that work.");
        bool any = operations.Any(o => o.Enabled);
        if (!any)
            Problem("No finishing operation is selected.", "Select an operation to estimate, or close this window to retain all manually entered times.");

        // A disabled operation keeps the entered category time. An enabled but unresolved one
        // yields 0, but canApply is then false, so that 0 is never applied.
        double cut = profile.Cutting.Enabled ? Minutes("cut") : costs.CutMinutes;
        double fold = profile.Folding.Enabled ? Minutes("fold") : costs.FoldMinutes;
        // Creasing and binding both land in OtherMinutes. When either is enabled, the whole
        // category is replaced by the retained other time plus both rows, and a disabled row
        // contributes 0.
        double other = profile.Creasing.Enabled || profile.Binding.Enabled
            ? profile.OtherMinutesToRetain + Minutes("crease") + Minutes("bind")
            : costs.OtherMinutes;
        if (other > 1_000_000)
            Problem("Combined other-finishing time exceeds 1,000,000 minutes.",
                "Correct allowances or split the job before applying.");
        // Applying needs at least one enabled operation, no error findings and every row resolved.
        bool canApply = any && findings.All(f => f.Level != "Error") &&
            operations.All(o => o.Resolved);
        // Only the three finishing-time fields change in the copy. Quantity, yield and the other
        // costs stay as entered.
        var applied = canApply ? costs with { CutMinutes = cut, FoldMinutes = fold, OtherMinutes = other } : costs;
        // Hashes every input with a schema tag, so a change to any input, or to the record layout,
        // produces a different fingerprint.
        string fingerprint = Fingerprint(new
        {
            Schema = "RenraVik.FinishingEstimate/1", Plan = descriptor.PlanFingerprint, Artwork = descriptor.ArtworkSha256,
            Stock = stock, Equipment = equipment, Costs = costs, Profile = profile
        });
        return new FinishingTimeEstimate(fingerprint, descriptor.ArtworkSha256, descriptor.PlanFingerprint,
            profile, costs, applied,
            new FinishingEstimateCounts(cost.Runs, physicalSheetsPerRun, cost.GoodSheets, cost.WasteSheets,
                wasteFinishingRuns, finishingRuns, sheetsToFinish, setsToFinish, foldCycles, scoreLines,
                yield, cutsPerLift, cutLifts),
            operations.ToArray(), findings.ToArray(), canApply, Scope);

        // Single throws if the id is absent, so the ids here must match those passed to Add.
        double Minutes(string id) => operations.Single(o => o.Id == id).TotalMinutes;
        void Problem(string problem, string remedy) => findings.Add(new ProductionFinding("Error", problem, remedy));
        void Warning(string problem, string remedy) => findings.Add(new ProductionFinding("Warning", problem, remedy));
    }

    /// <summary>
    /// Returns true only if the stored estimate is still applicable, a fresh estimate from the
    /// current inputs is also applicable, and both serialize identically.
    /// </summary>
    public static bool Matches(
        FinishingTimeEstimate estimate, LayoutPlan plan, StockProfile stock, EquipmentProfile equipment,
        RunCosts costs, FinishingRateProfile profile, string artworkSha256)
    {
        if (estimate is null) return false;
        try
        {
            // Recomputing instead of comparing stored fingerprints also catches changes to
            // findings, rows and applied costs, because the whole estimate record is hashed.
            var expected = Create(plan, stock, equipment, costs, profile, artworkSha256);
            return estimate.CanApply && expected.CanApply &&
                Fingerprint(estimate) == Fingerprint(expected);
        }
        catch (Exception ex) when (ex is LayoutException or ArgumentException or OverflowException)
        {
            // Only the exceptions Create is expected to throw become false. Any other exception
            // propagates.
            return false;
        }
    }

    /// <summary>
    /// Formats with at most three decimals in invariant culture, so 129.12 stays "129.12" and
    /// 12.9125 becomes "12.913" on any locale.
    /// </summary>
    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    /// <summary>
    /// Produces lowercase hex of the SHA-256 of the value's UTF-8 JSON, so equal serializations
    /// give equal fingerprints.
    /// </summary>
    private static string Fingerprint(object value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value))).ToLowerInvariant();
}
