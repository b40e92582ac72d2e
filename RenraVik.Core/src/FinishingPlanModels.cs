/*
 * Immutable records describe a finishing plan, with placements nested in forms while steps and
 * booklet leaves point to forms and sheets by integer number.
 */
namespace RenraVik.Core;

public sealed record FinishingPlacement(
    int PlacementNumber,
    int? SourcePageNumber,
    double Xmm,
    double Ymm,
    double WidthMm,
    double HeightMm,
    int Rotation,
    double Scale);

/// <summary>
/// Record equality compares the Placements array by reference, so equal contents in separate arrays
/// are unequal.
/// </summary>
public sealed record FinishingForm(
    int FormNumber,
    int PhysicalSheetNumber,
    string Label,
    string Side,
    int Passes,
    FinishingPlacement[] Placements);

public sealed record FinishingStep(
    int Number,
    string Id,
    string Title,
    string Instruction,
    string Why,
    string[] Checkpoints,
    int[] FormNumbers,
    int[] PhysicalSheetNumbers,
    string Evidence);

/// <summary>
/// Entries of SourcePageNumbers may be null.
/// </summary>
public sealed record FinishingBookletLeaf(
    int SignatureNumber,
    int LeafNumber,
    int LeavesInSignature,
    int[] FormNumbers,
    int?[] SourcePageNumbers,
    int CopiesPerSheet);
