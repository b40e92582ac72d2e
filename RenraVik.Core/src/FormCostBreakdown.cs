/*
 * Positional record: each constructor parameter becomes a serialized property, and the hash is set
 * separately.
 */
using System.Text.Json.Serialization;

namespace RenraVik.Core;

/// <summary>Click attribution per form of a plan. Money-free.</summary>
public sealed record FormCostBreakdown(string PlanFingerprint, int ChargedRuns, int WasteRuns,
    FormClickCost[] Forms, string WastePolicy, string Classification)
{
    /// <summary>
    /// Assigned through an object initializer, not the constructor; a null value is skipped when
    /// writing JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]public string? ArtworkSha256 { get; init; }
}
