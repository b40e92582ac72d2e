/*
 * Immutable record of one prepared merge; its equality compares the Pages array by reference, not
 * by contents.
 */
namespace RenraVik.Pdf;
public sealed record MergePreparation(PdfJob Document, string SourceSha256, string BundleSha256, MergeOutputPage[] Pages, string Journal);
