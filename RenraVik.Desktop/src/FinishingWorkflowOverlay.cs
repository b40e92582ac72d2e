/*
 * Draws the current finishing step's guide lines over a rendered renravik preview. Fold steps
 * show every fold on the given form. Cut steps show one line across the piece the cut splits,
 * which is taken from the pieces left by the form's previous cut, or from the whole sheet before
 * any cut. Sheet coordinates are scaled to pixels and the result is returned as a frozen bitmap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenraVik.Core;

namespace RenraVik.App;

internal static class FinishingWorkflowOverlay
{
    internal static BitmapSource Draw(BitmapSource original, FinishingGuide guide, FinishingStep step, int form)
    {
        if (guide.Workflow is null || guide.Plan.Settings.Calibration.Enabled) return original;
        var lines = new List<(double X1, double Y1, double X2, double Y2, bool Warn)>();
        if (step.Id.StartsWith("workflow-fold-", StringComparison.Ordinal))
            lines.AddRange(guide.Workflow.Folds.Where(f => f.FormNumber == form).Select(f => (f.X1, f.Y1, f.X2, f.Y2, false)));
        // "workflow-cut-" is 13 characters, so the rest of the id is the cut number:
        // "workflow-cut-4" gives 4. A suffix that is not a number adds no cut line.
        if (step.Id.StartsWith("workflow-cut-", StringComparison.Ordinal) && int.TryParse(step.Id[13..], out var number))
        {
            var cut = guide.Workflow.Cuts.SingleOrDefault(c => c.Number == number && c.Request.FormNumber == form);
            if (cut is not null)
            {
                // The pieces come from the last cut in list order whose number is lower on this
                // form.
                var pieces = guide.Workflow.Cuts.Where(c => c.Number < number && c.Request.FormNumber == form).LastOrDefault()?.Pieces
                    ?? [new FinishingCutPiece("sheet", new FoldRectangle(0, 0, guide.Plan.Settings.SheetWidth, guide.Plan.Settings.SheetHeight))];
                var target = pieces.SingleOrDefault(p => p.Id == cut.Request.Piece)?.Bounds;
                if (target is not null)
                    lines.Add(cut.Request.Axis == FinishingCutAxis.Vertical
                        ? (target.X + cut.Request.OffsetMm, target.Y, target.X + cut.Request.OffsetMm, target.Y + target.Height, !cut.Accepted)
                        : (target.X, target.Y + cut.Request.OffsetMm, target.X + target.Width, target.Y + cut.Request.OffsetMm, !cut.Accepted));
            }
        }
        // Nothing applies, so the input is returned as it is, with no new bitmap.
        if (lines.Count == 0) return original;
        // Pixels per sheet unit: 1000 px over a sheet width of 500 gives 2.
        var x = original.PixelWidth / guide.Plan.Settings.SheetWidth;
        var y = original.PixelHeight / guide.Plan.Settings.SheetHeight;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(original, new Rect(0, 0, original.PixelWidth, original.PixelHeight));
            foreach (var line in lines)
            {
                var brush = line.Warn ? Brushes.Red : Brushes.DarkOrange;
                var pen = new Pen(brush, 3) { DashStyle = DashStyles.Dash };
                var start = new Point(line.X1 * x, line.Y1 * y);
                var end = new Point(line.X2 * x, line.Y2 * y);
                // The wider white stroke goes down first so the dashed line on top stays visible
                // over dark artwork.
                context.DrawLine(new Pen(Brushes.White, 5), start, end);
                context.DrawLine(pen, start, end);
            }
        }
        var output = new RenderTargetBitmap(original.PixelWidth, original.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        output.Render(visual);
        // Freezing makes the bitmap read-only, so other threads can use it.
        output.Freeze();
        return output;
    }
}
