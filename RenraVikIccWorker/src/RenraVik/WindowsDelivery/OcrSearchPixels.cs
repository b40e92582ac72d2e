/*
 * Turns an uploaded PDF or single image into searchable page data. Recognize validates the
 * request, loads a Windows OCR engine for the requested language and, for a PDF, renders each page
 * to a bitmap whose longer side is capped. Every page image, whether rendered or uploaded, goes
 * through RecognizeImage. That method decodes and shrinks the image, runs OCR, re-encodes the same
 * bitmap as PNG and collects word boxes. Cancellation is checked between pages and around each
 * recognition call, and the pages are gathered into one project.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.WindowsDelivery;

public static class OcrSearchPixels
{
    /// <summary>
    /// Returns the language tags of the OCR recognizers installed on this machine.
    /// </summary>
    public static string[] Languages() => [.. OcrEngine.AvailableRecognizerLanguages.Select(x => x.LanguageTag)];
    public static async Task<OcrSearchProject> Recognize(OcrSearchRequest request, CancellationToken token)
    {
        // The source must be 1 byte to 16 MiB, its hash must equal the supplied checksum, and the
        // kind must be exactly "pdf" or "image".
        if (request.Version != 1 || request.Source is null || request.Source.Length is < 1 or > 16777216 || OcrSearch.Hash(request.Source) != request.SourceSha256 || request.Kind is not "pdf" and not "image" || string.IsNullOrWhiteSpace(request.Name) || request.Name.Length > 1000) throw new LayoutException("Invalid OCR source request or checksum; source files are unchanged.");
        // TryCreateFromLanguage returns null when no recognizer is installed for the tag, so it is
        // checked here and not caught later.
        var engine = OcrEngine.TryCreateFromLanguage(new Language(request.Language));
        if (engine is null) throw new LayoutException("The selected Windows OCR language is not installed. Install its OCR feature in Windows Settings.");
        var pages = new List<OcrSearchPage>();
        using var memory = new MemoryStream(request.Source);
        if (request.Kind == "pdf")
        {
            PdfJob.FromBytes(request.Source, request.Name);
            var document = await PdfDocument.LoadFromStreamAsync(memory.AsRandomAccessStream());
            uint count = document.PageCount;
            // The page count is checked before any rendering, so an oversized PDF fails before
            // work is spent on it.
            if (count is < 1 or > 40) throw new LayoutException("OCR supports 1–40 pages per project. Split larger documents first.");
            for (uint index = 0; index < document.PageCount; index++)
            {
                token.ThrowIfCancellationRequested();
                using var page = document.GetPage(index);
                // The longer page side is rendered at the smaller of 2200 and the engine's limit.
                // For a 612×792 page the width is 612×2200/792 = 1700, and the height follows the
                // aspect ratio.
                double maximumDimension = Math.Min(
                    2200u,
                    OcrEngine.MaxImageDimension);
                uint width = (uint)Math.Max(1, Math.Min(
                    maximumDimension,
                    page.Size.Width * maximumDimension
                        / Math.Max(page.Size.Width, page.Size.Height)));
                using var rendered = new InMemoryRandomAccessStream();
                await page.RenderToStreamAsync(rendered, new PdfPageRenderOptions { DestinationWidth = width });
                // Rendering leaves the stream positioned at its end, and Bytes reads from the
                // current position, so without this seek it would return nothing.
                rendered.Seek(0);
                pages.Add(await RecognizeImage(await Bytes(rendered), request, engine, (int)index + 1, token));
            }
        }
        else pages.Add(await RecognizeImage(request.Source, request, engine, 1, token));
        token.ThrowIfCancellationRequested();
        var project = OcrSearch.WithPages(OcrSearch.Empty(), [.. pages], 0);
        OcrSearch.Serialize(project);
        return project;
    }
    /// <summary>
    /// Copies from the stream's current position to its end, so callers rewind first.
    /// </summary>
    private static async Task<byte[]> Bytes(IRandomAccessStream stream)
    {
        using var output = new MemoryStream();
        await stream.AsStreamForRead().CopyToAsync(output);
        return output.ToArray();
    }
    private static async Task<OcrSearchPage> RecognizeImage(byte[] image, OcrSearchRequest request, OcrEngine engine, int number, CancellationToken token)
    {
        using var decoded = new MemoryStream(image);
        var decoder = await BitmapDecoder.CreateAsync(decoded.AsRandomAccessStream());
        if (decoder.FrameCount != 1) throw new LayoutException("Use single-frame images or a PDF. Multi-frame images are not silently truncated.");
        // The 40-megapixel cap is stricter than 16000×16000. The product is computed as ulong.
        if (decoder.PixelWidth is < 1 or > 16000 || decoder.PixelHeight is < 1 or > 16000 || (ulong)decoder.PixelWidth * decoder.PixelHeight > 40000000UL) throw new LayoutException("Source image exceeds 40 megapixels or its dimension bound.");
        // The scale never exceeds 1, so images only shrink. For example, 4000×3000 gives 2200/4000
        // = 0.55, which yields 2200×1650.
        double scale = Math.Min(1, Math.Min(2200u, OcrEngine.MaxImageDimension) / (double)Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        var transform = new BitmapTransform { ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale)), ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale)) };
        // EXIF orientation is applied during decoding, so the bitmap is recognized and stored
        // upright.
        SoftwareBitmap bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
        try
        {
            token.ThrowIfCancellationRequested();
            OcrResult result = await engine.RecognizeAsync(bitmap);
            token.ThrowIfCancellationRequested();
            using var encoded = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, encoded);
            // The PNG is encoded from the same scaled bitmap given to OCR, so the word boxes line
            // up with the PNG's pixels.
            encoder.SetSoftwareBitmap(bitmap);
            await encoder.FlushAsync();
            encoded.Seek(0);
            byte[] png = await Bytes(encoded);
            // Lines are flattened into individual words, and each word keeps its bounding
            // rectangle in scaled-bitmap pixels.
            var boxes = result.Lines.SelectMany(l => l.Words).Select(w => new OcrBox(w.Text, w.BoundingRect.X, w.BoundingRect.Y, w.BoundingRect.Width, w.BoundingRect.Height)).ToArray();
            // A missing text angle is stored as 0.
            return OcrSearch.Page(number, request.Name, request.SourceSha256, png, request.Language, boxes, result.TextAngle ?? 0);
        }
        finally { ((IDisposable)bitmap).Dispose(); }
    }
}
