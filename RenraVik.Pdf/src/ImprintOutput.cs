/*
 * Stamps the imprint text onto each eligible placed page of one sheet side, inside the area that
 * is both the page's body box and its chosen layout box. Each placement is rebuilt at the origin
 * in the page's own orientation so that area can be measured in item coordinates. The text is then
 * wrapped to that width and checked against the reserved band. Drawing happens after rotating back
 * into the sheet position. Any fit failure throws a LayoutException naming the one-based page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RenraVik.Core;
using SharedPrinting;

namespace RenraVik.Pdf;

public static class ImprintOutput
{
    public static void Draw(PdfPage page, IReadOnlyList<SourcePage> pages, SheetSide side, LayoutSettings settings)
    {
        // Validation runs before the Enabled check, so invalid settings throw even when the
        // imprint is off.
        var ip = settings.Imprint ?? throw new LayoutException("Missing imprint settings."); ip.Validate("");
        if (!ip.Enabled) return;
        DocumentTools.EnsureFont();
        using var g = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
        var font = new XFont("RenraVik Sans", ip.FontSize);
        foreach (var placement in side.Placements.Where(p => p.SourceIndex is not null && ip.OnPage(p.SourceIndex.Value, pages.Count)))
        {
            var src = pages[placement.SourceIndex!.Value]; var size = src.Size(settings.Box);
            double printedWidth = size.Width * placement.Scale, printedHeight = size.Height * placement.Scale;
            // Kept in 0 to 359; placement 0 on a page rotated 90 gives (0 - 90 + 360) % 360 = 270.
            int relative = (placement.Rotation - src.Rotation + 360) % 360;
            // Remaps the content shift into the page's own frame; at 180 the horizontal shift is
            // negated.
            var printed = placement with
            {
                X = 0, Y = 0, Width = printedWidth, Height = printedHeight, Rotation = src.Rotation,
                ContentShiftX = relative == 90 ? placement.ContentShiftY : relative == 180 ? -placement.ContentShiftX : relative == 270 ? -placement.ContentShiftY : placement.ContentShiftX,
                ContentShiftY = 0
            };
            // Passing printedHeight as SheetHeight makes the projection treat the item as its own
            // sheet.
            var item = PageGeometry.Project(src.Box(BoxKind.Body).Intersect(src.Box(settings.Box)), Imposer.Transform(src, printed, settings with { SheetHeight = printedHeight }), printedHeight);
            // Clips the finished area to the printed item's bounds.
            double left = Math.Max(item.X, 0), bottom = Math.Max(item.Y, 0);
            double right = Math.Min(item.X + item.Width, printedWidth), top = Math.Min(item.Y + item.Height, printedHeight);
            double width = Units.Pt(right - left - 2 * ip.InsetMm), reserved = Units.Pt(ip.BandMm);
            // These fit checks stay in millimetre terms; band 10 and inset 2 need at least 14 of
            // finished height.
            if (width <= 0 || top - bottom < ip.BandMm + 2 * ip.InsetMm) throw new LayoutException($"Page {placement.SourceIndex + 1}: the imprint does not fit inside the finished area. Reduce its band/inset or enlarge the finished item.");
            var lines = PrinterImprint.Wrap(ip.Text(""), width, text => g.MeasureString(text, font).Width);
            // Each line takes 1.1 times the measured height of "Ag".
            double line = g.MeasureString("Ag", font).Height * 1.1;
            if (lines.Count * line > reserved) throw new LayoutException($"Page {placement.SourceIndex + 1}: increase the imprint band to fit the full address at {ip.FontSize} pt.");
            double x = Units.Pt(left + ip.InsetMm), y = Units.Pt(top - ip.InsetMm) - lines.Count * line;
            var saved = g.Save();
            // Centre on the placement, rotate by the relative angle, then shift back by half the
            // printed size.
            g.TranslateTransform(Units.Pt(placement.X + placement.Width / 2), Units.Pt(placement.Y + placement.Height / 2));
            g.RotateTransform(relative); g.TranslateTransform(-Units.Pt(printedWidth) / 2, -Units.Pt(printedHeight) / 2);
            // The white box masks page content under the text.
            g.DrawRectangle(XBrushes.White, x, y, width, lines.Count * line);
            foreach (var text in lines) { g.DrawString(text, font, XBrushes.Black, new XRect(x, y, width, line), XStringFormats.TopLeft); y += line; }
            // Restoring resets the transform before the next placement.
            g.Restore(saved);
        }
    }
}
