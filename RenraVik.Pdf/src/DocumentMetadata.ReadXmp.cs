/*
 * ReadXmp: decodes the catalog XMP packet, parses it without DTDs or external entities, and finds
 * the recognized Info mirrors in its rdf:Description elements.
 */
using System.Xml;
using System.Xml.Linq;
using PdfSharp.Pdf;

namespace RenraVik.Pdf;

public static partial class DocumentMetadata
{
    /// <summary>
    /// A missing packet gives an absent summary. A packet that is not well-formed XML, or whose root
    /// is neither x:xmpmeta holding one rdf:RDF nor rdf:RDF itself, is reported with its hash but
    /// without fields, and StructureSupported stays false.
    /// </summary>
    private static XmpData ReadXmp(PdfDocument pdf, CancellationToken cancellation)
    {
        var findings = new List<MetadataFinding>();
        var fields = new Dictionary<string, List<XObject>>(StringComparer.Ordinal);
        if (!pdf.Internals.Catalog.Elements.ContainsKey("/Metadata"))
            return new(null, null, null, fields, false, new(false, 0, "", "Absent", new(), []), findings);
        if (Value(pdf.Internals.Catalog.Elements["/Metadata"]) is not PdfDictionary { Stream: not null } dictionary)
            throw new MetadataException("METADATA_XMP", "The catalog /Metadata entry is not a stream. Use its authoring editor; no metadata was changed.");
        var bytes = DecodeXmp(dictionary, cancellation);
        XDocument? xml = null;
        try
        {
            using var input = new MemoryStream(bytes);
            using var reader = XmlReader.Create(input, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxXmpBytes * 2L });
            xml = XDocument.Load(reader);
        }
        catch (XmlException)
        {
            findings.Add(new("xmp-malformed", "The document XMP packet is not well-formed XML. It is preserved but cannot be synchronized.", false, null));
            return new(bytes, dictionary, null, fields, false, new(true, bytes.Length, Hash(bytes), "Malformed", new(), []), findings);
        }
        cancellation.ThrowIfCancellationRequested();
        var root = xml.Root!;
        var rdfs = root.Name == Rdf + "RDF" ? [root] : root.Name == XName.Get("xmpmeta", "adobe:ns:meta/") ? root.Elements(Rdf + "RDF").ToArray() : [];
        if (rdfs.Length != 1)
        {
            findings.Add(new("xmp-structure", "The XMP packet has no single rdf:RDF under x:xmpmeta. It is preserved but its fields are not recognized.", false, null));
            return new(bytes, dictionary, xml, fields, false, new(true, bytes.Length, Hash(bytes), "Unsupported", new(), []), findings);
        }
        var properties = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var description in rdfs[0].Elements(Rdf + "Description"))
        {
            var items = description.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name != Rdf + "about").Cast<XObject>().Concat(description.Elements());
            foreach (var item in items)
            {
                var name = item is XAttribute attribute ? attribute.Name : ((XElement)item).Name;
                properties.Add(name.ToString());
                if (FieldName(name) is { } field)
                {
                    if (!fields.TryGetValue(field, out var list)) fields[field] = list = new();
                    list.Add(item);
                }
            }
        }
        var mirrors = fields.ToDictionary(pair => pair.Key, pair => SimpleValue(pair.Key, pair.Value)!, StringComparer.Ordinal);
        foreach (var mirror in mirrors.Where(m => m.Value is null))
            findings.Add(new("xmp-field-shape", "The XMP field has several values, languages or an unsupported shape; it is shown as unsupported.", false, mirror.Key));
        return new(bytes, dictionary, xml, fields, true, new(true, bytes.Length, Hash(bytes), "Supported", mirrors, [.. properties]), findings);
    }
}
