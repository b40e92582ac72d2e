/*
 * Record of one compaction candidate: eligibility, reclaimable bytes, files removed or kept,
 * holds.
 */
namespace RenraVik.Pdf;

public sealed record HotCompactionJob(string Key,string SourceName,string Status,
    bool Eligible,string Storage,long ReclaimableBytes,CompactionFileEvidence[] Remove,
    CompactionFileEvidence[] Keep,string[] Holds);
