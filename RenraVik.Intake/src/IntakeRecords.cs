/*
 * Records an ordered intake passes between capture, merge and ready bundles: one captured input
 * with its bytes, one input named by file path, the merged result, and the per-source and
 * per-page provenance the merge reports.
 */
using RenraVik.Pdf;

namespace RenraVik.Intake;

/// <summary>
/// One input held fully in memory. Pages is a page range such as "all" or "2..1"; an
/// ExpectedSha256, when given, must match the bytes.
/// </summary>
public sealed record CapturedPdf(string Id, string Name, byte[] Bytes, string Pages = "all", string? ExpectedSha256 = null);

/// <summary>An input named by its file path, read into a <see cref="CapturedPdf"/> by CaptureFiles.</summary>
public sealed record FilePdf(string Id, string Path, string Pages = "all", string? ExpectedSha256 = null);

/// <summary>The merged document with its sources, one provenance entry per output page, and notes.</summary>
public sealed record IntakeResult(PdfJob Document, IReadOnlyList<SourceSnapshot> Sources, IReadOnlyList<PageProvenance> Pages, IReadOnlyList<string> Warnings);

/// <summary>One input as merged: its hash, size, page count and the one-based pages selected, in order.</summary>
public sealed record SourceSnapshot(string Id, string Name, string Sha256, long ByteLength, int PageCount, int[] Selected);

/// <summary>Where one-based output page OutputPage came from.</summary>
public sealed record PageProvenance(int OutputPage, string SourceId, string SourceName, string SourceSha256, int SourcePage);
