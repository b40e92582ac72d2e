/*
 * Size split, screenshot guides, repeat-package inspection and OCR font suggestions of
 * RenraVik.Pdf, on PDFs, PNGs and packages these tests make.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using RenraVik.Core;
using RenraVik.Pdf;
using Xunit;

namespace RenraVik.Tests;

public class PdfSplitTests
{
    /// <summary>
    /// One step with an 80 × 60 all-black PNG, three bytes per pixel. The title contains
    /// "&lt;1&gt;" and the text contains "&amp;", which lets the tests check escaping in HTML and
    /// DOCX output.
    /// </summary>
    static ScreenshotGuide Guide(params ScreenshotMark[] marks) =>
        new(1, "Guide <1>", [new("a", "Open", "Click Save & close.", ImageWorkshop.EncodePng(80, 60, 3, new byte[80 * 60 * 3]), marks)]);

    [Fact]
    public void SizeSplitChecksItsLimitThenExtractsBehindTheLicence()
    {
        var job = PdfTests.Pdf(pages: 3);
        // A limit of 1000 is refused, and the message names 1,024.
        Assert.Contains("1,024", Assert.Throws<LayoutException>(() => PdfSizeSplitter.Prepare(job, 1000)).Message);
        // Parts are measured through the licensed extract tool; no lease can be had here.
        Assert.Contains("trial", Assert.Throws<LayoutException>(() => PdfSizeSplitter.Prepare(job, 1 << 20)).Message);
    }

    [Fact]
    public void ScreenshotGuideWritesPdfHtmlDocxAndStepsFromOnePng()
    {
        // The mark covers 10..50 across and 10..30 down, inside the 80 × 60 image.
        var guide = Guide(new ScreenshotMark(10, 10, 40, 20, "Save & close"));
        ScreenshotGuides.Validate(guide, true);
        using (var pdf = PdfTests.Open(ScreenshotGuides.Pdf(guide))) Assert.Equal(1, pdf.PageCount);
        var html = Encoding.UTF8.GetString(ScreenshotGuides.Html(guide));
        // The HTML embeds the PNG as a base64 data URI, escapes "&" and drops the raw "<1>" of the
        // title.
        Assert.Contains("data:image/png;base64," + Convert.ToBase64String(guide.Steps[0].Png), html);
        Assert.Contains("Save &amp; close", html);
        Assert.DoesNotContain("<1>", html);
        using var docx = new ZipArchive(new MemoryStream(ScreenshotGuides.Docx(guide)));
        using (var image = new MemoryStream()) { docx.GetEntry("word/media/image1.png")!.Open().CopyTo(image); Assert.Equal(guide.Steps[0].Png, image.ToArray()); }
        var document = System.Xml.Linq.XDocument.Load(docx.GetEntry("word/document.xml")!.Open());
        Assert.Contains("Click Save & close.", document.Root!.Value);
        // One row for each step: step number, title, text, image width and height, and the mark
        // labels.
        Assert.Equal(["1", "Open", "Click Save & close.", "80", "60", "Save & close"], ScreenshotGuides.StepsTable(guide).Rows.Single());
    }

    [Fact]
    public void ScreenshotGuideRefusesMarksOutsideTheImageAndEmptyGuides()
    {
        // The mark starts at 60 and is 40 wide, so it ends at 100, past the image's width of 80.
        Assert.Throws<LayoutException>(() => ScreenshotGuides.Validate(Guide(new ScreenshotMark(60, 10, 40, 20, "Off the edge")), true));
        Assert.Throws<LayoutException>(() => ScreenshotGuides.Validate(new ScreenshotGuide(1, "Empty", []), true));
    }

    [Fact]
    public void RepeatPackageInspectionSummarisesThePackage()
    {
        var job = PdfTests.Pdf(pages: 2);
        var layout = PdfTests.OneUp;
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "job.renravikpack");
        // Saved with no original and no approval, so the summary reports HasApproval as false and
        // OriginalSha256 as null.
        ProductionPackage.Save(path, job, null, layout, [], new ProductionDetails("J-9", "Customer"), null);
        var bytes = File.ReadAllBytes(path);
        var summary = RepeatPackageTransfer.Inspect(bytes).Summary;
        Assert.Equal((job.Sha256, ProductionPackage.LayoutHash(layout), 2, "J-9", false), (summary.WorkingSha256, summary.LayoutSha256, summary.Pages, summary.JobNumber, summary.HasApproval));
        // PackageSha256 is the lower-case hex SHA-256 of the whole package file.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), summary.PackageSha256);
        Assert.Null(summary.OriginalSha256);
    }

    [Fact]
    public void OcrFontSearchRanksACoveringFontAndListsUnreadablePaths()
    {
        var job = PdfTests.Pdf();
        var record = new OcrRecord(job.Sha256, "eng", [new RecognizedPage(0, "Hello", [new RecognizedWord("Hello", 10, 10, 50, 12)])]);
        var missing = Path.Combine(AppContext.BaseDirectory, "missing.ttf");
        // One path points to a file that does not exist and one to a bundled font. Inspected
        // counts both.
        var result = OcrFontSuggestions.Search(job, record, [missing, Path.Combine(AppContext.BaseDirectory, "Fonts", "NotoSans-Regular.ttf")]);
        Assert.Equal((2, false), (result.Inspected, result.Cancelled));
        Assert.True(result.Candidates[0].CanReview);
        // "Hello" has 4 distinct characters (H, e, l, o), and the first candidate covers all four.
        // The unreadable path is still listed, as the second candidate, with no font hash.
        Assert.Equal((4, 4), (result.Candidates[0].TotalCharacters, result.Candidates[0].GlyphCovered));
        Assert.Equal("", result.Candidates[1].FontSha256);
    }
}
