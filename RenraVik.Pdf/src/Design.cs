/*
 * Prepares print pages by validating a crop/bleed preset, converting it to millimetres, checking
 * every selected page's media against it, then running DocumentTools steps that set the BleedBox,
 * TrimBox and either bleed boxes or mirrored bleed before PdfSharp sets CropBox and draws marks.
 * Presets move through an 11-column table and plans through JSON tied to the source hash.
 * CropBleedSession keeps one prepared result between preview and apply, handing it out only while
 * revision and source hash still match. Capture records describe named page regions for templates.
 */
using System.Runtime.CompilerServices;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Print-oriented source geometry operation. TrimBox and BleedBox are relative to the original page size and expressed in mm, in or pt.</summary>
public static class CropBleed
{
    /// <summary>
    /// Converts one length to millimetres; for example 0.5 in gives 12.7 mm and 36 pt gives 36 ×
    /// 25.4 / 72 = 12.7 mm, while any other unit string throws.
    /// </summary>
    public static double Millimetres(double value, string unit) => unit switch { "mm" => value, "in" => value * 25.4, "pt" => value * 25.4 / 72, _ => throw new LayoutException("Choose mm, in or pt.") };
    /// <summary>
    /// Converts every length and sets Unit to "mm", so a second call changes nothing; name and
    /// flags pass through unchanged.
    /// </summary>
    public static CropBleedPreset InMillimetres(CropBleedPreset p) => p with { Unit="mm", Left=Millimetres(p.Left,p.Unit), Top=Millimetres(p.Top,p.Unit), Right=Millimetres(p.Right,p.Unit), Bottom=Millimetres(p.Bottom,p.Unit), Bleed=Millimetres(p.Bleed,p.Unit), MarkGap=Millimetres(p.MarkGap,p.Unit), MarkLength=Millimetres(p.MarkLength,p.Unit) };
    /// <summary>
    /// Normalises to millimetres, then divides by the size of one target unit; 12 mm to "in" uses d
    /// = 25.4 and gives about 0.472.
    /// </summary>
    public static CropBleedPreset ChangeUnit(CropBleedPreset p, string unit){var x=InMillimetres(p);var d=Millimetres(1,unit);return x with{Unit=unit,Left=x.Left/d,Top=x.Top/d,Right=x.Right/d,Bottom=x.Bottom/d,Bleed=x.Bleed/d,MarkGap=x.MarkGap/d,MarkLength=x.MarkLength/d};}
    /// <summary>Accepts print insets from 0 to 2 m.</summary>
    public static void Validate(CropBleedPreset p){if(p is null||string.IsNullOrWhiteSpace(p.Name)||p.Name.Length>120)throw new LayoutException("Enter a preset name of 1 to 120 characters.");var x=InMillimetres(p);if(new[]{x.Left,x.Top,x.Right,x.Bottom,x.Bleed,x.MarkGap,x.MarkLength}.Any(n=>!double.IsFinite(n)||n<0||n>2000)||x.Bleed>10||x.MarkGap>20||x.MarkLength>50||(x.Marks&&x.MarkLength<.1)||(x.Mirror&&x.Bleed<.1))throw new LayoutException("Use finite non-negative dimensions; bleed up to 10 mm, mark gap up to 20 mm and mark length 0.1 to 50 mm.");}
    /// <summary>Applies one operation to the selected original pages. The source job is unchanged and the result has the same pages.</summary>
    public static PdfJob Prepare(PdfJob source, string pages, CropBleedPreset preset,CancellationToken cancel=default,IProgress<int>?progress=null)
    {
        Validate(preset);if(pages is null||pages.Length>16000)throw new LayoutException("Enter a page selection of at most 16000 characters.");
        // The source is opened in import mode only to read its catalog, and the stream is disposed
        // before any change; annotations or any of the listed catalog entries stop preparation.
        using(var originalInput=new MemoryStream(source.SourceBytes())){using var originalPdf=PdfSharp.Pdf.IO.PdfReader.Open(originalInput,PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);if(source.AnnotationCount>0||new[]{"/Outlines","/Names","/StructTreeRoot","/Perms","/OpenAction","/AA"}.Any(k=>originalPdf.Internals.Catalog.Elements.ContainsKey(k)))throw new LayoutException("This print preparation does not preserve links, bookmarks, tags or document actions. Use an explicitly flattened print copy.");}
        var p=InMillimetres(preset);
        if(source.Pages.Count<1||source.Pages.Count>2000)throw new LayoutException("Use a document of 1 to 2000 pages.");
        // Distinct keeps each selected page once, so marks are never drawn twice on the same page;
        // indices are zero-based here.
        int[] selection=PageRange.Parse(pages,source.Pages.Count,false).Distinct().ToArray();
        // Every page is checked before any change; with the "Print trim" default the smallest
        // inset, 12, covers bleed + gap + length = 3 + 2 + 4 = 9, so marks fit, and the 1e-8
        // tolerance absorbs rounding from unit conversion.
        foreach(var i in selection){var(w,h)=source.Pages[i].Size(BoxKind.Media);if(p.Left+p.Right>=w||p.Top+p.Bottom>=h)throw new LayoutException("Trim insets must leave a positive page rectangle.");if(!p.Mirror&&new[]{p.Left,p.Top,p.Right,p.Bottom}.Min()+1e-8<p.Bleed)throw new LayoutException("Retained bleed must fit inside the original media. Reduce bleed or explicitly choose mirrored artwork.");if(p.Marks&&new[]{p.Left,p.Top,p.Right,p.Bottom}.Min()+1e-8<p.Bleed+p.MarkGap+p.MarkLength){throw new LayoutException("Crop marks need paper outside bleed: increase all trim insets or reduce mark length and gap.");}}
        cancel.ThrowIfCancellationRequested();
        // DocumentTools receives one-based page numbers, hence i + 1.
        string csv=string.Join(",",selection.Select(i=>i+1));
        // Each Apply returns a new job that feeds the next step, so this order of BleedBox
        // request, TrimBox, then bleed must be kept.
        var step=DocumentTools.Apply(source,new ToolRequest("pageboxes",csv,0,0,0,0,"BleedBox","",1));
        cancel.ThrowIfCancellationRequested();progress?.Report(15);
        step=DocumentTools.Apply(step,new ToolRequest("pageboxes",csv,p.Left,p.Top,p.Right,p.Bottom,"TrimBox","",0));
        cancel.ThrowIfCancellationRequested();progress?.Report(35);
        // Without mirroring the BleedBox inset is the trim inset minus bleed, so 12 mm trim with 3
        // mm bleed gives a 9 mm inset, 3 mm outside the trim on each side.
        step=p.Mirror?DocumentTools.Apply(step,new ToolRequest("repairbleed",csv,p.Bleed,0,0,0,"","",0)):DocumentTools.Apply(step,new ToolRequest("pageboxes",csv,p.Left-p.Bleed,p.Top-p.Bleed,p.Right-p.Bleed,p.Bottom-p.Bleed,"BleedBox","",0));
        // The intermediate job is reopened in modify mode because CropBox and marks are set
        // directly through PdfSharp.
        cancel.ThrowIfCancellationRequested();progress?.Report(65);using(var input=new MemoryStream(step.SourceBytes()))using(var output=PdfSharp.Pdf.IO.PdfReader.Open(input,PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
        {
            // With marks the CropBox copies the MediaBox so marks beyond the bleed stay visible;
            // otherwise it copies the BleedBox; Clone keeps the two entries from sharing one
            // object.
            foreach(var i in selection){cancel.ThrowIfCancellationRequested();var page=output.Pages[i];page.Elements["/CropBox"]=(p.Marks?page.Elements["/MediaBox"]:page.Elements["/BleedBox"]).Clone();if(p.Marks){
                // XGraphics measures from the top, so the trim's PDF Y values are flipped against
                // page height; marks start bleed + mark gap beyond trim, 5 mm for the default
                // preset, converted to points.
                var t=page.Elements.GetRectangle("/TrimBox");double h=page.Height.Point;double minX=t.X1,maxX=t.X2,fromTop=h-t.Y2,toTop=h-t.Y1,gap=Units.Pt(p.Bleed+p.MarkGap),len=Units.Pt(p.MarkLength);
                // Append draws over the existing page content with a 0.25-point black line.
                using var g=PdfSharp.Drawing.XGraphics.FromPdfPage(page,PdfSharp.Drawing.XGraphicsPdfPageOptions.Append);var pen=new PdfSharp.Drawing.XPen(PdfSharp.Drawing.XColors.Black,.25);
                // Horizontal marks sit on the top and bottom trim lines, outside the left and
                // right trim edges.
                foreach(var y in new[]{fromTop,toTop}){g.DrawLine(pen,minX-gap-len,y,minX-gap,y);g.DrawLine(pen,maxX+gap,y,maxX+gap+len,y);}
                // Vertical marks sit on the left and right trim lines, above and below the trim.
                foreach(var x in new[]{minX,maxX}){g.DrawLine(pen,x,fromTop-gap-len,x,fromTop-gap);g.DrawLine(pen,x,toTop+gap,x,toTop+gap+len);}
            }}
            // The saved bytes are read back as a new job keeping the source path, and the page
            // count is checked against the source.
            using var result=new MemoryStream();output.Save(result,false);cancel.ThrowIfCancellationRequested();var prepared=PdfJob.FromBytes(result.ToArray(),source.SourcePath);if(prepared.Pages.Count!=source.Pages.Count)throw new LayoutException("Crop preparation changed page count unexpectedly.");progress?.Report(100);return prepared;
        }
    }
    /// <summary>Reports MediaBox, effective upright TrimBox and BleedBox extents for preview and verification.</summary>
    public static CropBleedGeometry[] Geometry(PdfJob job) => job.Pages.Select((page,i)=>{
        // A missing TrimBox or BleedBox falls back to the MediaBox, and both boxes are projected
        // with the page's upright transform so previews match how the page is viewed.
        var(width,height)=page.Size(BoxKind.Media);var trim=PageGeometry.Project(page.TrimBox??page.MediaBox,PageGeometry.Upright(page),height);var bleed=PageGeometry.Project(page.BleedBox??page.MediaBox,PageGeometry.Upright(page),height);return new CropBleedGeometry(i+1,width,height,trim.X,trim.Y,trim.Width,trim.Height,bleed.X,bleed.Y,bleed.Width,bleed.Height);}).ToArray();
    /// <summary>
    /// All six defaults pass the page checks when marks are on: "Half-inch trim" is 12.7 mm insets
    /// against 3.175 + 1.524 + 3.048 = 7.747 mm; the mirrored preset has zero insets, allowed only
    /// because mirroring skips the bleed-fit check.
    /// </summary>
    public static CropBleedPreset[] Defaults() => new[]{new CropBleedPreset("Print trim","mm",12,12,12,12,3,false,true,2,4),new CropBleedPreset("No printed marks","mm",12,12,12,12,3,false,false,2,4),new CropBleedPreset("Mirrored edge review","mm",0,0,0,0,3,true,false,2,4),new CropBleedPreset("Half-inch trim","in",0.5,.5,.5,.5,.125,false,true,.06,.12),new CropBleedPreset("Point-based trim","pt",36,36,36,36,9,false,true,4,10),new CropBleedPreset("Asymmetric trim","mm",16,18,12,14,3,false,true,2,4)};
    /// <summary>
    /// Table and FromTable rely on this exact order of cells.
    /// </summary>
    public static readonly string[] Columns=new[]{"Name","Unit","Left","Top","Right","Bottom","Bleed","Mirror","Marks","MarkGap","MarkLength"};
    /// <summary>
    /// Values are written in the preset's own unit, not converted, with flags as lowercase
    /// literals.
    /// </summary>
    public static DesktopInterchange.Table Table(IEnumerable<CropBleedPreset> presets)=>new(Columns,presets.Select(p=>new[]{p.Name,p.Unit,FormatNumber(p.Left),FormatNumber(p.Top),FormatNumber(p.Right),FormatNumber(p.Bottom),FormatNumber(p.Bleed),p.Mirror?"true":"false",p.Marks?"true":"false",FormatNumber(p.MarkGap),FormatNumber(p.MarkLength)}).ToList());
    /// <summary>
    /// Any bad row, invalid preset or case-insensitive duplicate name rejects the whole import.
    /// </summary>
    public static CropBleedPreset[] FromTable(DesktopInterchange.Table table){if(!table.Headers.SequenceEqual(Columns)||table.Rows.Count is<1 or>100)throw new LayoutException("Import 1 to 100 presets with the exact exported column headings.");var result=table.Rows.Select(r=>{if(r.Length!=Columns.Length)throw new LayoutException("Each preset needs all 11 columns.");var p=new CropBleedPreset(r[0],r[1],ParseNumber(r[2]),ParseNumber(r[3]),ParseNumber(r[4]),ParseNumber(r[5]),ParseNumber(r[6]),ParseFlag(r[7]),ParseFlag(r[8]),ParseNumber(r[9]),ParseNumber(r[10]));Validate(p);return p;}).ToArray();if(result.Select(p=>p.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=result.Length)throw new LayoutException("Preset names must be unique.");return result;}
    /// <summary>
    /// FormatNumber writes round-trip invariant text so ParseNumber reads back the same double;
    /// ParseFlag accepts only exact lowercase true or false.
    /// </summary>
    internal static string FormatNumber(double n)=>n.ToString("R",System.Globalization.CultureInfo.InvariantCulture);internal static double ParseNumber(string s){if(!double.TryParse(s,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var v))throw new LayoutException("Preset dimensions must use decimal-point numbers.");return v;}internal static bool ParseFlag(string s)=>s switch{"true"=>true,"false"=>false,_=>throw new LayoutException("Preset flags must be true or false.")};
    /// <summary>
    /// A plan is restorable only for version 1 and a source whose SHA-256 matches the stored hash.
    /// </summary>
    public static void Validate(CropBleedSpecification s,string hash){if(s.Version!=1||s.SourceSha256!=hash||string.IsNullOrWhiteSpace(s.Pages)||s.Pages.Length>16000)throw new LayoutException("Open the matching source PDF before restoring this crop plan.");Validate(s.Preset);}
    public static void SavePlan(string path,CropBleedSpecification s)=>DesktopInterchange.Tabular.AtomicWrite(path,x=>System.Text.Json.JsonSerializer.Serialize(x,s,new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));
    /// <summary>
    /// File size is checked before reading, and a JSON null becomes an "Empty crop plan" error.
    /// </summary>
    public static CropBleedSpecification ReadPlan(string path,string hash){if(new FileInfo(path).Length>1048576)throw new LayoutException("Crop plan exceeds 1 MiB.");var s=System.Text.Json.JsonSerializer.Deserialize<CropBleedSpecification>(File.ReadAllText(path))??throw new LayoutException("Empty crop plan.");Validate(s,hash);return s;}
}
/// <summary>
/// Holds at most one prepared result; Take hands it out once and clears it, and a failed or
/// cancelled Prepare leaves the earlier state untouched because fields are set only after success.
/// </summary>
public sealed class CropBleedSession
{
    public long Revision{get;private set;}public string SourceHash{get;private set;}="";public CropBleedSpecification? Specification{get;private set;}public PdfJob? Prepared{get;private set;}
    public PdfJob Prepare(PdfJob source,long revision,long expected,string pages,CropBleedPreset preset,CancellationToken cancellation=default,IProgress<int>? progress=null){if(revision!=expected)throw new LayoutException("The document revision changed. Refresh and prepare again.");var d=CropBleed.Prepare(source,pages,preset,cancellation,progress);cancellation.ThrowIfCancellationRequested();Revision=revision;SourceHash=source.Sha256;Specification=new CropBleedSpecification(1,source.Sha256,pages,preset);Prepared=d;return d;}
    /// <summary>
    /// The caller's revision must equal both the expected value and the one stored by Prepare;
    /// Clear does not reset Revision.
    /// </summary>
    public PdfJob Take(PdfJob current,long revision,long expected){if(revision!=expected||revision!=Revision||current.Sha256!=SourceHash||Prepared is null)throw new LayoutException("This crop preview is stale. Prepare it again before applying.");var result=Prepared;Clear();return result;}
    public void Clear(){Prepared=null;Specification=null;SourceHash="";}
}
/// <summary>
/// Kind defaults to Text and Required to true when omitted.
/// </summary>
public sealed record CaptureField(string Name,double X,double Y,double Width,double Height,CaptureKind Kind=CaptureKind.Text,bool Required=true);
public sealed record CaptureTemplate(int Version,string Name,double WidthMm,double HeightMm,string Culture,string DateFormat,CaptureField[] Fields);
