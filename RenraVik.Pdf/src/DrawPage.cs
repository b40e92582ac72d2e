/*
 * Carries a draw-page result: each DrawPagePage gives one page's placement, output size and how
 * far each edge falls outside the source, DrawPageReview gathers those pages with an apply flag
 * and fingerprint, and DrawPagePrepared pairs that review with the prepared PdfJob.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>One draw-page output page and its missing-source extent.</summary>
public sealed record DrawPagePage(int Page, double SourceWidthMm, double SourceHeightMm,
    double XMm, double YMm, double WidthMm, double HeightMm, double OutputWidthMm,
    double OutputHeightMm, double MissingLeftMm, double MissingTopMm, double MissingRightMm,
    double MissingBottomMm, bool Held, string Reason, IReadOnlyList<string> Notes)
{
    /// <summary>
    /// True if any edge is positive, so zero or negative values count as no gap; MissingLeftMm 2.5
    /// with the rest 0 gives true.
    /// </summary>
    public bool HasMissingSourceExtent => MissingLeftMm > 0 || MissingTopMm > 0 || MissingRightMm > 0 || MissingBottomMm > 0;
}

/// <summary>Review payload for a draw-page operation.</summary>
public sealed record DrawPageReview(string SourceSha256, DrawPageOptions Options,
    IReadOnlyList<DrawPagePage> Pages, bool CanApply, string Fingerprint,
    IReadOnlyList<string> Notes);

/// <summary>Prepared draw-page document together with its review.</summary>
public sealed class DrawPagePrepared
{
    /// <summary>
    /// Internal, so only this assembly builds it; both values are stored without null checks.
    /// </summary>
    internal DrawPagePrepared(DrawPageReview review, PdfJob document)
    {
        Review = review;
        Document = document;
    }

    public DrawPageReview Review { get; }
    public PdfJob Document { get; }
}
