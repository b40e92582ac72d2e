/*
 * Immutable positional records for control requests and replies; reads take a byte window, while
 * prepare and inspect also carry an expected job revision.
 */
using RenraVik.Pdf;

namespace RenraVik.Control;

/// <summary>
/// By default a read starts at byte 0 and asks for up to 262144 bytes (256 KiB).
/// </summary>
internal record ImageWorkshopReadArgs(string JobId, string ReviewArtifactId, string ArtifactId, int Offset = 0, int MaxBytes = 262144);
internal record ImageWorkshopReview(int Version, string JobId, string SourceId, string SourceSha256, string Mode, string[] ArtifactIds, string[] Unsupported);
internal record IndexedBundleSourceArgs(string JobId, int ExpectedRevision, string Id, string Title);
/// <summary>
/// Settings may be omitted, leaving it null.
/// </summary>
internal record IndexedBundlePrepareArgs(string JobId, int ExpectedRevision, string IdempotencyKey, IndexedBundleSourceArgs[] Sources, IndexedBundle.Options? Settings = null);
internal record IndexedBundleInspectArgs(string JobId, int ExpectedRevision, string ReviewArtifactId);
internal record IndexedBundleReadArgs(string JobId, string ReviewArtifactId, string ArtifactId, int Offset = 0, int MaxBytes = 262144);
