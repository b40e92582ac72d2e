/*
 * Immutable records hold a cover's input settings, each with a default, and the computed plan,
 * which keeps those settings beside the resolved spine, overall size, cut area, panels and fold
 * positions.
 */
namespace RenraVik.Core;

public record BookCoverSettings(
    BookCoverKind Kind = BookCoverKind.Paperback,
    double FaceWidth = 148, double FaceHeight = 210,
    double Spine = 10, CoverSpineMode SpineMode = CoverSpineMode.Supplied,
    int BodyPages = 200, double SheetCaliper = .1,
    double BindingAllowance = 0,
    double Bleed = 3, double Hinge = 7, double Wrap = 15,
    double BackFlap = 80, double FrontFlap = 80,
    double SafeInset = 5, bool RightBinding = false);

/// <summary>
/// One named area of the layout, given by its position and size.
/// </summary>
public record CoverRectangle(string Role, double X, double Y, double Width, double Height);
public record BookCoverPlan(
    BookCoverSettings Settings, double Spine, double Width, double Height,
    CoverRectangle Cut, CoverRectangle[] Panels, double[] FoldX, string[] Notes);
