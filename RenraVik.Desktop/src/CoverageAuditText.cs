/*
 * Supplies translated text and a help window for the coverage and preflight tool. Phrases are read
 * once from an embedded tab-separated resource into a static table. T looks a key up in that table
 * for the current language and otherwise defers to DesktopLanguage.Translate. Help opens a
 * modeless window in which the introductory scenarios pass through T, the technical paragraphs
 * stay English, a search box filters paragraphs and a slider resizes text.
 */
using SharedDesktop;
using System.Reflection;
namespace RenraVik.App;
internal static class CoverageAuditText
{
    private static readonly Dictionary<string, string[]> phrases = Load();
    /// <summary>
    /// A missing resource leaves the table empty, so every T call falls back to Translate.
    /// </summary>
    private static Dictionary<string, string[]> Load()
    { Dictionary<string, string[]> result = []; using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RenraVik.CoverageAuditLanguages"); if (stream == null) return result; using StreamReader reader = new(stream);
        // Only lines with exactly six cells are kept, keyed by their first cell; a repeated key
        // replaces the earlier line.
        while (reader.ReadLine() is { } line) { string[] cells = line.Split('\t'); if (cells.Length == 6) result[cells[0]] = cells; }
        return result; }
    /// <summary>
    /// The column is the language's position in DesktopLanguage.Codes, e.g. position 3 returns
    /// cells[3]; a language not in Codes gives -1, clamped to 0, which returns the key cell itself.
    /// </summary>
    internal static string T(string key) => phrases.TryGetValue(key, out var cells) ? cells[Math.Max(0, Array.IndexOf(DesktopLanguage.Codes, DesktopLanguage.Language))] : DesktopLanguage.Translate(key);

    /// <summary>
    /// Each paragraph is also a lookup key for T, so rewording one needs the matching first cell in
    /// the resource changed too, or it falls back to Translate.
    /// </summary>
    internal static readonly string[] Intro =
    [
        "For print staff reviewing customer PDFs: measure actual process/spot plate coverage and keep preflight warnings separate. No artwork changes or production approval.",
        "Scenario 1: choose Process swatches, load the example, choose the installed generic CMYK profile and Measure all pages. Each solid half-page plate has about 50% mean tint. Save an Excel report and the editable coverage project.",
        "Scenario 2: choose Preflight faults and review missing embedded fonts, trim and bleed warnings. A measured coverage value does not cancel these warnings. Obtain corrected artwork or use the host repair tools, then inspect a new captured revision."
    ];

    internal static Window Help(Window owner)
    {
        Window window = new() { Owner = owner, Title = T("Print coverage and preflight"), Width = 850, Height = 700 };
        DockPanel root = new() { Margin = new(12) }; window.Content = root;
        TextBox query = new() { ToolTip = T("Search help") }; DockPanel.SetDock(query, Dock.Top); root.Children.Add(query);
        Slider zoom = new() { Minimum = 12, Maximum = 28, Value = 16 }; DockPanel.SetDock(zoom, Dock.Top); root.Children.Add(zoom);
        // Translation happens once when the window opens; a later language change does not update
        // an open help window.
        string text = string.Join("\n\n", Intro.Select(T)) +
"\n\nTechnical detail (English fallback)\n\nCoverage is measured from actual composited 8-bit plate rasters over the full MediaBox at the recorded DPI and colour condition. Mean tint is sum of plate bytes /255/pixel count ×100; marked area counts bytes greater than zero. Mean process TAC sums the four process means. Spot plates are separate. Values depend on raster resolution, profile and overprint; not ink volume, press cost, press approval or PDF/X certification. Preflight NotChecked entries remain separate from measured coverage.\n\nThree selectable four-page examples: pure process swatches; increasing rich process ink; deliberately faulty fonts/boxes. The installed Ghostscript 10.06.0 renderer and CMYK profile are explicit external dependencies, never downloaded or bundled by this module. Generic CMYK is an assumption, not a measured printer profile. Each report retains exact source/renderer/profile hashes. Different DPI/profile changes results.\n\nUp to 32 MiB PDF, 100 pages per report, 48–300 DPI and 16 million pixels/page. Page-completion progress is genuine; the active page has no invented percentage. Cancel retains the source and exposes no partial report. A rejected page holds the complete report.\n\nEditable .coveragejob files retain the source PDF, hash, check thresholds and renderer settings. The ICC/executable remain local references; choose them again on another computer. Derived CSV/Excel/JSON reports are not imported as artwork or projects. CSV uses spreadsheet-safe text; Excel stores literal values, no macros/formulas. Access, Project, Visio, Word and PowerPoint are not appropriate artwork inputs; export PDF in the originating application.\n\nSettings are opt-in autosaved with named/default workspace and factory reset. Project recovery keeps the last valid local snapshot separately; review before restoring. Undo/Redo covers replaced source/project snapshots (12 steps), not each typed character. Save uses a new filename, preserving originals. Read-only findings can be copied with Ctrl+C or their context menu. F1 opens modeless searchable help with adjustable text size. Language menu covers primary controls and these introductory scenarios; detailed diagnostic text is English.\n\nNo ink purchase/volume/cost estimate, colour accuracy guarantee, PDF/X certification or automatic repair. Ink plate detail is available from the host Ink plates & overprint tool. Registration follows the host 7-day initial/fresh 30-day registered trial. Examples/local editable work do not start a trial; report export uses the written-report entitlement. AI/MCP is off until explicitly enabled; see the host guide for scoped controls.";
        TextBox body = new() { Text = text, IsReadOnly = true, FontSize = 16, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Filtering always splits the full composed text rather than the shown body, so deleting
        // characters brings paragraphs back, and an empty query shows every paragraph.
        query.TextChanged += (_,_) => body.Text = string.Join("\n\n", text.Split("\n\n").Where(p => p.Contains(query.Text, StringComparison.OrdinalIgnoreCase)));
        zoom.ValueChanged += (_,_) => body.FontSize = zoom.Value;
        // Show rather than ShowDialog keeps the tool usable while help is open; the returned
        // window lets the caller focus or close it later.
        root.Children.Add(body); window.Show(); return window;
    }
}
