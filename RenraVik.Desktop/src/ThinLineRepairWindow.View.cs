/*
 * The view of ThinLineRepairWindow, built in code: page range, minimum width and hairline choice
 * with Analyze, the findings with their stroke choices, before/after columns (through
 * PreviewColumn), review and Apply.
 */
using RenraVik.Pdf;

namespace RenraVik.App;

internal partial class ThinLineRepairWindow
{
    internal ThinLineRepairWindow(MainWindow host, Func<PdfJob> capture, Func<ThinLineRepairResult, Task> commit)
    {
        this.host = host; this.capture = capture; this.commit = commit;
        Title = "Thin line repair"; Width = 1200; Height = 880; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        PageRangeInput = new TextBox { Text = "all", MinWidth = 140, Margin = new Thickness(4, 0, 10, 0) };
        MinimumInput = new TextBox { Text = "0.25", MinWidth = 60, Margin = new Thickness(4, 0, 10, 0) };
        HairlinesInput = new CheckBox { Content = "Include zero-width hairlines", IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        prepare = new Button { Content = "Preview selected strokes", Margin = new Thickness(0, 0, 8, 0) };
        Navigator = new PageNavigator();
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition()); body.ColumnDefinitions.Add(new ColumnDefinition());
        PreviewColumn("Before", beforeImage, beforeSize, 0, out var beforeZoom, body);
        PreviewColumn("After supported repairs", afterImage, afterSize, 1, out var afterZoom, body);
        BeforeZoom = beforeZoom; AfterZoom = afterZoom;
        var top = new WrapPanel();
        foreach (var (label, input) in new (string, UIElement)[] { ("Pages", PageRangeInput), ("Minimum width · pt", MinimumInput) })
        { top.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center }); top.Children.Add(input); }
        foreach (UIElement element in new UIElement[] { HairlinesInput, refresh, prepare, Navigator }) top.Children.Add(element);
        var findings = new ScrollViewer { Content = findingsPanel, Width = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var footer = new StackPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal }; actions.Children.Add(apply);
        foreach (UIElement element in new UIElement[] { reviewed, actions, status })
            footer.Children.Add(element);
        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(footer, Dock.Bottom); DockPanel.SetDock(findings, Dock.Left);
        root.Children.Add(top); root.Children.Add(footer); root.Children.Add(findings); root.Children.Add(body);
        Content = root;

        PageRangeInput.TextChanged += (_, _) => Invalidate(); MinimumInput.TextChanged += (_, _) => Invalidate();
        HairlinesInput.Checked += (_, _) => Invalidate(); HairlinesInput.Unchecked += (_, _) => Invalidate();
        Navigator.Changed += page => { if (syncing) return; desired = page - 1; ShowDetails(); LastRender = RenderAsync(); };
        reviewed.Checked += (_, _) => UpdateApply(); reviewed.Unchecked += (_, _) => UpdateApply();
        refresh.Click += async (_, _) => await RefreshAsync();
        prepare.Click += async (_, _) => await PrepareSelectedAsync();
        apply.Click += async (_, _) => { try { await ApplyAsync(); } catch (Exception exception) { status.Text = exception.Message; } };
        Closing += OnClosing;
        Loaded += (_, _) => Ready = RefreshAsync();
        UpdateApply();
    }
}
