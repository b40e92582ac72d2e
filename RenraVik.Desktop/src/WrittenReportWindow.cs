/*
 * Source and output reports: WrittenReport inspects one exact PDF (print checks, page labels,
 * applied steps, embedded production record) and writes the findings as text and as a PDF;
 * WrittenReportWindow shows the source report and, once written output exists, the output report.
 */
using System.Text;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal static class WrittenReport
{
    /// <summary>
    /// The report text is built in sections (header, print checks, unchecked groups, page labels,
    /// applied steps, embedded record). The same text is then rendered as a PDF, and both are
    /// returned together with the inspected hash and the creation time.
    /// </summary>
    internal static WrittenReportResult Create(PdfJob inspected, string title, PrintCheckOptions options, LayoutSettings? layout, ToolRequest[]? commands, PdfJob? original = null, string? relatedSha256 = null)
    {
        // The time is taken once in UTC and printed in the "u" universal sortable format; the same
        // value is stored in the result.
        var created = DateTime.UtcNow;
        var text = new StringBuilder();
        text.AppendLine(title).AppendLine($"Inspected PDF SHA-256: {inspected.Sha256}").AppendLine($"Pages: {inspected.Pages.Count} · created {created:u}");
        if (original != null) text.AppendLine($"Original source SHA-256: {original.Sha256}");
        if (relatedSha256 != null) text.AppendLine($"Related source SHA-256: {relatedSha256}");
        if (layout != null) text.AppendLine($"Layout: {layout.Mode}, sheet {layout.SheetWidth:0.##} × {layout.SheetHeight:0.##} mm");
        var report = PrintInspection.Check(inspected, options, layout);
        text.AppendLine().AppendLine("PRINT CHECKS · " + report.Summary);
        // Each finding becomes one line with its outcome name upper-cased; the page suffix appears
        // only when Page holds a value, for example "… · Title (page 3) — detail".
        foreach (var item in report.Items) text.AppendLine($"{item.Outcome.ToString().ToUpperInvariant()}: {item.Group} · {item.Title}{(item.Page is int p ? $" (page {p})" : "")} — {item.Detail}");
        // Every group that the options disable is named, so the report states what it did not
        // examine.
        foreach (var group in PrintInspection.Groups.Where(g => !options.Enabled(g))) text.AppendLine("NOT CHECKED: " + group);
        var navigation = DocumentNavigation.Inspect(inspected, default, false);
        // Unsupported page labels take precedence: labels are listed only when they are present
        // and none are unsupported.
        if (navigation.UnsupportedPageLabels > 0) text.AppendLine().AppendLine("PAGE LABELS: styled, sparse or nested page labels are present; they are reported, not interpreted.");
        else if (navigation.PageLabelsPresent) text.AppendLine().AppendLine("PAGE LABELS: " + string.Join(", ", navigation.PageLabels));
        // A null or empty command list leaves out the APPLIED STEPS section.
        if (commands is { Length: > 0 })
        {
            text.AppendLine().AppendLine("APPLIED STEPS");
            // Numbers print with up to three decimals, so A = 1.5 and B = 0 give "1.5 0"; TrimEnd
            // drops the trailing spaces left when Text and File are empty.
            foreach (var c in commands) text.AppendLine($"{c.Kind} · pages {c.Range} · {c.A:0.###} {c.B:0.###} {c.C:0.###} {c.D:0.###} {c.Text} {c.File}".TrimEnd());
        }
        // The source bytes are parsed again in import mode only to read the catalog's
        // /RenraVikLayout string; it is appended only when it is a non-empty string.
        using (var stream = new MemoryStream(inspected.SourceBytes()))
        using (var pdf = PdfReader.Open(stream, PdfDocumentOpenMode.Import))
            if (pdf.Internals.Catalog.Elements.GetString("/RenraVikLayout") is { Length: > 0 } record)
                text.AppendLine().AppendLine("EMBEDDED PRODUCTION RECORD").AppendLine(record);
        return new WrittenReportResult(title, text.ToString(), Pdf(title, text.ToString()), inspected.Sha256, created);
    }

    static byte[] Pdf(string title, string text)
    {
        // The font is ensured before the XFont below names it.
        DocumentTools.EnsureFont();
        using var document = new PdfDocument(); document.Info.Title = title;
        // Sizes are in points: a 40 pt margin and an 11 pt line pitch.
        var font = new XFont("RenraVik Sans", 8.5); const double margin = 40, line = 11;
        XGraphics? g = null; double y = 0; PdfPage? page = null;
        // Carriage returns are removed so CRLF text splits cleanly on newlines. Lines longer than
        // 110 characters are cut into chunks, so a 250-character line gives 110, 110 and 30. An
        // empty line becomes one blank line, because chunking an empty string would yield nothing.
        foreach (var raw in text.Replace("\r", "").Split('\n'))
            foreach (var part in raw.Length == 0 ? [""] : raw.Chunk(110).Select(c => new string(c)))
            {
                // A new page starts on the first line or once y passes the page height minus the
                // margin. On an 842 pt page, lines fall at y = 40, 51, …, 799, which is 70 lines,
                // and the line at y = 810 opens the next page.
                if (g == null || y > page!.Height.Point - margin) { g?.Dispose(); page = document.AddPage(); g = XGraphics.FromPdfPage(page); y = margin; }
                g.DrawString(part, font, XBrushes.Black, new XPoint(margin, y)); y += line;
            }
        // The last page's graphics is disposed before saving, as each earlier one was when its
        // page filled.
        g?.Dispose();
        // Passing false leaves the memory stream open, so ToArray can still read it after Save.
        using var output = new MemoryStream(); document.Save(output, false); return output.ToArray();
    }
}

internal sealed class WrittenReportWindow : Window
{
    readonly PdfJob source; readonly PdfJob? original; readonly ToolRequest[]? commands; readonly LayoutSettings layout; readonly PrintCheckOptions options;
    readonly TextBox text = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontFamily = new System.Windows.Media.FontFamily("Consolas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// The path of the written PDF: it comes from the constructor and is replaced whenever a
    /// written PDF is chosen.
    /// </summary>
    string? output;
    /// <summary>
    /// Counts started inspections, so that only the latest one may show its result.
    /// </summary>
    int generation;

    /// <summary>
    /// Holds the report currently shown; saving a report PDF uses it.
    /// </summary>
    internal WrittenReportResult? Result { get; private set; }

    internal WrittenReportWindow(MainWindow host, PdfJob source, PdfJob? original, ToolRequest[]? commands, LayoutSettings layout, PrintCheckOptions options, string? output)
    {
        this.source = source; this.original = original; this.commands = commands; this.layout = layout; this.options = options; this.output = output;
        Owner = host; Title = "Source and output reports"; Width = 900; Height = 720; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(12) }; Content = root;
        var bar = new WrapPanel(); DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
        Add(bar, "Source report", () => InspectAsync(1, null));
        // With no output path the throw happens inside the click action, so Add shows the message
        // in the status line.
        Add(bar, "Output report", () => InspectAsync(2, this.output ?? throw new LayoutException("Write the output first, or choose a written PDF.")));
        // The chosen path is stored in output before inspecting, so a later Output report uses the
        // same file; cancelling the dialog does nothing.
        Add(bar, "Choose written PDF…", () => { var open = new OpenFileDialog { Filter = "PDF|*.pdf" }; return open.ShowDialog(this) == true ? InspectAsync(2, this.output = open.FileName) : Task.CompletedTask; });
        // An existing file is refused by SaveNew, and that refusal appears in the status line
        // through Add.
        Add(bar, "Save report PDF…", () => { var save = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = "report.pdf" }; if (save.ShowDialog(this) == true) SaveNew(save.FileName, (Result ?? throw new LayoutException("Prepare a report first.")).Pdf); return Task.CompletedTask; });
        DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status); root.Children.Add(text);
        // The source report runs on load only if no inspection has started yet; this handler has
        // its own catch because it does not go through Add.
        Loaded += async (_, _) => { try { if (generation == 0) await InspectAsync(1, null); } catch (Exception ex) { status.Text = ex.Message; } };
    }

    /// <summary>
    /// Every button made here sends any exception from its action to the status line.
    /// </summary>
    void Add(Panel panel, string caption, Func<Task> action)
    {
        var button = new Button { Content = caption, MinHeight = 30, Margin = new Thickness(0, 0, 8, 6), Padding = new Thickness(8, 2, 8, 2) };
        button.Click += async (_, _) => { try { await action(); } catch (Exception ex) { status.Text = ex.Message; } };
        panel.Children.Add(button);
    }

    /// <summary>Kind 1 reports the working source; kind 2 the written PDF at path, read from disk.</summary>
    internal async Task InspectAsync(int kind, string? path)
    {
        // The generation is captured after incrementing. For example, if a source report starts as
        // generation 1 and an output report then starts as 2, the source report finishing later
        // sees 1 ≠ 2 and is discarded.
        status.Text = "Inspecting…"; var mine = ++generation;
        var result = kind == 2
            ? await Task.Run(() => WrittenReport.Create(PdfJob.Open(path!), "Written output", options with { Bleed = 0, MatchFirstTrim = false, ExpectedPages = 0 }, null, commands, source))
            : await Task.Run(() => WrittenReport.Create(source, "Working source", options, layout, commands, original));
        if (mine != generation) return;
        // Only the latest inspection reaches this point; it replaces Result and the shown text.
        Result = result; text.Text = result.Text; status.Text = result.Title + " ready. Nothing was changed.";
    }

    /// <summary>Writes a report to a new file; an existing file is never replaced.</summary>
    internal static void SaveNew(string path, byte[] pdf)
    {
        // CreateNew throws if the file exists, and sharing nothing keeps other openers out while
        // the bytes are written.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        // Flush(true) pushes the bytes through to the disk before the stream is closed.
        stream.Write(pdf); stream.Flush(true);
    }
}
