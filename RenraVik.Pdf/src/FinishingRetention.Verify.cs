/*
 * Verify: the integrity gate every retained finishing record passes through before it is used,
 * saved or reviewed.
 */
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

public static partial class FinishingRetention
{
    /// <summary>
    /// Re-verifies the guide, then requires the plan hash, the guide PDF's size and hash, and the
    /// basis and plan keys stamped into the PDF to agree with it. Returns a copy holding the
    /// verified guide and its own PDF bytes.
    /// </summary>
    public static FinishingRecord Verify(FinishingRecord record)
    {
        if (record is null || record.Version != 1 || record.Guide is null || record.GuidePdf is null)
            throw Error("record", "The retained finishing record is missing or has an unsupported version.");
        var guide = FinishingRehearsal.Verify(record.Guide);
        if (!SameHash(record.PlanSha256, ProductionPackage.Hash(PlanBytes(guide))))
            throw Error("plan", "The retained finishing plan does not match its recorded checksum.");
        var pdf = record.GuidePdf.ToArray();
        if (pdf.Length > MaximumPdfBytes) throw Error("size", "The printable finishing guide exceeds 16 MiB.");
        if (!SameHash(record.GuidePdfSha256, ProductionPackage.Hash(pdf)))
            throw Error("pdf", "The printable finishing guide does not match its recorded checksum.");
        try
        {
            using var input = new MemoryStream(pdf);
            using var document = PdfReader.Open(input, PdfDocumentOpenMode.Import);
            if (!SameHash(document.Info.Elements.GetString(BasisKey), guide.BasisFingerprint) || !SameHash(document.Info.Elements.GetString(PlanKey), record.PlanSha256))
                throw Error("link", "The printable finishing guide belongs to a different structured plan.");
        }
        catch (Exception ex) when (ex is not FinishingException and not OperationCanceledException)
        { throw Error("pdf", "The printable finishing guide cannot be read: " + ex.Message); }
        return record with { Guide = guide, GuidePdf = pdf };
    }
}
