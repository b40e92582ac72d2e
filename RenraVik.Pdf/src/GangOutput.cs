/*
 * Turns a released gang plan into production output: a plain-text job-bag summary, a
 * first/last-cycle proof and a complete job-kit folder. Composer does the page work for both the
 * proof and the kit. It loads each distinct artwork once and checks that numbers, NCR copy labels
 * and variable text fit before anything is drawn. It then builds one imposed sheet template for
 * each distinct mix of part, side and filled positions, and overlays per-unit text as each cycle
 * is appended. WriteOutput drives Composer cycle by cycle, then writes the unit map, order cards,
 * traveller, manifest and cutting guide into a staging folder that is renamed to the target only
 * when everything succeeds. Export is the guarded entry point and refuses stale, closed or
 * already-dispositioned runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Globalization;
using System.Security.Cryptography;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenraVik.Core;
namespace RenraVik.Pdf;
public static class GangOutput {
    /// <summary>
    /// Mirrors a front placement so it backs up its own front on the reverse. In long-edge mode
    /// portrait sheets mirror X and the rest mirror Y; short-edge mode does the reverse, and square
    /// sheets mirror X. Example: on a 450 × 320 mm landscape sheet in long-edge mode, Y=10 and
    /// Height=100 give a back Y of 320−10−100=210.
    /// </summary>
    public static GangPlacement BackPlacement(GangPlacement p,GangRunSettings s)=>s.Duplex==DuplexMode.LongEdge
        ?(s.Height>s.Width?p with{X=s.Width-p.X-p.Width}:p with{Y=s.Height-p.Y-p.Height})
        :(s.Width>=s.Height?p with{X=s.Width-p.X-p.Width}:p with{Y=s.Height-p.Y-p.Height});
    /// <summary>
    /// Single throws unless the plan has exactly one allocation for the placement's order.
    /// </summary>
    static GangAllocation Allocation(GangProposal p,GangPlacement place)=>p.Allocations.Single(a=>a.OrderId==place.OrderId);
    /// <summary>
    /// Maps a placement and cycle to the logical identity printed there, or null when that slot is
    /// empty in this cycle. Units fill every cycle of one position before the next position, so
    /// index = Position × Cycles + cycle. With Cycles=500, Position=1 and cycle 20 the index is
    /// 520, which prints only when Quantity exceeds 520.
    /// </summary>
    public static int? Unit(GangProposal plan,GangPlacement place,int cycle){
        GangAllocation a=Allocation(plan,place);int index=place.Position*plan.Cycles+cycle;return index<a.Quantity?a.LogicalIndex(index):null;}
    /// <summary>
    /// Builds the job-bag summary used as the master traveller: header totals, then one block per
    /// order with identity intervals, number ranges and NCR setup, then fixed finishing guidance,
    /// warnings, held items and guillotine partitions.
    /// </summary>
    public static string Describe(GangProposal p){
        StringBuilder b=new();
        // When TotalCost is null, the known amount and the names of the missing cost items are
        // shown instead; amounts always use invariant culture.
        b.AppendLine($"JOB BAG {p.Id} · queue revision {p.PoolRevision}\n{p.Settings.Width:0.###} × {p.Settings.Height:0.###} mm · {p.Cycles:N0} good cycles · {p.PhysicalSheets:N0} physical sheets · {p.PrintedSides:N0} sides · {p.Plates} estimated plates\nLead: {p.Orders[0].Reference} · {p.Orders[0].Service}\nEstimated completion {p.Completion.ToLocalTime():g} (operator's cycle rate / finishing estimates)\nCost: {(p.TotalCost is decimal c?c.ToString("0.00",CultureInfo.InvariantCulture):$"incomplete; known {p.KnownCost.ToString("0.00",CultureInfo.InvariantCulture)}; missing {string.Join(", ",p.MissingCosts)}")}\n");
        b.AppendLine("Bounded guillotine packing candidates; no claim of a global optimum. Stock/setup/impression costs use the entered currency. Good-sheet demand excludes make-ready/spoilage; additional runs and delivery are not costed.");
        foreach(GangOrder o in p.Orders){
            GangAllocation a=p.Allocations.Single(x=>x.OrderId==o.Id);
            // Spans are zero-based with an exclusive End, so Start+1 to End prints the one-based
            // inclusive range; a span 0–250 shows as 1–250.
            b.AppendLine($"\n{o.Reference} · {o.Customer} · {o.Product} · {o.Service}\nReceived {o.Received.ToLocalTime():g}; due {o.Due.ToLocalTime():g}\n{a.Quantity:N0} allocated / {o.Quantity:N0} ordered · {a.Positions} position(s) · stock {o.Stock}; {o.Process}; inks {o.InkSet}; route {o.Finish}\nIdentity intervals (one-based): {string.Join(", ",a.Spans.Select(s=>$"{s.Start+1}–{s.End}"))}");
            // Number text is taken for the first and last identity of each span, using End−1
            // because End is exclusive.
            if(o.Numbers.Enabled)b.AppendLine($"Numbers: {string.Join(", ",a.Spans.Select(s=>$"{o.Numbers.Text(s.Start)}–{o.Numbers.Text(s.End-1)} step {o.Numbers.Increment}"))}{(o.Numbers.Offline?" · OFFLINE numbering":" · digitally printed")}");
            if(o.Product==GangProduct.Ncr)b.AppendLine($"NCR {o.Ncr.Format}: {o.Ncr.Parts} parts = {string.Join(" / ",o.Ncr.Colours)}; copy labels {string.Join(" / ",o.Ncr.Labels)}. {o.Ncr.SetsPerBook} sets per pad/book. Feed {string.Join(" → ",o.Ncr.FeedOrder.Select(o.Ncr.PartName))}; last printed on {(o.Ncr.LastPrintedOnTop?"top":"bottom")}. Clamp: {o.Ncr.ClampSetup}. Separate card stock: {o.Ncr.CardStock}. Partial books must be reunited by logical identity before packing.");
            b.AppendLine($"Instructions: {o.Instructions}");
        }
        b.AppendLine("\nFinish: press → identified dolly → gluing (record whether fours/fives means sets, pads or books) → guillotine → individual job cards → packing. These are operator-recorded stages, not machine commands.");
        b.AppendLine("Cut-and-stack: each job's position 1 pile first, then position 2, etc. Within a pile use ascending cycle/identity order. Preserve front/back pairs. Verify a physical sample including stack reversal, feed, numbering and any ticket stub before production.");
        b.AppendLine($"Reserved speed-hole lane: {p.Settings.SpeedHoleLane.ToString(CultureInfo.InvariantCulture)} mm · {p.Settings.SpeedHoleInstructions}");
        b.AppendLine($"\nWARNINGS\n{string.Join("\n",p.Warnings)}\nHELD / NEXT RUN\n{string.Join("\n",p.Held)}\nGUILLOTINE PARTITIONS (review on machine)\n{string.Join("\n",p.Cuts)}");
        b.AppendLine("\nProduction PDFs retain vector artwork and supported spot resources, with all-colourant registration targets. RenraVik's Print button rasterises for proofs; use a qualified PDF/RIP-to-Windows-driver route for plates. No screened plate bitmap or direct setter control is claimed.");
        return b.ToString();}
    /// <summary>Proof of the first and last printed cycle.</summary>
    public static PdfJob Proof(GangOrderStore store,GangProposal p){
        using Composer composer=new(store,p);
        using PdfDocument output=new();
        bool ncr=p.Orders[0].Product==GangProduct.Ncr;
        // Distinct collapses the pair to a single cycle when the plan has only one. NCR plans emit
        // one page per part in feed order. Other plans emit the front, plus the back when any
        // order has back artwork.
        foreach(int cycle in new[]{0,p.Cycles-1}.Distinct()){
            if(ncr)foreach(int part in p.Orders[0].Ncr.FeedOrder)composer.Append(output,cycle,part,false);
            else{composer.Append(output,cycle,0,false);if(p.Orders.Any(o=>o.Back!=null))composer.Append(output,cycle,0,true);}
        }
        using MemoryStream ms=new();output.Save(ms,false);
        return PdfJob.FromBytes(ms.ToArray(),"gang-first-last-cycle-proof.pdf");
    }
    /// <summary>
    /// Templates are cached per key and owned by this instance, so pages copied from them must be
    /// appended before Dispose. Source artwork is loaded once per distinct SHA-256.
    /// </summary>
    internal sealed class Composer:IDisposable{
        readonly GangOrderStore store;readonly GangProposal plan;readonly GangCutGuide cutting;readonly Dictionary<string,PdfDocument> templates=new();
        readonly Dictionary<string,PdfJob> source=new();
        /// <summary>
        /// Validates every fixed overlay on a scratch page, throwing LayoutException before any
        /// output exists. For digitally printed numbers, only the first and last number of each
        /// span are measured, at the main position and at the stub when StubX ≥ 0. NCR labels are
        /// checked at 9 pt, and variable data goes through ValidateData.
        /// </summary>
        public Composer(GangOrderStore store,GangProposal plan){this.store=store;this.plan=plan;cutting=GangCutting.Create(plan);DocumentTools.EnsureFont();foreach(GangAsset a in plan.Orders.SelectMany(GangOrderStore.Assets).Distinct())source[a.Sha256]=store.Artwork(a);
            using PdfDocument memory=new();
            using(XGraphics g=XGraphics.FromPdfPage(memory.AddPage()))foreach(GangOrder o in plan.Orders){
                if(o.Numbers.Enabled && !o.Numbers.Offline)foreach(GangSpan s in plan.Allocations.Single(a=>a.OrderId==o.Id).Spans)foreach(int n in new[]{s.Start,s.End-1}){
                    Reserve(o.Numbers.Text(n),o.Numbers.X,o.Numbers.Y,o.Numbers.FontSize,g);
                    if(o.Numbers.StubX>=0)Reserve(o.Numbers.Text(n),o.Numbers.StubX,o.Numbers.StubY,o.Numbers.FontSize,g);}
                if(o.Product==GangProduct.Ncr)foreach(string l in o.Ncr.Labels)Reserve(l,o.Ncr.LabelX,o.Ncr.LabelY,9,g);
                GangTextData d=o.Data;if(d!=null)ValidateData(o,d,g);
                void Reserve(string text,double x,double y,int points,XGraphics graphics){
                    XSize size=graphics.MeasureString(text,new XFont("RenraVik Sans",points));
                    // Positions are millimetres converted to points; the text must end within the
                    // front artwork's width and height, allowing 0.01 pt.
                    if(Units.Pt(x)+size.Width>Units.Pt(o.Front.Width)+.01 || Units.Pt(y)+size.Height>Units.Pt(o.Front.Height)+.01)throw new LayoutException($"{o.Reference}: number or copy label does not fit. Change the field position, text or font size before release.");
                }
            }
        }
        /// <summary>
        /// Returns the imposed one-page sheet for a cycle, part and side. The key lists only the
        /// placements that print, so all fully filled cycles share one template and only partly
        /// filled cycles build new ones.
        /// </summary>
        PdfDocument Template(int cycle,int part,bool back){
            // On a back page only orders with back artwork are placed.
            GangPlacement[] printed=plan.Placements.Where(p=>GangOutput.Unit(plan,p,cycle)!=null&&(!back||plan.Orders.Single(o=>o.Id==p.OrderId).Back!=null)).ToArray();
            string key=part+":"+back+":"+string.Join(',',printed.Select(p=>p.OrderId+"/"+p.Position));
            if(templates.TryGetValue(key,out PdfDocument cached))return cached;
            using PdfDocument output=new();
            var opened=new List<PdfDocument>();
            var manual=new List<ManualItem>();
            try{
                foreach(GangPlacement p in printed){
                    GangOrder o=plan.Orders.Single(o=>o.Id==p.OrderId);
                    // An NCR part uses its own artwork when set and falls back to the front; backs
                    // always use the order's Back asset.
                    GangAsset asset=!back?(o.Product==GangProduct.Ncr?o.Ncr.PartArtwork[part]??o.Front:o.Front):o.Back;
                    PdfDocument src=PdfReader.Open(new MemoryStream(source[asset.Sha256].SourceBytes()),PdfDocumentOpenMode.Import);
                    opened.Add(src);DocumentTools.CopyPage(output,src.Pages[asset.Page]);
                    // Each copied page becomes one manual item at its sheet position; back pages
                    // take the mirrored placement so they register with their fronts.
                    GangPlacement pl=back?GangOutput.BackPlacement(p,plan.Settings):p;
                    manual.Add(new(output.PageCount-1,0,pl.X,pl.Y,1,pl.Rotation));
                }
                byte[] bytes;
                if(manual.Count==0){ // Empty spoil cycle still consumes a physical set.
                    // The blank page is sized to the sheet, so the output still has exactly one
                    // page per cycle, part and side.
                    PdfPage page=output.AddPage();page.Width=XUnit.FromMillimeter(plan.Settings.Width);page.Height=XUnit.FromMillimeter(plan.Settings.Height);
                    using MemoryStream blank=new();output.Save(blank,false);bytes=blank.ToArray();}
                else{
                using MemoryStream ms=new();output.Save(ms,false);
                PdfJob artwork=PdfJob.FromBytes(ms.ToArray(),"gang-artwork.pdf");
                GangRunSettings s=plan.Settings;
                // Artwork is placed by trim box at actual size at manual coordinates, with equal
                // margins and no gripper margin. Crop marks follow the sheet's Marks setting when
                // JobMarks is null.
                bytes=artwork.Export(Imposer.Create(artwork.Pages,new(){
                    Mode=LayoutMode.Manual,Box=BoxKind.Trim,Scaling=Scaling.Actual,SheetWidth=s.Width,SheetHeight=s.Height,Left=s.Margin,Right=s.Margin,Top=s.Margin,Bottom=s.Margin,GripperMargin=0,
                    ManualItems=manual.ToArray(),Bleed=s.Bleed,Rows=1,Columns=1,RegistrationMarks=s.Marks,CropMarks=s.JobMarks??s.Marks,SheetLabel=false,IncludeLayoutInfo=false}));}
                // Reopened in import mode so Append can copy its page into any document; the cache
                // keeps it open until Dispose.
                PdfDocument template=PdfReader.Open(new MemoryStream(bytes),PdfDocumentOpenMode.Import);
                templates.Add(key,template);
                return template;
            }finally{foreach(PdfDocument d in opened)d.Dispose();}
        }
        /// <summary>
        /// Adds one press page: copies the template, draws separation marks, then overlays per-unit
        /// content in solid K-only black. Overlays go on fronts only; on a back page every
        /// placement is skipped.
        /// </summary>
        public void Append(PdfDocument output,int cycle,int part,bool back){
            PdfDocument template=Template(cycle,part,back);
            PdfPage page=DocumentTools.CopyPage(output,template.Pages[0]);
            GangCuttingDocument.DrawSeparationMarks(page,plan,cutting,back);
            using XGraphics g=XGraphics.FromPdfPage(page,XGraphicsPdfPageOptions.Append);
            XSolidBrush ink=new(XColor.FromCmyk(0,0,0,1));
            GangOrder o;
            foreach(GangPlacement p in plan.Placements){
                if(GangOutput.Unit(plan,p,cycle) is not int unit||back)continue;
                o=plan.Orders.Single(x=>x.Id==p.OrderId);
                XGraphicsState state=g.Save();
                // Moves the origin to the placement corner. For 90° placements it also shifts by
                // the placement width and rotates, so field coordinates stay in the artwork's own
                // frame.
                g.TranslateTransform(Units.Pt(p.X),Units.Pt(p.Y));
                if(p.Rotation==90){
                    g.TranslateTransform(Units.Pt(p.Width),0);g.RotateTransform(90);
                }
                if(o.Numbers.Enabled && !o.Numbers.Offline){
                    // The printed number is that of the logical identity for this slot.
                    Draw(o.Numbers.Text(unit),o.Numbers.X,o.Numbers.Y,o.Numbers.FontSize);
                    if(o.Numbers.StubX>=0)Draw(o.Numbers.Text(unit),o.Numbers.StubX,o.Numbers.StubY,o.Numbers.FontSize);
                }
                if(o.Product==GangProduct.Ncr && !string.IsNullOrWhiteSpace(o.Ncr.Labels[part]))
                    Draw(o.Ncr.Labels[part],o.Ncr.LabelX,o.Ncr.LabelY,9);
                GangTextData data=o.Data;
                if(data!=null)foreach(GangTextField field in data.Fields){
                    // ValidateData passes its row index in this same argument, so the record used
                    // here is the row whose index equals the logical identity.
                    string value=VariableData.Expand(field.Text,
                        new MergeCsv(data.Headers,data.Rows),unit,0,0,0);
                    g.DrawString(value,new("RenraVik Sans",field.Points),ink,
                        new XRect(Units.Pt(field.X),Units.Pt(field.Y),Units.Pt(field.Width),Units.Pt(field.Height)),XStringFormats.TopLeft);
                }
                g.Restore(state);
            }
            void Draw(string value,double x,double y,int points){
                XFont f=new("RenraVik Sans",points);XSize m=g.MeasureString(value,f);
                // The fit check is repeated at draw time against the front artwork's size, using
                // the same 0.01 pt allowance as the constructor.
                if(Units.Pt(x)+m.Width>Units.Pt(o.Front.Width)+.01 || Units.Pt(y)+m.Height>Units.Pt(o.Front.Height)+.01)throw new LayoutException($"{o.Reference}: number/copy label extends beyond the finished artwork. Change its position, text or font size.");
                g.DrawString(value,f,ink,new XPoint(Units.Pt(x),Units.Pt(y)),XStringFormats.TopLeft);
            }
        }
        /// <summary>
        /// Only cached templates are disposed here; the source PdfJob entries are left as they are.
        /// </summary>
        public void Dispose(){foreach(PdfDocument d in templates.Values)d.Dispose();}
    }
    /// <summary>
    /// Checks every row against every field before production. Output-page tokens are rejected.
    /// Each expanded value may only use code points up to U+052F, U+2000–U+206F or U+20A0–U+20CF,
    /// with no controls, format or combining characters, and each character needs a glyph in the
    /// bundled font. The value must also fit its box within 0.001 pt.
    /// </summary>
    static void ValidateData(GangOrder o,GangTextData data,XGraphics graphics){
        GangTextData.Validate(o);var csv=new MergeCsv(data.Headers,data.Rows);var fonts=new TrueTypeFont(Path.Combine(AppContext.BaseDirectory,"Fonts","NotoSans-Regular.ttf"));
        for(int r=0;r<data.Rows.Length;r++)foreach(GangTextField field in data.Fields){
            if(new[]{"{outputpage}","{sectionpage}","{sectionpages}"}.Any(field.Text.Contains))throw new LayoutException("Use CSV columns or {record} for a finished set, not output-page tokens.");
            string value=VariableData.Expand(field.Text,csv,r,0,0,0);
            foreach(Rune rune in value.EnumerateRunes())if(rune.Value<0x20||!(rune.Value<=0x52F||rune.Value is>=0x2000 and<=0x206F or>=0x20A0 and<=0x20CF)||Rune.GetUnicodeCategory(rune) is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark or UnicodeCategory.Control or UnicodeCategory.Format||fonts.Glyph(rune.Value)==0)throw new LayoutException($"{o.Reference}, record {r+1}: variable text needs supported single-line Latin/Greek/Cyrillic characters.");
            XFont font=new("RenraVik Sans",field.Points);XSize size=graphics.MeasureString(value,font);
            if(size.Width>Units.Pt(field.Width)+.001||size.Height>Units.Pt(field.Height)+.001)throw new LayoutException($"{o.Reference}, record {r+1}: variable text exceeds its field box. Widen the box or reduce the type size.");
        }
    }
    /// <summary>
    /// Quotes a CSV field and doubles any embedded quotes: ab"c becomes "ab""c".
    /// </summary>
    static string Csv(string x)=>"\""+x.Replace("\"","\"\"")+"\"";
    internal static void ReportPdf(string text,string path)=>File.WriteAllBytes(path,ReportBytes(text));
    /// <summary>
    /// Renders text as 9 pt A4 pages. Lines start at x=30 and y=35 and advance 13 pt, and a new
    /// page begins once y passes 790. Each paragraph is wrapped to 535 pt at the last space that
    /// fits; when there is no space it drops one character at a time. An empty paragraph still
    /// advances one line.
    /// </summary>
    internal static byte[] ReportBytes(string text){
        DocumentTools.EnsureFont();using PdfDocument pdf=new();XGraphics g=null;double y=0;XFont font=new("RenraVik Sans",9);
        try{foreach(string rawParagraph in text.Split('\n')){
            string paragraph=rawParagraph.TrimEnd('\r');
            do{
                if(g==null||y>790){g?.Dispose();PdfPage page=pdf.AddPage();page.Size=PdfSharp.PageSize.A4;g=XGraphics.FromPdfPage(page);y=35;}
                // take>1 guarantees progress: at worst one character is drawn per line, even if it
                // is wider than 535 pt.
                int take=paragraph.Length;while(take>1&&g.MeasureString(paragraph[..take],font).Width>535){int space=paragraph.LastIndexOf(' ',take-1);take=space>0?space:take-1;}
                string line=paragraph[..take];paragraph=paragraph[take..].TrimStart();
                g.DrawString(line,font,XBrushes.Black,30,y);y+=13;
            }while(paragraph.Length>0);
        }}finally{g?.Dispose();}using MemoryStream ms=new();pdf.Save(ms,false);return ms.ToArray();
    }
    /// <summary>
    /// Holds the store's output guard for this plan while it re-reads the queue. The run must be
    /// released, its plan must serialize identically to the stored one, and it must have no
    /// recorded outcomes and not be Closed or Void.
    /// </summary>
    public static void Export(GangOrderStore store,GangRun run,string directory,CancellationToken token=default,IProgress<string> progress=null){
        using var guard=store.GuardOutput(run.Plan.Id);
        GangRun current=store.Read().Runs.SingleOrDefault(r=>r.Plan.Id==run.Plan.Id)??throw new LayoutException("Release this proposal in the queue before generating production files.");
        if(System.Text.Json.JsonSerializer.Serialize(current.Plan,GangOrderStore.Json)!=System.Text.Json.JsonSerializer.Serialize(run.Plan,GangOrderStore.Json))throw new LayoutException("Production plan differs from the frozen job bag.");
        if(current.Outcomes.Length>0 || current.Stage is Core.GangStage.Closed or Core.GangStage.Void)throw new LayoutException("This run already has actual dispositions or is closed. Use its retained original kit for history; release remaining/replacement identities as a new run for further production.");
        WriteOutput(store,current,directory,false,token,progress);
    }
    /// <summary>
    /// Builds the kit in a sibling staging folder and moves it to the target only at the end, so on
    /// any exception or cancellation the target never appears and the finally deletes staging. When
    /// simple is set, the stack description replaces Describe, the plan JSON gets another name, and
    /// order cards and the traveller are skipped.
    /// </summary>
    internal static void WriteOutput(GangOrderStore store,GangRun run,string directory,bool simple,CancellationToken token=default,IProgress<string> progress=null){
        string final=Path.GetFullPath(directory);
        if(Directory.Exists(final)||File.Exists(final))throw new LayoutException("Choose a new job-kit folder; existing production files are never overwritten.");
        string staging=final+".building-"+Guid.NewGuid().ToString("N");Directory.CreateDirectory(staging);
        try{
        GangProposal p=run.Plan;
        using GangOutput.Composer composer=new(store,p);
        bool ncr=p.Orders[0].Product==GangProduct.Ncr;bool experimentalDuplex=p.Orders.Any(o=>o.Back!=null);
        // Offset runs write one cycle, because the press repeats it; the manifest records the
        // repeat count as repeatCycles.
        bool offset=p.Orders[0].Process=="Offset";
        int cycles=offset?1:p.Cycles;
        // When the last printed sheet lands on top, cycles are written in reverse; with 3 cycles
        // the order is 2, 1, 0.
        bool topFirst=ncr?p.Orders[0].Ncr.LastPrintedOnTop:p.Settings.LastPrintedOnTop;
        var files=new List<object>();int partFile=0;
        int unit=0;
        PdfDocument output=new();
        try{for(int sp=0;sp<cycles;sp++){
            token.ThrowIfCancellationRequested();
            int cycle=topFirst?cycles-1-sp:sp;
            // Each cycle adds one page per NCR part in feed order, or a front followed at once by
            // its back, keeping the pair adjacent.
            if(ncr)foreach(int part in p.Orders[0].Ncr.FeedOrder)composer.Append(output,cycle,part,false);
            else{composer.Append(output,cycle,0,false);if(experimentalDuplex)composer.Append(output,cycle,0,true);} // same source sheet, back of this cycle
            unit++;
            // The size check runs after a whole cycle, so each press-NNNN.pdf part holds complete
            // cycles and at least 240 pages, except the last.
            if(output.PageCount>=240)Flush();
            if(sp%100==0)progress?.Report($"Writing cycle {sp+1:N0} / {cycles:N0}");
        }
        Flush();}finally{output.Dispose();}
        // Written as UTF-8 with a byte-order mark, every field quoted, one row per allocation unit
        // k. Identities are one-based; Cycle is k mod Cycles + 1 and JobPosition is k div Cycles +
        // 1, the inverse of Unit. With Cycles=500, k=730 is cycle 231, position 2.
        using (StreamWriter map=new(Path.Combine(staging,"unit-map.csv"),false,new UTF8Encoding(true))){
            map.WriteLine("Run,OrderId,Reference,AllocationUnit,LogicalIdentity,Number,Cycle,JobPosition");
            foreach(var a in p.Allocations){var o=p.Orders.Single(o=>o.Id==a.OrderId);
                for(int k=0;k<a.Quantity;k++){ if(k%1000==0)token.ThrowIfCancellationRequested(); int id=a.LogicalIndex(k);map.WriteLine(string.Join(",",new[]{p.Id,o.Id,o.Reference,(k+1).ToString(),(id+1).ToString(),o.Numbers.Enabled?o.Numbers.Text(id):"",(k%p.Cycles+1).ToString(),(k/p.Cycles+1).ToString()}.Select(Csv)));}}}
        foreach(GangOrder o in p.Orders){var a=p.Allocations.Single(a=>a.OrderId==o.Id);
            string text=$"ORDER {o.Reference} · {o.Customer}\nBag {p.Id}; {o.Product}; {o.Service}; due {o.Due.ToLocalTime():g}\nAllocated {a.Quantity} / ordered {o.Quantity}. See unit-map.csv for exact identities and print/cut positions.\n{string.Join("\n",p.Placements.Where(x=>x.OrderId==o.Id).Select(x=>$"Position {x.Position+1}: {x.X:0.###},{x.Y:0.###} mm, rotation {x.Rotation}"))}\n{o.Finish}; {o.Instructions}\nClamp {o.Ncr.ClampSetup}\nOperator/stage/accepted/void records belong to the live queue; do not infer completion from this card.";
            if(!simple){File.WriteAllText(Path.Combine(staging,$"order-{o.Id}.txt"),text);ReportPdf(text,Path.Combine(staging,$"order-{o.Id}.pdf"));}
            // Covers and backings count books that start in this run, meaning span identities that
            // are multiples of SetsPerBook. With 50 sets per book and span 40–159, identities 50,
            // 100 and 150 give 3 copies; zero books writes no file.
            if(o.Product==GangProduct.Ncr){foreach(var (name,asset) in new[]{("cover",o.Ncr.Cover),("backing",o.Ncr.Backing)})if(asset!=null){int books=a.Spans.Sum(s=>Enumerable.Range(s.Start,s.Count).Count(i=>i%o.Ncr.SetsPerBook==0));if(books>0){PdfDocument source=PdfReader.Open(new MemoryStream(store.Artwork(asset).SourceBytes()),PdfDocumentOpenMode.Import);PdfDocument one=new();try{DocumentTools.CopyPage(one,source.Pages[asset.Page]);one.Save(Path.Combine(staging,$"{o.Id}-{name}-print-{books}-copies.pdf"));File.WriteAllText(Path.Combine(staging,$"{o.Id}-{name}-stock.txt"),$"Separate component: {books} copies on {o.Ncr.CardStock}. Not in the NCR stock cycle; no number advancement. One card per group START allocated to this run. Reunite partial books with later runs before packing.");}finally{one.Dispose();source.Dispose();}}}}}
        string summary=simple?EasyProduction.StackDescription(p):Describe(p);
        string customer=$"\nRELEASED {run.Released:O} by {run.Operator}\n{run.ReleaseNote}\n";
        // Digital kits already contain every cycle, so each file is printed once; offset kits
        // repeat the single written cycle.
        string instructions=offset?$"OFFSET FORMS: repeat {p.Cycles} good cycles. Offline numbering uses unit-map.csv.":"DIGITAL OUTPUT: print every press-*.pdf ONCE, in filename/page order; do not request Cycles copies in the driver.";
        string report=summary+customer+instructions+"\nA duplicate export contains the same live numbers. Reprints require recorded spoil/void disposition and a newly released replacement allocation.";
        if(offset&&ncr)report+="\nOFFSET NCR: print each part-specific static form separately on its declared part stock, then collate complete sets. The digital pre-collated feed cycle is not an instruction to switch offset plates on every sheet.";
        if(!simple){File.WriteAllText(Path.Combine(staging,"master-traveller.txt"),report);ReportPdf(report,Path.Combine(staging,"master-traveller.pdf"));}
        File.WriteAllText(Path.Combine(staging,simple?"production-plan.json":"job-bag.json"),JsonSerializer.Serialize(run,GangOrderStore.Json));
        // outputFiles was filled by Flush with each part's name, page count and SHA-256, so
        // printed parts can be matched to the manifest.
        var offsetManifest=new{job=p.Id,offset,repeatCycles=offset?p.Cycles:1,outputFiles=files};
        File.WriteAllText(Path.Combine(staging,"output-manifest.json"),JsonSerializer.Serialize(offsetManifest,GangOrderStore.Json));
        GangCutGuide guide=GangCutting.Create(p);
        File.WriteAllText(Path.Combine(staging,"cutting-finishing.json"),JsonSerializer.Serialize(guide,GangOrderStore.Json));
        File.WriteAllText(Path.Combine(staging,"cutting-finishing.txt"),GangCutting.Describe(p,guide));
        File.WriteAllBytes(Path.Combine(staging,"cutting-finishing.pdf"),GangCuttingDocument.Create(p));
        // After the move the staging path no longer exists, so the finally cannot delete the
        // finished kit.
        token.ThrowIfCancellationRequested();Directory.Move(staging,final);
        // Saves the current buffer as the next numbered part, skipping when it is empty, then
        // starts a fresh document; the outer finally disposes whichever document is current.
        void Flush(){
            if(output.PageCount==0)return;
            string name=$"press-{++partFile:0000}.pdf";
            output.Info.Title=$"Gang {p.Id} · part {partFile} · {(offset?$"print {p.Cycles} cycles":"print ONCE in file order")}";
            int pages=output.PageCount;
            using MemoryStream ms=new();output.Save(ms,false);byte[] bytes=ms.ToArray();
            // A part over 256 MB aborts the whole kit before anything reaches the target folder.
            if(bytes.Length>256*1024*1024)throw new LayoutException("A production PDF part exceeds 256 MB. Reduce the released run size or simplify artwork.");
            File.WriteAllBytes(Path.Combine(staging,name),bytes);
            files.Add(new{file=name,pages,sha256=Convert.ToHexString(SHA256.HashData(bytes))});output.Dispose();output=new PdfDocument();
        }
        }finally{if(Directory.Exists(staging))Directory.Delete(staging,true);}
    }
}
