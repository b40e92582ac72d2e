/*
 * Serves the office-style PDF tools for reading page text, inspecting navigation, links and
 * metadata, and previewing or applying link and metadata edits on a job's current source PDF.
 * Every entry point first caps the serialized request at 1 MiB, loads the job with an optional
 * revision check, and caps the source at OfficeSourceLimit. Preview methods prepare the edit in
 * memory and return a review fingerprint without saving anything. Apply methods run inside
 * store.Mutate, redo the same preparation on the expected revision, and require both loss consent
 * and a matching acknowledged fingerprint before adding a JSON journal and the edited PDF as the
 * new source. Every response passes through OfficeResponse, which rejects anything over 4 MiB
 * rather than truncating it.
 */
using System.Threading;
using RenraVik.Core;
using RenraVik.Pdf;
using DesktopInterchange;
using RenraVik.Intake;
using RenraVik.Designer;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RenraVik.BundleQueue;
using RenraVik.Workflow;

namespace RenraVik.Control;

public sealed partial class ControlService : IControlService, IDisposable
{
    /// <summary>
    /// Builds the before or after link view for the zero-based page indexes in selected, so
    /// previews and journals report the same shape for the source and the edited PDF.
    /// </summary>
    static object LinkSummary(PdfJob pdf, NavigationInspection inspection, int[] selected)
    {
        // Inspection counts use one-based pages, so each index is shifted by one, and a page with
        // no entry gets an all-zero count. SingleOrDefault throws if the inspection lists the same
        // page twice.
        var counts = selected.Select(p => inspection.LinkCounts.SingleOrDefault(n => n.Page == p + 1) ?? new NavigationPageLinkCount(p + 1, 0, 0, 0)).ToArray();
        // unselectedLinkCount is the document total minus the selected sum. For example, 12 links
        // in total with 3 and 2 on the selected pages gives 7.
        return new
        {
            document = Summarize(pdf), totalLinkCount = inspection.LinkCount, selectedLinkCount = counts.Sum(p => p.LinkCount), unselectedLinkCount = inspection.LinkCount - counts.Sum(p => p.LinkCount), selectedUnsupportedLinkCount = counts.Sum(p => p.UnsupportedLinkCount),
            pages = counts.Select(count => { var p = pdf.Pages[count.Page - 1]; var size = p.Size(BoxKind.MediaBox, 0); return new { page = count.Page, widthMm = size.Width, heightMm = size.Height, pdfRotationDegrees = p.Rotation, pdfUserUnit = p.UserUnit, count.LinkCount, count.SupportedTargetCount, count.UnsupportedLinkCount, links = inspection.Links.Where(link => link.Page == count.Page).Select(link => { var values = link.RectanglePdfPoints; var raw = new PdfBox(Math.Min(values[0], values[2]), Math.Min(values[1], values[3]), Math.Abs(values[2] - values[0]), Math.Abs(values[3] - values[1])); var mm = PageGeometry.Project(raw, PageGeometry.Upright(p), size.Height); return new { link.Kind, link.TargetPage, link.Uri, link.RectanglePdfPoints, rectangleUprightMm = mm }; }).ToArray() }; }).ToArray(),
            issues = inspection.Issues.Where(i => i.Group == "Links" && i.Page is int page && selected.Contains(page - 1)).ToArray()
        };
    }

    /// <summary>
    /// Read-only link preview. It returns the fingerprint that ApplyOfficeLinks must later receive,
    /// and it never creates an artifact or revision.
    /// </summary>
    private object PreviewOfficeLinks(LinksPreviewArgs args, CancellationToken cancellation)
    {
        // The request size check runs before any job or PDF work. When ExpectedRevision is null,
        // the preview uses whatever revision is current.
        OfficeRequest(args); var job = OfficeJob(args.JobId, args.ExpectedRevision); var prepared = PrepareOfficeLinks(job, args.Edit, args.RemoveUnsupported, cancellation); cancellation.ThrowIfCancellationRequested();
        // When canApply is false the response still succeeds but carries a problem text, so the
        // caller can see the losses before giving removeUnsupported consent.
        return OfficeResponse(new
        {
            jobId = job.Id, revision = job.Revision, sourceArtifactId = job.SourceArtifactId, readOnly = true, reviewFingerprint = prepared.Fingerprint, canApply = prepared.CanApply,
            selectedPages = prepared.Selected.Select(p => p + 1).ToArray(), before = LinkSummary(prepared.Source, prepared.Before, prepared.Selected), after = LinkSummary(prepared.Result, prepared.After, prepared.Selected), losses = prepared.Losses,
            removeUnsupported = args.RemoveUnsupported, problem = prepared.CanApply ? null : "Remove would discard unsupported link actions/details on selected pages. Review losses, then preview with removeUnsupported=true only if deleting those links is intended.", notice = OfficeLinkNotice,
            previewNote = "Actual resulting PDF annotations are inspected; rectangles are reported in raw PDF points and upright MediaBox millimetres. This structured preview creates no PDF download, retained artifact or revision. Save metadata may differ on Apply; review binds the exact source and requested edit.",
            limits = new { requestBytes = OfficeRequestLimit, responseBytes = OfficeResponseLimit, sourceBytes = OfficeSourceLimit, selectedPages = 100, uriCharacters = PackageCommandTextLimit }
        });
    }

    /// <summary>
    /// Commits a reviewed link edit as a new job revision. The idempotency key and the fingerprint
    /// of the full arguments let store.Mutate recognise a repeat of the same request.
    /// </summary>
    private SuiteJob ApplyOfficeLinks(LinksApplyArgs args, CancellationToken cancellation)
    {
        OfficeRequest(args);
        return store.Mutate(args.JobId, args.ExpectedRevision, args.IdempotencyKey, JobStore.Fingerprint("links.apply", args), "links.apply", edit =>
        {
            // Preparation is repeated against the stored expected revision instead of reusing
            // preview output, so the fingerprint compared below comes from the bytes actually
            // being edited.
            var job = store.Revision(args.JobId, args.ExpectedRevision); var prepared = PrepareOfficeLinks(job, args.Edit, args.RemoveUnsupported, cancellation);
            // The loss-consent check comes before the review check, so a caller without
            // removeUnsupported consent gets the loss list even when its fingerprint is stale.
            if (!prepared.CanApply) throw new ControlException("LINKS_LOSS_CONSENT", "Removing these selected-page links discards unsupported actions/details. Review links.preview and give separate removeUnsupported consent only when that loss is intended.", 409, prepared.Losses);
            // The fingerprint must match the freshly prepared one exactly, using ordinal
            // comparison. Any change in source, revision, edit or consent since the preview blocks
            // the save.
            if (!args.ReviewAcknowledged || !string.Equals(args.ReviewFingerprint, prepared.Fingerprint, StringComparison.Ordinal)) throw new ControlException("LINKS_REVIEW", "Review links.preview for this exact source/revision, edit and removal consent, then acknowledge its reviewFingerprint. Nothing was saved.", 409);
            // The journal records the revision transition and the same before and after summaries
            // the preview showed, and it is size-checked like any other response.
            var response = OfficeResponse(new
            {
                schema = "RenraVik.LinkEdit/1", fromRevision = args.ExpectedRevision, toRevision = edit.Job.Revision, sourceArtifactId = job.SourceArtifactId, reviewFingerprint = prepared.Fingerprint,
                edit = args.Edit, removeUnsupported = args.RemoveUnsupported, selectedPages = prepared.Selected.Select(p => p + 1).ToArray(), before = LinkSummary(prepared.Source, prepared.Before, prepared.Selected), after = LinkSummary(prepared.Result, prepared.After, prepared.Selected), losses = prepared.Losses, notice = OfficeLinkNotice
            });
            // Cancellation is checked one last time before anything is added. The journal is added
            // first, then the edited PDF, whose new artifact is made the job source through
            // edit.Source.
            cancellation.ThrowIfCancellationRequested(); edit.Add("link-edit.json", "link-journal", "application/json", JsonSerializer.SerializeToUtf8Bytes(response, ControlJson.Options)); edit.Source(edit.Add("links-edited.pdf", "artwork", "application/pdf", prepared.Result.SourceBytes())); edit.Explain("Reviewed web-link edit committed atomically; prior PDF retained. Current layout/design association cleared. No URI execution, sanitization or production approval.");
        }, cancellation);
    }


    /// <summary>
    /// Turns metadata failures into ControlExceptions. A MetadataException keeps its code and
    /// becomes 413 when the code contains "LIMIT" (for example "XMP_LIMIT"), otherwise 422. Any
    /// other failure becomes a generic 422 OFFICE_PDF. ControlException, cancellation and
    /// out-of-memory errors pass through unchanged.
    /// </summary>
    private static T MetadataOperation<T>(Func<T> action)
    {
        try { return action(); }
        catch (MetadataException error) { throw new ControlException(error.Code, error.Message, error.Code.Contains("LIMIT", StringComparison.Ordinal) ? 413 : 422); }
        catch (Exception error) when (error is not ControlException and not OperationCanceledException and not OutOfMemoryException) { throw new ControlException("OFFICE_PDF", "The PDF metadata could not be safely read or edited. Its dictionary or stream structure is unsupported or malformed. No job changes were saved.", 422); }
    }

    /// <summary>
    /// Read-only metadata inspection of the current source, with no preparation and no fingerprint.
    /// </summary>
    private object InspectOfficeMetadata(MetadataInspectArgs args, CancellationToken cancellation)
    {
        OfficeRequest(args); var job = OfficeJob(args.JobId, args.ExpectedRevision); var pdf = OfficeSource(job); var inspection = MetadataOperation(() => DocumentMetadata.Inspect(pdf, cancellation)); cancellation.ThrowIfCancellationRequested();
        return OfficeResponse(new { jobId = job.Id, revision = job.Revision, sourceArtifactId = job.SourceArtifactId, source = Summarize(pdf), readOnly = true, metadata = inspection, notice = OfficeMetadataNotice, limits = new { requestBytes = OfficeRequestLimit, responseBytes = OfficeResponseLimit, sourceBytes = OfficeSourceLimit, xmpBytes = 1048576, propertyCharacters = 4000, customChanges = 100, removals = 100, infoProperties = SubmissionLimit } });
    }

    /// <summary>
    /// Shared by metadata preview and apply, so both compute the same fingerprint for the same
    /// input. It binds job id, revision, source artifact, source SHA-256, patch, XMP mode and loss
    /// consent, but not the generated output bytes.
    /// </summary>
    private (MetadataPreparation Prepared, string Fingerprint) PrepareOfficeMetadata(SuiteJob job, MetadataPatch patch, MetadataXmpMode mode, bool allowLoss, CancellationToken cancellation)
    {
        var pdf = OfficeSource(job);
        var prepared = MetadataOperation(() => DocumentMetadata.Prepare(pdf, patch, mode, allowLoss, cancellation));
        // The edited document can grow past the source limit even when the input fit, so the
        // output is checked again here.
        if (prepared.Document.ByteLength > OfficeSourceLimit) throw new ControlException("OFFICE_SOURCE_LIMIT", "The metadata-edited PDF exceeds the 64 MiB office limit. Reduce selected metadata; no change was saved.", 413);
        return (prepared, JobStore.Fingerprint("metadata-review/1", new { job.Id, job.Revision, job.SourceArtifactId, pdf.Sha256, patch, xmpMode = mode, allowXmpLoss = allowLoss }));
    }

    /// <summary>
    /// Read-only metadata preview. "before" summarises the unedited source and "after" the
    /// generated document, re-read by DocumentMetadata.
    /// </summary>
    private object PreviewOfficeMetadata(MetadataPreviewArgs args, CancellationToken cancellation)
    {
        OfficeRequest(args); var job = OfficeJob(args.JobId, args.ExpectedRevision); var prepared = PrepareOfficeMetadata(job, args.Patch, args.XmpMode, args.AllowXmpLoss, cancellation); var result = prepared.Prepared; cancellation.ThrowIfCancellationRequested();
        return OfficeResponse(new { jobId = job.Id, revision = job.Revision, sourceArtifactId = job.SourceArtifactId, readOnly = true, reviewFingerprint = prepared.Fingerprint, canApply = result.CanApply, before = new { document = Summarize(OfficeSource(job)), metadata = result.Before }, after = new { document = Summarize(result.Document), metadata = result.After }, findings = result.Findings, xmpMode = args.XmpMode, allowXmpLoss = args.AllowXmpLoss, notice = OfficeMetadataNotice, previewNote = "Actual generated PDF metadata is re-read for this structured preview. No artifact/revision or PDF download is created. Review binds exact input source/revision and patch choices; the applied journal records exact final output bytes." });
    }

    /// <summary>
    /// Commits a reviewed metadata patch as a new revision, following the same ordering as
    /// ApplyOfficeLinks: blocking findings first, then the fingerprint.
    /// </summary>
    private SuiteJob ApplyOfficeMetadata(MetadataApplyArgs args, CancellationToken cancellation)
    {
        OfficeRequest(args);
        return store.Mutate(args.JobId, args.ExpectedRevision, args.IdempotencyKey, JobStore.Fingerprint("metadata.apply", args), "metadata.apply", edit =>
        {
            var reviewed = store.Revision(args.JobId, args.ExpectedRevision); var prepared = PrepareOfficeMetadata(reviewed, args.Patch, args.XmpMode, args.AllowXmpLoss, cancellation); var result = prepared.Prepared;
            // Only findings marked Blocking are attached to the exception, so the caller sees
            // exactly what holds the patch.
            if (!result.CanApply) throw new ControlException("METADATA_HELD", "Metadata preview contains blocking XMP conflicts or unsupported/loss findings. Review its exact explanation and choose supported synchronization, explicit replacement with loss consent, or the authoring editor. No changes were saved.", 409, result.Findings.Where(f => f.Blocking).ToArray());
            // On strings, != compares ordinally, which matches the exact-match rule used for
            // links.
            if (!args.ReviewAcknowledged || args.ReviewFingerprint != prepared.Fingerprint) throw new ControlException("METADATA_REVIEW", "Review metadata.preview for this exact input revision, patch and XMP choice, then acknowledge its reviewFingerprint. No changes were saved.", 409);
            // sourceSha256 comes from the stored artifact record of the reviewed revision, and
            // Single throws if that artifact is missing or listed twice.
            var response = OfficeResponse(new { schema = "RenraVik.MetadataEdit/1", fromRevision = args.ExpectedRevision, toRevision = edit.Job.Revision, sourceArtifactId = reviewed.SourceArtifactId, sourceSha256 = reviewed.Artifacts.Single(a => a.Id == reviewed.SourceArtifactId).Sha256, reviewFingerprint = prepared.Fingerprint, patch = args.Patch, xmpMode = args.XmpMode, allowXmpLoss = args.AllowXmpLoss, before = result.Before, after = new { document = Summarize(result.Document), metadata = result.After }, findings = result.Findings, notice = OfficeMetadataNotice });
            cancellation.ThrowIfCancellationRequested(); edit.Add("metadata-edit.json", "metadata-journal", "application/json", JsonSerializer.SerializeToUtf8Bytes(response, ControlJson.Options));
            // The journal is added before the edited PDF, and the PDF artifact becomes the new job
            // source.
            edit.Source(edit.Add("metadata-edited.pdf", "artwork", "application/pdf", result.Document.SourceBytes())); edit.Explain("Reviewed Info/XMP description patch committed atomically. Original metadata/artwork retained in history; current layout/design association cleared. No security/view mutation or sanitization claim.");
        }, cancellation);
    }

    /// <summary>
    /// Builds a tool definition from the argument type's JSON schema and attaches field
    /// descriptions by property name.
    /// </summary>
    private static ControlTool OfficeSchema<T>(string name, string description, bool readOnly = false)
    {
        // The schema element is re-parsed into a mutable JsonObject so that ApplyNavigationSchemaLimits
        // can edit it.
        var schema = System.Text.Json.Nodes.JsonNode.Parse(ToolSchemas.Schema(typeof(T)).GetRawText())!.AsObject();
        // These defaults describe the navigation tools. Keys such as pages, reviewFingerprint and
        // reviewAcknowledged are overwritten below for metadata and link types. A type can be at
        // most one of the two kinds, so the order of the two blocks does not matter.
        var descriptions = new Dictionary<string, string> { ["jobId"] = "Current source in this job only. No paths, URLs or arbitrary artifact IDs.", ["expectedRevision"] = "Exact current job revision. Optional for reads/previews; required for Apply.", ["pages"] = "One-based selection in requested order, including intentional repeats: all, odd, even, numbers or ranges. At most 100 selected pages, 8,192 selection characters; no silent truncation.", ["changes"] = "Choose entire supported navigation sections to replace. Null/omitted bookmarks or pageLabels preserves that section. Supply at least one section. This is not individual-PDF-object editing.", ["bookmarks"] = "Complete replacement tree, at most 5,000 entries. Empty array explicitly removes all bookmarks. Omitted/null preserves the existing tree, including unsupported entries.", ["pageLabels"] = "Exactly one string per physical page, at most 100 printable characters each; empty strings are allowed. Replaces the entire number tree. Omitted/null preserves it.", ["page"] = "One-based existing physical page target; never a named destination or arbitrary action.", ["title"] = "Printable bookmark title of 1–250 characters.", ["level"] = "Hierarchy depth 0–20. First entry must be 0 and each following entry may increase by at most one.", ["replaceUnsupported"] = "Separate explicit consent to discard unsupported details only in sections chosen for replacement. Preview without consent explains the loss and canApply=false; Apply blocks. Unselected navigation and link actions are not intentionally removed.", ["reviewFingerprint"] = "Exact fingerprint from navigation.preview for this current source/revision, changes and replacement consent. Never a supplied artwork hash.", ["reviewAcknowledged"] = "True only after reviewing the before/after supported navigation and all loss/preservation notices.", ["idempotencyKey"] = "Unique key for this intentional edit. Retry the identical request/key to recover the original committed revision." };
        var linkTool = typeof(T) == typeof(LinksPreviewArgs) || typeof(T) == typeof(LinksApplyArgs);
        var metadataTool = typeof(T) == typeof(MetadataInspectArgs) || typeof(T) == typeof(MetadataPreviewArgs) || typeof(T) == typeof(MetadataApplyArgs);
        if (metadataTool)
        {
            descriptions["patch"] = "Patch selected Title/Author/Subject/Keywords and custom string Info properties. Null/omitted fields preserve; empty strings set empty; explicit Remove names delete. At least one change. No dates/system/view/security/XML/action fields.";
            foreach (var field in new[] { "title", "author", "subject", "keywords" }) descriptions[field] = "Optional Unicode text, at most4,000 characters. Omitted/null preserves; empty string sets empty. Use Remove to delete the Info property and its supported XMP mirror.";
            descriptions["custom"] = "At most100 selected custom string properties. Names1–80 letters/digits/._- starting with a letter, excluding reserved Info keys. Values≤4,000 valid Unicode/XML characters; null is not removal.";
            descriptions["remove"] = "At most100 distinct exact Info names without slash: Title/Author/Subject/Keywords or eligible custom names. Set/remove overlap rejects. Dates, Creator, Producer, Trapped and non-string values cannot be removed here.";
            descriptions["xmpMode"] = "SynchronizeSupported updates only selected recognized mirrors, preserving unrelated XML nodes. Preserve retains exact decoded XMP bytes but holds conflicting patches. ReplacePacket rebuilds supported mirrors from resulting Info and discards other packet data; explicit AllowXmpLoss required for an existing packet.";
            descriptions["allowXmpLoss"] = "Only for ReplacePacket: explicit consent after reviewing whole-packet replacement findings. This is not purging all historical/unreferenced metadata or secure redaction.";
            descriptions["reviewFingerprint"] = "Exact metadata.preview fingerprint for this current input source/revision, patch and XMP/loss choice.";
            descriptions["reviewAcknowledged"] = "True only after reviewing actual before/after Info/XMP and all conflict/loss findings.";
        }
        // Link tools change "pages" to require distinct pages, unlike the navigation wording that
        // allows repeats.
        if (linkTool)
        {
            descriptions["pages"] = "One-based selection of 1–100 DISTINCT physical pages: all, odd/even, numbers or ranges, at most 8,192 characters. Repeated page numbers are rejected, not silently deduplicated.";
            descriptions["edit"] = "One typed AddWeb or Remove operation. AddWeb appends one clickable rectangle per selected page; Remove deletes all link annotations on those pages. No arbitrary PDF actions.";
            descriptions["operation"] = "AddWeb stores an HTTP/HTTPS link. Remove deletes all selected-page /Link annotations, including local destinations. No URL is opened or fetched.";
            descriptions["uri"] = "AddWeb only: complete HTTP/HTTPS URI, at most 4,096 characters, with host and no whitespace/control characters or embedded username/password. Stored literally without fetching or normalizing.";
            descriptions["rectangle"] = "AddWeb only: invisible clickable rectangle in upright MediaBox millimetres. Must fit entirely on every selected page; rotation/origin/UserUnit are accounted for.";
            descriptions["xMm"] = "Distance from upright MediaBox left edge, 0–2,000 mm.";
            descriptions["yMm"] = "Distance down from upright MediaBox top edge, 0–2,000 mm.";
            descriptions["widthMm"] = "Clickable width, greater than zero and at most 2,000 mm.";
            descriptions["heightMm"] = "Clickable height, greater than zero and at most 2,000 mm.";
            descriptions["removeUnsupported"] = "Remove only: explicit consent to delete selected-page links with unsupported targets, additional actions or malformed link rectangles. Preview loss findings first. Unselected links are preserved; AddWeb requires false.";
            descriptions["reviewFingerprint"] = "Exact links.preview fingerprint for this current source/revision, edit and removal consent.";
            descriptions["reviewAcknowledged"] = "True only after reviewing selected-page before/after counts, actual rectangles and any unsupported action losses.";
        }
        // Descriptions for names missing from this schema are passed to ApplyNavigationSchemaLimits as well, so one
        // shared dictionary serves every argument type.
        ApplyNavigationSchemaLimits<T>(schema, descriptions, linkTool, metadataTool);
        return new ControlTool(name, description, JsonSerializer.SerializeToElement(schema), readOnly);
    }

    /// <summary>
    /// Measures the arguments as re-serialized with ControlJson.Options, not the raw incoming
    /// request. More than 1,048,576 bytes gives a 413 before any job is touched.
    /// </summary>
    private static void OfficeRequest(object args)
    {
        if (JsonSerializer.SerializeToUtf8Bytes(args, ControlJson.Options).Length > OfficeRequestLimit) throw new ControlException("OFFICE_REQUEST_LIMIT", "Office-reading/navigation requests are limited to 1 MiB. Reduce titles or selected replacement sections; no change was saved.", 413);
    }

    /// <summary>
    /// Serializes once to enforce the 4 MiB cap, then parses the bytes back into a JsonElement. The
    /// cap covers the whole payload, so callers never get a partial result.
    /// </summary>
    private static JsonElement OfficeResponse(object value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, ControlJson.Options);
        if (bytes.Length > OfficeResponseLimit) throw new ControlException("OFFICE_RESPONSE_LIMIT", "The complete office response exceeds 4 MiB. Select fewer text pages or simplify oversized navigation in the authoring editor. No truncated success or job change was returned.", 413);
        // Clone is needed because the root element belongs to the JsonDocument, which is disposed
        // when this method returns.
        using var document = JsonDocument.Parse(bytes); return document.RootElement.Clone();
    }

    /// <summary>
    /// Loads the current job. A null expected revision skips the conflict check, which is how reads
    /// and previews make the revision optional.
    /// </summary>
    private SuiteJob OfficeJob(string id, int? expected)
    {
        var job = store.Get(id);
        if (expected is not null && expected != job.Revision) throw new ControlException("REVISION_CONFLICT", "The job changed. Read its current revision and review this office operation again.", 409);
        return job;
    }

    private PdfJob OfficeSource(SuiteJob job)
    {
        // Uses the size recorded on the source artifact, so an oversize PDF is rejected before
        // Source loads it. Single throws if the source artifact id is missing or repeated.
        if (job.Artifacts.Single(a => a.Id == job.SourceArtifactId).Bytes > OfficeSourceLimit) throw new ControlException("OFFICE_SOURCE_LIMIT", "Office reading/navigation supports working PDFs up to 64 MiB. Prepare a deliberately smaller source; originals remain retained.", 413);
        return Source(job);
    }

    /// <summary>
    /// Wraps PDF reading for text and navigation. A LayoutException's own message is kept inside
    /// the generic OFFICE_PDF 422; other unexpected errors get a fixed explanation.
    /// ControlException, cancellation and out-of-memory errors pass through.
    /// </summary>
    private static T OfficePdf<T>(Func<T> read) { try { return read(); } catch (Exception error) when (error is not ControlException and not OperationCanceledException and not OutOfMemoryException) { throw new ControlException("OFFICE_PDF", "The PDF text/navigation could not be safely read or edited. " + (error is LayoutException ? error.Message : "Its structure, font mapping or navigation is unsupported or malformed. Inspect it in the authoring application.") + " No job changes were saved.", 422); } }

    /// <summary>
    /// Extracts text page by page for up to 100 selected pages, returning either all requested text
    /// or an error.
    /// </summary>
    private object ReadOfficeText(OfficeTextArgs args, CancellationToken cancellation)
    {
        OfficeRequest(args); var job = OfficeJob(args.JobId, args.ExpectedRevision); var pdf = OfficeSource(job);
        // An empty or whitespace-only selection and one over 8,192 characters are both rejected
        // before parsing.
        if (string.IsNullOrWhiteSpace(args.Pages) || args.Pages.Length > 8192) throw new ControlException("OFFICE_PAGES", "Choose a page selection of 1–8,192 characters.", 422);
        // PageRange.Parse returns zero-based indexes against the document's page count. The 1–100
        // check applies to the parsed result, not to the selection text.
        var selected = PageRange.Parse(args.Pages, pdf.Pages.Count, false).ToArray(); if (selected.Length is < 1 or > 100) throw new ControlException("OFFICE_PAGES", "Extract between 1 and 100 selected pages per call. Select a smaller explicit range; pages are never silently omitted.", 422);
        var pages = new List<object>(); var total = 0;
        foreach (var index in selected)
        {
            cancellation.ThrowIfCancellationRequested(); var text = OfficePdf(() => PdfReading.PageText(pdf, index));
            // Limits are checked before the page is appended, so a failure returns no partial
            // list. For example, 700,000 characters already collected plus a 300,000-character
            // page stays within both caps, but a page of 300,001 characters would raise
            // OFFICE_TEXT_LIMIT.
            if (text.Length > 250000 || total + text.Length > 1000000) throw new ControlException("OFFICE_TEXT_LIMIT", "Text exceeds 250,000 characters on a page or 1,000,000 characters across this selection. Select fewer or simpler pages; no partial transcript was returned.", 413);
            // replacementCharacters counts U+FFFD in the extracted text, and noTextExtracted marks
            // pages that produced an empty string.
            total += text.Length; pages.Add(new { page = index + 1, text, characters = text.Length, replacementCharacters = text.Count(c => c == '\uFFFD'), noTextExtracted = text.Length == 0 });
        }
        cancellation.ThrowIfCancellationRequested();
        return OfficeResponse(new { jobId = job.Id, revision = job.Revision, sourceArtifactId = job.SourceArtifactId, source = Summarize(pdf), readOnly = true, pages, totalCharacters = total, notice = OfficeReadingNotice, limits = new { requestBytes = OfficeRequestLimit, responseBytes = OfficeResponseLimit, sourceBytes = OfficeSourceLimit, selectedPages = 100, pageCharacters = 250000, totalCharacters = 1000000 } });
    }

    /// <summary>
    /// Read-only navigation inspection with link details included. Its link rectangles stay in raw
    /// PDF points, unlike the upright millimetres LinkSummary adds.
    /// </summary>
    private object InspectOfficeNavigation(NavigationInspectArgs args, CancellationToken cancellation)
    {
        OfficeRequest(args); var job = OfficeJob(args.JobId, args.ExpectedRevision); var pdf = OfficeSource(job);
        var inspection = OfficePdf(() => DocumentNavigation.Inspect(pdf, cancellation, includeLinks: true)); cancellation.ThrowIfCancellationRequested();
        return OfficeResponse(new { jobId = job.Id, revision = job.Revision, sourceArtifactId = job.SourceArtifactId, source = Summarize(pdf), readOnly = true, navigation = inspection, notice = OfficeNavigationNotice, coordinates = "Link rectangles are raw PDF points in the page coordinate system, not upright millimetres. Consult pages.inspect for rotation, UserUnit and page boxes.", limits = new { requestBytes = OfficeRequestLimit, responseBytes = OfficeResponseLimit, sourceBytes = OfficeSourceLimit, bookmarks = 5000, links = 5000 } });
    }
}
