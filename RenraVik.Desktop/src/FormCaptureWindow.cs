/*
 * Form-to-database capture: a capture template is kept in a local SQLite book
 * (FormCaptureDatabase), the current PDF is recognized by the OCR helper into one proposal per
 * page, the operator reviews each proposal's values and commits it; the committed table export is
 * registered output.
 */
using Microsoft.Win32;
using DesktopInterchange;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

/// <summary>
/// Form-to-database capture: a template is saved into a local SQLite book, the current PDF is run
/// through OCR into proposals, the operator edits and ticks each proposal, commits it, and exports
/// the committed table as CSV or XLSX. Every book change goes through Change, which reads the
/// latest book and hands its revision to both the edit function and the database commit, then
/// Refresh rebuilds the template list, proposal list and counts. The window keeps the last book it
/// read or wrote in `book`. Buttons run their work through Busy, so `busy` stays above zero while
/// that work runs, and any exception ends up as status text. Verify runs the same steps unattended:
/// it adds the first example template, recognizes, reviews and commits every proposal that has no
/// issue, then exports.
/// </summary>
internal static class FormCaptureText
{
    internal static string T(string text) => SharedDesktop.DesktopLanguage.Translate(text);
}

internal sealed class FormCaptureWindow : Window
{
    /// <summary>
    /// Editable copy of one draft value for the grid; SaveReview reads Field and Value back as a
    /// dictionary keyed by Field, so two rows with the same Field would make ToDictionary throw.
    /// </summary>
    sealed class ValueRow { public string Field { get; init; } = ""; public string Value { get; set; } = ""; public string Issue { get; init; } = ""; }

    readonly Func<PdfJob> job; readonly Action requireExport;
    readonly FormCaptureDatabase database;
    /// <summary>
    /// The selected index of `examples` is passed straight to FormCaptureExamples.Template when an
    /// example template is added.
    /// </summary>
    readonly ComboBox templates = new() { MinWidth = 240, DisplayMemberPath = nameof(CaptureTemplate.Name) }, examples = new() { ItemsSource = FormCaptureExamples.Names, SelectedIndex = 0 };
    readonly ListBox drafts = new() { MinWidth = 200 };
    readonly DataGrid values = new() { AutoGenerateColumns = true, CanUserAddRows = false };
    readonly CheckBox reviewed = new() { Content = FormCaptureText.T("I reviewed these values against the page"), Margin = new Thickness(0, 6, 0, 0) };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Last book read or committed; Refresh fills the lists from it, and Verify reads drafts and
    /// records from it between steps.
    /// </summary>
    FormCaptureBook book;
    /// <summary>
    /// Count of actions currently running through Busy; Closable is true only at zero.
    /// </summary>
    int busy;

    /// <summary>False while recognition or a database write runs.</summary>
    internal bool Closable => busy == 0;

    internal FormCaptureWindow(Window owner, Func<PdfJob> job, Action requireExport, Action settings, string profile, string version, bool testing)
    {
        this.job = job; this.requireExport = requireExport;
        Owner = owner; Title = FormCaptureText.T("Form-to-database capture") + " " + version; Width = 1100; Height = 720; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The book lives in forms.sqlite inside the given profile folder; the database is disposed
        // when the window closes.
        database = new FormCaptureDatabase(Path.Combine(profile, "forms.sqlite"));
        book = database.Read();
        var root = new DockPanel { Margin = new Thickness(12) }; Content = root;
        var bar = new WrapPanel(); DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
        // Adds the example template chosen in the combo box; only the book changes, and the new
        // template is not selected automatically.
        bar.Children.Add(examples); Add(bar, "Add example template", () => { Change((b, r) => FormCapture.SaveTemplate(b, FormCaptureExamples.Template(examples.SelectedIndex), r)); return Task.CompletedTask; });
        bar.Children.Add(templates); Add(bar, "Recognize current PDF", Propose);
        Add(bar, "Save review", () => { SaveReview(); return Task.CompletedTask; });
        // Commits the selected proposal by Id; Draft() throws "Select a proposal." when none is
        // selected, and that text shows in the status line.
        Add(bar, "Commit to database", () => { Change((b, r) => FormCapture.Commit(b, Draft().Id, r)); return Task.CompletedTask; });
        Add(bar, "Export committed table…", () => { Export(null); return Task.CompletedTask; });
        Add(bar, "Settings", () => { settings(); return Task.CompletedTask; });
        var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom); bottom.Children.Add(reviewed); bottom.Children.Add(status);
        DockPanel.SetDock(drafts, Dock.Left); root.Children.Add(drafts); root.Children.Add(values);
        drafts.DisplayMemberPath = nameof(FormCaptureDraft.Id);
        // Selecting a proposal reloads the grid and the reviewed tick from that draft.
        drafts.SelectionChanged += (_, _) => ShowDraft();
        Closed += (_, _) => database.Dispose();
        Refresh();
    }

    void Add(Panel panel, string text, Func<Task> action)
    {
        var button = new Button { Content = FormCaptureText.T(text), MinHeight = 30, Margin = new Thickness(6, 0, 0, 6), Padding = new Thickness(8, 2, 8, 2) };
        // Any exception from the action, including those raised after an await, is caught here and
        // shown as the status text instead of escaping the click handler.
        button.Click += async (_, _) => { try { await Busy(action); } catch (Exception ex) { status.Text = ex.Message; } };
        panel.Children.Add(button);
    }

    /// <summary>
    /// The counter is restored in finally, so a failing action still lets the window close; nested
    /// calls just count higher.
    /// </summary>
    async Task Busy(Func<Task> action) { busy++; try { await action(); } finally { busy--; } }

    void Change(Func<FormCaptureBook, long, FormCaptureBook> change)
    {
        var current = database.Read();
        // The change function builds the new book from the freshly read one and its revision, and
        // the same revision goes to Commit; the returned book replaces the cached one before the
        // UI is rebuilt.
        book = database.Commit(change(current, current.Revision), current.Revision);
        Refresh();
    }

    void Refresh()
    {
        var selected = templates.SelectedIndex;
        // Keeps the previous template index when possible: with 3 templates, a previous index of
        // −1 clamps to 0 and an index of 5 clamps to 2; with no templates nothing is selected.
        templates.ItemsSource = book.Templates; templates.SelectedIndex = book.Templates.Length == 0 ? -1 : Math.Clamp(selected, 0, book.Templates.Length - 1);
        // Refresh always moves the proposal selection to the first draft, which fires ShowDraft;
        // with no drafts the grid is cleared explicitly because no selection event would do it.
        drafts.ItemsSource = book.Drafts; if (book.Drafts.Length > 0) drafts.SelectedIndex = 0; else values.ItemsSource = null;
        // Only records marked Active count as committed records in the summary.
        status.Text = $"{book.Templates.Length} {FormCaptureText.T("templates")} · {book.Drafts.Length} {FormCaptureText.T("proposals")} · {book.Records.Count(r => r.Active)} {FormCaptureText.T("committed records")}";
    }

    FormCaptureDraft Draft() => drafts.SelectedItem as FormCaptureDraft ?? throw new LayoutException(FormCaptureText.T("Select a proposal."));

    void ShowDraft()
    {
        if (drafts.SelectedItem is not FormCaptureDraft d) return;
        // The grid edits these copies, not the draft itself; nothing reaches the book until
        // SaveReview.
        values.ItemsSource = d.Values.Select(v => new ValueRow { Field = v.Field, Value = v.Value, Issue = v.Issue }).ToList();
        reviewed.IsChecked = d.Reviewed;
    }

    async Task Propose()
    {
        // Recognition needs a template because the template's culture is passed to OCR and its
        // hash tags the proposals.
        var template = templates.SelectedItem as CaptureTemplate ?? throw new LayoutException(FormCaptureText.T("Add or choose a capture template first."));
        // The job delegate is called each time, so recognition always uses the PDF that is current
        // at the moment of the click.
        var source = job();
        status.Text = FormCaptureText.T("Recognizing…");
        var ocr = await OcrSearchWorker.Recognize(source.SourceBytes(), Path.GetFileName(source.SourcePath), "pdf", template.Culture);
        Change((b, r) => FormCapture.Propose(b, DataCapture.Hash(template), ocr, r));
    }

    void SaveReview()
    {
        // CommitEdit pushes a cell still being edited into its row before the rows are read. The
        // Id is taken first because Change and Refresh reset the selection to the first draft.
        values.CommitEdit(); var id = Draft().Id;
        var edited = ((List<ValueRow>)values.ItemsSource).ToDictionary(v => v.Field, v => v.Value);
        // An indeterminate or unticked box both count as not reviewed.
        Change((b, r) => FormCapture.Review(b, id, edited, reviewed.IsChecked == true, r));
        // Restores the selection to the draft just reviewed, which Refresh had moved to index 0.
        drafts.SelectedItem = book.Drafts.FirstOrDefault(d => d.Id == id);
    }

    void Export(string? path)
    {
        // Whatever requireExport throws stops the export before any dialog opens or file is
        // written.
        requireExport();
        if (path == null) { var save = new SaveFileDialog { Filter = "CSV|*.csv|Excel|*.xlsx", FileName = "form-records" }; if (save.ShowDialog(this) != true) return; path = save.FileName; }
        var table = database.CommittedTable();
        // Only a .xlsx ending, in any letter case, writes Excel; every other name, such as
        // report.txt, gets CSV.
        if (path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) Tabular.WriteXlsx(path, table); else Tabular.WriteCsv(path, table);
        status.Text = FormCaptureText.T("Committed records exported. The database is unchanged.");
    }

    /// <summary>Captures the first worked example from the current PDF and exports the committed rows.</summary>
    internal async Task Verify(string output)
    {
        await Busy(async () =>
        {
            // Adds example 0 as a new template and selects the last one, because Refresh would
            // otherwise keep the earlier index.
            Change((b, r) => FormCapture.SaveTemplate(b, FormCaptureExamples.Template(0), r));
            templates.SelectedIndex = book.Templates.Length - 1;
            await Propose();
            // The drafts are copied to an array because each Change replaces `book` during the
            // loop; each draft is then found again by Id in the current book before it is
            // selected.
            foreach (var d in book.Drafts.ToArray())
            {
                drafts.SelectedItem = book.Drafts.Single(x => x.Id == d.Id);
                // Drafts with any non-empty Issue on a value are left uncommitted.
                if (d.Values.Any(v => v.Issue.Length > 0)) continue;
                reviewed.IsChecked = true; SaveReview();
                Change((b, r) => FormCapture.Commit(b, d.Id, r));
            }
            // Runs only after the loop, so it fails when no draft was free of issues and none was
            // committed.
            if (!book.Records.Any()) throw new Exception("No reviewed form reached the database.");
            database.CheckIntegrity();
            Export(Path.Combine(output, "form-records.csv"));
        });
    }
}
