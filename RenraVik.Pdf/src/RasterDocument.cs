/*
 * Rebuilds a PDF from page images alone. Each ProofPage becomes one page of its stated size with
 * its PNG stretched to fill it, and the saved bytes are returned wrapped in a PdfJob.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Creates an optional, clearly labelled rebuild. It keeps no original PDF content or dictionaries.</summary>
public static class RasterDocument
{
    public static PdfJob Create(IReadOnlyList<ProofPage> pages, string sourceName, string title = "Sanitized raster document")
    {
        // Image bytes are summed as long so that many large images cannot overflow; a total above
        // 240 × 1024 × 1024 bytes throws.
        if (pages.Count is < 1 or > 2_000 || pages.Sum(p => (long)p.Png.Length) > 240L * 1024 * 1024)
            throw new LayoutException("Raster output needs 1–2,000 pages and less than 240 MB of image data. Process a smaller batch or reduce resolution.");
        using var document = new PdfDocument();
        document.Info.Title = title; document.Info.Creator = "RenraVik raster rebuild";
        foreach (var page in pages)
        {
            // Dimensions are checked page by page, so one bad page after good ones still aborts
            // the whole rebuild with no output.
            if (!double.IsFinite(page.WidthMm) || !double.IsFinite(page.HeightMm) || page.WidthMm <= 0 || page.HeightMm <= 0)
                throw new LayoutException("Invalid raster page dimensions.");
            var output = document.AddPage(); output.Width = XUnit.FromMillimeter(page.WidthMm); output.Height = XUnit.FromMillimeter(page.HeightMm);
            using var imageStream = new MemoryStream(page.Png);
            using var image = XImage.FromStream(imageStream);
            using var graphics = XGraphics.FromPdfPage(output);
            // The image is scaled to the page's full width and height, regardless of its own
            // aspect ratio.
            graphics.DrawImage(image, 0, 0, output.Width.Point, output.Height.Point);
        }
        using var stream = new MemoryStream(); document.Save(stream, false); return PdfJob.FromBytes(stream.ToArray(), sourceName);
    }
}
