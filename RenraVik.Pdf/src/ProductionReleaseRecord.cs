/*
 * Defines plain positional records that nest into one release: each finding sits in a review's
 * Findings array, and the review sits inside the release record next to the release metadata and a
 * Version number.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// A single check result, carrying a code, a readable message and a flag saying whether it blocks
/// release.
/// </summary>
public sealed record ProductionReleaseFinding(
    string Code, string Message, bool Blocks);

/// <summary>
/// Everything a release decision depends on, gathered in one place.
/// </summary>
public sealed record ProductionReleaseReview(
    bool CanRelease,
    string WorkingSha,
    string LayoutSha,
    string DetailsSha,
    string? ApprovalProofSha,
    string? PreparedPdfSha,
    string? ActualOutputSha,
    string? PreparedCheckReportSha,
    ProductionReleaseMode Mode,
    ReleaseDecisions Decisions,
    ProductionReleaseFinding[] Findings,
    bool HasWarnings,
    bool HasNotChecked,
    ApprovalRecord? Approval);

/// <summary>
/// The immutable record of a production release.
/// </summary>
public sealed record ProductionReleaseRecord(
    int Version,
    DateTime ReleasedUtc,
    string Operator,
    string? Reference,
    bool ReviewAcknowledged,
    ProductionReleaseReview Review,
    string Attestation);
