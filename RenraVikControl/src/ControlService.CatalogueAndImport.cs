/*
 * Hosts the RenraVik control surface. The constructor builds the full catalogue of named tool
 * descriptors, opens a JobStore on the data folder and opens a PrintIntelligenceService on the
 * store's simulation folder; Dispose tears them down under the shared gate lock. Handlers such as
 * Import, Inspect, Capabilities and Download read typed arguments through Read<T>, load jobs from
 * the store, and return anonymous result objects or byte downloads. Source, Configured and
 * ValidateLayout are shared helpers: Source rebuilds a PdfJob from a job's current source
 * artifact, and the other two turn a missing or malformed layout into a ControlException code with
 * an HTTP-style status. The public Tools list is AllTools filtered through FocusedOperation, so
 * some entries stay registered but are not advertised.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using RenraVik.Core;
using RenraVik.Designer;
using RenraVik.Intake;
using DesktopInterchange;
using RenraVik.Pdf;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;
using RenraVik.BundleQueue;
using System.IO.Compression;

namespace RenraVik.Control;

public sealed partial class ControlService : IControlService, IDisposable
{
    /// <summary>
    /// Builds the catalogue before touching the data folder, then opens the store and then the
    /// simulator, so a failure while building the catalogue never leaves an open store behind.
    /// </summary>
    public ControlService(string dataRoot)
    {
        // Each entry pairs an argument type, used for its schema, with a dotted name and a
        // description. The trailing boolean is true for entries whose descriptions read, inspect
        // or preview, and false for those that create, retain, apply or change state. The group
        // methods spread in with .. contribute their entries at that point in the order, and
        // automation.collect is appended after them. This order is the order of both AllTools and
        // the advertised Tools list.
        List<ControlTool> allTools =
        [
            ToolSchemas.Tool<EmptyArgs>("capabilities", "Read implemented operations, limits and unavailable services. No generation provider or real printer is connected.", true),
            ToolSchemas.Tool<EmptyArgs>("folding.catalogue", "Read supported panel/crossfold patterns, input conventions and numbered finishing instructions. No machine commands or job changes.", true),
            ToolSchemas.Tool<FoldingTemplateArgs>("folding.template", "Calculate exact outside/inside panel sizes, source page numbers, head rotations and fold lines for a fixed flat size and explicit tuck. Units are top-left millimetres. Read-only.", true),
            StandardiseSchema<StandardiseInspectArgs>("standardise.inspect", "Inspect explicit page orientation and size choices for the exact current source. Return reference page, dimensions, scales, blank bands and held geometry. Read-only; no text-orientation guessing.", true),
            StandardiseSchema<StandardisePrepareArgs>("standardise.prepare", "Retain the actual reviewed page-standardisation candidate as one preparation revision, leaving current artwork unchanged. Requires the top-level inspection fingerprint. No-op and held changes do not create a revision.", false),
            StandardiseSchema<StandardiseApplyArgs>("standardise.apply", "Adopt the exact retained page-standardisation candidate without another rewrite. Requires exact Prepare revision, manifest fingerprint and review acknowledgement; preserve earlier source for Undo.", false),
            StandardiseSchema<StandardiseReadArgs>("standardise.review.read", "Read bounded verified chunks of a same-job standardisation Before/Candidate PDF or Manifest with full hash and byte count.", true),
            IccSchema<IccInspectArgs>("icc.inspect", "Inspect selected direct RGB text/path colours using explicit captured RGB and CMYK profiles. Read-only; profile suitability is an unverified input assumption. Held constructs and actual mapping are returned with exact job/revision review.", true),
            IccSchema<IccPrepareArgs>("icc.prepare", "Retain an actual ICC candidate PDF, captured profiles and exact review as one preparation revision, leaving the working source unchanged. Requires explicit paint selection, current inspection fingerprint and profile-use/source acknowledgements. Download and review before applying.", false),
            IccSchema<IccApplyArgs>("icc.apply", "Use the exact retained ICC candidate bytes as the working PDF without running colour conversion again. Requires the exact prepare revision, verified review artifact/fingerprint and acknowledgement; prior source remains in history.", false),
            IccSchema<IccReadArgs>("icc.review.read", "Read a bounded chunk of a verified ICC review's before/candidate PDF, captured profiles or manifest. Returns exact total length/hash and next offset; no server file paths or unrelated artifacts are accepted.", true),
            AccessibilitySchema<AccessibilityInspectArgs>("accessibility.inspect", "Inspect existing tagged reading order and Figure descriptions in the exact current PDF. Unsupported and untagged structures have explained holds. Does not create tags or certify accessibility.", true),
            AccessibilitySchema<AccessibilityPreviewArgs>("accessibility.preview", "Review actual before/after sibling order and Figure descriptions for an explicit existing-tag patch. Read-only, with exact source/revision binding and no retained PDF or revision.", true),
            AccessibilitySchema<AccessibilityApplyArgs>("accessibility.apply", "Commit the exact reviewed existing-tag changes as one source revision with earlier PDF and journal retained. Requires review acknowledgement and idempotency; use source-reader export to retain tags.", false),
            ThinLineSchema<ThinLinePreviewArgs>("thinlines.preview", "Inspect supported direct-page path strokes and their physical source widths; select individual reviewed stroke IDs before repair.", true),
            ThinLineSchema<ThinLineApplyArgs>("thinlines.apply", "Widen only the explicit eligible stroke IDs in an exact reviewed source; keep original and journal as one revision.", false),
            ToolSchemas.Tool<PackagePreviewArgs>("packages.preview", "Review a complete repeat-order package against the shared job revision. Package approvals remain operator records, never authenticated customer approval.", true),
            ToolSchemas.Tool<PackageCheckinArgs>("packages.checkin", "Retain the exact reviewed repeat-order package and set its working PDF/layout as one shared revision; keep original artifacts and history.", false),
            ToolSchemas.Tool<PackageInspectArgs>("packages.inspect", "Verify a retained repeat-order package and report whether its artwork/layout still matches this shared revision.", true),
            NeutralRgbSchema<NeutralRgbPreviewArgs>("neutralrgb.preview", "Review supported exact-neutral direct-page DeviceRGB paints for DeviceGray cleanup; forms/images/unsupported contexts remain unchanged with reasons. No ICC conversion or billing promise.", true),
            NeutralRgbSchema<NeutralRgbApplyArgs>("neutralrgb.apply", "Apply exact reviewed neutral RGB cleanup as one source revision with original retained and stale layout cleared. Requires explicit revision, fingerprint and acknowledgement.", false),
            WhiteRepairSchema<WhiteRepairPreviewArgs>("whiteoverprint.preview", "Read-only selected-page exact-white overprint repair review; held pages and unsupported objects remain explicit.", true),
            WhiteRepairSchema<WhiteRepairApplyArgs>("whiteoverprint.apply", "Apply exact reviewed supported repairs as one immutable source revision; retain history, clear stale layout/design, no blind replay or print approval.", false),
            ToolSchemas.Tool<FinishingEstimateArgs>("finishing.estimate", "Calculate a read-only finishing-time proposal from current configured artwork and explicit stock, equipment, costs and operation rates. Returns bound counts/formulas and explained holds; does not save rates/costs, produce cutter programs or dispatch equipment.", true),
            ToolSchemas.Tool<ConnectionPreviewArgs>("connections.preview", "Review a private ClickSafe or SetFlow production exchange record. Routing references are optional until the end user configures them. Bind a verified retained printer artifact or clearly mark the record as planned only. No host contacted or queue submission.", true),
            ToolSchemas.Tool<ConnectionExportArgs>("connections.export", "Retain the exact reviewed production exchange JSON as an immutable artifact. Requires matching revision and review fingerprint, explicit acknowledgement and an idempotency key. Does not send files, print, measure billing or acknowledge receipt.", false),
            ToolSchemas.Tool<ColourInspectArgs>("colour.inspect", "Inspect actual painted source colour, or freshly generated configured output forms including marks. MonoCandidate, ColourDetected and NeedsReview include evidence and limitations. Conservative cost suggestion charges unresolved forms colour. No colour conversion, cost save, output retention, ICC certification or approval.", true),
            ToolSchemas.Tool<EmptyArgs>("workspace.info", "Read this saved workspace's stable opaque identity, verified from its persisted record. Bind pending requests to this ID rather than a host port or folder path. No filesystem path is exposed.", true),
            ToolSchemas.Tool<EmptyArgs>("jobs.list", "List up to 1,000 jobs in this service data folder.", true),
            ToolSchemas.Tool<ImportArgs>("jobs.import", "Capture PDFs in explicit input order and page ranges, retaining originals and page provenance. Supply base64 PDF bytes; paths and URLs are not accepted. A repeated creation key returns the same initial revision.", false),
            ToolSchemas.Tool<JobArgs>("jobs.get", "Read the latest committed job revision, artifacts, layout and history.", true),
            SharedJobSchema<RevisionArgs>("jobs.revision", "Read a selected immutable job revision and verify its source PDF and active editable-design artifact hashes. Does not restore or change the current job. Prior artifacts can be downloaded using their job/artifact IDs.", true),
            SharedJobSchema<CheckinArgs>("jobs.checkin", "Check in edited PDF bytes and optional validated layout as one immutable revision. Keeps originals, editable history and all prior exports; null layout clears the saved layout. Only byte-identical verified current artwork preserves its active Designer association. A changed PDF clears that association and records an explanation. No arbitrary paths or URLs are accepted.", false),
            ToolSchemas.Tool<InspectArgs>("jobs.inspect", "Check current source PDF. Optional checks choose supported groups and thresholds. NotChecked is explicit, not passed.", true),
            ToolSchemas.Tool<PlanArgs>("jobs.plan", "Preview an imposition plan without changing the job. Use explicit layout, or paper plus mode for Easy Imposition. Optional layout.sheetEdits targets artwork, placed slots or whole output sheets after imposition. Sheet-edit side/slot selections are one-based; page indices in the returned core plan are zero-based. Units are mm.", true),
            ToolSchemas.Tool<ConfigureArgs>("jobs.configure", "Validate and commit imposition settings and optional ordered layout.sheetEdits as a new revision. Sheet edits preserve source bytes and physical press paper; artwork/placed-item edits precede whole-sheet edits including marks. Expected revision prevents overwriting a newer edit. Use the settings returned by jobs.plan; export and review fresh output after changes.", false),
            ToolSchemas.Tool<RestoreArgs>("jobs.restore", "Restore the artwork/design/layout from a prior revision as a new revision. Provides reversible undo/redo without deleting history or exported files; cannot undo physical printing.", false),
            ToolSchemas.Tool<ExportArgs>("jobs.export", "Export current configured layout as printer PDF, reconstructed source-page-order reader PDF, or source-reader exact working-PDF copy retaining tags and document information. source-reader is not accessibility certification or sanitization. Embedded fonts are required. Errors block export; warnings and unavailable checks need explicit acknowledgement and a reason. Retains PDF and check report as artifacts.", false),
            ToolSchemas.Tool<ReleaseReviewArgs>("release.review", "Read-only release review of a jobs.export output and its exact retained check report. Current artwork/layout must match. Optional exact proof/approval are explicitly operator-supplied evidence, not authenticated customer identity. Separate acknowledgement of warnings and unavailable checks. No dispatch.", true),
            ToolSchemas.Tool<ReleaseRecordArgs>("release.record", "Record an explicit operator attestation for exact retained output bytes, artwork, layout, prepared checks and optional matching proof. Requires operator/reference and reviewAcknowledged. Immutable revision and identical-key retry; no authenticated customer signature or printing. New artwork/layout needs a new export and review.", false),
            ToolSchemas.Tool<EstimateArgs>("jobs.estimate", "Calculate costs using explicit stock, machine and cost assumptions. Returns formColourPlan with a layout fingerprint, actual artworkSha256 and numbered output forms. Copy both bindings into new costs.formColours; bound maps reject changed artwork even at the same size. Legacy maps without artworkSha256 remain explicitly geometry-only. Optionally provide costs.formColours after reviewing every form for colour/mono; unlisted forms are mono and stale plans are rejected. No artwork colour detection or print submission. Reports equipment problems and finishing instructions.", true),
            ToolSchemas.Tool<FinishingInspectArgs>("finishing.inspect", "Build a bounded finishing guide from the exact configured source, layout and explicit stock. One-based actual output forms and physical sheet references; generic guidance and operator planning are labelled. Read-only; no equipment commands.", true),
            ToolSchemas.Tool<FinishingCreateArgs>("finishing.create", "Retain a printable guide, structured plan and finishing-retained record after exact revision/stock/title review. Pass the record artifact ID to jobs.package for exact repeat-job retention. Requires reviewFingerprint and acknowledgement; no physical finishing or printing.", false),
            OfficeSchema<LinksPreviewArgs>("links.preview", "Preview typed HTTP/HTTPS link addition or selected-page link removal using upright top-left millimetres. Returns actual before/after annotation rectangles and losses. Unsupported removal requires separate consent; no URL/action execution.", true),
            OfficeSchema<LinksApplyArgs>("links.apply", "Apply exactly reviewed web-link changes as one retained source revision. Requires exact input-revision review, acknowledgement and explicit unsupported-removal consent when needed; no URL fetch or execution. Prior source remains retained and stale layout/design associations clear.", false),
            OfficeSchema<MetadataInspectArgs>("metadata.inspect", "Inspect bounded actual PDF Info and XMP description/custom properties, reporting unsupported or conflicting values. Read-only; no XML, URL or action execution.", true),
            OfficeSchema<MetadataPreviewArgs>("metadata.preview", "Preview an explicit description/custom property patch, preserving omitted fields. Shows actual before/after metadata and any XMP loss or conflict; replacement needs separate consent. No retained artifact or revision.", true),
            OfficeSchema<MetadataApplyArgs>("metadata.apply", "Apply an exactly reviewed metadata patch as one retained artwork/journal revision. Requires review acknowledgement and separate XMP replacement consent where chosen. Preserves earlier source; clears stale layout/design. No security or initial-view changes.", false),
            OfficeSchema<OfficeTextArgs>("office.text", "Extract bounded selected text from current PDF content streams. No OCR or guaranteed reading order; masked/hidden text may remain. Exact source/revision binding included.", true),
            OfficeSchema<NavigationInspectArgs>("navigation.inspect", "Inspect bounded bookmarks, page labels and supported links. Unsupported records are disclosed; actions and external links are never executed.", true),
            OfficeSchema<NavigationPreviewArgs>("navigation.preview", "Review supported before/after bookmarks and page labels without changing the job. Unsupported replacement needs explicit consent; returns exact input-revision reviewFingerprint.", true),
            OfficeSchema<NavigationApplyArgs>("navigation.apply", "Apply reviewed typed bookmarks/page labels as one retained source revision. Requires exact reviewFingerprint, review acknowledgement and separate unsupported-replacement consent when applicable. Retains previous artifacts and clears stale layout/design associations.", false),
            ToolSchemas.Tool<QuotationPreviewArgs>("quotations.preview", "Calculate an internal quotation from captured artwork/layout and explicit costs, markup or target gross margin. Reports goods profit/margin after discount, excluding delivery and tax; tax is operator-set. Returns exact reviewFingerprint and equipment findings. No revision, invoice, customer send or print.", true),
            ToolSchemas.Tool<QuotationCreateArgs>("quotations.create", "Retain customer quotation PDF plus separate internal pricing JSON as one revision. Requires exact current quotations.preview reviewFingerprint and deliberate reviewAcknowledged; retry identical requests with the same key. Customer PDF excludes internal costs/markup. No source/layout change, customer message or production release.", false),
            ToolSchemas.Tool<PackageArgs>("jobs.package", "Save a complete repeat package retaining captured originals and provenance. Optional finishingRecordArtifactId embeds a verified finishing-retained record from this same job, preserving its exact PDF and stale history. Uses configured layout. Supplied customer approval records are rejected.", false),
            ToolSchemas.Tool<EmptyArgs>("designer.templates", "List editable Designer templates with sample copy; no text/image generation provider is connected.", true),
            ToolSchemas.Tool<DesignerCreateArgs>("designer.create", "Create an editable Designer template and vector artwork as a new shared job.", false),
            ToolSchemas.Tool<JobArgs>("designer.get", "Read the latest editable Designer document for a job.", true),
            ToolSchemas.Tool<DesignerValidateArgs>("designer.validate", "Check an editable design and report exact overflow, missing glyph and image issues without saving.", true),
            ToolSchemas.Tool<DesignerSaveArgs>("designer.save", "Validate and commit edited design plus regenerated vector artwork. Keeps prior revisions; resets the prior imposition layout because artwork changed.", false),
            SimulationProfileSchema<SimulationEquipmentArgs>("simulation.equipment", "Read the selected saved simulation equipment profile, or default sample. Values are configured rehearsal data, never printer discovery.", true),
            SimulationProfileSchema<EmptyArgs>("simulation.profiles", "List immutable saved simulation setups and the built-in sample. No hardware is contacted.", true),
            SimulationProfileSchema<SimulationProfileGetArgs>("simulation.profile.get", "Read one immutable local simulation setup by its opaque ID.", true),
            SimulationProfileSchema<SimulationProfileCreateArgs>("simulation.profile.create", "Save a new immutable configured simulation setup. Exact create-key retries reuse it; changed settings require a new key and equipment identity. Configured tray quantities do not initialize tracked stock.", false),
            SimulationStockSchema<SimulationEquipmentArgs>("simulation.stock", "Read explicitly tracked simulated tray counts, reservations, consumed and available sheets. Untracked counts are unknown; no hardware is contacted.", true),
            SimulationStockSchema<SimulationStockCountArgs>("simulation.stock.count", "Record an absolute simulated tray count including reservations. Expected tray revision prevents replacing newer accounting; retry the same key/request without resetting consumption. Not a real printer observation.", false),
            SimulationStockSchema<SimulationSheetProgressArgs>("simulation.progress", "Record unique simulated printed physical sheets while Spooled. Charges tracked stock only once per sheet. This is operator-entered simulation, not hardware confirmation.", false),
            ToolSchemas.Tool<SimulationValidateArgs>("simulation.validate", "Validate a captured printer/reader PDF against the selected saved simulation profile (default sample) and route. No hardware is contacted.", true),
            ToolSchemas.Tool<SimulationDispatchArgs>("simulation.dispatch", "Submit a captured output artifact to SIMULATION only. Retains exact PDF snapshot and idempotent dispatch journal. Supports a simulated lost response for recovery testing.", false),
            ToolSchemas.Tool<EmptyArgs>("simulation.list", "List local simulated dispatches; none represent actual printed sheets.", true),
            ToolSchemas.Tool<DispatchArgs>("simulation.get", "Read a simulated dispatch and its journal.", true),
            ToolSchemas.Tool<AdvanceArgs>("simulation.advance", "Advance a simulated dispatch through supported states. Printed/Finished remain simulated outcomes.", false),
            ToolSchemas.Tool<ReconcileArgs>("simulation.reconcile", "Record the simulated result of investigating an uncertain submission. Never blindly resend an uncertain job.", false),
            ToolSchemas.Tool<CancelArgs>("simulation.cancel", "Cancel a simulated dispatch where its state allows; physical printing is not controlled.", false),
            ToolSchemas.Tool<WorkflowArgs>("workflow.produce", "Create a checked production bundle with actual costs, operator ticket, printer PDF and repeat package, using explicit stock/equipment/costs and a findings policy. Retains captured originals/design/provenance in the downloadable suite ZIP. Does not print or watch folders.", false),
            ToolSchemas.Tool<EmptyArgs>("pages.tools", "Read the implemented page-operation catalogue, parameter meanings, limits and important limitations. No file paths or arbitrary document commands are accepted.", true),
            PageSchema<PageInspectArgs>("pages.inspect", "Read selected current source pages, upright dimensions and colour-labelled PDF boxes. Coordinates and sizes are millimetres; page numbers are one-based. No job changes.", true),
            PageSchema<PagePreviewArgs>("pages.preview", "Run a bounded ordered page-operation batch in memory and return before/after geometry, step summaries and actual checks without committing a revision or preview artifact. Later steps use the preceding result's page numbers.", true),
            PageSchema<PagePreviewDocumentArgs>("pages.previewDocument", "Preview a page-operation batch as two downloadable selected-page vector PDFs plus actual geometry and checks. Choose independent one-based beforePage and afterPage; no inferred page correspondence, job revision or retained artifacts. Combined PDF bytes limited to 8 MiB.", true),
            PageSchema<PageApplyArgs>("pages.apply", "Apply an ordered page-operation batch as one immutable job revision. Keeps prior artwork and captured originals, clears stale layout/editable-design association, and saves a readable operation journal. All steps must succeed before commit; expectedRevision and idempotency protect changes.", false),
            AutomationSchema<AutomationCreateArgs>("automation.create", "Save an immutable named production queue from this job's configured layout and explicitly supplied stock, equipment, costs, checks and findings policy. Starts stopped; paths are assigned inside the service data folder. Create a new queue to change its profile.", false),
            AutomationSchema<EmptyArgs>("automation.list", "List managed queues and whether their workers are running. Restarted services leave all queues stopped. These queues are separate from desktop folder profiles.", true),
            AutomationSchema<AutomationQueueArgs>("automation.get", "Read the saved queue profile and latest 100 submission states. Completed means files prepared, never actually printed. Use automation.submission for detailed attention findings.", true),
            AutomationSchema<AutomationQueueArgs>("automation.start", "Explicitly start this queue's background worker. Processes pending READY submissions using the saved policy; never prints, contacts devices or accepts additional findings.", false),
            AutomationSchema<AutomationQueueArgs>("automation.stop", "Stop taking new work and wait for any active production bundle to finish. Pending submissions remain for the next explicit start. This is a drain, not rollback or cancellation.", false),
            AutomationSchema<AutomationSubmitArgs>("automation.submit", "Capture the exact current artwork revision and retain originals/editable sources, then publish one READY submission atomically. Retry the identical request with its key to recover it. A stopped queue retains pending work.", false),
            AutomationSchema<AutomationSubmissionArgs>("automation.submission", "Inspect one captured submission, its artifact identities, queue records and actionable attention findings. IDs are scoped to their queue; no filesystem paths are accepted.", true),
            AutomationSchema<AutomationRetryArgs>("automation.retry", "Deliberately retry one held/recovered submission after stopping the queue and reviewing its problem. Exact retained artwork and the immutable policy must still match; changed artwork or policy requires a new submission or queue. Reusing the same retry key does not start a second attempt.", false),
            ..GroupedRetentionTools(),
            ..BookCoverTools(),
            ..SizeSplitTools(),
            ..NamedExtractionTools(),
            ..BusinessCardTools(),
            ..ImageWorkshopTools(),
            ..StampBatchTools(),
            ..IndexedBundleTools(),
            ..ScreenshotGuideTools(),
            ..OcrTools(),
            ..ScanBatchTools(),
            ..ReceiptTools(),
            ..FormCaptureTools(),
            ..DocumentComparisonTools(),
            ..CoverageTools(),
            ..PdfToolboxTools(),
            ..PdfQualityTools(),
            ..CropBleedTools(),
            AutomationSchema<AutomationCollectArgs>("automation.collect", "Verify completed output and commit a downloadable production ZIP as a new revision of the original shared job. Includes printer PDF, repeat package, checks, costs, ticket, exact submitted artwork and retained editable/original artifacts. Uses expectedRevision and idempotency; does not change the current artwork/layout.", false)
        ];
        // The spread builds AllTools from the finished list. AllTools keeps every entry, including
        // the names that FocusedOperation later hides from Tools.
        AllTools = [.. allTools];
        // The store is opened before the simulator because the simulator is rooted at
        // store.SimulationRoot.
        store = new JobStore(dataRoot);
        try
        {
            // If the simulator cannot be created, the already-open store is disposed and the
            // original exception is rethrown with its stack intact, so a failed constructor leaves
            // nothing for a caller to dispose.
            simulator = new PrintIntelligenceService(store.SimulationRoot);
        }
        catch
        {
            store.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Teardown can be called repeatedly and runs under the same gate lock as Download, so it
    /// cannot interleave with a download that holds the lock. Automation is shut down first and the
    /// store last.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            // A second Dispose returns here without touching automation or the store again.
            if (disposed)
            {
                return;
            }

            // The flag is set before any cleanup runs. If DisposeAutomation throws, later Dispose
            // calls still return at once and Download still refuses with ObjectDisposedException.
            disposed = true;
            try
            {
                DisposeAutomation();
            }
            finally
            {
                // Runs in finally so the store is released even when automation shutdown throws;
                // that exception still propagates to the caller.
                store.Dispose();
            }
        }
    }

    /// <summary>
    /// A name is advertised only if it starts with none of RemovedPrefixes and is not one of the
    /// four listed job operations. For example, jobs.checkin is registered in AllTools but excluded
    /// here, while jobs.inspect passes the second test and is kept unless a removed prefix matches
    /// it. Prefix matching is ordinal, so differences in case matter.
    /// </summary>
    private static bool FocusedOperation(string name) =>
        !RemovedPrefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal))
        && name is not ("jobs.checkin" or "jobs.revision" or "jobs.estimate" or "jobs.package");
    /// <summary>
    /// Recomputed on every access, returning a fresh array in AllTools order. Capabilities reports
    /// its supported names from this list, so hidden tools never appear there.
    /// </summary>
    public IReadOnlyList<ControlTool> Tools => AllTools.Where(t => FocusedOperation(t.Name)).ToArray();

    /// <summary>
    /// Deserializes with the shared ControlJson options, refusing what the catalogue's schemas
    /// refuse: a missing constructor parameter without a default, an unknown field and a null for a
    /// non-nullable field. A JSON null argument deserializes to null and is reported as an
    /// ARGUMENTS error with status 400 instead of reaching a handler. JSON that does not fit T
    /// surfaces as the serializer's own JsonException.
    /// </summary>
    private static T Read<T>(JsonElement arguments) =>
        JsonSerializer.Deserialize<T>(arguments, RequestJson)
        ?? throw new ControlException("ARGUMENTS", "Tool arguments cannot be null.", 400);

    private static readonly JsonSerializerOptions RequestJson = new(ControlJson.Options)
    {
        RespectRequiredConstructorParameters = true, RespectNullableAnnotations = true,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Returns an artifact's bytes together with its stored name, media type and SHA-256 for a
    /// caller to serve. The bytes are read through the store before the artifact record is looked
    /// up, and Single throws if the job has no artifact with that ID or more than one.
    /// </summary>
    public ControlDownload Download(string jobId, string artifactId)
    {
        lock (gate)
        {
            // Checked inside the lock, so a download cannot start after Dispose has begun
            // releasing the store.
            ObjectDisposedException.ThrowIf(disposed, this);
            SuiteJob job = store.Get(jobId);
            byte[] bytes = store.Bytes(job, artifactId);
            SuiteArtifact artifact = job.Artifacts.Single(a => a.Id == artifactId);
            return new ControlDownload(bytes, artifact.Name, artifact.MediaType, artifact.Sha256);
        }
    }

    /// <summary>
    /// Limits combine fixed numbers with constants shared across the service. CheckinByteLimit sets
    /// sourceBytes, retainedSubmissionBytes and collectedBundleBytes together, and SubmissionLimit
    /// sets revisionsPerJob, listJobs and submissionsPerQueue together, so changing one constant
    /// changes every limit reported from it. The supported list comes from Tools, so it matches the
    /// filtered catalogue, not AllTools.
    /// </summary>
    private object Capabilities(EmptyArgs a) => new
    {
        apiVersion = "1", jobSchemaVersion = 1,
        modules = new[] { "RenraVik" },
        supported = Tools.Select(t => t.Name),
        limits = new
        {
            sourcePages = 2000,
            sourceBytes = CheckinByteLimit,
            maxImportEntries = 100, revisionsPerJob = SubmissionLimit,
            listJobs = SubmissionLimit, pageOperationsPerBatch = 32,
            pageTextCharacters = PackageCommandTextLimit,
            managedQueues = QueueLimit, concurrentlyRunningQueues = 4,
            submissionsPerQueue = SubmissionLimit, retainedSubmissionBytes = CheckinByteLimit,
            collectedBundleBytes = CheckinByteLimit
        },
        execution = "Local serialized document operations. Removed product workflows are not exposed.",
        storage = "Immutable revisions and SHA-256 verified artifacts. One active service owns a data folder. Historical checkout and explicit PDF/layout check-in are supported; detached desktop edits do not live-sync with API jobs.",
        unavailable = new[] { "Real printer or finishing control", "Connected copy/image generation", "Full ICC conversion / PDF-X certification", "Authenticated customer signatures or hardware-enforced release (operator release records are supported)", "HTTP screenshot/raster proof rendering", "Headless OCR / speech", "Live control/import of desktop folder profiles (automation manages separate queues inside this service data folder)", "Cancellation of in-flight queue production; stop drains instead" }
    };
    /// <summary>
    /// Wraps the store's job listing in a jobs property.
    /// </summary>
    private object List(EmptyArgs a) => new { jobs = store.List() };
    /// <summary>
    /// Static because it only exposes the DesignerService template set and depends on no job or
    /// store.
    /// </summary>
    private static object Templates(EmptyArgs a) => new { templates = DesignerService.Templates };
    /// <summary>
    /// Passes the profile ID from the arguments unchanged to ResolveSimulationEquipment and returns
    /// that result as the response.
    /// </summary>
    private object Equipment(SimulationEquipmentArgs args) => ResolveSimulationEquipment(args.EquipmentProfileId);
    /// <summary>
    /// The simulationOnly flag is set on every listing, marking the dispatches as simulator
    /// records.
    /// </summary>
    private object SimList(EmptyArgs a) => new { simulationOnly = true, dispatches = simulator.List() };

    /// <summary>
    /// Rebuilds a PdfJob from the job's current source artifact, passing both the bytes read
    /// through the store and the artifact's stored path. Single throws if SourceArtifactId matches
    /// no artifact record, so a job without its source record fails here.
    /// </summary>
    private PdfJob Source(SuiteJob job) => PdfJob.FromBytes(
        store.Bytes(job, job.SourceArtifactId),
        store.ArtifactPath(job, job.Artifacts.Single(a => a.Id == job.SourceArtifactId)));

    /// <summary>
    /// Operations that need a committed imposition layout call this. A job with no saved layout
    /// yields LAYOUT_REQUIRED with status 409, and the message tells the caller to plan and then
    /// configure first.
    /// </summary>
    private static LayoutSettings Configured(SuiteJob job) => job.Layout
        ?? throw new ControlException("LAYOUT_REQUIRED", "Preview jobs.plan, then save those settings using jobs.configure before this operation.", 409);

    /// <summary>
    /// Checks only the ManualItems array and returns the same layout instance it was given.
    /// </summary>
    private static LayoutSettings ValidateLayout(LayoutSettings layout)
    {
        // Null is rejected even for automatic layouts, which must send an empty array instead. For
        // example, 20,000 placements pass, 20,001 fail, and an array of any length that contains a
        // null entry fails.
        if (layout.ManualItems is null || layout.ManualItems.Length > 20_000 ||
            layout.ManualItems.Any(p => p is null))
        {
            // Status 422 marks a request that parsed but whose layout content is not accepted.
            throw new ControlException(
                "MANUAL_PLACEMENTS",
                "Use an array of at most 20,000 non-null manual page placements. Empty arrays are allowed for automatic layouts.",
                422);
        }

        return layout;
    }

    /// <summary>
    /// Creates a new job from 1 to 100 base64 PDFs through JobStore.Create; the edit callback fills
    /// in the first revision's artifacts.
    /// </summary>
    private SuiteJob Import(ImportArgs args, CancellationToken token)
    {
        // Rejects a null or empty list, more than 100 entries, or any null entry before the store
        // is touched; 100 inputs pass and 101 fail.
        if (args.Inputs is null || args.Inputs.Length is < 1 or > 100 || args.Inputs.Any(i => i is null))
        {
            throw new ControlException("INPUT_COUNT", "Supply an explicit ordered list of 1–100 PDFs.", 400);
        }

        // The store receives both the idempotency key and a fingerprint of the jobs.import name
        // with the full arguments, and it decides how a repeated key is treated. The cancellation
        // token is handed over along with the callback.
        return store.Create(args.IdempotencyKey, JobStore.Fingerprint("jobs.import", args), args.Title, "jobs.import", edit =>
        {
            // Inputs get positional IDs in the order supplied, so three inputs become source-1,
            // source-2 and source-3. Convert.FromBase64String throws FormatException on invalid
            // base64, which ends the callback before any artifact is added. Each input's page
            // selection is passed along unchanged.
            CapturedPdf[] captured = args.Inputs
                .Select((i, n) => new CapturedPdf("source-" + (n + 1), i.Name, Convert.FromBase64String(i.DataBase64), i.Pages)).ToArray();
            // Merging runs before any artifact is added, so a merge failure leaves this callback
            // having added nothing. The result carries the assembled document, the source and page
            // provenance, and the warnings.
            IntakeResult result = OrderedIntake.Merge(captured, args.Title);
            // Every captured input is kept as an original artifact, in input order, beside the
            // merged output.
            foreach (CapturedPdf source in captured)
            {
                edit.Add(source.Name, "original", "application/pdf", source.Bytes);
            }

            // Provenance stores the merge's sources, pages and warnings as JSON using the shared
            // serializer options, so the warnings are retained with the revision.
            edit.Add("intake-provenance.json", "provenance", "application/json", JsonSerializer.SerializeToUtf8Bytes(new
            {
                Sources = result.Sources,
                Pages = result.Pages,
                Warnings = result.Warnings
            }, ControlJson.Options));
            // The assembled PDF is added last and marked as the revision's source, so Source and
            // later operations work on the merged document and not on any single original.
            edit.Source(edit.Add("assembled.pdf", "artwork", "application/pdf", result.Document.SourceBytes()));
        }, token);
    }

    /// <summary>
    /// Runs a print inspection of the latest revision's source PDF and returns the job ID and
    /// revision it checked, so callers can tell which revision the report describes.
    /// </summary>
    private object Inspect(InspectArgs args)
    {
        SuiteJob job = store.Get(args.JobId);
        // A missing Checks object falls back to a default-constructed one. The saved layout is
        // passed even when null, because this handler does not require a configured layout.
        return new { jobId = job.Id, revision = job.Revision, report = PrintInspection.Check(Source(job), args.Checks ?? new(), job.Layout) };
    }
}
