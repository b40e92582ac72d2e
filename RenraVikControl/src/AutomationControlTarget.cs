/*
 * Positional records that carry the arguments for queue retry and collect commands and for
 * scan-batch prepare, inspect, apply and read commands, with value equality from the record type.
 */
using System.Security.Cryptography;
using RenraVik.BundleQueue;
using RenraVik.Control;
using RenraVik.Intake;
using RenraVik.Pdf;
namespace RenraVik.Control
{
    internal record AutomationRetryArgs(string QueueId, string SubmissionId, string IdempotencyKey, string Reason);
    internal record AutomationCollectArgs(string QueueId, string SubmissionId, string JobId, int ExpectedRevision, string IdempotencyKey);
    internal record ScanBatchPrepareArgs(string JobId, int ExpectedRevision, string IdempotencyKey, ScanBatchOptions Options);
    internal record ScanBatchInspectArgs(string JobId, int ExpectedRevision, string ReviewArtifactId);
    /// <summary>
    /// Beyond what inspect takes, apply also carries a candidate SHA-256 string and a
    /// review-acknowledged flag.
    /// </summary>
    internal record ScanBatchApplyArgs(string JobId, int ExpectedRevision, string IdempotencyKey, string ReviewArtifactId, string CandidateSha256, bool ReviewAcknowledged);
    /// <summary>
    /// By default a read starts at offset 0 and takes at most 262,144 bytes (256 KiB).
    /// </summary>
    internal record ScanBatchReadArgs(string JobId, string ReviewArtifactId, string ArtifactId, int Offset = 0, int MaxBytes = 262_144);
}
