/*
 * Immutable records carry a redaction pass from inspection, with its source hash, findings and
 * blocks, through to a prepared result that pairs the document with its fields and receipt.
 */
namespace RenraVik.Pdf;

public sealed record VectorRedactionBlock(
    string Id,
    int Page,
    double X,
    double Y,
    double Width,
    double Height);

/// <summary>
/// Same page rectangle as a block, but without an Id.
/// </summary>
public sealed record VectorRedactionField(
    int Page,
    double X,
    double Y,
    double Width,
    double Height);

public sealed record VectorRedactionInspection(
    string SourceSha256,
    bool CanPrepare,
    string[] Findings,
    VectorRedactionBlock[] Blocks);

public sealed record VectorRedactionReceipt(
    string Profile,
    string OutputSha256,
    int Pages);

public sealed record VectorRedactionPrepared(
    PdfJob Document,
    VectorRedactionInspection Inspection,
    VectorRedactionField[] Fields,
    VectorRedactionReceipt Receipt);
