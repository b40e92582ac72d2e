namespace RenraVik.Core;

/// <summary>Идеальные единицы — PostScript-пункты (1 pt = 1/72 дюйма).</summary>
public static class Units
{
    /// <summary>Миллиметры → пункты.</summary>
    public static double Pt(double mm) => mm * 72.0 / 25.4;

    /// <summary>Пункты → миллиметры.</summary>
    public static double Mm(double pt) => pt * 25.4 / 72.0;
}

/// <summary>Ручное размещение страницы на листе (режим <c>manual</c>).</summary>
public record ManualItem(int Page, int Sheet, double X, double Y, double Scale = 1.0, int Rotation = 0);

/// <summary>
/// A width and height in millimetres. Callers read it as Width/Height, W/H, WidthMm/HeightMm or
/// Item1/Item2 (or the lower-case names some windows use), or deconstruct it as (width, height).
/// </summary>
public readonly record struct PaperSize(double Width, double Height)
{
    public double W => Width;
    public double H => Height;
    public double WidthMm => Width;
    public double HeightMm => Height;
    public double Item1 => Width;
    public double Item2 => Height;
    public double width => Width; public double height => Height; public double w => Width; public double h => Height; public double widthMillimeters => Width; public double heightMillimeters => Height;
    public static implicit operator PaperSize((double Width, double Height) size) => new(size.Width, size.Height);
}
