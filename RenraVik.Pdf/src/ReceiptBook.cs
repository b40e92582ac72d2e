/*
 * Declares two sealed positional records, whose generated equality compares array members by
 * reference, not contents.
 */
namespace RenraVik.Pdf;

public sealed record ReceiptBook(
    int Version, string Id, long Revision, ReceiptSource[] Sources, ReceiptRecord[] Records, string[] History);

/// <summary>
/// Date and amount stay unparsed strings here.
/// </summary>
public sealed record ReceiptEdit(
    string Supplier, string Date, string Amount, string Currency,
    string Number, string Category, string Notes, bool Reviewed);
