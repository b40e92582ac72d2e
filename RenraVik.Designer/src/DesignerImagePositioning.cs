/*
 * Converts a drag on a cropped picture into new focal percentages. The constructor takes a
 * snapshot of the element's content size, its placed image size, its rotation and its starting
 * focus. AtPageOffset turns the page delta into the element's local axes, and Position then scales
 * each axis by that axis's overspill and clamps the result. Every call measures from the
 * snapshot's start, so each delta must be the total offset since the drag began.
 */
using System;

namespace RenraVik.Designer;

/// <summary>The result of moving a picture by a page-space delta.</summary>
/// <param name="XPercent">Horizontal focal percentage after clamping.</param>
/// <param name="YPercent">Vertical focal percentage after clamping.</param>
public sealed record DesignerImagePosition(double XPercent, double YPercent);

/// <summary>Headless page-to-image drag mathematics.</summary>
/// <remarks>
/// Values hold the element's local content size and the placed image size
/// before the element clip. Overspill is computed independently on X and Y;
/// an axis without overspill keeps its starting value.
/// </remarks>
public sealed class DesignerImagePositioning
{
    /// <summary>Unrotated content width in millimetres.</summary>
    public double LocalWidthMm { get; }
    /// <summary>Unrotated content height in millimetres.</summary>
    public double LocalHeightMm { get; }
    /// <summary>Placed image width before clipping.</summary>
    public double ImageWidthMm { get; }
    /// <summary>Placed image height before clipping.</summary>
    public double ImageHeightMm { get; }
    /// <summary>Quarter-turn rotation of the element.</summary>
    public int RotationDegrees { get; }
    /// <summary>Starting X focus.</summary>
    public double StartXPercent { get; }
    /// <summary>Starting Y focus.</summary>
    public double StartYPercent { get; }
    /// <summary>Absolute horizontal crop overspill remains non-zero.</summary>
    public bool HasHorizontalCrop => ImageWidthMm - LocalWidthMm > 1e-8;
    /// <summary>Absolute vertical crop overspill remains non-zero.</summary>
    public bool HasVerticalCrop => ImageHeightMm - LocalHeightMm > 1e-8;

    /// <summary>
    /// Every value is read once here and the properties have no setters, so a change to the element
    /// or its placed layout needs a new instance.
    /// </summary>
    internal DesignerImagePositioning(DesignerElement e, DesignerImageLayout placed)
    {
        (double localWidth, double localHeight) = DesignerService.ContentSize(e);
        LocalWidthMm = localWidth;
        LocalHeightMm = localHeight;
        ImageWidthMm = placed.WidthMm;
        ImageHeightMm = placed.HeightMm;
        RotationDegrees = e.RotationDegrees;
        StartXPercent = e.ImagePositionXPercent;
        StartYPercent = e.ImagePositionYPercent;
    }

    /// <summary>At least one axis can pan its overflow.</summary>
    public bool CanDrag => HasHorizontalCrop || HasVerticalCrop;

    /// <summary>Apply one page-space movement.</summary>
    /// <param name="dxMm">Positive X is rightward on the sheet.</param>
    /// <param name="dyMm">Positive Y is downward on the sheet.</param>
    public DesignerImagePosition AtPageOffset(double dxMm, double dyMm)
    {
        // Non-finite deltas are rejected before rotation, so they never reach the percentage
        // arithmetic.
        if (!double.IsFinite(dxMm) || !double.IsFinite(dyMm))
            throw new ArgumentException("Picture movement needs finite page millimetres.");

        (double localDx, double localDy) = RotationDegrees switch
        {
            0 => (dxMm, dyMm),
            90 => (dyMm, -dxMm),
            180 => (-dxMm, -dyMm),
            270 => (-dyMm, dxMm),
            _ => throw new ArgumentException("Picture movement supports quarter-turn rotation only.")
        };

        // Each axis pairs its rotated delta with its own overspill. At 90°, dragging 4 mm down
        // gives localDx = 4 and localDy = 0, so only the horizontal focus moves.
        return new DesignerImagePosition(
            Position(StartXPercent, ImageWidthMm - LocalWidthMm, localDx),
            Position(StartYPercent, ImageHeightMm - LocalHeightMm, localDy));
    }

    /// <summary>
    /// With overspill 20 mm, start 50 and delta 5 mm, the result is 50 − (5/20)·100 = 25. Zero or
    /// negative overspill, as when the picture fits inside the frame, keeps the start value.
    /// </summary>
    static double Position(double start, double overspill, double delta) =>
        overspill <= 1e-8 ? start : Math.Clamp(start - (delta / overspill) * 100d, 0d, 100d);
}
