/*
 * Two positional records carry the estimator's inputs and results. Every input has a default, so a
 * caller can name only the fields that differ. Each record has an optional init-only property,
 * FormColours or FormBreakdown, which is left out of written JSON when null.
 */
using System.Text.Json.Serialization;

namespace RenraVik.Core;

/// <summary>Inputs to the press cost estimator.</summary>
public record RunCosts(
    int Quantity = 100,
    int UnitsPerRun = 1,          // items on one printed/cut sheet
    int MakeReadySheets = 0,      // set-up sheets per run
    double WastePercent = 3.0,    // % extra sheets for spoilage
    int ColourSidesPerRun = 0,    // sheets per run printed in colour
    decimal MonoClick = 0.01m,    // cost per mono impression
    decimal ColourClick = 0.05m,  // cost per colour impression
    decimal PlateCost = 0m,       // cost per plate
    int PlateCount = 0,           // plates per job
    decimal LabourPerHour = 20m,
    double SetupMinutes = 10,
    double CutMinutes = 0,
    double FoldMinutes = 0,
    double OtherMinutes = 0,
    string Currency = "GBP")
{
    /// <summary>Optional per-colour breakdown.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FormColourMap? FormColours { get; init; }
}

/// <summary>
/// Positional record with no defaults, so every count, cost and the currency must be given when it
/// is built; sheet and impression counts are int and money amounts are decimal.
/// </summary>
public record CostEstimate(
    int Runs,
    int GoodSheets,
    int WasteSheets,
    int TotalSheets,
    int ColourImpressions,
    int MonoImpressions,
    decimal Paper,
    decimal Clicks,
    decimal Plates,
    decimal Labour,
    decimal Total,
    decimal PerItem,
    string Currency)
{
    /// <summary>
    /// When FormBreakdown is null, System.Text.Json omits the property from written JSON instead of
    /// writing null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FormCostBreakdown? FormBreakdown { get; init; }
}
