/*
 * Groups a whole estimate in one sealed record; record equality compares the Operations and
 * Findings arrays by reference rather than by contents, and their elements can still be replaced.
 */
namespace RenraVik.Core;

public sealed record FinishingTimeEstimate(
    string BasisFingerprint, string? ArtworkSha256, string? PlanFingerprint,
    FinishingRateProfile Profile, RunCosts CurrentCosts, RunCosts ProposedCosts,
    FinishingEstimateCounts Counts, FinishingOperationEstimate[] Operations,
    ProductionFinding[] Findings, bool CanApply, string Scope);
