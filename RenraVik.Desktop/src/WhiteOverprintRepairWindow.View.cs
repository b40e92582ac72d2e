/*
 * The view of WhiteOverprintRepairWindow (and of NeutralRgbCleanupWindow, which derives from it),
 * built in code: page range and Refresh, before/after columns (through PreviewColumn), findings,
 * review and Apply.
 */
using RenraVik.Pdf;

namespace RenraVik.App;

partial class WhiteOverprintRepairWindow
{
    internal WhiteOverprintRepairWindow(MainWindow host, Window owner, Func<PdfJob> capture, Func<WhiteOverprintRepairResult, Task> commit, bool neutral)
    {
        this.host = host; this.capture = capture; this.commit = commit; this.neutral = neutral;
        Owner = owner; Width = 1180; Height = 860; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The neutral flag chooses between the two window titles and is also stored for later use.
        Title = neutral ? "Neutral RGB cleanup · DeviceGray for neutral flat paints" : "White overprint repair";
        // The page range starts as "all".
        PageRangeInput = new TextBox { Text = "all", MinWidth = 160, Margin = new Thickness(6, 8, 6, 0) };
        Navigator = new PageNavigator();
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition()); body.ColumnDefinitions.Add(new ColumnDefinition());
        // Each preview column hands back its zoom control through an out parameter, which is kept
        // in BeforeZoom and AfterZoom below.
        PreviewColumn("Before", beforeImage, beforeSize, 0, out var beforeZoom, body);
        PreviewColumn("After supported repairs", afterImage, afterSize, 1, out var afterZoom, body);
        BeforeZoom = beforeZoom; AfterZoom = afterZoom;
        var top = new WrapPanel();
        top.Children.Add(new TextBlock { Text = "Pages", VerticalAlignment = VerticalAlignment.Bottom });
        top.Children.Add(PageRangeInput); top.Children.Add(refresh); top.Children.Add(Navigator);
        var footer = new StackPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal }; actions.Children.Add(apply);
        foreach (UIElement element in new UIElement[] { new ScrollViewer { Content = details, MaxHeight = 180, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, reviewed, actions, status })
            footer.Children.Add(element);
        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(footer, Dock.Bottom);
        // The body is added last and is not docked, so it fills the space between the top strip
        // and the footer.
        root.Children.Add(top); root.Children.Add(footer); root.Children.Add(body);
        Content = root;

        // Any edit to the page range clears the review tick and re-evaluates Apply, so a review of
        // one range cannot carry over to another.
        PageRangeInput.TextChanged += (_, _) => { reviewed.IsChecked = false; UpdateApply(); };
        // While syncing is set, page changes are ignored. Otherwise the one-based page is stored
        // zero-based (page 3 becomes 2), details are shown, and a render starts and is kept in
        // LastRender without being awaited.
        Navigator.Changed += page => { if (syncing) return; desired = page - 1; ShowDetails(); LastRender = RenderAsync(); };
        reviewed.Checked += (_, _) => UpdateApply(); reviewed.Unchecked += (_, _) => UpdateApply();
        refresh.Click += async (_, _) => await RefreshAsync();
        // Apply failures are written to the status line instead of escaping the async handler.
        apply.Click += async (_, _) => { try { await ApplyAsync(); } catch (Exception exception) { status.Text = exception.Message; } };
        Closing += OnClosing;
        // Ready starts as a completed task, so anything awaiting it before the window loads does
        // not wait; on load it is replaced by the first refresh.
        Ready = Task.CompletedTask;
        Loaded += (_, _) => Ready = RefreshAsync();
    }
}
