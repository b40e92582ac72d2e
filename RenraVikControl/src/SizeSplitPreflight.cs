/*
 * Records here only hold data: inspect and read requests name a review artifact by id, and each
 * part in a review carries the artifact id that reads ask for.
 */
using System.Text.Json;
using RenraVik.Core;

namespace RenraVik.Control;

internal record SizeSplitPrepareArgs(string JobId, int ExpectedRevision, string IdempotencyKey, long MaximumBytes);
internal record SizeSplitInspectArgs(string JobId, int ExpectedRevision, string ReviewArtifactId);
/// <summary>
/// Unless given, reads start at offset 0 and take at most 256 * 1024 = 262144 bytes.
/// </summary>
internal record SizeSplitReadArgs(string JobId, string ReviewArtifactId, string ArtifactId, int Offset = 0, int MaxBytes = 256 * 1024);
internal record SizeSplitPart(string ArtifactId, int Number, int FirstPage, int LastPage, long Bytes, string Sha256);
internal record SizeSplitReview(int Version, string JobId, int PrepareRevision, string SourceId, string SourceSha256, long MaximumBytes, SizeSplitPart[] Parts, string CsvArtifactId);
