/*
 * The view of OcrFontWindow, built in code: font choice and local font search on the left, the
 * before/after page pair on the right, the character report and the acknowledged Apply below.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using System.Windows.Controls.Primitives;

namespace RenraVik.App;

internal sealed partial class OcrFontWindow
{
    internal OcrFontWindow(MainWindow host, PdfJob source, OcrRecord record)
    {
        this.host = host; this.source = source; original = record;
        Owner = host; Title = "OCR font review"; Width = 1180; Height = 860;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The only starting choice carries null as its second value; null! lets it pass the
        // non-nullable parameter. SelectedIndex 0 makes it the initial selection.
        FontInput = new ComboBox { ItemsSource = new List<OcrFontChoice> { new("Bundled Noto Sans (default)", null!) }, SelectedIndex = 0, MinWidth = 260 };
        ReviewButton = new Button { Content = "Review searchable layer", Margin = new Thickness(0, 0, 8, 0) };
        // Apply, Cancel search and Use suggested font start disabled and are left for the handlers
        // wired below to enable.
        ApplyButton = new Button { Content = "Apply searchable layer", IsEnabled = false };
        FindFontsButton = new Button { Content = "Find matching local fonts", Margin = new Thickness(0, 0, 8, 0) };
        CancelSearchButton = new Button { Content = "Cancel search", IsEnabled = false, Margin = new Thickness(0, 0, 8, 0) };
        UseFontButton = new Button { Content = "Use suggested font", IsEnabled = false };
        // Single selection means SuggestionSelected deals with one suggested font at a time.
        Suggestions = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true, Height = 160, SelectionMode = DataGridSelectionMode.Single };
        SearchStatus = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        CandidateInfo = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Acknowledge = new CheckBox { Content = "I reviewed the searchable layer, the character report and the before/after preview", Margin = new Thickness(0, 8, 0, 8) };
        CanonicalInput = new CheckBox { Content = "Normalise recognised text to Unicode NFC (word boxes and order kept)", Margin = new Thickness(0, 6, 0, 6) };
        CanonicalChanges = new TextBlock { TextWrapping = TextWrapping.Wrap };
        Status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        Dimensions = new TextBlock { TextWrapping = TextWrapping.Wrap };
        CharacterGrid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = true, Height = 180 };
        Pages = new PageNavigator();
        // The navigator is limited to the source's page count.
        Pages.SetRange(source.Pages.Count);

        // browse is kept only as a local variable; its Click handler is its only wiring.
        var browse = new Button { Content = "Browse TTF…", Margin = new Thickness(8, 0, 0, 0) };
        var fontRow = new StackPanel { Orientation = Orientation.Horizontal };
        fontRow.Children.Add(FontInput); fontRow.Children.Add(browse);
        var searchButtons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        searchButtons.Children.Add(FindFontsButton); searchButtons.Children.Add(CancelSearchButton); searchButtons.Children.Add(UseFontButton);
        var search = new StackPanel();
        foreach (UIElement element in new UIElement[] { searchButtons, SearchStatus, Suggestions, CandidateInfo }) search.Children.Add(element);
        // The search tools sit in an Expander, which starts collapsed.
        SearchPanel = new Expander { Header = "Local font search", Content = search };
        var left = new StackPanel { Width = 420, Margin = new Thickness(0, 0, 14, 0) };
        foreach (UIElement element in new UIElement[] { new TextBlock { Text = "OCR font" }, fontRow, CanonicalInput, CanonicalChanges, SearchPanel, ReviewButton })
            left.Children.Add(element);
        // Two uniform columns give Before and After equal width, side by side.
        var images = new UniformGrid { Columns = 2 };
        images.Children.Add(new GroupBox { Header = "Before", Content = before });
        images.Children.Add(new GroupBox { Header = "After", Content = after });
        var right = new DockPanel();
        var pageRow = new StackPanel { Orientation = Orientation.Horizontal };
        pageRow.Children.Add(Pages); pageRow.Children.Add(Dimensions);
        // pageRow is docked to the top, and images, added last, fills the rest of the right side.
        DockPanel.SetDock(pageRow, Dock.Top); right.Children.Add(pageRow); right.Children.Add(images);
        var bottom = new StackPanel();
        foreach (UIElement element in new UIElement[] { CharacterGrid, Acknowledge, ApplyButton, Status }) bottom.Children.Add(element);
        var root = new DockPanel { Margin = new Thickness(16) };
        // Order matters in the DockPanel: bottom and left are docked first, then right, the last
        // child, fills the remaining space.
        DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        var leftScroll = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(leftScroll, Dock.Left); root.Children.Add(leftScroll);
        root.Children.Add(right);
        Content = root;

        // Handlers are attached only after every control exists. Setting FontInput's SelectedIndex
        // earlier therefore raises no FontChanged during construction.
        CanonicalInput.Checked += CanonicalChecked; CanonicalInput.Unchecked += CanonicalUnchecked;
        Suggestions.SelectionChanged += SuggestionSelected;
        FindFontsButton.Click += FindFontsClick; CancelSearchButton.Click += CancelSearchClick; UseFontButton.Click += UseFontClick;
        FontInput.SelectionChanged += FontChanged; browse.Click += BrowseFontClick;
        Pages.Changed += PageChanged; ReviewButton.Click += ReviewClick; ApplyButton.Click += ApplyClick;
        Acknowledge.Checked += AcknowledgeChecked; Acknowledge.Unchecked += AcknowledgeUnchecked;
        Loaded += WindowLoaded; Closing += WindowClosing; Closed += WindowClosed;
    }
}
