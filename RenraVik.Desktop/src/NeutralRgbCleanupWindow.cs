/*
 * Reuses the white-overprint repair window for neutral RGB cleanup by converting between the two
 * families of review and result records. The window hands its commit a white-overprint result,
 * which PaintRepairAdapters.Neutral rebuilds as a neutral result before the caller's commit runs.
 * Display goes the other way. Every field passes through unchanged except the request, which is
 * rebuilt from its page list.
 */
namespace RenraVik.App;

using System.Windows;
using RenraVik.Pdf;

/// <summary>Separate worker/change/display owner for ordinary neutral flat white.</summary>
internal sealed class NeutralRgbCleanupWindow : WhiteOverprintRepairWindow
{
    internal NeutralRgbCleanupWindow(MainWindow host, Window owner, Func<PdfJob> capture,
        Func<NeutralRgbCleanupResult, Task> commit) : base(host, owner, capture,
        result => commit(PaintRepairAdapters.Neutral(result)), neutral: true) { }
}

internal static class PaintRepairAdapters
{
    internal static WhiteOverprintRepairReview Display(NeutralRgbCleanupReview r) =>
        new(r.SourceSha256, new WhiteOverprintRepairRequest(r.Request.Pages), r.ReviewFingerprint,
            r.EligiblePaints, r.HeldPages, r.Findings, r.Scope);
    internal static WhiteOverprintRepairResult Display(NeutralRgbCleanupResult r) =>
        new(r.Job, Display(r.Before), Display(r.After), r.ChangedPaints, r.Journal);
    /// <summary>
    /// This is private because only the result-level Neutral uses it, converting the Before and
    /// After reviews one at a time.
    /// </summary>
    private static NeutralRgbCleanupReview Neutral(WhiteOverprintRepairReview r) =>
        new(r.SourceSha256, new NeutralRgbCleanupRequest(r.Request.Pages), r.ReviewFingerprint,
            r.EligiblePaints, r.HeldPages, r.Findings, r.Scope);
    internal static NeutralRgbCleanupResult Neutral(WhiteOverprintRepairResult r) =>
        new(r.Job, Neutral(r.Before), Neutral(r.After), r.ChangedPaints, r.Journal);
}
