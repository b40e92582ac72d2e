/*
 * Immutable records carrying inspect and preview arguments; ExpectedRevision is optional and
 * defaults to null when omitted.
 */
using RenraVik.Pdf;

namespace RenraVik.Control;

internal record AccessibilityInspectArgs(string JobId, int? ExpectedRevision = null);

internal record AccessibilityPreviewArgs(string JobId, AccessibilityPatch Patch, int? ExpectedRevision = null);
