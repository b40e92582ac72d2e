/*
 * Immutable positional records that bundle arguments for document-tool requests; the inspect
 * variants carry only the job, expected revision and options, while the prepare and apply variants
 * also carry an idempotency key.
 */
using RenraVik.BundleQueue;
using RenraVik.Designer;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;

namespace RenraVik.Control;

internal record NavigationApplyArgs(string JobId, int ExpectedRevision, string IdempotencyKey, NavigationChanges Changes, string ReviewFingerprint, bool ReviewAcknowledged, bool ReplaceUnsupported = false);
/// <summary>
/// Only here is ExpectedRevision optional, defaulting to null; both page numbers default to 1 and
/// Checks to null.
/// </summary>
internal record PagePreviewDocumentArgs(string JobId, PageOperation[] Operations, int? ExpectedRevision = null, int BeforePage = 1, int AfterPage = 1, PrintCheckOptions? Checks = null);
internal record CompressionInspectArgs(string JobId, int ExpectedRevision, CompressionOptions Options);
/// <summary>
/// AcknowledgeLossy defaults to false, so a caller must set it explicitly.
/// </summary>
internal record CompressionPrepareArgs(string JobId, int ExpectedRevision, string IdempotencyKey, CompressionOptions Options, bool AcknowledgeLossy = false);
internal record IntegrityInspectArgs(string JobId, int ExpectedRevision);
internal record IntegrityPrepareArgs(string JobId, int ExpectedRevision, string IdempotencyKey);
