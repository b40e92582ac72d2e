/*
 * Prepare and apply arguments each pair an expected job revision with an idempotency key and
 * review fingerprint.
 */
using RenraVik.Pdf;

namespace RenraVik.Control;

internal sealed record StandardisePrepareArgs(string JobId, int ExpectedRevision, StandardisationOptions Options, string IdempotencyKey, string ReviewFingerprint);

/// <summary>
/// Apply takes no options; it names a review artifact and carries an acknowledgement flag instead.
/// </summary>
internal sealed record StandardiseApplyArgs(string JobId, int ExpectedRevision, string IdempotencyKey, string ReviewArtifactId, string ReviewFingerprint, bool ReviewAcknowledged);
