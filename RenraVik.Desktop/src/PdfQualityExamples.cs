/*
 * Synthetic PDFs for the PDF quality window's examples: A4 pages, each carrying a full-page
 * 300 DPI photograph-like image and a heading, so that image compression and integrity checks
 * have real work to do. Nothing is read from outside the program.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal static class PdfQualityExamples
{
    internal static readonly string[] Names = ["Six-page illustrated club newsletter", "Eight-page garden survey scans", "Twelve-page equipment reference pack"];
    static readonly int[] Pages = [6, 8, 12];

    internal static PdfJob Create(int index)
    {
        if (index < 0 || index >= Names.Length) throw new LayoutException("Choose one of the three PDF quality examples.");
        using var document = new PdfDocument();
        document.Info.Title = Names[index];
        var font = new XFont("RenraVik Sans", 18);
        for (var n = 0; n < Pages[index]; n++)
        {
            var page = document.AddPage(); page.Width = XUnit.FromMillimeter(210); page.Height = XUnit.FromMillimeter(297);
            using var gfx = XGraphics.FromPdfPage(page);
            gfx.DrawString($"{Names[index]} · page {n + 1}", font, XBrushes.Black, new XPoint(40, 50));
            using var stream = new MemoryStream(Picture(index, n));
            using var image = XImage.FromStream(stream);
            gfx.DrawImage(image, 40, 70, page.Width.Point - 80, page.Height.Point - 120);
        }
        using var output = new MemoryStream();
        document.Save(output, false);
        return PdfJob.FromBytes(output.ToArray(), Names[index] + ".pdf");
    }

    /// <summary>A 1,500 × 2,100 pixel gradient with soft bands, different on every page.</summary>
    static byte[] Picture(int example, int page)
    {
        const int width = 1500, height = 2100;
        var pixels = new byte[width * height * 3];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var o = (y * width + x) * 3;
                var band = (int)(40 * Math.Sin((x + y * (page + 1)) / 90.0));
                pixels[o] = (byte)Math.Clamp(x * 255 / width + band, 0, 255);
                pixels[o + 1] = (byte)Math.Clamp(y * 255 / height - band, 0, 255);
                pixels[o + 2] = (byte)(80 + 50 * example + page * 7);
            }
        return ImageWorkshop.EncodePng(width, height, 3, pixels);
    }
}
