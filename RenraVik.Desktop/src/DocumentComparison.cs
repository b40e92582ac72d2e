/*
 * Provides localized text for the document comparison feature from an embedded tab-separated
 * table, plus the row type used for page pairs. The table is loaded once, when the class is first
 * used. Text looks up a key and picks the column for the current desktop language. Keys missing
 * from the table fall back to the shared desktop translator. Help translates only the introduction
 * and appends a fixed English technical section.
 */
using System;
using System.Collections.Generic;
using SharedDesktop;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenraVik.App;

internal static class DocumentComparisonLanguage
{
  /// <summary>
  /// Serves both as the English text and as the lookup key into the language table.
  /// </summary>
  internal const string Introduction = "For document reviewers comparing finished PDF versions. Scenario 1: choose Text revisions, compare and select pages 1 and 4; the edited text is shown separately from the unchanged control. Scenario 2: choose Moved images, compare page 2 with page 4, inspect the overlay and save/reopen the comparison before exporting its summary.";
  /// <summary>
  /// Filled once by the static initializer, so a resource change needs a restart to show.
  /// </summary>
  private static readonly Dictionary<string, string[]> rows = Load();
  internal static readonly string[] Examples = ["Text revisions — 12 pages", "Moved images — 12 pages", "Mixed review — 12 pages"];
  private static Dictionary<string, string[]> Load()
  {
    using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DocumentComparison.Languages");
    // A missing resource leaves the table empty, so every lookup falls back to
    // DesktopLanguage.Translate.
    var result = new Dictionary<string, string[]>(); if (stream == null) return result;
    using var reader = new StreamReader(stream); string? line;
    // Only lines with exactly six tab-separated fields are kept, and field 0 is the key. A
    // repeated key makes Add throw, and the static initializer then fails.
    while ((line = reader.ReadLine()) != null) { var p = line.Split('\t'); if (p.Length == 6) result.Add(p[0], p); }
    return result;
  }
  internal static string Text(string key)
  {
    int index = Array.IndexOf(DesktopLanguage.Codes, DesktopLanguage.Language);
    // An unknown language gives IndexOf -1, which is clamped to column 0, the key itself; indices
    // above 5 use column 5.
    return rows.TryGetValue(key, out var r) ? r[Math.Clamp(index, 0, 5)] : DesktopLanguage.Translate(key);
  }
  /// <summary>
  /// Only the introduction goes through Text; the technical section stays English whatever the
  /// language.
  /// </summary>
  internal static string Help() => Text(Introduction) + "\n\nTechnical detail (English fallback)\n\nTwo immutable source snapshots, at most 24 pages/16 MiB each, are compared by explicit page pairs. Map every page exactly once; an empty left or right reference marks an unmatched page. Pairing is not automatic semantic alignment. Full upright MediaBox artwork is rendered, including content outside a smaller CropBox; crop-coordinate differences are flagged. The original files and main host PDF stay unchanged. Encrypted, interactive, layered and damaged files follow the inherited PDF admission rules. No DOCX, OCR or live Office conversion.\n\nText is extracted in PDF content-stream order using a narrow font-mapping qualification (explicit WinAnsi or supported horizontal CID Unicode mapping). Unavailable/no-text/limit statuses do not mean equal. Each page is limited to 16 000 characters and a 1 million-cell line-diff matrix. Optional whitespace handling affects text only. Fonts outside the qualified mapping scope remain unavailable rather than guessed.\n\nPixel rendering uses one physical scale for both source documents, at most 72 dpi and 1 000 pixels along the largest media dimension. Pixels are composited on white. A changed pixel has a B/G/R channel difference strictly greater than the selected 0–255 threshold; red shows changed pixels on a pale context page. There is no registration/alignment compensation, perceptual similarity score or colour certification. Threshold 255 hides all same-size colour changes deliberately; never use a zero-difference result as proof of document equivalence. Text moves, anti-aliasing and codec differences may create pixel changes. Signatures, metadata, tags, bookmarks, layers and attachments are not compared.\n\nComparison uses a progress percentage per completed pair and cancellation between bounded extraction/render/diff stages. Partial results are not committed. Review left/right/overlay, text statuses and unmatched rows before export. Three12-page synthetic examples cover text edits, moved images and mixed changes with unchanged controls.\n\nSave .pdfcomparison creates a new version 1 ZIP snapshot with both original PDFs, SHA256/page counts, settings and pairing; it reopens without original paths. Applied work has local recovery plus a matching raw draft; Restore/Discard are explicit. Undo/Redo retains ten applied states this session. Named/default .comparison workspace saves layout/options; factory preference reset backs up settings and preserves projects, recovery, registration and feedback.\n\nPage-pair CSV/XLSX uses LeftPage,RightPage,Note and 1-based references. Empty means unmatched. Exact CSV strings are preserved; external spreadsheets should import text columns, or use literal-string Excel. Result CSV/XLSX is a summary, not an editable project. No source or existing report is overwritten. Export needs existing host entitlement; editing and opening do not start a trial. Host trial is 7 initial days plus a separately started fresh 30 days after registration.\n\nPrimary controls, audience, scenarios and examples have six-language coverage. Technical text/errors are English fallback. Native linguistic, microphone, mail/activation, printer and external DPI qualifications remain separate. Feedback opens a reviewed mail-client handoff, never sends automatically.";
}

/// <summary>
/// Page-pair row whose property names match the LeftPage,RightPage,Note columns described in Help;
/// each value defaults to empty, which marks an unmatched side.
/// </summary>
internal sealed class DocumentComparisonRow { public string LeftPage { get; set; } = ""; public string RightPage { get; set; } = ""; public string Note { get; set; } = ""; }
