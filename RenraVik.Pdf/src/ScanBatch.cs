/*
 * Holds a scan-cleanup project (source bytes, checksum, options and history) and re-checks it at
 * every step through Validate, which checks the source hash and page count and then the options
 * against that source. Change adds a revision only when the caller's expected revision matches,
 * and ImportSettings goes through Change, so every edit is re-validated. Prepare renders each
 * selected page, straightens, adjusts, rotates, crops and encodes it, then replaces the pages and
 * stamps the result with project id, revision and hashes. CheckPrepared compares those stamps with
 * the current project before SavePdf writes, so a preview built from older settings cannot be
 * saved.
 */
using DesktopInterchange; using RenraVik.Core; using System.Security.Cryptography; using System.Text.Json;
namespace RenraVik.Pdf;
public static class ScanBatch{
 /// <summary>
 /// Sizes are in bytes: 16&lt;&lt;20 is 16 MiB and 24&lt;&lt;20 is 24 MiB, as the error messages
 /// state. MaxPages limits both the source page count and the selection.
 /// </summary>
 public const int MaxSource=16<<20,MaxProject=24<<20,MaxPages=24;
 /// <summary>
 /// Uppercase hex, so every checksum comparison in this class is exact string equality that relies
 /// on this same format.
 /// </summary>
 public static string Hash(byte[] bytes)=>Convert.ToHexString(SHA256.HashData(bytes));
 /// <summary>
 /// Fingerprints options by their JSON form, so any change to a serialized field gives a different
 /// hash and makes CheckPrepared reject an older preview.
 /// </summary>
 public static string SettingsHash(ScanBatchOptions value)=>Hash(JsonSerializer.SerializeToUtf8Bytes(value));
 /// <summary>
 /// Starts at revision 0 with empty history and options of pages "all", 150 DPI, no rotation, angle
 /// or margins, threshold 150 and no estimation or flattening. Validate runs before returning, so
 /// an oversized source or one with too many pages fails here.
 /// </summary>
 public static ScanBatchProject Create(PdfJob source,string name){var p=new ScanBatchProject(1,Guid.NewGuid().ToString("N"),0,source.SourceBytes(),name,source.Sha256,new("all",150,0,0,0,0,false,150,0,0,0,0,false,false),Array.Empty<string>());Validate(p);return p;}
 /// <summary>
 /// Checks project fields first, including that the stored checksum matches the bytes, then parses
 /// the PDF and checks its page count, then the options. It returns the parsed job so callers can
 /// reuse it.
 /// </summary>
 public static PdfJob Validate(ScanBatchProject p){if(p==null||p.Version!=1||!Guid.TryParseExact(p.Id,"N",out _)||p.Revision<0||p.Source==null||p.Source.Length<1||p.Source.Length>MaxSource||Hash(p.Source)!=p.SourceSha256||string.IsNullOrWhiteSpace(p.Name)||p.Name.Length>1000||p.Options==null||p.History==null||p.History.Length>2000||p.History.Any(x=>x==null||x.Length>2000))throw new LayoutException("Invalid scan-cleanup project, source checksum or size.");var job=PdfJob.FromBytes(p.Source,p.Name);if(job.Pages.Count<1||job.Pages.Count>MaxPages)throw new LayoutException("Scan-cleanup projects support 1–24 pages and sources up to 16 MiB.");ValidateOptions(p.Options,job);return job;}
 /// <summary>
 /// Returns zero-based page indexes. Width and height swap on odd quarter turns before margins are
 /// subtracted, so a 210x297 mm page turned once is 297 mm wide. The pixel estimate uses the
 /// unrotated size, which rotation does not change: an A4 page at 300 DPI is 2481x3508, about 8.7
 /// million pixels, and passes. At 400 DPI it is 3308x4678, about 15.5 million, and is rejected.
 /// </summary>
 public static int[] ValidateOptions(ScanBatchOptions o,PdfJob source){if(o.Pages==null||o.Pages.Length>256||o.Dpi<72||o.Dpi>400||o.QuarterTurns<0||o.QuarterTurns>3||new[]{o.Left,o.Top,o.Right,o.Bottom}.Any(x=>!double.IsFinite(x)||x<0||x>500))throw new LayoutException("Choose DPI 72–400, rotation 0–3 quarter turns and crop margins 0–500 mm.");ScanCleanup.Validate(new(o.ClockwiseDegrees,o.Brightness,o.Contrast,o.Monochrome,o.Threshold));var selected=PageRange.Parse(o.Pages,source.Pages.Count,false);if(selected.Length is<1 or>MaxPages)throw new LayoutException("Choose 1–24 scan pages.");foreach(var index in selected){var size=source.Pages[index].Size(BoxKind.Trim);double displayW=o.QuarterTurns%2==0?size.WidthMm:size.HeightMm,displayH=o.QuarterTurns%2==0?size.HeightMm:size.WidthMm;if(displayW-o.Left-o.Right<10||displayH-o.Top-o.Bottom<10)throw new LayoutException("Crop margins must leave at least 10 mm in each direction after quarter-turn rotation.");var pixels=Math.Ceiling(size.WidthMm/25.4*o.Dpi)*Math.Ceiling(size.HeightMm/25.4*o.Dpi);if(pixels>12_000_000)throw new LayoutException("A selected scan exceeds 12 million pixels at this DPI. Reduce resolution.");}return selected;}
 /// <summary>
 /// The caller passes the revision it last reviewed, and a mismatch throws instead of overwriting.
 /// The history entry starts with a round-trip UTC timestamp, and TakeLast keeps the newest 2000
 /// entries so Validate's limit still holds. Invalid options throw before a new revision is
 /// returned.
 /// </summary>
 public static ScanBatchProject Change(ScanBatchProject p,ScanBatchOptions options,long expected){Validate(p);if(p.Revision!=expected)throw new LayoutException("Scan project changed. Review the current revision before applying settings.");var changed=p with{Revision=p.Revision+1,Options=options,History=p.History.Append(DateTimeOffset.UtcNow.ToString("O")+" | changed cleanup settings").TakeLast(2000).ToArray()};Validate(changed);return changed;}
 /// <summary>
 /// The size limit applies to the JSON bytes, which are larger than the raw source because
 /// System.Text.Json writes byte arrays as base64.
 /// </summary>
 public static byte[] Serialize(ScanBatchProject p){Validate(p);var b=JsonSerializer.SerializeToUtf8Bytes(p);if(b.Length>MaxProject)throw new LayoutException("Scan-cleanup project exceeds 24 MiB.");return b;}
 /// <summary>
 /// Size is checked before parsing to bound the work. A JSON null literal deserializes to null and
 /// is reported as an empty project.
 /// </summary>
 public static ScanBatchProject Read(byte[] bytes){if(bytes.Length>MaxProject)throw new LayoutException("Scan-cleanup project exceeds 24 MiB.");var p=JsonSerializer.Deserialize<ScanBatchProject>(bytes)??throw new LayoutException("Empty scan-cleanup project.");Validate(p);return p;}
 /// <summary>
 /// Expects tightly packed 4-byte BGRA rows, and 48,000,000 bytes is 12 million pixels. Each pixel
 /// (x,y) is copied to its rotated place in a buffer sw wide: with q=1 a 100x50 image becomes
 /// 50x100 and pixel (0,0) lands at (49,0), a clockwise turn. Margins convert from millimetres
 /// against the rotated page, so 5 mm on a 200 mm wide page scanned 2000 px wide removes 50 px. The
 /// crop copies one row slice per line, and cancellation is checked once per row in both loops.
 /// </summary>
 public static ScanPixels RotateAndCrop(ScanPixels input,ScanBatchOptions o,double widthMm,double heightMm,System.Threading.CancellationToken token=default){if(input.Width<1||input.Height<1||input.Bgra.Length!=(long)input.Width*input.Height*4||input.Bgra.Length>48_000_000)throw new LayoutException("Invalid scan pixels or pixel limit exceeded.");int q=o.QuarterTurns;if(q is<0 or>3||new[]{o.Left,o.Top,o.Right,o.Bottom}.Any(x=>!double.IsFinite(x)||x<0||x>500)||!double.IsFinite(widthMm)||!double.IsFinite(heightMm)||widthMm<=0||heightMm<=0)throw new LayoutException("Invalid crop margins, page dimensions or rotation.");int sw=q%2==0?input.Width:input.Height,sh=q%2==0?input.Height:input.Width;var rotated=new byte[input.Bgra.Length];for(int y=0;y<input.Height;y++){token.ThrowIfCancellationRequested();for(int x=0;x<input.Width;x++){var (dx,dy)=q switch{0=>(x,y),1=>(input.Height-1-y,x),2=>(input.Width-1-x,input.Height-1-y),3=>(y,input.Width-1-x),_=>throw new LayoutException("Invalid quarter-turn rotation.")};Buffer.BlockCopy(input.Bgra,(y*input.Width+x)*4,rotated,(dy*sw+dx)*4,4);}}double pageW=q%2==0?widthMm:heightMm,pageH=q%2==0?heightMm:widthMm;int left=(int)Math.Round(o.Left/pageW*sw),right=(int)Math.Round(o.Right/pageW*sw),top=(int)Math.Round(o.Top/pageH*sh),bottom=(int)Math.Round(o.Bottom/pageH*sh);int cw=sw-left-right,ch=sh-top-bottom;if(left<0||top<0||right<0||bottom<0||cw<1||ch<1)throw new LayoutException("Crop produces an empty image.");var cropped=new byte[cw*ch*4];for(int y=0;y<ch;y++){token.ThrowIfCancellationRequested();Buffer.BlockCopy(rotated,((y+top)*sw+left)*4,cropped,y*cw*4,cw*4);}return new(cw,ch,cropped);}
 /// <summary>
 /// Pages with annotations always fail, and pages with text or vectors fail unless AllowFlatten is
 /// set. Each selected page is rendered at the chosen DPI and given the fixed angle or its own
 /// estimate; a missing estimate aborts the whole batch. It is then adjusted, rotated, cropped and
 /// encoded, with the running PNG total capped at 96 MiB. Output millimetres use the same
 /// swap-then-subtract rule as ValidateOptions. Progress runs (i+1)*90/n, so 3 pages report 30, 60
 /// and 90, then 98 and 100. ReplaceSelected's last argument is true only for even quarter turns
 /// with all margins zero.
 /// </summary>
 public static async Task<ScanBatchPrepared> Prepare(ScanBatchProject p,Func<PdfJob,int,int,System.Threading.CancellationToken,Task<ScanPixels>> render,Func<ScanPixels,byte[]> png,System.Threading.CancellationToken token=default,IProgress<int>?progress=null){var source=Validate(p);var options=p.Options;var selected=ValidateOptions(options,source);var inspections=ScanCleanup.Inspect(source,selected);if(inspections.Any(x=>x.HasAnnotations))throw new LayoutException("Selected pages contain annotations or form controls. Cleanup cannot safely reposition them.");if(!options.AllowFlatten&&inspections.Any(x=>x.NeedsFlattenConsent))throw new LayoutException("Selected pages contain text or vectors. Review and explicitly allow flattening before preparing these pages.");progress?.Report(0);var replacements=new Dictionary<int,ProofPage>();var results=new List<ScanBatchPageResult>();long total=0;for(int i=0;i<selected.Length;i++){token.ThrowIfCancellationRequested();int index=selected[i];ScanPixels rendered=await render(source,index,options.Dpi,token);double angle=options.ClockwiseDegrees;double? evidence=null;if(options.EstimateEach){var estimate=await Task.Run(()=>ScanCleanup.Estimate(rendered,token),token);if(estimate.ClockwiseDegrees==null)throw new LayoutException("A selected page has no reliable text-line estimate. Choose a reviewed manual angle instead; no partial result was applied.");angle=estimate.ClockwiseDegrees.Value;evidence=estimate.Confidence;}var adjusted=await Task.Run(()=>ScanCleanup.Adjust(rendered,new(angle,options.Brightness,options.Contrast,options.Monochrome,options.Threshold),token),token);var page=source.Pages[index].Size(BoxKind.Trim);var output=await Task.Run(()=>RotateAndCrop(adjusted,options,page.WidthMm,page.HeightMm,token),token);var bytes=png(output);total+=bytes.Length;if(total>96L*1024*1024)throw new LayoutException("Prepared scan images exceed 96 MiB. Reduce DPI or page selection.");double outWidth=(options.QuarterTurns%2==0?page.WidthMm:page.HeightMm)-options.Left-options.Right;double outHeight=(options.QuarterTurns%2==0?page.HeightMm:page.WidthMm)-options.Top-options.Bottom;replacements.Add(index,new(bytes,outWidth,outHeight));results.Add(new(index+1,angle,evidence,page.WidthMm,page.HeightMm,outWidth,outHeight,output.Width,output.Height));progress?.Report((i+1)*90/selected.Length);}token.ThrowIfCancellationRequested();var cleaned=await Task.Run(()=>ScanCleanup.ReplaceSelected(source,replacements,options.AllowFlatten,options.QuarterTurns%2==0&&options.Left+options.Top+options.Right+options.Bottom==0),token);progress?.Report(98);var pdf=cleaned.SourceBytes();if(pdf.Length>128L*1024*1024)throw new LayoutException("Prepared PDF exceeds 128 MiB.");token.ThrowIfCancellationRequested();var result=new ScanBatchPrepared(p.Id,p.Revision,p.SourceSha256,SettingsHash(options),pdf,Hash(pdf),results.ToArray());progress?.Report(100);return result;}
 /// <summary>
 /// Rejects a preview unless project id, revision, source hash and settings hash match the current
 /// project and the PDF still hashes to OutputSha256. Page numbers must equal the current selection
 /// in order, one-based, and the cleaned PDF must have as many pages as the source. Validate and
 /// ValidateOptions rerun at each use, so the source PDF is parsed several times.
 /// </summary>
 public static void CheckPrepared(ScanBatchProject p,ScanBatchPrepared prepared){Validate(p);if(prepared.ProjectId!=p.Id||prepared.Revision!=p.Revision||prepared.SourceSha256!=p.SourceSha256||prepared.SettingsSha256!=SettingsHash(p.Options)||prepared.Pdf==null||prepared.Pdf.Length>128L*1024*1024||prepared.OutputSha256!=Hash(prepared.Pdf)||prepared.Pages==null||prepared.Pages.Length!=ValidateOptions(p.Options,Validate(p)).Length)throw new LayoutException("Prepared scan result is stale or invalid. Build and review a new preview.");if(!prepared.Pages.Select(x=>x.Page).SequenceEqual(ValidateOptions(p.Options,Validate(p)).Select(x=>x+1))||prepared.Pages.Any(x=>x.PixelWidth<1||x.PixelHeight<1||x.PixelWidth>16000||x.PixelHeight>16000||new[]{x.InputWidthMm,x.InputHeightMm,x.OutputWidthMm,x.OutputHeightMm,x.ClockwiseDegrees}.Any(v=>!double.IsFinite(v))||x.OutputWidthMm<10||x.OutputHeightMm<10))throw new LayoutException("Prepared scan page metadata is invalid.");if(PdfJob.FromBytes(prepared.Pdf,"cleaned.pdf").Pages.Count!=Validate(p).Pages.Count)throw new LayoutException("Prepared scan page count changed unexpectedly.");}
 /// <summary>
 /// Licensing.RequireTool and CheckPrepared run before any disk access. Any existing path or a
 /// non-.pdf extension is refused, so an original is never overwritten, and the bytes are written
 /// through Tabular.AtomicWrite.
 /// </summary>
 public static void SavePdf(ScanBatchProject p,ScanBatchPrepared prepared,string path,System.Threading.CancellationToken token=default){Licensing.RequireTool("scancleanup");CheckPrepared(p,prepared);if(File.Exists(path)||!Path.GetExtension(path).Equals(".pdf",StringComparison.OrdinalIgnoreCase))throw new LayoutException("Choose a new PDF output path; existing originals are protected.");Tabular.AtomicWrite(path,s=>s.Write(prepared.Pdf),token);}
 /// <summary>
 /// Column order is the exchange format: SettingsTable writes values in this order, and
 /// ImportSettings requires identical headers and reads cells by these positions.
 /// </summary>
 static readonly string[] Fields = {"SourceSHA256","Pages","Dpi","QuarterTurns","ClockwiseDegrees","Brightness","Contrast","Monochrome","Threshold","LeftMm","TopMm","RightMm","BottomMm","EstimateEach","AllowFlatten"};
 /// <summary>
 /// Round-trip invariant-culture text, so ImportSettings parses back the same double on any locale.
 /// </summary>
 static string N(double x)=>x.ToString("R",System.Globalization.CultureInfo.InvariantCulture);
 /// <summary>
 /// Writes a single row whose first cell is the source checksum, so the table only imports into a
 /// project with that same source. Booleans come from bool.ToString, which bool.TryParse accepts on
 /// import.
 /// </summary>
 public static Table SettingsTable(ScanBatchProject p){Validate(p);var o=p.Options;return new(Fields,new List<string[]>{new[]{p.SourceSha256,o.Pages,N(o.Dpi),N(o.QuarterTurns),N(o.ClockwiseDegrees),N(o.Brightness),N(o.Contrast),o.Monochrome.ToString(),N(o.Threshold),N(o.Left),N(o.Top),N(o.Right),N(o.Bottom),o.EstimateEach.ToString(),o.AllowFlatten.ToString()}});}
 /// <summary>
 /// Each helper throws on the first bad cell. Range checks are left to Change, which validates the
 /// new options and checks the expected revision, so a successful import also raises the revision
 /// and adds a history entry.
 /// </summary>
 public static ScanBatchProject ImportSettings(ScanBatchProject p,Table table,long expected){if(!table.Headers.SequenceEqual(Fields)||table.Rows.Count!=1||table.Rows[0].Length!=Fields.Length||table.Rows[0][0]!=p.SourceSha256)throw new LayoutException("Import the one-row cleanup settings table for this exact source, with unchanged headers and source checksum.");var r=table.Rows[0];double D(int n)=>double.TryParse(r[n],System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var v)&&double.IsFinite(v)?v:throw new LayoutException("Cleanup table needs finite invariant-culture numbers.");int I(int n)=>int.TryParse(r[n],System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out var v)?v:throw new LayoutException("Cleanup table needs whole-number DPI, rotation and threshold.");bool B(int n)=>bool.TryParse(r[n],out var v)?v:throw new LayoutException("Cleanup table boolean fields must be true or false.");return Change(p,new(r[1],I(2),I(3),D(4),D(5),D(6),B(7),I(8),D(9),D(10),D(11),D(12),B(13),B(14)),expected);}
 /// <summary>
 /// Writes one row per prepared page. AlignmentHeuristic holds the estimate's confidence, or
 /// "manual" when no estimate was made. Both hashes repeat on every row so each row can be matched
 /// to its source and output.
 /// </summary>
 public static Table ReportTable(ScanBatchPrepared p)=>new(new[]{"Page","CorrectionDegrees","AlignmentHeuristic","InputWidthMm","InputHeightMm","OutputWidthMm","OutputHeightMm","PixelWidth","PixelHeight","SourceSHA256","OutputSHA256"},p.Pages.Select(x=>new[]{N(x.Page),N(x.ClockwiseDegrees),x.AlignmentEvidence==null?"manual":N(x.AlignmentEvidence.Value),N(x.InputWidthMm),N(x.InputHeightMm),N(x.OutputWidthMm),N(x.OutputHeightMm),N(x.PixelWidth),N(x.PixelHeight),p.SourceSha256,p.OutputSha256}).ToList());
}
