using RenraVik.Pdf;

namespace RenraVik.Control;

/// <summary>Arguments for preparing a coverage check.</summary>
internal record CoveragePrepareArgs(string JobId, int ExpectedRevision, string IdempotencyKey, InkProofOptions Render, PrintCheckOptions Checks);

/// <summary>Arguments for inspecting a prepared check.</summary>
internal record CoverageInspectArgs(string JobId, int ExpectedRevision, string ReviewArtifactId);

/// <summary>Arguments for reading back an artifact.</summary>
internal record CoverageReadArgs(string JobId, string ReviewArtifactId, string ArtifactId, int Offset = 0, int MaxBytes = 256 * 1024);
