/*
 * Builds a modal dialog where the operator picks a cover document, a body document, a cover
 * arrangement and two options. It then runs CoverBodyAssembly.Prepare off the UI thread and
 * previews the combined pages one at a time. Every input change throws away the prepared result,
 * and the Key fingerprint ties a preview to the exact inputs it was built from. Apply only sets
 * DialogResult once a preview exists, still matches the current inputs and the review box is
 * ticked. The caller then reads Result, CoverId and BodyId.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

// Cover + body assembler.
internal sealed class CoverAssemblyWindow : Window
{
    /// <summary>
    /// Owner window, and the source of page bitmaps through ToolBitmapAsync.
    /// </summary>
    private readonly MainWindow host;
    private readonly ComboBox cover = new(), body = new(), kind = new();
    private readonly CheckBox pad = new() { Content = "Add necessary body blanks before the inside back cover" };
    private readonly CheckBox rightBinding = new() { Content = "Right-to-left binding" };
    private readonly CheckBox reviewed = new() { Content = "I checked the cover roles and page order" };
    private readonly Image image = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly PageNavigator navigator = new();
    private readonly Button preview = new() { Content = "Preview assembled booklet" }, apply = new() { Content = "Open assembled booklet as a new document", IsEnabled = false };
    /// <summary>
    /// True while PrepareAsync runs; it blocks a second preparation, blocks apply and cancels
    /// closing the window.
    /// </summary>
    private bool working;
    /// <summary>
    /// Key() of the inputs the current Result was built from; empty means there is no valid
    /// preview, so apply stays disabled.
    /// </summary>
    private string preparedKey = "";
    internal CoverBodyResult? Result { get; private set; }
    internal Guid CoverId => ((OpenDocumentChoice)cover.SelectedItem).Id;
    internal Guid BodyId => ((OpenDocumentChoice)body.SelectedItem).Id;

    internal CoverAssemblyWindow(MainWindow host, OpenDocumentChoice[] documents, Guid? active)
    {
        this.host = host;
        Owner = host;
        Title = "Add a cover to a folded booklet";
        Width = 1100; Height = 820; MinWidth = 880; MinHeight = 650;
        Background = Brushes.White;
        cover.ItemsSource = body.ItemsSource = documents;
        // The body defaults to the active document, else the first one; documents[0] and the First
        // call below throw if the array is empty or has no second document, so the caller must
        // pass at least two distinct documents.
        body.SelectedItem = documents.FirstOrDefault(d => d.Id == active) ?? documents[0];
        cover.SelectedItem = documents.First(d => d.Id != ((OpenDocumentChoice)body.SelectedItem).Id);
        kind.ItemsSource = new[] { "Four cover pages in reading order", "Two folded cover spreads · outside, inside", "One outside spread · blank inside cover" };
        // PrepareAsync casts SelectedIndex straight to CoverInputKind, so the order of this list
        // must follow that enum; index 1 preselects the two-spread arrangement.
        kind.SelectedIndex = 1;
        var root = new DockPanel { Margin = new Thickness(20), Background = Brushes.White };
        Content = root;
        var title = new TextBlock { Text = "Cover + booklet body", FontSize = 24, Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(title, Dock.Top); root.Children.Add(title);
        var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        bottom.Children.Add(reviewed); bottom.Children.Add(apply); bottom.Children.Add(status);
        var split = new Grid(); split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(335) });
        split.ColumnDefinitions.Add(new ColumnDefinition()); root.Children.Add(split);
        var form = new StackPanel { Margin = new Thickness(0, 0, 18, 0) }; split.Children.Add(form);
        form.Children.Add(new TextBlock { Text = "Cover document" }); form.Children.Add(cover);
        form.Children.Add(new TextBlock { Text = "Internal booklet document" }); form.Children.Add(body);
        form.Children.Add(new TextBlock { Text = "Cover arrangement" }); form.Children.Add(kind);
        form.Children.Add(pad); form.Children.Add(rightBinding);
        form.Children.Add(preview); form.Children.Add(new TextBlock
        {
            Text = "Left-to-right spreads: outside = back | front; inside = inside front | inside back. A four-page cover must already be front, inside front, inside back, back.\n\nThe result is front cover, inside front, body, optional body blanks, inside back, back cover. It opens as a separate folded-booklet document; original tabs remain open.\n\nThis assembly is for folded covers without a spine. Perfect-bound wraps, jackets and differing stocks should retain separate cover/body production outputs. Existing page artwork stays vector; document-level bookmarks and tags are not merged.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 15, 0, 0)
        });
        var right = new DockPanel(); Grid.SetColumn(right, 1); split.Children.Add(right);
        DockPanel.SetDock(navigator, Dock.Top); right.Children.Add(navigator);
        right.Children.Add(new PreviewZoom(image));
        // Any input change invalidates the preview, so an old result is never applied to new
        // settings.
        cover.SelectionChanged += (_, _) => ClearPrepared();
        body.SelectionChanged += (_, _) => ClearPrepared();
        kind.SelectionChanged += (_, _) => ClearPrepared();
        pad.Checked += (_, _) => ClearPrepared(); pad.Unchecked += (_, _) => ClearPrepared();
        rightBinding.Checked += (_, _) => ClearPrepared(); rightBinding.Unchecked += (_, _) => ClearPrepared();
        // Ticking the box enables apply only for a finished preview whose key still matches the
        // current inputs.
        reviewed.Checked += (_, _) => apply.IsEnabled = !working && Result is not null && preparedKey == Key();
        reviewed.Unchecked += (_, _) => apply.IsEnabled = false;
        preview.Click += async (_, _) => await PrepareAsync();
        navigator.Changed += async _ => await RenderAsync();
        // Every condition is checked again here rather than relying on IsEnabled; setting
        // DialogResult closes the dialog.
        apply.Click += (_, _) => { if (!working && Result is not null && preparedKey == Key() && reviewed.IsChecked == true) DialogResult = true; };
        Closing += (_, e) => { if (working) { e.Cancel = true; status.Text = "Wait for the assembly preview to finish."; } };
    }

    /// <summary>
    /// Fingerprint of every input: the two ids followed by, for example, "/1/True/False" for two
    /// cover spreads with padding on and left-to-right binding.
    /// </summary>
    private string Key() => CoverId + "/" + BodyId + "/" + kind.SelectedIndex + "/" + pad.IsChecked + "/" + rightBinding.IsChecked;
    private void ClearPrepared() { Result = null; preparedKey = ""; reviewed.IsChecked = false; apply.IsEnabled = false; image.Source = null; }
    private async System.Threading.Tasks.Task RenderAsync()
    {
        if (Result is null) return;
        // navigator.Value is 1-based; the index and Result are captured so that a slow render
        // finishing after the page or result changed is dropped and does not overwrite the newer
        // view.
        var index = navigator.Value - 1; var current = Result;
        var bitmap = await host.ToolBitmapAsync(current.Document, index, 750);
        if (Result == current && navigator.Value - 1 == index) { image.Source = bitmap; status.Text = $"Page {index + 1}: {current.PageMap[index]}"; }
    }
    private async System.Threading.Tasks.Task PrepareAsync()
    {
        if (working) return;
        working = true;
        // Inputs stay locked during preparation, so Key() read after the await still describes the
        // inputs Prepare used.
        cover.IsEnabled = body.IsEnabled = kind.IsEnabled = pad.IsEnabled = rightBinding.IsEnabled = preview.IsEnabled = false;
        ClearPrepared();
        try
        {
            var c = (OpenDocumentChoice)cover.SelectedItem; var b = (OpenDocumentChoice)body.SelectedItem;
            if (c.Id == b.Id) throw new LayoutException("Choose separate cover and body documents.");
            var mode = (CoverInputKind)kind.SelectedIndex; var padding = pad.IsChecked == true; var rtl = rightBinding.IsChecked == true;
            // The assembly runs on a worker thread; only the chosen documents and plain values
            // captured beforehand cross into it.
            Result = await System.Threading.Tasks.Task.Run(() => CoverBodyAssembly.Prepare(c.Document, b.Document, mode, padding, rtl));
            navigator.SetRange(Result.Document.Pages.Count);
            await RenderAsync();
            // Set only after the first page has rendered; until then ticking the review box cannot
            // enable apply.
            preparedKey = Key();
            status.Text = $"{Result.Document.Pages.Count} reading-order pages · {Result.AddedBodyBlanks} body blanks. Inspect the cover roles and body order, then confirm.";
        }
        catch (Exception error) { ClearPrepared(); status.Text = error.Message; }
        finally { working = false; cover.IsEnabled = body.IsEnabled = kind.IsEnabled = pad.IsEnabled = rightBinding.IsEnabled = preview.IsEnabled = true; }
    }
}
