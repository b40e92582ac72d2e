/*
 * Named extraction batch: several named page ranges of one source are prepared together by
 * NamedPageExtraction, reviewed, and published as a new folder of PDFs with manifests. Plans
 * (.pageextract.json) reopen only against the same source; range edits have Undo/Redo.
 */
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed class NamedExtractionWindow : Window
{
    /// <summary>
    /// One editable grid row. The grid generates its Name and Pages columns from these two
    /// properties.
    /// </summary>
    sealed class RangeRow { public string Name { get; set; } = ""; public string Pages { get; set; } = ""; }

    /// <summary>
    /// Each example gives the page count of a generated sample and its page ranges, in order.
    /// ExampleForCheck turns them into requests named part-1, part-2 and so on.
    /// </summary>
    static readonly (int Pages, string[] Ranges)[] Examples = [(12, ["1", "2-6", "7-11", "12"]), (24, ["1-4", "5-10", "11-16", "17-20"]), (16, ["1-4", "5-8", "9-12", "13-16"])];
    static string PatternFile => Path.Combine(ProductContext.DataRoot, "named-extraction-pattern.txt");
    /// <summary>
    /// render turns a job and a zero-based page index into a preview image. autoSave decides
    /// whether the naming pattern is read from PatternFile when the window opens and written back
    /// when it closes.
    /// </summary>
    readonly Func<PdfJob, int, Task<BitmapSource>> render; readonly bool autoSave;
    readonly List<RangeRow> rows = [];
    readonly DataGrid grid = new() { AutoGenerateColumns = true, CanUserAddRows = true, MinHeight = 180 }, parts = new() { AutoGenerateColumns = true, IsReadOnly = true, MinHeight = 120 };
    readonly TextBox pattern = new() { Text = "{name}-{n:000}.pdf" };
    readonly Image image = new();
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Both stacks hold whole specification snapshots (the pattern plus every row), not single cell
    /// changes.
    /// </summary>
    readonly Stack<NamedPageExtraction.Specification> undo = new(), redo = new();
    /// <summary>
    /// Not readonly: the Example buttons replace it with a generated sample. Plan loads and saves
    /// are checked against its Sha256.
    /// </summary>
    PdfJob source;

    /// <summary>
    /// Reset by pattern edits, cell edits and Show, so Save asks for a new Prepare after any of
    /// these.
    /// </summary>
    internal NamedPageExtraction.Plan? Prepared { get; private set; }
    /// <summary>
    /// Holds the message of the last failed Prepare; a successful Prepare clears it.
    /// </summary>
    internal string? ErrorForCheck { get; private set; }

    internal NamedExtractionWindow(Window? owner, Func<PdfJob> job, bool autoSave, Func<PdfJob, int, Task<BitmapSource>> render)
    {
        this.render = render; this.autoSave = autoSave; source = job();
        Owner = owner; Title = "Named extraction batch"; Width = 1100; Height = 740; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The stored pattern replaces the default only in autoSave mode and only when the file
        // exists.
        if (autoSave && File.Exists(PatternFile)) pattern.Text = File.ReadAllText(PatternFile);
        var root = new DockPanel { Margin = new Thickness(12) }; Content = root;
        var bar = new WrapPanel(); DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
        // The returned task is discarded. Failures inside PrepareForCheck's try block are written
        // to status by that method itself.
        Add(bar, "Prepare", () => _ = PrepareForCheck());
        Add(bar, "Save batch…", Save);
        // OpenSpecification receives the current source hash, and LoadForCheck checks it again. An
        // invalid or foreign plan throws, and Add's handler shows the message.
        Add(bar, "Open plan…", () => { var open = new OpenFileDialog { Filter = "Extraction plan|*.pageextract.json" }; if (open.ShowDialog(this) == true) LoadForCheck(NamedPageExtraction.OpenSpecification(open.FileName, source.Sha256)); });
        Add(bar, "Save plan…", () => { var save = new SaveFileDialog { Filter = "Extraction plan|*.pageextract.json" }; if (save.ShowDialog(this) == true) NamedPageExtraction.SaveSpecification(save.FileName, SpecForCheck()); });
        Add(bar, "Undo", UndoForCheck); Add(bar, "Redo", RedoForCheck);
        // index copies i so that each button's lambda keeps its own example number. Without the
        // copy, every button would see the loop variable's final value.
        for (int i = 0; i < Examples.Length; i++) { int index = i; Add(bar, $"Example {i + 1}", () => _ = ExampleForCheck(index)); }
        Add(bar, "Help", HelpForCheck);
        var left = new StackPanel { Width = 360, Margin = new Thickness(0, 0, 12, 0) }; DockPanel.SetDock(left, Dock.Left); root.Children.Add(left);
        left.Children.Add(new TextBlock { Text = "File naming pattern ({name}, {n:000})" }); left.Children.Add(pattern);
        left.Children.Add(grid); left.Children.Add(parts); left.Children.Add(status);
        root.Children.Add(new ScrollViewer { Content = image });
        grid.ItemsSource = rows;
        pattern.TextChanged += (_, _) => Prepared = null;
        // Each finished cell edit does three things: it pushes a snapshot on undo, empties redo
        // because a new edit ends the redo chain, and drops the prepared plan.
        grid.CellEditEnding += (_, _) => { undo.Push(SpecForCheck()); redo.Clear(); Prepared = null; };
        // An IOException while writing the pattern is swallowed, so closing the window does not
        // fail on it.
        Closed += (_, _) => { if (autoSave) try { File.WriteAllText(PatternFile, pattern.Text); } catch (IOException) { } };
        status.Text = $"{source.Pages.Count} pages in {Path.GetFileName(source.SourcePath)}.";
    }

    void Add(Panel panel, string text, Action action)
    {
        var button = new Button { Content = text, MinHeight = 30, Margin = new Thickness(6, 0, 0, 6), Padding = new Thickness(8, 2, 8, 2) };
        // An exception from any toolbar action ends up as the status text instead of escaping the
        // click handler.
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { status.Text = ex.Message; } };
        panel.Children.Add(button);
    }

    internal NamedPageExtraction.Specification SpecForCheck()
    {
        // The pending cell edit is committed first, so text still being typed is included in the
        // snapshot.
        grid.CommitEdit();
        // Builds a version 1 specification. The pattern, names and page texts are trimmed, so "
        // 2-6 " is stored as "2-6".
        return new(1, source.Sha256, pattern.Text.Trim(), rows.Select(r => new NamedPageExtraction.Request(r.Name.Trim(), r.Pages.Trim())).ToArray());
    }

    void Show(NamedPageExtraction.Specification spec)
    {
        // The list is refilled in place because grid.ItemsSource points at this same list.
        // Items.Refresh then makes the grid redraw it.
        pattern.Text = spec.Pattern; rows.Clear(); rows.AddRange(spec.Requests.Select(r => new RangeRow { Name = r.Name, Pages = r.Pages }));
        // Showing any draft invalidates the prepared plan and empties the output list.
        grid.Items.Refresh(); Prepared = null; parts.ItemsSource = null;
    }

    /// <summary>Replaces the draft with a complete plan for this exact source; a rejected plan leaves the draft as it was.</summary>
    internal void LoadForCheck(NamedPageExtraction.Specification spec)
    {
        NamedPageExtraction.ValidateSpecification(spec);
        // The comparison ignores letter case, so the same digest matches whether its letters are
        // upper or lower case.
        if (!spec.SourceSha256.Equals(source.Sha256, StringComparison.OrdinalIgnoreCase)) throw new LayoutException("This extraction plan belongs to another source PDF.");
        // The current draft is pushed on undo before it is replaced, so Undo returns to it. A plan
        // that fails either check above leaves the draft and both stacks untouched.
        undo.Push(SpecForCheck()); redo.Clear(); Show(spec);
    }

    /// <summary>
    /// Does nothing when undo is empty. Otherwise the current draft goes to redo before the
    /// previous snapshot is shown; Redo mirrors this, so alternating the two walks over the same
    /// snapshots.
    /// </summary>
    internal void UndoForCheck() { if (undo.Count == 0) return; redo.Push(SpecForCheck()); Show(undo.Pop()); }

    internal void RedoForCheck() { if (redo.Count == 0) return; undo.Push(SpecForCheck()); Show(redo.Pop()); }

    internal async Task PrepareForCheck()
    {
        // The spec and source are captured before the await, so an Example click during
        // preparation does not change what this run uses.
        var spec = SpecForCheck(); var current = source;
        try
        {
            // Preparation runs on a worker thread. The lines after the await update the controls
            // with its result.
            Prepared = await Task.Run(() => NamedPageExtraction.Prepare(current, spec.Requests, spec.Pattern));
            ErrorForCheck = null; parts.ItemsSource = Prepared.Parts;
            // The preview shows the first page of part 1, read back from the plan; Parts[0]
            // supplies the file name. An empty Parts list throws here, and the catch below reports
            // it.
            image.Source = await render(PdfJob.FromBytes(Prepared.ReadPart(1), Prepared.Parts[0].File), 0);
            status.Text = $"{Prepared.Parts.Count} outputs, {Prepared.Parts.Sum(p => p.PageCount)} pages. Review, then save the batch.";
        }
        catch (Exception ex) { Prepared = null; ErrorForCheck = status.Text = ex.Message; }
    }

    internal async Task ExampleForCheck(int index)
    {
        var (pages, ranges) = Examples[index];
        // The generated sample replaces source for this window only; the job that was passed in is
        // not touched.
        source = DocumentTools.Sample(pages, 210, 297, $"example-{index + 1}.pdf");
        // The old history refers to the previous source, so both stacks are cleared.
        undo.Clear(); redo.Clear();
        // For example 1 this builds part-1 "1", part-2 "2-6", part-3 "7-11" and part-4 "12", using
        // the default pattern.
        Show(new(1, source.Sha256, "{name}-{n:000}.pdf", ranges.Select((r, i) => new NamedPageExtraction.Request($"part-{i + 1}", r)).ToArray()));
        image.Source = await render(source, 0);
        status.Text = $"Example {index + 1}: {pages} generated pages. The open job is unchanged.";
    }

    void Save()
    {
        // Saving needs a plan from Prepare that has not been reset by a later edit.
        var plan = Prepared ?? throw new LayoutException("Prepare and review the outputs first.");
        var parent = new OpenFolderDialog { Title = "Choose where the new output folder goes" };
        if (parent.ShowDialog(this) != true) return;
        // The new folder is created under the chosen parent, named with the local time to the
        // second. The source hash is passed along with the plan.
        var folder = NamedPageExtraction.Save(plan, source.Sha256, parent.FolderName, $"extraction-{DateTime.Now:yyyyMMdd-HHmmss}");
        status.Text = "Saved to " + folder;
    }

    internal void HelpForCheck() => new Window { Owner = this, Title = "Named extraction help", Width = 620, Height = 520, Content = new ScrollViewer { Content = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12), Text = ExtractionGuide.Text() } } }.Show();
}
