/*
 * Handles a group of control operations on stored print jobs: chunked reads of retained review
 * artifacts, a neutral-RGB-to-grey preview and apply, local OCR preparation, query, transcript
 * review and reporting, and the checks that prepare a PDF link edit. Every mutating operation goes
 * through store.Mutate with the expected revision, an idempotency key and a fingerprint of its
 * arguments. Inside the callback it reloads the job at that revision and records its outputs
 * through edit.Add, edit.Source and edit.Explain. Preview and apply share PrepareNeutralRgb, so
 * the fingerprint a user acknowledges is rebuilt the same way at apply time. An OCR review is a
 * JSON record naming project, CSV, XLSX and optional HTML artifacts from one revision, and
 * ReadOcrReview checks those links before any read, query or further edit.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using DesktopInterchange;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Designer;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;

namespace RenraVik.Control;

public sealed partial class ControlService : IControlService, IDisposable
{
    /// <summary>
    /// Returns one base64 window of an artifact tied to a named extraction review, and never
    /// changes the job.
    /// </summary>
    private object ReadNamedExtraction(NamedExtractionReadArgs a,CancellationToken token)
    {
        // 262144 is 256 KiB, which caps each response window; a larger file is read by advancing
        // the offset across several calls.
        if(a.Offset<0||a.MaxBytes is<1 or>262144)throw new ControlException("EXTRACT_RANGE","Use nonnegative offset and maxBytes1–262144.");
        var job=store.Get(a.JobId);var review=ReadNamedExtractionReview(job,a.ReviewArtifactId);
        // Only the review record itself, its CSV or one of its listed parts may be read; any other
        // artifact in the same job is refused.
        if(a.ArtifactId!=a.ReviewArtifactId&&a.ArtifactId!=review.CsvArtifactId&&!review.Parts.Any(x=>x.ArtifactId==a.ArtifactId))throw new ControlException("EXTRACT_ARTIFACT","Artifact does not belong to this extraction review.");
        var artifact=job.Artifacts.Single(x=>x.Id==a.ArtifactId);var bytes=store.Bytes(job,artifact.Id);token.ThrowIfCancellationRequested();
        // An offset equal to the length is allowed and yields an empty window with eof true, so a
        // reader that stops exactly at the end still gets a clean response.
        if(a.Offset>bytes.Length)throw new ControlException("EXTRACT_RANGE","Offset exceeds retained bytes.");
        // For a 1,000-byte artifact read at offset 900 with maxBytes 262144, count is 100 and eof
        // is true.
        var count=Math.Min(a.MaxBytes,bytes.Length-a.Offset);
        return new{jobId=job.Id,artifactId=artifact.Id,artifact.Name,artifact.MediaType,artifact.Sha256,totalBytes=bytes.Length,offset=a.Offset,bytesReturned=count,eof=a.Offset+count==bytes.Length,dataBase64=Convert.ToBase64String(bytes,a.Offset,count),readOnly=true};
    }

    /// <summary>
    /// Builds a tool definition from the generated schema of T, replaces every property description
    /// with neutral-RGB wording, and tightens the pages array.
    /// </summary>
    private static ControlTool NeutralRgbSchema<T>(string name,string description,bool readOnly=false)
    {
        // The generated schema is re-parsed into a JsonNode because a JsonElement cannot be edited
        // in place.
        var schema=JsonNode.Parse(ToolSchemas.Schema(typeof(T)).GetRawText())!.AsObject();
        // Properties whose schema is not an object are left untouched.
        foreach(var field in schema["properties"]!.AsObject())if(field.Value is JsonObject property)
        {
            // Any key not listed here still has its description overwritten with the generic text.
            property["description"]=field.Key switch
            {
                "jobId"=>"Current source PDF captured in this job only. No paths, URLs or arbitrary artifact IDs.",
                "pages"=>"1–100 distinct existing source page numbers, starting at 1. Whole unsupported pages are held unchanged; there is no automatic page truncation.",
                "expectedRevision"=>"Exact current job revision. Required to apply; optional for read-only preview.",
                "idempotencyKey"=>"A unique key for this intentional repair. Retry an identical request and key to recover the committed revision without a duplicate change.",
                "reviewFingerprint"=>"Exact top-level fingerprint returned by neutralrgb.preview for this job revision and selected page set. The nested PDF review fingerprint alone is not sufficient.",
                "reviewAcknowledged"=>"True only after reviewing supported neutral-RGB changes, held pages and all remaining unchanged findings. Acknowledges the repair scope, not print approval.",
                _=>"Bounded neutral-rgb repair input."
            };
            if(field.Key=="pages")
            {
                // These bounds state the same 1–100 distinct pages rule as the description, so a
                // client can reject a bad selection before calling.
                property["minItems"]=1;property["maxItems"]=100;property["uniqueItems"]=true;
                // Item bounds of 1–2000 are added only when the items schema is an object.
                if(property["items"] is JsonObject item){item["minimum"]=1;item["maximum"]=2000;}
            }
        }
        return new(name,description,JsonSerializer.SerializeToElement(schema),readOnly);
    }

    /// <summary>
    /// Runs the PDF-level preview and wraps its fingerprint with the job id, revision and source
    /// artifact id. The same pages at revision 4 and at revision 5 therefore yield different
    /// top-level fingerprints, and a preview from an older revision or source fails the comparison
    /// at apply.
    /// </summary>
    private (RenraVik.Pdf.NeutralRgbCleanupReview Review,string ReviewFingerprint)PrepareNeutralRgb(SuiteJob job,int[]pages,CancellationToken cancellation)
    {
        var review=NeutralRgbCleanup.Preview(OfficeSource(job),new(pages),cancellation);
        var wrapped=JobStore.Fingerprint("neutralrgb-review/1",new{job.Id,job.Revision,job.SourceArtifactId,review.ReviewFingerprint});
        return(review,wrapped);
    }

    /// <summary>
    /// Read-only preview; it creates no artifact or revision and returns the top-level fingerprint
    /// that apply requires.
    /// </summary>
    private object PreviewNeutralRgb(NeutralRgbPreviewArgs args,CancellationToken cancellation)
    {
        OfficeRequest(args);
        var job=OfficeJob(args.JobId,args.ExpectedRevision);
        var prepared=PrepareNeutralRgb(job,args.Pages,cancellation);
        var review=prepared.Review;
        // canApply uses the same EligiblePaints>0 test that ApplyNeutralRgb enforces on the
        // recomputed review.
        return OfficeResponse(new
        { 
            jobId=job.Id,
            revision=job.Revision,
            sourceArtifactId=job.SourceArtifactId,
            readOnly=true,
            reviewFingerprint=prepared.ReviewFingerprint,
            canApply=review.EligiblePaints>0,
            review=review,
            document=Summarize(OfficeSource(job)),
            notice="Deliberately changes only direct-page path/ordinary-font text paints with exactly equal DeviceRGB components to DeviceGray. May change tone; not ICC colour conversion or a monochrome printer-charge guarantee. Original RGB state is restored after each paint. Images, Forms, patterns, shadings and unsupported fonts remain unchanged. Pages with output intents, default colour substitutions, transparency groups, invoked overprint/colour-processing effects, unknown or malformed content are held unchanged. Review the actual result and remaining colour evidence before printing.",
            previewNote="Read-only operation-level review. No PDF artifact or revision is created. Apply retains originals/history, clears current layout/design association and adds exact before/after findings with a readable journal. Use jobs.restore to undo.",
            limits=new{sourceBytes=OfficeSourceLimit,requestBytes=OfficeRequestLimit,responseBytes=OfficeResponseLimit,selectedPages=100}
        });
    }

    /// <summary>
    /// Applies the neutral-RGB change as one new revision, and only after the caller has
    /// acknowledged a preview matching the current state.
    /// </summary>
    private SuiteJob ApplyNeutralRgb(NeutralRgbApplyArgs args,CancellationToken cancellation)
    {
        OfficeRequest(args);
        // The fingerprint of the full argument set goes to Mutate together with the idempotency
        // key, so a retry is matched against the exact request it repeats.
        return store.Mutate(args.JobId,args.ExpectedRevision,args.IdempotencyKey,JobStore.Fingerprint("neutralrgb.apply",args),"neutralrgb.apply",edit=>
        {
            // The review is computed again inside the mutation against the expected revision
            // rather than trusted from the request.
            var job=store.Revision(args.JobId,args.ExpectedRevision);
            var prepared=PrepareNeutralRgb(job,args.Pages,cancellation);
            var review=prepared.Review;
            // Both the acknowledgement flag and an exact top-level fingerprint match are required;
            // either failing gives 409 before anything is added to the edit.
            if(!args.ReviewAcknowledged||args.ReviewFingerprint!=prepared.ReviewFingerprint)throw new ControlException("NEUTRAL_RGB_REVIEW","Review neutralrgb.preview for this exact job revision and selected pages, then acknowledge its top-level reviewFingerprint. No change was saved.",409);
            // With nothing eligible the findings are sent back with the 409, so the caller can see
            // why each page was held.
            if(review.EligiblePaints==0)throw new ControlException("NEUTRAL_RGB_HELD","No supported repair is available. Read the held/unchanged reasons; use the original artwork or a specialist prepress editor for unsupported objects. No change was saved.",409,review.Findings);
            // Apply receives the inner PDF review fingerprint and request, not the wrapped
            // top-level one that the caller compared.
            var result=NeutralRgbCleanup.Apply(OfficeSource(job),review.Request,review.ReviewFingerprint,cancellation);
            // toRevision comes from the edit in progress, so the report records the revision it
            // will be committed in.
            var report=OfficeResponse(new
            {
                schema="RenraVik.NeutralRgbCleanup/1",
                fromRevision=args.ExpectedRevision,
                toRevision=edit.Job.Revision,
                sourceArtifactId=job.SourceArtifactId,
                reviewFingerprint=prepared.ReviewFingerprint,
                before=result.Before,after=result.After,result.ChangedPaints,result.Journal,
                notice="Deliberately changes only direct-page path/ordinary-font text paints with exactly equal DeviceRGB components to DeviceGray. May change tone; not ICC colour conversion or a monochrome printer-charge guarantee. Original RGB state is restored after each paint. Images, Forms, patterns, shadings and unsupported fonts remain unchanged. Pages with output intents, default colour substitutions, transparency groups, invoked overprint/colour-processing effects, unknown or malformed content are held unchanged. Review the actual result and remaining colour evidence before printing."
            });
            // This is the last cancellation point before artifacts are added, so a cancelled
            // request adds nothing.
            cancellation.ThrowIfCancellationRequested();
            // The report is added before the repaired PDF, and edit.Source then makes the returned
            // PDF artifact the job's current source.
            edit.Add("neutral-rgb-review.json","neutral-rgb-journal","application/json",JsonSerializer.SerializeToUtf8Bytes(report,ControlJson.Options));
            edit.Source(edit.Add("neutral-rgb-repaired.pdf","artwork","application/pdf",result.Job.SourceBytes()));
            edit.Explain("Reviewed exact-neutral RGB to DeviceGray cleanup committed as one immutable revision. Original PDF and previous artifacts retained; current layout/design association cleared. Held and unsupported objects remain unchanged. This is not print approval or a reusable blind repair recipe.");
        },cancellation);
    }

    /// <summary>
    /// Five OCR tools; only query and read pass true for the read-only flag.
    /// </summary>
    private static ControlTool[] OcrTools()=>[
        ToolSchemas.Tool<OcrPrepareArgs>("ocr.search.prepare","Recognize the current PDF source locally using an explicitly installed Windows OCR language. Retains embedded page images, raw word boxes, unreviewed transcripts and CSV/XLSX review tables; does not change current PDF. Limits16MiB input,40pages,64MiB project. Numerical OCR confidence is unavailable; recognition can be wrong."),
        ToolSchemas.Tool<OcrQueryArgs>("ocr.search.query","Search an exact retained current OCR review using a case-insensitive literal phrase and normalized whitespace, at most1000hits. Returns page numbers, snippets and original image boxes only when transcript text still matches raw OCR. No network, file mutation or semantic search.", true),
        ToolSchemas.Tool<OcrReviewArgs>("ocr.search.review","Apply one explicit reviewed transcript change to a current retained OCR project as an atomic new revision. Keeps raw text and page image intact. Corrected text has no claimed original-image boxes; previous review artifacts remain available."),
        ToolSchemas.Tool<OcrReportArgs>("ocr.search.report","Retain a self-contained highlighted HTML report for a reviewed literal query, together with an unchanged editable OCR project and complete CSV/XLSX table. Not secure redaction or a searchable PDF."),
        ToolSchemas.Tool<OcrReadArgs>("ocr.search.read","Read bounded chunks of an artifact belonging to this OCR review, including historical retained reviews. No arbitrary paths or unrelated job artifacts.", true)];

    /// <summary>
    /// Writes the review table to a uniquely named file under the workflow root, reads it back and
    /// deletes it in finally, so failure or cancellation during writing leaves no file behind.
    /// </summary>
    private byte[] OcrTableBytes(OcrSearchProject p,bool excel,CancellationToken token)
    {
        var path=Path.Combine(store.WorkflowRoot,"ocr-table-"+Guid.NewGuid().ToString("N")+(excel?".xlsx":".csv"));
        try {
            if(excel)DesktopInterchange.Tabular.WriteXlsx(path,OcrSearch.Table(p),token);
            else DesktopInterchange.Tabular.WriteCsv(path,OcrSearch.Table(p),true,token);
            return File.ReadAllBytes(path);
        } finally { if(File.Exists(path))File.Delete(path); }
    }

    /// <summary>
    /// Adds the project, CSV and XLSX tables, an optional highlighted HTML page and the review
    /// record in one edit, so all share the CreatedInRevision that ReadOcrReview later requires.
    /// </summary>
    private void RetainOcr(JobEdit edit,SuiteJob before,OcrSearchProject project,string query,CancellationToken token)
    {
        var projectBytes=OcrSearch.Serialize(project);
        var projectArtifact=edit.Add("OCR-search.ocrsearch","ocr-project","application/json",projectBytes);
        var table=edit.Add("OCR-reviews.csv","ocr-csv","text/csv",OcrTableBytes(project,false,token));
        var xlsx=edit.Add("OCR-reviews.xlsx","ocr-excel","application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",OcrTableBytes(project,true,token));
        string? html=null;
        // An empty query adds no HTML and leaves HtmlId null; prepare and review always pass an
        // empty query.
        if(query.Length>0)
        {
            var report=OcrSearch.Html(project,query);
            html=edit.Add("OCR-highlighted.html","ocr-html","text/html",Encoding.UTF8.GetBytes(report)).Id;
        }
        token.ThrowIfCancellationRequested();
        // Version 1 is the only version ReadOcrReview accepts. Source id and hash come from the
        // revision before the edit, while PreparedRevision is the new revision.
        var review=new OcrRetained(1,before.Id,edit.Job.Revision,before.SourceArtifactId,Source(before).Sha256,projectArtifact.Id,projectArtifact.Sha256,table.Id,xlsx.Id,html,project.Pages.Length,query);
        // The record is added last because it refers to the ids of the artifacts added above.
        edit.Add("OCR-review.json","ocr-review","application/json",JsonSerializer.SerializeToUtf8Bytes(review,ControlJson.Options));
        edit.Explain("Retained local OCR review. Original PDF unchanged. OCR confidence unavailable; raw words and corrected transcript remain distinguishable. No upload or external action.");
    }

    /// <summary>
    /// Finds the one ocr-review artifact created in the job's current revision; Single throws when
    /// there is none or more than one. Each OCR mutation calls RetainOcr once, which adds exactly
    /// one.
    /// </summary>
    private object OcrResult(SuiteJob job)
    {
        var artifact=job.Artifacts.Single(x=>x.CreatedInRevision==job.Revision&&x.Role=="ocr-review");
        return new{jobId=job.Id,revision=job.Revision,reviewArtifactId=artifact.Id,review=ReadOcrReview(job,artifact.Id),readOnly=false};
    }

    private object PrepareOcr(OcrPrepareArgs a,CancellationToken token)
    {
        var result=store.Mutate(a.JobId,a.ExpectedRevision,a.IdempotencyKey,JobStore.Fingerprint("ocr.search.prepare",a),"ocr.search.prepare",edit=>
        {
            var before=store.Revision(a.JobId,a.ExpectedRevision);
            // Recognition is awaited synchronously inside the mutation callback, so the job edit
            // stays open while OCR runs.
            var project=OcrSearchWorker.Recognize(Source(before).SourceBytes(),"Current-job-source.pdf","pdf",a.Language,token).GetAwaiter().GetResult();
            token.ThrowIfCancellationRequested();
            RetainOcr(edit,before,project,"",token);
        },token);
        return OcrResult(result);
    }

    /// <summary>
    /// Loads a retained OCR review from any revision of the job and checks that it and the
    /// artifacts it names are consistent.
    /// </summary>
    private OcrRetained ReadOcrReview(SuiteJob job,string id)
    {
        var artifact=job.Artifacts.SingleOrDefault(x=>x.Id==id&&x.Role=="ocr-review")??throw new ControlException("OCR_REVIEW","Choose an OCR review belonging to this job.");
        var review=JsonSerializer.Deserialize<OcrRetained>(store.Bytes(job,id),ControlJson.Options)??throw new ControlException("OCR_REVIEW","Missing OCR review.");
        // The source must still exist among the job's artifacts with the recorded hash, though not
        // necessarily as the current source; pages must be 1–40.
        if(review.Version!=1||review.JobId!=job.Id||review.PreparedRevision!=artifact.CreatedInRevision||review.Pages is<1 or>40||!job.Artifacts.Any(x=>x.Id==review.SourceId&&x.Sha256==review.SourceSha256))throw new ControlException("OCR_REVIEW","Inconsistent OCR source or review.");
        // Each named part must have the expected role and come from the same revision as the
        // review, so parts of two different reviews cannot be mixed.
        foreach(var(part,role)in new[]{(review.ProjectId,"ocr-project"),(review.CsvId,"ocr-csv"),(review.ExcelId,"ocr-excel")})
            if(!job.Artifacts.Any(x=>x.Id==part&&x.Role==role&&x.CreatedInRevision==review.PreparedRevision))throw new ControlException("OCR_REVIEW","Artifact belongs to another OCR review.");
        if(review.HtmlId!=null&&!job.Artifacts.Any(x=>x.Id==review.HtmlId&&x.Role=="ocr-html"&&x.CreatedInRevision==review.PreparedRevision))throw new ControlException("OCR_REVIEW","HTML belongs to another OCR review.");
        // Single here cannot fail for lack of a match, because the loop above already found the
        // project artifact.
        if(job.Artifacts.Single(x=>x.Id==review.ProjectId).Sha256!=review.ProjectSha256)throw new ControlException("OCR_REVIEW","Project checksum mismatch.");
        return review;
    }

    /// <summary>
    /// Unlike ReadOcrReview, this accepts only a review prepared in the current revision for the
    /// current source. Any later job edit makes it stale, while ReadOcr can still read it.
    /// </summary>
    private OcrSearchProject CurrentOcr(SuiteJob job,string id)
    {
        var review=ReadOcrReview(job,id);
        // 409 tells the caller to prepare or select a current review; a transcript review yields a
        // new current review through RetainOcr.
        if(review.PreparedRevision!=job.Revision||review.SourceId!=job.SourceArtifactId||review.SourceSha256!=Source(job).Sha256)throw new ControlException("OCR_STALE","Source or revision changed. Prepare or select a current OCR review.",409);
        var project=OcrSearch.Read(store.Bytes(job,review.ProjectId));
        // Checks the project content itself against the record: page count and each page's source
        // hash.
        if(project.Pages.Length!=review.Pages||project.Pages.Any(x=>x.SourceSha256!=review.SourceSha256))throw new ControlException("OCR_REVIEW","Project does not match retained source.");
        return project;
    }

    /// <summary>
    /// Read-only phrase search over the current OCR project.
    /// </summary>
    private object QueryOcr(OcrQueryArgs a,CancellationToken token)
    {
        var job=store.Get(a.JobId);Expected(job,a.ExpectedRevision);
        var project=CurrentOcr(job,a.ReviewArtifactId);token.ThrowIfCancellationRequested();
        var hits=OcrSearch.Find(project,a.Query);
        return new{jobId=job.Id,revision=job.Revision,projectIdentity=project.Identity,projectRevision=project.Revision,hits=hits,limit=SubmissionLimit,confidence="unavailable",readOnly=true};
    }

    /// <summary>
    /// Records one transcript change as a new project revision and retains a full new review set
    /// for it.
    /// </summary>
    private object ReviewOcr(OcrReviewArgs a,CancellationToken token)
    {
        var result=store.Mutate(a.JobId,a.ExpectedRevision,a.IdempotencyKey,JobStore.Fingerprint("ocr.search.review",a),"ocr.search.review",edit=>
        {
            var before=store.Revision(a.JobId,a.ExpectedRevision);
            var project=CurrentOcr(before,a.ReviewArtifactId);
            // The project's own revision is passed along with the page id and transcript.
            var changed=OcrSearch.Review(project,a.PageId,a.Transcript,a.Reviewed,project.Revision);
            RetainOcr(edit,before,changed,"",token);
        },token);
        return OcrResult(result);
    }

    private object ReportOcr(OcrReportArgs a,CancellationToken token)
    {
        var result=store.Mutate(a.JobId,a.ExpectedRevision,a.IdempotencyKey,JobStore.Fingerprint("ocr.search.report",a),"ocr.search.report",edit=>
        {
            var before=store.Revision(a.JobId,a.ExpectedRevision);
            var project=CurrentOcr(before,a.ReviewArtifactId);
            OcrSearch.Find(project,a.Query);
            // The non-empty query makes RetainOcr add the highlighted HTML report.
            RetainOcr(edit,before,project,a.Query,token);
        },token);
        return OcrResult(result);
    }

    /// <summary>
    /// Reads a bounded window of any artifact of an OCR review, current or historical, because only
    /// ReadOcrReview's consistency checks apply here.
    /// </summary>
    private object ReadOcr(OcrReadArgs a,CancellationToken token)
    {
        if(a.Offset<0||a.MaxBytes is<1 or>262144)throw new ControlException("OCR_RANGE","Use a nonnegative offset and maxBytes1–262144.");
        var job=store.Get(a.JobId);
        var review=ReadOcrReview(job,a.ReviewArtifactId);
        // HtmlId may be null when the review has no HTML report.
        var allowed=new[]{a.ReviewArtifactId,review.ProjectId,review.CsvId,review.ExcelId,review.HtmlId};
        if(!allowed.Contains(a.ArtifactId))throw new ControlException("OCR_ARTIFACT","Artifact is outside this OCR review.");
        var bytes=store.Bytes(job,a.ArtifactId);
        // As in ReadNamedExtraction, an offset equal to the length returns an empty window with
        // eof true.
        if(a.Offset>bytes.Length)throw new ControlException("OCR_RANGE","Offset exceeds retained artifact.");
        var artifact=job.Artifacts.Single(x=>x.Id==a.ArtifactId);
        token.ThrowIfCancellationRequested();
        var count=Math.Min(a.MaxBytes,bytes.Length-a.Offset);
        return new{artifactId=artifact.Id,artifact.Name,artifact.MediaType,artifact.Sha256,totalBytes=bytes.Length,offset=a.Offset,bytesReturned=count,eof=a.Offset+count==bytes.Length,dataBase64=Convert.ToBase64String(bytes,a.Offset,count),readOnly=true};
    }

    /// <summary>
    /// Checks a link edit request, runs it on the current source and returns before and after
    /// inspections, the chosen pages, a fingerprint and the links to be removed; it saves nothing
    /// itself.
    /// </summary>
    private LinkPreparation PrepareOfficeLinks(SuiteJob job,OfficeLinkEdit edit,bool consent,CancellationToken cancellation)
    {
        if(edit==null||!Enum.IsDefined(edit.Operation))throw new ControlException("LINKS_EDIT","Choose AddWeb or Remove with explicit page selection and only the fields for that operation.",422);
        if(string.IsNullOrWhiteSpace(edit.Pages)||edit.Pages.Length>PackageCommandTextLimit*2)throw new ControlException("LINKS_PAGES","Choose a page selection of 1–8,192 characters.",422);
        if(edit.Operation==OfficeLinkOperation.AddWeb)
        {
            // The removal-consent flag is refused for AddWeb rather than ignored.
            if(consent)throw new ControlException("LINKS_EDIT","removeUnsupported is only for Remove. AddWeb preserves existing links and requires no removal consent.",422);
            // The URI must be absolute, http or https, have a host, contain no whitespace or
            // control characters and carry no user-info part; anything else is refused before the
            // PDF is touched.
            if(edit.Rectangle==null||string.IsNullOrWhiteSpace(edit.Uri)||edit.Uri.Length>PackageCommandTextLimit||edit.Uri.Any(c=>char.IsControl(c)||char.IsWhiteSpace(c))||!Uri.TryCreate(edit.Uri,UriKind.Absolute,out var target)||target.Scheme is not("http"or"https")||string.IsNullOrEmpty(target.Host)||!string.IsNullOrEmpty(target.UserInfo))throw new ControlException("LINKS_EDIT","AddWeb requires a rectangle and a complete HTTP/HTTPS URI with a host, at most 4,096 characters, no whitespace, control characters or embedded username/password. Only this target string is stored; nothing is opened.",422);
            var r=edit.Rectangle;
            // Only numeric bounds are checked here: finite values, origin at least zero, size
            // greater than zero, every value at most 2,000 mm.
            if(new[]{r.XMm,r.YMm,r.WidthMm,r.HeightMm}.Any(v=>!double.IsFinite(v))||r.XMm<0||r.YMm<0||r.WidthMm<=0||r.HeightMm<=0||r.XMm>2000||r.YMm>2000||r.WidthMm>2000||r.HeightMm>2000)throw new ControlException("LINKS_RECTANGLE","Use finite upright millimetres: x/y from 0–2,000 and width/height greater than zero, at most 2,000. The same full rectangle must fit inside every selected MediaBox.",422);
        }
        else if(edit.Uri!=null||edit.Rectangle!=null)throw new ControlException("LINKS_EDIT","Remove takes only a page selection. Omit URI and rectangle; all links on those pages are removed, not just one target or area.",422);
        var source=OfficeSource(job);
        // The parsed pages are zero-based, as the p-1 and p+1 conversions below show.
        var selectedZero=PageRange.Parse(edit.Pages,source.Pages.Count,false).ToArray();
        // Duplicates cause an error instead of being collapsed, and more than 100 pages are
        // refused.
        if(selectedZero.Length is<1 or>100||selectedZero.Distinct().Count()!=selectedZero.Length)throw new ControlException("LINKS_PAGES","Select 1–100 distinct physical pages. A repeated page would add duplicate clickable areas; remove repeated numbers rather than relying on silent deduplication.",422);
        var before=OfficePdf(()=>DocumentNavigation.Inspect(source,cancellation,includeLinks:true));
        // Issue page numbers are one-based, hence p-1 when they are matched against the zero-based
        // selection.
        var selectedIssues=before.Issues.Where(i=>i.Group=="Links"&&i.Page is {} p&&selectedZero.Contains(p-1)).ToArray();
        // Unclassifiable annotation structures block both operations, and the consent flag cannot
        // override this.
        if(selectedIssues.Any(i=>i.Code is"annotation-array"or"annotation-object"))throw new ControlException("LINKS_INSPECTION","A selected page has an annotation structure that cannot be safely classified. Repair it in its authoring application before editing links; consent cannot override unreadable structure.",422,selectedIssues);
        // For Remove, every link issue on the selected pages is reported as a removal; AddWeb
        // removes nothing.
        var removals=edit.Operation==OfficeLinkOperation.Remove?selectedIssues:[];
        // Pages go back to one-based numbers, so zero-based [0,2] becomes "1,3". A missing
        // rectangle becomes zeros, and the last value is 1 for Remove and 0 for AddWeb.
        var rectangle=edit.Rectangle;var request=new ToolRequest("links",string.Join(",",selectedZero.Select(p=>p+1)),rectangle?.XMm??0,rectangle?.YMm??0,rectangle?.WidthMm??0,rectangle?.HeightMm??0,edit.Uri??"","",edit.Operation==OfficeLinkOperation.Remove?1:0);
        cancellation.ThrowIfCancellationRequested();
        var result=OfficePdf(()=>DocumentNavigation.Links(source,request,cancellation));
        // The size check runs before the result is inspected again, so an oversized output costs
        // no second inspection.
        if(result.ByteLength>OfficeSourceLimit)throw new ControlException("OFFICE_SOURCE_LIMIT","The link-edited PDF exceeds the 64 MiB office limit. Reduce the edit; no changes were saved.",413);
        cancellation.ThrowIfCancellationRequested();
        var after=OfficePdf(()=>DocumentNavigation.Inspect(result,cancellation,includeLinks:true));
        // The fingerprint covers the job revision, source id and hash, the whole edit and the
        // consent flag, so changing any of these gives a new fingerprint.
        var fingerprint=JobStore.Fingerprint("links-review/1",new{job.Id,job.Revision,job.SourceArtifactId,source.Sha256,edit,removeUnsupported=consent});
        // The seventh argument is true when nothing would be removed or consent was given, so a
        // Remove that deletes links without consent is marked not ready.
        return new LinkPreparation(source,result,before,after,selectedZero,fingerprint,removals.Length==0|consent,removals);
    }
}
