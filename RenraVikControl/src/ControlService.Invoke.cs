/*
 * Dispatches a catalogue operation to its handler. InvokeAsync clones the arguments and runs the
 * call on an evaluation thread that Evaluations tracks; the thread takes the gate lock, so calls run
 * one at a time and are refused after Dispose. Each handler reads its typed arguments through
 * Read<T>, and its result comes back as a JSON element. Malformed arguments, refused document
 * edits, designer validation failures and the workflow and simulator refusals become coded
 * errors. The handlers for jobs.get, jobs.revision, designer.get and simulation.get also live here.
 */
using System.Diagnostics;
using System.Text.Json;
using RenraVik.Core;
using RenraVik.Designer;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;

namespace RenraVik.Control;

public sealed partial class ControlService : IControlService, IDisposable
{
    /// <summary>Evaluation threads still running, including those whose caller stopped waiting.</summary>
    public ControlEvaluations Evaluations { get; } = new();

    /// <summary>
    /// Hidden operations stay callable; only names outside AllTools are refused. Cancellation ends
    /// the caller's wait, while the evaluation itself runs to its own next cancellation check.
    /// </summary>
    public Task<object> InvokeAsync(string operation, JsonElement arguments, CancellationToken cancellation = default)
    {
        // Any name in AllTools is accepted, including hidden ones. An unknown or null name fails
        // as a faulted task without starting an evaluation.
        if (operation is null || !AllTools.Any(t => t.Name == operation))
            return Task.FromException<object>(new ControlException("OPERATION", "Use an operation name returned by capabilities, such as jobs.list.", 404));
        // The clone does not depend on the caller's JsonDocument. This matters when the caller
        // disposes that document after a cancelled wait while the evaluation still runs.
        var copy = arguments.Clone();
        // The evaluation is tracked before the caller's wait is attached. A cancelled wait
        // therefore still leaves the running task visible to DrainAsync.
        return Evaluations.Track(Task.Run(() => Evaluate(operation, copy, cancellation))).WaitAsync(cancellation);
    }

    private object Evaluate(string operation, JsonElement a, CancellationToken token)
    {
        // Taking the gate lock serialises every operation. Checking disposed inside the lock means
        // an evaluation queued behind Dispose is refused rather than run on a disposed service.
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            try
            {
                // The result is turned into a JSON element while the lock is still held, so the
                // handler's objects are serialised before another operation can change them.
                return ControlJson.Element(Dispatch(operation, a, token));
            }
            catch (Exception exception) when (exception is JsonException or FormatException or ArgumentException)
            {
                // Exceptions from reading or parsing arguments become status 400 carrying the
                // original message. Exceptions not listed here propagate unchanged.
                throw new ControlException("ARGUMENTS", exception.Message, 400);
            }
            catch (LayoutException exception)
            {
                // A refused document edit becomes OPERATION_REFUSED with status 422.
                throw new ControlException("OPERATION_REFUSED", exception.Message, 422);
            }
            catch (WorkflowException exception)
            {
                // Workflow refusals keep their own code and pass their findings on as the error
                // details.
                throw new ControlException(exception.Code, exception.Message, 422, exception.Findings);
            }
            catch (DesignerValidationException exception)
            {
                // Designer validation failures pass their issues on as the error details.
                throw new ControlException("DESIGN_INVALID", exception.Message, 422, exception.Issues);
            }
            catch (PrintIntelligenceException exception)
            {
                // Simulator refusals keep their own code, with status 422 and no details.
                throw new ControlException(exception.Code, exception.Message, 422);
            }
        }
    }

    /// <summary>
    /// One line per catalogue entry, in AllTools order. Operations sharing an argument type are
    /// told apart by name.
    /// </summary>
    private object Dispatch(string operation, JsonElement a, CancellationToken token) => operation switch
    {
        "capabilities" => Capabilities(Read<EmptyArgs>(a)),
        "folding.catalogue" => FoldingCatalogue(Read<EmptyArgs>(a)),
        "folding.template" => FoldingTemplate(Read<FoldingTemplateArgs>(a)),
        "standardise.inspect" => InspectStandardise(Read<StandardiseInspectArgs>(a), token),
        "standardise.prepare" => PrepareStandardise(Read<StandardisePrepareArgs>(a), token),
        "standardise.apply" => ApplyStandardise(Read<StandardiseApplyArgs>(a), token),
        "standardise.review.read" => ReadStandardiseReview(Read<StandardiseReadArgs>(a), token),
        "icc.inspect" => InspectIcc(Read<IccInspectArgs>(a), token),
        "icc.prepare" => PrepareIcc(Read<IccPrepareArgs>(a), token),
        "icc.apply" => ApplyIcc(Read<IccApplyArgs>(a), token),
        "icc.review.read" => ReadIccReview(Read<IccReadArgs>(a), token),
        "accessibility.inspect" => InspectAccessibility(Read<AccessibilityInspectArgs>(a), token),
        "accessibility.preview" => PreviewAccessibility(Read<AccessibilityPreviewArgs>(a), token),
        "accessibility.apply" => ApplyAccessibility(Read<AccessibilityApplyArgs>(a), token),
        "thinlines.preview" => PreviewThinLines(Read<ThinLinePreviewArgs>(a), token),
        "thinlines.apply" => ApplyThinLines(Read<ThinLineApplyArgs>(a), token),
        "packages.preview" => PreviewPackage(Read<PackagePreviewArgs>(a), token),
        "packages.checkin" => CheckinPackage(Read<PackageCheckinArgs>(a), token),
        "packages.inspect" => InspectPackage(Read<PackageInspectArgs>(a), token),
        "neutralrgb.preview" => PreviewNeutralRgb(Read<NeutralRgbPreviewArgs>(a), token),
        "neutralrgb.apply" => ApplyNeutralRgb(Read<NeutralRgbApplyArgs>(a), token),
        "whiteoverprint.preview" => PreviewWhiteRepair(Read<WhiteRepairPreviewArgs>(a), token),
        "whiteoverprint.apply" => ApplyWhiteRepair(Read<WhiteRepairApplyArgs>(a), token),
        "finishing.estimate" => ReadFinishingEstimate(Read<FinishingEstimateArgs>(a), token),
        "connections.preview" => PreviewConnection(Read<ConnectionPreviewArgs>(a), token),
        "connections.export" => ExportConnection(Read<ConnectionExportArgs>(a), token),
        "colour.inspect" => InspectColour(Read<ColourInspectArgs>(a), token),
        "workspace.info" => WorkspaceInfo(Read<EmptyArgs>(a)),
        "jobs.list" => List(Read<EmptyArgs>(a)),
        "jobs.import" => Import(Read<ImportArgs>(a), token),
        "jobs.get" => Get(Read<JobArgs>(a)),
        "jobs.revision" => Revision(Read<RevisionArgs>(a)),
        "jobs.checkin" => Checkin(Read<CheckinArgs>(a), token),
        "jobs.inspect" => Inspect(Read<InspectArgs>(a)),
        "jobs.plan" => Plan(Read<PlanArgs>(a)),
        "jobs.configure" => Configure(Read<ConfigureArgs>(a), token),
        "jobs.restore" => Restore(Read<RestoreArgs>(a), token),
        "jobs.export" => Export(Read<ExportArgs>(a), token),
        "release.review" => ReviewRelease(Read<ReleaseReviewArgs>(a)),
        "release.record" => RecordRelease(Read<ReleaseRecordArgs>(a), token),
        "jobs.estimate" => Estimate(Read<EstimateArgs>(a)),
        "finishing.inspect" => InspectFinishing(Read<FinishingInspectArgs>(a), token),
        "finishing.create" => CreateFinishing(Read<FinishingCreateArgs>(a), token),
        "links.preview" => PreviewOfficeLinks(Read<LinksPreviewArgs>(a), token),
        "links.apply" => ApplyOfficeLinks(Read<LinksApplyArgs>(a), token),
        "metadata.inspect" => InspectOfficeMetadata(Read<MetadataInspectArgs>(a), token),
        "metadata.preview" => PreviewOfficeMetadata(Read<MetadataPreviewArgs>(a), token),
        "metadata.apply" => ApplyOfficeMetadata(Read<MetadataApplyArgs>(a), token),
        "office.text" => ReadOfficeText(Read<OfficeTextArgs>(a), token),
        "navigation.inspect" => InspectOfficeNavigation(Read<NavigationInspectArgs>(a), token),
        "navigation.preview" => PreviewOfficeNavigation(Read<NavigationPreviewArgs>(a), token),
        "navigation.apply" => ApplyOfficeNavigation(Read<NavigationApplyArgs>(a), token),
        "quotations.preview" => PreviewQuotation(Read<QuotationPreviewArgs>(a)),
        "quotations.create" => CreateQuotation(Read<QuotationCreateArgs>(a), token),
        "jobs.package" => Package(Read<PackageArgs>(a), token),
        "designer.templates" => Templates(Read<EmptyArgs>(a)),
        "designer.create" => CreateDesign(Read<DesignerCreateArgs>(a), token),
        "designer.get" => GetDesign(Read<JobArgs>(a)),
        "designer.validate" => ValidateDesign(Read<DesignerValidateArgs>(a)),
        "designer.save" => SaveDesign(Read<DesignerSaveArgs>(a), token),
        "simulation.equipment" => Equipment(Read<SimulationEquipmentArgs>(a)),
        "simulation.profiles" => SimProfiles(Read<EmptyArgs>(a)),
        "simulation.profile.get" => SimProfileGet(Read<SimulationProfileGetArgs>(a)),
        "simulation.profile.create" => SimProfileCreate(Read<SimulationProfileCreateArgs>(a)),
        "simulation.stock" => SimStock(Read<SimulationEquipmentArgs>(a)),
        "simulation.stock.count" => SimStockCount(Read<SimulationStockCountArgs>(a)),
        "simulation.progress" => SimSheetProgress(Read<SimulationSheetProgressArgs>(a)),
        "simulation.validate" => SimValidate(Read<SimulationValidateArgs>(a)),
        "simulation.dispatch" => SimDispatch(Read<SimulationDispatchArgs>(a)),
        "simulation.list" => SimList(Read<EmptyArgs>(a)),
        "simulation.get" => SimGet(Read<DispatchArgs>(a)),
        "simulation.advance" => SimAdvance(Read<AdvanceArgs>(a)),
        "simulation.reconcile" => SimReconcile(Read<ReconcileArgs>(a)),
        "simulation.cancel" => SimCancel(Read<CancelArgs>(a)),
        "workflow.produce" => Produce(Read<WorkflowArgs>(a), token),
        "pages.tools" => PageToolCatalogue(Read<EmptyArgs>(a)),
        "pages.inspect" => PageInspect(Read<PageInspectArgs>(a)),
        "pages.preview" => PagePreview(Read<PagePreviewArgs>(a), token),
        "pages.previewDocument" => PagePreviewDocument(Read<PagePreviewDocumentArgs>(a), token),
        "pages.apply" => PageApply(Read<PageApplyArgs>(a), token),
        "automation.create" => AutomationCreate(Read<AutomationCreateArgs>(a), token),
        "automation.list" => AutomationList(Read<EmptyArgs>(a)),
        "automation.get" => AutomationGet(Read<AutomationQueueArgs>(a)),
        "automation.start" => AutomationStart(Read<AutomationQueueArgs>(a)),
        "automation.stop" => AutomationStop(Read<AutomationQueueArgs>(a)),
        "automation.submit" => AutomationSubmit(Read<AutomationSubmitArgs>(a), token),
        "automation.submission" => AutomationSubmission(Read<AutomationSubmissionArgs>(a)),
        "automation.retry" => AutomationRetry(Read<AutomationRetryArgs>(a), token),
        "automation.backup" => AutomationBackup(Read<AutomationBackupArgs>(a), token),
        "automation.retention.review" => AutomationRetentionReview(Read<AutomationRetentionReviewArgs>(a), token),
        "automation.retention.apply" => AutomationRetentionApply(Read<AutomationRetentionApplyArgs>(a), token),
        "automation.retention.resume" => AutomationRetentionResume(Read<AutomationRetentionResumeArgs>(a), token),
        "automation.retention.status" => AutomationRetentionStatus(Read<AutomationSubmissionArgs>(a), token),
        "bookcover.review.read" => ReadCoverArtifact(Read<CoverReadArgs>(a), token),
        "bookcover.inspect" => InspectCover(Read<CoverInspectArgs>(a), token),
        "bookcover.prepare" => PrepareCover(Read<CoverPrepareArgs>(a), token),
        "bookcover.apply" => ApplyCover(Read<CoverApplyArgs>(a), token),
        "pdf.size_split.prepare" => PrepareSizeSplit(Read<SizeSplitPrepareArgs>(a), token),
        "pdf.size_split.inspect" => InspectSizeSplit(Read<SizeSplitInspectArgs>(a), token),
        "pdf.size_split.read" => ReadSizeSplitPart(Read<SizeSplitReadArgs>(a), token),
        "pdf.extract_batch.prepare" => PrepareNamedExtraction(Read<NamedExtractionPrepareArgs>(a), token),
        "pdf.extract_batch.inspect" => InspectNamedExtraction(Read<NamedExtractionInspectArgs>(a), token),
        "pdf.extract_batch.read" => ReadNamedExtraction(Read<NamedExtractionReadArgs>(a), token),
        "print.cards.prepare" => PrepareBusinessCards(Read<BusinessCardPrepareArgs>(a), token),
        "print.cards.inspect" => InspectBusinessCards(Read<BusinessCardInspectArgs>(a), token),
        "print.cards.read" => ReadBusinessCards(Read<BusinessCardReadArgs>(a), token),
        "images.pdf.prepare" => PrepareImageWorkshop(Read<ImageWorkshopPrepareArgs>(a), token),
        "images.extract.prepare" => ExtractImageWorkshop(Read<ImageWorkshopExtractArgs>(a), token),
        "images.review.read" => ReadImageWorkshop(Read<ImageWorkshopReadArgs>(a), token),
        "pdf.stamp_batch.prepare" => PrepareStampBatch(Read<StampBatchPrepareArgs>(a), token),
        "pdf.stamp_batch.inspect" => InspectStampBatch(Read<StampBatchInspectArgs>(a), token),
        "pdf.stamp_batch.read" => ReadStampBatch(Read<StampBatchReadArgs>(a), token),
        "pdf.indexed_bundle.prepare" => PrepareIndexedBundle(Read<IndexedBundlePrepareArgs>(a), token),
        "pdf.indexed_bundle.inspect" => InspectIndexedBundle(Read<IndexedBundleInspectArgs>(a), token),
        "pdf.indexed_bundle.read" => ReadIndexedBundle(Read<IndexedBundleReadArgs>(a), token),
        "screenshots.guide.prepare" => PrepareScreenshotGuide(Read<ScreenshotPrepareArgs>(a), token),
        "screenshots.guide.inspect" => InspectScreenshotGuide(Read<ScreenshotInspectArgs>(a), token),
        "screenshots.guide.read" => ReadScreenshotGuide(Read<ScreenshotReadArgs>(a), token),
        "ocr.search.prepare" => PrepareOcr(Read<OcrPrepareArgs>(a), token),
        "ocr.search.query" => QueryOcr(Read<OcrQueryArgs>(a), token),
        "ocr.search.review" => ReviewOcr(Read<OcrReviewArgs>(a), token),
        "ocr.search.report" => ReportOcr(Read<OcrReportArgs>(a), token),
        "ocr.search.read" => ReadOcr(Read<OcrReadArgs>(a), token),
        "pdf.scan_cleanup.prepare" => PrepareScanBatch(Read<ScanBatchPrepareArgs>(a), token),
        "pdf.scan_cleanup.inspect" => InspectScanBatch(Read<ScanBatchInspectArgs>(a), token),
        "pdf.scan_cleanup.apply" => ApplyScanBatch(Read<ScanBatchApplyArgs>(a), token),
        "pdf.scan_cleanup.read" => ReadScanBatch(Read<ScanBatchReadArgs>(a), token),
        "receipts.prepare" => PrepareReceipts(Read<ReceiptPrepareArgs>(a), token),
        "receipts.find" => FindReceipts(Read<ReceiptFindArgs>(a), token),
        "receipts.review" => ReviewReceipts(Read<ReceiptReviewArgs>(a), token),
        "receipts.import_review" => ImportReceipts(Read<ReceiptImportArgs>(a), token),
        "receipts.report" => ReportReceipts(Read<ReceiptReportArgs>(a), token),
        "receipts.restore" => RestoreReceipts(Read<ReceiptRestoreArgs>(a), token),
        "receipts.read" => ReadReceipts(Read<ReceiptReadArgs>(a), token),
        "forms.state" => FormState(Read<FormStateArgs>(a)),
        "forms.template" => FormTemplateRoute(Read<FormTemplateArgs>(a), token),
        "forms.manual" => FormManualRoute(Read<FormManualArgs>(a), token),
        "forms.ocr" => FormOcr(Read<FormOcrArgs>(a), token),
        "forms.review" => FormReviewRoute(Read<FormReviewArgs>(a), token),
        "forms.commit" => FormCommitRoute(Read<FormCommitArgs>(a), token),
        "forms.set_active" => FormActiveRoute(Read<FormActiveArgs>(a), token),
        "forms.export" => FormExport(Read<FormExportArgs>(a), token),
        "forms.read" => FormRead(Read<FormReadArgs>(a), token),
        "pdf.comparison.prepare" => PrepareDocumentComparison(Read<ComparisonPrepareArgs>(a), token),
        "pdf.comparison.inspect" => InspectDocumentComparison(Read<ComparisonInspectArgs>(a), token),
        "pdf.comparison.read" => ReadDocumentComparison(Read<ComparisonReadArgs>(a), token),
        "print.coverage.prepare" => PrepareCoverage(Read<CoveragePrepareArgs>(a), token),
        "print.coverage.inspect" => InspectCoverage(Read<CoverageInspectArgs>(a), token),
        "print.coverage.read" => ReadCoverage(Read<CoverageReadArgs>(a), token),
        "pdf.toolbox.prepare" => PreparePdfToolbox(Read<ToolboxPrepareArgs>(a), token),
        "pdf.toolbox.inspect" => InspectPdfToolbox(Read<ToolboxInspectArgs>(a), token),
        "pdf.toolbox.read" => ReadPdfToolbox(Read<ToolboxReadArgs>(a), token),
        "pdf.compression.inspect" => InspectCompression(Read<CompressionInspectArgs>(a), token),
        "pdf.compression.prepare" => PrepareCompression(Read<CompressionPrepareArgs>(a), token),
        "pdf.integrity.inspect" => InspectIntegrity(Read<IntegrityInspectArgs>(a), token),
        "pdf.integrity.prepare" => PrepareIntegrity(Read<IntegrityPrepareArgs>(a), token),
        "pdf.quality.inspect" => InspectQuality(Read<QualityInspectArgs>(a), token),
        "pdf.quality.read" => ReadQuality(Read<QualityReadArgs>(a), token),
        "pdf.crop_bleed.prepare" => PrepareCropBleed(Read<CropBleedPrepareArgs>(a), token),
        "pdf.crop_bleed.inspect" => InspectCropBleed(Read<CropBleedInspectArgs>(a), token),
        "pdf.crop_bleed.apply" => ApplyCropBleed(Read<CropBleedApplyArgs>(a), token),
        "pdf.crop_bleed.read" => ReadCropBleed(Read<CropBleedReadArgs>(a), token),
        "automation.collect" => AutomationCollect(Read<AutomationCollectArgs>(a), token),
        _ => throw new ControlException("OPERATION", "Use an operation name returned by capabilities, such as jobs.list.", 404)
    };

    /// <summary>The latest committed revision.</summary>
    private SuiteJob Get(JobArgs a) => store.Get(a.JobId);

    /// <summary>
    /// Reading the source and the active design through the store verifies their recorded sizes and
    /// SHA-256 hashes; nothing is restored.
    /// </summary>
    private SuiteJob Revision(RevisionArgs a)
    {
        // The requested revision is read first. The store reads that follow then check that
        // revision's files.
        var job = store.Revision(a.JobId, a.Revision);
        // The bytes are discarded; the read is there for its size and hash verification. A
        // mismatch fails the call instead of returning the revision.
        _ = store.Bytes(job, job.SourceArtifactId);
        // A design is checked only when the revision has one.
        if (job.DesignArtifactId is { } design) _ = store.Bytes(job, design);
        return job;
    }

    /// <summary>
    /// Shares JobArgs with jobs.get. Dispatch tells the two operations apart by name.
    /// </summary>
    private DesignerDocument GetDesign(JobArgs a) => Design(a.JobId);

    /// <summary>
    /// Returns the simulator's record for the dispatch id unchanged. The record then becomes JSON
    /// in Evaluate.
    /// </summary>
    private object SimGet(DispatchArgs a) => simulator.Get(a.DispatchId);
}

/// <summary>
/// Tracks InvokeAsync's evaluation threads so the owner can wait for every one of them before it
/// disposes the service.
/// </summary>
public sealed class ControlEvaluations
{
    /// <summary>
    /// Guards running, because evaluations finish on pool threads while DrainAsync may be reading
    /// it.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// A set of tasks, so each completed evaluation removes exactly its own entry.
    /// </summary>
    private readonly HashSet<Task> running = [];

    internal Task<T> Track<T>(Task<T> evaluation)
    {
        // The task is added before the continuation is registered. If the task had already
        // finished, a continuation registered first could remove it before it was added, leaving a
        // stale entry.
        lock (sync) running.Add(evaluation);
        // TaskScheduler.Default keeps the removal off any scheduler the caller might have in
        // place.
        evaluation.ContinueWith(done => { lock (sync) running.Remove(done); }, TaskScheduler.Default);
        return evaluation;
    }

    /// <summary>
    /// Completes once every tracked evaluation has ended, whatever its outcome; the message is
    /// traced only when one is still running.
    /// </summary>
    public async Task DrainAsync(string message)
    {
        Task[] pending;
        // A snapshot taken under the lock. Evaluations that start after this line are not waited
        // for.
        lock (sync) pending = [.. running];
        // With nothing running, the method returns at once without tracing.
        if (pending.Length == 0) return;
        Trace.TraceWarning(message);
        // The empty continuation absorbs faults and cancellations, so draining completes normally
        // whatever the evaluations ended with.
        await Task.WhenAll(pending).ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
    }
}
