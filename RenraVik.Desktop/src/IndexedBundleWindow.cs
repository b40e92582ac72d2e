/*
 * PDF bundles and attachments: one to eight PDF sources (IndexedBundleRow) are joined by
 * IndexedBundle into one indexed PDF with an index page, bookmarks and page references, previewed,
 * then published as a folder with the bundle, its manifest and an editable project.
 */
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using SharedDesktop;

namespace RenraVik.App;

internal sealed class IndexedBundleWindow : Window
{
    static readonly string[] Keys = ["PDF bundles and attachments — DG004 / DG006", "Bundle title", "Reference prefix", "Load example", "Add PDFs…", "Reverse order", "Prepare", "Save bundle…", "Open project…", "Help", "Bundle help"];
    readonly MainWindow host;
    readonly List<IndexedBundleRow> rows = [];
    readonly DataGrid grid = new() { AutoGenerateColumns = true, CanUserAddRows = false, MinHeight = 150 };
    readonly TextBox title = new() { Text = "Document bundle" }, prefix = new() { Text = "B" };
    readonly ComboBox examples = new() { ItemsSource = new[] { "Meeting papers", "Attachment review", "Archive bundle" }, SelectedIndex = 0 };
    readonly Image image = new();
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    readonly Dictionary<FrameworkElement, string> translated = [];
    readonly TextBox helpText = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) };
    IndexedBundle.Options settings = new();
    bool dirty;
    int renderGeneration;

    internal IndexedBundle.Review? Prepared { get; private set; }
    internal bool Rendered => image.Source != null;
    internal int CountForCheck => rows.Count;
    internal FrameworkElement HelpContentForCheck => helpText;

    internal IndexedBundleWindow(MainWindow host)
    {
        this.host = host; Owner = host; Width = 1100; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(12) }; Content = root;
        var bar = new WrapPanel(); DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
        bar.Children.Add(examples); Add(bar, "Load example", () => LoadExample(examples.SelectedIndex));
        Add(bar, "Add PDFs…", () => { var open = new OpenFileDialog { Multiselect = true }; if (open.ShowDialog(this) == true) ImportForCheck(open.FileNames); });
        Add(bar, "Reverse order", ReverseForCheck);
        Add(bar, "Prepare", () => _ = PrepareForCheck());
        Add(bar, "Save bundle…", () => { var folder = new OpenFolderDialog(); if (folder.ShowDialog(this) == true) SaveForCheck(Path.Combine(folder.FolderName, $"bundle-{DateTime.Now:yyyyMMdd-HHmmss}")); });
        Add(bar, "Open project…", () => { var open = new OpenFileDialog { Filter = "Bundle project|*.renravikbundle" }; if (open.ShowDialog(this) == true) OpenForCheck(open.FileName); });
        Add(bar, "Help", HelpForCheck);
        var fields = new StackPanel { Width = 330, Margin = new Thickness(0, 0, 12, 0) }; DockPanel.SetDock(fields, Dock.Left); root.Children.Add(fields);
        foreach (var (key, box) in new[] { ("Bundle title", title), ("Reference prefix", prefix) })
        { var label = new TextBlock { Margin = new Thickness(0, 6, 0, 2) }; translated[label] = key; fields.Children.Add(label); fields.Children.Add(box); box.TextChanged += (_, _) => Changed(); }
        fields.Children.Add(grid); fields.Children.Add(status);
        root.Children.Add(new ScrollViewer { Content = image });
        grid.ItemsSource = rows; grid.CellEditEnding += (_, _) => Dispatcher.InvokeAsync(Changed);
        Translate(); DesktopLanguage.Changed += Translate; Closed += (_, _) => DesktopLanguage.Changed -= Translate;
        Closing += (_, e) =>
        {
            // The first close of a changed bundle keeps it open and says so; closing again discards.
            if (!dirty) return;
            dirty = false; e.Cancel = true; status.Text = DesktopLanguage.Translate("This bundle has unsaved changes. Save bundle… keeps them; close again to discard them.");
        };
    }

    void Add(Panel panel, string key, Action action)
    {
        var button = new Button { MinHeight = 30, Margin = new Thickness(6, 0, 0, 6), Padding = new Thickness(8, 2, 8, 2) }; translated[button] = key;
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { status.Text = ex.Message; } };
        panel.Children.Add(button);
    }

    void Translate()
    {
        Title = DesktopLanguage.Translate(Keys[0]);
        foreach (var (element, key) in translated) if (element is ContentControl c) c.Content = DesktopLanguage.Translate(key); else if (element is TextBlock t) t.Text = DesktopLanguage.Translate(key);
        helpText.Text = IndexedBundleGuide.Text();
    }

    void Changed() { Prepared = null; image.Source = null; renderGeneration++; dirty = true; grid.Items.Refresh(); }

    IndexedBundle.Options Options() => settings with { Title = title.Text.Trim(), Prefix = prefix.Text.Trim() };

    IndexedBundle.Input[] Inputs() { grid.CommitEdit(); return rows.Select(r => new IndexedBundle.Input(r.Id, r.Title, r.Document)).ToArray(); }

    void Load(IndexedBundle.Input[] sources, IndexedBundle.Options settings)
    {
        rows.Clear(); rows.AddRange(sources.Select(s => new IndexedBundleRow(s))); this.settings = settings;
        title.Text = settings.Title; prefix.Text = settings.Prefix;
        Changed();
    }

    void LoadExample(int index) { var (sources, settings) = IndexedBundle.Example(index); Load(sources, settings); }

    internal async Task ExerciseForCheck(int index) { LoadExample(index); await PrepareForCheck(); }

    internal async Task PrepareForCheck()
    {
        var sources = Inputs(); var settings = Options();
        status.Text = DesktopLanguage.Translate("Preparing…");
        var review = await Task.Run(() => IndexedBundle.Prepare(sources, settings));
        Prepared = review; var generation = ++renderGeneration;
        var bitmap = await host.ToolBitmapAsync(PdfJob.FromBytes(review.Pdf, "bundle.pdf"), 0, 750);
        if (generation == renderGeneration) image.Source = bitmap;
        status.Text = string.Join("\n", review.Findings.Prepend($"{review.Pages} pages · {review.Entries.Length} entries"));
    }

    internal void SaveForCheck(string folder)
    {
        var review = Prepared ?? throw new LayoutException(DesktopLanguage.Translate("Prepare and review the bundle first."));
        IndexedBundle.SavePackage(review, Inputs(), Options(), folder);
        dirty = false; status.Text = DesktopLanguage.Translate("Bundle saved to ") + folder;
    }

    internal void OpenForCheck(string path) { var (sources, settings) = IndexedBundle.OpenProject(path); Load(sources, settings); dirty = false; }

    internal void ReverseForCheck() { rows.Reverse(); Changed(); }

    internal void ImportForCheck(string[] paths)
    {
        var added = paths.Select((p, i) => new IndexedBundleRow(IndexedBundle.Open(p, $"source-{rows.Count + i + 1}"))).ToArray();
        rows.AddRange(added); Changed();
    }

    internal void TitleForCheck(string value) => title.Text = value;

    internal void CleanForCheck() { status.Text = ""; grid.SelectedIndex = -1; }

    internal bool LanguageCompleteForCheck() => DesktopLanguage.Language == "en" || Keys.All(k => DesktopLanguage.Translate(k) != k);

    internal void HelpForCheck() => new Window { Owner = this, Title = DesktopLanguage.Translate("Bundle help"), Width = 640, Height = 520, Content = new ScrollViewer { Content = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12), Text = helpText.Text } } }.Show();
}
