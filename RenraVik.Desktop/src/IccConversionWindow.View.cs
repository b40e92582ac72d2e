/*
 * The view of IccConversionWindow, built in code: the two captured profiles (through
 * AddProfileChooser), intent and pages with Inspect, the eligible paints with select-all/none, the
 * before/after previews (through AddPreview), then the acknowledgements and Prepare / Apply.
 */
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class IccConversionWindow
{
    internal IccConversionWindow(MainWindow host, Func<PdfJob> capture, Func<PdfJob, PdfJob, IccVectorPrepared, Task> commit)
    {
        this.host = host; this.capture = capture; this.commit = commit;
        Title = "ICC colour conversion · RGB paints to CMYK"; Width = 1240; Height = 900; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        sourceProfileText = Text(); destinationProfileText = Text(); details = Text(); status = Text(); beforeSize = Text(); afterSize = Text();
        beforeImage = new Image { Stretch = Stretch.Uniform }; afterImage = new Image { Stretch = Stretch.Uniform };
        paints = new StackPanel();
        Button Step(string caption) => new() { Content = caption, Margin = new Thickness(0, 0, 8, 4), Padding = new Thickness(10, 5, 10, 5) };
        inspect = Step("1 · Inspect pages"); prepare = Step("2 · Preview selected paints"); apply = Step("3 · Apply reviewed conversion");
        intent = new ComboBox
        {
            ItemsSource = new[] { new KeyValuePair<IccRenderingIntent, string>(IccRenderingIntent.RelativeColorimetric, "Relative colorimetric"), new KeyValuePair<IccRenderingIntent, string>(IccRenderingIntent.Perceptual, "Perceptual") },
            DisplayMemberPath = "Value", SelectedValuePath = "Key", SelectedIndex = 0, Width = 190
        };
        profileAcknowledgement = new CheckBox { Content = "These are the intended source RGB and printer CMYK profiles" };
        reviewed = new CheckBox { Content = "I reviewed the selected paints in the before/after previews" };
        PageRangeInput = new TextBox { Text = "all", Width = 150 };
        Navigator = new PageNavigator();
        var profiles = new Grid();
        profiles.ColumnDefinitions.Add(new ColumnDefinition()); profiles.ColumnDefinitions.Add(new ColumnDefinition());
        AddProfileChooser("Source RGB profile…", sourceProfileText, true, 0, profiles);
        AddProfileChooser("Printer CMYK profile…", destinationProfileText, false, 1, profiles);
        var settingsRow = new WrapPanel();
        foreach (var (label, element) in new (string, FrameworkElement)[] { ("Pages", PageRangeInput), ("Intent", intent) })
        { settingsRow.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center }); element.Margin = new Thickness(0, 0, 12, 0); settingsRow.Children.Add(element); }
        settingsRow.Children.Add(inspect);
        var select = new WrapPanel();
        AddSelectionButton("Select all eligible", true, select); AddSelectionButton("Clear selection", false, select);
        var left = new StackPanel { Width = 360, Margin = new Thickness(0, 0, 14, 0) };
        foreach (UIElement element in new UIElement[] { select, paints, details }) left.Children.Add(element);
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition()); body.ColumnDefinitions.Add(new ColumnDefinition());
        BeforeZoom = AddPreview("Before", beforeImage, beforeSize, 0, body);
        AfterZoom = AddPreview("After selected conversion", afterImage, afterSize, 1, body);
        var right = new DockPanel(); DockPanel.SetDock(Navigator, Dock.Top); right.Children.Add(Navigator); right.Children.Add(body);
        var top = new StackPanel(); top.Children.Add(profiles); top.Children.Add(settingsRow);
        var actions = new WrapPanel(); var close = Step("Close");
        foreach (var button in new[] { prepare, apply, close }) actions.Children.Add(button);
        var footer = new StackPanel();
        foreach (UIElement element in new UIElement[] { profileAcknowledgement, reviewed, actions, status }) footer.Children.Add(element);
        var root = new DockPanel { Margin = new Thickness(16) };
        var leftScroll = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(footer, Dock.Bottom); DockPanel.SetDock(leftScroll, Dock.Left);
        root.Children.Add(top); root.Children.Add(footer); root.Children.Add(leftScroll); root.Children.Add(right);
        Content = root;

        inspect.Click += InspectClicked; prepare.Click += PrepareClicked; apply.Click += ApplyClicked; close.Click += CloseClicked;
        PageRangeInput.TextChanged += PageRangeChanged; intent.SelectionChanged += IntentChanged;
        profileAcknowledgement.Checked += ProfileAcknowledged; profileAcknowledgement.Unchecked += ProfileAcknowledgementCleared;
        reviewed.Checked += ReviewChecked; reviewed.Unchecked += ReviewUnchecked;
        Navigator.Changed += PageChanged;
        Closing += OnClosing;
        DescribeProfiles(); UpdateActions();
    }
}
