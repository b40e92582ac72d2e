/*
 * Scans each job page's content stream, and any Form XObjects it draws, for images, stroked paths
 * and overprinted paint. It tracks the transform, line width, colour and overprint flags as it
 * goes. Findings are scaled by the smallest and largest size at which the imposition plan places
 * that page. Content that cannot be followed is gathered per page into notes. Any such note turns
 * that page's summary into a NotChecked entry for each group instead of a pass.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Bounded visible-content parser for ordinary line/image resolution and overprint candidates.</summary>
public static class ContentInspection
{
    /// <summary>
    /// Used as the transform for a Form that has no /Matrix entry.
    /// </summary>
    readonly static Matrix Identity = new(1, 0, 0, 1, 0, 0);
    /// <summary>
    /// Immutable graphics state; `with` copies it, so a snapshot pushed by q is unaffected by later
    /// changes. The defaults mean unmarked paint starts in DeviceGray, not white and not
    /// overprinting, with a width of 1.
    /// </summary>
    record State(Matrix M, double Width = 1, bool FillOver = false, bool StrokeOver = false, bool? FillWhite = false, bool? StrokeWhite = false, string FillSpace = "/DeviceGray", string StrokeSpace = "/DeviceGray", int TextMode = 0);
    /// <summary>
    /// Composes two transforms so that a point passes through c first and then p, matching how cm
    /// prepends to the current matrix.
    /// </summary>
    static Matrix Multiply(Matrix p, Matrix c)=>new(p.A*c.A+p.C*c.B,p.B*c.A+p.D*c.B,p.A*c.C+p.C*c.D,p.B*c.C+p.D*c.D,p.A*c.E+p.C*c.F+p.E,p.B*c.E+p.D*c.F+p.F);
    /// <summary>
    /// Accepts either a reference to a dictionary or a direct dictionary; anything else yields
    /// null.
    /// </summary>
    static PdfDictionary? Dict(PdfItem? i)=>(i as PdfReference)?.Value is PdfDictionary d?d:i as PdfDictionary;
    /// <summary>
    /// Throws on a non-numeric operand, which ends the page's parse through the catch around the
    /// top-level Run.
    /// </summary>
    static double Number(CObject o)=>o is CInteger i?i.Value:o is CReal r?r.Value:throw new LayoutException("Non-numeric content operand.");
    static double PdfNumber(PdfItem? i){var e=i is PdfReference r?r.Value:i;return e is PdfInteger a?a.Value:e is PdfReal b?b.Value:throw new LayoutException("Invalid Form matrix.");}
    /// <summary>
    /// Returns an empty list when none of the three groups is enabled; otherwise it walks every job
    /// page in order.
    /// </summary>
    public static IEnumerable<PrintCheck> Check(PdfDocument pdf,PdfJob job,PrintCheckOptions options,LayoutSettings? layout)
    {var findings=new List<PrintCheck>();if(!new[]{"Images / DPI","Lines","Overprint"}.Any(options.Enabled))return findings;
        // If the layout cannot be imposed, plan stays null and every page is checked at scale 1.
        LayoutPlan? plan=null; if(layout!=null){try{plan=Imposer.Create(job.Pages,layout);}catch(LayoutException){}}
        foreach(var page in job.Pages)
        {
            // Drops findings for disabled groups, and stops adding unforced findings once 16000
            // findings exist across the whole job.
            void add(string group,CheckOutcome result,string title,string detail,PageRectangle? area=null,string tool="",bool force=false)
            {if(options.Enabled(group)&&(force||findings.Count<16000))findings.Add(new(result,title,detail,page.Index,area,tool){Group=group});}
            // Takes every placement of this page on any sheet; for example, placements at 0.5 and
            // 2 give minScale 0.5 and maxScale 2. A page with no placement gets 1 for both.
            int strokes=0;double minScale=plan==null?1:plan.Sheets.SelectMany(s=>s.Placements).Where(p=>p.SourceIndex==page.Index).Select(p=>p.Scale).DefaultIfEmpty(1).Min(),maxScale=plan==null?1:plan.Sheets.SelectMany(s=>s.Placements).Where(p=>p.SourceIndex==page.Index).Select(p=>p.Scale).DefaultIfEmpty(1).Max();
            // Converts point-space extremes to a millimetre box measured down from the trim-box
            // top. Min on an empty array throws, so callers pass at least one point.
            var incomplete=new HashSet<string>();int overprints=0,operators=0;PageRectangle Det(IEnumerable<(double X,double Y)>points){var q=points.ToArray();double l=q.Min(i=>i.X),b=q.Min(i=>i.Y),ri=q.Max(i=>i.X),t=q.Max(i=>i.Y);return new(Units.Mm(l),page.Size(BoxKind.TrimBox).Height-Units.Mm(t),Units.Mm(ri-l),Units.Mm(t-b));}
            // Compared by reference so that Form cycles are caught even when two Form dictionaries
            // have equal contents.
            int images=0;var activeForms=new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
            // Each call keeps its own q stack and current path, so q/Q must balance within one
            // stream. The operator count and incomplete notes are shared across the page.
            void Run(CSequence sequence,PdfDictionary? resources,State initial,int depth,string location)
            {if(depth>30)throw new LayoutException("Form nesting limit reached.");var state=initial;var q=new Stack<State>();var path=new List<(double X,double Y)>();
                // White means gray ≥ 0.9999, RGB all ≥ 0.9999, or CMYK all near 0; for example 0 0
                // 0 0 k sets FillWhite true. A wrong operand count or another space gives null and
                // adds a note.
                void Color(bool stroke,string space,double[] values)
                {bool? w=values.Length==1&&space=="/DeviceGray"?values[0]>=.9999:values.Length==3&&(space=="/DeviceRGB")?values.All(n=>n>=.9999):values.Length==4&&space=="/DeviceCMYK"?values.All(n=>Math.Abs(n)<0.0001):null; state=stroke?state with{StrokeSpace=space,StrokeWhite=w}:state with{FillSpace=space,FillWhite=w};if(w==null)incomplete.Add("Pattern, ICC, spot or other non-Device colours are not classified for white overprint.");}
                foreach(var item in sequence)if(item is COperator op)
                {if(++operators>400000)throw new LayoutException("Content operator limit reached.");var a=op.Operands;double Num(int i)=>Number(a[i]);string Name(int i)=>(a[i] as CName)?.Name??"";
                    // Q restores the whole saved state, including colour and overprint flags; a Q
                    // with nothing to restore aborts the page.
                    switch(op.Name){case"q":q.Push(state);continue;case"Q":if(q.Count==0)throw new LayoutException("Unbalanced graphics-state restore.");state=q.Pop();continue;
                    case"cm":state=state with{M=Multiply(state.M,new Matrix(Num(0),Num(1),Num(2),Num(3),Num(4),Num(5)))};continue;case"w":state=state with{Width=Num(0)};continue;
                    // Points are transformed as they are added, so a later cm does not move a path
                    // already under construction.
                    case"l":case"m":path.Add(state.M.Apply(Num(0),Num(1)));continue;
                    // Curve control points are added as well, so bounds can be larger than the
                    // drawn curve.
                    case"c":case"v":case"y":for(int i=0;i<a.Count;i+=2)path.Add(state.M.Apply(Num(i),Num(i+1)));continue;
                    case"re":{var x=Num(0);var y=Num(1);var width=Num(2);var height=Num(3);path.AddRange(new[]{state.M.Apply(x,y),state.M.Apply(x+width,y),state.M.Apply(x,y+height),state.M.Apply(x+width,y+height)});continue;}
                    // Painting operators check and then clear the path; n discards it unchecked.
                    case"S":case"s":Paint(false,true);path.Clear();continue;case"f":case"F":case"f*":Paint(true,false);path.Clear();continue;case"B":case"b":case"B*":case"b*":Paint(true,true);path.Clear();continue;case"n":path.Clear();continue;
                    case"g":Color(false,"/DeviceGray",new[]{Num(0)});continue;case"G":Color(true,"/DeviceGray",new[]{Num(0)});continue;case"rg":Color(false,"/DeviceRGB",new[]{Num(0),Num(1),Num(2)});continue;case"RG":Color(true,"/DeviceRGB",new[]{Num(0),Num(1),Num(2)});continue;case"k":Color(false,"/DeviceCMYK",new[]{Num(0),Num(1),Num(2),Num(3)});continue;case"K":Color(true,"/DeviceCMYK",new[]{Num(0),Num(1),Num(2),Num(3)});continue;
                    // A new colour space leaves whiteness unknown until a colour is set in it.
                    case"cs":state=state with{FillSpace=Name(0),FillWhite=null};continue;case"CS":state=state with{StrokeSpace=Name(0),StrokeWhite=null};continue;
                    // An upper-case first letter marks the stroke variant. Only numeric operands
                    // are kept, so a pattern name in scn is dropped.
                    case"sc":case"scn":case"SC":case"SCN":{bool stroke=char.IsUpper(op.Name[0]);Color(stroke,stroke?state.StrokeSpace:state.FillSpace,a.OfType<CNumber>().Select(Number).ToArray());continue;}
                    // Render modes 0, 2, 4 and 6 fill and 1, 2, 5 and 6 stroke; modes 3 and 7
                    // reach Paint with neither flag and produce nothing.
                    case"Tr":state=state with{TextMode=(int)Num(0)};continue;case"Tj":case"TJ":case"\"":case"'":{int mode=state.TextMode;bool f=mode is 0 or 2 or 4 or 6,s=mode is 1 or 2 or 5 or 6;Paint(f,s,true);continue;}
                    case"gs":{var e=(resources?.Elements.GetDictionary("/ExtGState")?.Elements[Name(0)]);var g=Dict(e);if(g==null){incomplete.Add("An ExtGState could not be resolved.");continue;}
                        // /OP alone sets both stroke and fill overprint; /op, when present, sets
                        // fill overprint on its own.
                        if(g.Elements.ContainsKey("/OP")){bool s=g.Elements.GetBoolean("/OP");state=state with{StrokeOver=s,FillOver=g.Elements.ContainsKey("/op")?g.Elements.GetBoolean("/op"):s};}else if(g.Elements.ContainsKey("/op"))state=state with{FillOver=g.Elements.GetBoolean("/op")};
                        if(g.Elements.ContainsKey("/LW"))state=state with{Width=g.Elements.GetReal("/LW")};
                        if(g.Elements.ContainsKey("/SMask")||g.Elements.ContainsKey("/BM"))incomplete.Add("Soft masks/blend modes are not simulated for visible overprint appearance.");
                        continue;}
                    // Images are measured; Forms are run recursively with their /Matrix composed
                    // onto the current transform, using their own /Resources or else the parent's,
                    // and their name added to the location path. Other subtypes are skipped.
                    case"Do":{var x=resources==null?null:Dict(resources.Elements.GetDictionary("/XObject")?.Elements[Name(0)]);
                        if(x==null){incomplete.Add("An XObject could not be resolved.");continue;}
                        if(x.Elements.GetName("/Subtype")=="/Image")
                        {images++;double w=x.Elements.GetInteger("/Width"),h=x.Elements.GetInteger("/Height"),scaleX=Math.Sqrt(state.M.A*state.M.A+state.M.B*state.M.B),scaleY=Math.Sqrt(state.M.C*state.M.C+state.M.D*state.M.D);
                            if(w<=0||h<=0||scaleX<=0||scaleY<=0){incomplete.Add("An image has empty dimensions or a singular transform.");continue;}
                            // For example, 600 pixels drawn 144 pt wide gives 300 DPI; at a
                            // largest layout scale of 2 it gives 150. Using the largest scale
                            // reports the lowest resolution.
                            double dpiX=w*72/scaleX/maxScale,dpiY=h*72/scaleY/maxScale;bool low=Math.Min(dpiX,dpiY)<options.MinimumDpi;
                            // The image occupies the unit square, so the corners of that square
                            // under M give its placed box.
                            var bounds=Det(new[]{state.M.Apply(0,0),state.M.Apply(1,0),state.M.Apply(0,1),state.M.Apply(1,1)});
                            add("Images / DPI",low?CheckOutcome.Warning:CheckOutcome.Pass,low?"Image resolution is too low":"Effective image resolution",$"{location}{Name(0)}: {w:0} × {h:0} pixels; {dpiX:0.#} × {dpiY:0.#} DPI at the largest placed scale. Required {options.MinimumDpi:0.#} DPI. Bounds show the whole transformed image, before clipping. {(low?"Not repairable by increasing a DPI number or upsampling: neither restores detail. Replace it with a higher-resolution original, or reduce its printed size and recheck.":"Meets the requested image-resolution threshold.")}",bounds);
                            // Image overprint follows the fill flag only.
                            if(state.FillOver){overprints++;add("Overprint",CheckOutcome.Warning,"Image painted with overprint","Image/stencil pixel colours are not classified. Inspect its separations in a professional prepress tool; no automatic overprint change is offered.",bounds);}
                        }else if(x.Elements.GetName("/Subtype")=="/Form")
                        {if(!activeForms.Add(x))throw new LayoutException("Cyclic Form reference.");try{var m=Identity;var marr=x.Elements.GetArray("/Matrix");if(marr!=null){if(marr.Elements.Count!=6)throw new LayoutException("Invalid Form matrix.");double[] n=marr.Elements.Select(PdfNumber).ToArray();m=new Matrix(n[0],n[1],n[2],n[3],n[4],n[5]);}Run(ContentReader.ReadContent(x.Stream.UnfilteredValue!),x.Elements.GetDictionary("/Resources")??resources,state with{M=Multiply(state.M,m)},depth+1,location+Name(0)+"/");}finally{activeForms.Remove(x);}
                        }
                        continue;}
                    case"BI":case"EI":case"ID":incomplete.Add("Inline images are not inspected.");continue;
                    case"sh":incomplete.Add("Shadings and pattern-painted content are not inspected.");continue;
                }}
                // Text paint has no line-width check and usually no path, so its bounds are null.
                void Paint(bool fill,bool stroke,bool text=false)
                {var bounds=path.Count>0?Det(path):null;if(stroke&&!text&&path.Count>0&&options.Enabled("Lines")){strokes++;double e=state.M.A*state.M.A+state.M.B*state.M.B+state.M.C*state.M.C+state.M.D*state.M.D,d=state.M.A*state.M.D-state.M.B*state.M.C,minAxis=Math.Sqrt(Math.Max(0,(e-Math.Sqrt(Math.Max(0,e*e-4*d*d)))/2)),maxAxis=Math.Sqrt(Math.Max(0,(e+Math.Sqrt(Math.Max(0,e*e-4*d*d)))/2));double minPt=Math.Abs(state.Width)*minAxis*minScale,maxPt=Math.Abs(state.Width)*maxAxis*maxScale;bool thin=state.Width==0||minPt<options.MinimumLinePt-.00001;add("Lines",thin?CheckOutcome.Warning:CheckOutcome.Pass,thin?"Thin or hairline stroke":"Painted stroke width",$"{location}: {(state.Width==0?"device-dependent hairline":$"{minPt:0.###}–{maxPt:0.###} pt after transforms/layout scaling")}; minimum {options.MinimumLinePt:0.###} pt. Width range is conservative for unequal scaling/shear. {(thin?"Not automatically widened: a global change could alter fine detail, borders or registration marks. Increase the intended stroke in the source artwork, or use a specialist object editor, then recheck.":"Meets the configured minimum.")} Filled narrow shapes and text outlines are outside this line-width check.",bounds);}
                    // Overprint counts as white or unknown only on the side that actually
                    // overprints; a non-white overprint is a plain warning.
                    if((fill&&state.FillOver||stroke&&state.StrokeOver)&&options.Enabled("Overprint")){overprints++;bool white=(fill&&state.FillOver&&state.FillWhite==true)||(stroke&&state.StrokeOver&&state.StrokeWhite==true),unknown=(fill&&state.FillOver&&state.FillWhite==null)||(stroke&&state.StrokeOver&&state.StrokeWhite==null);
                        // Only white overprint is a Fail and names the repair tool; text findings
                        // omit the area.
                        add("Overprint",white?CheckOutcome.Fail:CheckOutcome.Warning,white?"White object set to overprint":"Painted object uses overprint",$"{location}: {(text?"text (page location only)":"painted path/image")}; fill {state.FillOver}, stroke {state.StrokeOver}. {(white?"White or near-white Device paint with overprint can disappear on press. Open Repair white overprint to review whether this exact content is supported. That tool repairs only proven exact white path/text paints; near-white values, substituted colour spaces and complex resources may remain unchanged with reasons. Otherwise correct the source artwork or use a specialist editor. Preserve intentional black/spot overprint.":unknown?"The colour space cannot be classified as white/black by this checker. Inspect separations in a professional prepress tool.":"Overprint may be intentional, especially for black text. Verify with the printer; preserve it unless a specific object is wrong.")} The normal preview is not an overprint simulation.",text?null:bounds,white?"whiteoverprint":"");}
                }
            }
            // Every page starts from the upright page matrix with no form nesting. Any failure
            // except running out of memory becomes a note, and findings already added remain.
            try{Run(ContentReader.ReadContent(pdf.Pages[page.Index]),pdf.Pages[page.Index].Elements.GetDictionary("/Resources"),new(PageGeometry.Upright(page)),0,"");}catch(Exception ex)when(ex is not OutOfMemoryException){incomplete.Add("Parsing stopped: "+ex.Message);}
            if(findings.Count>=16000)incomplete.Add("Finding limit reached; additional objects are not listed.");
            // Disabled groups are still filtered by add, so only enabled groups receive the
            // NotChecked entry or the summary passes.
            if(incomplete.Count>0)foreach(var group in new[]{"Images / DPI","Lines","Overprint"})add(group,CheckOutcome.NotChecked,"Content inspection is incomplete",string.Join(" ",incomplete)+" Earlier findings remain useful but a passed item is not a whole-page pass. Use specialist preflight for unsupported content.",force:true);
            else{add("Images / DPI",CheckOutcome.Pass,"Painted images inspected",$"{images} image placements inspected, including nested Forms.");add("Lines",CheckOutcome.Pass,"Painted strokes inspected",$"{strokes} stroked paths inspected. Filled shapes and text outlines are excluded.");add("Overprint",CheckOutcome.Pass,"Overprint operators inspected",$"{overprints} painted uses of overprint found. This does not simulate separations or certify visual appearance.");}
        }
        return findings;
    }
    /// <summary>
    /// Applies the same whiteness thresholds as Color, returning null for other spaces or a wrong
    /// value count; for example, DeviceRGB 1 1 0.5 gives false.
    /// </summary>
    internal static bool? IsWhite(string space,double[] v)=>space switch{"/DeviceGray"=>v.Length==1?v[0]>=.9999:null,"/DeviceRGB"=>v.Length==3?v.All(n=>n>=.9999):null,"/DeviceCMYK"=>v.Length==4?v.All(n=>Math.Abs(n)<0.0001):null,_=>null};
}
