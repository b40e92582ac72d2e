/*
 * Turns one to eight checked PDF inputs into a reviewed combined document, then into an exported
 * package. Open loads each attachment and Validate enforces the count, text and size limits.
 * Prepare then assigns page positions, builds the PDF through DocumentTools and rechecks its
 * navigation before returning a Review. The Review carries a fingerprint of the sources, their
 * order and the settings, and SavePackage writes nothing unless the same inputs still produce that
 * fingerprint. SaveProject and OpenProject round-trip the inputs through a zip whose layout
 * OpenProject checks strictly.
 */
using System.IO.Compression; using System.Security.Cryptography; using System.Text.Json; using DesktopInterchange; using RenraVik.Core;
namespace RenraVik.Pdf;
/// <summary>
/// AcknowledgeLoss must be true, or Prepare throws after gathering its findings. FirstNumber is the
/// printed number of physical page 1.
/// </summary>
public static class IndexedBundle{public record Options(string Title="Document bundle",string Prefix="B",int FirstNumber=1,bool AttachmentCovers=false,bool AcknowledgeLoss=false);
public record Input(string Id,string Title,PdfJob Document);
/// <summary>
/// Pages are physical positions in the combined PDF, counted from 1, where page 1 is the index.
/// CoverPage is null when covers are off.
/// </summary>
public record Entry(int Order,string Id,string Title,string SourceSha256,int SourcePages,int? CoverPage,int ContentStartPage,int LastPage,string EntryReference,string ContentReference,string LastReference);
/// <summary>
/// Column order follows Entry's fields, and a missing cover page becomes an empty cell.
/// </summary>
public static Table ManifestTable(Review review)=>new(new[]{"Order","Id","Title","SourceSha256","SourcePages","CoverPage","ContentStartPage","LastPage","EntryReference","ContentReference","LastReference"},review.Entries.Select(x=>new[]{x.Order.ToString(),x.Id,x.Title,x.SourceSha256,x.SourcePages.ToString(),x.CoverPage?.ToString()??"",x.ContentStartPage.ToString(),x.LastPage.ToString(),x.EntryReference,x.ContentReference,x.LastReference}).ToList());
public record SourceRecord(string Id,string Title,string File,string Sha256,int Pages);
public record ProjectRecord(int Version,Options Settings,SourceRecord[] Sources);
/// <summary>
/// Copies the PDF bytes, entries and findings on construction and again on every read, so callers
/// cannot alter a reviewed result. Pages is derived from the entries, not from the PDF: one index
/// page plus each source's pages, plus one cover each when covers are on. For example, sources of
/// 8, 16 and 11 pages with covers give 1+9+17+12 = 39. Sha256 is recomputed from the held bytes on
/// each call.
/// </summary>
public sealed class Review{private readonly byte[] bytes;private readonly Entry[] entryCopy;private readonly string[] findingCopy;public Review(Options settings,Entry[] entries,string[] findings,string fingerprint,byte[] pdf){bytes=pdf.ToArray();Settings=settings;entryCopy=entries.ToArray();findingCopy=findings.ToArray();Fingerprint=fingerprint;}public Options Settings{get;}public Entry[] Entries=>entryCopy.ToArray();public string[] Findings=>findingCopy.ToArray();public string Fingerprint{get;}public byte[] Pdf=>bytes.ToArray();public string Sha256=>Convert.ToHexString(SHA256.HashData(bytes));public int Pages=>1+Entries.Sum(x=>x.SourcePages+(Settings.AttachmentCovers?1:0));}
/// <summary>
/// Only the extension and file size are checked here. The title falls back to the file name without
/// its extension.
/// </summary>
public static Input Open(string path,string id,string? title=null){if(!Path.GetExtension(path).Equals(".pdf",StringComparison.OrdinalIgnoreCase))throw new LayoutException("Unsupported attachment: "+Path.GetFileName(path)+". This module accepts PDF only. Convert other formats explicitly using their authoring application, review the result, then add its PDF.");var fi=new FileInfo(path);if(fi.Length>32L*1024*1024)throw new LayoutException("Each PDF snapshot is limited to 32 MiB.");return new(id,title??Path.GetFileNameWithoutExtension(path),PdfJob.Open(path));}
/// <summary>
/// Hashes the JSON of the settings and of each source's ID, title and content hash in list order,
/// so reordering, renaming or changing any option gives a new fingerprint.
/// </summary>
public static string Fingerprint(IReadOnlyList<Input> sources,Options options)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new{options,sources=sources.Select(x=>new{x.Id,x.Title,x.Document.Sha256})})));
/// <summary>
/// The printed number is FirstNumber plus the zero-based physical page, padded to at least six
/// digits. Prefix "B", FirstNumber 1 and page 2 give "B-000002"; prefix "ARC", FirstNumber 101 and
/// page 1 give "ARC-000101".
/// </summary>
public static string Reference(Options o,int physicalPage)=>o.Prefix+"-"+(o.FirstNumber+physicalPage-1).ToString("D6",System.Globalization.CultureInfo.InvariantCulture);
/// <summary>
/// ID uniqueness uses case-sensitive string equality, so "a" and "A" both pass.
/// </summary>
public static void Validate(IReadOnlyList<Input> sources,Options o){if(sources.Count is<1 or>8||sources.Select(x=>x.Id).Distinct().Count()!=sources.Count)throw new LayoutException("Choose one to eight PDF snapshots with unique IDs.");if(sources.Any(x=>string.IsNullOrWhiteSpace(x.Id)||x.Id.Length>60||string.IsNullOrWhiteSpace(x.Title)||x.Title.Length>100||x.Title.Any(char.IsControl)))throw new LayoutException("Each source needs a unique ID and printable title of 1–100 characters.");if(string.IsNullOrWhiteSpace(o.Title)||o.Title.Length>100||o.Title.Any(char.IsControl)||string.IsNullOrWhiteSpace(o.Prefix)||o.Prefix.Length>12||o.Prefix.Any(c=>char.IsControl(c)||char.IsWhiteSpace(c)))throw new LayoutException("Use a printable title up to 100 characters and a short reference prefix without spaces (1–12 characters).");if(sources.Any(x=>x.Document.ByteLength>32L*1024*1024)||sources.Sum(x=>x.Document.ByteLength)>128L*1024*1024||sources.Sum(x=>x.Document.Pages.Count)>1000)throw new LayoutException("Limit: 32 MiB per PDF, 128 MiB total snapshots and 1,000 source pages.");if(o.FirstNumber<1||o.FirstNumber>999000)throw new LayoutException("First printed reference must be 1–999000.");}
/// <summary>
/// Findings are built for every source before the acknowledgement check, so navigation is inspected
/// even when the call then throws. Counting starts at physical page 2 because page 1 is the index.
/// </summary>
public static Review Prepare(IReadOnlyList<Input> sources,Options settings,CancellationToken cancellation=default,IProgress<int>? progress=null){Validate(sources,settings);cancellation.ThrowIfCancellationRequested();progress?.Report(0);var findings=sources.SelectMany(x=>{var navInspection=DocumentNavigation.Inspect(x.Document,cancellation,true);return new[]{$"{x.Title}: {x.Document.Pages.Count} pages; {navInspection.BookmarkCount} bookmarks; {navInspection.LinkCount} links. Original document navigation, labels, annotations/forms and signatures are not preserved in the combined proof."};}).ToArray();if(!settings.AcknowledgeLoss)throw new LayoutException("Review required: the combined PDF rebuilds navigation and numbering, excludes source annotations/forms, and adds visible footer references which may overlap existing artwork. Original PDF snapshots are retained unchanged. Confirm this scope before preparing.");var entries=new List<Entry>();int physical=2;
// Each source optionally takes a cover page, then its own pages follow, and physical ends one past
// its last page. With covers off and sources of 12 and 19 pages, the first runs 2–13 and the
// second 14–32. EntryReference points at the cover when there is one, else at the first content
// page.
for(int i=0;i<sources.Count;i++){var s=sources[i];int? cover=settings.AttachmentCovers?physical++:null;int start=physical;physical+=s.Document.Pages.Count;entries.Add(new(i+1,s.Id,s.Title,s.Document.Sha256,s.Document.Pages.Count,cover,start,physical-1,Reference(settings,cover??start),Reference(settings,start),Reference(settings,physical-1)));}
// The rebuilt PDF must have exactly physical-1 pages, one bookmark per source and one link per
// source on the index page, or nothing is returned.
byte[] pdf=DocumentTools.BuildIndexedBundle(sources,settings,entries,cancellation,progress);cancellation.ThrowIfCancellationRequested();var output=PdfJob.FromBytes(pdf,"indexed-bundle.pdf");var outputInspection=DocumentNavigation.Inspect(output,cancellation,true);if(output.Pages.Count!=physical-1||outputInspection.Bookmarks.Length!=sources.Count||outputInspection.Links.Count(x=>x.Page==1)!=sources.Count)throw new LayoutException("Generated navigation failed its output check; no result was published.");progress?.Report(100);return new(settings,entries.ToArray(),findings,Fingerprint(sources,settings),pdf);}
/// <summary>
/// Writes to a uniquely named .partial file and moves it into place without overwriting, so a
/// cancelled or failed save leaves nothing at path. The finally block removes the partial file,
/// which no longer exists after a successful move. Sources go to sources/01.pdf, sources/02.pdf and
/// so on in list order, which OpenProject requires.
/// </summary>
public static void SaveProject(string path,IReadOnlyList<Input> sources,Options settings,CancellationToken token=default){Validate(sources,settings);if(File.Exists(path))throw new LayoutException("Choose a new .renravikbundle project filename; existing projects are protected.");if(!path.EndsWith(".renravikbundle",StringComparison.OrdinalIgnoreCase))throw new LayoutException("Use .renravikbundle for the versioned editable snapshot project.");string temp=path+"."+Guid.NewGuid().ToString("N")+".partial";try{using(FileStream output=new(temp,FileMode.CreateNew,FileAccess.Write))using(ZipArchive zip=new(output,ZipArchiveMode.Create)){List<SourceRecord> source=new();for(int i=0;i<sources.Count;i++){token.ThrowIfCancellationRequested();Input input=sources[i];string file="sources/"+(i+1).ToString("D2")+".pdf";using(Stream s=zip.CreateEntry(file).Open())s.Write(input.Document.SourceBytes());source.Add(new(input.Id,input.Title,file,input.Document.Sha256,input.Document.Pages.Count));}using(Stream s=zip.CreateEntry("project.json").Open())JsonSerializer.Serialize(s,new ProjectRecord(1,settings,source.ToArray()));}token.ThrowIfCancellationRequested();File.Move(temp,path,false);}finally{if(File.Exists(temp))File.Delete(temp);}} 
/// <summary>
/// Accepts only version 1 with one to eight sources and exactly one zip entry per source plus
/// project.json, with no repeated names. Each source must sit at its numbered path, keep within 32
/// MiB each and 128 MiB in total by uncompressed length, and reproduce its recorded hash and page
/// count. Validate then reapplies the remaining rules.
/// </summary>
public static(Input[] Sources,Options Settings) OpenProject(string path){if(new FileInfo(path).Length>140L*1024*1024)throw new LayoutException("Project exceeds 140 MiB.");using ZipArchive zip=ZipFile.OpenRead(path);var entry=zip.GetEntry("project.json")??throw new LayoutException("Project metadata missing.");if(entry.Length>32L*1024)throw new LayoutException("Project metadata too large.");using Stream s=entry.Open();var p=JsonSerializer.Deserialize<ProjectRecord>(s)??throw new LayoutException("Invalid project.");if(p.Version!=1||p.Settings==null||p.Sources==null||p.Sources.Length is<1 or>8||zip.Entries.Count!=p.Sources.Length+1||zip.Entries.Select(x=>x.FullName).Distinct().Count()!=zip.Entries.Count)throw new LayoutException("Unsupported or ambiguous snapshot project.");var result=new List<Input>();long total=0;for(int i=0;i<p.Sources.Length;i++){var r=p.Sources[i];if(r.File!="sources/"+(i+1).ToString("D2")+".pdf")throw new LayoutException("Unsafe or unexpected project source path.");var e=zip.GetEntry(r.File)??throw new LayoutException("Embedded PDF missing.");total+=e.Length;if(e.Length>32L*1024*1024||total>128L*1024*1024)throw new LayoutException("Embedded source size limit exceeded.");using Stream x=e.Open();using MemoryStream ms=new();x.CopyTo(ms);var pdf=PdfJob.FromBytes(ms.ToArray(),r.File);if(pdf.Sha256!=r.Sha256||pdf.Pages.Count!=r.Pages)throw new LayoutException("Embedded PDF hash/page count mismatch.");result.Add(new(r.Id,r.Title,pdf));}Validate(result,p.Settings);return(result.ToArray(),p.Settings);}
/// <summary>
/// The fingerprint check ties the review to the sources and settings passed here, so the exported
/// originals and project match what was reviewed. Everything is written into a sibling temporary
/// folder first.
/// </summary>
public static void SavePackage(Review review,IReadOnlyList<Input> sources,Options settings,string folder,CancellationToken token=default,IProgress<int>? progress=null){Licensing.Require(LicenceTier.Plus,"Indexed PDF / attachment package export");if(review.Fingerprint!=Fingerprint(sources,settings))throw new LayoutException("Sources/order/settings changed after review. Prepare again.");if(Directory.Exists(folder)||File.Exists(folder))throw new LayoutException("Choose a new output folder; existing files are protected.");string temp=folder+".partial-"+Guid.NewGuid().ToString("N");Directory.CreateDirectory(temp);try{token.ThrowIfCancellationRequested();File.WriteAllBytes(Path.Combine(temp,"bundle.pdf"),review.Pdf);var files=new List<string>{Path.Combine(temp,"bundle.pdf")};
 // Progress runs from 20 to 60 using integer division; with three sources it reports 33, 46 and
 // 60.
 for(int i=0;i<sources.Count;i++){token.ThrowIfCancellationRequested();string f=Path.Combine(temp,"attachment-"+(i+1).ToString("D2")+".pdf");File.WriteAllBytes(f,sources[i].Document.SourceBytes());files.Add(f);progress?.Report(20+40*(i+1)/sources.Count);}
 // bundlePages comes from Review.Pages, derived from the entries, while bundleSha256 hashes the
 // actual PDF bytes.
 string manifest=Path.Combine(temp,"bundle-manifest.json");File.WriteAllText(manifest,JsonSerializer.Serialize(new{version=1,review.Settings,review.Entries,review.Findings,review.Fingerprint,bundleSha256=review.Sha256,bundlePages=review.Pages},new JsonSerializerOptions{WriteIndented=true}));files.Add(manifest);
 Tabular.WriteCsv(Path.Combine(temp,"bundle-manifest.csv"),ManifestTable(review));Tabular.WriteXlsx(Path.Combine(temp,"bundle-manifest.xlsx"),ManifestTable(review));
 // The archive gets only the files gathered in files: the combined PDF, the original attachments
 // and the JSON manifest, not the CSV or spreadsheet.
 DeliveryBundle.Save(Path.Combine(temp,"attachments.zip"),files,review.Sha256,"Reviewed ordered bundle plus exact original PDF snapshots; no automatic sending");
 // The move is retried up to five times, waiting 100 to 500 ms, only on IOException and only while
 // the target folder still does not exist. Any failure deletes the temporary folder and rethrows.
 token.ThrowIfCancellationRequested();SaveProject(Path.Combine(temp,"editable.renravikbundle"),sources,settings,token);progress?.Report(90);token.ThrowIfCancellationRequested();for(int attempt=0;;attempt++){try{Directory.Move(temp,folder);break;}catch(IOException) when(attempt<5&&!Directory.Exists(folder)){Thread.Sleep(100*(attempt+1));}}progress?.Report(100);}catch{if(Directory.Exists(temp))Directory.Delete(temp,true);throw;}}
/// <summary>
/// Example 2 gives its first source a numeric-looking ID and a title containing quotes and a
/// non-ASCII letter.
/// </summary>
public static(Input[] Sources,Options Settings) Example(int index){if(index is<0 or>2)throw new LayoutException("Choose an example.");var inputs=(index==0?new[]{12,19}:index==1?new[]{8,16,11}:new[]{7,13,17,9}).Select((n,i)=>new Input("source-"+(i+1),new[]{"Meeting papers","Attachment review","Archive schedule"}[index]+" / "+(i+1),DocumentTools.Sample(n,210,297,"synthetic-"+i+".pdf"))).ToArray();if(index==2)inputs[0]=inputs[0] with{Id="0001",Title="0001 — Müller, \"Archive\""};
 // Only example 1 turns on cover pages and only example 2 starts numbering at 101. Every example
 // sets AcknowledgeLoss so that Prepare can run.
 return(inputs,new(new[]{"Board meeting pack","Ordered attachment pack","Archive reference bundle"}[index],new[]{"BOARD","ATT","ARC"}[index],index==2?101:1,index==1,true));}
}
