/*
 * Positional records bundle each receipt operation's arguments with value equality and init-only
 * properties; every record names a job and review artifact, and only the read record has no
 * revision or idempotency key.
 */
using RenraVik.Pdf;

namespace RenraVik.Control;

internal record ReceiptReviewArgs(string JobId, int ExpectedRevision, string IdempotencyKey, string ReviewArtifactId, string ReceiptId, ReceiptEdit Fields);

internal record ReceiptImportArgs(string JobId, int ExpectedRevision, string IdempotencyKey, string ReviewArtifactId, string Format, string DataBase64);

internal record ReceiptReportArgs(string JobId, int ExpectedRevision, string IdempotencyKey, string ReviewArtifactId, string Language = "en");

internal record ReceiptRestoreArgs(string JobId, int ExpectedRevision, string IdempotencyKey, string ReviewArtifactId, string TargetReviewArtifactId);

/// <summary>
/// By default a read starts at offset 0 and returns at most 262144 bytes (256 KiB).
/// </summary>
internal record ReceiptReadArgs(string JobId, string ReviewArtifactId, string ArtifactId, int Offset = 0, int MaxBytes = 262144);
