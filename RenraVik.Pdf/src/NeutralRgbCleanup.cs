/*
 * Neutral RGB cleanup runs the white-overprint repair engine with its mode flag set to true,
 * passing only the requested pages and rewrapping the engine's reviews as neutral-cleanup records.
 * Preview returns a review with a fingerprint; Apply hands the caller's expected fingerprint to
 * the engine and returns the new job, before and after reviews, changed-paint count and journal.
 */
using System;
using System.Threading;

namespace RenraVik.Pdf
{
    public sealed record NeutralRgbCleanupReview(
        string SourceSha256, NeutralRgbCleanupRequest Request, string ReviewFingerprint,
        int EligiblePaints, int[] HeldPages, WhiteOverprintRepairFinding[] Findings, string Scope);

    public sealed record NeutralRgbCleanupResult(
        PdfJob Job, NeutralRgbCleanupReview Before, NeutralRgbCleanupReview After,
        int ChangedPaints, string Journal);

    public static class NeutralRgbCleanup
    {
        /// <summary>
        /// Wrap puts this constant in every review in place of the engine's white-overprint Scope.
        /// </summary>
        public const string Scope =
            "Deliberately changes only direct-page path/ordinary-font text paints with exactly equal DeviceRGB " +
            "components to DeviceGray. May change tone; not ICC colour conversion or a monochrome printer-charge " +
            "guarantee. Original RGB state is restored after each paint. Images, Forms, patterns, shadings and " +
            "unsupported fonts remain unchanged. Pages with output intents, default colour substitutions, transparency " +
            "groups, invoked overprint/colour-processing effects, unknown or malformed content are held unchanged. " +
            "Review the actual result and remaining colour evidence before printing.";

        /// <summary>
        /// Only Pages is kept from the engine request, and Scope is replaced by this file's constant;
        /// every other field is copied unchanged, so held pages and findings come straight from the
        /// engine.
        /// </summary>
        static NeutralRgbCleanupReview Wrap(WhiteOverprintRepairReview r)
            => new(r.SourceSha256, new NeutralRgbCleanupRequest(r.Request.Pages), r.ReviewFingerprint,
                r.EligiblePaints, r.HeldPages, r.Findings, Scope);

        public static NeutralRgbCleanupReview Preview(PdfJob job, NeutralRgbCleanupRequest request,
            CancellationToken cancellation = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            return Wrap(WhiteOverprintRepair.PreviewMode(job, new WhiteOverprintRepairRequest(request.Pages), true, cancellation));
        }

        public static NeutralRgbCleanupResult Apply(PdfJob job, NeutralRgbCleanupRequest request,
            string expectedReviewFingerprint, CancellationToken cancellation = default)
        {
            ArgumentNullException.ThrowIfNull(request);
            // The literal true must match the one in Preview, otherwise the engine applies a
            // different mode from the one that was reviewed.
            var r = WhiteOverprintRepair.ApplyMode(job, new WhiteOverprintRepairRequest(request.Pages), expectedReviewFingerprint, true, cancellation);
            return new NeutralRgbCleanupResult(r.Job, Wrap(r.Before), Wrap(r.After), r.ChangedPaints, r.Journal);
        }
    }
}
