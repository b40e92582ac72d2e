/*
 * The view of AutoFixWindow, built in code: findings and repair routes on the left, the
 * before/after preview on the right, review and Apply below.
 */
namespace RenraVik.App;

internal sealed partial class AutoFixWindow
{
    internal AutoFixWindow(MainWindow host)
    {
        this.host = host;
        Owner = host; Title = "Auto Fix · print checks and repairs"; Width = 1180; Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The five text blocks share wrapping and spacing, so long findings and labels wrap within
        // the 380-wide left column.
        foreach (var text in new[] { summary, detail, status, beforeLabel, afterLabel }) { text.TextWrapping = TextWrapping.Wrap; text.Margin = new Thickness(0, 5, 0, 7); }
        var buttons = new WrapPanel();
        buttons.Children.Add(scan); buttons.Children.Add(automatic);
        var left = new StackPanel { Width = 380, Margin = new Thickness(0, 0, 14, 0) };
        foreach (UIElement element in new UIElement[] { summary, buttons, issues, detail, choices }) left.Children.Add(element);
        var previews = new Grid();
        previews.ColumnDefinitions.Add(new ColumnDefinition()); previews.ColumnDefinitions.Add(new ColumnDefinition());
        // Each tuple pairs a caption with its image and grid column: before in column 0, after in
        // column 1.
        foreach (var (label, image, column) in new[] { (beforeLabel, before, 0), (afterLabel, after, 1) })
        {
            var panel = new StackPanel { Margin = new Thickness(4) };
            panel.Children.Add(label); panel.Children.Add(image);
            Grid.SetColumn(panel, column); previews.Children.Add(panel);
        }
        var right = new StackPanel(); right.Children.Add(navigator); right.Children.Add(previews);
        var footer = new StackPanel(); footer.Children.Add(reviewed); footer.Children.Add(apply); footer.Children.Add(status);
        var root = new DockPanel { Margin = new Thickness(16) };
        var leftScroll = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The footer is docked bottom and added first, so it spans the full width. The left list
        // is docked left, and the preview scroll viewer, added last, fills the rest.
        DockPanel.SetDock(footer, Dock.Bottom); DockPanel.SetDock(leftScroll, Dock.Left);
        // The preview pane scrolls horizontally so two side-by-side previews wider than the window
        // stay reachable.
        root.Children.Add(footer); root.Children.Add(leftScroll); root.Children.Add(new ScrollViewer { Content = right, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        // Events are wired after the layout is complete, so building the controls raises nothing
        // into the handlers.
        issues.SelectionChanged += OnIssueSelectionChanged;
        scan.Click += OnScanClick; automatic.Click += OnAutomaticClick; apply.Click += OnApplyClick;
        reviewed.Checked += OnReviewedChecked; reviewed.Unchecked += OnReviewedUnchecked;
        navigator.Changed += OnNavigatorPageChanged;
        Loaded += OnLoaded; Closing += OnClosing;
    }
}
