/*
 * Computes page boxes in PDF points and turns them into the size a page takes up in millimetres.
 * SourcePage.Box picks the requested box, falls back to larger boxes when it is missing, and clips
 * the result to MediaBox through PdfBox.Intersect. Size then applies UserUnit, converts with
 * Units.Mm, and swaps width and height for quarter-turn rotations.
 */
namespace RenraVik.Core;

/// <summary>Прямоугольник в точках PDF: x влево, y вверх.</summary>
public record PdfBox(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Top => Y + Height;

    /// <summary>Пересечение. Без перекрытия размер нулевой.</summary>
    public PdfBox Intersect(PdfBox other)
    {
        // The overlap starts at the larger lower-left corner, and its width and height never go
        // below zero. For example, spans 0..10 and 20..30 give width 0.
        var x0 = Math.Max(X, other.X);
        var y0 = Math.Max(Y, other.Y);
        return new PdfBox(x0, y0,
            Math.Max(0, Math.Min(Right, other.Right) - x0),
            Math.Max(0, Math.Min(Top, other.Top) - y0));
    }
}

/// <summary>Страница PDF. Только геометрия — без растра и шрифтов.</summary>
public record SourcePage(
    int Index,
    PdfBox MediaBox,
    PdfBox? CropBox,
    PdfBox? TrimBox,
    PdfBox? BleedBox,
    int Rotation,
    double UserUnit = 1.0)
{
    public PdfBox? ArtBox { get; init; }

    /// <summary>
    /// Прямоугольник страницы, обрезанный по MediaBox.
    /// </summary>
    public PdfBox Box(BoxKind kind)
    {
        // A missing TrimBox or BleedBox falls back to CropBox and then to MediaBox. Any other kind
        // yields MediaBox.
        var b = kind switch
        {
            BoxKind.CropBox => CropBox ?? MediaBox,
            BoxKind.TrimBox => TrimBox ?? CropBox ?? MediaBox,
            BoxKind.BleedBox => BleedBox ?? CropBox ?? MediaBox,
            _ => MediaBox,
        };
        return b.Intersect(MediaBox);
    }

    /// <summary>Размер блока с учётом /Rotate, в мм. Первый элемент — ширина.</summary>
    public PaperSize Size(BoxKind box = BoxKind.MediaBox, int extraRotation = 0)
    {
        var b = Box(box);
        // UserUnit scales the points before conversion, so 595 pt at UserUnit 1 gives about 209.9
        // mm.
        var wMm = Units.Mm(b.Width * UserUnit);
        var hMm = Units.Mm(b.Height * UserUnit);
        // A total rotation of 90 gives 90 % 180 = 90, which is not zero, so the pair is returned
        // as (height, width).
        return (Rotation + extraRotation) % 180 == 0 ? (wMm, hMm) : (hMm, wMm);
    }
}
