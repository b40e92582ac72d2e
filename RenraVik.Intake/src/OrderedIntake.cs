/*
 * Merges chosen pages from in-memory or on-disk PDF inputs into one new document and records where
 * each output page came from. File inputs are first read into CapturedPdf records by CaptureFiles.
 * Merge then validates and clones them in Capture and parses each with PdfJob to resolve its page
 * range and provenance. Only after every input passes does it copy pages with PDFsharp into a
 * fresh PdfDocument. The saved bytes go into a size-capped buffer, are parsed again as a PdfJob,
 * and are returned in an IntakeResult with snapshots, per-page provenance and notes.
 */
using System.Security.Cryptography;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenraVik.Core;
using RenraVik.Pdf;
using DocumentTools = RenraVik.Pdf.DocumentTools;

namespace RenraVik.Intake;

public static class OrderedIntake
{
    public const int MaxPages = 2000;
    public const int MaxEntries = 2000;
    /// <summary>
    /// 256L &lt;&lt; 20 is 268,435,456 bytes, the single limit used for the captured input total,
    /// the per-file read and the saved output.
    /// </summary>
    public const long MaxBytes = 256L << 20;

    // Bounds the in-memory buffer itself rather than trusting any count-based
    // estimate of the output size.
    private sealed class BoundedMemoryStream : MemoryStream
    {
        private readonly long limit;
        public BoundedMemoryStream(long limit) { this.limit = limit; }
        private void Check(int count)
        {
            // The end position of the pending write is checked, not the current length, so writing
            // 100 bytes at position 268,435,400 throws before anything is stored.
            if (Position + count > limit)
                throw new LayoutException("The combined PDF exceeds 256 MB. Split the job into smaller sets.");
        }
        public override void Write(byte[] buffer, int offset, int count) { Check(count); base.Write(buffer, offset, count); }
        public override void Write(ReadOnlySpan<byte> buffer) { Check(buffer.Length); base.Write(buffer); }
        public override void WriteByte(byte value) { Check(1); base.WriteByte(value); }
        /// <summary>
        /// Growing the buffer through SetLength is capped as well, so the limit holds however the
        /// stream is extended.
        /// </summary>
        public override void SetLength(long value)
        {
            if (value > limit) throw new LayoutException("The combined PDF exceeds 256 MB.");
            base.SetLength(value);
        }
    }
    public static IntakeResult Merge(IReadOnlyList<CapturedPdf> inputs, string title = "Combined document")
    {
        // Capture runs before the title check, so id, size and checksum errors are reported ahead
        // of a bad title.
        var captured = Capture(inputs);
        if (string.IsNullOrWhiteSpace(title) || title.Length > 512)
            throw new LayoutException("The combined document title must contain 1–512 characters.");

        var snapshots = new List<SourceSnapshot>();
        var pages = new List<PageProvenance>();
        var prepared = new List<(CapturedPdf Source, PdfJob Job, int[] Indexes)>();
        var notes = new List<string>();
        // In this first pass every input is parsed and its range resolved before any page is
        // copied, so a bad range or page overflow in a late input stops the merge before any
        // output work starts.
        foreach (var source in captured)
        {
            PdfJob job;
            int[] indexes;
            try
            {
                job = PdfJob.FromBytes(source.Bytes, Path.Combine(Path.GetTempPath(), "RenraVik-intake-" + source.Id + ".pdf"));
                // PageRange.Parse returns zero-based indexes into the source's pages; they are
                // shifted to one-based numbers for the snapshot and provenance records.
                indexes = PageRange.Parse(source.Pages, job.Pages.Count, false);
            }
            catch (LayoutException exception)
            {
                // Rewrapping prefixes the parser's message with the input's id and name so the
                // caller can tell which entry failed.
                throw new LayoutException($"Input '{source.Id}' ({source.Name}): {exception.Message}");
            }
            if (indexes.Length == 0) throw new LayoutException("Input '" + source.Id + "' selects no pages. Choose at least one page.");
            // The check runs per input against the pages already accumulated, so 1,990 earlier
            // pages plus a 20-page selection fails at 2,010.
            if (pages.Count + indexes.Length > MaxPages)
                throw new LayoutException("The ordered document exceeds 2,000 pages. Reduce the selected ranges or split it into jobs.");
            var selected = indexes.Select(index => index + 1).ToArray();
            snapshots.Add(new SourceSnapshot(source.Id, source.Name, job.Sha256, job.ByteLength, job.Pages.Count, selected));
            foreach (var pageIndex in indexes)
                pages.Add(new PageProvenance(pages.Count + 1, source.Id, source.Name, job.Sha256, pageIndex + 1));
            prepared.Add((source, job, indexes));
            if (job.AnnotationCount > 0)
                notes.Add("Input '" + source.Id + "' contains links. Links and document-level navigation are not retained in the combined production document.");
        }

        using var output = new PdfDocument();
        // Undefined colour mode: PDFsharp adds no DeviceRGB /Group to the pages, which the colour
        // checks would flag.
        output.Options.ColorMode = PdfColorMode.Undefined;
        output.Info.Title = title;
        output.Info.Creator = "RenraVik ordered document intake";
        // Start at PDF 1.7 and carry the highest version seen among the sources.
        output.Version = 17;
        foreach (var item in prepared)
        {
            // Each input is reopened from its cloned bytes in Import mode, which PDFsharp requires
            // for copying pages into another document; the first-pass PdfJob supplies only
            // metadata.
            using var input = new MemoryStream(item.Source.Bytes, 0, item.Source.Bytes.Length, false);
            using var document = PdfReader.Open(input, PdfDocumentOpenMode.Import);
            output.Version = Math.Max(output.Version, document.Version);
            foreach (var pageIndex in item.Indexes)
            {
                // Pages are appended in the same order the provenance list was built, so output
                // page n matches pages[n-1].
                var copied = DocumentTools.CopyPage(output, document.Pages[pageIndex]);
                // Behavioral parent attributes are not carried into the new
                // document, but visual artwork remains present.
                copied.Elements.Remove("/Annots");
                copied.Elements.Remove("/AA");
            }
        }
        // The 256 MB ceiling is checked again on the merged result.
        using var outputStream = new BoundedMemoryStream(MaxBytes);
        // closeStream false keeps the buffer open for ToArray; if the saved file passes MaxBytes,
        // the LayoutException from BoundedMemoryStream propagates out of Save.
        output.Save(outputStream, closeStream: false);
        // Parsing the merged bytes as a PdfJob gives the result the same hash, byte length and
        // page data that each input carries.
        var merged = PdfJob.FromBytes(outputStream.ToArray(), Path.Combine(Path.GetTempPath(), "RenraVik-combined.pdf"));
        notes.Add("Reading order follows the explicit input list and each page range. No imposition, print approval or colour conversion has been performed.");
        notes.Add("The merge retains page artwork and page boxes. Source document metadata, bookmarks, links, attachments, signatures and PDF/X declarations are not carried into the new document; originals are retained separately.");
        return new IntakeResult(merged, snapshots.AsReadOnly(), pages.AsReadOnly(), notes.AsReadOnly());
    }

    /// <summary>
    /// Captures every input file into memory, then merges the captured bytes.
    /// </summary>
    public static IntakeResult MergeFiles(IReadOnlyList<FilePdf> inputs, string title = "Combined document")
        => Merge(CaptureFiles(inputs), title);

    public static CapturedPdf[] CaptureFiles(IReadOnlyList<FilePdf> inputs)
    {
        // A null list counts as zero entries and is rejected here, which is what makes the later
        // inputs! dereference hold.
        ValidateCount(inputs?.Count ?? 0);
        var opened = new List<GuardedFile>();
        try
        {
            long total = 0; // running total of captured bytes (a repeated file is counted twice)
            foreach (var entry in inputs!)
            {
                if (entry is null) throw new LayoutException("An input entry is missing.");
                // Validation uses the file name rather than the full path, and that file name is
                // also recorded as the captured entry's Name.
                ValidateIdentity(entry.Id, Path.GetFileName(entry.Path), entry.Pages, entry.ExpectedSha256);
                // All files are opened and kept open before any is read, so their lengths are
                // summed across the whole set first.
                var guard = GuardedFile.Open(entry.Path);
                opened.Add(guard);
                // Abort on the declared length itself, before any buffer is allocated.
                total = checked(total + guard.Stream.Length);
                if (total > MaxBytes)
                    throw new LayoutException("The captured input set exceeds 256 MB, including repeated entries. Split the job into smaller sets.");
            }
            // opened[index] lines up with each entry because both follow the order of inputs; each
            // read is bounded by MaxBytes.
            var captured = inputs.Select((entry, index) => new CapturedPdf(
                entry.Id, Path.GetFileName(entry.Path), opened[index].Read(MaxBytes), entry.Pages, entry.ExpectedSha256)).ToArray();
            foreach (var source in captured)
            {
                var expected = source.ExpectedSha256;
                // Hash yields uppercase hex, so the comparison ignores case and lowercase declared
                // checksums also match.
                if (expected is not null && !string.Equals(Hash(source.Bytes), expected, StringComparison.OrdinalIgnoreCase))
                    throw new LayoutException($"Checksum mismatch for '{source.Id}' ({source.Name}). The source has changed or is incomplete; capture the intended revision again.");
            }
            return captured;
        }
        catch (LayoutException)
        {
            // LayoutException passes through unchanged so its specific message is not wrapped in
            // the generic capture message below.
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            throw new LayoutException("Unable to capture all input files. A file is missing, busy, changing or inaccessible. No combined document was created. " + exception.Message);
        }
        finally
        {
            // Every opened guard is disposed on success or failure, including those opened before
            // the error.
            foreach (var guard in opened) guard.Dispose();
        }
    }

    /// <summary>
    /// Copies every input's bytes once up front so no later pass over the
    /// shared array can be corrupted if a caller mutates an element in
    /// place. Checksums are verified against these stable copies so the hash
    /// presented here is of exactly the bytes that will later be parsed. Each
    /// element is a <see cref="CapturedPdf"/> record replaced by a fresh copy
    /// via a <c>with</c> expression, so entry metadata is preserved exactly.
    /// </summary>
    internal static CapturedPdf[] Capture(IReadOnlyList<CapturedPdf> inputs)
    {
        ValidateCount(inputs?.Count ?? 0);
        // Ids are compared case-insensitively, so 'Cover' and 'cover' count as a repeat.
        var identities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var input in inputs!)
        {
            if (input is null || input.Bytes is null) throw new LayoutException("An input entry or its captured PDF bytes is missing.");
            ValidateIdentity(input.Id, input.Name, input.Pages, input.ExpectedSha256);
            if (!identities.Add(input.Id)) throw new LayoutException("Input id '" + input.Id + "' is repeated. Give every list entry its own id, including intentional repeated files.");
            total = checked(total + input.Bytes.Length);
            // Empty byte arrays are rejected here, and the running total is taken from the
            // caller's arrays before any cloning.
            if (input.Bytes.Length == 0 || total > MaxBytes) throw new LayoutException("The captured input set must contain nonempty PDFs totalling at most 256 MB, including repeated entries.");
        }
        // ToArray runs the projection eagerly, so every clone and checksum happens inside Capture
        // and any mismatch throws before Merge receives a result.
        return inputs.Select(input =>
        {
            var buffer = (byte[])input.Bytes.Clone();
            var expected = input.ExpectedSha256;
            if (expected is not null && !string.Equals(Hash(buffer), expected, StringComparison.OrdinalIgnoreCase))
                throw new LayoutException($"Checksum mismatch for '{input.Id}' ({input.Name}). It has changed or is incomplete; recapture and approve the intended revision.");
            return input with { Bytes = buffer };
        }).ToArray();
    }

    internal static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Both bounds are inclusive: 1 and 2,000 entries pass, while 0 and 2,001 fail.
    /// </summary>
    internal static void ValidateCount(int count) { if (count < 1 || count > MaxEntries) throw new LayoutException("Choose 1–2,000 ordered input entries."); }

    /// <summary>
    /// Validates a declared input's identity metadata: id, name, page range and optional checksum.
    /// The per-input captured bytes are validated by
    /// <see cref="Capture(IReadOnlyList{CapturedPdf})"/> / <see cref="CaptureFiles"/>, not here.
    /// </summary>
    internal static void ValidateIdentity(string id, string name, string pages, string? hash)
    {
        // Ids are limited to ASCII letters, digits, hyphens and underscores; Merge also places
        // them in temp file names and in messages.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 80 || id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '_'))
            throw new LayoutException("Each input id must be 1–80 ASCII letters, digits, hyphens or underscores.");
        if (string.IsNullOrWhiteSpace(name) || name.Length > 260 || name.Any(char.IsControl))
            throw new LayoutException("Input '" + id + "' needs a readable name of at most 260 characters.");
        if (string.IsNullOrWhiteSpace(pages) || pages.Length > 8192)
            throw new LayoutException("Input '" + id + "' needs a page range such as 'all', '1-4', 'last..1', 'odd' or '2,2,3'.");
        // A null hash means no checksum was declared; a supplied one must be exactly 64 hex digits
        // in either case.
        if (hash is not null && (hash.Length != 64 || hash.Any(c => !char.IsAsciiHexDigit(c))))
            throw new LayoutException("Input '" + id + "' has an invalid SHA-256 value. Supply exactly 64 hexadecimal characters.");
    }
}
