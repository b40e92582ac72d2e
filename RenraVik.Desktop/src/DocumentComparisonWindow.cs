/*
 * PDF comparison: the current job (left) against a second PDF (right), paired page by page
 * (DocumentComparisonRow), compared by the packaged helper (DocumentComparisonWorker) and shown
 * side by side; the report export is registered output.
 */
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using static RenraVik.App.DocumentComparisonLanguage;

namespace RenraVik.App;

/// <summary>
/// Each toolbar action runs through Run, and the task of the latest click is kept in operation.
/// Sources, pairs and review are reset together whenever the compared documents change.
/// </summary>
internal sealed class DocumentComparisonWindow : Window
{
    /// <summary>
    /// render takes a job, a zero-based page index and a number (600 here) and returns a bitmap.
    /// requireExport runs first in Export, and if it throws, no report is written.
    /// </summary>
    readonly Func<PdfJob> job; readonly Func<PdfJob, int, uint, Task<BitmapSource>> render; readonly Action requireExport; readonly string profile, examples;
    /// <summary>
    /// Backs pairGrid. Page numbers are held as text so that a blank cell can mean "no page on this
    /// side".
    /// </summary>
    readonly List<DocumentComparisonRow> pairs = [];
    /// <summary>
    /// The pair grid is editable and lets the operator add rows. The results grid is read-only and
    /// shows review.Pages.
    /// </summary>
    readonly DataGrid pairGrid = new() { AutoGenerateColumns = true, CanUserAddRows = true, MinWidth = 260 }, results = new() { AutoGenerateColumns = true, IsReadOnly = true, MinHeight = 140 };
    readonly Image left = new(), right = new();
    /// <summary>
    /// The threshold is parsed again on each Options call, so text that is not a number throws when
    /// a comparison is run or saved.
    /// </summary>
    readonly TextBox threshold = new() { Text = "24", MinWidth = 50 };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    readonly Button export;
    PdfJob? leftSource, rightSource;
    /// <summary>
    /// This stays null until Compare finishes and is cleared by SetSources, so an export always
    /// uses a comparison of the current pair.
    /// </summary>
    DocumentComparison.Review? review;
    /// <summary>
    /// It starts completed, so awaiting it before any click returns at once.
    /// </summary>
    Task operation = Task.CompletedTask;

    internal DocumentComparisonWindow(Window owner, Func<PdfJob> job, Func<PdfJob, int, uint, Task<BitmapSource>> render, Action requireExport, Action<Window> feedback, string profile, string examples, bool autoSave, bool testing)
    {
        this.job = job; this.render = render; this.requireExport = requireExport; this.profile = profile; this.examples = examples;
        Owner = owner; Title = Text("PDF comparison"); Width = 1200; Height = 800; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The profile folder is created so the save dialog's initial directory exists.
        Directory.CreateDirectory(profile);
        var root = new DockPanel { Margin = new Thickness(12) }; Content = root;
        var bar = new WrapPanel(); DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
        // The current job becomes the left side, and any right PDF already open is kept.
        Add(bar, Text("Use current PDF as left"), () => { SetSources(job(), rightSource); return Task.CompletedTask; });
        // If no left side was chosen, the current job is used. When the examples folder is
        // missing, the initial directory is left empty.
        Add(bar, Text("Open right PDF…"), () => { var open = new OpenFileDialog { Filter = "PDF|*.pdf", InitialDirectory = Directory.Exists(examples) ? examples : "" }; if (open.ShowDialog(this) == true) SetSources(leftSource ?? job(), PdfJob.Open(open.FileName)); return Task.CompletedTask; });
        bar.Children.Add(new TextBlock { Text = Text("Threshold"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) }); bar.Children.Add(threshold);
        Add(bar, Text("Compare"), Compare);
        Add(bar, Text("Save comparison…"), () => { Save(); return Task.CompletedTask; });
        // The export button is kept so VerifyExportDenied can click it from code.
        export = Add(bar, Text("Export report…"), () => { Export(null); return Task.CompletedTask; });
        Add(bar, Text("Help"), () => { MessageBox.Show(this, Help(), Title); return Task.CompletedTask; });
        Add(bar, "If it only did…", () => { feedback(this); return Task.CompletedTask; });
        // The status line is docked before the results, so it sits below them. The image pair is
        // added last and fills the space left over.
        DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(status);
        DockPanel.SetDock(results, Dock.Bottom); root.Children.Add(results);
        DockPanel.SetDock(pairGrid, Dock.Left); root.Children.Add(pairGrid);
        var images = new UniformGrid { Columns = 2 }; images.Children.Add(left); images.Children.Add(right); root.Children.Add(images);
        pairGrid.ItemsSource = pairs;
        // Selecting a result previews its pair. Rows that are not PageResult are ignored.
        results.SelectionChanged += async (_, _) => { if (results.SelectedItem is DocumentComparison.PageResult page) await Preview(page.Pair); };
    }

    Button Add(Panel panel, string text, Func<Task> action)
    {
        var button = new Button { Content = text, MinHeight = 30, Margin = new Thickness(6, 0, 0, 6), Padding = new Thickness(8, 2, 8, 2) };
        // Each click replaces operation with its own Run task. Earlier tasks are not awaited here.
        button.Click += (_, _) => operation = Run(action);
        panel.Children.Add(button); return button;
    }

    /// <summary>
    /// The error message goes to the status line. The exception is rethrown so that anything
    /// awaiting operation sees the fault.
    /// </summary>
    async Task Run(Func<Task> action) { try { await action(); } catch (Exception ex) { status.Text = ex.Message; throw; } }

    void SetSources(PdfJob l, PdfJob? r)
    {
        // Changing either source clears the review, the results and the pairs, so results from
        // other documents cannot be exported.
        leftSource = l; rightSource = r; review = null; results.ItemsSource = null; pairs.Clear();
        // A side with no page becomes an empty string, which Pairs reads back as null.
        if (r != null) pairs.AddRange(DocumentComparison.IndexPairs(l, r).Select(p => new DocumentComparisonRow { LeftPage = p.Left?.ToString() ?? "", RightPage = p.Right?.ToString() ?? "" }));
        // List<T> raises no change notifications, so the grid has to be refreshed by hand.
        pairGrid.Items.Refresh();
        // For example, ten left pages and twelve right pages show "10 / 12 pages paired by number.
        // Edit the pairs, then compare."
        status.Text = r == null ? Text("Open the right PDF to compare.") : $"{l.Pages.Count} / {r.Pages.Count} " + Text("pages paired by number. Edit the pairs, then compare.");
    }

    DocumentComparison.Pair[] Pairs()
    {
        // A blank or whitespace cell means no page on that side. Any other text must parse as an
        // integer, or int.Parse throws.
        static int? Page(string s) => string.IsNullOrWhiteSpace(s) ? null : int.Parse(s);
        // CommitEdit runs first so that a cell still being edited reaches pairs before the rows
        // are read.
        pairGrid.CommitEdit(); return pairs.Select(p => new DocumentComparison.Pair(Page(p.LeftPage), Page(p.RightPage), p.Note)).ToArray();
    }

    DocumentComparison.Options Options() => new(Threshold: int.Parse(threshold.Text));

    (PdfJob, PdfJob) Sources() => (leftSource ?? throw new LayoutException(Text("Choose the left PDF.")), rightSource ?? throw new LayoutException(Text("Open the right PDF to compare.")));

    async Task Compare()
    {
        // Sources throws a LayoutException if either side is still missing.
        var (l, r) = Sources();
        status.Text = Text("Comparing…");
        review = await DocumentComparisonWorker.Prepare(l, r, Options(), Pairs());
        results.ItemsSource = review.Pages;
        // The findings are shown one per line. When there are none, the count is shown instead,
        // for example "5 page pairs compared."
        status.Text = string.Join("\n", review.Findings.DefaultIfEmpty($"{review.Pages.Length} " + Text("page pairs compared.")));
    }

    async Task Preview(DocumentComparison.Pair pair)
    {
        var (l, r) = Sources();
        // Pair numbers are 1-based and render takes an index, so page 3 is rendered as index 2. A
        // side with no page clears its image.
        left.Source = pair.Left is int a ? await render(l, a - 1, 600) : null;
        right.Source = pair.Right is int b ? await render(r, b - 1, 600) : null;
    }

    void Save()
    {
        var (l, r) = Sources();
        var save = new SaveFileDialog { Filter = "PDF comparison|*.pdfcomparison", InitialDirectory = profile };
        // The file stores the sources, options and pairs, not the review. A cancelled dialog
        // writes nothing.
        if (save.ShowDialog(this) == true) DocumentComparison.Save(save.FileName, l, r, Options(), Pairs());
    }

    void Export(string? path)
    {
        // The export permission is checked before the review, so an export that is not allowed
        // fails even when a review exists.
        requireExport();
        var current = review ?? throw new LayoutException(Text("Compare first, then review the result before export."));
        // A null path asks for a file, and cancelling returns without exporting. Verify passes a
        // path so no dialog opens.
        if (path == null) { var save = new SaveFileDialog { Filter = "HTML|*.html|CSV|*.csv|Excel|*.xlsx" }; if (save.ShowDialog(this) != true) return; path = save.FileName; }
        DocumentComparisonReports.Export(path, current);
        status.Text = Text("Report saved. The compared PDFs are unchanged.");
    }

    internal async Task<bool> VerifyExportDenied()
    {
        // Raising Click goes through the handler from Add, so operation holds the export attempt
        // that is awaited next.
        export.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // Only LayoutException is swallowed. Any other exception propagates to the caller.
        try { await operation; } catch (LayoutException) { }
        // The result is true only when the status mentions Registration and no review exists.
        return status.Text.Contains("Registration") && review == null;
    }

    /// <summary>Compares the current job with itself and exports the summary into the folder.</summary>
    internal async Task Verify(string folder)
    {
        // With the current job on both sides, every page is paired with itself.
        SetSources(job(), job());
        await Compare();
        // The check requires exactly one result for each left page.
        if (review!.Pages.Length != leftSource!.Pages.Count) throw new Exception("Every page pair must have a result.");
        // The first pair is rendered on both sides, and both images must then be set.
        await Preview(review.Pages[0].Pair);
        if (left.Source == null || right.Source == null) throw new Exception("Comparison preview did not render.");
        // Save and Export are given explicit paths, so no dialog opens during the check.
        DocumentComparison.Save(Path.Combine(folder, "self.pdfcomparison"), leftSource, rightSource!, Options(), Pairs());
        Export(Path.Combine(folder, "comparison-summary.csv"));
    }
}
