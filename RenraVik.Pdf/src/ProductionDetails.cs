/*
 * The production record a job carries next to its artwork and layout: job number, customer,
 * delivery and operator instructions, stock, equipment and costs, the recorded customer approval
 * and the chosen print checks. Finishing, quotation and the release policy are optional additions.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Only the job number is required; every other value starts empty or unset.</summary>
public sealed record ProductionDetails(
    string JobNumber,
    string Customer = "",
    string DeliveryInstructions = "",
    string OperatorInstructions = "",
    StockProfile? Stock = null,
    EquipmentProfile? Equipment = null,
    RunCosts? Costs = null,
    ApprovalRecord? Approval = null,
    PrintCheckOptions? Checks = null)
{
    public FinishingRecord? Finishing { get; init; }
    public QuotationRequest? Quotation { get; init; }
    /// <summary>Null leaves production release ungated.</summary>
    public ProductionReleasePolicy? ReleasePolicy { get; init; }
}

/// <summary>
/// Customer approval of one proof: the artwork and layout hashes it was made for, the proof's hash
/// and who approved it, when, under which reference.
/// </summary>
public sealed record ApprovalRecord(string WorkingSha, string LayoutSha, string ProofSha,
    string ApprovedBy, DateTime ApprovedUtc, string Reference)
{
    /// <summary>True while the job's artwork and layout are the ones the proof showed.</summary>
    public bool Matches(PdfJob job, LayoutSettings layout) =>
        string.Equals(WorkingSha, job.Sha256, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(LayoutSha, ProductionPackage.LayoutHash(layout), StringComparison.OrdinalIgnoreCase);
}

/// <summary>A release gate: operator review always, and a matching recorded proof approval when required.</summary>
public sealed record ProductionReleasePolicy(bool RequireRecordedProofApproval);

/// <summary>
/// PrinterOutput releases the imposed printer PDF; SourceArtwork releases the working pages as
/// they are (a reading or vector copy).
/// </summary>
public enum ProductionReleaseMode { PrinterOutput, SourceArtwork, Print = PrinterOutput, NormalExport = PrinterOutput, Vector = SourceArtwork }

/// <summary>
/// Hands a queue's prepared PDF to a delivery component (proofing, document security) before it is
/// written; returns the bytes to write.
/// </summary>
public interface IQueueDelivery
{
    byte[] Prepare(PdfJob output, LayoutPlan plan, byte[] bytes, OutputProperties? properties, QueueDeliveryOptions route);
}
