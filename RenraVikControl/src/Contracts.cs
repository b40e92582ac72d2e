/*
 * Immutable records carrying a scanned batch's kept results and the arguments for preparing,
 * inspecting and reading review screenshots.
 */
namespace RenraVik.Control;

/// <summary>
/// Record equality compares Pages by array reference, not by element contents.
/// </summary>
internal record ScanBatchRetained(int Version, string JobId, int PreparedRevision, string SourceId, string SourceSha256, string ProjectId, string ProjectSha256, string PdfId, string PdfSha256, string SettingsCsvId, string SettingsExcelId, string ReportCsvId, string ReportExcelId, RenraVik.Pdf.ScanBatchPageResult[] Pages);

/// <summary>
/// Guide and ExampleIndex may be omitted and then stay null.
/// </summary>
internal record ScreenshotPrepareArgs(string JobId, int ExpectedRevision, string IdempotencyKey, RenraVik.Pdf.ScreenshotGuide? Guide = null, int? ExampleIndex = null);
internal record ScreenshotInspectArgs(string JobId, int ExpectedRevision, string ReviewArtifactId);
/// <summary>
/// Omitted Offset and MaxBytes mean reading from the start.
/// </summary>
internal record ScreenshotReadArgs(string JobId, string ReviewArtifactId, string ArtifactId, int Offset = 0, int MaxBytes = 262144);
