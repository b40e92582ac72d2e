/*
 * Immutable positional records describe a hyperlink edit: a rectangle nests inside an edit, and
 * the edit travels inside either a preview request or an apply request for a job. No validation
 * happens here.
 */
using RenraVik.Core;
using RenraVik.Intake;
using DesktopInterchange;
using RenraVik.Pdf;
using RenraVik.PrintIntelligence;
using RenraVik.Workflow;
using System;
using System.Text.Json;

namespace RenraVik.Control
{
    internal record OfficeLinkRectangle(
        double XMm,
        double YMm,
        double WidthMm,
        double HeightMm);

    /// <summary>
    /// Only Operation is required. Pages falls back to the string "all", and Uri and Rectangle may
    /// both stay null.
    /// </summary>
    internal record OfficeLinkEdit(
        OfficeLinkOperation Operation,
        string Pages = "all",
        string? Uri = null,
        OfficeLinkRectangle? Rectangle = null);

    internal record LinksPreviewArgs(
        string JobId,
        OfficeLinkEdit Edit,
        int? ExpectedRevision = null,
        bool RemoveUnsupported = false);

    /// <summary>
    /// Unlike preview, apply must supply a revision, an idempotency key and a review fingerprint
    /// with its acknowledgement flag.
    /// </summary>
    internal record LinksApplyArgs(
        string JobId,
        int ExpectedRevision,
        string IdempotencyKey,
        OfficeLinkEdit Edit,
        string ReviewFingerprint,
        bool ReviewAcknowledged,
        bool RemoveUnsupported = false);
}
