/*
 * Renders single pages of a loaded PDF job through the Windows Runtime PDF API. Every path first
 * extracts one page into its own PDF with DocumentTools.PreviewPage, loads those bytes from a
 * memory stream and rasterises page 0 with RenderAsync under a pixel budget. Scan rendering checks
 * DPI and size limits, then returns raw BGRA bytes. The source view caches one bitmap per job hash
 * and page, and uses a revision counter to drop results of stale requests.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    internal static async Task<ScanPixels> ScanPixelsAsync(PdfJob source, int page, int dpi, CancellationToken cancellation)
    {
        var size = source.Pages[page].Size(BoxKind.Media, 0);
        // Page size is in millimetres, so dividing by 25.4 gives inches and multiplying by DPI
        // gives pixels, rounded up. For example, 210 mm at 300 dpi gives 2480.3, so the width is
        // 2481.
        int width = (int)Math.Ceiling(size.Width / 25.4 * dpi);
        int height = (int)Math.Ceiling(size.Height / 25.4 * dpi);
        bool dpiOutOfRange = dpi < 72 || dpi > 600;
        // Rejects the scan before any rendering work. For example, A4 at 600 dpi is 4961 × 7016,
        // about 34.8 million pixels, so it is refused even though both edges are under 16,000.
        if (dpiOutOfRange || width > 16000 || height > 16000 || (long)width * height > 32000000L)
        {
            throw new LayoutException("This scan exceeds the 32-million-pixel / 16,000-pixel edge limit. Reduce DPI.");
        }

        cancellation.ThrowIfCancellationRequested();
        PdfJob sourcePdf = await Task.Run(() => DocumentTools.PreviewPage(source, page), cancellation);
        using var stream = new MemoryStream(sourcePdf.SourceBytes());
        global::Windows.Data.Pdf.PdfDocument document = await global::Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(stream.AsRandomAccessStream());
        // The output size is read back from the returned bitmap below rather than taken from the
        // computed width and height.
        BitmapSource bitmap = await RenderAsync(document, 0, (uint)width, 32000000);
        cancellation.ThrowIfCancellationRequested();
        // Converting to Bgra32 fixes four bytes per pixel, so the buffer size and stride of width
        // × 4 match the copied data.
        var formatConvertedBitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0.0);
        byte[] pixels = new byte[formatConvertedBitmap.PixelWidth * formatConvertedBitmap.PixelHeight * 4];
        formatConvertedBitmap.CopyPixels(pixels, formatConvertedBitmap.PixelWidth * 4, 0);
        return new ScanPixels(formatConvertedBitmap.PixelWidth, formatConvertedBitmap.PixelHeight, pixels);
    }

    internal async Task ShowSourceAsync()
    {
        if (job is null || !SourceView)
        {
            return;
        }

        // Any newer call bumps the counter, so every await below is followed by a check that this
        // call is still the latest.
        int revision = ++sourceViewRevision;
        PdfJob current = job;
        // If the job has no pages, the upper bound is -1 and Math.Clamp throws, which the catch
        // below reports.
        int page = Math.Clamp(PageList.SelectedIndex, 0, current.Pages.Count - 1);
        string key = current.Sha256 + ":" + page;
        // Cleared so nothing treats the old page as displayed until this render finishes.
        sourceOnScreenKey = null;

        try
        {
            if (sourceBitmapKey != key)
            {
                StatusText.Text = $"Rendering source page {page + 1} with the full MediaBox…";
                PdfJob preview = await Task.Run(() => DocumentTools.PreviewPage(current, page));
                using (var stream = new MemoryStream(preview.SourceBytes()))
                {
                    global::Windows.Data.Pdf.PdfDocument document = await global::Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(stream.AsRandomAccessStream());
                    BitmapSource bitmap = await RenderAsync(document, 0, 2200u, 12000000);
                    // The job, the view mode or a newer request may have changed during the
                    // awaits, so the cache is not updated for a superseded page.
                    if (revision != sourceViewRevision || !ReferenceEquals(current, job) || !SourceView)
                    {
                        return;
                    }

                    sourceBitmap = bitmap;
                    sourceBitmapKey = key;
                }
            }

            if (revision != sourceViewRevision || !ReferenceEquals(current, job) || !SourceView)
            {
                return;
            }

            var size = current.Pages[page].Size(BoxKind.Media, 0);
            // The surface is sized at two units per millimetre, so a 210 mm page is 420 units wide
            // whatever the bitmap resolution.
            SheetSurface.Width = size.Width * 2.0;
            SheetSurface.Height = size.Height * 2.0;
            PreviewImage.Source = sourceBitmap;
            sourceOnScreenKey = key;
            EmptyMessage.Visibility = LayoutErrorPanel.Visibility = Visibility.Collapsed;
            PreviewTitle.Text = PageTitle(current, page) + " · full MediaBox";
            SheetDetails.Text = $"{size.Width:0.##} × {size.Height:0.##} mm · original rotation {current.Pages[page].Rotation}°";
            NavigationText.Text = $"Source {page + 1} / {current.Pages.Count}";
            PreviousButton.IsEnabled = page > 0;
            NextButton.IsEnabled = page < current.Pages.Count - 1;
            DrawGuides();
            StatusText.Text = tapeWindow is not null ? "Masking tape: drag across the source page, then Apply tape to job." : "Source view shows the full MediaBox. Coloured box overlays never print.";
        }
        catch (Exception ex)
        {
            // Only the latest request reports its failure, so an error from a superseded render
            // does not replace a newer page.
            if (revision == sourceViewRevision)
            {
                Error("Source preview could not be drawn: " + ex.Message);
                PreviewImage.Source = null;
                EmptyMessage.Text = "Source preview unavailable\n" + ex.Message;
                EmptyMessage.Visibility = Visibility.Visible;
            }
        }
    }

    private static async Task<BitmapSource> RenderPreviewAsync(PdfJob document, int page, uint width)
    {
        // Out-of-range page numbers are pinned to the first or last page.
        PdfJob preview = await Task.Run(() => DocumentTools.PreviewPage(document, Math.Clamp(page, 0, document.Pages.Count - 1)));
        using var stream = new MemoryStream(preview.SourceBytes());
        global::Windows.Data.Pdf.PdfDocument pdf = await global::Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(stream.AsRandomAccessStream());
        return await RenderAsync(pdf, 0, width, 12000000);
    }
}
