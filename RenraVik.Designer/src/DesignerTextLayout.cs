/*
 * Holds text wrapped into lines for a box, with the heights and line positions, and whether the
 * text fits.
 */
namespace RenraVik.Designer;

public sealed record DesignerTextLayout(
    IReadOnlyList<string> Lines,
    double RequiredHeightMm,
    int FittingLineCount,
    bool HasOversizeWord)
{
    public double ContentWidthMm { get; init; }
    public double ContentHeightMm { get; init; }
    public double ContentRequiredHeightMm { get; init; }
    public double LineHeightMm { get; init; }
    /// <summary>
    /// Defaults to an empty list when not set.
    /// </summary>
    public IReadOnlyList<double> LineTopMm { get; init; } = [];
    public bool Fits { get; init; }
}
