/*
 * Records hold a print job's cost, its stored manifest and a run's result, and an exception
 * carries a failure code with findings. Manifest and result share fingerprints, files, findings
 * and cost, and each holds an optional delivery receipt that JSON output omits when null.
 */
using System.Text.Json.Serialization;
using RenraVik.Core;

namespace RenraVik.Workflow;

public sealed record WorkflowCost(CostEstimate Estimate, StockProfile Stock, RunCosts Assumptions, string[] Explanations);

public sealed record WorkflowManifest(
    int Version,
    string IdempotencyKey,
    string JobId,
    string Title,
    string RequestFingerprint,
    string SourceFingerprint,
    string ProfileFingerprint,
    string WorkingSha256,
    DateTimeOffset CreatedUtc,
    WorkflowFile[] Files,
    WorkflowFinding[] Findings,
    WorkflowCost Cost,
    WorkflowProfile Profile,
    string ApprovalStatement)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WorkflowDeliveryReceipt? Delivery { get; init; }
}

public sealed record WorkflowResult(
    string OutputDirectory,
    string PrinterPdf,
    string OperatorTicketPdf,
    string RepeatPackage,
    string RequestFingerprint,
    string SourceFingerprint,
    string ProfileFingerprint,
    WorkflowCost Cost,
    WorkflowFinding[] Findings,
    WorkflowFile[] Files,
    bool Reused)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WorkflowDeliveryReceipt? Delivery { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CustomerProofPdf => Delivery?.CustomerProof is null ? null : Path.Combine(OutputDirectory, "customer-proof.pdf");
}

public sealed class WorkflowException(string code, string message, WorkflowFinding[]? findings = null) : Exception(message)
{
    public string Code { get; } = code;
    /// <summary>
    /// A null findings argument becomes an empty array, so Findings is never null.
    /// </summary>
    public WorkflowFinding[] Findings { get; } = findings ?? [];
}
