/*
 * Loads a tab-separated translation table embedded in the assembly. Lookups are keyed by English
 * text, with six language columns in the order of Codes. Get picks a language column and formats
 * placeholders with that language's culture. Error turns exception messages into localized text
 * for users.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RenraVik.App;

internal static class SizeSplitText
{
    internal static readonly string[] Codes = ["en", "de", "fr", "es", "it", "pt"];
    internal static readonly string[] Names = ["English", "Deutsch", "Français", "Español", "Italiano", "Português"];
    /// <summary>
    /// The table loads on first use of the class, so a missing or malformed resource makes the
    /// whole class fail at that point.
    /// </summary>
    internal static readonly Dictionary<string, string[]> Entries = Load();

    private static Dictionary<string, string[]> Load()
    {
        using Stream stream = typeof(SizeSplitText).Assembly.GetManifestResourceStream("RenraVik.SizeSplitLanguages.tsv") ?? throw new InvalidDataException("Missing size-split language resource.");
        using StreamReader reader = new(stream, new UTF8Encoding(false, true));
        var result = new Dictionary<string, string[]>(StringComparer.Ordinal);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            string[] parts = line.Split('\t');
            // Each row needs six non-blank fields. The first field is both the key and the English
            // text, and a repeated key is rejected.
            if (parts.Length != 6 || parts.Any(string.IsNullOrWhiteSpace) || !result.TryAdd(parts[0], parts)) throw new InvalidDataException("Invalid size-split language resource.");
        }
        return result;
    }

    internal static string Get(string code, string key, params object[] values)
    {
        int index = Array.IndexOf(Codes, code);
        // An unknown code gives -1 and falls back to column 0, which is English. An unknown key is
        // returned unchanged.
        string text = Entries.TryGetValue(key, out string[]? words) ? words[Math.Max(0, index)] : key;
        return values.Length == 0 ? text : string.Format(CultureInfo.GetCultureInfo(Codes[Math.Max(0, index)]), text, values);
    }

    internal static string Error(string code, Exception ex)
    {
        if (Entries.ContainsKey(ex.Message)) return Get(code, ex.Message);
        // For example, "Page 7 alone needs 3000000 bytes, above the 2000000-byte limit." yields
        // page 7, and the byte figures are dropped.
        var page = Regex.Match(ex.Message, @"^Page (\d+) alone needs (.+) bytes, above the (.+)-byte limit\.");
        if (page.Success) return Get(code, "Page {0} exceeds the size limit. Raise the limit or review a compressed copy. No output was saved and artwork was not automatically degraded.", page.Groups[1].Value);
        if (ex is UnauthorizedAccessException) return Get(code, "Access denied. Choose a writable folder and retry; the source is unchanged.");
        // Only these last two cases append the raw message after a translated label.
        if (ex is IOException) return Get(code, "The file operation failed. Check the destination, free space and other applications, then retry. The source is unchanged.") + "\n" + Get(code, "Technical detail") + ": " + ex.Message;
        return Get(code, "The operation could not finish. Review the input and licence status, then retry. The source is unchanged.") + "\n" + Get(code, "Technical detail") + ": " + ex.Message;
    }
}
