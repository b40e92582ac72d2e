/*
 * Immutable records for a review, an operator request, and a result that embeds that request and
 * can also carry a review.
 */
namespace RenraVik.Pdf;

/// <summary>
/// Generated equality compares the Jobs array by reference, not by its contents.
/// </summary>
public sealed record HotCompactionReview(string QueueName, string QueueIdentity, string ProfileSha256, string Fingerprint, HotCompactionJob[] Jobs, long ReclaimableBytes, bool CanApply, string Notice);
public sealed record HotCompactionRequest(string[] JobKeys, string ReviewFingerprint, string RequestId, string OperatorReference, bool Acknowledged);
public sealed record HotCompactionResult(HotCompactionRequest Request, string State, long RemovedBytes, int RemovedFiles, int TotalFiles, string Message, DateTimeOffset CreatedUtc)
{
    /// <summary>
    /// Init-only, so it can be set only by an object initializer or a with-expression.
    /// </summary>
    public HotCompactionReview? Review { get; init; }
}
