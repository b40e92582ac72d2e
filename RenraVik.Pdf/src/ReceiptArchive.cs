/*
 * Receipt records: the stored original file with its optional OCR project, the extracted proposal
 * with warnings, and the reviewed entry, which keeps its proposal beside the edited fields.
 */
using RenraVik.Core;
namespace RenraVik.Pdf;

public sealed record ReceiptSource(string Id, string Name, string Kind, string Sha256, byte[] Original, OcrSearchProject? Ocr);
public sealed record ReceiptProposal(string Supplier, string Date, string Amount, string Currency, string Number, string[] Warnings);
public sealed record ReceiptRecord(string Id, string SourceId, int Page, ReceiptProposal Proposed, string Supplier, string Date, string Amount, string Currency, string Number, string Category, string Notes, bool Reviewed);
