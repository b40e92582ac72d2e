/*
 * Reads a page's boxes, maps them onto a renravik and turns mouse drags into rectangles clamped
 * to the paper. Box picks a requested box with fallbacks, and Project maps it through a matrix
 * into sheet millimetres measured from the top. PaperPolicy filters the shared paper list for
 * beginners.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenraVik.Core;

public enum PageBoxKind { Media, Crop, Trim, Bleed, Art }
public record DisplayBox(PageBoxKind Kind, PdfBox Bounds, bool Explicit);
public record PageRectangle(double X, double Y, double Width, double Height) {
    // Both endpoints are clamped to the paper.
    public static PageRectangle FromDrag(double x1, double y1, double x2, double y2, double width, double height) {
        x1 = Math.Clamp(x1, 0, width); x2 = Math.Clamp(x2, 0, width);
        y1 = Math.Clamp(y1, 0, height); y2 = Math.Clamp(y2, 0, height);
        // Min and Abs normalise any drag direction, so a drag from (30,40) to (10,5) yields X 10,
        // Y 5, Width 20, Height 35.
        return new PageRectangle(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));
    }
}
public static class PageGeometry {
    public static DisplayBox Box(SourcePage page, PageBoxKind kind) {
        var bounds = kind switch {
            PageBoxKind.Media => page.MediaBox,
            PageBoxKind.Crop => page.CropBox,
            PageBoxKind.Trim => page.TrimBox,
            PageBoxKind.Bleed => page.BleedBox,
            _ => page.ArtBox
        };
        // A missing box falls back to the crop box, then the media box, and Explicit records
        // whether the requested box was actually present.
        return new DisplayBox(kind, bounds ?? page.CropBox ?? page.MediaBox, bounds is not null);
    }
    public static PageRectangle Project(PdfBox box, Matrix matrix, double sheetHeight) {
        // All four corners are transformed because a rotation can swap or mirror edges, and their
        // min and max give the axis-aligned bounds.
        var p = new[] { matrix.Apply(box.X, box.Y), matrix.Apply(box.Right, box.Y), matrix.Apply(box.X, box.Top), matrix.Apply(box.Right, box.Top) };
        // Subtracting the converted top edge from sheetHeight flips the bottom-up origin into a
        // top-down one, so sheetHeight must already be in the units Units.Mm returns.
        return new PageRectangle(Units.Mm(p.Min(v => v.X)), sheetHeight - Units.Mm(p.Max(v => v.Y)),
            Units.Mm(p.Max(v => v.X) - p.Min(v => v.X)), Units.Mm(p.Max(v => v.Y) - p.Min(v => v.Y)));
    }
    /// <summary>
    /// Places the page at the origin at its own media size and rotation on a sheet exactly its
    /// height, so Imposer.Transform returns the matrix that shows it upright.
    /// </summary>
    public static Matrix Upright(SourcePage page) { var (w, h) = page.Size(BoxKind.MediaBox, 0); return Imposer.Transform(page, new Placement(0, page.Index, 0, 0, w, h, 1, page.Rotation, 0, 0, w, h), new LayoutSettings { SheetHeight = h, Box = BoxKind.MediaBox }); }
}

public static class PaperPolicy {
    /// <summary>
    /// Both sides must lie within 50 to 450 inclusive and be finite, so 210 by 297 passes while 500
    /// by 700 or NaN fails.
    /// </summary>
    public static bool BeginnerSize(double w, double h) => double.IsFinite(w) && double.IsFinite(h) && w >= 50 && h >= 50 && w <= 450 && h <= 450;
    public static IEnumerable<KeyValuePair<string, PaperSize>> Available(bool beginner) => Imposer.Papers.Where(p => !beginner || BeginnerSize(p.Value.Width, p.Value.Height));
}
