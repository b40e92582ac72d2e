/*
 * Handles two kinds of artwork edits on a job: replacing bookmark and page-label sections, and
 * running ordered batches of page operations. Each kind has a read-only preview and an apply step,
 * and both steps use the same preparation routine, so a preview shows exactly what apply would
 * build. Apply runs inside store.Mutate under the caller's expected revision and idempotency key.
 * It adds a JSON journal artifact, then adds the new PDF and sets it as the job's source.
 * Navigation apply also needs the reviewFingerprint from an earlier preview, so the order is
 * preview first, then apply with acknowledgement.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.Workflow;

namespace RenraVik.Control;

public sealed partial class ControlService : IControlService, IDisposable
{
    /// <summary>
    /// Shared by navigation preview and apply, so both read the same source, inspect it, apply the
    /// changes and inspect the result in the same order. The fingerprint it returns is what apply
    /// compares against the fingerprint the caller got from preview.
    /// </summary>
    private OfficeNavigationPreparation PrepareOfficeNavigation(SuiteJob job, NavigationChanges changes, bool consent, CancellationToken cancellation)
    {
        // && binds tighter than ||, so this rejects a null request or one where both sections are
        // null. A request with Bookmarks = [] and PageLabels = null passes, because an empty list
        // is an explicit replacement.
        if (changes is null || changes.Bookmarks is null && changes.PageLabels is null)
            throw new ControlException("NAVIGATION_CHANGES", "Choose at least one complete bookmark or page-label section to replace. Omitted/null sections are preserved; [] explicitly removes bookmarks.", 422);
        var source = OfficeSource(job);

        var before = OfficePdf(() => DocumentNavigation.Inspect(source, cancellation, includeLinks: true));
        // An issue counts as a loss only if its group is a section being replaced. With only
        // PageLabels supplied, Bookmarks issues are ignored because those bookmarks are preserved.
        // Grouping again relies on && binding tighter than ||.
        var losses = before.Issues.Where(i => i.Group == "Bookmarks" && changes.Bookmarks is not null || i.Group == "PageLabels" && changes.PageLabels is not null).ToArray();
        cancellation.ThrowIfCancellationRequested();
        var result = OfficePdf(() => DocumentNavigation.Apply(source, changes));
        // OfficeSourceLimit is 67,108,864 bytes. The comparison is strict, so a result of exactly
        // that size is accepted.
        if (result.ByteLength > OfficeSourceLimit)
            throw new ControlException("OFFICE_SOURCE_LIMIT", "The navigation-edited PDF exceeds the 64 MiB office limit. Reduce the replacement sections; no change was saved.", 413);

        cancellation.ThrowIfCancellationRequested();
        // The edited PDF is inspected again so that callers see the navigation as it was actually
        // written, not as it was requested.
        var after = OfficePdf(() => DocumentNavigation.Inspect(result, cancellation, includeLinks: true));
        // The fingerprint covers the job id, revision, source artifact, source hash, requested
        // changes, consent flag and before-inspection. A preview run with replaceUnsupported=false
        // therefore gives a different fingerprint than apply with true, and any new revision or
        // different source invalidates an old review. The result and after-inspection are not part
        // of it.
        var fingerprint = JobStore.Fingerprint("navigation-review/1", new { job.Id, job.Revision, job.SourceArtifactId, source.Sha256, changes, replaceUnsupported = consent, before });
        // CanApply is true when nothing is lost, or when losses exist and the caller consented.
        // Losses are returned either way so the caller can show them.
        return new(source, result, before, after, fingerprint, losses.Length == 0 || consent, losses);
    }
    private object PreviewOfficeNavigation(NavigationPreviewArgs args, CancellationToken cancellation)
    {
        // OfficeRequest runs before the job is loaded, which means a rejected request never
        // reaches preparation.
        OfficeRequest(args);
        var job = OfficeJob(args.JobId, args.ExpectedRevision);
        var prepared = PrepareOfficeNavigation(job, args.Changes, args.ReplaceUnsupported, cancellation);
        cancellation.ThrowIfCancellationRequested();
        // The response shows the fingerprint even when canApply is false. Apply still rejects that
        // case, because the consent check comes before the fingerprint check.
        return OfficeResponse(new
        {
            jobId = job.Id, revision = job.Revision, sourceArtifactId = job.SourceArtifactId, readOnly = true,
            reviewFingerprint = prepared.Fingerprint, canApply = prepared.CanApply,
            before = new { document = Summarize(prepared.Source), navigation = prepared.Before }, after = new { document = Summarize(prepared.Result), navigation = prepared.After },
            losses = prepared.Losses, replaceUnsupported = args.ReplaceUnsupported,
            problem = prepared.CanApply ? null : "The chosen replacement discards unsupported navigation details. Review losses, then repeat preview with replaceUnsupported=true only if that loss is intended.",
            notice = OfficeNavigationNotice, previewNote = "Navigation preview is a structured before/after comparison, not a PDF download. PDF save metadata can differ on Apply; the review fingerprint binds exact current source/revision and requested sections. No artwork content, page order or size is intentionally changed."
        });
    }
    private SuiteJob ApplyOfficeNavigation(NavigationApplyArgs args, CancellationToken cancellation)
    {
        OfficeRequest(args);
        // The idempotency fingerprint hashes the whole argument object, including
        // ReviewFingerprint and ReviewAcknowledged. Reusing a key with a different acknowledgement
        // therefore does not count as the same request.
        return store.Mutate(args.JobId, args.ExpectedRevision, args.IdempotencyKey, JobStore.Fingerprint("navigation.apply", args), "navigation.apply", edit =>
        {
            // The job is read at the caller's expected revision inside the mutation, so
            // preparation repeats against the same revision the preview fingerprinted.
            var current = store.Revision(args.JobId, args.ExpectedRevision);
            var prepared = PrepareOfficeNavigation(current, args.Changes, args.ReplaceUnsupported, cancellation);
            // Consent is checked before the review fingerprint, so a loss without consent always
            // reports code NAVIGATION_LOSS_CONSENT and lists the losses, even if the fingerprint
            // is also stale.
            if (!prepared.CanApply) throw new ControlException("NAVIGATION_LOSS_CONSENT", "Replacing this section loses unsupported navigation details. Review navigation.preview and explicitly select replaceUnsupported=true if that loss is intended. No change was saved.", 409, prepared.Losses);
            // Both conditions are required: the acknowledgement flag, and an ordinal,
            // case-sensitive match with the fingerprint just recomputed. Any change in source,
            // revision, sections or consent since the preview fails here.
            if (!args.ReviewAcknowledged || !string.Equals(args.ReviewFingerprint, prepared.Fingerprint, StringComparison.Ordinal))
                throw new ControlException("NAVIGATION_REVIEW", "Review navigation.preview for this exact current source/revision, replacement sections and loss consent, then acknowledge its reviewFingerprint. No change was saved.", 409);
            // toRevision comes from edit.Job.Revision, while fromRevision is the caller's expected
            // revision. The journal repeats the preview's before/after data so the saved record
            // matches what was reviewed.
            var journal = OfficeResponse(new { schema = "RenraVik.NavigationEdit/1", fromRevision = args.ExpectedRevision, toRevision = edit.Job.Revision, sourceArtifactId = current.SourceArtifactId, reviewFingerprint = prepared.Fingerprint, changes = args.Changes, replaceUnsupported = args.ReplaceUnsupported, before = new { document = Summarize(prepared.Source), navigation = prepared.Before }, after = new { document = Summarize(prepared.Result), navigation = prepared.After }, losses = prepared.Losses, notice = OfficeNavigationNotice });
            cancellation.ThrowIfCancellationRequested();
            // The journal is added before the PDF, and the last cancellation check comes just
            // before these writes.
            edit.Add("navigation-edit.json", "navigation-journal", "application/json", JsonSerializer.SerializeToUtf8Bytes(journal, ControlJson.Options));
            // The artifact returned by edit.Add is passed to edit.Source, which makes the new PDF
            // the job's source. The earlier PDF stays as an artifact, as the explanation text
            // states.
            edit.Source(edit.Add("navigation-edited.pdf", "artwork", "application/pdf", prepared.Result.SourceBytes()));
            edit.Explain("Reviewed navigation sections replaced atomically; prior PDF retained. Layout/design association cleared; no OCR, sanitization or production approval.");
        }, cancellation);
    }

    private object PagePreviewDocument(PagePreviewDocumentArgs args, CancellationToken cancellation)
    {
        // Converts the one-based page to an index with page - 1. It also packs the one-page
        // extract as base64 together with its hash, length, page count and download name.
        static PagePreviewSide Side(PdfJob document, int page, PdfJob pdf, string name) => new(Summarize(document), page, Describe(document.Pages[page - 1]), new("application/pdf", Convert.ToBase64String(pdf.SourceBytes()), pdf.Sha256, pdf.ByteLength, pdf.Pages.Count, name));
        var job = store.Get(args.JobId);
        // The revision check is optional here, unlike apply. When a revision is given and differs,
        // the 409 error includes currentRevision so the caller can read the current state again.
        if (args.ExpectedRevision is { } expectedRevision && expectedRevision != job.Revision)
            throw new ControlException("REVISION_CONFLICT", "The job changed before this visual preview. Read the current revision and review the batch again.", 409, new { currentRevision = job.Revision });
        cancellation.ThrowIfCancellationRequested();
        var source = Source(job);
        // The before page is checked against the source before any operations run, so a bad
        // beforePage fails without doing the batch. The after page can only be checked once the
        // prepared page count is known. For example, with a 10-page source and a Delete of page 3,
        // afterPage 10 is rejected because the result has only 9 pages.
        ValidatePreviewPage(args.BeforePage, source.Pages.Count, "beforePage");
        var prepared = PreparePages(source, args.Operations, args.Checks, cancellation);
        ValidatePreviewPage(args.AfterPage, prepared.Document.Pages.Count, "afterPage");
        cancellation.ThrowIfCancellationRequested();
        // Only the tool name and the page string vary between the two extract calls. The page
        // number is formatted with the invariant culture so it never picks up locale-specific
        // digits or separators.
        var extractBefore = DocumentTools.Apply(source, new ToolRequest("extract", args.BeforePage.ToString(CultureInfo.InvariantCulture), 0, 0, 0, 0, "", "", 0));
        cancellation.ThrowIfCancellationRequested();
        // The before page is measured alone first, so an oversized before page fails without
        // extracting the after page.
        if (extractBefore.ByteLength >= PagePreviewBinaryLimit) throw PreviewTooLarge();
        var extractAfter = DocumentTools.Apply(prepared.Document, new ToolRequest("extract", args.AfterPage.ToString(CultureInfo.InvariantCulture), 0, 0, 0, 0, "", "", 0));
        cancellation.ThrowIfCancellationRequested();
        // The combined limit applies to raw PDF bytes. JSON size is checked separately after
        // serialization, because base64 turns every 3 bytes into 4 characters and the rest of the
        // response adds more.
        if (extractBefore.ByteLength + extractAfter.ByteLength > PagePreviewBinaryLimit) throw PreviewTooLarge();
        var response = new
        {
            jobId = job.Id, revision = job.Revision, sourceArtifactId = job.SourceArtifactId, readOnly = true,
            before = Side(source, args.BeforePage, extractBefore, $"before-page-{args.BeforePage}.pdf"),
            after = Side(prepared.Document, args.AfterPage, extractAfter, $"after-page-{args.AfterPage}.pdf"),
            steps = prepared.Steps, findings = prepared.Findings,
            comparisonNote = "Each download contains one actual selected PDF page. BeforePage and AfterPage are independent positions in their respective documents, not inferred page correspondence. Operations can add, delete or reorder pages. Checks describe the entire resulting in-memory document; preview extraction can omit document-level navigation/metadata. No source, artifact, revision, layout or design association was changed. This is an editing preview, not a protected customer proof, secure redaction or production approval.",
            limits = new { combinedPdfBytes = PagePreviewBinaryLimit, responseJsonBytes = PagePreviewJsonLimit, pagesPerPdf = 1 }
        };
        // The response is serialized once, so the size limit is checked on the exact bytes the
        // caller would receive.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(response, ControlJson.Options);
        if (bytes.Length > PagePreviewJsonLimit) throw PreviewTooLarge();
        cancellation.ThrowIfCancellationRequested();
        // The bytes are parsed back and the root is cloned, because a JsonElement from a disposed
        // JsonDocument cannot be used. The clone keeps its own copy after the using block ends.
        using var json = JsonDocument.Parse(bytes);
        return json.RootElement.Clone();
    }

    /// <summary>
    /// Page numbers are one-based. For a 5-page document, 0 and 6 are rejected and 1 to 5 pass.
    /// When count is zero, every page is rejected. The error details give the field name and the
    /// allowed range.
    /// </summary>
    private static void ValidatePreviewPage(int page, int count, string field)
    {
        if (page is < 1 || page > count)
            throw new ControlException("PREVIEW_PAGE_RANGE", $"{field} must be a whole page number from 1 to {count} for that document. Choose before and after pages separately when the batch changes page count or order; no page was silently substituted.", 422, new { field, minimum = 1, maximum = count });
    }

    /// <summary>
    /// Builds the exception without throwing it, so every size check shares one message and one 413
    /// status.
    /// </summary>
    private static ControlException PreviewTooLarge() => new("PREVIEW_TOO_LARGE", "The selected before/after preview exceeds 8 MiB of combined PDF data or 12 MiB of JSON evidence. Choose different smaller pages or reduce the batch/check scope. Large embedded resources cannot be made into a small vector preview automatically. pages.preview still offers geometry/check information without PDF data; no job changes or preview files were saved.", 413);
    /// <summary>
    /// Builds a tool descriptor for argument type T. It takes the generated schema, adds field
    /// descriptions through AnnotateSchema, and for the document preview adds page bounds. readOnly
    /// defaults to false, so read-only tools must pass true.
    /// </summary>
    private static ControlTool PageSchema<T>(string name, string description, bool readOnly = false)
    {
        // The generated schema is a read-only JsonElement. Parsing its raw text gives a mutable
        // JsonObject that the annotations below can edit.
        var schema = JsonNode.Parse(ToolSchemas.Schema(typeof(T)).GetRawText())!.AsObject();
        // Descriptions are keyed by JSON property name. A key that never appears in T's schema, or
        // appears in a different case, gets no description.
        AnnotateSchema<T>(schema, null, new Dictionary<string, string>
        {
            ["jobId"] = "ID returned by jobs.import or designer.create. Only this job's current captured source is used.",
            ["expectedRevision"] = "Revision read from jobs.get. Apply requires an exact match; preview can optionally require it.",
            ["idempotencyKey"] = "Unique key for this intentional batch. Reuse the same key and identical request to recover the original committed result.",
            ["operations"] = "Ordered list of 1–32 supported page operations. Each step sees the previous step's page numbering. Any failed step leaves the saved job unchanged.",
            ["kind"] = "Choose exactly one implemented page operation; supply only the fields belonging to that kind. pages.tools explains each mapping.",
            ["pages"] = "One-based selection: all, odd, even, 1-4, last..1, or comma-separated page numbers. Reorder and InsertBlank require all here. Maximum 8,192 characters.",
            ["pageOrder"] = "Reorder only: explicit resulting page order. Repetition duplicates pages; omitted pages are omitted. Use numbers/ranges/last; blank tokens are not accepted.",
            ["totalCopies"] = "Duplicate only: total adjacent copies of each selected original, including the existing copy (2–100). Other pages appear once.",
            ["clockwiseDegrees"] = "Rotate only: additional clockwise page rotation, exactly 90, 180 or 270 degrees.",
            ["afterPage"] = "InsertBlank only: insert after this current page number; zero inserts before page one.",
            ["blankCount"] = "InsertBlank only: 1–100 blank pages. Their size follows the preceding page, or page one when inserting at the start.",
            ["resize"] = "ResizePercent only. Changes the selected media sizes by a percentage. Existing optional boxes are reset by the engine; inspect and re-establish trim/bleed afterwards.",
            ["percent"] = "New media width and height as a percentage of current upright media dimensions: 0.1–1,000%. Resulting sizes must be 20–2,000 mm.",
            ["scaleArtwork"] = "True scales artwork with the page. False changes paper size and centres the existing artwork at 100%, which can crop it.",
            ["trim"] = "Trim only: signed edge amounts in mm. Positive removes paper; negative adds paper. Existing optional boxes are reset.",
            ["leftMm"] = "Inset from the left edge in upright millimetres. Trim permits negative amounts to add paper; SetBox requires non-negative insets.",
            ["topMm"] = "Inset from the top edge in upright millimetres.",
            ["rightMm"] = "Inset from the right edge in upright millimetres.",
            ["bottomMm"] = "Inset from the bottom edge in upright millimetres.",
            ["shift"] = "Shift only: move artwork on the existing sheet; page boundaries stay in place and content may be clipped.",
            ["downMm"] = "Positive moves artwork down; negative moves it up. Range −2,000 to +2,000 mm.",
            ["usePdfDefault"] = "SetBox only: true removes this optional explicit box and uses PDF defaults; insets must be omitted. False requires insets.",
            ["insets"] = "SetBox only: left/top/right/bottom insets from the upright MediaBox. The rectangle must remain inside media and BleedBox must contain TrimBox.",
            ["box"] = "SetBox only: choose the optional PDF box and either explicit insets or usePdfDefault. MediaBox changes use ResizePercent or Trim instead.",
            ["bleedMm"] = "MirroredBleed only: 0.1–10 mm beyond an existing explicit TrimBox. Mirrored edge artwork requires visual review; it is unsuitable for some designs.",
            ["text"] = "Text only: black single-line overlay in the bundled font. Supports {page} and {pages}; no external fonts, URLs or image generation.",
            ["value"] = "Single-line text of 1–4,096 characters; {page} and {pages} expand against the current step's document. Unsupported file/date/sequence placeholders are rejected.",
            ["xMm"] = "Horizontal position from the upright media left edge, in millimetres.",
            ["yMm"] = "Vertical position from the upright media top edge, in millimetres.",
            ["fontSizePt"] = "Text size from 4–144 points. The entire resulting line must fit inside the page.",
            ["mask"] = "Mask only: opaque white rectangle. It covers appearance but leaves underlying content recoverable; this is not secure redaction.",
            ["widthMm"] = "Positive rectangle width, in millimetres; it must fit wholly inside the selected page.",
            ["heightMm"] = "Positive rectangle height, in millimetres; it must fit wholly inside the selected page.",
            ["peel"] = "Remove only top-level overlays tagged by RenraVik. Does not remove arbitrary PDF artwork and cannot guarantee recovery after other transformations wrap overlays into forms.",
            ["checks"] = "Optional supported PrintCheckOptions for the resulting in-memory PDF. NotChecked remains explicit; an editing operation is not production approval."
        });
        // Bounds are added only for the document-preview argument type. If the schema has no
        // properties object, or either page property is missing, that property is skipped without
        // error.
        if (typeof(T) == typeof(PagePreviewDocumentArgs) && schema["properties"] is JsonObject previewProperties)
            foreach (var property in new[] { "beforePage", "afterPage" })
                if (previewProperties[property] is JsonObject page)
                {
                    // The upper bound of 2000 matches maxResultPages in the catalogue.
                    // ValidatePreviewPage still enforces the actual page count at run time.
                    page["minimum"] = 1; page["maximum"] = 2000;
                    page["description"] = property == "beforePage" ? "One-based page in the original captured source for the before PDF. Independent of afterPage; never clamped or mapped automatically." : "One-based page in the fully prepared result for the after PDF. Choose independently when operations change page count/order. The single selected page is returned as actual PDF bytes.";
                }
        return new(name, description, JsonSerializer.SerializeToElement(schema), readOnly);
    }
    /// <summary>
    /// Static reference text for callers. The argument is ignored, and none of these numbers are
    /// enforced here.
    /// </summary>
    private static object PageToolCatalogue(EmptyArgs _) => new
    {
        pageNumbers = "One-based. Each step uses the preceding result's numbering.",
        maxBatchOperations = 32,
        maxResultPages = 2000,
        coordinates = "Millimetres from the upright MediaBox top-left. Percentages resize media; text sizes are points.",
        preview = "pages.preview returns geometry/checks. pages.previewDocument additionally returns independently selected before/after single-page PDF bytes, bounded to 8 MiB combined and 12 MiB total JSON. Both are read-only and save no revision/artifact. pages.apply commits all steps together.",
        operations = new[]
        {
            new { kind = "Reorder", fields = "pageOrder", effect = "Result is the exact supplied order; repeated references duplicate pages and omitted references remove them. pages must be all." },
            new { kind = "Extract", fields = "pages", effect = "Keep selected pages in the supplied order, including intentional repeated references." },
            new { kind = "Reverse", fields = "pages", effect = "Reverse the selected page positions, preserving all unselected positions." },
            new { kind = "Duplicate", fields = "pages, totalCopies", effect = "Make 2–100 adjacent total copies of each selected page; unselected pages remain once." },
            new { kind = "Delete", fields = "pages", effect = "Remove selected pages. At least one page must remain." },
            new { kind = "Rotate", fields = "pages, clockwiseDegrees", effect = "Add clockwise page rotation of 90, 180 or 270 degrees." },
            new { kind = "InsertBlank", fields = "afterPage, blankCount", effect = "Insert blanks after a current page; zero means the beginning. Size follows the preceding page or first page. pages must be all." },
            new { kind = "ResizePercent", fields = "pages, resize.percent, resize.scaleArtwork", effect = "Resize media and optionally artwork; resets optional PDF boxes. Re-establish intended trim and bleed." },
            new { kind = "Trim", fields = "pages, trim.leftMm/topMm/rightMm/bottomMm", effect = "Positive edge amounts remove paper; negative amounts add paper. Resets optional boxes." },
            new { kind = "Shift", fields = "pages, shift.rightMm/downMm", effect = "Move artwork while keeping the sheet and boxes. Positive is right/down." },
            new { kind = "SetBox", fields = "pages, box.box, box.insets or box.usePdfDefault", effect = "Set or remove an optional CropBox, TrimBox, BleedBox or ArtBox; validates containment." },
            new { kind = "MirroredBleed", fields = "pages, bleedMm", effect = "Generate mirrored vector edge strips/corners beyond explicit trim, adding paper when required. Requires visual approval." },
            new { kind = "Text", fields = "pages, text.value/xMm/yMm/fontSizePt", effect = "Add a black, single-line tagged text overlay using the bundled font; {page}/{pages} placeholders supported." },
            new { kind = "Mask", fields = "pages, mask.xMm/yMm/widthMm/heightMm", effect = "Add a tagged opaque white cover. Underlying content remains; not redaction." },
            new { kind = "Peel", fields = "pages, peel", effect = "Remove selected top-level RenraVik-tagged overlays only: Text, Mask or AllRenraVikOverlays." }
        },
        limitations = new[]
        {
            "No arbitrary File, URL, raw ToolRequest, external font, OCR or secure redaction endpoint.",
            "Operations use the existing document engine; document metadata/navigation can be discarded. Original artifacts remain retained.",
            "General PDF object editing, colour conversion and arbitrary overlay removal are unavailable.",
            "Read findings and inspect the result visually; a successful edit does not approve it for printing."
        }
    };

    /// <summary>
    /// Reads the current revision without a revision check or cancellation, and returns geometry
    /// only. SelectPages' results are used directly as indexes into Pages, unlike the page - 1
    /// conversion in Side.
    /// </summary>
    private object PageInspect(PageInspectArgs args)
    {
        var job = store.Get(args.JobId);
        var source = Source(job);
        var pages = SelectPages(args.Pages, source.Pages.Count);
        return new
        {
            jobId = job.Id,
            revision = job.Revision,
            sourceArtifactId = job.SourceArtifactId,
            summary = Summarize(source),
            coordinateSystem = "Upright media, top-left millimetres; page numbers are one-based.",
            pages = pages.Distinct().Select(i => Describe(source.Pages[i])).ToArray()
        };
    }

    /// <summary>
    /// Runs the whole batch in memory and returns summaries and per-page descriptions for both
    /// documents, with no PDF bytes and nothing saved. Like the document preview, it checks the
    /// revision only when one is supplied.
    /// </summary>
    private object PagePreview(PagePreviewArgs args, CancellationToken cancellation)
    {
        var job = store.Get(args.JobId);
        if (args.ExpectedRevision is { } expected && expected != job.Revision)
            throw new ControlException("REVISION_CONFLICT", "The job changed before this preview. Read the latest revision and review your batch.", 409, new { currentRevision = job.Revision });
        var source = Source(job);
        // Shares PreparePages with apply, so the preview's steps and findings are computed exactly
        // as apply would compute them.
        var prepared = PreparePages(source, args.Operations, args.Checks, cancellation);
        return new
        {
            jobId = job.Id,
            revision = job.Revision,
            readOnly = true,
            before = prepared.Before,
            after = Summarize(prepared.Document),
            beforePages = source.Pages.Select(Describe).ToArray(),
            afterPages = prepared.Document.Pages.Select(Describe).ToArray(),
            steps = prepared.Steps,
            findings = prepared.Findings,
            consequence = "Apply creates one new artwork revision and clears the old layout/editable-design association. Preview saves nothing."
        };
    }

    /// <summary>
    /// Unlike navigation apply, this needs no review fingerprint from a preview. The request
    /// fingerprint under "pages.apply" together with the idempotency key is what lets a repeated
    /// request be matched. Nothing else in the batch is checked before it runs.
    /// </summary>
    private SuiteJob PageApply(PageApplyArgs args, CancellationToken cancellation)
        => store.Mutate(args.JobId, args.ExpectedRevision, args.IdempotencyKey, JobStore.Fingerprint("pages.apply", args), "pages.apply", edit =>
        {
            // Preparation runs again inside the mutation, against the source taken from edit.Job,
            // whose Revision the journal records as toRevision. It does not reuse any earlier
            // preview output.
            var prepared = PreparePages(Source(edit.Job), args.Operations, args.Checks, cancellation);
            var journal = new
            {
                schemaVersion = 1,
                fromRevision = args.ExpectedRevision,
                toRevision = edit.Job.Revision,
                sourceArtifactId = edit.Job.SourceArtifactId,
                operations = args.Operations,
                before = prepared.Before,
                after = Summarize(prepared.Document),
                steps = prepared.Steps,
                findings = prepared.Findings,
                note = "Prior artwork/originals remain retained. Imposition and editable-design association were cleared because this PDF changed. Restore a prior revision to undo."
            };
            // As in navigation apply, the journal artifact is added first. The prepared PDF is
            // added next and becomes the job's source.
            edit.Add("page-operations.json", "page-operation-journal", "application/json",
                JsonSerializer.SerializeToUtf8Bytes(journal, ControlJson.Options));
            edit.Source(edit.Add("prepared-pages.pdf", "artwork", "application/pdf", prepared.Document.SourceBytes()));
        }, cancellation);
}
