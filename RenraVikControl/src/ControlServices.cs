/*
 * Immutable positional records carry the arguments and results of the toolbox and connection
 * calls, with value equality and no validation of their own.
 */
using System.Text.Json;
using RenraVik.BundleQueue;
using RenraVik.Intake;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;

namespace RenraVik.Control;

/// <summary>
/// When omitted, Offset starts reading at byte 0 and MaxBytes caps a read at 262144 bytes (256
/// KiB).
/// </summary>
internal record ToolboxReadArgs(string JobId, string ReviewArtifactId, string ArtifactId, int Offset = 0, int MaxBytes = 262144);
internal record ToolboxSourceReview(string JobId, string SourceId, string Sha256);
internal record ToolboxFile(string Id, string Name, string Sha256, long Bytes);
internal record ToolboxReview(int Version, string JobId, RenraVik.Pdf.PdfToolbox.Row[] Results, ToolboxSourceReview[] Sources, ToolboxFile[] Files);
/// <summary>
/// ExpectedRevision is optional for a preview, whereas ConnectionExportArgs requires it, along with
/// an idempotency key and the review fingerprint.
/// </summary>
internal record ConnectionPreviewArgs(string JobId, RenraVik.Core.ProductionExchangeInputs Inputs, string? PrinterArtifactId = null, int? ExpectedRevision = null);
internal record ConnectionExportArgs(
    string JobId,
    int ExpectedRevision,
    string IdempotencyKey,
    RenraVik.Core.ProductionExchangeInputs Inputs,
    string ReviewFingerprint,
    bool ReviewAcknowledged,
    string? PrinterArtifactId = null);
