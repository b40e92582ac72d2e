/*
 * Looks up interface strings in a tab-separated table embedded in the assembly, taking the column
 * at the shared desktop language's position and formatting with the culture at that same position.
 * The table is read once into a static dictionary, so Text, Format and Help all share it, and keys
 * absent from it go to the shared desktop translator.
 */
using System.Globalization;
using System.Linq;

namespace RenraVik.App;

public static class BusinessCardLanguage
{
    /// <summary>
    /// Keyed by each row's first column, which is also the text returned for language position 0.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, string[]> rows = Load();

    private static System.Collections.Generic.Dictionary<string, string[]> Load()
    {
        var result = new System.Collections.Generic.Dictionary<string, string[]>();
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("BusinessCards.Languages");
        // A missing resource leaves the dictionary empty, so every lookup falls back to the shared
        // translator instead of failing.
        if (stream is null) return result;
        using var reader = new System.IO.StreamReader(stream);
        while (reader.ReadLine() is { } line)
        {
            // Cells hold line breaks as a backslash followed by n, and these become real newlines
            // so that multi-line text survives the line-based format.
            var row = line.Split('\t').Select(x => x.Replace("\\n", "\n")).ToArray();
            // Only lines with exactly six columns are kept, and other lines are dropped without
            // notice. A repeated key replaces the earlier row.
            if (row.Length == 6) result[row[0]] = row;
        }
        return result;
    }
    public static string Text(string key)
    {
        var index = System.Array.IndexOf(SharedDesktop.DesktopLanguage.Codes, SharedDesktop.DesktopLanguage.Language);
        // An unknown language code falls back to position 0, which for a known row returns the key
        // itself.
        if (index < 0) index = 0;
        return rows.TryGetValue(key, out var row) ? row[index] : SharedDesktop.DesktopLanguage.Translate(key);
    }
    /// <summary>
    /// The culture is chosen by the same position as the text column, so wording and number
    /// formatting agree. For example, position 1 reads row[1] with de-DE, and {0:N1} of 1234.5
    /// gives 1.234,5.
    /// </summary>
    public static string Format(string key, params object[] values) => string.Format(
        CultureInfo.GetCultureInfo(new[] { "en-GB", "de-DE", "fr-FR", "es-ES", "it-IT", "pt-PT" }[System.Math.Max(0, System.Array.IndexOf(SharedDesktop.DesktopLanguage.Codes, SharedDesktop.DesktopLanguage.Language))]),
        Text(key), values);

    /// <summary>
    /// The whole help text is the key. Position 0 returns it unchanged, while other languages need
    /// a row whose first column matches it exactly after the raw literal's indentation is removed.
    /// </summary>
    public static string Help() => Text("""
        For print operators arranging supplied card artwork. This is a multi-up and quantity workflow, not a card-artwork designer. Front/back page numbers refer to the original PDF. Chosen finished dimensions must agree within 0.05 mm; artwork is never silently scaled.

        Scenario 1: choose six contact designs. Twelve source pages pair odd fronts with the following even backs. Review quantities, use Apply design after editing a row, then Prepare sheets. Each design starts on a separate physical sheet by default; unused last-sheet positions remain blank. Inspect every front and back. Export the placement report and PDF, printing at actual size with the selected duplex flip edge. Prove that edge on your printer before production.

        Scenario 2: choose eight square designs, change quantities, and Review automatic fit. The proposed grid, sheet orientation and 0/90-degree artwork rotation remain editable and undoable; review them before Prepare sheets. Turn off Separate designs by sheet to share spare positions. Save a .cardsjob, reopen it and confirm its embedded source hash, request order and quantities. Twelve US designs provide a third substantial example. Examples and loaded card projects never replace unsaved host artwork.

        Dimensions are millimetres. Gutters are actual finished-edge distances, and the grid is centred inside the minimum margins. Retained bleed requires declared source space and sufficient gutters; no artwork bleed is invented. Crop marks stay in sheet margins and cannot intrude into artwork/bleed. Single uses back page 0; LongEdge/ShortEdge mirror back positions for the selected physical flip. This does not certify printer registration or colour.

        CSV/XLSX request columns: Name, FrontPage, BackPage, Quantity. Import needs exactly one worksheet; formulas/macros/merged layouts are unsupported. XLSX stores literal values; CSV may prefix formula-leading text with an apostrophe for spreadsheet safety. Placement reports include every actual source/side/slot/copy and coordinates. Complete editable projects embed source and configuration, not external paths. Up to 100 designs, 100000 cards, 2000 PDF sides and 256 MiB PDF output are supported; actual fit may lower the practical limit.

        Undo/Redo includes request order and settings. Recovery preserves raw invalid fields and source, with restore/discard/later choices; Apply or discard row edits before preparing or saving. Preferences support automatic/manual saving and reset with backup, preserving card artwork. Search help and adjust text size. Speech creates a reviewed draft. Opening starts no trial: host registration is 7 initial days and a fresh 30 after registration; production exports need entitlement. MCP uses the same validation with revision and retained-output review. Machine-assisted translations await native review; hardware and live email/activation qualification remain open.
        """);
}
