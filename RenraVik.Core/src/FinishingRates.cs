/*
 * Immutable records hold finishing settings. One record carries a single machine's enablement,
 * hourly units, setup minutes and allowance. A named profile groups cutting, folding, creasing and
 * binding rates with lift settings. A third record carries the derived counts behind an estimate.
 */
using System.Text.Json.Serialization;

namespace RenraVik.Core;

/// <summary>Per-machine speed and setup allowance.</summary>
public sealed record FinishingOperationRate(
    bool Enabled = false,
    double UnitsPerHour = 0,
    double SetupMinutes = 0,
    double AllowancePercent = 0,
    string Machine = "");

/// <summary>A reusable, named set of finishing machine rates.</summary>
public sealed record FinishingRateProfile
{
    public string Name { get; init; } = "New finishing rates";
    public FinishingOperationRate Cutting { get; init; } = new();
    public FinishingOperationRate Folding { get; init; } = new();
    public FinishingOperationRate Creasing { get; init; } = new();
    public FinishingOperationRate Binding { get; init; } = new();
    /// <summary>
    /// Defaults to lifts of 100 sheets with one cut each.
    /// </summary>
    public int SheetsPerLift { get; init; } = 100;
    public int CutsPerLift { get; init; } = 1;
    public bool FinishWaste { get; init; }
    public double OtherMinutesToRetain { get; init; }
}

/// <summary>
/// Sheet and set totals use long, since multiplying runs by sheets can exceed the int range.
/// </summary>
public sealed record FinishingEstimateCounts(
    int GoodRuns,
    int PhysicalSheetsPerRun,
    int GoodSheets,
    int PrintWasteSheets,
    int ExtraFinishingRuns,
    int FinishingRuns,
    long FinishingSheets,
    long CompleteSets,
    long? FoldUnits,
    long? CreaseLines,
    int? RecognisedYield,
    int EffectiveSheetsPerLift,
    long CutterLifts);
