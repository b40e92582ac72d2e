/*
 * Edits a merge plan (record selection plus overlay elements), shows the first CSV rows, and
 * prepares the merge on a background task. A fresh prepare captures the CSV and pictures into a
 * byte bundle, or replans an already captured bundle, then builds a MergePreparation whose pages
 * are previewed one at a time. Any edit runs Invalidate, which bumps a generation counter and
 * clears the prepared result, bundle, saved path, preview and acknowledgement, so async results
 * started earlier are dropped. Apply needs this order: prepare, save the bundle to a new file,
 * tick the review box; ApplyAsync then rehashes the saved file before handing the document to the
 * host. Loading a captured bundle switches to captured-input mode, where the bundle bytes replace
 * the CSV path and picture folder.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;
internal sealed class VariableDataWindow : Window
{
    private readonly MainWindow host;
    /// <summary>
    /// Read once at construction; every prepare and the final accept use this same job.
    /// </summary>
    private readonly PdfJob source;
    private readonly ObservableCollection<MergeElement> elements = [];
    private readonly TextBox csvPath = new(), assetFolder = new(), name = new() { Text = "My merge layout" }, templatePages = new() { Text = "1" },
        records = new() { Text = "all" }, pagesColumn = new(), filterColumn = new(), filterValue = new(), uniqueColumn = new();
    private readonly CheckBox pad = new() { Content = "Start every record on a front (add blank back if needed)" }, reviewed = new()
    { Content = "I reviewed the merged records and accept this exact PDF revision" };
    private readonly ListBox list = new() { DisplayMemberPath = "Id", MinHeight = 80, MaxHeight = 160 };
    private readonly ComboBox kind = new() { ItemsSource = Enum.GetValues<MergeElementKind>(), SelectedIndex = 0 };
    private readonly TextBox elementName = new() { Text = "Name" }, value = new() { Text = "{name}" }, x = new() { Text = "10" },
        y = new() { Text = "10" }, width = new() { Text = "80" }, height = new() { Text = "12" }, font = new() { Text = "12" },
        elementPages = new() { Text = "all" }, colour = new() { Text = "#000000" }, whenColumn = new(), whenValue = new();
    private readonly CheckBox required = new() { Content = "Value required", IsChecked = true };
    private readonly Image preview = new() { Stretch = Stretch.Uniform };
    private readonly PageNavigator navigator = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap }, pageInfo = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button prepare = new() { Content = "Prepare and validate every record" };
    private readonly Button apply = new() { Content = "Apply reviewed merge", IsEnabled = false };
    private readonly DataGrid csvPreview = new() { IsReadOnly = true, AutoGenerateColumns = true, CanUserAddRows = false,
        MaxHeight = 145 };
    /// <summary>
    /// candidate and bundle are set together by a successful prepare and cleared together;
    /// capturedInput non-null means captured-input mode; savedBundle is the full path of the bundle
    /// written since the last prepare, or empty when there is none.
    /// </summary>
    private MergePreparation? candidate; private byte[]? bundle, capturedInput; private string savedBundle = "";
    /// <summary>
    /// generation is read before each await and checked after it, so results from an older state
    /// are dropped; working blocks a second prepare and closing the window; loading stops editor
    /// changes from invalidating while fields are filled by code.
    /// </summary>
    private int generation; private bool working, closed, loading;
    internal MergePreparation? Prepared => candidate;
    internal bool HasPreview => preview.Source is not null;
    internal string Status => status.Text;
    public VariableDataWindow(MainWindow host)
    {
        this.host = host; source = host.RequireJob();
        Owner = host; Title = "Variable data · captured merge layouts"; Width = 1300; Height = 930;
        MinWidth = 1000; MinHeight = 720; Background = Brushes.White;
        var root = new DockPanel { Margin = new Thickness(18), Background = Brushes.White }; Content = root;
        var header = new StackPanel();
        header.Children.Add(new TextBlock { Text = "Merge text, images and barcodes", FontSize = 25, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = "Capture UTF-8 CSV and local pictures. Choose record sections, validate every value and review the actual output. Source artwork stays vector. Added text/pictures use RGB; barcode scans on real printed stock still need checking.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 12) });
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var footer = new StackPanel();
        footer.Children.Add(status); footer.Children.Add(reviewed);
        var actions = new WrapPanel(); footer.Children.Add(actions);
        actions.Children.Add(prepare); Button(actions, "Save captured merge…", SaveBundleDialog); actions.Children.Add(apply); Button(actions, "Close", () => Close());
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        // Each labelled box invalidates the prepared output when its text changes, unless the text
        // is being set by code under loading.
        void Field(Panel panel, string label, TextBox box)
        {
            panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 7, 0, 2) });
            panel.Children.Add(box); box.TextChanged += (_, _) => { if (!loading) Invalidate(); };
        }
        var split = new Grid();
        split.ColumnDefinitions.Add(new() { Width = new GridLength(385) }); split.ColumnDefinitions.Add(new());
        root.Children.Add(split);
        var left = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
        split.Children.Add(new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Field(left, "UTF-8 CSV", csvPath); csvPath.IsReadOnly = true;
        Button(left, "Choose CSV…", () =>
        {
            var d = new OpenFileDialog { Filter = "UTF-8 CSV (*.csv)|*.csv" };
            // Choosing a CSV leaves captured-input mode: the captured bytes are dropped, the
            // picture folder is editable again and defaults to the CSV's directory.
            if (d.ShowDialog(this) == true) { capturedInput = null; assetFolder.IsEnabled = true; csvPath.Text = d.FileName; assetFolder.Text = Path.GetDirectoryName(d.FileName)!; ReadCsvPreview(); }
        });
        Field(left, "Picture folder · relative CSV image paths", assetFolder);
        // Pictures come from the bundle in captured-input mode, so the folder cannot change until
        // a CSV is chosen; the exception is shown in the status line by the Button wrapper.
        Button(left, "Choose picture folder…", () => { if (capturedInput is not null) throw new LayoutException("Choose a CSV first to leave captured-input mode."); var d = new OpenFolderDialog(); if (d.ShowDialog(this) == true) assetFolder.Text = d.FolderName; });
        var layout = new WrapPanel(); left.Children.Add(layout);
        Button(layout, "Load layout…", LoadLayout); Button(layout, "Save layout…", SaveLayout);
        Button(left, "Load captured merge…", () => { var d = new OpenFileDialog { Filter = "Captured merge (*.renravikmerge)|*.renravikmerge" }; if (d.ShowDialog(this) == true) LoadCaptured(d.FileName); });
        Field(left, "Layout name", name); Field(left, "Source pages per record", templatePages);
        Field(left, "CSV records · all, odd, 1..20, etc.", records); Field(left, "Optional CSV column containing source-page ranges", pagesColumn);
        Field(left, "Optional filter column", filterColumn); Field(left, "Keep records where column equals", filterValue); Field(left, "Optional unique/nonempty ID column", uniqueColumn);
        left.Children.Add(pad); pad.Checked += (_, _) => Invalidate(); pad.Unchecked += (_, _) => Invalidate();
        left.Children.Add(new TextBlock { Text = "Overlay elements", FontSize = 18, Margin = new Thickness(0, 14, 0, 5) });
        // Selecting an element copies its values into the editors below through LoadElement.
        list.ItemsSource = elements; left.Children.Add(list); list.SelectionChanged += (_, _) => LoadElement();
        Field(left, "Element name", elementName); left.Children.Add(kind); kind.SelectionChanged += (_, _) => { if (!loading) Invalidate(); };
        Field(left, "Text / relative image path / barcode payload", value);
        left.Children.Add(new TextBlock { Text = "Use {column}, {record}, {outputpage}, {sectionpage}, {sectionpages}. Use {{ and }} for literal braces. CSV values are inserted once.", TextWrapping = TextWrapping.Wrap });
        var geometry = new StackPanel(); left.Children.Add(geometry);
        Field(geometry, "Left · mm", x); Field(geometry, "Top · mm", y); Field(geometry, "Width · mm", width); Field(geometry, "Height · mm", height);
        Field(left, "Text size · pt", font); Field(left, "Section pages receiving this element", elementPages);
        Field(left, "Text RGB colour · #RRGGBB", colour); Field(left, "Optional element condition column", whenColumn); Field(left, "Show element when value equals", whenValue);
        left.Children.Add(required); required.Checked += (_, _) => { if (!loading) Invalidate(); }; required.Unchecked += (_, _) => { if (!loading) Invalidate(); };
        var edits = new WrapPanel(); left.Children.Add(edits);
        Button(edits, "Add element", () =>
        {
            // Names are compared case-insensitively, so adding "name" when "Name" exists is
            // refused.
            var e = ReadElement(); if (elements.Any(v => v.Id.Equals(e.Id, StringComparison.OrdinalIgnoreCase))) throw new LayoutException("Give the new element a unique name.");
            elements.Add(e); list.SelectedItem = e; Invalidate();
        });
        Button(edits, "Update selected", () =>
        {
            if (list.SelectedIndex < 0) throw new LayoutException("Select an element to update.");
            // The selected index is skipped in the check, so an element can keep its own name when
            // updated.
            var e = ReadElement(); var at = list.SelectedIndex; if (elements.Where((_, i) => i != at).Any(v => v.Id.Equals(e.Id, StringComparison.OrdinalIgnoreCase))) throw new LayoutException("Give the element a unique name.");
            elements[at] = e; list.SelectedIndex = at; Invalidate();
        });
        // Invalidate runs even when nothing was selected and nothing was removed.
        Button(edits, "Remove selected", () => { if (list.SelectedIndex >= 0) elements.RemoveAt(list.SelectedIndex); Invalidate(); });
        var previewPanel = new DockPanel(); Grid.SetColumn(previewPanel, 1); split.Children.Add(previewPanel);
        var previewControls = new StackPanel(); DockPanel.SetDock(previewControls, Dock.Top); previewPanel.Children.Add(previewControls);
        previewControls.Children.Add(navigator); previewControls.Children.Add(pageInfo); previewControls.Children.Add(csvPreview);
        previewPanel.Children.Add(new Border { Background = Brushes.WhiteSmoke, Padding = new Thickness(8), Child = preview });
        // Every page change in the navigator renders that output page again.
        navigator.Changed += async _ => await RenderAsync();
        reviewed.Checked += (_, _) => UpdateApply(); reviewed.Unchecked += (_, _) => UpdateApply();
        prepare.Click += async (_, _) => await PrepareAsync();
        apply.Click += async (_, _) =>
        {
            // The window closes only after a successful apply; on failure it stays open with the
            // message in the status line.
            try { await ApplyAsync(); Close(); }
            catch (Exception ex) { status.Text = ex.Message; }
        };
        elements.Add(new MergeElement("Name", MergeElementKind.Text, "{name}", 10, 10, 80, 12, 12, "all", "#000000", true, "", ""));
        list.SelectedIndex = 0;
        // Closing is cancelled while a prepare is running, so its result is never written into a
        // closed window.
        Closing += (_, e) => { if (working) { e.Cancel = true; status.Text = "Finishing the current merge before closing…"; } };
        // Bumping generation here makes any pending prepare or render discard its result.
        Closed += (_, _) => { closed = true; generation++; };
    }
    /// <summary>
    /// Wraps every action so an exception becomes status text instead of leaving the click handler.
    /// </summary>
    private void Button(Panel panel, string label, Action action)
    { var b = new Button { Content = label, Margin = new Thickness(0, 4, 7, 4) }; b.Click += (_, _) => { try { action(); } catch (Exception ex) { status.Text = ex.Message; } }; panel.Children.Add(b); }
    /// <summary>
    /// Clearing savedBundle and the tick forces the user to save and acknowledge again after any
    /// change.
    /// </summary>
    private void Invalidate() { generation++; candidate = null; bundle = null; savedBundle = ""; preview.Source = null; reviewed.IsChecked = false; UpdateApply(); }
    /// <summary>
    /// Apply is enabled only with a prepared result, a saved bundle, the review ticked and no
    /// prepare running.
    /// </summary>
    private void UpdateApply() => apply.IsEnabled = candidate is not null && reviewed.IsChecked == true && savedBundle.Length != 0 && !working;
    private MergeElement ReadElement()
    {
        // Parsed with the invariant culture so the same text gives the same number on any machine
        // locale; non-numeric text throws, and the caller shows the message.
        static double D(TextBox b) => double.Parse(b.Text, CultureInfo.InvariantCulture);
        return new(elementName.Text, (MergeElementKind)kind.SelectedItem!, value.Text, D(x), D(y), D(width), D(height), D(font),
            elementPages.Text, colour.Text, required.IsChecked == true, whenColumn.Text, whenValue.Text);
    }
    private MergePlan ReadPlan()
    {
        // Rebuilds the element from the editors and throws when it differs from the selected
        // element, so values not yet committed with Update selected never go into a plan.
        if (list.SelectedItem is MergeElement selected && ReadElement() != selected)
            throw new LayoutException("The selected element has unsaved edits. Choose Update selected, or give it a unique name and Add element, before preparing/saving the layout.");
        // Copies the elements into a new array, so later list edits do not change this plan.
        return new(name.Text, [.. elements], templatePages.Text, records.Text, pagesColumn.Text, filterColumn.Text, filterValue.Text, uniqueColumn.Text, pad.IsChecked == true);
    }
    private void LoadElement()
    {
        if (list.SelectedItem is not MergeElement e) return;
        // loading suppresses invalidation while the editors are filled; finally resets it even if
        // a value fails to set.
        loading = true;
        try {
        elementName.Text = e.Id; kind.SelectedItem = e.Kind; value.Text = e.Value;
        x.Text = e.X.ToString(CultureInfo.InvariantCulture); y.Text = e.Y.ToString(CultureInfo.InvariantCulture);
        width.Text = e.Width.ToString(CultureInfo.InvariantCulture); height.Text = e.Height.ToString(CultureInfo.InvariantCulture);
        font.Text = e.FontSize.ToString(CultureInfo.InvariantCulture); elementPages.Text = e.Pages; colour.Text = e.Colour;
        required.IsChecked = e.Required; whenColumn.Text = e.WhenColumn; whenValue.Text = e.WhenEquals;
        } finally { loading = false; }
    }
    internal void ConfigureForCheck(string csv, string images, MergePlan plan)
    {
        // Takes paths from the caller and leaves captured-input mode, as choosing a CSV does.
        capturedInput = null; assetFolder.IsEnabled = true;
        csvPath.Text = csv; assetFolder.Text = images; SetPlan(plan); ReadCsvPreview();
    }
    internal void LoadCaptured(string path)
    {
        // Reads at most 64 MiB from the bundle and takes its plan from those bytes.
        byte[] bytes = VariableData.ReadBounded(path, 64 * 1024 * 1024); var p = VariableData.Plan(bytes);
        capturedInput = bytes; csvPath.Text = "Captured CSV · " + Path.GetFileName(path); assetFolder.Text = "Captured pictures";
        // The folder box shows a label only, so it is disabled while the captured pictures are
        // used.
        assetFolder.IsEnabled = false; SetPlan(p); ReadCsvPreview();
    }
    private void SetPlan(MergePlan p)
    {
        // Validates before touching any field, so a rejected plan leaves the window as it was.
        VariableData.ValidatePlan(p);
        loading = true;
        try
        {
        name.Text = p.Name; templatePages.Text = p.TemplatePages; records.Text = p.Records; pagesColumn.Text = p.PagesColumn;
        filterColumn.Text = p.FilterColumn; filterValue.Text = p.FilterEquals; uniqueColumn.Text = p.UniqueColumn; pad.IsChecked = p.PadSectionsToEven;
        elements.Clear(); foreach (var e in p.Elements) elements.Add(e); list.SelectedIndex = 0;
        }
        finally { loading = false; }
        // Invalidates once at the end, since the field changes above were made under loading and
        // did not invalidate.
        Invalidate();
    }
    private void ReadCsvPreview()
    {
        // Reads a CSV file of at most 4 MiB, or the CSV inside the captured bundle when one is
        // loaded.
        MergeCsv data = capturedInput is null
            ? VariableData.ParseCsv(VariableData.ReadBounded(csvPath.Text, 4 * 1024 * 1024))
            : VariableData.Data(capturedInput);
        var table = new DataTable();
        string recordHeader = "CSV record";
        while (data.Headers.Contains(recordHeader, StringComparer.OrdinalIgnoreCase)) recordHeader += " #";
        table.Columns.Add(recordHeader, typeof(int));
        foreach (string h in data.Headers) table.Columns.Add(h);
        // Shows at most the first 20 rows, numbered from 1 by the table's current row count.
        foreach (var row in data.Rows.Take(20)) table.Rows.Add([.. new object[] { table.Rows.Count + 1 }, .. row.Cast<object>()]);
        csvPreview.ItemsSource = table.DefaultView;
        status.Text = $"{data.Rows.Length} records, {data.Headers.Length} columns. First 20 shown. Prepare validates every selected record. Use Update selected after changing an element.";
    }
    internal async Task PrepareAsync()
    {
        // Invalidates first, then keeps the new generation as the token this run must still match
        // when it finishes.
        if (working) return; Invalidate(); int token = generation; working = true; prepare.IsEnabled = false; reviewed.IsEnabled = false;
        try {
        // Control values are read here on the UI thread, because WPF controls cannot be read from
        // the background task; the preview is also refreshed from the same input.
        var plan = ReadPlan(); string csv = csvPath.Text, folder = assetFolder.Text; byte[]? captured = capturedInput; ReadCsvPreview();
        var result = await Task.Run(() => {
            // A fresh run captures the CSV and the pictures it names from the folder; in
            // captured-input mode the existing bytes are replanned with the current plan.
            byte[]? b = captured is null
                ? VariableData.Capture(plan, VariableData.ReadBounded(csv, 4 * 1024 * 1024),
                    n => VariableData.ReadLocalImage(folder, n))
                : VariableData.Replan(captured, plan);
            // The preparation is built from the bundle bytes, so the preview shows what the saved
            // bundle will hold.
            return (b, VariableData.Prepare(source, b));
        });
        // Drops the result if the window closed or anything changed during the run; finally still
        // resets the flags.
        if (closed || generation != token) return;
        // The navigator covers every output page and starts at page 1.
        bundle = result.Item1; candidate = result.Item2; navigator.SetRange(candidate.Pages.Length, 1);
        await RenderAsync();
        // Counts distinct CSV records across the output pages; 3 records of 2 pages each report 3
        // records and 6 pages.
        status.Text = $"Validated {candidate.Pages.Select(p => p.Record).Distinct().Count()} records → {candidate.Pages.Length} pages. Inspect record/page results, save the captured merge, then acknowledge and Apply. Original inputs stay unchanged.";
        }
        catch (Exception ex) { candidate = null; bundle = null; preview.Source = null; status.Text = ex.Message; }
        finally { working = false; prepare.IsEnabled = true; reviewed.IsEnabled = true; UpdateApply(); }
    }
    internal async Task RenderAsync()
    {
        // The navigator is 1-based, so page 1 is document index 0.
        var c = candidate; if (c is null) return; int page = navigator.Value, token = generation;
        // The image is dropped if the window closed, anything changed, a new preparation replaced
        // this one or the user moved to another page while it rendered.
        var image = await host.ToolBitmapAsync(c.Document, page - 1, 750u); if (closed || generation != token || candidate != c || navigator.Value != page) return;
        preview.Source = image; var outputPage = c.Pages[page - 1];
        pageInfo.Text = $"Output {outputPage.Page}/{c.Pages.Length} · CSV record {outputPage.Record} · section {outputPage.SectionPage}/{outputPage.SectionPages} · {(outputPage.Blank ? "blank back" : $"source page {outputPage.SourcePage}")}";
    }
    internal void Acknowledge() => reviewed.IsChecked = true;
    internal void ChangeRecordSelection(string range) => records.Text = range;
    /// <summary>
    /// Refuses any path the host rejects, the input CSV itself and any existing file; the CSV check
    /// is skipped in captured-input mode, where csvPath holds only a label.
    /// </summary>
    private void Protect(string path)
    {
        host.ProtectSource(path);
        if (capturedInput is null && csvPath.Text.Length != 0 && Path.GetFullPath(path).Equals(Path.GetFullPath(csvPath.Text), StringComparison.OrdinalIgnoreCase))
            throw new LayoutException("Choose a new output path; the CSV is an input.");
        if (File.Exists(path)) throw new LayoutException("Choose a new filename. Existing merge/layout files are preserved.");
    }
    private static void NewFile(string path, byte[] bytes)
    { using var s = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None); s.Write(bytes); s.Flush(true); }
    internal void SaveBundleTo(string path)
    {
        if (bundle is null || candidate is null) throw new LayoutException("Prepare the exact merge before saving.");
        if (!path.EndsWith(".renravikmerge", StringComparison.OrdinalIgnoreCase)) throw new LayoutException("Use the .renravikmerge extension.");
        // Stores the full path so ApplyAsync reads back exactly this file.
        Protect(path); NewFile(path, bundle); savedBundle = Path.GetFullPath(path); UpdateApply();
        status.Text = "Captured CSV, pictures and layout saved. Review the PDF and acknowledge before Apply. This private merge retains the entire CSV, including unselected rows, and the selected pictures.";
    }
    private void SaveBundleDialog()
    { var d = new SaveFileDialog { Filter = "Captured merge (*.renravikmerge)|*.renravikmerge", FileName = "My-merge.renravikmerge" }; if (d.ShowDialog(this) == true) SaveBundleTo(d.FileName); }
    private void SaveLayout()
    {
        var d = new SaveFileDialog { Filter = "Reusable merge layout (*.renravikbrand)|*.renravikbrand", FileName = "My-layout.renravikbrand" };
        // The plan is serialized before the path checks, so unsaved element edits stop the save
        // before any file is created.
        if (d.ShowDialog(this) != true) return; byte[] bytes = VariableData.SerializePlan(ReadPlan()); Protect(d.FileName); NewFile(d.FileName, bytes);
        status.Text = "Reusable layout saved without CSV rows or pictures. Choose new CSV/picture inputs when reusing it.";
    }
    private void LoadLayout()
    {
        var d = new OpenFileDialog { Filter = "Merge layout (*.renravikbrand)|*.renravikbrand" };
        // Reads at most 1 MiB; SetPlan does not touch capturedInput, so in captured-input mode the
        // next prepare replans the captured bundle with this layout.
        if (d.ShowDialog(this) == true) { SetPlan(VariableData.ReadPlan(VariableData.ReadBounded(d.FileName, 1024 * 1024))); status.Text = "Layout loaded. Choose CSV and picture folder, then capture and review every selected record."; }
    }
    internal async Task ApplyAsync()
    {
        // Repeats the conditions that enable the Apply button, since ApplyAsync is also reachable
        // without it.
        if (candidate is null || bundle is null || reviewed.IsChecked != true || savedBundle.Length == 0)
            throw new LayoutException("Prepare, save the captured merge and acknowledge the reviewed output first.");
        // Rehashes the saved file and compares it with the hash recorded by the preparation, so
        // any change to the file after saving stops the apply.
        if (VariableData.Hash(VariableData.ReadBounded(savedBundle, 64L * 1024 * 1024)) != candidate.BundleSha256)
            throw new LayoutException("The saved merge changed after review. Prepare it again.");
        // Passes the host the prepared document with one request carrying the journal and the
        // saved bundle path.
        await host.AcceptReviewedDocumentAsync(source, candidate.Document, "Variable data merge",
            new[] { new ToolRequest("variable-merge", "all", 0, 0, 0, 0, candidate.Journal, savedBundle, 0) }, false, null);
    }
}
