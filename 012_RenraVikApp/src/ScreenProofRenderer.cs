/*
 * Renders the imposed sheets of a layout for the screen proof: the sheets are exported once, then
 * Windows' PDF renderer draws each one as a PNG at the proof's DPI, with its size in millimetres.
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
        var sheets = await Task.Run(() => source.Export(layout));
        var job = PdfJob.FromBytes(sheets, "proof-sheets.pdf");
        using var stream = new MemoryStream(sheets);
        var document = await PdfDocument.LoadFromStreamAsync(stream.AsRandomAccessStream());
        var pages = new List<ProofPage>();
        for (uint index = 0; index < document.PageCount; index++)
        {
            if (cancelled?.Invoke() == true) throw new OperationCanceledException("Proof rendering was cancelled.");
            progress?.Invoke($"Rendering proof sheet {index + 1} of {document.PageCount}…");
            var (width, height) = job.Pages[(int)index].Size();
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
            pages.Add(new ProofPage(png.ToArray(), width, height));
        }
        return pages;
    }
}
