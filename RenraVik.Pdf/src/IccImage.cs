/*
 * Checks one image XObject that a page paints directly and turns it into a conversion record: the
 * image dictionary and stream must pass a strict allow-list, and the pixel bytes and placement
 * geometry are then worked out. Read is the entry point. It validates the dictionary, picks the
 * decoder kind from the filter, and gets the pixel input: raw bytes are copied, Flate streams are
 * inflated to an exact size, and JPEG streams are structurally checked by CheckJpeg and kept
 * encoded. It then derives the placed size, effective DPI and upright preview corners from the
 * placement matrix. Any deviation throws LayoutException rather than being approximated.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

internal sealed record IccImageUse(int Start, int End, IccImageConversion Info, PdfDictionary Original, byte[] Input)
{
    /// <summary>
    /// Identical encoding, dimensions and input bytes give the same key, so repeated placements of
    /// one image share it.
    /// </summary>
    internal string DataKey => $"{Info.Encoding}:{Info.PixelWidth}:{Info.PixelHeight}:{IccImageData.Sha(Input)}";
}
internal sealed record IccImagePixels(byte[] Rgb, byte[] Cmyk, IccEngineInfo Engine, string Decoder);
internal static class IccImageData
{
    /// <summary>
    /// MaxPixels and MaxDimension bound decoded size; MaxEncoded bounds the stored stream before
    /// any decoding.
    /// </summary>
    internal const int MaxPixels = 12_000_000, MaxDimension = 12_000, MaxEncoded = 32 * 1024 * 1024;
    internal static PdfItem? Resolve(PdfItem? value) => value is PdfReference reference ? reference.Value : value;
    /// <summary>
    /// Lowercase hex of SHA-256, 64 characters.
    /// </summary>
    internal static string Sha(byte[] value) => Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();
    internal static PdfDictionary? Dict(PdfItem? value) => Resolve(value) as PdfDictionary;
    internal static int PixelBytes(int width, int height, int channels)
    {
        // The product is taken in long so that oversized axes cannot overflow before the limit
        // test. For example, 12000 × 1000 passes at exactly 12,000,000 pixels, while 12000 × 1001
        // is rejected.
        if (width < 1 || height < 1 || width > MaxDimension || height > MaxDimension || width * (long)height > MaxPixels)
            throw new LayoutException("Image dimensions exceed 12,000 pixels per axis or 12 megapixels. Deliberately resize a source copy; no hidden downsampling is applied.");
        // Within the limits the result is at most 12,000,000 × 4 = 48,000,000, so checked never
        // fires for the 3- and 4-channel callers.
        return checked(width * height * channels);
    }
    internal static IccImageUse Read(PdfDictionary? resources, RepairTokens.Operation op, Matrix m, int number, int ordinal, SourcePage page, int remainingPixels, CancellationToken cancellation)
    {
        string name = op.Args[0].Name();
        PdfDictionary? xobject = Dict(Dict(resources?.Elements["/XObject"])?.Elements[name]);
        // Form XObjects and unresolved names are refused here rather than descended into.
        if (xobject is null || xobject.Elements.GetName("/Subtype") != "/Image") throw new LayoutException("An invoked Form or missing XObject is outside the direct-page image scope. Nested images require specialist review.");
        // Any key outside this allow-list, such as SMask, Mask, Intent, Alternates or Metadata,
        // rejects the image.
        foreach (string key in xobject.Elements.Keys) if (key is not ("/Type" or "/Subtype" or "/Width" or "/Height" or "/Filter" or "/Length" or "/Decode" or "/BitsPerComponent" or "/ColorSpace" or "/DecodeParms" or "/Interpolate" or "/ImageMask")) throw new LayoutException($"Image {name} has unsupported {key} semantics (such as masks, metadata, alternate content or intent). It has not been flattened or guessed.");
        // The ImageMask key is tolerated only when it resolves to an explicit false.
        if (xobject.Elements.ContainsKey("/ImageMask") && Resolve(xobject.Elements["/ImageMask"]) is not PdfBoolean { Value: false }) throw new LayoutException("Image masks/stencils are not opaque RGB photographs and are held.");
        if (Resolve(xobject.Elements["/ColorSpace"]) is not PdfName { Value: "/DeviceRGB" } || xobject.Elements.GetInteger("/BitsPerComponent") != 8) throw new LayoutException("Only explicit DeviceRGB, 8-bit photographs are qualified. ICCBased, indexed, CMYK and other image spaces need separate characterization.");
        if (xobject.Elements.ContainsKey("/Interpolate") && Resolve(xobject.Elements["/Interpolate"]) is not PdfBoolean) throw new LayoutException("The image interpolation setting is malformed.");
        int width = xobject.Elements.GetInteger("/Width"), height = xobject.Elements.GetInteger("/Height"), rgb = PixelBytes(width, height, 3);
        // remainingPixels is the caller's running budget across occurrences; it is checked after
        // the per-image limits.
        if ((long)width * height > remainingPixels) throw new LayoutException("The review exceeds 24 megapixels across image occurrences. Select fewer pages; no image has been downsampled.");
        // The only accepted Decode array is [0 1 0 1 0 1]: i % 2 gives 0,1,0,1,0,1. A non-numeric
        // entry becomes NaN and never matches.
        if (xobject.Elements.ContainsKey("/Decode") && (Resolve(xobject.Elements["/Decode"]) is not PdfArray decodeArray || decodeArray.Elements.Count != 6 || Enumerable.Range(0, 6).Any(i => Number(Resolve(decodeArray.Elements[i])) != i % 2))) throw new LayoutException("Non-default image Decode values are not qualified; no inverted or remapped components were guessed.");
        PdfItem? filter = Resolve(xobject.Elements["/Filter"]);
        // A one-element filter array is unwrapped. Longer arrays stay a PdfArray, match no name
        // below and are rejected.
        if (filter is PdfArray filters && filters.Elements.Count == 1) filter = Resolve(filters.Elements[0]);
        string kind;
        if (filter is null) kind = "RawRgb";
        else if (filter is PdfName { Value: "/FlateDecode" }) kind = "FlateRgb";
        else if (filter is PdfName { Value: "/DCTDecode" }) kind = "Jpeg";
        else throw new LayoutException("Only unfiltered, single FlateDecode or baseline JPEG images are supported.");
        if (xobject.Elements.ContainsKey("/DecodeParms"))
        {
            PdfDictionary? parms = Dict(xobject.Elements["/DecodeParms"]);
            // The parameters must be a dictionary. For JPEG, ColorTransform is the only key and
            // must equal 1. For raw or Flate data, only Predictor 1, Colors 3, BitsPerComponent 8
            // and Columns equal to the width are allowed, so rows are never predictor-encoded.
            if (parms is null || kind == "Jpeg" && (parms.Elements.Keys.Any(k => k != "/ColorTransform") || parms.Elements.GetInteger("/ColorTransform") != 1) || kind != "Jpeg" && (parms.Elements.Keys.Any(k => k is not ("/Predictor" or "/Colors" or "/BitsPerComponent" or "/Columns")) || (parms.Elements.ContainsKey("/Predictor") && parms.Elements.GetInteger("/Predictor") != 1) || (parms.Elements.ContainsKey("/Colors") && parms.Elements.GetInteger("/Colors") != 3) || (parms.Elements.ContainsKey("/BitsPerComponent") && parms.Elements.GetInteger("/BitsPerComponent") != 8) || (parms.Elements.ContainsKey("/Columns") && parms.Elements.GetInteger("/Columns") != width)))
                throw new LayoutException("Image predictor/ColorTransform parameters are unsupported or inconsistent. Only plain RGB rows or explicit JPEG ColorTransform 1 are qualified.");
        }
        byte[] encoded = xobject.Stream?.Value ?? throw new LayoutException("The image stream is missing.");
        if (encoded.Length > MaxEncoded) throw new LayoutException("An encoded image exceeds 32 MiB; select a deliberately reduced source copy.");
        byte[] pixels;
        // JPEG input is kept encoded; the array is cloned so Input does not share the PDF stream's
        // buffer.
        if (kind == "Jpeg") { CheckJpeg(encoded, width, height); pixels = (byte[])encoded.Clone(); }
        else if (kind == "RawRgb")
        {
            if (encoded.Length != rgb) throw new LayoutException("Unfiltered image data does not contain exactly width × height × 3 RGB bytes.");
            pixels = (byte[])encoded.Clone();
        }
        else
        {
            using MemoryStream input = new(encoded);
            using ZLibStream z = new(input, CompressionMode.Decompress);
            // The buffer is sized to exactly width × height × 3, so short data surfaces as
            // EndOfStreamException from ReadExactly.
            pixels = new byte[rgb];
            try { z.ReadExactly(pixels); } catch (System.IO.EndOfStreamException) { throw new LayoutException("Flate image data is truncated before its exact width × height × 3 RGB bytes. Repair the source image; no partial pixels were accepted."); }
            cancellation.ThrowIfCancellationRequested();
            // One more byte after the exact pixel count means the stream holds more than the
            // declared image.
            if (z.ReadByte() != -1) throw new LayoutException("Flate image data contains surplus bytes after its exact RGB rows.");
        }
        // Each placed length is the Euclidean length of a matrix column pair (A,B) or (C,D),
        // scaled by the page's UserUnit.
        double widthMm = Math.Sqrt(m.A * m.A + m.B * m.B) * page.UserUnit, heightMm = Math.Sqrt(m.C * m.C + m.D * m.D) * page.UserUnit;
        // A near-zero determinant means the image collapses to a line, so no size or DPI can be
        // derived.
        if (new[] { m.A, m.B, m.C, m.D, m.E, m.F, widthMm, heightMm }.Any(v => !double.IsFinite(v) || Math.Abs(v) > 1e12) || widthMm <= 1e-9 || heightMm <= 1e-9 || Math.Abs(m.A * m.D - m.B * m.C) < 1e-12)
            throw new LayoutException("The image placement matrix is singular, nonfinite or beyond the supported coordinate bounds.");
        Matrix upright = PageGeometry.Upright(page);
        double pageHeight = page.Size(BoxKind.Crop).H;
        // The unit-square corners (0,1), (1,1), (1,0), (0,0) are mapped through m and then the
        // upright page transform. Each y is subtracted from the crop height, giving eight values
        // as four x,y pairs.
        double[] corners = [.. new[] { (0.0, 1.0), (1.0, 1.0), (1.0, 0.0), (0.0, 0.0) }.SelectMany(p => { var device = m.Apply(p.Item1, p.Item2); var u = upright.Apply(device.X, device.Y); return new[] { Units.Mm(u.X), pageHeight - Units.Mm(u.Y) }; })];
        if (corners.Any(v => !double.IsFinite(v))) throw new LayoutException("The upright image preview geometry is nonfinite.");
        // Worked example: with A=200, B=0, C=0, D=100, UserUnit 1 and a 2000 × 1000 image, the
        // lengths are 200 and 100. The stored sizes are 200 × 25.4 / 72 ≈ 70.56 and 35.28, and the
        // DPI is 2000 × 72 / 200 = 720 on both axes. The CMYK byte count is width × height × 4.
        IccImageConversion info = new($"p{number}-image{ordinal}", number, name, width, height, widthMm * 25.4 / 72, heightMm * 25.4 / 72, width * 72 / widthMm, height * 72 / heightMm, kind, "", "", encoded.Length, checked(width * height * 4), "Selected occurrence only; original pixels and placement are retained. Explicit source RGB characterization; lossless CMYK output can be larger. JPEG EXIF/ICC/container metadata is not copied into CMYK pixel data; the original PDF is retained. DPI is along the source placement axes, before any later imposition scaling. Preview is not a calibrated soft proof.", corners);
        return new(op.Start, op.End, info, xobject, pixels);
    }
    /// <summary>
    /// Non-numeric items yield NaN, which fails every equality test in the Decode check.
    /// </summary>
    static double Number(PdfItem? n) => n switch { PdfInteger i => i.Value, PdfReal r => r.Value, _ => double.NaN };
    internal static void CheckJpeg(byte[] bytes, int width, int height)
    {
        // Applies the same dimension limits as decoded images, even though the JPEG is never
        // decoded here.
        PixelBytes(width, height, 3);
        // The data must start with the SOI marker and end with the EOI marker.
        if (bytes.Length < 12 || bytes.Length > MaxEncoded || bytes[0] != 0xFF || bytes[1] != 0xD8 || bytes[^2] != 0xFF || bytes[^1] != 0xD9) throw new LayoutException("JPEG data is incomplete or exceeds 32 MiB; an intact baseline JPEG is required.");
        int offset = 2, components = 0; bool hasJfif = false, sof = false;
        while (offset < bytes.Length - 2)
        {
            if (bytes[offset++] != 0xFF) throw new LayoutException("The JPEG marker structure is malformed.");
            while (offset < bytes.Length && bytes[offset] == 0xFF) offset++;
            if (offset + 2 >= bytes.Length) break;
            // The big-endian segment length counts its own two bytes, which is why the payload
            // begins at offset + 2 and a length below 2 is rejected.
            int marker = bytes[offset++], length = (bytes[offset] << 8) | bytes[offset + 1];
            // Permitted markers are SOF0, DHT, SOS, DQT, DRI, COM and APP0–APP15; every other code
            // rejects the file.
            if (marker is not (0xC0 or 0xC4 or 0xDA or 0xDB or 0xDD or 0xFE) && marker is < 0xE0 or > 0xEF) throw new LayoutException("Only baseline JPEG Huffman coding and ordinary metadata markers are qualified; other JPEG coding modes are held.");
            if (length < 2 || offset + length > bytes.Length) throw new LayoutException("A JPEG marker exceeds its captured data.");
            int data = offset + 2;
            if (marker == 0xE0 && length >= 16 && bytes.AsSpan(data, 5).SequenceEqual("JFIF\0"u8)) hasJfif = true;
            // An Adobe APP14 segment must declare transform 1, consistent with YCbCr decoding.
            if (marker == 0xEE && length >= 14 && bytes.AsSpan(data, 5).SequenceEqual("Adobe"u8) && bytes[data + 11] != 1) throw new LayoutException("The JPEG Adobe colour transform conflicts with the supported YCbCr-to-RGB decoding.");
            // This covers every SOFn code, leaving out C4, C8 and CC, which are not frame headers.
            if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
            {
                // The frame must be SOF0 with 8-bit precision and three components. The increment
                // rejects a second frame header.
                if (marker != 0xC0 || length != 17 || bytes[data] != 8 || bytes[data + 5] != 3 || ++components != 1) throw new LayoutException("Only baseline 8-bit three-component JPEG is qualified; progressive, CMYK/YCCK and other coding modes are held.");
                if ((bytes[data + 1] << 8 | bytes[data + 2]) != height || (bytes[data + 3] << 8 | bytes[data + 4]) != width) throw new LayoutException("JPEG pixel dimensions disagree with the PDF image dictionary.");
                // Components must be numbered 1, 2, 3, with luma sampling 1x1, 2x2 or 2x1 and both
                // chroma components at 1x1.
                if (bytes[data + 6] != 1 || bytes[data + 9] != 2 || bytes[data + 12] != 3 || bytes[data + 7] is not (0x11 or 0x22 or 0x21) || bytes[data + 10] != 0x11 || bytes[data + 13] != 0x11) throw new LayoutException("The JPEG component identifiers or subsampling are not a qualified JFIF YCbCr layout.");
            }
            if (marker == 0xDA)
            {
                // The scan must follow a JFIF APP0 segment and the single frame. It must cover all
                // three components in order with spectral range 0–63 and no successive
                // approximation.
                if (!hasJfif || components != 1 || length != 12 || bytes[data] != 3 || bytes[data + 1] != 1 || bytes[data + 3] != 2 || bytes[data + 5] != 3 || bytes[data + 7] != 0 || bytes[data + 8] != 63 || bytes[data + 9] != 0) throw new LayoutException("The JPEG scan is not a qualified single baseline JFIF scan.");
                // Walks the entropy-coded data to its end. Stuffed 0xFF00 and restart markers
                // D0–D7 are skipped, and only an EOI as the final two bytes returns.
                for (int i = offset + length; i < bytes.Length;)
                {
                    if (bytes[i++] != 0xFF) continue;
                    while (i < bytes.Length && bytes[i] == 0xFF) i++;
                    if (i >= bytes.Length) break;
                    int next = bytes[i++];
                    if (next == 0 || next is >= 0xD0 and <= 0xD7) continue;
                    if (next == 0xD9 && i == bytes.Length) return;
                    throw new LayoutException("Additional JPEG scans/frames, trailing data or unsupported entropy markers are held; one intact baseline image is required.");
                }
                throw new LayoutException("The JPEG entropy data has no complete final end marker.");
            }
            offset += length;
        }
        // Reached when the marker walk runs out without an SOS, including the early break.
        throw new LayoutException("The JPEG is missing a qualified baseline image scan.");
    }
}
