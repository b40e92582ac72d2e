/*
 * Draft records for a simulated device profile, with defaults for weight, margin, staple capacity
 * and online state.
 */
namespace RenraVik.PrintIntelligence;

/// <summary>
/// Tray stock and sheet count may be omitted and default to null.
/// </summary>
public sealed record SimulationTrayDraft(string Id, string Name, string? ConfiguredStockId = null, int? ConfiguredSheets = null);

/// <summary>
/// A clearly simulated device profile. Everything is configured, not observed.
/// </summary>
public sealed record SimulationProfileDraft(
    string Name,
    MediaStock[] Stocks,
    SimulationTrayDraft[] Trays,
    DuplexMode[] DuplexModes,
    string[] Finishing,
    double MaximumWeightGsm = 300,
    double UnprintableEdgeMm = 5,
    int MaximumStapledSheets = 25,
    bool Online = true);
