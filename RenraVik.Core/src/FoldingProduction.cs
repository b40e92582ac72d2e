/*
 * Applies pre-production guardrails to folded jobs. Check returns warnings for folded layouts and
 * Instructions builds operator text. Both first ask SheetEditing.ChangesWholeSheetGeometry and,
 * when whole-sheet edits apply, hold automatic directions with the same message instead of using
 * placement geometry. Otherwise Check tests each folding unit's trim against the machine limits
 * and its fold lines against the stock grain. Instructions formats the fold template's steps, the
 * first unit's fold lines and the stock details. The records carry per-form colour classification
 * keyed to a plan fingerprint and an optional artwork hash, and per-form click figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace RenraVik.Core;

/// <summary>Pre-press folding-operation guardrails that are not encoded in the DXF geometry.</summary>
public static class FoldingProduction
{
    public static IReadOnlyList<ProductionFinding> Check(LayoutPlan plan, StockProfile stock, EquipmentProfile machine)
    {
        // Non-folded plans, or plans without folding data, return no findings, and this runs
        // before the edit hold, so such plans never receive the hold warning.
        if (plan.Settings.Mode != LayoutMode.Folded || plan.Folding is null) return [];
        // Folding directions are valid only because PlanLayout is the sole placement generator.  Any later
        // whole-sheet artwork, mark, repeat or alignment transformation requires its transformed geometry to be checked.
        if (SheetEditing.ChangesWholeSheetGeometry(plan.Settings)) {
            return
            [
                new ProductionFinding(
                    "Warning",
                    "Automatic finishing, cutting and feed directions are held: whole-sheet edits changed the relationship between artwork, marks and the original placement geometry. Review the final renravik PDF and qualify the transformed trim, fold and feed positions with the operator; the original layout coordinates are not final machine settings.",
                    "Qualify fold geometry and grain against the final transformed output.")
            ];
        }

        // The findings are gathered independently, so the size warning, the grain warning and one
        // of the fold warnings can all be returned together.
        var f = new List<ProductionFinding>();
        var units = plan.Folding.Units;
        // A 0.1 tolerance absorbs rounding: with MaxFoldWidth 297, a trim of 297.05 passes and
        // 297.2 warns. A single warning covers every oversize unit.
        if (units.Any(u => u.Trim.Width > machine.MaxFoldWidth + .1 || u.Trim.Height > machine.MaxFoldHeight + .1))
            f.Add(new("Warning", "The unfolded leaflet exceeds the configured folding width or height.", "Check the cut leaflet dimensions and folding-machine feed direction. Confirm a permitted orientation or select suitable equipment before production."));

        if (stock.Grain == GrainDirection.Unknown)
            f.Add(new("Warning", "Stock grain is unknown for this folding job.", "Record the grain direction in this sheet orientation. Check cracking and closing on a sample made from the actual stock."));
        else {
            // Set when any fold line, across all units, has X1 and X2 within 0.001, meaning the
            // line runs parallel to the Y axis.
            bool alongX = units.SelectMany(u => u.Lines).Any(l => Math.Abs(l.X1 - l.X2) < .001);
            // Set when any fold line has Y1 and Y2 within 0.001, meaning the line runs parallel to
            // the X axis.
            bool alongY = units.SelectMany(u => u.Lines).Any(l => Math.Abs(l.Y1 - l.Y2) < .001);
            // Lines of both kinds make the grain comparison moot. Otherwise, lines with equal X on
            // AlongWidth stock, or lines with equal Y on AlongHeight stock, warn. With no fold
            // lines at all, nothing is added.
            if (alongX && alongY) f.Add(new("Warning", "Crossfolds run in both grain directions; all folds cannot follow the grain.", "Confirm which fold is critical for the finished item. Plan scoring/creasing and test the complete fold sequence on this stock."));
            else if ((alongX && stock.Grain == GrainDirection.AlongWidth) || (alongY && stock.Grain == GrainDirection.AlongHeight))
                f.Add(new("Warning", "The selected folds run across the recorded grain.", "Compare another sheet/leaflet orientation or stock grain. Use a physical folding test to decide whether scoring or creasing is required."));
        }
        return f;
    }

    public static string Instructions(LayoutPlan plan, StockProfile stock)
    {
        // Unlike Check, there is no folded-mode test here, so the hold text is returned for any
        // mode once whole-sheet edits apply.
        if (SheetEditing.ChangesWholeSheetGeometry(plan.Settings)) {
            return "Automatic finishing, cutting and feed directions are held: whole-sheet edits changed the relationship between artwork, marks and the original placement geometry. Review the final renravik PDF and qualify the transformed trim, fold and feed positions with the operator; the original layout coordinates are not final machine settings.";
        }
        var s = plan.Settings;
        // When no fold settings were entered, a fixed HalfFold configuration is used, so a
        // template and its steps always exist.
        var tpl = Folding.Template(s.Fold ?? new FoldSettings(FoldScheme.HalfFold, FoldInput.Panels, 297, 210, 0, true));
        // Only the first unit is described. A missing Folding or an empty unit list yields the
        // no-geometry text.
        var unit = plan.Folding?.Units.FirstOrDefault();
        // Lines are listed in fold Order, not list order, with coordinates rounded to two
        // decimals.
        var lines = unit is null ? "No fold geometry available." : string.Join("; ", unit.Lines.OrderBy(l => l.Order).Select(l => $"fold {l.Order}: ({l.X1:0.##}, {l.Y1:0.##}) to ({l.X2:0.##}, {l.Y2:0.##}) mm"));
        string header = $"{tpl.Definition.Name}\nFlat leaflet: {tpl.Width:0.###} × {tpl.Height:0.###} mm. Keep every panel joined; trim only the outside of each complete leaflet. Dashed ticks identify folds, not cuts.\n{tpl.Convention}\n\n";
        // Template steps are numbered from 1.
        string steps = string.Join("\n", tpl.Instructions.Select((step, i) => $"{i + 1}. {step}"));
        // A null unit leaves the form number blank, and the tuck prints as 0 when no fold settings
        // exist.
        return header + steps +
            $"\n\nFirst mapped leaflet on form {unit?.FormNumber}: {lines}. These are pre-calibration sheet coordinates, not machine back-gauge or fold-plate settings. Other rotated/reversed copies have their own mapped geometry." +
            $"\nStock: {stock.Name}; {stock.Gsm:0.##} gsm; entered caliper {stock.Caliper:0.###} mm; grain {stock.Grain}. Tuck allowance {s.Fold?.Tuck ?? 0:0.###} mm was entered by the operator; it is not inferred from caliper." +
            "\nPrint at 100%, verify both faces and follow the pattern with a numbered stock dummy. Confirm scoring, fold-plate settings, feed orientation and closing quality on the actual finishing equipment before the run.";
    }
}

/// <summary>Explicit colour classification for each run-level form.  It remains valid after unrelated renravik edits only while the finished pages are unchanged.</summary>
public sealed record FormColourMap(string PlanFingerprint, int[] ColourFormNumbers)
{
    /// <summary>
    /// The hash is left out of the JSON when null, so maps without artwork identity serialise with
    /// only the fingerprint and form numbers.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ArtworkSha256 { get; init; }
}

/// <summary>
/// Links a form to the finished pages it carries and its impressions per run.
/// </summary>
public sealed record FormDescription(int FormNumber, string Label, int[] SourcePageNumbers, int ImpressionsPerRun);

public sealed record FormColourPlan(string PlanFingerprint, FormDescription[] Forms)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ArtworkSha256 { get; init; }
}

/// <summary>Display-only click projection for one finished form.</summary>
public sealed record FormClickCost(int FormNumber, string Label, int[] SourcePageNumbers, bool IsColour,
    int ImpressionsPerRun, int GoodImpressions, int WasteImpressions, int TotalImpressions,
    decimal ClickRate, decimal Clicks);
