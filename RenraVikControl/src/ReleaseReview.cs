/*
 * Immutable records that only carry values between release steps; none checks its own fields.
 */
using System.Security.Cryptography;
using RenraVik.Pdf;
namespace RenraVik.Control;

/// <summary>
/// Only the job and artifact ids are required; approval fields default to null and every acceptance
/// flag to false.
/// </summary>
internal record ReleaseReviewArgs(string JobId, string ArtifactId,
    bool RequireRecordedProofApproval = false,
    RenraVik.Pdf.ApprovalRecord? Approval = null,
    byte[]? ApprovedProof = null,
    bool AllowWarnings = false,
    bool AllowNotChecked = false);

/// <summary>
/// Repeats the review's optional fields and adds the expected revision, idempotency key, operator
/// and reference for recording a release.
/// </summary>
internal record ReleaseRecordArgs(string JobId, string ArtifactId, int ExpectedRevision,
    string IdempotencyKey, string Operator, string Reference, bool ReviewAcknowledged,
    bool RequireRecordedProofApproval = false,
    RenraVik.Pdf.ApprovalRecord? Approval = null,
    byte[]? ApprovedProof = null,
    bool AllowWarnings = false,
    bool AllowNotChecked = false);

internal record ExportCheckEvidence(RenraVik.Pdf.PrintCheckReport SourceChecks,
    RenraVik.Pdf.PrintCheckReport OutputChecks, bool AcceptWarnings, bool AcceptNotChecked,
    string AcceptanceReason);
/// <summary>
/// OutputSha256 holds the output digest as text, beside the ids of both check artifacts.
/// </summary>
internal record RetainedRelease(string JobId, int ReviewedRevision, string OutputArtifactId,
    string OutputSha256, string CheckArtifactId, string ReleaseCheckArtifactId,
    RenraVik.Pdf.ProductionReleaseRecord Release);
