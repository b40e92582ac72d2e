/*
 * STAND-IN for RenraVikIccWorker/src/RenraVik/WindowsDelivery/OcrSearchPixels.cs (Windows.Media.Ocr,
 * Windows.Data.Pdf and Windows.Graphics.Imaging), used by the helper's Linux build. The request
 * checks and limits are the Windows backend's. PDF pages are rendered with PDFium through the
 * PDFtoImage package, images are decoded, turned upright from their EXIF orientation and shrunk
 * with SkiaSharp, and each page bitmap is recognized by Debian's tesseract-ocr (the "tesseract"
 * command, TSV output) for the language tag's three-letter code; the same bitmap is kept as PNG,
 * so word boxes are in its pixels. Tesseract reports no text angle, so it is stored as 0.
 */
using System.Diagnostics;
using System.Globalization;
using RenraVik.Core;
using RenraVik.Pdf;
using SkiaSharp;

namespace RenraVik.WindowsDelivery;

public static class OcrSearchPixels
{
    const int MaximumDimension = 2200;
    public static async Task<OcrSearchProject> Recognize(OcrSearchRequest request, CancellationToken token)
    {
        if (request.Version != 1 || request.Source is null || request.Source.Length is < 1 or > 16777216 || OcrSearch.Hash(request.Source) != request.SourceSha256 || request.Kind is not "pdf" and not "image" || string.IsNullOrWhiteSpace(request.Name) || request.Name.Length > 1000) throw new LayoutException("Invalid OCR source request or checksum; source files are unchanged.");
        string language;
        try { language = CultureInfo.GetCultureInfo(request.Language).ThreeLetterISOLanguageName; } catch (CultureNotFoundException) { language = ""; }
        if (language.Length != 3 || !(await Tesseract(null, "--list-langs", token)).Split('\n').Any(l => l.Trim() == language)) throw new LayoutException("The selected OCR language is not installed. Install its tesseract-ocr language package.");
        var pages = new List<OcrSearchPage>();
        if (request.Kind == "pdf")
        {
            PdfJob.FromBytes(request.Source, request.Name);
            var count = PDFtoImage.Conversion.GetPageCount(request.Source);
            if (count is < 1 or > 40) throw new LayoutException("OCR supports 1–40 pages per project. Split larger documents first.");
            for (var index = 0; index < count; index++)
            {
                token.ThrowIfCancellationRequested();
                var size = PDFtoImage.Conversion.GetPageSize(request.Source, index);
                var width = (int)Math.Max(1, Math.Min(MaximumDimension, size.Width * MaximumDimension / Math.Max(size.Width, size.Height)));
                using var rendered = PDFtoImage.Conversion.ToImage(request.Source, index, options: new(Width: width, WithAspectRatio: true));
                using var png = rendered.Encode(SKEncodedImageFormat.Png, 100);
                pages.Add(await RecognizeImage(png.ToArray(), request, language, index + 1, token));
            }
        }
        else pages.Add(await RecognizeImage(request.Source, request, language, 1, token));
        token.ThrowIfCancellationRequested();
        var project = OcrSearch.WithPages(OcrSearch.Empty(), [.. pages], 0);
        OcrSearch.Serialize(project);
        return project;
    }

    static async Task<OcrSearchPage> RecognizeImage(byte[] image, OcrSearchRequest request, string language, int number, CancellationToken token)
    {
        using var codec = SKCodec.Create(new MemoryStream(image)) ?? throw new LayoutException("Use a supported single-frame image or a PDF.");
        if (codec.FrameCount > 1) throw new LayoutException("Use single-frame images or a PDF. Multi-frame images are not silently truncated.");
        int w = codec.Info.Width, h = codec.Info.Height;
        if (w is < 1 or > 16000 || h is < 1 or > 16000 || (ulong)w * (ulong)h > 40000000UL) throw new LayoutException("Source image exceeds 40 megapixels or its dimension bound.");
        using var decoded = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Premul));
        if (codec.GetPixels(decoded.Info, decoded.GetPixels()) is not (SKCodecResult.Success or SKCodecResult.IncompleteInput)) throw new LayoutException("The image cannot be decoded.");
        // EXIF orientation is applied first, so the bitmap is recognized and stored upright.
        var origin = codec.EncodedOrigin; bool swap = origin >= SKEncodedOrigin.LeftTop;
        int uw = swap ? h : w, uh = swap ? w : h;
        double scale = Math.Min(1, MaximumDimension / (double)Math.Max(uw, uh));
        int sw = (int)Math.Max(1, Math.Round(uw * scale)), sh = (int)Math.Max(1, Math.Round(uh * scale));
        using var bitmap = new SKBitmap(new SKImageInfo(sw, sh, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Scale((float)sw / uw, (float)sh / uh);
            canvas.Concat(origin switch
            {
                SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
                SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
                SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
                SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
                SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
                SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
                SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
                _ => SKMatrix.Identity,
            });
            using var source = SKImage.FromBitmap(decoded); canvas.DrawImage(source, 0, 0, new SKSamplingOptions(SKCubicResampler.Mitchell));
        }
        using var encoded = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var png = encoded.ToArray();
        token.ThrowIfCancellationRequested();
        // TSV columns: level, page, block, paragraph, line, word, left, top, width, height, confidence, text; level 5 is a word.
        var boxes = (await Tesseract(png, "stdin stdout -l " + language + " tsv", token)).Split('\n').Skip(1).Select(l => l.TrimEnd('\r').Split('\t'))
            .Where(f => f.Length >= 12 && f[0] == "5" && f[11].Trim().Length > 0)
            .Select(f => new OcrBox(f[11].Trim(), double.Parse(f[6], CultureInfo.InvariantCulture), double.Parse(f[7], CultureInfo.InvariantCulture), double.Parse(f[8], CultureInfo.InvariantCulture), double.Parse(f[9], CultureInfo.InvariantCulture))).ToArray();
        token.ThrowIfCancellationRequested();
        return OcrSearch.Page(number, request.Name, request.SourceSha256, png, request.Language, boxes, 0);
    }

    /// <summary>Runs tesseract with the image on standard input and returns its standard output.</summary>
    static async Task<string> Tesseract(byte[]? input, string arguments, CancellationToken token)
    {
        using var process = new Process { StartInfo = new("tesseract", arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true } };
        try { process.Start(); } catch (System.ComponentModel.Win32Exception) { throw new LayoutException("The OCR engine (tesseract-ocr) is not installed."); }
        using var registration = token.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } });
        var output = process.StandardOutput.ReadToEndAsync(token); var error = process.StandardError.ReadToEndAsync(token);
        if (input is not null) await process.StandardInput.BaseStream.WriteAsync(input, token);
        process.StandardInput.Close();
        await process.WaitForExitAsync(token);
        if (process.ExitCode != 0) throw new LayoutException("The OCR engine could not read this page.");
        await error; return await output;
    }
}
