/*
 * The layout side of post-imposition sheet edits. Artwork steps (Viewport: every frame, Slots: the
 * chosen slots) become one matrix per slot, in sheet points, applied after Imposer.Transform and
 * turning around the frame centre; the frames, clips and marks stay where the imposer put them.
 * Whole-sheet steps are applied to the imposed PDF by the Pdf part (SheetEditingPdf).
 */
namespace RenraVik.Core;

public static class SheetEditing
{
    public static readonly Matrix Identity = new(1, 0, 0, 1, 0, 0);

    /// <summary>The transform that applies <paramref name="inner"/> first, then <paramref name="outer"/>.</summary>
    public static Matrix Compose(Matrix outer, Matrix inner) => new(
        inner.A * outer.A + inner.B * outer.C, inner.A * outer.B + inner.B * outer.D,
        inner.C * outer.A + inner.D * outer.C, inner.C * outer.B + inner.D * outer.D,
        inner.E * outer.A + inner.F * outer.C + outer.E, inner.E * outer.B + inner.F * outer.D + outer.F);

    /// <summary>Whole-sheet geometry steps move artwork and marks away from the placement coordinates.</summary>
    public static bool ChangesWholeSheetGeometry(LayoutSettings s) =>
        s.SheetEdits?.Any(e => e.Target == SheetEditTarget.WholeSheet && e.Operation is not ("text" or "mask")) == true;

    public static void ValidateFields(SheetEdit edit)
    {
        if (edit is null || !Enum.IsDefined(edit.Target) || !Enum.IsDefined(edit.Sides) || string.IsNullOrWhiteSpace(edit.Operation) || edit.Operation.Length > 40
            || edit.Range is null || edit.Slots is null || edit.Text is null || edit.Text.Length > 10000 || (edit.Sides == SheetEditSides.Range && string.IsNullOrWhiteSpace(edit.Range))
            || !new[] { edit.A, edit.B, edit.C, edit.D }.All(double.IsFinite))
            throw new LayoutException("Each sheet edit needs a target, sides, an operation and finite values.");
        // Artwork steps only move content inside fixed frames.
        if (edit.Target != SheetEditTarget.WholeSheet && edit.Operation is not ("shift" or "rotate" or "scale"))
            throw new LayoutException("Artwork and placed-item steps can move, rotate or scale only. Use Whole sheet for other operations.");
        if (edit.Operation == "scale" && edit.A is < 0.1 or > 1000) throw new LayoutException("Scale must be 0.1–1,000%.");
        if (edit.Operation == "rotate" && Math.Abs(edit.A) > 360) throw new LayoutException("Rotation must be within ±360°.");
        if (edit.Operation == "shift" && (Math.Abs(edit.A) > 2000 || Math.Abs(edit.B) > 2000)) throw new LayoutException("Shifts must be within ±2,000 mm.");
    }

    /// <summary>Zero-based output sides the edit applies to: front sides are even, back sides odd.</summary>
    public static int[] SelectedSides(LayoutPlan plan, SheetEdit edit)
    {
        // Only paired plans alternate front and back forms; an unpaired form is a front.
        var count = plan.Sheets.Count; var paired = ProductionMath.Paired(plan.Settings);
        return edit.Sides switch
        {
            SheetEditSides.All => Enumerable.Range(0, count).ToArray(),
            SheetEditSides.Front => Enumerable.Range(0, count).Where(i => !paired || i % 2 == 0).ToArray(),
            SheetEditSides.Back => Enumerable.Range(0, count).Where(i => paired && i % 2 == 1).ToArray(),
            _ => PageRange.Parse(edit.Range, count).Distinct().Order().ToArray(),
        };
    }

    static int[] SelectedSlots(LayoutPlan plan, SheetEdit edit)
    {
        var count = plan.Sheets.SelectMany(s => s.Placements).Select(p => p.Slot + 1).DefaultIfEmpty(0).Max();
        return edit.Target == SheetEditTarget.Slots ? PageRange.Parse(edit.Slots, count) : Enumerable.Range(0, count).ToArray();
    }

    public static void Validate(LayoutPlan plan)
    {
        var edits = plan.Settings.SheetEdits ?? [];
        if (edits.Length > 200) throw new LayoutException("Use at most 200 sheet edits.");
        foreach (var edit in edits)
        {
            ValidateFields(edit);
            // Ranges naming a side or slot this layout lacks are refused by PageRange.
            SelectedSides(plan, edit);
            if (edit.Target != SheetEditTarget.WholeSheet) SelectedSlots(plan, edit);
        }
    }

    /// <summary>
    /// Slot → artwork transform for one side, composing the artwork steps in order. Shifts are mm
    /// (positive right/down), rotation is clockwise degrees and scale a percentage, both about
    /// the frame centre.
    /// </summary>
    public static Dictionary<int, Matrix> ArtworkTransforms(LayoutPlan plan, SheetSide side)
    {
        var result = new Dictionary<int, Matrix>();
        var s = plan.Settings;
        foreach (var edit in s.SheetEdits ?? [])
        {
            if (edit.Target == SheetEditTarget.WholeSheet || !SelectedSides(plan, edit).Contains(side.Index)) continue;
            var slots = SelectedSlots(plan, edit);
            foreach (var p in side.Placements.Where(p => slots.Contains(p.Slot)))
            {
                double cx = Units.Pt(p.X + p.Width / 2), cy = Units.Pt(s.SheetHeight - p.Y - p.Height / 2);
                double angle = edit.A * Math.PI / 180, cos = Math.Cos(angle), sin = Math.Sin(angle), k = edit.A / 100;
                var step = edit.Operation switch
                {
                    "shift" => new Matrix(1, 0, 0, 1, Units.Pt(edit.A), -Units.Pt(edit.B)),
                    "scale" => new Matrix(k, 0, 0, k, cx * (1 - k), cy * (1 - k)),
                    _ => new Matrix(cos, -sin, sin, cos, cx - cx * cos - cy * sin, cy + cx * sin - cy * cos),
                };
                result[p.Slot] = Compose(step, result.GetValueOrDefault(p.Slot, Identity));
            }
        }
        return result;
    }
}
