/*
 * Three immutable positional records with no behaviour of their own: one reviews a backup's
 * retirement, one requests that retirement, and one reviews restoring a backup.
 */
using RenraVik.Pdf;

namespace RenraVik.Workflow;

/// <summary>
/// Generated record equality compares the Remove and Keep arrays by reference, so two reviews
/// listing the same files are unequal unless they share those arrays.
/// </summary>
public sealed record GroupedRetentionReview(
    string Key,
    string QueueRecordId,
    string ContextFingerprint,
    string RecordSha256,
    string OutputDirectory,
    string ManifestSha256,
    CompactionFileIdentity DirectoryIdentity,
    CompactionFileEvidence Backup,
    CompactionFileEvidence[] Remove,
    CompactionFileEvidence[] Keep,
    long PayloadBytes,
    DateTimeOffset PreparedUtc,
    string Consequence,
    string Fingerprint);

/// <summary>
/// Every field except Acknowledged is nullable, so a request can be built with any of them absent.
/// </summary>
public sealed record GroupedRetirementRequest(
    string? RecordId,
    string? BackupPath,
    string? ReviewFingerprint,
    string? RequestId,
    string? OperatorReference,
    bool Acknowledged);

public sealed record GroupedRestoreReview(
    string Key,
    string QueueRecordId,
    string ContextFingerprint,
    string BackupPath,
    string BackupSha256,
    CompactionFileEvidence Backup,
    string RetirementRequestId,
    string RetirementReviewFingerprint,
    string State,
    long RestoreBytes,
    string Fingerprint);
