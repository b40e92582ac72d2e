/*
 * Positional records hold compression settings, per-image findings from analyzing a source
 * document, and an optimization outcome that embeds both.
 */
using RenraVik.Core;

namespace RenraVik.Pdf;

public sealed record CompressionOptions(int ScalePercent = 50, int JpegQuality = 80, bool KeepLarger = false);
public sealed record CompressionAsset(int Number, int FirstPage, int Width, int Height, long EncodedBytes, bool Supported, string Reason);
public sealed record CompressionAnalysis(string SourceSha256, long SourceBytes, CompressionAsset[] Assets, long EstimatedBytes, string EstimateNotice);
/// <summary>
/// Keeps the analysis and options with the outcome, so each result carries the inputs that produced
/// it.
/// </summary>
public sealed record CompressionResult(PdfJob Document, CompressionAnalysis Analysis, CompressionOptions Options, long CandidateBytes, int ChangedImages, bool RetainedOriginal, string Notice);
