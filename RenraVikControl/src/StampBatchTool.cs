/*
 * Immutable argument records for preparing, inspecting and reading a stamped review; prepare and
 * inspect carry the revision the caller expects, while reads do not.
 */
using System.Text.Json;
using RenraVik.Pdf;

namespace RenraVik.Control;

internal record StampBatchSourceArgs(string JobId, int ExpectedRevision, string Name, string Pages = "all", string Exhibit = "", string CaseReference = "");
internal record StampBatchPrepareArgs(string JobId, int ExpectedRevision, string IdempotencyKey, StampBatchSourceArgs[] Sources, StampBatch.Options? Settings = null);
internal record StampBatchInspectArgs(string JobId, int ExpectedRevision, string ReviewArtifactId);
/// <summary>
/// Without overrides, a read starts at byte 0 and takes at most 262,144 bytes (256 KiB).
/// </summary>
internal record StampBatchReadArgs(string JobId, string ReviewArtifactId, string ArtifactId, int Offset = 0, int MaxBytes = 262_144);
internal record StampBatchSourceReview(string JobId, int Revision, string SourceId, string Sha256);
