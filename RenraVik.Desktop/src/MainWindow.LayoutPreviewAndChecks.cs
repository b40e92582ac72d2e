#if WINDOWS
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Storage.Streams;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;
/// <summary>Main desktop window and workflow coordination.</summary>
public partial class MainWindow : Window
{
    internal async Task RefreshPreviewAsync()
    {
        debounce.Stop(); int rev = ++revision;
        ExportButton.IsEnabled = false;
        imposed = null;
        if (job is null) { Error("Open or drop a PDF to begin."); return; }
        var currentJob = job;
        if (ProductContext.IsOffice) { await RefreshOfficeDocumentAsync(); return; }
        try
        {
            LayoutPlan nextPlan = Imposer.Create(currentJob.Pages, ReadSettings());
            StatusText.Text = "Building vector PDF preview…";
            await previewGate.WaitAsync();
            byte[] result, output;
            try
            {
                if (rev != revision) return;
                ToolRequest[] jobCommands = commands.ToArray();
                output = await Task.Run(() => currentJob.Export(nextPlan, editingCommands: jobCommands));
                result = output;
                if (nextPlan.Settings.CropMarks && nextPlan.Settings.BoxMarks?.Sets.Any(x => x.Print != x.Preview) == true)
                    result = await Task.Run(() => currentJob.Export(nextPlan, editingCommands: jobCommands, previewMarks: true));
            }
            finally { previewGate.Release(); }
            if (rev != revision) return;
            MemoryStream preview = new(result);
            Windows.Data.Pdf.PdfDocument completePreview;
            try { completePreview = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(preview.AsRandomAccessStream()); }
            catch { preview.Dispose(); throw; }
            if (rev != revision) { preview.Dispose(); return; }
            previewStream?.Dispose();
            previewStream = preview; previewDocument = completePreview; plan = nextPlan; imposed = output;
            sideIndex = Math.Clamp(sideIndex, 0, plan.Sheets.Count - 1); await ShowSideAsync();
            if (rev == revision)
            {
                LayoutErrorPanel.Visibility = Visibility.Collapsed;
                lastLayoutProblem = null;
                ClearProblemHighlight();
                ExportButton.IsEnabled = true;
                CommitHistory(); UpdateMonitor();
                StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x17, 0x30, 0x47));
                StatusText.Text = $"Ready · {plan.Sheets.Count} PDF sides · {plan.BlankCount} blank positions. " +
                    (plan.Settings.Mode == LayoutMode.Fold ? "Keep panels joined at folds. Open Panel map & folding instructions for the numbered sequence; see Monitor for all layout notes." : string.Join(" ", plan.Warnings)) +
                    (job!.AnnotationCount > 0 ? " Link annotations are omitted." : "");
            }
        }
        catch (Exception exception)
        {
            if (rev == revision)
            {
                imposed = null; plan = null; previewDocument = null;
                if (!SourceView) { PreviewImage.Source = null; Guides.Children.Clear(); }
                EmptyMessage.Visibility = Visibility.Collapsed;
                PresentLayoutProblem(exception);
                if (SourceView) await ShowSourceAsync();
            }
        }
    }

    private static async Task<BitmapSource> RenderAsync(Windows.Data.Pdf.PdfDocument document,
        int index, uint width, int maxPixels)
    {
        using var page = document.GetPage((uint)index); using var stream = new InMemoryRandomAccessStream();
        double aspect = page.Size.Height / page.Size.Width;
        uint actualWidth = (uint)Math.Max(1, Math.Min(width, Math.Sqrt(maxPixels / Math.Max(0.01, aspect))));
        await page.RenderToStreamAsync(stream, new Windows.Data.Pdf.PdfPageRenderOptions { DestinationWidth = actualWidth, BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255) });
        stream.Seek(0); using var image = stream.AsStreamForRead();
        BitmapImage result = new(); result.BeginInit(); result.CacheOption = BitmapCacheOption.OnLoad; result.StreamSource = image; result.EndInit(); result.Freeze();
        return result;
    }
    internal async Task<BitmapSource> RenderViewAsync(bool source, int page, DocumentViewState state, PageBoxKind[] selectedBoxes)
    {
        if (!source)
        {
            if (state.Output is null)
                throw new LayoutException("The renravik preview is being rebuilt.");
            using MemoryStream stream = new(state.Output);
            Windows.Data.Pdf.PdfDocument loaded = await Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(stream.AsRandomAccessStream());
            return await RenderAsync(loaded, page, 1800, 12_000_000);
        }
        RenraVik.Pdf.PdfJob owner = state.Source ?? throw new LayoutException("No document is open.");
        BitmapSource image = await ToolBitmapAsync(owner, page, 1800);
        if (selectedBoxes.Length == 0) return image;
        SourcePage sourcePage = owner.Pages[page];
        var (pageWidth, rotation) = sourcePage.Size(BoxKind.MediaBox, 0);
        double scale = image.PixelWidth / pageWidth;
        var visual = new DrawingVisual();
        using (var drawing = visual.RenderOpen())
        {
            drawing.DrawImage(image, new Rect(0, 0, image.PixelWidth, image.PixelHeight));
            foreach (PageBoxKind kind in selectedBoxes)
            {
                DisplayBox displayed = PageGeometry.Box(sourcePage, kind);
                PageRectangle rectangle = PageGeometry.Project(displayed.Bounds, PageGeometry.Upright(sourcePage), rotation);
                Pen pen = new((Brush)new BrushConverter().ConvertFromString(BoxColours[kind].Colour)!, 2);
                if (!displayed.Explicit) pen.DashStyle = DashStyles.Dash;
                drawing.DrawRectangle(null, pen, new Rect(rectangle.X * scale, rectangle.Y * scale, rectangle.Width * scale, rectangle.Height * scale));
            }
        }
        RenderTargetBitmap result = new(image.PixelWidth, image.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        result.Render(visual); result.Freeze(); return result;
    }

    internal async Task RunPrintChecksAsync()
    {
        var input = RequireJob(); int rev = ++checkRevision;
        var options = ReadCheckOptions();
        LayoutSettings? settings = null; string? settingsProblem = null;
        try { settings = ReadSettings(); } catch (LayoutException exception) { settingsProblem = exception.Message; }
        checkSummary.Text = "Checking page boundaries and PDF resources…";
        var report = await Task.Run(() => PrintInspection.Check(input, options, settings));
        if (rev != checkRevision || !ReferenceEquals(input, job))
        {
            checkSummary.Text = "The PDF or settings changed while checking. Run checks again.";
            return;
        }
        if (settingsProblem is not null)
        {
            report = report with { Items = report.Items.Concat([new PrintCheck(CheckOutcome.Fail, "Layout value needs correcting", settingsProblem)]).ToArray() };
        }
        printReport = report; checkSummary.Text = report.Summary; PopulateChecks();
    }
}
#endif
