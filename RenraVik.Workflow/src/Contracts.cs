/*
 * Immutable records describe a prepress job's configuration, its request, and the review findings,
 * hashes, optional cost and output files it produces; they hold data only.
 */
using System.Text.Json.Serialization;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.Workflow;

/// <summary>
/// With every argument defaulted, both code lists are null and both allow-all flags are off.
/// </summary>
public sealed record WorkflowPolicy(
    string[]? AllowedWarningCodes = null,
    string[]? AllowedNotCheckedCodes = null,
    bool AllowAllWarnings = false,
    bool AllowAllNotChecked = false,
    string AcceptanceReason = "");

public sealed record WorkflowProfile(
    string Name,
    Recipe Recipe,
    PrintCheckOptions Checks,
    ProductionDetails Production,
    WorkflowPolicy Policy)
{
    /// <summary>
    /// Delivery is an init-only property outside the constructor, and it is left out of written
    /// JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WorkflowDeliveryOptions? Delivery { get; init; }
}

/// <summary>
/// ApprovedProof may be omitted and then defaults to null.
/// </summary>
public sealed record WorkflowRequest(
    string IdempotencyKey,
    string JobId,
    string Title,
    WorkflowProfile Profile,
    byte[]? ApprovedProof = null);

/// <summary>
/// Page defaults to null when not given.
/// </summary>
public sealed record WorkflowFinding(
    string Code,
    CheckOutcome Outcome,
    string Problem,
    string SuggestedFix,
    int? Page = null);

public sealed record WorkflowReview(
    string SourceSha256,
    string WorkingSha256,
    WorkflowFinding[] Findings,
    CostEstimate? Cost);

public sealed record WorkflowFile(string Path, string Sha256, long Bytes, string Purpose);
