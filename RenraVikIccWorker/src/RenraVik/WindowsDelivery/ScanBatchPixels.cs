/*
 * Turns selected PDF pages into PNG bytes by passing ScanBatch.Prepare two callbacks: Render for
 * pixels and a blocking wrapper around Encode. Render sizes the output from the page's millimetre
 * dimensions and the DPI, and rejects results that are too large. It then loads the page from
 * DocumentTools.PreviewPage bytes into Windows.Data.Pdf, rasterises it and decodes it to
 * premultiplied BGRA. Encode takes that same pixel layout and writes a PNG.
 */
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.WindowsDelivery;

/// <summary>
/// Windows Runtime rendering and PNG encoding for scan batch jobs.
/// </summary>
public static class ScanBatchPixels
{
    /// <summary>
    /// Render every selected page and encode each one to PNG.
    /// </summary>
    public static Task<ScanBatchPrepared> Prepare(ScanBatchProject project, CancellationToken token) =>
        ScanBatch.Prepare(project, Render, p => Encode(p).GetAwaiter().GetResult(), token);

    /// <summary>
    /// Render one page of a PDF source to BGRA pixels.
    /// </summary>
    public static async Task<ScanPixels> Render(PdfJob source, int page, int dpi, CancellationToken token)
    {
        var size = source.Pages[page].Size();
        // Converts millimetres to pixels, rounded up: a 210 mm width at 300 dpi gives 210 / 25.4 *
        // 300 ≈ 2480.3, so 2481.
        var targetWidth = (uint)Math.Ceiling(size.WidthMm / 25.4 * dpi);
        // Width must be 1 to 16000, and width times height at most 12 million; A4 at 300 dpi, 2481
        // × 3508 ≈ 8.7 million, passes, while at 400 dpi about 15.5 million throws.
        if (targetWidth is < 1 or > 16000 ||
            Math.Ceiling(size.WidthMm / 25.4 * dpi) * Math.Ceiling(size.HeightMm / 25.4 * dpi) > 12.0e6)
            throw new LayoutException("Selected scan exceeds the rendering pixel limit. Reduce DPI.");

        // The token is checked only between steps; the Windows Runtime calls below do not receive
        // it.
        token.ThrowIfCancellationRequested();
        using MemoryStream stream = new(DocumentTools.PreviewPage(source, page).SourceBytes());
        Windows.Data.Pdf.PdfDocument document = await Windows.Data.Pdf.PdfDocument
            .LoadFromStreamAsync(stream.AsRandomAccessStream());
        using Windows.Data.Pdf.PdfPage pdfPage = document.GetPage(0);
        using Windows.Storage.Streams.InMemoryRandomAccessStream raster = new();
        // Only the width is requested, so the final size is read back from the decoder.
        await pdfPage.RenderToStreamAsync(raster, new Windows.Data.Pdf.PdfPageRenderOptions { DestinationWidth = targetWidth });
        token.ThrowIfCancellationRequested();
        // Rewinds the raster so the decoder reads it from the start.
        raster.Seek(0);
        Windows.Graphics.Imaging.BitmapDecoder decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(raster);
        Windows.Graphics.Imaging.PixelDataProvider data = await decoder.GetPixelDataAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            new Windows.Graphics.Imaging.BitmapTransform(),
            Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
            Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
        token.ThrowIfCancellationRequested();
        return new ScanPixels((int)decoder.PixelWidth, (int)decoder.PixelHeight, data.DetachPixelData());
    }

    /// <summary>
    /// Encode BGRA pixels to PNG bytes.
    /// </summary>
    public static async Task<byte[]> Encode(ScanPixels pixels)
    {
        using Windows.Storage.Streams.InMemoryRandomAccessStream output = new();
        Windows.Graphics.Imaging.BitmapEncoder encoder = await Windows.Graphics.Imaging.BitmapEncoder
            .CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, output);
        // The 96 dpi values are only file metadata, and the pixel format and alpha mode match what
        // Render produces.
        encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied,
            (uint)pixels.Width, (uint)pixels.Height, 96, 96, pixels.Bgra);
        await encoder.FlushAsync();
        output.Seek(0);
        using var collected = new MemoryStream();
        await output.AsStreamForRead().CopyToAsync(collected);
        return collected.ToArray();
    }
}
