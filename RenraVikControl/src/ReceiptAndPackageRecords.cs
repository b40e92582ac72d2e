/*
 * Immutable positional records, compared by value, carrying job IDs, revision numbers and base64
 * package payloads.
 */
namespace RenraVik.Control;

internal record ReceiptRetained(int Version, string JobId, int Revision, string ProjectId, string ProjectSha256, string CsvId, string ExcelId, string HtmlId, int Records, int Reviewed);
internal record PackagePreviewArgs(string JobId, string Name, string PackageBase64, int? ExpectedRevision = null);
/// <summary>
/// Unlike preview and inspect, check-in requires an expected revision; it cannot be omitted.
/// </summary>
internal record PackageCheckinArgs(string JobId, int ExpectedRevision, string IdempotencyKey, string Name, string PackageBase64, string ReviewFingerprint, bool ReviewAcknowledged);
internal record PackageInspectArgs(string JobId, string ArtifactId, int? Revision = null);
