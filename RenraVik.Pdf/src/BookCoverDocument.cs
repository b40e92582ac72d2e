/*
 * The book cover maker's public face: the options a cover is built from, the prepared result, and
 * validation, preparation, fingerprinting and the saved-preset and recorded-command forms of the
 * options. The cover itself is drawn by DocumentTools.BuildBookCover.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>Cover geometry, how artwork fills it, the artwork per panel role and a #RRGGBB background.</summary>
public sealed record BookCoverOptions(BookCoverSettings Geometry, CoverArtworkMode ArtworkMode, CoverArtwork[]? Artwork, string Background);

/// <summary>The production cover, its separate guide copy, the plan and what was placed where.</summary>
public sealed record BookCoverPrepared(PdfJob Document, PdfJob Guide, BookCoverPlan Plan, BookCoverOptions Options,
    string SourceSha256, string Fingerprint, string[] Notes);

public static class BookCoverDocument
{
    /// <summary>Presets and recorded commands: enum names, unknown members refused.</summary>
    static readonly JsonSerializerOptions Json = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 16,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// The geometry must plan; every artwork entry must name a distinct role of that plan (or
    /// "Full spread" in full-spread mode), a page from 0 (blank) to 2,000, a defined fit and box,
    /// offsets within ±1,000 mm and a scale of 1–1,000%.
    /// </summary>
    public static void Validate(BookCoverOptions options)
    {
        if (options is null || options.Geometry is null || !Enum.IsDefined(options.ArtworkMode)) throw new LayoutException("Choose cover settings and an artwork mode.");
        if (options.Background is null || !Regex.IsMatch(options.Background, @"\A#[0-9A-Fa-f]{6}\z")) throw new LayoutException("The cover background must be a #RRGGBB colour.");
        var plan = BookCovers.Plan(options.Geometry);
        var roles = options.ArtworkMode == CoverArtworkMode.FullSpread ? ["Full spread"] : plan.Panels.Select(p => p.Role).ToArray();
        var artwork = options.Artwork ?? [];
        if (artwork.Any(a => a is null) || artwork.Select(a => a.Role).Distinct().Count() != artwork.Length) throw new LayoutException("Give each cover panel at most one artwork entry.");
        foreach (var a in artwork)
        {
            if (!roles.Contains(a.Role)) throw new LayoutException($"{a.Role}: this cover has no such panel.");
            if (a.Page is < 0 or > 2000 || !Enum.IsDefined(a.Fit) || !Enum.IsDefined(a.Box)) throw new LayoutException($"{a.Role}: choose a source page (0 leaves it blank), fit and box.");
            if (!new[] { a.OffsetX, a.OffsetY, a.ScalePercent }.All(double.IsFinite) || Math.Abs(a.OffsetX) > 1000 || Math.Abs(a.OffsetY) > 1000 || a.ScalePercent is < 1 or > 1000)
                throw new LayoutException($"{a.Role}: offsets must be within ±1,000 mm and scale 1–1,000%.");
        }
    }

    public static BookCoverPrepared Prepare(PdfJob source, BookCoverOptions options) => DocumentTools.BuildBookCover(source, options);

    /// <summary>Ties a prepared cover to the exact source revision and options.</summary>
    public static string Fingerprint(PdfJob source, BookCoverOptions options) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { Version = 1, Source = source.Sha256, Options = options }, Json))).ToLowerInvariant();

    public static byte[] SaveOptions(BookCoverOptions options)
    {
        Validate(options);
        return JsonSerializer.SerializeToUtf8Bytes(options, Json);
    }

    public static BookCoverOptions ReadOptions(byte[] json)
    {
        BookCoverOptions? options;
        try { options = JsonSerializer.Deserialize<BookCoverOptions>(json, Json); }
        catch (JsonException ex) { throw new LayoutException("The cover preset cannot be read: " + ex.Message); }
        Validate(options!);
        return options!;
    }

    /// <summary>The recorded step that replays this cover: DocumentTools.Apply reads its text back.</summary>
    public static ToolRequest Command(BookCoverOptions options) => new("book-cover", Text: Encoding.UTF8.GetString(SaveOptions(options)));
}
