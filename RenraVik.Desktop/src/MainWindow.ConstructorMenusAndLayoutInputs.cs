/*
 * Builds the main window's right-click menus, sets up the window's starting state, and moves
 * layout settings between the form inputs and a LayoutSettings record. Each menu is emptied and
 * rebuilt every time it opens, so item labels and enabled states match the job, selection and busy
 * flag at that moment. The constructor keeps the updating flag true while controls are created and
 * filled, so their change handlers do not queue a preview. After that, every edit goes through
 * Schedule. Schedule marks the current sheet and check report stale and restarts a 280 ms debounce
 * timer, whose tick refreshes the preview. ReadSettings parses and validates the inputs, and
 * ApplySettings writes a record back to them.
 */
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Gives the window, the preview scroller and the page list each their own menu. The page
    /// list's menu is the reduced pages-only form. A right-click on a page row first moves the
    /// selection to that row.
    /// </summary>
    internal void AttachMouseMenus()
    {
        // When pagesOnly is true, the sheet-name entries and the preview, guides, imposition,
        // files and settings groups are left out. Page editing, source pages, undo, favourites and
        // tools remain.
        ContextMenu Build(bool pagesOnly)
        {
            var menu = new ContextMenu();
            menu.Opened += (_, _) =>
            {
                // Items are cleared before rebuilding; without this each opening would add another
                // full set of entries.
                menu.Items.Clear();
                // loaded guards most actions, and also lets later conditions read job! safely,
                // because the && checks loaded first.
                bool loaded = job is not null && !busy;
                var selectedSourcePages = SelectedSourcePages();
                bool pageEditing = CanPageEdit && selectedSourcePages.Length > 0;
                // Selected indices are zero-based, so a selection of [4] reads "source page 5" and
                // three selected pages read "3 source pages".
                string sourceScope = selectedSourcePages.Length == 1 ? $"source page {selectedSourcePages[0] + 1}" : $"{selectedSourcePages.Length} source pages";
                Item(menu, "Copy " + sourceScope + " · Ctrl+C", () => PageCommandAsync("copy"), pageEditing);
                // Cut and Delete must leave at least one page: with 10 pages and all 10 selected,
                // 10 < 10 is false. The page count is only read when pageEditing is already true.
                Item(menu, "Cut " + sourceScope + " · Ctrl+X", () => PageCommandAsync("cut"), pageEditing && selectedSourcePages.Length < job!.Pages.Count);
                Item(menu, "Delete " + sourceScope + " · Delete", () => PageCommandAsync("delete"), pageEditing && selectedSourcePages.Length < job!.Pages.Count);
                Item(menu, "Paste pages before selection", () => PageCommandAsync("paste-before"), pageEditing && PageClipboard.Available);
                Item(menu, "Paste pages after selection · Ctrl+V", () => PageCommandAsync("paste-after"), pageEditing && PageClipboard.Available);
                AddPageNameMenu(menu, pageEditing);
                if (!pagesOnly && !ProductContext.IsOffice) AddSheetNameMenu(menu);
                menu.Items.Add(new Separator());
                var source=MouseMenus.Group(menu,"Source pages");
                Item(source,"Standardise mixed pages…",() => CreateStandardisePagesWindow(null).ShowDialog(),loaded);
                Item(source, "Show selected source page", () => PreviewViewInput.SelectedIndex = 1, loaded);
                Item(source, "Rotate selected page 90°", () => RotateSourceClick(this, new RoutedEventArgs()), loaded);
                // The handler takes its direction from the sender's Tag, so a throwaway Button
                // carries "up" or "down". Up is disabled on the first row. Down is disabled on the
                // last: with 5 pages, index 4 gives 5 < 5.
                Item(source, "Move selected page up", () => MoveSourceClick(new Button { Tag = "up" }, new RoutedEventArgs()), loaded && PageList.SelectedIndex > 0);
                Item(source, "Move selected page down", () => MoveSourceClick(new Button { Tag = "down" }, new RoutedEventArgs()), loaded && PageList.SelectedIndex + 1 < job!.Pages.Count);
                Item(source, "Document information", () => InfoClick(this, new RoutedEventArgs()), loaded);
                // The local named history hides the field of the same name, so the undo and redo
                // labels reach the field through this.history.
                var history=MouseMenus.Group(menu,"Undo & redo");
                // These items copy the toolbar buttons' enabled state and are also disabled while
                // busy.
                Item(history, "Undo · " + this.history.UndoName, () => UndoClick(this, new RoutedEventArgs()), UndoButton.IsEnabled && !busy);
                Item(history, "Redo · " + this.history.RedoName, () => RedoClick(this, new RoutedEventArgs()), RedoButton.IsEnabled && !busy);
                if (!pagesOnly)
                {
                    var preview=MouseMenus.Group(menu,"Preview & zoom");
                    Item(preview,"Document window…",() => OpenDocumentView());
                    if (!ProductContext.IsOffice) Item(preview, "Renravik", () => PreviewViewInput.SelectedIndex = 0, loaded);
                    Item(preview, "Source page", () => PreviewViewInput.SelectedIndex = 1, loaded);
                    Item(preview, "Zoom in", () => ZoomInClick(this, new RoutedEventArgs()), loaded);
                    Item(preview, "Zoom out", () => ZoomOutClick(this, new RoutedEventArgs()), loaded);
                    Item(preview, "Fit page", () => FitClick(this, new RoutedEventArgs()), loaded);
                    Item(preview, "Previous page", () => PreviousClick(this, new RoutedEventArgs()), PreviousButton.IsEnabled);
                    Item(preview, "Next page", () => NextClick(this, new RoutedEventArgs()), NextButton.IsEnabled);
                    Item(preview, "Compare before / after", () => CompareClick(this, new RoutedEventArgs()), previous is not null && imposed is not null);
                    var guides = MouseMenus.Group(menu, "Page boxes & guides");
                    // captured holds this pass's CheckBox for the lambda. Clicking flips the box,
                    // and a null state counts as off and becomes checked. The tick shown is the
                    // box's state when the menu opened.
                    foreach (var pair in boxChecks)
                    { var captured = pair.Value; var id = MouseMenus.Action(guides, pair.Key.ToString(), () => captured.IsChecked = captured.IsChecked != true, loaded); id.IsCheckable = true; id.IsChecked = captured.IsChecked == true; }
                    // Unlike the page-box items, Layout guides stays enabled even with no job
                    // loaded.
                    var raw = MouseMenus.Action(guides, "Layout guides", () => GuidesInput.IsChecked = GuidesInput.IsChecked != true, true); raw.IsCheckable = true; raw.IsChecked = GuidesInput.IsChecked == true;
                    if (!ProductContext.IsOffice)
                    {
                        var arrangement=MouseMenus.Group(menu,"Imposition");
                        Item(arrangement, "Easy imposition…", () => new EasyImpositionWindow(this).ShowDialog(), loaded);
                        Item(arrangement, "Auto-fit at 100%", () => AutoFitClick(this, new RoutedEventArgs()), loaded);
                        // choice copies i because a for-loop variable is shared by all iterations.
                        // Without the copy, every item would set the index to Items.Count.
                        for (int i = 0; i < ModeInput.Items.Count; i++)
                        { int choice = i; Item(arrangement, ((ComboBoxItem)ModeInput.Items[i]).Content!.ToString()!, () => ModeInput.SelectedIndex = choice, loaded); }
                    }
                }
                var starred=MouseMenus.Group(menu,"★ Favourites");
                // Favourite ids that match no available tool are skipped without an entry.
                foreach (var id in favourites)
                {
                    var spec = ToolCatalog.Available.FirstOrDefault(t => t.Id == id);
                    if (spec is not null) Item(starred, spec.Title, () => LaunchTool(spec));
                }
                Item(starred, "Manage & reorder…", () => ShowSettings("Favourites"));
                var tasks=MouseMenus.Group(menu,"Tools by task");
                // Each tool group gets its own submenu. The tool with id "sample" stays enabled
                // even when no job is loaded.
                foreach (var group in ToolCatalog.Available.GroupBy(t => t.Group))
                {
                    var category= MouseMenus.Group(tasks,group.Key);
                    foreach (var spec in group) Item(category, spec.Title, () => LaunchTool(spec), loaded || spec.Id == "sample");
                }
                if (!pagesOnly)
                {
                    var files=MouseMenus.Group(menu,"Files & output");
                    Item(files,"Open PDF…" ,() => OpenClick(this,new RoutedEventArgs()),!busy);
                    Item(files,"Open saved job…" ,() => OpenJobClick(this,new RoutedEventArgs()),!busy);
                    Item(files,"Save job…" ,() => SaveJobClick(this,new RoutedEventArgs()),loaded);
                    // In the office context the same export handler is offered under a
                    // document-saving label.
                    Item(files,ProductContext.IsOffice ? "Save document PDF…" : "Export / customer proof…" ,() => ExportClick(this,new RoutedEventArgs()),ExportButton.IsEnabled);
                    if (!ProductContext.IsOffice) Item(files, "Hot folders…", () => HotFoldersClick(this, new RoutedEventArgs()));
                    var advanced=MouseMenus.Group(menu,"Settings & help");
                    Item(advanced,"Program settings & preferences…" ,() => PreferencesClick(this,new RoutedEventArgs()));
                    Item(advanced,"Help & examples" ,() => HelpClick(this,new RoutedEventArgs()));
                }
            };
            return menu;
        }
        // Build is called once per host, so each control gets its own menu instance and its own
        // Opened handler.
        ContextMenu = Build(false);
        PreviewScroll.ContextMenu = Build(false);
        PageList.ContextMenu = Build(true);
        // This runs on PreviewMouseRightButtonDown, before the menu opens. It climbs the visual
        // tree from the clicked element to the enclosing row. Right-clicking an unselected row
        // replaces the selection with that row. Right-clicking an already selected row keeps a
        // multi-selection intact. Reaching PageList itself stops the search, so clicks on empty
        // space leave the selection alone.
        PageList.PreviewMouseRightButtonDown += (_, e) =>
        {
            for (DependencyObject? item = e.OriginalSource as DependencyObject;item is not null;item = System.Windows.Media.VisualTreeHelper.GetParent(item))
            {
                if (item is System.Windows.Controls.ListBoxItem row)
                {
                    if (!row.IsSelected)
                    {
                        PageList.UnselectAll();
                        row.IsSelected = true;
                    }
                    break;
                }
                if (item == PageList) break;
            }
        };
    }

    /// <summary>
    /// updating stays true from here through InitializeComponent, RefreshPapers and ApplySettings.
    /// Change handlers raised while the controls fill therefore return from Schedule without
    /// queuing a preview.
    /// </summary>
    public MainWindow()
    {
        bundleSessions = new List<BundleSession>();
        activeDesktopWorkspace = "";
        hotSessions = new List<HotSession>();
        licenceRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        updating = true;
        zoom = 1;
        // Schedule restarts this timer on every change, so a burst of typing produces one refresh
        // 280 ms after the last keystroke.
        debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
        // Created with one permit, so only one holder at a time can pass it.
        previewGate = new SemaphoreSlim(1, 1);
        tapeDrafts = Array.Empty<TapeDraft>();
        lastTape = Array.Empty<TapeDraft>();
        tapeHistory = new UndoHistory<TapeDraft[]>(100, null, long.MaxValue);
        rulerToggle = new CheckBox { Content = "Rulers · mm", IsChecked = true, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        measureToggle = new CheckBox { Content = "Tape measure", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        measureOverlay = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
        horizontalRuler = new MetricRuler();
        verticalRuler = new MetricRuler { Vertical = true };
        measurementPage = "";
        documents = new List<OpenDocumentSlot>();
        documentTabs = new TabControl { Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0), MinHeight = 30 };
        boxChecks = new Dictionary<PageBoxKind, CheckBox>();
        favouritesTab = new TabItem { Header = "★ Favourites" };
        favouriteTools = new StackPanel();
        favouriteSearch = new System.Windows.Controls.TextBox { ToolTip = "Search your favourite tools" };
        namedSourceHash = "";
        namedPages = Array.Empty<string>();
        requiredBleed = new System.Windows.Controls.TextBox { Text = "3" };
        expectedPages = new System.Windows.Controls.TextBox { Text = "0" };
        minimumDpi = new System.Windows.Controls.TextBox { Text = "300" };
        minimumLine = new System.Windows.Controls.TextBox { Text = "0.25" };
        requireFonts = new CheckBox { Content = "Require embedded font resources" };
        checkGroups = new Dictionary<string, CheckBox>();
        repairCheckButton = new Button { Content = "Explain / preview selected fix…" };
        matchFirstTrim = new CheckBox { Content = "Match first page's trim size", ToolTip = "Also checks orientation. Leave off for deliberately mixed jobs." };
        showCheckPasses = new CheckBox { Content = "Include passed checks" };
        checkFindings = new ListBox { Height = 220, HorizontalContentAlignment = HorizontalAlignment.Stretch };
        checkSummary = new TextBlock { Text = "Run checks to inspect this PDF and layout.", TextWrapping = TextWrapping.Wrap };
        checkDetail = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 8) };
        productionStore = new ProductionStore(null);
        productionDetails = new ProductionDetails("", "", "", "", null, null, null, null, null);
        proofWorkingSha = "";
        proofLayoutSha = "";
        draftSavedHash = "";
        // The "N" format gives the GUID as 32 hex digits without hyphens.
        draftId = Guid.NewGuid().ToString("N");
        draftTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(35) };
        workStyle = new ComboBox { ItemsSource = new[] { "Standard / existing duplex", "Offset · sheetwise", "Offset · work and turn", "Offset · work and tumble", "Offset · perfecting" }, SelectedIndex = 0 };
        gripperEdge = new ComboBox { ItemsSource = Enum.GetNames<GripperEdge>(), SelectedIndex = 0 };
        gripMargin = new System.Windows.Controls.TextBox { Text = "10" };
        turnGap = new System.Windows.Controls.TextBox { Text = "8" };
        bookletAcross = new System.Windows.Controls.TextBox { Text = "1" };
        bookletDown = new System.Windows.Controls.TextBox { Text = "1" };
        bookletGap = new System.Windows.Controls.TextBox { Text = "8" };
        pressHint = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = System.Windows.Media.Brushes.DarkSlateGray };
        copiesHint = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
        routingSessions = new List<RoutingSession>();
        mainNavigator = new PageNavigator();
        programPreferences = new Preferences();
        extras = new LayoutSettings();
        history = NewDocumentHistory();
        commands = Array.Empty<ToolRequest>();
        protectedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        favourites = new List<string>();
        changeName = "Change layout";
        selectedManual = -1;
        // The preferences file lives under the product data root.
        preferencesPath = Path.Combine(ProductContext.DataRoot, "preferences.json");
        InitializeComponent();
        // Papers are filled before ApplySettings, which calls SelectPaper against that list.
        RefreshPapers();
        ApplySettings(new LayoutSettings());
        // From here on, input changes schedule preview refreshes.
        updating = false;
        InitializeWorkshop();
        InitializePageEditing();
        InitializeManuals();
        InitializeMeasurement();
        InitializeOpenDocuments();
        InitializeKeyboardTasks();
        InitializeProductSurface();
        InitializeDesktopWorkspace();
        // Stopping first makes the timer one-shot; the next Schedule starts it again.
        debounce.Tick += async (_, _) =>
        {
            debounce.Stop();
            await RefreshPreviewAsync();
        };
        // Both revision counters are advanced, and the debounce is stopped so no refresh starts
        // after close. The preview stream is then released.
        Closed += (_, _) =>
        {
            revision++;
            sourceRevision++;
            debounce.Stop();
            previewStream?.Dispose();
        };
    }

    /// <summary>
    /// Current culture is tried first, then invariant. Under a culture with a decimal comma, "2,5"
    /// parses on the first try and "2.5" parses on the second. Empty or non-numeric text fails both
    /// and throws a LayoutException naming the field. Non-finite values are not rejected here.
    /// </summary>
    private static double Read(System.Windows.Controls.TextBox input, string label)
    {
        if (!double.TryParse(input.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double value) && !double.TryParse(input.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)) throw new LayoutException("Enter a number for " + label + ".");
        return value;
    }
    /// <summary>
    /// Accepts only finite whole values from 1 to 50. "3.0" returns 3, while "2.5", "0" and "51"
    /// throw.
    /// </summary>
    private static int Whole(System.Windows.Controls.TextBox input, string label)
    {
        double value = Read(input, label);
        if (!double.IsFinite(value) || value != Math.Truncate(value) || value < 1 || value > 50) throw new LayoutException(label + " must be a whole number from 1 to 50.");
        return (int)value;
    }
    /// <summary>
    /// Starting from extras with a with-expression keeps every setting not on the form at its last
    /// applied value. Any single bad field throws and aborts the whole read. A selection index of
    /// -1 is clamped to 0. Rotation index 2 gives 180°. Align index 5 gives AlignX 5 % 3 = 2 and
    /// AlignY 5 / 3 = 1, which ApplySettings reverses as AlignY * 3 + AlignX.
    /// </summary>
    private LayoutSettings ReadSettings()
    {
        var settings = extras with
        {
            SheetWidth = Read(WidthInput, "sheet width"), SheetHeight = Read(HeightInput, "sheet height"),
            Left = Read(LeftInput, "left margin"), Right = Read(RightInput, "right margin"), Top = Read(TopInput, "top margin"), Bottom = Read(BottomInput, "bottom margin"),
            GutterX = Read(GutterXInput, "horizontal gutter"), GutterY = Read(GutterYInput, "vertical gutter"), Rows = Whole(RowsInput, "Rows"), Columns = Whole(ColumnsInput, "Columns"),
            Rotation = Math.Max(0, RotationInput.SelectedIndex) * 90, Mode = (LayoutMode)Math.Max(0, ModeInput.SelectedIndex), Box = (BoxKind)Math.Max(0, BoxInput.SelectedIndex),
            Scaling = (Scaling)Math.Max(0, ScaleInput.SelectedIndex), Duplex = (DuplexMode)Math.Max(0, DuplexInput.SelectedIndex), SignaturePages = ReadSignature(),
            Creep = Read(CreepInput, "creep"), Bleed = Read(BleedInput, "bleed"), IncludeLayoutInfo = IncludeInfoInput.IsChecked == true,
            RightBinding = RightBindingInput.IsChecked == true, RepeatAll = RepeatAllInput.IsChecked == true,
            AlignX = Math.Max(0, AlignInput.SelectedIndex) % 3, AlignY = Math.Max(0, AlignInput.SelectedIndex) / 3,CropMarks = CropInput.IsChecked == true, RegistrationMarks = RegistrationInput.IsChecked == true, SheetLabel = LabelInput.IsChecked == true,SelectedPage=Math.Max(0,PageList.SelectedIndex)
        };
        // The beginner size limit applies only outside the office context, once the workshop is
        // ready, and when the first experience level is selected.
        if (!ProductContext.IsOffice && workshopReady && ExperienceInput.SelectedIndex==0 && !PaperPolicy.BeginnerSize(settings.SheetWidth,settings.SheetHeight)) throw new LayoutException("Beginner paper sizes are limited to 50–450 mm on each edge. Choose A3–A7 or switch to Standard for A0–A2 and larger custom sizes.");
        // Production settings are layered on first, and folding settings are applied last.
        return FoldingSettings(ProductionSettings(settings));
    }
    /// <summary>
    /// The caller's updating value is saved and restored rather than reset to false. This keeps the
    /// constructor's suppression in force when ApplySettings is called from there. s is stored in
    /// extras so ReadSettings builds on it.
    /// </summary>
    private void ApplySettings(LayoutSettings s)
    {
        // "0.###" drops trailing zeros and rounds to three decimals: 210 shows "210", 297.5 shows
        // "297.5", and 0.0004 shows "0".
        void Set(System.Windows.Controls.TextBox box, double value) => box.Text = value.ToString("0.###", System.Globalization.CultureInfo.CurrentCulture);
        bool previous = updating; updating = true; extras = s;
        Set(WidthInput, s.SheetWidth); Set(HeightInput, s.SheetHeight); Set(LeftInput, s.Left); Set(RightInput, s.Right); Set(TopInput, s.Top); Set(BottomInput, s.Bottom);
        Set(GutterXInput, s.GutterX); Set(GutterYInput, s.GutterY); Set(RowsInput, s.Rows); Set(ColumnsInput, s.Columns);
        // Orientation index 1 is landscape only when width exceeds height; a square sheet counts
        // as portrait.
        OrientationInput.SelectedIndex = s.SheetWidth > s.SheetHeight ? 1 : 0; SelectPaper(s.SheetWidth, s.SheetHeight);
        ModeInput.SelectedIndex = (int)s.Mode; RotationInput.SelectedIndex = s.Rotation / 90; BoxInput.SelectedIndex = (int)s.Box; ScaleInput.SelectedIndex = (int)s.Scaling;
        CropInput.IsChecked = s.CropMarks; RegistrationInput.IsChecked = s.RegistrationMarks; LabelInput.IsChecked = s.SheetLabel;
        // Rows and columns are left editable for every mode except Booklet and Manual.
        RowsInput.IsEnabled = ColumnsInput.IsEnabled = s.Mode is not LayoutMode.Booklet and not LayoutMode.Manual;
        SetModeAvailability((int)s.Mode); DuplexInput.SelectedIndex = (int)s.Duplex; SignatureInput.Text = s.SignaturePages.ToString(); CreepInput.Text = s.Creep.ToString(System.Globalization.CultureInfo.CurrentCulture);
        BleedInput.Text = s.Bleed.ToString(System.Globalization.CultureInfo.CurrentCulture);
        IncludeInfoInput.IsChecked = s.IncludeLayoutInfo; RightBindingInput.IsChecked = s.RightBinding; RepeatAllInput.IsChecked = s.RepeatAll;
        // The manual panel is shown only in Manual mode. updating is restored here, before the
        // production and folding inputs are applied.
        AlignInput.SelectedIndex = s.AlignY * 3 + s.AlignX; ManualPanel.Visibility = s.Mode == LayoutMode.Manual ? Visibility.Visible : Visibility.Collapsed; updating = previous;
        ApplyProductionSettings(s);
        ApplyFoldingSettings(s);
    }

    /// <summary>
    /// Invalidates the current result: the check report is flagged stale, revision advances, the
    /// imposed sheet is dropped and export is disabled until a refresh completes. While updating is
    /// set, it does nothing.
    /// </summary>
    private void Schedule()
    {
        if (updating) return;
        if (workshopReady) { checkRevision++; if (printReport is not null) checkSummary.Text = "Settings changed since this report. Run checks again before production."; }
        revision++; imposed = null; ExportButton.IsEnabled = false; debounce.Stop(); debounce.Start();
        // Undo becomes available once a committed state exists to return to.
        if (committed is not null) UndoButton.IsEnabled = true; StatusText.Text = "Updating sheet preview…";
    }
    /// <summary>
    /// Editing width or height switches the paper choice to custom and recalculates orientation.
    /// updating guards those changes so they do not schedule on their own, leaving the single
    /// Schedule call at the end. The orientation parse uses the current culture only, so
    /// invariant-only text leaves orientation unchanged.
    /// </summary>
    private void SettingsChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) { if (!updating && (sender == WidthInput || sender == HeightInput)) { updating = true; SelectCustomPaper(); if (double.TryParse(WidthInput.Text, out double width) && double.TryParse(HeightInput.Text, out double height)) OrientationInput.SelectedIndex = width > height ? 1 : 0; updating = false; } Schedule(); }
    private void ChoiceChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => Schedule();
    private void MarksChanged(object sender, RoutedEventArgs e) => Schedule();

}
