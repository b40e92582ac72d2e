/*
 * Implements the agent tools of the service: retained ink-coverage reads, a
 * prepare/inspect/apply/read cycle for crop and bleed changes, document comparison, finishing
 * estimates and guides, folding lookups, colour inspection and a per-job form-capture database.
 * Changing tools go through store.Mutate with an expected revision, an idempotency key and a
 * fingerprint of their arguments, and add artifacts through the edit callback. Read-only tools use
 * store.Get and check revisions themselves. Prepare steps retain a JSON review that pins source,
 * hash and revision, and later inspect, apply or read calls reload that review and reject requests
 * that no longer match it.
 */
using System.Text.Json;
using RenraVik.Intake;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Designer;

namespace RenraVik.Control;

/// <summary>Small agent-oriented workflow tools over the same local PDF production pipeline used by RenraVik.</summary>
public sealed partial class ControlService : IControlService, IDisposable
{
    /// <summary>
    /// Returns one base64 chunk of an artifact that belongs to a retained coverage review, so large
    /// reports are fetched in several calls rather than in one response.
    /// </summary>
    object ReadCoverage(CoverageReadArgs a, CancellationToken token)
    {
        // MaxBytes is limited to 1–262144 so that every chunk stays bounded; a negative offset is
        // rejected before any store access.
        if (a.Offset < 0 || a.MaxBytes is < 1 or > 262144) throw new ControlException("COVERAGE_RANGE", "Use nonnegative offset and maxBytes1–262144.");
        var job = store.Get(a.JobId);
        var review = ReadCoverageReview(job, a.ReviewArtifactId);
        // The readable set is the review artifact itself plus the project, report, CSV and Excel
        // artifacts the review names; anything else in the job is refused.
        string[] allowed = [a.ReviewArtifactId, review.ProjectId, review.ReportId, review.CsvId, review.ExcelId];
        if (!allowed.Contains(a.ArtifactId)) throw new ControlException("COVERAGE_ARTIFACT", "Artifact is outside this coverage review.");
        var bytes = store.Bytes(job, a.ArtifactId);
        // An offset equal to the length is allowed and yields an empty chunk with eof true, so a
        // client that reads exactly to the end gets a clean terminating response.
        if (a.Offset > bytes.Length) throw new ControlException("COVERAGE_RANGE", "Offset exceeds artifact.");
        var artifact = job.Artifacts.Single(x => x.Id == a.ArtifactId); token.ThrowIfCancellationRequested();
        // Worked example: 1000 bytes, offset 900, maxBytes 262144 gives length min(262144, 100) =
        // 100, and 900 + 100 = 1000 sets eof.
        int length = Math.Min(a.MaxBytes, bytes.Length - a.Offset);
        return new { artifactId = artifact.Id, artifact.Name, artifact.MediaType, artifact.Sha256, totalBytes = bytes.Length, offset = a.Offset, bytesReturned = length, eof = a.Offset + length == bytes.Length, dataBase64 = Convert.ToBase64String(bytes, a.Offset, length), readOnly = true };
    }

    /// <summary>
    /// The third argument is true exactly for the inspect and read tools, whose handlers return
    /// readOnly = true; prepare and apply change the job.
    /// </summary>
    static ControlTool[] CropBleedTools() => new ControlTool[]
    {
        ToolSchemas.Tool<CropBleedPrepareArgs>("pdf.crop_bleed.prepare", "Prepare a retained PDF with measured trim/bleed boxes, optional printed crop marks and explicitly requested mirrored artwork. Current source unchanged. Exact current revision and idempotency required; finite values, media containment and mark clearance checked. Review actual candidate before applying."),
        ToolSchemas.Tool<CropBleedInspectArgs>("pdf.crop_bleed.inspect", "Inspect retained exact candidate hash and measured geometry against current source/revision. Box geometry does not certify artwork coverage, document navigation, colour or physical print quality.", true),
        ToolSchemas.Tool<CropBleedApplyArgs>("pdf.crop_bleed.apply", "Apply the exact retained crop candidate as one source change after explicit acknowledgement and matching candidate hash. Reject intervening revisions. Earlier source retained for jobs.restore; do not regenerate PDF during apply."),
        ToolSchemas.Tool<CropBleedReadArgs>("pdf.crop_bleed.read", "Read bounded chunks of the reviewed candidate PDF or JSON manifest from this job. No arbitrary path access. Verify assembled byte count and SHA256.", true)
    };

    /// <summary>
    /// Builds a candidate PDF without touching the current source, stores it with a JSON review
    /// that records the prepare revision, source and candidate hashes, the request and the measured
    /// geometry, and returns that review as ReadCropReview sees it.
    /// </summary>
    object PrepareCropBleed(CropBleedPrepareArgs a, CancellationToken token)
    {
        // The fingerprint covers the whole argument object, so a retried call with the same
        // idempotency key must carry identical arguments.
        var job = store.Mutate(a.JobId, a.ExpectedRevision, a.IdempotencyKey, JobStore.Fingerprint("pdf.crop_bleed.prepare", a), "pdf.crop_bleed.prepare", edit =>
        {
            // The source is taken from the revision the caller expected, not from whatever is
            // current, so the candidate matches what the caller reviewed.
            var before = store.Revision(a.JobId, a.ExpectedRevision); var source = Source(before);
            var candidate = CropBleed.Prepare(source, a.Pages, a.Preset, token); token.ThrowIfCancellationRequested();
            var file = edit.Add("crop-bleed-candidate.pdf", "crop-bleed-candidate", "application/pdf", candidate.SourceBytes());
            // edit.Job.Revision is recorded as PrepareRevision. ReadCropReview requires it to
            // equal the review artifact's CreatedInRevision, and inspect and apply require it to
            // equal the job revision, so any later change to the job makes this review stale.
            var review = new CropBleedReview(1, before.Id, edit.Job.Revision, before.SourceArtifactId, source.Sha256, file.Id, file.Sha256,
                new(1, source.Sha256, a.Pages, a.Preset), CropBleed.Geometry(candidate));
            edit.Add("crop-bleed-review.json", "crop-bleed-review", "application/json", JsonSerializer.SerializeToUtf8Bytes(review, ControlJson.Options));
            edit.Explain("Original source retained. Review geometry and edge artwork; mirrored bleed is synthetic and cropping is not redaction. Candidate is not yet applied.");
        }, token);
        // Finds the review by role among artifacts created in the returned revision; Single throws
        // if there is not exactly one, which holds because this prepare adds one review.
        var artifact = job.Artifacts.Single(x => x.CreatedInRevision == job.Revision && x.Role == "crop-bleed-review");
        return new { jobId = job.Id, revision = job.Revision, reviewArtifactId = artifact.Id, review = ReadCropReview(job, artifact.Id), readOnly = false };
    }

    /// <summary>
    /// Loads and checks a crop review. The artifact must have the crop-review role, the JSON must
    /// be version 1 for this job, and the geometry must have 1–2000 entries. The candidate must
    /// exist with its role and prepare revision and still carry the recorded hash. Every failure
    /// raises CROP_REVIEW.
    /// </summary>
    CropBleedReview ReadCropReview(SuiteJob job, string id)
    {
        var artifact = job.Artifacts.SingleOrDefault(x => x.Id == id && x.Role == "crop-bleed-review") ?? throw new ControlException("CROP_REVIEW", "Choose a retained crop review from this job.");
        var review = JsonSerializer.Deserialize<CropBleedReview>(store.Bytes(job, artifact.Id), ControlJson.Options) ?? throw new ControlException("CROP_REVIEW", "Missing crop review.");
        if (review.Version != 1 || review.JobId != job.Id || review.PrepareRevision != artifact.CreatedInRevision || review.Geometry.Length is < 1 or > 2000)
            throw new ControlException("CROP_REVIEW", "Invalid retained crop review.");
        // The candidate must come from the same revision as the review, so a review cannot be
        // paired with a candidate from another prepare call.
        var candidate = job.Artifacts.SingleOrDefault(x => x.Id == review.CandidateId && x.Role == "crop-bleed-candidate" && x.CreatedInRevision == review.PrepareRevision) ?? throw new ControlException("CROP_REVIEW", "Missing retained crop candidate.");
        if (candidate.Sha256 != review.CandidateSha256) throw new ControlException("CROP_REVIEW", "Retained crop candidate fingerprint changed.");
        return review;
    }

    /// <summary>
    /// Reports whether a retained review is still usable; a newer source, a changed source hash or
    /// any revision after the prepare raises CROP_STALE with status 409.
    /// </summary>
    object InspectCropBleed(CropBleedInspectArgs a, CancellationToken token)
    {
        var job = store.Get(a.JobId); Expected(job, a.ExpectedRevision); var review = ReadCropReview(job, a.ReviewArtifactId);
        // Worked example: prepared at revision 7, the review stays valid only while the job is at
        // 7; any edit to 8 means a new prepare is needed.
        if (review.SourceId != job.SourceArtifactId || review.SourceSha256 != Source(job).Sha256 || review.PrepareRevision != job.Revision) throw new ControlException("CROP_STALE", "Source or revision changed. Prepare a new crop review.", 409);
        token.ThrowIfCancellationRequested();
        return new { jobId = job.Id, revision = job.Revision, reviewArtifactId = a.ReviewArtifactId, review, readOnly = true };
    }

    /// <summary>
    /// Adopts the retained candidate bytes as the job source, only after explicit acknowledgement
    /// and a matching hash, and records what was applied; no PDF is generated here.
    /// </summary>
    object ApplyCropBleed(CropBleedApplyArgs a, CancellationToken token)
    {
        var job = store.Mutate(a.JobId, a.ExpectedRevision, a.IdempotencyKey, JobStore.Fingerprint("pdf.crop_bleed.apply", a), "pdf.crop_bleed.apply", edit =>
        {
            var before = store.Revision(a.JobId, a.ExpectedRevision); var review = ReadCropReview(before, a.ReviewArtifactId);
            // Every condition must hold together: acknowledgement, the caller's hash equal to the
            // review's, the review prepared at exactly the expected revision, and the source id
            // and hash unchanged since prepare.
            if (!a.ReviewAcknowledged || a.CandidateSha256 != review.CandidateSha256 || review.PrepareRevision != before.Revision || review.SourceId != before.SourceArtifactId || review.SourceSha256 != Source(before).Sha256)
                throw new ControlException("CROP_REVIEW", "Review and acknowledge the exact current crop candidate and fingerprint.", 409);
            var candidate = before.Artifacts.Single(x => x.Id == review.CandidateId);
            // The candidate bytes are hashed again instead of trusting the stored Sha256 field.
            // Convert.ToHexString yields uppercase hex, so the recorded hash must use the same
            // form to match.
            if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(store.Bytes(before, candidate.Id))) != review.CandidateSha256) throw new ControlException("CROP_REVIEW", "Candidate byte verification failed.");
            // The last cancellation check comes before edit.Source, so a cancelled call never
            // switches the source.
            token.ThrowIfCancellationRequested(); edit.Source(candidate);
            edit.Add("crop-bleed-apply.json", "crop-bleed-apply", "application/json", JsonSerializer.SerializeToUtf8Bytes(new
            {
                a.ReviewArtifactId,
                a.CandidateSha256,
                exactCandidateReused = true,
                review.Specification
            }, ControlJson.Options));
            edit.Explain("Exact reviewed candidate adopted; previous source retained. Use jobs.restore to undo. This is not redaction or print certification.");
        }, token);
        return new { jobId = job.Id, revision = job.Revision, job.SourceArtifactId, exactCandidateReused = true };
    }

    /// <summary>
    /// Chunked reader limited to the review JSON and its candidate PDF, with the same 262144-byte
    /// chunk ceiling and end-of-file rules as ReadCoverage.
    /// </summary>
    object ReadCropBleed(CropBleedReadArgs a, CancellationToken token)
    {
        if (a.Offset < 0 || a.MaxBytes is < 1 or > 262144) throw new ControlException("CROP_RANGE", "Use nonnegative offset and 1–262144 bytes.");
        var job = store.Get(a.JobId); var review = ReadCropReview(job, a.ReviewArtifactId);
        // Only two ids are accepted, the review itself and review.CandidateId; other artifacts of
        // the same job are refused.
        if (a.ArtifactId != a.ReviewArtifactId && a.ArtifactId != review.CandidateId) throw new ControlException("CROP_ARTIFACT", "Artifact does not belong to this crop review.");
        var artifact = job.Artifacts.Single(x => x.Id == a.ArtifactId); var bytes = store.Bytes(job, artifact.Id);
        if (a.Offset > bytes.Length) throw new ControlException("CROP_RANGE", "Offset exceeds retained bytes.");
        token.ThrowIfCancellationRequested(); int length = Math.Min(a.MaxBytes, bytes.Length - a.Offset);
        return new { jobId = job.Id, artifactId = artifact.Id, artifact.Name, artifact.MediaType, artifact.Sha256, totalBytes = bytes.Length, offset = a.Offset, bytesReturned = length, eof = a.Offset + length == bytes.Length, dataBase64 = Convert.ToBase64String(bytes, a.Offset, length), readOnly = true };
    }

    /// <summary>
    /// Tool descriptors for comparison; only prepare changes the job, by adding artifacts, and the
    /// left source is never replaced.
    /// </summary>
    static ControlTool[] DocumentComparisonTools() => new ControlTool[]
    {
        ToolSchemas.Tool<ComparisonPrepareArgs>("pdf.comparison.prepare", "Compare left coordinator and right retained PDF source with explicit source revisions and page pairing. Separate bounded text extraction and actual Windows sampled-pixel differences; retains editable snapshots, summaries, offline HTML and PNG overlays. No source changes, navigation or safety/equivalence guarantee."),
        ToolSchemas.Tool<ComparisonInspectArgs>("pdf.comparison.inspect", "Inspect retained comparison with coordinator revision and both current source hashes. Unavailable text and unmatched pages are explicit.", true),
        ToolSchemas.Tool<ComparisonReadArgs>("pdf.comparison.read", "Download bounded chunks only from this comparison's retained artifacts. Historical exact files remain downloadable; no arbitrary filesystem access.", true)
    };

    /// <summary>
    /// Compares the left source at the expected revision with the right job's source. It
    /// stores every generated file as an artifact plus a review JSON that lists them, then returns
    /// the review as ReadComparisonReview sees it.
    /// </summary>
    object PrepareDocumentComparison(ComparisonPrepareArgs a, CancellationToken token)
    {
        var scope = new ComparisonPrepareScope { service = this, a = a, token = token };
        var job = scope.job = store.Mutate(a.JobId, a.ExpectedRevision, a.IdempotencyKey, JobStore.Fingerprint("pdf.comparison.prepare", a), "pdf.comparison.prepare", scope.PrepareComparison, token);
#if false // An earlier body for a path-based right PDF; ComparisonPrepareArgs names a right job instead (ComparisonPrepareScope.PrepareComparison).
        var job = store.Mutate(a.JobId, a.ExpectedRevision, a.IdempotencyKey, JobStore.Fingerprint("pdf.comparison.prepare", a), "pdf.comparison.prepare", edit =>
        {
            var current = store.Revision(a.JobId, a.ExpectedRevision);
            // Each call gets a scratch directory named by a new GUID under WorkflowRoot/workers,
            // so concurrent comparisons never share files.
            var worker = store.WorkflowRoot + Path.DirectorySeparatorChar + "workers" + Path.DirectorySeparatorChar + Guid.NewGuid();
            Directory.CreateDirectory(worker);
            try
            {
                var left = store.Path(current); var right = DocumentComparison.SnapshotRight(a.RightPath, worker);
                var bundle = DocumentComparison.Create(left, right, a.Options, token);
                // The bundle is copied with the left job id, revision and hash from Sha, so the
                // retained review pins exactly which left file was compared.
                var stored = bundle with { JobId = current.Id, LeftRevision = current.Revision, LeftSha256 = Sha(left) };
                string[] input = ["left.pdf", "right.pdf"]; var files = new List<ComparisonArtifact>();
                foreach (var (name, role, bytes, media) in bundle.Files)
                {
                    // Generated left.pdf and right.pdf become comparison-left.pdf and
                    // comparison-right.pdf, and every other name goes through Relative.
                    var added = edit.Add(input.Contains(name) ? "comparison-" + name : Relative(name), role, media, bytes);
                    files.Add(new(added.Id, added.Name, role, media, bytes.Length, added.Sha256));
                }
                // Files is replaced by the artifact ids and hashes assigned by the store, which
                // later reads use to limit access.
                stored = stored with { Files = [.. files] };
                edit.Add("comparison-review.json", "comparison-review", "application/json", JsonSerializer.SerializeToUtf8Bytes(stored, ControlJson.Options), "read-only snapshot and summary; original PDFs remain separate artifacts/sources");
                edit.Explain($"Compared {stored.Summary.PairedPages} paired pages: {stored.Summary.ChangedText} text, {stored.Summary.ChangedImage} image. HTML is self-contained/offline; prepared output not adopted or opened.");
            }
            finally { Directory.Delete(worker, true); }
        }, token);
#endif
        // Finds the comparison review by role among artifacts created in the returned revision, as
        // the crop prepare does.
        var artifact = job.Artifacts.Single(scope.IsComparisonReview); return new { jobId = job.Id, revision = job.Revision, reviewArtifactId = artifact.Id, review = ReadComparisonReview(job, artifact.Id), readOnly = false };
    }

    /// <summary>
    /// Loads a comparison review and accepts only version 1 for this job, with exactly two sources
    /// and at least seven retained files.
    /// </summary>
    ComparisonStored ReadComparisonReview(SuiteJob job, string id)
    {
        var artifact = job.Artifacts.SingleOrDefault(x => x.Id == id && x.Role == "comparison-review") ?? throw new ControlException("COMPARISON_REVIEW", "Choose a comparison review from this job.");
        var review = JsonSerializer.Deserialize<ComparisonStored>(store.Bytes(job, artifact.Id), ControlJson.Options) ?? throw new ControlException("COMPARISON_REVIEW", "Missing comparison.");
        if (review.Version != 1 || review.JobId != job.Id || review.Sources.Length != 2 || review.Files.Length < 7) throw new ControlException("COMPARISON_REVIEW", "Unsupported comparison review.");
        return review;
    }

    /// <summary>
    /// Read-only staleness check. Each recorded source names its own job, which is read at its
    /// current state; a changed source artifact or hash raises COMPARISON_STALE with status 409.
    /// </summary>
    object InspectDocumentComparison(ComparisonInspectArgs a, CancellationToken token)
    {
        var job = store.Get(a.JobId); Expected(job, a.ExpectedRevision); var review = ReadComparisonReview(job, a.ReviewArtifactId);
        foreach (var source in review.Sources) { token.ThrowIfCancellationRequested(); var current = store.Get(source.JobId); if (current.SourceArtifactId != source.SourceId || Source(current).Sha256 != source.Sha256) throw new ControlException("COMPARISON_STALE", "A source changed; compare again.", 409); }
        return new { jobId = job.Id, revision = job.Revision, review, readOnly = true };
    }

    /// <summary>
    /// Chunked reader for a comparison, with the same 262144-byte ceiling and end-of-file rules as
    /// the other readers.
    /// </summary>
    object ReadDocumentComparison(ComparisonReadArgs a, CancellationToken token)
    {
        if (a.Offset < 0 || a.MaxBytes is < 1 or > 262144) throw new ControlException("COMPARISON_RANGE", "Use offset>=0 and maxBytes1–262144.");
        var job = store.Get(a.JobId); var review = ReadComparisonReview(job, a.ReviewArtifactId);
        // Readable ids are the review itself and any id in review.Files; files remain readable
        // after sources change because staleness is not checked here.
        if (a.ArtifactId != a.ReviewArtifactId && !review.Files.Any(x => x.Id == a.ArtifactId)) throw new ControlException("COMPARISON_ARTIFACT", "Artifact is outside this comparison.");
        var artifact = job.Artifacts.Single(x => x.Id == a.ArtifactId); var bytes = store.Bytes(job, artifact.Id);
        if (a.Offset > bytes.Length) throw new ControlException("COMPARISON_RANGE", "Offset exceeds retained file.");
        token.ThrowIfCancellationRequested(); int length = Math.Min(a.MaxBytes, bytes.Length - a.Offset);
        return new { artifactId = artifact.Id, artifact.Name, artifact.MediaType, artifact.Sha256, totalBytes = bytes.Length, offset = a.Offset, bytesReturned = length, eof = a.Offset + length == bytes.Length, dataBase64 = Convert.ToBase64String(bytes, a.Offset, length), readOnly = true };
    }

    /// <summary>
    /// Computes a read-only cost and time estimate from explicit stock, equipment, costs and rates
    /// over the current imposition; it creates no artifact or revision.
    /// </summary>
    object ReadFinishingEstimate(FinishingEstimateArgs args, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (args.Stock == null || args.Equipment == null || args.Costs == null || args.Rates == null) throw new ControlException("FINISHING_INPUT", "Supply explicit stock, equipment limits, cost assumptions and finishing rates; no machine or nominal rate is inferred.");
        // The arguments are serialized once to measure them; more than 1048576 bytes is rejected
        // with 422 before the job is loaded.
        if (JsonSerializer.SerializeToUtf8Bytes(args, ControlJson.Options).Length > 1048576) throw new ControlException("FINISHING_LIMIT", "Finishing estimate assumptions exceed the 1 MiB request limit. Reduce the job/profile before reviewing.", 422);
        var job = store.Get(args.JobId);
        // ExpectedRevision is optional here; when it is null any current revision is accepted.
        if (args.ExpectedRevision.HasValue && args.ExpectedRevision != job.Revision) throw new ControlException("REVISION_CONFLICT", "The job changed. Read its current revision and calculate a fresh finishing estimate.", 409);
        var document = Source(job);
        var layout = Imposer.Create(document.Pages, Configured(job));
        FinishingTimeEstimate estimate;
        // Arithmetic overflow inside the estimate becomes a 422 FINISHING_LIMIT, so nothing
        // partial is returned.
        try { estimate = FinishingEstimate.Create(layout, args.Stock, args.Equipment, args.Costs, args.Rates, document.Sha256); }
        catch (OverflowException) { throw new ControlException("FINISHING_LIMIT", "These quantity, sheet or rate assumptions exceed the supported calculation range. Split the job or correct the units; no estimate was returned.", 422); }
        cancellation.ThrowIfCancellationRequested();
        // The job is read again after the work; if its revision moved during the calculation, the
        // result is discarded with 409.
        if (store.Get(job.Id).Revision != job.Revision) throw new ControlException("REVISION_CONFLICT", "The job changed while the finishing estimate was calculated. Review the latest revision.", 409);
        // reviewFingerprint ties the job id, revision and estimate basis together, so the same
        // inputs on the same revision produce the same value.
        var response = new
        {
            jobId = job.Id,
            revision = job.Revision,
            estimate,
            reviewFingerprint = JobStore.Fingerprint("finishing-estimate-review/1", new { job.Id, job.Revision, estimate.BasisFingerprint }),
            notice = "Read-only proposal from explicit entered assumptions, not measured device data, saved cost changes, cutter instructions or physical production. Review findings/formulas and machine suitability before using proposedCosts. No artifact or revision was created."
        };
        // Responses over 4194304 bytes (4 × 1048576) are rejected rather than truncated.
        if (JsonSerializer.SerializeToUtf8Bytes(response, ControlJson.Options).Length > 4 * 1048576) throw new ControlException("FINISHING_LIMIT", "Finishing estimate exceeds the 4 MiB response limit. Divide the job before reviewing.", 422);
        return response;
    }

    (FinishingGuide Guide, string ReviewFingerprint) FinishingContext(SuiteJob job, StockProfile stock, string title, CancellationToken cancellation, FinishingWorkflowSettings? workflow = null)
    {
        cancellation.ThrowIfCancellationRequested();
        // A null stock is rejected before the source is read; the other inputs go straight to the
        // guide builders.
        if (stock == null) throw new ControlException("FINISHING_STOCK", "Supply explicit stock dimensions and caliper for the finishing guide.");
        var document = Source(job);
        var layout = Imposer.Create(document.Pages, Configured(job));
        // Without workflow settings a rehearsal guide is built; with settings
        // FinishingWorkflow.Create takes them, and both receive the source hash.
        var guide = workflow == null ? FinishingRehearsal.Create(layout, stock, document.Sha256, title) : FinishingWorkflow.Create(layout, stock, document.Sha256, workflow, title);
        cancellation.ThrowIfCancellationRequested();
        if (JsonSerializer.SerializeToUtf8Bytes(guide, ControlJson.Options).Length > 4 * 1048576) throw new ControlException("FINISHING_LIMIT", "This finishing plan exceeds the 4 MiB response limit. Prepare a smaller production job.", 422);
        // The fingerprint combines job id, revision and guide basis. CreateFinishing recomputes it
        // and compares it, so inspect and create must use the same revision, stock, title and
        // workflow.
        return (guide, JobStore.Fingerprint("finishing-review/1", new { job.Id, job.Revision, guide.BasisFingerprint }));
    }

    /// <summary>
    /// Read-only preview of the finishing guide and its fingerprint; the caller passes that
    /// fingerprint to CreateFinishing.
    /// </summary>
    object InspectFinishing(FinishingInspectArgs args, CancellationToken cancellation)
    {
        var job = store.Get(args.JobId);
        // As in the estimate, a null ExpectedRevision skips the revision check.
        if (args.ExpectedRevision.HasValue && args.ExpectedRevision != job.Revision) throw new ControlException("REVISION_CONFLICT", "The job changed. Read its current revision and review the finishing guide again.", 409);
        var context = FinishingContext(job, args.Stock, args.Title, cancellation, args.Workflow);
        return new
        {
            jobId = job.Id,
            revision = job.Revision,
            guide = context.Guide,
            reviewFingerprint = context.ReviewFingerprint,
            notice = "Actual output-form identities and labelled generic physical guidance. Review a physical dummy and equipment instructions. This is not a cutter program, confirmed physical result or permission to print."
        };
    }

    /// <summary>
    /// Rebuilds the guide at the expected revision inside Mutate and stores a PDF, a retained
    /// record and a structured plan only when the acknowledged fingerprint matches.
    /// </summary>
    SuiteJob CreateFinishing(FinishingCreateArgs args, CancellationToken cancellation) => store.Mutate(args.JobId, args.ExpectedRevision, args.IdempotencyKey, JobStore.Fingerprint("finishing.create", args), "finishing.create", edit =>
    {
        var context = FinishingContext(store.Revision(args.JobId, args.ExpectedRevision), args.Stock, args.Title, cancellation, args.Workflow);
        // The ordinal comparison means any change to stock, title, workflow or revision since
        // inspection gives a different fingerprint and a 409, with nothing stored.
        if (!args.ReviewAcknowledged || !string.Equals(args.ReviewFingerprint, context.ReviewFingerprint, StringComparison.Ordinal)) throw new ControlException("FINISHING_REVIEW", "Inspect this exact job revision, stock and title, then acknowledge its reviewFingerprint. No guide was saved.", 409);
        var record = FinishingRetention.Create(context.Guide);
        cancellation.ThrowIfCancellationRequested();
        edit.Add("finishing-guide.pdf", "finishing-guide", "application/pdf", record.GuidePdf);
        edit.Add("finishing-retained.json", "finishing-retained", "application/json", JsonSerializer.SerializeToUtf8Bytes(record, ControlJson.Options));
        // This JSON pairs the reviewed revision and fingerprint with the full guide under the
        // schema tag RenraVik.FinishingRecord/1.
        edit.Add("finishing-plan-INTERNAL.json", "finishing-plan", "application/json", JsonSerializer.SerializeToUtf8Bytes(new { schema = "RenraVik.FinishingRecord/1", jobId = edit.Job.Id, reviewedRevision = args.ExpectedRevision, reviewFingerprint = context.ReviewFingerprint, guide = context.Guide, notice = "Plan-based operator guidance. No actual folding, cutting, device setup or printing has been performed or verified." }, ControlJson.Options));
        edit.Explain("Reviewed finishing PDF, structured plan and linked repeat-job record retained. Use its finishing-retained artifact ID in jobs.package to embed the exact guide. Physical operations need an operator; no equipment was controlled.");
    }, cancellation);

    /// <summary>
    /// Static and job-independent: it returns the folding catalogue with usage text and reads no
    /// store.
    /// </summary>
    static object FoldingCatalogue(EmptyArgs a) => new
    {
        schemes = Folding.Catalogue,
        instruction = "Use folding.template to obtain exact panel dimensions, input page numbers and head rotations before preparing artwork. Set layout.mode to Folded and layout.fold to those settings. Layout rows/columns repeat complete leaflets. jobs.plan accepts paper Flat face for a two-face 100% output without external sheet marks. No physical folding or equipment setup is performed."
    };

    /// <summary>
    /// Returns the computed template for the given settings; no job is read.
    /// </summary>
    static object FoldingTemplate(FoldingTemplateArgs args) => new { template = Folding.Template(args.Settings) };

    /// <summary>
    /// Inspects colour either in the source PDF or in freshly prepared output forms; the store is
    /// never changed here.
    /// </summary>
    object InspectColour(ColourInspectArgs args, CancellationToken cancellation)
    {
        var job = store.Get(args.JobId);
        var document = Source(job);
        cancellation.ThrowIfCancellationRequested();
        // When OutputForms is false only the source document is inspected and no layout is
        // generated.
        if (!args.OutputForms) return new { jobId = job.Id, revision = job.Revision, sourceReport = PdfColourInspection.Inspect(document, cancellation) };
        // The forms are generated from the job's configured layout for this call only; the
        // response returns the suggestion, and the prepared bytes are not stored here.
        var prepared = PdfColourInspection.PrepareForms(document, Configured(job), cancellation);
        return new { jobId = job.Id, revision = job.Revision, formSuggestion = prepared.Suggestion, retention = "Read-only inspection of a freshly generated PDF. Output bytes and cost choices were not retained or applied. The output SHA identifies these inspected bytes; a later export is a separately generated artifact and must receive its own checks. Review the exact current artwork/layout and the printer's billing before deliberately using a conservative map in jobs.estimate." };
    }

    /// <summary>
    /// The form tools work on a database kept per job, separate from the PDF job revision; only
    /// forms.state and forms.read are marked true.
    /// </summary>
    static ControlTool[] FormCaptureTools() => new ControlTool[]
    {
        ToolSchemas.Tool<FormStateArgs>("forms.state", "Read this job's persistent local form database revision, immutable typed templates, unreviewed proposals and committed records. OCR confidence is unavailable. Separate MCP workspace; main desktop database is unchanged.", true),
        ToolSchemas.Tool<FormTemplateArgs>("forms.template", "Save an immutable typed rectangle template version. Millimetres on declared page dimensions; Text/Decimal/Date. Does not replace previous template versions.", false),
        ToolSchemas.Tool<FormManualArgs>("forms.manual", "Create an unreviewed manual proposal using a retained template hash and unique explicit source reference. Text preserves leading zeros; no automatic database commit.", false),
        ToolSchemas.Tool<FormOcrArgs>("forms.ocr", "Run actual installed Windows OCR on current job PDF and propose typed fields using retained template. Raw OCR, image, words and source hash retained; confidence unavailable, review mandatory. Expected job and database revisions required; current PDF unchanged.", false),
        ToolSchemas.Tool<FormReviewArgs>("forms.review", "Apply exact field-name/value dictionary to a proposal, optionally explicitly mark reviewed. Required values and invariant decimals/ISO dates validated. Does not commit the record.", false),
        ToolSchemas.Tool<FormCommitArgs>("forms.commit", "Transactionally commit an explicitly reviewed valid proposal to persistent SQLite. Duplicate source/page/template held. Database revision is separate from PDF job revision; stale retry held, never duplicates.", false),
        ToolSchemas.Tool<FormActiveArgs>("forms.set_active", "Retract or restore one committed record. Retains original values and history; inactive records excluded from production exports.", false),
        ToolSchemas.Tool<FormExportArgs>("forms.export", "Write CSV or XLSX from committed SQLite values only, exact literal values. CSV is quoted raw interchange, not formula-sanitized; use literal XLSX for spreadsheet viewing. Returns immutable bounded-download filename; no external sending.", false),
        ToolSchemas.Tool<FormReadArgs>("forms.read", "Read bounded chunks of a generated forms CSV/XLSX in this job workspace. No arbitrary file paths.", true)
    };

    /// <summary>
    /// Returns the per-job forms directory under WorkflowRoot/forms and creates it if needed.
    /// </summary>
    string FormFolder(string jobId)
    {
        // The store.Get result is thrown away; the call comes first so that a failed job lookup
        // stops before any directory is created.
        store.Get(jobId); string folder = Path.Combine(store.WorkflowRoot, "forms", jobId);
        Directory.CreateDirectory(folder); return folder;
    }

    /// <summary>
    /// Each call opens a new handle on records.formdb in the job's forms folder, and callers
    /// dispose it with using.
    /// </summary>
    FormCaptureDatabase FormDatabase(string jobId) => new(Path.Combine(FormFolder(jobId), "records.formdb"), true);

    /// <summary>
    /// Returns the current book, its revision and a hash of each template, which later
    /// template-based calls use to pick a template.
    /// </summary>
    object FormState(FormStateArgs a)
    {
        using var db = FormDatabase(a.JobId);
        var book = db.Read();
        return new
        {
            jobId = a.JobId,
            databaseRevision = book.Revision,
            book,
            templateHashes = book.Templates.Select(DataCapture.Hash).ToArray(),
            readOnly = true,
            ocrConfidence = "unavailable"
        };
    }

    /// <summary>
    /// Shared optimistic update: read the book, require the caller's revision, apply the pure
    /// change function and commit against that same revision, so a concurrent writer makes the
    /// commit fail rather than overwrite.
    /// </summary>
    object FormChange(string jobId, long revision, Func<FormCaptureBook, FormCaptureBook> change, CancellationToken token)
    {
        using var db = FormDatabase(jobId);
        // FormCapture.Expected runs before change, so a stale revision is rejected before any
        // transformation runs.
        var book = db.Read(); FormCapture.Expected(book, revision);
        var next = change(book); db.Commit(next, revision, token);
        return new { jobId, databaseRevision = next.Revision, book = next };
    }

    /// <summary>
    /// OCRs the current job PDF and stores the result as an unreviewed proposal. It checks the job
    /// revision, then the database revision and template hash, recognises the page, checks the job
    /// revision again and commits against the database revision read at the start.
    /// </summary>
    object FormOcr(FormOcrArgs a, CancellationToken token)
    {
        var job = store.Get(a.JobId); Expected(job, a.ExpectedRevision);
        var document = Source(job);
        using var db = FormDatabase(a.JobId);
        // Both preconditions and the template lookup run before OCR, so an outdated request fails
        // without the costly recognition step.
        var before = db.Read(); FormCapture.Expected(before, a.DatabaseRevision); FormCapture.Template(before, a.TemplateHash);
        // GetAwaiter().GetResult() blocks until recognition completes and rethrows its exception
        // directly. The temporary file name uses the first 12 characters of the source hash.
        var project = OcrSearchWorker.Recognize(document.SourceBytes(), "Form-source-" + document.Sha256[..12] + ".pdf", "pdf", a.Language, token).GetAwaiter().GetResult();
        // Checked again because the source may have changed while OCR ran; the proposal must
        // describe the revision the caller expected.
        Expected(store.Get(a.JobId), a.ExpectedRevision); // document revision precondition
        // The proposal is built from the book read before OCR, and the commit uses that revision,
        // so another database write during OCR makes the commit fail instead of being lost.
        var next = FormCapture.Propose(before, a.TemplateHash, project, before.Revision);
        db.Commit(next, before.Revision, token);
        return new { jobId = a.JobId, databaseRevision = next.Revision, book = next, confidence = "unavailable" };
    }
}
