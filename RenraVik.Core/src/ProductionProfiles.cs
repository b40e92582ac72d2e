/*
 * Positional records hold paper stock, equipment limits and production findings, with defaults on
 * every parameter so callers can name only the values they know.
 */
namespace RenraVik.Core;

#region Profiles

/// <summary>
/// Machines defaults to null, not an empty array, so readers must check for null; record equality
/// compares this array by reference, not by its contents.
/// </summary>
public record StockProfile(string Name = "Unspecified",
                          double Width = 420,
                          double Height = 297,
                          double Gsm = 120,
                          double Caliper = 0.1,
                          GrainDirection Grain = GrainDirection.Unknown,
                          decimal PricePerSheet = 0m,
                          string[]? Machines = null);
/// <summary>
/// With no arguments, margins are zero and Duplex is true, so no margin is reserved and two-sided
/// work is allowed.
/// </summary>
public record EquipmentProfile(string Name = "Unspecified",
                               double MinWidth = 20, double MinHeight = 20,
                               double MaxWidth = 2000, double MaxHeight = 2000,
                               double Left = 0, double Right = 0, double Top = 0, double Bottom = 0,
                               double MinGsm = 40, double MaxGsm = 400,
                               bool Duplex = true,
                               double MaxStitchThickness = 5,
                               double MaxCutStackHeight = 80,
                               double MaxFoldWidth = 1000,
                               double MaxFoldHeight = 1000);

#endregion
#region Specification Results

/// <summary>
/// Level is plain text, so no fixed set of severities is enforced here.
/// </summary>
public record ProductionFinding(string Level, string Problem, string Remedy);

#endregion
