/*
 * Implements the tool handlers for applying reviewed ICC conversions, the image workshop, indexed
 * PDF bundles and named page extraction. Each prepare or apply handler runs inside store.Mutate
 * with the expected revision, an idempotency key and a fingerprint of its arguments. It re-reads
 * the job at that revision, adds artifacts through the edit, and writes a version-1 review JSON
 * whose id it returns. Inspect and read handlers reload that review, check its version and owning
 * job, and serve only the review or artifacts it lists, in chunks of at most 262,144 bytes.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Intake;

namespace RenraVik.Control;

public sealed partial class ControlService : IControlService, IDisposable
{
    /// <summary>
    /// Returns the retained bytes of one artifact captured in an ICC review part, but only after
    /// checking that the job still holds that exact artifact. Any mismatch raises a 409, and no
    /// other artifact is ever used in its place.
    /// </summary>
    byte[] IccRetainedBytes(SuiteJob job, IccRetainedPart part, string role, int limit, bool createdHere)
    {
        // SingleOrDefault yields null when no artifact has this id, and the next check turns that
        // into the 409; a duplicated id would throw here instead.
        var artifact = job.Artifacts.SingleOrDefault(x => x.Id == part.Id);
        // Every captured field must match the live record: role, media type, Sha256 and byte
        // count. Size must be 1 through limit, so with the 80 MiB candidate limit a file of
        // 83,886,081 bytes fails. createdHere also demands creation in the job's current revision.
        // The two profile roles must be ICC profiles; any other role, including a null role, must
        // be a PDF.
        if (artifact == null || (role != null && artifact.Role != role) || artifact.Role != part.Role ||
            artifact.MediaType != part.MediaType || artifact.Sha256 != part.Sha256 || artifact.Bytes != part.Bytes ||
            artifact.Bytes < 1 || artifact.Bytes > limit || createdHere && artifact.CreatedInRevision != job.Revision ||
            ((role == "icc-source-profile" || role == "icc-destination-profile")
                ? artifact.MediaType != "application/vnd.iccprofile"
                : artifact.MediaType != "application/pdf")) throw new ControlException("ICC_PREPARED_RECORD", "A captured ICC artifact has the wrong role, revision, identity or size. No substitute is accepted.", 409);
        return store.Bytes(job, part.Id);
    }

    /// <summary>
    /// Adopts an already prepared and reviewed ICC candidate PDF as the job's new source. All
    /// checks run inside the mutation callback against the job at the expected revision, so a stale
    /// revision, an unacknowledged review or a candidate that no longer matches its review leaves
    /// the job unchanged.
    /// </summary>
    object ApplyIcc(IccApplyArgs args, CancellationToken token)
    {
        // Called only for its effect with a 4 MiB cap; the returned value is discarded.
        IccJson(args, 4 * 1024 * 1024);
        // The fingerprint covers the tool name and the whole argument object, so any change to an
        // argument gives a different fingerprint under the same idempotency key.
        var saved = store.Mutate(args.JobId, args.ExpectedRevision, args.IdempotencyKey, JobStore.Fingerprint("icc.apply", args),
            "icc.apply", edit => {
                // The journal below records current.Revision as fromRevision and edit.Job.Revision
                // as toRevision.
                var current = store.Revision(args.JobId, args.ExpectedRevision);
                var reviewArtifact = ReadIccManifest(current, args.ReviewArtifactId);
                var rp = reviewArtifact.Payload;
                // Apply requires all four conditions. The acknowledgement flag must be set, and
                // the caller's fingerprint must equal the stored one. Prepare must have produced
                // the current revision, so any later edit, even an unrelated one, invalidates the
                // review. The review's before PDF must still be the current source.
                if (!args.ReviewAcknowledged || args.ReviewFingerprint != reviewArtifact.ReviewFingerprint ||
                    rp.PrepareRevision != current.Revision || rp.Before.Id != current.SourceArtifactId)
                    throw new ControlException("ICC_REVIEW", "Review the actual retained before/candidate PDFs, then acknowledge the exact current Prepare revision and its top-level fingerprint.", 409);
                // createdHere is true because Prepare made the current revision, so the candidate
                // must have been added in that same revision.
                var bytes = IccRetainedBytes(current, rp.Candidate, "icc-candidate", IccCandidateLimit, true);
                // The candidate is parsed from the retained bytes, not regenerated, so the file
                // adopted is byte for byte the one reviewed.
                var candidate = IccWork(() => PdfJob.FromBytes(bytes, "icc-candidate.pdf"));
                // Both summaries are fingerprinted under the same label, so the parsed page
                // summary is compared with the retained one as a whole rather than field by field.
                if (JobStore.Fingerprint("summary", Summarize(candidate)) != JobStore.Fingerprint("summary", rp.CandidateSummary))
                    throw new ControlException("ICC_PREPARED_RECORD", "The actual candidate PDF differs from its retained page summary.", 409);
                // This is the last cancellation point before the first artifact is added.
                token.ThrowIfCancellationRequested();
                // The journal records both revision numbers, the before and candidate parts and
                // the selected paint ids, so the adoption can be traced back to its review.
                edit.Add("icc-apply-journal.json", "icc-apply-journal", "application/json", IccJson(new {
                    version = 1, jobId = current.Id, fromRevision = current.Revision, toRevision = edit.Job.Revision,
                    args.ReviewArtifactId, reviewArtifact.ReviewFingerprint,
                    before = rp.Before, candidate = rp.Candidate, rp.SelectedPaintIds,
                    exactCandidateReused = true, notice = IccApiNotice }, 4 * 1024 * 1024));
                // Passes the existing candidate artifact record to edit.Source instead of adding
                // new bytes; Single throws if that id is absent from the current revision.
                edit.Source(current.Artifacts.Single(a => a.Id == rp.Candidate.Id));
                edit.Explain("Exact reviewed ICC candidate adopted without another conversion or PDF save. Prior source/review/profiles retained; layout/design cleared. Use jobs.restore to undo.");
            }, token);
        // The journal is found as the only icc-apply-journal created in the saved revision; Single
        // throws unless there is exactly one.
        return IccResponse(new { jobId = saved.Id, revision = saved.Revision, saved.SourceArtifactId, source = saved.Artifacts.Single(a => a.Id == saved.SourceArtifactId), exactCandidateReused = true, reviewArtifactId = args.ReviewArtifactId, journal = saved.Artifacts.Single(a => a.CreatedInRevision == saved.Revision && a.Role == "icc-apply-journal"), notice = IccApiNotice });
    }

    /// <summary>
    /// Serves one chunk of an ICC review part without changing the job. The artifact id comes from
    /// the review manifest, never from the caller, so only the before and candidate PDFs, the two
    /// profiles or the manifest itself can be read.
    /// </summary>
    object ReadIccReview(IccReadArgs args, CancellationToken token)
    {
        IccJson(args, 4 * 1024 * 1024);
        // Enum.IsDefined rejects numeric values outside IccReviewPart, and MaxBytes must be from 1
        // to 262,144.
        if (!Enum.IsDefined(args.Part) || args.Offset < 0 || args.MaxBytes is < 1 or > 262_144)
            throw new ControlException("ICC_READ_RANGE", "Choose a review part, nonnegative offset and 1–262,144 bytes.", 422);
        var job = store.Get(args.JobId);
        var payload = ReadIccManifest(job, args.ReviewArtifactId).Payload;
        // Any defined part other than the four listed maps to the review manifest itself.
        string id = args.Part switch { IccReviewPart.Before => payload.Before.Id, IccReviewPart.Candidate => payload.Candidate.Id,
            IccReviewPart.SourceProfile => payload.SourceProfile.Id, IccReviewPart.DestinationProfile => payload.DestinationProfile.Id,
            _ => args.ReviewArtifactId };
        var artifact = job.Artifacts.Single(a => a.Id == id);
        var bytes = store.Bytes(job, id);
        // An offset equal to the length is allowed; it returns zero bytes with eof true.
        if (args.Offset > bytes.Length) throw new ControlException("ICC_READ_RANGE", "The requested offset is beyond the end of this retained artifact.", 422);
        token.ThrowIfCancellationRequested();
        // Example: a 300,000-byte profile read at offset 262,144 with MaxBytes 262,144 returns
        // 37,856 bytes. eof is then true because 262,144 + 37,856 equals the length.
        int length = (int)Math.Min(args.MaxBytes, bytes.Length - args.Offset);
        // checked would turn an offset above int.MaxValue into an OverflowException, but the
        // offset check above already limits it to the array length.
        return IccResponse(new { jobId = job.Id, reviewArtifactId = args.ReviewArtifactId, artifactId = id, artifact.Name, artifact.MediaType, artifact.Sha256,
            totalBytes = bytes.LongLength, args.Offset, bytesReturned = length, eof = args.Offset + length == bytes.Length,
            dataBase64 = Convert.ToBase64String(bytes, checked((int)args.Offset), length), readOnly = true });
    }

    /// <summary>
    /// Tool descriptors for the image workshop; the trailing true is passed only for the read tool.
    /// </summary>
    static ControlTool[] ImageWorkshopTools() => new[]{
        ToolSchemas.Tool<ImageWorkshopPrepareArgs>("images.pdf.prepare", "Build a reviewed image-pages or contact-sheet PDF from explicit encoded PNG/JPEG assets, captions/order and layout. No arbitrary paths. Returns retained PDF/native-project artifacts as one idempotent revision; current source unchanged."),
        ToolSchemas.Tool<ImageWorkshopExtractArgs>("images.extract.prepare", "Extract supported unique reachable image resources from the current PDF. Report unsupported codecs/masks; retain exact JPEG or lossless PNG pixels. Not page screenshots or redaction. Revision/idempotency checks apply."),
        ToolSchemas.Tool<ImageWorkshopReadArgs>("images.review.read", "Download bounded chunks belonging to this retained image review only. Verify hashes/length; no arbitrary file access.", true) };

    /// <summary>
    /// Builds a PDF from the explicit image project and retains it, the project and the layout as
    /// new artifacts; this handler does not change the job's source artifact id.
    /// </summary>
    object PrepareImageWorkshop(ImageWorkshopPrepareArgs a, CancellationToken token)
    {
        var saved = store.Mutate(a.JobId, a.ExpectedRevision, a.IdempotencyKey, JobStore.Fingerprint("images.pdf.prepare", a), "images.pdf.prepare", edit => {
            var current = store.Revision(a.JobId, a.ExpectedRevision);
            // Prepare receives only the project from the arguments, not any job artifact; the
            // current source is used here only for the review's id and hash.
            var p = ImageWorkshop.Prepare(a.Project, token);
            var pdf = edit.Add("reviewed-images.pdf", "image-workshop-pdf", "application/pdf", p.Document.SourceBytes());
            var project = edit.Add("images.imagework.json", "image-workshop-project", "application/json", JsonSerializer.SerializeToUtf8Bytes(a.Project));
            var layout = edit.Add("image-layout.json", "image-workshop-layout", "application/json", JsonSerializer.SerializeToUtf8Bytes(new { p.Images, p.Cells, p.Options }, ControlJson.Options));
            // The review records the source id and hash at prepare time and lists the three
            // artifacts in a fixed order: PDF, project, layout. It also passes an empty
            // unsupported list.
            var review = new ImageWorkshopReview(1, current.Id, current.SourceArtifactId, Source(current).Sha256, a.Project.Options.Mode, new[] { pdf.Id, project.Id, layout.Id }, Array.Empty<string>());
            edit.Add("image-review.json", "image-workshop-review", "application/json", JsonSerializer.SerializeToUtf8Bytes(review, ControlJson.Options));
            edit.Explain("Exact reviewed image PDF/native project retained; original artwork unchanged.");
        }, token);
        return ImageWorkshopResult(saved);
    }

    /// <summary>
    /// Extracts image resources from the current source PDF and retains each one as its own
    /// artifact, followed by a JSON manifest and the review.
    /// </summary>
    object ExtractImageWorkshop(ImageWorkshopExtractArgs a, CancellationToken token)
    {
        var saved = store.Mutate(a.JobId, a.ExpectedRevision, a.IdempotencyKey, JobStore.Fingerprint("images.extract.prepare", a), "images.extract.prepare", edit => {
            var current = store.Revision(a.JobId, a.ExpectedRevision); var source = Source(current);
            var result = ImageWorkshop.Extract(source, token);
            var ids = new List<string>();
            // The media type follows the extracted name: names ending in .jpg are labelled
            // image/jpeg and all others image/png. Cancellation is checked before each asset is
            // added.
            foreach (var extracted in result.Assets) { token.ThrowIfCancellationRequested(); ids.Add(edit.Add(extracted.Name, "extracted-image", extracted.Name.EndsWith(".jpg") ? "image/jpeg" : "image/png", extracted.Bytes).Id); }
            // Manifest entries are numbered from 1 in asset order. The manifest id is appended
            // after the asset ids, so the review's list ends with the manifest.
            var mf = edit.Add("extracted-images.json", "image-workshop-manifest", "application/json", JsonSerializer.SerializeToUtf8Bytes(new { result.SourceSha256, images = result.Assets.Select((x, i) => ImageWorkshop.Inspect(x, i + 1)), result.Unsupported }, ControlJson.Options)); ids.Add(mf.Id);
            // The unsupported list is copied into the review, so readers see it without opening
            // the manifest.
            var review = new ImageWorkshopReview(1, current.Id, current.SourceArtifactId, source.Sha256, "Extraction", ids.ToArray(), result.Unsupported);
            edit.Add("image-review.json", "image-workshop-review", "application/json", JsonSerializer.SerializeToUtf8Bytes(review, ControlJson.Options));
            edit.Explain("Supported image resources retained; unsupported resources explicitly listed. Original source unchanged.");
        }, token);
        return ImageWorkshopResult(saved);
    }

    /// <summary>
    /// Shapes the prepare response from the saved job by finding the review created in that
    /// revision and returning it parsed.
    /// </summary>
    object ImageWorkshopResult(SuiteJob job)
    {
        // Single requires exactly one image-workshop-review created in this revision; each prepare
        // handler above adds exactly one.
        var e = job.Artifacts.Single(x => x.CreatedInRevision == job.Revision && x.Role == "image-workshop-review");
        return new { jobId = job.Id, revision = job.Revision, reviewArtifactId = e.Id, review = ReadImageReview(job, e.Id), readOnly = false };
    }

    /// <summary>
    /// Loads an image review by id. It requires the image-workshop-review role, a non-null parse,
    /// version 1 and the id of the job it is read from.
    /// </summary>
    ImageWorkshopReview ReadImageReview(SuiteJob job, string id)
    {
        var e = job.Artifacts.SingleOrDefault(x => x.Id == id && x.Role == "image-workshop-review") ?? throw new ControlException("IMAGE_REVIEW", "Choose an image review from this job.", 400);
        var r = JsonSerializer.Deserialize<ImageWorkshopReview>(store.Bytes(job, e.Id), ControlJson.Options) ?? throw new ControlException("IMAGE_REVIEW", "Missing image review.", 400);
        if (r.Version != 1 || r.JobId != job.Id) throw new ControlException("IMAGE_REVIEW", "Unsupported image review.", 400); return r;
    }

    object ReadImageWorkshop(ImageWorkshopReadArgs a, CancellationToken token)
    {
        // The range is checked before the job is loaded, so a bad range never reaches the store.
        if (a.Offset < 0 || a.MaxBytes is < 1 or > 262_144) throw new ControlException("IMAGE_RANGE", "Use nonnegative offset and maxBytes1–262144.", 400);
        var job = store.Get(a.JobId); var review = ReadImageReview(job, a.ReviewArtifactId);
        // The caller may read the review itself or any artifact it lists; an artifact from another
        // review of the same job is refused.
        if (a.ArtifactId != a.ReviewArtifactId && !review.ArtifactIds.Contains(a.ArtifactId)) throw new ControlException("IMAGE_ARTIFACT", "Artifact belongs to another review.", 400);
        var artifact = job.Artifacts.Single(x=>x.Id==a.ArtifactId); var bytes = store.Bytes(job,a.ArtifactId); token.ThrowIfCancellationRequested();
        // An offset equal to the length returns zero bytes with eof true. For example, 500,000
        // bytes read at offset 262,144 give 237,856 bytes.
        if(a.Offset>bytes.Length)throw new ControlException("IMAGE_RANGE","Offset exceeds retained bytes.",400); int n=Math.Min(a.MaxBytes,bytes.Length-a.Offset);
        // historicalSource is the source hash recorded when the review was made, not the current
        // source's hash.
        return new{artifactId=artifact.Id,artifact.Name,artifact.MediaType,artifact.Sha256,totalBytes=bytes.Length,offset=a.Offset,bytesReturned=n,eof=a.Offset+n==bytes.Length,dataBase64=Convert.ToBase64String(bytes,a.Offset,n),historicalSource=review.SourceSha256,readOnly=true};
    }

    /// <summary>
    /// Descriptors for the bundle tools; inspect and read pass true, prepare does not.
    /// </summary>
    static ControlTool[] IndexedBundleTools() => new[]{
        ToolSchemas.Tool<IndexedBundlePrepareArgs>("pdf.indexed_bundle.prepare", "Prepare retained linked contents/bookmarks/printed references across 1–8 ordered PDF source snapshots; optional attachment cover sheets. Explicit acknowledgement required for navigation/annotation loss and visible footer overlay. Retains reviewed PDF, manifests, original-attachment ZIP and editable project; original jobs unchanged."),
        ToolSchemas.Tool<IndexedBundleInspectArgs>("pdf.indexed_bundle.inspect", "Inspect retained indexed/attachment bundle with source hash and coordinator revision guards.", true),
        ToolSchemas.Tool<IndexedBundleReadArgs>("pdf.indexed_bundle.read", "Read bounded chunks of this retained bundle PDF, CSV/XLSX/JSON manifest, original-PDF attachment ZIP or editable source project; no arbitrary paths or unrelated artifacts.", true) };

    /// <summary>
    /// Combines one to eight source PDFs, each from its own job, into a bundle package whose files
    /// are retained on the coordinator job named by JobId.
    /// </summary>
    object PrepareIndexedBundle(IndexedBundlePrepareArgs a, CancellationToken token)
    {
        // The source count is checked before the mutation starts, so a null or out-of-range list
        // never reaches the store.
        if (a.Sources == null || a.Sources.Length is < 1 or > 8) throw new ControlException("BUNDLE_INPUT", "Choose one to eight PDF job references.", 400);
        var job = store.Mutate(a.JobId, a.ExpectedRevision, a.IdempotencyKey, JobStore.Fingerprint("pdf.indexed_bundle.prepare", a), "pdf.indexed_bundle.prepare", edit=> {
            var inputs=new List<IndexedBundle.Input>(); var reviewedSources=new List<IndexedBundleSourceReview>();
            // Each source job is loaded at its current state and passed to Expected with its own
            // ExpectedRevision. Its revision, source id and hash are recorded for the staleness
            // check in inspect.
            foreach(var source in a.Sources){token.ThrowIfCancellationRequested(); var j=store.Get(source.JobId); Expected(j,source.ExpectedRevision); var pdf=Source(j); inputs.Add(new(source.Id,source.Title,pdf));
                reviewedSources.Add(new(j.Id,j.Revision,j.SourceArtifactId,pdf.Sha256));}
            // When Settings is null these default options are used, and they are also stored in
            // the review.
            var options=a.Settings??new IndexedBundle.Options("Document bundle","B",1,false,false); var review=IndexedBundle.Prepare(inputs,options,token);
            // A fresh GUID directory keeps concurrent prepares apart, and the finally block
            // deletes it whether saving succeeds, fails or is cancelled.
            var tmp=Path.Combine(Path.GetTempPath(),"RenraVik-IndexedBundle-"+Guid.NewGuid().ToString("N")); var artifacts=new List<IndexedBundleArtifact>();
            try{IndexedBundle.SavePackage(review,inputs,options,tmp,token);
                // Exactly these six files are read back from the package directory, in this order.
                // ReadIndexedBundleReview rejects any file list that is not six long, so adding or
                // removing a file here means changing both places.
                foreach(var(name,type)in new[]{("bundle.pdf","application/pdf"),("bundle-manifest.csv","text/csv"),("bundle-manifest.xlsx","application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"),("bundle-manifest.json","application/json"),("attachments.zip","application/zip"),("editable.renravikbundle","application/zip")}){
                    token.ThrowIfCancellationRequested(); var e=edit.Add(name,"indexed-bundle-file",type,File.ReadAllBytes(Path.Combine(tmp,name))); artifacts.Add(new(e.Id,e.Name,e.Sha256,e.Bytes));
                }}finally{if(Directory.Exists(tmp))Directory.Delete(tmp,true);}
            // The review stores the prepare fingerprint, the options, entries and findings, the
            // source snapshots and the six file records with their ids, hashes and sizes.
            var payload=new IndexedBundleReview(1,edit.Job.Id,review.Fingerprint,options,review.Entries,review.Findings,reviewedSources.ToArray(),artifacts.ToArray());
            edit.Add("indexed-bundle-review.json","indexed-bundle-review","application/json",JsonSerializer.SerializeToUtf8Bytes(payload,ControlJson.Options));
            edit.Explain("Reviewed PDF bundle and exact original PDF snapshots retained for explicit download. Nothing sent or opened externally. Navigation/annotations/forms are excluded from the combined proof; source originals remain available. No evidence/PDF-X certification.");
        },token);
        // Single requires exactly one bundle review created in the saved revision.
        var e=job.Artifacts.Single(x=>x.CreatedInRevision==job.Revision&&x.Role=="indexed-bundle-review"); return new{jobId=job.Id,revision=job.Revision,reviewArtifactId=e.Id,review=ReadIndexedBundleReview(job,e.Id),readOnly=false};
    }
    /// <summary>
    /// Loads a bundle review of this job. It rejects any version other than 1, another job's id, a
    /// file count other than six and an empty source list.
    /// </summary>
    IndexedBundleReview ReadIndexedBundleReview(SuiteJob job,string id){var e=job.Artifacts.SingleOrDefault(x=>x.Id==id&&x.Role=="indexed-bundle-review")??throw new ControlException("BUNDLE_REVIEW","Choose a bundle review from this coordinator job.",400); var p=JsonSerializer.Deserialize<IndexedBundleReview>(store.Bytes(job,e.Id),ControlJson.Options)??throw new ControlException("BUNDLE_REVIEW","Missing bundle review.",400); if(p.Version!=1||p.JobId!=job.Id||p.Files.Length!=6||p.Sources.Length==0)throw new ControlException("BUNDLE_REVIEW","Unsupported review.",400); return p;}
    /// <summary>
    /// Passes the coordinator job to Expected, then compares every recorded source with that job's
    /// current source id and hash. A source job can gain revisions without failing this check, as
    /// long as its source artifact and hash stay the same.
    /// </summary>
    object InspectIndexedBundle(IndexedBundleInspectArgs a,CancellationToken token){var j=store.Get(a.JobId);Expected(j,a.ExpectedRevision);var p=ReadIndexedBundleReview(j,a.ReviewArtifactId);foreach(var s in p.Sources){token.ThrowIfCancellationRequested();var cur=store.Get(s.JobId);if(cur.SourceArtifactId!=s.SourceId||Source(cur).Sha256!=s.Sha256)throw new ControlException("BUNDLE_STALE","A source changed after review. Prepare a new bundle.",409);}
        return new{jobId=j.Id,revision=j.Revision,review=p,readOnly=true};}
    object ReadIndexedBundle(IndexedBundleReadArgs a,CancellationToken token){if(a.Offset<0||a.MaxBytes is <1 or >262_144)throw new ControlException("BUNDLE_RANGE","Use nonnegative offset and maxBytes 1–262144.",400);
        // Only the review itself or one of its six files can be read.
        var j=store.Get(a.JobId);var p=ReadIndexedBundleReview(j,a.ReviewArtifactId);if(a.ArtifactId!=a.ReviewArtifactId&&!p.Files.Any(x=>x.Id==a.ArtifactId))throw new ControlException("BUNDLE_ARTIFACT","Artifact is outside this bundle.",400);
        // Same chunk rule as the other readers: the offset may go up to the length, at most
        // MaxBytes are returned, and eof is true when the chunk reaches the end.
        var e=j.Artifacts.Single(x=>x.Id==a.ArtifactId);var bytes=store.Bytes(j,e.Id);if(a.Offset>bytes.Length)throw new ControlException("BUNDLE_RANGE","Offset exceeds retained output.",400);token.ThrowIfCancellationRequested();int n=Math.Min(a.MaxBytes,bytes.Length-a.Offset);
        return new{artifactId=e.Id,e.Name,e.MediaType,e.Sha256,totalBytes=bytes.Length,offset=a.Offset,bytesReturned=n,eof=a.Offset+n==bytes.Length,dataBase64=Convert.ToBase64String(bytes,a.Offset,n),readOnly=true};}

    /// <summary>
    /// Descriptors for named page extraction; inspect and read pass true.
    /// </summary>
    static ControlTool[] NamedExtractionTools() => new[] {
        ToolSchemas.Tool<NamedExtractionPrepareArgs>("pdf.extract_batch.prepare", "Prepare1–100 named page selections with pattern tokens{name},{n},{n:000}. Exact names, page order/repeats and retained byte hashes form one idempotent revision. Original artwork remains unchanged. Reject collisions before creating artifacts; no arbitrary paths, email or external upload."),
        ToolSchemas.Tool<NamedExtractionInspectArgs>("pdf.extract_batch.inspect", "Inspect a retained extraction review against current source and revision. Review document-level links, forms, bookmarks, tags and signatures before using extracted PDFs.", true),
        ToolSchemas.Tool<NamedExtractionReadArgs>("pdf.extract_batch.read", "Download bounded chunks of a same-review PDF, CSV manifest or JSON review. Verify length/hash after assembling; no arbitrary file access or source mutation.", true) };

    /// <summary>
    /// Splits the current source into named PDFs by the requested ranges and pattern. Each part, a
    /// CSV manifest and a review are retained in one revision, and the source is left as it was.
    /// </summary>
    object PrepareNamedExtraction(NamedExtractionPrepareArgs a, CancellationToken token)
    {
        var saved = store.Mutate(a.JobId, a.ExpectedRevision, a.IdempotencyKey,
            JobStore.Fingerprint("pdf.extract_batch.prepare", a), "pdf.extract_batch.prepare", edit => {
                var current = store.Revision(a.JobId, a.ExpectedRevision);
                // The plan is built from the source, ranges and pattern before any part artifact
                // is added in this callback.
                var plan = NamedPageExtraction.Prepare(Source(current), a.Ranges, a.Pattern, token);
                var parts = new List<NamedExtractionPart>();
                foreach (var part in plan.Parts) {
                    token.ThrowIfCancellationRequested();
                    // Each part's bytes come from the plan by part number; the size and hash
                    // recorded for it are those of the added artifact.
                    var artifact = edit.Add(part.File, "named-extraction-part", "application/pdf", plan.ReadPart(part.Number));
                    parts.Add(new(artifact.Id, part.Number, part.File, part.Pages, part.PageCount, artifact.Bytes, artifact.Sha256));
                }
                var csv = edit.Add("named-extraction-manifest.csv", "named-extraction-csv", "text/csv", Encoding.UTF8.GetBytes(NamedPageExtraction.ManifestCsv(plan)));
                // edit.Job.Revision is the revision being created, so the review names the
                // revision that holds its own parts.
                var review = new NamedExtractionReview(1, current.Id, edit.Job.Revision, current.SourceArtifactId, plan.SourceSha256, plan.Pattern, parts.ToArray(), csv.Id);
                edit.Add("named-extraction-review.json", "named-extraction-review", "application/json", JsonSerializer.SerializeToUtf8Bytes(review, ControlJson.Options));
                edit.Explain("Named output PDFs retained for review/download; current artwork unchanged. Extraction is not redaction or document-level signature/navigation certification.");
            }, token);
        var e = saved.Artifacts.Single(x => x.CreatedInRevision == saved.Revision && x.Role == "named-extraction-review");
        return new { jobId = saved.Id, revision = saved.Revision, reviewArtifactId = e.Id, review = ReadNamedExtractionReview(saved, e.Id), readOnly = false };
    }

    NamedExtractionReview ReadNamedExtractionReview(SuiteJob job, string id)
    {
        var e = job.Artifacts.SingleOrDefault(x => x.Id == id && x.Role == "named-extraction-review") ?? throw new ControlException("EXTRACT_REVIEW", "Choose a retained extraction review from this job.", 400);
        var review = JsonSerializer.Deserialize<NamedExtractionReview>(store.Bytes(job, e.Id), ControlJson.Options) ?? throw new ControlException("EXTRACT_REVIEW", "Missing extraction review.", 400);
        // A review with no parts is rejected, as is any other version or a different job id.
        if (review.Version != 1 || review.JobId != job.Id || review.Parts.Length == 0) throw new ControlException("EXTRACT_REVIEW", "Unsupported extraction review.", 400);
        return review;
    }

    object InspectNamedExtraction(NamedExtractionInspectArgs a, CancellationToken token)
    {
        // Expected is applied to the job before the review is read.
        var job = store.Get(a.JobId); Expected(job, a.ExpectedRevision); var review = ReadNamedExtractionReview(job, a.ReviewArtifactId); token.ThrowIfCancellationRequested();
        // Output counts as stale when the job's source id or source hash differs from what was
        // recorded at prepare, even if the review artifact itself is intact.
        if (review.SourceId != job.SourceArtifactId || review.SourceSha256 != Source(job).Sha256) throw new ControlException("EXTRACT_STALE", "Source changed. Prepare a new extraction before using output.", 409);
        return new { jobId = job.Id, revision = job.Revision, reviewArtifactId = a.ReviewArtifactId, review, readOnly = true };
    }
}
