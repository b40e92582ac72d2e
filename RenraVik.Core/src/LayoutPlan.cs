/*
 * Immutable records describe a layout result: a LayoutPlan holds its settings, sheet sides listing
 * placements, a blank count, warnings and optional folding, while LayoutFix pairs a label and
 * explanation with full alternative settings.
 */
using System.Text.Json.Serialization;

namespace RenraVik.Core;

public record Placement(Int32 Slot, Int32? SourceIndex, Double X, Double Y, Double Width, Double Height,
    Double Scale, Int32 Rotation, Double CellX, Double CellY, Double CellWidth, Double CellHeight)
{
    /// <summary>Content translation (x,y offset) applied to source content within the slot.</summary>
    public Double ContentShiftX { get; init; }

    /// <summary>See <see cref="ContentShiftX"/>.</summary>
    public Double ContentShiftY { get; init; }
}

public record SheetSide(Int32 Index, String Label, IReadOnlyList<Placement> Placements);

public record LayoutPlan(
    LayoutSettings Settings,
    IReadOnlyList<SheetSide> Sheets,
    Int32 BlankCount,
    IReadOnlyList<String> Warnings)
{
    /// <summary>
    /// Omitted from JSON output when null, so plans without folding serialize without this key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FoldGeometry? Folding { get; init; }
}

public class LayoutException(String message) : Exception(message);

/// <summary>
/// Affine transform in PDF convention: [A B C D E F] mapping (x,y) → (A·x + C·y + E, B·x + D·y + F).
/// </summary>
public readonly record struct Matrix(Double A, Double B, Double C, Double D, Double E, Double F)
{
    /// <summary>
    /// For example, with A=1, B=0, C=0, D=1, E=10 and F=5, the point (2,3) maps to (12,8).
    /// </summary>
    public (Double X, Double Y) Apply(Double x, Double y) =>
        (A * x + C * y + E, B * x + D * y + F);
}

public record LayoutFix(String Label, String Explanation, LayoutSettings Settings, string Requires = "");
