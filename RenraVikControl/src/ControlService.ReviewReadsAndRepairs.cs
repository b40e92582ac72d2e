/*
 * Serves job-store tools that read retained review artifacts in bounded chunks, preview and apply
 * PDF thin-line and white-overprint repairs, and tighten the JSON input schemas that tools
 * advertise. Each repair runs in the same order: preview computes a review and binds its
 * fingerprint to the job id, revision and source artifact. Apply, inside one store mutation,
 * recomputes that review from the exact expected revision. It rejects the call unless the client
 * acknowledged and echoed that fingerprint, then stores a JSON journal and the repaired PDF as the
 * new source. The schema helpers parse a generated schema into mutable nodes, add descriptions and
 * bounds, and serialise it back.
 */
namespace RenraVik.Control;

using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

public sealed partial class ControlService : IControlService, IDisposable
{
    /// <summary>
    /// Returns one base64 chunk of an artifact tied to a verified review manifest: the manifest
    /// itself, or the before or candidate artifact it names. Clients page through it by advancing
    /// offset by bytesReturned until eof is true.
    /// </summary>
    private object ReadStandardiseReview(StandardiseReadArgs args, CancellationToken token)
    {
        // Runs the shared request check with a 1,048,576 bound before any range validation, so
        // oversized input fails first.
        StandardiseJson(args, StandardiseRequestLimit);
        // Enum.IsDefined rejects numeric values cast into Part that name no member. MaxBytes must
        // be 1 to 262,144, matching the maxBytes bound that ApplyIccSchemaLimits advertises.
        if (!Enum.IsDefined(args.Part) || args.Offset < 0 || args.MaxBytes is < 1 or > 262144)
            throw new ControlException("STANDARDISE_READ_RANGE", "Choose Before, Candidate or Manifest, a nonnegative offset and 1–262,144 bytes.", 422);
        var job = store.Get(args.JobId);
        // The manifest is read before any artifact id is chosen, so a client can only reach ids
        // that this manifest records.
        var manifest = ReadStandardiseManifest(job, args.ReviewArtifactId);
        // Manifest, like any other defined part without its own arm, falls to the default arm and
        // returns the review artifact itself.
        var id = args.Part switch
        {
            StandardiseReviewPart.Before => manifest.Payload.Before.Id,
            StandardiseReviewPart.Candidate => manifest.Payload.Candidate.Id,
            _ => args.ReviewArtifactId
        };
        // Single throws unless exactly one artifact in this job has the chosen id.
        var artifact = job.Artifacts.Single(a => a.Id == id);
        var bytes = store.Bytes(job, id);
        // An offset equal to the length is allowed and yields an empty chunk with eof true. For
        // 1,000 bytes, offset 1,000 gives count 0, while offset 1,001 fails here.
        if (args.Offset > bytes.Length)
            throw new ControlException("STANDARDISE_READ_RANGE", "Offset is beyond this exact retained artifact's end.", 422);
        token.ThrowIfCancellationRequested();
        // The chunk size is the smaller of MaxBytes and the bytes left, so it never exceeds
        // 262,144 and the int cast fits. Example: 1,000 bytes, offset 900, MaxBytes 262,144 gives
        // count 100 and eof true.
        var count = (int)Math.Min(args.MaxBytes, bytes.Length - args.Offset);
        // Sha256 and totalBytes describe the whole artifact, not this chunk, so reassembled chunks
        // can be checked against them.
        return StandardiseResponse(new
        {
            jobId = job.Id,
            reviewArtifactId = args.ReviewArtifactId,
            artifactId = id,
            artifact.Name,
            artifact.MediaType,
            Sha256 = artifact.Sha256,
            totalBytes = bytes.LongLength,
            args.Offset,
            bytesReturned = count,
            eof = args.Offset + count == bytes.Length,
            dataBase64 = Convert.ToBase64String(bytes, checked((int)args.Offset), count),
            readOnly = true
        });
    }

    /// <summary>
    /// Builds the thin-line tool definition from the generated schema of T, replacing each
    /// top-level property description and adding numeric and array bounds. Only direct children of
    /// "properties" are touched; nested schemas keep their generated form.
    /// </summary>
    private static ControlTool ThinLineSchema<T>(string name, string description, bool readOnly = false)
    {
        // The generated element is immutable, so its raw text is parsed again into a JsonObject
        // that can be edited; the null-forgiving operators assume the schema is an object with a
        // properties member.
        JsonObject schema = JsonNode.Parse(ToolSchemas.Schema(typeof(T)).GetRawText())!.AsObject();
        JsonObject properties = schema["properties"]!.AsObject();
        foreach (var p in properties)
            if (p.Value is JsonObject s)
            {
                // Every top-level property gets a description; names not listed fall to the
                // generic text.
                s["description"] = p.Key switch
                {
                    "jobId" => "Current source PDF captured in this job only. No paths, URLs or arbitrary artifact IDs.",
                    "minimumWidthPt" => "Finite 0.05-5 physical source-page points before imposition scaling. This is a geometric minimum, not measured device output.",
                    "includeHairlines" => "Include zero PDF widths as selectable device-dependent hairlines. Their actual printed width is unknown.",
                    "selectedStrokeIds" => "Explicit nonempty subset of eligible StrokeIds from this exact preview. 1-1,000 distinct IDs; an empty list never means all. Unselected strokes retain their widths.",
                    "pages" => "1–100 distinct existing source page numbers, starting at 1. Whole unsupported pages are held unchanged; there is no automatic page truncation.",
                    "expectedRevision" => "Exact current job revision. Required to apply; optional for read-only preview.",
                    "idempotencyKey" => "A unique key for this intentional repair. Retry an identical request and key to recover the committed revision without a duplicate change.",
                    "reviewFingerprint" => "Exact top-level fingerprint returned by thinlines.preview for this job revision and selected page set. The nested PDF review fingerprint alone is not sufficient.",
                    "reviewAcknowledged" => "True only after reviewing selected thin-line changes, held pages and all remaining unchanged findings. Acknowledges the repair scope, not print approval.",
                    _ => "Bounded thin-line repair input."
                };
                // The numeric bounds match the 0.05-5 point range stated in the description.
                if (p.Key == "minimumWidthPt")
                {
                    s["minimum"] = 0.05;
                    s["maximum"] = 5;
                }
                // Selected strokes need at least one id, no duplicates and at most SubmissionLimit
                // entries. Each id string is 1 to 40 characters when the items schema is an
                // object.
                if (p.Key == "selectedStrokeIds")
                {
                    s["minItems"] = 1;
                    s["maxItems"] = SubmissionLimit;
                    s["uniqueItems"] = true;
                    if (s["items"] is JsonObject i)
                    {
                        i["minLength"] = 1;
                        i["maxLength"] = 40;
                    }
                }
                // Pages are 1 to 100 distinct numbers, each between 1 and 2000.
                if (p.Key == "pages")
                {
                    s["minItems"] = 1;
                    s["maxItems"] = 100;
                    s["uniqueItems"] = true;
                    if (s["items"] is JsonObject i)
                    {
                        i["minimum"] = 1;
                        i["maximum"] = 2000;
                    }
                }
            }
        // The edited node is serialised back to a JsonElement for ControlTool, carrying the
        // caller's readOnly flag.
        return new ControlTool(name, description,
            JsonSerializer.SerializeToElement(schema), readOnly);
    }
    /// <summary>
    /// Computes the PDF-level thin-line review for the job's current source. It wraps the review's
    /// own fingerprint together with job id, revision and source artifact into a labelled top-level
    /// fingerprint. A fingerprint issued for another revision or source therefore will not match
    /// when apply recomputes it.
    /// </summary>
    private (RenraVik.Pdf.ThinLineRepairReview Review, string Fingerprint) PrepareThinLines(
        SuiteJob job, int[] pages, double minimum, bool hairlines, CancellationToken cancellation)
    {
        var review = RenraVik.Pdf.ThinLineRepair.Preview(OfficeSource(job), new(pages, minimum, hairlines), cancellation);
        return (review, JobStore.Fingerprint("thinlines-review/1", new
        {
            job.Id,
            job.Revision,
            job.SourceArtifactId,
            review.ReviewFingerprint
        }));
    }
    /// <summary>
    /// Read-only preview: it passes ExpectedRevision to OfficeJob and creates no artifact or
    /// revision. It returns the top-level fingerprint that apply requires, plus the full review and
    /// a document summary.
    /// </summary>
    private object PreviewThinLines(ThinLinePreviewArgs args, CancellationToken cancellation)
    {
        OfficeRequest(args);
        var job = OfficeJob(args.JobId, args.ExpectedRevision);
        var (review, fingerprint) = PrepareThinLines(job, args.Pages, args.MinimumWidthPt, args.IncludeHairlines, cancellation);
        // canApply is true only when at least one stroke is eligible, the same condition apply
        // enforces with THIN_LINE_HELD.
        return OfficeResponse(new
        {
            jobId = job.Id,
            revision = job.Revision,
            sourceArtifactId = job.SourceArtifactId,
            readOnly = true,
            reviewFingerprint = fingerprint,
            canApply = review.EligibleStrokes > 0,
            review,
            document = Summarize(OfficeSource(job)),
            notice = "Review individual direct-page path strokes below a chosen minimum physical source-page width. Only explicitly selected supported strokes are widened; original line width is restored after each paint. Hairlines are device-dependent, not a measured zero-width mark. Unequal/sheared/singular transforms, changing path transforms and uncertain graphics effects are held. Text strokes, Forms, images, patterns and filled narrow shapes are unchanged. This is before imposition scaling, not a guarantee of device output. Widening can alter corners, joins, dashes, fine detail or clipping; inspect the exact result and a physical proof.",
            previewNote = "Read-only operation-level review. No PDF artifact or revision is created. Apply retains originals/history, clears current layout/design association and adds exact before/after findings with a readable journal. Use jobs.restore to undo.",
            limits = new { sourceBytes = OfficeSourceLimit, requestBytes = OfficeRequestLimit, responseBytes = OfficeResponseLimit, selectedPages = 100 }
        });
    }
    /// <summary>
    /// Commits selected thin-line repairs as one store mutation keyed by ExpectedRevision and
    /// IdempotencyKey. The fingerprint of the whole argument object is passed with the key to
    /// identify the request. Nothing is added to the edit until the review checks pass and the
    /// repair has been produced.
    /// </summary>
    private SuiteJob ApplyThinLines(ThinLineApplyArgs args, CancellationToken cancellation)
    {
        OfficeRequest(args);
        return store.Mutate(args.JobId, args.ExpectedRevision, args.IdempotencyKey, JobStore.Fingerprint("thinlines.apply", args), "thinlines.apply", edit =>
        {
            // The review is rebuilt from the exact expected revision, not from client data, so the
            // fingerprint comparison reflects the revision being changed.
            var before = store.Revision(args.JobId, args.ExpectedRevision);
            var (review, fingerprint) = PrepareThinLines(before, args.Pages, args.MinimumWidthPt,
                args.IncludeHairlines, cancellation);
            // Acknowledgement and fingerprint are checked before eligibility. A stale or
            // unreviewed request therefore reports THIN_LINE_REVIEW even when nothing is eligible.
            if (!args.ReviewAcknowledged || args.ReviewFingerprint != fingerprint)
                throw new ControlException("THIN_LINE_REVIEW", "Review thinlines.preview for this exact job revision and selected pages, then acknowledge its top-level reviewFingerprint. No change was saved.", 409);
            // The review's findings travel with the 409 so the caller can read why every stroke
            // was held.
            if (review.EligibleStrokes == 0)
                throw new ControlException("THIN_LINE_HELD", "No supported repair is available. Read the held/unchanged reasons; use the original artwork or a specialist prepress editor for unsupported objects. No change was saved.", 409, review.Findings);
            // Only the caller's SelectedStrokeIds are widened. The request and nested fingerprint
            // passed in come from the review just recomputed.
            var result = RenraVik.Pdf.ThinLineRepair.Apply(OfficeSource(before), review.Request,
                review.ReviewFingerprint, args.SelectedStrokeIds, cancellation);
            // The journal records both revision numbers, the top-level fingerprint, before and
            // after findings, and the journal entries from the repair result.
            var output = OfficeResponse(new
            {
                schema = "RenraVik.ThinLineRepair/1",
                fromRevision = args.ExpectedRevision,
                toRevision = edit.Job.Revision,
                sourceArtifactId = before.SourceArtifactId,
                reviewFingerprint = fingerprint,
                before = result.Before,
                after = result.After,
                ChangedStrokes = result.ChangedStrokes,
                result.SelectedStrokeIds,
                result.Journal,
                notice = "Review individual direct-page path strokes below a chosen minimum physical source-page width. Only explicitly selected supported strokes are widened; original line width is restored after each paint. Hairlines are device-dependent, not a measured zero-width mark. Unequal/sheared/singular transforms, changing path transforms and uncertain graphics effects are held. Text strokes, Forms, images, patterns and filled narrow shapes are unchanged. This is before imposition scaling, not a guarantee of device output. Widening can alter corners, joins, dashes, fine detail or clipping; inspect the exact result and a physical proof."
            });
            // Last cancellation point before artifacts are added to the edit, so a cancelled call
            // adds neither file.
            cancellation.ThrowIfCancellationRequested();
            // The journal is added before the repaired PDF; edit.Source then makes the new PDF the
            // revision's source artifact.
            edit.Add("thin-line-review.json", "thin-line-journal", "application/json",
                JsonSerializer.SerializeToUtf8Bytes(output, ControlJson.Options));
            edit.Source(edit.Add("thin-line-repaired.pdf",
                "artwork", "application/pdf", result.Job.SourceBytes()));
            edit.Explain("Reviewed individually selected thin path strokes committed as one immutable revision. Original PDF and previous artifacts retained; current layout/design association cleared. Held and unsupported objects remain unchanged. This is not print approval or a reusable blind repair recipe.");
        }, cancellation);
    }
    /// <summary>
    /// Same pattern as ThinLineSchema for white-overprint tools. Only pages receives count and
    /// range bounds here; other properties just get descriptions.
    /// </summary>
    private static ControlTool WhiteRepairSchema<T>(string name, string description, bool readOnly = false)
    {
        JsonObject schema = JsonNode.Parse(ToolSchemas.Schema(typeof(T)).GetRawText())!.AsObject();
        JsonObject properties = schema["properties"]!.AsObject();
        foreach (var p in properties)
            if (p.Value is JsonObject s)
            {
                s["description"] = p.Key switch
                {
                    "jobId" => "Current source PDF captured in this job only. No paths, URLs or arbitrary artifact IDs.",
                    "pages" => "1–100 distinct existing source page numbers, starting at 1. Whole unsupported pages are held unchanged; there is no automatic page truncation.",
                    "expectedRevision" => "Exact current job revision. Required to apply; optional for read-only preview.",
                    "idempotencyKey" => "A unique key for this intentional repair. Retry an identical request and key to recover the committed revision without a duplicate change.",
                    "reviewFingerprint" => "Exact top-level fingerprint returned by whiteoverprint.preview for this job revision and selected page set. The nested PDF review fingerprint alone is not sufficient.",
                    "reviewAcknowledged" => "True only after reviewing supported white repairs, held pages and all remaining unchanged findings. Acknowledges the repair scope, not print approval.",
                    _ => "Bounded white-overprint repair input."
                };
                if (p.Key == "pages")
                {
                    s["minItems"] = 1;
                    s["maxItems"] = 100;
                    s["uniqueItems"] = true;
                    if (s["items"] is JsonObject i)
                    {
                        i["minimum"] = 1;
                        i["maximum"] = 2000;
                    }
                }
            }
        return new ControlTool(name, description,
            JsonSerializer.SerializeToElement(schema), readOnly);
    }
    /// <summary>
    /// Builds the white-overprint review for the given pages and binds its fingerprint to job id,
    /// revision and source artifact under its own label. This keeps a thin-line fingerprint from
    /// ever matching.
    /// </summary>
    private (RenraVik.Pdf.WhiteOverprintRepairReview Review, string Fingerprint) PrepareWhiteRepair(
        SuiteJob job, int[] pages, CancellationToken cancellation)
    {
        var review = RenraVik.Pdf.WhiteOverprintRepair.Preview(OfficeSource(job), new(pages), cancellation);
        return (review, JobStore.Fingerprint("whiteoverprint-review/1", new
        {
            job.Id,
            job.Revision,
            job.SourceArtifactId,
            review.ReviewFingerprint
        }));
    }
    /// <summary>
    /// Read-only white-overprint preview. canApply follows EligiblePaints, the same count apply
    /// requires to be above zero.
    /// </summary>
    private object PreviewWhiteRepair(WhiteRepairPreviewArgs args, CancellationToken cancellation)
    {
        OfficeRequest(args);
        var job = OfficeJob(args.JobId, args.ExpectedRevision);
        var (review, fingerprint) = PrepareWhiteRepair(job, args.Pages, cancellation);
        return OfficeResponse(new
        {
            jobId = job.Id,
            revision = job.Revision,
            sourceArtifactId = job.SourceArtifactId,
            readOnly = true,
            reviewFingerprint = fingerprint,
            canApply = review.EligiblePaints > 0,
            review,
            document = Summarize(OfficeSource(job)),
            notice = "Repairs only exact DeviceGray/RGB/CMYK white path or supported-font text paints with overprint enabled on selected pages. Other colours retain overprint. Images, patterns, shadings, Type3 glyphs, substituted device spaces and transparency/colour-processing effects are not repaired. Malformed, inline-image or unknown-operator content holds its whole selected page unchanged. This is not separation preview, PDF/X certification or complete preflight; review remaining findings and a press proof.",
            previewNote = "Read-only operation-level review. No PDF artifact or revision is created. Apply retains originals/history, clears current layout/design association and adds exact before/after findings with a readable journal. Use jobs.restore to undo.",
            limits = new { sourceBytes = OfficeSourceLimit, requestBytes = OfficeRequestLimit, responseBytes = OfficeResponseLimit, selectedPages = 100 }
        });
    }
    /// <summary>
    /// Commits a reviewed white-overprint repair as one store mutation keyed by ExpectedRevision
    /// and IdempotencyKey. It follows the same check order as ApplyThinLines: recompute the review,
    /// verify acknowledgement and fingerprint, then require eligible paints.
    /// </summary>
    private SuiteJob ApplyWhiteRepair(WhiteRepairApplyArgs args, CancellationToken cancellation)
    {
        OfficeRequest(args);
        return store.Mutate(args.JobId, args.ExpectedRevision, args.IdempotencyKey, JobStore.Fingerprint("whiteoverprint.apply", args), "whiteoverprint.apply", edit =>
        {
            var before = store.Revision(args.JobId, args.ExpectedRevision);
            var (review, fingerprint) = PrepareWhiteRepair(before, args.Pages, cancellation);
            if (!args.ReviewAcknowledged || args.ReviewFingerprint != fingerprint)
                throw new ControlException("WHITE_OVERPRINT_REVIEW", "Review whiteoverprint.preview for this exact job revision and selected pages, then acknowledge its top-level reviewFingerprint. No change was saved.", 409);
            if (review.EligiblePaints == 0)
                throw new ControlException("WHITE_OVERPRINT_HELD", "No supported repair is available. Read the held/unchanged reasons; use the original artwork or a specialist prepress editor for unsupported objects. No change was saved.", 409, review.Findings);
            // Unlike the thin-line apply, no selection is passed: every eligible paint in the
            // reviewed request is repaired.
            var result = RenraVik.Pdf.WhiteOverprintRepair.Apply(OfficeSource(before), review.Request,
                review.ReviewFingerprint, cancellation);
            var output = OfficeResponse(new
            {
                schema = "RenraVik.WhiteOverprintRepair/1",
                fromRevision = args.ExpectedRevision,
                toRevision = edit.Job.Revision,
                sourceArtifactId = before.SourceArtifactId,
                reviewFingerprint = fingerprint,
                before = result.Before,
                after = result.After,
                ChangedPaints = result.ChangedPaints,
                result.Journal,
                notice = "Repairs only exact DeviceGray/RGB/CMYK white path or supported-font text paints with overprint enabled on selected pages. Other colours retain overprint. Images, patterns, shadings, Type3 glyphs, substituted device spaces and transparency/colour-processing effects are not repaired. Malformed, inline-image or unknown-operator content holds its whole selected page unchanged. This is not separation preview, PDF/X certification or complete preflight; review remaining findings and a press proof."
            });
            // Checked before any artifact is added, so cancellation leaves the edit without the
            // journal or the repaired PDF.
            cancellation.ThrowIfCancellationRequested();
            edit.Add("white-overprint-review.json", "white-overprint-journal", "application/json",
                JsonSerializer.SerializeToUtf8Bytes(output, ControlJson.Options));
            // The repaired PDF becomes the new source; the previous source stays among the job's
            // artifacts.
            edit.Source(edit.Add("white-overprint-repaired.pdf",
                "artwork", "application/pdf", result.Job.SourceBytes()));
            edit.Explain("Reviewed exact-white overprint repair committed as one immutable revision. Original PDF and previous artifacts retained; current layout/design association cleared. Held and unsupported objects remain unchanged. This is not print approval or a reusable blind repair recipe.");
        }, cancellation);
    }
    /// <summary>
    /// Dotted tool-name prefixes. Each ends with a dot, so as a prefix it covers a whole name
    /// segment, such as every name under "pdf.quality.".
    /// </summary>
    private static readonly string[] RemovedPrefixes =
    {
        "automation.", "workflow.", "simulation.", "release.", "quotations.",
        "finishing.", "connections.", "packages.", "pdf.scan_cleanup.",
        "forms.", "receipts.", "ocr.search.", "screenshots.guide.",
        "pdf.toolbox.", "pdf.compression.", "pdf.integrity.",
        "pdf.quality.", "pdf.indexed_bundle.", "pdf.stamp_batch.",
        "print.cards.", "images.", "print.coverage.", "pdf.comparison."
    };
    /// <summary>
    /// Walks the whole schema tree recursively, so limits also reach nested object schemas wherever
    /// a property with one of these names appears. Descriptions are replaced only for names present
    /// in the supplied dictionary; other properties keep theirs.
    /// </summary>
    private static void ApplyTagSchemaLimits<T>(JsonNode node, IReadOnlyDictionary<string, string> descriptions)
    {
        if (node is JsonObject obj)
        {
            if (obj["properties"] is JsonObject props)
                foreach (var p in props)
                {
                    if (p.Value is JsonObject s)
                    {
                        if (descriptions.TryGetValue(p.Key, out var desc)) s["description"] = desc;
                        // siblingOrders and figureAltEdits are capped at 500 entries, while
                        // childIds allows up to 5,000.
                        if (p.Key is "siblingOrders" or "figureAltEdits") s["maxItems"] = 500;
                        if (p.Key == "childIds") s["maxItems"] = 5000;
                        if (p.Key == "alt")
                        {
                            s["minLength"] = 1;
                            s["maxLength"] = 4000;
                        }
                        // Only 64 uppercase hexadecimal characters match; lowercase digests fail
                        // this pattern.
                        if (p.Key == "expectedSha256") s["pattern"] = "^[0-9A-F]{64}$";
                        if (p.Key == "expectedRevision")
                        {
                            // expectedRevision is bounded from 1 up to SubmissionLimit.
                            s["minimum"] = 1;
                            s["maximum"] = SubmissionLimit;
                        }
                    }
                }
            // Recursion visits every child value, including the properties object itself, so
            // deeper property maps are processed too.
            foreach (var p in obj) ApplyTagSchemaLimits<T>(p.Value!, descriptions);
        }
        else if (node is JsonArray arr) foreach (var c in arr) ApplyTagSchemaLimits<T>(c!, descriptions);
    }
    /// <summary>
    /// Accepts "root" followed by up to 40 segments, each a dot and 1 to 4 digits. For example,
    /// "root" and "root.0.12" pass, while "root.", "root.12345" and null fail. The 204-character
    /// check equals 4 + 40 × 5 and runs before the regex. \A and \z anchor the whole string, so a
    /// trailing newline is rejected.
    /// </summary>
    internal static bool IsStructureNodeId(string id) => id is not null && id.Length <= 204
        && System.Text.RegularExpressions.Regex.IsMatch(
            id,
            @"\Aroot(?:\.[0-9]{1,4}){0,40}\z");
    /// <summary>
    /// Writes one complete entry. The using declaration disposes the entry stream when the method
    /// returns, which ZipArchive in create mode requires before another entry can be opened.
    /// </summary>
    private static void WriteZipEntry(ZipArchive zip, string name, byte[] content)
    {
        using Stream w = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        w.Write(content);
    }
    /// <summary>
    /// Recursively tightens ICC tool schemas. Unlike the tag helper, every property at every depth
    /// gets a description, with unlisted names receiving the generic text.
    /// </summary>
    internal static void ApplyIccSchemaLimits<T>(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            if (obj["properties"] is JsonObject props)
                foreach (var p in props)
                {
                    if (p.Value is JsonObject prop)
                    {
                        prop["description"] = p.Key switch
                        {
                            "dataBase64" => "Exact captured ICC bytes, 132 bytes–4 MiB decoded. No paths/URLs, downloads or profile discovery. Two profiles fit the dedicated 16 MiB request bound.",
                            "reviewFingerprint" => "Exact top-level fingerprint from Inspect for Prepare, or from retained Prepare for Apply. Nested PDF fingerprints alone are insufficient.",
                            "reviewArtifactId" => "Same-job immutable icc-review artifact returned by Prepare. No client manifest/candidate bytes are accepted.",
                            "sourceAssumptionAcknowledged" => "Explicitly acknowledge that the captured source profile describes these DeviceRGB numbers; not automatically inferred.",
                            "profileUseAcknowledged" => "Explicitly acknowledge rights and suitability to use/embed these captured profiles.",
                            "reviewAcknowledged" => "True only after reviewing actual retained before/candidate PDFs, mapped values and held findings. Not print/customer approval.",
                            "selectedPaintIds" => "Explicit 1–2,000 eligible IDs from this exact inspection; empty never means all.",
                            "expectedRevision" => "Exact current revision. Apply must target the Prepare revision; intervening changes require a new review.",
                            "part" => "Read only one artifact referenced by the verified same-job ICC review. Base64 chunks must be reassembled and verified against the full SHA-256.",
                            _ => "Bounded selected-vector ICC input; no filesystem paths or arbitrary operations."
                        };
                        // The bound applies to the encoded base64 string length, not to the
                        // decoded profile size.
                        if (p.Key == "dataBase64") prop["maxLength"] = IccEncodedProfileLimit;
                        if (p.Key == "name")
                        {
                            prop["minLength"] = 1;
                            prop["maxLength"] = 160;
                        }
                        // Both arrays need at least one distinct item. Pages allow 100, while
                        // selectedPaintIds allow twice SubmissionLimit.
                        if (p.Key is "pages" or "selectedPaintIds")
                        {
                            prop["minItems"] = 1;
                            prop["maxItems"] = p.Key == "pages" ? 100 : SubmissionLimit * 2;
                            prop["uniqueItems"] = true;
                        }
                        // These maxBytes and offset bounds mirror the checks ReadStandardiseReview
                        // applies.
                        if (p.Key == "maxBytes")
                        {
                            prop["minimum"] = 1;
                            prop["maximum"] = 262144;
                        }
                        if (p.Key == "offset") prop["minimum"] = 0;
                    }
                }
            foreach (var p in obj) ApplyIccSchemaLimits<T>(p.Value!);
        }
        else if (node is JsonArray arr) foreach (var c in arr) ApplyIccSchemaLimits<T>(c!);
    }
    /// <summary>
    /// Recursively tightens navigation tool schemas. The linkTool and metadataTool flags choose
    /// limits per tool, so the same property name can be bounded differently.
    /// </summary>
    private static void ApplyNavigationSchemaLimits<T>(JsonNode node, IReadOnlyDictionary<string, string> descriptions, bool linkTool, bool metadataTool)
    {
        if (node is JsonObject obj)
        {
            if (obj["properties"] is JsonObject props)
                foreach (var p in props)
                {
                    if (p.Value is JsonObject s)
                    {
                        if (descriptions.TryGetValue(p.Key, out var desc)) s["description"] = desc;
                        // maxLength bounds pages as text here, not as an array of numbers.
                        if (p.Key == "pages") s["maxLength"] = 8192;
                        if (linkTool && p.Key == "uri") s["maxLength"] = PackageCommandTextLimit;
                        if (p.Key == "bookmarks") s["maxItems"] = 5000;
                        if (p.Key == "pageLabels") s["maxItems"] = 2000;
                        // For metadata tools a title may be empty and run to 4,000 characters; for
                        // other tools it must be 1 to 250.
                        if (p.Key == "title")
                        {
                            if (!metadataTool) s["minLength"] = 1;
                            s["maxLength"] = metadataTool ? 4000 : 250;
                        }
                        // The pattern binds as p.Key is ("author" or "subject" or "keywords"), so
                        // all three are bounded only for metadata tools.
                        if (metadataTool && p.Key is "author" or "subject" or "keywords") s["maxLength"] = 4000;
                        // level ranges from 0 to 20 and page from 1 to 2000, the same page ceiling
                        // the repair schemas use.
                        if (p.Key == "level")
                        {
                            s["minimum"] = 0;
                            s["maximum"] = 20;
                        }
                        if (p.Key == "page")
                        {
                            s["minimum"] = 1;
                            s["maximum"] = 2000;
                        }
                    }
                }
            foreach (var p in obj) ApplyNavigationSchemaLimits<T>(p.Value!, descriptions, linkTool, metadataTool);
        }
        else if (node is JsonArray arr) foreach (var c in arr) ApplyNavigationSchemaLimits<T>(c!, descriptions, linkTool, metadataTool);
    }
}
