/*
 * The view of FlatteningWindow, built in code: source, operation, appearance, preset and layers
 * on the left, the before/after pair (through Panel) on the right, review and Write below.
 */
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class FlatteningWindow
{
    /// <summary>
    /// Every side and footer button gets the same margin and padding from this helper.
    /// </summary>
    static Button Button(string caption) => new() { Content = caption, Margin = new(0, 4, 0, 4), Padding = new(8, 5, 8, 5) };

    /// <summary>With a source the open job is captured on load; without one the operator chooses the original.</summary>
    internal FlatteningWindow(MainWindow host, PdfJob? source)
    {
        // With no source, the hash is an empty string.
        OriginalCurrentSha256 = source?.Sha256 ?? "";
        Owner = host; Title = "Flatten · layers, forms and transparency"; Width = 1200; Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        mode.ItemsSource = new[] { "Flatten forms and comments", "Keep selected layers", "Raster the whole page" }; mode.SelectedIndex = 0;
        appearance.ItemsSource = new[] { "Print appearance", "Screen (normal) appearance" }; appearance.SelectedIndex = 0;
        // The preset starts at index 1, which is 300 DPI.
        preset.ItemsSource = new[] { "150 DPI", "300 DPI", "600 DPI" }; preset.SelectedIndex = 1;
        var left = new StackPanel { Width = 320, Margin = new(0, 0, 14, 0) };
        // The left column is filled top to bottom in this order.
        foreach (UIElement element in new UIElement[] { sourceLabel, choose, new TextBlock { Text = "Operation" }, mode, scope,
                     new TextBlock { Text = "Appearance" }, appearance, new TextBlock { Text = "Raster preset" }, preset, layerPanel, prepare })
            left.Children.Add(element);
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition()); body.ColumnDefinitions.Add(new ColumnDefinition());
        // Each before/after panel is placed in its own column of the body grid.
        Panel("Before · captured original", beforeImage, beforeLabel, 0, ref body);
        Panel("After · exact candidate", afterImage, afterLabel, 1, ref body);
        var right = new DockPanel();
        DockPanel.SetDock(Navigator, Dock.Top); right.Children.Add(Navigator); right.Children.Add(body);
        var footer = new StackPanel();
        foreach (UIElement element in new UIElement[] { reviewed, apply, status }) footer.Children.Add(element);
        var root = new DockPanel { Margin = new(16) };
        var leftScroll = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(footer, Dock.Bottom); DockPanel.SetDock(leftScroll, Dock.Left);
        root.Children.Add(footer); root.Children.Add(leftScroll); root.Children.Add(right);
        Content = root;

        // Changing the operation, appearance or preset calls Invalidate. Ticking or clearing the
        // review box only calls Update.
        mode.SelectionChanged += (_, _) => Invalidate(); appearance.SelectionChanged += (_, _) => Invalidate(); preset.SelectionChanged += (_, _) => Invalidate();
        reviewed.Checked += (_, _) => Update(); reviewed.Unchecked += (_, _) => Update();
        // Page changes made by the window itself, while syncing is set, are ignored. Otherwise the
        // page is stored and rendered.
        Navigator.Changed += page => { if (syncing) return; desired = page; LastRender = RenderAsync(); };
        choose.Click += async (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf" };
            // A cancelled dialog loads nothing.
            if (dialog.ShowDialog(this) == true) await LoadFileAsync(dialog.FileName);
        };
        prepare.Click += async (_, _) => await PrepareAsync();
        // Apply errors are shown in the status line. Errors from prepare are not caught here.
        apply.Click += async (_, _) => { try { await ApplyAsync(); } catch (Exception exception) { status.Text = exception.Message; } };
        Closing += OnClosing;
        // With a source, loading is deferred until the window has loaded. Its bytes and path are
        // passed with external set to false.
        if (source is not null) Loaded += (_, _) => Ready = LoadCapturedAsync(source.SourceBytes(), source.SourcePath, external: false);
        // The scope and action state are set once before the window is shown.
        UpdateScope(); Update();
    }
}
