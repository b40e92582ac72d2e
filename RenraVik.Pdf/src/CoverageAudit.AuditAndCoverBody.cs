/*
 * Measures ink coverage and assembles covered booklets. RunAsync runs preflight once, then renders
 * each page to plate rasters through GhostscriptInkProof and reduces every plate's bytes to a mean
 * tint and a marked area. Projects bundle the PDF bytes with render and check settings, and every
 * load re-verifies the bytes against the stored hash. Table flattens a report into nine-column
 * rows for CSV and Excel, while JSON keeps the report as it is. CoverBodyAssembly checks that
 * cover leaves match the body page size, pads the body to a multiple of four and places the cover
 * leaves around it.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using RenraVik.Core;
namespace RenraVik.Pdf;
public static class CoverageAudit{
 /// <summary>
 /// Carried into every report and written as the first table row, so exported figures always travel
 /// with their interpretation.
 /// </summary>
 public const string Notice="Coverage is measured from actual composited 8-bit plate rasters over the full MediaBox at the recorded DPI and colour condition. Mean tint is sum of plate bytes /255/pixel count ×100; marked area counts bytes greater than zero. Mean process TAC sums the four process means. Spot plates are separate. Values depend on raster resolution, profile and overprint; not ink volume, press cost, press approval or PDF/X certification. Preflight NotChecked entries remain separate from measured coverage.";
 /// <summary>
 /// Invariant culture with up to eight decimals and no trailing zeros, e.g. 12.5 gives "12.5" and
 /// 1/3 gives "0.33333333".
 /// </summary>
 static string N(double n)=>n.ToString("0.########",CultureInfo.InvariantCulture);
 public static async Task<CoverageAuditReport> RunAsync(PdfJob source,InkProofOptions options,PrintCheckOptions checks,CancellationToken token=default,IProgress<int>? progress=null){
  // The page cap is checked before preflight or any rendering starts.
  if(source.Pages.Count>100)throw new LayoutException("Coverage review accepts up to 100 pages per retained report. Extract a reviewed page range for a larger document.");
  token.ThrowIfCancellationRequested();
  var preflight=PrintInspection.Check(source,checks); var pages=new List<CoveragePage>();
  progress?.Report(0);
  for(int i=0;i<source.Pages.Count;i++){
   token.ThrowIfCancellationRequested();
   // Rendering is one page per call; the options copy sets Page to the 1-based number that the
   // Table rows later show unchanged.
   var proof=await GhostscriptInkProof.RenderAsync(source,options with{Page=i+1},token);
   var plates=new List<CoveragePlate>();
   // Example: bytes 255,255,0,0 give sum 510, mean tint 510×100/255/4 = 50%, and two non-zero
   // bytes give a marked area of 2×100/4 = 50%.
   foreach(var p in proof.Plates){ token.ThrowIfCancellationRequested(); var bytes=p.InkBytes(); long sum=0; long area=0; foreach(var b in bytes){ sum+=b; if(b>0)area++; } plates.Add(new(p.Name,p.Process,sum*100.0/255/bytes.Length,area*100.0/bytes.Length,p.Sha256)); }
   // Page TAC adds only the process plate means, e.g. C 20 + M 30 + Y 0 + K 50 = 100%, and spot
   // plates are left out.
   pages.Add(new(proof.Review,plates.Where(p=>p.Process).Sum(p=>p.MeanTintPercent),plates.ToArray()));
   // Integer percentage, e.g. after page 1 of 3 it reports 100/3 = 33.
   progress?.Report((i+1)*100/source.Pages.Count);
  }
  token.ThrowIfCancellationRequested();
  return new CoverageAuditReport("RenraVik.CoverageReport/1",source.Sha256,preflight,pages.ToArray(),Notice);
 }
 /// <summary>
 /// Only the file name is kept, not the directory. The full source bytes, hash and both option sets
 /// go into the project.
 /// </summary>
 public static CoverageAuditProject Project(PdfJob source,InkProofOptions render,PrintCheckOptions checks){if(source.ByteLength>32L*1024*1024)throw new LayoutException("Coverage projects retain at most 32 MiB of PDF source.");return new("RenraVik.CoverageProject/1",Path.GetFileName(source.SourcePath),source.Sha256,source.SourceBytes(),render,checks);}
 /// <summary>
 /// Validates schema, presence and the 32 MiB cap, then rebuilds the PdfJob and compares its
 /// recomputed hash ordinally with the stored one. A missing name falls back to "Captured.pdf".
 /// </summary>
 public static PdfJob Source(CoverageAuditProject project){if(project.Schema!="RenraVik.CoverageProject/1"||project.SourcePdf is null||project.SourcePdf.Length>32*1024*1024||project.Render is null||project.Checks is null)throw new LayoutException("Unsupported or oversized coverage project.");var doc=PdfJob.FromBytes(project.SourcePdf,Path.GetFileName(project.SourceName??"Captured.pdf"));if(!string.Equals(doc.Sha256,project.SourceSha256,StringComparison.Ordinal))throw new LayoutException("Coverage project source hash does not match its retained PDF. Original work retained.");return doc;}
 static readonly JsonSerializerOptions Json=new(){WriteIndented=true};
 /// <summary>
 /// Source is called only for validation, so an inconsistent project throws before anything is
 /// written.
 /// </summary>
 public static void SaveProject(string path,CoverageAuditProject project,CancellationToken token=default){if(!Path.GetExtension(path).Equals(".coveragejob",StringComparison.OrdinalIgnoreCase))throw new LayoutException("Save editable coverage settings and PDF as .coveragejob.");Source(project);DesktopInterchange.Tabular.AtomicWrite(path,s=>JsonSerializer.Serialize(s,project,Json),token);}
 /// <summary>
 /// The file cap is larger than the 32 MiB PDF cap because System.Text.Json stores byte arrays as
 /// base64, which adds about a third. A null result and a failed hash check both throw.
 /// </summary>
 public static CoverageAuditProject OpenProject(string path){using var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read);if(s.Length>48L*1024*1024)throw new LayoutException("Coverage project exceeds 48 MiB.");var project=JsonSerializer.Deserialize<CoverageAuditProject>(s)??throw new LayoutException("Empty coverage project.");Source(project);return project;}
 /// <summary>
 /// Every row ends with the source hash and a measurement identity, which defaults to empty for
 /// scope and preflight rows.
 /// </summary>
 private static void Cell(List<string[]> rows,string kind,string page,string outcome,string name,string value,string units,string detail,CoverageAuditReport report,string identity="")=>rows.Add([kind,page,outcome,name,value,units,detail,report.SourceSha256,identity]);
 /// <summary>
 /// Preflight pages are zero-based and get +1, while render pages are already 1-based. Each plate
 /// row is identified by its plate hash, and the other measured rows use the render fingerprint.
 /// The method text lists DPI, overprint and profile hashes so each value records how it was
 /// produced.
 /// </summary>
 public static DesktopInterchange.Table Table(CoverageAuditReport report){var rows=new List<string[]>();Cell(rows,"Scope","","Information","Interpretation","","",report.Notice,report);foreach(var item in report.Preflight.Items)Cell(rows,"Preflight",item.Page is null?"":(item.Page.Value+1).ToString(CultureInfo.InvariantCulture),item.Outcome.ToString(),item.Title,"","",item.Detail,report);foreach(var p in report.Pages){var r=p.Render;var page=r.Options.Page.ToString(CultureInfo.InvariantCulture);var method=$"DPI {r.Options.Dpi}; overprint {r.Options.SimulateOverprint}; profile "+string.Join(" | ",r.Profiles.Select(x=>x.Role+":"+x.Sha256));Cell(rows,"Coverage",page,"Measured","Width",N(r.WidthMm),"mm",method,report,r.Fingerprint);Cell(rows,"Coverage",page,"Measured","Height",N(r.HeightMm),"mm",method,report,r.Fingerprint);Cell(rows,"Coverage",page,"Measured","Mean process TAC",N(p.MeanProcessTac),"%",method,report,r.Fingerprint);Cell(rows,"Coverage",page,"Measured","Maximum process TAC",N(r.MaximumProcessTac),"%",method,report,r.Fingerprint);Cell(rows,"Coverage",page,"Measured","Area above TAC threshold",N(r.PixelsAboveThresholdPercent),"% of full page pixels","Threshold "+N(r.Options.TacThreshold)+"%; "+method,report,r.Fingerprint);foreach(var plate in p.Plates){Cell(rows,plate.Process?"Process plate":"Spot plate",page,"Measured",plate.Name+" mean tint",N(plate.MeanTintPercent),"%",method,report,plate.Sha256);Cell(rows,plate.Process?"Process plate":"Spot plate",page,"Measured",plate.Name+" marked area",N(plate.MarkedAreaPercent),"% of full page pixels",method,report,plate.Sha256);}Cell(rows,"Renderer",page,"Identity",r.Engine.Name,r.Engine.Version,"",r.Engine.ExecutableSha256+"; library "+r.Engine.LibrarySha256,report,r.Fingerprint);}return new(["Kind","Page","Outcome","Name","Value","Units","Detail","SourceSha256","MeasurementIdentity"],rows);}
 /// <summary>
 /// The format comes from the lower-cased extension; any other extension is refused rather than
 /// guessed.
 /// </summary>
 public static void Export(string path,CoverageAuditReport report,CancellationToken token=default){var ext=Path.GetExtension(path).ToLowerInvariant();if(ext==".json")DesktopInterchange.Tabular.AtomicWrite(path,s=>JsonSerializer.Serialize(s,report,Json),token);else if(ext==".csv")DesktopInterchange.Tabular.WriteCsv(path,Table(report),true,token);else if(ext==".xlsx")DesktopInterchange.Tabular.WriteXlsx(path,Table(report),token);else throw new LayoutException("Choose CSV, Excel or JSON report. Reports are not editable coverage projects.");}
 public static readonly string[] ExampleNames=["Process swatches — four CMYK pages","Rich ink — four coverage levels","Preflight faults — four pages to review"];
 /// <summary>
 /// Every page fills a 150×200 pt rectangle on the left using the PDF "k" CMYK fill. Example 0 uses
 /// one solid process ink per page. Example 1 uses equal tints of 0.2 to 0.8, so the process sum is
 /// 80% to 320%. Replace forces a decimal point where the current culture formats with a comma.
 /// Example 2 adds unembedded Helvetica text and box faults: no TrimBox, bleed equal to trim, trim
 /// outside the media, and a wider fourth page.
 /// </summary>
 public static PdfJob Example(int index){if(index<0||index>=ExampleNames.Length)throw new LayoutException("Choose one of the three coverage examples.");using var doc=new PdfDocument();doc.Version=17;for(int i=0;i<4;i++){var page=doc.AddPage();page.Width=XUnit.FromPoint(index==2&&i==3?360:300);page.Height=XUnit.FromPoint(200);page.TrimBox=new PdfRectangle(new XPoint(10,10),new XPoint(290,190));page.BleedBox=new PdfRectangle(new XPoint(0,0),new XPoint(300,200));string value=index==0?new[]{"1 0 0 0","0 1 0 0","0 0 1 0","0 0 0 1"}[i]+" k 0 0 150 200 re f":$"{(i+1)*.2:0.0} {(i+1)*.2:0.0} {(i+1)*.2:0.0} {(i+1)*.2:0.0} k 0 0 150 200 re f";value=value.Replace(',', '.');if(index==2){var font=new PdfDictionary(doc);font.Elements.SetName("/Type","/Font");font.Elements.SetName("/Subtype","/Type1");font.Elements.SetName("/BaseFont","/Helvetica");doc.Internals.AddObject(font);var fonts=new PdfDictionary(doc);fonts.Elements["/F1"]=font.Reference;var resources=new PdfDictionary(doc);resources.Elements["/Font"]=fonts;page.Elements["/Resources"]=resources;value+=" 0 0 0 1 k BT /F1 12 Tf 20 100 Td (Review missing embedded font and box geometry) Tj ET";if(i==0)page.Elements.Remove("/TrimBox");if(i==1)page.BleedBox=page.TrimBox;if(i==2)page.TrimBox=new PdfRectangle(new XPoint(-10,0),new XPoint(310,200));}page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(value));}var bytes=new MemoryStream();try{doc.Save(bytes,false);return PdfJob.FromBytes(bytes.ToArray(),"Coverage-example-"+(index+1)+".pdf");}finally{bytes?.Dispose();}}
}
/// <summary>
/// AddedBodyBlanks counts padding pages, and PageMap describes the source of each output page in
/// order.
/// </summary>
public record CoverBodyResult(PdfJob Document,string CoverSha256,string BodySha256,int AddedBodyBlanks,string[] PageMap,bool RightBinding);
public static class CoverBodyAssembly{
 public static CoverBodyResult Prepare(PdfJob cover,PdfJob body,CoverInputKind kind,bool padBody,bool rightBinding)
{
 if(!Enum.IsDefined(kind))throw new LayoutException("Choose a supported cover input arrangement.");
 // Four reading-order pages, two folded spreads, or one full-wrap page.
 int required=kind==CoverInputKind.FourReadingOrderPages?4:kind==CoverInputKind.TwoFoldedSpreads?2:1;
 if(cover.Pages.Count!=required)throw new LayoutException($"This cover arrangement requires {required} page(s). Select/extract the required cover pages first.");
 // Pages needed to reach a multiple of four, e.g. 10 gives (4−2)%4 = 2 and 12 gives (4−0)%4 = 0.
 int blanks=(4-body.Pages.Count%4)%4;
 if(blanks>0&&!padBody)throw new LayoutException($"The body needs {blanks} blank page(s) to make complete folded sheets. Enable body padding or supply the intended pages.");
 // The +4 counts the cover pages.
 if(body.Pages.Count+blanks+4>2000)throw new LayoutException("The assembled booklet exceeds 2,000 pages.");
 // Every body page must match the first page within 0.05 mm, since blank pages and blank inside
 // covers are created at that size.
 var size=body.Pages[0].Size(BoxKind.MediaBox); if(body.Pages.Any(p=>Math.Abs(p.Size(BoxKind.MediaBox).W-size.W)>.05||Math.Abs(p.Size(BoxKind.MediaBox).H-size.H)>.05))throw new LayoutException("The body has mixed paper sizes. Standardise the intended booklet pages before assembly.");
 // Non-page covers are tiled two across so that each spread yields the single leaves that map
 // indexes.
 var normalized=kind==CoverInputKind.FourReadingOrderPages?cover:DocumentTools.Apply(cover,new("tile","all",2,1,0,0,"","",0));
 if(normalized.Pages.Any(p=>Math.Abs(p.Size(BoxKind.MediaBox).W-size.W)>.05||Math.Abs(p.Size(BoxKind.MediaBox).H-size.H)>.05))throw new LayoutException("Cover leaf paper size does not match the body. Folded cover spreads must be exactly two body-page widths with no spine. For a perfect-bound wrap/spine, use Book Cover Imposer and keep cover/body production outputs separate.");
 // Trade cover order: front, inside front, inside back, back.
 // A one-page full-wrap cover receives two blank inside pages.
 var map=kind==CoverInputKind.TwoFoldedSpreads?(rightBinding?new[]{0,3,2,1}:new[]{1,2,3,0}):kind==CoverInputKind.FourReadingOrderPages?new[]{0,1,2,3}:(rightBinding?new[] { 0,-1,-1,1 }:new[] { 1,-1,-1,0 });
 // Import mode lets pages be copied into the new output document.
 using var c=PdfReader.Open(new MemoryStream(normalized.SourceBytes()),PdfDocumentOpenMode.Import);
 using var b=PdfReader.Open(new MemoryStream(body.SourceBytes()),PdfDocumentOpenMode.Import);
 using var output=new PdfDocument(); output.Version=Math.Max(c.Version,b.Version);
 // Without body labels, bodyLabels stays null and body pages get empty labels.
 PageNames.TryRead(b,out var bodyLabels);
 var labels=new List<string>(); var pageMap=new List<string>();
 var roles=new[]{"Front cover","Inside front cover","Inside back cover","Back cover"};
 // Adds exactly one output page, one label and one map entry, so the three stay aligned by index.
 void AddCover(int role){if(map[role]<0){var page=output.AddPage();page.Width=XUnit.FromMillimeter(size.W);page.Height=XUnit.FromMillimeter(size.H);}else DocumentTools.CopyPage(output,c.Pages[map[role]]);labels.Add(roles[role]);pageMap.Add(roles[role]+(map[role]<0?" · blank inside":" · cover leaf "+(map[role]+1)));}
 AddCover(0);AddCover(1);
 for(int i=0;i<body.Pages.Count;i++){DocumentTools.CopyPage(output,b.Pages[i]);labels.Add(bodyLabels?[i]??"");pageMap.Add("Body page "+(i+1));}
 // Padding goes after the last body page and before the inside back cover, so only blanks follow
 // the content.
 for(int i=0;i<blanks;i++){var page=output.AddPage();page.Width=XUnit.FromMillimeter(size.W);page.Height=XUnit.FromMillimeter(size.H);labels.Add("Blank page");pageMap.Add("Added body blank "+(i+1));}
 // Labels are written only after all pages exist, because the list must match the output page
 // count.
 AddCover(2);AddCover(3); PageNames.Write(output,labels);
 using var result=new MemoryStream();output.Save(result,false);
 // The output path is built in the temp folder from the body's name. The returned hashes belong to
 // the inputs as supplied, before the cover is tiled.
 return new(PdfJob.FromBytes(result.ToArray(),Path.Combine(Path.GetTempPath(),Path.GetFileNameWithoutExtension(body.SourcePath)+"-with-cover.pdf")),cover.Sha256,body.Sha256,blanks,pageMap.ToArray(),rightBinding);
}
}
