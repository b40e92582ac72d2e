/*
 * Positional records carry a named-extraction read request, each extracted part's metadata and the
 * review that lists those parts.
 */
using System.Text.Json;
using RenraVik.Designer;
using RenraVik.Workflow;

namespace RenraVik.Control;

/// <summary>
/// Offset defaults to 0 and MaxBytes to 262,144 when omitted.
/// </summary>
internal record NamedExtractionReadArgs(string JobId, string ReviewArtifactId, string ArtifactId, int Offset = 0, int MaxBytes = 262_144);
internal record NamedExtractionPart(string ArtifactId, int Number, string File, string Pages, int PageCount, long Bytes, string Sha256);
/// <summary>
/// Parts holds one NamedExtractionPart per extracted piece.
/// </summary>
internal record NamedExtractionReview(int Version, string JobId, int PrepareRevision, string SourceId, string SourceSha256, string Pattern, NamedExtractionPart[] Parts, string CsvArtifactId);
