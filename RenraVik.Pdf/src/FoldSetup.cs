/*
 * Prepares sample folded jobs and supplies fold-specific geometry to sheet drawing. Prepare builds
 * a panel sample job for a fold setting and imposes it one-up in NupByFold mode on a sheet equal
 * to the flat size plus 15 on every side. FoldOutput reads the imposed plan's folding units for
 * the form matching a sheet side: Clip grows a placement's owning panel by bleed on its flagged
 * edges, and FoldTicks draws short tick lines in the margins for each straight fold line.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Independent construction proof for folded output. Profiles use foldable-core stock dimensions so the new panel-geometry path
/// is exercised through Imposer, finishing and import without a phantom dimension allowance.</summary>
public static class FoldLayoutProof
{
    public static readonly FoldSettings[] Examples =
    [
        new(FoldScheme.CrossEight, FoldInput.BannerDimensions, 297, 210, 0, true),
        new(FoldScheme.Gatefold, FoldInput.BannerDimensions, 300, 210, 3, true),
        new(FoldScheme.AccordionFour, FoldInput.BannerDimensions, 296, 210, 0, true)
    ];

    public static (PdfJob Job, LayoutPlan Plan) Prepare(FoldSettings fold)
    {
        Folding.Template(fold);
        var job = PanelSamples.Create(fold, "DG101-fold-proof.pdf");
        var layout = new LayoutSettings
        {
            Mode = LayoutMode.NupByFold,
            Fold = fold,
            SheetWidth = fold.FlatWidth + 30,
            SheetHeight = fold.FlatHeight + 30,
            Rows = 1,
            Columns = 1,
            Left = 15,
            Right = 15,
            Top = 15,
            Bottom = 15,
            Scaling = Scaling.Fill,
            Box = BoxKind.Trim,
            CropMarks = true,
            RegistrationMarks = true,
            SheetLabel = true,
            Bleed = 0
        };
        return (job, Imposer.Create(job.Pages, layout));
    }
}

internal static class FoldOutput
{
    internal static FoldRectangle? Clip(LayoutPlan plan, SheetSide side, Placement placement)
    {
        // Folded output has exactly one settings-derived owner rectangle and bleed option per panel. Every operator must consume it.
        // Absent/duplicated ownership fails closed instead of recreating an approximate clip from slot geometry.
        var owner = plan.Folding?.Units.Where(u => u.FormNumber == side.Index + 1)
            .SelectMany(u => u.Panels).SingleOrDefault(p => p.PlacementSlot == placement.Slot);
        if (owner is null) return null;
        // Only flagged edges grow by Settings.Bleed; for example, bounds (15, 15, 100, 210) with
        // bleed 3 on the left and top become (12, 12, 103, 213).
        var left = owner.BleedLeft ? plan.Settings.Bleed : 0;
        var top = owner.BleedTop ? plan.Settings.Bleed : 0;
        var right = owner.BleedRight ? plan.Settings.Bleed : 0;
        var bottom = owner.BleedBottom ? plan.Settings.Bleed : 0;
        return new FoldRectangle(owner.Bounds.X - left, owner.Bounds.Y - top, owner.Bounds.Width + left + right, owner.Bounds.Height + top + bottom);
    }

    internal static void FoldTicks(LayoutPlan plan, SheetSide side, Action<double,double,double,double> line)
    {
        // Nothing is drawn unless the layout is NupByFold, fold marks are enabled and the plan has
        // folding units.
        if (plan.Settings.Mode != LayoutMode.NupByFold || plan.Settings.Fold?.Marks != true || plan.Folding is null) return;
        // Diagrams may show every internal line, but the sheet's production ticks are derived only from exposed outer edges.
        // Embedded instruction text and front previews must never draw a secondary cut/fold field.
        var st = plan.Settings;
        // A line counts as vertical or horizontal within a 0.001 tolerance; lines that are neither
        // get no ticks.
        foreach (var e in plan.Folding.Units.Where(u => u.FormNumber == side.Index + 1).SelectMany(u => u.Lines))
            if (Math.Abs(e.X1 - e.X2) < .001)
            {
                // A vertical fold gets a tick from 3 to 1 above the top margin and a matching one
                // below the bottom margin; with Top 15 the upper tick runs from 12 to 14.
                line(e.X1, st.Top - 3, e.X1, st.Top - 1);
                line(e.X1, st.SheetHeight - st.Bottom + 1, e.X1, st.SheetHeight - st.Bottom + 3);
            }
            else if (Math.Abs(e.Y1 - e.Y2) < .001)
            {
                // A horizontal fold gets ticks from 3 to 1 outside the left and right margins at
                // the fold's Y position.
                line(st.Left - 3, e.Y1, st.Left - 1, e.Y1);
                line(st.SheetWidth - st.Right + 1, e.Y1, st.SheetWidth - st.Right + 3, e.Y1);
            }
    }
}
