/*
 * Lazily lists TrueType font paths to offer as suggestions for recognized text. The order is the
 * font shipped beside the application first, then a few preferred fonts from the system and
 * per-user Windows font folders, then a bounded scan of those same folders. Search checks the
 * recognised characters against such paths within a file, byte and time budget.
 */
using System.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

public sealed record OcrFontSearchProgress(int Inspected, long ReadBytes, string FileName);
public sealed record OcrFontSearchResult(string SourceSha256, OcrFontCandidate[] Candidates, int Inspected,
    long ReadBytes, bool Cancelled, string StopReason, string[] Notices);

public static class OcrFontSuggestions
{
    public const int MaximumFiles = 256;
    public const int MaximumCharacters = 4096;
    public const long MaximumReadBytes = 128L * 1024 * 1024;
    public const int MaximumSeconds = 30;
    /// <summary>
    /// Checks the record's distinct characters against each font path in turn, within the file,
    /// byte and time budgets; cancellation stops after the font being checked. Paths that cannot be
    /// captured as a static TTF are listed with an empty hash and their reason. Fonts that can be
    /// reviewed come first, then by supported and covered characters.
    /// </summary>
    public static OcrFontSearchResult Search(PdfJob source, OcrRecord record, IEnumerable<string> paths, CancellationToken cancellation = default, IProgress<OcrFontSearchProgress>? progress = null)
    {
        OcrFonts.ValidateWords(source, record);
        var used = record.Pages.SelectMany(p => p.Words).SelectMany(w => w.Text.EnumerateRunes()).Distinct().Order().ToArray();
        if (used.Length > MaximumCharacters) throw new LayoutException($"Font suggestions check at most {MaximumCharacters} distinct characters.");
        var clock = System.Diagnostics.Stopwatch.StartNew(); var candidates = new List<OcrFontCandidate>(); var notices = new List<string>();
        long read = 0; string stop = "All listed fonts inspected"; bool cancelled = false;
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (cancellation.IsCancellationRequested) { cancelled = true; stop = "Cancelled"; break; }
            if (candidates.Count >= MaximumFiles) { stop = $"File limit of {MaximumFiles} reached"; break; }
            if (read >= MaximumReadBytes) { stop = "Byte budget of 128 MiB reached"; break; }
            if (clock.Elapsed.TotalSeconds >= MaximumSeconds) { stop = $"Time budget of {MaximumSeconds} seconds reached"; break; }
            try
            {
                var font = OcrFonts.CaptureBounded(path, (int)Math.Min(int.MaxValue, MaximumReadBytes - read), n => read += n); var face = OcrFonts.Face(font);
                int covered = 0, supported = 0;
                foreach (var rune in used)
                {
                    int glyph = face.Glyph(rune.Value);
                    if (glyph <= 0 || glyph >= face.GlyphCount) continue;
                    covered++; if (OcrFonts.TextHold(rune) is null) supported++;
                }
                bool allowed = OcrFonts.EmbeddingAllowed(face.EmbeddingFlags), review = allowed && supported == used.Length;
                candidates.Add(new(path, face.Name, font.Sha256, used.Length, covered, supported, face.EmbeddingFlags, allowed, review,
                    review ? "Every character has a glyph; run the complete-text PDF review next." : !allowed ? "Font permissions do not allow editable embedding." : $"{used.Length - supported} characters are unsupported."));
            }
            catch (Exception ex) when (ex is LayoutException or IOException or UnauthorizedAccessException or ArgumentException or OverflowException)
            {
                candidates.Add(new(path, Path.GetFileName(path), "", used.Length, 0, 0, 0, false, false, ex.Message));
                notices.Add(Path.GetFileName(path) + ": " + ex.Message);
            }
            progress?.Report(new(candidates.Count, read, Path.GetFileName(path)));
        }
        return new(source.Sha256, [.. candidates.OrderByDescending(c => c.CanReview).ThenByDescending(c => c.SupportedCharacters).ThenByDescending(c => c.GlyphCovered)],
            candidates.Count, read, cancelled, stop, [.. notices]);
    }
    public static IEnumerable<string> InstalledPaths()
    {
        // This path is yielded without an existence check, unlike every later path.
        yield return Path.Combine(AppContext.BaseDirectory,"Fonts","NotoSans-Regular.ttf");
        string[] folders = [Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Microsoft","Windows","Fonts")];
        foreach (string folder in folders)
            foreach (string file in new[] { "malgun.ttf","meiryo.ttf","segoeui.ttf","arial.ttf","times.ttf" })
            { string path = Path.Combine(folder,file); if (File.Exists(path)) yield return path; }
        // Take(1024) runs before Order, so in a larger folder only the first 1024 files the file
        // system lists are kept, sorted among themselves. Preferred fonts already yielded above
        // come out again here.
        foreach (string folder in folders)
            if (Directory.Exists(folder))
                foreach (string path in Directory.EnumerateFiles(folder,"*.ttf",SearchOption.TopDirectoryOnly).Take(1024)
                    .Order(StringComparer.OrdinalIgnoreCase))
                    yield return path;
    }
}
