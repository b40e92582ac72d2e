/*
 * Positional records bundle the arguments for quotation preview and creation and for receipt
 * preparation and search, with both quotation records carrying the same QuotationInputs.
 */
using RenraVik.Core;

namespace RenraVik.Control;

internal record QuotationInputs(
    StockProfile Stock,
    RunCosts Costs,
    EquipmentProfile Equipment,
    QuotationDetails Details,
    QuotationTerms Terms);

/// <summary>
/// ExpectedRevision defaults to null here, unlike in QuotationCreateArgs, where it is required.
/// </summary>
internal record QuotationPreviewArgs(
    string JobId,
    QuotationInputs Inputs,
    int? ExpectedRevision = null);

internal record QuotationCreateArgs(
    string JobId,
    int ExpectedRevision,
    string IdempotencyKey,
    QuotationInputs Inputs,
    string ReviewFingerprint,
    bool ReviewAcknowledged);

internal record ReceiptPrepareArgs(
    string JobId,
    int ExpectedRevision,
    string IdempotencyKey,
    string Language,
    string? ReviewArtifactId = null);

/// <summary>
/// ReviewArtifactId is required here but optional in ReceiptPrepareArgs.
/// </summary>
internal record ReceiptFindArgs(
    string JobId,
    int ExpectedRevision,
    string ReviewArtifactId,
    string Query);
