/*
 * Turns a verified finishing guide into the bytes of a new A4 PDF. Create verifies the guide,
 * requires it to be usable, and then renders under a process-wide lock. Render's local helpers
 * share the current page's graphics and a vertical cursor. Page starts a page with its header,
 * Need breaks to a new page when a block will not fit, and WrappedText checks font coverage and
 * word-wraps text into rows. After all content is laid out, a second pass stamps every page with a
 * footer that knows the final page count.
 */
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Renders a guide into a newly created PDF, never into the supplier artwork.</summary>
public static class FinishingRehearsalDocument
{
    /// <summary>
    /// Every render in the process runs one at a time under this one shared lock.
    /// </summary>
    private static readonly object Gate = new();

    public static byte[] Create(FinishingGuide guide)
    {
        // The verified guide replaces the caller's argument, so everything below renders Verify's
        // result.
        guide = FinishingRehearsal.Verify(guide);
        FinishingWorkflow.RequireUsable(guide);
        lock (Gate) return Render(guide);
    }

    private static byte[] Render(FinishingGuide guide)
    {
        // Gives at most three decimals in invariant culture: 297.0 becomes "297" and 12.3456
        // becomes "12.346".
        string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
        // Sorts and de-duplicates the numbers, then collapses consecutive runs: {5, 1, 2, 3, 3}
        // gives "1–3, 5". An empty input gives "none".
        string Ref(IEnumerable<int> values)
        {
            var nums = values.Distinct().Order().ToArray();
            if (nums.Length == 0) return "none";
            var ranges = new List<string>();
            for (int i = 0; i < nums.Length; i++) {
                int start=nums[i], end=start;
                while(i+1<nums.Length&&nums[i+1]==end+1) end=nums[++i];
                ranges.Add(start==end?start.ToString(CultureInfo.InvariantCulture):start+"–"+end);
            }
            return string.Join(", ",ranges);
        }
        // Called before the first XFont is constructed.
        DocumentTools.EnsureFont();
        var doc = new PdfDocument();
        try {
            doc.Info.Title=guide.Title;doc.Info.Subject="Bound finishing rehearsal and output-form map";doc.Info.Creator="RenraVik finishing rehearsal";
            // This font file is used only to look up glyph coverage in WrappedText.
            var fontData=new TrueTypeFont(Path.Combine(AppContext.BaseDirectory,"Fonts","NotoSans-Regular.ttf"));
            XFont regular=new XFont("RenraVik Sans",9.5),small=new XFont("RenraVik Sans",8),heading=new XFont("RenraVik Sans",13),large=new XFont("RenraVik Sans",23);
            XSolidBrush ink=new XSolidBrush(XColor.FromArgb(22,48,65)),muted=new XSolidBrush(XColor.FromArgb(87,108,119));
            // y is the top of the next row in points, and g draws on the current page. Both are
            // shared and updated by every local helper.
            double y=0;XGraphics? g=null;
            // Throws once 256 pages exist, before adding another. It releases the previous page's
            // graphics, sizes the new page to 210 × 297 mm, draws the header, and restarts y at
            // 111, below the rule at 94. The content column runs from 42 to 553, which gives the
            // 511-point width used throughout.
            void Page(){if(doc.PageCount>=256)throw new FinishingException("finishing-document-size","The printable guide exceeds 256 pages. Divide the production layout and prepare separate guides; no truncated guide was produced.");g?.Dispose();var page=doc.AddPage();page.Width=XUnit.FromMillimeter(210);page.Height=XUnit.FromMillimeter(297);g=XGraphics.FromPdfPage(page);g.DrawString("FINISHING REHEARSAL",large,ink,new XRect(42,32,511,32),XStringFormats.TopLeft);g.DrawString("Operator guide / inspect a physical sample before production",small,muted,new XRect(42,70,511,13),XStringFormats.TopLeft);g.DrawLine(new XPen(XColor.FromArgb(179,202,198),1),42,94,553,94);y=111;}
            // 760 is the lowest content edge, which keeps text above the footer rule at 785. For
            // example, with y at 750 a 15-point row would end at 765, so a new page starts.
            void Need(double height){if(y+height>760)Page();}
            void Row(string text,XFont? font,XBrush? brush=null,double height=15){Need(height);g!.DrawString(text,font,brush??ink,new XRect(42,y,511,height),XStringFormats.TopLeft);y+=height;}
            void WrappedText(string text,XFont? font=null,XBrush? brush=null){
                font??=regular;brush??=ink;
                // Tab, LF and CR are exempt because they are replaced or split on below. Any other
                // character with no glyph in the bundled font fails the whole guide.
                if(text.EnumerateRunes().Any(r=>r.Value is not 9 and not 10 and not 13 && fontData.Glyph(r.Value)==0))
                    throw new FinishingException("finishing-font","The guide contains text unavailable in the bundled font. Replace unsupported characters in titles, stock or form labels; no substituted guide was produced.");
                // Characters from U+0590 to U+0DFF are refused even when the font has glyphs for
                // them.
                if(text.EnumerateRunes().Any(r=>r.Value is >=0x0590 and <=0x0DFF))
                    throw new FinishingException("finishing-script","The guide contains text requiring shaping unsupported by this renderer. Use a separately typeset operator guide for this text.");
                // CRs are dropped and tabs become spaces. Each LF starts a paragraph, and an empty
                // paragraph leaves an 8-point gap.
                foreach(var paragraph in text.Replace("\r","").Replace('\t',' ').Split('\n')){
                    var line="";
                    // Removing empty entries collapses runs of spaces.
                    foreach(var word in paragraph.Split(' ',StringSplitOptions.RemoveEmptyEntries)){
                        // A single word wider than the column fails the guide instead of being
                        // clipped.
                        if(g!.MeasureString(word,font).Width>511)throw new FinishingException("finishing-word","An unbroken word or label is too wide for the guide. Add spaces or shorten it; text will not be clipped.");
                        var candidate=line.Length==0?word:line+" "+word;
                        // Greedy wrapping: when adding the word would overflow, the current line
                        // is drawn and the word starts the next line. Because every word fits on
                        // its own, the line drawn here is never empty.
                        if(g!.MeasureString(candidate,font).Width>511){Row(line,font,brush);line=word;}else line=candidate;
                    }
                    if(line.Length>0)Row(line,font,brush);else{Need(8);y+=8;}
                }
                // Adds a 5-point gap after every text block.
                y+=5;
            }
            // Requiring 58 points first stops a heading from being stranded at the foot of a page.
            void Section(string title){Need(58);y+=7;WrappedText(title,heading);}
            try {Page();
                WrappedText(guide.Title,heading);
                var s=guide.Plan.Settings;
                WrappedText($"{s.Mode} / {Imposer.WorkStyleName(s.WorkStyle)} / {Number(s.SheetWidth)} × {Number(s.SheetHeight)} mm\n{guide.FormCount} output PDF form(s); {guide.PhysicalSheetsPerRun} physical sheet(s) per layout run; {guide.BlankPlacements} blank placement(s).");
                WrappedText("ARTWORK SHA-256: "+guide.ArtworkSha256,small,muted);WrappedText("PLAN: "+guide.PlanFingerprint,small,muted);WrappedText("GUIDE: "+guide.BasisFingerprint,small,muted);
                WrappedText("Use only with the captured artwork, layout and configured stock. This is guidance, not a completed-work record, cutter program, printer release or approval.");
                if(guide.Warnings.Length!=0){
                    Section("CHECK BEFORE USING THIS GUIDE");
                    foreach(var warning in guide.Warnings) WrappedText("Check: "+warning);
                }
                Section("REHEARSAL STEPS");
                foreach(var step in guide.Steps){
                    // Reserving 110 points makes each step start on a new page unless its heading
                    // and opening lines fit.
                    Need(110);Section(step.Number+". "+step.Title);
                    WrappedText(step.Evidence+" | Output forms "+Ref(step.FormNumbers)+" | Physical sheets "+Ref(step.PhysicalSheetNumbers),small,muted);
                    WrappedText(step.Instruction);
                    WrappedText("Why: "+step.Why,small,muted);
                    foreach(var check in step.Checkpoints)WrappedText("[ ] "+check);
                }
                if(guide.BookletLeaves.Length!=0){
                    Section("BOOKLET LEAF MAP");
                    WrappedText("Leaf 1 is outermost within each signature. Source positions below are front pair, then back pair; they are not a proposed reading sequence. A blank is intentional padding. Copies are repeated products after the mapped passes and separation.",small,muted);
                    foreach(var leaf in guide.BookletLeaves)
                        WrappedText($"Signature {leaf.SignatureNumber} / leaf {leaf.LeafNumber} of {leaf.LeavesInSignature}: forms {Ref(leaf.FormNumbers)}; source positions {string.Join(", ",leaf.SourcePageNumbers.Select(n=>n?.ToString(CultureInfo.InvariantCulture)??"blank"))}; copies per physical sheet {leaf.CopiesPerSheet}.");
                }
                if(guide.CutStackPiles.Length!=0){
                    Section("LOGICAL CUT-PILE MAP");
                    WrappedText("Arrange each logical pile in the physical-sheet order below after confirming the actual delivered stack direction. The map preserves front/back source identities; it is not a cutter program.",small,muted);
                    foreach(var pile in guide.CutStackPiles){
                        Section("Pile "+pile.PileNumber);
                        // The back source is printed only when the sheet maps to more than one
                        // form.
                        foreach(var item in pile.Items)
                            WrappedText($"Physical sheet {item.PhysicalSheetNumber}; forms {Ref(item.FormNumbers)}; front/source {item.FrontSourcePageNumber?.ToString(CultureInfo.InvariantCulture)??"blank"}{(item.FormNumbers.Length>1?"; back "+(item.BackSourcePageNumber?.ToString(CultureInfo.InvariantCulture)??"blank"):"")}.");
                    }
                }
                Section("OUTPUT FORM AND PLACEMENT MAP");WrappedText(guide.GeometryNote,small,muted);
                foreach(var form in guide.Forms){
                    Need(75);Section("Form "+form.FormNumber+" / physical sheet "+form.PhysicalSheetNumber+" / "+form.Side);
                    WrappedText(form.Label,small,muted);WrappedText("Uses this form "+form.Passes+" time(s) per physical sheet. Placement numbers follow the plan's stored order, not an assumed left-to-right reading order.",small,muted);
                    foreach(var placement in form.Placements){
                        WrappedText($"Position {placement.PlacementNumber}: source {(placement.SourcePageNumber?.ToString(CultureInfo.InvariantCulture)??"blank cell")}; {Number(placement.WidthMm)} × {Number(placement.HeightMm)} mm; left {Number(placement.Xmm)}, top {Number(placement.Ymm)} mm; rotation {placement.Rotation}°; scale {Number(placement.Scale*100)}%.",small);
                    }
                }
                // If fewer than 260 points remain, the limitations heading and the operator record
                // start on a new page.
                Need(260);
                Section("LIMITATIONS AND OPERATOR RECORD");foreach(var limitation in guide.Limitations)WrappedText(limitation);
                WrappedText("Operator: ____________________    Date: ____________________\nPhysical sample checked: ____________________\nAgreed cutting / folding / binding / packing notes:\n________________________________________________________\n________________________________________________________");
            } finally {g?.Dispose();}
            // Footers are drawn only after all pages exist, so "Page i of N" uses the final count.
            // They sit at 785 to 798, below the 760 content limit.
            for(int i=0;i<doc.PageCount;i++){using var canvas=XGraphics.FromPdfPage(doc.Pages[i]);canvas.DrawLine(new XPen(XColor.FromArgb(210,220,224),.5),42,785,553,785);canvas.DrawString("Rehearsal / operator confirmation required",small,muted,new XRect(42,798,511,14),XStringFormats.TopLeft);canvas.DrawString($"Page {i+1} of {doc.PageCount}",small,muted,new XRect(42,798,511,14),XStringFormats.TopRight);}
            // Passing false keeps the memory stream open so its bytes can be read after saving.
            // The document itself is disposed in the outer finally.
            using var output=new MemoryStream();doc.Save(output,false);return output.ToArray();
        } finally {doc.Dispose();}
    }
}
