/*
 * Describes a reviewed colour conversion and wraps a prepared result that stores its own copies of
 * the request, review and selected paint ids and returns a new copy on every read.
 */
namespace RenraVik.Pdf;

public sealed record IccVectorReview(string SourceSha256, string ReviewFingerprint, IccProfileInfo SourceProfile, IccProfileInfo DestinationProfile, IccEngineInfo Engine, IccPaintConversion[] Paints, int[] HeldPages, IccVectorFinding[] Findings, string Scope);

public sealed class IccVectorPrepared
{
    internal string SourceSha { get; }
    internal string ResultSha { get; }
    public PdfJob Job { get; }
    private readonly IccVectorRequest request;
    public IccVectorRequest Request => IccVectorConversion.Clone(request);
    private readonly IccVectorReview before;
    public IccVectorReview Before => IccVectorConversion.Clone(before);
    private readonly string[] selected;
    /// <summary>
    /// Each read clones the array, so changes a caller makes to the returned array never reach the
    /// stored list.
    /// </summary>
    public string[] SelectedPaintIds => (string[])selected.Clone();
    public string PreparedFingerprint { get; }
    /// <summary>
    /// Counts selected ids as given, so duplicate ids count more than once.
    /// </summary>
    public int ChangedPaints => selected.Length;
    internal IccVectorPrepared(PdfJob source, PdfJob job, IccVectorRequest request, IccVectorReview before, string[] selected, string fingerprint)
    {
        SourceSha = source.Sha256; ResultSha = job.Sha256; Job = job;
        // Inputs are copied before being stored, so the caller can keep changing its own objects
        // afterwards.
        this.request = IccVectorConversion.Clone(request); this.before = IccVectorConversion.Clone(before); this.selected = (string[])selected.Clone(); PreparedFingerprint = fingerprint;
    }
}
