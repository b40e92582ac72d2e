/*
 * Handles three evidence flows for a print job: complete repeat packages, scan-cleanup reviews,
 * and bounded reads of review artifacts. Every change goes through store.Mutate, which receives
 * the expected revision, an idempotency key, a fingerprint of the request and an edit callback.
 * Each callback re-reads the expected revision, validates it, adds artifacts and records an
 * explanation. Packages and scans both follow a review-then-commit order. A package preview
 * returns a fingerprint that check-in must echo, and a scan prepare stores a review JSON whose ids
 * and hashes apply re-checks. Reads return base64 slices of at most 256 KiB, limited to the ids
 * named by one review.
 */
namespace RenraVik.Control;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using DesktopInterchange;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;

public sealed partial class ControlService : IControlService, IDisposable
{
    /// <summary>
    /// Returns one slice of an artifact linked to a receipt review. For example, a 600,000-byte
    /// artifact read at offset 524288 with maxBytes 262144 gives remaining 75712, so count is 75712
    /// and eof is true.
    /// </summary>
    private object ReadReceipts(ReceiptReadArgs a, CancellationToken token)
    {
        // The range is checked before the store is touched. The maxBytes cap of 262144 is 256 ×
        // 1024, which bounds each base64 payload.
        if (a.Offset < 0 || a.MaxBytes is < 1 or > 256 * 1024)
            throw new ControlException("RECEIPT_RANGE", "Use nonnegative offset and maxBytes1–262144.");
        var job = store.Get(a.JobId);
        var review = ReadReceiptReview(job, a.ReviewArtifactId, false);
        // Only the review artifact itself and the ids it links can be read, so a caller cannot use
        // a review id to reach other artifacts of the job.
        var allowed = new[] { a.ReviewArtifactId, review.ProjectId, review.CsvId, review.ExcelId, review.HtmlId };
        if (!allowed.Contains(a.ArtifactId))
            throw new ControlException("RECEIPT_ARTIFACT", "Artifact is outside this receipt review.");
        var bytes = store.Bytes(job, a.ArtifactId);
        // An offset equal to the length is accepted and returns an empty slice with eof true.
        if (a.Offset > bytes.Length)
            throw new ControlException("RECEIPT_RANGE", "Offset exceeds artifact size.");
        // Single throws unless exactly one artifact carries this id.
        var part = job.Artifacts.Single(x => x.Id == a.ArtifactId);
        token.ThrowIfCancellationRequested();
        // remaining cannot be negative here, because the offset was already checked against the
        // length.
        int remaining = bytes.Length - a.Offset, count = Math.Min(a.MaxBytes, remaining);
        return new
        {
            artifactId = part.Id,
            part.Name,
            part.MediaType,
            part.Sha256,
            totalBytes = bytes.Length,
            offset = a.Offset,
            bytesReturned = count,
            eof = a.Offset + count == bytes.Length,
            dataBase64 = Convert.ToBase64String(bytes, a.Offset, count),
            readOnly = true
        };
    }

    /// <summary>
    /// Builds a display copy of the package commands in which any text over PackageCommandTextLimit
    /// UTF-8 bytes is blanked. Each blanked command gets an omission record holding its one-based
    /// number, exact byte length and hash. For example, an oversized command at zero-based index 2
    /// is reported as command 3. Command order and count are kept, so positions in the view still
    /// match the package.
    /// </summary>
    static (ToolRequest[] Commands, PackageCommandTextOmission[] Omissions) PackageCommandViews(ToolRequest[] commands)
    {
        var omissions = new List<PackageCommandTextOmission>();
        var items = commands.Select((command, index) =>
        {
            // The limit is measured in UTF-8 bytes, not characters. A 3,000-character text made of
            // two-byte characters counts as 6,000 bytes.
            int bytes = Encoding.UTF8.GetByteCount(command.Text);
            if (bytes <= PackageCommandTextLimit) return command;
            omissions.Add(new(index + 1, bytes, ProductionPackage.Hash(Encoding.UTF8.GetBytes(command.Text)),
                "Text exceeds the 4 KiB inline limit. Exact text remains in the downloadable package; this command view is not a complete replay record."));
            // The with expression returns a changed copy, so only the view loses its text and the
            // caller's array is left as it was.
            return command with { Text = "" };
        }).ToArray();
        return (items, omissions.ToArray());
    }

    /// <summary>
    /// Serializes the response once to measure it and rejects anything over 4 MiB with status 413.
    /// It then parses the bytes back into a JsonElement for the caller.
    /// </summary>
    static JsonElement PackageInspectionResponse(object value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, ControlJson.Options);
        if (bytes.Length > PackageInspectionResponseLimit)
            throw new ControlException("PACKAGE_RESPONSE_LIMIT", "The package inspection response exceeds 4 MiB after large command text is omitted. Download the exact retained package to inspect its complete records locally. No job changed or truncated success was returned.", 413);
        using var document = JsonDocument.Parse(bytes);
        // Clone is required because the document is disposed when the method returns, and an
        // element that was not cloned would no longer be valid.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Validates a package name and its base64 body before any package parsing happens. There are
    /// two size gates: one on the encoded string length against OfficeSourceLimit, and one on the
    /// decoded size, which must be between 1 byte and 48 MiB.
    /// </summary>
    private static byte[] PackageBytes(string name, string value)
    {
        JobEdit.ValidateName(name);
        // The name is only checked for the .renravikpack extension, case-insensitively, and is
        // never used as a path.
        if (!name.EndsWith(".renravikpack", StringComparison.OrdinalIgnoreCase))
            throw new ControlException("PACKAGE_NAME", "Use a simple .renravikpack filename; no file is read from the name.");
        if (value.Length is < 1 or > OfficeSourceLimit) throw new ControlException("PACKAGE_SIZE", "Supply a complete package up to48MiB decoded, with compact base64.", 413);
        // Convert.FromBase64String throws FormatException on malformed base64, so invalid input
        // fails here before the decoded-size check.
        var bytes = Convert.FromBase64String(value);
        if (bytes.Length is < 1 or > 48 * 1024 * 1024) throw new ControlException("PACKAGE_SIZE", "Shared complete packages must be nonempty and at most48MiB compressed.", 413);
        return bytes;
    }

    /// <summary>
    /// Inspects the package bytes and decides whether the package matches the job's current working
    /// PDF hash and layout hash. A job with no layout never matches. The fingerprint binds the
    /// workspace, job id, revision, name and package summary. A preview fingerprint therefore
    /// matches a check-in only if it is against the same revision with the same name and package
    /// content.
    /// </summary>
    private (VerifiedRepeatPackage Package, string Fingerprint, bool SourceMatches) PackageContext(SuiteJob job, string name, byte[] bytes, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var verified = RepeatPackageTransfer.Inspect(bytes);
        var source = Source(job);
        bool sourceMatches = verified.Summary.WorkingSha256 == source.Sha256 && job.Layout is not null &&
            verified.Summary.LayoutSha256 == ProductionPackage.LayoutHash(job.Layout);
        var fingerprint = JobStore.Fingerprint("complete-package-review/1", new { workspaceId = store.VerifiedWorkspaceId(), job.Id, job.Revision, name, verified.Summary });
        cancellation.ThrowIfCancellationRequested();
        return (verified, fingerprint, sourceMatches);
    }

    /// <summary>
    /// Read-only preview that never mutates the job. The expected revision is optional here, but
    /// when it is given a mismatch fails with 409. The returned reviewFingerprint is the value
    /// CheckinPackage later requires.
    /// </summary>
    private object PreviewPackage(PackagePreviewArgs args, CancellationToken cancellation)
    {
        var job = store.Get(args.JobId);
        if (args.ExpectedRevision is not null && args.ExpectedRevision != job.Revision)
            throw new ControlException("REVISION_CONFLICT", "The shared job changed. Preview its current revision before transferring a complete package.", 409);
        var context = PackageContext(job, args.Name, PackageBytes(args.Name, args.PackageBase64), cancellation);
        return new
        {
            jobId = job.Id,
            revision = job.Revision,
            package = context.Package.Summary,
            matchesCurrentArtworkAndLayout = context.SourceMatches,
            replacesWorkingSnapshot = !context.SourceMatches,
            reviewFingerprint = context.Fingerprint,
            notice = "PRIVATE complete repeat package: contains working/original artwork, production assumptions, recorded proof/approval and recipe assets when present. Approval is operator-supplied evidence, not authenticated customer identity. No recipe execution, live sync, printer dispatch or production release."
        };
    }

    /// <summary>
    /// Stores a reviewed package as a new revision. First it decodes the bytes and builds an
    /// idempotency fingerprint from the package hash and acknowledgement inputs. Inside the Mutate
    /// callback it recomputes the review context against the expected revision and rejects the call
    /// unless the acknowledgement is set and the fingerprint matches what preview returned. Only
    /// then does it add the package, set the package's working PDF as the source, set the layout
    /// and write a transfer journal.
    /// </summary>
    private SuiteJob CheckinPackage(PackageCheckinArgs args, CancellationToken cancellation)
    {
        var bytes = PackageBytes(args.Name, args.PackageBase64);
        var restoreFingerprint = JobStore.Fingerprint("packages.checkin", new { args.JobId, args.ExpectedRevision, args.Name, packageSha256 = ProductionPackage.Hash(bytes), args.ReviewFingerprint, args.ReviewAcknowledged });
        return store.Mutate(args.JobId, args.ExpectedRevision, args.IdempotencyKey, restoreFingerprint, "packages.checkin", edit =>
        {
            // Reads the expected revision rather than the latest one, so the recomputed
            // fingerprint covers the same revision the preview did.
            var current = store.Revision(args.JobId, args.ExpectedRevision);
            var reviewed = PackageContext(current, args.Name, bytes, cancellation);
            if (!args.ReviewAcknowledged || args.ReviewFingerprint != reviewed.Fingerprint)
                throw new ControlException("PACKAGE_REVIEW", "Review and acknowledge this exact package, destination job and input revision before checking it in. No shared revision was saved.", 409);
            var package = reviewed.Package.Package;
            SuiteArtifact? reusedDesign = null;
            // The existing Designer artifact is carried over only when the package's working PDF
            // has the same hash as the current source and the job has a design id. In every other
            // case edit.Design is not called.
            if (Source(current).Sha256 == package.Working.Sha256 && current.DesignArtifactId is { } designId)
            {
                // The linked design id must resolve to exactly one artifact with role design,
                // otherwise the check-in stops with 409 before anything is added.
                reusedDesign = current.Artifacts.SingleOrDefault(a => a.Id == designId && a.Role == "design") ?? throw new ControlException("DESIGN_LINK_INVALID", "The active Designer association is inconsistent. Recover an intact shared revision first.", 409);
                store.Bytes(current, reusedDesign.Id);
            }
            // Artifacts are added before the source and layout are set, so the journal can record
            // both the new package id and the new working id.
            var packageArtifact = edit.Add(args.Name, "repeat-package-complete", "application/zip", bytes);
            var working = edit.Add("package-working.pdf", "artwork", "application/pdf", package.Working.SourceBytes());
            edit.Source(working);
            if (reusedDesign is not null) edit.Design(reusedDesign);
            edit.Layout(package.Manifest.Job.Layout);
            const string disclosure = "Complete repeat package checked in as a deliberate PDF/layout revision. All package records retained; operator attestation is not authenticated customer approval. No recipes executed, no live sync. ";
            // The journal records the input revision, the new revision, the package and working
            // ids, the optional design id, the summary and the review fingerprint. InspectPackage
            // later checks the package against these values.
            var journal = new PackageTransferJournal(
                "RenraVik.PackageTransfer/1", current.Id, current.Revision, edit.Job.Revision, packageArtifact.Id, reviewed.Package.Summary,
                reviewed.Fingerprint, working.Id, reusedDesign?.Id,
                "Exact complete package retained; package production/proof/approval/recipes remain inside that immutable artifact, not live shared settings. Changed artwork clears active Designer association. Prior sources/designs/packages/outputs remain history. PRIVATE complete repeat package: contains working/original artwork, production assumptions, recorded proof/approval and recipe assets when present. Approval is operator-supplied evidence, not authenticated customer identity. No recipe execution, live sync, printer dispatch or production release.");
            edit.Add("package-transfer.json", "package-transfer-journal", "application/json", JsonSerializer.SerializeToUtf8Bytes(journal, ControlJson.Options));
            // This is the last cancellation point before the explanation is recorded.
            cancellation.ThrowIfCancellationRequested();
            edit.Explain(disclosure + (reusedDesign is null ? "No active Designer association." : "Verified matching Designer association retained."));
        }, cancellation);
    }

    /// <summary>
    /// Inspects a retained package in the latest revision or in an explicitly requested earlier
    /// one. Both package roles are accepted, but only the repeat-package-complete role is
    /// cross-checked against the journal written in the revision that created it.
    /// </summary>
    private object InspectPackage(PackageInspectArgs args, CancellationToken cancellation)
    {
        var job = store.Get(args.JobId);
        var target = args.Revision is { } requested ? store.Revision(args.JobId, requested) : job;
        var artifact = target.Artifacts.SingleOrDefault(a => a.Id == args.ArtifactId)
            ?? throw new ControlException("ARTIFACT_NOT_FOUND", "Choose a complete repeat package retained in the selected job revision.", 404);
        if (artifact.Role is not ("repeat-package-complete" or "repeat-package") || artifact.MediaType != "application/zip")
            throw new ControlException("PACKAGE_ARTIFACT", "This artifact is not a retained complete repeat package.", 409);
        var verified = RepeatPackageTransfer.Inspect(store.Bytes(target, artifact.Id));
        if (artifact.Role == "repeat-package-complete")
        {
            // The journal is looked up in the artifact's creation revision, because that is where
            // CheckinPackage wrote the package and its journal together.
            var origin = store.Revision(target.Id, artifact.CreatedInRevision);
            var journalArtifact = origin.Artifacts.SingleOrDefault(a => a.CreatedInRevision == artifact.CreatedInRevision && a.Role == "package-transfer-journal")
                ?? throw new ControlException("PACKAGE_JOURNAL", "The immutable package transfer journal is missing. Restore the intact shared revision.", 409);
            var journal = JsonSerializer.Deserialize<PackageTransferJournal>(store.Bytes(origin, journalArtifact.Id), ControlJson.Options);
            // Every condition must hold or the inspection fails with 409. The journal must name
            // this artifact, the origin revision's source, this job and the origin revision. Its
            // six summary hashes must equal those from re-inspecting the stored bytes. The
            // origin's saved source and configured layout must hash to the package's working and
            // layout hashes.
            if (journal is null || journal.PackageArtifactId != artifact.Id || journal.SourceArtifactId != origin.SourceArtifactId ||
                journal.JobId != target.Id || journal.Revision != origin.Revision ||
                journal.Summary.PackageSha256 != verified.Summary.PackageSha256 || journal.Summary.ManifestSha256 != verified.Summary.ManifestSha256 ||
                journal.Summary.DetailsSha256 != verified.Summary.DetailsSha256 || journal.Summary.CommandsSha256 != verified.Summary.CommandsSha256 ||
                journal.Summary.WorkingSha256 != verified.Summary.WorkingSha256 || journal.Summary.LayoutSha256 != verified.Summary.LayoutSha256 ||
                Source(origin).Sha256 != verified.Summary.WorkingSha256 || ProductionPackage.LayoutHash(Configured(origin)) != verified.Summary.LayoutSha256)
                throw new ControlException("PACKAGE_JOURNAL", "Package, journal and saved working revision no longer agree. No production record was accepted.", 409);
        }
        cancellation.ThrowIfCancellationRequested();
        // Large command texts are blanked only in the response. Command hashes in the summary are
        // computed from the package itself, not from this view.
        var views = PackageCommandViews(verified.Package.Manifest.Job.Commands);
        cancellation.ThrowIfCancellationRequested();

        // A candidate with no layout never matches.
        bool Matches(SuiteJob candidate) =>
            verified.Summary.WorkingSha256 == Source(candidate).Sha256 && candidate.Layout is not null &&
            verified.Summary.LayoutSha256 == ProductionPackage.LayoutHash(candidate.Layout);

        // Finishing is removed from the production details and returned separately as
        // retainedFinishing. Matching is checked against both the viewed and the latest revision,
        // so an older package can match what is viewed while matchesLatestArtworkAndLayout is
        // false.
        return PackageInspectionResponse(new
        {
            jobId = target.Id,
            revision = target.Revision,
            artifactId = artifact.Id,
            package = verified.Summary,
            production = verified.Package.Manifest.Details with { Finishing = null },
            commands = views.Commands,
            commandTextOmissions = views.Omissions,
            commandsAreComplete = views.Omissions.Length == 0,
            commandTextInlineLimitBytes = PackageCommandTextLimit,
            commandsNotice = "Command text over 4 KiB UTF-8 is omitted from these views, with one-based command number, exact byte length and SHA-256 below. Empty omitted text is not the original value. Download the exact package for complete replay records. package.commandsSha256 still covers all full hydrated canonical commands.",
            retainedFinishing = verified.Package.Manifest.Finishing,
            matchesViewedArtworkAndLayout = Matches(target),
            matchesLatestArtworkAndLayout = Matches(job),
            latestRevision = job.Revision,
            approvalScope = "Approval, if present, belongs only to the exact package artwork/layout/proof. A nonmatching shared revision does not inherit it. Opening an earlier package restores an explicitly detached historical job.",
            notice = "PRIVATE complete repeat package: contains working/original artwork, production assumptions, recorded proof/approval and recipe assets when present. Approval is operator-supplied evidence, not authenticated customer identity. No recipe execution, live sync, printer dispatch or production release."
        });
    }

    /// <summary>
    /// Declares the four scan-cleanup tools. The last argument is true only for inspect and read,
    /// whose handlers here never call store.Mutate.
    /// </summary>
    static ControlTool[] ScanBatchTools() =>
    [
        ToolSchemas.Tool<ScanBatchPrepareArgs>("pdf.scan_cleanup.prepare", "Prepare a local Windows-rendered scan batch from current PDF source. Explicit settings include selected pages, DPI72–400, manual/estimated per-page deskew, clockwise quarter-turns, brightness/contrast/threshold and physical crop margins. Retains exact original plus editable project, candidate PDF and complete settings/report CSV/XLSX. Text/vector flattening needs explicit options.allowFlatten; annotations/tags are held.16MiB input,24pages. No current-source mutation or physical printing.", false),
        ToolSchemas.Tool<ScanBatchInspectArgs>("pdf.scan_cleanup.inspect", "Inspect the current retained scan candidate, individual applied angles, heuristic evidence, pixel and physical dimensions. Estimates are not OCR confidence; inspect fine text and margins before apply.", true),
        ToolSchemas.Tool<ScanBatchApplyArgs>("pdf.scan_cleanup.apply", "Apply the exact current retained candidate as a new job revision only after reviewAcknowledged=true and matching candidateSha256. Source/revision guards reject stale work; jobs.restore can undo. Flattening loses searchable text, vectors and spot detail. Not secure redaction.", false),
        ToolSchemas.Tool<ScanBatchReadArgs>("pdf.scan_cleanup.read", "Download bounded chunks of this review's retained project/PDF/settings/report artifacts, including historical reviews. No arbitrary filesystem paths or unrelated artifacts.", true)
    ];

    /// <summary>
    /// Tabular writes to a file, so each table goes through a uniquely named temporary file under
    /// WorkflowRoot and is read back as bytes. The finally block deletes the file on success,
    /// failure or cancellation alike.
    /// </summary>
    byte[] ScanTableBytes(Table table, bool excel, CancellationToken token)
    {
        var path = Path.Combine(store.WorkflowRoot, "scan-table-" + Guid.NewGuid().ToString("N") + (excel ? ".xlsx" : ".csv"));
        try
        {
            if (excel) Tabular.WriteXlsx(path, table, token);
            else Tabular.WriteCsv(path, table, true, token);
            return File.ReadAllBytes(path);
        }
        finally { if (File.Exists(path)) File.Delete(path); }
    }

    /// <summary>
    /// Prepares a cleanup candidate as a new revision without changing the job's source. The worker
    /// is awaited synchronously inside the Mutate callback, and its result is checked against the
    /// project. The callback then stores the project, candidate PDF, settings and report tables in
    /// CSV and XLSX form, and a review JSON. After Mutate returns, the review created in that new
    /// revision is located and re-validated for the response.
    /// </summary>
    private object PrepareScanBatch(ScanBatchPrepareArgs a, CancellationToken token)
    {
        var job = store.Mutate(a.JobId, a.ExpectedRevision, a.IdempotencyKey, JobStore.Fingerprint("pdf.scan_cleanup.prepare", a), "pdf.scan_cleanup.prepare", edit =>
        {
            var current = store.Revision(a.JobId, a.ExpectedRevision);
            var source = Source(current);
            var project = ScanBatch.Create(source, "Current-job-source.pdf");
            project = ScanBatch.Change(project, a.Options, 0);
            var candidate = ScanBatchWorker.Prepare(project, token).GetAwaiter().GetResult();
            ScanBatch.CheckPrepared(project, candidate);
            token.ThrowIfCancellationRequested();
            // All six artifacts are added in the same edit, so they share one creation revision.
            // ReadScanBatchReview depends on that.
            var projectArtifact = edit.Add("Cleanup.scanbatch", "scanbatch-project", "application/json", ScanBatch.Serialize(project));
            var pdfArtifact = edit.Add("Cleaned-candidate.pdf", "scanbatch-pdf", "application/pdf", candidate.Pdf);
            var csv = edit.Add("Cleanup-settings.csv", "scanbatch-settings-csv", "text/csv", ScanTableBytes(ScanBatch.SettingsTable(project), false, token));
            var xlsx = edit.Add("Cleanup-settings.xlsx", "scanbatch-settings-excel", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ScanTableBytes(ScanBatch.SettingsTable(project), true, token));
            var reportCsv = edit.Add("Cleanup-result.csv", "scanbatch-report-csv", "text/csv", ScanTableBytes(ScanBatch.ReportTable(candidate), false, token));
            var reportXlsx = edit.Add("Cleanup-result.xlsx", "scanbatch-report-excel", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", ScanTableBytes(ScanBatch.ReportTable(candidate), true, token));
            // Only the project and PDF hashes are stored in the review. The other four artifacts
            // are tied to the review by id, role and creation revision.
            var retained = new ScanBatchRetained(1, current.Id, edit.Job.Revision, current.SourceArtifactId, source.Sha256,
                projectArtifact.Id, projectArtifact.Sha256, pdfArtifact.Id, pdfArtifact.Sha256, csv.Id, xlsx.Id, reportCsv.Id, reportXlsx.Id, candidate.Pages);
            edit.Add("Cleanup-review.json", "scanbatch-review", "application/json", JsonSerializer.SerializeToUtf8Bytes(retained, ControlJson.Options));
            edit.Explain("Original source retained; candidate not applied. Review actual raster dimensions, content loss and every corrected page. No printer contacted.");
        }, token);
        // Exactly one scanbatch-review artifact must have been created in the returned revision.
        var review = job.Artifacts.Single(x => x.CreatedInRevision == job.Revision && x.Role == "scanbatch-review");
        return new { jobId = job.Id, revision = job.Revision, reviewArtifactId = review.Id, review = ReadScanBatchReview(job, review.Id) };
    }

    /// <summary>
    /// Loads a scan review and rejects it unless every check passes. The artifact must have the
    /// review role. The version must be 1 and the job id must match. The prepared revision must
    /// equal the artifact's creation revision, and the review must have 1–24 pages. An artifact
    /// with the recorded source id and hash must still exist in the job.
    /// </summary>
    ScanBatchRetained ReadScanBatchReview(SuiteJob job, string id)
    {
        var part = job.Artifacts.SingleOrDefault(x => x.Id == id && x.Role == "scanbatch-review") ?? throw new ControlException("SCAN_REVIEW", "Choose a scan-cleanup review belonging to this job.");
        var review = JsonSerializer.Deserialize<ScanBatchRetained>(store.Bytes(job, id), ControlJson.Options) ?? throw new ControlException("SCAN_REVIEW", "Missing scan review.");
        if (review.Version != 1 || review.JobId != job.Id || review.PreparedRevision != part.CreatedInRevision || review.Pages is null ||
            review.Pages.Length is < 1 or > 24 || !job.Artifacts.Any(x => x.Id == review.SourceId && x.Sha256 == review.SourceSha256))
            throw new ControlException("SCAN_REVIEW", "Invalid scan source or review identity.");
        // Each linked id must have its expected role and the review's prepared revision, so ids
        // taken from another review are refused.
        foreach (var (art,role) in new[] { (review.ProjectId,"scanbatch-project"), (review.PdfId,"scanbatch-pdf"), (review.SettingsCsvId,"scanbatch-settings-csv"),
            (review.SettingsExcelId,"scanbatch-settings-excel"), (review.ReportCsvId,"scanbatch-report-csv"), (review.ReportExcelId,"scanbatch-report-excel") })
            if (!job.Artifacts.Any(x => x.Id == art && x.Role == role && x.CreatedInRevision == review.PreparedRevision)) throw new ControlException("SCAN_REVIEW", "Artifact belongs to another scan review.");
        // The recorded hashes are compared with the stored artifact metadata. Apply separately
        // rehashes the PDF bytes themselves.
        if (job.Artifacts.Single(x => x.Id == review.ProjectId).Sha256 != review.ProjectSha256 || job.Artifacts.Single(x => x.Id == review.PdfId).Sha256 != review.PdfSha256)
            throw new ControlException("SCAN_REVIEW", "Retained scan artifact checksum mismatch.");
        return review;
    }

    /// <summary>
    /// Accepts a review only if it was prepared in the job's current revision and the source id and
    /// hash are unchanged. Prepare itself creates a revision, so any later revision makes the
    /// review stale, even one that did not touch the source.
    /// </summary>
    void CurrentScan(SuiteJob job, ScanBatchRetained review)
    {
        if (review.PreparedRevision != job.Revision || review.SourceId != job.SourceArtifactId || review.SourceSha256 != Source(job).Sha256)
            throw new ControlException("SCAN_STALE", "Source or revision changed. Prepare a new scan-cleanup review.", 409);
    }

    /// <summary>
    /// Read-only view of a review that passes both the identity checks and the currency check.
    /// </summary>
    private object InspectScanBatch(ScanBatchInspectArgs a, CancellationToken token)
    {
        var job = store.Get(a.JobId); Expected(job, a.ExpectedRevision);
        var review = ReadScanBatchReview(job, a.ReviewArtifactId);
        CurrentScan(job, review);
        token.ThrowIfCancellationRequested();
        return new { jobId = job.Id, revision = job.Revision, reviewArtifactId = a.ReviewArtifactId, review, readOnly = true };
    }

    /// <summary>
    /// Adopts the stored candidate PDF artifact as the new source, reusing the existing artifact
    /// instead of adding new bytes. Before that, the review must still be current and acknowledged
    /// with the exact candidate hash. The stored bytes must rehash to that value, and the project
    /// must pass CheckPrepared against them.
    /// </summary>
    private object ApplyScanBatch(ScanBatchApplyArgs a, CancellationToken token)
    {
        var job = store.Mutate(a.JobId, a.ExpectedRevision, a.IdempotencyKey, JobStore.Fingerprint("pdf.scan_cleanup.apply", a), "pdf.scan_cleanup.apply", edit =>
        {
            var current = store.Revision(a.JobId, a.ExpectedRevision);
            var review = ReadScanBatchReview(current, a.ReviewArtifactId);
            CurrentScan(current, review);
            if (!a.ReviewAcknowledged || a.CandidateSha256 != review.PdfSha256) throw new ControlException("SCAN_REVIEW", "Review and acknowledge the exact current scan candidate checksum.", 409);
            var part = current.Artifacts.Single(x => x.Id == review.PdfId);
            var pdf = store.Bytes(current, part.Id);
            // This compares the bytes themselves, not just the recorded metadata hash checked
            // while reading the review.
            if (ScanBatch.Hash(pdf) != review.PdfSha256) throw new ControlException("SCAN_REVIEW", "Candidate bytes changed.");
            var prepared = ScanBatch.Read(store.Bytes(current, review.ProjectId));
            // Builds a prepared record from the stored project's own id, revision, source hash and
            // settings hash together with the stored PDF and pages, so CheckPrepared compares the
            // project with the candidate.
            ScanBatch.CheckPrepared(prepared, new ScanBatchPrepared(prepared.Id, prepared.Revision, prepared.SourceSha256, ScanBatch.SettingsHash(prepared.Options), pdf, review.PdfSha256, review.Pages));
            token.ThrowIfCancellationRequested();
            edit.Source(part);
            // The apply record stores the acknowledged hash and the project's options next to the
            // new source.
            edit.Add("Cleanup-apply.json", "scanbatch-apply", "application/json", JsonSerializer.SerializeToUtf8Bytes(new { a.ReviewArtifactId, a.CandidateSha256, exactCandidateReused=true, prepared.Options }, ControlJson.Options));
            edit.Explain("Exact reviewed scan candidate adopted; original retained. Use jobs.restore to undo. Not secure redaction or print certification.");
        }, token);
        return new { jobId = job.Id, revision = job.Revision, job.SourceArtifactId, exactCandidateReused = true };
    }

    /// <summary>
    /// Works the same way as ReadReceipts over the seven ids of a scan review. CurrentScan is not
    /// called here, so older reviews stay readable after the job moves on.
    /// </summary>
    private object ReadScanBatch(ScanBatchReadArgs a, CancellationToken token)
    {
        if (a.Offset < 0 || a.MaxBytes is < 1 or > 256 * 1024) throw new ControlException("SCAN_RANGE", "Use nonnegative offset and maxBytes1–262144.");
        var job = store.Get(a.JobId);
        var review = ReadScanBatchReview(job, a.ReviewArtifactId);
        if (!new[] { a.ReviewArtifactId, review.ProjectId, review.PdfId, review.SettingsCsvId, review.SettingsExcelId, review.ReportCsvId, review.ReportExcelId }.Contains(a.ArtifactId))
            throw new ControlException("SCAN_ARTIFACT", "Artifact is outside this scan review.");
        var bytes = store.Bytes(job, a.ArtifactId); if (a.Offset > bytes.Length) throw new ControlException("SCAN_RANGE", "Offset exceeds artifact size.");
        var part = job.Artifacts.Single(x => x.Id == a.ArtifactId); token.ThrowIfCancellationRequested();
        // The offset check above guarantees this count is between 0 and MaxBytes.
        int count = Math.Min(a.MaxBytes, bytes.Length - a.Offset);
        return new { artifactId=part.Id,part.Name,part.MediaType,part.Sha256,totalBytes=bytes.Length,offset=a.Offset,bytesReturned=count,eof=a.Offset+count==bytes.Length,dataBase64=Convert.ToBase64String(bytes,a.Offset,count),
            readOnly=true };
    }

    /// <summary>
    /// Declares the three screenshot-guide tools. As with the scan tools, the last argument is true
    /// only for inspect and read.
    /// </summary>
    static ControlTool[] ScreenshotGuideTools() =>
    [
        ToolSchemas.Tool<ScreenshotPrepareArgs>("screenshots.guide.prepare", "Prepare a numbered screenshot guide from an explicit version 1 embedded PNG guide or one synthetic example index 0–2. Titles, captions, relative rectangle annotations and order are retained in the editable project. PDF/HTML render annotations; DOCX embeds original images and editable annotation coordinate text. CSV/XLSX carries Position,Id,Title,Caption only. Produces retained artifacts in one idempotent revision without changing current PDF source. Never captures the desktop or contacts another application.", false),
        ToolSchemas.Tool<ScreenshotInspectArgs>("screenshots.guide.inspect", "Inspect a retained screenshot-guide review bound to the current job revision. No claim of evidence authenticity, redaction, OCR or live application interaction.", true),
        ToolSchemas.Tool<ScreenshotReadArgs>("screenshots.guide.read", "Read bounded chunks of this review's PDF, DOCX, HTML, editable project, CSV/XLSX table or review metadata. Artifact IDs are scoped to this review; no arbitrary paths or desktop capture.", true)
    ];
}
