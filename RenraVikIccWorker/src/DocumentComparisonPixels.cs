/*
 * Renders one page of a job to opaque RGBA pixels for document comparison. It extracts the page as
 * its own single-page PDF, loads it with Windows.Data.Pdf, and renders it to a width taken from
 * the media box times the scale. It decodes the result with Windows imaging under pixel limits and
 * composites every pixel over white, so the returned raster is always fully opaque.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

/// <summary>
/// Windows-only page rendering through Windows.Data.Pdf and Windows.Graphics.Imaging:
/// RGBA8 straight alpha, composited once against white, DoNotColorManage and
/// IgnoreExifOrientation.
/// </summary>
internal static class DocumentComparisonPixels
{
    internal static async Task<DocumentComparison.Raster> Render(PdfJob source, int index, double scale)
    {
        // Scale must be finite, positive and no larger than 72/25.4, about 2.83.
        if (index < 0 || index >= source.Pages.Count || !double.IsFinite(scale) || scale <= 0 || scale > (72.0 / 25.4))
        {
            throw new LayoutException("Invalid comparison render request.");
        }
        var single = DocumentTools.PreviewPage(source, index);
        using var stream = new MemoryStream(single.SourceBytes());
        var opened = await PdfDocument.LoadFromStreamAsync(stream.AsRandomAccessStream());
        // The extracted document holds only the requested page, so it is always page 0.
        using var page = opened.GetPage(0);
        using var output = new InMemoryRandomAccessStream();
        // Width is rounded up and kept at least 1. For example, a 595-unit media width at scale
        // 0.5 gives 298 pixels. Only the width is given, and the renderer derives the height.
        var width = (uint)Math.Max(1, Math.Ceiling(source.Pages[index].Size(BoxKind.Media).Width * scale));
        await page.RenderToStreamAsync(output, new PdfPageRenderOptions
        {
            DestinationWidth = width
        });
        output.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(output);
        // Each side is limited to 4096 pixels and the area to 1.5 million, checked with a long
        // product.
        if (decoder.PixelWidth > 4096 || decoder.PixelHeight > 4096
            || (long)decoder.PixelWidth * decoder.PixelHeight > 1_500_000)
        {
            throw new LayoutException("Comparison rendering exceeded pixel limits.");
        }
        var pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Rgba8, BitmapAlphaMode.Straight, new BitmapTransform(),
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);
        var bytes = pixels.DetachPixelData();
        for (var i = 0; i < bytes.Length; i += 4)
        {
            var alpha = bytes[i + 3];
            for (var channel = 0; channel < 3; channel++)
            {
                // This blends straight-alpha colour over white. With alpha 0 the channel becomes
                // 255. With channel 100 and alpha 128 the result is (12800 + 32385) / 255, which
                // truncates to 177.
                bytes[i + channel] = (byte)((bytes[i + channel] * alpha + 255 * (255 - alpha)) / 255);
            }
            bytes[i + 3] = 255;
        }
        return new DocumentComparison.Raster((int)decoder.PixelWidth, (int)decoder.PixelHeight, bytes);
    }
}
