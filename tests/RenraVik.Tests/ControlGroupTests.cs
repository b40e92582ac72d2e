/*
 * One operation group of the control service each (ICC, book cover, connections, workflow, queues,
 * grouped retention, cards, scan cleanup, coverage, page standardisation, colour through import and
 * export, and the licensed page-box/split/bundle tools),
 * through WorkspaceClient.OpenLocal and CallAsync; the client refuses names with underscores, so
 * those go to a ControlService as the host calls it.
 */
using System.IO.Compression;
using System.Text.Json;
using PdfSharp.Pdf;
using RenraVik.Control;
using Xunit;
using static RenraVik.Tests.ControlTests;
using Client = RenraVik.WorkspaceClient.WorkspaceClient;

namespace RenraVik.Tests;

/// <summary>
/// xUnit builds a new instance for each test, so every test gets its own workspace folder, client
/// and call route.
/// </summary>
public sealed class ControlGroupTests : IAsyncLifetime
{
    readonly string folder = Path.Combine(Path.GetTempPath(), "renravik-groups-" + Guid.NewGuid().ToString("N"));
    Client client = null!;
    ControlService? service;
    /// <summary>
    /// This is the route every operation goes through. It starts on the local client and is
    /// switched by UseHost.
    /// </summary>
    Call call = null!;

    public Task InitializeAsync() { client = Client.OpenLocal(folder); call = Through(client); return Task.CompletedTask; }

    public async Task DisposeAsync()
    {
        // The client is disposed before its folder is deleted. The host folder exists only when
        // UseHost ran.
        await client.DisposeAsync(); Directory.Delete(folder, true);
        if (service is null) return;
        // The service is disposed before its folder is deleted.
        service.Dispose(); Directory.Delete(folder + "-host", true);
    }

    /// <summary>Switches this test's calls to a ControlService of its own, as the host calls it.</summary>
    void UseHost()
    {
        // The host works in its own folder, so UseHost must run before Import. Jobs made after it
        // exist only in this service, which is why later tests download through service! directly.
        service = new ControlService(folder + "-host");
        call = Through(service);
    }

    /// <summary>
    /// This reads the job's current revision. Tests use it to show that a refused operation left
    /// the job unchanged.
    /// </summary>
    async Task<int> Revision(JsonElement job) => Rev(await call("jobs.get", new { jobId = Id(job) }));

    static readonly object Production = new { jobNumber = "J-1", stock = new { name = "Silk 150" }, equipment = new { name = "Press A" }, costs = new { } };
    /// <summary>
    /// The policy accepts all warnings and all not-checked results, with a reason, so the checks do
    /// not block production in these tests.
    /// </summary>
    static readonly object Policy = new { allowAllWarnings = true, allowAllNotChecked = true, acceptanceReason = "Generated test artwork only." };

    /// <summary>A configured job with a queue made from it and that job captured as one pending submission.</summary>
    async Task<(JsonElement Job, string Queue, string Submission)> Submitted()
    {
        // Import leaves the job at revision 1 and Configure moves it to revision 2, which is why
        // the queue and the submission both expect revision 2.
        var job = await Configure(call, await Import(call));
        var queue = Id(await call("automation.create", new { jobId = Id(job), expectedRevision = 2, idempotencyKey = "queue", name = "Leaflets", production = Production, checks = new { }, policy = Policy }));
        var submission = await call("automation.submit", new { queueId = queue, jobId = Id(job), expectedRevision = 2, idempotencyKey = "submit" });
        return (job, queue, Id(submission));
    }

    /// <summary>
    /// This reads an ICC profile from the Ghostscript iccprofiles folder and encodes it as base64
    /// for the JSON request body.
    /// </summary>
    static string Profile(string name) => Convert.ToBase64String(File.ReadAllBytes(Path.Combine(EnginesTests.Stubs, "Ghostscript", "iccprofiles", name)));

    [Fact]
    public async Task IccReviewOfAPageWithoutRgbPaintsHoldsThePreparation()
    {
        // The imported document has no RGB paints, so the review finds nothing to convert and
        // reports canPrepare as false.
        var job = await Import(call, pdf: Convert.ToBase64String(PdfTests.Pdf().SourceBytes()));
        var request = new { jobId = Id(job), expectedRevision = 1, pages = new[] { 1 }, sourceRgb = new { name = "srgb.icc", dataBase64 = Profile("srgb.icc") }, destinationCmyk = new { name = "cmyk.icc", dataBase64 = Profile("default_cmyk.icc") } };
        var review = await call("icc.inspect", request);
        Assert.False(review.GetProperty("canPrepare").GetBoolean());
        Assert.Equal(("RGB", "CMYK"), (review.GetProperty("review").GetProperty("sourceProfile").GetProperty("colourSpace").GetString(), review.GetProperty("review").GetProperty("destinationProfile").GetProperty("colourSpace").GetString()));
        // The prepare is held even with both acknowledgements given and an empty paint selection.
        // It returns ICC_HELD with status 409 and leaves the revision at 1.
        var held = await Assert.ThrowsAsync<ControlException>(() => call("icc.prepare", new { request.jobId, request.expectedRevision, request.pages, request.sourceRgb, request.destinationCmyk, idempotencyKey = "icc", reviewFingerprint = review.GetProperty("reviewFingerprint").GetString(), selectedPaintIds = Array.Empty<string>(), sourceAssumptionAcknowledged = true, profileUseAcknowledged = true }));
        Assert.Equal(("ICC_HELD", 409), (held.Code, held.Status));
        Assert.Equal(1, await Revision(job));
    }

    [Fact]
    public async Task BookCoverIsPreparedThenAdoptedAsTheSource()
    {
        var job = await Import(call);
        var options = new { geometry = new { kind = "Paperback", faceWidth = 148, faceHeight = 210, spine = 10 }, artworkMode = "Panels", artwork = (object?)null, background = "#FFFFFF" };
        var inspected = await call("bookcover.inspect", new { jobId = Id(job), expectedRevision = 1, options });
        // For this geometry (two 148 mm faces and a 10 mm spine), the review plan reports a width
        // of 312.
        Assert.Equal(312, inspected.GetProperty("plan").GetProperty("width").GetDouble());
        // Prepare moves the job from revision 1 to 2, and apply then adopts the prepared candidate
        // as the source at revision 3.
        var prepared = await call("bookcover.prepare", new { jobId = Id(job), expectedRevision = 1, idempotencyKey = "cover", options, reviewFingerprint = inspected.GetProperty("reviewFingerprint").GetString() });
        var adopted = await call("bookcover.apply", new { jobId = Id(job), expectedRevision = 2, idempotencyKey = "adopt", reviewArtifactId = prepared.GetProperty("reviewArtifactId").GetString(), reviewFingerprint = prepared.GetProperty("reviewFingerprint").GetString(), reviewAcknowledged = true });
        Assert.Equal(prepared.GetProperty("candidate").GetProperty("id").GetString(), adopted.GetProperty("sourceArtifactId").GetString());
        Assert.Equal(3, Rev(adopted));
    }

    [Fact]
    public async Task ConnectionExportRetainsTheReviewedExchange()
    {
        var job = await Configure(call, await Import(call));
        var inputs = new { connection = new { target = "SetFlow", hostKind = "Local" }, stock = new { }, equipment = new { }, costs = new { } };
        var preview = await call("connections.preview", new { jobId = Id(job), inputs });
        Assert.True(preview.GetProperty("canExport").GetBoolean());
        var fingerprint = preview.GetProperty("reviewFingerprint").GetString();
        // The export passes the preview's fingerprint and acknowledgement. The downloaded file
        // must carry that same fingerprint, which ties the exported exchange to what was reviewed.
        var exported = await call("connections.export", new { jobId = Id(job), expectedRevision = 2, idempotencyKey = "exchange", inputs, reviewFingerprint = fingerprint, reviewAcknowledged = true });
        var record = Artifact(exported, "production-exchange");
        Assert.Equal("setflow-production-exchange.json", record.GetProperty("name").GetString());
        var download = await client.DownloadAsync(Id(exported), record.GetProperty("id").GetString()!);
        Assert.Equal(fingerprint, JsonDocument.Parse(download.Bytes).RootElement.GetProperty("reviewFingerprint").GetString());
    }

    [Fact]
    public async Task WorkflowProducesACheckedBundle()
    {
        var job = await Configure(call, await Import(call));
        // Producing from revision 2 gives revision 3 and a zip bundle, whose entries are checked
        // by their full paths.
        var produced = await call("workflow.produce", new { jobId = Id(job), expectedRevision = 2, idempotencyKey = "produce", production = Production, policy = Policy });
        Assert.Equal(3, Rev(produced));
        var bundle = Artifact(produced, "production-bundle");
        using var zip = new ZipArchive(new MemoryStream((await client.DownloadAsync(Id(produced), bundle.GetProperty("id").GetString()!)).Bytes));
        Assert.Contains(zip.Entries, e => e.FullName == "production/READY");
        Assert.Contains(zip.Entries, e => e.FullName == "suite-job.json");
    }

    [Fact]
    public async Task QueueCapturesASubmissionAndStartIsHeldByTheLicence()
    {
        var (_, queue, submission) = await Submitted();
        // Submitting only captures the job as Pending. Starting the queue is then refused by the
        // licence.
        Assert.Equal("Pending", (await call("automation.submission", new { queueId = queue, submissionId = submission })).GetProperty("state").GetString());
        Assert.Equal("OPERATION_REFUSED", (await Assert.ThrowsAsync<ControlException>(() => call("automation.start", new { queueId = queue }))).Code);
        var view = await call("automation.get", new { queueId = queue });
        // After the refused start, the queue still holds its one submission and is not running.
        Assert.Equal((1, false), (view.GetProperty("submissionCount").GetInt32(), view.GetProperty("running").GetBoolean()));
    }

    [Fact]
    public async Task GroupedBackupWaitsForAPreparedDelivery()
    {
        var (job, queue, submission) = await Submitted();
        // The submission was never processed, so no delivery exists yet. The backup is refused
        // with OUTPUT_NOT_READY and status 409, and the revision stays at 2.
        var refused = await Assert.ThrowsAsync<ControlException>(() => call("automation.backup", new { queueId = queue, submissionId = submission, jobId = Id(job), expectedRevision = 2, idempotencyKey = "backup" }));
        Assert.Equal(("OUTPUT_NOT_READY", 409), (refused.Code, refused.Status));
        Assert.Equal(2, await Revision(job));
    }

    [Fact]
    public async Task BusinessCardsFillExactSheets()
    {
        var job = await Import(call);
        // Two columns by one row gives two card positions per sheet. The 210 mm by 297 mm cards
        // fit side by side in 450 mm by 320 mm.
        var settings = new { cardWidth = 210, cardHeight = 297, sheetWidth = 450, sheetHeight = 320, columns = 2, rows = 1, bleed = 0 };
        var prepared = await call("print.cards.prepare", new { jobId = Id(job), expectedRevision = 1, idempotencyKey = "cards", settings, requests = new[] { new { name = "Ann", frontPage = 1, backPage = 2, quantity = 3 } } });
        var review = prepared.GetProperty("review");
        // The three requested cards fill two positions on the first sheet and one on the second,
        // leaving one position blank: 2 × 2 − 3 = 1.
        Assert.Equal((2, 1), (review.GetProperty("physicalSheets").GetInt32(), review.GetProperty("blankCardPositions").GetInt32()));
    }

    [Fact]
    public async Task ScanCleanupPreparesACandidateForEachPage()
    {
        // The operation name contains underscores, so this call goes through the host service.
        UseHost();
        var job = await Import(call);
        var prepared = await call("pdf.scan_cleanup.prepare", new { jobId = Id(job), expectedRevision = 1, idempotencyKey = "scan", options = new { allowFlatten = true } });
        // The review has one entry for each page of the imported document, two here, and the
        // prepare raises the revision from 1 to 2.
        Assert.Equal(2, prepared.GetProperty("review").GetProperty("pages").GetArrayLength());
        Assert.Equal(2, await Revision(job));
    }

    [Fact]
    public async Task CoverageMeasuresThePlatesOfEachPage()
    {
        UseHost();
        var job = await Import(call, pdf: Convert.ToBase64String(EnginesTests.CmykJob().SourceBytes()));
        // The render settings give the engine path, the CMYK profile file and a resolution of 48
        // dpi.
        var render = new { enginePath = EnginesTests.Launcher, cmykProfilePath = Path.Combine(EnginesTests.Stubs, "Ghostscript", "iccprofiles", "default_cmyk.icc"), dpi = 48 };
        var prepared = await call("print.coverage.prepare", new { jobId = Id(job), expectedRevision = 1, idempotencyKey = "coverage", render, checks = new { } });
        Assert.Equal(2, Rev(prepared));
        var review = prepared.GetProperty("review");
        // The report is read back through the review artifact, and its base64 data is decoded to
        // the JSON checked below.
        var read = await call("print.coverage.read", new { jobId = Id(job), reviewArtifactId = prepared.GetProperty("reviewArtifactId").GetString(), artifactId = review.GetProperty("reportId").GetString() });
        var page = Assert.Single(JsonDocument.Parse(Convert.FromBase64String(read.GetProperty("dataBase64").GetString()!)).RootElement.GetProperty("Pages").EnumerateArray());
        Assert.Equal("10.06.0", page.GetProperty("Render").GetProperty("Engine").GetProperty("Version").GetString());
        // The CMYK job has a single page, and its mean process total area coverage must fall
        // between 1 and 150.
        Assert.InRange(page.GetProperty("MeanProcessTac").GetDouble(), 1, 150);
    }

    [Fact]
    public async Task CustomStandardSizeIsPreparedAndAppliedExactly()
    {
        UseHost();
        // The pages have mixed sizes and orientations, including a landscape page and a 215.9 mm
        // by 279.4 mm page, and all must end up at exactly 210 mm by 297 mm.
        var job = await Import(call, pdf: Convert.ToBase64String(PartsTests.Pdf((210, 297), (297, 210), (215.9, 279.4), (148, 210))));
        var options = new { size = "Custom", widthMm = 210, heightMm = 297 };
        var inspected = await call("standardise.inspect", new { jobId = Id(job), expectedRevision = 1, options });
        Assert.True(inspected.GetProperty("canPrepare").GetBoolean());
        var prepared = await call("standardise.prepare", new { jobId = Id(job), expectedRevision = 1, options, idempotencyKey = "prepare", reviewFingerprint = inspected.GetProperty("reviewFingerprint").GetString() });
        var applied = await call("standardise.apply", new { jobId = Id(job), expectedRevision = 2, idempotencyKey = "apply", reviewArtifactId = prepared.GetProperty("reviewArtifactId").GetString(), reviewFingerprint = prepared.GetProperty("reviewFingerprint").GetString(), reviewAcknowledged = true });
        using var saved = PdfTests.Open(service!.Download(Id(job), applied.GetProperty("sourceArtifactId").GetString()!).Bytes);
        // MediaBox sizes are in points, so each is converted back to millimetres by multiplying by
        // 25.4 / 72 and rounding to 9 places. For example, 595.2756 points becomes 210 mm.
        Assert.All(saved.Pages.Cast<PdfPage>(), page => Assert.Equal((210, 297), (Math.Round(page.MediaBox.Width * 25.4 / 72, 9), Math.Round(page.MediaBox.Height * 25.4 / 72, 9))));
    }

    [Fact]
    public async Task ImportedGrayArtworkStaysMonochromeThroughExport()
    {
        UseHost();
        // Each art PDF is built from the given content stream, with the document colour mode left
        // undefined.
        string Art(string content) => Convert.ToBase64String(PdfTests.Pdf(content, setup: (document, _) => document.Options.ColorMode = PdfColorMode.Undefined).SourceBytes());
        // The gray.pdf file paints only CMYK black (0 0 0 1 k) and a gray level (0.5 g). The
        // red.pdf file paints RGB red (1 0 0 rg).
        var inputs = new[] { new { name = "gray.pdf", dataBase64 = Art("0 0 0 1 k 10 10 100 100 re f 0.5 g 10 200 50 50 re f") }, new { name = "red.pdf", dataBase64 = Art("1 0 0 rg 10 10 100 100 re f") } };
        var job = await Configure(call, await call("jobs.import", new { idempotencyKey = "import", title = "Test job", inputs }));
        var report = (await call("colour.inspect", new { jobId = Id(job) })).GetProperty("sourceReport").GetProperty("pages");
        // The verdicts come back in input order: the first page is monochrome-safe and the second
        // has colour.
        Assert.Equal(["MonochromeSafe", "ColourPresent"], report.EnumerateArray().Select(p => p.GetProperty("verdict").GetString()));
        var exported = await call("jobs.export", new { jobId = Id(job), expectedRevision = 2, idempotencyKey = "export", kind = "printer", acceptWarnings = true, acceptNotChecked = true, acceptanceReason = "Test output" });
        using var printer = PdfTests.Open(service!.Download(Id(exported), Artifact(exported, "printer").GetProperty("id").GetString()!).Bytes);
        // No page of the exported printer PDF may carry a page-level /Group dictionary.
        Assert.All(printer.Pages.Cast<PdfPage>(), page => Assert.False(page.Elements.ContainsKey("/Group")));
    }

    /// <summary>Each group's work begins with a licensed prepare; without a licence the job stays as it was.</summary>
    [Theory]
    [InlineData("pdf.crop_bleed.prepare", """{"pages":"1","preset":{}}""")]
    [InlineData("pdf.size_split.prepare", """{"maximumBytes":2000}""")]
    [InlineData("pdf.extract_batch.prepare", """{"ranges":[{"name":"first","pages":"1"}]}""")]
    [InlineData("pdf.indexed_bundle.prepare", """{"sources":[{"jobId":"$job","expectedRevision":1,"id":"A","title":"First"}],"settings":{"acknowledgeLoss":true}}""")]
    [InlineData("pdf.toolbox.prepare", """{"inputs":[{"jobId":"$job","expectedRevision":1,"id":"A"}],"append":{"jobId":"$job","expectedRevision":1,"id":"B"}}""")]
    public async Task LicensedPrepareIsRefusedAndChangesNothing(string operation, string args)
    {
        UseHost();
        var job = await Import(call);
        // The "$job" placeholder is replaced by the imported job's id before the JSON is parsed,
        // since some requests name the job as a source or input.
        var request = JsonSerializer.Deserialize<Dictionary<string, object>>(args.Replace("$job", Id(job)))!;
        // Every request gets the same job, revision 1 and idempotency key on top of its own
        // arguments.
        request["jobId"] = Id(job); request["expectedRevision"] = 1; request["idempotencyKey"] = "licensed";
        var refused = await Assert.ThrowsAsync<ControlException>(() => call(operation, request));
        Assert.Equal("OPERATION_REFUSED", refused.Code);
        Assert.Contains("Registration", refused.Message);
        // The refusal names Registration, and the job is still at revision 1.
        Assert.Equal(1, await Revision(job));
    }
}
