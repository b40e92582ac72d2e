/*
 * The view of PortraitDocumentWindow (its behaviour is in PortraitDocumentWindow.cs), built in code: job
 * actions and source/press-sheet choice on top, page boxes and navigator, the zoomable page, the
 * searchable tool menus, and a timer that keeps the window in step with the main job.
 */
using System.Windows.Threading;
using RenraVik.Core;

namespace RenraVik.App;

internal sealed partial class PortraitDocumentWindow
{
    internal PortraitDocumentWindow(MainWindow host)
    {
        this.host = host;
        // Sizes and the white background are fixed here; the host is both the owner and the target
        // of every job action, so this window holds no job state of its own.
        Owner = host; Title = "Document window"; Width = 760; Height = 980; Background = Brushes.White;
        var actions = new WrapPanel();
        // Each job action only passes a verb string to the host's DocumentViewAction, so the main
        // window decides what "open", "save", "undo" and the other verbs do.
        Add(actions, "Open PDF…", () => host.DocumentViewAction("open"), "Open a PDF as the job");
        Add(actions, "Open job…", () => host.DocumentViewAction("openjob"), "Open a saved job");
        Add(actions, "Save job…", () => host.DocumentViewAction("save"), "Save the job with its history", true);
        Add(actions, "Export / Proof…", () => host.DocumentViewAction("export"), "Export the output or a proof", true);
        Add(actions, "Check before print", () => host.DocumentViewAction("checks"), "Run the print checks in the main window", true);
        // Undo, Redo and both Rotate buttons are kept in fields, unlike the other actions, so the
        // behaviour half of the class can reach them after construction.
        undo = Add(actions, "Undo", () => host.DocumentViewAction("undo"), "Undo the last job change");
        redo = Add(actions, "Redo", () => host.DocumentViewAction("redo"), "Redo the undone job change");
        // The task from RotateAsync is discarded so the click handler stays a plain synchronous
        // Action.
        rotateAnticlockwise = Add(actions, "⟲ Rotate", () => _ = RotateAsync(false), "Rotate the displayed source page anticlockwise", true);
        rotateClockwise = Add(actions, "⟳ Rotate", () => _ = RotateAsync(true), "Rotate the displayed source page clockwise", true);
        Add(actions, "Preferences…", () => host.DocumentViewAction("preferences"), "Program preferences");
        // SelectedIndex 0 starts the window on "Source pages"; index 1 is "Press sheets".
        view = new ComboBox { ItemsSource = new[] { "Source pages", "Press sheets" }, SelectedIndex = 0, Margin = new Thickness(2) };
        title = new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(4) };
        size = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
        status = new TextBlock { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
        message = new TextBlock { Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        boxes = new WrapPanel();
        // One check box is created per PageBoxKind value, keyed by that kind and labelled "<kind>
        // box".
        boxInputs = Enum.GetValues<PageBoxKind>().ToDictionary(kind => kind, kind => new CheckBox { Content = kind + " box", Margin = new Thickness(4, 2, 8, 2) });
        // Checking or unchecking any page box redraws the view.
        foreach (var input in boxInputs.Values) { boxes.Children.Add(input); input.Checked += (_, _) => InvalidateView(); input.Unchecked += (_, _) => InvalidateView(); }
        Navigator = new PageNavigator();
        pageImage = new Image { Stretch = Stretch.Uniform };
        Zoom = new PreviewZoom(pageImage);
        search = new TextBox { ToolTip = "Search tools", Margin = new Thickness(2) };
        toolButtons = new WrapPanel();
        var tools = new StackPanel(); tools.Children.Add(search); tools.Children.Add(toolButtons);
        toolbox = new Expander { Header = "Tools", Content = tools };
        var top = new StackPanel();
        var row = new StackPanel { Orientation = Orientation.Horizontal }; row.Children.Add(view); row.Children.Add(Navigator);
        // The order of this array is the top-to-bottom order of the header: title, actions,
        // view/navigator row, page boxes, size text.
        foreach (UIElement element in new UIElement[] { title, actions, row, boxes, size }) top.Children.Add(element);
        var bottom = new StackPanel(); bottom.Children.Add(toolbox); bottom.Children.Add(status);
        // The message block is added after Zoom in the same grid cell, so it is drawn over the
        // page.
        var page = new Grid { Background = Brushes.White }; page.Children.Add(Zoom); page.Children.Add(message);
        var root = new DockPanel { Background = Brushes.White, Margin = new Thickness(8) };
        DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(bottom, Dock.Bottom);
        // The page is added last because a DockPanel gives its last child the space left between
        // the docked top and bottom panels.
        root.Children.Add(top); root.Children.Add(bottom); root.Children.Add(page);
        Content = root;

        view.SelectionChanged += (_, _) => InvalidateView();
        // The navigator's value goes to sourcePage or outputPage depending on the current view, so
        // each view keeps its own position when the view is switched.
        Navigator.Changed += value => { if (IsSource) sourcePage = value; else outputPage = value; InvalidateView(); };
        search.TextChanged += (_, _) => RenderTools();
        // Every 400 ms Observe runs, which keeps the window in step with the main job by polling.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        timer.Tick += (_, _) => Observe();
        Closing += OnClosing;
        // Setting closed and stopping the timer on Closed prevents further Observe calls after the
        // window is gone.
        Closed += (_, _) => { closed = true; timer.Stop(); };
        // The timer starts only after the first tools render, Observe and redraw have run on
        // Loaded, so ticks never come before the window has content.
        Loaded += (_, _) => { RenderTools(); Observe(); InvalidateView(); timer.Start(); };
    }
}
