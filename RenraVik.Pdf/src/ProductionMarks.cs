/*
 * Marks drawn onto output pages as vector content: the colour control strip and star targets in
 * a sheet's bottom margin, and QR identity codes on job documents.
 */
using System.Globalization;
using System.Text;
using PdfSharp.Pdf;
using RenraVik.Core;

namespace RenraVik.Pdf;

public static class ProductionMarks
{
    /// <summary>
    /// Patches for each process ink at 100% and 50%, then CMY grey balance and 400% registration,
    /// in a 6 mm row 5 mm above the sheet's bottom edge, starting at the left margin. Star targets
    /// sit at both ends of the printable width. Imposer has already required the 18 mm bottom
    /// margin and 50 mm of width.
    /// </summary>
    public static void ControlStrip(PdfPage sheet, LayoutSettings settings)
    {
        if (!settings.ColourControlBar && !settings.StarTargets) return;
        var content = new StringBuilder("q\n");
        double size = Units.Pt(6), y = Units.Pt(5);
        if (settings.ColourControlBar)
        {
            string[] patches = ["1 0 0 0", "0 1 0 0", "0 0 1 0", "0 0 0 1", ".5 0 0 0", "0 .5 0 0", "0 0 .5 0", "0 0 0 .5", ".5 .4 .4 0", "1 1 1 1"];
            double x = Units.Pt(settings.Left + (settings.StarTargets ? 10 : 0));
            double room = Units.Pt(settings.SheetWidth - settings.Right - (settings.StarTargets ? 10 : 0)) - x;
            // The row repeats as far as the margins allow, always ending on a whole patch.
            for (int i = 0; (i + 1) * size <= room; i++)
                content.Append(patches[i % patches.Length]).Append(" k ").Append(N(x + i * size)).Append(' ').Append(N(y)).Append(' ').Append(N(size)).Append(' ').Append(N(size)).Append(" re f\n");
        }
        if (settings.StarTargets)
            foreach (var centre in new[] { Units.Pt(settings.Left + 4), Units.Pt(settings.SheetWidth - settings.Right - 4) })
                Star(content, centre, y + size / 2, Units.Pt(3.5));
        content.Append("Q\n");
        sheet.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(content.ToString()));
    }

    /// <summary>A 16-spoke star target in 100% K: eight filled wedges alternating with paper.</summary>
    static void Star(StringBuilder content, double cx, double cy, double radius)
    {
        content.Append("0 0 0 1 k\n");
        for (int wedge = 0; wedge < 16; wedge += 2)
        {
            double a = wedge * Math.PI / 8, b = (wedge + 1) * Math.PI / 8;
            content.Append(N(cx)).Append(' ').Append(N(cy)).Append(" m ")
                .Append(N(cx + radius * Math.Cos(a))).Append(' ').Append(N(cy + radius * Math.Sin(a))).Append(" l ")
                .Append(N(cx + radius * Math.Cos(b))).Append(' ').Append(N(cy + radius * Math.Sin(b))).Append(" l h f\n");
        }
    }

    /// <summary>
    /// A QR code (UTF-8, error correction M, 4-module quiet zone on white) whose top-left corner is
    /// at x, y points from the page's top-left, size points square.
    /// </summary>
    public static void Qr(PdfPage page, string text, double x, double y, double size)
    {
        var hints = new Dictionary<ZXing.EncodeHintType, object> { { ZXing.EncodeHintType.MARGIN, 4 }, { ZXing.EncodeHintType.CHARACTER_SET, "UTF-8" }, { ZXing.EncodeHintType.ERROR_CORRECTION, ZXing.QrCode.Internal.ErrorCorrectionLevel.M } };
        ZXing.Common.BitMatrix matrix;
        try { matrix = new ZXing.MultiFormatWriter().encode(text, ZXing.BarcodeFormat.QR_CODE, 1, 1, hints); }
        catch (Exception exception) { throw new LayoutException("Cannot encode this QR code: " + exception.Message); }
        double module = size / matrix.Width, top = page.Height.Point - y;
        var content = new StringBuilder($"q 1 g {N(x)} {N(top - size)} {N(size)} {N(size)} re f 0 g\n");
        for (int row = 0; row < matrix.Height; row++)
            for (int column = 0; column < matrix.Width; column++)
                if (matrix[column, row]) content.Append(N(x + column * module)).Append(' ').Append(N(top - (row + 1) * module)).Append(' ').Append(N(module)).Append(' ').Append(N(module)).Append(" re\n");
        content.Append("f Q\n");
        page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(content.ToString()));
    }

    static string N(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);
}
