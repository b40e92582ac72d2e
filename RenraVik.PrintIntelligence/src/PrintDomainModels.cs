/*
 * Immutable records describe printers, their trays and stocks, prepared pages and reprint origins;
 * each printer capability is wrapped in KnownValue so the value travels with the evidence behind
 * it.
 */
namespace RenraVik.PrintIntelligence;

public sealed record KnownValue<T>(T Value, EvidenceSource Source, string Note = "", DateTimeOffset? AsOfUtc = null)
{
    /// <summary>
    /// Any source other than Unknown counts as known; the Value itself is not checked.
    /// </summary>
    public bool IsKnown => Source != EvidenceSource.Unknown;
}

public sealed record MediaStock(string Id, string Name, double WidthMm, double HeightMm,
    double WeightGsm, string Kind);

public sealed record PrinterTray(string Id, string Name, KnownValue<string> LoadedStockId,
    KnownValue<int> RemainingSheets);

/// <summary>
/// SimulationOnly defaults to true unless a caller passes false.
/// </summary>
public sealed record EquipmentProfile(
    string Id,
    string Name,
    KnownValue<bool> Online,
    KnownValue<DuplexMode[]> DuplexModes,
    KnownValue<string[]> Finishing,
    KnownValue<double> MaximumWeightGsm,
    KnownValue<double> UnprintableEdgeMm,
    KnownValue<int> MaximumStapledSheets,
    MediaStock[] Stocks,
    PrinterTray[] Trays,
    bool SimulationOnly = true);

public sealed record PreparedPage(int Number, double WidthMm, double HeightMm);

public sealed record ReplacementOrigin(string DispatchId, int[] PhysicalSheets);
