using static RenraVik.Pdf.StampBatch;
namespace RenraVik.Control;

/// <summary>The reviewed commitment for one stamped batch.</summary>
internal record StampBatchReview(int Version, string JobId, int PrepareRevision, string Fingerprint, Specification Specification, StampBatchSourceReview[] Sources, StampBatchPartReview[] Parts, string CsvArtifactId);
