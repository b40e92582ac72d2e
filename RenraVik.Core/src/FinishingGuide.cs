/*
 * Defines the finishing guide as an immutable record holding the job's plan, stock, fingerprints,
 * forms, steps and warnings, plus optional booklet leaves and cut-stack piles of physical sheets.
 * System.Text.Json attributes shape how the guide is written, and FinishingException attaches a
 * code to a layout failure.
 */
using System.Text.Json.Serialization;

namespace RenraVik.Core;

/// <summary>
/// Normalized, side-independent page-box geometry for fold order, cutter pile preparation,
/// and saddle-stitched finishing.
/// Coordinates are millimetres from the layout top-left, before printer calibration.
/// They are layout references, not actual trim marks.
/// </summary>
public sealed record FinishingGuide(
    string Title,
    LayoutPlan Plan,
    StockProfile Stock,
    string ArtworkSha256,
    string PlanFingerprint,
    string BasisFingerprint,
    int FormCount,
    int PhysicalSheetsPerRun,
    int BlankPlacements,
    FinishingForm[] Forms,
    FinishingStep[] Steps,
    string[] Warnings,
    string[] Limitations)
{
    /// <summary>
    /// Optional workflow review, booklet leaves and cut-stack piles. Workflow is left out
    /// of JSON when null; the arrays default to empty.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FinishingWorkflowReview Workflow { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a guide built without leaves or piles serializes an empty
    /// array instead of null.
    /// </summary>
    public FinishingBookletLeaf[] BookletLeaves { get; init; } = [];
    public FinishingCutStackPile[] CutStackPiles { get; init; } = [];

    /// <summary>
    /// Default text that an initializer can replace; it states the coordinate basis and that
    /// positions are not cutting settings.
    /// </summary>
    public string GeometryNote { get; init; } =
        "Positions are selected-page-box rectangles in millimetres from the layout's top-left, before printer calibration. Blank entries show unfilled layout cells, not an inferred finished blank-page size. " +
        "These are layout references, not guillotine settings or guaranteed final trim boundaries. Rotation is already encoded in the output PDF. Content creep does not move the trim rectangle.";
}

/// <summary>
/// One physical sheet in a pile, listing its form numbers; either side's source page number may be
/// null.
/// </summary>
public sealed record FinishingPileItem(
    int PhysicalSheetNumber,
    int[] FormNumbers,
    int? FrontSourcePageNumber,
    int? BackSourcePageNumber);

public sealed record FinishingCutStackPile(
    int PileNumber,
    FinishingPileItem[] Items);

/// <summary>
/// Deriving from LayoutException lets handlers for layout errors also catch finishing errors, while
/// Code distinguishes failures.
/// </summary>
public sealed class FinishingException(string code, string message) : LayoutException(message)
{
    public string Code { get; } = code;
}
