/*
 * Exercises the external engines and the form-capture store on small PDFs that PDFsharp builds in
 * memory: a CMYK card, and a copy of it carrying a square annotation whose appearance is a form
 * XObject. Tests find the stub Ghostscript launcher by walking up from the test output directory
 * to a stubs folder. Flattening reads its engines from the RENRAVIK_GHOSTSCRIPT and RENRAVIK_QPDF
 * environment variables, which are process-wide state the tests set and clear. A SQLite round trip
 * checks that a saved template and its revision survive reopening the database file.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RenraVik.Core;
using RenraVik.Pdf;
using Xunit;

namespace RenraVik.Tests;

public class EnginesTests
{
    /// <summary>
    /// Resolved once, when the class is first used. FindRoot climbs parent directories until one
    /// holds a stubs folder. If none does, the climb reaches the filesystem root, GetDirectoryName
    /// returns null there, and Path.Combine throws.
    /// </summary>
    internal static readonly string Stubs = Path.Combine(FindRoot(AppContext.BaseDirectory), "stubs");
    static string FindRoot(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(dir)!);
    /// <summary>
    /// Uses the same program/gswin64c.exe layout that the refusal test rebuilds in a temporary
    /// folder.
    /// </summary>
    internal static string Launcher => Path.Combine(Stubs, "Ghostscript", "program", "gswin64c.exe");

    /// <summary>
    /// Builds one 60 x 40 mm page holding an 80 x 40 point rectangle filled with C100 M50 Y0 K0.
    /// Saving with false leaves the MemoryStream open, so ToArray can still read it afterwards.
    /// </summary>
    static byte[] CmykPdf()
    {
        using var document = new PdfDocument();
        var page = document.AddPage();
        page.Width = XUnit.FromMillimeter(60); page.Height = XUnit.FromMillimeter(40);
        using (var graphics = XGraphics.FromPdfPage(page))
            graphics.DrawRectangle(new XSolidBrush(XColor.FromCmyk(1, 0.5, 0, 0)), 10, 10, 80, 40);
        using var stream = new MemoryStream();
        document.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>
    /// Builds fresh bytes on every call, so no two tests share one PdfJob.
    /// </summary>
    internal static PdfJob CmykJob() => PdfJob.FromBytes(CmykPdf(), "card.pdf");

    /// <summary>
    /// Reopens the CMYK card for modification and adds a /Square annotation at 10,10 to 30,30. Its
    /// normal appearance (/AP /N) is a 20 x 20 form filled blue by "0 0 1 rg", which gives the
    /// forms-and-comments mode something to flatten.
    /// </summary>
    static byte[] CommentedPdf()
    {
        using var document = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(CmykPdf()), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        var look = new PdfDictionary(document);
        look.CreateStream("0 0 1 rg 0 0 20 20 re f"u8.ToArray());
        look.Elements["/Type"] = new PdfName("/XObject"); look.Elements["/Subtype"] = new PdfName("/Form");
        look.Elements["/BBox"] = new PdfArray(document, new PdfInteger(0), new PdfInteger(0), new PdfInteger(20), new PdfInteger(20));
        // AddObject makes the form an indirect object, which gives it the Reference that /AP
        // points to below.
        document.Internals.AddObject(look);
        var note = new PdfDictionary(document);
        note.Elements["/Type"] = new PdfName("/Annot"); note.Elements["/Subtype"] = new PdfName("/Square");
        note.Elements["/Rect"] = new PdfArray(document, new PdfInteger(10), new PdfInteger(10), new PdfInteger(30), new PdfInteger(30));
        note.Elements["/AP"] = new PdfDictionary(document) { Elements = { ["/N"] = look.Reference } };
        document.Internals.AddObject(note);
        // Sets the page's /Annots to an array holding only this annotation.
        document.Pages[0].Elements["/Annots"] = new PdfArray(document, note.Reference);
        using var stream = new MemoryStream();
        document.Save(stream, false);
        return stream.ToArray();
    }

    [Fact]
    public async Task FlatteningRunsThroughGhostscriptAndQpdf()
    {
        // qpdf is expected at /usr/bin/qpdf on the machine that runs the tests.
        Environment.SetEnvironmentVariable("RENRAVIK_GHOSTSCRIPT", Launcher);
        Environment.SetEnvironmentVariable("RENRAVIK_QPDF", "/usr/bin/qpdf");
        // Raster mode at 150 dpi must produce one page through exactly one engine, Ghostscript.
        var candidate = await PdfFlattening.PrepareAsync(CmykPdf(), "card.pdf", new FlatteningOptions(FlatteningMode.Raster, Dpi: 150));
        Assert.Single(candidate.Document.Pages);
        Assert.Equal("Ghostscript", Assert.Single(candidate.Engines).Name);
        // The annotated PDF in FormsAndComments mode must pass through both engines, Ghostscript
        // first and then qpdf.
        var forms = await PdfFlattening.PrepareAsync(CommentedPdf(), "card.pdf", new FlatteningOptions(FlatteningMode.FormsAndComments));
        Assert.Equal(["Ghostscript", "qpdf"], forms.Engines.Select(e => e.Name));
        // With the variable cleared, the same raster call must fail, and the message must tell the
        // user to install Ghostscript.
        Environment.SetEnvironmentVariable("RENRAVIK_GHOSTSCRIPT", null);
        var missing = await Assert.ThrowsAsync<LayoutException>(() => PdfFlattening.PrepareAsync(CmykPdf(), "card.pdf", new FlatteningOptions(FlatteningMode.Raster, Dpi: 150)));
        Assert.Contains("Install Ghostscript", missing.Message);
    }

    /// <summary>
    /// Uses the stub's default CMYK profile and a low 48 dpi to keep rendering small, with a
    /// coverage threshold of 120.
    /// </summary>
    static InkProofOptions Proof(string engine) => new(engine, Path.Combine(Stubs, "Ghostscript", "iccprofiles", "default_cmyk.icc"), Dpi: 48, TacThreshold: 120);

    [Fact]
    public async Task InkProofRendersEachPlateAndTheProcessTac()
    {
        var proof = await GhostscriptInkProof.RenderAsync(CmykJob(), Proof(Launcher));
        Assert.Equal(["Cyan", "Magenta", "Yellow", "Black"], proof.Plates.Select(p => p.Name));
        // The stub reports 10.06.0, the version that the refusal test below requires.
        Assert.Equal("10.06.0", proof.Review.Engine.Version);
        Assert.InRange(proof.Review.MaximumProcessTac, 120, 150); // C100 M50 through the CMYK profile
        // The rectangle covers only part of the white card, so the share of pixels above the
        // threshold must be partial, between 1 and 99 percent.
        Assert.InRange(proof.Review.PixelsAboveThresholdPercent, 1, 99);
    }

    /// <summary>Only gswin64c.exe reporting 10.06.0 with gsdll64.dll beside it is accepted as the engine.</summary>
    [Fact]
    public async Task GhostscriptIsRefusedUnlessItIsTheQualifiedEngine()
    {
        // Builds a fake engine tree in a temporary folder. iccprofiles is linked to the stub
        // profiles, so only the program folder differs from the stub. The finally block clears the
        // variable and deletes the tree even if an assertion fails.
        var root = Directory.CreateTempSubdirectory("renravik-gs-").FullName;
        try
        {
            var program = Directory.CreateDirectory(Path.Combine(root, "program")).FullName;
            Directory.CreateSymbolicLink(Path.Combine(root, "iccprofiles"), Path.Combine(Stubs, "Ghostscript", "iccprofiles"));
            var other = Path.Combine(program, "gswin64c.exe");
            // A shell script named gswin64c.exe that prints 10.00.0. SetUnixFileMode makes it
            // executable, so this test needs a Unix host.
            File.WriteAllText(other, "#!/bin/sh\necho 10.00.0\n");
            File.SetUnixFileMode(other, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // The rules are checked one at a time: a launcher not named gswin64c.exe, then a
            // launcher with no library beside it, and later a wrong reported version.
            var named = await Assert.ThrowsAsync<LayoutException>(() => GhostscriptInkProof.RenderAsync(CmykJob(), Proof(Path.Combine(program, "gs"))));
            Assert.Contains("gswin64c.exe", named.Message);
            var alone = await Assert.ThrowsAsync<LayoutException>(() => GhostscriptInkProof.RenderAsync(CmykJob(), Proof(other)));
            Assert.Contains("Ghostscript library", alone.Message);
            // Flattening applies the same library check to an engine it takes from
            // RENRAVIK_GHOSTSCRIPT.
            Environment.SetEnvironmentVariable("RENRAVIK_GHOSTSCRIPT", other);
            var flattening = await Assert.ThrowsAsync<LayoutException>(() => PdfFlattening.PrepareAsync(CmykPdf(), "card.pdf", new FlatteningOptions(FlatteningMode.Raster, Dpi: 150)));
            Assert.Contains("gsdll", flattening.Message);
            Environment.SetEnvironmentVariable("RENRAVIK_GHOSTSCRIPT", null);
            // An empty gsdll64.dll satisfies the presence check, so the next refusal comes from
            // the 10.00.0 that the script prints.
            File.WriteAllText(Path.Combine(program, "gsdll64.dll"), "");
            var version = await Assert.ThrowsAsync<LayoutException>(() => GhostscriptInkProof.RenderAsync(CmykJob(), Proof(other)));
            Assert.Contains("10.06.0", version.Message);
        }
        finally { Environment.SetEnvironmentVariable("RENRAVIK_GHOSTSCRIPT", null); Directory.Delete(root, true); }
    }

    [Fact]
    public void FormCaptureIsSavedToSqliteAndReadBack()
    {
        // A GUID in the file name keeps runs apart, and the finally block deletes the file whether
        // or not the asserts pass.
        var path = Path.Combine(Path.GetTempPath(), "renravik-forms-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            long revision;
            // The first instance creates the file and saves template 0, passing the revision it
            // just read to both SaveTemplate and Commit. It is disposed before the file is
            // reopened.
            using (var database = new FormCaptureDatabase(path))
            {
                var book = database.Read();
                revision = database.Commit(FormCapture.SaveTemplate(book, FormCaptureExamples.Template(0), book.Revision), book.Revision).Revision;
            }
            // create: false opens the existing file. The stored revision and the single template
            // must match what was committed, and CheckIntegrity must not throw.
            using var reopened = new FormCaptureDatabase(path, create: false);
            var stored = reopened.Read();
            Assert.Equal(revision, stored.Revision);
            Assert.Equal(FormCaptureExamples.Names[0], Assert.Single(stored.Templates).Name);
            reopened.CheckIntegrity();
        }
        finally { File.Delete(path); }
    }
}
