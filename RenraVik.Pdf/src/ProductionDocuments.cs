/*
 * Produces three production PDFs as byte arrays. The first is a two-sided calibration sheet drawn
 * with XGraphics. The second is a replacement set made by re-exporting an imposition and copying
 * chosen sheet sides. The third is a job ticket built from job, approval, equipment and finishing
 * text and stamped with a QR code. Each method owns and disposes its own documents and streams.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Printed feed/register test, replacement pages and a job ticket.</summary>
public static class ProductionDocuments
{
    public static byte[] CalibrationSheet(LayoutSettings settings, string machine,
        string stock, string feed)
    {
        // Both sheet dimensions must be at least 210 mm so the reference square and the
        // instruction block fit.
        if (settings.SheetWidth < 210 || settings.SheetHeight < 210)
            throw new LayoutException("Calibration sheets need at least 210 × 210 mm for the 100 mm reference square and measurement instructions.");
        DocumentTools.EnsureFont();
        using var document = new PdfDocument();
        var title = new XFont("RenraVik Sans", 10);
        var small = new XFont("RenraVik Sans", 8);
        var pen = new XPen(XColors.Black, .4);
        // Builds two pages that differ only in the FRONT/BACK label, so both sides of a duplex
        // sheet can be measured.
        for (int side = 0; side < 2; side++)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromMillimeter(settings.SheetWidth);
            page.Height = XUnit.FromMillimeter(settings.SheetHeight);
            using var graphics = XGraphics.FromPdfPage(page);
            double width = page.Width.Point;
            double height = page.Height.Point;
            double cx = width / 2;
            double cy = height / 2;
            // This is half the side of the reference square. The square spans cx ± square, which
            // gives the 100 mm side named in its caption.
            double square = Units.Pt(50);
            graphics.DrawString($"RENRAVIK CALIBRATION | {(side == 0 ? "FRONT" : "BACK")} | {DateTime.UtcNow:yyyy-MM-dd}",
                title, XBrushes.Black, new XRect(Units.Pt(12), Units.Pt(12),
                width - Units.Pt(24), 20), XStringFormats.TopLeft);
            string description = $"Machine: {machine} | Stock: {stock} | Feed: {feed}";
            // Long descriptions are cut to 92 characters plus an ellipsis, so the line never
            // exceeds 95 characters.
            graphics.DrawString(description.Length > 95 ? description[..92] + "..." : description,
                small, XBrushes.Black, new XRect(Units.Pt(12), Units.Pt(22),
                width - Units.Pt(24), 20), XStringFormats.TopLeft);
            // The centre lines overshoot the square by 8 points. The corner loop adds a 10-point
            // circle and an 18-point cross at each corner.
            graphics.DrawRectangle(pen, cx - square, cy - square, square * 2, square * 2);
            graphics.DrawLine(pen, cx - square - 8, cy, cx + square + 8, cy);
            graphics.DrawLine(pen, cx, cy - square - 8, cx, cy + square + 8);
            foreach (var p in new[] { (cx - square, cy - square), (cx + square, cy - square),
                (cx - square, cy + square), (cx + square, cy + square) })
            {
                graphics.DrawEllipse(pen, p.Item1 - 5, p.Item2 - 5, 10, 10);
                graphics.DrawLine(pen, p.Item1 - 9, p.Item2, p.Item1 + 9, p.Item2);
                graphics.DrawLine(pen, p.Item1, p.Item2 - 9, p.Item1, p.Item2 + 9);
            }
            graphics.DrawString("100 mm horizontal / 100 mm vertical", title, XBrushes.Black,
                new XRect(cx - square, cy + square + 14, square * 2, 30), XStringFormats.TopCenter);
            string[] instructions = ["Print at ACTUAL SIZE / 100%. Disable driver fit and image adjustments.",
                "Sheet: " + settings.SheetWidth.ToString("0.##") + " x " + settings.SheetHeight.ToString("0.##") + " mm. TOP is the top of this page.",
                "Measure each side viewed face-on: right/down error is positive.",
                "Enter opposite shifts and rotation. Scale = 100 / measured length x 100%.",
                "For duplex, verify your selected flip edge with a pencil mark first.",
                "This test has NO saved calibration applied. Reprint and measure after correcting."];
            // The six lines start Units.Pt(37) above the bottom edge and advance 11 points each.
            for (int i = 0; i < instructions.Length; i++)
                graphics.DrawString(instructions[i], small, XBrushes.Black,
                    new XRect(Units.Pt(12), height - Units.Pt(37) + i * 11,
                    width - Units.Pt(24), 14), XStringFormats.TopLeft);
        }
        using var stream = new MemoryStream();
        // Passing false keeps the MemoryStream open so ToArray can read it after saving.
        document.Save(stream, false);
        return stream.ToArray();
    }

    public static byte[] Recovery(PdfJob source, LayoutPlan layout,
        string physicalSheets, int repeatSets = 1)
    {
        if (repeatSets is < 1 or > 10000) throw new LayoutException("Choose 1–10,000 replacement sets.");
        // The page budget is the form count times the repeat count. For example, 4 forms × 5,000
        // sets = 20,000 pages is the largest allowed.
        var forms = ProductionMath.RecoveryForms(layout, physicalSheets);
        if (forms.Length * repeatSets > 20000)
            throw new LayoutException("Split the recovery into batches of at most 20,000 PDF pages.");
        // The imposition is exported without layout information, then reopened so its output pages
        // can be copied by index.
        using var stream = new MemoryStream(source.Export(
            layout with { Settings = layout.Settings with { IncludeLayoutInfo = false } }));
        using var document = PdfReader.Open(stream, PdfDocumentOpenMode.Import);
        using var result = new PdfDocument();
        result.Info.Title = "RenraVik exact sheet recovery";
        // Whole sets repeat in order: forms [2, 3] with two sets give pages 2, 3, 2, 3.
        for (int repeat = 0; repeat < repeatSets; repeat++)
            foreach (int f in forms) DocumentTools.CopyPage(result, document.Pages[f]);
        using var output = new MemoryStream();
        result.Save(output, false);
        return output.ToArray();
    }

    public static byte[] Ticket(PdfJob source, LayoutPlan plan, ProductionDetails details)
    {
        // Missing stock and equipment profiles are replaced with fixed defaults, so the equipment
        // review and finishing plan always run.
        var stock = details.Stock ?? new StockProfile("Unspecified", 420, 297, 120, .100,
            GrainDirection.Unspecified, 0, null);
        // Approval has three outcomes: none recorded; recorded and still matching this source and
        // settings; or recorded but no longer matching, which prints as obsolete.
        string text = $"Job number: {details.JobNumber}\nCustomer: {details.Customer}\nGenerated UTC: {DateTime.UtcNow:O}\n\n" +
            DeliveryPdf.JobDescription(source, plan) + "\n\nAPPROVAL\n" +
            (details.Approval is { } approval ? approval.Matches(source, plan.Settings) ?
            $"Current recorded approval: {approval.ApprovedBy}; {approval.ApprovedUtc:O}\nProof SHA-256: {approval.ProofSha}\nReference: {approval.Reference}"
            : "OBSOLETE APPROVAL - new proof required." : "No customer approval recorded.") +
            "\n\nEQUIPMENT REVIEW\n" + string.Join("\n", ProductionMath.Check(plan, stock, details.Equipment ??
            new EquipmentProfile("Unspecified", 20, 20, 2000, 2000, 0, 0, 0, 0, 40, 400, true, 5, 80, 1000, 1000))
            .Select(f => $"{f.Level}: {f.Problem} Remedy: {f.Remedy}")) +
            "\n\nFINISHING REHEARSAL\n" + ProductionMath.FinishingPlan(plan, stock) +
            "\n\nOPERATOR NOTES\n" + details.OperatorInstructions +
            "\n\nDELIVERY REQUIREMENTS\n" + details.DeliveryInstructions;
        // DeliveryPdf.Information renders the text, and the result is reopened in modify mode to
        // stamp the first page.
        using var info = new MemoryStream(DeliveryPdf.Information("Production job ticket", text));
        using var document = PdfReader.Open(info, PdfDocumentOpenMode.Modify);
        // The QR payload joins a fixed prefix, the job number and the source SHA-256 with vertical
        // bars.
        ProductionMarks.Qr(document.Pages[0],
            "RenraVik|" + details.JobNumber + "|" + source.Sha256, 485, 20, 60);
        using var output = new MemoryStream();
        document.Save(output, false);
        return output.ToArray();
    }
}
