/*
 * Builds one of two synthetic PDFs from random lines drawn with a fixed seed, so each index always
 * gives the same drawing. It then measures every page extracted alone and returns the document
 * with a recommended size limit in MiB. Cancellation is checked per page and every 100 lines.
 */
using System.IO;
using System.Threading;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using RenraVik.Pdf;

namespace RenraVik.App;

internal static class SizeSplitExamples
{
    internal sealed record Example(PdfJob Job, decimal RecommendedMiB);

    internal static Example Create(int index, CancellationToken cancellation)
    {
        if (index is not (1 or 2)) throw new ArgumentOutOfRangeException(nameof(index));
        using var document = new PdfDocument();
        // The seed is 774 or 775, which makes the output repeatable.
        var random = new Random(773 + index);
        var pages = index == 1 ? 24 : 16;
        document.Info.Title = index == 1 ? "SYNTHETIC mixed-page board pack" : "SYNTHETIC oversized-page archive";
        for (var page = 0; page < pages; page++)
        {
            cancellation.ThrowIfCancellationRequested();
            var current = document.AddPage();
            // Pages 0, 3, 6 and so on are 595 by 842 points; the rest are 420 by 595.
            current.Width = XUnit.FromPoint(page % 3 == 0 ? 595 : 420);
            current.Height = XUnit.FromPoint(page % 3 == 0 ? 842 : 595);
            using var drawing = XGraphics.FromPdfPage(current);
            // On example 2, page 7 gets 6000 lines. Every other page gets 90 plus (page mod 6)
            // times 120, so page 5 draws 690.
            var operations = index == 2 && page == 7 ? 6000 : 90 + page % 6 * 120;
            for (var operation = 0; operation < operations; operation++)
            {
                if (operation % 100 == 0) cancellation.ThrowIfCancellationRequested();
                drawing.DrawLine(XPens.DarkBlue, random.NextDouble() * 400, random.NextDouble() * 560, random.NextDouble() * 400, random.NextDouble() * 560);
            }
        }
        using var stream = new MemoryStream();
        document.Save(stream, false);
        var source = PdfJob.FromBytes(stream.ToArray(), "synthetic-size-split-example-" + index + ".pdf");
        long largest = 0;
        for (var page = 1; page <= pages; page++)
        {
            cancellation.ThrowIfCancellationRequested();
            // Keeps the largest byte length among the single-page extractions.
            largest = Math.Max(largest, DocumentTools.Apply(source, new("extract", page.ToString(System.Globalization.CultureInfo.InvariantCulture))).ByteLength);
        }
        // Example 1 adds 100 bytes to the largest page, converts to MiB and rounds up to six
        // decimals: 50000 gives 50100/1048576 ≈ 0.0477791, which becomes 0.04778. Example 2 always
        // uses 0.004.
        var recommended = index == 1 ? Math.Ceiling((largest + 100m) / 1048576m * 1000000m) / 1000000m : .004m;
        return new(source, recommended);
    }
}
