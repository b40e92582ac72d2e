/*
 * Lists full-layout proposals for a job, limited to beginner sheet sizes when the host is in
 * beginner mode. Picking a proposal or turning a page imposes the job with that proposal's
 * settings and renders one sheet through the host preview. Apply is enabled only after that
 * preview finishes, and confirming stores the settings in Result and returns a true dialog result.
 * When nothing is proposed, the current settings are imposed once more just to report why.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed class AutoSizeWindow : Window
{
    private readonly MainWindow host;
    private readonly PdfJob source;
    private readonly ListBox choices = new() { DisplayMemberPath = nameof(LayoutFix.Label) };
    private readonly TextBlock detail = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Image image = new();
    private readonly PageNavigator navigator = new();
    private readonly Button apply = new() { Content = "Use this _proposal", IsEnabled = false };
    /// <summary>
    /// Each preview increments this; a preview whose token no longer matches discards its bitmap
    /// and error.
    /// </summary>
    private int generation;
    /// <summary>
    /// True while the latest preview renders; it blocks applying and closing.
    /// </summary>
    private bool rendering;
    /// <summary>
    /// Stays null unless a proposal is applied.
    /// </summary>
    internal LayoutSettings? Result { get; private set; }
    internal IReadOnlyList<LayoutFix> Proposals { get; }

    internal AutoSizeWindow(MainWindow host, Window owner, PdfJob source, LayoutSettings current)
    {
        this.host = host; this.source = source;
        Owner = owner;
        Title = "Auto Fix / Auto Size · artwork at 100%";
        Width = 1080; Height = 820; Background = Brushes.White;
        Proposals = AutoLayout.Propose(source.Pages, current)
            .Where(p => !host.Beginner || PaperPolicy.BeginnerSize(p.Settings.SheetWidth, p.Settings.SheetHeight))
            .ToArray();

        var root = new DockPanel { Margin = new Thickness(20), Background = Brushes.White };
        Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "Auto Fix / Auto Size", FontSize = 24 });
        header.Children.Add(new TextBlock { Text = "Keep artwork at 100% and preserve marks. Choose a complete proposal; review the finished size, paper, margins, rotation and repeat count below.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 12) });
        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        footer.Children.Add(detail);
        footer.Children.Add(apply);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(285) });
        grid.ColumnDefinitions.Add(new());
        root.Children.Add(grid);
        grid.Children.Add(choices);
        var preview = new DockPanel { Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(preview, 1);
        grid.Children.Add(preview);
        DockPanel.SetDock(navigator, Dock.Top);
        preview.Children.Add(navigator);
        preview.Children.Add(new PreviewZoom(image));

        choices.ItemsSource = Proposals;
        choices.SelectionChanged += async (_, _) => await PreviewAsync();
        navigator.Changed += async _ => await PreviewAsync();
        apply.Click += (_, _) =>
        {
            // Checking rendering and the image again means a click that arrives while a newer
            // preview is pending does nothing.
            if (!rendering && image.Source is not null && choices.SelectedItem is LayoutFix fix)
            { Result = fix.Settings; DialogResult = true; }
        };
        Loaded += async (_, _) =>
        {
            // Setting SelectedIndex raises SelectionChanged, which starts a preview; the explicit
            // call that follows takes a newer token, so the first result is dropped.
            if (Proposals.Count > 0) { choices.SelectedIndex = 0; await PreviewAsync(); }
            else
            {
                string why = "";
                // Repeats fold inference in wicket mode and the imposition of the current settings
                // only to capture a LayoutException message; on success why stays empty.
                try { if (current.Mode == LayoutMode.Folded) AutoLayout.InferFold(source.Pages, current); Imposer.Create(source.Pages, current); }
                catch (LayoutException ex) { why = ex.Message; }
                detail.Text = $"No valid 100% proposal was found. {why} Review the selected page boxes, complete panel count, fold pattern/tuck, gripper and available sheet sizes. Mixed panels may need matching source artwork or deliberate page standardisation. Standard workspace unlocks larger stock. No page was cropped or scaled.";
            }
        };
        // Closing is refused mid-render, so the pending preview never updates a closed window.
        Closing += (_, e) => { if (rendering) { e.Cancel = true; detail.Text = "Wait for the proposal preview to finish."; } };
    }

    /// <summary>
    /// As in Loaded, the selection change starts one preview and the awaited call supersedes it.
    /// </summary>
    internal async Task SelectAsync(int index) { choices.SelectedIndex = index; await PreviewAsync(); }

    private async Task PreviewAsync()
    {
        if (choices.SelectedItem is not LayoutFix fix) return;
        int token = ++generation;
        rendering = true;
        // Disabling apply and clearing the image first means the previous proposal's bitmap can
        // never be applied under the new selection.
        apply.IsEnabled = false;
        image.Source = null;
        detail.Text = fix.Explanation;
        try
        {
            var plan = Imposer.Create(source.Pages, fix.Settings);
            // The range comes from the new plan, and the page is read back afterwards, because
            // proposals can produce different sheet counts.
            navigator.SetRange(plan.Sheets.Count, navigator.Value);
            int index = navigator.Value - 1;
            var bitmap = await host.PreviewLayoutPageAsync(source, plan, index);
            // A stale preview leaves rendering set, because the newer preview owns the flag and
            // clears it in its own finally.
            if (token != generation) return;
            image.Source = bitmap;
            apply.IsEnabled = true;
        }
        catch (Exception ex) { if (token == generation) detail.Text = ex.Message; }
        finally { if (token == generation) rendering = false; }
    }
}
