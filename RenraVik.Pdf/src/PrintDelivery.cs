/*
 * Builds print-shop deliveries in three ways: the working PDF bytes untouched, a rebuilt
 * page-by-page copy, or an imposed renravik export. Each mode runs preflight inspection on the
 * source and, where the bytes change, on the produced PDF. Every mode wraps the bytes, both
 * reports and the layout in one delivery record. When fonts are required, the options are adjusted
 * before any check runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenraVik.Core;

namespace RenraVik.Pdf;

public sealed record PrinterDelivery(
    byte[] Pdf, PrintCheckReport SourceChecks, PrintCheckReport OutputChecks, LayoutPlan Plan)
{
    /// <summary>
    /// Collects every item that did not pass from both reports, leaving out items titled as skipped
    /// by the selection.
    /// </summary>
    public IEnumerable<PrintCheck> Issues => SourceChecks.Items.Concat(OutputChecks.Items)
        .Where(i => i.Outcome != CheckOutcome.Pass && i.Title != "Skipped by your selection");
    public bool HasErrors => Issues.Any(i => i.Outcome == CheckOutcome.Error);
}

public static class PrintDelivery
{
    public static PrinterDelivery PrepareSourceReader(
        PdfJob source, LayoutPlan layout, PrintCheckOptions checks, bool requireFonts = true)
    {
        // A null selection already enables every group, so "Fonts" is only appended to an explicit
        // list; Distinct keeps it from appearing twice.
        if (requireFonts) checks = checks with
        {
            RequireEmbeddedFonts = true,
            Selected = checks.Selected == null ? null : checks.Selected.Append("Fonts").Distinct().ToArray()
        };
        var bytes = source.SourceBytes();
        var sourceChecks = PrintInspection.Check(source, checks);
        var item = new PrintCheck(CheckOutcome.NotChecked, "Existing document structure retained",
            "This reading copy keeps the complete working PDF bytes, including existing tags, reading order, navigation, metadata, attachments and document actions when present. It does not repair or certify accessibility, remove hidden information, apply imposition or alter document properties/security. Review tagged reading order and test assistive-technology reading before accessible delivery. This mode is not sanitization.")
        { Group = "Reading & accessibility" };
        // The not-checked note goes first, so it leads the report ahead of the inspection results.
        sourceChecks = sourceChecks with { Items = new[] { item }.Concat(sourceChecks.Items).ToArray() };
        // The bytes are returned unchanged, so the one source report also serves as the output
        // report.
        return new PrinterDelivery(bytes, sourceChecks, sourceChecks, layout);
    }

    public static PrinterDelivery PrepareReader(
        PdfJob source, LayoutPlan layout, PrintCheckOptions checks, bool requireFonts = true)
    {
        if (requireFonts) checks = checks with
        {
            RequireEmbeddedFonts = true,
            Selected = checks.Selected == null ? null : checks.Selected.Append("Fonts").Distinct().ToArray()
        };
        using var inStream = new MemoryStream(source.SourceBytes());
        // Import mode is what allows the pages to be copied into the new document.
        using var document = PdfReader.Open(inStream, PdfDocumentOpenMode.Import);
        // Following PdfSharp's version numbering, the output is at least PDF 1.7, or higher if the
        // source is newer.
        using var output = new PdfDocument { Version = Math.Max(17, document.Version) };
        foreach (PdfPage page in document.Pages) DocumentTools.CopyPage(output, page);
        DocumentNavigation.CopySupportedMap(document, output);
        using var stream = new MemoryStream();
        output.Save(stream, false);
        var bytes = stream.ToArray();
        var outputJob = PdfJob.FromBytes(bytes, source.SourcePath);
        // The source and the rebuilt bytes are inspected with the same options, so the two reports
        // can be compared item by item.
        var sourceChecks = PrintInspection.Check(source, checks);
        var outputChecks = PrintInspection.Check(outputJob, checks);
        // The structure-tree check reads the source catalog, because copying pages does not carry
        // the tag tree into the output.
        if (document.Internals.Catalog.Elements.ContainsKey("/StructTreeRoot"))
        {
            var warning = new PrintCheck(CheckOutcome.Warning, "Existing accessibility tags are not retained",
                "This mode reconstructs the source page order and supported navigation, dropping semantic structure tags. Choose Reading PDF · keep existing tags to retain the complete working PDF instead. Page order and semantic reading order are different; this output is not an accessible tagged copy.")
            { Group = "Reading & accessibility" };
            outputChecks = outputChecks with { Items = new[] { warning }.Concat(outputChecks.Items).ToArray() };
        }
        return new PrinterDelivery(bytes, sourceChecks, outputChecks, layout);
    }

    public static PrinterDelivery Prepare(
        PdfJob source, LayoutSettings settings, PrintCheckOptions checks, bool requireFonts = true)
    {
        if (requireFonts) checks = checks with
        {
            RequireEmbeddedFonts = true,
            Selected = checks.Selected == null ? null : checks.Selected.Append("Fonts").Distinct().ToArray()
        };
        // Layout info is always switched off for printer output, whatever the caller passed.
        LayoutPlan plan = Imposer.Create(source.Pages, settings with { IncludeLayoutInfo = false });
        // The source is checked against the plan's resolved settings, not the caller's raw
        // settings.
        var sourceReport = PrintInspection.Check(source, checks, plan.Settings);
        byte[] bytes = source.Export(plan);
        var output = PdfJob.FromBytes(bytes, Path.Combine(
            Path.GetDirectoryName(source.SourcePath)!, "printer-output-inspection.pdf"));
        // The output report expects exactly one page per sheet and skips bleed and first-trim
        // matching. It keeps only the five listed groups that the caller's options enable. For
        // example, if the selection is {"Lines","Page boxes"} and fonts are required, the groups
        // checked are Fonts and Lines.
        var outputChecks = checks with
        {
            Bleed = 0,
            ExpectedPages = plan.Sheets.Count,
            MatchFirstTrim = false,
            Selected = new[] { "Fonts", "Images / DPI", "Lines", "Overprint", "Colour / standards" }.Where(checks.Enabled).ToArray()
        };
        return new PrinterDelivery(bytes, sourceReport, PrintInspection.Check(output, outputChecks), plan);
    }
}

public record PrintCheck(CheckOutcome Outcome, string Title, string Detail, int? Page = null, PageRectangle? Area = null,
    string Tool = "")
{
    /// <summary>
    /// Checks that set no group are reported under page boxes.
    /// </summary>
    public string Group { get; init; } = "Page boxes";
}
public record PrintCheckOptions(double Bleed = 3, bool MatchFirstTrim = false, int ExpectedPages = 0)
{
    /// <summary>
    /// Defaults: 300 DPI for images and 0.25 pt for the thinnest line.
    /// </summary>
    public double MinimumDpi { get; init; } = 300;
    public double MinimumLinePt { get; init; } = 0.25;
    public bool RequireEmbeddedFonts { get; init; }
    public string[]? Selected { get; init; }
    public bool Enabled(string group) => Selected == null || Selected.Contains(group);
}
public record PrintCheckReport(
    string SourceSha256, DateTime CheckedUtc, PrintCheckOptions Options, PrintCheck[] Items, LayoutSettings? Layout = null)
{
    /// <summary>
    /// Counts each outcome separately, giving text such as "1 problems · 2 warnings · 5 passed · 0
    /// not checked".
    /// </summary>
    public string Summary => $"{Items.Count(i => i.Outcome == CheckOutcome.Error)} problems · " +
        $"{Items.Count(i => i.Outcome == CheckOutcome.Warning)} warnings · " +
        $"{Items.Count(i => i.Outcome == CheckOutcome.Pass)} passed · {Items.Count(i => i.Outcome == CheckOutcome.NotChecked)} not checked";
}
