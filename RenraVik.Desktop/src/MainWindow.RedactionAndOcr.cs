/*
 * Redacts a PDF by rendering each page to an image at a chosen DPI, burning boxes into that image
 * and rebuilding the pages as a new PDF. It also reads one page's text with Windows OCR. Both
 * paths split out a single page, load it with Windows.Data.Pdf and render it through RenderAsync
 * before working on the bitmap. Page sizes are in millimetres and become pixels by dividing by
 * 25.4 and multiplying by the DPI. The window also starts a timer-driven licence refresh and runs
 * one refresh straight away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Intake;
using RenraVik.Workflow;
using RenraVik.Control;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Threading.Tasks;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenraVik.WorkspaceClient;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    internal static async Task<PdfJob> RedactAsync(PdfJob source, int dpi, IReadOnlyList<RedactionArea> areas, Func<bool> cancelled, Action<string> progress)
    {
        // Settings are rejected before any page is rendered, so a bad request fails without doing
        // any work.
        if (dpi < 150 || dpi > 600 || areas.Count == 0) throw new LayoutException("Choose 150–600 DPI and draw at least one redaction area.");
        foreach (var area in areas)
        {
            // Every area is checked up front. The .001 tolerance lets an area end exactly on the
            // page edge despite floating-point rounding.
            if (area.Page < 0 || area.Page >= source.Pages.Count) throw new LayoutException("A redaction refers to an absent page.");
            var size = source.Pages[area.Page].Size();
            if (new[] { area.X, area.Y, area.Width, area.Height }.Any(v => !double.IsFinite(v)) || area.X < 0 || area.Y < 0 || area.Width <= 0 || area.Height <= 0 || area.X + area.Width > size.width + .001 || area.Y + area.Height > size.height + .001) throw new LayoutException("Redaction areas must stay within the full page.");
        }
        var pages = new List<ProofPage>(); long total = 0;
        for (var i = 0; i < source.Pages.Count; i++)
        {
            // Cancellation is checked only between pages. Output is collected in a separate list,
            // so throwing here leaves the source job unchanged.
            if (cancelled?.Invoke() == true) throw new OperationCanceledException("Redaction cancelled; the working PDF has not changed.");
            progress?.Invoke($"Sanitizing page {i + 1} of {source.Pages.Count}…");
            var size = source.Pages[i].Size();
            // For example, a 210 mm wide page at 300 DPI gives 210 / 25.4 × 300 ≈ 2480.3, which
            // rounds up to 2481 pixels.
            var pixelWidth = (int)Math.Ceiling(size.width / 25.4 * dpi); var pixelHeight = (int)Math.Ceiling(size.height / 25.4 * dpi);
            // The size limits are checked before rendering, so an oversized page fails without its
            // bitmap ever being allocated.
            if ((long)pixelWidth * pixelHeight > 32_000_000 || pixelWidth > 16_000 || pixelHeight > 16_000) throw new LayoutException("This page exceeds the 32-million-pixel redaction limit. Reduce DPI or process smaller page sizes.");
            // The page is split into its own one-page PDF, so index 0 is always the page to
            // render. The split runs on a worker thread.
            var singlePage = await Task.Run(() => DocumentTools.Apply(source, new ToolRequest("extract", (i + 1).ToString()))); using var stream = new MemoryStream(singlePage.SourceBytes()); var document = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(stream.AsRandomAccessStream());
            // Only the areas for page i are burned in. The running total counts encoded PNG bytes
            // across all pages.
            var raster = await RenderAsync(document, 0, (uint)pixelWidth, 32_000_000); var redacted = BurnRedactions(raster, size.width, size.height, areas.Where(a => a.Page == i)); var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(redacted)); using var image = new MemoryStream(); png.Save(image); total += image.Length;
            // 240L << 20 is 251,658,240 bytes. It is checked after each page, so the run stops on
            // the first page that pushes the sum past it.
            if (total > 240L << 20) throw new LayoutException("Raster output exceeds 240 MB. Reduce DPI or split the document.");
            pages.Add(new ProofPage(image.ToArray(), size.width, size.height));
        }
        // Assembly happens only after every page has passed its checks.
        return await Task.Run(() => RasterDocument.Create(pages, source.SourcePath));
    }

    static async Task<RecognizedPage> RecognizeAsync(PdfJob source, int index, string language)
    {
        // TryCreateFromLanguage returns null when that language is not installed, and this turns
        // it into a LayoutException.
        var engine = Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language(language)) ?? throw new LayoutException("That Windows OCR language is unavailable. Install its OCR language feature in Windows Settings, reopen RenraVik, then try again.");
        var singlePage = await Task.Run(() => DocumentTools.Apply(source, new ToolRequest("extract", (index + 1).ToString())));
        using var stream = new MemoryStream(singlePage.SourceBytes());
        var document = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(stream.AsRandomAccessStream());
        var size = singlePage.Pages[0].Size();
        // The width aims for 200 DPI but is capped so the longer side stays within
        // OcrEngine.MaxImageDimension, with a minimum of 1. For a 210 × 297 mm page, 200 DPI gives
        // about 1653.5, and the cap is MaxImageDimension × 210 / 297.
        var width = (uint)Math.Max(1, Math.Min(size.width / 25.4 * 200, Windows.Media.Ocr.OcrEngine.MaxImageDimension * size.width / Math.Max(size.width, size.height)));
        var bitmap = await RenderAsync(document, 0, width, 12_000_000);
        // The stream is rewound so the decoder reads the PNG from its start.
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using var image = new MemoryStream(); encoder.Save(image); image.Position = 0;
        // The WPF bitmap goes through PNG to produce a Bgra8, premultiplied SoftwareBitmap, which
        // is what the OCR engine is given.
        var decoded = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(image.AsRandomAccessStream());
        using var softwareBitmap = await decoded.GetSoftwareBitmapAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
        var result = await engine.RecognizeAsync(softwareBitmap);
        // A missing TextAngle is reported as 0.
        return new RecognizedPage(index, result.Text, result.Lines.SelectMany(l => l.Words).Select(w =>
        {
            var r = w.BoundingRect;
            // Word boxes are scaled by page size over bitmap size, giving millimetres from the
            // page's top-left, as the searchable layer and data capture read them.
            return new RecognizedWord(w.Text, r.X * size.width / bitmap.PixelWidth, r.Y * size.height / bitmap.PixelHeight, r.Width * size.width / bitmap.PixelWidth, r.Height * size.height / bitmap.PixelHeight);
        }).ToArray(), result.TextAngle ?? 0);
    }

    async Task StartLicenceRefreshAsync()
    {
        licenceRefreshTimer.Tick += OnLicenceRefreshTick;
        // The timer starts before the first refresh is awaited, so a tick can arrive while that
        // refresh is still running.
        licenceRefreshTimer.Start();
        Closed += StopLicenceRefresh;
        await RefreshLicenceQuietlyAsync();
    }
}
