/*
 * Runs operator workflows on one job through a shared store: reviewing and recording release of an
 * exported output, previewing and saving quotations, and keeping OCR receipt catalogues. Read-only
 * paths call store.Get and check inputs, while each write runs inside store.Mutate with an
 * expected revision, an idempotency key and a fingerprint of its arguments, adding artifacts
 * through the edit and ending with Explain. Release and quotation writes repeat the same
 * validation their preview uses, so a record cannot bind to inputs the preview would have
 * rejected. Every receipt write saves a catalogue, CSV and XLSX tables, and a final receipt-review
 * JSON that points at the other artifacts' ids.
 */
using System;using System.Collections.Generic;using RenraVik.Core;
using RenraVik.Workflow;using RenraVik.Pdf;using System.Linq;using System.Text;using System.Text.Json;
using System.IO;
namespace RenraVik.Control;
public sealed partial class ControlService:IControlService,IDisposable{
 /// <summary>
 /// Checks that the chosen artifact is an individual output from jobs.export whose artwork and
 /// layout still match the current job, then loads its paired check report and output bytes. The
 /// returned tuple, in order, holds the current source, settings, production details, delivery,
 /// output bytes, the output artifact and its checks artifact.
 /// </summary>
 private (PdfJob Source,RenraVik.Core.LayoutSettings Settings,ProductionDetails Details,PrinterDelivery Delivery,byte[] PdfBytes,SuiteArtifact Output,SuiteArtifact ExportRecord) ReleaseContext(SuiteJob job,ReleaseReviewArgs args){
  var artifact=job.Artifacts.SingleOrDefault(a=>a.Id==args.ArtifactId)??throw new ControlException("ARTIFACT_NOT_FOUND","Choose an output artifact belonging to this job.",404);
  if(artifact.Role is not "printer" and not "reader" and not "source-reader")throw new ControlException("RELEASE_OUTPUT","Release review needs a printer/reader output created by jobs.export. Source artwork and production bundles are not individual reviewed deliveries.",409);
  // Loads the job as it was in the revision that created the artifact, so the export's history and
  // sibling artifacts can be inspected.
  var original=store.Revision(job.Id,artifact.CreatedInRevision);
  // Only the last history entry of that revision counts: an output from a revision whose final
  // operation was anything other than jobs.export is refused.
  if(original.History.LastOrDefault()?.Operation!="jobs.export")throw new ControlException("RELEASE_OUTPUT","This output was not created with the paired jobs.export check report. Export the current job with jobs.export, then review that individual output.",409);
  var source=Source(job);var settings=Configured(job);
  // Both the source SHA-256 and the layout hash must be unchanged between the export revision and
  // now, otherwise the review would cover artwork or layout that differs from the retained output.
  if(Source(original).Sha256!=source.Sha256||ProductionPackage.LayoutHash(Configured(original))!=ProductionPackage.LayoutHash(settings))throw new ControlException("RELEASE_STALE","The output belongs to different artwork or layout. Export the current revision and review its new artifact; no release was recorded.",409);
  // The check report must come from the same revision and be named after the output's role; for a
  // "reader" output this is "reader-checks.json".
  var checksArtifact=original.Artifacts.SingleOrDefault(a=>a.Role=="checks"&&a.CreatedInRevision==artifact.CreatedInRevision&&a.Name==artifact.Role+"-checks.json")??throw new ControlException("RELEASE_CHECKS","The paired immutable check report is missing. Export and check again.",409);
  var checks=JsonSerializer.Deserialize<ExportCheckEvidence>(store.Bytes(original,checksArtifact.Id),ControlJson.Options)??throw new ControlException("RELEASE_CHECKS","The retained check report cannot be read.",409);
  // The proof size cap of 33554432 bytes is checked before the output bytes are read.
  if(args.ApprovedProof?.Length>33554432)throw new ControlException("PROOF_LIMIT","An operator-supplied approval proof cannot exceed 32 MiB.",413);
  var outputBytes=store.Bytes(job,artifact.Id);
  // The delivery combines the retained output bytes, the stored source and output checks, and an
  // imposition plan rebuilt from the current pages and settings.
  var delivery=new PrinterDelivery(outputBytes,checks.SourceChecks,checks.OutputChecks,Imposer.Create(source.Pages,settings));
  // Only the job id and the caller's approval are filled in; the release policy comes from the
  // request's RequireRecordedProofApproval flag.
  var details=new ProductionDetails(job.Id,"","","",null,null,null,args.Approval,null)
   {ReleasePolicy=new ProductionReleasePolicy(args.RequireRecordedProofApproval)};
  return (source,settings,details,delivery,outputBytes,artifact,checksArtifact);
 }
 /// <summary>
 /// Read-only, with no revision check. Any role other than "printer" ("reader" or "source-reader")
 /// is reviewed in SourceArtwork mode, and only "printer" uses PrinterOutput mode.
 /// </summary>
 private object ReviewRelease(ReleaseReviewArgs args){var job=store.Get(args.JobId);var c=ReleaseContext(job,args);var review=ProductionRelease.Review(c.Item1,c.Item2,c.Item3,args.ApprovedProof,c.Item4,c.Item5,c.Item6.Role!="printer"?ProductionReleaseMode.SourceArtwork:ProductionReleaseMode.PrinterOutput,new(args.AllowWarnings,args.AllowNotChecked));return new{jobId=job.Id,revision=job.Revision,artifactId=c.Item6.Id,checksArtifactId=c.Item7.Id,review,note="Read-only review of retained output. Approval evidence is supplied by the caller/operator, not authenticated customer identity. No print dispatch."};}
 /// <summary>
 /// Rebuilds the review arguments from the record arguments so ReleaseContext runs the same checks
 /// on the job being edited before anything is saved.
 /// </summary>
 private SuiteJob RecordRelease(ReleaseRecordArgs args,System.Threading.CancellationToken cancellation)
  =>store.Mutate(args.JobId,args.ExpectedRevision,args.IdempotencyKey,JobStore.Fingerprint("release.record",args),"release.record",e=>{
   var request=new ReleaseReviewArgs(args.JobId,args.ArtifactId,args.RequireRecordedProofApproval,args.Approval,args.ApprovedProof,args.AllowWarnings,args.AllowNotChecked);
   var context=ReleaseContext(e.Job,request);
   var record=ProductionRelease.Record(context.Item1,context.Item2,context.Item3,args.ApprovedProof,context.Item4,context.Item5,context.Item6.Role!="printer"?ProductionReleaseMode.SourceArtwork:ProductionReleaseMode.PrinterOutput,
    args.Operator,args.Reference,args.ReviewAcknowledged,new(args.AllowWarnings,args.AllowNotChecked));
   // Saves a fresh check report taken from the delivery, separate from the paired export report it
   // was read from.
   var checksArtifact=e.Add("release-checks.json","release-checks","application/json",ProductionRelease.CheckReportBytes(context.Item4));
   // The retained record ties the expected revision, the output id and hash, the paired export
   // checks id and the new release checks id to the release record.
   e.Add("production-release.json","release-record","application/json",JsonSerializer.SerializeToUtf8Bytes(new RetainedRelease(e.Job.Id,args.ExpectedRevision,context.Item6.Id,context.Item6.Sha256,context.Item7.Id,checksArtifact.Id,record),ControlJson.Options));
   // A proof artifact is added only when the caller supplied one.
   if(args.ApprovedProof!=null)e.Add("operator-supplied-approved-proof.pdf","release-proof","application/pdf",args.ApprovedProof);
   e.Explain("Operator-attested release of exact retained output "+context.Item6.Id+"; artwork/layout/check/proof/output bindings recorded. No customer authentication or printer dispatch.");
 },cancellation);
 /// <summary>
 /// Prices the current artwork and layout and returns the quote, a fingerprint of everything that
 /// went into it, and equipment findings produced separately from the price.
 /// </summary>
 private (QuotationResult Quotation,string Fingerprint,IReadOnlyList<ProductionFinding> Findings) QuoteContext(SuiteJob job,QuotationInputs inputs)
 {
  // Every input group is required; any null group stops the quote before any calculation.
  if(inputs is null || inputs.Stock is null || inputs.Costs is null || inputs.Equipment is null || inputs.Details is null || inputs.Terms is null)throw new ControlException("QUOTATION_INPUTS","Supply explicit stock, costs, equipment, customer details and selling terms. No pricing defaults have been inferred.",400);
  // A per-form colour map must carry the artwork hash it was reviewed against; a map without one
  // is refused rather than priced.
  if(inputs.Costs.FormColours is {} forms&&forms.ArtworkSha256 is null)throw new ControlException("QUOTATION_FORM_REVIEW","This form map is not bound to the exact artwork. Review the current forms with both bindings from jobs.estimate, or deliberately use the whole-run colour count.",409);
  var source=Source(job);var settings=Configured(job);var plan=Imposer.Create(source.Pages,settings);
  var estimate=ProductionMath.Estimate(plan,inputs.Stock,inputs.Costs,source.Sha256);
  var quote=QuotationMath.Calculate(new(estimate,inputs.Costs,inputs.Details,inputs.Terms,new QuotationBinding(source.Sha256,ProductionPackage.LayoutHash(settings))));
  // The fingerprint covers the job id, revision, source hash, layout settings, inputs and result.
  // A change to any of them, including a new job revision, gives a different value that an earlier
  // preview can no longer match.
  var fingerprint=JobStore.Fingerprint("quotation-review/1",new{job.Id,job.Revision,source.Sha256,layout=settings,inputs,result=quote});
  // Equipment findings come from the plan, stock and equipment only and do not change the
  // quotation.
  return(quote,fingerprint,ProductionMath.Check(plan,inputs.Stock,inputs.Equipment));
 }
 private object PreviewQuotation(QuotationPreviewArgs args)
 {
  var job=store.Get(args.JobId);
  // The revision is optional for a preview; when given it must equal the job's current revision.
  if(args.ExpectedRevision is not null&&job.Revision!=args.ExpectedRevision.Value)throw new ControlException("REVISION_CONFLICT","The job changed. Read its current revision and review the quotation again.",409);
  var review=QuoteContext(job,args.Inputs);
  return new{jobId=job.Id,revision=job.Revision,quotation=review.Quotation,reviewFingerprint=review.Fingerprint,equipmentFindings=review.Findings,note="Internal quotation preview includes costs and selling assumptions. Review customer wording, money, equipment findings and tax settings before quotations.create. This is an estimate, not an invoice, production release or message to the customer."};
 }
 private SuiteJob CreateQuotation(QuotationCreateArgs args,System.Threading.CancellationToken cancellation)
  =>store.Mutate(args.JobId,args.ExpectedRevision,args.IdempotencyKey,JobStore.Fingerprint("quotations.create",args),"quotations.create",edit=>{
   // Rebuilds the quote from the job at the expected revision so the fingerprint can be compared
   // against the one the caller previewed.
   var review=QuoteContext(store.Revision(args.JobId,args.ExpectedRevision),args.Inputs);
   // Both the acknowledgement flag and an exact ordinal fingerprint match are required. For
   // example, a fingerprint previewed at revision 4 cannot match a quote rebuilt for revision 5.
   if(!args.ReviewAcknowledged||!string.Equals(args.ReviewFingerprint,review.Fingerprint,StringComparison.Ordinal))throw new ControlException("QUOTATION_REVIEW","Preview the current quotation and acknowledge its exact reviewFingerprint. Artwork, layout or pricing assumptions changed, or review was not acknowledged. No quotation was saved.",409);
   // Cancellation is checked after the PDF is built and before any artifact is added.
   var document=QuotationDocument.Create(review.Quotation);cancellation.ThrowIfCancellationRequested();
   edit.Add("customer-quotation.pdf","quotation","application/pdf",document);
   // The internal record keeps the reviewed revision, the fingerprint, the full quote, the raw
   // inputs and the findings next to the customer PDF.
   edit.Add("quotation-internal.json","quotation-internal","application/json",JsonSerializer.SerializeToUtf8Bytes(new{schema="RenraVik.QuotationRecord/1",jobId=edit.Job.Id,reviewedRevision=args.ExpectedRevision,reviewFingerprint=review.Fingerprint,quotation=review.Quotation,assumptions=args.Inputs,equipmentFindings=review.Findings,notice="Internal record includes production costs and selling terms. Share customer-quotation.pdf, not this JSON. Quotation does not approve artwork, confirm tax treatment or send/print anything."},ControlJson.Options));
   edit.Explain("Reviewed customer quotation and internal pricing record retained. Current artwork/layout unchanged. No customer message, invoice or printer dispatch.");
  },cancellation)
 ;
 /// <summary>
 /// Tool descriptors for the receipt workflow. The final argument is true only for receipts.find
 /// and receipts.read, the two tools described as making no change.
 /// </summary>
 private static ControlTool[] ReceiptTools()=>[
  ToolSchemas.Tool<ReceiptPrepareArgs>("receipts.prepare","Recognize current job PDF using installed Windows OCR language and append unreviewed per-page receipt proposals to the latest explicitly chosen receipt catalogue; null reviewArtifactId starts only if no catalogue exists. Retains exact source plus images/raw OCR/proposals. Supplier/date/total proposals are untrusted, ambiguous dates or totals remain unresolved.40sourcepages total,16MiB per source; not accounting or authenticity certification. Separate MCP workspace; main window is unchanged.",false),
  ToolSchemas.Tool<ReceiptFindArgs>("receipts.find","Search current retained catalogue supplier/reference/notes/raw OCR. Returns explicit editable records and untrusted original proposal warnings; no mutation.",true),
  ToolSchemas.Tool<ReceiptReviewArgs>("receipts.review","Apply one explicit operator-reviewed set of fields. Reviewed requires supplier, ISOdate, nonnegative invariant decimal and three-letter uppercase currency. Retains exact originals/raw OCR; source identifiers cannot change. Creates history revision; receipts.restore provides catalogue Undo.",false),
  ToolSchemas.Tool<ReceiptImportArgs>("receipts.import_review","Import complete CSV or XLSX review table for current catalogue. Only Supplier/Date/Amount/Currency/DocumentNumber/Category/Notes/Reviewed can change; original provenance/raw proposals immutable. Format csv/xlsx,base64 at most4MiB. Transaction holds all rows if any invalid.",false),
  ToolSchemas.Tool<ReceiptReportArgs>("receipts.report","Create reviewed HTML report with separate-currency totals plus complete CSV/XLSX and editable catalogue. Every row must be explicitly reviewed. No currency conversion, tax/payment classification or external sending.",false),
  ToolSchemas.Tool<ReceiptRestoreArgs>("receipts.restore","Restore a historical retained catalogue from this same job as a new current revision. Expected revision and current review required; original artifacts remain retained. This is catalogue Undo; jobs.restore affects the PDF job source, not the latest receipt catalogue.",false),
  ToolSchemas.Tool<ReceiptReadArgs>("receipts.read","Read bounded artifact chunks within this retained receipt review, including historical artifacts. No arbitrary paths or unrelated job access.",true)];
 /// <summary>
 /// The tabular writers take a file path, so the table is written to a uniquely named temporary
 /// file under the workflow root, read back as bytes and then deleted.
 /// </summary>
 private byte[] ReceiptTableBytes(ReceiptBook book,bool excel,System.Threading.CancellationToken token)
 {
  var path=Path.Combine(store.WorkflowRoot,"receipt-table-"+Guid.NewGuid().ToString("N")+(excel?".xlsx":".csv"));
  try
  {
   if(excel)DesktopInterchange.Tabular.WriteXlsx(path,ReceiptCatalogue.Table(book),token);
   else DesktopInterchange.Tabular.WriteCsv(path,ReceiptCatalogue.Table(book),true,token);
   return File.ReadAllBytes(path);
  }finally{if(File.Exists(path))File.Delete(path);}
 }
 /// <summary>
 /// Loads a receipt-review artifact and checks that everything it points to belongs to this job and
 /// to the revision that created it. When current is true, the review must also be the latest
 /// catalogue.
 /// </summary>
 private ReceiptRetained ReadReceiptReview(SuiteJob job,string id,bool current)
 {
  var artifact=job.Artifacts.SingleOrDefault(x=>x.Id==id&&x.Role=="receipt-review")??throw new ControlException("RECEIPT_REVIEW","Choose a receipt review belonging to this job.",400);
  // The latest catalogue is the receipt-review with the highest CreatedInRevision. With reviews
  // from revisions 3 and 5, choosing the revision 3 review fails with RECEIPT_STALE.
  if(current&&job.Artifacts.Where(x=>x.Role=="receipt-review").OrderByDescending(x=>x.CreatedInRevision).First().Id!=id)throw new ControlException("RECEIPT_STALE","Choose the latest receipt catalogue revision.",409);
  var review=JsonSerializer.Deserialize<ReceiptRetained>(store.Bytes(job,id),ControlJson.Options)??throw new ControlException("RECEIPT_REVIEW","Missing receipt review.",400);
  // The project artifact must match by id, role, SHA-256 and creating revision, so a review cannot
  // point at a catalogue from another step.
  if(review.Version!=1||review.JobId!=job.Id||review.Revision!=artifact.CreatedInRevision||!job.Artifacts.Any(x=>x.Id==review.ProjectId&&x.Role=="receipt-project"&&x.Sha256==review.ProjectSha256&&x.CreatedInRevision==review.Revision))
   throw new ControlException("RECEIPT_REVIEW","Invalid retained receipt identity or checksum.",400);
  foreach(var(part,role)in new[]{(review.CsvId,"receipt-csv"),(review.ExcelId,"receipt-excel")})if(!job.Artifacts.Any(x=>x.Id==part&&x.Role==role&&x.CreatedInRevision==review.Revision))throw new ControlException("RECEIPT_REVIEW","Receipt table belongs to another review.",400);
  // The HTML report is checked only when the review names one; reviews saved without a report
  // store a null HtmlId.
  if(review.HtmlId!=null&&!job.Artifacts.Any(x=>x.Id==review.HtmlId&&x.Role=="receipt-html"&&x.CreatedInRevision==review.Revision))throw new ControlException("RECEIPT_REVIEW","Receipt report belongs to another review.",400);
  return review;
 }
 /// <summary>
 /// Always requires the latest catalogue, so every caller that edits or searches works from current
 /// data.
 /// </summary>
 private ReceiptBook ReceiptBookFor(SuiteJob job,string id){var review=ReadReceiptReview(job,id,true);return ReceiptCatalogue.Read(store.Bytes(job,review.ProjectId));}
 /// <summary>
 /// Each receipt write adds exactly one receipt-review in the new revision. Single picks it out and
 /// throws if there is none or more than one.
 /// </summary>
 private object ReceiptResult(SuiteJob job){var latest=job.Artifacts.Single(x=>x.Role=="receipt-review"&&x.CreatedInRevision==job.Revision);return new{jobId=job.Id,revision=job.Revision,reviewArtifactId=latest.Id,review=ReadReceiptReview(job,latest.Id,false)};}
 private object PrepareReceipts(ReceiptPrepareArgs a,System.Threading.CancellationToken token)=>ReceiptResult(store.Mutate(a.JobId,a.ExpectedRevision,a.IdempotencyKey,JobStore.Fingerprint("receipts.prepare",a),"receipts.prepare",edit=>
 {
  var current=store.Revision(a.JobId,a.ExpectedRevision);
  // Starting without a catalogue id is allowed only while the job has no receipt-review;
  // afterwards the caller must name the latest one so earlier records are carried forward.
  if(a.ReviewArtifactId==null&&current.Artifacts.Any(x=>x.Role=="receipt-review"))throw new ControlException("RECEIPT_REVIEW","Choose the latest catalogue to append sources; a new import must not silently discard prior records.",400);
  var prior=a.ReviewArtifactId==null?ReceiptCatalogue.Empty():ReceiptBookFor(current,a.ReviewArtifactId);
  // The source file name uses the first 12 characters of the source hash.
  var source=Source(current);var bytes=source.SourceBytes();var name="Receipt-source-"+source.Sha256[..12]+".pdf";
  // The edit callback is synchronous, so it blocks until OCR recognition finishes.
  var project=OcrSearchWorker.Recognize(bytes,name,"pdf",a.Language,token).GetAwaiter().GetResult();
  // New proposals are appended to the prior book. A new job starts from an empty catalogue.
  var book=ReceiptCatalogue.Add(prior,bytes,name,"pdf",project,prior.Revision);token.ThrowIfCancellationRequested();
  var projectArtifact=edit.Add("Catalogue.receipts","receipt-project","application/json",ReceiptCatalogue.Serialize(book));
  var csv=edit.Add("Receipt-review.csv","receipt-csv","text/csv",ReceiptTableBytes(book,false,token));var xlsx=edit.Add("Receipt-review.xlsx","receipt-excel","application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",ReceiptTableBytes(book,true,token));
  // The review records the total record count and the reviewed count, and has no HTML id because
  // preparing does not produce a report.
  var retained=new ReceiptRetained(1,current.Id,edit.Job.Revision,projectArtifact.Id,projectArtifact.Sha256,csv.Id,xlsx.Id,null,book.Records.Length,book.Records.Count(x=>x.Reviewed));
  // The review JSON is added last because it refers to the ids of the artifacts added before it.
  edit.Add("Receipt-review.json","receipt-review","application/json",JsonSerializer.SerializeToUtf8Bytes(retained,ControlJson.Options));
  edit.Explain("Unreviewed OCR proposals retained; current PDF unchanged. Correct fields before production report.");
 },token));
 /// <summary>
 /// Read-only search against the latest catalogue; the expected revision is passed to Expected
 /// before the catalogue is read.
 /// </summary>
 private object FindReceipts(ReceiptFindArgs a,System.Threading.CancellationToken token){var job=store.Get(a.JobId);Expected(job,a.ExpectedRevision);var book=ReceiptBookFor(job,a.ReviewArtifactId);token.ThrowIfCancellationRequested();return new{jobId=job.Id,revision=job.Revision,records=ReceiptCatalogue.Find(book,a.Query),readOnly=true};}
 private object ReviewReceipts(ReceiptReviewArgs a,System.Threading.CancellationToken token)=>ReceiptMutation(a.JobId,a.ExpectedRevision,a.IdempotencyKey,"receipts.review",a,a.ReviewArtifactId,b=>ReceiptCatalogue.Review(b,a.ReceiptId,a.Fields,b.Revision),false,token);
 /// <summary>
 /// Ready is used only as a gate and the book is returned unchanged; this is the only receipt write
 /// that also produces an HTML report.
 /// </summary>
 private object ReportReceipts(ReceiptReportArgs a,System.Threading.CancellationToken token)=>ReceiptMutation(a.JobId,a.ExpectedRevision,a.IdempotencyKey,"receipts.report",a,a.ReviewArtifactId,b=>{ReceiptCatalogue.Ready(b);return b;},true,token,a.Language);
 private object ImportReceipts(ReceiptImportArgs a,System.Threading.CancellationToken token)=>ReceiptMutation(a.JobId,a.ExpectedRevision,a.IdempotencyKey,"receipts.import_review",a,a.ReviewArtifactId,b=>{
   // The encoded text length is capped before decoding so an oversized string is never decoded;
   // the decoded size is checked next.
   if(a.Format is not "csv" and not "xlsx"||a.DataBase64==null||a.DataBase64.Length>6291456)throw new ControlException("RECEIPT_FORMAT","Choose csv/xlsx and a review table at most4MiB.",400);
   byte[]changes;try{changes=Convert.FromBase64String(a.DataBase64);}catch(FormatException){throw new ControlException("RECEIPT_FORMAT","Invalid base64 table.",400);}
   if(changes.Length>4194304)throw new ControlException("RECEIPT_FORMAT","Receipt review table exceeds4MiB.",400);
   var imported=Path.Combine(store.WorkflowRoot,"receipt-import-"+Guid.NewGuid().ToString("N")+"."+a.Format);
   // The uploaded table is written to a temporary file because the readers take a path. CSV is
   // read with a comma separator and XLSX from the "Data" sheet, and the file is deleted whether
   // import succeeds or fails.
   try{File.WriteAllBytes(imported,changes);var table=a.Format=="csv"?DesktopInterchange.Tabular.ReadCsv(imported,null,',',token):DesktopInterchange.Tabular.ReadXlsx(imported,"Data",token);return ReceiptCatalogue.Import(b,table,b.Revision);}finally{if(File.Exists(imported))File.Delete(imported);}
  },false,token);
 /// <summary>
 /// Shared write path for review, report, import and restore. It applies the update to the latest
 /// catalogue, validates the result and saves the catalogue, tables and review JSON as one new
 /// revision. The language is used only for the HTML report.
 /// </summary>
 private object ReceiptMutation<T>(string jobId,int revision,string key,string operation,T args,string id,Func<ReceiptBook,ReceiptBook>update,bool html,System.Threading.CancellationToken token,string language="en")=>ReceiptResult(store.Mutate(jobId,revision,key,JobStore.Fingerprint(operation,args),operation,edit=>
 {
  // Validate runs on every update result before any artifact is added, so an invalid catalogue
  // never becomes current.
  var current=store.Revision(jobId,revision);var next=update(ReceiptBookFor(current,id));ReceiptCatalogue.Validate(next);token.ThrowIfCancellationRequested();
  var project=edit.Add("Catalogue.receipts","receipt-project","application/json",ReceiptCatalogue.Serialize(next));var csv=edit.Add("Receipt-review.csv","receipt-csv","text/csv",ReceiptTableBytes(next,false,token));var xlsx=edit.Add("Receipt-review.xlsx","receipt-excel","application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",ReceiptTableBytes(next,true,token));
  // When no report is requested, reportId is null, and ReadReceiptReview then skips the report
  // check for this review.
  string reportId=html?edit.Add("Reviewed-receipts.html","receipt-html","text/html",Encoding.UTF8.GetBytes(ReceiptCatalogue.Html(next,k=>ReceiptLocale.T(k,language)))).Id:null!;
  var retained=new ReceiptRetained(1,current.Id,edit.Job.Revision,project.Id,project.Sha256,csv.Id,xlsx.Id,reportId,next.Records.Length,next.Records.Count(x=>x.Reviewed));
  edit.Add("Receipt-review.json","receipt-review","application/json",JsonSerializer.SerializeToUtf8Bytes(retained,ControlJson.Options));
  edit.Explain("Receipt revision retained with original sources and raw OCR unchanged. No payment or external message.");
 },token));
 /// <summary>
 /// The target review is read with current set to false, so any historical catalogue of this job
 /// can be chosen. The catalogue being replaced must still be the latest one, and its revision is
 /// passed to Restore.
 /// </summary>
 private object RestoreReceipts(ReceiptRestoreArgs a,System.Threading.CancellationToken token)=>ReceiptMutation(a.JobId,a.ExpectedRevision,a.IdempotencyKey,"receipts.restore",a,a.ReviewArtifactId,b=>{var current=store.Revision(a.JobId,a.ExpectedRevision);var target=ReadReceiptReview(current,a.TargetReviewArtifactId,false);return ReceiptCatalogue.Restore(b,ReceiptCatalogue.Read(store.Bytes(current,target.ProjectId)),b.Revision);},false,token);
}
