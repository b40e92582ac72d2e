/*
 * Argument records for previewing and applying a neutral RGB conversion.
 */
namespace RenraVik.Control;

internal sealed record NeutralRgbPreviewArgs(string JobId, int[] Pages, int? ExpectedRevision = null);

/// <summary>
/// ExpectedRevision is required here, unlike preview.
/// </summary>
internal sealed record NeutralRgbApplyArgs(string JobId, int ExpectedRevision, string IdempotencyKey, int[] Pages,
    string ReviewFingerprint, bool ReviewAcknowledged);
