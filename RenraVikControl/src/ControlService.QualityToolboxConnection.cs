/*
 * Prepares, inspects and reads back retained PDF reviews and builds planning exchange records,
 * each review tied to the job revision and source hash it was made from. Each prepare step runs
 * inside store.Mutate with a fingerprint of its arguments, writes its outputs plus one JSON review
 * artifact listing them, and returns that review read back through the same validator that inspect
 * and read use. Inspect methods re-check that the job or its sources still match what the review
 * recorded and fail with 409 when they do not. Read methods do not require the current revision,
 * so historical artifacts stay downloadable in base64 chunks of at most 262144 bytes. Connection
 * preview and export share ConnectionContext, and export only proceeds when the caller echoes the
 * fingerprint of an identical preview.
 */
using RenraVik.Core;
using RenraVik.Intake;
using System.Reflection;
using System.Security;
using System.Text.Json;
using DesktopInterchange;
using RenraVik.Pdf;
using System.Security.Cryptography;
using System.IO.Compression;
namespace RenraVik.Control;

public sealed partial class ControlService:IControlService,IDisposable
{
 /// <summary>
 /// Nothing is written unless AcknowledgeLossy is set, and the check runs before Mutate so a
 /// refused call leaves no revision behind.
 /// </summary>
 private object PrepareCompression(CompressionPrepareArgs a,CancellationToken token)
 {
  if(!a.AcknowledgeLossy)throw new ControlException("COMPRESSION_REVIEW","Explicitly acknowledge that JPEG recompression/downsampling can lose image detail. Inspect options first; original remains retained.",400);
  // The fingerprint of the operation name and arguments goes to Mutate with the idempotency key,
  // and the edit callback builds every artifact of the new revision.
  SuiteJob j=store.Mutate(a.JobId,a.ExpectedRevision,a.IdempotencyKey,JobStore.Fingerprint("pdf.compression.prepare",a),"pdf.compression.prepare",edit=>
  {
   SuiteJob src=store.Revision(a.JobId,a.ExpectedRevision);PdfJob source=Source(src);
   // The async worker is awaited synchronously because the Mutate callback is synchronous;
   // cancellation is checked again afterwards so a cancelled run adds no artifacts.
   CompressionResult result=PdfCompressionWorker.PrepareAsync(source,a.Options,token).GetAwaiter().GetResult();
   token.ThrowIfCancellationRequested();
   var ids=new List<string>();
   ids.Add(edit.Add("compression-reviewed.pdf","quality-pdf","application/pdf",result.Document.SourceBytes()).Id);
   // The project record embeds the full source bytes and hash together with the options used.
   ids.Add(edit.Add("review.compressionjob","quality-project","application/json",JsonSerializer.SerializeToUtf8Bytes(new PdfCompression.Project(1,a.Options,source.SourceBytes(),source.Sha256))).Id);
   // One row per analysed image; the Supported flag is stored under the column name "eligible".
   var table=new DesktopInterchange.Table(["image","first_page","width","height","encoded_bytes","eligible","reason"],result.Analysis.Assets.Select(x=>new[]{x.Number.ToString(),x.FirstPage.ToString(),x.Width.ToString(),x.Height.ToString(),x.EncodedBytes.ToString(),x.Supported.ToString(),x.Reason}).ToList());
   ids.Add(edit.Add("compression-assets.csv","quality-csv","text/csv",QualityTableBytes(table,false,token)).Id);
   ids.Add(edit.Add("compression-assets.xlsx","quality-excel","application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",QualityTableBytes(table,true,token)).Id);
   ids.Add(edit.Add("compression-measurements.json","quality-report","application/json",JsonSerializer.SerializeToUtf8Bytes(new{result.Analysis,result.Options,result.CandidateBytes,result.ChangedImages,result.RetainedOriginal,outputBytes=result.Document.ByteLength,outputSha256=result.Document.Sha256,result.Notice},ControlJson.Options)).Id);
   // PrepareRevision is written as ExpectedRevision+1, which must equal the revision Mutate
   // creates, because ReadQualityReview rejects a review whose PrepareRevision differs from its
   // own CreatedInRevision; for expected revision 4 the review says 5. The review is added last
   // and is not in its own id list.
   edit.Add("quality-review.json","quality-review","application/json",JsonSerializer.SerializeToUtf8Bytes(new QualityRetained(1,src.Id,a.ExpectedRevision+1,src.SourceArtifactId,source.Sha256,"Compression",[..ids],result.Notice),ControlJson.Options));
   edit.Explain("Measured lossy-image review retained. Current source and original artwork unchanged.");
  },token);
  return QualityResult(j);
 }
 private object PrepareIntegrity(IntegrityPrepareArgs a,CancellationToken token)
 {
  // Same pattern as compression but read-only on the PDF: the report, its CSV/XLSX tables and a
  // project holding the source bytes form the four listed ids.
  SuiteJob j=store.Mutate(a.JobId,a.ExpectedRevision,a.IdempotencyKey,JobStore.Fingerprint("pdf.integrity.prepare",a),"pdf.integrity.prepare",edit=>
  {
   SuiteJob src=store.Revision(a.JobId,a.ExpectedRevision);PdfJob s=Source(src);
   var report=PdfIntegrityWorker.InspectAsync(s.SourceBytes(),token).GetAwaiter().GetResult();
   token.ThrowIfCancellationRequested();
   var ids=new List<string>();
   ids.Add(edit.Add("integrity-findings.json","quality-report","application/json",JsonSerializer.SerializeToUtf8Bytes(report,ControlJson.Options)).Id);
   ids.Add(edit.Add("integrity-findings.csv","quality-csv","text/csv",QualityTableBytes(PdfIntegrity.Table(report),false,token)).Id);
   ids.Add(edit.Add("integrity-findings.xlsx","quality-excel","application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",QualityTableBytes(PdfIntegrity.Table(report),true,token)).Id);
   ids.Add(edit.Add("review.integrityjob","quality-project","application/json",JsonSerializer.SerializeToUtf8Bytes(new{Version=1,Source=s.SourceBytes(),Sha256=s.Sha256})).Id);
   edit.Add("quality-review.json","quality-review","application/json",JsonSerializer.SerializeToUtf8Bytes(new QualityRetained(1,src.Id,a.ExpectedRevision+1,src.SourceArtifactId,s.Sha256,"Integrity",[..ids],report.Summary),ControlJson.Options));
   edit.Explain("Structural report retained; no PDF changes or repair.");
  },token);
  return QualityResult(j);
 }
 /// <summary>
 /// Single throws unless exactly one quality-review artifact was created in the current revision,
 /// which holds right after a prepare call.
 /// </summary>
 private object QualityResult(SuiteJob job){var a=job.Artifacts.Single(x=>x.CreatedInRevision==job.Revision&&x.Role=="quality-review");return new{jobId=job.Id,revision=job.Revision,reviewArtifactId=a.Id,review=ReadQualityReview(job,a.Id),readOnly=false};}
 private QualityRetained ReadQualityReview(SuiteJob job,string id)
 {
  // Only artifacts of this job with role quality-review are accepted, so another job's id or a
  // non-review artifact gives 400.
  var entry=job.Artifacts.SingleOrDefault(x=>x.Id==id&&x.Role=="quality-review")??throw new ControlException("QUALITY_REVIEW","Choose a quality review belonging to this job.",400);
  var r=JsonSerializer.Deserialize<QualityRetained>(store.Bytes(job,id),ControlJson.Options)??throw new ControlException("QUALITY_REVIEW","Missing quality review.",400);
  // Validation rejects a wrong version or job, a PrepareRevision unlike the entry's own, an
  // unknown mode, duplicate ids, or a list outside 1–8 entries (compression lists 5, integrity 4).
  // The recorded source id and hash must still exist together among this job's artifacts.
  if(r.Version!=1||r.JobId!=job.Id||r.PrepareRevision!=entry.CreatedInRevision||!(r.Mode is "Compression"or"Integrity")||r.ArtifactIds.Length<1||r.ArtifactIds.Length>8||r.ArtifactIds.Distinct().Count()!=r.ArtifactIds.Length||!job.Artifacts.Any(x=>x.Id==r.SourceId&&x.Sha256==r.SourceSha256))throw new ControlException("QUALITY_REVIEW","Inconsistent retained source or review.",400);
  // Every listed part must be a quality-* artifact created in the same revision as the review, so
  // parts cannot be borrowed from another review.
  foreach(var part in r.ArtifactIds)if(!job.Artifacts.Any(x=>x.Id==part&&x.CreatedInRevision==r.PrepareRevision&&x.Role.StartsWith("quality-",StringComparison.Ordinal)))throw new ControlException("QUALITY_REVIEW","Artifact belongs to another review.",400);
  return r;
 }
 private object InspectQuality(QualityInspectArgs a,CancellationToken token)
 {
  // Inspect requires the caller's expected revision, unlike read.
  var job=store.Get(a.JobId);Expected(job,a.ExpectedRevision);var review=ReadQualityReview(job,a.ReviewArtifactId);
  // A review is only current while no later revision exists and the job's source artifact and hash
  // are the ones reviewed; otherwise the caller must prepare again.
  if(review.PrepareRevision!=job.Revision||review.SourceId!=job.SourceArtifactId||review.SourceSha256!=Source(job).Sha256)throw new ControlException("QUALITY_STALE","Source or revision changed; prepare and review again.",409);
  token.ThrowIfCancellationRequested();
  return new{jobId=job.Id,revision=job.Revision,review,readOnly=true};
 }
 private object ReadQuality(QualityReadArgs a,CancellationToken token)
 {
  // The limits are checked before any store access. Offset equal to the length is allowed and
  // returns zero bytes with eof true.
  if(a.Offset<0||a.MaxBytes<1||a.MaxBytes>262144)throw new ControlException("QUALITY_RANGE","Choose a nonnegative offset and 1–262144 bytes.",400);
  var job=store.Get(a.JobId);var review=ReadQualityReview(job,a.ReviewArtifactId);
  // Readable ids are the review artifact itself or one of its listed parts.
  if(a.ArtifactId!=a.ReviewArtifactId&&!review.ArtifactIds.Contains(a.ArtifactId))throw new ControlException("QUALITY_ARTIFACT","Artifact does not belong to this quality review.",400);
  var artifact=job.Artifacts.Single(x=>x.Id==a.ArtifactId);var bytes=store.Bytes(job,a.ArtifactId);
  if(a.Offset>bytes.Length)throw new ControlException("QUALITY_RANGE","Offset exceeds retained bytes.",400);
  token.ThrowIfCancellationRequested();
  // Example: 300000 bytes, offset 262144, maxBytes 262144 gives count 37856 and eof true.
  var count=Math.Min(a.MaxBytes,bytes.Length-a.Offset);
  return new{artifactId=artifact.Id,artifact.Name,artifact.MediaType,artifact.Sha256,totalBytes=bytes.Length,offset=a.Offset,bytesReturned=count,eof=a.Offset+count==bytes.Length,dataBase64=Convert.ToBase64String(bytes,a.Offset,count),historicalSource=review.SourceSha256,readOnly=true};
 }
 /// <summary>
 /// The final flag is false only for prepare, the one tool that calls Mutate.
 /// </summary>
 private static ControlTool[] PdfToolboxTools()=>[
 ToolSchemas.Tool<ToolboxPrepareArgs>("pdf.toolbox.prepare","Merge captured append PDF into each input, rotate, extract in reading order. Failed inputs/steps are reported while good inputs continue. Retains exact PDFs, literal CSV/XLSX plans/results and portable first-success repeat package. Existing source jobs unchanged.",false),
ToolSchemas.Tool<ToolboxInspectArgs>("pdf.toolbox.inspect","Inspect retained document batch with coordinator revision and current source-hash guards.",true),
 ToolSchemas.Tool<ToolboxReadArgs>("pdf.toolbox.read","Download bounded retained document batch artifacts only; historical immutable files remain downloadable after source changes.",true)];
 private object PreparePdfToolbox(ToolboxPrepareArgs a,CancellationToken token)
 {
  // Input count is checked before Mutate so an invalid batch creates no revision.
  if(a.Inputs==null||a.Inputs.Length<1||a.Inputs.Length>20)throw new ControlException("TOOLBOX_INPUT","Choose1–20source jobs.",400);
  var job=store.Mutate(a.JobId,a.ExpectedRevision,a.IdempotencyKey,JobStore.Fingerprint("pdf.toolbox.prepare",a),"pdf.toolbox.prepare",edit=>
  {
   var inputs=new List<PdfToolbox.Item>();var sources=new List<ToolboxSourceReview>();
   // Each input job must be at the revision the caller named; its source name, bytes and hash are
   // captured so inspect can detect later changes.
   foreach(var input in a.Inputs){var current=store.Get(input.JobId);Expected(current,input.ExpectedRevision);var s=Source(current);inputs.Add(new PdfToolbox.Item(input.Id,current.Artifacts.Single(x=>x.Id==current.SourceArtifactId).Name,s.SourceBytes()));sources.Add(new ToolboxSourceReview(current.Id,current.SourceArtifactId,s.Sha256));}
   // The append PDF is checked the same way and recorded as the last source entry.
   var append=store.Get(a.Append.JobId);Expected(append,a.Append.ExpectedRevision);var ap=Source(append);sources.Add(new ToolboxSourceReview(append.Id,append.SourceArtifactId,ap.Sha256));
   // A fresh GUID-named temp directory isolates concurrent runs; the finally block deletes it on
   // success, failure or cancellation.
   var tmp=Path.Combine(Path.GetTempPath(),"RenraVik-Toolbox-MCP-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(tmp);var files=new List<ToolboxFile>();
   try
   {
    // The append PDF is written to disk because the recipe takes it as a file path.
    var appendPath=Path.Combine(tmp,"append.pdf");File.WriteAllBytes(appendPath,ap.SourceBytes());var recipe=PdfToolbox.Recipe(a.Name,appendPath,a.Rotation,a.Extract);
    var batch=PdfToolbox.Run(inputs,recipe,token);var export=Path.Combine(tmp,"output");PdfToolbox.Export(export,batch,recipe,token);
    // Only the first succeeded row gets a portable package; with no successes none is written and
    // the batch is still retained.
    var first=batch.Rows.FirstOrDefault(x=>x.Status=="Succeeded");if(first!=null){var item=inputs.Single(x=>x.Id==first.Id);PdfToolbox.SaveProject(Path.Combine(export,"first-success.renravikpack"),PdfJob.FromBytes(item.Pdf,item.Name),PdfJob.FromBytes(batch.Outputs[first.Id],"review.pdf"),recipe,batch.RecipeFingerprint);}
    // Every exported file except .renravikseq becomes an artifact; unknown extensions, such as
    // .renravikpack, are labelled application/zip.
    foreach(var path in Directory.EnumerateFiles(export)){token.ThrowIfCancellationRequested();if(path.EndsWith(".renravikseq",StringComparison.OrdinalIgnoreCase))continue;var extension=Path.GetExtension(path).ToLowerInvariant();var media=extension switch{".pdf"=>"application/pdf",".csv"=>"text/csv",".xlsx"=>"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",".json"=>"application/json",_=>"application/zip"};var e=edit.Add(Path.GetFileName(path),"toolbox-file",media,File.ReadAllBytes(path));files.Add(new ToolboxFile(e.Id,e.Name,e.Sha256,e.Bytes));}
    // The review lists per-input result rows, all source snapshots and the retained files with
    // their hashes and sizes.
    var review=new ToolboxReview(1,edit.Job.Id,batch.Rows,sources.ToArray(),[..files]);
    edit.Add("toolbox-review.json","toolbox-review","application/json",JsonSerializer.SerializeToUtf8Bytes(review,ControlJson.Options));edit.Explain("Reading-order batch retained. Review failed input/step rows; preview/download each successful PDF. Portable package contains first successful document and source/merge snapshots, not every batch input. No automatic sending or printer dispatch.");
   }
   finally{if(Directory.Exists(tmp))Directory.Delete(tmp,true);}
  },token);
  // The review of the just-created revision is returned as read back and validated from the store.
  var e=job.Artifacts.Single(x=>x.CreatedInRevision==job.Revision&&x.Role=="toolbox-review");
  return new{jobId=job.Id,revision=job.Revision,reviewArtifactId=e.Id,review=ReadToolboxReview(job,e.Id),readOnly=false};
 }
 private ToolboxReview ReadToolboxReview(SuiteJob job,string id)
 {
  var e=job.Artifacts.SingleOrDefault(x=>x.Id==id&&x.Role=="toolbox-review")??throw new ControlException("TOOLBOX_REVIEW","Choose a retained toolbox review.",400);
  var r=JsonSerializer.Deserialize<ToolboxReview>(store.Bytes(job,e.Id),ControlJson.Options)??throw new ControlException("TOOLBOX_REVIEW","Missing review.",400);
  // Only version and owning job are checked here; which files may be read is checked by
  // ReadPdfToolbox against this review's Files list.
  if(r.Version!=1||r.JobId!=job.Id)throw new ControlException("TOOLBOX_REVIEW","Unsupported review.",400);
  return r;
 }
 private object InspectPdfToolbox(ToolboxInspectArgs a,CancellationToken token)
 {
  var job=store.Get(a.JobId);Expected(job,a.ExpectedRevision);var review=ReadToolboxReview(job,a.ReviewArtifactId);
  // Every snapshot, including the append source, is compared with its job's current source
  // artifact and hash; one change fails the whole inspect with 409.
  foreach(var source in review.Sources){token.ThrowIfCancellationRequested();var current=store.Get(source.JobId);if(current.SourceArtifactId!=source.SourceId||Source(current).Sha256!=source.Sha256)throw new ControlException("TOOLBOX_STALE","Source changed; prepare again.",409);}
  return new{jobId=job.Id,revision=job.Revision,review,readOnly=true};
 }
 private object ReadPdfToolbox(ToolboxReadArgs a,CancellationToken token)
 {
  if(a.Offset<0||a.MaxBytes<1||a.MaxBytes>262144)throw new ControlException("TOOLBOX_RANGE","Use offset>=0 and maxBytes1–262144.",400);
  var job=store.Get(a.JobId);var review=ReadToolboxReview(job,a.ReviewArtifactId);
  // Only the review itself or files listed in it can be read, whatever else the job holds.
  if(a.ArtifactId!=a.ReviewArtifactId&&!review.Files.Any(x=>x.Id==a.ArtifactId))throw new ControlException("TOOLBOX_ARTIFACT","Artifact outside this review.",400);
  var artifact=job.Artifacts.Single(x=>x.Id==a.ArtifactId);var bytes=store.Bytes(job,a.ArtifactId);
  if(a.Offset>bytes.Length)throw new ControlException("TOOLBOX_RANGE","Offset exceeds artifact.",400);
  token.ThrowIfCancellationRequested();
  // Same chunking as ReadQuality: count never exceeds the bytes left after offset.
  var count=Math.Min(a.MaxBytes,bytes.Length-a.Offset);
  return new{artifactId=artifact.Id,artifact.Name,artifact.Sha256,totalBytes=bytes.Length,offset=a.Offset,bytesReturned=count,eof=a.Offset+count==bytes.Length,dataBase64=Convert.ToBase64String(bytes,a.Offset,count),readOnly=true};
 }
 private ProductionExchangeRecord ConnectionContext(SuiteJob job,ProductionExchangeInputs? inputs,string? printerArtifactId,CancellationToken cancellation)
 {
  cancellation.ThrowIfCancellationRequested();
  // Null and oversize inputs give the same 422; the size is measured on the serialized JSON, limit
  // 1048576 bytes.
  if(inputs is null)throw new ControlException("CONNECTION_INPUT","Supply explicit exchange assumptions within 1 MiB.",422);
  if(JsonSerializer.SerializeToUtf8Bytes(inputs,ControlJson.Options).Length>1048576)throw new ControlException("CONNECTION_INPUT","Supply explicit exchange assumptions within 1 MiB.",422);
  // The sheet plan is rebuilt from the current source pages and configured layout on every call.
  var source=Source(job);var layout=Configured(job);var plan=Imposer.Create(source.Pages,layout);ProductionExchangeOutput? output=null;
  if(printerArtifactId is not null)
  {
   // A printer artifact is optional; when given it must belong to this job, otherwise 404.
   var artifact=job.Artifacts.SingleOrDefault(a=>a.Id==printerArtifactId)?? throw new ControlException("ARTIFACT_NOT_FOUND","Choose a printer artifact belonging to this job revision.",404);
   if(artifact.Role!="printer"||artifact.MediaType!="application/pdf")throw new ControlException("CONNECTION_OUTPUT","Only a retained printer PDF can be bound as printer output. Proofs, source pages and JSON are not print forms.",409);
   var outputRevision=store.Revision(job.Id,artifact.CreatedInRevision);
   // The revision that produced the printer PDF must have the same source hash and layout hash as
   // now, so output from older artwork or layout is rejected.
   if(Source(outputRevision).Sha256!=source.Sha256||ProductionPackage.LayoutHash(Configured(outputRevision))!=ProductionPackage.LayoutHash(layout))throw new ControlException("CONNECTION_STALE_OUTPUT","This printer PDF belongs to different artwork or layout. Export the current job first.",409);
   var release=ReleaseContext(job,new ReleaseReviewArgs(job.Id,artifact.Id,false));
   var evidence=JsonSerializer.Deserialize<ExportCheckEvidence>(store.Bytes(job,release.ExportRecord.Id),ControlJson.Options)??throw new ControlException("CONNECTION_CHECKS","Retained output check evidence is unreadable.",409);
   // Checks must be error-free and bind both the current source hash and the printer artifact's
   // exact hash.
   if(release.Delivery.HasErrors||release.Delivery.SourceChecks.SourceSha256!=source.Sha256||release.Delivery.OutputChecks.SourceSha256!=artifact.Sha256)throw new ControlException("CONNECTION_CHECKS","Retained checks contain errors or do not bind these exact source/output bytes. Export and inspect again.",409);
   // Because && binds before ||, this fails when warnings exist without AcceptWarnings, or when
   // unchecked items exist without AcceptNotChecked.
   if(release.Delivery.Issues.Any(i=>i.Outcome==CheckOutcome.Warning)&&!evidence.AcceptWarnings||release.Delivery.Issues.Any(i=>i.Outcome==CheckOutcome.NotChecked)&&!evidence.AcceptNotChecked)throw new ControlException("CONNECTION_CHECKS","Retained output includes findings without recorded acceptance. Export and review again.",409);
   // The printer PDF must have exactly one page per planned sheet; 8 sheets and 7 pages is
   // rejected.
   var printer=PdfJob.FromBytes(release.PdfBytes,"retained-printer.pdf");if(printer.Pages.Count!=plan.Sheets.Count)throw new ControlException("CONNECTION_OUTPUT","Retained printer PDF page count does not match the planned output forms. Export the current complete layout.",409);
   output=new ProductionExchangeOutput(artifact.Id,artifact.Sha256,artifact.Bytes,printer.Pages.Count,release.ExportRecord.Id,release.ExportRecord.Sha256,evidence.AcceptWarnings,evidence.AcceptNotChecked,evidence.AcceptanceReason);
  }
  // Inputs are non-null here after the earlier check; output stays null when no printer artifact
  // was named.
  var record=ProductionExchange.Create(plan,source.Sha256,inputs!,store.VerifiedWorkspaceId(),job.Id,job.Revision,output);
  cancellation.ThrowIfCancellationRequested();return record;
 }
 private object PreviewConnection(ConnectionPreviewArgs args,CancellationToken cancellation)
 {
  // ExpectedRevision is optional for preview; when null any current revision is used.
  var job=store.Get(args.JobId);if(args.ExpectedRevision is not null&&args.ExpectedRevision!=job.Revision)throw new ControlException("REVISION_CONFLICT","Read the current revision and preview the connection record again.",409);
  var record=ConnectionContext(job,args.Inputs,args.PrinterArtifactId,cancellation);return new{jobId=job.Id,revision=job.Revision,exchange=record,reviewFingerprint=record.ReviewFingerprint,canExport=record.CanExport,findings=record.Findings,notice="PRIVATE / INTERNAL planning exchange for ClickSafe or SetFlow. Contains entered costs, machine limits, host/account/queue references and optional finishing assumptions. No credentials, network request, queue submission, device discovery, measured billing, production release, physical-sheet completion or recipient acknowledgement. The named target has not accepted this contract."};
 }
 private SuiteJob ExportConnection(ConnectionExportArgs args,CancellationToken cancellation)
 {
  return store.Mutate(args.JobId,args.ExpectedRevision,args.IdempotencyKey,JobStore.Fingerprint("connections.export",args),"connections.export",edit=>
  {
   // The record is rebuilt from the expected revision, and its fingerprint must equal the one the
   // caller acknowledged, so any change since preview that alters the fingerprint aborts before
   // anything is written.
   var job=store.Revision(args.JobId,args.ExpectedRevision);var record=ConnectionContext(job,args.Inputs,args.PrinterArtifactId,cancellation);if(!args.ReviewAcknowledged||args.ReviewFingerprint!=record.ReviewFingerprint)throw new ControlException("CONNECTION_REVIEW","Preview this exact input revision, routing references and assumptions, then acknowledge its review fingerprint. Nothing was exported.",409);
   // Blocked records fail with 409 and carry the findings so the caller can see each problem.
   if(!record.CanExport)throw new ControlException("CONNECTION_BLOCKED","Resolve the exchange errors before exporting; review each problem and remedy from connections.preview.",409,record.Findings);
   var bytes=ProductionExchange.Bytes(record);cancellation.ThrowIfCancellationRequested();
   // The file name comes from the lower-cased target name, so a target named Foo yields
   // foo-production-exchange.json.
   edit.Add(record.Assumptions!.Connection.Target.ToString().ToLowerInvariant()+"-production-exchange.json","production-exchange","application/json",bytes);
   edit.Explain("Reviewed private planning exchange retained for "+record.Assumptions.Connection.Target.ToString()+". No host contacted, queue submission, billing measurement, physical printing or recipient acknowledgement.");
  },cancellation);
 }
}
