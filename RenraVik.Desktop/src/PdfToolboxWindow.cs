/*
 * PDF toolbox: runs one document sequence (append a linked PDF, rotate, extract pages) over 1–20
 * inputs with PdfToolbox, previews the first output, publishes a new folder and keeps portable
 * repeat packages.
 */
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed class PdfToolboxWindow : Window
{
    /// <summary>
    /// t translates the button labels and status messages built here; exception messages are shown
    /// untranslated.
    /// </summary>
    readonly Func<PdfJob, int, Task<BitmapSource>> render; readonly Func<string, string> t;
    /// <summary>
    /// rotation must hold plain integer text, because Read parses it with int.Parse, which throws
    /// on text such as "90°".
    /// </summary>
    readonly TextBox name = new(), append = new(), rotation = new() { Text = "0" }, range = new() { Text = "all" };
    readonly DataGrid rows = new() { AutoGenerateColumns = true, IsReadOnly = true, MinHeight = 120 };
    readonly Image image = new();
    readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    readonly WrapPanel bar = new();
    /// <summary>
    /// Every temporary folder made by Scratch is recorded here so that CleanForCheck can delete it.
    /// </summary>
    readonly List<string> scratch = [];
    /// <summary>
    /// Each input holds an id, a file name and the whole file's bytes in memory.
    /// </summary>
    PdfToolbox.Item[] inputs = [];
    /// <summary>
    /// Keeps the layout and page limits that the text fields do not show, so Read can carry them
    /// over.
    /// </summary>
    Recipe? recipe;

    internal PdfToolbox.Result? ResultForCheck { get; private set; }
    internal bool RenderedForCheck => image.Source != null;

    internal PdfToolboxWindow(Window owner, Func<PdfJob, int, Task<BitmapSource>> render, Func<string, string> translate, Func<TextBox, string, UIElement> speech)
    {
        this.render = render; t = translate;
        Owner = owner; Title = t("PDF toolbox — document sequences"); Width = 1100; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(12) }; Content = root;
        DockPanel.SetDock(bar, Dock.Top); root.Children.Add(bar);
        var examples = new ComboBox { ItemsSource = new[] { "12 + 5 pages", "16 + 8 pages, damaged input", "20 + 12 pages" }, SelectedIndex = 0 };
        bar.Children.Add(examples); Add("Load example", () => LoadExample(examples.SelectedIndex));
        // New files are appended after the existing inputs and their ids continue the numbering:
        // with two inputs loaded, the next two get 0003 and 0004. A default recipe is created only
        // if none exists yet.
        Add("Add input PDFs…", () => { var open = new OpenFileDialog { Filter = "PDF|*.pdf", Multiselect = true }; if (open.ShowDialog(this) == true) { inputs = [.. inputs, .. open.FileNames.Select((f, i) => new PdfToolbox.Item($"{inputs.Length + i + 1:0000}", Path.GetFileName(f), File.ReadAllBytes(f)))]; recipe ??= PdfToolbox.Recipe("Sequence", "", 0, "all"); Changed(); } });
        Add("Prepare", () => _ = Prepare());
        // Export goes into a new toolbox- subfolder, named with the local time to the second,
        // inside the chosen folder.
        Add("Export…", () => { var folder = new OpenFolderDialog(); if (folder.ShowDialog(this) == true) _ = Export(Path.Combine(folder.FolderName, $"toolbox-{DateTime.Now:yyyyMMdd-HHmmss}")); });
        Add("Save repeat package…", () => { var save = new SaveFileDialog { Filter = "Repeat package|*.renravikpack" }; if (save.ShowDialog(this) == true) SaveForCheck(save.FileName); });
        Add("Open repeat package…", () => { var open = new OpenFileDialog { Filter = "Repeat package|*.renravikpack" }; if (open.ShowDialog(this) == true) OpenForCheck(open.FileName); });
        Add("Help", Help);
        var fields = new StackPanel { Width = 300, Margin = new Thickness(0, 0, 12, 0) }; DockPanel.SetDock(fields, Dock.Left); root.Children.Add(fields);
        // Only the name box is wrapped by the speech control. Editing any of the four boxes calls
        // Changed.
        foreach (var (label, box) in new[] { ("Sequence name", name), ("Append PDF", append), ("Rotate degrees", rotation), ("Extract pages", range) })
        { fields.Children.Add(new TextBlock { Text = t(label), Margin = new Thickness(0, 6, 0, 2) }); fields.Children.Add(box == name ? speech(box, t(label)) : box); box.TextChanged += (_, _) => Changed(); }
        fields.Children.Add(status);
        // rows is docked to the bottom, and image, the last child, fills the remaining space.
        DockPanel.SetDock(rows, Dock.Bottom); root.Children.Add(rows); root.Children.Add(image);
        // Temporary folders are removed when the window closes.
        Closed += (_, _) => CleanForCheck();
    }

    void Add(string text, Action action)
    {
        var button = new Button { Content = t(text), MinHeight = 30, Margin = new Thickness(6, 0, 0, 6), Padding = new Thickness(8, 2, 8, 2) };
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { status.Text = ex.Message; } };
        bar.Children.Add(button);
    }

    internal void AddDesktopFacilities(Action settings) => Add("Settings…", settings);

    /// <summary>
    /// Each call makes a new folder path under the temp directory, with the Guid as 32 hex digits
    /// without hyphens, and records it for cleanup.
    /// </summary>
    string Scratch() { var folder = Path.Combine(Path.GetTempPath(), "RenraVik-toolbox-" + Guid.NewGuid().ToString("N")); scratch.Add(folder); return folder; }

    /// <summary>
    /// Any edit drops the result, the preview and the row list, so Export and Save need a new
    /// Prepare.
    /// </summary>
    void Changed() { ResultForCheck = null; image.Source = null; rows.ItemsSource = null; status.Text = $"{inputs.Length} " + t("inputs. Prepare to review."); }

    void Show(Recipe value)
    {
        recipe = value;
        // Each field comes from the first step of its kind. A missing merge step gives "", a
        // missing rotate step "0", and a missing extract step "all".
        name.Text = value.Name; append.Text = value.Steps.FirstOrDefault(s => s.Kind == "merge")?.File ?? "";
        rotation.Text = value.Steps.FirstOrDefault(s => s.Kind == "rotate")?.A.ToString() ?? "0"; range.Text = value.Steps.FirstOrDefault(s => s.Kind == "extract")?.Range ?? "all";
        Changed();
    }

    /// <summary>
    /// The layout and the page limits come from the last recipe; without one they fall back to new
    /// LayoutSettings, 1 and 2000.
    /// </summary>
    Recipe Read() => PdfToolbox.Recipe(name.Text.Trim(), append.Text.Trim(), int.Parse(rotation.Text), range.Text.Trim()) with
    { Layout = recipe?.Layout ?? new LayoutSettings(), MinimumPages = recipe?.MinimumPages ?? 1, MaximumPages = recipe?.MaximumPages ?? 2000 };

    /// <summary>
    /// The example's input files go into a new scratch folder, which is deleted on close.
    /// </summary>
    internal void LoadExample(int index) { var (items, example) = PdfToolbox.Example(index, Scratch()); inputs = items; Show(example); }

    internal async Task Prepare()
    {
        // The recipe and inputs are captured first, so edits during the run do not change what is
        // prepared.
        var current = Read(); var items = inputs;
        status.Text = t("Preparing…");
        var result = await Task.Run(() => PdfToolbox.Run(items, current));
        // recipe is set to what was actually run, so Export and the repeat package use the same
        // sequence as the result.
        recipe = current; ResultForCheck = result; rows.ItemsSource = result.Rows;
        // The first value Outputs yields is previewed; if there is no output at all, the preview
        // is cleared.
        var first = result.Outputs.Values.FirstOrDefault();
        image.Source = first == null ? null : await render(PdfJob.FromBytes(first, "toolbox-output.pdf"), 0);
        // Every row whose status is not "Failed" counts, for example "19 / 20" when one input of
        // twenty failed.
        status.Text = $"{result.Rows.Count(r => r.Status != "Failed")} / {result.Rows.Length} " + t("inputs prepared. Review before export.");
    }

    PdfToolbox.Result Prepared() => ResultForCheck ?? throw new LayoutException(t("Prepare and review the sequence first."));

    internal async Task Export(string folder)
    {
        // recipe is non-null here because the Prepare that produced the result also set it.
        var result = Prepared(); var current = recipe!;
        await Task.Run(() => PdfToolbox.Export(folder, result, current));
        status.Text = t("Published to ") + folder;
    }

    internal void SaveForCheck(string path)
    {
        var result = Prepared();
        // The package uses the first row that has an output. If no row has one, First throws and
        // Add shows the message.
        var first = result.Rows.First(r => result.Outputs.ContainsKey(r.Id));
        // The package keeps that row's original input bytes, its output, the recipe and the
        // result's recipe fingerprint.
        PdfToolbox.SaveProject(path, PdfJob.FromBytes(inputs.First(i => i.Id == first.Id).Pdf, first.Input), PdfJob.FromBytes(result.Outputs[first.Id], "result.pdf"), recipe!, result.RecipeFingerprint);
        status.Text = t("Repeat package saved.");
    }

    internal void OpenForCheck(string path)
    {
        // The package's assets are unpacked into a new scratch folder, which is cleaned on close;
        // the third returned value is not used.
        var (original, reopened, _) = PdfToolbox.OpenProject(path, Scratch());
        // A reopened package becomes a single input with id 0001.
        inputs = [new PdfToolbox.Item("0001", Path.GetFileName(original.SourcePath), original.SourceBytes())];
        Show(reopened);
    }

    internal void RangeForCheck(string value) => range.Text = value;

    /// <summary>Removes the example and reopened-asset folders this window created.</summary>
    internal void CleanForCheck()
    {
        // Only folders that still exist are deleted, each recursively. An IOException leaves that
        // folder in place and moves on to the next one.
        foreach (var folder in scratch.Where(Directory.Exists).ToArray()) try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// The help window opens modeless and owned by this window.
    /// </summary>
    internal void Help() => new Window
    {
        Owner = this, Title = t("PDF toolbox — help"), Width = 560, Height = 420,
        Content = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12),
            Text = t("Add 1–20 input PDFs or load an example. Each input gets the linked PDF appended, is rotated and then the listed pages are extracted. Prepare shows every input's result; failed inputs are reported and skipped. Export publishes a new folder with the outputs and a report. A repeat package keeps the original, the sequence and its linked file.") }
    }.Show();
}
