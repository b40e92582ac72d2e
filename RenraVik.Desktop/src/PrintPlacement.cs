/*
 * Prints chosen PDF pages. For each page the paginator reads the trim box size, and PrintPlacement
 * centres it on the printable area. The page is then rendered to a bitmap at that scale and drawn
 * clipped to that area.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal record PrintPlacement(Rect Artwork, Rect Printable, bool Clipped, double Scale)
{
    internal static PrintPlacement Calculate(double widthMm, double heightMm, Size media, Rect printable, bool fit)
    {
        // Rejects NaN, infinite or non-positive sizes before any division or centring.
        if (!double.IsFinite(widthMm) || !double.IsFinite(heightMm) || widthMm <= 0 || heightMm <= 0 ||
            media.Width <= 0 || media.Height <= 0 || printable.Width <= 0 || printable.Height <= 0)
            throw new LayoutException("The printer did not provide usable paper and imageable-area dimensions.");
        // Millimetres become 96-per-inch units, and fit only ever shrinks. A 210 by 297 mm page is
        // 793.7 by 1122.5 units, so on a 700 by 1000 area s = min(1, 0.882, 0.891) = 0.882.
        double w = widthMm * 96 / 25.4,
               h = heightMm * 96 / 25.4,
               s = fit ? Math.Min(1, Math.Min(printable.Width / w, printable.Height / h)) : 1;
        var place = new Rect(printable.X + (printable.Width - w * s) / 2, printable.Y + (printable.Height - h * s) / 2, w * s, h * s);
        // The 0.01 tolerance keeps rounding from flagging a fitted page. Without fit, an oversized
        // page spills past every edge.
        bool clipped = place.Left < printable.Left - .01 || place.Top < printable.Top - .01 ||
                       place.Right > printable.Right + .01 || place.Bottom > printable.Bottom + .01;
        return new(place, printable, clipped, s);
    }
}
sealed class PdfPrintPaginator : DocumentPaginator
{
    PdfJob job; int[] pages; Rect printable; bool fit; int dpi;
    /// <summary>pages are zero-based; media is the paper size and printable its imageable area, both in 96-per-inch units.</summary>
    public PdfPrintPaginator(PdfJob job, int[] pages, Size media, Rect printable, bool fit, int dpi)
    { this.job = job; this.pages = pages; PageSize = media; this.printable = printable; this.fit = fit; this.dpi = dpi; }
    public override bool IsPageCountValid => true;
    public override int PageCount => pages.Length;
    public override Size PageSize { get; set; }
    public override IDocumentPaginatorSource? Source => null;
    public override DocumentPage GetPage(int pageNumber)
    {
        if (pageNumber < 0 || pageNumber >= pages.Length) return DocumentPage.Missing;
        int page = pages[pageNumber];
        var (mediaW, mediaH) = job.Pages[page].Size(BoxKind.TrimBox);
        var place = PrintPlacement.Calculate(mediaW, mediaH, PageSize, printable, fit);
        // Task.Run keeps the async rendering off this thread's synchronization context, so
        // blocking here does not wait on work queued back to it.
        var bitmap = System.Threading.Tasks.Task.Run(() => MainWindow.PrintBitmapAsync(job, page, dpi, place.Scale)).GetAwaiter().GetResult();
        var visual = new DrawingVisual();
        using (var d = visual.RenderOpen())
        {
            d.DrawRectangle(Brushes.White, null, new(new(), PageSize));
            // The page is painted white before clipping, so only the artwork is cut at the
            // printable edge.
            d.PushClip(new RectangleGeometry(printable));
            d.DrawImage(bitmap, place.Artwork);
            d.Pop();
        }
        return new(visual, PageSize, new(new(), PageSize), printable);
    }
}
