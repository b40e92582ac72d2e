/*
 * The view of AccessibilityWindow, built in code: the tag tree on the left, the page preview and
 * the selected tag's editor (order and alternate text) on the right, Prepare and the acknowledged
 * Apply below.
 */
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class AccessibilityWindow
{
    internal AccessibilityWindow(MainWindow host)
    {
        // The job is taken from the host first because the page navigator's range below is set
        // from its page count.
        this.host = host; source = host.RequireJob();
        Owner = host; Title = "Accessibility · tag order and alternate text"; Width = 1000; Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Tree = new TreeView { Margin = new Thickness(0, 0, 12, 0), MinWidth = 320 };
        // The navigator's range is the number of pages in the source job.
        Pages = new PageNavigator(); Pages.SetRange(source.Pages.Count);
        var order = new StackPanel { Orientation = Orientation.Horizontal };
        order.Children.Add(UpButton); order.Children.Add(DownButton);
        // The editor stacks, top to bottom, the tag details, the Up/Down row, the "Alternate text"
        // caption and the text box.
        foreach (UIElement element in new UIElement[] { Details, order, new TextBlock { Text = "Alternate text", Margin = new Thickness(0, 8, 0, 3) }, AltInput })
            editor.Children.Add(element);
        var right = new StackPanel();
        foreach (UIElement element in new UIElement[] { Pages, Dimensions, artwork, editor, PrepareButton, Changes, Acknowledge, ApplyButton, Status })
            right.Children.Add(element);
        var root = new DockPanel { Margin = new Thickness(16) };
        var scroll = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The scroll viewer is docked right before the tree is added, so the tree, as the
        // DockPanel's last child, fills the remaining width (at least 320).
        DockPanel.SetDock(scroll, Dock.Right); root.Children.Add(scroll); root.Children.Add(Tree);
        Content = root;

        // Handlers are attached only after every control is built, so nothing set above, such as
        // the navigator range, reaches them.
        Pages.Changed += PageChanged; Tree.SelectedItemChanged += TreeSelectionChanged;
        UpButton.Click += UpClicked; DownButton.Click += DownClicked; AltInput.TextChanged += AltChanged;
        PrepareButton.Click += PrepareClicked; ApplyButton.Click += ApplyClicked;
        // Checking and unchecking the acknowledgement go to separate handlers.
        Acknowledge.Checked += AcknowledgeChecked; Acknowledge.Unchecked += AcknowledgeUnchecked;
        Loaded += WindowLoaded; Closing += WindowClosing; Closed += WindowClosed;
    }
}
