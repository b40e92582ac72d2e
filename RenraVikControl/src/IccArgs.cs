/*
 * Positional records carry the inputs for preparing, applying and reading a conversion review,
 * plus each retained artifact's details; they compare by value.
 */
using RenraVik.Pdf;

namespace RenraVik.Control;

/// <summary>
/// When omitted, Intent takes the enum's zero value.
/// </summary>
internal sealed record IccPrepareArgs(
    string JobId,
    int ExpectedRevision,
    int[] Pages,
    IccProfileInput SourceRgb,
    IccProfileInput DestinationCmyk,
    string IdempotencyKey,
    string ReviewFingerprint,
    string[] SelectedPaintIds,
    bool SourceAssumptionAcknowledged,
    bool ProfileUseAcknowledged,
    IccRenderingIntent Intent = default);

internal sealed record IccApplyArgs(
    string JobId,
    int ExpectedRevision,
    string IdempotencyKey,
    string ReviewArtifactId,
    string ReviewFingerprint,
    bool ReviewAcknowledged);

/// <summary>
/// Unless given, reading starts at offset 0 and asks for at most 262144 bytes (256 KiB).
/// </summary>
internal sealed record IccReadArgs(
    string JobId,
    string ReviewArtifactId,
    IccReviewPart Part,
    long Offset = 0,
    int MaxBytes = 256 * 1024);

internal sealed record IccRetainedPart(
    string Id,
    string Role,
    string MediaType,
    string Sha256,
    long Bytes);
