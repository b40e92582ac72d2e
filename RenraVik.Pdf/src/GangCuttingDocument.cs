/*
 * Builds the printable cutting guide for a gang sheet and stamps finishing ticks onto press pages.
 * Create draws a landscape 297 x 210 mm page with a scaled map: placements become shaded, labelled
 * boxes, and the separation cuts from GangCutting.Create become dashed, numbered lines. It then
 * imports the pages of a text report (job key plus GangCutting.Describe) and returns the saved PDF
 * bytes. DrawSeparationMarks appends a raw content stream of short dashed ticks to an existing
 * page, one pair per distinct cut or projected finishing mark, mirrored when drawing the back.
 */
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

public static class GangCuttingDocument
{
    public static byte[] Create(GangProposal plan)
    {
        var guide = GangCutting.Create(plan);
        DocumentTools.EnsureFont();
        using var document = new PdfDocument();
        var page = document.AddPage();
        page.Width = XUnit.FromMillimeter(297);
        page.Height = XUnit.FromMillimeter(210);
        using (var gfx = XGraphics.FromPdfPage(page))
        {
            var title = new XFont("RenraVik Sans", 17);
            var font = new XFont("RenraVik Sans", 9);
            var small = new XFont("RenraVik Sans", 7);
            gfx.DrawString("Cutting / finishing map", title, XBrushes.Black, 28, 32);
            // The range slice needs an Id of at least eight characters, otherwise it throws.
            gfx.DrawString($"Run {plan.Id[..8]} | {plan.Settings.Width:0.###} x {plan.Settings.Height:0.###} mm | front view | diagram is NOT actual size", font, XBrushes.Black, 28, 49);
            gfx.DrawString("Keep sheet orientation. Piece IDs and numbered cuts follow on the instruction pages.", font, XBrushes.Black, 28, 64);
            // Fits the guide into a 760 x 440 pt area and keeps the aspect ratio, e.g. 320 x 450
            // gives min(2.375, 0.978) = 0.978.
            var scale = Math.Min(760 / guide.Width, 440 / guide.Height);
            // Centres the map horizontally, while oy pins its top just below the header text.
            var ox = (page.Width.Point - guide.Width * scale) / 2;
            const double oy = 84;
            var line = new XPen(XColors.Black, 0.7);
            gfx.DrawRectangle(line, ox, oy, guide.Width * scale, guide.Height * scale);
            foreach (var placement in plan.Placements)
            {
                // Single throws if a placement has no matching order, or if Ids repeat.
                var order = plan.Orders.Single(o => o.Id == placement.OrderId);
                // Uses the same 1-based index as the J numbers in the job key below.
                var orderNumber = Array.IndexOf(plan.Orders, order) + 1;
                var x = ox + placement.X * scale;
                var y = oy + placement.Y * scale;
                var width = placement.Width * scale;
                var height = placement.Height * scale;
                gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(231, 243, 248)), x, y, width, height);
                gfx.DrawRectangle(line, x, y, width, height);
                var label = $"J{orderNumber} / pos {placement.Position + 1}";
                // The label is drawn only if it fits with 3 pt to spare and the box is taller than
                // 10 pt.
                if (gfx.MeasureString(label, small).Width < width - 3 && height > 10)
                    gfx.DrawString(label, small, XBrushes.Black, new XRect(x, y, width, height), XStringFormats.Center);
            }
            var cut = new XPen(XColors.DarkBlue, 0.7) { DashStyle = XDashStyle.Dash };
            // Final trim cuts are left out here because the solid placement outlines already show
            // them.
            foreach (var step in guide.Steps.Where(c => !c.FinalTrim))
            {
                // A vertical cut runs at x = Coordinate across the height of Bounds, and a
                // horizontal one runs at y = Coordinate across its width.
                double sx = ox + (step.Vertical ? step.Coordinate : step.Bounds.X) * scale;
                double sy = oy + (step.Vertical ? step.Bounds.Y : step.Coordinate) * scale;
                double ex = ox + (step.Vertical ? step.Coordinate : step.Bounds.X + step.Bounds.Width) * scale;
                double ey = oy + (step.Vertical ? step.Bounds.Y + step.Bounds.Height : step.Coordinate) * scale;
                gfx.DrawLine(cut, sx, sy, ex, ey);
                double midX = (sx + ex) / 2;
                double midY = (sy + ey) / 2;
                // The white patch keeps the dashed line from striking through the cut number.
                gfx.DrawRectangle(XBrushes.White, midX - 9, midY - 7, 18, 14);
                gfx.DrawString(step.Number.ToString(), small, XBrushes.DarkBlue, new XRect(midX - 9, midY - 7, 18, 14), XStringFormats.Center);
            }
            gfx.DrawString("Blue numbered lines = separation cuts. Solid outlines = final trim. J numbers identify jobs in the following key.", small, XBrushes.Black, 28, 560);
        }
        var notes = "JOB KEY\n" + string.Join("\n", plan.Orders.Select((o, i) => $"J{i + 1}: {o.Reference} | {o.Customer} | {o.Front.Width:0.###} x {o.Front.Height:0.###} mm | {o.Finish}. {o.Instructions}")) + "\n\n" + GangCutting.Describe(plan, guide);
        // Import mode is needed so that CopyPage can move these pages into the guide document.
        using var instructions = PdfReader.Open(new MemoryStream(GangOutput.ReportBytes(notes)), PdfDocumentOpenMode.Import);
        foreach (var pageToCopy in instructions.Pages)
            DocumentTools.CopyPage(document, pageToCopy);
        document.Info.Title = "Cutting and finishing guide · " + plan.Id;
        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    internal static void DrawSeparationMarks(PdfPage page, GangProposal plan, GangCutGuide guide, bool back)
    {
        // Returns only when separation marks are off and job marks are disabled or no order has
        // any finishing marks; a null JobMarks falls back to Marks.
        if (!plan.Settings.SeparationMarks && (!(plan.Settings.JobMarks ?? plan.Settings.Marks)
            || !plan.Orders.Any(o => o.FinishingMarks.Length > 0)))
            return;
        // Invariant culture keeps '.' as the decimal separator that PDF operators require.
        string N(double x) => x.ToString("0.########", CultureInfo.InvariantCulture);
        var s = plan.Settings;
        // q saves the graphics state for a 0.35 pt black dashed stroke, and the Q at the end
        // restores it.
        var text = new System.Text.StringBuilder("q 0 G 0.35 w [1.5 1.5] 0 d\n");
        // Registration colour is used only when the page's resources define /PSRegistration.
        if (s.Marks && page.Elements.GetDictionary("/Resources")?.Elements.GetDictionary("/ColorSpace")?.Elements.ContainsKey("/PSRegistration") == true)
            text.AppendLine("/PSRegistration CS 1 SCN");
        // Chooses which axis is mirrored on the back; short-edge duplex flips this choice compared
        // with other modes.
        bool acrossWidth = s.Duplex == DuplexMode.ShortEdgeBack ? s.Height > s.Width : s.Width >= s.Height;
        // Converts to points and flips y, since PDF measures from the bottom edge.
        void Line(double x1, double y1, double x2, double y2) => text.AppendLine(
            $"{N(Units.Pt(x1))} {N(Units.Pt(s.Height - y1))} m {N(Units.Pt(x2))} {N(Units.Pt(s.Height - y2))} l S");
        void Ticks(bool vertical, double coordinate, string pattern)
        {
            text.AppendLine(pattern + " 0 d");
            // On the back one axis is mirrored, e.g. a vertical tick at 100 on a 450-wide sheet
            // with acrossWidth set moves to 350.
            double c = back ? (vertical && acrossWidth ? s.Width - coordinate
                : !vertical && !acrossWidth ? s.Height - coordinate : coordinate) : coordinate;
            if (vertical)
            {
                // Each tick is 2 units long and stops 1 unit short of the margin, at both opposite
                // edges.
                Line(c, s.Margin - 3, c, s.Margin - 1);
                Line(c, s.Height - s.Margin + 1, c, s.Height - s.Margin + 3);
            }
            else
            {
                Line(s.Margin - 3, c, s.Margin - 1, c);
                Line(s.Width - s.Margin + 1, c, s.Width - s.Margin + 3, c);
            }
        };
        if (s.SeparationMarks)
            foreach (var (vertical, coordinate) in guide.Steps
                .Where(c => !c.FinalTrim).Select(c => (c.Vertical, c.Coordinate)).Distinct())
                Ticks(vertical, coordinate, "[1.5 1.5]");
        if (s.JobMarks ?? s.Marks)
            foreach (var placement in plan.Placements)
                foreach (var mark in plan.Orders.Single(o => o.Id == placement.OrderId).FinishingMarks)
                {
                    var (vertical, coordinate) = GangFinishingMarks.Project(mark, placement);
                    // The dash pattern tells the kinds apart: fold, perforation, or any other
                    // kind.
                    Ticks(vertical, coordinate, mark.Kind == GangFinishKind.Fold ? "[4 2]"
                        : mark.Kind == GangFinishKind.Perforation ? "[.5 1]" : "[3 1 .5 1]");
                }
        text.AppendLine("Q");
        // Adds a new content stream, so existing page content stays unchanged.
        page.Contents.AppendContent().CreateStream(System.Text.Encoding.ASCII.GetBytes(text.ToString()));
    }
}
