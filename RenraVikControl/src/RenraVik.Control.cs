/*
 * Plain positional records with value equality and no behavior of their own; each one only carries
 * the arguments for a single call.
 */
namespace RenraVik.Control
{
    /// <summary>
    /// Offset and MaxBytes default to 0 and 262144 (256 KiB), so omitting them asks for the first
    /// chunk.
    /// </summary>
    internal record CoverReadArgs(string JobId, string ArtifactId, int Offset = 0, int MaxBytes = 262144);
    internal record CoverReview(
        int Version, string JobId, int PrepareRevision,
        string BeforeId, string SourceSha256,
        string CandidateId, string CandidateSha256,
        string GuideId, global::RenraVik.Pdf.BookCoverOptions Options, string Fingerprint);
    /// <summary>
    /// Record equality compares the Requests array by reference, so two instances holding equal
    /// requests in separate arrays are not equal.
    /// </summary>
    internal record BusinessCardPrepareArgs(
        string JobId, int ExpectedRevision, string IdempotencyKey,
        global::RenraVik.Pdf.BusinessCardSettings Settings,
        global::RenraVik.Pdf.BusinessCardRequest[] Requests);
    internal record BusinessCardInspectArgs(string JobId, int ExpectedRevision, string ReviewArtifactId);
    /// <summary>
    /// Uses the same chunk defaults as CoverReadArgs.
    /// </summary>
    internal record BusinessCardReadArgs(
        string JobId, string ReviewArtifactId, string ArtifactId,
        int Offset = 0, int MaxBytes = 262144);
}
