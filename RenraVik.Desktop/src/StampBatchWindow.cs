/*
 * Stamps case/exhibit numbers across 1–20 PDFs with StampBatch: rows are captured sources, Prepare
 * numbers every page and Save publishes a new folder. A saved specification reopens only against
 * sources whose SHA-256 still matches.
 */
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed class StampBatchWindow : Window
{
    readonly MainWindow host;
    readonly List<StampBatchRow> rows = [];
    readonly DataGrid grid = new() { AutoGenerateColumns = true, CanUserAddRows = false, MinHeight = 180 };
    readonly TextBox template = new() { Text = "{case}{bates}", MinWidth = 160 }, start = new() { Text = "1", MinWidth = 60 }, digits = new() { Text = "6", MinWidth = 40 };
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    StampBatch.Plan? plan;

    internal StampBatchWindow(MainWindow host)
    {
        this.host = host; Owner = host; Title = "Stamp batch · case and exhibit numbers"; Width = 900; Height = 560; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(14) }; Content = root;
        var top = new WrapPanel(); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        foreach (var (label, box) in new[] { ("Template", template), ("Start", start), ("Digits", digits) })
        { top.Children.Add(new TextBlock { Text = label, Margin = new Thickness(8, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center }); top.Children.Add(box); }
        var buttons = new WrapPanel(); DockPanel.SetDock(buttons, Dock.Bottom); DockPanel.SetDock(status, Dock.Bottom); root.Children.Add(buttons); root.Children.Add(status); root.Children.Add(grid);
        Add(buttons, "Add current PDF", () => AddRow(host.RequireJob(), true));
        Add(buttons, "Add PDF…", () => { var open = new OpenFileDialog { Filter = "PDF|*.pdf" }; if (open.ShowDialog(this) == true) AddRow(PdfJob.Open(open.FileName), false); });
        Add(buttons, "Prepare", Prepare);
        Add(buttons, "Save stamped folder…", Save);
        Add(buttons, "Open plan…", () => { var open = new OpenFileDialog { Filter = "Stamp plan|*.json" }; if (open.ShowDialog(this) == true) LoadForCheck(StampBatch.OpenSpecification(open.FileName)); });
        Add(buttons, "Save plan…", () => { var save = new SaveFileDialog { Filter = "Stamp plan|*.json" }; if (save.ShowDialog(this) == true) StampBatch.SaveSpecification(save.FileName, Specification()); });
        grid.ItemsSource = rows;
        // Any edit after Prepare withdraws the reviewed numbers, so Save never publishes stale ones.
        grid.CellEditEnding += (_, _) => plan = null; foreach (var box in new[] { template, start, digits }) box.TextChanged += (_, _) => plan = null;
    }

    void Add(Panel panel, string text, Action action)
    {
        var button = new Button { Content = text, MinHeight = 30, Margin = new Thickness(0, 8, 8, 0), Padding = new Thickness(8, 2, 8, 2) };
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { status.Text = ex.Message; } };
        panel.Children.Add(button);
    }

    void AddRow(PdfJob source, bool fromHost)
    {
        rows.Add(new StampBatchRow { Name = Path.GetFileNameWithoutExtension(source.SourcePath), Snapshot = source, Host = fromHost, CheckDisk = !fromHost, Exhibit = ((char)('A' + rows.Count % 26)).ToString() });
        Changed($"{rows.Count} source(s). Prepare to review the numbers.");
    }

    void Changed(string text) { plan = null; grid.Items.Refresh(); status.Text = text; }

    StampBatch.Options Options() => new(template.Text, long.Parse(start.Text), 1, int.Parse(digits.Text));

    StampBatch.Specification Specification() => new(1, Options(), rows.Select(r => r.Input().Row).ToArray());

    void Prepare()
    {
        grid.CommitEdit(); plan = StampBatch.Prepare(rows.Select(r => r.Input()).ToArray(), Options());
        status.Text = string.Join("\n", plan.Parts.Select(p => $"{p.File}: {p.Stamps.FirstOrDefault()?.Text} … {p.Stamps.LastOrDefault()?.Text} ({p.PageCount} pages)"));
    }

    void Save()
    {
        var current = plan ?? throw new LayoutException("Prepare the batch and review its numbers first.");
        var parent = new OpenFolderDialog { Title = "Choose where the new stamped folder goes" };
        if (parent.ShowDialog(this) != true) return;
        // The hashes are read now: the host's working PDF for a host row, the file on disk for a disk row.
        var hashes = rows.Select(r => r.Host ? host.RequireJob().Sha256 : r.CheckDisk ? ProductionPackage.Hash(File.ReadAllBytes(r.Snapshot.SourcePath)) : r.Snapshot.Sha256).ToArray();
        var folder = StampBatch.Save(current, hashes, parent.FolderName, $"stamped-{DateTime.Now:yyyyMMdd-HHmmss}");
        status.Text = "Stamped batch saved to " + folder;
    }

    /// <summary>Loads a saved plan onto the open sources; every row must match a captured source by SHA-256.</summary>
    internal void LoadForCheck(StampBatch.Specification spec)
    {
        StampBatch.Validate(spec);
        // A loaded row keeps its source row's Host / CheckDisk, so Save still reads that source's current bytes.
        var sources = rows.Append(new StampBatchRow { Snapshot = host.RequireJob(), Host = true }).ToArray();
        var loaded = spec.Rows.Select(r =>
        {
            var row = (sources.FirstOrDefault(s => s.SourceSha256.Equals(r.SourceSha256, StringComparison.OrdinalIgnoreCase))
                ?? throw new LayoutException($"The source of \"{r.Name}\" is not open or has changed since the plan was saved.")).Copy();
            row.Name = r.Name; row.Pages = r.Pages; row.Exhibit = r.Exhibit; row.CaseReference = r.CaseReference;
            return row;
        }).ToArray();
        template.Text = spec.Settings.Template; start.Text = spec.Settings.Start.ToString(); digits.Text = spec.Settings.Digits.ToString();
        rows.Clear(); rows.AddRange(loaded);
        Changed("Plan loaded. Prepare to review the numbers.");
    }
}
