/*
 * Immutable records describe a finishing setup: the settings record gathers the limits and
 * defaults and holds arrays of insert and cut records, while finding records carry check results
 * as plain level, code and message strings.
 */
namespace RenraVik.Core;

public sealed record FinishingWorkflowSettings
{
    public int Version { get; init; } = 1;
    public string EquipmentNote { get; init; } = "Operator to confirm finishing equipment";
    public FinishingGrainRule GrainRule { get; init; }
    public FinishingCreasePlan Creasing { get; init; }
    public double MaxFoldWidthMm { get; init; }
    public double MaxFoldHeightMm { get; init; }
    public double MaxStitchThicknessMm { get; init; }
    public double MaxCutStackHeightMm { get; init; }
    /// <summary>
    /// Defaults to 1 when an initializer leaves it unset.
    /// </summary>
    public int SheetsPerLift { get; init; } = 1;
    public StockProfile? OuterCoverStock { get; init; }
    /// <summary>
    /// Inserts and Cuts start as empty arrays rather than null when left unset.
    /// </summary>
    public FinishingLooseInsert[] Inserts { get; init; } = [];
    public FinishingCut[] Cuts { get; init; } = [];
}
public sealed record FinishingLooseInsert(
    string Name,
    int AfterSourcePage,
    int CopiesPerBook,
    double WidthMm,
    double HeightMm,
    double CaliperMm);
public sealed record FinishingCut(int FormNumber, string Piece, FinishingCutAxis Axis, double OffsetMm);
public sealed record FinishingWorkflowFinding(string Level, string Code, string Message);
