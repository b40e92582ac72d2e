/*
 * Stamps one continuous number sequence onto chosen pages of up to twenty PDF sources and writes
 * the stamped copies into a new folder. Prepare validates the plan and checks each row's recorded
 * fingerprint against its source. It computes every page label in source order first, then renders
 * each document through DocumentTools and keeps the stamped bytes in memory inside a Plan. Save
 * must follow Prepare: it rechecks source fingerprints, verifies each held PDF by hash and page
 * count, and writes PDFs and manifests into a staging folder that is renamed into place only after
 * everything succeeded. SaveSpecification and OpenSpecification store plans as JSON, and both pass
 * through Validate.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Transactional stamping of several captured PDF inputs, sharing one source-order sequence.</summary>
public static class StampBatch
{
    /// <summary>
    /// Start is the first number stamped in the whole batch, Increment the step between consecutive
    /// stamped pages across all inputs, and Digits the zero-padded width used for {bates}.
    /// </summary>
    public sealed record Options(
        string Template = "{case}{bates}", long Start = 1, long Increment = 1, int Digits = 6,
        double LeftMm = 10, double TopMm = 10, int PointSize = 10);
    /// <summary>
    /// Pages is range text parsed against the source's page count; SourceSha256 must match the
    /// source both at Prepare and at Save.
    /// </summary>
    public sealed record Row(string Name, string Pages, string Exhibit, string CaseReference,
        string SourceSha256);
    public sealed record Input(Row Row, PdfJob Source);
    public sealed record Specification(int Version, Options Settings, Row[] Rows);
    /// <summary>
    /// Page is 1-based, Number is the sequence value and Text is the rendered label.
    /// </summary>
    public sealed record PageStamp(int Page, long Number, string Text);
    /// <summary>
    /// Number is the 1-based batch position that ReadPart expects; Save rechecks Sha256 and
    /// PageCount.
    /// </summary>
    public sealed record Part(int Number, string File, string SourceSha256, int PageCount,
        long Bytes, string Sha256, IReadOnlyList<PageStamp> Stamps);

    /// <summary>
    /// Produces uppercase hex, so Save's ordinal comparison against Part.Sha256 matches only
    /// because both values come from this method.
    /// </summary>
    public static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    public static void Validate(Specification s)
    {
        // Version 1 is the only accepted plan format.
        if (s is null || s.Version != 1 || s.Settings is null || s.Rows is null ||
            s.Rows.Length is < 1 or > 20) throw new LayoutException("Use 1–20 PDF inputs and a supported stamp plan.");
        var o = s.Settings;
        if (o.Template is null || o.Template.Length is < 1 or > 500 ||
            o.Template.Any(char.IsControl) || o.Start < 0 || o.Increment is < 1 or > 1000000 ||
            o.Digits is < 1 or > 12 || !double.IsFinite(o.LeftMm) || !double.IsFinite(o.TopMm) ||
            o.LeftMm is < 0 or > 2000 || o.TopMm is < 0 or > 2000 || o.PointSize is < 4 or > 144)
            throw new LayoutException("Use a single-line template, nonnegative integer start, increment 1–1000000, digits 1–12, finite page positions and type size 4–144 pt.");
        // Stripping every known token leaves any brace as evidence of an unknown token or a stray
        // brace, so "{case}-{date}" leaves "-{date}" and is rejected.
        var withoutTokens = o.Template;
        foreach (var t in new[] { "{bates}", "{number}", "{page}", "{pages}", "{exhibit}", "{case}", "{file}" })
            withoutTokens = withoutTokens.Replace(t, "");
        if (withoutTokens.Contains('{') || withoutTokens.Contains('}')) throw new LayoutException("Unknown stamp token. Use {bates}, {number}, {page}, {pages}, {exhibit}, {case} or {file}.");
        // Each row name goes through the same FileName call as Prepare, but always with index 1,
        // and duplicates are compared ignoring case.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in s.Rows)
        {
            if (r is null || r.Pages is null || string.IsNullOrWhiteSpace(r.Pages) || r.Pages.Length > 16000 ||
                r.Exhibit is null || r.CaseReference is null ||
                r.Exhibit.Length > 150 || r.CaseReference.Length > 150 ||
                r.Exhibit.Any(char.IsControl) || r.CaseReference.Any(char.IsControl) ||
                r.SourceSha256 is null || r.SourceSha256.Length != 64 || !r.SourceSha256.All(Uri.IsHexDigit))
                throw new LayoutException("Each row needs a page range, source fingerprint and short single-line exhibit/case references.");
            if (!names.Add(NamedPageExtraction.FileName(r.Name, 1, "{name}-stamped.pdf")))
                throw new LayoutException("Two stamped output names collide. Rename a row before preparing.");
        }
    }

    /// <summary>
    /// Builds one label. For example, Digits 6, number 42 and template "{case}-{bates}" with case
    /// "CV1" give "CV1-000042". {page} is the 1-based page, {pages} is the source's total page
    /// count and {file} is the row name.
    /// </summary>
    public static string Text(Options o, Row row, int page, int count, long number)
    {
        var bates = number.ToString("D" + o.Digits, CultureInfo.InvariantCulture);
        // The "D" format pads but never truncates, so 1234567 with Digits 6 yields seven
        // characters and is rejected instead of silently widening.
        if (bates.Length > o.Digits) throw new LayoutException("The sequence exceeds its chosen digit width. Increase digits or reduce start/increment.");
        return Regex.Replace(o.Template, @"\{(bates|number|page|pages|exhibit|case|file)\}",
            m => m.Groups[1].Value switch
            {
                "bates" => bates,
                "number" => number.ToString(CultureInfo.InvariantCulture),
                "page" => page.ToString(CultureInfo.InvariantCulture),
                "pages" => count.ToString(CultureInfo.InvariantCulture),
                "exhibit" => row.Exhibit,
                "case" => row.CaseReference,
                _ => row.Name,
            });
    }

    /// <summary>
    /// Labels for the whole batch are computed before any rendering, so a numbering or range error
    /// stops the batch before any PDF work is done.
    /// </summary>
    public static Plan Prepare(IReadOnlyList<Input> inputs, Options settings,
        CancellationToken token = default, IProgress<int>? progress = null)
    {
        if (inputs is null || inputs.Count is < 1 or > 20 || inputs.Any(x => x is null || x.Row is null || x.Source is null))
            throw new LayoutException("Choose 1–20 captured PDF inputs.");
        var specification = new Specification(1, settings, inputs.Select(x => x.Row).ToArray());
        Validate(specification);
        // These are batch-wide limits on source size and page count, checked before any page is
        // parsed or rendered.
        if (inputs.Sum(x => x.Source.ByteLength) > 256L * 1024 * 1024 || inputs.Sum(x => x.Source.Pages.Count) > 2000)
            throw new LayoutException("A batch is limited to 256 MiB source snapshots and 2000 total pages.");
        var actual = new List<Dictionary<int, string>>();
        var stamps = new List<PageStamp[]>();
        // total counts the pages stamped across all inputs, so the sequence carries on from one
        // input into the next.
        long value = settings.Start; int total = 0;
        foreach (var input in inputs)
        {
            token.ThrowIfCancellationRequested();
            if (!input.Row.SourceSha256.Equals(input.Source.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new LayoutException("The plan source fingerprint changed. Review the matching sources again.");
            // The pages returned are zero-based, which is why one is added for the label and for
            // the evidence.
            var range = PageRange.Parse(input.Row.Pages, input.Source.Pages.Count, false);
            // Stamping writes one label per requested page.  Allowing a repeated
            // range would deliberately number the same physical page several
            // times; the dictionary label store cannot even represent that
            // sensibly.  Treat this as an ordinary troubleshooting error and
            // leave the source files/output untouched.
            if (range.Length == 0 || range.Distinct().Count() != range.Length)
                throw new LayoutException("Choose at least one page and avoid repeated page numbers in a stamping range.");
            var labels = new Dictionary<int, string>();
            var evidence = new List<PageStamp>();
            // Sorting makes numbering follow page order, so the range "5,2" stamps page 2 before
            // page 5.
            foreach (var page in range.Order())
            {
                // The first stamped page of the batch keeps Start, and every later page first adds
                // Increment. For example, Start 100 with Increment 2 over three pages gives 100,
                // 102 and 104.
                if (total > 0)
                {
                    try { value = checked(value + settings.Increment); }
                    catch (OverflowException) { throw new LayoutException("Stamp numbering overflowed."); }
                }
                var text = Text(settings, input.Row, page + 1, input.Source.Pages.Count, value);
                // Keys are zero-based page indexes, and ApplyStampBatch receives this dictionary
                // for the input.
                labels.Add(page, text);
                evidence.Add(new(page + 1, value, text));
                total++;
            }
            actual.Add(labels); stamps.Add(evidence.ToArray());
        }
        var data = new List<(Part, byte[])>();
        long outputBytes = 0; int done = 0;
        // Progress is scaled against all source pages. It combines the pages already finished with
        // the value n reported for the current document, so two 50-page sources with n at 10 in
        // the second give 60.
        int totalPages = inputs.Sum(x => x.Source.Pages.Count);
        for (int i = 0; i < inputs.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            // Copying done captures this iteration's offset, because the lambda would otherwise
            // see done after later increments.
            var prior = done;
            var direct = new DirectProgress(n => progress?.Report((prior + n) * 100 / totalPages));
            var stamped = DocumentTools.ApplyStampBatch(
                inputs[i].Source, actual[i], settings, token, direct);
            var bytes = stamped.SourceBytes();
            outputBytes += bytes.Length;
            // The running total of output bytes is checked after each document, so an oversized
            // batch stops before the next one is rendered.
            if (outputBytes > 512L * 1024 * 1024) throw new LayoutException("Prepared PDFs exceed 512 MiB. Split the batch.");
            var file = NamedPageExtraction.FileName(inputs[i].Row.Name, i + 1, "{name}-stamped.pdf");
            // Each part records the source fingerprint, stamped page count and output hash that
            // Save verifies later.
            data.Add((new(i + 1, file, inputs[i].Source.Sha256, stamped.Pages.Count, bytes.Length, Hash(bytes), Array.AsReadOnly(stamps[i])), bytes));
            done += stamped.Pages.Count;
        }
        return new(specification, data);
    }

    /// <summary>
    /// Writes one row per stamped page, quotes every cell and ends each line, including the last,
    /// with CRLF.
    /// </summary>
    public static string ManifestCsv(Plan plan)
    {
        var lines = new List<string> { "File,SourceSHA256,Page,Number,StampText,OutputSHA256" };
        foreach (var p in plan.Parts)
            foreach (var s in p.Stamps)
                lines.Add(string.Join(",", new[]{p.File,p.SourceSha256,s.Page.ToString(CultureInfo.InvariantCulture),
                    s.Number.ToString(CultureInfo.InvariantCulture), s.Text, p.Sha256}.Select(CsvCell)));
        return string.Join("\r\n", lines) + "\r\n";
    }
    private static string CsvCell(string value)
    {
        var t = value.TrimStart();
        // A cell that starts, after leading spaces, with =, +, @ or - gets an apostrophe prefix
        // unless the whole value parses as an invariant decimal. So "-5" is kept, while "=SUM(A1)"
        // becomes "'=SUM(A1)" and spreadsheets show it as text.
        if (t.Length > 0 && "=+@-".Contains(t[0]) && !decimal.TryParse(value,
            NumberStyles.Number, CultureInfo.InvariantCulture, out _)) value = "'" + value;
        // Embedded double quotes are doubled, following CSV quoting.
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    public static string Save(Plan plan, IReadOnlyList<string> currentSourceHashes,
        string parentFolder, string folderName, CancellationToken token = default, IProgress<int>? progress = null)
    {
        Licensing.RequireTool("text");
        // Compared in row order and ignoring case, so the list must match the plan's rows one for
        // one.
        if (!currentSourceHashes.SequenceEqual(plan.Specification.Rows.Select(r => r.SourceSha256), StringComparer.OrdinalIgnoreCase))
            throw new LayoutException("Sources changed after preview. Prepare a fresh stamp batch.");
        if (string.IsNullOrWhiteSpace(folderName) || folderName.Length > 100 ||
            folderName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || folderName.EndsWith('.') ||
            folderName.EndsWith(' ') || folderName is "." or "..")
            throw new LayoutException("Choose a new plain output folder name.");
        var parent = Path.GetFullPath(parentFolder);
        if (!Directory.Exists(parent)) throw new DirectoryNotFoundException("Choose an existing parent folder.");
        var final = Path.Combine(parent, folderName);
        if (Directory.Exists(final) || File.Exists(final)) throw new IOException("The output folder exists; existing files are never overwritten.");
        token.ThrowIfCancellationRequested();
        // Staging inside the same parent folder lets the final Directory.Move act as a rename, and
        // the GUID keeps concurrent saves apart.
        var staging = Path.Combine(parent, ".stamp-batch-" + Guid.NewGuid().ToString("N") + ".partial");
        Directory.CreateDirectory(staging);
        try
        {
            foreach (var part in plan.Parts)
            {
                token.ThrowIfCancellationRequested();
                var data = plan.ReadPart(part.Number);
                // The held bytes are rehashed and reparsed, so a part that no longer matches its
                // recorded hash or page count stops the save.
                if (Hash(data) != part.Sha256 || PdfJob.FromBytes(data, part.File).Pages.Count != part.PageCount) throw new IOException("Prepared PDF failed output validation.");
                // CreateNew throws if the file already exists instead of replacing it.
                using (var s = new FileStream(Path.Combine(staging, part.File), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Writing in 64 KiB chunks lets cancellation be noticed inside large files.
                    for (int pos = 0; pos < data.Length; pos += 65536)
                    {
                        token.ThrowIfCancellationRequested();
                        s.Write(data, pos, Math.Min(65536, data.Length - pos));
                    }
                    // Flush(true) pushes data through to the disk before the next part starts.
                    s.Flush(true);
                }
                // The parts fill progress up to 95; 100 is reported only after the move.
                progress?.Report(part.Number * 95 / plan.Parts.Count);
            }
            // The CSV gets a UTF-8 byte order mark, while the JSON manifest is written without
            // one.
            File.WriteAllText(Path.Combine(staging, "manifest.csv"), ManifestCsv(plan), new UTF8Encoding(true));
            File.WriteAllText(Path.Combine(staging, "manifest.json"), JsonSerializer.Serialize(
                new { version = 1, plan.Fingerprint, specification = plan.Specification, parts = plan.Parts,
                    scope = "Text overlays; not redaction, signature preservation or legal evidence certification. Review document-level navigation, tags and annotations." },
                new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            token.ThrowIfCancellationRequested();
            // The final folder appears only after every file has been written, so it never holds a
            // partial batch.
            Directory.Move(staging, final);
            progress?.Report(100);
            return final;
        }
        catch
        {
            // On any failure a marker file goes into the staging folder, errors while writing it
            // are ignored, and the original exception is rethrown. The staging folder is left in
            // place.
            try
            {
                File.WriteAllText(Path.Combine(staging, "INCOMPLETE.txt"),
                    "Incomplete stamp batch. Do not use as finished output. Sources and existing folders were preserved; retry into a new folder.");
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    public static void SaveSpecification(string path, Specification s)
    {
        Validate(s);
        // The plan is first written to a unique temporary file beside the target, so a failed
        // write leaves the existing file untouched.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            // The previous plan is kept as a .bak copy before it is replaced.
            if (File.Exists(path)) File.Copy(path, path + ".bak", true);
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public static Specification OpenSpecification(string path)
    {
        // The file size is checked before the file is read into memory.
        if (new FileInfo(path).Length > 1048576) throw new LayoutException("Stamp plan exceeds 1 MiB.");
        // A JSON document containing only null deserializes to null, which is reported as an empty
        // plan.
        var s = JsonSerializer.Deserialize<Specification>(File.ReadAllText(path))
            ?? throw new LayoutException("Empty stamp plan.");
        Validate(s); return s;
    }
    /// <summary>
    /// Holds a prepared batch: a private copy of the specification, read-only part records and the
    /// stamped bytes, all indexed in input order.
    /// </summary>
    public sealed class Plan
    {
        public string Fingerprint { get; }
        public IReadOnlyList<Part> Parts { get; }
        /// <summary>
        /// Each read returns a copy with its own Rows array, so callers can't swap rows in the
        /// stored plan.
        /// </summary>
        public Specification Specification => spec with { Rows = (Row[])spec.Rows.Clone() };
        readonly byte[][] bytes;
        readonly Specification spec;
        internal Plan(Specification s, List<(Part, byte[])> data)
        {
            // Preserve the exact row and numbering decisions through Parts and
            // SaveSpecification. A caller must not be able to recover a changed
            // row or setting via Plan.Specification and mistake it for the
            // original prepared batch.
            spec = s with { Rows = (Row[])s.Rows.Clone() };
            // The fingerprint hashes the JSON of the copied specification, so it changes whenever
            // any row or setting differs.
            Fingerprint = Hash(JsonSerializer.SerializeToUtf8Bytes(spec));
            Parts = Array.AsReadOnly(data.Select(x => x.Item1).ToArray());
            bytes = data.Select(x => x.Item2).ToArray();
        }
        public byte[] ReadPart(int number)
        {
            // Part numbers are 1-based, and a clone is returned so callers cannot alter the held
            // bytes.
            if (number < 1 || number > bytes.Length) throw new ArgumentOutOfRangeException(nameof(number));
            return (byte[])bytes[number - 1].Clone();
        }
    }
    /// <summary>
    /// Calls the action directly on the reporting thread, unlike Progress&lt;T&gt;, which posts to
    /// the captured synchronization context.
    /// </summary>
    private sealed class DirectProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
