/*
 * The parts the revision comparison window (MainWindow.DifferenceScan.cs) builds itself from: the
 * dark dock host with its top, centre and bottom slots, the board that places the two zoomed
 * previews either side of the divider, the rendering indicator, and the captions and styles it
 * looks up by key.
 */
using System.Windows.Controls.Primitives;
namespace RenraVik.App;

internal enum DockEdge { Left, Top, Right, Bottom }

/// <summary>Top bar (left and right), the centre and a bottom strip; top items dock to their DockEdge in Priority order.</summary>
internal sealed class PreviewDockHost : DockPanel
{
    static readonly DependencyProperty EdgeProperty = DependencyProperty.RegisterAttached("Edge", typeof(DockEdge?), typeof(PreviewDockHost));
    static readonly DependencyProperty PriorityProperty = DependencyProperty.RegisterAttached("Priority", typeof(int), typeof(PreviewDockHost), new(int.MaxValue));
    internal static void SetDock(UIElement element, DockEdge edge) => element.SetValue(EdgeProperty, edge);
    internal static void SetPriority(UIElement element, int priority) => element.SetValue(PriorityProperty, priority);
    internal UIElement? TopLeft { get; init; }
    internal UIElement? TopRight { get; init; }
    internal UIElement? BottomCenter { get; init; }
    internal UIElement? Center { get; init; }
    public PreviewDockHost()
    {
        Background = new SolidColorBrush(Color.FromRgb(38, 43, 51));
        Initialized += (_, _) =>
        {
            var top = new DockPanel { Margin = new Thickness(10, 8, 10, 8) };
            foreach (var (item, edge) in new[] { (TopLeft, DockEdge.Left), (TopRight, DockEdge.Right) }.Where(p => p.Item1 is not null).OrderBy(p => (int)p.Item1!.GetValue(PriorityProperty)))
            { DockPanel.SetDock(item!, (Dock)(int)((DockEdge?)item!.GetValue(EdgeProperty) ?? edge)); top.Children.Add(item); }
            top.Children.Add(new Border());
            DockPanel.SetDock(top, Dock.Top); Children.Add(top);
            if (BottomCenter is { } bottom) { var strip = new Border { Child = bottom, Padding = new Thickness(10), MaxHeight = 260 }; DockPanel.SetDock(strip, Dock.Bottom); Children.Add(strip); }
            if (Center is { } center) Children.Add(center);
        };
    }
}

/// <summary>Places the two previews, once their zoom frames exist, in the columns either side of the divider.</summary>
internal static class PreviewBoard
{
    internal static void Install(ContentControl host, Image left, Image right)
    {
        Grid.SetRow(host, 1); Grid.SetColumnSpan(host, 3);
        host.Loaded += (_, _) =>
        {
            if (host.Content is not null) return;
            var board = new Grid();
            foreach (var width in new[] { new GridLength(1, GridUnitType.Star), new GridLength(10), new GridLength(1, GridUnitType.Star) }) board.ColumnDefinitions.Add(new() { Width = width });
            foreach (var image in new[] { left, right })
            {
                // PreviewZoom has wrapped the image in its scroll frame; the frame is what is placed.
                FrameworkElement frame = image; while (frame.Parent is FrameworkElement parent) frame = parent;
                Grid.SetColumn(frame, Grid.GetColumn(image)); board.Children.Add(frame);
            }
            host.Content = board;
        };
    }
}

/// <summary>A bar shown while any handled preview is still without an image.</summary>
internal sealed class PreviewProgressGrid : Grid
{
    readonly List<Image> images = [];
    public PreviewProgressGrid()
    {
        Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4 });
        Children.Add(new TextBlock { Text = "Rendering previews…", Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) });
    }
    internal void Handle(Image image)
    {
        images.Add(image);
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(Image.SourceProperty, typeof(Image)).AddValueChanged(image, (_, _) => Update());
        Update();
    }
    void Update() => Visibility = images.Any(i => i.Source is null) ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>The window's captions by key.</summary>
internal static class ResourceCache
{
    static readonly Dictionary<string, string> texts = new()
    {
        ["ScanChanges"] = "Scan all pages", ["PreviewFitTogether"] = "Zoom together", ["CompanyPageMustBe"] = "Page",
        ["HighlightChanges"] = "Highlight changes", ["DifferenceResults"] = "Pages with differences",
        ["CompareCompletePages"] = "Compare complete pages; this is not a colour proof or hidden-object comparison.",
    };
    internal static string String(string key) => SharedDesktop.DesktopLanguage.Translate(texts.GetValueOrDefault(key, key));
}

/// <summary>Styles and labels for the comparison controls, captioned from ResourceCache.</summary>
internal static class ComparisonControls
{
    static readonly Dictionary<string, Style> styles = new();
    static Style Make<T>(string key, bool caption) where T : FrameworkElement
    {
        if (styles.TryGetValue(typeof(T).Name + key, out var style)) return style;
        style = new Style(typeof(T));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(10, 0, 0, 0)));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, ResourceCache.String(key)));
        if (caption) style.Setters.Add(new Setter(ContentControl.ContentProperty, ResourceCache.String(key)));
        else style.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, Brushes.White));
        return styles[typeof(T).Name + key] = style;
    }
    internal static Style Button(string key) => Make<Button>(key, true);
    internal static Style CheckBox(string key) => Make<CheckBox>(key, false);
    internal static object Label(string key, int margin, Brush background) =>
        new Label { Content = ResourceCache.String(key), Margin = new Thickness(margin, 0, 0, 0), Background = background, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
}

internal static class ErrorText
{
    internal const string InternalInvalid = "The comparison window could not be built.";
}
