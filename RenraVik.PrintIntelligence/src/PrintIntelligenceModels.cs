/*
 * Builds one fixed simulated printer profile, in which every known value is marked as configured
 * evidence. It also defines the records and the exception used to report simulated tray stock
 * counts. Each call to Create builds a new profile, and no state is shared between calls.
 */
using System.Security.Cryptography;
using RenraVik.Pdf;
namespace RenraVik.PrintIntelligence;

public static class SampleEquipment
{
    public static EquipmentProfile Create()
    {
        var now = (DateTimeOffset?)null;
        // V always receives the null now declared above, so no configured value carries a
        // timestamp.
        static KnownValue<T> V<T>(T value, DateTimeOffset? now) => new(value, EvidenceSource.Configured, "Fictional equipment for simulation. No printer has been contacted.", now);
        // The bypass tray is built with Unknown evidence rather than through V, so it declares no
        // stock.
        return new EquipmentProfile("sim-printer", "SIMULATION · Production printer",
            V(true, now), V(new[] { DuplexMode.Simplex, DuplexMode.LongEdge, DuplexMode.ShortEdge }, now),
            V(new[] { "none", "staple", "fold" }, now), V(300d, now), V(5d, now), V(25, now),
            new[]
            {
                new MediaStock("a4-80", "A4 plain · 80 gsm", 210, 297, 80, "plain"),
                new MediaStock("sra3-120", "SRA3 silk · 120 gsm", 320, 450, 120, "coated"),
                new MediaStock("a3-100", "A3 plain · 100 gsm", 297, 420, 100, "plain")
            },
            new[]
            {
                new PrinterTray("tray-1", "Tray 1", V("a4-80", now), V(500, now)),
                new PrinterTray("tray-2", "Tray 2", V("sra3-120", now), V(250, now)),
                new PrinterTray("bypass", "Bypass", new KnownValue<string>("", EvidenceSource.Unknown, "Stock has not been declared.", null), new KnownValue<int>(0, EvidenceSource.Unknown, "", null))
            }, true);
    }
}

/// <summary>
/// Each count is a nullable int, so it may be absent. SimulationOnly stays true unless a caller
/// passes false.
/// </summary>
public sealed record SimulatedTrayStock(
    string EquipmentId,
    string TrayId,
    string StockId,
    bool Tracked,
    int Revision,
    int? CountedSheets,
    int? ConsumedSinceCount,
    int? OnHandSheets,
    int? ReservedSheets,
    int? AvailableSheets,
    DateTimeOffset? CountedUtc,
    string Note,
    bool SimulationOnly = true);

/// <summary>
/// Wraps one stock snapshot together with the Reused flag set by whoever creates it.
/// </summary>
public sealed record SimulatedStockCountResult(SimulatedTrayStock Stock, bool Reused);

/// <summary>
/// Carries a Code string alongside the message, so callers can branch on the code instead of
/// parsing the text.
/// </summary>
public sealed class PrintIntelligenceException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
