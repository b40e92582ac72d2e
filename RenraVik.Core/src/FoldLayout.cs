/*
 * Immutable records carry a fold job from its chosen settings through the per-scheme definition to
 * the computed panel placements and ordered fold lines.
 */
namespace RenraVik.Core;

public sealed record FoldSettings(
    FoldScheme Scheme = FoldScheme.HalfFold,
    FoldInput Input = FoldInput.Panels,
    double FlatWidth = 297,
    double FlatHeight = 210,
    double Tuck = 0,
    bool Marks = true);

public sealed record FoldDefinition(
    FoldScheme Scheme,
    string Name,
    int PanelCount,
    string Description,
    string Convention,
    IReadOnlyList<string> Instructions,
    bool SupportsTuck)
{
    /// <summary>
    /// Counts two pages per panel, so a 3-panel scheme takes 6 input pages.
    /// </summary>
    public int InputPageCount => PanelCount * 2;

    /// <summary>
    /// One product uses every input page, so this always equals InputPageCount.
    /// </summary>
    public int PagesPerProduct => InputPageCount;
}

public sealed record FoldPanel(
    int PageNumber,
    string Label,
    double X,
    double Y,
    double Width,
    double Height,
    int Rotation);

public sealed record FoldLine(
    double X1,
    double Y1,
    double X2,
    double Y2,
    int Order,
    string Instruction);

public sealed record FoldRectangle(double X, double Y, double Width, double Height);
