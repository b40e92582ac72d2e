/*
 * Copies pages opened from other PDFs (PDFsharp import mode) into one new PDF written to a stream.
 */
using PdfSharp.Pdf;

namespace RenraVik.App;

internal sealed class SharpPdfWriter(Stream output)
{
    readonly PdfDocument document = new();

    internal void Append(PdfPage page) => document.AddPage(page);

    /// <summary>Writes the document and leaves the stream open for the caller.</summary>
    internal void Finish()
    {
        document.Save(output, false);
        document.Dispose();
    }
}
