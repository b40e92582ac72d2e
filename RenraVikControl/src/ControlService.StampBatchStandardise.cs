/*
 * Exposes job-store tool handlers. Size-split and stamp-batch handlers load a retained review JSON
 * artifact, check it against its job and the current source hashes, and serve only the artifacts
 * linked to that review as bounded base64 chunks. Stamp-batch preparation reads each referenced
 * source job at its expected revision, builds a stamping plan, and adds part PDFs, a CSV manifest
 * and a review JSON inside one store mutation. Standardisation runs inspect, then prepare, then
 * apply. Inspect returns a fingerprint that prepare recomputes before it retains a candidate PDF
 * and a fingerprinted manifest. Apply verifies that manifest and the candidate bytes again before
 * it makes the candidate the job's source.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenraVik.Control;

public sealed partial class ControlService : IControlService, IDisposable
{
            /// <summary>
            /// Matches the artifact by both id and the size-split-review role within this job, so
            /// an id from another role or another job is refused. A null deserialisation, a version
            /// other than 1, a different job id or an empty parts list each fail with status 400.
            /// </summary>
            SizeSplitReview ReadSizeSplitReview(SuiteJob job, string artifactId)
            {
                var artifact = job.Artifacts.SingleOrDefault(candidate => candidate.Id == artifactId && candidate.Role == "size-split-review")
                    ?? throw new ControlException("SPLIT_REVIEW", "Choose a retained split review from this job.", 400);
                var review = JsonSerializer.Deserialize<SizeSplitReview>(store.Bytes(job, artifact.Id), ControlJson.Options)
                    ?? throw new ControlException("SPLIT_REVIEW", "Missing split review.", 400);
                if (review.Version != 1 || review.JobId != job.Id || review.Parts.Length == 0)
                {
                    throw new ControlException("SPLIT_REVIEW", "Unsupported or damaged split review.", 400);
                }
                return review;
            }

            /// <summary>
            /// Read-only staleness check. After the expected-revision check, the review's source
            /// artifact id and SHA-256 must both equal the job's current source, otherwise 409 asks
            /// for a fresh split.
            /// </summary>
            object InspectSizeSplit(SizeSplitInspectArgs a, CancellationToken token)
            {
                var job = store.Get(a.JobId);
                Expected(job, a.ExpectedRevision);
                var review = ReadSizeSplitReview(job, a.ReviewArtifactId);
                token.ThrowIfCancellationRequested();
                if (review.SourceId != job.SourceArtifactId || review.SourceSha256 != Source(job).Sha256)
                {
                    throw new ControlException("SPLIT_STALE", "The current source has changed. Prepare a fresh size split before sharing.", 409);
                }
                // The stored review is returned as deserialised, together with the fixed scope
                // text describing what the split covers.
                return new { jobId = job.Id, revision = job.Revision, reviewArtifactId = a.ReviewArtifactId, review, readOnly = true, scope = "Consecutive PDF bytes only, no email overhead or minimum-part-count guarantee. Review extraction fidelity." };
            }

            /// <summary>
            /// Serves one chunk of the review itself, its CSV or one of its listed parts. Any other
            /// artifact id is refused, even one that exists in the same job.
            /// </summary>
            object ReadSizeSplitPart(SizeSplitReadArgs a, CancellationToken token)
            {
                // maxBytes must lie between 1 and 262144 inclusive, and the offset must be
                // nonnegative, before the job is read at all.
                if (a.Offset < 0 || a.MaxBytes is < 1 or > 262144) throw new ControlException("SPLIT_RANGE", "Use nonnegative offset and maxBytes 1–262144.", 400);
                var job = store.Get(a.JobId);
                var review = ReadSizeSplitReview(job, a.ReviewArtifactId);
                if (a.ArtifactId != a.ReviewArtifactId && a.ArtifactId != review.CsvArtifactId && !review.Parts.Any(part => part.ArtifactId == a.ArtifactId))
                {
                    throw new ControlException("SPLIT_ARTIFACT", "The artifact does not belong to this retained split review.", 400);
                }
                var artifact = job.Artifacts.Single(candidate => candidate.Id == a.ArtifactId);
                var bytes = store.Bytes(job, artifact.Id);
                token.ThrowIfCancellationRequested();
                // An offset equal to the length is accepted and returns zero bytes with eof true.
                // Only an offset past the end is rejected.
                if (a.Offset > bytes.Length) throw new ControlException("SPLIT_RANGE", "Offset exceeds retained output length.", 400);
                // Example: for 600000 bytes at offset 524288 with maxBytes 262144, count =
                // min(262144, 75712) = 75712, and eof is true because 524288 + 75712 = 600000.
                var count = Math.Min(a.MaxBytes, bytes.Length - a.Offset);
                return new { jobId = job.Id, artifactId = artifact.Id, artifact.Name, artifact.MediaType, artifact.Sha256, totalBytes = bytes.Length, offset = a.Offset, bytesReturned = count, eof = a.Offset + count == bytes.Length, dataBase64 = Convert.ToBase64String(bytes, a.Offset, count), readOnly = true };
            }

    /// <summary>
    /// Tool descriptors for the stamp batch. Only prepare is declared as writing; inspect and read
    /// are declared read-only.
    /// </summary>
    static ControlTool[] StampBatchTools() => [
        ToolSchemas.Tool<StampBatchPrepareArgs>("pdf.stamp_batch.prepare", "Retain exact reviewed text-stamped PDFs across 1–20 ordered source jobs, with expected revisions, continuous selected-page Bates numbering, literal exhibit/case references and manifests. Whole counters only; sources/main artwork unchanged. No arbitrary paths or external uploads.", readOnly: false),
        ToolSchemas.Tool<StampBatchInspectArgs>("pdf.stamp_batch.inspect", "Inspect the retained batch against current source identities/hashes and coordinator revision. Preview/download actual retained bytes; stamping does not preserve legal signatures or certify evidence.", readOnly: true),
        ToolSchemas.Tool<StampBatchReadArgs>("pdf.stamp_batch.read", "Download bounded chunks of a PDF, CSV manifest or review belonging to this same stamp batch. Verify byte count and SHA256; no unrelated artifact or file access.", readOnly: true)];

    /// <summary>
    /// Builds one stamp batch from 1–20 source jobs and stores every output on the coordinator job
    /// in a single mutation. It then returns the review as re-read from storage.
    /// </summary>
    object PrepareStampBatch(StampBatchPrepareArgs a, CancellationToken token)
    {
        // A null list and a length outside 1–20 are both rejected before any mutation starts.
        if (a.Sources is null or { Length: < 1 or > 20 }) throw new ControlException("STAMP_INPUT", "Choose 1–20 source job references.", 400);
        // The fingerprint covers the tool name and the complete argument object, and is passed
        // with the idempotency key. All artifacts are added through edit inside the lambda.
        var job = store.Mutate(a.JobId, a.ExpectedRevision, a.IdempotencyKey, JobStore.Fingerprint("pdf.stamp_batch.prepare", a), "pdf.stamp_batch.prepare", edit =>
        {
            var inputs = new List<RenraVik.Pdf.StampBatch.Input>();
            var sources = new List<StampBatchSourceReview>();
            // Sources are visited in the order given, and inputs keeps that order for the plan.
            foreach (var item in a.Sources!)
            {
                token.ThrowIfCancellationRequested();
                // Every source job must itself be at the revision the caller expected, not only
                // the coordinator job.
                var source = store.Get(item.JobId); Expected(source, item.ExpectedRevision);
                var document = Source(source);
                inputs.Add(new(new(item.Name, item.Pages, item.Exhibit, item.CaseReference, document.Sha256), document));
                // Records each source's job id, revision, source artifact id and hash so
                // InspectStampBatch can later detect a changed source.
                sources.Add(new(source.Id, source.Revision, source.SourceArtifactId, document.Sha256));
            }
            // When Settings is null, a fixed default settings value is used.
            var plan = RenraVik.Pdf.StampBatch.Prepare(inputs, a.Settings ?? new("{case}{bates}", 1, 1, 6, 10, 10, 10), token);
            var parts = new List<StampBatchPartReview>();
            foreach (var part in plan.Parts)
            {
                token.ThrowIfCancellationRequested();
                // Part bytes come from the plan by part number. The review records the stored
                // artifact's byte count and SHA-256 alongside the stamps.
                var artifact = edit.Add(part.File, "stamp-batch-part", "application/pdf", plan.ReadPart(part.Number));
                parts.Add(new(artifact.Id, part.Number, part.File, part.PageCount, part.Stamps.Count, artifact.Bytes, artifact.Sha256, part.Stamps));
            }
            var csv = edit.Add("stamp-batch-manifest.csv", "stamp-batch-csv", "text/csv", Encoding.UTF8.GetBytes(RenraVik.Pdf.StampBatch.ManifestCsv(plan)));
            // The review records edit.Job's id and revision, which is the revision this mutation
            // produces.
            var review = new StampBatchReview(1, edit.Job.Id, edit.Job.Revision, plan.Fingerprint, plan.Specification, [.. sources], [.. parts], csv.Id);
            edit.Add("stamp-batch-review.json", "stamp-batch-review", "application/json", JsonSerializer.SerializeToUtf8Bytes(review, ControlJson.Options));
            edit.Explain("Reviewed text-stamped PDFs retained for explicit download. Original/current artwork unchanged. Review document-level navigation, annotations, tags and signatures; this is not redaction or evidence certification.");
        }, token);
        // The review is the only stamp-batch-review artifact created in the resulting revision. It
        // is read back through ReadStampBatchReview, so the response is validated the same way
        // later reads are.
        var artifact = job.Artifacts.Single(x => x.CreatedInRevision == job.Revision && x.Role == "stamp-batch-review");
        return new { jobId = job.Id, revision = job.Revision, reviewArtifactId = artifact.Id, review = ReadStampBatchReview(job, artifact.Id), readOnly = false };
    }

    /// <summary>
    /// Same lookup and validation as the split review, and it also requires at least one recorded
    /// source.
    /// </summary>
    StampBatchReview ReadStampBatchReview(SuiteJob job, string id)
    {
        var artifact = job.Artifacts.SingleOrDefault(x => x.Id == id && x.Role == "stamp-batch-review")
            ?? throw new ControlException("STAMP_REVIEW", "Choose a stamp review from this coordinator job.", 400);
        var review = JsonSerializer.Deserialize<StampBatchReview>(store.Bytes(job, artifact.Id), ControlJson.Options)
            ?? throw new ControlException("STAMP_REVIEW", "Missing stamp review.", 400);
        if (review.Version != 1 || review.JobId != job.Id || review.Parts.Length == 0 || review.Sources.Length == 0) throw new ControlException("STAMP_REVIEW", "Unsupported stamp review.", 400);
        return review;
    }
    /// <summary>
    /// Compares each recorded source job's current source artifact id and hash with the review. The
    /// source jobs' revision numbers are not compared, so only a changed source document yields
    /// 409.
    /// </summary>
    object InspectStampBatch(StampBatchInspectArgs a, CancellationToken token)
    {
        var job = store.Get(a.JobId); Expected(job, a.ExpectedRevision);
        var review = ReadStampBatchReview(job, a.ReviewArtifactId);
        foreach (var source in review.Sources)
        {
            token.ThrowIfCancellationRequested();
            var current = store.Get(source.JobId);
            if (current.SourceArtifactId != source.SourceId || Source(current).Sha256 != source.Sha256)
                throw new ControlException("STAMP_STALE", "A source changed. Prepare and review a fresh stamp batch.", 409);
        }
        return new { jobId = job.Id, revision = job.Revision, reviewArtifactId = a.ReviewArtifactId, review, readOnly = true };
    }
    /// <summary>
    /// Same chunk rules as ReadSizeSplitPart, limited to the review, its CSV and its part
    /// artifacts.
    /// </summary>
    object ReadStampBatch(StampBatchReadArgs a, CancellationToken token)
    {
        if (a.Offset < 0 || a.MaxBytes is < 1 or > 262144) throw new ControlException("STAMP_RANGE", "Use a nonnegative offset and maxBytes 1–262144.", 400);
        var job = store.Get(a.JobId);
        var review = ReadStampBatchReview(job, a.ReviewArtifactId);
        if (a.ArtifactId != a.ReviewArtifactId && a.ArtifactId != review.CsvArtifactId && review.Parts.All(part => part.ArtifactId != a.ArtifactId))
            throw new ControlException("STAMP_ARTIFACT", "The artifact does not belong to this stamp batch.", 400);
        var artifact = job.Artifacts.Single(x => x.Id == a.ArtifactId);
        var bytes = store.Bytes(job, artifact.Id);
        token.ThrowIfCancellationRequested();
        if (a.Offset > bytes.Length) throw new ControlException("STAMP_RANGE", "Offset exceeds retained bytes.", 400);
        var count = Math.Min(a.MaxBytes, bytes.Length - a.Offset);
        return new { jobId = job.Id, artifactId = artifact.Id, artifact.Name, artifact.MediaType, artifact.Sha256, totalBytes = bytes.Length, offset = a.Offset, bytesReturned = count, eof = a.Offset + count == bytes.Length, dataBase64 = Convert.ToBase64String(bytes, a.Offset, count), readOnly = true };
    }

    /// <summary>
    /// Round-trips the generated schema through a mutable JsonObject so AnnotateStandardiseSchema can edit
    /// it, then turns it back into a JsonElement for the descriptor.
    /// </summary>
    static ControlTool StandardiseSchema<T>(string name, string description, bool readOnly = false)
    {
        var map = JsonNode.Parse(ToolSchemas.Schema(typeof(T)).GetRawText())!.AsObject();
        AnnotateStandardiseSchema<T>(map);
        return new(name, description, JsonSerializer.SerializeToElement(map), readOnly);
    }

    /// <summary>
    /// Serialises through a StandardiseJsonStream built with the given limit. The default limit is
    /// 4 MiB, the same as the response limit advertised by inspect.
    /// </summary>
    static byte[] StandardiseJson(object value, int limit = StandardiseResponseLimit)
    {
        using var stream = new StandardiseJsonStream(limit);
        JsonSerializer.Serialize(stream, value, ControlJson.Options);
        return stream.ToArray();
    }

    /// <summary>
    /// The parsed document is disposed on return, so the root element is cloned to stay usable
    /// afterwards.
    /// </summary>
    static JsonElement StandardiseResponse(object value)
    {
        using var document = JsonDocument.Parse(StandardiseJson(value));
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Only LayoutException and ArgumentException become 422 errors. Other exceptions, including
    /// cancellation, pass through unchanged.
    /// </summary>
    static T StandardiseWork<T>(Func<T> work)
    {
        try { return work(); }
        // Pdf retains its non-control exception type; Control owns the MCP taxonomy.
        catch (Exception exception) when (exception is RenraVik.Core.LayoutException or ArgumentException)
        { throw new ControlException("STANDARDISE_INPUT", exception.Message, 422); }
    }

    /// <summary>
    /// Binds the workspace, job id, revision, source artifact id, options, source hash and review
    /// fingerprint together. Any difference in these produces a different value, so prepare refuses
    /// a fingerprint taken at another revision or with other options.
    /// </summary>
    string StandardiseInspectionFingerprint(SuiteJob job, RenraVik.Pdf.StandardisationOptions options, RenraVik.Pdf.StandardisationReview review) =>
        JobStore.Fingerprint("standardise-inspect/1", new { workspaceId = store.VerifiedWorkspaceId(), job.Id, job.Revision, job.SourceArtifactId, options, review.SourceSha256, review.Fingerprint });

    /// <summary>
    /// Copies the identity fields that StandardiseRetainedBytes later compares against the live
    /// artifact.
    /// </summary>
    static StandardisePart StandardiseArtifact(SuiteArtifact artifact) =>
        new(artifact.Id, artifact.Role, artifact.MediaType, artifact.Sha256, artifact.Bytes);

    /// <summary>
    /// Read-only inspection of the current source with the requested options. It returns the
    /// fingerprint that prepare requires.
    /// </summary>
    object InspectStandardise(StandardiseInspectArgs args, CancellationToken token)
    {
        // Serialises the arguments through the 1 MiB-limited stream before any job is read. The
        // bytes themselves are discarded.
        StandardiseJson(args, StandardiseRequestLimit);
        var job = OfficeJob(args.JobId, args.ExpectedRevision);
        var source = OfficeSource(job);
        var review = StandardiseWork(() => RenraVik.Pdf.PageStandardisation.Inspect(source, args.Options, token));
        token.ThrowIfCancellationRequested();
        // When the review is held (CanApply false), both canPrepare and noOp are false. When it
        // can apply, exactly one of them is true, depending on whether any page changes.
        return StandardiseResponse(new
        {
            jobId = job.Id, revision = job.Revision, job.SourceArtifactId, source = Summarize(source), readOnly = true,
            reviewFingerprint = StandardiseInspectionFingerprint(job, args.Options, review),
            canPrepare = review.CanApply && review.ChangedPages > 0,
            noOp = review.CanApply && review.ChangedPages == 0,
            review,
            notice = StandardiseNotice,
            limits = new { requestBytes = StandardiseRequestLimit, responseBytes = StandardiseResponseLimit, sourceBytes = OfficeSourceLimit, candidateBytes = StandardiseCandidateLimit, readChunkBytes = 262144, pages = 2000 }
        });
    }

    /// <summary>
    /// Retains a candidate PDF and a fingerprinted manifest without changing the job's source,
    /// layout or design.
    /// </summary>
    object PrepareStandardise(StandardisePrepareArgs args, CancellationToken token)
    {
        StandardiseJson(args, StandardiseRequestLimit);
        var saved = store.Mutate(args.JobId, args.ExpectedRevision, args.IdempotencyKey, JobStore.Fingerprint("standardise.prepare", args), "standardise.prepare", edit =>
        {
            // The inputs are read from the stored expected revision rather than edit.Job, because
            // edit.Job already carries the new revision number and the fingerprint must match
            // inspect's.
            var original = store.Revision(args.JobId, args.ExpectedRevision);
            var source = OfficeSource(original);
            var review = StandardiseWork(() => RenraVik.Pdf.PageStandardisation.Inspect(source, args.Options, token));
            var inspectionFingerprint = StandardiseInspectionFingerprint(original, args.Options, review);
            // Compare hashes rather than trusting a prior read; a change final-
            // izes nothing and reports the preserved concurrency conflict.
            if (args.ReviewFingerprint != inspectionFingerprint)
                throw new ControlException("STANDARDISE_REVIEW", "Inspect this exact source, revision and options again; use the top-level inspection fingerprint.", 409);
            // A held review stops before any artifact is added, and the review is attached to the
            // error.
            if (!review.CanApply)
                throw new ControlException("STANDARDISE_HELD", "Standardisation is held. Read the page/global findings; no candidate or revision was saved.", 409, review);
            if (review.ChangedPages == 0)
                throw new ControlException("STANDARDISE_NO_CHANGE", "The selected pages already match these choices. Source bytes, artifacts and revision remain unchanged.", 409);
            var prepared = StandardiseWork(() => RenraVik.Pdf.PageStandardisation.Prepare(source, args.Options, token));
            // Preparation reruns the transformation. Its review fingerprint must equal the one
            // just inspected, so the stored candidate is exactly what the caller approved.
            if (prepared.Review.Fingerprint != review.Fingerprint)
                throw new ControlException("STANDARDISE_REVIEW", "The preparation no longer matches the inspected page transformation; nothing was committed.", 409);
            // Checked against the document's byte length before the bytes are added to the job.
            if (prepared.Document.ByteLength > StandardiseCandidateLimit)
                throw new ControlException("STANDARDISE_LIMIT", "The candidate exceeds 80 MiB. Reduce the document before preparing; nothing was committed.", 413);
            token.ThrowIfCancellationRequested();
            var candidate = edit.Add("standardise-candidate.pdf", "standardise-candidate", "application/pdf", prepared.Document.SourceBytes());
            // Records the base revision (original.Revision) and the prepare revision
            // (edit.Job.Revision). ReadStandardiseManifestCore later requires these to differ by
            // exactly one, for example base 7 and prepare 8.
            var payload = new StandardisePayload(store.VerifiedWorkspaceId(), original.Id, original.Revision, edit.Job.Revision,
                StandardiseArtifact(original.Artifacts.Single(a => a.Id == original.SourceArtifactId)), StandardiseArtifact(candidate), args.Options, prepared.Review, inspectionFingerprint,
                ControlJson.Element(Summarize(source)), ControlJson.Element(Summarize(prepared.Document)), StandardiseNotice);
            // The manifest fingerprint is computed over the whole payload and is recomputed on
            // every read.
            var manifest = new StandardiseManifest(1, payload, JobStore.Fingerprint("standardise-prepared/1", payload));
            var reviewArtifact = edit.Add("standardise-review.json", "standardise-review", "application/json", StandardiseJson(manifest));
            StandardisePreparedResponse(edit.Job, reviewArtifact, manifest, edit.Job.Revision);
            edit.Explain("Exact standardisation candidate retained for explicit before/after review. Current source, layout and design unchanged. No production/customer approval.");
        }, token);
        // After commit, the manifest is re-read through full validation. currentRevision comes
        // from a fresh store read, so the response can report whether a later revision already
        // exists.
        var artifact = saved.Artifacts.Single(x => x.CreatedInRevision == saved.Revision && x.Role == "standardise-review");
        return StandardisePreparedResponse(saved, artifact, ReadStandardiseManifest(saved, artifact.Id), store.Get(saved.Id).Revision);
    }

    /// <summary>
    /// current is true only when no revision has been saved after the prepare revision.
    /// </summary>
    static JsonElement StandardisePreparedResponse(SuiteJob job, SuiteArtifact artifact, StandardiseManifest manifest, int currentRevision) =>
        StandardiseResponse(new { jobId = job.Id, baseRevision = manifest.Payload.BaseRevision, prepareRevision = job.Revision, currentRevision, current = currentRevision == job.Revision, reviewArtifactId = artifact.Id, manifest.ReviewFingerprint, sourceArtifactId = job.SourceArtifactId, before = new { artifact = manifest.Payload.Before, document = manifest.Payload.BeforeSummary }, candidate = new { artifact = manifest.Payload.Candidate, document = manifest.Payload.CandidateSummary }, review = manifest.Payload.Review, notice = StandardiseNotice });

    /// <summary>
    /// Parse errors and structural gaps such as a null member become the same 409 error, so a
    /// malformed record never reaches apply.
    /// </summary>
    StandardiseManifest ReadStandardiseManifest(SuiteJob revision, string id)
    {
        try { return ReadStandardiseManifestCore(revision, id); }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or NullReferenceException)
        { throw new ControlException("STANDARDISE_PREPARED_RECORD", "The retained standardisation review or artifact associations are malformed. Preserve its original record; no replacement was accepted.", 409); }
    }

    StandardiseManifest ReadStandardiseManifestCore(SuiteJob revision, string id)
    {
        var artifact = revision.Artifacts.SingleOrDefault(a => a.Id == id);
        // The artifact must have the standardise-review role, be JSON, and hold between 1 byte and
        // 4 MiB.
        if (artifact is null || artifact.Role != "standardise-review" || artifact.MediaType != "application/json" || artifact.Bytes is < 1 or > 4*1024*1024)
            throw new ControlException("STANDARDISE_PREPARED_RECORD", "Select an intact same-job standardise-review artifact created by Prepare.", 409);
        var manifest = JsonSerializer.Deserialize<StandardiseManifest>(store.Bytes(revision, id), ControlJson.Options) ?? throw new JsonException();
        var payload = manifest.Payload;
        // Rejects the manifest unless the version is 1, all payload parts are present, the job and
        // workspace match, the prepare revision equals the artifact's creating revision and sits
        // one above the base, the scope text is unchanged, and the fingerprint recomputes exactly.
        if (manifest.Version != 1 || payload is null || payload.Before is null || payload.Candidate is null || payload.Options is null || payload.Review is null || payload.JobId != revision.Id
            || payload.WorkspaceId != store.VerifiedWorkspaceId()
            || payload.PrepareRevision != artifact.CreatedInRevision || payload.BaseRevision != payload.PrepareRevision - 1 || payload.Scope != StandardiseNotice
            || manifest.ReviewFingerprint != JobStore.Fingerprint("standardise-prepared/1", payload))
            throw new ControlException("STANDARDISE_PREPARED_RECORD", "The saved standardisation identity, version or fingerprint does not match. Preserve the original record.", 409);
        // before is the revision prepare produced and baseRevision the one it started from. Both
        // are read back from the store to compare sources, design and layout.
        var before = store.Revision(revision.Id, payload.PrepareRevision);
        var baseRevision = store.Revision(revision.Id, payload.BaseRevision);
        // Set to true if any check fails. Checked: the prepare revision's last operation is not
        // standardise.prepare, or the source id differs in either revision, or design or layout
        // changed between them. Also checked: the source hash disagrees with the review, the
        // review cannot apply, changes no pages, or lists 0 or more than 2000 pages, or the
        // inspection fingerprint does not recompute against the base revision.
        var expectedSource = before.History.LastOrDefault()?.Operation != "standardise.prepare" || before.SourceArtifactId != payload.Before.Id || baseRevision.SourceArtifactId != payload.Before.Id
            || before.DesignArtifactId != baseRevision.DesignArtifactId || JobStore.Fingerprint("layout", before.Layout) != JobStore.Fingerprint("layout", baseRevision.Layout)
            || payload.Before.Sha256 != payload.Review.SourceSha256 || !payload.Review.CanApply || payload.Review.ChangedPages < 1 || payload.Review.Pages is null || payload.Review.Pages.Count is < 1 or > 2000
            || payload.InspectionFingerprint != StandardiseInspectionFingerprint(baseRevision, payload.Options, payload.Review);
        if (expectedSource) throw new ControlException("STANDARDISE_PREPARED_RECORD", "This review does not match the exact unchanged input revision and page transformation captured by Prepare.", 409);
        // The source PDF is verified against the source size limit without a role restriction. The
        // candidate must carry the candidate role and must have been created in the prepare
        // revision itself.
        StandardiseRetainedBytes(before, payload.Before, null, OfficeSourceLimit, false);
        StandardiseRetainedBytes(before, payload.Candidate, "standardise-candidate", StandardiseCandidateLimit, createdHere: true);
        return manifest;
    }

    /// <summary>
    /// Returns the stored bytes only when the live artifact matches the recorded role, PDF media
    /// type, hash and byte count, and lies within 1 byte and the limit. A null role skips only the
    /// fixed-role comparison.
    /// </summary>
    byte[] StandardiseRetainedBytes(SuiteJob job, StandardisePart part, string? role, int limit, bool createdHere)
    {
        var artifact = job.Artifacts.SingleOrDefault(x => x.Id == part.Id);
        if (artifact is null || (role is not null && artifact.Role != role) || artifact.Role != part.Role || artifact.MediaType != "application/pdf" || artifact.MediaType != part.MediaType
            || artifact.Sha256 != part.Sha256 || artifact.Bytes != part.Bytes || artifact.Bytes is < 1 || artifact.Bytes > limit || (createdHere && artifact.CreatedInRevision != job.Revision))
            throw new ControlException("STANDARDISE_PREPARED_RECORD", "A retained PDF has the wrong role, revision, identity or size. No substitute is accepted.", 409);
        return store.Bytes(job, part.Id);
    }

    /// <summary>
    /// Adopts the retained candidate as the job's source in a new revision. A journal artifact
    /// records the switch.
    /// </summary>
    object ApplyStandardise(StandardiseApplyArgs args, CancellationToken token)
    {
        StandardiseJson(args, StandardiseRequestLimit);
        var saved = store.Mutate(args.JobId, args.ExpectedRevision, args.IdempotencyKey, JobStore.Fingerprint("standardise.apply", args), "standardise.apply", edit =>
        {
            var current = store.Revision(args.JobId, args.ExpectedRevision);
            var manifest = ReadStandardiseManifest(current, args.ReviewArtifactId);
            var payload = manifest.Payload;
            // The expected revision must be the prepare revision itself. Any revision saved after
            // prepare makes the review unusable, and the caller must acknowledge it with the
            // manifest's own fingerprint.
            if (!args.ReviewAcknowledged || args.ReviewFingerprint != manifest.ReviewFingerprint || payload.PrepareRevision != current.Revision || payload.Before.Id != current.SourceArtifactId)
                throw new ControlException("STANDARDISE_REVIEW", "Review the actual retained before/candidate PDFs, then acknowledge the exact current Prepare revision and its top-level fingerprint.", 409);
            var candidateBytes = StandardiseRetainedBytes(current, payload.Candidate, "standardise-candidate", StandardiseCandidateLimit, true);
            // The candidate bytes are parsed again, and their summary fingerprint must equal the
            // saved candidate summary before adoption.
            var candidate = StandardiseWork(() => RenraVik.Pdf.PdfJob.FromBytes(candidateBytes, "standardise-candidate.pdf"));
            if (JobStore.Fingerprint("summary", Summarize(candidate)) != JobStore.Fingerprint("summary", payload.CandidateSummary))
                throw new ControlException("STANDARDISE_PREPARED_RECORD", "Actual candidate dimensions/summary differ from the saved review; no change was accepted.", 409);
            token.ThrowIfCancellationRequested();
            // The journal records both revisions, the review identity, both artifacts, the options
            // and the page numbers flagged as changed.
            edit.Add("standardise-apply-journal.json", "standardise-apply-journal", "application/json", StandardiseJson(new
            {
                version = 1,
                jobId = current.Id,
                fromRevision = current.Revision,
                toRevision = edit.Job.Revision,
                args.ReviewArtifactId,
                manifest.ReviewFingerprint,
                before = payload.Before,
                candidate = payload.Candidate,
                options = payload.Options,
                changedPages = payload.Review.Pages.Where(x => x.Changed).Select(x => x.Page).ToArray(),
                exactCandidateReused = true,
                notice = StandardiseNotice
            }));
            // The existing candidate artifact becomes the source, so no new PDF bytes are written.
            edit.Source(current.Artifacts.Single(a => a.Id == payload.Candidate.Id));
            edit.Explain("Exact reviewed page-standardisation candidate adopted without another PDF save. Prior source/review retained; stale layout/design cleared. Use jobs.restore to undo.");
        }, token);
        // The journal is located as the only standardise-apply-journal artifact created in the
        // saved revision.
        return StandardiseResponse(new { jobId = saved.Id, revision = saved.Revision, saved.SourceArtifactId, source = saved.Artifacts.Single(a => a.Id == saved.SourceArtifactId), exactCandidateReused = true, reviewArtifactId = args.ReviewArtifactId, journal = saved.Artifacts.Single(a => a.CreatedInRevision == saved.Revision && a.Role == "standardise-apply-journal"), notice = StandardiseNotice });
    }
}
