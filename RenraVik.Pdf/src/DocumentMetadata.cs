/*
 * Reads and rewrites the string properties of a PDF's Info dictionary and the matching fields of
 * its catalog XMP packet. Inspect opens the document read-only, decodes the XMP and compares both
 * stores, producing findings. Prepare validates a patch and edits Info on a second, modifiable
 * copy. It then keeps the packet bytes, edits only the affected XMP fields, or rebuilds the whole
 * packet; instead of guessing, it records blocking findings. SavePreserving snapshots Info, the
 * metadata stream dictionary and page and annotation rectangles, and puts them back just before
 * the writer emits its first byte. Prepare then inspects the saved bytes again to report the
 * after-state.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace RenraVik.Pdf;

public static partial class DocumentMetadata
{
    /// <summary>
    /// The limit is 1,048,576 bytes. It bounds the stored or inflated XMP read from a document and
    /// every packet this code produces; exactly 1 MiB still passes.
    /// </summary>
    public const int MaxXmpBytes = 1024 * 1024;

    /// <summary>
    /// These are the only built-in Info keys a patch may set or remove. They are matched
    /// case-sensitively, so "title" is not one of them.
    /// </summary>
    private static readonly string[] Standard = ["Title", "Author", "Subject", "Keywords"];
    /// <summary>
    /// Custom names may not equal any of these, ignoring case. So "moddate" or "TITLE" can never
    /// enter as custom properties, and system dates, Creator, Producer and Trapped stay out of
    /// reach.
    /// </summary>
    private static readonly string[] Reserved = [.. Standard, "Creator", "Producer", "CreationDate", "ModDate", "Trapped"];

    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace Pdf = "http://ns.adobe.com/pdf/1.3/";
    private static readonly XNamespace Custom = "https://renravik.local/ns/properties/1.0/";

    /// <summary>
    /// Carries what ReadXmp extracts. Fields maps each recognized property name to the XML nodes
    /// that hold it. Summary.Mirrors gives each one's simple value, or null when its shape is not
    /// supported. Prepare indexes Mirrors by every key found in Fields, so it relies on Mirrors
    /// having those entries.
    /// </summary>
    private sealed record XmpData(
        byte[]? Bytes,
        PdfDictionary? Dictionary,
        XDocument? Xml,
        Dictionary<string, List<XObject>> Fields,
        bool StructureSupported,
        MetadataXmpSummary Summary,
        List<MetadataFinding> Findings);

    /// <summary>
    /// Resolves one level of indirect reference so callers see the stored object; direct items and
    /// null pass through unchanged.
    /// </summary>
    private static PdfItem? Value(PdfItem? item) => item is PdfReference reference ? reference.Value : item;

    /// <summary>
    /// Returns text only for the two PDFsharp string forms. Names, numbers, arrays and null all
    /// give null, and callers treat that as "not a string property".
    /// </summary>
    private static string? StringValue(PdfItem? item) =>
        item is PdfString pdfString ? pdfString.Value :
        item is PdfStringObject pdfObject ? pdfObject.Value : null;

    /// <summary>
    /// Accepts a letter followed by at most 79 of letters, digits, '_', '.' or '-', so 1 to 80
    /// characters. Example: "Job.Id-2" passes; "2Job", "Job Id" and "producer" (reserved, case
    /// ignored) fail.
    /// </summary>
    private static bool CustomName(string name) =>
        Regex.IsMatch(name, @"\A[A-Za-z][A-Za-z0-9_.-]{0,79}\z", RegexOptions.CultureInvariant)
        && !Reserved.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// SHA-256 of the bytes as 64 uppercase hex characters.
    /// </summary>
    private static string Hash(byte[] data)
    {
        return Convert.ToHexString(SHA256.HashData(data));
    }

    /// <summary>
    /// Decides editability. A name qualifies if it is an exact built-in name or an eligible custom
    /// name.
    /// </summary>
    private static bool Allowed(string name) => Standard.Contains(name) || CustomName(name);

    /// <summary>
    /// Every written value must fit in an XMP packet. At most 4,000 characters and only characters
    /// XML allows are accepted; null is rejected here as well.
    /// </summary>
    private static void Text(string text, string name)
    {
        if (text is null || text.Length > 4_000)
            throw new MetadataException("METADATA_VALUE", $"Property {name} needs a non-null string of at most 4,000 characters; use Remove to delete it.");
        try { XmlConvert.VerifyXmlChars(text); }
        catch (XmlException) { throw new MetadataException("METADATA_VALUE", $"Property {name} contains invalid XML/control characters. Use ordinary Unicode text."); }
    }

    /// <summary>
    /// Flattens a patch into name → new value, where null means remove. The ordinal dictionary is
    /// what detects conflicts: Title="A" together with Remove=["Title"] makes TryAdd fail and
    /// throws. A null standard field is skipped, but a custom entry with a null value reaches Text
    /// and is rejected.
    /// </summary>
    private static Dictionary<string, string?> Changes(MetadataPatch patch)
    {
        if (patch is null) throw new MetadataException("METADATA_PATCH", "Supply a metadata patch. Null/omitted fields preserve their existing values.");
        var result = new Dictionary<string, string?>(StringComparer.Ordinal);
        void Add(string key, string? value)
        {
            if (value is null) return;
            Text(value, key);
            result.Add(key, value);
        }

        Add("Title", patch.Title);
        Add("Author", patch.Author);
        Add("Subject", patch.Subject);
        Add("Keywords", patch.Keywords);
        if (patch.Custom is { } custom)
        {
            // The checks on custom names and removals run before any document is opened, so an
            // invalid patch never touches the PDF.
            if (custom.Count > 100) throw new MetadataException("METADATA_LIMIT", "Set at most 100 custom properties per patch.");
            foreach (var pair in custom)
            {
                if (!CustomName(pair.Key)) throw new MetadataException("METADATA_NAME", "Custom names must be 1–80 letters/digits/._-, start with a letter, and must not be a reserved Info property.");
                Text(pair.Value!, pair.Key);
                result.Add(pair.Key, pair.Value);
            }
        }
        if (patch.Remove is { } names)
        {
            if (names.Length > 100) throw new MetadataException("METADATA_LIMIT", "Remove at most 100 properties per patch.");
            foreach (var name in names)
            {
                if (name is null || !Allowed(name)) throw new MetadataException("METADATA_NAME", "Remove uses exact Title/Author/Subject/Keywords or eligible custom names, without a leading slash. System dates, Creator, Producer and Trapped are outside this tool.");
                // Add on a custom name that repeats a standard one cannot happen, because
                // CustomName excludes reserved names. Duplicates can only arise inside Remove or
                // between a set and a removal.
                if (!result.TryAdd(name, null)) throw new MetadataException("METADATA_PATCH", $"Property {name} is repeated or both set and removed. Choose exactly one change.");
            }
        }
        // A patch whose fields are all null is refused rather than treated as a no-op.
        if (result.Count == 0) throw new MetadataException("METADATA_PATCH", "Select at least one non-null value or explicit removal. Omitted/null values do not clear fields; an empty string sets an empty value.");
        return result;
    }

    /// <summary>
    /// Maps an XML property name back to its Info name, the inverse of Name. Any element outside
    /// these four and the Custom namespace yields null and is not treated as a mirror.
    /// </summary>
    private static string? FieldName(XName name)
    {
        if (name == Dc + "title") return "Title";
        if (name == Dc + "creator") return "Author";
        if (name == Dc + "description") return "Subject";
        if (name == Pdf + "Keywords") return "Keywords";
        return name.Namespace == Custom && CustomName(name.LocalName) ? name.LocalName : null;
    }

    private static XName Name(string field) => field switch
    {
        "Title" => Dc + "title", "Author" => Dc + "creator", "Subject" => Dc + "description",
        "Keywords" => Pdf + "Keywords", _ => Custom + field,
    };

    /// <summary>
    /// Extracts one plain value only from the exact shapes Field writes; any other shape returns
    /// null, meaning unsupported. Example: a dc:title element containing rdf:Alt with one rdf:li
    /// xml:lang="x-default" holding "Report" yields "Report". A second li, another language, an
    /// extra attribute or stray text yields null. Keywords and custom fields may also be a simple
    /// attribute; Title, Author and Subject as attributes give null.
    /// </summary>
    private static string? SimpleValue(string field, List<XObject> objects)
    {
        if (objects.Count != 1) return null;
        if (objects[0] is XAttribute attribute) return field is "Title" or "Author" or "Subject" ? null : attribute.Value;
        var element = (XElement)objects[0];
        if (element.Attributes().Any(a => !a.IsNamespaceDeclaration)) return null;
        if (field is not ("Title" or "Author" or "Subject")) return element.HasElements ? null : element.Value;
        if (element.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value))) return null;
        // Zero children and several children both give null here, so extra language alternatives
        // or extra authors count as unsupported.
        var bag = element.Elements().SingleOrDefaultSafe();
        if (bag is null || bag.Name != Rdf + (field == "Author" ? "Seq" : "Alt") || bag.Attributes().Any(a => !a.IsNamespaceDeclaration)) return null;
        if (bag.Nodes().OfType<XText>().Any(t => !string.IsNullOrWhiteSpace(t.Value))) return null;
        var item = bag.Elements().SingleOrDefaultSafe();
        if (item is null || item.Name != Rdf + "li" || item.HasElements) return null;
        if (field == "Author" && item.Attributes().Any(a => !a.IsNamespaceDeclaration)) return null;
        if (field != "Author" && (item.Attribute(XNamespace.Xml + "lang")?.Value != "x-default" || item.Attributes().Any(a => !a.IsNamespaceDeclaration && a.Name != XNamespace.Xml + "lang"))) return null;
        return item.Value;
    }

    /// <summary>
    /// Produces the plain XML bytes of the metadata stream. Unfiltered bytes are returned after a
    /// size check. A one-element filter array is unwrapped, so [/FlateDecode] works like
    /// /FlateDecode. Any other filter, or any /DecodeParms, is refused.
    /// </summary>
    private static byte[] DecodeXmp(PdfDictionary metadata, CancellationToken cancellation)
    {
        var encoded = metadata.Stream.Value;
        var filter = Value(metadata.Elements["/Filter"]);
        if (filter is PdfArray filters && filters.Elements.Count == 1) filter = Value(filters.Elements[0]);
        if (filter is null)
        {
            if (encoded.Length > MaxXmpBytes) throw new MetadataException("METADATA_XMP_LIMIT", "Document XMP exceeds 1 MiB. Use its authoring editor; no metadata was changed.");
            return encoded;
        }
        if (filter is not PdfName name || name.Value is not ("/FlateDecode" or "/Fl") || metadata.Elements.ContainsKey("/DecodeParms"))
            throw new MetadataException("METADATA_XMP", "XMP uses an unsupported stream filter or decode parameters. Only plain XML and single FlateDecode without parameters are qualified; use its authoring editor. No metadata was changed.");
        try
        {
            using var input = new MemoryStream(encoded);
            using var inflater = new ZLibStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            var buffer = new byte[16 * 1024];
            int read;
            // Inflates in 16 KiB chunks and checks the bound before writing. Example: with
            // 1,040,000 bytes already out and a 16,384-byte read, 1,056,384 > 1,048,576, so it
            // throws without buffering more. Cancellation is checked between chunks.
            while ((read = inflater.Read(buffer)) != 0)
            {
                cancellation.ThrowIfCancellationRequested();
                if (output.Length + read > MaxXmpBytes) throw new MetadataException("METADATA_XMP_LIMIT", "Decoded XMP exceeds 1 MiB. Decompression stopped at the bound; no metadata was changed.");
                output.Write(buffer, 0, read);
            }
            return output.ToArray();
        }
        catch (InvalidDataException) { throw new MetadataException("METADATA_XMP", "The existing compressed XMP is malformed. Use its authoring editor; no metadata was changed."); }
    }

    /// <summary>
    /// Lists every Info key in ordinal order with its type, text and editability, and appends
    /// findings to those from the XMP read. A value over 4,000 characters is reported with its
    /// length but no text. Conflict and missing-mirror findings appear only where the XMP mirror
    /// has a supported value.
    /// </summary>
    private static MetadataInspection Read(PdfDocument pdf, XmpData xmp)
    {
        if (pdf.Info.Elements.Count > 1000) throw new MetadataException("METADATA_INFO_LIMIT", "The Info dictionary exceeds 1,000 properties; use its authoring editor.");
        var properties = new List<MetadataInfoProperty>();
        var findings = new List<MetadataFinding>(xmp.Findings);
        foreach (var keyName in pdf.Info.Elements.Keys.Order(StringComparer.Ordinal))
        {
            var name = keyName.TrimStart('/');
            var item = Value(pdf.Info.Elements[keyName]);
            var editable = Allowed(name);
            var text = StringValue(item);
            var type = text is not null ? "String" : item?.GetType().Name ?? "Null";
            var length = text?.Length ?? 0;
            // The over-length case does not also add info-type. StringValue is still non-null for
            // such a value, so the next check does not fire.
            if (length > 4_000)
            {
                text = null; editable = false;
                findings.Add(new("info-value-limit", "The existing value exceeds 4,000 characters and is preserved but not returned as editable text.", false, name));
            }
            if (StringValue(item) is null)
            {
                editable = false;
                findings.Add(new("info-type", "This Info value is not a string. It is retained and cannot be patched or removed by this string-property tool.", false, name));
            }
            properties.Add(new(name, type, text, editable, length));
            if (xmp.Summary.Mirrors.TryGetValue(name, out var mirror) && mirror is not null && StringValue(item) is { } info && mirror != info)
                findings.Add(new("xmp-info-conflict", "The actual Info and recognized XMP values differ. Review both before choosing which value should govern.", false, name));
        }
        foreach (var mirror in xmp.Summary.Mirrors)
            if (mirror.Value is not null && !pdf.Info.Elements.ContainsKey("/" + mirror.Key))
                findings.Add(new("xmp-info-missing", "The recognized XMP field exists while its Info property is absent. Removing metadata requires considering both stores.", false, mirror.Key));
        return new(properties.ToArray(), xmp.Summary, findings.ToArray());
    }

    /// <summary>
    /// Read-only path: Import mode opens the bytes without preparing them for saving, and the
    /// result reflects the document as stored.
    /// </summary>
    public static MetadataInspection Inspect(PdfJob source, CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        using var input = new MemoryStream(source.SourceBytes());
        using var pdf = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        return Read(pdf, ReadXmp(pdf, cancellation));
    }

    /// <summary>
    /// Builds the XMP shapes that SimpleValue accepts, so a written value reads back as a supported
    /// mirror. Title and Subject become an x-default rdf:Alt item, Author becomes a single-item
    /// rdf:Seq, and Keywords and custom fields become plain text elements.
    /// </summary>
    private static XElement Field(string name, string value)
    {
        var xmlName = Name(name);
        return name switch
        {
            "Title" or "Subject" => new(xmlName, new XElement(Rdf + "Alt", new XElement(Rdf + "li", new XAttribute(XNamespace.Xml + "lang", "x-default"), value))),
            "Author" => new(xmlName, new XElement(Rdf + "Seq", new XElement(Rdf + "li", value))),
            _ => new(xmlName, value),
        };
    }

    /// <summary>
    /// Serializes without indentation to UTF-8. Encoding.GetBytes adds no byte-order mark, and
    /// XDocument.ToString writes no XML declaration.
    /// </summary>
    private static byte[] Packet(XDocument document)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting));
        if (bytes.Length > MaxXmpBytes) throw new MetadataException("METADATA_XMP_LIMIT", "The resulting XMP exceeds 1 MiB. Reduce the selected text properties.");
        return bytes;
    }

    public static MetadataPreparation Prepare(PdfJob source,
        MetadataPatch patch,
        MetadataXmpMode mode = MetadataXmpMode.SynchronizeSupported,
        bool allowXmpLoss = false,
        CancellationToken cancellation = default)
    {
        // Option checks run before the patch is parsed or the source is read, so misuse fails
        // fast.
        if (!Enum.IsDefined(mode)) throw new MetadataException("METADATA_MODE", "Choose Preserve, SynchronizeSupported or ReplacePacket.");
        if (allowXmpLoss && mode != MetadataXmpMode.ReplacePacket) throw new MetadataException("METADATA_MODE", "AllowXmpLoss belongs only to explicit ReplacePacket mode; supported synchronization does not discard unrelated properties.");
        var changes = Changes(patch);
        cancellation.ThrowIfCancellationRequested();
        var originalBytes = source.SourceBytes();
        using var originalStream = new MemoryStream(originalBytes);
        using var original = PdfReader.Open(originalStream, PdfDocumentOpenMode.Import);

        // The original is opened separately in Import mode so ModDate can be read as stored. The
        // value is then written back into the modifiable copy, or removed if it was absent. This
        // way the Info snapshot taken by SavePreserving carries exactly the original ModDate
        // string or none.
        var modKey = "/ModDate";
        var preserveModDate = original.Info.Elements.ContainsKey(modKey);
        var modValue = StringValue(Value(original.Info.Elements[modKey]));
        if (preserveModDate && modValue is null) throw new MetadataException("METADATA_SYSTEM_TYPE", "ModDate is not a supported PDF string. The writer would replace it; this tool refuses that unrelated change. Use its authoring editor.");

        using var mutableStream = new MemoryStream(originalBytes);
        using var mutable = PdfReader.Open(mutableStream, PdfDocumentOpenMode.Modify);
        if (preserveModDate) mutable.Info.Elements.SetString(modKey, modValue!);
        else mutable.Info.Elements.Remove(modKey);

        var xmp = ReadXmp(mutable, cancellation);
        var before = Read(mutable, xmp);
        var findings = new List<MetadataFinding>(before.Findings);
        var canApply = true;
        // Blocking findings carry the flag true and clear canApply. The output is still built and
        // returned, so the caller sees both states and must honor canApply.
        void Finding(string code, string detail, string? field = null)
        {
            canApply = false;
            findings.Add(new(code, detail, true, field));
        }

        foreach (var pair in changes)
        {
            var existing = Value(mutable.Info.Elements["/" + pair.Key]);
            // This check also applies to removals, so a non-string property with an eligible name
            // can never be deleted here.
            if (existing is not null && StringValue(existing) is null) throw new MetadataException("METADATA_PROPERTY_TYPE", $"The existing {pair.Key} property is not a string; this tool preserves it. Use its authoring editor.");
            if (pair.Value is null) mutable.Info.Elements.Remove("/" + pair.Key);
            else mutable.Info.Elements.SetString("/" + pair.Key, pair.Value);
        }

        var xmpBytes = xmp.Bytes;
        // ReplacePacket rebuilds the packet from all eligible string Info values after the patch,
        // in ordinal key order, under an xmpmeta root with one rdf:Description about "". Without
        // consent the loss is recorded as blocking, yet the packet is still built. Existing
        // over-long or invalid-character values make Text throw here.
        if (mode == MetadataXmpMode.ReplacePacket)
        {
            if (xmp.Summary.Present && !allowXmpLoss)
                Finding("xmp-loss-consent", "Replacing the whole document XMP packet discards all old packet properties/structure outside the resulting supported Info mirrors. Review the original packet hash/property names and explicitly allow this loss.");
            if (xmp.Summary.Present) findings.Add(new("xmp-packet-replaced", "The entire catalog XMP packet is replaced from supported string Info properties. Other schemas, language alternatives, identifiers, dates, signatures and packet details are not carried forward.", false, null));
            var description = new XElement(Rdf + "Description", new XAttribute(Rdf + "about", ""));
            foreach (var key in mutable.Info.Elements.Keys.Order(StringComparer.Ordinal))
            {
                var name = key.TrimStart('/');
                if (!Allowed(name)) continue;
                var value = StringValue(Value(mutable.Info.Elements[key]));
                if (value is null) continue;
                Text(value, name);
                description.Add(Field(name, value));
            }
            xmpBytes = Packet(new XDocument(new XElement(XName.Get("xmpmeta", "adobe:ns:meta/"), new XElement(Rdf + "RDF", description))));
        }
        else if (xmp.Summary.Present)
        {
            if (!xmp.StructureSupported || xmp.Xml is null)
                Finding("xmp-unsupported", "The existing XMP cannot be reliably inspected for this patch. Use explicit ReplacePacket with reviewed loss consent or its authoring editor. No guess or broad merge is performed.");
            else
            {
                // Preserve keeps the old bytes. It blocks whenever a changed field exists in the
                // XMP and its mirror is unsupported or differs from the new value. A removal
                // (value null) against a present field therefore always blocks.
                if (mode == MetadataXmpMode.Preserve)
                {
                    foreach (var pair in changes)
                        if (xmp.Fields.ContainsKey(pair.Key) && (!xmp.Summary.Mirrors.TryGetValue(pair.Key, out var current) || current is null || pair.Value != current))
                            Finding("xmp-preserve-conflict", $"Preserving the exact XMP bytes would retain a different or unsupported {pair.Key} mirror. Use SynchronizeSupported, or explicitly replace the packet when its structure is unsupported.", pair.Key);
                }
                else
                {
                    foreach (var pair in changes)
                        if (xmp.Fields.ContainsKey(pair.Key) && xmp.Summary.Mirrors[pair.Key] is null)
                            Finding("xmp-field-unsupported", $"The selected {pair.Key} XMP mirror is not a single supported value. Use the authoring editor or explicit whole-packet replacement with loss consent.", pair.Key);
                    if (canApply)
                    {
                        // This step edits a copy, so xmp.Xml is left unchanged. The RDF element is
                        // either the root or a direct child of it. Changes go into the first
                        // rdf:Description, which is created if none exists.
                        var document = new XDocument(xmp.Xml);
                        var rdf = document.Root!.Name == Rdf + "RDF" ? document.Root : document.Root.Elements(Rdf + "RDF").Single();
                        var description = rdf.Elements(Rdf + "Description").FirstOrDefault();
                        if (description is null) { description = new XElement(Rdf + "Description", new XAttribute(Rdf + "about", "")); rdf.Add(description); }
                        foreach (var pair in changes)
                        {
                            var fieldName = Name(pair.Key);
                            // Old copies of the field are removed from every Description, in both
                            // element and attribute form, so only one mirror remains. Example:
                            // pdf:Keywords="a" as an attribute on a second Description, patched to
                            // "b", ends up as a single pdf:Keywords element "b" in the first
                            // Description.
                            foreach (var target in rdf.Elements(Rdf + "Description"))
                            {
                                target.Elements(fieldName).Remove();
                                target.Attributes(fieldName).Remove();
                            }
                            if (pair.Value is not null) description.Add(Field(pair.Key, pair.Value));
                        }
                        xmpBytes = Packet(document);
                        findings.Add(new("xmp-supported-sync", "Only selected recognized Info/XMP mirrors were changed. Other XML nodes are retained semantically; packet whitespace/encoding may change. Unknown schema semantics, signatures and other metadata locations are not qualified.", false, null));
                    }
                }
            }
        }
        else findings.Add(new("xmp-absent", "There was no document XMP packet; this patch keeps it absent unless ReplacePacket was explicitly chosen.", false, null));

        cancellation.ThrowIfCancellationRequested();
        // ReplacePacket passes no original dictionary, so the new stream gets only /Type and
        // /Subtype. The other modes keep the original stream keys.
        var prepared = PdfJob.FromBytes(SavePreserving(mutable, xmpBytes, mode == MetadataXmpMode.ReplacePacket ? null : xmp.Dictionary), source.SourcePath);
        cancellation.ThrowIfCancellationRequested();
        // The after-state comes from parsing the saved bytes, not from the in-memory document.
        var inspection = Inspect(prepared, cancellation);
        return new(prepared, before, inspection, findings.ToArray(), canApply);
    }

    /// <summary>
    /// Captures everything that must come out unchanged, then restores it inside PreparedStream's
    /// action. That action runs after Save has prepared the document and before its first byte is
    /// written, so whatever Save altered there is overwritten.
    /// </summary>
    private static byte[] SavePreserving(PdfDocument pdf, byte[]? xmp, PdfDictionary? originalMetadata)
    {
        var info = pdf.Info.Elements.ToDictionary(pair => pair.Key, pair => pair.Value);
        // /Length, /Filter and /DecodeParms describe the old encoded stream. The new stream holds
        // plain XML bytes, so keeping them would mislabel it.
        var metadataAttributes = originalMetadata?.Elements
            .Where(p => p.Key is not ("/Length" or "/Filter" or "/DecodeParms"))
            .ToDictionary(p => p.Key, p => p.Value);
        // Only boxes set directly on each page dictionary and /Rect of directly listed annotations
        // are captured. An array with any non-numeric entry gives NaN and is skipped.
        var rectangles = new List<(PdfDictionary Owner, string Key, double[] Values)>();
        foreach (var page in pdf.Pages)
        {
            void Capture(PdfDictionary owner, string key)
            {
                if (!owner.Elements.ContainsKey(key)) return;
                var item = Value(owner.Elements[key]);
                if (item is PdfRectangle rectangle) rectangles.Add(new(owner, key, [rectangle.X1, rectangle.Y1, rectangle.X2, rectangle.Y2]));
                else if (item is PdfArray array && array.Elements.Count == 4)
                {
                    var values = array.Elements.Select(v => Value(v) is PdfInteger integer ? integer.Value : Value(v) is PdfReal real ? real.Value : double.NaN).ToArray();
                    if (values.All(double.IsFinite)) rectangles.Add(new(owner, key, values));
                }
            }
            foreach (var name in new[] { "/MediaBox", "/CropBox", "/TrimBox", "/BleedBox", "/ArtBox" }) Capture(page, name);
            var annotations = page.Elements.GetArray("/Annots");
            if (annotations is not null)
                foreach (var item in annotations.Elements)
                    if (Value(item) is PdfDictionary annotation) Capture(annotation, "/Rect");
        }

        using var stream = new PreparedStream(() =>
        {
            pdf.Info.Elements.Clear();
            foreach (var pair in info) pdf.Info.Elements[pair.Key] = pair.Value;

            // With no packet the catalog loses /Metadata. With one, the catalog must already hold
            // a PdfMetadata object at this point, or no output is produced.
            if (xmp is null) pdf.Internals.Catalog.Elements.Remove("/Metadata");
            else
            {
                if (pdf.Internals.Catalog.Elements.GetDictionary("/Metadata") is not PdfMetadata metadata)
                    throw new MetadataException("METADATA_WRITER", "The pinned PDF writer changed its metadata preparation. No output was accepted.");
                metadata.Elements.Clear();
                if (metadataAttributes is not null)
                    foreach (var pair in metadataAttributes) metadata.Elements[pair.Key] = pair.Value;
                else { metadata.Elements.SetName("/Type", "/Metadata"); metadata.Elements.SetName("/Subtype", "/XML"); }
                metadata.Stream.Value = xmp;
            }

            // Rectangles are written back as literal text. The invariant format keeps up to 16
            // decimals and drops trailing zeros, so [0, 0, 595.276, 841.89] becomes "[0 0 595.276
            // 841.89]" and 612.0 becomes "612".
            foreach (var item in rectangles)
                item.Owner.Elements[item.Key] = new PdfLiteral("[" + string.Join(" ", item.Values.Select(v => v.ToString("0.################", CultureInfo.InvariantCulture))) + "]");
        });
        // The false argument leaves the stream open, which lets ToArray read the result
        // afterwards.
        pdf.Save(stream, false);
        return stream.ToArray();
    }

    /// <summary>
    /// Unlike SingleOrDefault, which throws when there are several elements, this returns null for
    /// both zero and several, and enumerates at most two elements.
    /// </summary>
    private static XElement? SingleOrDefaultSafe(this IEnumerable<XElement> values)
    {
        using var e = values.GetEnumerator();
        if (!e.MoveNext()) return null;
        var first = e.Current;
        return e.MoveNext() ? null : first;
    }

    /// <summary>
    /// Runs the action exactly once, on the first write through any of the three write overloads.
    /// Later writes append normally.
    /// </summary>
    internal sealed class PreparedStream(Action action) : MemoryStream
    {
        private bool ready;
        private void Prepare() { if (!ready) { ready = true; action(); } }
        public override void Write(byte[] b, int o, int c) { Prepare(); base.Write(b, o, c); }
        public override void Write(ReadOnlySpan<byte> b) { Prepare(); base.Write(b); }
        public override void WriteByte(byte b) { Prepare(); base.WriteByte(b); }
    }
}
