/*
 * STAND-IN for RenraVikIccWorker/src/DocumentComparisonPixels.cs (Windows.Data.Pdf rendering and
 * Windows.Graphics.Imaging decoding), used by the helper's Linux build. The page is rendered with
 * PDFium through the PDFtoImage package at the width the media box and scale give, under the same
 * pixel limits, and returned as straight RGBA composited over white, so every pixel is opaque.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using SkiaSharp;

internal static class DocumentComparisonPixels
{
    internal static Task<DocumentComparison.Raster> Render(PdfJob source, int index, double scale)
    {
        if (index < 0 || index >= source.Pages.Count || !double.IsFinite(scale) || scale <= 0 || scale > (72.0 / 25.4))
            throw new LayoutException("Invalid comparison render request.");
        var single = DocumentTools.PreviewPage(source, index).SourceBytes();
        var width = (int)Math.Max(1, Math.Ceiling(PDFtoImage.Conversion.GetPageSize(single, 0).Width / 72.0 * 25.4 * scale));
        using var rendered = PDFtoImage.Conversion.ToImage(single, 0, options: new(Width: width, WithAspectRatio: true));
        if (rendered.Width > 4096 || rendered.Height > 4096 || (long)rendered.Width * rendered.Height > 1_500_000)
            throw new LayoutException("Comparison rendering exceeded pixel limits.");
        using var rgba = new SKBitmap(new SKImageInfo(rendered.Width, rendered.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        using (var canvas = new SKCanvas(rgba)) { canvas.Clear(SKColors.White); canvas.DrawBitmap(rendered, 0, 0); }
        return Task.FromResult(new DocumentComparison.Raster(rgba.Width, rgba.Height, rgba.Bytes));
    }
}
