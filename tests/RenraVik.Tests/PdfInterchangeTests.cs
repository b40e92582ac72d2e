/*
 * Interchange jobs of RenraVik.Pdf on files the tests write: the routing rules and router
 * registration, document comparison, form and data capture through CSV/XLSX, and the variable-data
 * merge; then the rules these rest on.
 */
using System.IO.Compression;
using System.Text;
using DesktopInterchange;
using PdfSharp.Pdf;
using RenraVik.Core;
using RenraVik.Pdf;
using Xunit;

namespace RenraVik.Tests;

public sealed class PdfInterchangeTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own temporary
    /// directory, and all files the tests write sit under it.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("renravik-interchange-").FullName;

    /// <summary>
    /// Deletes the whole tree. An IOException, such as a file still held open, is swallowed so
    /// cleanup cannot fail a test, but other exceptions still propagate.
    /// </summary>
    public void Dispose() { try { Directory.Delete(root, true); } catch (IOException) { } }

    /// <summary>One page per text, in Helvetica with WinAnsi encoding, so PdfReading can read it back.</summary>
    static byte[] Pdf(double widthMm, double heightMm, params string[] texts)
    {
        using var document = new PdfDocument();
        foreach (var text in texts)
        {
            var page = document.AddPage();
            // Sizes are given in millimetres and converted to PDF units. Job always asks for 148 ×
            // 210, which is the portrait size the A5Jobs rule expects.
            page.Width = PdfSharp.Drawing.XUnit.FromMillimeter(widthMm); page.Height = PdfSharp.Drawing.XUnit.FromMillimeter(heightMm);
            // A separate Type1 font dictionary is made for each page and added as an indirect
            // object, so the page's /F1 resource can point at it by reference.
            var font = new PdfDictionary(document);
            font.Elements["/Type"] = new PdfName("/Font"); font.Elements["/Subtype"] = new PdfName("/Type1");
            font.Elements["/BaseFont"] = new PdfName("/Helvetica"); font.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
            document.Internals.AddObject(font);
            var fonts = new PdfDictionary(document); fonts.Elements["/F1"] = font.Reference;
            var resources = new PdfDictionary(document); resources.Elements["/Font"] = fonts;
            page.Elements["/Resources"] = resources;
            // The text goes unescaped into a PDF literal string and is encoded as ASCII. Callers
            // must therefore pass plain ASCII with no parentheses or backslashes, or the content
            // stream will not read back as written.
            page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes("BT /F1 12 Tf 20 200 Td (" + text + ") Tj ET"));
        }
        using var output = new MemoryStream();
        // Passing false keeps the MemoryStream open after saving, so ToArray can still read it.
        document.Save(output, false);
        return output.ToArray();
    }

    static PdfJob Job(string name, params string[] texts) => PdfJob.FromBytes(Pdf(148, 210, texts), name);

    /// <summary>A 40 × 10 white raster with one black pixel per character of the page's text.</summary>
    static Task<DocumentComparison.Raster> Render(PdfJob job, int index, CancellationToken _)
    {
        var pixels = Enumerable.Repeat((byte)255, 40 * 10 * 4).ToArray();
        // Pixel i of the top row turns black for each of the first 40 characters of the page text.
        // Page text that differs only in length therefore shows up as a run of changed pixels at
        // the end.
        for (int i = 0; i < Math.Min(40, PdfReading.PageText(job, index).Length); i++) pixels[i * 4] = pixels[i * 4 + 1] = pixels[i * 4 + 2] = 0;
        return Task.FromResult(new DocumentComparison.Raster(40, 10, pixels));
    }

    /// <summary>
    /// Creates the in, out and attention folders and wraps them in a single target profile. Its id
    /// is the one A5Jobs routes to, so a rule capture links the two.
    /// </summary>
    RoutingDefinition Router(params RoutingRule[] rules)
    {
        string[] folders = ["in", "out", "attention"];
        foreach (var f in folders) Directory.CreateDirectory(Path.Combine(root, f));
        var profile = new HotFolderProfile("One-up", Path.Combine(root, "in"), Path.Combine(root, "out"), Path.Combine(root, "attention"),
            new Recipe("One-up", [], new LayoutSettings()), new PrintCheckOptions(0, false, 0) { Selected = [] }, false, 2, 1);
        return new RoutingDefinition("0123456789abcdef0123456789abcdef", 1, "Router", profile.Input, profile.Output, profile.Attention, rules,
            [new RoutingTarget("fedcba9876543210fedcba9876543210", profile)], 2, false, false, "test");
    }

    /// <summary>
    /// An expression-bodied property, so each read builds a new rule. The with copies below
    /// therefore never change the rule that other lines read.
    /// </summary>
    static RoutingRule A5Jobs => new("00000000000000000000000000000001", "Two-page A5 jobs", "fedcba9876543210fedcba9876543210", "job-*.pdf", 2, 2,
        new RoutingSizeRule(BoxKind.Media, 148, 210, RoutingOrientation.Portrait, .5), true);

    [Fact]
    public void RoutingRulesPickOneProfileAndTheRouterRegistersItsInput()
    {
        // Each Inspect applies one rule set to one file name and one PDF. The file name must match
        // job-*.pdf, the page count must fall within 2..2, and the media box must be portrait 148
        // × 210.
        var captured = RoutingProfiles.Capture(Router(A5Jobs));
        var pdf = Pdf(148, 210, "one", "two");
        var ready = RoutingRules.Inspect(captured, pdf, "job-1.pdf");
        Assert.Equal(("Ready", "fedcba9876543210fedcba9876543210"), (ready.State, ready.ProfileId));
        Assert.Equal("HeldUnmatched", RoutingRules.Inspect(captured, pdf, "invoice.pdf").State);
        // The same two pages at 210 × 148 are landscape. They fail the size test and are held as
        // unmatched, not routed.
        Assert.Equal("HeldUnmatched", RoutingRules.Inspect(captured, Pdf(210, 148, "one", "two"), "job-2.pdf").State);
        // Two rules with the same conditions both match job-1.pdf. Inspect then holds the file as
        // ambiguous instead of choosing one.
        var overlap = RoutingProfiles.Capture(Router(A5Jobs, A5Jobs with { Id = "00000000000000000000000000000002", Name = "Overlap" }));
        Assert.Equal("HeldAmbiguous", RoutingRules.Inspect(overlap, pdf, "job-1.pdf").State);
        // The rule now measures the trim box instead of the media box, and the same file comes
        // back HeldUnknown.
        var trim = RoutingProfiles.Capture(Router(A5Jobs with { Size = A5Jobs.Size! with { Box = BoxKind.Trim } }));
        Assert.Equal("HeldUnknown", RoutingRules.Inspect(trim, pdf, "job-1.pdf").State);

        var saved = Path.Combine(root, "router.renravikroutes");
        RoutingProfiles.Save(saved, captured);
        // Saving and reading the definition back keeps its fingerprint.
        Assert.Equal(captured.Fingerprint, RoutingProfiles.Read(saved).Fingerprint);

        using (var queue = new RoutingQueue(captured))
        {
            Assert.True(File.Exists(Path.Combine(root, "in", ".renravik-routing", "catalog.json")));
            // While the first queue is undisposed, a second queue on the same definition is
            // refused. Once it is disposed, the next line shows a new queue opening normally.
            Assert.Throws<LayoutException>(() => new RoutingQueue(captured));
        }
        using (new RoutingQueue(captured)) { }
        // Another revision number reusing revision 1 with changed rules is refused over the kept history.
        Assert.Throws<LayoutException>(() => new RoutingQueue(RoutingProfiles.Capture(Router(A5Jobs with { MaximumPages = 4 }))));
    }

    [Fact]
    public void RoutingPackagesAndFileRulesRefuseTampering()
    {
        // The package is UTF-8 text. Changing the rule name inside it makes Unpack throw, so the
        // content is checked when it is unpacked.
        var packed = Encoding.UTF8.GetString(RoutingProfiles.Pack(RoutingProfiles.Capture(Router(A5Jobs))));
        Assert.Throws<LayoutException>(() => RoutingProfiles.Unpack(Encoding.UTF8.GetBytes(packed.Replace("Two-page A5 jobs", "Any jobs"))));
        // The rule names a profile id that no routing target has, and Capture refuses it.
        Assert.Throws<LayoutException>(() => RoutingProfiles.Capture(Router(A5Jobs with { ProfileId = "ffffffffffffffffffffffffffffffff" })));
        var target = Router(A5Jobs).Profiles[0].Profile;
        Assert.Throws<LayoutException>(() => HotFolderQueue.Validate(target with { Output = target.Input }));
        // Each name is refused: one climbs out with .., one is a Windows device name, one ends in
        // a dot and one contains a colon.
        foreach (var name in new[] { "../job.pdf", "CON.pdf", "job.pdf.", "a:b.pdf" }) Assert.Throws<LayoutException>(() => RoutingFiles.Name(name));
        Assert.Throws<LayoutException>(() => CompactionFiles.Child(root, "..\\outside.json"));
        // Child accepts backslash-separated relative paths and rebuilds them under root with the
        // platform separator. A path that escapes with .. throws.
        Assert.Equal(Path.Combine(root, ".renravik-queue", "ABC"), CompactionFiles.Child(root, ".renravik-queue\\ABC"));

        var path = Path.Combine(root, "copy.pdf");
        File.WriteAllBytes(path, [1, 2, 3]);
        using var files = new CompactionFiles();
        var captured = files.Capture(path, "copy.pdf", true, default);
        // Capture records the byte count, 3 here, and an upper-case hex SHA-256 of the content.
        Assert.Equal((3L, "039058C6F2C0CB492C533B0A4D14EF77CC0F78ABCCCED5287D84A1A2011CFB81"), (captured.Evidence.Bytes, captured.Evidence.Sha256));
        // The original is moved aside and a new file with the same three bytes takes its place.
        // Remove then refuses, and the new file survives, so the refusal does not rest on matching
        // content.
        File.Move(path, path + ".old"); File.WriteAllBytes(path, [1, 2, 3]);
        Assert.Throws<LayoutException>(captured.Remove);
        Assert.True(File.Exists(path));
    }

    [Fact]
    public async Task DocumentComparisonFindsTheChangedPageAndExportsItsSummary()
    {
        var left = Job("left.pdf", "Alpha line", "Second page");
        var right = Job("right.pdf", "Alpha line", "Second page changed", "Extra page");
        // Pairs pages by position. The right document's third page has no partner and is reported
        // as Unmatched.
        var pairs = DocumentComparison.IndexPairs(left, right);
        var review = await DocumentComparison.Compare(left, right, new DocumentComparison.Options("Revision check"), pairs, Render, default);
        Assert.Equal(["Unchanged", "Changed", "Unmatched"], review.Pages.Select(p => p.State));
        Assert.Equal([("Removed", "Second page"), ("Added", "Second page changed")],
            review.Pages[1].Text.Lines.Where(l => l.Kind != "Equal").Select(l => (l.Kind, l.Kind == "Removed" ? l.Left.Trim() : l.Right.Trim())));
        // Worked numbers: "Second page" has 11 characters and "Second page changed" has 19. Render
        // blackens pixels 0..10 on the left and 0..18 on the right, so the 8 pixels from 11 up to
        // 19 differ.
        Assert.Equal((8, 11, 19), (review.Pages[1].Visual!.ChangedPixels, review.Pages[1].Visual!.X, review.Pages[1].Visual!.Right));

        var csv = Path.Combine(root, "summary.csv");
        DocumentComparisonReports.Export(csv, review);
        var table = Tabular.ReadCsv(csv);
        // The first CSV column holds page numbers 1 to 3, one row for each compared page.
        Assert.Equal(["1", "2", "3"], table.Rows.Select(r => r[0]));
        Assert.Equal("Changed", table.Rows[1][Array.IndexOf(table.Headers, "State")]);
        // Exporting again to a path that already exists throws instead of overwriting the file.
        Assert.Throws<LayoutException>(() => DocumentComparisonReports.Export(csv, review));
    }

    [Fact]
    public async Task ComparisonCountsOnlyDifferencesAboveTheThresholdAndNeedsEveryPageOnce()
    {
        var job = Job("same.pdf", "Same");
        // Two 2 × 1 rasters that differ only in the first byte of the first pixel, 100 against
        // 110, a difference of 10.
        Task<DocumentComparison.Raster> Grey(PdfJob j, int i, CancellationToken t) =>
            Task.FromResult(new DocumentComparison.Raster(2, 1, j == job ? [100, 100, 100, 255, 100, 100, 100, 255] : [110, 100, 100, 255, 100, 100, 100, 255]));
        var other = Job("other.pdf", "Same");
        var pairs = DocumentComparison.IndexPairs(job, other);
        // With a threshold of 10 the difference of 10 is not counted. With a threshold of 9 it is,
        // which shows a pixel counts only when it exceeds the threshold.
        Assert.Equal(0, (await DocumentComparison.Compare(job, other, new("T", 10), pairs, Grey, default)).Pages[0].Visual!.ChangedPixels);
        Assert.Equal(1, (await DocumentComparison.Compare(job, other, new("T", 9), pairs, Grey, default)).Pages[0].Visual!.ChangedPixels);
        // Left page 1 appears in two pairs and is refused. In the next call, the right document's
        // only page is never named and is refused as well.
        await Assert.ThrowsAsync<LayoutException>(() => DocumentComparison.Compare(job, other, new("T"), [new(1, 1), new(1, null)], Grey, default));
        await Assert.ThrowsAsync<LayoutException>(() => DocumentComparison.Compare(job, other, new("T"), [new(1, null)], Grey, default));
    }

    [Fact]
    public void FormCaptureReviewsThroughCsvAndCommitsToExcel()
    {
        var template = new CaptureTemplate(1, "Invoices", 210, 297, "en-GB", "dd/MM/yyyy", [
            new("Reference", 20, 20, 80, 10), new("Date", 20, 40, 80, 10, CaptureKind.Date), new("Notes", 20, 60, 80, 10, CaptureKind.Text, false)]);
        // Each step passes the Revision of the book it was just given and returns a new book, so
        // the calls must run in this order on the latest value.
        var book = FormCapture.SaveTemplate(FormCapture.Empty(), template, 0);
        book = FormCapture.Manual(book, DataCapture.Hash(template), "REF-1", book.Revision);
        var drafts = FormCapture.DraftTable(book);
        // Column 1 holds the field name and column 2 the value. Notes receives a value that starts
        // with "=".
        foreach (var row in drafts.Rows) row[2] = row[1] switch { "Reference" => "001203", "Date" => "2026-09-17", _ => "=1+1" };
        var csv = Path.Combine(root, "review.csv");
        Tabular.WriteCsv(csv, drafts, true);
        // Writing with true prefixes an apostrophe to the "=" value so a spreadsheet shows it as
        // text. Importing with true and then committing gives back the bare "=1+1", as the final
        // assert shows.
        Assert.Contains("\"'=1+1\"", File.ReadAllText(csv));
        book = FormCapture.ImportReview(book, Tabular.ReadCsv(csv), true, book.Revision);
        book = FormCapture.Commit(book, book.Drafts.Single().Id, book.Revision);

        var xlsx = Path.Combine(root, "committed.xlsx");
        var committed = FormCapture.Table(book);
        Tabular.WriteXlsx(xlsx, committed);
        // The committed table is written to a single sheet named Data. It reads back with the same
        // headers and rows, leading zeros of "001203" included.
        Assert.Equal("Data", Tabular.ListSheets(xlsx).Single().Name);
        var back = Tabular.ReadXlsx(xlsx);
        Assert.Equal(committed.Headers, back.Headers);
        Assert.Equal(committed.Rows, back.Rows);
        Assert.Equal(["001203", "2026-09-17", "=1+1"], back.Rows.Select(r => r[Array.IndexOf(back.Headers, "Value")]));
    }

    [Fact]
    public void DataCaptureExtractsFieldsAndExportsOnlyReviewedRecords()
    {
        var template = new CaptureTemplate(1, "Invoices", 210, 297, "en-GB", "dd/MM/yyyy", [
            new("Invoice", 20, 20, 80, 10), new("Date", 20, 40, 80, 10, CaptureKind.Date), new("Amount", 20, 60, 80, 10, CaptureKind.Number), new("Name", 20, 80, 80, 10)]);
        // "stray" lies outside every field box and is ignored. "Anna" and "Berg" both fall in the
        // Name box and are joined with a space.
        var page = new RecognizedPage(0, "", [new("001204", 22, 22, 20, 5), new("17/09/2026", 22, 42, 30, 5), new("£1,250.50", 22, 62, 25, 5), new("stray", 150, 150, 20, 5),
            new("Anna", 22, 82, 12, 3.5), new("Berg", 36, 82, 12, 4.6)]);
        var sha = new string('A', 64);
        var record = DataCapture.Extract(template, page, sha, sha, "scan.pdf", 0);
        // The date is turned from dd/MM/yyyy into yyyy-MM-dd, and "£1,250.50" loses its currency
        // sign and grouping to become 1250.50.
        Assert.Equal(["001204", "2026-09-17", "1250.50", "Anna Berg"], record.Values.Select(v => v.Value));
        // The only word left is the impossible date 31/02/2026. Invoice is then reported as
        // missing and Date as not matching the template's date format.
        var held = DataCapture.Extract(template, page with { Words = [new("31/02/2026", 22, 42, 30, 5)] }, sha, sha, "scan.pdf", 1);
        Assert.Equal(["Required value missing", "Not a date in the form dd/MM/yyyy"], held.Values.Take(2).Select(v => v.Issue));

        var dataset = new CaptureDataset(1, DataCapture.Hash(template), template, DateTimeOffset.UtcNow, [record]);
        // Export refuses a dataset while any record is still unreviewed.
        Assert.Throws<LayoutException>(() => DataCapture.Csv(dataset));
        var reviewed = dataset with { Records = [record with { Reviewed = true }] };
        var path = Path.Combine(root, "captured.csv");
        File.WriteAllBytes(path, DataCapture.Csv(reviewed));
        // The captured values sit in the last four columns but one. Here those are invoice, date
        // and amount; the xlsx export puts the amount second from last.
        Assert.Equal(["001204", "2026-09-17", "1250.50"], Tabular.ReadCsv(path).Rows.Single()[^4..^1]);
        File.WriteAllBytes(path = Path.Combine(root, "captured.xlsx"), DataCapture.Xlsx(reviewed));
        Assert.Equal("1250.50", Tabular.ReadXlsx(path, "Data").Rows.Single()[^2]);
        // A dataset whose template hash no longer matches its template is refused.
        Assert.Throws<LayoutException>(() => DataCapture.Csv(reviewed with { TemplateSha256 = sha }));
    }

    [Fact]
    public void VariableDataMergeRendersSelectedRecordsFromTheCapturedBundle()
    {
        var source = PdfJob.FromBytes(Pdf(148, 210, "front", "back"), Path.Combine(root, "template.pdf"));
        var plan = new MergePlan("Tickets", [new("Name", MergeElementKind.Text, "{name} / {record}", 10, 20, 100, 12)], "1", "all", "section", "", "", "id", true);
        var csv = Encoding.UTF8.GetBytes("name,id,section\r\nAlice,T-1,1..2\r\nBob,T-2,2\r\nAgain,T-1,1\r\n");
        // The loader throws if it is ever called, so this plan must be captured from the CSV bytes
        // alone.
        var bundle = VariableData.Capture(plan, csv, _ => throw new InvalidOperationException());
        var merged = VariableData.Prepare(source, bundle);
        // Alice's section 1..2 yields source pages 1 and 2, and Bob's section 2 yields page 2. The
        // third row reuses Alice's id T-1 and yields a page with source page 0.
        Assert.Equal([1, 2, 2, 0], merged.Pages.Select(p => p.SourcePage));
        Assert.Equal(VariableData.Hash(bundle), merged.BundleSha256);
        // The third merged page belongs to Bob, who is record 2, so "{name} / {record}" renders as
        // "Bob / 2".
        Assert.Contains("Bob / 2", PdfReading.PageText(merged.Document, 2));

        // Replanning with Records set to "2" keeps only pages from the second record.
        var second = VariableData.Prepare(source, VariableData.Replan(bundle, plan with { Records = "2" }));
        Assert.True(second.Pages.All(p => p.Record == 2));
        using var changed = new MemoryStream();
        changed.Write(bundle);
        using (var zip = new ZipArchive(changed, ZipArchiveMode.Update, true))
        {
            // data.csv inside a copy of the bundle is replaced with other rows. Prepare then
            // refuses the bundle, so its data is checked before a merge.
            zip.GetEntry("data.csv")!.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("data.csv").Open());
            writer.Write("name,id,section\r\nMallory,T-9,1\r\n");
        }
        Assert.Throws<LayoutException>(() => VariableData.Prepare(source, changed.ToArray()));
    }

    [Fact]
    public void TablesRoundTripAndRefuseWhatTheyCannotHold()
    {
        // These cells need quoting: a comma, a CRLF, embedded quotes, and values starting with "-"
        // and "@".
        var table = new Table(["Name", "Note"], [["a,b", "line\r\nbreak \"quoted\""], ["-5", "@sum"]]);
        var csv = Path.Combine(root, "t.csv");
        Tabular.WriteCsv(csv, table);
        Assert.Equal(table.Rows, Tabular.ReadCsv(csv).Rows);
        // By default every field is quoted, and "@sum" gains a leading apostrophe while "-5" does
        // not. Reading the file strips the apostrophe again, so the rows round-trip unchanged.
        Assert.Contains("\"-5\",\"'@sum\"", File.ReadAllText(csv));
        Tabular.WriteCsv(csv, table, false);
        Assert.Contains("\"-5\",\"@sum\"", File.ReadAllText(csv));

        // Headers that differ only in letter case are refused, as is a row with more cells than
        // there are headers.
        Assert.Throws<LayoutException>(() => Tabular.WriteCsv(csv, new Table(["A", "a"], [])));
        Assert.Throws<LayoutException>(() => Tabular.WriteXlsx(Path.Combine(root, "x.xlsx"), new Table(["A"], [["1", "2"]])));
        // A quote left open at the end of the file makes ReadCsv throw.
        File.WriteAllText(csv, "A,B\n\"open,1\n");
        Assert.Throws<LayoutException>(() => Tabular.ReadCsv(csv));

        var xlsx = Path.Combine(root, "f.xlsx");
        Tabular.WriteXlsx(xlsx, new Table(["A"], [["1"]]));
        using (var zip = ZipFile.Open(xlsx, ZipArchiveMode.Update))
        {
            var sheet = zip.GetEntry("xl/worksheets/sheet1.xml")!;
            string text; using (var reader = new StreamReader(sheet.Open())) text = reader.ReadToEnd();
            sheet.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open());
            // Cell A2 is rewritten as the formula 1+1 with a cached value of 2. ReadXlsx refuses
            // the workbook rather than return either the formula or the value.
            writer.Write(text.Replace("<c r=\"A2\" t=\"inlineStr\">", "<c r=\"A2\"><f>1+1</f>").Replace("<is><t xml:space=\"preserve\">1</t></is>", "<v>2</v>"));
        }
        Assert.Throws<LayoutException>(() => Tabular.ReadXlsx(xlsx));
        Assert.Throws<LayoutException>(() => Tabular.ReadXlsx(xlsx, "Other"));
    }
}
