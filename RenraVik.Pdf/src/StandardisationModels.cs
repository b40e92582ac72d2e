/*
 * Immutable records carry the per-page measurements and decisions and the whole-document review of
 * fitting a job's PDF pages to a target size, and StandardisationPrepared pairs one review with
 * the document built from it.
 */
using System.Collections.Generic;

namespace RenraVik.Pdf;

/// <summary>
/// Page-level measurement, orientation and layout decisions produced before the
/// PDF transform is prepared.
/// </summary>
public sealed record StandardisationPage(
    int Page,
    double BeforeWidthMm,
    double BeforeHeightMm,
    double OrientedWidthMm,
    double OrientedHeightMm,
    double AfterWidthMm,
    double AfterHeightMm,
    int RotationBefore,
    int RotationAfter,
    int QuarterTurnDegrees,
    double ScaleX,
    double ScaleY,
    double BlankLeftMm,
    double BlankRightMm,
    double BlankTopMm,
    double BlankBottomMm,
    bool Resized,
    bool Changed,
    bool Held,
    string Reason,
    IReadOnlyList<string> Notes);

/// <summary>
/// Standardisation Engine review of a source document, with its page decisions
/// and fingerprint.
/// </summary>
public sealed record StandardisationReview(
    string SourceSha256,
    StandardisationOptions Options,
    int? ReferencePage,
    double? TargetWidthMm,
    double? TargetHeightMm,
    IReadOnlyList<StandardisationPage> Pages,
    int ChangedPages,
    int ResizedPages,
    bool CanApply,
    string Fingerprint,
    IReadOnlyList<string> Notes);

/// <summary>
/// A reviewed, prepared standardised document.
/// </summary>
public sealed class StandardisationPrepared
{
    /// <summary>
    /// Being internal, only code in this assembly can create a prepared result; the review and
    /// document are stored as given, with no null checks and no check that they match.
    /// </summary>
    internal StandardisationPrepared(StandardisationReview review, PdfJob document)
    {
        Review = review;
        Document = document;
    }

    /// <summary>
    /// Both properties are get-only, so the pairing set in the constructor cannot change
    /// afterwards.
    /// </summary>
    public StandardisationReview Review { get; }
    public PdfJob Document { get; }
}
