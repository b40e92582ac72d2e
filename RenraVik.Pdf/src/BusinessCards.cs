/*
 * Lays out business card designs in a grid on print sheets. Validate is the gate for every public
 * entry point. It checks the design list, the duplex choice and the card size, and confirms that
 * each chosen page's crop box equals the finished card and has enough declared bleed. Layout
 * converts card settings into a centred-grid LayoutSettings that Validate, Fit and Prepare all
 * share. Prepare expands the requests into one manifest entry per card face, lets Imposer place
 * them, exports each sheet side on its own and merges the sides, then reconciles per-design
 * totals. Projects are a two-entry zip of the source PDF and a JSON specification, linked by the
 * source checksum.
 */
using System.Text.Json;
using System.IO.Compression;
using System.Globalization;
using DesktopInterchange;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;
public static class BusinessCards
{
 public static void Validate(PdfJob source,BusinessCardSettings s,IReadOnlyList<BusinessCardRequest> requests)
 {
  // Rejecting a null or out-of-range list here means the loop below never iterates a null list.
  if(s==null||requests==null||requests.Count<1||requests.Count>100)throw new LayoutException("Use 1 to 100 named card designs.");
  if(s.Duplex!="Single"&&s.Duplex!="LongEdge"&&s.Duplex!="ShortEdge")throw new LayoutException("Choose Single, LongEdge or ShortEdge.");
  // IsFinite is needed because NaN fails both the < and > comparisons and would otherwise pass the
  // range check.
  if(!double.IsFinite(s.CardWidth)||!double.IsFinite(s.CardHeight)||s.CardWidth<10||s.CardWidth>500||s.CardHeight<10||s.CardHeight>500||(s.Rotation!=0&&s.Rotation!=90))throw new LayoutException("Card dimensions must be 10 to 500 mm; rotation is 0 or 90 degrees.");
  // Names are compared ignoring case, so "Ann" and "ann" count as duplicates.
  Imposer.ValidateSettings(Layout(s));var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;
  foreach(var r in requests){if(r==null||string.IsNullOrWhiteSpace(r.Name)||r.Name.Length>120||!names.Add(r.Name))throw new LayoutException("Use unique design names of 1 to 120 characters.");
   // The running total only grows after a quantity passes its own range check, because ||
   // short-circuits. For example, quantities 60000 then 50000 fail on the second design at 110000.
   if(r.Quantity<1||r.Quantity>100000||(total+=r.Quantity)>100000)throw new LayoutException("Use positive whole quantities, at most 100000 cards in total.");
   if(r.FrontPage<1||r.FrontPage>source.Pages.Count||(s.Duplex=="Single"&&r.BackPage!=0)||(s.Duplex!="Single"&&(r.BackPage<1||r.BackPage>source.Pages.Count)))throw new LayoutException("Choose valid front/back pages; single-sided designs use back page 0.");
   // The crop box at rotation 0 must match the card within 0.05. An 85.02 × 55 page passes for an
   // 85 × 55 card, while 85.1 fails.
   foreach(var n in s.Duplex=="Single"?new[]{r.FrontPage}:new[]{r.FrontPage,r.BackPage}){var p=source.Pages[n-1];var shown=p.Size(BoxKind.CropBox,0);if(Math.Abs(shown.Width-s.CardWidth)>.05||Math.Abs(shown.Height-s.CardHeight)>.05)throw new LayoutException("Every chosen front and back must match the stated finished card dimensions. Artwork is never silently scaled.");
    // Retained bleed is copied outside this finished-card trim. Require that the chosen design
    // declares it explicitly and has drawable media/bleed beyond every trimmed edge before it
    // can be added to the same cut sheet as other purchased work.
    if(s.Bleed>0){if(p.TrimBox==null)throw new LayoutException("Retained bleed requires an explicit TrimBox on every chosen card page.");var trim=PageGeometry.Project(p.TrimBox,PageGeometry.Upright(p),p.Size(BoxKind.MediaBox,0).Height);var outer=PageGeometry.Project((p.BleedBox??p.MediaBox).Intersect(p.MediaBox),PageGeometry.Upright(p),p.Size(BoxKind.MediaBox,0).Height);
     // support is the narrowest of the four gaps between the projected trim and outer boxes. With
     // gaps of 3, 3, 3 and 2 and a bleed of 3, support is 2, which is below 2.98, so the design is
     // rejected.
     double support=new[]{trim.X-outer.X,trim.Y-outer.Y,outer.X+outer.Width-trim.X-trim.Width,outer.Y+outer.Height-trim.Y-trim.Height}.Min();if(support<s.Bleed-.02)throw new LayoutException("Chosen card artwork has insufficient declared bleed space. Obtain corrected artwork or reduce retained bleed.");}}}
 }
 /// <summary>
 /// Spare space is split evenly onto opposite margins, and a margin never drops below Margin.
 /// Example: sheet 320, margin 10, three 85-wide columns, gutter 5 gives 320-20-255-10=35, so
 /// Left=Right=27.5. Rotation 90 swaps the card's footprint. Duplex strings that don't parse fall
 /// back to Simplex.
 /// </summary>
 static LayoutSettings Layout(BusinessCardSettings s)=>new LayoutSettings{SheetWidth=s.SheetWidth,SheetHeight=s.SheetHeight,Left=s.Margin+Math.Max(0,(s.SheetWidth-2*s.Margin-s.Columns*(s.Rotation==90?s.CardHeight:s.CardWidth)-(s.Columns-1)*s.GutterX)/2),Right=s.Margin+Math.Max(0,(s.SheetWidth-2*s.Margin-s.Columns*(s.Rotation==90?s.CardHeight:s.CardWidth)-(s.Columns-1)*s.GutterX)/2),Top=s.Margin+Math.Max(0,(s.SheetHeight-2*s.Margin-s.Rows*(s.Rotation==90?s.CardWidth:s.CardHeight)-(s.Rows-1)*s.GutterY)/2),Bottom=s.Margin+Math.Max(0,(s.SheetHeight-2*s.Margin-s.Rows*(s.Rotation==90?s.CardWidth:s.CardHeight)-(s.Rows-1)*s.GutterY)/2),GutterX=s.GutterX,GutterY=s.GutterY,Rows=s.Rows,Columns=s.Columns,Rotation=s.Rotation,Mode=default,Box=BoxKind.CropBox,Scaling=Scaling.None,CropMarks=s.Marks,Bleed=s.Bleed,Duplex=Enum.TryParse(s.Duplex,out DuplexMode d)?d:DuplexMode.Simplex,SheetLabel=false,IncludeLayoutInfo=false,
   BoxMarks=s.Marks?new BoxMarkSettings{Primary=MarkBoundary.TrimBox,Position=MarkPosition.Outside,Sets=[new(MarkBoundary.TrimBox,true,true,2,s.Bleed+.5,.25)]}:null};
 /// <summary>
 /// Validation uses a 1×1 grid so that an oversized current grid cannot block fitting. Margins are
 /// passed plain because Layout recentres later. Rotation%180 keeps the result at the 0 or 90 that
 /// Validate accepts.
 /// </summary>
 public static BusinessCardSettings Fit(PdfJob source,BusinessCardSettings s,IReadOnlyList<BusinessCardRequest> requests){Validate(source,s with{Columns=1,Rows=1},requests);var pages=requests.SelectMany(r=>s.Duplex=="Single"?new[]{r.FrontPage}:new[]{r.FrontPage,r.BackPage}).Distinct().Select(n=>source.Pages[n-1]).ToArray();var cardOnly=s with{Rows=1,Columns=1};var fitted=Imposer.AutoFit(pages,Layout(cardOnly) with{Left=s.Margin,Right=s.Margin,Top=s.Margin,Bottom=s.Margin});return s with{SheetWidth=fitted.SheetWidth,SheetHeight=fitted.SheetHeight,Columns=fitted.Columns,Rows=fitted.Rows,Rotation=fitted.Rotation%180};}
 public static BusinessCardPlan Prepare(PdfJob source,BusinessCardSettings s,IReadOnlyList<BusinessCardRequest> requests,CancellationToken token=default,IProgress<int>? progress=null)
 {
  Validate(source,s,requests);token.ThrowIfCancellationRequested();
  // side is the number of sides per physical sheet. Manifest entries hold a zero-based page, the
  // request and a 1-based copy; Page -1 marks padding.
  int side=s.Duplex=="Single"?1:2,slots=s.Rows*s.Columns;var manifest=new List<(int Page,BusinessCardRequest? Request,int Copy)>();
  foreach(var r in requests){for(int i=1;i<=r.Quantity;i++){manifest.Add((r.FrontPage-1,r,i));if(side==2)manifest.Add((r.BackPage-1,r,i));}
   // Padding fills whole sheets so the next design starts on a fresh sheet. Example: 10 slots in
   // duplex with 25 copies gives 50 entries, padded to 60.
   if(s.SeparateDesigns)while(manifest.Count%(slots*side)!=0)manifest.Add((-1,null,0));}
  // Sides are the ceiling of entries per sheet, times side. Example: 60 entries / 20 gives 3
  // sheets, which is 6 sides.
  if(((manifest.Count+slots*side-1)/(slots*side))*side>2000)throw new LayoutException("This card run exceeds 2000 PDF sides. Reduce quantities or increase the reviewed grid.");
  var seed=source.Pages[requests[0].FrontPage-1];
  // Padding entries take the first request's front page so every position has a page. Setting
  // Index to the manifest position lets SourceIndex map each placement back.
  var plan=Imposer.Create(manifest.Select((m,i)=>(m.Page>=0?source.Pages[m.Page]:seed) with{Index=i}).ToArray(),Layout(s));
  var positions=new List<BusinessCardPosition>();int blanks=0;long bytes=0;using var prepared=new PdfDocument();
  for(int sheet=0;sheet<plan.Sheets.Count;sheet++){token.ThrowIfCancellationRequested();var cw=plan.Sheets[sheet];var items=new List<ManualItem>();
   foreach(var p in cw.Placements){var item=p.SourceIndex!=null&&p.SourceIndex<manifest.Count?manifest[(int)p.SourceIndex]:(Page:-1,Request:(BusinessCardRequest?)null,Copy:0);
    // Blanks are counted only on a sheet's first side, so in duplex an empty slot is counted once
    // rather than twice.
    if(item.Page<0){if(sheet%side==0)blanks++;continue;}
    items.Add(new ManualItem(item.Page,0,p.X,p.Y,1,s.Rotation));
    // Sheet index 3 in duplex records sheet 2, side 4, face Back. The face comes from side parity,
    // not from the manifest.
    positions.Add(new(sheet/side+1,sheet+1,p.Slot+1,item.Request!.Name,item.Copy,side==1||sheet%2==0?"Front":"Back",item.Page+1,p.X,p.Y,p.Width,p.Height));}
   if(items.Count==0)throw new LayoutException("A card run produced an empty sheet side.");
   // Exporting only this side's items as simplex yields a single page, which is why Pages[0] is
   // taken below.
   var exportLayout=Layout(s) with{Mode=LayoutMode.Manual,ManualItems=items.ToArray(),Duplex=DuplexMode.Simplex};
   // Size is checked cumulatively per side so that oversized runs stop before merging; the merged
   // file is checked again after saving.
   var oneLayout=Imposer.Create(source.Pages,exportLayout);var sidePdf=source.Export(oneLayout);bytes+=sidePdf.Length;if(bytes>256L*1024*1024)throw new LayoutException("Prepared card PDF exceeds 256 MiB. Split the run.");using var single=PdfReader.Open(new MemoryStream(sidePdf),PdfDocumentOpenMode.Import);
   DocumentTools.CopyPage(prepared,single.Pages[0]);
   // Progress spans 0–95 across the sides, leaving the rest for saving and reconciliation.
   progress?.Report((sheet+1)*95/plan.Sheets.Count);
  }
  token.ThrowIfCancellationRequested();using var ms=new MemoryStream();prepared.Save(ms,false);if(ms.Length>256L*1024*1024)throw new LayoutException("Prepared card PDF exceeds 256 MiB. Split the run.");
  token.ThrowIfCancellationRequested();
  // Placed counts only Front faces, so backs are not counted twice. Sheets counts the distinct
  // physical sheets each design touches.
  var totals=requests.Select(r=>new BusinessCardTotal(r.Name,r.Quantity,positions.Count(p=>p.Name==r.Name&&p.Face=="Front"),positions.Where(p=>p.Name==r.Name).Select(p=>p.Sheet).Distinct().Count())).ToArray();
  // The version 1 specification and source checksum are what SaveProject and OpenProject require.
  if(totals.Any(t=>t.Requested!=t.Placed))throw new LayoutException("Card quantities did not reconcile.");progress?.Report(100);return new BusinessCardPlan(ms.ToArray(),new BusinessCardSpecification(1,source.Sha256,s,[..requests]),positions,totals,plan.Sheets.Count,plan.Sheets.Count/side,blanks);
 }
 /// <summary>
 /// This order is also the exact header order that Requests demands on import.
 /// </summary>
 public static readonly string[] RequestColumns=["Name","FrontPage","BackPage","Quantity"];
 public static DesktopInterchange.Table RequestTable(IEnumerable<BusinessCardRequest> rows)=>new(RequestColumns,rows.Select(r=>new[]{r.Name,r.FrontPage.ToString(CultureInfo.InvariantCulture),r.BackPage.ToString(CultureInfo.InvariantCulture),r.Quantity.ToString(CultureInfo.InvariantCulture)}).ToList());
 /// <summary>
 /// NumberStyles.None rejects signs, spaces and separators, so "-1", " 5" and "1,000" all fail, as
 /// does int overflow.
 /// </summary>
 internal static int WholeNumber(string value){if(!int.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out var n))throw new LayoutException("Page numbers and quantities must be non-negative whole numbers.");return n;}
 /// <summary>
 /// Names and page ranges are not checked here; they are left to Validate.
 /// </summary>
 public static BusinessCardRequest[] Requests(DesktopInterchange.Table table){if(!table.Headers.SequenceEqual(RequestColumns)||table.Rows.Count is<1 or>100)throw new LayoutException("Import 1 to 100 rows with Name, FrontPage, BackPage and Quantity columns.");return table.Rows.Select(r=>r.Length!=4?throw new LayoutException("Every card request needs all four columns."):new BusinessCardRequest(r[0],WholeNumber(r[1]),WholeNumber(r[2]),WholeNumber(r[3]))).ToArray();}
 /// <summary>
 /// The "R" invariant format lets coordinates round-trip exactly.
 /// </summary>
 public static DesktopInterchange.Table PositionTable(BusinessCardPlan p)=>new(["Sheet","Side","Slot","Name","Copy","Face","SourcePage","Xmm","Ymm","WidthMm","HeightMm"],p.Positions.Select(r=>new[]{r.Sheet.ToString(),r.Side.ToString(),r.Slot.ToString(),r.Name,r.Copy.ToString(),r.Face,r.SourcePage.ToString(),r.X.ToString("R",CultureInfo.InvariantCulture),r.Y.ToString("R",CultureInfo.InvariantCulture),r.Width.ToString("R",CultureInfo.InvariantCulture),r.Height.ToString("R",CultureInfo.InvariantCulture)}).ToList());
 /// <summary>
 /// The destination is resolved to a full path and compared ignoring case, so the source artwork
 /// file cannot be overwritten.
 /// </summary>
 public static void SaveProject(string path,PdfJob source,BusinessCardSpecification spec,CancellationToken token=default){if(spec.Version!=1||spec.SourceSha256!=source.Sha256)throw new LayoutException("The card project belongs to a different source revision.");Validate(source,spec.Settings,spec.Requests);var full=Path.GetFullPath(path);if(string.Equals(full,source.SourcePath,StringComparison.OrdinalIgnoreCase))throw new LayoutException("Choose a new filename; the artwork source is protected.");
  // The archive is opened with leaveOpen true so the stream stays owned by AtomicWrite. Disposing
  // the archive inside the callback completes the zip before the write finishes.
  Tabular.AtomicWrite(path,s=>{using var z=new ZipArchive(s,ZipArchiveMode.Create,true);using(var stream=z.CreateEntry("source.pdf").Open())stream.Write(source.SourceBytes());using(var stream=z.CreateEntry("cards.json").Open())JsonSerializer.Serialize(stream,spec);},token);}
 public static (PdfJob Source,BusinessCardSpecification Specification) OpenProject(string path)
 {
  // After requiring exactly two distinct entries, both names must resolve, so an extra or renamed
  // entry is rejected. Sizes are checked against the declared uncompressed lengths before any
  // reading.
  using var z=ZipFile.OpenRead(path);if(z.Entries.Count!=2||z.Entries.Select(e=>e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=2)throw new LayoutException("Card project must contain exactly source.pdf and cards.json.");var pdf=z.GetEntry("source.pdf")??throw new LayoutException("Card artwork is missing.");var json=z.GetEntry("cards.json")??throw new LayoutException("Card specification is missing.");if(pdf.Length>256L*1024*1024||json.Length>1024*1024)throw new LayoutException("Card project exceeds its supported size.");
  // The checksum ties the specification to this PDF, and Validate runs again on the stored
  // settings and requests.
  using var s=pdf.Open();using var m=new MemoryStream();s.CopyTo(m);var source=PdfJob.FromBytes(m.ToArray(),path);using var j=json.Open();var spec=JsonSerializer.Deserialize<BusinessCardSpecification>(j)??throw new LayoutException("Card specification is empty.");if(spec.Version!=1||spec.SourceSha256!=source.Sha256)throw new LayoutException("Card artwork checksum or version is invalid.");Validate(source,spec.Settings,spec.Requests);return(source,spec);
 } }
