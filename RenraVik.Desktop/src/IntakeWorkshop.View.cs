/*
 * The view of IntakeWorkshop, built in code: the captured inputs with their page ranges and order
 * on the left, the merged preview on the right, title, retention folder and the actions below.
 */
namespace RenraVik.App;

internal sealed partial class IntakeWorkshop
{
    /// <summary>
    /// Builds the whole window in code and keeps host's IntakeCurrentSha in expectedJob, so that
    /// field holds the host's value from the moment this window opened.
    /// </summary>
    internal IntakeWorkshop(MainWindow host)
    {
        this.host = host; expectedJob = host.IntakeCurrentSha;
        Owner = host; Title = "Intake · assemble customer PDFs"; Width = 1180; Height = 820;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Creates a button with the caption and handler, appends it to the panel and returns it,
        // so the caller can keep the buttons it needs later (up, down, remove, preview, apply,
        // ready) and discard the rest.
        Button Action(Panel panel, string caption, RoutedEventHandler click)
        {
            var button = new Button { Content = caption, Margin = new Thickness(0, 0, 8, 6), Padding = new Thickness(10, 4, 10, 4) };
            button.Click += click; panel.Children.Add(button); return button;
        }
        titleInput = new TextBox { Text = "Assembled intake", Margin = new Thickness(0, 0, 0, 8) };
        rangeInput = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
        // The retention folder starts as an "Intake" folder under ProductContext.DataRoot; the
        // operator can type another path or pick one with the button below.
        retainFolder = new TextBox { Text = Path.Combine(ProductContext.DataRoot, "Intake"), Margin = new Thickness(0, 0, 0, 8) };
        inputList = new ListBox { MinHeight = 260 };
        totals = new TextBlock { TextWrapping = TextWrapping.Wrap }; status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        dimensions = new TextBlock(); provenance = new TextBlock { TextWrapping = TextWrapping.Wrap };
        previewImage = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(8) };

        var left = new StackPanel { Width = 420, Margin = new Thickness(0, 0, 14, 0) };
        var listButtons = new WrapPanel();
        Action(listButtons, "Add PDFs…", OnAdd);
        up = Action(listButtons, "↑", OnMoveUp); down = Action(listButtons, "↓", OnMoveDown); remove = Action(listButtons, "Remove", OnRemove);
        var retain = new WrapPanel(); Action(retain, "Choose retention folder…", OnChooseRetainFolder);
        // The array order is the top-to-bottom order of the left column, with each caption placed
        // just above the control it labels.
        foreach (UIElement element in new UIElement[] { new TextBlock { Text = "Inputs in merge order" }, inputList, listButtons,
                     new TextBlock { Text = "Pages of the selected input" }, rangeInput, totals, new TextBlock { Text = "Title" }, titleInput,
                     new TextBlock { Text = "Retain captured originals in" }, retainFolder, retain })
            left.Children.Add(element);
        var actions = new WrapPanel();
        previewButton = Action(actions, "Preview assembly", OnPreview);
        applyButton = Action(actions, "Open assembled PDF", OnApply);
        readyButton = Action(actions, "Send to grouped workflow…", OnReady);
        Action(actions, "Cancel", OnCancel);
        var right = new DockPanel();
        var pageRow = new StackPanel { Orientation = Orientation.Horizontal };
        pageRow.Children.Add(page); pageRow.Children.Add(dimensions);
        // The page row is docked at the top and provenance at the bottom; previewImage is added
        // last, so the DockPanel's last child fills the space between them.
        DockPanel.SetDock(pageRow, Dock.Top); DockPanel.SetDock(provenance, Dock.Bottom);
        right.Children.Add(pageRow); right.Children.Add(provenance); right.Children.Add(previewImage);
        contentRoot = new Grid();
        // The Auto column sizes to the left column's fixed 420 width plus its margin; the star
        // column gives the preview everything else.
        contentRoot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); contentRoot.ColumnDefinitions.Add(new ColumnDefinition());
        // The left column scrolls on its own when the window is shorter than its inputs.
        var leftScroll = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(right, 1); contentRoot.Children.Add(leftScroll); contentRoot.Children.Add(right);
        var footer = new StackPanel(); footer.Children.Add(actions); footer.Children.Add(status);
        var root = new DockPanel { Margin = new Thickness(16) };
        // The footer is docked first and contentRoot is added last, so the content fills what the
        // footer leaves.
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer); root.Children.Add(contentRoot);
        Content = root;

        // Handlers are attached only after every control exists, so the initial Text values set
        // above raise no title, retain or range handler.
        inputList.SelectionChanged += OnSelection; rangeInput.TextChanged += OnRangeChanged;
        titleInput.TextChanged += OnTitleChanged; retainFolder.TextChanged += OnRetainChanged;
        page.Changed += OnPage; Closing += OnClosing; Closed += OnClosed;
        // The argument -1 is the ListBox value for no selected item.
        UpdateRows(-1);
    }
}
