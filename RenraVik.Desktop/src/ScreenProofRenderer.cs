/*
 * Renders the screen proof: in reading order the source pages, otherwise the imposed sheets of the
 * layout (exported once). Windows' PDF renderer draws each page as a PNG at the proof's DPI, with
 * its size in millimetres, and the diagonal PROOF watermark is drawn over it at the proof's density.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace RenraVik.App;

internal static class ScreenProofRenderer
{
    internal static async Task<List<ProofPage>> RenderAsync(PdfJob source, LayoutPlan layout, ProofOptions options, Action<string>? progress = null, Func<bool>? cancelled = null)
    {
        var sheets = options.ReaderOrder ? source.SourceBytes() : await Task.Run(() => source.Export(layout));
        var job = options.ReaderOrder ? source : PdfJob.FromBytes(sheets, "proof-sheets.pdf");
        using var stream = new MemoryStream(sheets);
        var document = await PdfDocument.LoadFromStreamAsync(stream.AsRandomAccessStream());
        var pages = new List<ProofPage>();
        for (uint index = 0; index < document.PageCount; index++)
        {
            if (cancelled?.Invoke() == true) throw new OperationCanceledException("Proof rendering was cancelled.");
            progress?.Invoke($"Rendering proof sheet {index + 1} of {document.PageCount}…");
            var (width, height) = job.Pages[(int)index].Size(BoxKind.CropBox);
            using var page = document.GetPage(index);
            using var rendered = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(rendered, new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Ceiling(width / 25.4 * options.Dpi),
                BitmapEncoderId = global::Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId,
                BackgroundColor = global::Windows.UI.Color.FromArgb(255, 255, 255, 255)
            });
            rendered.Seek(0);
            using var png = new MemoryStream();
            await rendered.AsStreamForRead().CopyToAsync(png);
            pages.Add(new ProofPage(Watermark(png.ToArray(), options.Density), width, height));
        }
        return pages;
    }

    /// <summary>Draws "PROOF" corner to corner through the page centre in grey at density % opacity.</summary>
    static byte[] Watermark(byte[] png, double density)
    {
        var image = System.Windows.Media.Imaging.BitmapFrame.Create(new MemoryStream(png), System.Windows.Media.Imaging.BitmapCreateOptions.None, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
        int w = image.PixelWidth, h = image.PixelHeight;
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawImage(image, new Rect(0, 0, w, h));
            var text = new FormattedText("PROOF", System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), Math.Min(w, h) / 4.0,
                new SolidColorBrush(Color.FromArgb((byte)Math.Round(density * 2.55), 128, 128, 128)), 1);
            context.PushTransform(new RotateTransform(-Math.Atan2(h, w) * 180 / Math.PI, w / 2.0, h / 2.0));
            context.DrawText(text, new Point((w - text.Width) / 2, (h - text.Height) / 2));
            context.Pop();
        }
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }
}
