/*
 * The view of StandardisePagesWindow, built in code: page selection, orientation, page size and
 * artwork fit (each through Row, its optional parts in their own panels) on the left, the
 * before/after previews on the right, review and the Inspect / Preview / Apply steps below.
 */
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class StandardisePagesWindow
{
    internal StandardisePagesWindow(MainWindow host, Func<PdfJob> capture, Func<PdfJob, PdfJob, StandardisationPrepared, Task> commit)
    {
        this.host = host; this.capture = capture; this.commit = commit;
        Title = "Standardise mixed pages"; Width = 1240; Height = 900; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        PageRangeInput = new TextBox { Text = "all", Width = 175 };
        Navigator = new PageNavigator();
        BeforeZoom = new PreviewZoom(beforeImage); AfterZoom = new PreviewZoom(afterImage);
        inspect.Content = "1 · Inspect pages"; prepare.Content = "2 · Preview changes"; apply.Content = "3 · Apply reviewed pages";
        reviewed.Content = "I reviewed every changed page in the before/after previews";
        preset.ItemsSource = new[] { "Named paper size…" }.Concat(Imposer.Papers.Keys).ToArray(); preset.SelectedIndex = 0;
        selection.ItemsSource = new[] { "Choose pages…", "All pages", "Current page", "All portrait pages", "All landscape pages" }; selection.SelectedIndex = 0;

        var left = new StackPanel { Width = 380, Margin = new(0, 0, 14, 0) };
        Row(left, "Pages", PageRangeInput, "all, a page, or ranges such as 1,3-5");
        Row(left, "Select", selection, "Fill the page range from a choice");
        left.Children.Add(selectionOrigin);
        Row(left, "Orientation", orientation, "Turn only the pages whose orientation differs");
        directionPanel = Row(left, "Turn direction", direction, "Direction of the 90° turn");
        tolerancePanel = Row(left, "Square tolerance · mm", tolerance, "Pages whose sides differ by no more than this count as square and are not turned");
        Row(left, "Page size", size, "Common paper size for the selected pages");
        customPanel = new StackPanel();
        var dimensions = new WrapPanel();
        Row(dimensions, "Width · mm", WidthInput, "Custom page width"); Row(dimensions, "Height · mm", HeightInput, "Custom page height");
        customPanel.Children.Add(dimensions);
        var sizeButtons = new WrapPanel(); sizeButtons.Children.Add(swap); sizeButtons.Children.Add(match);
        customPanel.Children.Add(sizeButtons);
        Row(customPanel, "Page to match", matchPage, "Source page whose MediaBox size is copied");
        Row(customPanel, "Named size", preset, "Copy a named paper size");
        customPanel.Children.Add(sizeOrigin);
        left.Children.Add(customPanel);
        artworkPanel = Row(left, "Artwork", artwork, "How artwork meets the new paper size");
        foreach (UIElement element in new UIElement[] { artworkHint, limits, summary, reference }) left.Children.Add(element);
        settings.AddRange([PageRangeInput, selection, orientation, tolerance, size, matchPage, preset, match]);

        var previews = new Grid();
        previews.ColumnDefinitions.Add(new ColumnDefinition()); previews.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var (label, zoom, text, column) in new[] { ("Before", BeforeZoom, beforeSize, 0), ("After", AfterZoom, afterSize, 1) })
        {
            var panel = new DockPanel { Margin = new(4) };
            var heading = new StackPanel(); heading.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold }); heading.Children.Add(text);
            DockPanel.SetDock(heading, Dock.Top); panel.Children.Add(heading); panel.Children.Add(zoom);
            Grid.SetColumn(panel, column); previews.Children.Add(panel);
        }
        var right = new DockPanel();
        var pageRow = new StackPanel(); pageRow.Children.Add(Navigator); pageRow.Children.Add(details);
        DockPanel.SetDock(pageRow, Dock.Top); right.Children.Add(pageRow); right.Children.Add(previews);
        var actions = new WrapPanel();
        var close = new Button { Content = "Close" };
        foreach (var button in new[] { inspect, prepare, apply, close }) { button.Margin = new(0, 0, 8, 4); button.Padding = new(10, 5, 10, 5); actions.Children.Add(button); }
        var footer = new StackPanel(); footer.Children.Add(pages); footer.Children.Add(reviewed); footer.Children.Add(actions); footer.Children.Add(status);
        var root = new DockPanel { Margin = new(16) };
        var leftScroll = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(footer, Dock.Bottom); DockPanel.SetDock(leftScroll, Dock.Left);
        root.Children.Add(footer); root.Children.Add(leftScroll); root.Children.Add(right);
        Content = root;

        foreach (var box in new[] { WidthInput, HeightInput, tolerance }) box.TextChanged += OptionTextChanged;
        PageRangeInput.TextChanged += OptionTextChanged; PageRangeInput.TextChanged += PageRangeChanged;
        foreach (var choice in new[] { orientation, direction, size, artwork }) choice.SelectionChanged += OptionSelectionChanged;
        preset.SelectionChanged += PresetChanged; selection.SelectionChanged += SelectionShortcutChanged;
        swap.Click += SwapClicked; match.Click += MatchClicked; close.Click += CloseClicked;
        inspect.Click += InspectClicked; prepare.Click += PrepareClicked; apply.Click += ApplyClicked;
        reviewed.Checked += ReviewChecked; reviewed.Unchecked += ReviewUnchecked;
        Navigator.Changed += PageNavigated;
        Closing += OnClosing;
        Loaded += (_, _) => Ready = InspectAsync();
        UpdateActions();
    }
}
