/*
 * The comparison engine behind DocumentComparisonWorker and DocumentComparisonReports. Two PDF
 * snapshots of at most 24 pages and 16 MiB each are compared pair by pair, following an explicit
 * page pairing in which every page of each side appears exactly once and an empty side marks an
 * unmatched page. Text is read with PdfReading.PageText and compared line by line (at most 16,000
 * characters a page and a 1,000,000-cell diff matrix); unmapped glyphs, empty pages and limits
 * give their own states, never "Equal". Pixels come from the caller's render delegate at one scale
 * for both sides; a pixel changes when a B, G or R channel differs by more than Threshold, and the
 * overlay shows it red on a pale copy of the page. Nothing here proves two documents equivalent.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DesktopInterchange;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// Every public entry point that takes a pairing runs Check first. Compare then runs Text and
/// Pixels for each paired page and builds a Review that Summary flattens into a table.
/// </summary>
public static class DocumentComparison
{
    const int MaximumPages = 24, MaximumText = 16_000, MaximumCells = 1_000_000;
    /// <summary>
    /// That is 16,777,216 bytes for each PDF.
    /// </summary>
    const long MaximumBytes = 16 * 1024 * 1024;

    /// <summary>Threshold is the 0–255 channel difference a pixel must exceed to count as changed.</summary>
    public sealed record Options(string Title = "PDF comparison", int Threshold = 24, bool IgnoreWhitespace = false)
    {
        /// <summary>
        /// Check accepts 1 second to 1 hour. As a serialized property, Timeout is also part of the
        /// saved settings and the Fingerprint.
        /// </summary>
        public TimeSpan Timeout { get; init; } = TimeSpan.FromMinutes(5);
    }
    /// <summary>1-based page numbers; null marks the unmatched side.</summary>
    public sealed record Pair(int? Left, int? Right, string Note = "");
    public sealed record Source(string Name, string Sha256, int Pages);
    /// <summary>
    /// Kind is "Equal", "Removed" or "Added". The side that does not apply holds an empty string.
    /// </summary>
    public sealed record Line(string Kind, string Left, string Right);
    public sealed record TextResult(string State, string[] Findings, Line[] Lines);
    /// <summary>
    /// X and Y are inclusive, Right and Bottom are exclusive, and all four are null when no pixel
    /// changed. OverlayBgra holds Width × Height × 4 bytes in BGRA order, unlike the RGBA input.
    /// </summary>
    public sealed record VisualResult(int Width, int Height, int ChangedPixels, double ChangedPercent, int? X, int? Y, int? Right, int? Bottom, bool DimensionsDiffer, byte[] OverlayBgra);
    /// <summary>
    /// Order is the 1-based position of the pair in the pairing.
    /// </summary>
    public sealed record PageResult(int Order, Pair Pair, string State, TextResult Text, VisualResult? Visual, string[] Findings);
    public sealed record Review(string Fingerprint, Options Settings, Source Left, Source Right, PageResult[] Pages, string[] Findings);
    /// <summary>Opaque RGBA pixels, four bytes a pixel.</summary>
    public sealed record Raster(int Width, int Height, byte[] Pixels);

    /// <summary>Pairs page i with page i; the longer document's extra pages stay unmatched.</summary>
    public static Pair[] IndexPairs(PdfJob left, PdfJob right) =>
        Enumerable.Range(1, Math.Max(left.Pages.Count, right.Pages.Count))
            .Select(i => new Pair(i <= left.Pages.Count ? i : null, i <= right.Pages.Count ? i : null)).ToArray();

    /// <summary>
    /// An unmatched side is written as an empty cell.
    /// </summary>
    public static Table PairTable(Pair[] pairs) => new(["LeftPage", "RightPage", "Note"],
        pairs.Select(p => new[] { p.Left?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", p.Right?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", p.Note ?? "" }).ToList());

    /// <summary>
    /// Visual columns stay empty for unmatched pages. The Findings column joins page findings
    /// before text findings.
    /// </summary>
    public static Table Summary(Review review) => new(["Order", "LeftPage", "RightPage", "Note", "State", "TextState", "ChangedPixels", "ChangedPercent", "DimensionsDiffer", "Findings"],
        review.Pages.Select(p => new[] { p.Order.ToString(System.Globalization.CultureInfo.InvariantCulture), p.Pair.Left?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", p.Pair.Right?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", p.Pair.Note ?? "", p.State, p.Text.State,
            p.Visual?.ChangedPixels.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", p.Visual?.ChangedPercent.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) ?? "", p.Visual is null ? "" : p.Visual.DimensionsDiffer ? "Yes" : "No",
            string.Join(" | ", p.Findings.Concat(p.Text.Findings)) }).ToList());

    /// <summary>
    /// Writes a version 1 .pdfcomparison ZIP: both original PDFs plus comparison.json with their
    /// names, SHA-256 values and page counts, the settings and the pairing. An existing file is
    /// never replaced.
    /// </summary>
    public static void Save(string path, PdfJob left, PdfJob right, Options settings, Pair[] pairs, CancellationToken token = default)
    {
        Check(left, right, settings, pairs);
        // Existing paths are refused before any archive data is written.
        if (File.Exists(path) || Directory.Exists(path)) throw new LayoutException("Choose a new .pdfcomparison filename.");
        // The manifest is serialized before the archive is opened.
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new { Version = 1, Left = Describe(left), Right = Describe(right), Settings = settings, Pairs = pairs }, new JsonSerializerOptions { WriteIndented = true });
        Tabular.AtomicWrite(path, stream =>
        {
            // leaveOpen is true, so the stream stays under the control of AtomicWrite.
            using var zip = new ZipArchive(stream, ZipArchiveMode.Create, true);
            // Cancellation is checked before each of the three entries.
            foreach (var (name, bytes) in new[] { ("left.pdf", left.SourceBytes()), ("right.pdf", right.SourceBytes()), ("comparison.json", manifest) })
            {
                token.ThrowIfCancellationRequested();
                using var entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
                entry.Write(bytes);
            }
        }, token);
    }

    public static async Task<Review> Compare(PdfJob left, PdfJob right, Options options, Pair[] pairs,
        Func<PdfJob, int, CancellationToken, Task<Raster>> render, CancellationToken token)
    {
        // After Check, every page number lies within range, so the l - 1 and r - 1 indexing below
        // cannot fail.
        Check(left, right, options, pairs);
        var pages = new List<PageResult>();
        for (int i = 0; i < pairs.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            var pair = pairs[i];
            // Check forbids pairs where both sides are null. When Left is set, Right is missing;
            // otherwise Left is missing. Unmatched pairs skip text extraction and rendering, so
            // their Visual stays null.
            if (pair.Left is not int l || pair.Right is not int r)
            {
                string missing = pair.Left is int only ? $"Left page {only} has no right-hand page." : $"Right page {pair.Right} has no left-hand page.";
                pages.Add(new(i + 1, pair, "Unmatched", new("Unmatched", [missing], []), null, [missing]));
                continue;
            }
            var findings = new List<string>();
            var (leftPage, rightPage) = (left.Pages[l - 1], right.Pages[r - 1]);
            // The && operators bind tighter than ||, so each side tests its own CropBox against
            // its own MediaBox.
            if (leftPage.CropBox is { } lc && lc != leftPage.MediaBox || rightPage.CropBox is { } rc && rc != rightPage.MediaBox)
                findings.Add("A CropBox is smaller than the MediaBox; the full MediaBox is compared, including content outside the crop.");
            if ((leftPage.CropBox ?? leftPage.MediaBox) != (rightPage.CropBox ?? rightPage.MediaBox))
                findings.Add("CropBox coordinates differ between the two pages.");
            var text = Text(left, l - 1, right, r - 1, options.IgnoreWhitespace);
            token.ThrowIfCancellationRequested();
            // Left is rendered before right, one after the other, and both go through the same
            // delegate.
            var visual = Pixels(await render(left, l - 1, token), await render(right, r - 1, token), options.Threshold);
            bool pixelsChanged = visual.ChangedPixels > 0 || visual.DimensionsDiffer;
            if (visual.DimensionsDiffer) findings.Add($"Rendered sizes differ; pixels outside the smaller page count against white.");
            // Any text change or pixel change makes the page "Changed". Otherwise "Equal" or
            // "NoText" text gives "Unchanged". "LimitExceeded" or "Unavailable" text gives
            // "Review", even when the pixels match.
            string state = text.State == "Changed" || pixelsChanged ? "Changed" : text.State is "Equal" or "NoText" ? "Unchanged" : "Review";
            pages.Add(new(i + 1, pair, state, text, visual, [.. findings]));
        }
        string[] summary = [
            $"{pages.Count(p => p.Pair.Left is not null && p.Pair.Right is not null)} paired pages: {pages.Count(p => p.State == "Changed")} changed, {pages.Count(p => p.Text.State == "Changed")} with text changes, {pages.Count(p => p.Visual is { } v && (v.ChangedPixels > 0 || v.DimensionsDiffer))} with pixel changes, {pages.Count(p => p.State == "Review")} to review.",
            $"{pages.Count(p => p.State == "Unmatched")} unmatched pages.",
            "A result without differences is not proof that the documents are equivalent; signatures, metadata, tags, bookmarks, layers and attachments are not compared."];
        // The fingerprint covers the content hashes, options and pairing, but not file names, so
        // renamed copies fingerprint the same.
        return new Review(Fingerprint(left, right, options, pairs), options, Describe(left), Describe(right), [.. pages], summary);
    }

    static Source Describe(PdfJob job) => new(Path.GetFileName(job.SourcePath), job.Sha256, job.Pages.Count);

    static string Fingerprint(PdfJob left, PdfJob right, Options options, Pair[] pairs) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { Left = left.Sha256, Right = right.Sha256, options, pairs })));

    static void Check(PdfJob left, PdfJob right, Options options, Pair[] pairs)
    {
        if (options is null || string.IsNullOrWhiteSpace(options.Title) || options.Title.Length > 200 || options.Threshold is < 0 or > 255
            || options.Timeout < TimeSpan.FromSeconds(1) || options.Timeout > TimeSpan.FromHours(1))
            throw new LayoutException("Use a title of 1–200 characters, a threshold of 0–255 and a timeout from one second to one hour.");
        foreach (var job in new[] { left, right })
            if (job.Pages.Count is < 1 or > MaximumPages || job.ByteLength > MaximumBytes)
                throw new LayoutException("Each compared PDF must have 1–24 pages and at most 16 MiB.");
        if (pairs is null || pairs.Length == 0 || pairs.Any(p => p is null || p.Left is null && p.Right is null || (p.Note?.Length ?? 0) > 500))
            throw new LayoutException("Every page pair needs a left or right page and a note of at most 500 characters.");
        // Each page must be used once and in range. For example, with three left pages, the left
        // sides 1, 3, null, 2 pass, while 1, 1, 2 fails the distinct count.
        bool Once(IEnumerable<int?> pages, int count) { var used = pages.OfType<int>().ToList(); return used.Count == count && used.Distinct().Count() == count && used.All(p => p >= 1 && p <= count); }
        if (!Once(pairs.Select(p => p.Left), left.Pages.Count) || !Once(pairs.Select(p => p.Right), right.Pages.Count))
            throw new LayoutException("Map every left and right page exactly once; leave a side empty for an unmatched page.");
    }

    static TextResult Text(PdfJob left, int leftIndex, PdfJob right, int rightIndex, bool ignoreWhitespace)
    {
        string a, b;
        // An extraction error from PageText is reported as a text limit rather than ending the
        // comparison.
        try { (a, b) = (PdfReading.PageText(left, leftIndex), PdfReading.PageText(right, rightIndex)); }
        catch (LayoutException e) { return new("LimitExceeded", [e.Message], []); }
        // Size is checked first, then U+FFFD replacement characters, then emptiness. A page pair
        // where only one side is empty is still compared.
        if (a.Length > MaximumText || b.Length > MaximumText) return new("LimitExceeded", ["Page text exceeds 16,000 characters; text was not compared."], []);
        if (a.Contains('\uFFFD') || b.Contains('\uFFFD')) return new("Unavailable", ["Some text uses fonts outside the supported Unicode mapping; text was not compared."], []);
        if (a.Length == 0 && b.Length == 0) return new("NoText", ["Neither page has extractable text."], []);
        // Carriage returns are removed so that CRLF and LF agree. With IgnoreWhitespace, runs
        // collapse to single spaces ("  a \t b " becomes "a b") and blank lines are dropped.
        string[] Lines(string text) => text.Replace("\r", "").Split('\n')
            .Select(line => ignoreWhitespace ? string.Join(' ', line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)) : line)
            .Where(line => !ignoreWhitespace || line.Length > 0).ToArray();
        string[] x = Lines(a), y = Lines(b);
        // The matrix has (lines + 1) cells per side. For example, 999 × 999 lines needs exactly
        // 1,000,000 cells and passes, while 1000 × 999 lines exceeds the limit. The product is
        // computed in long.
        if ((long)(x.Length + 1) * (y.Length + 1) > MaximumCells) return new("LimitExceeded", ["The line difference would exceed 1,000,000 cells; text was not compared."], []);
        // Longest common subsequence from the end, then a forward walk emits the edit script.
        var lcs = new int[x.Length + 1, y.Length + 1];
        // lcs[i, j] is the common-subsequence length of x[i..] and y[j..]. The extra row and
        // column stay 0.
        for (int i = x.Length - 1; i >= 0; i--)
            for (int j = y.Length - 1; j >= 0; j--)
                lcs[i, j] = x[i] == y[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
        var lines = new List<Line>();
        int p = 0, q = 0;
        // On a tie the walk prefers Removed, so removals come before additions within a block. For
        // example, [a, b] against [a, c] gives Equal a, Removed b, Added c.
        while (p < x.Length || q < y.Length)
        {
            if (p < x.Length && q < y.Length && x[p] == y[q]) lines.Add(new("Equal", x[p++], y[q++]));
            else if (p < x.Length && (q == y.Length || lcs[p + 1, q] >= lcs[p, q + 1])) lines.Add(new("Removed", x[p++], ""));
            else lines.Add(new("Added", "", y[q++]));
        }
        // Removed and Added lines are counted separately, so one replaced line reports 2 differing
        // lines.
        int changed = lines.Count(l => l.Kind != "Equal");
        return changed == 0 ? new("Equal", [], [.. lines]) : new("Changed", [$"{changed} text lines differ."], [.. lines]);
    }

    static VisualResult Pixels(Raster left, Raster right, int threshold)
    {
        // The dimension checks run before the byte-length product, so Width × Height × 4 stays
        // well within int range.
        foreach (var raster in new[] { left, right })
            if (raster is null || raster.Width is < 1 or > 4096 || raster.Height is < 1 or > 4096 || (long)raster.Width * raster.Height > 1_500_000 || raster.Pixels?.Length != raster.Width * raster.Height * 4)
                throw new LayoutException("Comparison rendering returned an invalid raster.");
        // The overlay covers the larger extent of both rasters, and a pixel missing on either side
        // reads as white (255).
        int width = Math.Max(left.Width, right.Width), height = Math.Max(left.Height, right.Height);
        var overlay = new byte[width * height * 4];
        int changed = 0, minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int o = (y * width + x) * 4;
                bool differs = false;
                // Only the first three channels are compared, so alpha is ignored. A pixel that is
                // black on both sides fades to 255 - 255 / 4 = 192, and white stays 255.
                for (int c = 0; c < 3; c++)
                {
                    int a = x < left.Width && y < left.Height ? left.Pixels[(y * left.Width + x) * 4 + c] : 255;
                    int b = x < right.Width && y < right.Height ? right.Pixels[(y * right.Width + x) * 4 + c] : 255;
                    differs |= Math.Abs(a - b) > threshold;
                    // RGBA source channel c goes to BGRA position 2 - c, faded to a quarter of its depth.
                    overlay[o + 2 - c] = (byte)(255 - (255 - (a + b) / 2) / 4);
                }
                overlay[o + 3] = 255;
                if (!differs) continue;
                // A changed pixel overwrites the faded copy with opaque red in BGRA.
                overlay[o] = 0; overlay[o + 1] = 0; overlay[o + 2] = 255;
                changed++;
                (minX, minY, maxX, maxY) = (Math.Min(minX, x), Math.Min(minY, y), Math.Max(maxX, x), Math.Max(maxY, y));
            }
        bool any = changed > 0;
        // The percentage is taken over the combined area. For example, 1,500 changed pixels on
        // 1,000 × 1,500 gives 0.1. The + 1 makes Right and Bottom exclusive.
        return new(width, height, changed, Math.Round(changed * 100.0 / (width * height), 3), any ? minX : null, any ? minY : null, any ? maxX + 1 : null, any ? maxY + 1 : null,
            left.Width != right.Width || left.Height != right.Height, overlay);
    }
}
