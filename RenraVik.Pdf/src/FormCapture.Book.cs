/*
 * Keeps an immutable, revision-numbered book of capture templates, unreviewed drafts, committed
 * records and a change history, and turns it into JSON and tables. Every edit passes through
 * Change, which checks the caller's revision and validates both the old and the new book. It also
 * bumps the revision and appends one history entry, so either a failing edit throws or a fully
 * valid new book is returned. Validate enforces the invariants that the other methods rely on:
 * unique identities, unique template hashes, one live item per source key, and field values
 * matching their template.
 */
using System.Globalization;
using System.Text.Json;
using RenraVik.Core;
using DesktopInterchange;

namespace RenraVik.Pdf;
public static class FormCapture {
 /// <summary>
 /// Column order matches the row array built in Table.
 /// </summary>
 public static readonly string[] Headers={"RecordId","TemplateSHA256","Template","SourceSHA256","Source","Page","CommittedUTC","ReviewState","Confidence","Field","Kind","Value","RawOCR"};
 public const int MaxRecords=1000, MaxBytes=64*1024*1024;
 public static string Id()=>Guid.NewGuid().ToString("N");
 /// <summary>
 /// Version 1, a fresh identity, revision 0 and four empty arrays.
 /// </summary>
 public static FormCaptureBook Empty()=>new(1,Id(),0,[],[],[],[]);
 /// <summary>
 /// DoesNotReturnIf(false) lets nullable analysis treat the condition as true after the call.
 /// </summary>
 static void Need([System.Diagnostics.CodeAnalysis.DoesNotReturnIf(false)]bool ok,string message){if(!ok)throw new LayoutException(message);}
 /// <summary>
 /// Null always fails, and the length limit is inclusive; when required is set, blank or whitespace
 /// text also fails.
 /// </summary>
 static bool Text(string? s,int max,bool required=false)=>s is not null&&s.Length<=max&&(!required||!string.IsNullOrWhiteSpace(s));
 /// <summary>
 /// Template hash, then either "manual:" and the reference, or the upper-cased source hash and page
 /// number; e.g. manual reference A1 gives hash:manual:A1.
 /// </summary>
 public static string SourceKey(CaptureTemplate t,OcrSearchPage? page,string manual)=>DataCapture.Hash(t)+":"+(page is null?"manual:"+manual:page.SourceSha256.ToUpperInvariant()+":"+page.Number);
 /// <summary>
 /// Blank values are accepted except on required fields, and kinds other than Decimal and Date pass
 /// unchanged. Decimals allow only a sign and a dot, and are rewritten in invariant form, so
 /// "+01.50" becomes "1.50". Dates must be exactly yyyy-MM-dd.
 /// </summary>
 public static FormCaptureValue Value(CaptureField f,string raw,string value,CaptureTemplate t){Need(Text(raw,10000)&&Text(value,10000),"Capture values exceed 10000 characters.");string issue="",normal=value;if(string.IsNullOrWhiteSpace(value)){if(f.Required)issue="Required value missing";}else if(f.Kind==CaptureKind.Decimal){if(decimal.TryParse(value,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var d))normal=d.ToString(CultureInfo.InvariantCulture);else issue="Enter a decimal using a dot and no thousands separators.";}else if(f.Kind==CaptureKind.Date){if(DateOnly.TryParseExact(value,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var d))normal=d.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);else issue="Enter a date as YYYY-MM-DD.";}return new(f.Name,raw,normal,issue);}
 /// <summary>
 /// One identity set spans drafts, records and history, so no identity repeats anywhere in the
 /// book. Drafts and active records share one source set, while retracted records are skipped. As a
 /// result, retracting frees a source key, and restoring fails if a draft or another active record
 /// has since claimed it.
 /// </summary>
 public static void Validate(FormCaptureBook b){Need(b is not null&&b.Version==1&&Guid.TryParseExact(b.Identity,"N",out _)&&b.Revision>=0&&b.Templates is not null&&b.Drafts is not null&&b.Records is not null&&b.History is not null,"Unsupported form database snapshot.");Need(b.Templates.Length<=100&&b.Drafts.Length<=100&&b.Records.Length<=MaxRecords&&b.History.Length<=10000,"Form database record or template limit exceeded.");var templates=new HashSet<string>();foreach(var t in b.Templates){DataCapture.Validate(t);Need(templates.Add(DataCapture.Hash(t)),"Duplicate template versions are held.");}var ids=new HashSet<string>();var sources=new HashSet<string>();foreach(var d in b.Drafts){Need(d is not null&&Guid.TryParseExact(d.Id,"N",out _)&&ids.Add(d.Id),"Record identities must be valid and unique.");CheckFields(d.Template,d.Page,d.ManualReference,d.Values,d.Reviewed,templates);Need(sources.Add(SourceKey(d.Template,d.Page,d.ManualReference)),"Duplicate source, page and template combination.");}foreach(var r in b.Records){Need(r is not null&&Guid.TryParseExact(r.Id,"N",out _)&&ids.Add(r.Id)&&r.CommittedUtc.Offset==TimeSpan.Zero&&r.CommittedUtc.Year>=2000&&r.CommittedUtc.Year<=2190,"Invalid committed record identity or time.");CheckFields(r.Template,r.Page,r.ManualReference,r.Values,true,templates);Need(r.SourceKey==SourceKey(r.Template,r.Page,r.ManualReference),"Committed source identity differs from its retained source.");if(r.Active)Need(sources.Add(r.SourceKey),"Duplicate source, page and template combination.");}foreach(var e in b.History)Need(e is not null&&Guid.TryParseExact(e.Id,"N",out _)&&ids.Add(e.Id)&&e.At.Offset==TimeSpan.Zero&&e.At.Year>=2000&&e.At.Year<=2190&&Text(e.Kind,100,true)&&Text(e.RecordId,100)&&Text(e.Detail,2000),"Invalid form database history.");}
 public static void Expected(FormCaptureBook b,long revision){Validate(b);Need(b.Revision==revision,"Database changed; inspect its current revision before editing.");}
 /// <summary>
 /// The new book always gets the current revision plus one and one history entry, and is then
 /// revalidated. Any broken invariant therefore throws and leaves the caller's book unchanged.
 /// </summary>
 static FormCaptureBook Change(FormCaptureBook b,FormCaptureBook next,long revision,string kind,string record,string detail){Expected(b,revision);next=next with{Revision=b.Revision+1,History=[.. b.History,new(Id(),DateTimeOffset.UtcNow,kind,record,detail)]};Validate(next);return next;}
 public static FormCaptureBook SaveTemplate(FormCaptureBook b,CaptureTemplate t,long revision){DataCapture.Validate(t);var next=b with{Templates=[.. b.Templates,t]};return Change(b,next,revision,"Template","",t.Name);}
 /// <summary>
 /// Validate keeps template hashes unique, so at most one template can match.
 /// </summary>
 public static CaptureTemplate Template(FormCaptureBook b,string hash)=>b.Templates.SingleOrDefault(t=>DataCapture.Hash(t)==hash)??throw new LayoutException("Choose a retained template version.");
 /// <summary>
 /// Every field starts empty, so required fields begin with an issue. The reference is checked only
 /// by the validation inside Change: it must be nonblank and at most 200 characters.
 /// </summary>
 public static FormCaptureBook Manual(FormCaptureBook b,string templateHash,string reference,long revision){var t=Template(b,templateHash);var d=new FormCaptureDraft(Id(),t,null,reference,[..t.Fields.Select(f=>Value(f,"","",t))],false);var next=b with{Drafts=[.. b.Drafts,d]};return Change(b,next,revision,"Manual",d.Id,reference);}
 /// <summary>
 /// Word boxes are scaled from page units to template millimetres: a 210 mm template on a page 2100
 /// wide gives sx 0.1, so a word at X 500 lands at 50 mm. Extracted values are paired with template
 /// fields by position, and the names are checked later by Validate.
 /// </summary>
 public static FormCaptureBook Propose(FormCaptureBook b,string templateHash,OcrSearchProject ocr,long revision){OcrSearch.Validate(ocr);var t=Template(b,templateHash);Need(ocr.Pages.Length!=0,"OCR returned no pages.");var drafts=ocr.Pages.Select(p=>{double sx=t.WidthMm/p.Width,sy=t.HeightMm/p.Height;var page=new RecognizedPage(p.Number-1,p.RawText,p.Words.Select(w=>new RecognizedWord(w.Text,w.X*sx,w.Y*sy,w.Width*sx,w.Height*sy)).ToArray(),p.TextAngle);var rec=DataCapture.Extract(t,page,p.SourceSha256,p.SourceSha256,p.SourceName,p.Number);return new FormCaptureDraft(Id(),t,p,"",rec.Values.Select((v,i)=>Value(t.Fields[i],v.Raw,v.Value,t)).ToArray(),false);}).ToArray();var next=b with{Drafts=[.. b.Drafts,.. drafts]};return Change(b,next,revision,"OCR","",ocr.Pages.Length+" unreviewed page proposals; confidence unavailable");}
 /// <summary>
 /// The raw text is kept and only the typed value is replaced and rechecked. If reviewed is set
 /// while any field still has an issue, the validation inside Change throws, so only unreviewed
 /// corrections may carry issues.
 /// </summary>
 public static FormCaptureBook Review(FormCaptureBook b,string draftId,IReadOnlyDictionary<string,string> values,bool reviewed,long revision){var d=b.Drafts.SingleOrDefault(a=>a.Id==draftId)??throw new LayoutException("Select a current proposal.");Need(values.Count==d.Values.Length&&values.Keys.Order(StringComparer.Ordinal).SequenceEqual(d.Values.Select(v=>v.Field).Order(StringComparer.Ordinal)),"Supply exactly the fields belonging to this proposal.");var next=d with{Reviewed=reviewed,Values=[.. d.Values.Select((v,i)=>Value(d.Template.Fields[i],v.Raw,values[v.Field],d.Template))]};return Change(b,b with{Drafts=[.. b.Drafts.Select(x=>x.Id==draftId?next:x)]},revision,"Review",draftId,reviewed?"Explicitly reviewed values":"Unreviewed corrections");}
 /// <summary>
 /// The draft leaves Drafts and comes back as a record with a new identity and the current UTC
 /// time, so its source key moves from the draft to the record.
 /// </summary>
 public static FormCaptureBook Commit(FormCaptureBook b,string draftId,long revision){var d=b.Drafts.SingleOrDefault(a=>a.Id==draftId)??throw new LayoutException("Select a current proposal.");Need(d.Reviewed&&d.Values.All(v=>v.Issue.Length==0),"Explicit review and valid required values are needed before database commit.");var rec=new FormCaptureRecord(Id(),SourceKey(d.Template,d.Page,d.ManualReference),d.Template,d.Page,d.ManualReference,d.Values,DateTimeOffset.UtcNow,true);return Change(b,b with{Drafts=[.. b.Drafts.Where(x=>x.Id!=draftId)],Records=[.. b.Records,rec]},revision,"Commit",rec.Id,"Accepted reviewed record");}
 /// <summary>
 /// Throws if the record is missing or already in the requested state. Values are never removed;
 /// only the Active flag changes.
 /// </summary>
 public static FormCaptureBook SetActive(FormCaptureBook b,string id,bool active,long revision){Need((b.Records.SingleOrDefault(r=>r.Id==id)??throw new LayoutException("Select a committed record.")).Active!=active,"Record already has the requested active state.");return Change(b,b with{Records=b.Records.Select(r=>r.Id!=id?r:r with{Active=active}).ToArray()},revision,active?"Restore":"Retract",id,"Original values retained in database history");}
 public static FormCaptureBook DeleteDraft(FormCaptureBook b,string id,long revision){Need(b.Drafts.Any(d=>d.Id==id),"Select a current proposal.");return Change(b,b with{Drafts=[.. b.Drafts.Where(d=>d.Id!=id)]},revision,"Discard",id,"Uncommitted proposal discarded");}
 /// <summary>
 /// Drafts come from the target, while records and history stay as they are now. Templates are the
 /// target's plus every template used by current records, deduplicated by hash, so committed
 /// records still find their template.
 /// </summary>
 public static FormCaptureBook RestoreWorking(FormCaptureBook current,FormCaptureBook target,long revision){Validate(target);Need(current.Identity==target.Identity,"Working history belongs to another database.");return Change(current,current with{Templates=target.Templates.Concat(current.Records.Select(r=>r.Template)).DistinctBy(DataCapture.Hash).ToArray(),Drafts=target.Drafts},revision,"Working restore","","Proposal/template history restored; committed records retained");}
 /// <summary>
 /// The size cap applies to the encoded bytes, and the book is validated before it is encoded.
 /// </summary>
 public static byte[] Serialize(FormCaptureBook b){Validate(b);var bytes=JsonSerializer.SerializeToUtf8Bytes(b);Need(bytes.Length<=MaxBytes,"Form database snapshot exceeds 64 MiB.");return bytes;}
 /// <summary>
 /// The size is checked before parsing, and the result is validated, so a loaded book holds the
 /// same invariants as one that was edited.
 /// </summary>
 public static FormCaptureBook Read(byte[] bytes){Need(bytes.Length<=MaxBytes,"Form database snapshot exceeds 64 MiB.");var b=JsonSerializer.Deserialize<FormCaptureBook>(bytes)??throw new LayoutException("Unsupported form database snapshot.");Validate(b);return b;}
 /// <summary>
 /// Emits one row per field of each active record, and the field kind is found by index in the
 /// record's template. ReviewState is always Reviewed, because only reviewed drafts can be
 /// committed.
 /// </summary>
 public static Table Table(FormCaptureBook b){Validate(b);return new(Headers,[.. b.Records.Where(r=>r.Active).SelectMany(r=>r.Values.Select((v,i)=>new[]{r.Id,DataCapture.Hash(r.Template),r.Template.Name,r.Page?.SourceSha256??"",r.Page?.SourceName??r.ManualReference,r.Page?.Number.ToString(CultureInfo.InvariantCulture)??"",r.CommittedUtc.ToString("O"),"Reviewed",r.Page is null?"Not applicable — manual":"Unavailable — OCR",v.Field,r.Template.Fields[i].Kind.ToString(),v.Value,v.Raw}))]);}
 /// <summary>
 /// Rows are grouped by DraftId, and each group must name every field of its draft exactly once.
 /// Each group's Review is passed the running book's own revision, so the revision rises by one per
 /// group. The caller's revision is compared with the original book.
 /// </summary>
 public static FormCaptureBook ImportReview(FormCaptureBook b,Table table,bool reviewed,long revision){Need(table.Headers.SequenceEqual(["DraftId","Field","Value"])&&table.Rows.All(r=>r.Length==3),"Review import needs DraftId, Field and Value columns.");var next=b;var groups=table.Rows.GroupBy(r=>r[0]).ToArray();Need(groups.Length>0,"Review import is empty.");foreach(var g in groups){Need(g.Select(r=>r[1]).Distinct(StringComparer.Ordinal).Count()==g.Count(),"Duplicate review fields are held.");next=Review(next,g.Key,g.ToDictionary(r=>r[1],r=>r[2]),reviewed,next.Revision);}Expected(b,revision);return next;}
 /// <summary>
 /// Produces the same three columns that ImportReview requires, so drafts can be exported, edited
 /// and imported again.
 /// </summary>
 public static Table DraftTable(FormCaptureBook b)=>new(["DraftId","Field","Value"],[.. b.Drafts.SelectMany(d=>d.Values.Select(v=>new[]{d.Id,v.Field,v.Value}))]);
 /// <summary>
 /// Field names must equal the template's field names in the same order. The page is validated as
 /// page 1 of a one-page search project, and its real number is then limited to 1 through 40
 /// separately. Each stored value must equal what Value would produce now, so the stored value and
 /// issue always match the current rules.
 /// </summary>
 static void CheckFields(CaptureTemplate t,OcrSearchPage? page,string reference,FormCaptureValue[]? values,bool reviewed,HashSet<string> templates){DataCapture.Validate(t);Need(templates.Contains(DataCapture.Hash(t))&&values is not null&&values.Length==t.Fields.Length&&values.Select(v=>v.Field).SequenceEqual(t.Fields.Select(f=>f.Name)),"Record fields must match a retained template version.");Need(Text(reference,200,page is null),"Manual records need a nonempty reference of at most 200 characters.");if(page is not null){var one=page with{Number=1};OcrSearch.Validate(new(1,Id(),0,[one],[]));Need(page.Number is >=1 and <=40,"Captured page number is outside the supported range.");}foreach(var(v,f)in values.Zip(t.Fields)){Need(v is not null&&Text(v.Raw,10000)&&Text(v.Value,10000)&&Text(v.Issue,MaxRecords),"Invalid capture field value.");var revalidated=Value(f,v.Raw,v.Value,t);Need(revalidated.Value==v.Value&&revalidated.Issue==v.Issue,"Field validation state is stale; review the typed values.");if(reviewed)Need(v.Issue.Length==0,"Resolve every field issue before accepting this record.");}}
}
