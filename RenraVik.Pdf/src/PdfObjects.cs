/*
 * Positional records: a review lists its page objects, a change picks one by ObjectId, and an edit
 * result holds the document, review, change and journal.
 */
namespace RenraVik.Pdf;

public sealed record EditablePdfObject(string Id, int Page, string Kind, string Description, bool CanReplaceText, string? Text, string Note);
public sealed record PdfObjectReview(string SourceSha256, int Page, string Fingerprint, EditablePdfObject[] Objects, string[] Holds);
/// <summary>
/// Defaults are zero millimetre offsets, 100 percent scale and null replacement text.
/// </summary>
public sealed record PdfObjectChange(string ObjectId, double RightMm = 0, double DownMm = 0, double ScalePercent = 100, string? ReplacementText = null);
public sealed record PdfObjectEditResult(PdfJob Document, PdfObjectReview Review, PdfObjectChange Change, string Journal);
