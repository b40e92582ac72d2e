/*
 * Runs the control operations on a stored print job. Read-only operations (plan, estimate, design
 * load, coverage inspect) read the current job with store.Get. Every change goes through
 * store.Mutate, or store.Create for a new design job, with an expected revision, an idempotency
 * key and a fingerprint of the arguments, and adds its artifacts through the edit callback.
 * Source, Configured, ValidateLayout and Expected are shared helpers. Export, production and
 * coverage write working files, read their bytes back into artifacts, and later operations such as
 * dispatch simulation and coverage inspection accept only artifacts with the roles recorded here.
 */
using System.Text;
using System.Text.Json;
using RenraVik.Core;
using RenraVik.Designer;
using RenraVik.Pdf;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;

namespace RenraVik.Control;

public sealed partial class ControlService : IControlService, IDisposable
{
    /// <summary>
    /// Previews an imposition without saving anything. The layout comes from args.Layout, else the
    /// job's saved layout, else defaults, and is always passed through ValidateLayout. A supplied
    /// paper lets EasyImposition replace the settings, with the mode falling back to the configured
    /// mode; a result that does not fit fails with 422 DOES_NOT_FIT.
    /// </summary>
    private object Plan(PlanArgs args)
    {
        var job = store.Get(args.JobId);
        var source = Source(job);
        var configured = ValidateLayout(args.Layout ?? job.Layout ?? new LayoutSettings());
        // This default explanation survives only when no paper is given; the EasyImposition path
        // replaces it with its own.
        var explanation = "Explicit layout preview; no saved settings changed.";
        if (args.Paper is not null)
        {
            var easy = EasyImposition.Prepare(source.Pages, configured, args.Paper, args.Mode ?? configured.Mode, args.Marks);
            if (!easy.Fits) throw new ControlException("DOES_NOT_FIT", easy.Explanation, 422);
            configured = easy.Settings; explanation = easy.Explanation;
        }
        else if (args.Mode is not null) configured = configured with { Mode = args.Mode.Value };
        var plan = Imposer.Create(source.Pages, configured);
        return new { jobId = job.Id, revision = job.Revision, plan, explanation, physicalSheets = ProductionMath.PhysicalSheets(plan) };
    }
    /// <summary>
    /// The job keeps plan.Settings as returned by Imposer.Create, not the raw validated input, so a
    /// layout is saved only after a plan has been built from it for the job's current source pages.
    /// </summary>
    private SuiteJob Configure(ConfigureArgs args, CancellationToken token) => store.Mutate(args.JobId, args.ExpectedRevision, args.IdempotencyKey, JobStore.Fingerprint("jobs.configure", args), "jobs.configure", edit =>
    {
        var plan = Imposer.Create(Source(edit.Job).Pages, ValidateLayout(args.Layout));
        edit.Layout(plan.Settings);
    }, token);
    /// <summary>
    /// Both the source and any design bytes of the target revision are read before edit.Restore, so
    /// if reading either one throws, the restore is never applied.
    /// </summary>
    private SuiteJob Restore(RestoreArgs args, CancellationToken token) => store.Mutate(args.JobId, args.ExpectedRevision, args.IdempotencyKey, JobStore.Fingerprint("jobs.restore", args), "jobs.restore", edit =>
    {
        var old = store.Revision(args.JobId, args.TargetRevision);
        store.Bytes(old, old.SourceArtifactId); if (old.DesignArtifactId is not null) store.Bytes(old, old.DesignArtifactId);
        edit.Restore(old);
    }, token);
    /// <summary>
    /// The kind picks the delivery: "printer" passes the layout itself, while the two reader kinds
    /// receive a plan built fresh from the current source pages. Any other kind throws EXPORT_KIND
    /// before anything is added.
    /// </summary>
    private SuiteJob Export(ExportArgs args, CancellationToken token) => store.Mutate(args.JobId, args.ExpectedRevision, args.IdempotencyKey, JobStore.Fingerprint("jobs.export", args), "jobs.export", edit =>
    {
        var layout = Configured(edit.Job); var source = Source(edit.Job); var options = args.Checks ?? new PrintCheckOptions();
        var delivery = args.Kind switch
        {
            "printer" => PrintDelivery.Prepare(source, layout, options, true),
            "source-reader" => PrintDelivery.PrepareSourceReader(source, Imposer.Create(source.Pages, layout), options, true),
            "reader" => PrintDelivery.PrepareReader(source, Imposer.Create(source.Pages, layout), options, true),
            _ => throw new ControlException("EXPORT_KIND", "Choose 'printer' for imposed output, 'reader' for reconstructed source page order, or 'source-reader' to copy the complete working PDF with existing tags and document information unchanged.")
        };
        // The issues are materialised once, so the checks below and every exception payload see
        // the same list.
        var issues = delivery.Issues.ToArray();
        // Confirmed errors block export with 422, whatever acknowledgement flags the caller sends.
        if (delivery.HasErrors) throw new ControlException("CHECKS_BLOCKED", "Confirmed PDF problems block export. Correct the reported issues and check again.", 422, issues);
        var attention = issues.Any(i => i.Outcome == CheckOutcome.Warning);
        var notChecked = issues.Any(i => i.Outcome == CheckOutcome.NotChecked);
        // Each kind of finding needs its own flag. For example, a Warning with AcceptWarnings true
        // and no NotChecked issues passes, even if AcceptNotChecked is false. A NotChecked issue
        // with AcceptNotChecked false returns 409.
        if ((attention && !args.AcceptWarnings) || (notChecked && !args.AcceptNotChecked)) throw new ControlException("CHECKS_NEED_REVIEW", "Review warnings and unavailable checks. Acknowledge only those acceptable for this job, with a reason.", 409, issues);
        // A reason is required only when something is actually being acknowledged. A result with
        // no warnings and no NotChecked issues passes with a blank reason.
        if ((attention || notChecked) && string.IsNullOrWhiteSpace(args.AcceptanceReason)) throw new ControlException("ACCEPTANCE_REASON", "Explain why these remaining findings are acceptable for this output.", 409, issues);
        // Artifact names follow the kind. For example, "reader" yields reader.pdf with role
        // "reader" and reader-checks.json with role "checks", which matches what Prepared accepts
        // later.
        edit.Add($"{args.Kind}.pdf", args.Kind, "application/pdf", delivery.Pdf);
        // The checks record stores both the source and output checks next to the acknowledgement
        // flags and reason, so the export shows what was accepted and why.
        edit.Add($"{args.Kind}-checks.json", "checks", "application/json", JsonSerializer.SerializeToUtf8Bytes(new { delivery.SourceChecks, delivery.OutputChecks, args.AcceptWarnings, args.AcceptNotChecked, args.AcceptanceReason }, ControlJson.Options));
    }, token);
    /// <summary>
    /// Read-only estimate for the current layout. The source SHA-256 is passed to both the estimate
    /// and the form colour description, and the stock, cost and equipment inputs are echoed back as
    /// assumptions.
    /// </summary>
    private object Estimate(EstimateArgs args)
    {
        var job = store.Get(args.JobId); var source = Source(job); var plan = Imposer.Create(source.Pages, Configured(job));
        return new { jobId = job.Id, revision = job.Revision, estimate = ProductionMath.Estimate(plan, args.Stock, args.Costs, source.Sha256), formColourPlan = ProductionMath.DescribeForms(plan, source.Sha256), assumptions = new { args.Stock, args.Costs, args.Equipment }, equipmentChecks = ProductionMath.Check(plan, args.Stock, args.Equipment), finishing = ProductionMath.FinishingPlan(plan, args.Stock) };
    }
    /// <summary>
    /// Builds a repeat package in one mutation. Missing production details default to a
    /// ProductionDetails for this job id.
    /// </summary>
    private SuiteJob Package(PackageArgs args, CancellationToken token) => store.Mutate(args.JobId, args.ExpectedRevision, args.IdempotencyKey, JobStore.Fingerprint("jobs.package", args), "jobs.package", edit =>
    {
        var source = Source(edit.Job); var layout = Configured(edit.Job); var production = args.Production ?? new ProductionDetails(edit.Job.Id);
        // Any supplied approval aborts the whole package before a file is written.
        if (production.Approval is not null) throw new ControlException("APPROVAL_UNSUPPORTED", "This API cannot authenticate customer approval. Use the reviewed desktop approval workflow; no approval record has been created.");
        // A retained finishing artifact and an inline finishing record are mutually exclusive. The
        // retained one is parsed and passed through FinishingRetention.Verify before it replaces
        // the finishing details.
        if (args.FinishingRecordArtifactId is not null)
        {
            if (production.Finishing is not null) throw new ControlException("FINISHING_PACKAGE", "Choose either a retained finishing artifact ID or an inline finishing record, not both.", 422);
            var retained = edit.Job.Artifacts.SingleOrDefault(a => a.Id == args.FinishingRecordArtifactId);
            // The null-conditional means an unknown ID and an artifact with the wrong role fail
            // with the same message.
            if (retained?.Role != "finishing-retained") throw new ControlException("FINISHING_PACKAGE", "Choose a finishing-retained artifact created by finishing.create in this job. A guide PDF or an artifact from another job is not the linked repeat record.", 422);
            var stored = JsonSerializer.Deserialize<FinishingRecord>(store.Bytes(edit.Job, retained.Id), ControlJson.Options) ?? throw new ControlException("FINISHING_PACKAGE", "The retained finishing record is unreadable.", 422);
            production = production with { Finishing = FinishingRetention.Verify(stored) }; token.ThrowIfCancellationRequested();
        }
        // Keys combine role, name and ID, so two artifacts with the same name remain separate
        // entries.
        var included = new Dictionary<string, string>();
        foreach (var artifact in edit.Job.Artifacts.Where(a => a.Role is "original" or "provenance" or "design" or "checkin-journal"))
        {
            // The returned bytes are discarded; the read happens before the artifact's path is
            // handed to the package.
            store.Bytes(edit.Job, artifact.Id);
            included.Add(artifact.Role + " / " + artifact.Name + " / " + artifact.Id, store.ArtifactPath(edit.Job, artifact));
        }
        // The package is written into the edit's directory, stored as the repeat-package artifact,
        // and then the working file is deleted so only the artifact copy stays.
        var repeat = Path.Combine(edit.DirectoryPath, "repeat.renravikpack");
        ProductionPackage.Save(repeat, source, null, layout, Array.Empty<ToolRequest>(), production, null, included);
        edit.Add("repeat.renravikpack", "repeat-package", "application/zip", File.ReadAllBytes(repeat));
        File.Delete(repeat);
    }, token);
    /// <summary>
    /// Design creation starts a new job through store.Create rather than mutating one; the title is
    /// "Designer: " plus the template ID.
    /// </summary>
    private SuiteJob CreateDesign(DesignerCreateArgs args, CancellationToken token) => store.Create(args.IdempotencyKey, JobStore.Fingerprint("designer.create", args), "Designer: " + args.TemplateId, "designer.create", edit => AddDesign(edit, DesignerService.CreateTemplate(args.TemplateId)), token);
    private DesignerDocument Design(string id)
    {
        // Single throws if the recorded source artifact is not in the job's list.
        var job = store.Get(id); var source = job.Artifacts.Single(a => a.Id == job.SourceArtifactId);
        // Earlier machine edits updated artwork without appending another editable revision.
        // Never pair new artwork with an older document. The source imported by Designer is immutable,
        // so any design from the same artwork revision is a faithful immediate edit base.
        var design = (job.DesignArtifactId is null ? null : job.Artifacts.Single(a => a.Id == job.DesignArtifactId))
            ?? job.Artifacts.LastOrDefault(a => a.Role == "design" && a.CreatedInRevision == source.CreatedInRevision);
        // Returns 404 when neither the recorded design nor a same-revision design artifact exists.
        if (design is null) throw new ControlException("NO_EDITABLE_DESIGN", "The current artwork has no matching editable Designer document.", 404);
        return DesignerService.FromJson(Encoding.UTF8.GetString(store.Bytes(job, design.Id)));
    }
    /// <summary>
    /// The document makes a round trip through ToJson and FromJson, so validation sees it exactly
    /// as it would be stored and reloaded.
    /// </summary>
    private static object ValidateDesign(DesignerValidateArgs args) => new { issues = DesignerService.Validate(DesignerService.FromJson(DesignerService.ToJson(args.Document))) };
    /// <summary>
    /// The same round trip runs before saving, so the stored JSON and the exported PDF come from
    /// the reloaded document.
    /// </summary>
    private SuiteJob SaveDesign(DesignerSaveArgs args, CancellationToken token) => store.Mutate(args.JobId, args.ExpectedRevision, args.IdempotencyKey, JobStore.Fingerprint("designer.save", args), "designer.save", edit => AddDesign(edit, DesignerService.FromJson(DesignerService.ToJson(args.Document))), token);
    /// <summary>
    /// Exports the PDF first, then adds the design JSON and the artwork PDF in the same edit. The
    /// artwork becomes the job source and the JSON becomes the design, which gives the two the same
    /// creating revision that Design's fallback lookup matches on.
    /// </summary>
    private static void AddDesign(JobEdit edit, DesignerDocument document)
    {
        // The PdfJob result is discarded. If the exported bytes cannot be read as a PDF, this
        // throws before any artifact is added.
        var bytes = DesignerService.ExportPdf(document); PdfJob.FromBytes(bytes, "design.pdf");
        var design = edit.Add("artwork.renravikdesign", "design", "application/json", Encoding.UTF8.GetBytes(DesignerService.ToJson(document)));
        edit.Source(edit.Add("artwork.pdf", "artwork", "application/pdf", bytes)); edit.Design(design);
    }
    /// <summary>
    /// Accepts only printer or reader artifacts from this job; production-printer.pdf qualifies
    /// because it is added with role "printer". The dispatch ID combines the job ID and the
    /// artifact's revision, for example "J1:7".
    /// </summary>
    private PreparedPrintJob Prepared(string jobId, string artifactId, int copies, bool duplex, string finishing)
    {
        var job = store.Get(jobId); var artifact = job.Artifacts.SingleOrDefault(a => a.Id == artifactId) ?? throw new ControlException("ARTIFACT_NOT_FOUND", "This artifact is not part of the job.", 404);
        if (artifact.Role is not ("printer" or "reader")) throw new ControlException("PREPARED_OUTPUT_REQUIRED", "Export a checked printer or reading-order PDF before simulating dispatch.", 409);
        store.Bytes(job, artifact.Id); return PreparedPrintJob.FromPdf(store.ArtifactPath(job, artifact), job.Id + ":" + artifact.CreatedInRevision, job.Title, copies, duplex, finishing);
    }
    /// <summary>
    /// Validate and Dispatch both rebuild the prepared job from the stored artifact. Dispatch also
    /// passes the idempotency key and the lost-response flag to the simulator.
    /// </summary>
    private object SimValidate(SimulationValidateArgs a) => simulator.Validate(Prepared(a.JobId, a.ArtifactId, a.Copies, a.Duplex, a.Finishing), ResolveSimulationEquipment(a.EquipmentProfileId), a.Route);
    private object SimDispatch(SimulationDispatchArgs a) => simulator.Dispatch(new(a.IdempotencyKey, Prepared(a.JobId, a.ArtifactId, a.Copies, a.Duplex, a.Finishing), ResolveSimulationEquipment(a.EquipmentProfileId), a.Route, a.SimulateLostResponse));
    /// <summary>
    /// Advance, Reconcile and Cancel act only on a dispatch ID and never touch the job store.
    /// </summary>
    private object SimAdvance(AdvanceArgs a) => simulator.Advance(a.DispatchId, a.Target, a.Note);
    private object SimReconcile(ReconcileArgs a) => simulator.Reconcile(a.DispatchId, a.Decision, a.Note);
    private object SimCancel(CancelArgs a) => simulator.Cancel(a.DispatchId, a.Reason);
    private SuiteJob Produce(WorkflowArgs args, CancellationToken token) => store.Mutate(args.JobId, args.ExpectedRevision, args.IdempotencyKey, JobStore.Fingerprint("workflow.produce", args), "workflow.produce", edit =>
    {
        var job = edit.Job; var layout = Configured(job); var source = Source(job);
        // Approvals are refused before the workflow runs, so nothing is produced when one is
        // supplied.
        if (args.Production.Approval is not null) throw new ControlException("APPROVAL_UNSUPPORTED", "The control API cannot authenticate supplied customer approvals. No approval has been recorded.");
        // The recipe carries no tools, so the workflow uses the job's configured layout unchanged.
        var profile = new WorkflowProfile("API production", new Recipe("Configured layout", Array.Empty<ToolRequest>(), layout, 1, 2000), args.Checks ?? new PrintCheckOptions(), args.Production, args.Policy ?? new WorkflowPolicy());
        // The workflow root is checked before ProductionWorkflow writes anything under it.
        JobStore.CheckPath(store.WorkflowRoot);
        // The run ID combines the job ID and the idempotency key, so a retry with the same key
        // reuses the same run ID.
        var result = new ProductionWorkflow(store.WorkflowRoot).Produce(new(job.Id + ":" + args.IdempotencyKey, job.Id, job.Title, profile), source); token.ThrowIfCancellationRequested();
        // The production printer PDF is stored with role "printer", so later dispatch simulation
        // can use it directly.
        var output = File.ReadAllBytes(result.PrinterPdf);
        edit.Add("production-printer.pdf", "printer", "application/pdf", output);
        edit.Add("operator-ticket.pdf", "operator-ticket", "application/pdf", File.ReadAllBytes(result.OperatorTicketPdf));
        edit.Add("production-cost.json", "cost", "application/json", JsonSerializer.SerializeToUtf8Bytes(result.Cost, ControlJson.Options));
        edit.Add("production-findings.json", "checks", "application/json", JsonSerializer.SerializeToUtf8Bytes(result.Findings, ControlJson.Options));
        edit.Add("production-repeat.renravikpack", "repeat-package", "application/zip", File.ReadAllBytes(result.RepeatPackage));

        // Validate the physical bundle now, then make one coherent suite capture
        // layer. This includes the actual bundle, ticket and repeat package exactly
        // as offered for download; the separate prepared-output artifacts above remain
        // addressable and byte-exact for later operations.
        using var capture = new MemoryStream(); using (var zip = new System.IO.Compression.ZipArchive(capture, System.IO.Compression.ZipArchiveMode.Create, true))
        {
            // Each inventory file is resolved, kept inside the output directory and compared by
            // length and hash before it is zipped. Appending the separator to the prefix stops a
            // sibling folder such as "out2" from passing as "out".
            foreach (var file in result.Files)
            {
                var path = Path.GetFullPath(Path.Combine(result.OutputDirectory, file.Path)); JobStore.CheckPath(path);
                if (!path.StartsWith(Path.GetFullPath(result.OutputDirectory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new ControlException("BUNDLE_PATH", "The output inventory contains an invalid path.", 500);
                var fileBytes = File.ReadAllBytes(path);
                // A file that differs in size or hash from the inventory stops the capture with
                // 409, and no bundle artifact is added.
                if (fileBytes.Length != file.Bytes || JobStore.Hash(fileBytes) != file.Sha256) throw new ControlException("BUNDLE_CHANGED", "A production bundle file changed before it could be captured.", 409);
                WriteZipEntry(zip, "production/" + file.Path.Replace('\\', '/'), fileBytes);
            }
            // The manifest and READY marker are added after the inventory files and are read
            // without a hash comparison.
            WriteZipEntry(zip, "production/manifest.json", File.ReadAllBytes(Path.Combine(result.OutputDirectory, "manifest.json")));
            WriteZipEntry(zip, "production/READY", File.ReadAllBytes(Path.Combine(result.OutputDirectory, "READY")));
            // Retained inputs go under captured/{id}/{name}, so equal file names from different
            // artifacts cannot collide.
            foreach (var artifact in job.Artifacts.Where(a => a.Role is "original" or "design" or "provenance" or "checkin-journal"))
                WriteZipEntry(zip, $"captured/{artifact.Id}/{artifact.Name}", store.Bytes(job, artifact.Id));
            // This serialises the job as this edit sees it, giving names, roles and hashes for the
            // captured files.
            WriteZipEntry(zip, "suite-job.json", JsonSerializer.SerializeToUtf8Bytes(job, ControlJson.Options));
            WriteZipEntry(zip, "READ-ME.txt", Encoding.UTF8.GetBytes("RenraVik suite production bundle\nproduction/ contains checked output, cost assumptions, operator ticket and repeat package.\ncaptured/ retains supplied originals, editable Designer revisions and intake provenance. suite-job.json maps their names, roles and hashes.\nThis bundle is prepared output, not evidence of actual printing or authenticated customer approval.\n"));
        } edit.Add("production-bundle.zip", "production-bundle", "application/zip", capture.ToArray());
    }, token);

    /// <summary>
    /// Tool descriptors for the coverage operations. The final flag is false only for prepare, the
    /// one tool here that writes a revision.
    /// </summary>
    private static ControlTool[] CoverageTools() => new ControlTool[]
    {
        ToolSchemas.Tool<CoveragePrepareArgs>("print.coverage.prepare", "Measure all current PDF pages using explicitly selected installed Ghostscript10.06.0 and CMYK profile. Up to32MiB/100pages/16million pixels per page. Retain original PDF and editable settings, preflight, measured plate/TAC statistics and CSV/Excel/JSON reports in one idempotent revision. No artwork alteration, production approval, engine installation or external delivery.", false),
        ToolSchemas.Tool<CoverageInspectArgs>("print.coverage.inspect", "Inspect current retained print coverage/preflight metadata bound to current job revision and source hash. Measurements do not cancel preflight NotChecked/warnings.", true),
        ToolSchemas.Tool<CoverageReadArgs>("print.coverage.read", "Read bounded chunks of artifacts belonging to a retained coverage review, including historical review artifacts. No arbitrary file paths.", true)
    };
    /// <summary>
    /// Exports the report to a uniquely named .csv or .xlsx under the workflow root and returns its
    /// bytes. The finally block deletes the file even when the export throws.
    /// </summary>
    private byte[] CoverageBytes(CoverageAuditReport report, bool excel, CancellationToken token)
    {
        var path = Path.Combine(store.WorkflowRoot, "coverage-" + Guid.NewGuid().ToString("N") + (excel ? ".xlsx" : ".csv"));
        try { CoverageAudit.Export(path, report, token); return File.ReadAllBytes(path); } finally { if (File.Exists(path)) File.Delete(path); }
    }
    private object PrepareCoverage(CoveragePrepareArgs a, CancellationToken token)
    {
        // Renderer and check options must both be explicit; this is checked before any mutation
        // starts.
        if (a.Render is null || a.Checks is null) throw new ControlException("COVERAGE_OPTIONS", "Supply explicit renderer and print-check options.");
        var job = store.Mutate(a.JobId, a.ExpectedRevision, a.IdempotencyKey, JobStore.Fingerprint("print.coverage.prepare", a), "print.coverage.prepare", edit =>
        {
            // The source is read from the caller's expected revision, so the measurement matches
            // the revision the caller confirmed.
            var current = store.Revision(a.JobId, a.ExpectedRevision); var source = Source(current);
            // The asynchronous audit is awaited synchronously because the edit callback is
            // synchronous.
            var report = CoverageAudit.RunAsync(source, a.Render, a.Checks, token).GetAwaiter().GetResult();
            var project = edit.Add("Print-review.coveragejob", "coverage-project", "application/json", JsonSerializer.SerializeToUtf8Bytes(CoverageAudit.Project(source, a.Render, a.Checks)));
            var jsonReport = edit.Add("Print-coverage.json", "coverage-report", "application/json", JsonSerializer.SerializeToUtf8Bytes(report));
            var csv = edit.Add("Print-coverage.csv", "coverage-csv", "text/csv", CoverageBytes(report, false, token));
            var excel = edit.Add("Print-coverage.xlsx", "coverage-excel", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", CoverageBytes(report, true, token));
            // Cancellation is checked before the review record is written, so a review never
            // points at a partly built set.
            token.ThrowIfCancellationRequested();
            // The review binds version 1, the job, the revision being created, the source ID and
            // hash, the four artifact IDs and the page count. ReadCoverageReview checks each of
            // these.
            edit.Add("Coverage-review.json", "coverage-review", "application/json", JsonSerializer.SerializeToUtf8Bytes(new CoverageRetained(1, current.Id, edit.Job.Revision, current.SourceArtifactId, source.Sha256, project.Id, jsonReport.Id, csv.Id, excel.Id, report.Pages.Length), ControlJson.Options));
            edit.Explain("Coverage is measured from actual composited 8-bit plate rasters over the full MediaBox at the recorded DPI and colour condition. Mean tint is sum of plate bytes /255/pixel count ×100; marked area counts bytes greater than zero. Mean process TAC sums the four process means. Spot plates are separate. Values depend on raster resolution, profile and overprint; not ink volume, press cost, press approval or PDF/X certification. Preflight NotChecked entries remain separate from measured coverage.");
        }, token);
        // Single throws unless exactly one coverage review was created in the resulting revision.
        var artifact = job.Artifacts.Single(x => x.CreatedInRevision == job.Revision && x.Role == "coverage-review");
        return new { jobId = job.Id, revision = job.Revision, reviewArtifactId = artifact.Id, review = ReadCoverageReview(job, artifact.Id), notice = "Coverage is measured from actual composited 8-bit plate rasters over the full MediaBox at the recorded DPI and colour condition. Mean tint is sum of plate bytes /255/pixel count ×100; marked area counts bytes greater than zero. Mean process TAC sums the four process means. Spot plates are separate. Values depend on raster resolution, profile and overprint; not ink volume, press cost, press approval or PDF/X certification. Preflight NotChecked entries remain separate from measured coverage." };
    }
    /// <summary>
    /// Loads a review and checks its consistency: it must have role coverage-review in this job,
    /// its fields must match the job and its revision, it must have 1 to 100 pages, its source ID
    /// and hash must match an artifact, and each linked part must exist with the right role in the
    /// same revision.
    /// </summary>
    private CoverageRetained ReadCoverageReview(SuiteJob job, string id)
    {
        var review = job.Artifacts.SingleOrDefault(x => x.Id == id && x.Role == "coverage-review") ?? throw new ControlException("COVERAGE_REVIEW", "Choose a coverage review belonging to this job.");
        var r = JsonSerializer.Deserialize<CoverageRetained>(store.Bytes(job, id), ControlJson.Options) ?? throw new ControlException("COVERAGE_REVIEW", "Missing review.");
        if (r.Version != 1 || r.JobId != job.Id || r.PreparedRevision != review.CreatedInRevision || r.Pages is < 1 or > 100 || !job.Artifacts.Any(x => x.Id == r.SourceId && x.Sha256 == r.SourceSha256)) throw new ControlException("COVERAGE_REVIEW", "Inconsistent retained source or review.");
        // Linking each part to the review's revision stops a review from pointing at an export
        // that belongs to a different review.
        foreach (var (part, role) in new[] { (r.ProjectId, "coverage-project"), (r.ReportId, "coverage-report"), (r.CsvId, "coverage-csv"), (r.ExcelId, "coverage-excel") })
            if (!job.Artifacts.Any(x => x.Id == part && x.Role == role && x.CreatedInRevision == r.PreparedRevision)) throw new ControlException("COVERAGE_REVIEW", "Artifact belongs to another review.");
        return r;
    }
    /// <summary>
    /// Read-only inspection that checks the expected revision and then refuses a stale review with
    /// 409. The review must have been prepared in the current revision, from the current source
    /// artifact with an unchanged hash; any later revision makes it stale.
    /// </summary>
    private object InspectCoverage(CoverageInspectArgs a, CancellationToken token) { var job = store.Get(a.JobId); Expected(job, a.ExpectedRevision); var r = ReadCoverageReview(job, a.ReviewArtifactId); if (r.PreparedRevision != job.Revision || r.SourceId != job.SourceArtifactId || r.SourceSha256 != Source(job).Sha256) throw new ControlException("COVERAGE_STALE", "Source or revision changed. Prepare a new coverage review.", 409); token.ThrowIfCancellationRequested(); return new { jobId = job.Id, revision = job.Revision, review = r, readOnly = true, notice = "Coverage is measured from actual composited 8-bit plate rasters over the full MediaBox at the recorded DPI and colour condition. Mean tint is sum of plate bytes /255/pixel count ×100; marked area counts bytes greater than zero. Mean process TAC sums the four process means. Spot plates are separate. Values depend on raster resolution, profile and overprint; not ink volume, press cost, press approval or PDF/X certification. Preflight NotChecked entries remain separate from measured coverage." }; }
}
