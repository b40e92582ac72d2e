/*
 * Splits a PDF into consecutive page ranges whose extracted PDFs each stay at or under a byte
 * limit. Every candidate range is measured by extracting it through the shared "extract" tool: a
 * range grows by doubling while it fits, then a binary search finds its last page. The measured
 * parts are held in a NamedPageExtraction plan, whose Save re-verifies them and writes them with
 * both manifests into a new folder.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

public static class PdfSizeSplitter
{
    public sealed record PartInfo(int Number, int FirstPage, int LastPage, long Bytes, string Sha256);

    /// <summary>The measured parts in page order; ReadPart(n) returns a copy of part n's bytes.</summary>
    public sealed class Plan
    {
        internal NamedPageExtraction.Plan Extraction { get; }
        public long MaximumBytes { get; }
        public IReadOnlyList<PartInfo> Parts { get; }
        public string SourceHash => Extraction.SourceSha256;
        internal Plan(NamedPageExtraction.Plan extraction, long maximumBytes, IReadOnlyList<PartInfo> parts) { Extraction = extraction; MaximumBytes = maximumBytes; Parts = parts; }
        public byte[] ReadPart(int number) => Extraction.ReadPart(number);
    }

    /// <summary>
    /// No part exceeds maximumBytes; a single page above it stops the preparation. Sizes are not
    /// strictly monotonic in the page count, so a part may end before the largest range that fits.
    /// </summary>
    public static Plan Prepare(PdfJob source, long maximumBytes, CancellationToken cancellation = default, IProgress<int>? progress = null)
    {
        if (maximumBytes is < 1024 or > 268435456) throw new LayoutException("Choose a part size from 1,024 bytes to 256 MiB.");
        byte[] Extract(int first, int last)
        {
            cancellation.ThrowIfCancellationRequested();
            return DocumentTools.Apply(source, new ToolRequest("extract", $"{first}-{last}")).SourceBytes();
        }
        var results = new List<(NamedPageExtraction.Part, byte[])>(); var parts = new List<PartInfo>();
        for (int first = 1, count = source.Pages.Count; first <= count;)
        {
            var bytes = Extract(first, first);
            if (bytes.Length > maximumBytes) throw new LayoutException($"Page {first} alone needs {bytes.Length} bytes, above the {maximumBytes}-byte limit.");
            // last always fits and beyond never does (or lies past the end).
            int last = first, beyond = count + 1;
            for (int step = 1; last < count; step *= 2)
            {
                int next = Math.Min(count, last + step); var longer = Extract(first, next);
                if (longer.Length > maximumBytes) { beyond = next; break; }
                (last, bytes) = (next, longer);
            }
            while (beyond - last > 1 && beyond <= count)
            {
                int middle = (last + beyond) / 2; var longer = Extract(first, middle);
                if (longer.Length > maximumBytes) beyond = middle; else (last, bytes) = (middle, longer);
            }
            var info = new PartInfo(parts.Count + 1, first, last, bytes.Length, ProductionPackage.Hash(bytes));
            parts.Add(info);
            results.Add((new NamedPageExtraction.Part(info.Number, $"part-{info.Number:0000}.pdf", $"{first}-{last}", last - first + 1, info.Bytes, info.Sha256), bytes));
            progress?.Report(last * 100 / count);
            first = last + 1;
        }
        return new Plan(new NamedPageExtraction.Plan(source.Sha256, "part-{n:0000}.pdf", results), maximumBytes, parts.AsReadOnly());
    }

    /// <summary>Writes the reviewed parts and manifests into the new folder parentFolder/folderName and returns its path.</summary>
    public static string Save(Plan plan, string currentSourceHash, string parentFolder, string folderName, CancellationToken cancellation = default, IProgress<int>? progress = null) =>
        NamedPageExtraction.Save(plan.Extraction, currentSourceHash, parentFolder, folderName, cancellation, progress);
}
