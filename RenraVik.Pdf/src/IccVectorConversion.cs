/*
 * Validates captured ICC profiles by parsing their header and tag table, then drives a two-phase
 * RGB-to-CMYK paint conversion for selected PDF pages. Inspect checks bytes and required tags and
 * returns descriptive info with a SHA-256. InspectAsync scans pages, sends every eligible RGB
 * colour to the native worker in one batch, and fingerprints the whole review. PrepareAsync
 * repeats that review and requires the same fingerprint, then rewrites only the chosen paints with
 * the reviewed CMYK values. Apply returns the prepared job only if the source hash and prepared
 * fingerprint still match.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Captured, single-use ICC profile bytes. <b>No path, Downloads folder, metadata</b> or operating-system dependency is used.</summary>
/// <param name="Name">Readable operator-entered reference.</param>
/// <param name="Bytes">Complete ICC profile contents.</param>
public sealed record CapturedIccProfile(string Name, byte[] Bytes);

/// <summary>Conservative request for explicitly selected device-colour paints.</summary>
public sealed record IccVectorRequest(int[] Pages, CapturedIccProfile SourceRgb, CapturedIccProfile DestinationCmyk, IccRenderingIntent Intent = IccRenderingIntent.RelativeColorimetric);

public static class IccProfiles
{
    /// <summary>
    /// Upper bound on profile length in Inspect; it also keeps every offset and size within int
    /// range, so the later int casts cannot overflow.
    /// </summary>
    public const int MaximumBytes = 4 * 1024 * 1024;

    /// <summary>Accepts a single ICC v2/v4 display RGB profile or printer/output CMYK profile with an explicit integer LUT for the selected intent.
    /// v5/iccMAX, colour-space substitution, missing device/PCS LUTs, named colours or unsupported transform forms are rejected.</summary>
    public static IccProfileInfo Inspect(CapturedIccProfile profile, bool sourceRgb, IccRenderingIntent intent = IccRenderingIntent.RelativeColorimetric)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Enum.IsDefined rejects integers cast into IccRenderingIntent that name no member.
        if (!Enum.IsDefined(intent)) throw new LayoutException("Choose Relative colorimetric or Perceptual intent.");
        if (string.IsNullOrWhiteSpace(profile.Name) || profile.Name.Length > 160 || profile.Name.Any(char.IsControl)) throw new LayoutException("Give the captured ICC profile a readable name of 1–160 characters.");
        var b = profile.Bytes ?? throw new LayoutException("The captured ICC profile has no data.");
        // Tag entries start at 132 and the tag count is read at 128, so any shorter array would
        // make those reads go out of range.
        if (b.Length < 132 || b.Length > MaximumBytes) throw new LayoutException("Each ICC profile must contain 132 bytes to 4 MiB. Select a complete supported ICC profile.");
        // The size stored at offset 0 must equal the array length exactly, so both truncated and
        // padded captures fail.
        if (U(0) != b.LongLength || S(36) != "acsp") throw new LayoutException("The ICC header/signature or exact declared size is invalid. Capture the complete original profile again.");
        // Byte 8 is the major version and the high nibble of byte 9 the minor; the low nibble
        // becomes the third part of the version string, e.g. bytes 4 and 0x30 give "4.3.0".
        int ver = b[8], minor = b[9] >> 4;
        if ((ver != 2 && ver != 4) || minor > 4) throw new LayoutException("This conversion accepts qualified ICC v2 and v4 through 4.4 profiles. iccMAX, WCS XML and other versions are unsupported.");
        // Signatures are four bytes with space padding, so comparisons include the trailing space
        // ("RGB ", "Lab ").
        var cls = S(12); var space = S(16); var pcs = S(20);
        if (pcs is not ("XYZ " or "Lab ")) throw new LayoutException("The ICC connection space must be XYZ or Lab.");
        if (sourceRgb ? (space != "RGB " || cls is not ("mntr" or "scnr" or "spac")) : (space != "CMYK" || cls != "prtr"))
            throw new LayoutException(sourceRgb
                ? "Choose an RGB monitor/input/colour-space ICC profile. Device links, CMYK and named-colour profiles cannot characterize this DeviceRGB input."
                : "Choose a CMYK output/printer ICC profile. RGB printer, device-link, named-colour and multichannel profiles are unsupported.");
        // Each tag entry is 12 bytes, so n tags need 132 + 12n bytes; with n = 10 the file must be
        // at least 252 bytes.
        var n = U(128); if (n is < 1 or > 256 || (long)(132UL + 12UL * n) > b.LongLength) throw new LayoutException("The ICC tag table is missing, oversized or truncated.");
        var tags = new Dictionary<string, (int Offset, int Size)>(StringComparer.Ordinal);
        for (var i = 0; i < n; i++)
        {
            var at = 132 + i * 12; uint off = U(at + 4), size = U(at + 8);
            // Tag data must start after the table, be 4-aligned, hold at least 8 bytes and end
            // inside the array; the sum is done in ulong so a huge offset plus size cannot wrap.
            if (off < 132 + 12UL * n || off % 4 != 0 || size < 8 || (long)((ulong)off + size) > b.Length) throw new LayoutException("An ICC tag points outside the captured profile or is malformed.");
            if (!tags.TryAdd(S(at), ((int)off, (int)size))) throw new LayoutException("Duplicate ICC tag names are unsupported.");
        }
        // Distinct collapses tags that share an identical range; after sorting, any earlier end
        // past the next start is a partial overlap, e.g. (200,40) then (232,20) fails because 240
        // > 232.
        var ranges = tags.Values.Distinct().OrderBy(x => x.Offset).ToArray();
        for (var i = 1; i < ranges.Length; i++) if ((long)ranges[i - 1].Offset + ranges[i - 1].Size > ranges[i].Offset) throw new LayoutException("Overlapping ICC tag data is unsupported unless the exact range is shared.");
        if (tags.Keys.Any(t => t.StartsWith("D2B", StringComparison.Ordinal) || t.StartsWith("B2D", StringComparison.Ordinal))) throw new LayoutException("Floating-point/extended ICC transform tags are not qualified in this first conversion. Select a conventional matrix/TRC or integer-LUT profile.");
        if (sourceRgb)
        {
            // The source is characterized only by matrix and curves, so all seven tags must be
            // present.
            foreach (var need in new[] { "rXYZ", "gXYZ", "bXYZ", "rTRC", "gTRC", "bTRC", "wtpt" })
                if (!tags.ContainsKey(need)) throw new LayoutException("The RGB source must provide complete matrix/TRC characterization (red/green/blue XYZ and curves plus white point). RGB LUT-only profiles are not yet qualified.");
            // Each colorant and white-point tag must be typed "XYZ " and hold at least 20 bytes.
            foreach (var need in new[] { "rXYZ", "gXYZ", "bXYZ", "wtpt" })
                if (tags[need].Size < 20 || S(tags[need].Offset) != "XYZ ") throw new LayoutException("An RGB matrix/white-point tag is invalid.");
            foreach (var need in new[] { "rTRC", "gTRC", "bTRC" })
            {
                var t = S(tags[need].Offset);
                if (t is not ("curv" or "para")) throw new LayoutException("An RGB tone curve uses an unqualified representation.");
            }
            if (tags.Keys.Any(t => t.StartsWith("A2B", StringComparison.Ordinal))) throw new LayoutException("This first RGB source supports matrix/TRC profiles without overriding A2B lookup tables. Choose a matrix/TRC source profile.");
        }
        else
        {
            // Perceptual reads B2A0; every other defined intent reads B2A1, and a missing table is
            // an error rather than a fallback to the other.
            var tag = intent == IccRenderingIntent.Perceptual ? "B2A0" : "B2A1";
            if (!tags.TryGetValue(tag, out var selectedLut) || S(selectedLut.Offset) is not ("mft1" or "mft2"))
                throw new LayoutException($"The CMYK output profile needs an explicit integer LUT8/LUT16 {tag} table for the selected intent. No silent intent fallback is allowed; choose another qualified profile/intent.");
            // Bytes 8 and 9 of the LUT tag are its input and output channel counts, which must be
            // 3 and 4.
            if (selectedLut.Size < 48 || b[selectedLut.Offset + 8] != 3 || b[selectedLut.Offset + 9] != 4)
                throw new LayoutException("The selected CMYK lookup table must map three PCS channels to four output channels.");
        }
        // The SHA-256 covers all profile bytes, so any byte change alters the hash that both
        // review fingerprints include.
        return new(profile.Name.Trim(), Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant(), b.Length, $"{ver}.{minor}.{b[9] & 15}", S(12).Trim(), S(16).Trim(), S(20).Trim(), D("desc"), D("cprt"));

        // U reads a big-endian uint32 and S four ASCII bytes; both index b directly and throw when
        // the span runs past the end.
        uint U(int n) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(n, 4));
        string S(int n) => Encoding.ASCII.GetString(b, n, 4);
        // Returns readable text from an optional tag, or an empty string when it is missing, of an
        // unhandled type or malformed.
        string D(string key)
        {
            if (!tags.TryGetValue(key, out var tag)) return "";
            // Out-of-range reads throw ArgumentOutOfRangeException, an ArgumentException, so a bad
            // description yields an empty string instead of rejecting the profile.
            try
            {
                var t = S(tag.Offset); string value = "";
                // "text" data follows the 8-byte type header and is capped at 2048 bytes.
                if (t == "text") value = Encoding.Latin1.GetString(b, tag.Offset + 8, Math.Min(2048, tag.Size - 8));
                else if (t == "desc" && tag.Size >= 12) { var len = (int)Math.Min(U(tag.Offset + 8), 2048); if (len > 0 && 12L + len <= tag.Size) value = Encoding.Latin1.GetString(b, tag.Offset + 12, len); }
                else if (t == "mluc" && tag.Size >= 28 && U(tag.Offset + 8) > 0 && U(tag.Offset + 12) == 12)
                {
                    // Only the first mluc record is read: its length at +20 and offset at +24,
                    // relative to the tag start; the length must be even for UTF-16BE.
                    var len = U(tag.Offset + 20); var off = U(tag.Offset + 24);
                    if (len <= 4096 && len % 2 == 0 && off >= 28 && (long)off + len <= tag.Size) value = Encoding.BigEndianUnicode.GetString(b, tag.Offset + (int)off, (int)len);
                }
                // Control characters are stripped and the result capped at 2048 characters.
                return new string(value.Where(c => !char.IsControl(c)).Take(2048).ToArray()).Trim();
            }
            catch (ArgumentException) { return ""; }
        }
    }
}

/// <summary>Selected-profile ICC conversion of page-level direct DeviceRGB path and supported-font text fills/strokes.
/// Every source and destination byte is explicit.</summary>
public static class IccVectorConversion
{
    /// <summary>
    /// Scope is hashed into every review fingerprint, so changing this text invalidates all
    /// outstanding reviews.
    /// </summary>
    public const string Scope = "Converts only selected direct-page opaque DeviceRGB path and supported-font text paints from the explicitly captured matrix/TRC RGB profile to the captured CMYK integer-LUT output profile. Destination ICC bytes are embedded locally; vectors, text advances and prior device-colour state are preserved. No automatic output intent, whole-job conversion, calibrated soft proof, black preservation, ink-limit validation, monochrome billing or press certification. Images, Forms, patterns, shadings, transparency, overprint and unsupported colour semantics hold their selected page unchanged. Source RGB characterization and rights to use/embed the profiles are operator responsibilities.";

    /// <summary>
    /// Copies the page and profile arrays so later changes to the caller's arrays cannot alter a
    /// validated request.
    /// </summary>
    internal static IccVectorRequest Clone(IccVectorRequest r) => new((int[])r.Pages.Clone(), new(r.SourceRgb.Name, (byte[])r.SourceRgb.Bytes.Clone()), new(r.DestinationCmyk.Name, (byte[])r.DestinationCmyk.Bytes.Clone()), r.Intent);
    internal static IccVectorReview Clone(IccVectorReview r) => r with { Paints = r.Paints.Select(p => p with { Fill = Copy(p.Fill), Stroke = Copy(p.Stroke) }).ToArray(), HeldPages = (int[])r.HeldPages.Clone(), Findings = (IccVectorFinding[])r.Findings.Clone() };
    static IccColourChange? Copy(IccColourChange? c) => c is null ? null : new((double[])c.Rgb.Clone(), (double[])c.Cmyk.Clone());
    /// <summary>
    /// Fingerprints serialize the value to JSON first, so property names, their order and every
    /// value all affect the hash.
    /// </summary>
    internal static string Hash(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value))).ToLowerInvariant();
    static IccVectorRequest Validate(PdfJob job, IccVectorRequest r)
    {
        ArgumentNullException.ThrowIfNull(job); ArgumentNullException.ThrowIfNull(r);
        if (job.ByteLength > 64L * 1024 * 1024) throw new LayoutException("Selected-profile conversion accepts source PDFs up to 64 MiB. Split a copy deliberately before conversion.");
        // Pages are 1-based and must be distinct, e.g. [2,2] fails even though page 2 exists.
        if (r.Pages is null || r.Pages.Length is < 1 or > 100 || r.Pages.Any(n => n < 1 || n > job.Pages.Count) || r.Pages.Distinct().Count() != r.Pages.Length) throw new LayoutException("Choose 1–100 distinct existing pages, numbered from 1.");
        // Results are discarded here; only rejection matters before any scan.
        IccProfiles.Inspect(r.SourceRgb, true, r.Intent); IccProfiles.Inspect(r.DestinationCmyk, false, r.Intent);
        // Sorting makes the same page set hash identically in any order, e.g. [3,1] becomes [1,3].
        return Clone(r with { Pages = [.. r.Pages.Order()] });
    }
    /// <summary>Never changes the source or writes a file. Profiles must already be captured.</summary>
    public static async Task<IccVectorReview> InspectAsync(PdfJob job, IccVectorRequest request, CancellationToken cancellation = default)
    {
        request = Validate(job, request);
        // Null map and destination bytes put the walker in scan-only mode; it runs on the thread
        // pool.
        var scan = await Task.Run(() => IccPdfWalker.Run(job, request.Pages, null, null, cancellation), cancellation);
        // Flattens colours as fill then stroke per paint, skipping nulls; M below depends on this
        // order.
        var rgb = scan.Paints.SelectMany(p => new[] { p.Fill, p.Stroke }.Where(c => c is not null).Select(c => c!.Rgb)).ToArray();
        IccEngineInfo engine; double[][] mapped;
        // With no eligible paints the worker is not called and a placeholder engine record enters
        // the fingerprint.
        if (rgb.Length == 0) { mapped = []; engine = new("No native transform run (no eligible paints)", "", 0U, "", "", "Not applied"); }
        else { var native = await IccWorkerClient.ConvertAsync(new(1, request.SourceRgb, request.DestinationCmyk, request.Intent, rgb), cancellation); engine = native.Engine; mapped = native.Colours; }
        // i walks mapped in the same order rgb was built, e.g. paints A (fill, stroke) and B
        // (stroke) map to mapped[0], [1] and [2].
        var i = 0; IccPaintConversion Map(IccPaintConversion p) => p with { Fill = M(p.Fill), Stroke = M(p.Stroke) }; IccColourChange? M(IccColourChange? c) => c is null ? null : new(c!.Rgb, mapped[i++]);
        // ToArray runs Map at once, so i advances exactly once per non-null colour.
        var paints = scan.Paints.Select(Map).ToArray();
        var source = IccProfiles.Inspect(request.SourceRgb, true, request.Intent); var output = IccProfiles.Inspect(request.DestinationCmyk, false, request.Intent);
        // The review fingerprint binds the PDF hash, sorted pages, intent, both profile hashes,
        // engine, every mapped colour, held pages, findings and Scope.
        var input = Hash(new { Version = 1, job.Sha256, request.Pages, request.Intent, Source = source, Destination = output, Engine = engine, Paints = paints, scan.HeldPages, scan.Findings, Scope });
        return new(job.Sha256, input, source, output, engine, paints, scan.HeldPages, scan.Findings, Scope);
    }
    /// <summary>Applies only explicitly selected still-current eligible paints. Source/destination bytes must be unchanged during review.</summary>
    public static async Task<IccVectorPrepared> PrepareAsync(PdfJob job, IccVectorRequest request, string expectedReviewFingerprint, string[] selectedPaintIds, CancellationToken cancellation = default)
    {
        request = Validate(job, request);
        // IDs must be 1–2000 distinct non-empty strings of at most 40 characters, compared
        // ordinally.
        if (selectedPaintIds is null || selectedPaintIds.Length is < 1 or > 2000 || selectedPaintIds.Any(s => string.IsNullOrEmpty(s) || s.Length > 40) || selectedPaintIds.Distinct(StringComparer.Ordinal).Count() != selectedPaintIds.Length)
            throw new LayoutException("Explicitly select 1–2,000 distinct eligible paint IDs from the current review. Nothing is selected automatically.");
        // Ordinal sorting makes the prepared fingerprint independent of selection order.
        var selected = selectedPaintIds.Order(StringComparer.Ordinal).ToArray();
        // The full inspection, including the native transform, is repeated; any change in PDF,
        // profiles, engine or mapped colours produces a different fingerprint.
        var before = await InspectAsync(job, request, cancellation);
        if (!string.Equals(before.ReviewFingerprint, expectedReviewFingerprint, StringComparison.Ordinal)) throw new LayoutException("The ICC review no longer matches this PDF, page selection, profiles, intent or engine. Inspect again and review the actual mapped colours; nothing was changed.");
        // Only paints in the review are keys, so an ID for a held paint fails the check below.
        var allowed = before.Paints.ToDictionary(p => p.PaintId, StringComparer.Ordinal);
        if (selected.Any(id => !allowed.ContainsKey(id))) throw new LayoutException("A selected paint ID is missing or held in this exact review. Select only eligible paints shown by Inspect.");
        // The walker receives the reviewed CMYK values, so written colours are exactly those the
        // review fingerprint covered.
        var map = selected.ToDictionary(id => id, id => allowed[id], StringComparer.Ordinal);
        var run = await Task.Run(() => IccPdfWalker.Run(job, request.Pages, map, request.DestinationCmyk.Bytes, cancellation), cancellation);
        // A count other than the selection size, or no bytes, means some selected paint was not
        // found again, so the result is discarded.
        if (run.Changes != selected.Length || run.Bytes is null) throw new LayoutException("ICC preparation did not reproduce every selected paint. No replacement PDF was accepted.");
        // Parsing the new bytes gives the result its own hash, recorded in the prepared
        // fingerprint.
        var result = await Task.Run(() => PdfJob.FromBytes(run.Bytes, job.SourcePath), cancellation);
        var fp = Hash(new { Version = 1, Source = job.Sha256, Result = result.Sha256, before.ReviewFingerprint, Selected = selected });
        return new(job, result, request, before, selected, fp);
    }
    /// <returns>The supplied prepared in-memory document. The caller must immediately require inspection and live preview; nothing is written.</returns>
    public static PdfJob Apply(PdfJob current, IccVectorPrepared prepared, string expectedPreparedFingerprint)
    {
        ArgumentNullException.ThrowIfNull(current); ArgumentNullException.ThrowIfNull(prepared);
        // Requires the current document to still be the reviewed source, the caller's fingerprint
        // to match, and the prepared job's hash to equal the recorded result hash.
        if (!string.Equals(current.Sha256, prepared.SourceSha, StringComparison.Ordinal) || !string.Equals(prepared.PreparedFingerprint, expectedPreparedFingerprint, StringComparison.Ordinal) || !string.Equals(prepared.Job.Sha256, prepared.ResultSha, StringComparison.Ordinal))
            throw new LayoutException("The source or prepared ICC review changed. Refresh and review both PDFs before applying; no replacement was accepted.");
        return prepared.Job;
    }
}
