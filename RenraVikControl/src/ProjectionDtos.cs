/*
 * Immutable records that hold data only: stored comparison results plus the argument sets for
 * inspecting, creating and estimating finishing work.
 */
using static RenraVik.Pdf.DocumentComparisonReports;

namespace RenraVik.Control;

/// <summary>
/// One comparison output file with its SHA-256 digest and size in bytes.
/// </summary>
internal sealed record ComparisonArtifact(string Id, string Name, string Sha256, long Bytes);

/// <summary>Stored comparison metadata.</summary>
internal sealed record ComparisonStored(
    int Version,
    string JobId,
    Description Description,
    ComparisonSource[] Sources,
    ComparisonArtifact[] Files);

/// <summary>
/// Title and Workflow have defaults, and ExpectedRevision may be null.
/// </summary>
internal sealed record FinishingInspectArgs(
    string JobId,
    RenraVik.Core.StockProfile Stock,
    string Title = "Finishing rehearsal",
    int? ExpectedRevision = null,
    RenraVik.Core.FinishingWorkflowSettings? Workflow = null);

/// <summary>
/// Unlike inspection, only Workflow is optional here.
/// </summary>
internal sealed record FinishingCreateArgs(
    string JobId,
    int ExpectedRevision,
    string IdempotencyKey,
    RenraVik.Core.StockProfile Stock,
    string Title,
    string ReviewFingerprint,
    bool ReviewAcknowledged,
    RenraVik.Core.FinishingWorkflowSettings? Workflow = null);

/// <summary>
/// Estimation also takes equipment, costs and rates, and ExpectedRevision stays optional.
/// </summary>
internal sealed record FinishingEstimateArgs(
    string JobId,
    RenraVik.Core.StockProfile Stock,
    RenraVik.Core.EquipmentProfile Equipment,
    RenraVik.Core.RunCosts Costs,
    RenraVik.Core.FinishingRateProfile Rates,
    int? ExpectedRevision = null);
