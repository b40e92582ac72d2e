namespace RenraVik.Control;

/// <summary>R39 ocr_prepare arguments.</summary>
internal record OcrPrepareArgs(string JobId, int ExpectedRevision,
                               string IdempotencyKey, string Language);

/// <summary>R39 ocr_query arguments.</summary>
internal record OcrQueryArgs(string JobId, int ExpectedRevision,
                             string ReviewArtifactId, string Query);

/// <summary>R39 ocr_review arguments.</summary>
internal record OcrReviewArgs(string JobId, int ExpectedRevision, string IdempotencyKey,
                              string ReviewArtifactId, string PageId, string Transcript, bool Reviewed);

/// <summary>R39 ocr_report arguments.</summary>
internal record OcrReportArgs(string JobId, int ExpectedRevision, string IdempotencyKey,
                              string ReviewArtifactId, string Query);

/// <summary>R39 ocr_read arguments: a bounded slice of a review artifact's text.</summary>
internal record OcrReadArgs(string JobId, string ReviewArtifactId, string ArtifactId,
                            int Offset = 0, int MaxBytes = 262144);
