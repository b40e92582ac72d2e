/*
 * The one save path for edited documents. PDFsharp writes its own XMP packet into the catalog as
 * it saves; this replaces that packet, just before the first byte is written, with the document's
 * own packet (or the one supplied), or drops it when the document had none.
 */
using PdfSharp.Pdf;

namespace RenraVik.Pdf;

public static class PdfSaveCompatibility
{
    /// <summary>
    /// Saves the document. A supplied packet becomes the catalog XMP; without one, the packet the
    /// document held before saving is kept, and a document without a packet gets none.
    /// </summary>
    public static byte[] Save(PdfDocument document, byte[]? xmpMetadata = null)
    {
        var packet = xmpMetadata ?? (document.Internals.Catalog.Elements.GetDictionary("/Metadata") is { Stream: not null } existing ? existing.Stream.UnfilteredValue : null);
        using var output = new DocumentMetadata.PreparedStream(() =>
        {
            if (packet is null) { document.Internals.Catalog.Elements.Remove("/Metadata"); return; }
            if (document.Internals.Catalog.Elements.GetDictionary("/Metadata") is not { } metadata) return;
            metadata.Elements.Clear();
            metadata.Elements.SetName("/Type", "/Metadata"); metadata.Elements.SetName("/Subtype", "/XML");
            if (metadata.Stream is null) metadata.CreateStream(packet); else metadata.Stream.Value = packet;
        });
        // Undefined colour mode: PDFsharp adds no DeviceRGB /Group to pages that have none, which
        // the colour checks would flag.
        document.Options.ColorMode = PdfColorMode.Undefined;
        document.Save(output, false);
        return output.ToArray();
    }
}
