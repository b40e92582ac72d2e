/*
 * The control service's jobs through WorkspaceClient.OpenLocal and CallAsync, as the desktop program
 * joins them, on small PDFs that PDFsharp writes here.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenraVik.Control;
using RenraVik.Designer;
using Xunit;
using Client = RenraVik.WorkspaceClient.WorkspaceClient;

namespace RenraVik.Tests;

/// <summary>
/// Exercises the control service's job operations end to end, mostly through a local workspace
/// client opened in a fresh temporary folder for each test, and for some operations through a
/// ControlService built directly as the host builds it. The Call delegate hides which of the two
/// paths is used, so the Import, Configure and Export helpers serve both. A job moves through them
/// in order: Import creates revision 1, Configure plans the pages and saves the plan's settings as
/// revision 2, and Export works on that configured revision. Every call that changes a job carries
/// the job's current revision and an idempotency key. Refusals arrive as ControlException, whose
/// Code, Status and Details the tests compare.
/// </summary>
public sealed class ControlTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own uniquely named workspace
    /// folder under the temp directory.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), "renravik-control-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before every test, so the null-forgiving
    /// initial value is never read.
    /// </summary>
    Client client = null!;

    public Task InitializeAsync() { client = Client.OpenLocal(folder); return Task.CompletedTask; }

    /// <summary>
    /// Disposes the client before the recursive delete, so the folder is removed only after the
    /// client is closed.
    /// </summary>
    public async Task DisposeAsync() { await client.DisposeAsync(); Directory.Delete(folder, true); }

    /// <summary>
    /// Builds a PDF of the given page count, each page given the size pair (210, 297), and
    /// base64-encodes it for the dataBase64 field of an import input; Pdf(2) gives the two-page
    /// default import.
    /// </summary>
    internal static string Pdf(int pages) => Convert.ToBase64String(PartsTests.Pdf([.. Enumerable.Repeat((210.0, 297.0), pages)]));

    /// <summary>One call through the client, or through a ControlService as the host makes it.</summary>
    internal delegate Task<JsonElement> Call(string operation, object args);

    internal static Call Through(Client client) => (operation, args) => client.CallAsync(operation, args);

    /// <summary>
    /// The arguments become a JsonElement through ControlJson.Element, and the untyped result is
    /// cast back, so a result that is not a JsonElement throws InvalidCastException here. This path
    /// calls InvokeAsync directly, without the client's checks on operation names.
    /// </summary>
    internal static Call Through(ControlService service) => async (operation, args) => (JsonElement)await service.InvokeAsync(operation, ControlJson.Element(args));

    internal static Task<JsonElement> Import(Client client, string key = "import", int pages = 2) => Import(Through(client), key, pages);

    /// <summary>
    /// Imports one input named art.pdf; a given pdf overrides pages. The default key is reused
    /// across calls, so importing twice with the same key but different content is refused with
    /// IDEMPOTENCY_CONFLICT, as RefusalsCarryTheirCodes expects.
    /// </summary>
    internal static Task<JsonElement> Import(Call call, string key = "import", int pages = 2, string? pdf = null) =>
        call("jobs.import", new { idempotencyKey = key, title = "Test job", inputs = new[] { new { name = "art.pdf", dataBase64 = pdf ?? Pdf(pages) } } });

    /// <summary>Plans the job's current pages with the default layout and saves that plan's settings.</summary>
    internal static Task<JsonElement> Configure(Client client, JsonElement job, string key = "configure") => Configure(Through(client), job, key);

    /// <summary>
    /// Two calls in order: jobs.plan only reads, then jobs.configure saves plan.settings as the
    /// layout. expectedRevision comes from the job element passed in, so it must be the job's
    /// latest state; after a fresh import this turns revision 1 into revision 2.
    /// </summary>
    internal static async Task<JsonElement> Configure(Call call, JsonElement job, string key = "configure")
    {
        var plan = await call("jobs.plan", new { jobId = Id(job) });
        return await call("jobs.configure", new { jobId = Id(job), expectedRevision = Rev(job), idempotencyKey = key, layout = plan.GetProperty("plan").GetProperty("settings") });
    }

    /// <summary>
    /// Exports a printer output, accepting warnings and unchecked results with a stated reason; the
    /// answer's artifacts include the printer and checks roles read by
    /// ExportedPrinterPdfDownloadsWithItsHash.
    /// </summary>
    internal static async Task<JsonElement> Export(Client client, JsonElement job) =>
        await client.CallAsync("jobs.export", new { jobId = Id(job), expectedRevision = Rev(job), idempotencyKey = "export", kind = "printer", acceptWarnings = true, acceptNotChecked = true, acceptanceReason = "Test output" });

    internal static string Id(JsonElement job) => job.GetProperty("id").GetString()!;
    internal static int Rev(JsonElement job) => job.GetProperty("revision").GetInt32();
    /// <summary>
    /// Single throws when no artifact, or more than one, has the requested role.
    /// </summary>
    internal static JsonElement Artifact(JsonElement job, string role) => job.GetProperty("artifacts").EnumerateArray().Single(a => a.GetProperty("role").GetString() == role);

    [Fact]
    public async Task CapabilitiesAndWorkspaceInfoIdentifyTheWorkspace()
    {
        var capabilities = await client.CallAsync("capabilities", new { });
        Assert.Equal("1", capabilities.GetProperty("apiVersion").GetString());
        var supported = capabilities.GetProperty("supported").EnumerateArray().Select(s => s.GetString()).ToArray();
        Assert.Contains("jobs.list", supported);
        // jobs.checkin is expected to be absent from the advertised operations even though the
        // service answers other jobs.* names.
        Assert.DoesNotContain("jobs.checkin", supported);
        // The workspace id reported by the service must equal the one the client holds for the
        // folder it opened.
        Assert.Equal(client.WorkspaceId, (await client.CallAsync("workspace.info", new { })).GetProperty("workspaceId").GetString());
    }

    [Fact]
    public async Task ImportedJobIsListedAndRead()
    {
        var job = await Import(client);
        Assert.Equal(1, Rev(job));
        Assert.Contains((await client.CallAsync("jobs.list", new { })).GetProperty("jobs").EnumerateArray(), j => Id(j) == Id(job));
        var read = await client.CallAsync("jobs.get", new { jobId = Id(job) });
        // The artwork hash from the import answer and from a later jobs.get must agree, so reading
        // a job returns the same stored artwork.
        Assert.Equal(Artifact(job, "artwork").GetProperty("sha256").GetString(), Artifact(read, "artwork").GetProperty("sha256").GetString());
    }

    [Fact]
    public async Task ExportedPrinterPdfDownloadsWithItsHash()
    {
        var configured = await Configure(client, await Import(client));
        Assert.Equal(2, Rev(configured));
        var exported = await Export(client, configured);
        var printer = Artifact(exported, "printer");
        var download = await client.DownloadAsync(Id(exported), printer.GetProperty("id").GetString()!);
        // Convert.ToHexString gives uppercase hex and the comparison is exact, so this expects the
        // service's sha256 in uppercase.
        Assert.Equal(printer.GetProperty("sha256").GetString(), Convert.ToHexString(SHA256.HashData(download.Bytes)));
        Assert.Equal("printer.pdf", download.Name);
        var release = await client.CallAsync("release.review", new { jobId = Id(exported), artifactId = printer.GetProperty("id").GetString() });
        // release.review of the printer artifact must point at the checks artifact produced by the
        // same export.
        Assert.Equal(Artifact(exported, "checks").GetProperty("id").GetString(), release.GetProperty("checksArtifactId").GetString());
    }

    [Fact]
    public async Task RestoreAddsARevisionWithTheEarlierLayout()
    {
        var configured = await Configure(client, await Import(client));
        // Restoring revision 1 at expected revision 2 adds revision 3 rather than rewinding the
        // history.
        var restored = await client.CallAsync("jobs.restore", new { jobId = Id(configured), expectedRevision = 2, idempotencyKey = "undo", targetRevision = 1 });
        Assert.Equal(3, Rev(restored));
        // Revision 1 was the bare import, so the restored layout is JSON null.
        Assert.Equal(JsonValueKind.Null, restored.GetProperty("layout").ValueKind);
        // Revision 2 can still be read after the restore.
        Assert.Equal(2, Rev(await client.CallAsync("jobs.revision", new { jobId = Id(configured), revision = 2 })));
    }

    [Fact]
    public async Task DesignerCreatesValidatesAndSaves()
    {
        // Uses whichever template the service lists first; templates[0] throws if the list is
        // empty.
        var template = (await client.CallAsync("designer.templates", new { })).GetProperty("templates")[0].GetProperty("id").GetString();
        var job = await client.CallAsync("designer.create", new { templateId = template, idempotencyKey = "design" });
        var document = await client.CallAsync("designer.get", new { jobId = Id(job) });
        Assert.Equal(JsonValueKind.Object, (await client.CallAsync("designer.validate", new { document })).ValueKind);
        var saved = await client.CallAsync("designer.save", new { jobId = Id(job), expectedRevision = Rev(job), idempotencyKey = "save", document });
        // A save adds exactly one revision on top of the job designer.create made.
        Assert.Equal(Rev(job) + 1, Rev(saved));
    }

    [Fact]
    public async Task PageBatchIsCheckedThenHeldByTheLicence()
    {
        var job = await Import(client);
        // The Rotate operation lacks clockwiseDegrees, so the preview is refused with ARGUMENTS
        // before any licence question arises.
        var incomplete = new[] { new { kind = "Rotate", pages = "1" } };
        Assert.Equal("ARGUMENTS", (await Assert.ThrowsAsync<ControlException>(() => client.CallAsync("pages.preview", new { jobId = Id(job), operations = incomplete }))).Code);
        var operations = new[] { new { kind = "Rotate", pages = "1", clockwiseDegrees = 90 } };
        // A complete batch passes the argument check but is refused by the licence gate, whose
        // message names the rotate tool.
        var refused = await Assert.ThrowsAsync<ControlException>(() => client.CallAsync("pages.apply", new { jobId = Id(job), expectedRevision = 1, idempotencyKey = "rotate", operations }));
        Assert.Contains("rotate", refused.Message);
        // The refused apply left the job at revision 1.
        Assert.Equal(1, Rev(await client.CallAsync("jobs.get", new { jobId = Id(job) })));
    }

    /// <summary>One operation of each remaining group that runs without Windows helpers; $job and $rev are the imported job.</summary>
    [Theory]
    [InlineData("jobs.inspect", """{"jobId":"$job"}""")]
    [InlineData("colour.inspect", """{"jobId":"$job"}""")]
    [InlineData("accessibility.inspect", """{"jobId":"$job"}""")]
    [InlineData("thinlines.preview", """{"jobId":"$job","pages":[1]}""")]
    [InlineData("whiteoverprint.preview", """{"jobId":"$job","pages":[1]}""")]
    [InlineData("neutralrgb.preview", """{"jobId":"$job","pages":[1]}""")]
    [InlineData("office.text", """{"jobId":"$job"}""")]
    [InlineData("metadata.inspect", """{"jobId":"$job"}""")]
    [InlineData("navigation.inspect", """{"jobId":"$job"}""")]
    [InlineData("links.preview", """{"jobId":"$job","edit":{"operation":"Remove","pages":"1"}}""")]
    [InlineData("pages.inspect", """{"jobId":"$job"}""")]
    [InlineData("forms.state", """{"jobId":"$job"}""")]
    [InlineData("folding.catalogue", "{}")]
    [InlineData("simulation.profiles", "{}")]
    [InlineData("simulation.list", "{}")]
    [InlineData("simulation.stock", "{}")]
    [InlineData("pages.tools", "{}")]
    [InlineData("images.extract.prepare", """{"jobId":"$job","expectedRevision":$rev,"idempotencyKey":"images"}""")]
    [InlineData("automation.list", "{}")]
    public async Task GroupOperationAnswersWithAnObject(string operation, string args)
    {
        var job = await Import(client);
        // The placeholders are replaced in the raw text before parsing; $rev sits unquoted in the
        // data, so it becomes a JSON number.
        var arguments = JsonDocument.Parse(args.Replace("$job", Id(job)).Replace("$rev", Rev(job).ToString())).RootElement;
        Assert.Equal(JsonValueKind.Object, (await client.CallAsync(operation, arguments)).ValueKind);
    }

    /// <summary>
    /// Hidden operations whose names the client refuses (underscores) or that start the helper
    /// process, called through ControlService.InvokeAsync as the host calls them, on a configured
    /// job at revision 2.
    /// </summary>
    [Theory]
    [InlineData("standardise.inspect", """{"jobId":"$job","expectedRevision":2,"options":{}}""")]
    [InlineData("pdf.integrity.inspect", """{"jobId":"$job","expectedRevision":2}""")]
    [InlineData("pdf.compression.inspect", """{"jobId":"$job","expectedRevision":2,"options":{}}""")]
    [InlineData("pdf.stamp_batch.prepare", """{"jobId":"$job","expectedRevision":2,"idempotencyKey":"k","sources":[{"jobId":"$job","expectedRevision":2,"name":"A"}]}""")]
    [InlineData("screenshots.guide.prepare", """{"jobId":"$job","expectedRevision":2,"idempotencyKey":"k","exampleIndex":0}""")]
    [InlineData("ocr.search.prepare", """{"jobId":"$job","expectedRevision":2,"idempotencyKey":"k","language":"en-US"}""")]
    [InlineData("receipts.prepare", """{"jobId":"$job","expectedRevision":2,"idempotencyKey":"k","language":"en-US"}""")]
    [InlineData("pdf.comparison.prepare", """{"jobId":"$job","expectedRevision":2,"idempotencyKey":"k","rightJobId":"$job","rightExpectedRevision":2,"settings":{}}""")]
    [InlineData("jobs.package", """{"jobId":"$job","expectedRevision":2,"idempotencyKey":"k"}""")]
    [InlineData("quotations.preview", """{"jobId":"$job","inputs":{"stock":{},"costs":{},"equipment":{},"details":{"reference":"Q1","customer":"C","title":"T","issueDate":"2026-01-01"},"terms":{}}}""")]
    [InlineData("finishing.estimate", """{"jobId":"$job","stock":{},"equipment":{},"costs":{},"rates":{}}""")]
    public async Task ServiceOperationAnswersForItsJob(string operation, string args)
    {
        await WithService(async call =>
        {
            // Import then Configure leaves the job at revision 2, which the inline data hard-codes
            // as expectedRevision.
            var job = await Configure(call, await Import(call));
            var result = await call(operation, JsonDocument.Parse(args.Replace("$job", Id(job))).RootElement);
            // Some operations answer with a jobId property, others with the job itself, whose id
            // is then read.
            Assert.Equal(Id(job), result.TryGetProperty("jobId", out var jobId) ? jobId.GetString() : Id(result));
        });
    }

    /// <summary>Runs the calls on a ControlService of its own data folder, as the host makes it, and removes the folder.</summary>
    async Task WithService(Func<Call, Task> calls)
    {
        // A folder of its own, beside the client's, so the service and the client do not share
        // data.
        var data = folder + "-service";
        try
        {
            // The using declaration disposes the service at the end of the try block, before
            // finally deletes its folder, even when the calls throw.
            using var service = new ControlService(data);
            await calls(Through(service));
        }
        finally { Directory.Delete(data, true); }
    }

    /// <summary>
    /// The bundled receipt and form examples, imported as jobs and read by the helper's OCR through
    /// ControlService.InvokeAsync as the host calls it.
    /// </summary>
    [Fact]
    public async Task ReceiptExampleIsRecognizedReviewedAndReportedInGerman()
    {
        await WithService(async call =>
        {
            var job = await Import(call, pdf: Convert.ToBase64String(RenraVik.Pdf.ReceiptExamples.Bytes(0)));
            // receipts.prepare at revision 1 adds a revision, so the later receipts.find expects
            // revision 2.
            var review = await call("receipts.prepare", new { jobId = Id(job), expectedRevision = 1, idempotencyKey = "prepare", language = "en-US" });
            // With an empty query the test expects all six receipts of the example.
            var records = (await call("receipts.find", new { jobId = Id(job), expectedRevision = 2, reviewArtifactId = review.GetProperty("reviewArtifactId").GetString(), query = "" })).GetProperty("records").EnumerateArray().ToArray();
            Assert.Equal(6, records.Length);
            Assert.Contains(records, r => r.GetProperty("supplier").GetString() == "Northside Office Supplies" && r.GetProperty("amount").GetString() == "10.8" && r.GetProperty("currency").GetString() == "EUR");
            foreach (var record in records)
            {
                string Field(string name) => record.GetProperty(name).GetString()!;
                var fields = new { supplier = Field("supplier"), date = Field("date"), amount = Field("amount"), currency = Field("currency"), number = Field("number"), category = "Office", notes = "", reviewed = true };
                // Each review answer is assigned back to review, so the next call uses the newest
                // revision and review artifact; the key includes the receipt id so the six calls
                // do not collide.
                review = await call("receipts.review", new { jobId = Id(job), expectedRevision = review.GetProperty("revision").GetInt32(), idempotencyKey = "review-" + Field("id"), reviewArtifactId = review.GetProperty("reviewArtifactId").GetString(), receiptId = Field("id"), fields });
            }
            var report = await call("receipts.report", new { jobId = Id(job), expectedRevision = review.GetProperty("revision").GetInt32(), idempotencyKey = "report", reviewArtifactId = review.GetProperty("reviewArtifactId").GetString(), language = "de" });
            // The HTML artifact id comes from the report's own review, not from the earlier review
            // artifact.
            var html = await call("receipts.read", new { jobId = Id(job), reviewArtifactId = report.GetProperty("reviewArtifactId").GetString(), artifactId = report.GetProperty("review").GetProperty("htmlId").GetString() });
            // The HTML comes as base64 of UTF-8; HTML-decoding lets the German text with an umlaut
            // match whether or not it was written as an entity.
            var text = System.Net.WebUtility.HtmlDecode(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(html.GetProperty("dataBase64").GetString()!)));
            Assert.Contains("<th>Lieferant</th>", text);
            Assert.Contains("Summen nach Währung", text);
        });
    }

    [Fact]
    public async Task FormExampleIsReadIntoItsTemplateFields()
    {
        await WithService(async call =>
        {
            var job = await Import(call, pdf: Convert.ToBase64String(RenraVik.Pdf.FormCaptureExamples.Bytes(0)));
            // The template is saved against database revision 0; the answer carries the new
            // database revision that forms.ocr must name.
            var saved = await call("forms.template", new { jobId = Id(job), databaseRevision = 0, template = RenraVik.Pdf.FormCaptureExamples.Template(0) });
            // forms.ocr receives the hash of the same template that was saved, computed with
            // DataCapture.Hash.
            var read = await call("forms.ocr", new { jobId = Id(job), expectedRevision = 1, databaseRevision = saved.GetProperty("databaseRevision").GetInt64(), templateHash = RenraVik.Pdf.DataCapture.Hash(RenraVik.Pdf.FormCaptureExamples.Template(0)) });
            var drafts = read.GetProperty("book").GetProperty("drafts").EnumerateArray().ToArray();
            Assert.Equal(6, drafts.Length);
            // ToDictionary throws if a field name appears twice in the first draft.
            var first = drafts[0].GetProperty("values").EnumerateArray().ToDictionary(v => v.GetProperty("field").GetString()!, v => v.GetProperty("value").GetString());
            Assert.Equal(("WS-0001", "2026-01-05", "40.50"), (first["Reference"], first["Date"], first["Amount"]));
        });
    }

    [Fact]
    public async Task RefusalsCarryTheirCodes()
    {
        var job = await Import(client);
        // An unknown operation name is refused with OPERATION.
        Assert.Equal("OPERATION", (await Assert.ThrowsAsync<ControlException>(() => client.CallAsync("jobs.nothing", new { }))).Code);
        // A numeric jobId where a string is read is refused with ARGUMENTS.
        Assert.Equal("ARGUMENTS", (await Assert.ThrowsAsync<ControlException>(() => client.CallAsync("jobs.get", new { jobId = 5 }))).Code);
        var missing = await Assert.ThrowsAsync<ControlException>(() => client.CallAsync("jobs.configure", new { jobId = Id(job), expectedRevision = 1, idempotencyKey = "no-layout" }));
        Assert.Equal(("ARGUMENTS", 400), (missing.Code, missing.Status));
        // jobs.get given a revision argument it does not take is refused with 400; jobs.revision
        // is the operation that reads one revision.
        var unknown = await Assert.ThrowsAsync<ControlException>(() => client.CallAsync("jobs.get", new { jobId = Id(job), revision = 1 }));
        Assert.Equal(("ARGUMENTS", 400), (unknown.Code, unknown.Status));
        var document = DesignerService.CreateTemplate("a5-leaflet");
        // An image element with only a kind, a position and a name fails design validation.
        document.Pages[0].Elements.Add(new DesignerElement { Kind = DesignerElementKind.Image, YMm = 100, Name = "Photo" });
        var invalid = await Assert.ThrowsAsync<ControlException>(() => client.CallAsync("designer.save", new { jobId = Id(job), expectedRevision = 1, idempotencyKey = "invalid", document }));
        Assert.Equal(("DESIGN_INVALID", 422), (invalid.Code, invalid.Status));
        // Details carries the validation issues as DesignerIssue objects, one with the
        // missing-image code.
        Assert.Contains((IEnumerable<DesignerIssue>)invalid.Details!, i => i.Code == "missing-image");
        // Expected revision 7 against a job at revision 1 is a conflict with status 409.
        var stale = await Assert.ThrowsAsync<ControlException>(() => client.CallAsync("jobs.restore", new { jobId = Id(job), expectedRevision = 7, idempotencyKey = "stale", targetRevision = 1 }));
        Assert.Equal(("REVISION_CONFLICT", 409), (stale.Code, stale.Status));
        // Same key "import" as the earlier import, but three pages instead of two, so the request
        // no longer matches the stored one.
        Assert.Equal("IDEMPOTENCY_CONFLICT", (await Assert.ThrowsAsync<ControlException>(() => Import(client, pages: 3))).Code);
    }
}
