/*
 * Serves operator tool calls for retrying and collecting automation queue submissions, and for the
 * book-cover and business-card review flows on shared jobs. Every change to a job goes through
 * store.Mutate with an expected revision, an idempotency key and a fingerprint of the request. A
 * replay therefore maps onto one stored revision, and a stale revision is refused. The cover flow
 * runs in a fixed order: inspect returns a fingerprint, prepare must echo it and retains a
 * candidate in a new revision, and apply must run against exactly that revision. Card and cover
 * artifacts are read back in base64 chunks of at most 262144 bytes, each carrying the artifact's
 * sha256 so the caller can check the rebuilt file.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using DesktopInterchange;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.PrintIntelligence;
#nullable enable

namespace RenraVik.Control;

public sealed partial class ControlService : IControlService, IDisposable
{
    /// <summary>
    /// Records a durable retry intent named from the idempotency key before asking the stopped
    /// worker to retry. On a replay with the same key it only retries again if the record has not
    /// moved on. Example: an intent saved with PriorAttempts 2 and a record now at Attempts 3
    /// returns the view without a new retry; a record still at 2 repeats the retry.
    /// </summary>
    object AutomationRetry(AutomationRetryArgs a, System.Threading.CancellationToken token)
    {
        var queue = Managed(a.QueueId);
        var submission = Submission(queue, a.SubmissionId);
        var worker = Worker(queue);
        if (worker.IsRunning)
            throw new ControlException("QUEUE_RUNNING", "Stop and drain the queue before deliberately retrying an attention item.", 409);
        // The trimmed reason must have at least 8 characters and the raw reason at most
        // SubmissionLimit. Any control character, including a newline or tab, is refused.
        if (string.IsNullOrWhiteSpace(a.Reason) || a.Reason.Trim().Length < 8 || a.Reason.Length > SubmissionLimit || a.Reason.Any(char.IsControl))
            throw new ControlException("RETRY_REASON", "Explain the reviewed problem and reason for retry in 8–1,000 printable characters.", 400);
        // The same queue and idempotency key always give the same intent file, which is what makes
        // a repeated call land in the replay branch below.
        var name = AutomationKey("RenraVik queue retry " + a.QueueId, a.IdempotencyKey);
        var intent = QueuePath(a.QueueId, "retries", name + ".json");
        // The hash of the whole argument set is stored in the intent, so reusing a key with a
        // different submission or reason is detected.
        var request = JobStore.Fingerprint("automation.retry", a);
        // A submission without any queue record has never been attempted, so there is nothing to
        // retry.
        var record = Records(queue, submission.Id).FirstOrDefault()
            ?? throw new ControlException("SUBMISSION_PENDING", "The queue has not attempted this submission. Start the queue to process pending work.", 409);
        var prior = record.Attempts;
        if (File.Exists(intent))
        {
            var retained = ReadAutomation<RetryIntent>(intent, IccRequestLimit);
            if (retained.RequestHash != request)
                throw new ControlException("IDEMPOTENCY_CONFLICT", "This retry key already describes a different intention. Use a new key after reviewing another attempt.", 409);
            // The intent is considered spent if it points at another record, the attempt count
            // grew past the saved count, or the work completed. In those cases the current view is
            // returned and the worker is left alone.
            if (record.Id != retained.RecordId || record.Attempts > retained.PriorAttempts || record.State == BundleQueueState.Completed)
                return SubmissionView(queue, submission, true);
        }
        else
        {
            if (record.State == BundleQueueState.Completed)
                return SubmissionView(queue, submission, true);
            // Take(10001) caps the enumeration instead of counting a huge directory. This cap only
            // limits new intentions; replays of existing keys are still served.
            if (Directory.Exists(QueuePath(a.QueueId, "retries")) && Directory.EnumerateFiles(QueuePath(a.QueueId, "retries"), "*.json").Take(10001).Count() >= 10000)
                throw new ControlException("RETRY_LIMIT", "This queue has 10,000 saved retry intentions. Preserve it and create a new queue.", 409);
            Directory.CreateDirectory(QueuePath(a.QueueId, "retries"));
            token.ThrowIfCancellationRequested();
            // The intent is written under a temporary name without the .json suffix, so it is
            // never counted by the limit above, then moved into place. Readers therefore only see
            // a complete intent. File.Move throws if the intent already exists, and the finally
            // block removes any leftover temporary file.
            var temporary = QueuePath(a.QueueId, "retries", ".writing-" + Guid.NewGuid().ToString("N"));
            try
            {
                WriteAutomation(
                    temporary,
                    new RetryIntent(1, request, submission.Id, record.Id, prior, a.Reason, DateTimeOffset.UtcNow),
                    IccRequestLimit);
                File.Move(temporary, intent);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }
        // These checks run after the intent is saved. If they fail, a later call with the same key
        // reads that intent, finds the attempt count unchanged, and tries again.
        VerifyReady(queue, submission);
        // Each captured artifact's bytes are read before the retry starts, so an unreadable
        // capture stops the call before the worker is touched.
        foreach (var artifact in submission.CapturedArtifacts) CapturedBytes(submission, artifact);
        token.ThrowIfCancellationRequested();
        // The async retry is waited on synchronously, so the returned view reflects the state
        // after the worker accepted it.
        worker.RetryAsync(record.Id).GetAwaiter().GetResult();
        return SubmissionView(queue, submission, true);
    }

    /// <summary>
    /// Collects the submission's completed output as a ZIP into the job the submission was created
    /// under, as one idempotent revision at the expected revision. A job id that differs from the
    /// submission's is refused before any mutation.
    /// </summary>
    SuiteJob AutomationCollect(AutomationCollectArgs a, System.Threading.CancellationToken token)
    {
        var queue = Managed(a.QueueId);
        var submission = Submission(queue, a.SubmissionId);
        if (submission.Job.Id != a.JobId)
            throw new ControlException("SUBMISSION_JOB_MISMATCH", "Collect must attach output to the original submission's shared job. Read its jobId with automation.submission.", 409);
        var scope = new AutomationCollectScope { service = this, queue = queue, submission = submission, args = a, token = token };
        return store.Mutate(a.JobId, a.ExpectedRevision, a.IdempotencyKey, JobStore.Fingerprint("automation.collect", a), "automation.collect", scope.CollectBundle, token);
#if false // An earlier customer/ICC-attaching body; AutomationCollectArgs and the tool description name the verified production ZIP (AutomationCollectScope.CollectBundle).
        return store.Mutate(
            a.JobId,
            a.ExpectedRevision,
            a.IdempotencyKey,
            JobStore.Fingerprint("automation.collect", a),
            "automation.collect",
            edit =>
            {
                // The customer is retained and resynced first, so the source replacement and
                // artifact additions below apply to a job with current customer data.
                edit.RetainTrustedCustomer(a.JobId, queue.TrustedStorePath);
                customerResync.resync(edit.Job);
                // The captured artifacts become the new source first and are then added one by one
                // as artifacts in the same edit.
                edit.ReplaceSource(submission.CapturedArtifacts, "bundle_capture.capture", queue.Queue.StoreIdentity.Name, "Four PDF pages retained with deterministic spot-color identity");
                foreach (var artifact in submission.CapturedArtifacts) edit.Add(artifact);
                // The ICC profile step runs only when base64 profile data was supplied, and it
                // receives the resolution token and timestamp along with it.
                if (a.IccProfileBase64 is not null) TryAttachIccProfile(edit, a.IccProfileBase64, a.ResolutionToken, a.ResolutionFoundAtIso);
            },
            token);
#endif
    }

    /// <summary>
    /// Turns an inventory-relative path into a full path that must stay under root.
    /// Slash-separated, non-empty segments are required. Backslashes, a leading slash, empty, "."
    /// or ".." segments and any colon are refused. For example "pages/01.pdf" passes, while "a//b",
    /// "../x" and "C:x" throw.
    /// </summary>
    static string SafeOutputPath(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || relative.Contains('\\') || relative.StartsWith('/') || relative.Split('/').Any(p => p is "" or "." or ".." || p.Contains(':')))
            throw new ControlException("BUNDLE_PATH", "The output inventory contains an invalid relative path.", 409);
        // Forward slashes are mapped to the platform separator before GetFullPath resolves the
        // combined path.
        var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The full path must begin with root plus a separator, compared case-insensitively, so
        // root itself and sibling folders sharing root's prefix are refused.
        if (!path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ControlException("BUNDLE_PATH", "The output inventory escaped its bundle.", 409);
        // The final path then goes through the store's own path check before it is returned.
        JobStore.CheckPath(path);
        return path;
    }

    static ControlTool[] BookCoverTools() => new[]
    {
        ToolSchemas.Tool<CoverReadArgs>("bookcover.review.read", "Read a verified chunk of a same-job retained cover candidate, GUIDE ONLY PDF or review manifest. Offset is zero-based bytes; maxBytes 1–262144. Reassemble dataBase64 chunks and verify full sha256 before review. Read-only.", true),
        ToolSchemas.Tool<CoverInspectArgs>("bookcover.inspect", "Inspect explicit paperback/case-wrap/dust-jacket geometry and source-page assignments. Dimensions in mm, source pages one-based, page0 intentionally blank. Read-only. Supplied spine or explicitly labelled even-body-pages/2 × sheet-caliper + allowance estimate. No printer qualification.", true),
        ToolSchemas.Tool<CoverPrepareArgs>("bookcover.prepare", "Retain exact production cover PDF, separate GUIDE ONLY PDF and immutable review manifest. Requires matching source/options inspection fingerprint and expected revision. Current artwork remains unchanged. Download and review actual PDF artifacts."),
        ToolSchemas.Tool<CoverApplyArgs>("bookcover.apply", "Adopt the exact retained cover candidate after explicit acknowledgement. Requires current Prepare revision and same-job review fingerprint. Clears stale layout/design, retains original input and earlier revisions. jobs.plan/configure impose the complete cover at actual size; no physical binding or printing."),
    };

    /// <summary>
    /// Returns one chunk of a cover candidate, guide or review artifact from this job. An offset
    /// equal to the length is allowed and yields an empty chunk with eof true. Example: for a
    /// 600000-byte artifact, offset 524288 with maxBytes 262144 returns 75712 bytes and eof true.
    /// </summary>
    object ReadCoverArtifact(CoverReadArgs a, System.Threading.CancellationToken token)
    {
        if (a.Offset < 0 || a.MaxBytes is < 1 or > 262144) throw new ControlException("COVER_RANGE", "Use nonnegative offset and maxBytes from 1 to 262144.", 400);
        var job = store.Get(a.JobId);
        // Only artifacts carrying one of the three cover roles are reachable here, even if the id
        // names another artifact of the same job.
        var artifact = job.Artifacts.SingleOrDefault(x => x.Id == a.ArtifactId && x.Role is "bookcover-candidate" or "bookcover-guide" or "bookcover-review")
            ?? throw new ControlException("COVER_ARTIFACT", "Choose a retained cover artifact from this job.", 400);
        var bytes = store.Bytes(job, artifact.Id);
        if (a.Offset > bytes.Length) throw new ControlException("COVER_RANGE", "Offset exceeds the artifact length.", 400);
        token.ThrowIfCancellationRequested();
        var count = Math.Min(a.MaxBytes, bytes.Length - a.Offset);
        return new { jobId = job.Id, artifactId = artifact.Id, artifact.MediaType, artifact.Sha256, totalBytes = bytes.Length, offset = a.Offset, bytesReturned = count, eof = a.Offset + count == bytes.Length, dataBase64 = Convert.ToBase64String(bytes, a.Offset, count), readOnly = true };
    }

    /// <summary>
    /// Binds the job id, revision, source artifact id, cover options and source hash. Any later
    /// revision or option change yields a different value, which prepare rejects.
    /// </summary>
    string CoverFingerprint(SuiteJob job, BookCoverOptions options) =>
        JobStore.Fingerprint("bookcover/1", new { job.Id, job.Revision, job.SourceArtifactId, Options = options, Source = Source(job).Sha256 });

    /// <summary>
    /// Read-only: checks the expected revision, builds the cover plan and notes without storing
    /// anything, and hands out the fingerprint that prepare must echo.
    /// </summary>
    object InspectCover(CoverInspectArgs a, System.Threading.CancellationToken token)
    {
        var job = store.Get(a.JobId);
        Expected(job, a.ExpectedRevision);
        var prepared = BookCoverDocument.Prepare(Source(job), a.Options);
        token.ThrowIfCancellationRequested();
        return new { jobId = job.Id, revision = job.Revision, plan = prepared.Plan, notes = prepared.Notes, reviewFingerprint = CoverFingerprint(job, a.Options), readOnly = true };
    }

    /// <summary>
    /// Recomputes the inspect fingerprint against the expected revision inside the mutation, and
    /// refuses if the artwork or options differ from what was inspected. It then retains the
    /// production PDF, the guide PDF and a review manifest in one new revision.
    /// </summary>
    object PrepareCover(CoverPrepareArgs a, System.Threading.CancellationToken token)
    {
        var job = store.Mutate(a.JobId, a.ExpectedRevision, a.IdempotencyKey, JobStore.Fingerprint("bookcover.prepare", a), "bookcover.prepare", edit =>
        {
            var current = store.Revision(a.JobId, a.ExpectedRevision);
            var fingerprint = CoverFingerprint(current, a.Options);
            if (fingerprint != a.ReviewFingerprint) throw new ControlException("COVER_CHANGED", "Inspect this exact artwork and cover settings again.", 409);
            var prepared = BookCoverDocument.Prepare(Source(current), a.Options);
            token.ThrowIfCancellationRequested();
            var candidate = edit.Add("cover-production.pdf", "bookcover-candidate", "application/pdf", prepared.Document.SourceBytes());
            var guide = edit.Add("cover-GUIDE-ONLY.pdf", "bookcover-guide", "application/pdf", prepared.Guide.SourceBytes());
            // PrepareRevision records the new revision being created, while the stored fingerprint
            // was computed on the revision before it. That is why apply later recomputes it
            // against revision minus one.
            var review = new CoverReview(1, current.Id, edit.Job.Revision, current.SourceArtifactId, prepared.SourceSha256, candidate.Id, candidate.Sha256, guide.Id, a.Options, fingerprint);
            edit.Add("cover-review.json", "bookcover-review", "application/json", JsonSerializer.SerializeToUtf8Bytes(review, ControlJson.Options));
            edit.Explain("Production cover and separate guide retained for exact review; original source and layout unchanged.");
        }, token);
        // The manifest is looked up by role in the returned revision and read back from storage.
        // The caller receives a fingerprint of that stored record, which apply requires.
        var artifact = job.Artifacts.Single(x => x.CreatedInRevision == job.Revision && x.Role == "bookcover-review");
        var record = JsonSerializer.Deserialize<CoverReview>(store.Bytes(job, artifact.Id), ControlJson.Options);
        return new { jobId = job.Id, revision = job.Revision, reviewArtifactId = artifact.Id, reviewFingerprint = JobStore.Fingerprint("cover-retained/1", record), candidate = job.Artifacts.Single(x => x.Id == record!.CandidateId), guide = job.Artifacts.Single(x => x.Id == record!.GuideId) };
    }

    /// <summary>
    /// Adopts the prepared candidate as the job source. The expected revision must be the prepare
    /// revision itself, and prepare must be the last history operation, so any edit after prepare
    /// blocks adoption.
    /// </summary>
    object ApplyCover(CoverApplyArgs a, System.Threading.CancellationToken token)
    {
        return store.Mutate(a.JobId, a.ExpectedRevision, a.IdempotencyKey, JobStore.Fingerprint("bookcover.apply", a), "bookcover.apply", edit =>
        {
            var before = store.Revision(a.JobId, a.ExpectedRevision);
            var reviewArtifact = before.Artifacts.SingleOrDefault(x => x.Id == a.ReviewArtifactId && x.Role == "bookcover-review" && x.CreatedInRevision == before.Revision)
                ?? throw new ControlException("COVER_REVIEW", "Select the current Prepare review.", 409);
            var review = JsonSerializer.Deserialize<CoverReview>(store.Bytes(before, reviewArtifact.Id), ControlJson.Options)
                ?? throw new ControlException("COVER_REVIEW", "Missing cover review.", 400);
            // Every check must hold: acknowledgement given, manifest version 1, same job and
            // revision, the same source artifact and hash, the caller's fingerprint matching the
            // stored manifest, and the inspect fingerprint recomputed on the revision before
            // prepare. Example: inspect at revision 4, prepare creates 5, apply with expected
            // revision 5 recomputes on 4.
            if (!a.ReviewAcknowledged || review.Version != 1 || review.JobId != before.Id || review.PrepareRevision != before.Revision || before.History.LastOrDefault()?.Operation != "bookcover.prepare" || review.BeforeId != before.SourceArtifactId || review.SourceSha256 != Source(before).Sha256 || JobStore.Fingerprint("cover-retained/1", review) != a.ReviewFingerprint || review.Fingerprint != CoverFingerprint(store.Revision(before.Id, before.Revision - 1), review.Options))
                throw new ControlException("COVER_REVIEW", "Review and acknowledge the exact current cover candidate.", 409);
            // The candidate must still have the manifest's id, role, revision and hash before it
            // can become the source.
            var candidate = before.Artifacts.SingleOrDefault(x => x.Id == review.CandidateId && x.Role == "bookcover-candidate" && x.CreatedInRevision == before.Revision && x.Sha256 == review.CandidateSha256)
                ?? throw new ControlException("COVER_REVIEW", "Candidate identity changed.", 400);
            // Anything other than exactly one page is refused before the source changes.
            if (PdfJob.FromBytes(store.Bytes(before, candidate.Id), "cover.pdf").Pages.Count != 1) throw new ControlException("COVER_REVIEW", "Cover must contain one flat page.", 400);
            token.ThrowIfCancellationRequested();
            edit.Source(candidate);
            edit.Explain("Exact reviewed production cover adopted. Original/history retained; stale layout/design cleared. Guide marks are not production artwork.");
        }, token);
    }

    static ControlTool[] BusinessCardTools() => new[]
    {
        ToolSchemas.Tool<BusinessCardPrepareArgs>("print.cards.prepare", "Prepare exact-quantity multi-up card sheets from explicit front/back page pairs. Actual-size measured grid, duplex back mirroring, retained bleed and nonintruding crop marks use the existing imposition renderer. Retain exact PDF, portable editable card project, CSV/XLSX requests and placement reports. Original artwork remains current; review before download/printing. One idempotent revision; no printer/network action."),
        ToolSchemas.Tool<BusinessCardInspectArgs>("print.cards.inspect", "Inspect retained card quantities, blank positions, physical sheets and exact output hash against current source/revision. Physical printer flip/registration and artwork bleed coverage require operator proof.", true),
        ToolSchemas.Tool<BusinessCardReadArgs>("print.cards.read", "Read bounded chunks of this review's PDF, editable card project, CSV/XLSX tables or JSON record. Original source is preserved. No arbitrary paths or automatic printing; verify reconstructed length/hash.", true),
    };

    /// <summary>
    /// Tabular writes only to files, so the table goes to a uniquely named temporary file under
    /// WorkflowRoot, is read back into memory and is always deleted afterwards.
    /// </summary>
    byte[] CardTableBytes(Table table, bool excel, System.Threading.CancellationToken token)
    {
        var temporary = Path.Combine(store.WorkflowRoot, "card-interchange-" + Guid.NewGuid().ToString("N") + (excel ? ".xlsx" : ".csv"));
        try
        {
            if (excel) Tabular.WriteXlsx(temporary, table, token);
            else Tabular.WriteCsv(temporary, table, true, token);
            return File.ReadAllBytes(temporary);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Imposes the cards and retains, in one revision, the sheet PDF, request and placement tables
    /// as CSV and XLSX, the card project and a review record listing all their ids. The job's
    /// current source stays unchanged.
    /// </summary>
    object PrepareBusinessCards(BusinessCardPrepareArgs a, System.Threading.CancellationToken token)
    {
        var job = store.Mutate(a.JobId, a.ExpectedRevision, a.IdempotencyKey, JobStore.Fingerprint("print.cards.prepare", a), "print.cards.prepare", edit =>
        {
            var current = store.Revision(a.JobId, a.ExpectedRevision);
            var source = Source(current);
            var plan = BusinessCards.Prepare(source, a.Settings, a.Requests, token);
            token.ThrowIfCancellationRequested();
            var pdf = edit.Add("business-cards.pdf", "business-card-pdf", "application/pdf", plan.PdfBytes());
            var requestTable = BusinessCards.RequestTable(a.Requests);
            var positionTable = BusinessCards.PositionTable(plan);
            var requestCsv = edit.Add("card-requests.csv", "business-card-requests-csv", "text/csv", CardTableBytes(requestTable, false, token));
            var requestExcel = edit.Add("card-requests.xlsx", "business-card-requests-excel", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", CardTableBytes(requestTable, true, token));
            var positionCsv = edit.Add("card-placements.csv", "business-card-positions-csv", "text/csv", CardTableBytes(positionTable, false, token));
            var positionExcel = edit.Add("card-placements.xlsx", "business-card-positions-excel", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", CardTableBytes(positionTable, true, token));
            // Project saving also works through a file, so it uses the same
            // temporary-file-and-delete pattern as the tables.
            var projectPath = Path.Combine(store.WorkflowRoot, "card-project-" + Guid.NewGuid().ToString("N") + ".cardsjob");
            byte[] project;
            try { BusinessCards.SaveProject(projectPath, source, plan.Specification, token); project = File.ReadAllBytes(projectPath); }
            finally { if (File.Exists(projectPath)) File.Delete(projectPath); }
            var projectArtifact = edit.Add("business-cards.cardsjob", "business-card-project", "application/zip", project);
            // The record stores the revision being created, the source id and hash, each artifact
            // id, the PDF hash, page and sheet counts, blank positions and per-card totals; later
            // reads check against these.
            var review = new BusinessCardRetained(1, current.Id, edit.Job.Revision, current.SourceArtifactId, source.Sha256, plan.Specification, pdf.Id, pdf.Sha256, projectArtifact.Id, requestCsv.Id, requestExcel.Id, positionCsv.Id, positionExcel.Id, plan.PdfPages, plan.PhysicalSheets, plan.BlankCardPositions, plan.Totals.ToArray());
            edit.Add("business-card-review.json", "business-card-review", "application/json", JsonSerializer.SerializeToUtf8Bytes(review, ControlJson.Options));
            edit.Explain("Exact quantities reconciled in retained imposed PDF. Original card artwork remains current; do not impose the prepared sheet PDF again. Proof selected duplex flip edge before physical production.");
        }, token);
        // The new review is returned through ReadCardReview, so the response already passed the
        // same consistency checks that inspect and read apply.
        var artifact = job.Artifacts.Single(x => x.Role == "business-card-review" && x.CreatedInRevision == job.Revision);
        return new { jobId = job.Id, revision = job.Revision, reviewArtifactId = artifact.Id, review = ReadCardReview(job, artifact.Id), readOnly = false };
    }

    /// <summary>
    /// Loads a card review and refuses it unless it is internally consistent and every artifact it
    /// names belongs to the same prepare revision.
    /// </summary>
    BusinessCardRetained ReadCardReview(SuiteJob job, string id)
    {
        var artifact = job.Artifacts.SingleOrDefault(x => x.Id == id && x.Role == "business-card-review")
            ?? throw new ControlException("CARD_REVIEW", "Choose a retained card review from this job.", 400);
        var review = JsonSerializer.Deserialize<BusinessCardRetained>(store.Bytes(job, id), ControlJson.Options)
            ?? throw new ControlException("CARD_REVIEW", "Missing card review.", 400);
        // PdfSides must be 1–2000, totals must have 1–100 entries, and every entry's Requested
        // count must equal its Placed count.
        if (review.Version != 1 || review.JobId != job.Id || review.PrepareRevision != artifact.CreatedInRevision || review.PdfSides is < 1 or > 2000 || review.Totals.Length is < 1 or > 100 || review.Totals.Any(t => t.Requested != t.Placed))
            throw new ControlException("CARD_REVIEW", "Retained card review is inconsistent.", 400);
        (string part, string role)[] parts = [(review.PdfId, "business-card-pdf"), (review.ProjectId, "business-card-project"), (review.RequestsCsvId, "business-card-requests-csv"), (review.RequestsExcelId, "business-card-requests-excel"), (review.PositionsCsvId, "business-card-positions-csv"), (review.PositionsExcelId, "business-card-positions-excel")];
        foreach (var (part, role) in parts)
            if (!job.Artifacts.Any(a => a.Id == part && a.Role == role && a.CreatedInRevision == review.PrepareRevision))
                throw new ControlException("CARD_REVIEW", "Retained card artifact belongs to a different review.", 400);
        // Only the sheet PDF's stored hash is compared against the hash recorded in the review.
        if (job.Artifacts.Single(a => a.Id == review.PdfId).Sha256 != review.PdfSha256)
            throw new ControlException("CARD_REVIEW", "Retained card output checksum changed.", 400);
        return review;
    }

    /// <summary>
    /// Besides the expected revision, the review must come from the current revision with an
    /// unchanged source id and hash. Any later edit makes it stale and requires a new prepare.
    /// </summary>
    object InspectBusinessCards(BusinessCardInspectArgs a, System.Threading.CancellationToken token)
    {
        var job = store.Get(a.JobId);
        Expected(job, a.ExpectedRevision);
        var review = ReadCardReview(job, a.ReviewArtifactId);
        if (review.PrepareRevision != job.Revision || review.SourceId != job.SourceArtifactId || review.SourceSha256 != Source(job).Sha256) throw new ControlException("CARD_STALE", "Source or revision changed; prepare a new card review.", 409);
        token.ThrowIfCancellationRequested();
        return new { jobId = job.Id, revision = job.Revision, reviewArtifactId = a.ReviewArtifactId, review, readOnly = true };
    }

    /// <summary>
    /// Unlike inspect, reading does not require the review's revision to be current, so the
    /// retained files of older reviews stay readable. The artifact must be the review itself or one
    /// of the six ids it lists.
    /// </summary>
    object ReadBusinessCards(BusinessCardReadArgs a, System.Threading.CancellationToken token)
    {
        if (a.Offset < 0 || a.MaxBytes is < 1 or > 262144) throw new ControlException("CARD_RANGE", "Use nonnegative offset and maxBytes 1–262144.", 400);
        var job = store.Get(a.JobId);
        var review = ReadCardReview(job, a.ReviewArtifactId);
        if (!new[]{a.ReviewArtifactId,review.PdfId,review.ProjectId,review.RequestsCsvId,review.RequestsExcelId,review.PositionsCsvId,review.PositionsExcelId}.Contains(a.ArtifactId)) throw new ControlException("CARD_ARTIFACT", "Artifact does not belong to this card review.", 400);
        var artifact = job.Artifacts.Single(x => x.Id == a.ArtifactId);
        var bytes = store.Bytes(job, a.ArtifactId);
        if (a.Offset > bytes.Length) throw new ControlException("CARD_RANGE", "Offset exceeds retained bytes.", 400);
        token.ThrowIfCancellationRequested();
        // Chunking follows the same rule as cover reads: an offset equal to the length returns
        // zero bytes with eof true.
        var count = Math.Min(a.MaxBytes, bytes.Length - a.Offset);
        return new { jobId = job.Id, artifactId = artifact.Id, artifact.Name, artifact.MediaType, artifact.Sha256, totalBytes = bytes.Length, offset = a.Offset, bytesReturned = count, eof = a.Offset + count == bytes.Length, dataBase64 = Convert.ToBase64String(bytes, a.Offset, count), readOnly = true };
    }
}
