/*
 * Holds one gang order as an immutable record whose init-only properties carry defaults, so an
 * order built with few values set still has an id, dates and hold text; a with-expression copy
 * keeps every value, including Id, unless replaced.
 */
using System;

namespace RenraVik.Core;

public record GangOrder
{
    /// <summary>
    /// Each new instance gets a fresh GUID as 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Reference { get; init; } = "";
    public string Customer { get; init; } = "";
    /// <summary>
    /// With no initializer, Product takes its type's default unless set.
    /// </summary>
    public GangProduct Product { get; init; }
    public int Quantity { get; init; } = 1000;
    public int AllowedOverrun { get; init; } = 0;
    public bool AllowSplit { get; init; } = true;
    public bool AllowRotation { get; init; } = true;
    public GangService Service { get; init; } = GangService.Standard;
    public DateTimeOffset Received { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Due reads the clock separately from Received, so it is seven days after construction.
    /// </summary>
    public DateTimeOffset Due { get; init; } = DateTimeOffset.UtcNow.AddDays(7);
    /// <summary>
    /// Ready defaults to false, matching the default hold text below.
    /// </summary>
    public bool Ready { get; init; }
    public string HoldReason { get; init; } = "Awaiting artwork / proof review";
    public string Stock { get; init; } = "";
    public string Process { get; init; } = "Digital";
    public string InkSet { get; init; } = "CMYK";
    public int Inks { get; init; } = 4;
    public string Finish { get; init; } = "Cut and pack";
    public string Instructions { get; init; } = "";
    public GangFinishMark[] FinishingMarks { get; init; } = Array.Empty<GangFinishMark>();
    public int FinishingMinutes { get; init; } = 15;
    public GangAsset Front { get; init; } = new("", 0, 85, 55);
    public GangAsset? Back { get; init; }
    public GangNumbering Numbers { get; init; } = new();
    public GangNcr Ncr { get; init; } = new();
    public GangTextData? Data { get; init; }
    public string? RepeatOf { get; init; }
}
