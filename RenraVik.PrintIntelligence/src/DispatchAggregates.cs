/*
 * Immutable JSON-serializable records, with no logic of their own; DispatchRecord groups the
 * request, state, timestamps, printed sheet numbers and event list, and can carry a
 * SimulatedStockReservation.
 */
namespace RenraVik.PrintIntelligence;

using System.Text.Json.Serialization;

/// <summary>Immutable record of a dispatch request and its state.</summary>
public sealed record DispatchRecord(
    string DispatchId,
    string IdempotencyKey,
    string RequestFingerprint,
    DispatchRequest Request,
    DispatchState State,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    string SnapshotPath,
    int[] PrintedPhysicalSheets,
    DispatchEvent[] Events,
    bool SimulationOnly = true)
{
    /// <summary>
    /// The reservation is left out of the JSON whenever it is null, and since it is init-only it
    /// can only be set in an initializer or a with-expression.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]public SimulatedStockReservation? StockReservation { get; init; }
}

public sealed record SimulatedStockReservation(
    string EquipmentId,
    string TrayId,
    string StockId,
    int RequiredSheets);

/// <summary>Event with a UTC timestamp and a state.</summary>
public sealed record DispatchEvent(
    int Sequence,
    DateTimeOffset AtUtc,
    string Action,
    DispatchState State,
    string Detail);
/// <summary>
/// Counted sheets are given for exactly one tray of the given equipment, and Note may be null.
/// </summary>
public sealed record SimulatedStockCountRequest(
    string IdempotencyKey,
    EquipmentProfile Equipment,
    string TrayId,
    string StockId,
    int CountedSheets,
    int ExpectedRevision,
    string? Note);
