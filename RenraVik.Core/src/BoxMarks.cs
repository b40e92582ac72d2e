/*
 * Records describe crop and rule mark settings for page boxes on an arranged sheet, plus the
 * stroke plan built from them. By default the trim box is marked, both in preview and in print.
 */
namespace RenraVik.Core;

/// <summary>
/// Each set can switch preview and print separately, and carries its own mark length, offset and
/// stroke weight.
/// </summary>
public record BoxMarkSet(MarkBoundary Box, bool Preview = true, bool Print = true, double Length = 2, double Offset = 1, double Weight = .35);

/// <summary>Primary and additional crop/rule marks for one page box across an arranged sheet.</summary>
public record BoxMarkSettings
{
    public MarkBoundary Primary { get; init; } = MarkBoundary.TrimBox;
    public MarkPosition Position { get; init; }
    public bool Labels { get; init; }
    public BoxMarkSet[] Sets { get; init; } = [new BoxMarkSet(MarkBoundary.TrimBox, true, true)];
}

/// <summary>
/// Each stroke is a line segment. Primary flags the primary box's marks, and Boxes lists every box
/// that the stroke serves.
/// </summary>
public record MarkStroke(double X1, double Y1, double X2, double Y2, double Weight, bool Primary, MarkBoundary[] Boxes);
public record BoxMarkPlan(MarkStroke[] Strokes, string[] Warnings, string Legend);
