/*
 * Holds the settings for a gang run, where each order sits on the sheet, and each order's share of
 * the run as spans of unit numbers. GangAllocation maps an order's own unit index onto run units
 * by walking its spans in order.
 */
using System;
using System.Linq;

namespace RenraVik.Core;

public record GangRunSettings
{
    public double Width { get; init; } = 450;
    public double Height { get; init; } = 320;
    public double Margin { get; init; } = 10;
    public double Gripper { get; init; } = 10;
    public double Bleed { get; init; } = 0;
    public double Gap { get; init; } = 4;
    public double SpeedHoleLane { get; init; } = 0;
    public string SpeedHoleInstructions { get; init; } = "";
    public int Cycles { get; init; } = 0;
    public bool PreferGridFit { get; init; } = false;
    public bool Marks { get; init; } = true;
    public bool? JobMarks { get; init; }
    public bool SeparationMarks { get; init; } = false;
    public bool AllowMixedFinishing { get; init; } = false;
    public bool LastPrintedOnTop { get; init; } = false;
    public DuplexMode Duplex { get; init; } = DuplexMode.LongEdge;
    /// <summary>
    /// The default is read when each instance is created, so instances built at different moments
    /// start at different times.
    /// </summary>
    public DateTimeOffset StartAt { get; init; } = DateTimeOffset.UtcNow;
    public int SetupMinutes { get; init; } = 20;
    public int CyclesPerHour { get; init; } = 1000;
    public decimal? PlateCost { get; init; }
    public decimal? SetupCost { get; init; }
    public decimal? SheetCost { get; init; }
    public decimal? SideCost { get; init; }
    public decimal? FinishingCostPerOrder { get; init; }
    public string[] Exclude { get; init; } = Array.Empty<string>();
}

public record GangPlacement(string OrderId, int Position, double X, double Y, double Width, double Height, int Rotation);

public record GangAllocation(string OrderId, GangSpan[] Spans, int Positions)
{
    /// <summary>
    /// Recomputed on every access by summing span counts; LogicalIndex checks its bounds against
    /// it.
    /// </summary>
    public int Quantity => Spans.Sum(s => s.Count);

    public int LogicalIndex(int index)
    {
        if (index < 0 || index >= Quantity)
            throw new LayoutException("Unit is outside this allocation.");
        foreach (var span in Spans)
        {
            // With spans (Start 100, Count 3) and (Start 500, Count 2), index 4 passes the first
            // span, drops to 1, and returns 501.
            if (index < span.Count) return span.Start + index;
            index -= span.Count;
        }
        throw new LayoutException("Allocation is incomplete.");
    }
}
