/*
 * The stdio helper RenraVikIccWorker (004), started by its host-side callers in RenraVik.Pdf from
 * beside the test assembly, and the queue delivery component of RenraVik.WindowsDelivery (011).
 */
using System.Diagnostics;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.WindowsDelivery;
using SkiaSharp;
using Xunit;

namespace RenraVik.Tests;

/// <summary>
/// Each test feeds an out-of-process worker a PDF or image built in memory and checks what comes
/// back.
/// </summary>
public class HelperTests
{
    /// <summary>A page holding one opaque JPEG photo, drawn at the given offset.</summary>
    internal static byte[] PhotoPdf(int offset = 0, int pages = 1)
    {
        // Draws a 400 x 300 bitmap with a navy-to-orange rectangle at x = 40 + offset, so offset
        // 60 moves the rectangle from x 40 to x 100.
        using var bitmap = new SKBitmap(400, 300);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            using var paint = new SKPaint { Shader = SKShader.CreateLinearGradient(new(0, 0), new(400, 300), [SKColors.Navy, SKColors.Orange], SKShaderTileMode.Clamp) };
            canvas.DrawRect(40 + offset, 40, 200, 150, paint);
        }
        // The image is encoded once as a quality-95 JPEG. Each page gets its own XImage from a
        // fresh stream over those bytes, stretched to fill the 400 x 300 point page.
        using var jpeg = bitmap.Encode(SKEncodedImageFormat.Jpeg, 95);
        using var document = new PdfDocument();
        for (var i = 0; i < pages; i++)
        {
            var page = document.AddPage(); page.Width = XUnit.FromPoint(400); page.Height = XUnit.FromPoint(300);
            using var graphics = XGraphics.FromPdfPage(page); using var image = XImage.FromStream(new MemoryStream(jpeg.ToArray()));
            graphics.DrawImage(image, 0, 0, 400, 300);
        }
        using var output = new MemoryStream(); document.Save(output, false); return output.ToArray();
    }

    [Fact]
    public async Task IntegrityInspectionRunsInTheHelper()
    {
        // Two pages let the test check the page count. The source hash must equal what
        // OcrSearch.Hash computes for the same bytes.
        var pdf = PhotoPdf(pages: 2);
        var report = await PdfIntegrityWorker.InspectAsync(pdf);
        Assert.Equal(OcrSearch.Hash(pdf), report.SourceSha256);
        Assert.Equal(2, report.Pages);
    }

    [Fact]
    public async Task CompressionReencodesThePhotoSmaller()
    {
        // The single photo must be re-encoded, and the result must be smaller than a freshly built
        // copy of the input.
        var result = await PdfCompressionWorker.PrepareAsync(PdfJob.FromBytes(PhotoPdf(), "photo.pdf"), new CompressionOptions(50, 60));
        Assert.Equal(1, result.ChangedImages);
        Assert.True(result.Document.ByteLength < PhotoPdf().Length);
    }

    [Fact]
    public async Task ComparisonFindsTheMovedArtwork()
    {
        // Both sides hold the same photo, but on the right side the rectangle sits 60 points
        // further right. IndexPairs pairs the single pages, and the visual diff must count some
        // changed pixels.
        var left = PdfJob.FromBytes(PhotoPdf(), "left.pdf"); var right = PdfJob.FromBytes(PhotoPdf(offset: 60), "right.pdf");
        var review = await DocumentComparisonWorker.Prepare(left, right, new DocumentComparison.Options(), DocumentComparison.IndexPairs(left, right));
        Assert.True(review.Pages.Single().Visual!.ChangedPixels > 0);
    }

    [Fact]
    public async Task ScanBatchPreparesACleanedPdf()
    {
        // A one-page scan must give one prepared page, and the returned bytes must parse back as a
        // one-page PDF.
        var project = ScanBatch.Create(PdfJob.FromBytes(PhotoPdf(), "scan.pdf"), "scan");
        var prepared = await ScanBatchWorker.Prepare(project);
        Assert.Single(prepared.Pages);
        Assert.Single(PdfJob.FromBytes(prepared.Pdf, "cleaned.pdf").Pages);
    }

    /// <summary>The bundled tilted-archive example: the helper straightens each page by its own estimate.</summary>
    [Fact]
    public async Task ScanBatchExampleIsStraightenedPageByPage()
    {
        // Example 0 has six pages. Every page must carry alignment evidence, and the cleaned PDF
        // must keep all six.
        var prepared = await ScanBatchWorker.Prepare(ScanBatchExamples.Create(0));
        Assert.Equal(6, prepared.Pages.Length);
        Assert.All(prepared.Pages, page => Assert.NotNull(page.AlignmentEvidence));
        Assert.Equal(6, PdfJob.FromBytes(prepared.Pdf, "cleaned.pdf").Pages.Count);
    }

    [Fact]
    public async Task OcrRecognizesWordsOfAnImage()
    {
        // Draws HELLO WORLD at size 72 in the Noto Sans font copied beside the tests, black on
        // white. The PNG then goes to OCR as kind "image" in en-GB, and one recognised word must
        // read exactly HELLO.
        using var bitmap = new SKBitmap(900, 200);
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.FromFile(Path.Combine(AppContext.BaseDirectory, "Fonts", "NotoSans-Regular.ttf")), 72))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        { canvas.Clear(SKColors.White); canvas.DrawText("HELLO WORLD", 40, 130, SKTextAlign.Left, font, paint); }
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var project = await OcrSearchWorker.Recognize(png.ToArray(), "hello.png", "image", "en-GB", default);
        Assert.Contains(project.Pages.Single().Words, w => w.Text == "HELLO");
    }

    [Fact]
    public async Task IccModesNeedTheWindowsColourEngine()
    {
        var none = new CapturedIccProfile("none", []);
        // Both conversions must fail with a LayoutException that mentions Windows. The bitmap call
        // is given null inputs, so the refusal has to come before any argument is used.
        var image = await Assert.ThrowsAsync<LayoutException>(() => IccBitmapClient.ConvertAsync(null!, null!, default));
        var colours = await Assert.ThrowsAsync<LayoutException>(() => IccWorkerClient.ConvertAsync(new(1, none, none, IccRenderingIntent.Perceptual, [[1, 0, 0]]), default));
        Assert.Contains("Windows", image.Message); Assert.Contains("Windows", colours.Message);
    }

    [Fact]
    public async Task UnknownArgumentsPrintUsageAndExitTwo()
    {
        // Reads standard output to the end before waiting, so a full pipe cannot hold up the exit.
        // The helper must print its usage text and exit with code 2.
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "RenraVikIccWorker.exe"), "--unknown") { RedirectStandardOutput = true, RedirectStandardInput = true })!;
        var text = await process.StandardOutput.ReadToEndAsync(); await process.WaitForExitAsync();
        Assert.Equal(2, process.ExitCode);
        Assert.Contains("ICC colour conversion helper", text);
    }
}

public class WindowsDeliveryTests
{
    /// <summary>
    /// Imposes the one-page photo job on a 420 by 297 sheet and exports it. The three values are
    /// passed together to Prepare.
    /// </summary>
    static (PdfJob Job, LayoutPlan Plan, byte[] Exported) Job()
    {
        var job = PdfJob.FromBytes(HelperTests.PhotoPdf(), "job.pdf");
        var plan = Imposer.Create(job.Pages, new LayoutSettings { SheetWidth = 420, SheetHeight = 297 });
        return (job, plan, job.Export(plan));
    }

    [Fact]
    public void ScreenProofRoutePacksWatermarkedPages()
    {
        var (job, plan, exported) = Job();
        // Each delivery uses a credential store under a fresh GUID-named temp path. A proof
        // without a cover must hold exactly as many pages as the source job.
        var proof = new WindowsQueueDelivery(new AutomationCredentialStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))))
            .Prepare(job, plan, exported, null, new QueueDeliveryOptions(new ProofOptions(Cover: false)));
        Assert.Equal(job.Pages.Count, PdfJob.FromBytes(proof, "proof.pdf").Pages.Count);
    }

    [Fact]
    public void CredentialRouteNeverDeliversUnprotectedOutput()
    {
        var (job, plan, exported) = Job();
        var delivery = new WindowsQueueDelivery(new AutomationCredentialStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
        // A 32-character credential id that the empty store cannot supply must fail with code
        // credential-unavailable instead of returning output.
        var failure = Assert.Throws<QueueDeliveryException>(() => delivery.Prepare(job, plan, exported, null, new QueueDeliveryOptions(null, new string('a', 32))));
        Assert.Equal("credential-unavailable", failure.Code);
    }

    [Fact]
    public void BackupRulesHoldBeforeTheStoreIsTouched()
    {
        // Each call must be refused by its own argument checks: a too-short passphrase, a 64-byte
        // zero blob to preview, and a restore with an empty third argument and false, whose
        // message asks for acknowledgement.
        var transfer = new AutomationCredentialTransfer(new AutomationCredentialStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
        Assert.Throws<LayoutException>(() => transfer.CreateBackup([new string('a', 32)], "too short"));
        Assert.Throws<LayoutException>(() => transfer.PreviewRestore(new byte[64], "a long enough recovery passphrase"));
        Assert.Contains("acknowledge", Assert.Throws<LayoutException>(() => transfer.Restore(new byte[64], "a long enough recovery passphrase", "", false)).Message);
    }
}
