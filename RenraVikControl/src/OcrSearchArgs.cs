namespace RenraVik.Control;

/// <summary>ocr.search.prepare arguments.</summary>
internal record OcrPrepareArgs(string JobId, int ExpectedRevision,
                               string IdempotencyKey, string Language);

/// <summary>ocr.search.query arguments.</summary>
internal record OcrQueryArgs(string JobId, int ExpectedRevision,
                             string ReviewArtifactId, string Query);

/// <summary>ocr.search.review arguments.</summary>
internal record OcrReviewArgs(string JobId, int ExpectedRevision, string IdempotencyKey,
                              string ReviewArtifactId, string PageId, string Transcript, bool Reviewed);

/// <summary>ocr.search.report arguments.</summary>
internal record OcrReportArgs(string JobId, int ExpectedRevision, string IdempotencyKey,
                              string ReviewArtifactId, string Query);

/// <summary>ocr.search.read arguments: a bounded slice of a review artifact's text.</summary>
internal record OcrReadArgs(string JobId, string ReviewArtifactId, string ArtifactId,
                            int Offset = 0, int MaxBytes = 262144);
