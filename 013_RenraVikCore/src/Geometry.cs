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
