/*
 * The view of IccArtworkWindow, built in code: the two captured profiles (through
 * AddProfileChoice), pages and intent, the steps, the paints and photos to convert, then the
 * before/after proofs (through AddPreview) with the acknowledgements.
 */
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class IccArtworkWindow
{
    internal IccArtworkWindow(MainWindow host, Func<PdfJob> capture, Func<PdfJob, PdfJob, IccArtworkPrepared, Task> commit)
    {
        this.host = host; this.capture = capture; this.commit = commit;
        Title = "ICC colours · photos, text & paths"; Width = 1260; Height = 920; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        intent.ItemsSource = new[] { new KeyValuePair<IccRenderingIntent, string>(IccRenderingIntent.RelativeColorimetric, "Relative colorimetric"), new KeyValuePair<IccRenderingIntent, string>(IccRenderingIntent.Perceptual, "Perceptual") };
        intent.DisplayMemberPath = "Value"; intent.SelectedValuePath = "Key"; intent.SelectedIndex = 0;
        PageRangeInput = new TextBox { Text = "all", Margin = new Thickness(0, 0, 0, 10) };
        Navigator = new PageNavigator();
        var profiles = new Grid();
        profiles.ColumnDefinitions.Add(new ColumnDefinition()); profiles.ColumnDefinitions.Add(new ColumnDefinition());
        AddProfileChoice(profiles, "Source RGB profile…", sourceProfileText, true, 0);
        AddProfileChoice(profiles, "Printer CMYK profile…", destinationProfileText, false, 1);
        var select = new WrapPanel();
        AddSelectionButton(select, "Select all eligible", true); AddSelectionButton(select, "Clear selection", false);
        var left = new StackPanel { Width = 380, Margin = new Thickness(0, 0, 14, 0) };
        foreach (UIElement element in new UIElement[] { profiles, new TextBlock { Text = "Pages" }, PageRangeInput, new TextBlock { Text = "Rendering intent" }, intent,
                     profileAcknowledgement, inspect, select, paints, prepare, showImageLocations, details })
            left.Children.Add(element);
        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition()); body.ColumnDefinitions.Add(new ColumnDefinition());
        BeforeZoom = AddPreview(body, "Before · exact baseline", beforeImage, beforeSize, 0);
        AfterZoom = AddPreview(body, "After · prepared conversion", afterImage, afterSize, 1);
        var right = new DockPanel(); DockPanel.SetDock(Navigator, Dock.Top); right.Children.Add(Navigator); right.Children.Add(body);
        var close = new Button { Content = "Close", Margin = new Thickness(0, 0, 8, 0) };
        var footer = new StackPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal }; actions.Children.Add(apply); actions.Children.Add(close);
        foreach (UIElement element in new UIElement[] { reviewed, actions, status }) footer.Children.Add(element);
        var root = new DockPanel { Margin = new Thickness(16) };
        var leftScroll = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(footer, Dock.Bottom); DockPanel.SetDock(leftScroll, Dock.Left);
        root.Children.Add(footer); root.Children.Add(leftScroll); root.Children.Add(right);
        Content = root;

        inspect.Click += InspectButton_Click; prepare.Click += PrepareButton_Click; apply.Click += ApplyButton_Click; close.Click += CloseButton_Click;
        PageRangeInput.TextChanged += PageRangeInput_TextChanged; intent.SelectionChanged += Intent_SelectionChanged;
        profileAcknowledgement.Checked += ProfileAcknowledgement_Checked; profileAcknowledgement.Unchecked += ProfileAcknowledgement_Unchecked;
        reviewed.Checked += ReviewAcknowledgement_Checked; reviewed.Unchecked += ReviewAcknowledgement_Unchecked;
        showImageLocations.Checked += ShowImageLocations_Click; showImageLocations.Unchecked += ShowImageLocations_Unchecked;
        Navigator.Changed += ChangedSettingsWithToolbar;
        Closing += OnClosing;
        DescribeProfiles(); UpdateActions();
    }
}
