/*
 * Immutable records hold page-operation settings: PageOperation pairs a required kind with
 * optional nested option records and nullable values, each left null unless set.
 */
namespace RenraVik.Control;

internal record PageBoxOptions(
    EditablePageBox Box,
    PageEdgeInsets Insets = null,
    bool UsePdfDefault = false);

/// <summary>
/// Positions are given in millimetres, while the font size is in points and defaults to 10.
/// </summary>
internal record PageTextOptions(
    string Value,
    double XMm,
    double YMm,
    int FontSizePt = 10);

internal record PageMaskOptions(
    double XMm,
    double YMm,
    double WidthMm,
    double HeightMm);

internal record PageOperation(
    PageOperationKind Kind,
    string Pages = "all",
    string PageOrder = null,
    int? TotalCopies = null,
    int? ClockwiseDegrees = null,
    int? AfterPage = null,
    int? BlankCount = null,
    PageResizeOptions Resize = null,
    PageEdgeInsets Trim = null,
    PageShiftOptions Shift = null,
    PageBoxOptions Box = null,
    double? BleedMm = null,
    PageTextOptions Text = null,
    PageMaskOptions Mask = null,
    OverlayPeelKind? Peel = null);

/// <summary>
/// Pages defaults to "all", the same as in PageOperation.
/// </summary>
internal record PageInspectArgs(
    string JobId,
    string Pages = "all");
