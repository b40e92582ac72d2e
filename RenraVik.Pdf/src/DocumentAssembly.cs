/*
 * Turns a list of source ranges into an exact ordered list of pages, then builds one new PDF from
 * such a list. Map resolves each range to 1-based pages of one source and either joins the ranges
 * end to end or takes one page from each range in turn. Prepare checks a page map against the
 * sources and reopens only the sources it uses. It copies each mapped page and its label into the
 * output and returns the document, a copy of the map and a JSON journal. Both methods rely on
 * ValidateSources, so source ids are unique and every map entry resolves to exactly one source.
 */
using System.Linq;
using System.Text.Json;
using PdfSharp.Pdf;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>One open document available to the assembly page picker.</summary>
public sealed record AssemblySource(string Id, string Name, PdfJob Document);

/// <summary>One ordered source range. Ranges are concatenated in the user's displayed order.</summary>
public sealed record AssemblyRange(string SourceId, string Pages = "all", bool Reverse = false);

/// <summary>One exact page in the output: source revision plus 1-based page.</summary>
public sealed record AssemblyPage(string SourceId, int Page);

/// <summary>The exact input revisions, cleanly copied artwork, map and recovery receipt for an assembly job.</summary>
public sealed record DocumentAssemblyResult(PdfJob Document, AssemblyPage[] Map, string Journal);

/// <summary>Nonrandom map mode: concatenate complete ranges or interleave them page by page.</summary>
public static class DocumentAssembly
{
    /// <summary>Build the exact page sequence before any cleanly rebuilt artifact is written.</summary>
    public static AssemblyPage[] Map(IReadOnlyList<AssemblySource> sources, IReadOnlyList<AssemblyRange> ranges,
        AssemblyOrder order, AssemblyRemainder remainder)
    {
        // Enum.IsDefined rejects integer values cast to the enums that match no named member.
        if (!Enum.IsDefined(order) || !Enum.IsDefined(remainder)) throw new LayoutException("Choose an assembly order and unequal-count policy.");
        if (ranges.Count is < 1 or > 200) throw new LayoutException("Add between 1 and 200 source ranges.");

        ValidateSources(sources);

        AssemblyPage[][] streams = ranges.Select(r =>
        {
            // Because ValidateSources has already rejected duplicate ids, this matches at most one
            // source; a range naming an unknown id fails here.
            AssemblySource source = sources.SingleOrDefault(s => s.Id == r.SourceId)
                ?? throw new LayoutException("A mapping row refers to a document that is no longer open.");
            // The parsed indices are 0-based and are shifted to the 1-based numbering that
            // AssemblyPage and Prepare use.
            AssemblyPage[] pages = PageRange.Parse(r.Pages, source.Document.Pages.Count, false)
                .Select(p => new AssemblyPage(r.SourceId, p + 1)).ToArray();
            // Reversing applies only within this range's own pages, never to the order of the
            // ranges.
            return r.Reverse ? pages.Reverse().ToArray() : pages;
        }).ToArray();

        // No blank or duplicated fill: an inaccessible revision stream can never be fabricated or borrowed.
        if (order is AssemblyOrder.Interleave && remainder is AssemblyRemainder.Strict
            && streams.Select(s => s.Length).Distinct().Count() > 1)
        {
            throw new LayoutException("Interleave inputs have unequal page counts. Correct the ranges, or explicitly choose Append remaining pages; no page was dropped or blank invented.");
        }

        // Interleave takes the i-th page of every stream still long enough at that index. With
        // streams A of 3 pages and B of 1 page, the output is A1, B1, A2, A3. Under a non-strict
        // policy, shorter streams simply drop out once they run out.
        AssemblyPage[] result = order is AssemblyOrder.Interleave
            ? Enumerable.Range(0, streams.Max(s => s.Length))
                .SelectMany(i => streams.Where(s => i < s.Length).Select(s => s[i])).ToArray()
            : streams.SelectMany(s => s).ToArray();
        // The limit is checked after expansion because up to 200 ranges over large documents can
        // exceed it even when each range is small.
        if (result.Length is < 1 or > 2000) throw new LayoutException("The assembled result must contain 1–2,000 pages.");
        return result;
    }

    private static void ValidateSources(IReadOnlyList<AssemblySource> sources)
    {
        // Ids must be non-blank and distinct, and there must be one to eight sources.
        if (sources.Count is < 1 or > 8 || sources.Any(s => string.IsNullOrWhiteSpace(s.Id)) || sources.Select(s => s.Id).Distinct().Count() != sources.Count)
            throw new LayoutException("Use one to eight uniquely identified open documents.");
    }

    /// <summary>Validate a wholly explicit page map, read every required revision and produce one cleanly rebuilt PDF.</summary>
    public static DocumentAssemblyResult Prepare(IReadOnlyList<AssemblySource> sources, IReadOnlyList<AssemblyPage> map, string name = "Assembled.pdf")
    {
        ValidateSources(sources);
        if (map.Count is < 1 or > 2000) throw new LayoutException("The assembled result must contain 1–2,000 pages.");
        // Every entry is checked against its source before any bytes are read, so a bad map fails
        // before anything is opened.
        foreach (AssemblyPage entry in map)
        {
            AssemblySource source = sources.SingleOrDefault(s => s.Id == entry.SourceId) ?? throw new LayoutException("Unknown source document in page map.");
            if (entry.Page < 1 || entry.Page > source.Document.Pages.Count) throw new LayoutException($"Source page is outside the document: {source.Name} page {entry.Page}");
        }

        Dictionary<string, (MemoryStream Stream, PdfDocument Document, string?[] Names)> inputs = new();
        try
        {
            // Only sources that the map references are opened. Each is reopened from its own bytes
            // in Import mode so that its pages can be copied.
            foreach (AssemblySource source in sources.Where(s => map.Any(m => m.SourceId == s.Id)))
            {
                MemoryStream stream = new(source.Document.SourceBytes());
                try
                {
                    PdfDocument document = PdfSharp.Pdf.IO.PdfReader.Open(stream, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                    // The document is not yet in inputs, so the finally block would miss it; it is
                    // disposed here, and the catch below disposes the stream.
                    if (!PageNames.TryRead(document, out string?[]? names))
                    {
                        document.Dispose();
                        throw new LayoutException($"The source '{source.Name}' has styled, sparse or nested page labels. Review and explicitly replace these in Bookmarks & page labels before assembly; its numbering was not silently discarded.");
                    }
                    // No labels gives an all-null array sized to the page count, so the index
                    // lookups below stay valid.
                    inputs[source.Id] = (stream, document, names ?? new string?[document.PageCount]);
                }
                catch { stream.Dispose(); throw; }
            }

            using PdfDocument output = new();
            // The output takes the highest version among the opened sources.
            output.Version = inputs.Values.Max(i => i.Document.Version);
            List<string?> labels = new();
            foreach (AssemblyPage entry in map)
            {
                var input = inputs[entry.SourceId];
                DocumentTools.CopyPage(output, input.Document.Pages[entry.Page - 1]);
                // Unlabeled pages add an empty string so that the labels list keeps exactly one
                // entry per output page.
                labels.Add(input.Names[entry.Page - 1] ?? "");
            }
            PageNames.Write(output, labels);
            output.Info.Title = Path.GetFileNameWithoutExtension(name);
            using MemoryStream bytes = new();
            output.Save(bytes, false);

            // Path.GetFileName drops any directory part of name, so the path always lies directly
            // in the temp folder.
            PdfJob job = PdfJob.FromBytes(bytes.ToArray(), Path.Combine(Path.GetTempPath(), Path.GetFileName(name)));
            string json = JsonSerializer.Serialize(new
            {
                schema = "RenraVik.DocumentAssembly/1",
                sources = sources.Where(s => inputs.ContainsKey(s.Id)).Select(s => new { s.Id, s.Name, s.Document.Sha256 }),
                pages = map,
                outputSha256 = job.Sha256,
                notice = "Exact source revisions and ordered page map. Page artwork and labels copied; document-level bookmarks, links, tags and signatures are not merged or certified. Review the resulting PDF.",
            });
            return new DocumentAssemblyResult(job, map.ToArray(), json);
        }
        finally
        {
            // Runs on success or failure and releases every opened source document and its stream;
            // the job is built from bytes.ToArray(), a separate array.
            foreach (var input in inputs.Values) { input.Document.Dispose(); input.Stream.Dispose(); }
        }
    }
}
