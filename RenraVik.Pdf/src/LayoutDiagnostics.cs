/*
 * Turns a failed layout into an explanation and a short list of settings that do build: larger or
 * turned paper, one page per sheet, or fitting the pages. Each proposal is only offered after the
 * imposer has built it with the job's pages.
 */
using System.Globalization;
using RenraVik.Core;

namespace RenraVik.Pdf;

/// <summary>
/// Title and cause explain the failure; Fixes are complete settings that impose. Field names the
/// layout input the cause points at, when the cause names one.
/// </summary>
public sealed record LayoutProblem(string Title, string Cause, string Advice, LayoutFix[] Fixes, string? Field = null);

public static class LayoutDiagnostics
{
    static readonly string[] Papers = ["SRA3", "A3", "SRA2", "SRA1"];

    public static LayoutProblem Explain(IReadOnlyList<SourcePage> pages, LayoutSettings? layout, string detail)
    {
        var cause = string.IsNullOrWhiteSpace(detail) ? "The layout could not be built." : detail.Trim();
        if (layout is null) return new("Layout settings need correcting", cause, "Correct the highlighted value; the last valid layout is unchanged.", []);
        if (pages.Count == 0) return new("Open a PDF first", cause, "A layout is built from the pages of an open PDF.", []);
        var fixes = new List<LayoutFix>();
        void Try(string label, string explanation, LayoutSettings candidate)
        {
            if (fixes.Count >= 6 || candidate == layout || fixes.Any(f => f.Settings == candidate)) return;
            try { Imposer.Create(pages, candidate); fixes.Add(new(label, explanation, candidate)); }
            catch (LayoutException) { }
        }
        // Paper is tried from the nearest common press sheet upward, landscape first; marks,
        // bleed, margins and mode are kept.
        foreach (var (name, (shortSide, longSide)) in Papers.Select(n => (n, Imposer.Papers[n])))
            foreach (var landscape in new[] { true, false })
                Try($"{name} {(landscape ? "landscape" : "portrait")} ({Mm(landscape ? longSide : shortSide)} × {Mm(landscape ? shortSide : longSide)} mm)",
                    "Uses larger paper; pages, marks, bleed and margins stay as set.",
                    layout with { SheetWidth = landscape ? longSide : shortSide, SheetHeight = landscape ? shortSide : longSide });
        Try("Turn the sheet", "Swaps the sheet width and height; everything else stays as set.", layout with { SheetWidth = layout.SheetHeight, SheetHeight = layout.SheetWidth });
        Try("One page per sheet", "Places one page on each sheet instead of repeating it.", layout with { Rows = 1, Columns = 1 });
        Try("Fit pages to the cell", "Scales each page to fit its cell; artwork is no longer at 100%.", layout with { Scaling = Scaling.Fit });
        return new("This layout cannot be built", cause,
            fixes.Count == 0 ? "No single change to paper, repeat or scaling builds it. Review the page size, margins and mode." : "Preview a proposal before applying it; each one imposes these pages as listed.",
            [.. fixes], Field(cause));
    }

    /// <summary>The input for a margin, bleed or repeat named in the cause; other causes name none.</summary>
    static string? Field(string cause) =>
        cause.Contains("bottom margin", StringComparison.OrdinalIgnoreCase) ? "BottomInput" :
        cause.Contains("top margin", StringComparison.OrdinalIgnoreCase) ? "TopInput" :
        cause.Contains("bleed", StringComparison.OrdinalIgnoreCase) ? "BleedInput" :
        cause.Contains("rows", StringComparison.OrdinalIgnoreCase) ? "RowsInput" :
        cause.Contains("columns", StringComparison.OrdinalIgnoreCase) ? "ColumnsInput" : null;

    static string Mm(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
}
