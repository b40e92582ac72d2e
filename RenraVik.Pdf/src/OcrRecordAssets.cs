/*
 * Moves large reviewed OCR text out of a saved command history and back. On save, Pack copies the
 * history, leaves OCR text of up to 256 KiB inline, and hands larger text to the add callback as
 * numbered archive entries. It then swaps that text for a small JSON pointer holding the entry
 * name, SHA-256 and byte length. On open, Hydrate follows each pointer through read, checks length
 * and checksum, and restores the text. Reference, shared by both, recognizes and validates pointer
 * text, and Pack refuses pointers, so a job must be hydrated before it is saved again.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenraVik.Core;

namespace RenraVik.Pdf;

public sealed record OcrBox(string Text, double X, double Y, double Width, double Height);

internal static class OcrRecordAssets
{
    internal const int MaximumRecordBytes = 48 * 1024 * 1024;
    internal const int MaximumHistoryCommands = 50_000;
    internal const long MaximumTotalBytes = 256L * 1024 * 1024;
    private const int InlineLimit = 256 * 1024; // Inline the common review correction in one ordinary command.
    /// <summary>
    /// Strict UTF-8 without a byte-order mark: lone surrogates on encode and malformed bytes on
    /// decode throw, and the callers below turn these into layout errors.
    /// </summary>
    private static readonly System.Text.UTF8Encoding Utf8 = new(false, true);
    internal sealed record Pointer(int RenraVikOcrAsset, string Entry, string Sha256, long Bytes);
    internal static bool IsEntry(string entry) => entry.StartsWith("ocr-records/", StringComparison.Ordinal);
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Returns null for any command that is not OCR text starting with the pointer marker. It
    /// throws when such text is oversized, fails to parse, or carries an unsupported version, name,
    /// size or checksum.
    /// </summary>
    internal static Pointer? Reference(ToolRequest? command)
    {
        if (command is null) throw new LayoutException("A saved command is missing.");
        // TrimStart lets leading whitespace before the marker still count as a pointer.
        if (command.Kind != "ocr" || command.Text is null || !command.Text.TrimStart().StartsWith("{\"RenraVikOcrAsset\"", StringComparison.Ordinal)) return null;
        if (command.Text.Length > 2048) throw new LayoutException("The saved OCR-record reference is oversized.");
        Pointer pointer;
        try { pointer = JsonSerializer.Deserialize<Pointer>(command.Text) ?? throw new JsonException(); }
        catch (JsonException) { throw new LayoutException("The saved OCR-record reference is invalid."); }
        // Anchored with \A and \z, so the name must be exactly ocr-records/, four digits and
        // .json, the same form Pack writes. The size must fall between 1 byte and 48 MiB.
        if (pointer.RenraVikOcrAsset != 1 || pointer.Entry is null || !Regex.IsMatch(pointer.Entry, @"\Aocr-records/[0-9]{4}\.json\z")
            || pointer.Sha256 is null || pointer.Sha256.Length != 64 || pointer.Sha256.Any(c => !char.IsAsciiHexDigit(c)) || pointer.Bytes is < 1 or > MaximumRecordBytes)
            throw new LayoutException("The saved OCR-record reference has an unsupported version, name, size or checksum.");
        return pointer;
    }
    internal static ToolRequest[] Pack(ToolRequest[] commands, Action<string, byte[]> add)
    {
        if (commands is null || commands.Length > MaximumHistoryCommands) throw new LayoutException("A saved editing history supports at most 50,000 recorded commands, within the existing metadata/archive size limits.");
        // Works on a copy, so the caller's array keeps its original text. count numbers only moved
        // records: if the 3rd and 7th commands are moved, they become 0001.json and 0002.json.
        var result = commands.ToArray(); long total = 0; int count = 0;
        for (int i = 0; i < result.Length; i++)
        {
            var command = result[i] ?? throw new LayoutException("A saved command is missing.");
            if (Reference(command) is not null) throw new LayoutException("Open the complete original job before saving; its captured OCR record must be loaded first.");
            if (command.Kind != "ocr" || command.Text is null) continue;
            int bytes;
            try { bytes = Utf8.GetByteCount(command.Text); }
            catch (EncoderFallbackException) { throw new LayoutException("The reviewed OCR record contains invalid Unicode."); }
            if (bytes > MaximumRecordBytes) throw new LayoutException("A reviewed OCR record exceeds 48 MiB. Divide the recognized pages into smaller reviewed layers.");
            if (bytes <= InlineLimit) continue;
            // Only moved records add to the 256 MiB total; inline text never counts toward it.
            total += bytes; if (total > MaximumTotalBytes) throw new LayoutException("Captured OCR records exceed 256 MiB in this job. Divide the job before saving.");
            byte[] data = Utf8.GetBytes(command.Text);
            string entry = $"ocr-records/{++count:0000}.json"; add(entry, data);
            result[i] = command with { Text = JsonSerializer.Serialize(new Pointer(1, entry, Hash(data), data.LongLength)) };
        }
        return result;
    }
    internal static ToolRequest[] Hydrate(ToolRequest[] commands, Func<string, byte[]> read)
    {
        if (commands is null || commands.Length > MaximumHistoryCommands) throw new LayoutException("A saved editing history supports at most 50,000 recorded commands, within the existing metadata/archive size limits.");
        // used catches two pointers that name the same entry.
        var result = commands.ToArray(); var used = new HashSet<string>(StringComparer.Ordinal); long total = 0;
        for (int i = 0; i < result.Length; i++)
        {
            var command = result[i] ?? throw new LayoutException("A saved command is missing.");
            if (Reference(command) is not { } pointer) continue;
            // The total is built from declared sizes, so the limit is checked before any entry is
            // read.
            total += pointer.Bytes;
            if (!used.Add(pointer.Entry) || total > MaximumTotalBytes) throw new LayoutException("Saved OCR records are duplicated or exceed the supported total size.");
            byte[] data = read(pointer.Entry);
            // Pack writes uppercase hex, and the case-insensitive compare also accepts lowercase.
            if (data.Length != pointer.Bytes || !string.Equals(Hash(data), pointer.Sha256, StringComparison.OrdinalIgnoreCase)) throw new LayoutException("A captured OCR-record checksum or length does not match. Recover the complete original job.");
            string text;
            try { text = Utf8.GetString(data); }
            catch (DecoderFallbackException) { throw new LayoutException("The captured OCR record is not valid UTF-8."); }
            var hydrated = command with { Text = text };
            // Restored text that itself looks like a pointer is rejected, so hydration goes
            // exactly one level deep.
            if (Reference(hydrated) is not null) throw new LayoutException("Nested OCR-record references are not supported.");
            result[i] = hydrated;
        }
        return result;
    }
}
