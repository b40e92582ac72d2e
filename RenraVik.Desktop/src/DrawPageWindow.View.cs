/*
 * The view of DrawPageWindow, built in code: the trim and bleed draft (numbers, scope, placement,
 * missing-source policy, gesture) beside the source canvas where the trim is drawn, and a review
 * tab with the actual result; Inspect / Prepare / Apply, export and saved settings below.
 */
using System.Windows.Input;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class DrawPageWindow
{
    /// <summary>
    /// initialPage is 1-based. capture supplies the job, commit receives two jobs and the prepared
    /// result, and exportImage may be null.
    /// </summary>
    internal DrawPageWindow(MainWindow host, Func<PdfJob> capture, Func<PdfJob, PdfJob, DrawPagePrepared, Task> commit, int initialPage, Func<PdfJob, int, Task>? exportImage)
    {
        this.host = host; this.capture = capture; this.commit = commit; this.exportImage = exportImage;
        // The page is stored zero-based, so opening on page 5 gives desired = 4.
        desired = initialPage - 1;
        Title = "Draw new page + bleed"; Width = 1260; Height = 920; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The after image is shown through a zoom wrapper, which is placed in the Review tab
        // below.
        AfterZoom = new PreviewZoom(afterImage);
        // Each choice list starts at its first entry: the current page, the same top-left
        // placement, holding pages that lack source artwork, and drawing a trim.
        scope.ItemsSource = new[] { "Current page", "Odd pages", "Even pages", "Page range", "All pages" }; scope.SelectedIndex = 0;
        placement.ItemsSource = new[] { "Same top-left on each page", "Centre on each page" }; placement.SelectedIndex = 0;
        missing.ItemsSource = new[] { "Hold pages missing source artwork", "Accept blank extension" }; missing.SelectedIndex = 0;
        gesture.ItemsSource = new[] { "Draw trim", "Move or resize" }; gesture.SelectedIndex = 0;
        inspect.Content = "1 · Inspect"; prepare.Content = "2 · Prepare actual PDF"; apply.Content = "3 · Apply reviewed pages";
        export.Content = "Export page image…"; save.Content = "Save settings…"; load.Content = "Load settings…";
        reviewed.Content = "I reviewed the actual pages, their trim, bleed and any missing source extent";
        ((Border)sourceScroll.Content).Child = canvas;

        var controls = new StackPanel { Width = 330, Margin = new Thickness(0, 0, 12, 0) };
        AddHeading("Pages", controls);
        // The range box accepts lists such as 1-3,5. It applies to the range scope.
        AddField(controls, "Scope", scope, "Which source pages get the new page"); AddField(controls, "Range", RangeInput, "Pages for the range scope, e.g. 1-3,5");
        AddHeading("Blue trim · mm", controls);
        var trim = new WrapPanel(); controls.Children.Add(trim);
        AddField(trim, "X", XInput, "Left of the trim"); AddField(trim, "Y", YInput, "Top of the trim");
        AddField(trim, "Width", WidthInput, "Trim width"); AddField(trim, "Height", HeightInput, "Trim height");
        AddHeading("Orange bleed · mm", controls);
        var bleed = new WrapPanel(); controls.Children.Add(bleed);
        AddField(bleed, "Left", LeftInput, "Left bleed"); AddField(bleed, "Top", TopInput, "Top bleed");
        AddField(bleed, "Right", RightInput, "Right bleed"); AddField(bleed, "Bottom", BottomInput, "Bottom bleed");
        AddField(controls, "Placement", placement, "How the trim is placed on pages of other sizes"); controls.Children.Add(placementNote);
        AddField(controls, "Missing source", missing, "What happens where the bleed reaches past the source artwork");
        AddField(controls, "Mouse", gesture, "Draw a new trim or move and resize the current one");
        controls.Children.Add(dimensions);
        // Every input, choice list and the save and load buttons are gathered in this one list.
        settings.AddRange([scope, RangeInput, XInput, YInput, WidthInput, HeightInput, LeftInput, TopInput, RightInput, BottomInput, placement, missing, gesture, save, load]);

        var toolbar = new WrapPanel();
        AddToolbarButton("−", ZoomOut, toolbar); AddToolbarButton("100%", ResetZoom, toolbar); AddToolbarButton("+", ZoomIn, toolbar);
        toolbar.Children.Add(Navigator);
        var draw = new DockPanel();
        // The toolbar is docked at the top, and the source scroll view fills the rest of the Draw
        // tab.
        DockPanel.SetDock(toolbar, Dock.Top); draw.Children.Add(toolbar); draw.Children.Add(sourceScroll);
        var compare = new Grid();
        compare.ColumnDefinitions.Add(new ColumnDefinition()); compare.ColumnDefinitions.Add(new ColumnDefinition());
        // The before panel shows a note instead of an image, because the source page is already
        // shown on the Draw tab.
        var beforePanel = PreviewPanel("Before · source page", beforeSize, compare, 0);
        beforePanel.Children.Add(new TextBlock { Text = "The source page is shown on the Draw tab with the trim and bleed drawn over it.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) });
        PreviewPanel("After · actual new page", afterSize, compare, 1).Children.Add(AfterZoom);
        var review = new DockPanel();
        var reviewList = new ScrollViewer { Content = rows, MaxHeight = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The details sit at the top and the row list at the bottom, where it scrolls beyond 200
        // pixels. The before/after grid, added last, fills the space between them.
        DockPanel.SetDock(details, Dock.Top); DockPanel.SetDock(reviewList, Dock.Bottom);
        review.Children.Add(details); review.Children.Add(reviewList); review.Children.Add(compare);
        inspectorTabs.Items.Add(new TabItem { Header = "Draw", Content = draw });
        inspectorTabs.Items.Add(new TabItem { Header = "Review", Content = review });

        var actions = new WrapPanel();
        var close = new Button { Content = "Close" };
        // The seven footer buttons share the same margin and padding. Close is created here and is
        // not stored in a field.
        foreach (var button in new[] { inspect, prepare, apply, export, save, load, close }) { button.Margin = new Thickness(0, 0, 8, 4); button.Padding = new Thickness(10, 5, 10, 5); actions.Children.Add(button); }
        var footer = new StackPanel(); footer.Children.Add(reviewed); footer.Children.Add(actions); footer.Children.Add(status);
        var root = new DockPanel { Margin = new Thickness(14) };
        var left = new ScrollViewer { Content = controls, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The footer is docked at the bottom and the control column at the left. The tabs are
        // added last and fill the rest.
        DockPanel.SetDock(footer, Dock.Bottom); DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(footer); root.Children.Add(left); root.Children.Add(inspectorTabs);
        Content = root;

        // All nine text inputs share one TextChanged handler.
        foreach (var input in new[] { RangeInput, XInput, YInput, WidthInput, HeightInput, LeftInput, TopInput, RightInput, BottomInput }) input.TextChanged += SettingTextChanged;
        scope.SelectionChanged += ScopeChanged; missing.SelectionChanged += MissingChanged;
        placement.SelectionChanged += PlacementChanged; gesture.SelectionChanged += GestureChanged;
        inspect.Click += InspectClicked; prepare.Click += PrepareClicked; apply.Click += ApplyClicked; export.Click += ExportClicked;
        save.Click += SaveClicked; load.Click += LoadClicked; close.Click += CloseClicked;
        reviewed.Checked += ReviewedChecked; reviewed.Unchecked += ReviewedUnchecked;
        Navigator.Changed += NavigatorChanged; sourceScroll.SizeChanged += SourceScrollSizeChanged;
        // The canvas handles drawing, moving and wheel input. Lost capture is handled separately
        // from MouseUp.
        canvas.MouseDown += CanvasMouseDown; canvas.MouseMove += CanvasMouseMove; canvas.MouseUp += CanvasMouseUp;
        canvas.LostMouseCapture += CanvasLostMouseCapture; canvas.MouseWheel += CanvasMouseWheel;
        canvas.Cursor = Cursors.Cross;
        Closing += OnClosing; Loaded += WindowLoaded;
        // Both run once before the window is shown, so the geometry text and action states match
        // the default inputs.
        UpdateGeometryText(); UpdateActions();
    }
}
