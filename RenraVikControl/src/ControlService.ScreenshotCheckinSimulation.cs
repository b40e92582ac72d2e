/*
 * Builds, verifies and serves screenshot-guide outputs, checks in edited PDFs as new job
 * revisions, describes tool input schemas, passes simulated printer profile and stock requests to
 * the simulator, and prepares size-limited PDF parts. Every mutating operation goes through
 * store.Mutate with an expected revision, an idempotency key and a fingerprint of the request, and
 * adds its artifacts inside the edit callback. Each prepare step writes a JSON review artifact
 * that records the IDs and hashes of its outputs. The inspect and read paths reload that review
 * and recheck it against the job's artifact list before returning anything. Read methods return
 * base64 chunks of stored artifact bytes, never filesystem paths.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenraVik.Core;
using DesktopInterchange;
using RenraVik.Workflow;

namespace RenraVik.Control;


public sealed partial class ControlService : IControlService, IDisposable
{
    /// <summary>
    /// Renders a steps table to CSV or XLSX bytes by writing a uniquely named temporary file under
    /// the workflow root and reading it back. The finally block removes the file whether writing
    /// succeeded, failed or was cancelled. A GUID in the name keeps concurrent calls from sharing a
    /// file.
    /// </summary>
    private byte[] ScreenshotTableBytes(
        DesktopInterchange.Table table,
        bool excel,
        System.Threading.CancellationToken token)
    {
        // The extension follows the excel flag, for example "screenshot-table-<32 hex
        // digits>.xlsx" when excel is true.
        var path = System.IO.Path.Combine(
            store.WorkflowRoot,
            $"screenshot-table-{Guid.NewGuid():N}{(excel ? ".xlsx" : ".csv")}");
        try
        {
            if (excel)
            {
                DesktopInterchange.Tabular.WriteXlsx(path, table, token);
            }
            else
            {
                // dataIsValues is passed as false for the CSV form; the XLSX call takes no such
                // flag.
                DesktopInterchange.Tabular.WriteCsv(
                    path,
                    table,
                    dataIsValues: false,
                    token);
            }

            return File.ReadAllBytes(path);
        }
        finally
        {
            // The Exists check covers writers that fail before creating the file.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }

    /// <summary>
    /// Produces a screenshot guide in six formats plus a JSON review, all inside one job mutation,
    /// and returns the review as read back through ReadScreenshotReview. The caller supplies either
    /// an embedded guide or an example index.
    /// </summary>
    private object PrepareScreenshotGuide(
        ScreenshotPrepareArgs a,
        System.Threading.CancellationToken token)
    {
        // The comparison is true when both inputs are absent (true == true) or both are present
        // (false == false), so only exactly one of Guide or ExampleIndex passes.
        if ((a.Guide is null) == !a.ExampleIndex.HasValue)
        {
            throw new ControlException(
                "SCREENSHOT_INPUT",
                "Supply exactly one embedded Guide or ExampleIndex 0–2.",
                400);
        }

        // When Guide is null the check above guarantees ExampleIndex has a value, so the
        // null-forgiving Value is reached only with an index.
        var guide = a.Guide ??
                    RenraVik.Pdf.ScreenshotExamples.Create(a.ExampleIndex!.Value);
        // The guide is validated before the mutation begins, so a rejected guide never opens an
        // edit.
        RenraVik.Pdf.ScreenshotGuides.Validate(guide, true);
        // The fingerprint is taken over the whole argument record. A retry with the same key must
        // therefore repeat the same guide or example index.
        var job = store.Mutate(
            a.JobId,
            a.ExpectedRevision,
            a.IdempotencyKey,
            JobStore.Fingerprint(
                "screenshots.guide.prepare",
                a),
            "screenshots.guide.prepare",
            edit =>
            {
                // All six outputs are generated before the first edit.Add. A cancellation between
                // the generation steps stops the callback before any artifact has been added to
                // the edit.
                var pdf = RenraVik.Pdf.ScreenshotGuides.Pdf(
                    guide,
                    cancellationToken: token);
                token.ThrowIfCancellationRequested();
                var docx = RenraVik.Pdf.ScreenshotGuides.Docx(guide);
                token.ThrowIfCancellationRequested();
                var html = RenraVik.Pdf.ScreenshotGuides.Html(guide);
                token.ThrowIfCancellationRequested();
                var table = RenraVik.Pdf.ScreenshotGuides.StepsTable(guide);
                // The same table object feeds both the CSV and the XLSX export, so the two files
                // list the same steps.
                var csv = ScreenshotTableBytes(
                    table,
                    false,
                    token);
                var excel = ScreenshotTableBytes(
                    table,
                    true,
                    token);
                token.ThrowIfCancellationRequested();
                var pdfArtifact = edit.Add(
                    "Screenshot-guide.pdf",
                    "screenshot-guide-pdf",
                    "application/pdf",
                    pdf);
                var docxArtifact = edit.Add(
                    "Screenshot-guide.docx",
                    "screenshot-guide-docx",
                    "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                    docx);
                var htmlArtifact = edit.Add(
                    "Screenshot-guide.html",
                    "screenshot-guide-html",
                    "text/html",
                    html);
                var csvArtifact = edit.Add(
                    "Screenshot-steps.csv",
                    "screenshot-guide-csv",
                    "text/csv",
                    csv);
                var excelArtifact = edit.Add(
                    "Screenshot-steps.xlsx",
                    "screenshot-guide-excel",
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    excel);
                // The serialized guide is stored as its own project artifact. Its ID goes into the
                // review, so the review can later be tied back to its exact input.
                var project = edit.Add(
                    "Screenshot-guide.screenshotjob",
                    "screenshot-guide-project",
                    "application/json",
                    JsonSerializer.SerializeToUtf8Bytes(guide));
                // The review record is the anchor for later verification. It holds version 1, the
                // job ID, the revision being written, the guide hash, all six artifact IDs, the
                // PDF SHA-256 and the step count. ReadScreenshotReview rejects the review if any
                // of these stop matching the job.
                var retained = new ScreenshotRetained(
                    1,
                    edit.Job.Id,
                    edit.Job.Revision,
                    RenraVik.Pdf.ScreenshotGuides.Hash(guide),
                    project.Id,
                    pdfArtifact.Id,
                    docxArtifact.Id,
                    htmlArtifact.Id,
                    csvArtifact.Id,
                    excelArtifact.Id,
                    pdfArtifact.Sha256,
                    guide.Steps.Length);
                // The review is serialized with ControlJson.Options. ReadScreenshotReview
                // deserializes it with the same options, so both sides use one naming policy.
                edit.Add(
                    "Screenshot-guide-review.json",
                    "screenshot-guide-review",
                    "application/json",
                    JsonSerializer.SerializeToUtf8Bytes(retained, ControlJson.Options));
                edit.Explain(
                    "Original job source remains unchanged. Retained images may contain private material; visual rectangles are annotations, never secure redaction. Review the numbered output before sharing. No desktop capture, upload or external application action occurred.");
            },
            token);
        // Selects the review artifact created in the returned job's revision. Single throws if
        // that revision holds no review or more than one.
        var artifact = job.Artifacts.Single(x =>
            x.Role == "screenshot-guide-review" &&
            x.CreatedInRevision == job.Revision);
        return new
        {
            jobId = job.Id,
            revision = job.Revision,
            reviewArtifactId = artifact.Id,
            review = ReadScreenshotReview(job, artifact.Id),
            readOnly = false
        };
    }

    /// <summary>
    /// Loads a screenshot review and checks that it is internally consistent with the job before
    /// anyone uses its IDs. The artifact must exist with the review role. The metadata must
    /// deserialize, have version 1, name this job, and record the revision that created the review.
    /// The step count must lie between 1 and 40. Every listed output must have its expected role
    /// and be created in that same revision, and the PDF hash must still match. Any failure throws
    /// SCREENSHOT_REVIEW with status 400.
    /// </summary>
    private ScreenshotRetained ReadScreenshotReview(SuiteJob job, string id)
    {
        var review = job.Artifacts.SingleOrDefault(x =>
            x.Id == id && x.Role == "screenshot-guide-review") ??
            throw new ControlException(
                "SCREENSHOT_REVIEW",
                "Choose a screenshot review from this job.",
                400);
        // A JSON literal null deserializes to null and is rejected here, so later checks never see
        // a null record.
        var retained = JsonSerializer.Deserialize<ScreenshotRetained>(
            store.Bytes(job, id),
            ControlJson.Options) ??
            throw new ControlException(
                "SCREENSHOT_REVIEW",
                "Missing review metadata.",
                400);
        // For example, a review created in revision 7 passes only if it records PreparedRevision 7
        // and JobId equal to this job. Steps of 0 or 41 are rejected.
        if (retained.Version != 1 ||
            retained.JobId != job.Id ||
            retained.PreparedRevision != review.CreatedInRevision ||
            retained.Steps is < 1 or > 40)
        {
            throw new ControlException(
                "SCREENSHOT_REVIEW",
                "Review metadata is inconsistent.",
                400);
        }

        // Each ID is paired with the role it must carry. A PDF ID that points at the DOCX artifact
        // fails even though the artifact exists.
        var outputs = new[]
        {
            (retained.ProjectId, "screenshot-guide-project"),
            (retained.PdfId, "screenshot-guide-pdf"),
            (retained.DocxId, "screenshot-guide-docx"),
            (retained.HtmlId, "screenshot-guide-html"),
            (retained.CsvId, "screenshot-guide-csv"),
            (retained.ExcelId, "screenshot-guide-excel")
        };
        foreach (var (part, role) in outputs)
        {
            if (!job.Artifacts.Any(x =>
                    x.Id == part &&
                    x.Role == role &&
                    x.CreatedInRevision == retained.PreparedRevision))
            {
                throw new ControlException(
                    "SCREENSHOT_REVIEW",
                    "Artifact does not belong to this review.",
                    400);
            }
        }

        // Single cannot fail here, because the loop above already confirmed that an artifact with
        // PdfId exists.
        if (job.Artifacts.Single(x => x.Id == retained.PdfId).Sha256 !=
            retained.PdfSha256)
        {
            throw new ControlException(
                "SCREENSHOT_REVIEW",
                "Retained PDF hash mismatch.",
                400);
        }

        return retained;
    }

    /// <summary>
    /// Read-only view of a stored screenshot review. It checks the caller's expected revision and
    /// requires that the review was prepared in the job's current revision.
    /// </summary>
    private object InspectScreenshotGuide(
        ScreenshotInspectArgs a,
        System.Threading.CancellationToken token)
    {
        var job = store.Get(a.JobId);
        Expected(job, a.ExpectedRevision);
        var retained = ReadScreenshotReview(job, a.ReviewArtifactId);
        // A review prepared in revision 5 is reported as stale with status 409 once the job
        // reaches revision 6, even if the review's own artifacts still verify.
        if (retained.PreparedRevision != job.Revision)
        {
            throw new ControlException(
                "SCREENSHOT_STALE",
                "Job revision changed; prepare a fresh guide review.",
                409);
        }

        token.ThrowIfCancellationRequested();
        return new
        {
            jobId = job.Id,
            revision = job.Revision,
            review = retained,
            readOnly = true
        };
    }

    /// <summary>
    /// Returns one bounded base64 chunk of an artifact that belongs to a verified screenshot
    /// review. Large outputs are fetched by repeating the call with increasing offsets until eof is
    /// true.
    /// </summary>
    private object ReadScreenshotGuide(
        ScreenshotReadArgs a,
        System.Threading.CancellationToken token)
    {
        // 262144 bytes is 256 KiB per chunk. A MaxBytes of 0 or a negative offset is rejected
        // before the job is loaded.
        if (a.Offset < 0 || a.MaxBytes is < 1 or > 262144)
        {
            throw new ControlException(
                "SCREENSHOT_RANGE",
                "Use a nonnegative offset and maxBytes 1–262144.",
                400);
        }

        var job = store.Get(a.JobId);
        var retained = ReadScreenshotReview(job, a.ReviewArtifactId);
        // The readable set is the review itself plus its six recorded outputs. Any other artifact
        // in the job is refused, even one created in the same revision.
        var allowed = new[]
        {
            a.ReviewArtifactId,
            retained.ProjectId,
            retained.PdfId,
            retained.DocxId,
            retained.HtmlId,
            retained.CsvId,
            retained.ExcelId
        };
        if (!allowed.Contains(a.ArtifactId))
        {
            throw new ControlException(
                "SCREENSHOT_ARTIFACT",
                "Artifact is outside this screenshot review.",
                400);
        }

        var bytes = store.Bytes(job, a.ArtifactId);
        // An offset equal to the length is allowed and yields an empty chunk with eof true. Only
        // offsets past the end throw.
        if (a.Offset > bytes.Length)
        {
            throw new ControlException(
                "SCREENSHOT_RANGE",
                "Offset exceeds retained artifact.",
                400);
        }

        var artifact = job.Artifacts.Single(x => x.Id == a.ArtifactId);
        token.ThrowIfCancellationRequested();
        // Example: 250000 stored bytes, offset 200000, MaxBytes 100000 gives count = min(100000,
        // 50000) = 50000 and eof = (200000 + 50000 == 250000) = true.
        var count = Math.Min(a.MaxBytes, bytes.Length - a.Offset);
        return new
        {
            jobId = job.Id,
            artifactId = artifact.Id,
            artifact.Name,
            artifact.MediaType,
            artifact.Sha256,
            totalBytes = bytes.Length,
            offset = a.Offset,
            bytesReturned = count,
            eof = a.Offset + count == bytes.Length,
            dataBase64 = Convert.ToBase64String(
                bytes,
                a.Offset,
                count),
            readOnly = true
        };
    }

    /// <summary>
    /// Reports the workspace ID from store.VerifiedWorkspaceId together with a fixed API version
    /// string.
    /// </summary>
    private object WorkspaceInfo(EmptyArgs _) => new
    {
        workspaceId = store.VerifiedWorkspaceId(),
        apiVersion = "1"
    };

    /// <summary>
    /// Builds a tool definition from the generated JSON schema for T, then rewrites the shared-job
    /// fields with fixed descriptions and limits. Each property is changed only if the generated
    /// schema contains it as an object. One helper can therefore serve argument types that carry
    /// only some of these fields.
    /// </summary>
    private static ControlTool SharedJobSchema<T>(
        string name,
        string description,
        bool readOnly = false)
    {
        // The schema is parsed into a mutable JsonNode tree, because the JsonElement returned by
        // ToolSchemas is read-only.
        var schema = System.Text.Json.Nodes.JsonNode.Parse(
            ToolSchemas.Schema(typeof(T)).GetRawText())!.AsObject();
        var properties = schema["properties"]!.AsObject();
        var fields = new Dictionary<string, string>
        {
            ["jobId"] =
                "Shared job ID returned by this service. Neither a filename nor a filesystem path.",
            ["revision"] =
                "Historical immutable revision number, 1–1,000. This reads a detached snapshot; it does not change the current revision.",
            ["expectedRevision"] =
                "The current shared-job revision reviewed before saving. If an older revision was checked out, still provide the reviewed current revision; a changed job is rejected.",
            ["idempotencyKey"] =
                "1–160 printable characters. Retry the identical job/revision/name/PDF bytes/layout/note with this key to recover the existing committed revision.",
            ["name"] =
                "Simple PDF filename, up to 160 characters, for the captured edited artwork. No folders, URLs, reserved device names or ending spaces/dots.",
            ["pdfBase64"] =
                "Base64-encoded current PDF bytes, at most 256 MiB decoded and 2,000 pages. Host message limits may be lower. No file is read from the name field.",
            ["layout"] =
                "Optional layout validated against these uploaded PDF pages. Null or omission clears the prior saved layout. This saves settings; it does not certify print readiness or generate output.",
            ["note"] =
                "Optional operator description up to 2,000 characters; stored in the history and check-in journal. It is not an authenticated approval, author identity or original-file provenance."
        };
        foreach (var (property, text) in fields)
        {
            if (properties[property] is System.Text.Json.Nodes.JsonObject x)
            {
                x["description"] = text;
            }
        }
        // Both revision fields take the same bounds, 1 through SubmissionLimit.
        foreach (var property in new[] { "revision", "expectedRevision" })
        {
            if (properties[property] is System.Text.Json.Nodes.JsonObject x)
            {
                x["minimum"] = 1;
                x["maximum"] = SubmissionLimit;
            }
        }

        if (properties["pdfBase64"] is System.Text.Json.Nodes.JsonObject pdf)
        {
            pdf["contentEncoding"] = "base64";
            // The maxLength applied here is CheckinBase64Limit, the same limit Checkin enforces on
            // the encoded string.
            pdf["maxLength"] = CheckinBase64Limit;
        }

        if (properties["name"] is System.Text.Json.Nodes.JsonObject nm)
        {
            nm["maxLength"] = 160;
            // The minimum of 5 matches the shortest name Checkin accepts: one character before the
            // required ".pdf" suffix, as in "a.pdf".
            nm["minLength"] = 5;
        }

        if (properties["note"] is System.Text.Json.Nodes.JsonObject note)
        {
            note["maxLength"] = 2000;
        }

        return new ControlTool(
            name,
            description,
            JsonSerializer.SerializeToElement(schema),
            readOnly);
    }

    /// <summary>
    /// Validates a submitted edited PDF and records it as the job's new source artifact in one
    /// mutation. It keeps the current Designer document only if the bytes are identical to the
    /// current source, optionally saves a validated layout, and writes a check-in journal artifact.
    /// Cheap checks on name, note and size all run before the base64 is decoded.
    /// </summary>
    private SuiteJob Checkin(
        CheckinArgs a,
        System.Threading.CancellationToken token)
    {
        JobEdit.ValidateName(a.Name);
        // ValidateName checks the general filename rules. The extension check runs after it,
        // comparing without regard to case, so "Art.PDF" passes.
        if (!a.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            throw new ControlException(
                "PDF_NAME",
                "Name the captured edited document with a .pdf filename.",
                400);
        }
        // Carriage return, line feed and tab are the only control characters allowed in a note.
        if (a.Note.Length > 2000 ||
            a.Note.Any(c => char.IsControl(c) &&
                c is not '\r' and not '\n' and not '\t'))
        {
            throw new ControlException(
                "CHECKIN_NOTE",
                "Keep the check-in note within 2,000 characters, using ordinary text, tabs or line breaks.",
                400);
        }

        // Reject unrealistic pasted content before allocating or decoding it.
        if (a.PdfBase64.Length == 0)
        {
            throw new ControlException(
                "PDF_REQUIRED",
                "Supply the current PDF bytes as base64; a filename alone is not enough.",
                400);
        }
        // Status 413 separates oversized payloads from malformed ones. The encoded length is
        // checked before decoding so that an oversized string is never converted.
        if (a.PdfBase64.Length > CheckinBase64Limit)
        {
            throw new ControlException(
                "PDF_SIZE_LIMIT",
                "Check-in supports at most 256 MiB of PDF data. Supply compact base64 without extra whitespace.",
                413);
        }

        var bytes = Convert.FromBase64String(a.PdfBase64);
        if (bytes.Length == 0)
        {
            throw new ControlException(
                "PDF_REQUIRED",
                "Supply a non-empty PDF document.",
                400);
        }
        // The decoded size is checked again against CheckinByteLimit, because the encoded length
        // alone does not fix the decoded size.
        if (bytes.Length > CheckinByteLimit)
        {
            throw new ControlException(
                "PDF_SIZE_LIMIT",
                "Check-in supports at most 256 MiB of PDF data.",
                413);
        }

        // The fingerprint stores a SHA-256 of the PDF instead of the base64 text. A retry must
        // send identical bytes, but the fingerprint stays small.
        var sourceHash = JobStore.Hash(bytes);
        var fingerprint = JobStore.Fingerprint(
            "jobs.checkin",
            new
            {
                a.JobId,
                a.ExpectedRevision,
                a.Name,
                pdfSha256 = sourceHash,
                a.Layout,
                a.Note
            });
        try
        {
            return store.Mutate(
                a.JobId,
                a.ExpectedRevision,
                a.IdempotencyKey,
                fingerprint,
                "jobs.checkin",
                edit =>
                {
                    // Decompress/validate and impose while holding the job
                    // lock; queue/export observers never see this new source
                    // before its file and logical revision are both published.
                    var checkedIn = RenraVik.Pdf.PdfJob.FromBytes(
                        bytes,
                        a.Name);
                    // Without a layout no imposition plan is built and the saved layout is left
                    // untouched. With a layout, ValidateLayout runs first and Imposer.Create then
                    // checks it against the pages just parsed from the submitted PDF.
                    var plan = a.Layout is null
                        ? null
                        : Imposer.Create(
                            checkedIn.Pages,
                            ValidateLayout(a.Layout));

                    var before = edit.Job;
                    // Read and verify the current editable association before
                    // publishing any artifact. Unchanged source may retain its
                    // verified Designer document; changed source must not keep
                    // a now-potentially-stale editable document attached.
                    var current = store.Bytes(before, before.SourceArtifactId);
                    // Both the hash and the full byte comparison must agree before the source
                    // counts as unchanged.
                    var unchanged = sourceHash == JobStore.Hash(current) &&
                        bytes.AsSpan().SequenceEqual(current);
                    SuiteArtifact? retainedDesign = null;
                    // A design is carried forward only when the source is unchanged and the job
                    // currently records a design ID. If that ID does not resolve to a "design"
                    // artifact, the request fails with status 409 instead of silently dropping the
                    // link.
                    if (unchanged && before.DesignArtifactId is { } designId)
                    {
                        retainedDesign = before.Artifacts.SingleOrDefault(
                            artifact => artifact.Id == designId &&
                            artifact.Role == "design") ??
                            throw new ControlException(
                                "DESIGN_LINK_INVALID",
                                "The current editable design association is inconsistent. Restore an intact shared-job revision before checking in unchanged artwork.",
                                409);
                        // Read also verifies its recorded SHA-256 before reuse.
                        _ = store.Bytes(before, designId);
                    }

                    // There are three outcomes: the design is retained; the source is unchanged
                    // but no design was linked; or the source changed and the link is cleared. The
                    // chosen text goes into both the journal and the edit explanation.
                    var designRelation = retainedDesign is not null
                        ? "Active Designer document retained because the submitted PDF exactly matches the verified current artwork and the editable artifact checksum also verifies."
                        : unchanged
                            ? "No active Designer document was associated with the current source. Retained older design artifacts are history; no editable association was invented."
                            : "The PDF differs from the current artwork. Its active Designer association was cleared because arbitrary PDF edits cannot be assumed to match the editable document. Earlier editable artifacts remain in history; use jobs.restore to restore a matching earlier revision.";

                    var artifact = edit.Add(
                        a.Name,
                        "artwork",
                        "application/pdf",
                        bytes);
                    // The new artwork becomes the source. The design is set again only when
                    // retained, so a changed PDF leaves no design reassigned in this edit.
                    edit.Source(artifact);
                    if (retainedDesign is not null)
                    {
                        edit.Design(retainedDesign);
                    }

                    if (plan is not null)
                    {
                        edit.Layout(plan.Settings);
                    }

                    // Page numbers in the journal are 1-based (Index + 1). Width and height come
                    // from each page's Size().
                    var pages = checkedIn.Pages.Select(p => new
                    {
                        page = p.Index + 1,
                        widthMm = p.Size().Width,
                        heightMm = p.Size().Height,
                        pdfRotation = p.Rotation
                    }).ToArray();
                    // The journal treats edit.Job.Revision as the revision being written and
                    // records the revision one lower as the previous one. Both source hashes are
                    // kept, so the change can be audited from the journal alone.
                    var journal = new
                    {
                        version = 1,
                        operation = "jobs.checkin",
                        jobId = before.Id,
                        previousRevision = before.Revision - 1,
                        revision = before.Revision,
                        a.Note,
                        submittedName = a.Name,
                        previousSourceArtifactId = before.SourceArtifactId,
                        sourceArtifactId = artifact.Id,
                        previousSourceSha256 = JobStore.Hash(current),
                        sourceSha256 = sourceHash,
                        identicalToPreviousSource = unchanged,
                        sourceBytes = bytes.LongLength,
                        pages,
                        layout = plan?.Settings,
                        layoutWarnings = plan?.Warnings ?? Array.Empty<string>(),
                        previousDesignArtifactId = before.DesignArtifactId,
                        activeDesignArtifactId = retainedDesign?.Id,
                        designExplanation = designRelation,
                        statement =
                            "Manually supplied edited artwork captured as an immutable revision. Earlier originals, journals, designs and exports are retained unchanged. Layout validation is not production preflight, customer approval or proof that earlier exports match this new artwork."
                    };
                    edit.Add(
                        "manual-checkin.json",
                        "checkin-journal",
                        "application/json",
                        JsonSerializer.SerializeToUtf8Bytes(
                            journal,
                            ControlJson.Options));
                    // The operator note is appended to the explanation only when it contains
                    // non-whitespace text.
                    edit.Explain(
                        "Checked in " + a.Name +
                        (plan is null
                            ? "; no saved layout. "
                            : "; layout validated against submitted pages. ") +
                        designRelation +
                        (string.IsNullOrWhiteSpace(a.Note)
                            ? ""
                            : " Operator note: " + a.Note));
                },
                token);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // File access and permission failures become CHECKIN_IO with status 503. The message
            // tells the caller to retry with the same key and appends the underlying exception
            // text. Other exception types pass through unchanged.
            throw new ControlException(
                "CHECKIN_IO",
                "The check-in files are busy, unreadable or not writable. Resolve the local file problem and retry the identical request/key to recover any committed revision. Prior artifacts were not overwritten. " + ex.Message,
                503);
        }
    }

    /// <summary>
    /// The simulation profile handlers below pass requests straight to the simulator and add no
    /// validation of their own; lists are answered inside an object.
    /// </summary>
    private object SimProfiles(EmptyArgs _) => new { profiles = simulator.ListProfiles() };

    private object SimProfileGet(SimulationProfileGetArgs args) =>
        simulator.GetProfile(args.ProfileId);

    private object SimProfileCreate(SimulationProfileCreateArgs args) =>
        simulator.CreateProfile(new RenraVik.PrintIntelligence
            .SimulationProfileCreateRequest(
                args.IdempotencyKey,
                args.Profile));

    /// <summary>
    /// A null profile ID selects the built-in sample equipment. Any other ID is resolved through
    /// the simulator's saved profiles.
    /// </summary>
    private RenraVik.PrintIntelligence.EquipmentProfile ResolveSimulationEquipment(string? profileId)
    {
        if (profileId is not null)
        {
            return simulator.GetProfile(profileId).Equipment;
        }

        return RenraVik.PrintIntelligence.SampleEquipment.Create();
    }

    /// <summary>
    /// Adds fixed descriptions to the profile-related properties of T's generated schema, again
    /// editing only properties that are present.
    /// </summary>
    private static ControlTool SimulationProfileSchema<T>(string name, string description, bool readOnly = false)
    {
        var schema = System.Text.Json.Nodes.JsonNode.Parse(ToolSchemas.Schema(typeof(T)).GetRawText())!.AsObject();
        var properties = schema["properties"]!.AsObject();
        if (properties["equipmentProfileId"] is System.Text.Json.Nodes.JsonObject profile)
        {
            profile["description"] = "Saved opaque profile ID from simulation.profiles. Null uses the immutable built-in sample; no file path or device address.";
        }

        if (properties["profileId"] is System.Text.Json.Nodes.JsonObject id)
        {
            id["description"] = "Immutable saved simulation profile ID, or sample. Only local saved records are resolved; no hardware is contacted.";
        }

        if (properties["idempotencyKey"] is System.Text.Json.Nodes.JsonObject key)
        {
            key["description"] = "1–200 printable characters. Identical retry returns the same saved setup; a changed setup requires a new creation key and equipment identity.";
        }

        if (properties["profile"] is System.Text.Json.Nodes.JsonObject value)
        {
            value["description"] = "Configured simulation data only: 1–128 stocks, 1–32 trays, simplex with optional long/short-edge duplex, none/staple/fold finishing. Dimensions 20–2,500 mm, stock/maximum weight 10–1,000 gsm, edge 0–100 mm, staple capacity 0–1,000. Configured tray quantities do not initialize finite stock; use simulation.stock.count explicitly.";
        }

        return new ControlTool(name, description, JsonSerializer.SerializeToElement(schema), readOnly);
    }

    private object SimStock(SimulationEquipmentArgs args) =>
        new { trays = simulator.GetStock(ResolveSimulationEquipment(args.EquipmentProfileId)) };

    private object SimStockCount(SimulationStockCountArgs args) =>
        simulator.RecordStockCount(new RenraVik.PrintIntelligence.SimulatedStockCountRequest(
            args.IdempotencyKey,
            ResolveSimulationEquipment(args.EquipmentProfileId),
            args.TrayId,
            args.StockId,
            args.CountedSheets,
            args.ExpectedRevision,
            args.Note));

    private object SimSheetProgress(SimulationSheetProgressArgs args) =>
        simulator.RecordPrintedSheets(args.DispatchId, args.PhysicalSheets, args.Note);

    /// <summary>
    /// Schema builder for stock-count and sheet-progress tools. It sets descriptions and numeric
    /// bounds on whichever of these properties the argument type declares.
    /// </summary>
    private static ControlTool SimulationStockSchema<T>(string name, string description, bool readOnly = false)
    {
        var schema = System.Text.Json.Nodes.JsonNode.Parse(ToolSchemas.Schema(typeof(T)).GetRawText())!.AsObject();
        var properties = schema["properties"]!.AsObject();
        var descriptions = new Dictionary<string, string>
        {
            ["idempotencyKey"] = "1–200 character stock-count key. Retry the identical request to recover current stock without resetting consumption; changing a prior count needs a new key.",
            ["trayId"] = "Declared sample tray ID from simulation.equipment; finite counts are local SIMULATION state, not hardware observations.",
            ["stockId"] = "Declared sample stock ID. Changing stock requires resolving active reservations first.",
            ["countedSheets"] = "Absolute simulated on-hand sheets INCLUDING reserved but unprinted sheets. Not an additive load. Must cover existing reservations.",
            ["expectedRevision"] = "Current tray stock revision from simulation.stock. Zero explicitly initializes an untracked tray; active legacy runs must be resolved first.",
            ["note"] = "8–4,000 characters explaining this simulated count or progress. No physical observation is claimed.",
            ["dispatchId"] = "Existing simulated dispatch in Spooled state.",
            ["physicalSheets"] = "Distinct 1-based physical sheets across all copies, not PDF sides. Repeated already-recorded sheets consume no additional stock.",
            ["equipmentProfileId"] = "Optional saved simulation equipment profile ID. Null selects the built-in sample. New profiles have separate finite stock and do not inherit reservations."
        };
        foreach (var (property, text) in descriptions)
        {
            if (properties[property] is System.Text.Json.Nodes.JsonObject x) x["description"] = text;
        }
        if (properties["countedSheets"] is System.Text.Json.Nodes.JsonObject counted)
        {
            counted["minimum"] = 0;
            // countedSheets may range from 0 to 10,000,000. A count of 0 is allowed for an empty
            // tray.
            counted["maximum"] = 10000000;
        }
        // expectedRevision uses a minimum of 0 here, unlike the shared-job schema's 1, so that
        // revision 0 can initialize an untracked tray.
        if (properties["expectedRevision"] is System.Text.Json.Nodes.JsonObject revision) revision["minimum"] = 0;
        if (properties["physicalSheets"] is System.Text.Json.Nodes.JsonObject value)
        {
            // physicalSheets must list at least one sheet, and no sheet number may repeat.
            value["minItems"] = 1;
            value["uniqueItems"] = true;
        }
        return new ControlTool(name, description, JsonSerializer.SerializeToElement(schema), readOnly);
    }

    /// <summary>
    /// Defines the three size-split tools. Only prepare is marked as mutating; inspect and read are
    /// declared read-only.
    /// </summary>
    private static ControlTool[] SizeSplitTools() => new[]
    {
        ToolSchemas.Tool<SizeSplitPrepareArgs>(
            "pdf.size_split.prepare",
            "Prepare exact consecutive PDF parts under maximumBytes (1024–268435456). Retain all measured parts and CSV/JSON manifests as one revision; original artwork unchanged. Explicit idempotency key and expected revision required. No quality reduction or minimum-part-count guarantee. PDF bytes exclude email overhead; inspect all ranges/artifacts before downloading or sharing.",
            false),
        ToolSchemas.Tool<SizeSplitInspectArgs>(
            "pdf.size_split.inspect",
            "Read a retained size-split review and its measured output identities for the current source/revision. No filesystem paths or mutations. Review extraction fidelity for forms, tags, bookmarks and signatures.",
            true),
        ToolSchemas.Tool<SizeSplitReadArgs>(
            "pdf.size_split.read",
            "Read an exact retained PDF part, CSV manifest or JSON review as bounded base64 chunks. Same-job review/part membership required; no arbitrary file access. Verify total bytes and SHA256 when reassembling. Does not email, print or upload outputs.",
            true)
    };

    /// <summary>
    /// Splits the job's PDF at the expected revision into consecutive parts, each under
    /// maximumBytes. All parts, a CSV manifest and a JSON review are stored in one new revision,
    /// and the review is then verified through ReadSizeSplitReview before it is returned.
    /// </summary>
    private object PrepareSizeSplit(
        SizeSplitPrepareArgs a,
        System.Threading.CancellationToken token)
    {
        var job = store.Mutate(
            a.JobId,
            a.ExpectedRevision,
            a.IdempotencyKey,
            JobStore.Fingerprint("pdf.size_split.prepare", a),
            "pdf.size_split.prepare",
            edit =>
            {
                // The split source is the stored snapshot at ExpectedRevision, the revision the
                // caller reviewed.
                var source = store.Revision(a.JobId, a.ExpectedRevision);
                var plan = RenraVik.Pdf.PdfSizeSplitter.Prepare(
                    Source(source),
                    a.MaximumBytes,
                    token);
                var parts = new List<SizeSplitPart>();
                // Each part is read from the plan and added one at a time, with a cancellation
                // check before each. The recorded byte count and SHA-256 come from the stored
                // artifact.
                foreach (var info in plan.Parts)
                {
                    token.ThrowIfCancellationRequested();
                    var artifact = edit.Add(
                        $"part-{info.Number:0000}.pdf",
                        "size-split-part",
                        "application/pdf",
                        plan.ReadPart(info.Number));
                    parts.Add(new SizeSplitPart(
                        artifact.Id,
                        info.Number,
                        info.FirstPage,
                        info.LastPage,
                        artifact.Bytes,
                        artifact.Sha256));
                }
                // The manifest uses CRLF line endings and ends with one. For example, part 7
                // covering pages 13–18 becomes "part-0007.pdf,13,18,<bytes>,<sha256>", with the
                // part number padded to four digits.
                var csv = "File,FirstPage,LastPage,Bytes,SHA256\r\n" +
                    string.Join(
                        "\r\n",
                        parts.Select(p =>
                            $"part-{p.Number:0000}.pdf,{p.FirstPage},{p.LastPage},{p.Bytes},{p.Sha256}")) +
                    "\r\n";
                var manifest = edit.Add(
                    "size-split-manifest.csv",
                    "size-split-csv",
                    "text/csv",
                    System.Text.Encoding.UTF8.GetBytes(csv));
                // The review records the source job and artifact, the source hash, the requested
                // maximum, every part and the manifest ID, and the revision being written.
                var review = new SizeSplitReview(
                    1,
                    source.Id,
                    edit.Job.Revision,
                    source.SourceArtifactId,
                    plan.SourceHash,
                    plan.MaximumBytes,
                    parts.ToArray(),
                    manifest.Id);
                edit.Add(
                    "size-split-review.json",
                    "size-split-review",
                    "application/json",
                    JsonSerializer.SerializeToUtf8Bytes(
                        review,
                        ControlJson.Options));
                edit.Explain(
                    "Measured consecutive PDF parts retained for review/download; working artwork unchanged. PDF bytes exclude email overhead; extraction may not preserve document-wide navigation, forms, tags or signatures.");
            },
            token);
        // Finds the single review artifact created in the returned revision. Single throws if
        // there is none or more than one.
        var artifact = job.Artifacts.Single(p =>
            p.CreatedInRevision == job.Revision &&
            p.Role == "size-split-review");
        var retained = ReadSizeSplitReview(job, artifact.Id);
        return new
        {
            jobId = job.Id,
            revision = job.Revision,
            reviewArtifactId = artifact.Id,
            review = retained,
            readOnly = false,
            scope =
                "Retained review outputs; current working artwork unchanged. PDF bytes exclude email overhead."
        };
    }
}
