/*
 * Jobs of RenraVik.Pdf run on small PDFs these tests write with PDFsharp, then the rules and
 * error paths those jobs rest on.
 */
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenraVik.Core;
using RenraVik.Pdf;
using Xunit;

namespace RenraVik.Tests;

public class PdfTests
{
    /// <summary>Pages of the given size in points, each with the same raw content stream.</summary>
    internal static PdfJob Pdf(string content = "", int pages = 1, double width = 595, double height = 842, Action<PdfDocument, PdfPage>? setup = null)
    {
        using var document = new PdfDocument();
        for (int i = 0; i < pages; i++)
        {
            var page = document.AddPage(); page.Width = XUnit.FromPoint(width); page.Height = XUnit.FromPoint(height);
            // setup runs before /Contents is assigned, so it may add resources or other page
            // entries without touching the content stream.
            setup?.Invoke(document, page);
            // The stream dictionary is registered with AddObject so that it becomes an indirect
            // object and its Reference can be stored in /Contents on the next line.
            var stream = new PdfDictionary(document); stream.CreateStream(Encoding.ASCII.GetBytes(content)); document.Internals.AddObject(stream);
            page.Elements["/Contents"] = stream.Reference;
        }
        using var output = new MemoryStream(); document.Save(output, false);
        return PdfJob.FromBytes(output.ToArray(), "test.pdf");
    }

    /// <summary>
    /// Import mode reads the exported bytes back, so tests can count pages and inspect sizes and
    /// resources.
    /// </summary>
    internal static PdfDocument Open(byte[] bytes) => PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import);

    [Fact]
    public void ImpositionExportPlacesConfiguredLayout()
    {
        // 297.64 by 419.53 points is 105 by 148 mm, so two of these pages fit side by side in one
        // row of a 420 by 297 mm sheet, and four pages need two sheets.
        var job = Pdf("0 0 1 rg 10 10 100 100 re f", pages: 4, width: 297.64, height: 419.53);
        var plan = Imposer.Create(job.Pages, new LayoutSettings { SheetWidth = 420, SheetHeight = 297, Rows = 1, Columns = 2 });
        using var output = Open(job.Export(plan));
        Assert.Equal(plan.Sheets.Count, output.PageCount);
        Assert.Equal(2, plan.Sheets.Count);
        // Width.Millimeter turns the output page width back to millimetres, and a tolerance of 0.5
        // absorbs point rounding.
        Assert.Equal(420, output.Pages[0].Width.Millimeter, 0.5);
    }

    [Fact]
    public void ImpositionExportKeepsEachPageGroupOverSharedResources()
    {
        PdfDictionary? shared = null;
        // Every page's /Resources points to one dictionary and each page carries its own
        // transparency group, so the export must keep a /Group on each placed form even though
        // they share resources.
        var job = Pdf("0 0 1 rg 10 10 100 100 re f", pages: 2, width: 297.64, height: 419.53, setup: (document, page) =>
        {
            // Only the first setup call creates the dictionary; later pages reuse it.
            if (shared is null) document.Internals.AddObject(shared = new PdfDictionary(document));
            page.Elements["/Resources"] = shared.Reference;
            page.Elements["/Group"] = new PdfDictionary(document) { Elements = { ["/S"] = new PdfName("/Transparency") } };
        });
        using var output = Open(job.Export(Imposer.Create(job.Pages, new LayoutSettings { SheetWidth = 420, SheetHeight = 297, Rows = 1, Columns = 2 })));
        var forms = output.Pages[0].Resources.Elements.GetDictionary("/XObject")!;
        Assert.All(new[] { "/P0", "/P1" }, key => Assert.True(forms.Elements.GetDictionary(key)!.Elements.ContainsKey("/Group")));
    }

    [Fact]
    public void FontChoiceRefusesAnImageAsInvalidFont()
    {
        // 40 × 40 × 3 = 4800 bytes of RGB. The bytes are a valid PNG, not a font, so the font
        // constructor is expected to throw LayoutException rather than fail some other way.
        var png = ImageWorkshop.EncodePng(40, 40, 3, [.. Enumerable.Range(0, 4800).Select(i => (byte)(i * i))]);
        Assert.Throws<LayoutException>(() => new TrueTypeFont(png, "picture.png"));
    }

    [Fact]
    public void PreflightReportsMissingTrimAndWrongPageCount()
    {
        // The helper sets only a media box and no trim box, which is why the "Finished size is not
        // explicit" warning is expected alongside the page-count error for this three-page file.
        var report = PrintInspection.Check(Pdf(pages: 3), new PrintCheckOptions(3, false, 4));
        Assert.Contains(report.Items, i => i.Title == "Page count" && i.Outcome == CheckOutcome.Error);
        Assert.Contains(report.Items, i => i.Title == "Finished size is not explicit" && i.Outcome == CheckOutcome.Warning);
        // One content stream holds 16000 copies of a stroked line. With only the Lines check
        // selected, the test expects the report to say inspection is incomplete (NotChecked)
        // rather than pass the page.
        var crowded = PrintInspection.Check(Pdf(string.Concat(Enumerable.Repeat("0 0 m 10 10 l S ", 16000))), new PrintCheckOptions { Selected = ["Lines"] });
        Assert.Contains(crowded.Items, i => i.Title == "Content inspection is incomplete" && i.Outcome == CheckOutcome.NotChecked);
    }

    [Fact]
    public void BookletMakerImposesReadingOrderOnSheets()
    {
        // 419.53 by 595.28 points is A5. Eight pages are expected to give four imposed output
        // pages, one per plan sheet.
        var source = Pdf(pages: 8, width: 419.53, height: 595.28);
        var review = BookletMaker.Prepare(source, new BookletMaker.Options(SignaturePages: 0, Creep: 0));
        using var output = Open(review.ReadPdf());
        Assert.Equal(review.Plan.Sheets.Count, output.PageCount);
        Assert.Equal(4, output.PageCount);
    }

    [Fact]
    public void BookCoverPlacesArtworkAndKeepsGuideSeparate()
    {
        var art = Pdf("1 0 0 rg 0 0 420 595 re f", pages: 2, width: 419.53, height: 595.28);
        var options = new BookCoverOptions(new BookCoverSettings(BookCoverKind.Paperback, 148, 210, 10, CoverSpineMode.Supplied, 200, 0.1, 0, 3, 7, 15, 80, 80, 5, false),
            CoverArtworkMode.Panels, [new CoverArtwork("Back", 2, CoverArtworkFit.Contain, BoxKind.MediaBox), new CoverArtwork("Front", 1, CoverArtworkFit.Contain, BoxKind.MediaBox)], "#FFFFFF");
        var cover = BookCoverDocument.Prepare(art, options);
        Assert.Single(cover.Document.Pages);
        Assert.Equal(cover.Plan.Width, cover.Document.Pages[0].Size(BoxKind.MediaBox).Width, 1);
        Assert.NotEqual(cover.Document.Sha256, cover.Guide.Sha256);
        Assert.Equal(BookCoverDocument.Fingerprint(art, options), cover.Fingerprint);
        // The round trip through SaveOptions and ReadOptions is compared only after Artwork is
        // copied back from the original, so every other option must survive serialisation
        // unchanged.
        Assert.Equal(options, BookCoverDocument.ReadOptions(BookCoverDocument.SaveOptions(options)) with { Artwork = options.Artwork });
    }

    [Fact]
    public void BusinessCardSheetRepeatsEachDesign()
    {
        var designs = Pdf("0 0 1 rg 0 0 241 156 re f", pages: 2, width: 240.9, height: 155.9);
        // 240.9 by 155.9 points is about 85 by 55 mm, a business-card size. The first request's
        // last argument, 8, matches the eight positions expected for that name.
        var plan = BusinessCards.Prepare(designs, new BusinessCardSettings(Bleed: 0, Duplex: "Single"), [new BusinessCardRequest("Ann", 1, 0, 8), new BusinessCardRequest("Bo", 2, 0, 3)]);
        Assert.Equal(2, plan.PhysicalSheets);
        Assert.Equal(8, plan.Positions.Count(p => p.Name == "Ann"));
        Assert.Equal(5, plan.BlankCardPositions);
        Assert.Equal(plan.PdfPages, Open(plan.PdfBytes()).PageCount);
    }

    [Fact]
    public void StampBatchNumbersPagesAcrossInputs()
    {
        var first = Pdf(pages: 2); var second = Pdf("0 g 0 0 5 5 re f", pages: 3);
        // Numbering continues across inputs and is zero-padded to Digits. Starting at 7, the first
        // file's two pages are CASE-0007 and CASE-0008, and the second file's three pages are
        // CASE-0009 to CASE-0011.
        var plan = StampBatch.Prepare([new(new("a.pdf", "all", "A", "CASE-", first.Sha256), first), new(new("b.pdf", "all", "B", "CASE-", second.Sha256), second)], new StampBatch.Options(Start: 7, Digits: 4));
        Assert.Equal(["CASE-0007", "CASE-0008"], plan.Parts[0].Stamps.Select(s => s.Text));
        Assert.Equal("CASE-0011", plan.Parts[1].Stamps[^1].Text);
        // Part 2 is expected to have three pages, the page count of the second input.
        Assert.Equal(3, Open(plan.ReadPart(2)).PageCount);
    }

    [Fact]
    public void PageOperationsStayBehindTheLicence()
    {
        // Each kind is sent the same page text "1" and value 90, so only the licence check can
        // explain the failure.
        var job = Pdf(pages: 3);
        // No lease can be had here, so each operation must stop at the licence check.
        foreach (var kind in new[] { "reorder", "rotate", "extract", "resize" })
            Assert.Contains("trial", Assert.Throws<LayoutException>(() => DocumentTools.Apply(job, new ToolRequest(kind, "1", 90))).Message);
    }

    [Fact]
    public void MetadataAndNavigationEditsAreWrittenAndReadBack()
    {
        var job = Pdf(pages: 2);
        // The patch sets the Info title and one custom property, "Job". The assertions below
        // expect both to be mirrored into the XMP packet.
        var metadata = DocumentMetadata.Prepare(job, new MetadataPatch(Title: "Annual report", Custom: new() { ["Job"] = "J-42" }), MetadataXmpMode.ReplacePacket, true);
        Assert.True(metadata.CanApply);
        var after = DocumentMetadata.Inspect(metadata.Document);
        Assert.Contains(after.Properties, p => p.Name == "Title" && p.Value == "Annual report");
        Assert.Equal("Annual report", after.Xmp.Mirrors["Title"]);
        Assert.Equal("J-42", after.Xmp.Mirrors["Job"]);
        // One bookmark is placed on page 2, and there is one page label for each of the two pages.
        var navigated = DocumentNavigation.Apply(metadata.Document, new NavigationChanges([new BookmarkEntry(2, "Results")], ["i", "ii"]));
        Assert.Equal("Results", DocumentNavigation.ReadBookmarks(navigated).Bookmarks.Single().Title);
        // A navigation edit must leave the metadata written before it intact.
        Assert.Equal("Annual report", DocumentMetadata.Inspect(navigated).Xmp.Mirrors["Title"]);
    }

    [Fact]
    public void ThinLineRepairWidensOnlySelectedStroke()
    {
        // There are two strokes, one 0.1 pt wide and one 1 pt wide. With a 0.25 pt minimum on page
        // 1, only the 0.1 pt stroke should be eligible.
        var job = Pdf("0 G 0.1 w 10 10 m 200 10 l S 1 w 10 50 m 200 50 l S");
        var review = ThinLineRepair.Preview(job, new ThinLineRepairRequest([1], 0.25));
        var thin = Assert.Single(review.Strokes, s => s.Eligible);
        // Apply receives the reviewed request, the review fingerprint and the chosen stroke IDs,
        // so only strokes that were reviewed and selected change.
        var result = ThinLineRepair.Apply(job, review.Request, review.ReviewFingerprint, [thin.StrokeId]);
        Assert.Equal(0, result.After.EligibleStrokes);
        Assert.Equal(0.25, result.After.Strokes.Single(s => s.StrokeId == thin.StrokeId).WidthPt!.Value, 6);
        // The 1 pt stroke is already above the minimum and must come out unchanged.
        Assert.Equal(1, result.After.Strokes.Single(s => s.StrokeId != thin.StrokeId).WidthPt);
    }

    static void Overprint(PdfDocument document, PdfPage page)
    {
        // /OP and /op turn on overprint for stroking and non-stroking paint. The state is named
        // /GS1 so that content can select it with "/GS1 gs".
        var state = new PdfDictionary(document); state.Elements.SetBoolean("/OP", true); state.Elements.SetBoolean("/op", true); document.Internals.AddObject(state);
        var states = new PdfDictionary(document); states.Elements["/GS1"] = state.Reference; page.Resources.Elements["/ExtGState"] = states;
    }

    [Fact]
    public void WhiteOverprintRepairDisablesOverprintOnWhiteOnly()
    {
        // With overprint on, a white RGB-gray fill (1 g) and a CMYK black fill (0 0 0 1 k) are
        // painted. Only the white fill is eligible, and the black overprint is reported as
        // intentional and kept.
        var job = Pdf("/GS1 gs 1 g 10 10 50 50 re f 0 0 0 1 k 80 10 50 50 re f", setup: Overprint);
        var review = WhiteOverprintRepair.Preview(job, new([1]));
        Assert.Equal(1, review.EligiblePaints);
        Assert.Contains(review.Findings, f => f.Code == "intentional-overprint-preserved");
        var result = WhiteOverprintRepair.Apply(job, new([1]), review.ReviewFingerprint);
        Assert.Equal(1, result.ChangedPaints);
        Assert.Equal(0, result.After.EligiblePaints);
        var colours = PdfColourInspection.Inspect(result.Job).Pages[0];
        // Both fills are neutral, so the repaired page is expected to count two mono paints.
        Assert.Equal(2, colours.MonoPaints);
    }

    [Fact]
    public void NeutralRgbCleanupTurnsEqualRgbGray()
    {
        // 0.5 0.5 0.5 rg has equal RGB components and is eligible; 1 0 0 rg is red and must stay
        // colour. That gives mono 1, colour 1 and neutral RGB 0 afterwards.
        var job = Pdf("0.5 0.5 0.5 rg 10 10 50 50 re f 1 0 0 rg 80 10 50 50 re f");
        var review = NeutralRgbCleanup.Preview(job, new([1]));
        Assert.Equal(1, review.EligiblePaints);
        Assert.Contains("May change tone", review.Scope);
        var result = NeutralRgbCleanup.Apply(job, new([1]), review.ReviewFingerprint);
        var page = PdfColourInspection.Inspect(result.Job).Pages[0];
        Assert.Equal((1, 1, 0), (page.MonoPaints, page.ColourPaints, page.NeutralRgbPaints));
    }

    [Fact]
    public void StandardisationTurnsLandscapePagesPortrait()
    {
        // 842 by 595 points is landscape A4, so both pages are expected to change.
        var job = Pdf(pages: 2, width: 842, height: 595);
        var prepared = PageStandardisation.Prepare(job, new StandardisationOptions());
        Assert.Equal(2, prepared.Review.ChangedPages);
        var size = prepared.Document.Pages[0].Size(BoxKind.MediaBox);
        Assert.True(size.Height > size.Width);
        // With its last argument false, ApplyReviewed is expected to throw even though the
        // fingerprint matches the review.
        Assert.Throws<LayoutException>(() => PageStandardisation.ApplyReviewed(job, prepared, prepared.Review.Fingerprint, false));
    }

    [Fact]
    public async Task FlatteningPlanFollowsWhatTheSourceHolds()
    {
        var bytes = Pdf(pages: 1).SourceBytes();
        var inspection = PdfFlattening.Inspect(bytes);
        // A bare one-page file holds no widgets, comments or layers, so the forms-and-comments
        // flattening below is expected to be refused as having nothing to do.
        Assert.Equal((0, 0, 1), (inspection.Widgets + inspection.Comments, inspection.Layers.Length, inspection.PageCount));
        Assert.Contains("Ghostscript", PdfFlattening.Scope(FlatteningMode.SelectedLayers));
        var refused = await Assert.ThrowsAsync<LayoutException>(() => PdfFlattening.PrepareAsync(bytes, "test.pdf", new FlatteningOptions(FlatteningMode.FormsAndComments)));
        Assert.Contains("no forms or comments", refused.Message);
    }

    static void Courier(PdfDocument document, PdfPage page)
    {
        // A standard Type1 Courier font with WinAnsiEncoding needs no embedded font program. The
        // /F1 name is the one the Tf operator in the test's text uses.
        var font = new PdfDictionary(document); font.Elements.SetName("/Type", "/Font"); font.Elements.SetName("/Subtype", "/Type1");
        font.Elements.SetName("/BaseFont", "/Courier"); font.Elements.SetName("/Encoding", "/WinAnsiEncoding"); document.Internals.AddObject(font);
        var fonts = new PdfDictionary(document); fonts.Elements["/F1"] = font.Reference; page.Resources.Elements["/Font"] = fonts;
        page.Resources.Elements.Remove("/ProcSet");
    }

    [Fact]
    public void VectorRedactionRemovesTheChosenText()
    {
        // Each text object sets every text-state operator explicitly, from character spacing to
        // rise, before placing its string at x 72 and the given y.
        string Text(int y, string text) => $"q BT /F1 12 Tf 0 g 0 Tc 0 Tw 100 Tz 0 TL 0 Tr 0 Ts 1 0 0 1 72 {y} Tm ({text}) Tj ET Q\n";
        // PUBLIC is drawn at y 700, SECRET at y 600 and a gray rectangle at y 500. The inspection
        // is expected to report two blocks.
        var job = Pdf(Text(700, "PUBLIC") + Text(600, "SECRET") + "q 0.5 g 72 500 100 20 re f Q\n", width: 612, height: 792, setup: Courier);
        // PDFsharp always gives a new page a transparency group, which the redaction grammar holds;
        // blanking it in place keeps every cross-reference offset.
        var group = "/Group<</CS/DeviceRGB/S/Transparency>>";
        // Latin1 maps every byte to one character and back, so replacing the group with the same
        // number of spaces changes no other byte.
        job = PdfJob.FromBytes(Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(job.SourceBytes()).Replace(group, new string(' ', group.Length))), "test.pdf");
        var inspection = VectorRedaction.Inspect(job);
        Assert.True(inspection.CanPrepare, string.Join(" ", inspection.Findings));
        Assert.Equal(2, inspection.Blocks.Length);
        var block = inspection.Blocks[1];
        // The field covers the second block grown by 1 on every side, and the source checksum
        // binds the preparation to this exact file.
        var prepared = VectorRedaction.Prepare(job, [new VectorRedactionField(0, block.X - 1, block.Y - 1, block.Width + 2, block.Height + 2)], job.Sha256);
        var text = PdfReading.PageText(prepared.Document, 0);
        Assert.Contains("PUBLIC", text);
        // The raw output bytes are searched, not only the extracted text, so the removed string
        // must not remain anywhere in the file.
        Assert.DoesNotContain("SECRET", Encoding.Latin1.GetString(prepared.Document.SourceBytes()));
    }

    /// <summary>An OCR project for one page of the source, one recognised line per text line.</summary>
    static OcrSearchProject Ocr(PdfJob source, params string[] lines)
    {
        // 600 × 200 × 3 zero bytes make a black RGB placeholder image for the page.
        var png = ImageWorkshop.EncodePng(600, 200, 3, new byte[600 * 200 * 3]);
        // Word i of line r gets a 90 by 20 box at x = 10 + 100i, y = 10 + 30r. For example, in the
        // third line "Total: 12.50 EUR", "12.50" sits at (110, 70).
        var words = lines.SelectMany((line, row) => line.Split(' ').Select((word, i) => new OcrBox(word, 10 + 100 * i, 10 + 30 * row, 90, 20))).ToArray();
        return OcrSearch.WithPages(OcrSearch.Empty(), [OcrSearch.Page(1, "receipt.pdf", source.Sha256, png, "en", words)], 0);
    }

    [Fact]
    public void ReceiptCatalogueProposesFieldsFromOcrAndRefusesDuplicates()
    {
        var source = Pdf(pages: 1);
        // The expected amount "12.5" drops the trailing zero of "12.50", and the record starts out
        // unreviewed.
        var book = ReceiptCatalogue.Add(ReceiptCatalogue.Empty(), source.SourceBytes(), "receipt.pdf", "pdf", Ocr(source, "Supplier: Corner Bakery", "Date: 2026-03-01", "Total: 12.50 EUR"), 0);
        var record = Assert.Single(book.Records);
        Assert.Equal(("Corner Bakery", "2026-03-01", "12.5", "EUR", false), (record.Supplier, record.Date, record.Amount, record.Currency, record.Reviewed));
        // The same source bytes added again at the current revision are expected to be refused as
        // a duplicate.
        Assert.Throws<LayoutException>(() => ReceiptCatalogue.Add(book, source.SourceBytes(), "receipt.pdf", "pdf", Ocr(source, "Total: 1 EUR"), book.Revision));
        Assert.Equal(book.Records.Select(r => (r.Id, r.Amount)), ReceiptCatalogue.Read(ReceiptCatalogue.Serialize(book)).Records.Select(r => (r.Id, r.Amount)));
    }

    [Fact]
    public void QuotationPdfShowsTheCalculatedTotal()
    {
        var job = Pdf(pages: 1);
        var costs = new RunCosts(10, 1, 0, 0, 0, .01m, .05m, 0, 0, 0, 0, 0, 0, 0, "GBP");
        var request = new QuotationRequest(ProductionMath.Estimate(Imposer.Create(job.Pages, OneUp), new StockProfile("A4", 210, 297, 120, .1, GrainDirection.Unknown, .2m), costs, job.Sha256),
            costs, new QuotationDetails("Q-7", "Example Customer", "Flyers", "2026-09-16"), new QuotationTerms(), new QuotationBinding(job.Sha256, ProductionPackage.LayoutHash(OneUp)));
        var quote = QuotationMath.Calculate(request);
        var pdf = PdfJob.FromBytes(QuotationDocument.Create(quote), "quote.pdf");
        // The text of every page is concatenated, so the number and total may appear on any page.
        var text = string.Concat(Enumerable.Range(0, pdf.Pages.Count).Select(i => PdfReading.PageText(pdf, i)));
        Assert.Contains("Q-7", text);
        // The total is formatted with two decimals in the invariant culture, the form the PDF is
        // expected to contain.
        Assert.Contains(quote.Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), text);
    }

    [Fact]
    public void ScanBatchProjectKeepsSettingsAndRevision()
    {
        var project = ScanBatch.Create(Pdf(pages: 2), "scans");
        // The change is made at the project's current revision. The expectations below are
        // revision 1 and one history entry after a reload.
        var changed = ScanBatch.Change(project, project.Options with { Dpi = 300, QuarterTurns = 1 }, project.Revision);
        var reopened = ScanBatch.Read(ScanBatch.Serialize(changed));
        Assert.Equal((300, 1, 1L), (reopened.Options.Dpi, reopened.Options.QuarterTurns, reopened.Revision));
        Assert.Single(reopened.History);
        // Reusing the older revision is expected to be refused, so a change based on a stale copy
        // cannot overwrite a newer one.
        Assert.Throws<LayoutException>(() => ScanBatch.Change(reopened, reopened.Options, project.Revision));
    }

    [Fact]
    public void OcrSearchProjectFindsReviewedTextAfterReopening()
    {
        var project = Ocr(Pdf(pages: 1), "Minutes of the spring meeting");
        // The reviewed text replaces "spring" with "autumn" and marks the page reviewed; the
        // search below must see only the reviewed text.
        var reviewed = OcrSearch.Review(project, project.Pages[0].Id, "Minutes of the autumn meeting", true, project.Revision);
        var reopened = OcrSearch.Read(OcrSearch.Serialize(reviewed));
        Assert.Single(OcrSearch.Find(reopened, "autumn"));
        Assert.Empty(OcrSearch.Find(reopened, "spring"));
        Assert.Equal(2, reopened.History.Length);
    }

    [Fact]
    public void IntegrityInspectionPassesWholeFileAndFlagsTruncation()
    {
        var bytes = Pdf(pages: 2).SourceBytes();
        var report = PdfIntegrity.Inspect(bytes);
        Assert.Equal(2, report.Pages);
        Assert.DoesNotContain(report.Findings, f => f.Outcome == "Error");
        // Cutting the file in half removes its end, and the inspection is expected to report an
        // error.
        var cut = PdfIntegrity.Inspect(bytes[..(bytes.Length / 2)]);
        Assert.Contains(cut.Findings, f => f.Outcome == "Error");
    }

    [Fact]
    public void CompressionPlanListsEmbeddedImages()
    {
        // A 300 by 200 RGB image with varied bytes (i × 7) is drawn at 300 by 200 points on one
        // page. One supported asset of that pixel size on page 1 is expected.
        var png = ImageWorkshop.EncodePng(300, 200, 3, Enumerable.Range(0, 300 * 200 * 3).Select(i => (byte)(i * 7)).ToArray());
        using var document = new PdfDocument();
        var page = document.AddPage();
        using (var graphics = XGraphics.FromPdfPage(page)) graphics.DrawImage(XImage.FromStream(new MemoryStream(png)), 50, 50, 300, 200);
        using var output = new MemoryStream(); document.Save(output, false);
        var analysis = PdfCompression.Analyse(PdfJob.FromBytes(output.ToArray(), "photo.pdf"), new CompressionOptions(50, 80));
        var asset = Assert.Single(analysis.Assets);
        Assert.True(asset.Supported, asset.Reason);
        Assert.Equal((300, 200, 1), (asset.Width, asset.Height, asset.FirstPage));
    }

    /// <summary>
    /// A4 sheet with one cell in Repeat mode. Tests derive variants with "with", leaving this
    /// shared value unchanged.
    /// </summary>
    internal static readonly LayoutSettings OneUp = new() { SheetWidth = 210, SheetHeight = 297, Rows = 1, Columns = 1, Mode = LayoutMode.Repeat };

    [Fact]
    public void ReleaseNeedsMatchingRecordedApprovalWhenPolicyRequiresIt()
    {
        var job = Pdf("0 0 0 1 k 20 20 100 100 re f", pages: 1);
        var delivery = PrintDelivery.Prepare(job, OneUp, new PrintCheckOptions(0) { Selected = ["Fonts"] }, false);
        var details = new ProductionDetails("J-1") { ReleasePolicy = new(true) };
        // The details require approval and hold none, so the release review must block with an
        // approval-required finding.
        var held = ProductionRelease.Review(job, OneUp, details, null, delivery, delivery.Pdf, ProductionReleaseMode.Print, new(true, true));
        Assert.False(held.CanRelease);
        Assert.Contains(held.Findings, f => f.Code == "approval-required" && f.Blocks);
        var proof = Pdf("0 g 0 0 10 10 re f").SourceBytes();
        // The approval binds the job checksum, the layout hash and the proof checksum, so changing
        // any of them should stop it matching.
        var approved = details with { Approval = new ApprovalRecord(job.Sha256, ProductionPackage.LayoutHash(OneUp), ProductionPackage.Hash(proof), "Customer", DateTime.UtcNow, "Email 1") };
        var record = ProductionRelease.Record(job, OneUp, approved, proof, delivery, delivery.Pdf, ProductionReleaseMode.Print, "Operator", "Order 1", true, new(true, true));
        Assert.Equal(ProductionPackage.Hash(delivery.Pdf), record.Review.ActualOutputSha);
        // Only the top margin changes, which alters the layout hash; Matches returns false and
        // Record is expected to throw.
        var moved = OneUp with { Top = 12 };
        Assert.False(approved.Approval!.Matches(job, moved));
        Assert.Throws<LayoutException>(() => ProductionRelease.Record(job, moved, approved, proof, delivery, delivery.Pdf, ProductionReleaseMode.Print, "Operator", "Order 1", true, new(true, true)));
    }

    [Fact]
    public void ProductionPackageVerifiesEveryAsset()
    {
        var job = Pdf("0 g 0 0 10 10 re f", pages: 1);
        var folder = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(folder, "job.renravikpack");
        ProductionPackage.Save(path, job, job, OneUp, [], new ProductionDetails("J-2", "Customer", "Courier", "Trim only"), null);
        var opened = ProductionPackage.Open(path);
        Assert.Equal(job.Sha256, opened.Working.Sha256);
        Assert.Equal(("Trim only", 2), (opened.Manifest.Details.OperatorInstructions, opened.Manifest.Assets.Length));
        // The original artwork entry is deleted and recreated with a different PDF, so its
        // checksum no longer matches the manifest and Open must refuse the package.
        using (var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Update))
        {
            zip.GetEntry("artwork/original.pdf")!.Delete();
            using var entry = zip.CreateEntry("artwork/original.pdf").Open(); entry.Write(Pdf("1 g 0 0 10 10 re f").SourceBytes());
        }
        Assert.Throws<LayoutException>(() => ProductionPackage.Open(path));
    }

    [Fact]
    public void RetainedFinishingGuideMustMatchItsChecksums()
    {
        var job = Pdf("0 g 0 0 10 10 re f", pages: 2);
        var record = FinishingRetention.Create(FinishingRehearsal.Create(Imposer.Create(job.Pages, OneUp), new StockProfile("A4", 210, 297), job.Sha256));
        Assert.Equal(record.GuidePdfSha256, FinishingRetention.Verify(record).GuidePdfSha256);
        // Flipping the lowest bit of the tenth-last byte changes the guide PDF's checksum, and
        // Verify is expected to throw FinishingException.
        var changed = record.GuidePdf.ToArray(); changed[^10] ^= 1;
        Assert.Throws<FinishingException>(() => FinishingRetention.Verify(record with { GuidePdf = changed }));
        // The plan checksum is replaced while the plan itself is unchanged, which must also fail
        // verification.
        Assert.Throws<FinishingException>(() => FinishingRetention.Verify(record with { PlanSha256 = new string('0', 64) }));
    }

    [Fact]
    public void ColourInspectionCountsPaintThroughNestedForms()
    {
        // A CMYK black fill (0 0 0 1 k) and a gray stroke (0.2 g) are both neutral: two mono
        // paints and no colour.
        var mono = PdfColourInspection.Inspect(Pdf("0 0 0 1 k 0 0 10 10 re f 0.2 g 20 20 5 5 re S")).Pages[0];
        Assert.Equal((2, 0), (mono.MonoPaints, mono.ColourPaints));
        // 0 0.5 0 0 K is a CMYK stroke with only magenta ink, so it counts as colour.
        Assert.Equal(1, PdfColourInspection.Inspect(Pdf("0 0.5 0 0 K 0 0 m 10 10 l S")).Pages[0].ColourPaints);
        // The form paints one neutral RGB fill and is drawn twice, so two neutral RGB paints are
        // expected, which leaves the page needing review.
        var nested = PdfColourInspection.Inspect(Pdf("/Fm1 Do /Fm1 Do", setup: (document, page) =>
        {
            var form = new PdfDictionary(document); form.Elements.SetName("/Subtype", "/Form"); form.CreateStream(Encoding.ASCII.GetBytes("0.3 0.3 0.3 rg 0 0 5 5 re f")); document.Internals.AddObject(form);
            var forms = new PdfDictionary(document); forms.Elements["/Fm1"] = form.Reference; page.Resources.Elements["/XObject"] = forms;
        })).Pages[0];
        Assert.Equal((2, PdfColourVerdict.NeedsReview), (nested.NeutralRgbPaints, nested.Verdict));
        // /Fm9 is not defined in the page resources, and the inspection is expected to record
        // xobject evidence.
        Assert.Contains(PdfColourInspection.Inspect(Pdf("/Fm9 Do")).Pages[0].Evidence, e => e.Code == "xobject");
    }

    [Fact]
    public void RepairHoldsPagesItCannotFollowExactly()
    {
        // Each page contains an inline image (BI … EI). Both pages are expected to be held, with
        // no eligible paints, and Apply to be refused.
        var job = Pdf("/GS1 gs 1 g 0 0 10 10 re f BI /W 1 /H 1 ID x EI", pages: 2, setup: Overprint);
        var review = WhiteOverprintRepair.Preview(job, new([1, 2]));
        Assert.Equal([1, 2], review.HeldPages);
        Assert.Equal(0, review.EligiblePaints);
        Assert.Throws<LayoutException>(() => WhiteOverprintRepair.Apply(job, new([1, 2]), review.ReviewFingerprint));
        // A fingerprint from another job's review is refused even though that job has an eligible
        // white overprint.
        Assert.Throws<LayoutException>(() => WhiteOverprintRepair.Apply(Pdf("/GS1 gs 1 g 0 0 10 10 re f", setup: Overprint), new([1]), review.ReviewFingerprint));
    }

    [Fact]
    public void MetadataPreserveRefusesAConflictingXmpMirror()
    {
        // The first preparation writes "First" to both the Info title and the XMP packet.
        var titled = DocumentMetadata.Prepare(Pdf(), new MetadataPatch(Title: "First"), MetadataXmpMode.ReplacePacket, true).Document;
        // Preserve keeps the XMP title "First" while the Info title becomes "Second", so the
        // mismatch blocks applying.
        var kept = DocumentMetadata.Prepare(titled, new MetadataPatch(Title: "Second"), MetadataXmpMode.Preserve);
        Assert.False(kept.CanApply);
        Assert.Contains(kept.Findings, f => f.Code == "xmp-preserve-conflict");
        var synced = DocumentMetadata.Prepare(titled, new MetadataPatch(Title: "Second"), MetadataXmpMode.UpdateDocInfo);
        Assert.True(synced.CanApply);
        Assert.Equal("Second", synced.After.Xmp.Mirrors["Title"]);
    }

    [Fact]
    public void LayoutDiagnosticsOffersOnlyLayoutsThatImpose()
    {
        // 842 by 1191 points is A3, which cannot fit the A4 sheet of OneUp without scaling, so the
        // imposition must fail.
        var job = Pdf(pages: 2, width: 842, height: 1191);
        var failing = OneUp with { Scaling = Scaling.None };
        var error = Assert.Throws<LayoutException>(() => Imposer.Create(job.Pages, failing));
        var problem = LayoutDiagnostics.Explain(job.Pages, failing, error.Message);
        Assert.Equal(error.Message, problem.Cause);
        Assert.NotEmpty(problem.Fixes);
        // Each offered fix must impose without throwing, or the test fails here.
        foreach (var fix in problem.Fixes) Imposer.Create(job.Pages, fix.Settings);
        Assert.Empty(LayoutDiagnostics.Explain(job.Pages, null, error.Message).Fixes);
        var marks = OneUp with { ColourControlBar = true };
        // A colour control bar with OneUp's margins fails, and the explanation is expected to
        // point at the BottomInput field.
        Assert.Equal("BottomInput", LayoutDiagnostics.Explain(job.Pages, marks, Assert.Throws<LayoutException>(() => Imposer.Create(job.Pages, marks)).Message).Field);
    }

    [Fact]
    public void ControlStripAndTicketCodeAreDrawnIntoOutput()
    {
        // A square of about 100 mm on the A4 sheet, with a 20 mm bottom margin that gives the
        // control bar room to impose.
        var job = Pdf("0 g 0 0 10 10 re f", pages: 1, width: 283, height: 283);
        var plan = Imposer.Create(job.Pages, OneUp with { Bottom = 20, ColourControlBar = true, StarTargets = true });
        // The page itself paints only black (0 g), so any colour paint found must come from the
        // control strip or star targets.
        Assert.True(PdfColourInspection.Inspect(PdfJob.FromBytes(job.Export(plan), "sheet.pdf")).Pages[0].ColourPaints > 0);
        var ticket = PdfJob.FromBytes(ProductionDocuments.Ticket(job, plan, new ProductionDetails("T-9")), "ticket.pdf");
        Assert.Contains("Job number: T-9", PdfReading.PageText(ticket, 0));
    }

    [Fact]
    public void DeliveryBundleListsEachFileAndNeverOverwrites()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var pdf = Path.Combine(folder, "printer.pdf"); File.WriteAllBytes(pdf, Pdf().SourceBytes());
        var zip = Path.Combine(folder, "delivery.zip");
        DeliveryBundle.Save(zip, [pdf], "ABC", "Printer delivery");
        using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
        {
            using var manifest = System.Text.Json.JsonDocument.Parse(archive.GetEntry("delivery-manifest.json")!.Open());
            // The manifest's first file entry must carry the SHA-256 of the PDF as it lies on
            // disk.
            Assert.Equal(ProductionPackage.Hash(File.ReadAllBytes(pdf)), manifest.RootElement.GetProperty("files")[0].GetProperty("sha256").GetString());
        }
        // Saving again to an existing archive path throws IOException.
        Assert.Throws<IOException>(() => DeliveryBundle.Save(zip, [pdf], "ABC", "Printer delivery"));
        // The same file listed twice is refused with LayoutException.
        Assert.Throws<LayoutException>(() => DeliveryBundle.Save(Path.Combine(folder, "twice.zip"), [pdf, pdf], "ABC", "Twice"));
    }

    [Fact]
    public void BookCoverRefusesArtworkOutsideItsPanelAndBadColours()
    {
        var art = Pdf(pages: 1, width: 842, height: 1191);
        var geometry = new BookCoverSettings(BookCoverKind.Paperback, 148, 210, 10, CoverSpineMode.Supplied, 200, 0.1, 0, 3, 7, 15, 80, 80, 5, false);
        // An A3 page at actual size is far larger than the 148 by 210 mm front panel, and placing
        // it is expected to throw.
        Assert.Throws<LayoutException>(() => BookCoverDocument.Prepare(art, new(geometry, CoverArtworkMode.Panels, [new CoverArtwork("Front", 1, CoverArtworkFit.ActualSize, BoxKind.MediaBox)], "#FFFFFF")));
        // "white" is not in the "#RRGGBB" form used elsewhere, and Validate is expected to reject
        // it.
        Assert.Throws<LayoutException>(() => BookCoverDocument.Validate(new(geometry, CoverArtworkMode.Panels, null, "white")));
        // "Inside" is not one of the panel names the other tests use ("Front", "Back"), and
        // Validate is expected to reject it.
        Assert.Throws<LayoutException>(() => BookCoverDocument.Validate(new(geometry, CoverArtworkMode.Panels, [new CoverArtwork("Inside", 1)], "#FFFFFF")));
    }

    [Fact]
    public void EditedTimelineStepCarriesLaterSheetEditsForward()
    {
        var job = Pdf(pages: 2);
        var shift = new SheetEdit(SheetEditTarget.Placed, SheetEditSides.All, "all", "1", "shift", 5, 0, 0, 0, "", 0);
        // turn is the same edit as shift, changed to a 90-degree rotation.
        var turn = shift with { Operation = "rotate", A = 90 };
        // The first step records the shift alone, and the second step records the shift followed
        // by the turn.
        var timeline = JobTimeline.Start(job, OneUp).Record("Shift", job, OneUp with { SheetEdits = [shift] }, []).Record("Turn", job, OneUp with { SheetEdits = [shift, turn] }, []);
        var draft = timeline.Steps.ToList();
        // Only the first step's shift is edited, from 5 to 7.
        draft[0] = draft[0] with { Layout = OneUp with { SheetEdits = [shift with { A = 7 }] } };
        var replay = JobTimeline.Reapply(timeline, draft, job, timeline.CurrentLayout);
        // The replay is expected to carry the edited shift into the later step while keeping its
        // turn.
        Assert.Equal([shift with { A = 7 }, turn], replay.Layout.SheetEdits!);
        // Replaying against a layout other than the timeline's current one is expected to be
        // refused.
        Assert.Throws<LayoutException>(() => JobTimeline.Reapply(timeline, draft, job, OneUp));
    }
}
