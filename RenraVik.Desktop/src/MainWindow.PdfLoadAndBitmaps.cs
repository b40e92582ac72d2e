/*
 * Opens a source PDF into the window and renders bitmap previews from PDF bytes through the WinRT
 * PDF reader. OpenPathAsync blocks reentry, clears the previous document's state, loads the source
 * both as a job and as a WinRT document, and checks that both report the same page count. It then
 * carries the layout settings forward, fills the page list, and renders the main preview before
 * any thumbnails. Each render helper turns bytes into a single-page WinRT document and passes page
 * 0 to RenderAsync along with a target size and a pixel cap.
 */
using System.Printing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using RenraVik.Core;
using RenraVik.Pdf;
using Windows.Data.Pdf;
using Windows.Storage.Streams;
using Microsoft.Win32;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    internal async Task LoadPdfAsync(string path)
    {
        // A second open is ignored while one is running, and the finally block always clears busy
        // again, including after an error.
        if (busy) return;
        busy = true;
        OpenButton.IsEnabled = false;
        // The local copy is compared with sourceRevision before each thumbnail, so a later open
        // stops this call's thumbnail loop.
        int revision = ++sourceRevision;
        this.revision++;
        debounce.Stop();
        imposed = null;
        plan = null;
        previewDocument = null;
        Guides.Children.Clear();
        ExportButton.IsEnabled = false;
        StatusText.Text = "Opening source and reading page information…";
        try
        {
            // The WinRT renderer opens a fresh stream covering the same retained byte image.
            var opened = await OpenSourcePageAsync(path);
            using MemoryStream imposeStream = new(opened.SourceBytes());
            // PdfDocument depends on its originating stream for the duration of each render,
            // so this stream stays open until the thumbnails below have been produced.
            var renderDocument = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(imposeStream.AsRandomAccessStream());
            // The throw is caught below and shown through Error, so the page list is never filled
            // with counts the renderer cannot match.
            if (renderDocument.PageCount != opened.Pages.Count)
                throw new LayoutException("The preview reader and PDF parser disagree on the page count. Use a fresh PDF from the authoring application.");
            LayoutSettings settings;
            // If the current controls do not parse, the last committed layout is used, or the
            // defaults if none was committed.
            try { settings = ReadSettings(); }
            catch (LayoutException) { settings = committed?.Layout ?? new LayoutSettings(); }
            if (settings.Mode == LayoutMode.Manual)
            {
                // The previous document's coordinates or page references are meaningless
                // for the new workspace; preserve formatting but return to normal layout.
                settings = settings with { Mode = LayoutMode.NUp, ManualItems = Array.Empty<ManualItem>() };
            }
            // Selection goes back to page 0 because the new document may have fewer pages than the
            // old one.
            ApplySettings(settings with { SelectedPage = 0 });
            job = opened;
            OnDocumentOpened();
            RecordReviewedImport(job);
            sideIndex = 0;
            lastOutput = null;
            OpenOutputButton.IsEnabled = LocateButton.IsEnabled = false;
            OutputPathText.Text = "";
            DocumentName.Text = System.IO.Path.GetFileName(path);
            DocumentSummary.Text = $"{job.Pages.Count} pages · {(job.MixedSizes ? "mixed sizes" : "consistent media size")}\nSource retained in memory";
            var items = job.Pages.Select(p =>
            {
                var s = p.Size(BoxKind.Trim);
                // A page counts as landscape only when its trim width is strictly greater than its
                // height, so square pages are listed as portrait. For example, 210 × 297 mm is
                // portrait.
                return new PageItem { Title = PageTitle(job, p.Index), Details = $"{s.WidthMm:0.##} × {s.HeightMm:0.##} mm · {(s.WidthMm > s.HeightMm ? "landscape" : "portrait")}\nPDF rotation {p.Rotation}°", ThumbnailHeight = programPreferences.ThumbnailHeight };
            }).ToArray();
            // updating is true only while the list is repopulated and its first item selected.
            updating = true;
            PageList.ItemsSource = items;
            PageList.SelectedIndex = 0;
            updating = false;
            // Show banded proofs before thumbnails. Thumbnail generation otherwise can
            // occupy the shared Windows worker for a lengthy rendering session, and the
            // user's first preview must not wait behind background document work.
            await RefreshPreviewAsync();
            UpdateLayout();
            if (programPreferences.FitOnOpen) FitClick(this, new());
            else SetZoom(1);

            // Page thumbnails are bounded and stale revisions are discarded.
            for (int i = 0; i < Math.Min(items.Length, 200); i++)
            {
                if (revision != sourceRevision) return;
                PageItem item = items[i];
                item.Thumbnail = await RenderAsync(renderDocument, i, 180, 12_000_000);
            }
            // For example, a 250-page file gets thumbnails for pages 0–199 and this note.
            if (items.Length > 200) DocumentSummary.Text += "\nThumbnails: first 200 pages";
        }
        catch (Exception ex) { Error(ex.Message); }
        finally { busy = false; OpenButton.IsEnabled = true; }
    }

    internal async Task<BitmapSource> PreviewLayoutPageAsync(PdfJob source, LayoutPlan layout, int page)
    {
        // Task.Run moves the export off the UI thread, and only page 0 of the result is rendered.
        byte[] pdf = await Task.Run(() => source.Export(layout, page));
        using MemoryStream renderStream = new(pdf);
        var document = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(renderStream.AsRandomAccessStream());
        return await RenderAsync(document, 0, 1200, 12_000_000);
    }

    internal static async Task<BitmapSource> PrintBitmapAsync(PdfJob source, int page, int dpi, double scale)
    {
        var physical = source.Pages[page].Size(BoxKind.BleedBox);
        // Millimetres are converted to pixels through inches. For example, 210 × 297 mm at 300 dpi
        // and scale 1 gives ceil(2480.3) = 2481 by ceil(3507.9) = 3508, about 8.7 million pixels,
        // which is under the limit.
        double width = Math.Ceiling(physical.WidthMm / 25.4 * dpi * scale);
        double height = Math.Ceiling(physical.HeightMm / 25.4 * dpi * scale);
        if (width * height > 64_000_000)
            throw new LayoutException("This printed page exceeds the 64-million-pixel rendering limit. Choose a lower print resolution or fit it to smaller paper.");

        // Only the chosen page is copied into its own job, so the rendered document has that page
        // at index 0.
        PdfJob isolatedPage = DocumentTools.PreviewPage(source, page);
        using MemoryStream renderStream = new(isolatedPage.SourceBytes());
        var document = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(renderStream.AsRandomAccessStream());
        // Math.Max keeps the requested width at least 1 when a page size or scale rounds to zero.
        return await RenderAsync(document, 0, (uint)Math.Max(1, width), 64_000_000);
    }

    internal async Task<BitmapSource> PrinterPreviewAsync(byte[] bytes)
    {
        using MemoryStream renderStream = new(bytes);
        var document = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(renderStream.AsRandomAccessStream());
        // The given bytes are rendered as-is, and only their first page is used.
        return await RenderAsync(document, 0, 1400, 12_000_000);
    }
}
