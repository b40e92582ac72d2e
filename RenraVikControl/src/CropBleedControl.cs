/*
 * Positional records hold the coverage references and the crop and bleed arguments; each compares
 * by value across all its fields.
 */
using RenraVik.Pdf;

namespace RenraVik.Control;

/// <summary>
/// Two instances with equal fields are equal, since records compare by value.
/// </summary>
internal record CoverageRetained(
    int Version,
    string JobId,
    int PreparedRevision,
    string SourceId,
    string SourceSha256,
    string ProjectId,
    string ReportId,
    string CsvId,
    string ExcelId,
    int Pages);

// ---------------------------------------------------------------------------
// Crop/bleed controls
// ---------------------------------------------------------------------------

internal record CropBleedPrepareArgs(string JobId, int ExpectedRevision, string IdempotencyKey, string Pages, CropBleedPreset Preset);
internal record CropBleedInspectArgs(string JobId, int ExpectedRevision, string ReviewArtifactId);
/// <summary>
/// Of the four argument records, only this one carries CandidateSha256 and ReviewAcknowledged.
/// </summary>
internal record CropBleedApplyArgs(string JobId, int ExpectedRevision, string IdempotencyKey, string ReviewArtifactId, string CandidateSha256, bool ReviewAcknowledged);
/// <summary>
/// Unless a caller overrides them, a read starts at offset 0 and takes at most 262144 bytes (256
/// KiB).
/// </summary>
internal record CropBleedReadArgs(string JobId, string ReviewArtifactId, string ArtifactId, int Offset = 0, int MaxBytes = 262144);
