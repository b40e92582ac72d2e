/*
 * Builds finished PDF files as byte arrays: A4 information pages, operator instruction sheets and
 * customer screen proofs, and also stamps a small label onto an existing press-form page. The text
 * outputs all go through AddTextPages, which word-wraps a body under a repeated heading and footer
 * and adds pages as needed. JobDescription and FinishingInstructions turn a layout plan and its
 * settings into that body text, and the proof cover reuses ModeName and RepeatDescription. Each
 * public builder saves into a MemoryStream that it returns as bytes.
 */
namespace RenraVik.Pdf;

/// <summary>
/// Proof settings; the defaults already fall inside the ranges Validate accepts.
/// </summary>
public record ProofOptions(int Dpi = 72, double Density = 30, bool ReaderOrder = true, bool Cover = true)
{
    /// <summary>
    /// Inclusive limits are 48–96 DPI and 15–65 density, so 48 or 65 pass and 47 fails; IsFinite
    /// also rejects NaN and infinities, which would otherwise slip past the range comparisons.
    /// </summary>
    public void Validate()
    {
        if (Dpi < 48 || Dpi > 96 || !double.IsFinite(Density) || Density < 15 || Density > 65)
            throw new Core.LayoutException("Screen proofs use 48–96 DPI and 15–65% watermark density.");
    }
}

/// <summary>
/// Already-rasterised PNG artwork plus the page size, in millimetres, that Proof gives it.
/// </summary>
public record ProofPage(byte[] Png, double WidthMm, double HeightMm);

public static class DeliveryPdf
{
    public static byte[] Information(string heading, string body)
    {
        using var output = new PdfSharp.Pdf.PdfDocument();
        AddTextPages(output, heading, body);
        // Passing false leaves the MemoryStream open, so ToArray can still read the saved bytes.
        using var stream = new MemoryStream(); output.Save(stream, false); return stream.ToArray();
    }
    /// <summary>
    /// Any mode not named here, including Manual, falls through to "Manual placements".
    /// </summary>
    static string ModeName(Core.LayoutMode mode) => mode switch { Core.LayoutMode.Sequential => "Sequential N-up", Core.LayoutMode.StepRepeat => "Step and repeat", Core.LayoutMode.Booklet => "Saddle-stitch booklet", Core.LayoutMode.CutStack => "Cut and stack", Core.LayoutMode.Folded => "Panel folding / crossfolding", _ => "Manual placements" };
    /// <summary>
    /// For Folded mode a null Fold prints empty flat sizes. The "per half-form" wording depends on
    /// Imposer.Combined for the work style and applies to booklet and grid layouts.
    /// </summary>
    static string RepeatDescription(Core.LayoutSettings s) => s.Mode == Core.LayoutMode.Folded
        ? $"Complete folded leaflets: {s.Columns} across x {s.Rows} down; flat size {s.Fold?.FlatWidth:0.##} x {s.Fold?.FlatHeight:0.##} mm"
        : s.Mode == Core.LayoutMode.Booklet ? $"Booklet spreads: {s.BookletAcross} across x {s.BookletDown} down {(Core.Imposer.Combined(s.WorkStyle) ? "per half-form" : "per side")}"
        : s.Mode == Core.LayoutMode.Manual ? $"Manual placements: {s.ManualItems.Length}" : $"Grid: {s.Columns} columns x {s.Rows} rows {(Core.Imposer.Combined(s.WorkStyle) ? "per half-form" : "per side")}";
    static string FinishingInstructions(Core.LayoutSettings s)
    {
        // Whole-sheet edits override every mode-specific instruction, because the stored layout
        // coordinates no longer match the final sheet.
        if (Core.SheetEditing.ChangesWholeSheetGeometry(s)) return "Automatic finishing, cutting and feed directions are held: whole-sheet edits changed the relationship between artwork, marks and the original placement geometry. Review the final renravik PDF and qualify the transformed trim, fold and feed positions with the operator; the original layout coordinates are not final machine settings.";
        return s.Mode switch
        {
            Core.LayoutMode.Folded => string.Join(" ", Core.Folding.Template(s.Fold ?? new Core.FoldSettings(Core.FoldScheme.CrossEight, Core.FoldInput.Panels, 297, 210, 0, true)).Instructions) + " Keep panels joined at folds; trim only the complete leaflet. Inspect the numbered physical dummy.",
            Core.LayoutMode.Booklet => "Print both sides using the specified work style, cut repeated sections apart, fold each leaf, gather by signature, then stitch/trim. Opposite page numbers on a flat form are intentional.",
            Core.LayoutMode.CutStack => "Print in output form order. Cut the stack into the grid positions, then gather the cut piles in the layout's slot order to restore the intended source sequence. Confirm the first and last items of each pile before the run.",
            Core.LayoutMode.StepRepeat => "Print the required quantity, back up paired work using the specified work style, then cut apart the repeated items. Inspect both sides before stacking finished copies.",
            _ => "Print forms in their labelled order, following any front/back or press-turn instructions above. Cut at the intended finished-item boundaries and check the required final sequence. Follow the job's agreed finishing specification."
        };
    }
    public static string JobDescription(PdfJob job, Core.LayoutPlan plan)
    {
        var s = plan.Settings;
        // The page map is capped at 80 forms with 24 positions each, to keep the sheet short.
        // SourceIndex is zero-based and is shown one-based (0 becomes "1"); null marks an empty
        // position.
        string map = string.Join("\n", plan.Sheets.Take(80).Select(side => side.Label + ": " + string.Join(", ", side.Placements.Take(24).Select(p => p.SourceIndex is int i ? (i + 1).ToString() : "blank"))));
        // Work-and-turn shows duplex or flip guidance, with folded products and booklets getting a
        // fixed note; every other work style reports the gripper edge and its clearance.
        string duplex = s.WorkStyle == Core.PressWorkStyle.WorkAndTurn ? (s.Mode is Core.LayoutMode.Booklet or Core.LayoutMode.Folded ? "Folded-product fronts/backs; follow the flip instruction below." : $"Duplex setting: {s.Duplex}") : $"Gripper edge: {s.Gripper}; clearance {s.GripperMargin:0.##} mm";
        // The separating gap appears only for combined work styles. Warnings sit between the
        // summary and the map, and the omission note is added only when there are more than 80
        // forms.
        return $"Job: {Path.GetFileName(job.SourcePath)}\nRevision SHA-256: {job.Sha256}\nSource: {job.Pages.Count} pages\nPress sheet: {s.SheetWidth:0.##} x {s.SheetHeight:0.##} mm\nArrangement: {ModeName(s.Mode)}; press work style: {Core.Imposer.WorkStyleName(s.WorkStyle)}\n{RepeatDescription(s)}\nForms/output PDF pages: {plan.Sheets.Count}; blank positions: {plan.BlankCount}\n{duplex}\nBleed retained: {s.Bleed:0.##} mm{(Core.Imposer.Combined(s.WorkStyle) ? $"; separating gap: {s.TurnGap:0.##} mm" : "")}\n\n" + string.Join("\n", plan.Warnings) + "\n\nFORM PAGE MAP (source page numbers)\n" + map + (plan.Sheets.Count > 80 ? "\nFurther forms omitted from this summary; use the full PDF and application monitor." : "");
    }
    /// <summary>
    /// Lays the body out on A4 portrait pages, in points: a 44 pt left margin, a 507 pt text width,
    /// the body starting at y 95, the footer at y 800, and a new page once y passes 758.
    /// </summary>
    static void AddTextPages(PdfSharp.Pdf.PdfDocument output, string heading, string body)
    {
        // EnsureFont runs before any "RenraVik Sans" font is created; the footer creates its own
        // 8 pt font on each page.
        DocumentTools.EnsureFont(); var bodyFont = new PdfSharp.Drawing.XFont("RenraVik Sans", 10); var titleFont = new PdfSharp.Drawing.XFont("RenraVik Sans", 21);
        // The graphics variable is null until the first NewPage call, which the try block makes
        // before any drawing.
        PdfSharp.Drawing.XGraphics graphics = null!; double y = 0; int number = 0;
        void NewPage() {
            // The previous page's graphics must be disposed before the next page is opened; the
            // finally block disposes the last one.
            graphics?.Dispose();
            var page = output.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromMillimeter(210); page.Height = PdfSharp.Drawing.XUnit.FromMillimeter(297);
            graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
            graphics.DrawString(heading, titleFont, PdfSharp.Drawing.XBrushes.DarkSlateGray, new PdfSharp.Drawing.XRect(44, 40, 507, 35), PdfSharp.Drawing.XStringFormats.TopLeft);
            graphics.DrawString($"RenraVik | information page {++number}", new PdfSharp.Drawing.XFont("RenraVik Sans", 8), PdfSharp.Drawing.XBrushes.Gray, new PdfSharp.Drawing.XRect(44, 800, 507, 16), PdfSharp.Drawing.XStringFormats.TopLeft); y = 95; }
        try {
            // Carriage returns are removed so CRLF text splits on LF like plain newlines; each
            // resulting line is treated as a paragraph.
            NewPage(); foreach (var paragraph in body.Replace("\r", "").Split('\n')) {
                string line = "";
                foreach (var word in paragraph.Split(' ')) {
                    // When adding a word would make the line wider than 507 pt, the pending line
                    // is drawn first and y moves 15 pt. A single word wider than that is never
                    // split and is drawn alone, running past the margin.
                    if (graphics.MeasureString(line.Length == 0 ? word : line + " " + word, bodyFont).Width > 507 && line.Length > 0) { if (y > 758) NewPage(); graphics.DrawString(line, bodyFont, PdfSharp.Drawing.XBrushes.Black, new PdfSharp.Drawing.XRect(44, y, 507, 16), PdfSharp.Drawing.XStringFormats.TopLeft); y += 15; line = ""; }
                    line += (line.Length == 0 ? "" : " ") + word;
                }
                if (y > 758) NewPage();
                // Ending a paragraph adds 18 pt, or 10 pt for an empty one, so blank lines give a
                // smaller gap.
                graphics.DrawString(line, bodyFont, PdfSharp.Drawing.XBrushes.Black, new PdfSharp.Drawing.XRect(44, y, 507, 16), PdfSharp.Drawing.XStringFormats.TopLeft); y += paragraph.Length == 0 ? 10 : 18;
            }
        } finally { graphics?.Dispose(); }
    }
    public static byte[] OperatorTicket(PdfJob job, Core.LayoutPlan plan)
    {
        using var output = new PdfSharp.Pdf.PdfDocument(); output.Info.Title = "Operator instructions - not a press form";
        // The do-not-print banner comes first, so it appears at the top of page one.
        AddTextPages(output, "Operator instructions", "INFORMATION ONLY - DO NOT INCLUDE THIS SHEET IN THE PRESS RUN.\n\n" + JobDescription(job, plan) + "\n\nFINISHING\n" + FinishingInstructions(plan.Settings) + " Verify a numbered physical proof before the production run.\n\nPrint press forms at Actual size / 100%. Follow the printer's colour/output specification; this instruction sheet is not PDF/X certification.");
        using var stream = new MemoryStream(); output.Save(stream, false); return stream.ToArray();
    }
    public static byte[] Proof(IReadOnlyList<ProofPage> pages, PdfJob job, Core.LayoutPlan plan, ProofOptions options)
    {
        // Options and the page count are checked before any document is created, so invalid input
        // produces no partial PDF.
        options.Validate();
        if (pages.Count == 0) throw new Core.LayoutException("There are no proof pages.");
        using var output = new PdfSharp.Pdf.PdfDocument();
        output.Info.Title = "Customer screen proof - not for production"; output.Info.Creator = "RenraVik 0.8 screen proof";
        // The cover is A4 text placed before the artwork. Its wording on page order depends on
        // ReaderOrder, and density is rounded to whole percent.
        if (options.Cover) AddTextPages(output, "CUSTOMER SCREEN PROOF", "FOR REVIEW AND APPROVAL ONLY\n\nThis file is supplied to check wording, page sequence and general placement. It is not a production print master and is not supplied for reproduction by another printer. The original high-resolution artwork is not embedded in these proof images.\n\n" + $"Artwork pages are rasterised at a maximum of {options.Dpi} DPI, with a permanent diagonal PROOF watermark at {options.Density:0}% density. Large sheets may use a lower effective resolution to keep this proof manageable. Colour and final print sharpness must not be judged from this screen proof. Watermarks and low resolution discourage reuse; they cannot prevent every copy or reconstruction.\n\n" + (options.ReaderOrder ? "READING ORDER\nThe following artwork pages are in the customer's normal reading order. On press, pages are rearranged so they become correct after cutting, folding and stitching. An outside booklet spread may show the last page beside page 1; that is intentional." : "RENRAVIK ORDER\nThe following artwork pages show press forms, not reading order. Pages deliberately appear paired, repeated or upside down so they back up and fold correctly. For example, a 16-page booklet begins with pages 16 and 1 together. Do not judge reading order by reading the flat form from left to right.") + "\n\nAPPROVAL\nPlease review every artwork page and report corrections using its source page number. Approval relates to this revision. Request a reading-order proof if the press layout is unclear.\n\n" + $"JOB SUMMARY\n{Path.GetFileName(job.SourcePath)} | {job.Pages.Count} source pages\nRevision: {job.Sha256}\nProduction layout: {ModeName(plan.Settings.Mode)} / {Core.Imposer.WorkStyleName(plan.Settings.WorkStyle)}\nSheet: {plan.Settings.SheetWidth:0.##} x {plan.Settings.SheetHeight:0.##} mm; {plan.Sheets.Count} press forms\n{RepeatDescription(plan.Settings)}.\n" + (plan.Settings.Mode == Core.LayoutMode.Booklet ? "The printer cuts repeated sections apart before folding and gathering." : "The printer cuts and finishes the imposed forms to the agreed job specification."));
        foreach (var proof in pages) {
            // Each artwork page takes the size of its ProofPage, not A4.
            var page = output.AddPage(); page.Width = PdfSharp.Drawing.XUnit.FromMillimeter(proof.WidthMm); page.Height = PdfSharp.Drawing.XUnit.FromMillimeter(proof.HeightMm);
            using var stream = new MemoryStream(proof.Png); using var image = PdfSharp.Drawing.XImage.FromStream(stream);
            // The PNG is stretched to fill the whole page, so an image whose proportions differ
            // from WidthMm x HeightMm is distorted.
            using var graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(page); graphics.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
        }
        using var result = new MemoryStream(); output.Save(result, false); return result.ToArray();
    }
    public static void SheetLabel(PdfSharp.Pdf.PdfPage page, string label, double widthMm)
    {
        // The label starts at 6 pt and is scaled in proportion to fit within Pt(widthMm - 16),
        // never below 2 pt. For example, a label measuring 300 against a limit of 200 gets 6 × 200
        // / 300 = 4 pt, and one measuring 1000 would work out to 1.2 pt and is raised to 2.
        DocumentTools.EnsureFont(); using var graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(page); var font = new PdfSharp.Drawing.XFont("RenraVik Sans", 6); double max = Core.Units.Pt(widthMm - 16); if (graphics.MeasureString(label, font).Width > max) font = new PdfSharp.Drawing.XFont("RenraVik Sans", Math.Max(2, 6 * max / graphics.MeasureString(label, font).Width));
        // The text is anchored Pt(8) from the left and Pt(2) above the page's bottom edge.
        graphics.DrawString(label, font, PdfSharp.Drawing.XBrushes.Black, new PdfSharp.Drawing.XPoint(Core.Units.Pt(8), page.Height.Point - Core.Units.Pt(2)));
    }
}
