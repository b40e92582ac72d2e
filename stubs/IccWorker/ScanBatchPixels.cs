/*
 * STAND-IN for RenraVikIccWorker/src/RenraVik/WindowsDelivery/ScanBatchPixels.cs (Windows.Data.Pdf
 * page rendering and Windows.Graphics.Imaging PNG encoding), used by the helper's Linux build. Pages
 * are rendered with PDFium through the PDFtoImage package and encoded as PNG with SkiaSharp; the
 * sizes, limits and pixel layout (premultiplied BGRA) are those of the Windows backend.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using SkiaSharp;

namespace RenraVik.WindowsDelivery;

public static class ScanBatchPixels
{
    public static Task<ScanBatchPrepared> Prepare(ScanBatchProject project, CancellationToken token) =>
        ScanBatch.Prepare(project, Render, Encode, token);

    public static Task<ScanPixels> Render(PdfJob source, int page, int dpi, CancellationToken token)
    {
        var single = DocumentTools.PreviewPage(source, page).SourceBytes();
        var size = PDFtoImage.Conversion.GetPageSize(single, 0);
        double widthMm = size.Width / 72.0 * 25.4, heightMm = size.Height / 72.0 * 25.4;
        var targetWidth = Math.Ceiling(widthMm / 25.4 * dpi);
        if (targetWidth is < 1 or > 16000 || targetWidth * Math.Ceiling(heightMm / 25.4 * dpi) > 12.0e6)
            throw new LayoutException("Selected scan exceeds the rendering pixel limit. Reduce DPI.");
        token.ThrowIfCancellationRequested();
        // Only the width is requested; the height follows the page's aspect ratio.
        using var rendered = PDFtoImage.Conversion.ToImage(single, 0, options: new(Width: (int)targetWidth, WithAspectRatio: true));
        using var bgra = rendered.Copy(SKColorType.Bgra8888) ?? throw new LayoutException("The page could not be converted to BGRA pixels.");
        token.ThrowIfCancellationRequested();
        return Task.FromResult(new ScanPixels(bgra.Width, bgra.Height, bgra.Bytes));
    }

    public static byte[] Encode(ScanPixels pixels)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        System.Runtime.InteropServices.Marshal.Copy(pixels.Bgra, 0, bitmap.GetPixels(), pixels.Bgra.Length);
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }
}
