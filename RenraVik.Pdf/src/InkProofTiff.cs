/*
 * Parses a little-endian, uncompressed, single-page TIFF byte array into an InkProofRaster and
 * throws LayoutException for anything outside that narrow shape. Read first collects only the
 * recognised directory fields into a tag map. It then checks size, sample layout and the strip
 * table against that map, and copies each strip in order into one contiguous pixel buffer. Every
 * read goes through Bounds, directly or through U16 and U32, so no offset taken from the file can
 * index past the input.
 */
using System.Buffers.Binary;
using RenraVik.Core;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;

namespace RenraVik.Pdf;

/// <summary>A decoded engine raster; <see cref="Components"/> is 1 for separations and 4 for CMYK.</summary>
internal sealed record InkProofRaster(int Width, int Height, int Components, byte[] Pixels);

/// <summary>A deliberately narrow strict-TIFF reader used for our own engine output, not for general renderer input.</summary>
internal static class InkProofTiff
{
    /// <summary>
    /// The caller fixes the component count, so a separation is never accepted where CMYK was asked
    /// for, or the reverse.
    /// </summary>
    public static InkProofRaster Read(byte[] bytes, int expectedComponents)
    {
        if (bytes.Length < 8 || bytes[0] != 0x49 || bytes[1] != 0x49 || U16(2) != 42)
        {
            throw new LayoutException("The engine must produce classic little-endian uncompressed TIFF.");
        }

        var ifd = checked((int)U32(4));
        var entries = U16(ifd);
        // Capping entries at 128 bounds the directory at 2 + 128 * 12 + 4 bytes before anything is
        // read.
        if (entries > 128)
        {
            throw new LayoutException("The engine TIFF has too many fields.");
        }
        Bounds(ifd + 2, entries * 12L + 4, bytes);
        var tags = new Dictionary<int, uint[]>();
        for (var entry = 0; entry < entries; entry++)
        {
            var record = ifd + 2 + entry * 12;
            var tag = U16(record);
            var type = U16(record + 2);
            var count = U32(record + 4);
            // Fields not in this list are skipped without being parsed, and only these fields are
            // checked for type and length.
            if (tag is 256 or 257 or 258 or 259 or 262 or 273 or 274 or 277 or 278 or 279 or 284 or 339)
            {
                if ((type is not (3 or 4)) || count is < 1 or > 1000000)
                {
                    throw new LayoutException("An engine TIFF field has an unsupported type or length.");
                }
                var size = type == 3 ? 2 : 4;
                var length = count * size;
                // Values totalling four bytes or less sit inside the entry itself; for example,
                // two 2-byte values fill exactly those 4 bytes, while three need an offset.
                var at = length <= 4 ? record + 8 : checked((int)U32(record + 8));
                Bounds(at, length, bytes);
                var values = new uint[(int)count];
                for (var i = 0; i < values.Length; i++)
                {
                    values[i] = type == 3 ? U16(at + i * size) : U32(at + i * size);
                }
                if (!tags.TryAdd(tag, values))
                {
                    throw new LayoutException("The engine TIFF has duplicate fields.");
                }
            }
        }
        // A non-zero link after the last entry points to another directory, so the file has a
        // second page.
        if (U32(ifd + 2 + entries * 12) != 0)
        {
            throw new LayoutException("The engine TIFF unexpectedly contains multiple pages.");
        }

        var width = checked((int)Value(256));
        var height = checked((int)Value(257));
        var components = checked((int)Value(277, 1));
        // Required fields read as 0 when absent or multi-valued, so a missing width or compression
        // field fails these checks instead of defaulting.
        if (width is < 1 || height is < 1
            || (long)width * height > 16_000_000 || components != expectedComponents || Value(259) != 1
            || Value(274, 1) != 1 || Value(284, 1) != 1 || Value(339, 1) != 1 || Value(262) != (components == 1 ? 1 : 5)
            || !tags.TryGetValue(258, out var bits) || bits.Length != components || bits.Any(v => v != 8))
        {
            throw new LayoutException("The engine raster is not the expected upright 8-bit uncompressed separation/CMYK TIFF, or exceeds 16 million pixels.");
        }
        if (!tags.TryGetValue(273, out var offsets) || !tags.TryGetValue(279, out var counts)
            || offsets.Length != counts.Length)
        {
            throw new LayoutException("The engine TIFF strips are incomplete.");
        }
        var rowsPerStrip = checked((int)Value(278));
        // With height 10 and 4 rows per strip, (10 + 3) / 4 gives exactly 3 strips.
        if (rowsPerStrip is < 1 || offsets.Length != (height + rowsPerStrip - 1) / rowsPerStrip)
        {
            throw new LayoutException("The engine TIFF strip geometry is invalid.");
        }
        var pixels = new byte[checked(width * height * components)];
        var destination = 0;
        for (var strip = 0; strip < offsets.Length; strip++)
        {
            // The last strip may be short: in the 10-row example it holds 10 - 8 = 2 rows, so its
            // length is width * 2 * components.
            var length = checked(width * Math.Min(rowsPerStrip, height - strip * rowsPerStrip) * components);
            if (counts[strip] != length)
            {
                throw new LayoutException("The engine TIFF strip has an unexpected byte count.");
            }
            Bounds(offsets[strip], length, bytes);
            Buffer.BlockCopy(bytes, checked((int)offsets[strip]), pixels, destination, length);
            destination += length;
        }
        return new InkProofRaster(width, height, components, pixels);

        void Bounds(long offset, long length, byte[] content)
        {
            if (offset < 0 || length < 0 || offset + length > content.Length)
            {
                throw new LayoutException("The engine TIFF contains an out-of-bounds field.");
            }
        }
        ushort U16(int at)
        {
            Bounds(at, 2, bytes);
            return BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(at, 2));
        }
        uint U32(int at)
        {
            Bounds(at, 4, bytes);
            return BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at, 4));
        }
        // Returns the fallback when a tag is absent or holds more than one value, which lets
        // optional fields default to 1.
        uint Value(int tag, uint fallback = 0) => tags.TryGetValue(tag, out var values) && values.Length == 1 ? values[0] : fallback;
    }
}
