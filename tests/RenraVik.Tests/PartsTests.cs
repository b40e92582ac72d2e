/*
 * Jobs of the Designer, Workflow, PrintIntelligence and Intake parts, each on PDFs the tests write
 * with PDFsharp, followed by the rules and error paths those jobs rest on.
 */
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RenraVik.Core;
using RenraVik.Designer;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.Workflow;
using Xunit;
using PI = RenraVik.PrintIntelligence;

namespace RenraVik.Tests;

/// <summary>
/// xUnit builds a new instance for each test. Each test therefore gets its own temporary root from
/// the field initializer, and Dispose deletes it recursively.
/// </summary>
public sealed class PartsTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("renravik-parts-").FullName;
    public void Dispose() => Directory.Delete(root, true);

    /// <summary>A PDF with one page per size (millimetres), each carrying a filled rectangle.</summary>
    internal static byte[] Pdf(params (double W, double H)[] pages)
    {
        using var document = new PdfDocument();
        foreach (var (w, h) in pages)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromMillimeter(w); page.Height = XUnit.FromMillimeter(h);
            using var g = XGraphics.FromPdfPage(page);
            // Every page carries the same 60 x 40 point rectangle at 20,20, whatever its size.
            g.DrawRectangle(XBrushes.SteelBlue, 20, 20, 60, 40);
        }
        using var stream = new MemoryStream();
        document.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>
    /// Writes the bytes under this test's root and returns the full path, for APIs that read from
    /// disk.
    /// </summary>
    private string Write(string name, byte[] bytes) { var path = Path.Combine(root, name); File.WriteAllBytes(path, bytes); return path; }

    // ---------------- Designer ----------------

    [Fact]
    public void DesignerTemplateBecomesVectorArtwork()
    {
        // The a4-brochure template must be listed, validate without errors, and export one PDF
        // page per designer page.
        Assert.Contains(DesignerService.Templates, t => t.Id == "a4-brochure");
        var document = DesignerService.CreateTemplate("a4-brochure");
        Assert.DoesNotContain(DesignerService.Validate(document), i => i.Severity == "error");
        var pdf = PdfJob.FromBytes(DesignerService.ExportPdf(document), Path.Combine(root, "design.pdf"));
        Assert.Equal(document.Pages.Count, pdf.Pages.Count);
        var trim = pdf.Pages[0].Size(BoxKind.Trim);
        // The precision argument compares to one decimal place, which checks that the trim width
        // matches WidthMm in millimetres.
        Assert.Equal(document.Pages[0].WidthMm, trim.Width, 1);
        // A JSON round trip must keep the first page's element count.
        var copy = DesignerService.FromJson(DesignerService.ToJson(document));
        Assert.Equal(document.Pages[0].Elements.Count, copy.Pages[0].Elements.Count);
    }

    [Fact]
    public void DesignerValidationReportsOverflowMissingGlyphsAndImages()
    {
        var document = DesignerService.CreateTemplate("a5-leaflet");
        var elements = document.Pages[0].Elements;
        // Adds three faulty elements: 200 repeats of copy in a 10 mm tall box, Chinese text, and
        // an image element with no image set. Each must raise its own error code.
        elements.Add(new DesignerElement { Kind = DesignerElementKind.Text, Text = string.Join(" ", Enumerable.Repeat("overflowing copy", 200)), HeightMm = 10 });
        elements.Add(new DesignerElement { Kind = DesignerElementKind.Text, Text = "中文", YMm = 60 });
        elements.Add(new DesignerElement { Kind = DesignerElementKind.Image, YMm = 100, Name = "Photo" });
        var codes = DesignerService.Validate(document).Where(i => i.Severity == "error").Select(i => i.Code).ToArray();
        Assert.Contains("text-overflow", codes);
        Assert.Contains("missing-glyph", codes);
        Assert.Contains("missing-image", codes);
        // With these errors present, export must throw DesignerValidationException.
        Assert.Throws<DesignerValidationException>(() => DesignerService.ExportPdf(document));
        Assert.ThrowsAny<Exception>(() => DesignerService.CreateTemplate("no-such-template"));
        // SetImage must reject bytes that are not an image with ArgumentException.
        Assert.Throws<ArgumentException>(() => DesignerService.SetImage(elements[^1], Encoding.ASCII.GetBytes("not an image"), "x.png"));
    }

    // ---------------- Intake ----------------

    [Fact]
    public void OrderedIntakeKeepsRangesAndProvenance()
    {
        // Source a has three pages, the third 100 x 100 mm. Source b has two A4 pages and is
        // captured from disk with the descending range 2..1.
        var a = Pdf((210, 297), (148, 210), (100, 100));
        var b = Pdf((210, 297), (210, 297));
        var path = Write("b.pdf", b);
        var captured = OrderedIntake.CaptureFiles([new FilePdf("b", path, "2..1")]);
        // Ranges keep the order they are written in. a "3,1" gives pages 3 then 1, and b "2..1"
        // gives 2 then 1, so the output is numbered 1 to 4 and starts with a's 100 mm square page.
        var result = OrderedIntake.Merge([new CapturedPdf("a", "a.pdf", a, "3,1"), captured[0]], "Ordered");
        Assert.Equal(4, result.Document.Pages.Count);
        Assert.Equal(new[] { ("a", 3), ("a", 1), ("b", 2), ("b", 1) }, result.Pages.Select(p => (p.SourceId, p.SourcePage)));
        Assert.Equal(new[] { 1, 2, 3, 4 }, result.Pages.Select(p => p.OutputPage));
        // Sources[0].Selected records a's pages in the order chosen.
        Assert.Equal(new[] { 3, 1 }, result.Sources[0].Selected);
        Assert.Equal(100, result.Document.Pages[0].Size(BoxKind.Media).Width, 1);
    }

    [Fact]
    public void OrderedIntakeRefusesBadEntries()
    {
        var a = Pdf((210, 297));
        // Must refuse ids x and X together, an entry with a 64-character fifth argument, page 5 of
        // a one-page source, an id containing a space, an empty list, and a file that does not
        // exist.
        Assert.Throws<LayoutException>(() => OrderedIntake.Merge([new CapturedPdf("x", "a.pdf", a), new CapturedPdf("X", "b.pdf", a)]));
        Assert.Throws<LayoutException>(() => OrderedIntake.Merge([new CapturedPdf("x", "a.pdf", a, "all", new string('0', 64))]));
        Assert.Throws<LayoutException>(() => OrderedIntake.Merge([new CapturedPdf("x", "a.pdf", a, "5")]));
        Assert.Throws<LayoutException>(() => OrderedIntake.Merge([new CapturedPdf("bad id", "a.pdf", a)]));
        Assert.Throws<LayoutException>(() => OrderedIntake.Merge([]));
        Assert.Throws<LayoutException>(() => OrderedIntake.CaptureFiles([new FilePdf("m", Path.Combine(root, "missing.pdf"))]));
    }

    [Fact]
    public void ReadyBundleManifestRoundTrips()
    {
        var a = Pdf((210, 297), (210, 297));
        var folder = Path.Combine(root, "bundle");
        // Prepare writes the inputs, manifest.json and a READY file holding the manifest hash.
        // Capture must report the same hash, the title and the unchanged input bytes, and Read
        // must keep the 2,1 page order.
        var prepared = ReadyBundle.Prepare(folder, [new CapturedPdf("a", "a.pdf", a, "2,1")], "Bundle");
        var captured = ReadyBundle.Capture(folder);
        Assert.Equal(prepared.ManifestSha256, captured.ManifestSha256);
        Assert.Equal(prepared.ManifestSha256, File.ReadAllText(Path.Combine(folder, "READY")));
        Assert.Equal("Bundle", captured.Title);
        Assert.Equal(a, captured.Inputs[0].Bytes);
        Assert.Equal(new[] { 2, 1 }, ReadyBundle.Read(folder).Pages.Select(p => p.SourcePage));
        // A second publication to the same folder is refused, and a changed manifest no longer
        // matches READY.
        Assert.Throws<LayoutException>(() => ReadyBundle.Prepare(folder, [new CapturedPdf("a", "a.pdf", a)], "Again"));
        File.AppendAllText(Path.Combine(folder, "manifest.json"), " ");
        Assert.Throws<LayoutException>(() => ReadyBundle.Capture(folder));
    }

    [Fact]
    public void ReadyBundleRefusesChangedInputs()
    {
        var folder = Path.Combine(root, "changed");
        ReadyBundle.Prepare(folder, [new CapturedPdf("a", "a.pdf", Pdf((210, 297)))], "Bundle");
        // Inputs are stored as numbered files, so replacing 0001.pdf with an A5 page must make
        // Capture fail.
        File.WriteAllBytes(Path.Combine(folder, "0001.pdf"), Pdf((148, 210)));
        Assert.Throws<LayoutException>(() => ReadyBundle.Capture(folder));
    }

    // ---------------- Workflow ----------------

    private static WorkflowProfile Profile(WorkflowPolicy? policy = null) => new("Test workflow",
        new Recipe("Two up", [], new LayoutSettings { Rows = 1, Columns = 2 }), new PrintCheckOptions(0),
        new ProductionDetails("J-1", Stock: new StockProfile("Silk 420x297"), Equipment: new EquipmentProfile("Press"), Costs: new RunCosts(Quantity: 10)),
        policy ?? new WorkflowPolicy(AllowAllWarnings: true, AllowAllNotChecked: true, AcceptanceReason: "Generated test artwork only."));

    /// <summary>
    /// Two A5 pages (148 x 210 mm) for the profile's one-row, two-column recipe.
    /// </summary>
    private PdfJob Source() => PdfJob.FromBytes(Pdf((148, 210), (148, 210)), Path.Combine(root, "source.pdf"));

    [Fact]
    public void WorkflowProducesCheckedBundleOnce()
    {
        // The default profile allows all warnings and not-checked findings with a reason and costs
        // 10 copies. Its two-up recipe puts both A5 pages on one printer page, and the estimate
        // gives 10 runs.
        var workflow = new ProductionWorkflow(Path.Combine(root, "out"));
        var request = new WorkflowRequest("key-1", "job", "Job", Profile());
        var source = Source();
        var result = workflow.Produce(request, source);
        Assert.False(result.Reused);
        // Every listed artefact, READY included, must exist in the output directory.
        foreach (var name in new[] { "printer.pdf", "operator-ticket.pdf", "cost-estimate.json", "repeat.renravikpack", "findings.json", "manifest.json", "READY" })
            Assert.True(File.Exists(Path.Combine(result.OutputDirectory, name)), name);
        Assert.Equal(1, PdfJob.Open(result.PrinterPdf).Pages.Count);
        Assert.Equal(10, result.Cost.Estimate.Runs);
        // Equipment marks are reported as NotChecked, which the allow-all policy lets through.
        Assert.Contains(result.Findings, f => f.Code == "equipment/Marks and physical qualification" && f.Outcome == CheckOutcome.NotChecked);
        Assert.Equal(result.RequestFingerprint, workflow.Inspect("key-1")!.RequestFingerprint);
        // The same request under the same key is reused. A changed title under that key is refused
        // as key-reused.
        Assert.True(workflow.Produce(request, source).Reused);
        Assert.Equal("key-reused", Assert.Throws<WorkflowException>(() => workflow.Produce(request with { Title = "Other" }, source)).Code);
        Assert.Null(workflow.Inspect("never-produced"));
        // Inspect checks the output files, so appending to printer.pdf makes it fail with
        // output-integrity.
        File.AppendAllText(result.PrinterPdf, "%changed");
        Assert.Equal("output-integrity", Assert.Throws<WorkflowException>(() => workflow.Inspect("key-1")).Code);
    }

    [Fact]
    public void WorkflowHoldsFindingsThePolicyDoesNotAccept()
    {
        var workflow = new ProductionWorkflow(Path.Combine(root, "out"));
        // A default WorkflowPolicy allows nothing, so the not-checked equipment finding holds the
        // job as checks-held and comes back on the exception.
        var held = Assert.Throws<WorkflowException>(() => workflow.Produce(new("k", "job", "Job", Profile(new WorkflowPolicy())), Source()));
        Assert.Equal("checks-held", held.Code);
        Assert.Contains(held.Findings, f => f.Code == "equipment/Marks and physical qualification");
        // This policy names that finding and gives the reason "ok", and Produce must still refuse
        // it with code policy-reason.
        var named = new WorkflowPolicy(AllowedNotCheckedCodes: ["equipment/Marks and physical qualification"], AllowAllWarnings: true, AcceptanceReason: "ok");
        Assert.Equal("policy-reason", Assert.Throws<WorkflowException>(() => workflow.Produce(new("k", "job", "Job", Profile(named)), Source())).Code);
        // Neither refusal may leave an output folder behind.
        Assert.False(Directory.Exists(Path.Combine(root, "out")));
        // Review is static and takes no output folder, yet it must still return the 10-run cost.
        var review = ProductionWorkflow.Review(Profile(), Source());
        Assert.Equal(10, review.Cost!.Runs);
    }

    [Fact]
    public void WorkflowDeliveryPolicyRules()
    {
        // Validate must refuse empty options, proof properties alone, a zoom of 1 percent, and a
        // printer credential id that is not hex.
        Assert.Throws<LayoutException>(() => new WorkflowDeliveryOptions().Validate());
        Assert.Throws<LayoutException>(() => new WorkflowDeliveryOptions(ProofProperties: new OutputProperties()).Validate());
        Assert.Throws<LayoutException>(() => new WorkflowDeliveryOptions(new OutputProperties { ZoomPercent = 1 }).Validate());
        Assert.Throws<LayoutException>(() => new WorkflowDeliveryOptions(PrinterCredentialId: "not-hex").Validate());
        var workflow = new ProductionWorkflow(Path.Combine(root, "out"));
        // A title set in the delivery properties must read back from printer.pdf.
        var titled = Profile() with { Delivery = new WorkflowDeliveryOptions(new OutputProperties { Title = "Printer copy" }) };
        var result = workflow.Produce(new("titled", "job", "Job", titled), Source());
        Assert.Equal("Printer copy", DocumentDelivery.ReadProperties(File.ReadAllBytes(result.PrinterPdf)).Title);
        Assert.NotNull(result.Delivery);
        // With a workflow built from just an output folder, asking for a customer proof must fail
        // with delivery-unavailable.
        var proofed = Profile() with { Delivery = new WorkflowDeliveryOptions(CustomerProof: new ProofOptions()) };
        Assert.Equal("delivery-unavailable", Assert.Throws<WorkflowException>(() => workflow.Produce(new("proof", "job", "Job", proofed), Source())).Code);
    }

    [Fact]
    public void WorkflowRetiresAndRestoresGroupedDelivery()
    {
        var output = Path.Combine(root, "out");
        var workflow = new ProductionWorkflow(output);
        // Producing from captured PDFs must store exactly one intake PDF under intake/.
        var result = workflow.Produce(new WorkflowRequest("bundle-1", "bundle-1", "Bundle", Profile()), [new CapturedPdf("a", "a.pdf", Pdf((148, 210), (148, 210)))]);
        Assert.Single(result.Files, f => f.Path.StartsWith("intake/") && f.Path.EndsWith(".pdf"));
        // The binding holds a record id, two 64-character values, the request fingerprint, and the
        // in and attention folders. Later previews compare against it.
        var binding = new GroupedRetentionBinding("record-1", new string('A', 64), new string('B', 64), result.RequestFingerprint, Path.Combine(root, "in"), Path.Combine(root, "attention"));
        var backup = Path.Combine(root, "backup.zip");
        // The backup is captured by key and saved outside the output folder before any retirement.
        ProductionWorkflow.SaveDeliveryBackup(backup, workflow.CaptureDeliveryBackup("bundle-1", binding, default));
        // A backup inside the queue's folders, or a stale review, is refused.
        var inside = Path.Combine(output, "backup.zip");
        File.Copy(backup, inside);
        Assert.Throws<LayoutException>(() => workflow.PreviewDeliveryRetirement("bundle-1", binding, inside, default));
        File.Delete(inside);
        var review = workflow.PreviewDeliveryRetirement("bundle-1", binding, backup, default);
        Assert.Contains(review.Remove, f => f.Path == "printer.pdf");
        // Retirement with a fingerprint other than the preview's is refused. With the preview's
        // fingerprint it reports phases up to Complete, removes the previewed payload bytes
        // including printer.pdf, and Inspect then finds nothing.
        Assert.Throws<LayoutException>(() => workflow.RetireDelivery("bundle-1", binding, new(binding.RecordId, backup, new string('0', 64), "r1", "Operator", true), default, _ => { }));
        var phases = new List<string>();
        var retired = workflow.RetireDelivery("bundle-1", binding, new(binding.RecordId, backup, review.Fingerprint, "r1", "Operator", true), default, phases.Add);
        Assert.Equal("Retired", retired.State);
        Assert.Equal(review.PayloadBytes, retired.RemovedBytes);
        Assert.Contains("Complete", phases);
        Assert.False(File.Exists(result.PrinterPdf));
        Assert.Null(workflow.Inspect("bundle-1"));
        // The retirement review stays retrievable by key after the files are gone.
        Assert.Equal(review.Fingerprint, workflow.RetainedDeliveryReview("bundle-1")!.Fingerprint);
        // A binding with a different context fingerprint is refused, while the matching restore
        // brings back the original request fingerprint.
        Assert.Throws<LayoutException>(() => workflow.PreviewDeliveryRestore("bundle-1", binding with { ContextFingerprint = new string('C', 64) }, backup, default));
        var restore = workflow.PreviewDeliveryRestore("bundle-1", binding, backup, default);
        var restored = workflow.RestoreDelivery("bundle-1", binding, new(binding.RecordId, backup, restore.Fingerprint, "r2", "Operator", true), default, _ => { });
        Assert.Equal("Restored", restored.State);
        Assert.Equal(result.RequestFingerprint, workflow.Inspect("bundle-1")!.RequestFingerprint);
    }

    // ---------------- PrintIntelligence ----------------

    private PI.PreparedPrintJob Job(int copies = 1) => PI.PreparedPrintJob.FromPdf(Write("a4.pdf", Pdf((210, 297), (210, 297))), "job-1", "Job", copies);
    /// <summary>
    /// Tray-1 with the printable area confirmed and both warnings acknowledged. The stock defaults
    /// to a4-80.
    /// </summary>
    private static PI.RouteSelection Route(string stock = "a4-80") => new("tray-1", stock, PrintableAreaConfirmed: true, AcknowledgedWarnings: ["configured-stock", "simulation"]);

    [Fact]
    public void SimulatorProfilesAreSavedOnceByKey()
    {
        // The service starts with only the sample profile. Creating under create-1 adds one more,
        // repeating the call is Reused, and the same key with a changed draft is refused.
        var simulator = new PI.PrintIntelligenceService(Path.Combine(root, "sim"));
        Assert.Contains(simulator.ListProfiles(), p => p.IsSample && p.ProfileId == "sample");
        var draft = new PI.SimulationProfileDraft("Digital press", [new("a4", "A4", 210, 297, 90, "plain")], [new("t1", "Tray", "a4", 100)], [PI.DuplexMode.Simplex], ["none"]);
        var created = simulator.CreateProfile(new("create-1", draft));
        Assert.False(created.Reused);
        Assert.True(simulator.CreateProfile(new("create-1", draft)).Reused);
        Assert.Equal(created.Profile.Equipment.Id, simulator.GetProfile(created.Profile.ProfileId).Equipment.Id);
        Assert.Equal(2, simulator.ListProfiles().Count);
        Assert.Throws<PI.PrintIntelligenceException>(() => simulator.CreateProfile(new("create-1", draft with { Name = "Changed" })));
        // A draft with no stocks and an unknown profile id must both be refused.
        Assert.Throws<PI.PrintIntelligenceException>(() => simulator.CreateProfile(new("create-2", draft with { Stocks = [] })));
        Assert.Throws<PI.PrintIntelligenceException>(() => simulator.GetProfile("profile-missing"));
    }

    [Fact]
    public void SimulatorValidatesRoutes()
    {
        var simulator = new PI.PrintIntelligenceService(Path.Combine(root, "sim"));
        var equipment = PI.SampleEquipment.Create();
        // The two-page A4 job can dispatch on a4-80 as two physical sheets. sra3-120 flags
        // media-size on page 1, and a 95 percent scale adds a scaling issue.
        var ready = simulator.Validate(Job(), equipment, Route());
        Assert.True(ready.CanDispatch);
        Assert.Equal(2, ready.PhysicalSheets);
        var wrong = simulator.Validate(Job(), equipment, Route("sra3-120"));
        Assert.False(wrong.CanDispatch);
        Assert.Contains(wrong.Issues, i => i.Code == "media-size" && i.Page == 1);
        Assert.Contains(simulator.Validate(Job(), equipment, Route() with { ScalePercent = 95 }).Issues, i => i.Code == "scaling");
    }

    [Fact]
    public void SimulatedDispatchMovesThroughStates()
    {
        var simulator = new PI.PrintIntelligenceService(Path.Combine(root, "sim"));
        var equipment = PI.SampleEquipment.Create();
        var request = new PI.DispatchRequest("d-1", Job(), equipment, Route());
        // Dispatch starts Accepted with a snapshot file, and repeating the request returns the
        // same dispatch. A different tray under d-1, or a route with no acknowledged warnings, is
        // refused.
        var dispatch = simulator.Dispatch(request);
        Assert.Equal(PI.DispatchState.Accepted, dispatch.State);
        Assert.True(File.Exists(dispatch.SnapshotPath));
        Assert.Equal(dispatch.DispatchId, simulator.Dispatch(request).DispatchId);
        Assert.Throws<PI.PrintIntelligenceException>(() => simulator.Dispatch(request with { Route = Route() with { TrayId = "tray-2" } }));
        Assert.Throws<PI.PrintIntelligenceException>(() => simulator.Dispatch(new("d-2", Job(), equipment, Route() with { AcknowledgedWarnings = [] })));
        // Printed straight from Accepted is refused, while Spooled is allowed. After sheet 1 is
        // recorded, Printed marks both sheets.
        Assert.Throws<PI.PrintIntelligenceException>(() => simulator.Advance(dispatch.DispatchId, PI.DispatchState.Printed, ""));
        simulator.Advance(dispatch.DispatchId, PI.DispatchState.Spooled, "");
        Assert.Equal(new[] { 1 }, simulator.RecordPrintedSheets(dispatch.DispatchId, [1], "First sheet checked").PrintedPhysicalSheets);
        Assert.Equal(new[] { 1, 2 }, simulator.Advance(dispatch.DispatchId, PI.DispatchState.Printed, "").PrintedPhysicalSheets);
        var finished = simulator.Advance(dispatch.DispatchId, PI.DispatchState.Finished, "Boxed");
        // The event log must read dispatch, advance, progress, advance, advance, and a Finished
        // dispatch can no longer be cancelled.
        Assert.Equal(new[] { "dispatch", "advance", "progress", "advance", "advance" }, finished.Events.Select(e => e.Action));
        Assert.Throws<PI.PrintIntelligenceException>(() => simulator.Cancel(dispatch.DispatchId, "Too late"));

        // A lost response leaves the dispatch Uncertain, and it cannot be cancelled. StillUnknown
        // keeps it there, and reconciling as Accepted makes it cancellable.
        var lost = simulator.Dispatch(new("d-3", Job(), equipment, Route(), SimulateLostResponse: true));
        Assert.Equal(PI.DispatchState.Uncertain, lost.State);
        Assert.Throws<PI.PrintIntelligenceException>(() => simulator.Cancel(lost.DispatchId, "Unknown"));
        Assert.Equal(PI.DispatchState.Uncertain, simulator.Reconcile(lost.DispatchId, PI.ReconciliationDecision.StillUnknown, "Checking").State);
        Assert.Equal(PI.DispatchState.Accepted, simulator.Reconcile(lost.DispatchId, PI.ReconciliationDecision.Accepted, "Found in log").State);
        Assert.Equal(PI.DispatchState.Cancelled, simulator.Cancel(lost.DispatchId, "Customer withdrew").State);
        // List must return the two dispatches in the order they were created here.
        Assert.Equal(new[] { dispatch.DispatchId, lost.DispatchId }, simulator.List().Select(r => r.DispatchId));
    }

    [Fact]
    public void SimulatedStockIsReservedAndConsumed()
    {
        var simulator = new PI.PrintIntelligenceService(Path.Combine(root, "sim"));
        var equipment = PI.SampleEquipment.Create();
        // Tray-1 is untracked until a count is made. count-1 sets 5 sheets and is Reused on
        // repeat, while count-2 with the same 0 argument is refused.
        Assert.False(simulator.GetStock(equipment).Single(s => s.TrayId == "tray-1").Tracked);
        var count = simulator.RecordStockCount(new("count-1", equipment, "tray-1", "a4-80", 5, 0, "Counted the tray"));
        Assert.Equal(5, count.Stock.AvailableSheets);
        Assert.True(simulator.RecordStockCount(new("count-1", equipment, "tray-1", "a4-80", 5, 0, "Counted the tray")).Reused);
        Assert.Throws<PI.PrintIntelligenceException>(() => simulator.RecordStockCount(new("count-2", equipment, "tray-1", "a4-80", 5, 0, "Stale revision")));
        // Two copies of two A4 pages reserve 4 sheets and leave 1 of 5 available. A one-copy job
        // needing 2 is then refused, as is a count of 3 while 4 are reserved.
        var dispatch = simulator.Dispatch(new("d-1", Job(2), equipment, Route()));
        Assert.Equal(4, dispatch.StockReservation!.RequiredSheets);
        Assert.Equal(1, simulator.GetStock(equipment).Single(s => s.TrayId == "tray-1").AvailableSheets);
        Assert.Throws<PI.PrintIntelligenceException>(() => simulator.Dispatch(new("d-2", Job(), equipment, Route())));
        Assert.Throws<PI.PrintIntelligenceException>(() => simulator.RecordStockCount(new("count-3", equipment, "tray-1", "a4-80", 3, 1, "Below reservation")));
        simulator.Advance(dispatch.DispatchId, PI.DispatchState.Spooled, "");
        // The recorded sheets overlap, and [1,2] then [2,3] count sheet 2 once. That makes 3
        // consumed, 5 - 3 = 2 on hand, and 4 - 3 = 1 still reserved.
        simulator.RecordPrintedSheets(dispatch.DispatchId, [1, 2], "Two sheets out");
        simulator.RecordPrintedSheets(dispatch.DispatchId, [2, 3], "One more sheet");
        var stock = simulator.GetStock(equipment).Single(s => s.TrayId == "tray-1");
        Assert.Equal((3, 2, 1), (stock.ConsumedSinceCount!.Value, stock.OnHandSheets!.Value, stock.ReservedSheets!.Value));
    }
}
