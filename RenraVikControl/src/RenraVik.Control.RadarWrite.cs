/*
 * Immutable record of apply arguments; unlike inspect and preview, ExpectedRevision here is
 * required and non-nullable.
 */
using RenraVik.Pdf;

namespace RenraVik.Control;

internal record AccessibilityApplyArgs(
    string JobId,
    int ExpectedRevision,
    string IdempotencyKey,
    AccessibilityPatch Patch,
    string ReviewFingerprint,
    bool ReviewAcknowledged);
