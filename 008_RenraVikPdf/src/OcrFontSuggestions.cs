/*
 * Lazily lists TrueType font paths to offer as suggestions for recognized text. The order is the
 * font shipped beside the application first, then a few preferred fonts from the system and
 * per-user Windows font folders, then a bounded scan of those same folders.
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
