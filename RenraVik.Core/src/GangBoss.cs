/*
 * Immutable records describe a proposed shared press run, the run once released, each order's
 * sheet outcome and each stage event. A released run wraps its proposal and gets its current stage
 * from its events.
 */
using System.Linq;

namespace RenraVik.Core;

public record GangProposal(
    string Id,
    int PoolRevision,
    GangRunSettings Settings,
    int Cycles,
    GangOrder[] Orders,
    GangPlacement[] Placements,
    GangAllocation[] Allocations,
    string[] Held,
    string[] Warnings,
    string[] Cuts,
    DateTimeOffset Completion,
    int PhysicalSheets,
    int PrintedSides,
    int Plates,
    decimal KnownCost,
    decimal? TotalCost,
    string[] MissingCosts);

public record GangRun(
    GangProposal Plan,
    DateTimeOffset Released,
    string Operator,
    string ReleaseNote,
    GangOutcome[] Outcomes,
    GangEvent[] Events)
{
    /// <summary>
    /// Takes the last event in array order. Last throws on an empty array, so every run needs at
    /// least one event.
    /// </summary>
    public GangStage Stage => Events.Last().Stage;
}

public record GangOutcome(
    string OrderId,
    int First,
    int Count,
    bool Good,
    string Reason,
    DateTimeOffset At,
    string Operator);

public record GangEvent(
    GangStage Stage,
    string Operator,
    string Note,
    DateTimeOffset At);
