/*
 * Manages print-preparation queues and the artwork submissions captured into them, all stored
 * under the service's automation folders. Managed loads a queue definition, checks it and caches
 * one ManagedQueue per id; Worker then attaches a single lazily built BundleQueue to it.
 * AutomationCreate and AutomationSubmit derive folder ids from idempotency keys, write into a
 * staging folder and commit it, so a repeated request finds the folder and replays instead of
 * duplicating. After capture, PublishSubmission lays out a READY input bundle and records a
 * published.json receipt. The view methods combine captured data, receipt presence and the
 * worker's newest record into a state.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DesktopInterchange;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Designer;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;

namespace RenraVik.Control;

public sealed partial class ControlService
{
    /// <summary>
    /// Rejects the definition unless its version is 1, its stored id matches the folder id and its
    /// profile fingerprint matches a fresh hash of Workflow, so editing the saved profile makes the
    /// queue unusable. A cached instance is returned only while the file still agrees with it.
    /// </summary>
    ManagedQueue Managed(string id)
    {
        var path = QueuePath(id, "definition.json");
        if (!File.Exists(path)) throw new ControlException("QUEUE_NOT_FOUND", "This managed queue does not exist in the current service data folder.", 404);
        var def = ReadAutomation<QueueDefinition>(path, 1024 * 1024);
        if (def.Version != 1 || def.Id != id || def.ProfileSha256 != JobStore.Fingerprint("automation.profile", def.Workflow)) throw new ControlException("AUTOMATION_DAMAGED", "The queue identity or immutable profile is inconsistent. Restore its saved definition.", 409);
        if (automation.TryGetValue(id, out var open))
        {
            // A plain inequality alone is not trusted: the two definitions are also compared as
            // serialized JSON, and only a real difference there counts as a change.
            if (open.Definition != def && JsonSerializer.Serialize(open.Definition, ControlJson.Options) != JsonSerializer.Serialize(def, ControlJson.Options)) throw new ControlException("AUTOMATION_DAMAGED", "The saved queue changed while open. Stop the service and restore the original immutable definition.", 409);
            return open;
        }
        var managed = new ManagedQueue(def); automation.Add(id, managed); return managed;
    }
    BundleQueueProfile QueueProfile(QueueDefinition definition) => new(definition.Name, QueuePath(definition.Id, "input"), QueuePath(definition.Id, "output"), QueuePath(definition.Id, "attention"), definition.Workflow, definition.PollSeconds);
    /// <summary>
    /// The `??=` builds the worker once per cached queue, so start, stop, status and record lookups
    /// all share the same instance.
    /// </summary>
    RenraVik.BundleQueue.BundleQueue Worker(ManagedQueue queue) => queue.Worker ??= new RenraVik.BundleQueue.BundleQueue(QueueProfile(queue.Definition));
    /// <summary>
    /// Every worker gets a dispose attempt even when an earlier one throws; the cache is cleared
    /// before the collected failures are rethrown together.
    /// </summary>
    void DisposeAutomation()
    {
        List<Exception>? failures = null;
        foreach (var queue in automation.Values) { try { queue.Worker?.Dispose(); } catch (Exception ex) { (failures ??= []).Add(ex); } }
        automation.Clear();
        if (failures is not null) throw new AggregateException("Managed queues could not all drain cleanly; inspect saved queue history on restart.", failures);
    }
    CapturedSubmission Submission(ManagedQueue queue, string id)
    {
        var path = SubmissionPath(queue.Definition.Id, id, "submission.json");
        if (!File.Exists(path)) throw new ControlException("SUBMISSION_NOT_FOUND", "This submission does not belong to the selected queue.", 404);
        var s = ReadAutomation<CapturedSubmission>(path, 1024 * 1024);
        // Requires between 1 and CaptureFileLimit captured artifacts with distinct ids. Each one
        // must appear in the job's own artifact list, and one must be the job's source artifact
        // carrying exactly SourceSha256.
        if (s.Version != 1 || s.Id != id || s.QueueId != queue.Definition.Id || s.ProfileSha256 != queue.Definition.ProfileSha256 || s.CapturedArtifacts is null || s.CapturedArtifacts.Length is < 1 or > CaptureFileLimit || s.Job is null || s.CapturedArtifacts.Select(static a => a.Id).Distinct().Count() != s.CapturedArtifacts.Length || s.CapturedArtifacts.Any(a => !s.Job.Artifacts.Contains(a)) || !s.CapturedArtifacts.Any(a => a.Id == s.Job.SourceArtifactId && a.Sha256 == s.SourceSha256)) throw new ControlException("AUTOMATION_DAMAGED", "The captured submission identity, source or inventory is inconsistent. Restore its retained data.", 409);
        return s;
    }
    string[] SubmissionIds(ManagedQueue queue)
    {
        var path = QueuePath(queue.Definition.Id, "submissions");
        if (!Directory.Exists(path)) return [];
        // Only folder names of 32 lowercase hex characters count as submissions. Taking one more
        // than the limit is enough to detect an overflow without reading every folder.
        var ids = Directory.EnumerateDirectories(path).Select(Path.GetFileName).Where(n => n is not null && System.Text.RegularExpressions.Regex.IsMatch(n, "\\A[a-f0-9]{32}\\z")).Select(n => n!).Take(SubmissionLimit + 1).ToArray();
        if (ids.Length > SubmissionLimit) throw new ControlException("SUBMISSION_LIMIT", "A managed queue supports 1,000 captured submissions. Create a new queue for further work.", 409);
        return ids;
    }
    byte[] CapturedBytes(CapturedSubmission s, SuiteArtifact artifact)
    {
        // The artifact id is passed to AutomationId before it is joined into the capture file
        // path.
        AutomationId(artifact.Id);
        var bytes = AutomationRead(SubmissionPath(s.QueueId, s.Id, "captured", artifact.Id + ".bin"), AutomationByteLimit);
        // Both the byte count and the hash must match the captured inventory. For example, a
        // same-length file with different content still fails on the hash.
        if (bytes.Length != artifact.Bytes || JobStore.Hash(bytes) != artifact.Sha256) throw new ControlException("CAPTURE_CHANGED", "A retained source/editable artifact changed. Restore the exact captured bytes; do not resubmit changed artwork under this key.", 409);
        return bytes;
    }
    /// <summary>
    /// Newest update first, so callers treat the first element as the current queue state for this
    /// submission.
    /// </summary>
    BundleQueueRecord[] Records(ManagedQueue queue, string submissionId) => Worker(queue).Snapshot().Where(r => r.BundleName == submissionId).OrderByDescending(r => r.UpdatedUtc).ToArray();
    object SubmissionView(ManagedQueue queue, CapturedSubmission s, bool detail = false)
    {
        var records = Records(queue, s.Id);
        var latest = records.FirstOrDefault();
        bool publishedReady = Publication(s) is not null;
        // With no queue record yet, a receipt means "Pending" and no receipt means "Captured".
        // "Captured" indicates capture committed but publication did not finish, and repeating the
        // same submit completes it.
        string state = latest?.State.ToString() ?? (publishedReady ? "Pending" : "Captured");
        // The attention report is read only for detailed views whose latest record is Held, so
        // list views never touch the attention folder.
        return new { id = s.Id, queueId = s.QueueId, jobId = s.Job.Id, submittedRevision = s.Job.Revision, s.SourceSha256, s.ProfileSha256, s.CreatedUtc, state, running = Worker(queue).IsRunning, message = latest?.Message ?? (publishedReady ? "Waiting for an explicitly started queue to prepare files." : "Capture committed; READY publication is incomplete. Retry the identical automation.submit request."), attempts = latest?.Attempts ?? 0, records = detail ? records.Select(r => new { r.Id, r.State, r.Message, r.UpdatedUtc, r.Attempts }).ToArray() : null, attention = detail && latest?.State == BundleQueueState.Held ? ReadAttention(queue, latest) : null, capturedArtifacts = detail ? s.CapturedArtifacts : null, currentArtworkArtifactId = s.Job.SourceArtifactId, meaning = "Completed means checked output files were prepared. No printer submission or authenticated customer approval." };
    }
    AttentionView ReadAttention(ManagedQueue queue, BundleQueueRecord record)
    {
        // The record id must be exactly 64 lowercase hex characters before it is used to build the
        // attention file path.
        if (!System.Text.RegularExpressions.Regex.IsMatch(record.Id, "\\A[a-f0-9]{64}\\z")) throw new ControlException("AUTOMATION_DAMAGED", "Invalid queue record identity.", 409);
        // The report's nested Record.Id must equal the requested record. GetProperty throws
        // KeyNotFoundException for a missing field, and that is caught below along with the other
        // listed exceptions.
        try { using var doc = JsonDocument.Parse(AutomationRead(QueuePath(queue.Definition.Id, "attention", record.Id + ".json"), IccRequestLimit)); var root = doc.RootElement; if (root.GetProperty("Record").GetProperty("Id").GetString() != record.Id) throw new InvalidDataException("Attention report identity mismatch."); return new(root.GetProperty("Code").GetString()!, JsonSerializer.Deserialize<WorkflowFinding[]>(root.GetProperty("Findings"), ProductionWorkflow.JsonOptions) ?? [], root.GetProperty("FindingsTruncated").GetBoolean(), root.GetProperty("OriginalAction").GetString()!); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or KeyNotFoundException or InvalidDataException) { throw new ControlException("ATTENTION_UNREADABLE", "The queue held this job, but its saved attention report cannot be verified. Restore the report before retrying. " + ex.Message, 409); }
    }
    object QueueView(ManagedQueue queue, bool includeProfile)
    {
        var worker = Worker(queue);
        var ids = SubmissionIds(queue);
        // Picks up to 100 submission folders by filesystem creation time, loads each one
        // (validating it), then re-sorts them by the captured CreatedUtc. A single damaged
        // submission among them makes the whole view throw.
        var captures = includeProfile ? ids.OrderByDescending(id => Directory.GetCreationTimeUtc(SubmissionPath(queue.Definition.Id, id))).Take(100).Select(id => Submission(queue, id)).OrderByDescending(s => s.CreatedUtc).ToArray() : [];
        return new { id = queue.Definition.Id, queue.Definition.Name, queue.Definition.CreatedUtc, queue.Definition.ProfileSha256, queue.Definition.TemplateJobId, queue.Definition.TemplateRevision, PollSeconds = queue.Definition.PollSeconds, running = worker.IsRunning, worker.LastError, submissionCount = ids.Length, immutableProfile = includeProfile ? queue.Definition.Workflow : null, submissions = includeProfile ? captures.Select(s => SubmissionView(queue, s)).ToArray() : null, moreSubmissions = includeProfile && ids.Length > 100, restartBehaviour = "Always stopped until automation.start is explicitly called; automation.retry is a deliberate one-shot attempt while stopped." };
    }
    object AutomationCreate(AutomationCreateArgs a, CancellationToken token)
    {
        // The queue id comes from the idempotency key, and the hash covers the whole argument set.
        // Reusing a key with any changed setting is therefore detected below.
        string id = AutomationKey("RenraVik managed queue", a.IdempotencyKey), hash = JobStore.Fingerprint("automation.create", a);
        if (Directory.Exists(QueuePath(id)))
        {
            // Replay path: an existing queue with the same request hash is returned as is, without
            // re-running the validation below.
            var open = Managed(id); if (open.Definition.RequestHash != hash) throw new ControlException("IDEMPOTENCY_CONFLICT", "This queue creation key already has different settings. Use a new key for a new immutable queue.", 409); return QueueView(open, includeProfile: true);
        }
        if (QueueIds().Length >= QueueLimit) throw new ControlException("QUEUE_LIMIT", $"This data folder already contains {QueueLimit} managed queues. Preserve history and use another dedicated data folder.", 409);
        if (string.IsNullOrWhiteSpace(a.Name) || a.Name.Length > 200 || a.Name.Any(char.IsControl)) throw new ControlException("QUEUE_NAME", "Use a queue name of 1–200 printable characters.", 400);
        var job = store.Get(a.JobId); Expected(job, a.ExpectedRevision);
        if (a.Production.Approval is not null) throw new ControlException("APPROVAL_UNSUPPORTED", "A managed queue cannot authenticate or carry forward customer approval. Remove the approval record.", 400);
        // Applies to each policy list separately: at most SubmissionLimit entries, each non-blank,
        // at most 2,000 characters and free of control characters, with no duplicates under
        // ordinal comparison.
        foreach (var codes in new[] { a.Policy.AllowedWarningCodes, a.Policy.AllowedNotCheckedCodes }) if (codes is not null && (codes.Length > SubmissionLimit || codes.Any(code => string.IsNullOrWhiteSpace(code) || code.Length > 2000 || code.Any(char.IsControl)) || codes.Distinct(StringComparer.Ordinal).Count() != codes.Length)) throw new ControlException("POLICY_CODES", "Use at most 1,000 distinct non-empty finding codes in each policy list, copied from reported findings. Each code must be at most 2,000 printable characters.", 400);
        if (a.Policy.AcceptanceReason.Length > 4000) throw new ControlException("POLICY_REASON", "Keep the explicit findings-policy reason within 4,000 characters.", 400);
        // The layout comes from the job's current configuration. The profile fingerprint stored
        // next to the profile is what Managed later recomputes and compares.
        var profile = new WorkflowProfile(a.Name, new Recipe(a.Name, [], ValidateLayout(Configured(job)), 1, 2000), a.Checks, a.Production, a.Policy);
        var definition = new QueueDefinition(1, id, a.Name, hash, job.Id, job.Revision, JobStore.Fingerprint("automation.profile", profile), profile, a.PollSeconds, DateTimeOffset.UtcNow);
        // Both checks run before anything touches disk, so an invalid profile or source leaves no
        // queue folder behind.
        RenraVik.BundleQueue.BundleQueue.ValidateProfile(QueueProfile(definition));
        ProductionWorkflow.Review(profile, Source(job));
        var stage = AutomationStage();
        // The definition is written into a staging folder and committed to the queue path. The
        // finally block removes the stage whether or not the commit happened.
        try { WriteAutomation(Path.Combine(stage, "definition.json"), definition, 1024 * 1024); Directory.CreateDirectory(AutomationPath("queues")); CommitAutomation(stage, QueuePath(id), token); }
        finally { RemoveAutomationStage(stage); }
        return QueueView(Managed(id), includeProfile: true);
    }
    /// <summary>
    /// Rejects any revision other than the one the caller reviewed and returns the current revision
    /// so the client can refetch.
    /// </summary>
    static void Expected(SuiteJob job, int expected) { if (job.Revision != expected) throw new ControlException("REVISION_CONFLICT", "The job changed after it was reviewed. Fetch the latest revision before capturing it.", 409, new { currentRevision = job.Revision }); }
    object AutomationList(EmptyArgs a) => new { queues = QueueIds().Select(id => QueueView(Managed(id), includeProfile: false)).ToArray() };
    object AutomationGet(AutomationQueueArgs a) => QueueView(Managed(a.QueueId), includeProfile: true);
    object AutomationStart(AutomationQueueArgs a)
    {
        var q = Managed(a.QueueId); var worker = Worker(q);
        // Only stopped queues are counted against the limit of four running workers. Calling start
        // on an already running queue never hits the limit.
        if (!worker.IsRunning && automation.Values.Count(v => v.Worker?.IsRunning == true) >= 4) throw new ControlException("ACTIVE_QUEUE_LIMIT", "At most four managed queues can watch concurrently. Stop and drain another queue before starting this one.", 409);
        worker.Start(); return QueueView(q, includeProfile: true);
    }
    /// <summary>
    /// Blocks the calling thread until the worker's asynchronous stop finishes, then reports the
    /// stopped state.
    /// </summary>
    object AutomationStop(AutomationQueueArgs a) { var q = Managed(a.QueueId); Worker(q).StopAsync().GetAwaiter().GetResult(); return QueueView(q, includeProfile: true); }
    object AutomationSubmission(AutomationSubmissionArgs a) { var q = Managed(a.QueueId); return SubmissionView(q, Submission(q, a.SubmissionId), detail: true); }
    object AutomationSubmit(AutomationSubmitArgs a, CancellationToken token)
    {
        var q = Managed(a.QueueId);
        // The submission id is scoped by queue id, so the same key on two different queues yields
        // two different submissions.
        string id = AutomationKey("RenraVik queue submission " + a.QueueId, a.IdempotencyKey), hash = JobStore.Fingerprint("automation.submit", a);
        CapturedSubmission captured;
        if (Directory.Exists(SubmissionPath(a.QueueId, id)))
        {
            // A replayed key skips capture entirely and reuses the stored submission, but only
            // when the request hash is identical.
            captured = Submission(q, id); if (captured.RequestHash != hash) throw new ControlException("IDEMPOTENCY_CONFLICT", "This queue submission key already captured a different job revision. Use a new key for new artwork.", 409);
        }
        else
        {
            if (SubmissionIds(q).Length >= SubmissionLimit) throw new ControlException("SUBMISSION_LIMIT", "This queue already captured 1,000 submissions. Create a new queue for further work.", 409);
            var job = store.Get(a.JobId); Expected(job, a.ExpectedRevision);
            // Captures the current source artifact plus every artifact in the listed roles. An
            // artifact that is both the source and in one of those roles is included once.
            var required = job.Artifacts.Where(x => x.Id == job.SourceArtifactId || x.Role is "original" or "design" or "provenance" or "page-operation-journal" or "checkin-journal").ToArray();
            // Sizes are summed as long so that many large artifacts cannot overflow an int before
            // the limit check.
            if (required.Length > CaptureFileLimit || required.Sum(x => x.Bytes) > AutomationByteLimit) throw new ControlException("CAPTURE_LIMIT", "The current artwork plus retained originals/editable history exceeds 1,024 files or 256 MiB. Start a new shared job from the required sources before queue submission.", 413);
            // Single throws when the source artifact is absent from the job or present more than
            // once.
            captured = new(1, id, a.QueueId, hash, q.Definition.ProfileSha256, job, required, job.Artifacts.Single(x => x.Id == job.SourceArtifactId).Sha256, DateTimeOffset.UtcNow);
            var stage = AutomationStage();
            // Cancellation is checked between artifact writes. The staged source copy is then
            // parsed as a PDF, so unreadable artwork aborts before commit and leaves nothing
            // published.
            try { WriteAutomation(Path.Combine(stage, "submission.json"), captured, 1024 * 1024); Directory.CreateDirectory(Path.Combine(stage, "captured")); foreach (var x in required) { token.ThrowIfCancellationRequested(); WriteCapture(Path.Combine(stage, "captured", x.Id + ".bin"), store.Bytes(job, x.Id)); } PdfJob.FromBytes(File.ReadAllBytes(Path.Combine(stage, "captured", job.SourceArtifactId + ".bin")), "submitted-artwork.pdf"); Directory.CreateDirectory(QueuePath(a.QueueId, "submissions")); CommitAutomation(stage, SubmissionPath(a.QueueId, id), token); }
            finally { RemoveAutomationStage(stage); }
        }
        // Runs for both new and replayed submissions, which lets an identical retry finish a
        // publication that stopped after capture.
        token.ThrowIfCancellationRequested(); PublishSubmission(q, captured);
        return SubmissionView(q, captured, detail: true);
    }
    void PublishSubmission(ManagedQueue q, CapturedSubmission s)
    {
        // A submission's READY input lives at input/<submission id>, and its receipt sits next to
        // submission.json.
        var input = QueuePath(s.QueueId, "input", s.Id); var receiptPath = SubmissionPath(s.QueueId, s.Id, "published.json");
        Worker(q);
        // Every captured file is rechecked against its stored length and hash before anything is
        // published.
        foreach (var a in s.CapturedArtifacts) CapturedBytes(s, a);
        // An existing input folder is verified rather than rebuilt; a missing one is rebuilt only
        // when there is no trace of an earlier publication.
        if (Directory.Exists(input)) VerifyReady(q, s); else
        {
            // A receipt or any worker record proves the input was published before. Recreating it
            // here would deliver the same submission twice.
            if (File.Exists(receiptPath) || Records(q, s.Id).Length != 0) throw new ControlException("SUBMITTED_INPUT_MISSING", "A previously published READY input is missing. Restore it; this retry will not create a new source identity or duplicate delivery.", 409);
            var source = s.CapturedArtifacts.Single(a => a.Id == s.Job.SourceArtifactId);
            // The bundle always holds exactly one input: the captured source under fixed id and
            // name, with all pages. VerifyReady expects exactly this shape.
            ReadyBundle.Prepare(input, [new CapturedPdf("current-artwork", "submitted-artwork.pdf", CapturedBytes(s, source), "all", null)], s.Job.Title);
        }
        if (!File.Exists(receiptPath))
        {
            // The receipt goes first to a dot-prefixed temporary name and is then moved into
            // place, so published.json never exists half-written.
            var capture = ReadyBundle.Capture(input); var tempReceipt = SubmissionPath(s.QueueId, s.Id, "." + "published-" + Guid.NewGuid().ToString("N"));
            // File.Move without overwrite throws if a receipt appeared in the meantime. The
            // finally block deletes the temporary file in every case where the move did not
            // happen.
            try { WriteAutomation(tempReceipt, new PublishedReceipt(1, s.Id, capture.ManifestSha256, capture.ReadySha256), IccRequestLimit); File.Move(tempReceipt, receiptPath); }
            finally { if (File.Exists(tempReceipt)) File.Delete(tempReceipt); }
        }
    }
    void VerifyReady(ManagedQueue q, CapturedSubmission s)
    {
        var capture = ReadyBundle.Capture(QueuePath(s.QueueId, "input", s.Id));
        var receipt = Publication(s);
        // The receipt hashes are compared only when a receipt exists. That lets a publication cut
        // short before its receipt was written be verified and then completed.
        if (capture.Title != s.Job.Title || capture.Inputs.Count != 1 || capture.Inputs[0].Id != "current-artwork" || capture.Inputs[0].Name != "submitted-artwork.pdf" || capture.Inputs[0].Pages != "all" || JobStore.Hash(capture.Inputs[0].Bytes) != s.SourceSha256 || q.Definition.ProfileSha256 != s.ProfileSha256 || receipt is not null && (receipt.ManifestSha256 != capture.ManifestSha256 || receipt.ReadySha256 != capture.ReadySha256)) throw new ControlException("SUBMITTED_INPUT_CHANGED", "The queue input differs from the exact captured artwork/profile. Restore it; changed artwork must be submitted with a new key.", 409);
    }
    PublishedReceipt? Publication(CapturedSubmission s)
    {
        var path = SubmissionPath(s.QueueId, s.Id, "published.json");
        if (!File.Exists(path)) return null;
        // A receipt whose version is not 1 or whose submission id differs is treated as damage,
        // not as "not published".
        var receipt = ReadAutomation<PublishedReceipt>(path, PackageCommandTextLimit);
        if (receipt.Version != 1 || receipt.SubmissionId != s.Id) throw new ControlException("AUTOMATION_DAMAGED", "The READY publication receipt does not match its captured submission.", 409);
        return receipt;
    }
}
