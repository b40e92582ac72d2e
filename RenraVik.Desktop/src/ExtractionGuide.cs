/*
 * Builds the help text for the named page extraction module. The English guide is held as one
 * string whose paragraphs are separated by blank lines. Text splits that string on "\n\n" and
 * sends each paragraph through SharedDesktop.DesktopLanguage.Translate on its own. It then joins
 * the results with blank lines again, so the layout survives whatever each paragraph becomes. The
 * heading line before the first blank line is split off as its own piece.
 */
namespace RenraVik.App;

/// <summary>Display fallback for the separate DG003 named-extraction module.</summary>
internal static class ExtractionGuide
{
    /// <summary>
    /// Split and Join use the same separator, so the output has one paragraph for each input
    /// paragraph, in the same order. Adding a blank line inside a paragraph splits it into two
    /// separate Translate calls. StringSplitOptions.None keeps any empty pieces, so a doubled blank
    /// line comes back as an empty paragraph rather than being dropped.
    /// </summary>
    internal static string Text() => string.Join("\n\n",
"DG003 — Named PDF page extraction\n\nFor administrators, researchers and print operators who need several named selections from one reviewed PDF. It retains originals and publishes a complete new output folder. It is not redaction and does not certify forms, links, bookmarks, tags or signatures.\n\nScenario1: choose the24-page board-pack example. Four ranges produce cover page1, selected pages2,4,5, reverse8,7,6,6, and12 odd pages. Prepare preview, check filenames and page counts, then save into a new folder. The main host source is unchanged.\n\nScenario2: choose the16-page archive example, rename the output rows and use pattern archive-{n:000}-{name}.pdf. Prepare four outputs, save the plan and export CSV/XLSX. Reopen the same source and import the plan; its fingerprint prevents applying it to another document.\n\nRanges use1-based pages, commas and hyphen/double-dot ranges; reverse order and repeated pages are retained. all, odd, even and LAST are supported. Each batch permits1–100 outputs, a1–2000-page source, at most10000 output pages and512MiB retained PDF bytes. Preparation is bounded in memory; it is not unlimited-size processing.\n\nFilename patterns support{name},{n},{n:000}, ending.pdf. Case-insensitive collisions, Windows reserved names and path separators are rejected before output. Edits invalidate the preview. Save always uses a fresh folder and retains exact prepared bytes with CSV/JSON hashes. Cancellation/failure before publication leaves an explicitly.partial staging folder; do not use it as finished output. After a crash, existing source/destinations remain; remove a confirmed unwanted staging folder manually.\n\nSave plan stores editable ranges/pattern/source hash, not source PDF bytes. Save the main RenraVik workspace separately for a portable source snapshot. CSV/XLSX interchange uses Name,Pages,Pattern,SourceSHA256; Excel worksheet Data contains literal values, no formulas/macros/formatting. The bounded100-row plan is suitable for Excel; PDFs remain the document output. No Word/PowerPoint/Access conversion is claimed.\n\nRegistration follows the host7-day/fresh30-day policy. Saving outputs is licensed; opening examples does not start a trial. The main Language menu and shared settings remain. Detailed module guidance currently has English fallback pending native-language qualification."
        .Split("\n\n", StringSplitOptions.None)
        .Select(SharedDesktop.DesktopLanguage.Translate));
}
