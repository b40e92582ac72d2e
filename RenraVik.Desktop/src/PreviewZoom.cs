/*
 * Wraps a preview Image in a toolbar and scroll frame and sizes it so a factor of 1 fits the whole
 * page in the viewport. Every zoom path (toolbar buttons, ctrl+wheel and the context menu) goes
 * through Set, which clamps the factor and calls Resize to rewrite the image's explicit Width and
 * Height. Resize also runs when the viewport resizes, when the frame loads and when the image
 * source changes. ViewChanged fires on every zoom and scroll, and Match lets one frame copy
 * another's factor and relative scroll position. Attach swaps a bare image in a window for a frame
 * in the same layout slot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfImage = System.Windows.Controls.Image;

namespace RenraVik.App;

/// <summary>
/// An on-screen proof with the same zoom vocabulary people expect elsewhere:
/// Fit shows the whole page, the presets enlarge it about the centre, and
/// Photoshop-style ctrl+wheel steps through them. The factor is relative to
/// the fitted view, so 100% is where you start regardless of the paper size -
/// and the percentage is only true at 100% each way: 11in of Letter spans
/// 1056 1/96in units, and the screen rarely has that many pixels.
/// </summary>
internal sealed class PreviewZoom : DockPanel
{
    private readonly Image image;
    private readonly ScrollViewer scroll;
    private readonly TextBlock label = new() { VerticalAlignment = VerticalAlignment.Center };
    private double factor = 1;
    /// <summary>
    /// Holds the pointer position where a drag started, relative to the ScrollViewer; null whenever
    /// no drag is under way, which the move and button-up handlers test.
    /// </summary>
    private Point? start;
    /// <summary>
    /// The scroll offsets at the moment the drag began, so each move is measured from a fixed point
    /// rather than accumulated.
    /// </summary>
    private Point origin;

    internal double Factor => factor;
    internal event Action? ViewChanged;

    public PreviewZoom(Image image)
    {
        this.image = image;
        LastChildFill = true;
        var toolbar = new WrapPanel { Margin = new Thickness(0, 2, 0, 5) };
        DockPanel.SetDock(toolbar, Dock.Top); Children.Add(toolbar);
        Control(toolbar, "−", () => Set(factor / 1.25), "Zoom out in this preview");
        toolbar.Children.Add(label);
        Control(toolbar, "+", () => Set(factor * 1.25), "Zoom in to inspect this preview");
        Control(toolbar, "Fit", () => Set(1), "Fit the whole page. Percentages are relative to this fitted view.");
        scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = System.Windows.Media.Brushes.Transparent, Content = image,
        };
        // Fill with explicit Width and Height means Resize alone decides the drawn size; top-left
        // alignment pins the image to the scroll origin once it outgrows the viewport.
        Children.Add(scroll); image.Stretch = System.Windows.Media.Stretch.Fill;
        image.HorizontalAlignment = HorizontalAlignment.Left;
        image.VerticalAlignment = VerticalAlignment.Top;
        scroll.SizeChanged += (_, _) => Resize();
        Loaded += (_, _) => Resize();
        // An explicit handler: a binding would be re-arming on every open
        // and would not outlive the window.
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
            Image.SourceProperty, typeof(Image)).AddValueChanged(image, SourceChanged);
        Unloaded += (_, _) => System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
            Image.SourceProperty, typeof(Image)).RemoveValueChanged(image, SourceChanged);
        Loaded += (_, _) =>
        {
            System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                Image.SourceProperty, typeof(Image)).RemoveValueChanged(image, SourceChanged);
            System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                Image.SourceProperty, typeof(Image)).AddValueChanged(image, SourceChanged);
        };
        // Only offset changes are reported here; extent or viewport changes from a resize do not
        // raise ViewChanged, while Set raises it itself after zooming.
        scroll.ScrollChanged += (_, e) =>
        {
            if (e.HorizontalChange != 0 || e.VerticalChange != 0) ViewChanged?.Invoke();
        };
        // The preview event runs before the ScrollViewer scrolls. Marking it handled stops a
        // ctrl+wheel turn from scrolling as well as zooming, and a plain wheel still scrolls.
        scroll.PreviewMouseWheel += (_, e) =>
        {
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;
            Set(factor * (e.Delta > 0 ? 1.25 : 0.8));
            e.Handled = true;
        };
        // Drag to pan, as a reader does while zoomed in. Only where the
        // proof is bigger than the viewport - otherwise the click is free.
        scroll.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // A drag that starts on the scrollbar belongs to the scrollbar -
            // capturing the mouse here would swallow every click on it.
            for (DependencyObject? d = e.OriginalSource as DependencyObject; d != null && !ReferenceEquals(d, scroll);
                d = System.Windows.Media.VisualTreeHelper.GetParent(d))
                if (d is System.Windows.Controls.Primitives.ScrollBar) return;
            // From here until button-up, start being non-null is what enables panning in the move
            // handler.
            start = e.GetPosition(scroll);
            origin = new Point(scroll.HorizontalOffset, scroll.VerticalOffset);
            // Capture keeps move and button-up events arriving when the pointer leaves the
            // viewport mid-drag.
            scroll.CaptureMouse(); scroll.Cursor = Cursors.Hand; e.Handled = true;
        };
        scroll.PreviewMouseMove += (_, e) =>
        {
            if (start is not { } s) return;
            Point now = e.GetPosition(scroll);
            // Subtracting the current point makes the page follow the pointer: dragging 50 units
            // right from offset 300 gives 300 + s.X - (s.X + 50) = 250.
            scroll.ScrollToHorizontalOffset(origin.X + s.X - now.X);
            scroll.ScrollToVerticalOffset(origin.Y + s.Y - now.Y);
        };
        scroll.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (start is null) return;
            start = null; scroll.ReleaseMouseCapture(); scroll.Cursor = Cursors.Arrow; e.Handled = true;
        };
        // If capture is taken away without a button-up, clearing start stops later moves from
        // panning.
        scroll.LostMouseCapture += (_, _) => { start = null; };
        var menu = new ContextMenu();
        var zoom = MouseMenus.Group(menu, "Zoom");
        MouseMenus.Action(zoom, "Increase", () => Set(factor * 1.25));
        MouseMenus.Action(zoom, "Decrease", () => Set(factor / 1.25));
        foreach (double value in new[] { .5, 1, 1.5, 2, 3, 4, 8 })
        {
            double chosen = value;
            // Gives labels such as 50% of fit for 0.5 and 800% of fit for 8, with 1 shown as Fit
            // page.
            MouseMenus.Action(zoom, chosen == 1 ? "Fit page" : $"{chosen * 100:0}% of fit", () => Set(chosen));
        }
        var move = MouseMenus.Group(menu, "Move around page");
        MouseMenus.Action(move, "Top", () => scroll.ScrollToTop());
        MouseMenus.Action(move, "Bottom", () => scroll.ScrollToBottom());
        MouseMenus.Action(move, "Left", () => scroll.ScrollToLeftEnd());
        MouseMenus.Action(move, "Right", () => scroll.ScrollToRightEnd());
        ContextMenu = menu;
    }

    void SourceChanged(object? sender, EventArgs e) => Resize();

    /// <summary>
    /// Clamps to 0.25 through 8, so repeated zoom out stops at 25% and the 8 preset is the ceiling;
    /// one step in from 1 gives 1.25, and the wheel's 0.8 equals one step out.
    /// </summary>
    internal void Set(double value)
    {
        factor = Math.Clamp(value, 0.25, 8);
        Resize();
        ViewChanged?.Invoke();
    }

    internal void Match(PreviewZoom other)
    {
        // Compare the factor, not the scroll offset: each page runs its own
        // ScrollViewer, and a tall page walks further than a square poster
        // for the same turn of the wheel, which is how they drifted apart.
        if (Math.Abs(factor - other.factor) > 0.00001)
        {
            factor = other.factor;
            Resize();
        }
        // The offset still has to stay put if the views are not pixel-equal.
        double fraction = other.scroll.ScrollableWidth <= 0 ? 0 : other.scroll.HorizontalOffset / other.scroll.ScrollableWidth;
        double down = other.scroll.ScrollableHeight <= 0 ? 0 : other.scroll.VerticalOffset / other.scroll.ScrollableHeight;
        // Offsets within 0.2 are left alone, so a near-equal view does not scroll again and raise
        // another ScrollChanged and ViewChanged.
        if (Math.Abs(scroll.HorizontalOffset - fraction * scroll.ScrollableWidth) > 0.2)
            scroll.ScrollToHorizontalOffset(fraction * scroll.ScrollableWidth);
        if (Math.Abs(scroll.VerticalOffset - down * scroll.ScrollableHeight) > 0.2)
            scroll.ScrollToVerticalOffset(down * scroll.ScrollableHeight);
    }

    private void Resize()
    {
        label.Text = $"{factor * 100:0}% of fit";
        // With no source, or an empty one, only the label updates and the image keeps its current
        // size.
        if (image.Source is not { Width: > 0, Height: > 0 } source) return;
        double availableWidth = Math.Max(20, scroll.ActualWidth - 22), availableHeight = Math.Max(20, scroll.ActualHeight - 22);
        // The smaller of the two ratios fits the whole page. A 522 by 822 viewport leaves 500 by
        // 800; an 800 by 1000 source gives min(0.625, 0.8) = 0.625, so 500 by 625 at factor 1 and
        // 1000 by 1250 at factor 2.
        double scale = Math.Min(availableWidth / source.Width, availableHeight / source.Height) * factor;
        image.Width = source.Width * scale; image.Height = source.Height * scale;
    }

    // A bitmap shown directly in the window: put a zoom frame around it
    // where it belongs.
    internal static void Attach(WpfImage image)
    {
        // Images outside any window, or in MainWindow, keep their original layout.
        if (Window.GetWindow(image) is MainWindow or null) return;
        for (DependencyObject? parent = System.Windows.Media.VisualTreeHelper.GetParent(image); parent != null;
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent))
            if (parent is PreviewZoom or ItemsControl) return;
        var host = image.Parent;
        if (host is not Panel and not Border) return;
        // The Grid and DockPanel placement is read before removal so the frame can take over
        // exactly the slot the image held.
        int row = Grid.GetRow(image), column = Grid.GetColumn(image),
            rows = Grid.GetRowSpan(image), columns = Grid.GetColumnSpan(image);
        Dock dock = DockPanel.GetDock(image);
        if (host is Panel panel)
        {
            int index = panel.Children.IndexOf(image);
            panel.Children.RemoveAt(index);
            var zoom = new PreviewZoom(image);
            Grid.SetRow(zoom, row); Grid.SetColumn(zoom, column);
            Grid.SetRowSpan(zoom, rows); Grid.SetColumnSpan(zoom, columns);
            DockPanel.SetDock(zoom, dock);
            // Inserting at the original index keeps the sibling order, which decides layout in a
            // DockPanel and StackPanel.
            panel.Children.Insert(index, zoom);
        }
        else if (host is Border border) { border.Child = null; border.Child = new PreviewZoom(image); }
    }

    /// <summary>
    /// Adds one toolbar button whose click runs the given action, with the hint as its tooltip.
    /// </summary>
    private static void Control(Panel toolbar, string text, Action action, string hint)
    {
        Button button = new()
        {
            Content = text,
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(2),
            ToolTip = hint,
        };
        button.Click += (_, _) => action();
        toolbar.Children.Add(button);
    }
}
