/*
 * Immutable records describe tool steps, chained recipes and page placement, and compare equal
 * field by field.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

public record ToolRequest(string Kind, string Range = "all", double A = 0, double B = 0, double C = 0, double D = 0, string Text = "", string File = "", int Option = 0);
public record Recipe(string Name, ToolRequest[] Steps, LayoutSettings Layout, int MinimumPages = 1, int MaximumPages = 2000);
/// <summary>
/// Defaults give a 148 by 210 mm page at the origin with 3 mm bleed on each side.
/// </summary>
public sealed record DrawPageOptions(string Pages = "all", double XMm = 0, double YMm = 0, double WidthMm = 148, double HeightMm = 210, double BleedLeftMm = 3, double BleedTopMm = 3, double BleedRightMm = 3, double BleedBottomMm = 3, DrawPagePlacement Placement = DrawPagePlacement.AbsoluteTopLeft, DrawPageMissingPolicy MissingPolicy = DrawPageMissingPolicy.Hold, int Version = 1);
