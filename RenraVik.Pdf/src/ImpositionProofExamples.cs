/*
 * Builds one of three fixed proof jobs. It makes a sample document of 85 by 55 pages, sets a 3 by
 * 3 grid on a 297 by 210 sheet and returns it with the imposer's layout plan. The index picks both
 * the page count and the layout mode.
 */
namespace RenraVik.Pdf;
public static class ImpositionProofExamples
{
    public static readonly string[] Names = ["23-page sequential proof", "7-design repeat proof", "37-page cut-stack proof"];
    public static (PdfJob Document, RenraVik.Core.LayoutPlan Plan) Prepare(int index)
    {
        // Only 0 to 2 are valid, matching Names and the parallel page-count and mode arrays.
        if (index < 0 || index > 2) throw new RenraVik.Core.LayoutException("Choose one of the three proof examples.");
        // Index 2 gives 37 pages and CutStack mode.
        var pages = new[] { 23, 7, 37 }; var document = DocumentTools.Sample(pages[index], 85, 55, $"DG095-example-{index}.pdf");
        var settings = new RenraVik.Core.LayoutSettings { SheetWidth = 297, SheetHeight = 210, Rows = 3, Columns = 3, Left = 15, Right = 15, Top = 15, Bottom = 15, GutterX = 4, GutterY = 4,
            Scaling = RenraVik.Core.Scaling.Fit, Box = RenraVik.Core.BoxKind.Trim, Mode = new[] { RenraVik.Core.LayoutMode.NUp, RenraVik.Core.LayoutMode.Repeat, RenraVik.Core.LayoutMode.CutStack }[index], RepeatAll = true, CropMarks = true, RegistrationMarks = true, SheetLabel = true };
        return (document, RenraVik.Core.Imposer.Create(document.Pages, settings));
    }
}
