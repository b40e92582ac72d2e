namespace RenraVik.Pdf;

/// <summary>One analytic CMYK plate measured from a bleed-free render.</summary>
/// <param name="Name">Press plate name.</param>
/// <param name="Process">Whether the plate is a process plate.</param>
/// <param name="MeanTintPercent">Uncoated tint-weighted percentage averaged over the trim-mask body.</param>
/// <param name="MarkedAreaPercent">Percentage of the trim-mask body with coverage at or above 1%.</param>
/// <param name="Sha256">Exact RGBA SHA-256 for the transparent-background plate PNG.</param>
public sealed record CoveragePlate(string Name, bool Process, double MeanTintPercent, double MarkedAreaPercent, string Sha256);

/// <summary>One coverage result on a deterministic bleed-free proof stop.</summary>
/// <param name="Render">Render evidence.</param>
/// <param name="MeanProcessTac">Mean C+M+Y+K process-ink sum on the render mask.</param>
/// <param name="Plates">Per-plate coverage metrics.</param>
public sealed record CoveragePage(InkProofReview Render, double MeanProcessTac, CoveragePlate[] Plates);

/// <summary>
/// Immutable result of the native coverage audit.
/// </summary>
/// <param name="Schema">Stable schema identifier.</param>
/// <param name="SourceSha256">SHA-256 of the exact retained output.</param>
/// <param name="Preflight">Evidence-producing prepress source check.</param>
/// <param name="Pages">Per-stop coverage metrics, including bleed appearances.</param>
/// <param name="Notice">Verification harness boundary and trust limits.</param>
public sealed record CoverageAuditReport(string Schema, string SourceSha256, PrintCheckReport Preflight, CoveragePage[] Pages, string Notice);

/// <summary>The same retained job in its exact prepress render and PDF-check composition.</summary>
/// <param name="Schema">Stable schema identifier.</param>
/// <param name="SourceName">Caller-visible source name for diagnostics.</param>
/// <param name="SourceSha256">Exact source-byte digest.</param>
/// <param name="SourcePdf">The authentic PDF bytes under audit.</param>
/// <param name="Render">The deterministic prepress render/look composition.</param>
/// <param name="Checks">Print-check options used during the source audit.</param>
public sealed record CoverageAuditProject(string Schema, string SourceName, string SourceSha256, byte[] SourcePdf, InkProofOptions Render, PrintCheckOptions Checks);
