/*
 * Runs three groups of control operations for a job. Form operations export the committed form
 * table to a uniquely named CSV or XLSX file and read it back in bounded base64 chunks. Retention
 * operations resolve a managed queue, submission, worker and prepared record through one shared
 * check, then pass backup, review, apply, resume or status calls to that worker. ICC operations
 * check a colour-conversion request, inspect the job's source, and save a candidate with both
 * profiles and a fingerprinted review manifest. That manifest is read back and verified before any
 * response is returned.
 */
using System.Buffers.Binary;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Workflow;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BundleQueueCore = RenraVik.BundleQueue.BundleQueue;
using BundleQueueState = RenraVik.BundleQueue.BundleQueueState;
using Json = System.Text.Json.JsonSerializer;

namespace RenraVik.Control;

public sealed partial class ControlService : IControlService, IDisposable
{
    /// <summary>
    /// Returns the export's name, row count and SHA-256. The name is the only handle FormRead
    /// accepts later.
    /// </summary>
    private object FormExport(FormExportArgs a, CancellationToken token)
    {
        // The comparison is case-sensitive, so "CSV" is rejected with 400 before the database is
        // opened.
        if (a.Format is not ("csv" or "xlsx")) throw new ControlException("FORM_FORMAT", "Choose csv or xlsx.", 400);
        using var database = FormDatabase(a.JobId); var book = database.Read();
        // The revision comparison runs on the freshly read book before any export file exists, so
        // anything it throws leaves nothing on disk.
        FormCapture.Expected(book, a.DatabaseRevision);
        // GUID format "N" gives 32 lowercase hex digits with no hyphens, which is exactly the
        // shape FormRead's pattern requires. A new GUID per call means an earlier export is never
        // overwritten.
        var table = database.CommittedTable(); var name = "Committed-" + Guid.NewGuid().ToString("N") + "." + a.Format; var path = Path.Combine(FormFolder(a.JobId), name);
        if (a.Format == "csv") DesktopInterchange.Tabular.WriteCsv(path, table, false, token); else DesktopInterchange.Tabular.WriteXlsx(path, table, token);
        // The hash comes from rereading the written file, so it describes the bytes on disk rather
        // than the in-memory table.
        return new { jobId = a.JobId, databaseRevision = book.Revision, name, rows = table.Rows.Count, sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))) };
    }
    /// <summary>
    /// Pages through one generated export as base64 without changing it. Callers advance Offset by
    /// bytesReturned until eof is true.
    /// </summary>
    private object FormRead(FormReadArgs a, CancellationToken token)
    {
        // The name must equal its own Path.GetFileName, which rejects any directory part, and it
        // must match the generated pattern. MaxBytes must be between 1 and 262,144 (256 KiB).
        if (a.Name is null || a.Name != Path.GetFileName(a.Name) || !Regex.IsMatch(a.Name, @"^Committed-[a-f0-9]{32}\.(csv|xlsx)$") || a.Offset < 0 || a.MaxBytes is < 1 or > 262_144) throw new ControlException("FORM_RANGE", "Choose a generated export and bounded offset.", 400);
        // The whole file is read before slicing. An offset equal to the length is allowed and
        // returns zero bytes with eof true.
        byte[] b = File.ReadAllBytes(Path.Combine(FormFolder(a.JobId), a.Name)); if (a.Offset > b.Length) throw new ControlException("FORM_RANGE", "Offset exceeds export size.", 400);
        // Example: a 600,000-byte file with offset 524,288 and MaxBytes 262,144 gives n =
        // min(262,144, 75,712) = 75,712, and eof is true.
        token.ThrowIfCancellationRequested(); int n = Math.Min(a.MaxBytes, b.Length - a.Offset); return new { name = a.Name, totalBytes = b.Length, offset = a.Offset, bytesReturned = n, eof = a.Offset + n == b.Length, dataBase64 = Convert.ToBase64String(b, a.Offset, n), readOnly = true };
    }
    /// <summary>
    /// All five form routes have the same shape. The caller's DatabaseRevision goes to FormChange,
    /// and the lambda passes the book's own Revision into the FormCapture call.
    /// </summary>
    private object FormTemplateRoute(FormTemplateArgs a, CancellationToken t) => FormChange(a.JobId, a.DatabaseRevision, b => FormCapture.SaveTemplate(b, a.Template, b.Revision), t);
    private object FormManualRoute(FormManualArgs a, CancellationToken t) => FormChange(a.JobId, a.DatabaseRevision, b => FormCapture.Manual(b, a.TemplateHash, a.Reference, b.Revision), t);
    private object FormReviewRoute(FormReviewArgs a, CancellationToken t) => FormChange(a.JobId, a.DatabaseRevision, b => FormCapture.Review(b, a.DraftId, a.Values, a.Reviewed, b.Revision), t);
    private object FormCommitRoute(FormCommitArgs a, CancellationToken t) => FormChange(a.JobId, a.DatabaseRevision, b => FormCapture.Commit(b, a.DraftId, b.Revision), t);
    private object FormActiveRoute(FormActiveArgs a, CancellationToken t) => FormChange(a.JobId, a.DatabaseRevision, b => FormCapture.SetActive(b, a.RecordId, a.Active, b.Revision), t);

    /// <summary>
    /// The final flag marks read-only tools. Only review and status are true; backup, apply and
    /// resume write state.
    /// </summary>
    private static ControlTool[] GroupedRetentionTools() =>
    [
        AutomationSchema<AutomationBackupArgs>("automation.backup",
            "Capture and verify the complete prepared grouped delivery as an immutable downloadable backup ZIP artifact in its original shared job. Uses expectedRevision and idempotency. Retains all submission/editable history; no deletion. The local artifact is not an off-device disaster backup.", false),
        AutomationSchema<AutomationRetentionReviewArgs>("automation.retention.review",
            "Read-only exact grouped retirement or restore review using a verified backup artifact. Review binds queue, originals, payload and backup identities. Managed queue must be stopped. Retire removes prepared delivery payloads only; original manifest, reserved destination, submission, shared-job history and backups remain.", true),
        AutomationSchema<AutomationRetentionApplyArgs>("automation.retention.apply",
            "Apply an exactly reviewed grouped retirement or exact restore. Requires explicit acknowledgement, operator/reference, review fingerprint and idempotency key. Permanent removal starts only after a durable reserved identity and verified complete backup. Interrupted work remains reserved for explicit resume. No automatic cleanup or printer submission.", false),
        AutomationSchema<AutomationRetentionResumeArgs>("automation.retention.resume",
            "Explicitly resume the saved retirement/restore request with its original review, key and operator/reference after acknowledging its consequences. Revalidates originals, queue, backup and surviving payloads. Does not create a new request or bypass a hold.", false),
        AutomationSchema<AutomationSubmissionArgs>("automation.retention.status",
            "Read the checksummed retention state for one managed submission. Retired and pending identities cannot be regenerated by retry or collected as complete output; exact restore is required.", true)
    ];
    /// <summary>
    /// Shared precondition check for every retention tool. It resolves the queue and submission,
    /// and obtains the worker, opening one only when allowOpen is set. When stopped is true it
    /// requires the worker to be idle. It takes the submission's first delivery record, checks
    /// readiness and reads every captured artifact. The bytes read are discarded, so those calls
    /// only matter for what they throw before the worker is used.
    /// </summary>
    private (ManagedQueue Managed, CapturedSubmission Submission, BundleQueueCore Worker, BundleQueueRecord Record) RetentionSubmission(string queueId, string submissionId, bool stopped, bool allowOpen = false)
    {
        var managed = Managed(queueId); var captured = Submission(managed, submissionId);
        var worker = managed.Worker;
        if (worker is null)
        {
            // Only AutomationBackup passes allowOpen. Review, apply, resume and status fail here
            // unless a worker is already held.
            if (!allowOpen) throw new ControlException("QUEUE_NOT_OWNED",
                "Open this saved queue explicitly with automation.stop before read-only retention review/status. Review does not construct a queue, recreate missing history or acquire its Input lease.", 409);
            worker = Worker(managed);
        }
        // Review, apply and resume pass stopped = true. Backup and status pass false and may run
        // while the queue is active.
        if (stopped && worker.IsRunning) throw new ControlException("QUEUE_RUNNING", "Stop this managed queue and let active preparation drain before reviewed retention.", 409);
        // Only the first record is used; any further records for the submission are ignored.
        var record = Records(managed, submissionId).FirstOrDefault() ?? throw new ControlException("OUTPUT_NOT_READY", "This submission has no prepared delivery record.", 409);
        VerifyReady(managed, captured);
        foreach (var artifact in captured.CapturedArtifacts) _ = CapturedBytes(captured, artifact);
        return (managed, captured, worker, record);
    }
    /// <summary>
    /// Stores the worker's backup ZIP as a new artifact in the submission's original job. The job
    /// match is checked before any mutation starts. The expected revision, idempotency key and
    /// argument fingerprint all go to store.Mutate.
    /// </summary>
    private SuiteJob AutomationBackup(AutomationBackupArgs a, CancellationToken token)
    {
        var state = RetentionSubmission(a.QueueId, a.SubmissionId, false, allowOpen: true);
        if (state.Submission.Job.Id != a.JobId) throw new ControlException("SUBMISSION_JOB_MISMATCH", "Backup belongs to the submission's original shared job.", 409);
        return store.Mutate(a.JobId, a.ExpectedRevision, a.IdempotencyKey, JobStore.Fingerprint("automation.backup", a), "automation.backup", edit =>
        {
            // The backup is created inside the edit lambda, so it is built only when the mutation
            // actually runs its edit.
            var bytes = state.Worker.CreateDeliveryBackupAsync(state.Record.Id, token).GetAwaiter().GetResult();
            // The artifact name uses the first 12 characters of the record id. The role
            // "grouped-delivery-backup" is the one RetentionArtifact later requires.
            _ = edit.Add("delivery-backup-" + state.Record.Id[..12] + ".zip", "grouped-delivery-backup", "application/zip", bytes);
        }, token);
    }
    /// <summary>
    /// Turns a backup artifact id into a file path for the worker. The job must be the submission's
    /// own job at the expected revision. The artifact must carry the backup role, and its bytes are
    /// read from the store before the path is returned.
    /// </summary>
    private string RetentionArtifact(CapturedSubmission submission, string jobId, int revision, string artifactId)
    {
        if (submission.Job.Id != jobId) throw new ControlException("SUBMISSION_JOB_MISMATCH", "Use the submission's original job and its verified backup artifact.", 409);
        var job = store.Get(jobId); Expected(job, revision);
        // SingleOrDefault throws InvalidOperationException if two artifacts match, rather than
        // picking one.
        var artifact = job.Artifacts.SingleOrDefault(a => a.Id == artifactId && a.Role == "grouped-delivery-backup") ?? throw new ControlException("BACKUP_ARTIFACT", "Use a complete backup artifact returned by automation.backup for this shared job.", 409);
        _ = store.Bytes(job, artifact.Id); return store.ArtifactPath(job, artifact);
    }
    /// <summary>
    /// Any Kind other than Restore is treated as a retirement preview.
    /// </summary>
    private object AutomationRetentionReview(AutomationRetentionReviewArgs a, CancellationToken token)
    {
        var s = RetentionSubmission(a.QueueId, a.SubmissionId, true); var backup = RetentionArtifact(s.Submission, a.JobId, a.ExpectedRevision, a.BackupArtifactId);
        return a.Kind == AutomationRetentionKind.Restore ? s.Worker.PreviewRestoreAsync(s.Record.Id, backup, token).GetAwaiter().GetResult() : s.Worker.PreviewRetirementAsync(s.Record.Id, backup, token).GetAwaiter().GetResult();
    }
    /// <summary>
    /// Has the same prerequisites as review. The fingerprint, idempotency key, operator reference
    /// and acknowledgement are passed to the worker unchanged, so the worker decides whether they
    /// match.
    /// </summary>
    private object AutomationRetentionApply(AutomationRetentionApplyArgs a, CancellationToken token)
    {
        var s = RetentionSubmission(a.QueueId, a.SubmissionId, true); var backup = RetentionArtifact(s.Submission, a.JobId, a.ExpectedRevision, a.BackupArtifactId);
        return a.Kind == AutomationRetentionKind.Restore
            ? s.Worker.RestoreAsync(new GroupedRestoreRequest(s.Record.Id, backup, a.ReviewFingerprint, a.IdempotencyKey, a.OperatorReference, a.Acknowledged), token).GetAwaiter().GetResult()
            : s.Worker.RetireAsync(new GroupedRetirementRequest(s.Record.Id, backup, a.ReviewFingerprint, a.IdempotencyKey, a.OperatorReference, a.Acknowledged), token).GetAwaiter().GetResult();
    }
    /// <summary>
    /// Unlike review and apply, resume takes no job or backup artifact here. Only the record id and
    /// acknowledgement reach the worker.
    /// </summary>
    private object AutomationRetentionResume(AutomationRetentionResumeArgs a, CancellationToken token)
    {
        var s = RetentionSubmission(a.QueueId, a.SubmissionId, true);
        return a.Kind == AutomationRetentionKind.Restore ? s.Worker.ResumeRestoreAsync(s.Record.Id, a.Acknowledged, token).GetAwaiter().GetResult() : s.Worker.ResumeRetirementAsync(s.Record.Id, a.Acknowledged, token).GetAwaiter().GetResult();
    }
    /// <summary>
    /// Returns the worker's retention status and retained review together with the record's id and
    /// state. The queue may be running, but a worker must already be held because allowOpen is
    /// false.
    /// </summary>
    private object AutomationRetentionStatus(AutomationSubmissionArgs a, CancellationToken token)
    {
        var s = RetentionSubmission(a.QueueId, a.SubmissionId, false);
        return new { retention = s.Worker.RetentionStatusAsync(s.Record.Id, token).GetAwaiter().GetResult(), review = s.Worker.RetainedReviewAsync(s.Record.Id, token).GetAwaiter().GetResult(), s.Record.Id, s.Record.State };
    }

    /// <summary>
    /// The schema is parsed into a mutable JsonObject so ApplyIccSchemaLimits can edit it, then serialised
    /// back into an element.
    /// </summary>
    private static ControlTool IccSchema<T>(string name, string description, bool readOnly = false)
    {
        var schema = JsonNode.Parse(ToolSchemas.Schema(typeof(T)).GetRawText())!.AsObject();
        ApplyIccSchemaLimits<T>(schema);
        return new ControlTool(name, description, JsonSerializer.SerializeToElement(schema), readOnly);
    }
    /// <summary>
    /// Serialises through IccJsonStream, which is given the limit. The default 4,194,304 is 4 MiB.
    /// </summary>
    private static byte[] IccJson(object value, int limit = IccResponseLimit)
    {
        using var stream = new IccJsonStream(limit);
        Json.Serialize(stream, value, ControlJson.Options);
        return stream.ToArray();
    }
    /// <summary>
    /// Serialising and then reparsing sends every ICC response through the same bounded path. Clone
    /// is needed because the parsed document is disposed when the method returns.
    /// </summary>
    private static JsonElement IccResponse(object value)
    {
        using var document = JsonDocument.Parse(IccJson(value)); return document.RootElement.Clone();
    }
    /// <summary>
    /// Only LayoutException becomes a 422 ICC_CONVERSION. Every other exception passes through
    /// unchanged.
    /// </summary>
    private static T IccWork<T>(Func<T> work)
    {
        try { return work(); }
        catch (LayoutException exception) { throw new ControlException("ICC_CONVERSION", exception.Message, 422); }
    }
    /// <summary>
    /// Checks pages and intent first, then the source profile, then the destination profile. Pages
    /// are returned sorted ascending, so [5, 2] becomes [2, 5].
    /// </summary>
    private static IccVectorRequest IccInput(int[]? pages, IccProfileInput? source, IccProfileInput? destination, IccRenderingIntent intent)
    {
        // The encoded length is checked against IccEncodedProfileLimit before decoding, which
        // bounds the decode. The rgb flag is true for the source profile and false for the
        // destination.
        CapturedIccProfile Profile(IccProfileInput? p, bool rgb)
        {
            if (p is not { DataBase64: not null } || p.DataBase64.Length > IccEncodedProfileLimit)
                throw new ControlException("ICC_PROFILE", "Each captured profile needs 132 bytes–4 MiB of valid base64 ICC data.", 422);
            JobEdit.ValidateName(p.Name);
            // A malformed base64 string becomes a 422 instead of a FormatException.
            byte[] bytes; try { bytes = Convert.FromBase64String(p.DataBase64); } catch (FormatException) { throw new ControlException("ICC_PROFILE", "The captured ICC profile is not valid base64.", 422); }
            var profile = new CapturedIccProfile(p.Name, bytes);
            // Inspection runs with the request's intent, so a profile valid for one intent may be
            // rejected for another.
            try { _ = IccProfiles.Inspect(profile, rgb, intent); } catch (Exception exception) when (exception is LayoutException or ArgumentException) { throw new ControlException("ICC_PROFILE", exception.Message, 422); }
            return profile;
        }
        // Only count (1 to 100), positivity and distinctness are checked here. For example, [3, 1,
        // 3] and [0] are both rejected. Enum.IsDefined also rejects numeric intents outside the
        // declared members.
        if (pages is null or { Length: < 1 or > 100 } || pages.Any(n => n < 1) || pages.Distinct().Count() != pages.Length || !Enum.IsDefined(intent))
            throw new ControlException("ICC_INPUT", "Choose 1–100 distinct existing pages and a supported intent.", 422);
        return new IccVectorRequest([.. pages.Order()], Profile(source, true), Profile(destination, false), intent);
    }
    /// <summary>
    /// Binds the workspace, job, revision, source artifact, source hash and conversion review
    /// fingerprint. Changing any of them, including the revision, changes the value, which
    /// PrepareIcc relies on.
    /// </summary>
    private string IccInspectionFingerprint(SuiteJob job, IccVectorReview review) =>
        JobStore.Fingerprint("icc-inspect/1", new { workspaceId = store.VerifiedWorkspaceId(), job.Id, job.Revision, SourceArtifactId = job.SourceArtifactId, review.SourceSha256, review.ReviewFingerprint });
    /// <summary>
    /// Copies the artifact's id, role, media type, hash and size into the retained manifest.
    /// </summary>
    private static IccRetainedPart IccPart(SuiteArtifact artifact) => new(artifact.Id, artifact.Role, artifact.MediaType, artifact.Sha256, artifact.Bytes);

    /// <summary>
    /// Read-only inspection of the job's source at the expected revision. It returns the review,
    /// the fingerprint PrepareIcc must echo back, and whether any paints can be prepared.
    /// </summary>
    private object InspectIcc(IccInspectArgs args, CancellationToken token)
    {
        // The serialised bytes are discarded. This call only applies IccRequestLimit to the
        // incoming arguments.
        IccJson(args, IccRequestLimit);
        var request = IccInput(args.Pages, args.SourceRgb, args.DestinationCmyk, args.Intent);
        var job = OfficeJob(args.JobId, args.ExpectedRevision); var source = OfficeSource(job);
        var review = IccWork(() => IccVectorConversion.InspectAsync(source, request, token).GetAwaiter().GetResult());
        token.ThrowIfCancellationRequested();
        return IccResponse(new
        {
            jobId = job.Id, revision = job.Revision, job.SourceArtifactId, source = Summarize(source),
            readOnly = true, reviewFingerprint = IccInspectionFingerprint(job, review), canPrepare = review.Paints.Length != 0, review,
            helper = new { available = OperatingSystem.IsWindows() && Environment.Is64BitProcess && File.Exists(Path.Combine(AppContext.BaseDirectory, "RenraVikIccWorker.exe")), actualTransformRun = review.Paints.Length != 0, note = "Presence is not profile/transform qualification; actual mapped review records the engine. No helper paths are exposed." },
            notice = IccApiNotice, limits = new { requestBytes = IccRequestLimit, responseBytes = IccResponseLimit, sourceBytes = OfficeSourceLimit, profileBytes = 4_194_304, candidateBytes = IccCandidateLimit }
        });
    }
    /// <summary>
    /// Does all its work inside store.Mutate. It checks the acknowledgements, re-inspects the
    /// expected revision, requires the caller's fingerprint to match, prepares the selected paints
    /// and adds four artifacts. Afterwards the response is rebuilt from the stored review artifact
    /// rather than from in-memory values.
    /// </summary>
    private object PrepareIcc(IccPrepareArgs args, CancellationToken token)
    {
        IccJson(args, IccRequestLimit);
        var saved = store.Mutate(
            args.JobId, args.ExpectedRevision,
            args.IdempotencyKey,
            JobStore.Fingerprint("icc.prepare", args), "icc.prepare", edit =>
        {
            // Both acknowledgements are checked inside the edit, before any conversion work.
            if (!args.SourceAssumptionAcknowledged || !args.ProfileUseAcknowledged) throw new ControlException("ICC_REVIEW", "Acknowledge the exact source-profile assumption and profile-use rights before preparing a candidate.", 409);
            var request = IccInput(args.Pages, args.SourceRgb, args.DestinationCmyk, args.Intent);
            // The source is loaded at ExpectedRevision, the same revision InspectIcc
            // fingerprinted.
            var original = store.Revision(args.JobId, args.ExpectedRevision); var source = OfficeSource(original);
            var review = IccWork(() => IccVectorConversion.InspectAsync(source, request, token).GetAwaiter().GetResult());
            // The review is recomputed rather than trusted from the caller. Any change in
            // revision, source, profiles or intent produces a different fingerprint and is
            // rejected here.
            if (args.ReviewFingerprint != IccInspectionFingerprint(original, review)) throw new ControlException("ICC_REVIEW", "Inspect this exact source, revision, profiles and intent again and use its top-level fingerprint.", 409);
            if (review.Paints.Length == 0) throw new ControlException("ICC_HELD", "No eligible paints are available. Review held-page findings; no candidate was saved.", 409, review.Findings);
            var prepared = IccWork(() => IccVectorConversion.PrepareAsync(source, request, review.ReviewFingerprint, args.SelectedPaintIds, token).GetAwaiter().GetResult());
            // 83,886,080 is 80 × 1,048,576, or 80 MiB. The check runs before any artifact is
            // added.
            if (prepared.Job.ByteLength > IccCandidateLimit) throw new ControlException("ICC_LIMIT", "The ICC candidate exceeds 80 MiB. Reduce the input; nothing was saved.", 413);
            token.ThrowIfCancellationRequested();
            var candidate = edit.Add("icc-candidate.pdf", "icc-candidate", "application/pdf", prepared.Job.SourceBytes());
            var sourceProfile = edit.Add("source-rgb.icc", "icc-source-profile", "application/vnd.iccprofile", request.SourceRgb.Bytes);
            var destinationProfile = edit.Add("destination-cmyk.icc", "icc-destination-profile", "application/vnd.iccprofile", request.DestinationCmyk.Bytes);
            // The original revision becomes the base and edit.Job.Revision becomes the prepare
            // revision. ReadIccManifestCore later requires base = prepare − 1.
            var manifest = new IccRetainedPayload(
                store.VerifiedWorkspaceId(), original.Id, original.Revision, edit.Job.Revision,
                IccPart(original.Artifacts.Single(a => a.Id == original.SourceArtifactId)), IccPart(candidate), IccPart(sourceProfile), IccPart(destinationProfile),
                request.Pages, request.Intent, prepared.SelectedPaintIds, prepared.Before, prepared.PreparedFingerprint,
                ControlJson.Element(Summarize(source)), ControlJson.Element(Summarize(prepared.Job)),
                args.SourceAssumptionAcknowledged, args.ProfileUseAcknowledged, IccApiNotice);
            // The fingerprint uses the "icc-prepared/1" label over the payload.
            // ReadIccManifestCore recomputes it the same way.
            var retained = new IccRetainedReview(1, manifest, JobStore.Fingerprint("icc-prepared/1", manifest));
            var document = edit.Add("icc-review.json", "icc-review", "application/json", IccJson(retained));
            // The result is discarded. Building the response inside the edit means any exception
            // it raises happens before the mutation completes.
            _ = IccPreparedResponse(edit.Job, document, retained, edit.Job.Revision);
            edit.Explain("ICC candidate and both exact profiles retained for explicit before/after review. Current source, layout and design remain unchanged; no production approval or printing.");
        }, token);
        // Exactly one review artifact must have been created in the saved revision; none or
        // several throw.
        var reviewArtifact = System.Linq.Enumerable.Single(saved.Artifacts, x => x.CreatedInRevision == saved.Revision && x.Role == "icc-review");
        // Reading back through ReadIccManifest applies every stored-record check to the freshly
        // saved review.
        var savedReview = ReadIccManifest(saved, reviewArtifact.Id);
        // The current revision is read fresh, so "current" becomes false if another revision has
        // landed since.
        return IccPreparedResponse(saved, reviewArtifact, savedReview, store.Get(saved.Id).Revision);
    }
    /// <summary>
    /// Exposes the manifest's base and prepare revisions, the before and candidate parts and the
    /// held findings. "current" is true only when no later revision exists.
    /// </summary>
    private static JsonElement IccPreparedResponse(SuiteJob job, SuiteArtifact artifact, IccRetainedReview manifest, int currentRevision) => IccResponse(new
    {
        jobId = job.Id, baseRevision = manifest.Payload.BaseRevision, prepareRevision = job.Revision,
        currentRevision, current = currentRevision == job.Revision, reviewArtifactId = artifact.Id,
        manifest.ReviewFingerprint, sourceArtifactId = job.SourceArtifactId,
        before = new { artifact = manifest.Payload.Before, document = manifest.Payload.BeforeSummary },
        candidate = new { artifact = manifest.Payload.Candidate, document = manifest.Payload.CandidateSummary },
        sourceProfileArtifactId = manifest.Payload.SourceProfile.Id, destinationProfileArtifactId = manifest.Payload.DestinationProfile.Id,
        manifest.Payload.SelectedPaintIds, manifest.Payload.Review.HeldPages,
        manifest.Payload.Review.Findings, notice = IccApiNotice
    });
    /// <summary>
    /// Maps parse and lookup failures to ICC_PREPARED_RECORD. ControlExceptions thrown by the core
    /// check pass through unchanged.
    /// </summary>
    private IccRetainedReview ReadIccManifest(SuiteJob revision, string id)
    {
        try { return ReadIccManifestCore(revision, id); }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException or NullReferenceException) { throw new ControlException("ICC_PREPARED_RECORD", "The retained ICC review or its artifact associations are malformed. Preserve the original record; no replacement was accepted.", 409); }
    }
    /// <summary>
    /// Checks a saved review in layers: the artifact's metadata, then JSON shape and identity, then
    /// the stored revisions, then the retained bytes and profile hashes.
    /// </summary>
    private IccRetainedReview ReadIccManifestCore(SuiteJob revision, string id)
    {
        var artifact = revision.Artifacts.SingleOrDefault(a => a.Id == id);
        // The artifact must be 1 to 4,194,304 bytes, the same bound IccJson uses when writing.
        if (artifact is null || artifact.Role != "icc-review" || artifact.MediaType != "application/json" || artifact.Bytes is < 1 or > 4_194_304)
            throw new ControlException("ICC_PREPARED_RECORD", "Select an intact same-job ICC review artifact created by Prepare.", 409);
        IccRetainedReview saved;
        try { saved = JsonSerializer.Deserialize<IccRetainedReview>(store.Bytes(revision, id), ControlJson.Options) ?? throw new JsonException(); }
        catch (JsonException) { throw new ControlException("ICC_PREPARED_RECORD", "The retained ICC review is malformed or has an unsupported structure.", 409); }
        var p = saved.Payload;
        // Example: a review artifact created in revision 8 must record PrepareRevision 8 and
        // BaseRevision 7. The stored fingerprint must equal one recomputed over the payload.
        if (saved.Version != 1 || p is null || p.Before is null || p.Candidate is null || p.SourceProfile is null || p.DestinationProfile is null || p.Review is null ||
            p.JobId != revision.Id || p.WorkspaceId != store.VerifiedWorkspaceId() || p.PrepareRevision != artifact.CreatedInRevision || p.BaseRevision != p.PrepareRevision - 1 ||
            !p.SourceAssumptionAcknowledged || !p.ProfileUseAcknowledged || p.Scope != IccApiNotice || saved.ReviewFingerprint != JobStore.Fingerprint("icc-prepared/1", p))
            throw new ControlException("ICC_PREPARED_RECORD", "The saved ICC review identity, version, assumptions or fingerprint does not match. Preserve the original record.", 409);
        var prepareRevision = store.Revision(revision.Id, p.PrepareRevision);
        var baseRevision = store.Revision(revision.Id, p.BaseRevision);
        // The prepare revision's last history entry must be icc.prepare. Source, design and layout
        // must be identical in the base and prepare revisions. Selected paint ids must number 1 to
        // 2,000, be distinct and all appear in the review's paints.
        if (prepareRevision.History.LastOrDefault()?.Operation != "icc.prepare" || prepareRevision.SourceArtifactId != p.Before.Id || baseRevision.SourceArtifactId != p.Before.Id ||
            prepareRevision.DesignArtifactId != baseRevision.DesignArtifactId || JobStore.Fingerprint("layout", prepareRevision.Layout) != JobStore.Fingerprint("layout", baseRevision.Layout) ||
            p.Before.Sha256 != p.Review.SourceSha256 || p.Pages is null || p.SelectedPaintIds is null || p.SelectedPaintIds.Length is < 1 or > 2000 || p.SelectedPaintIds.Distinct().Count() != p.SelectedPaintIds.Length ||
            !Enum.IsDefined(p.Intent) || p.Review.Paints is null || p.SelectedPaintIds.Any(x => !p.Review.Paints.Any(a => a.PaintId == x)))
            throw new ControlException("ICC_PREPARED_RECORD", "This record is not the unchanged source and explicit selection captured by an ICC preparation.", 409);
        // The Before part is read with no required role and a false final flag, unlike the three
        // parts added by preparation. Its size is bounded by OfficeSourceLimit.
        _ = IccRetainedBytes(prepareRevision, p.Before, null, OfficeSourceLimit, false);
        _ = IccRetainedBytes(prepareRevision, p.Candidate, "icc-candidate", IccCandidateLimit, true);
        var sourceProfile = IccRetainedBytes(prepareRevision, p.SourceProfile, "icc-source-profile", 4_194_304, true);
        var destinationProfile = IccRetainedBytes(prepareRevision, p.DestinationProfile, "icc-destination-profile", 4_194_304, true);
        // Hashes are compared ignoring case, so upper- and lower-case hex strings for the same
        // digest match.
        if (!string.Equals(JobStore.Hash(sourceProfile), p.Review.SourceProfile.Sha256, StringComparison.OrdinalIgnoreCase) || !string.Equals(JobStore.Hash(destinationProfile), p.Review.DestinationProfile.Sha256, StringComparison.OrdinalIgnoreCase)) throw new ControlException("ICC_PREPARED_RECORD", "Captured profile hashes do not match the saved conversion review.", 409);
        return saved;
    }
}
