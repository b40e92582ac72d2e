/*
 * Decodes image files or byte arrays into frozen, fully opaque BGRA bitmaps whose physical size
 * comes from their DPI, turns them into single-page or combined PDF jobs with PdfSharp, and
 * renders a chosen PDF page back to PNG through the Windows Runtime PDF renderer. Capture and
 * CaptureFrames both pass every frame through CaptureFrame, so each captured page is flattened
 * onto white and limited to 40 million pixels. CreateFrames reuses Create for each frame and
 * imports every resulting page into one document. ExportPngAsync never overwrites an existing file
 * or the source, and checks the output pixel count before rendering.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenraVik.Core;
using RenraVik.Pdf;
using Windows.Storage.Streams;
using PdfPageRenderOptions = Windows.Data.Pdf.PdfPageRenderOptions;
using WinPdfDocument = Windows.Data.Pdf.PdfDocument;

namespace RenraVik.App;

/// <summary>
/// WidthMm and HeightMm hold the size implied by the frame's DPI; Create may be given other
/// dimensions.
/// </summary>
internal sealed record CapturedImagePage(BitmapSource Pixels, string Path, double WidthMm, double HeightMm);

internal static class ImagePageFiles
{
    internal const string OpenFilter = "Supported documents|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.docx;*.doc;*.rtf;*.odt;*.xlsx;*.xls;*.ods;*.pptx;*.ppt;*.odp;*.renravikimport|PDF|*.pdf|Images / multipage TIFF|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|Word documents|*.docx;*.doc;*.rtf;*.odt|Spreadsheets|*.xlsx;*.xls;*.ods|Presentations|*.pptx;*.ppt;*.odp|Saved import review|*.renravikimport";

    internal static bool IsImage(string path)
    {
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return new[] { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff" }.Contains(extension);
    }

    internal static CapturedImagePage Capture(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 134_217_728L) throw new LayoutException("Image import supports files up to 128 MiB.");
        // OnLoad caches the decoded pixels, so the frames stay usable after the using block
        // disposes the stream.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // Multi-frame input is rejected here; CaptureFrames is the path that accepts several
        // frames.
        if (decoder.Frames.Count != 1) throw new LayoutException("Open a single image frame. Multi-page TIFF and animated images need individual page files first.");
        return CaptureFrame(decoder.Frames[0], path);
    }

    internal static CapturedImagePage[] CaptureFrames(byte[] bytes, string path)
    {
        using var stream = new MemoryStream(bytes);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        int count = decoder.Frames.Count;
        // Total pixels are summed as long to avoid int overflow; each frame is still held to 40
        // million pixels in CaptureFrame.
        if (count < 1 || count > 2000 ||
            decoder.Frames.Sum(f => (long)f.PixelWidth * f.PixelHeight) > 160_000_000L)
            throw new LayoutException("Image import supports 1–2,000 frames and up to 160 million pixels in total.");
        return decoder.Frames.Select(frame => CaptureFrame(frame, path)).ToArray();
    }

    private static CapturedImagePage CaptureFrame(BitmapFrame frame, string path)
    {
        if ((long)frame.PixelWidth * frame.PixelHeight > 40_000_000L)
            throw new LayoutException("Image import supports up to 40 million pixels. Prepare a smaller image first.");
        // A missing, zero, negative or non-finite DPI falls back to 96, which keeps the millimetre
        // size finite.
        double dpiX = double.IsFinite(frame.DpiX) && frame.DpiX > 0 ? frame.DpiX : 96;
        double dpiY = double.IsFinite(frame.DpiY) && frame.DpiY > 0 ? frame.DpiY : 96;
        // Converting to Bgra32 puts alpha in byte 3 of every 4-byte pixel, which the flattening
        // loop relies on.
        var converted = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        // checked makes an oversized buffer throw instead of wrapping to a wrong length.
        int stride = checked(frame.PixelWidth * 4);
        var pixels = new byte[checked(stride * frame.PixelHeight)];
        converted.CopyPixels(pixels, stride, 0);
        // Transparency is composited onto paper white and every pixel becomes opaque.
        for (int i = 0; i < pixels.Length; i += 4)
        {
            int a = pixels[i + 3];
            // Blends the straight colour over white with rounding; channel 200 at alpha 128 gives
            // (25600 + 32385 + 127) / 255 = 227, alpha 0 gives 255 and alpha 255 keeps the value.
            for (int c = 0; c < 3; c++) pixels[i + c] = (byte)((pixels[i + c] * a + 255 * (255 - a) + 127) / 255);
            pixels[i + 3] = 255;
        }
        var pixelSource = BitmapSource.Create(frame.PixelWidth, frame.PixelHeight, dpiX, dpiY, PixelFormats.Bgra32, null, pixels, stride);
        // Freezing makes the bitmap immutable, so it can be used from other threads.
        pixelSource.Freeze();
        // For example, 2480 pixels at 300 dpi gives 2480 / 300 × 25.4 ≈ 209.97 mm.
        return new CapturedImagePage(pixelSource, path, frame.PixelWidth / dpiX * 25.4, frame.PixelHeight / dpiY * 25.4);
    }

    internal static PdfJob Create(CapturedImagePage image, double widthMm, double heightMm)
    {
        // The finiteness checks come first because NaN fails every range comparison and would
        // otherwise pass.
        if (!double.IsFinite(widthMm) || !double.IsFinite(heightMm) || widthMm < 20 || widthMm > 2000 || heightMm < 20 || heightMm > 2000)
            throw new LayoutException("Image page dimensions must be 20–2,000 mm.");
        using var png = new MemoryStream();
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image.Pixels));
        encoder.Save(png);
        png.Position = 0;
        // The bitmap is re-encoded as lossless PNG because XImage is loaded from a stream.
        using var xImage = XImage.FromStream(png);
        using var document = new PdfDocument();
        var page = document.AddPage();
        page.Width = XUnit.FromMillimeter(widthMm);
        page.Height = XUnit.FromMillimeter(heightMm);
        // The image is stretched to fill the whole page, so its aspect ratio follows the given
        // millimetres, not the pixels.
        using (var graphics = XGraphics.FromPdfPage(page)) graphics.DrawImage(xImage, 0, 0, page.Width.Point, page.Height.Point);
        document.Info.Title = Path.GetFileName(image.Path);
        document.Info.Subject = "Image import: RGB pixels on white; physical dimensions explicitly reviewed.";
        using var output = new MemoryStream();
        document.Save(output, false);
        return PdfJob.FromBytes(output.ToArray(), image.Path);
    }

    internal static PdfJob CreateFrames(CapturedImagePage[] frames, double? width = null, double? height = null)
    {
        using var output = new PdfDocument();
        foreach (var frame in frames)
        {
            // A null width or height falls back to each frame's own DPI size, while a given value
            // applies to every frame; each frame is serialized to a full PDF and reopened for
            // import.
            using var one = new MemoryStream(Create(frame, width ?? frame.WidthMm, height ?? frame.HeightMm).SourceBytes());
            using var source = PdfReader.Open(one, PdfDocumentOpenMode.Import);
            output.AddPage(source.Pages[0]);
        }
        using var stream = new MemoryStream();
        output.Save(stream, false);
        // The combined job takes the first frame's path, so frames must not be empty.
        return PdfJob.FromBytes(stream.ToArray(), frames[0].Path);
    }

    internal static async Task ExportPngAsync(PdfJob source, int pageIndex, int dpi, string path)
    {
        if (pageIndex < 0 || pageIndex >= source.Pages.Count || dpi < 72 || dpi > 600)
            throw new LayoutException("Choose a source page and 72–600 dpi.");
        // Full paths are compared ignoring case, so a relative spelling of the source path is
        // still refused.
        if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(source.SourcePath), StringComparison.OrdinalIgnoreCase))
            throw new LayoutException("Choose a new file; keep the original source.");
        if (File.Exists(path)) throw new LayoutException("Choose a new filename; existing image files are preserved.");
        var (widthMm, heightMm) = source.Pages[pageIndex].Size(BoxKind.Trim, 0);
        // For an A4 trim box at 600 dpi, this gives ceil(4960.6) = 4961 by ceil(7015.7) = 7016,
        // about 34.8 million pixels, which is under the limit.
        double widthPx = Math.Ceiling(widthMm / 25.4 * dpi);
        double heightPx = Math.Ceiling(heightMm / 25.4 * dpi);
        if (widthPx * heightPx > 40_000_000)
            throw new LayoutException("This resolution exceeds 40 million pixels. Choose a lower resolution.");
        // The preview is built off the calling thread; its first page is the one that gets
        // rendered.
        var preview = await Task.Run(() => DocumentTools.PreviewPage(source, pageIndex));
        using var pdfStream = new MemoryStream(preview.SourceBytes());
        var document = await WinPdfDocument.LoadFromStreamAsync(pdfStream.AsRandomAccessStream());
        using var page = document.GetPage(0);
        using var rendered = new InMemoryRandomAccessStream();
        // The white background matches the flattening used on import.
        await page.RenderToStreamAsync(rendered, new PdfPageRenderOptions
        {
            DestinationWidth = (uint)widthPx,
            DestinationHeight = (uint)heightPx,
            BackgroundColor = global::Windows.UI.Color.FromArgb(255, 255, 255, 255)
        });
        // Rendering leaves the position at the end, so the stream is rewound before it is decoded.
        rendered.Seek(0);
        using var renderedStream = rendered.AsStreamForRead();
        var frame = BitmapDecoder.Create(renderedStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        // Rounds bits per row up to whole bytes.
        int stride = checked(frame.PixelWidth * frame.Format.BitsPerPixel + 7) / 8;
        var pixels = new byte[checked(stride * frame.PixelHeight)];
        frame.CopyPixels(pixels, stride, 0);
        // The pixels are rebuilt with the requested DPI so the PNG records it instead of the
        // renderer's own value.
        var withDpi = BitmapSource.Create(frame.PixelWidth, frame.PixelHeight, dpi, dpi, frame.Format, frame.Palette, pixels, stride);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(withDpi));
        using var png = new MemoryStream();
        encoder.Save(png);
        source.SaveNew(path, png.ToArray(), false);
    }
}
