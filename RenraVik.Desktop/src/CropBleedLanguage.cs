/*
 * Supplies translated text for the crop and bleed module from an embedded tab-separated table.
 * Keys the table lacks fall back to the shared desktop translator. The table is read once into a
 * static dictionary keyed by the English text, and Text picks the column that matches the current
 * desktop language.
 */
using SharedDesktop;
using System.Reflection;

namespace RenraVik.App;
public static class CropBleedLanguage
{
    private static Dictionary<string, string[]> Load()
    {
        var resourceRows = new Dictionary<string, string[]>();
        // A missing resource yields an empty table, so every lookup then falls through to
        // DesktopLanguage.Translate.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CropBleed.Languages");
        if (stream is null) return resourceRows;
        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is { } line)
        {
            // Columns are split on tabs, and a literal backslash-n becomes a real newline; only
            // rows with exactly six columns are kept, and a repeated key overwrites the earlier
            // row.
            var v = line.Split('\t').Select(x => x.Replace("\\n", "\n")).ToArray();
            if (v.Length == 6) resourceRows[v[0]] = v;
        }
        return resourceRows;
    }
    /// <summary>
    /// Filled once, on first use of the class, and not changed afterwards.
    /// </summary>
    private static readonly Dictionary<string, string[]> rows = Load();
    public static string Text(string key)
    {
        // The column index is the language's position in DesktopLanguage.Codes; an unknown
        // language gives -1, which is raised to 0 and returns column 0, the key itself. For the
        // third code, l is 2 and r[2] is returned.
        var l = Math.Max(0, Array.IndexOf(DesktopLanguage.Codes, DesktopLanguage.Language));
        return rows.TryGetValue(key, out var r) ? r[l] : DesktopLanguage.Translate(key);
    }
    /// <summary>
    /// The whole English help text is the lookup key, so any edit to this string must be matched in
    /// the resource row, or the help falls back to DesktopLanguage.Translate.
    /// </summary>
    public static string Help() => Text("For print operators and designers preparing measured PDF page boundaries. This module edits crop, trim and bleed boxes, prints crop marks and optionally mirrors edge artwork. It is not redaction, colour certification or proof that artwork fills the bleed band. Hidden content may remain recoverable.\n\nScenario 1: choose the 24-page booklet example and Print trim. Prepare preview and inspect pages 1, 12 and 24. The 12 mm trim insets leave a 186 × 273 mm finished page; 3 mm bleed surrounds it. Black crop marks print outside bleed; coloured guides never print. Example sources never replace the host document. Export the reviewed PDF when entitled.\n\nScenario 2: choose the 18-page cards example and Mirrored edge review. Preview all edges and corners. Mirroring creates reflected artwork outside trim, which may be unsuitable for text or patterns. Compare with No printed marks and save a named preset. Export presets to CSV/XLSX and import them again; dimensions and flags remain editable.\n\nUse mm, in or pt; changing units preserves physical dimensions. Insets are measured from the upright media edges. Pages accepts all, odd, even or ranges such as 1,3-8. Crop marks require space beyond bleed. With marks enabled CropBox retains the media; without marks it uses the bleed boundary. Up to 2000 source pages and 100 unique presets are supported.\n\nApply commits one host change; host Undo restores the previous document. Save the main workspace to retain its PDF and history. A crop plan stores source fingerprint and settings, not PDF bytes. Recovery offers restore, discard or later and requires the matching source. Settings can be saved manually or automatically; reset backs up module settings and resets language. CSV/XLSX carry 11 literal-value preset columns; one-sheet XLSX, no formulas or macros, Excel not required.\n\nOpening this module starts no trial. Host registration offers an initial 7 days and a fresh 30 days after registration; production exports require entitlement. MCP uses the same geometry validation plus source and revision checks. Native-language review, physical printer and live email/activation qualification remain pending. Machine-assisted translation.\n\nPDF input is limited to 256 MiB. Links, bookmarks, tags and document actions are rejected before preparation because normalization would discard them; use a flattened print copy. Encrypted, damaged, interactive-form and layered PDFs retain the host input restrictions. Cancellation is checked between bounded processing stages, not within each PDF codec call.");
}
