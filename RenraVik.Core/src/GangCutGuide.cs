/*
 * Immutable records that make up a cutter guide: the guide holds the run id, the sheet width and
 * height, the steps in order and the resulting piles. Each step records its cut direction,
 * coordinate, bounds and the two pieces it yields.
 */
namespace RenraVik.Core;

/// <summary>
/// One physical guillotine step in a gang cutter.
/// </summary>
public record GangCutStep(
    int Number,
    string Piece,
    bool Vertical,
    double Coordinate,
    PageRectangle Bounds,
    string? FirstPiece,
    string? SecondPiece,
    bool FinalTrim,
    string Destination);

/// <summary>
/// A finished or intermediate pile created by the cutter. Trim is the trimmed final size.
/// </summary>
public record GangCutPile(
    string Piece,
    string OrderId,
    int Position,
    PageRectangle Trim,
    int Quantity,
    string Route,
    string? Instructions)
{
    /// <summary>
    /// Defaults to an empty array, so a pile made without spans holds no null, and init allows
    /// setting it only during construction.
    /// </summary>
    public GangSpan[] LogicalSpans { get; init; } = [];
}

/// <summary>An inspectable, printable guide for the cutter operator.</summary>
public record GangCutGuide(
    string RunId,
    double Width,
    double Height,
    GangCutStep[] Steps,
    GangCutPile[] Piles);
