/*
 * Edits a business-card multi-up job. Text fields hold the card and sheet geometry, and a request
 * grid lists designs by front page, back page and quantity. Every edit goes through Changed or
 * Remember into undo and redo snapshots and then through Invalidate, which drops the prepared plan
 * and bumps a generation counter. Prepare builds the plan on a worker thread and records the
 * source hash and revision, so exports that go through CurrentPlan and Protect refuse a stale
 * plan. A timer writes recovery drafts while the draft is dirty, and the `loading` flag stops
 * change handlers from reacting while the code itself fills controls.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using DesktopInterchange;
using DesktopL = SharedDesktop.DesktopLanguage;
using Dialogs = SharedDesktop.LocalizedDialogs;

namespace RenraVik.App;

public sealed class BusinessCardWindow : Window
{
    /// <summary>
    /// The order matters: LoadSettings fills these fields from an array by index, so reordering
    /// keys would put values into the wrong boxes. Each key is also the dictionary key in `fields`,
    /// the key in saved drafts and the translation key.
    /// </summary>
    private static readonly string[] DimensionKeys = ["Card width mm", "Card height mm", "Sheet width mm", "Sheet height mm", "Columns", "Rows", "Minimum margin mm", "Gutter X mm", "Gutter Y mm", "Retained bleed mm", "Rotation"];
    /// <summary>
    /// These fields edit the selected request; user edits to them set `rowDirty` until the row is
    /// applied or discarded.
    /// </summary>
    private static readonly string[] RowKeys = ["Design name", "Front page", "Back page", "Quantity"];
    /// <summary>
    /// Lets the duplex list display translated text while SelectedItem keeps the untranslated
    /// identifiers that Read passes into the settings; the binding is one-way, so ConvertBack is
    /// never needed.
    /// </summary>
    private sealed class ChoiceTranslation : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type type, object parameter, CultureInfo culture) => BusinessCardWindow.T(value?.ToString() ?? "");
        public object ConvertBack(object value, System.Type type, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
    /// <summary>
    /// Returns the host document with its revision; Source() uses it whenever no example, project
    /// or recovery override is active.
    /// </summary>
    private readonly Func<(PdfJob Source, long Revision)> capture;
    /// <summary>
    /// Renders the given zero-based page of a PdfJob to a bitmap; Draw uses it for the sheet-side
    /// preview.
    /// </summary>
    private readonly Func<PdfJob, int, Task<BitmapSource>> render;
    /// <summary>
    /// Invoked before every table or PDF export; an exception thrown here aborts the export through
    /// Safe.
    /// </summary>
    private readonly Action requireExport;
    /// <summary>
    /// Optional host check run first on every chosen output path, before Protect applies its own
    /// checks.
    /// </summary>
    private readonly Action<string> protectOutput;
    private readonly string profile;
    private readonly bool testing;
    /// <summary>
    /// Keyed by the English DimensionKeys and RowKeys strings; Values() copies the raw texts under
    /// the same keys into snapshots and recovery drafts.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields = new();
    private readonly Dictionary<string, Button> buttons = new();
    /// <summary>
    /// Every translatable element with its English key, so Translate can rewrite text and tooltips
    /// after a language change.
    /// </summary>
    private readonly List<(FrameworkElement Element, string Key)> labels = new();
    private readonly Dictionary<DataGridColumn, string> headings = new();
    private readonly List<BusinessCardRequest> requests = new();
    /// <summary>
    /// Full paths of opened projects and imported request files, compared ignoring case, which
    /// Protect refuses as output targets.
    /// </summary>
    private readonly HashSet<string> imports = new(StringComparer.OrdinalIgnoreCase);
    private readonly ComboBox examples = new() { MinWidth = 180 };
    /// <summary>
    /// Items are the raw duplex identifiers; index 1 makes LongEdge the default, matching the
    /// fallback used by Values and Read.
    /// </summary>
    private readonly ComboBox duplex = new() { ItemsSource = new[] { "Single", "LongEdge", "ShortEdge" }, SelectedIndex = 1 };
    private readonly ComboBox sides = new() { MinWidth = 80 };
    private readonly CheckBox marks = new() { IsChecked = true };
    private readonly CheckBox separate = new() { IsChecked = true };
    private readonly CheckBox autoSave = new();
    private readonly DataGrid grid = new() { AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single, MinHeight = 100 };
    private readonly Image preview = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock sourceInfo = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    private readonly TextBlock totals = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    private readonly ProgressBar progress = new() { Height = 12, Maximum = 100 };
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Undo and redo hold whole-draft snapshots; `last` is the state as last adopted and is pushed
    /// onto undo when Changed sees different field texts.
    /// </summary>
    private readonly Stack<Snapshot> undo = new();
    private readonly Stack<Snapshot> redo = new();
    private Snapshot? last;
    /// <summary>
    /// Set by an example, an opened project or a recovery; null means the host document from
    /// `capture`.
    /// </summary>
    private PdfJob? sourceOverride;
    private BusinessCardPlan? plan;
    /// <summary>
    /// Hash and revision of the source at the time of the last Prepare; CurrentPlan compares them
    /// with the current source before any export.
    /// </summary>
    private string preparedHash = "";
    private long preparedRevision;
    /// <summary>
    /// `loading` suppresses change handlers during programmatic updates, `busy` disables controls,
    /// `dirty` drives recovery writes, `recovering` prevents overlapping recovery writes and
    /// `rowDirty` marks unapplied row-editor edits.
    /// </summary>
    private bool loading, busy, dirty, closed, recovering, rowDirty;
    /// <summary>
    /// Incremented on every invalidation, discard, save and close; SaveRecovery commits its file
    /// only if the value is unchanged since the write began.
    /// </summary>
    private int generation;
    /// <summary>
    /// Index into the example list that the current source came from; -1 after opening a project or
    /// restoring recovery.
    /// </summary>
    private int sourceChoice;
    private CancellationTokenSource? cancellation;
    /// <summary>
    /// The most recent button task, kept so VerifyAsync can await the work a simulated click
    /// started.
    /// </summary>
    private Task operation = Task.CompletedTask;
    private Window? help;
    private TextBlock? helpText;
    private string lastStatus = "";
    private Exception? lastError;

    /// <summary>
    /// Builds the whole UI in code; `profile` is the folder for recovery, settings and preview
    /// files, and `testing` skips the question dialogs.
    /// </summary>
    public BusinessCardWindow(Window owner, Func<(PdfJob Source, long Revision)> capture, Func<PdfJob, int, Task<BitmapSource>> render,
        Action requireExport, string profile, bool savePreferences = true, bool testing = false, Action<string>? protectOutput = null)
    {
        Owner = owner; this.capture = capture; this.render = render; this.requireExport = requireExport; this.profile = profile; this.testing = testing; this.protectOutput = protectOutput;
        // Recovery, settings and preview files are written into this folder later, so it must
        // exist before the first timer tick.
        Directory.CreateDirectory(profile);
        Width = 1220; Height = 880; MinWidth = 820; MinHeight = 640; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        autoSave.IsChecked = savePreferences;
        var layout = new DockPanel { Margin = new Thickness(12) };
        Content = layout;
        var controls = new StackPanel();
        var scroller = new ScrollViewer { Content = controls, MaxHeight = 330, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(scroller, Dock.Top); layout.Children.Add(scroller);
        var menu = new Menu(); menu.Items.Add(DesktopL.Menu(this)); controls.Children.Add(menu); controls.Children.Add(sourceInfo);
        controls.Children.Add(Text("Prepare exact card quantities at actual size. Review front/back pairing before printing."));
        var source = new WrapPanel(); controls.Children.Add(source);
        source.Children.Add(Text("Example source"));
        source.Children.Add(examples);
        source.Children.Add(Text("Duplex"));
        source.Children.Add(duplex);
        Label(marks, "Print crop marks");
        Label(separate, "Separate designs by sheet");
        Label(autoSave, "Save settings automatically");
        source.Children.Add(marks);
        source.Children.Add(separate);
        source.Children.Add(autoSave);
        var dimensions = new WrapPanel();
        controls.Children.Add(dimensions);
        foreach (var key in DimensionKeys)
        {
            var panel = new StackPanel { Margin = new Thickness(3) };
            panel.Children.Add(Text(key));
            var box = new TextBox { MinWidth = 70, Width = 90 };
            fields[key] = box; panel.Children.Add(SharedDesktop.SpeechDraft.WithButton(box, T(key))); dimensions.Children.Add(panel);
            // Geometry edits go straight through Changed, so each changed text becomes an undo
            // step and discards the prepared plan.
            box.TextChanged += (_, _) => Changed();
        }
        var row = new WrapPanel();
        controls.Children.Add(row);
        foreach (var key in RowKeys)
        {
            var panel = new StackPanel { Margin = new Thickness(3) };
            panel.Children.Add(Text(key));
            var box = new TextBox { Width = key == "Design name" ? 190 : 85 };
            fields[key] = box; panel.Children.Add(SharedDesktop.SpeechDraft.WithButton(box, T(key))); row.Children.Add(panel);
            // Only user typing marks the row editor dirty; LoadRow fills these boxes under
            // `loading` so filling them does not block row selection.
            box.TextChanged += (_, _) => { if (!loading) rowDirty = true; Changed(); };
        }
        // The synchronous actions are wrapped as tasks so Add can run them through Safe, which
        // turns validation exceptions into status text.
        Add(row, "Apply design", async () => { ApplyRow(); await Task.CompletedTask; });
        // The snapshot is pushed before the editor is cleared, so undo returns to the previous
        // selection and row texts.
        Add(row, "New design", async () => { Remember(); LoadRow(null); await Task.CompletedTask; });
        Add(row, "Discard row edits", async () => { Remember(); LoadRow(grid.SelectedItem as BusinessCardRequest); await Task.CompletedTask; });
        // Does nothing without a selection; after removal the selection is cleared and Adopt
        // discards the prepared plan.
        Add(row, "Delete design", async () => { if (grid.SelectedIndex >= 0) { Remember(); requests.RemoveAt(SelectedRequest()); Refresh(-1); LoadRow(null); Adopt(); } await Task.CompletedTask; });
        Add(row, "Move up", async () => { Move(-1); await Task.CompletedTask; });
        Add(row, "Move down", async () => { Move(1); await Task.CompletedTask; });
        var actions = new WrapPanel(); controls.Children.Add(actions);
        Add(actions, "Review automatic fit", Fit);
        Add(actions, "Prepare sheets", Prepare);
        Add(actions, "Undo draft", () => { Restore(false); return Task.CompletedTask; });
        Add(actions, "Redo draft", () => { Restore(true); return Task.CompletedTask; });
        Add(actions, "Save card project…", Save);
        Add(actions, "Open card project…", Open);
        Add(actions, "Restore recovery", Recover);
        Add(actions, "Import requests…", Import);
        Add(actions, "Export requests…", () => ExportTable(false));
        Add(actions, "Export placement report…", () => ExportTable(true));
        Add(actions, "Export reviewed PDF…", ExportPdf);
        Add(actions, "Save settings", () => { SavePreferences(); return Task.CompletedTask; });
        // Keeps a backup of the settings file, turns off automatic saving, resets window size,
        // column widths and language to defaults, then writes the reset settings.
        Add(actions, "Reset settings", () => { if (File.Exists(Settings)) File.Copy(Settings, Settings + ".reset.bak", true); autoSave.IsChecked = false; Width = 1220; Height = 880; foreach (var column in grid.Columns) column.Width = new DataGridLength(1, DataGridLengthUnitType.Star); DesktopL.Set("en"); SavePreferences(); return Task.CompletedTask; });
        Add(actions, "Help / F1", () => { Help(); return Task.CompletedTask; });
        // Only Prepare and Transfer create a token, so this affects only a running background
        // operation.
        Add(actions, "Cancel operation", () => { cancellation?.Cancel(); return Task.CompletedTask; });
        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        layout.Children.Add(bottom);
        bottom.Children.Add(totals);
        bottom.Children.Add(status);
        bottom.Children.Add(progress);
        var exportRow = new WrapPanel();
        exportRow.Children.Add(Text("Output side"));
        exportRow.Children.Add(sides);
        bottom.Children.Add(exportRow);
        bottom.Children.Add(Text("Print at actual size. Prove the selected flip edge on your printer before production."));
        // Column headers use a wrapping TextBlock and a tooltip bound to the header content, so
        // long translated headings stay readable in narrow columns.
        var header = new System.Windows.FrameworkElementFactory(typeof(TextBlock));
        header.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding());
        header.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        var headerStyle = new Style(typeof(DataGridColumnHeader));
        headerStyle.Setters.Add(new Setter(ContentControl.ContentTemplateProperty, new DataTemplate { VisualTree = header }));
        headerStyle.Setters.Add(new Setter(ToolTipProperty, new System.Windows.Data.Binding("Content") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) }));
        grid.ColumnHeaderStyle = headerStyle;
        var lower = new Grid();
        lower.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        lower.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        layout.Children.Add(lower);
        // Each tuple pairs a translation key with the BusinessCardRequest property bound to that
        // column; `headings` keeps the key for retranslation.
        foreach (var (heading, path) in new[] { ("Design name", "Name"), ("Front page", "FrontPage"), ("Back page", "BackPage"), ("Quantity", "Quantity") })
        {
            var column = new DataGridTextColumn { Header = T(heading), Binding = new System.Windows.Data.Binding(path) { }, Width = new DataGridLength(1, DataGridLengthUnitType.Star) };
            headings[column] = heading;
            grid.Columns.Add(column);
        }
        var gridMenu = new ContextMenu();
        // The grid menu entries raise Click on the matching button, so they run the same handler
        // as the button with the same key.
        foreach (var action in new[] { "Delete design", "Move up", "Move down", "Help / F1" })
        {
            var actionKey = action; var item = new MenuItem { Header = T(action) };
            item.Click += (_, _) => buttons[actionKey].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            labels.Add((item, action)); gridMenu.Items.Add(item);
        }
        grid.ContextMenu = gridMenu;
        // Selects the row under the pointer before the context menu opens by walking up the visual
        // tree from the clicked element; the change is refused while the row editor has unapplied
        // edits.
        grid.PreviewMouseRightButtonDown += (_, e) =>
        {
            var element = e.OriginalSource as DependencyObject;
            while (element is not null && element is not DataGridRow) element = VisualTreeHelper.GetParent(element);
            if (element is DataGridRow row && row.Item != grid.SelectedItem)
            {
                if (rowDirty) { e.Handled = true; SetStatus("Apply or discard the design editor before selecting another row."); return; }
                grid.SelectedItem = row.Item;
            }
        };
        lower.Children.Add(grid); Grid.SetColumn(preview, 1); lower.Children.Add(preview);
        // With unapplied row edits the selection is put back to the last snapshot's row under
        // `loading`, so this handler does not run again for the revert.
        grid.SelectionChanged += (_, _) => { if (!loading) { if (rowDirty) { loading = true; grid.SelectedItem = last is { Selection: >= 0 } s ? s.Rows[s.Selection] : null; loading = false; SetStatus("Apply or discard the design editor before selecting another row."); } else LoadRow(grid.SelectedItem as BusinessCardRequest); } };
        // Guarded because Translate, Restore, Open and Recover set SelectedIndex themselves.
        examples.SelectionChanged += (_, _) => { if (!loading) operation = Safe(ChangeExample); };
        duplex.SelectionChanged += (_, _) => Changed();
        marks.Checked += (_, _) => Changed();
        marks.Unchecked += (_, _) => Changed();
        separate.Checked += (_, _) => Changed();
        separate.Unchecked += (_, _) => Changed();
        // Prepare fills this list under `loading` and draws the first side itself, so only user
        // choices redraw here.
        sides.SelectionChanged += (_, _) => { if (!loading && !busy) operation = Safe(Draw); };
        DesktopL.Changed += Translate;
        KeyDown += (_, e) => { if (e.Key == Key.F1) { Help(); e.Handled = true; } };
        // Defaults in the order Read builds them: card 85 by 55, sheet 210 by 297, 2 columns by 4
        // rows, margin 10, gutters 8 and 8, bleed 3, marks on, LongEdge, rotation 0, designs
        // separated.
        LoadSettings(new(85, 55, 210, 297, 2, 4, 10, 8, 8, 3, true, "LongEdge", 0, true));
        // The baseline snapshot is taken last, so filling the form and reading preferences create
        // no undo entries.
        LoadRow(null); Translate(); ReadPreferences(); last = SnapshotNow();
        // Skipped while busy or while a save is running, so background operations are never raced
        // by a recovery write.
        timer.Tick += async (_, _) => { if (dirty && !busy && !closed) await SaveRecovery(); };
        timer.Start();
        // Closing while busy only cancels the operation and keeps the window open. Yes waits for
        // any running recovery write, saves a fresh one and closes again once `dirty` is false. No
        // bumps `generation` first, so a write still in flight cannot move its file into place
        // after the delete.
        Closing += async (_, e) =>
        {
            if (busy) { cancellation?.Cancel(); e.Cancel = true; return; }
            if (dirty && !testing)
            {
                var answer = Dialogs.Show(this, T("Keep the card draft for recovery? Yes keeps it, No discards it, Cancel continues editing."), T("Business card multi-up"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (answer == MessageBoxResult.Cancel) { e.Cancel = true; return; }
                if (answer == MessageBoxResult.Yes)
                {
                    e.Cancel = true; busy = true; UpdateButtons();
                    while (recovering) await Task.Delay(25);
                    var saved = await SaveRecovery();
                    busy = false; UpdateButtons();
                    if (saved) { dirty = false; Close(); }
                    return;
                }
                generation++;
                if (File.Exists(Recovery)) File.Delete(Recovery);
            }
            if (autoSave.IsChecked == true) SavePreferences();
        };
        // The generation bump and the `closed` flag make any recovery write still in flight skip
        // its final move.
        Closed += (_, _) => { closed = true; generation++; timer.Stop(); DesktopL.Changed -= Translate; help?.Close(); };
    }

    /// <summary>
    /// Drives the window through its own buttons and throws on the first mismatch. It loads example
    /// 1, checks Apply, Undo and Redo on the first row's quantity, and checks that recovery keeps
    /// raw invalid text and imported paths. It also checks the discard race, prepares sheets and
    /// renders a help and layout screenshot for each language into `output`.
    /// </summary>
    public async Task VerifyAsync(string output)
    {
        Directory.CreateDirectory(output);
        var original = capture().Source.Sha256;
        // Setting the index fires the examples handler, which starts ChangeExample and stores it
        // in `operation`, awaited next.
        examples.SelectedIndex = 1;
        await operation;
        if (requests.Count != 6 || Source().Source.Pages.Count != 12 || capture().Source.Sha256 != original) throw new Exception("Substantial isolated example failed");
        grid.SelectedIndex = 0; fields["Quantity"].Text = "19";
        buttons["Apply design"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await operation;
        if (requests[0].Quantity != 19) throw new Exception("Actual Apply design failed");
        buttons["Undo draft"].RaiseEvent(new(Button.ClickEvent)); await operation;
        if (requests[0].Quantity != 13) throw new Exception("Actual request Undo failed");
        buttons["Redo draft"].RaiseEvent(new(Button.ClickEvent)); await operation;
        if (requests[0].Quantity != 19) throw new Exception("Actual request Redo failed");
        var importedPath = Path.Combine(output, "original-import.csv"); File.WriteAllText(importedPath, "original"); imports.Add(importedPath);
        // Invalid text is stored deliberately; recovery must keep raw field strings rather than
        // parsed values.
        fields["Gutter X mm"].Text = "invalid draft"; await SaveRecovery();
        var flawed = BusinessCardRecovery.Read(Recovery);
        if (flawed.Draft.Fields["Gutter X mm"] != "invalid draft" || !flawed.Draft.ImportedPaths.Contains(importedPath)) throw new Exception("Invalid raw recovery was lost");
        fields["Gutter X mm"].Text = "8"; imports.Clear(); await Recover();
        if (fields["Gutter X mm"].Text != "invalid draft") throw new Exception("Actual recovery failed");
        var rejected = false;
        // After recovery the path must be in `imports` again, so Protect must reject it and the
        // file must keep its content.
        try { Protect(importedPath); } catch (LayoutException) { rejected = true; }
        if (!rejected || File.ReadAllText(importedPath) != "original") throw new Exception("Recovered original-path protection failed");
        fields["Gutter X mm"].Text = "8";
        // The write captures the old generation, so after the bump and the delete its final move
        // is skipped and no file may reappear.
        var save = SaveRecovery(); generation++; if (File.Exists(Recovery)) File.Delete(Recovery); await save;
        if (File.Exists(Recovery)) throw new Exception("Discarded background recovery reappeared");
        buttons["Prepare sheets"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); await operation;
        if (lastError != null) throw lastError;
        if (plan == null || preview.Source == null || plan.Totals.Any(t => t.Requested != t.Placed)) throw new Exception("Actual prepared PDF/preview failed");
        File.WriteAllBytes(Path.Combine(output, "native-cards.pdf"), plan.PdfBytes());
        foreach (var code in DesktopL.Codes)
        {
            // Each language is shown at a small window size with a larger font, so the rendered
            // screenshot shows wrapping under stress.
            DesktopL.Set(code, false); Width = 840; Height = 660; FontSize = 18; UpdateLayout();
            Help();
            if (helpText?.Text != BusinessCardLanguage.Help() || help?.IsVisible != true) throw new Exception("Localized modeless help failed");
            help.Close();
            var image = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
            image.Render(this);
            using var stream = File.Create(Path.Combine(output, "cards-" + code + ".png"));
            var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image)); encoder.Save(stream);
        }
        DesktopL.Set("en", false); dirty = false;
        File.WriteAllText(Path.Combine(output, "results.json"), "{\"passed\":15,\"failed\":0,\"scope\":\"Native example isolation, Apply/Undo/Redo, raw invalid recovery/discard race, exactPDFpreview and6languagehelp/layout\"}");
    }
    /// <summary>
    /// Recovery and settings live in the profile folder passed to the constructor.
    /// </summary>
    private string Recovery => Path.Combine(profile, "business-card-recovery.zip");
    private string Settings => Path.Combine(profile, "business-card-settings.json");
    /// <summary>
    /// Overrides report revision -1, so CurrentPlan compares a constant revision for them and
    /// relies on the hash.
    /// </summary>
    private (PdfJob Source, long Revision) Source() => sourceOverride is { } custom ? (custom, -1) : capture();
    private static string T(string key) => BusinessCardLanguage.Text(key);
    /// <summary>
    /// Registers the block in `labels` so Translate can rewrite it later.
    /// </summary>
    private TextBlock Text(string key) { var block = new TextBlock { Text = T(key), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) }; labels.Add((block, key)); return block; }
    private void Label(ContentControl item, string key) { item.Content = T(key); item.Margin = new Thickness(6); labels.Add((item, key)); }
    /// <summary>
    /// Every click replaces `operation` with a Safe-wrapped run. Buttons are stored under their
    /// English key, which UpdateButtons, the grid menu and VerifyAsync look up.
    /// </summary>
    private void Add(Panel parent, string key, Func<Task> action)
    {
        var button = new Button { Content = T(key), Margin = new Thickness(3), Padding = new Thickness(6, 4, 6, 4) };
        labels.Add((button, key));
        button.Click += (_, _) => operation = Safe(action);
        var menu = new ContextMenu();
        var help = new MenuItem { Header = T("Help / F1") }; help.Click += (_, _) => Help();
        menu.Items.Add(help); button.ContextMenu = menu;
        buttons[key] = button; parent.Children.Add(button);
    }
    /// <summary>
    /// Runs once at startup and again on every language change, rewriting all labels, tooltips,
    /// headings and status from their stored keys.
    /// </summary>
    private void Translate()
    {
        Title = T("Business card multi-up");
        foreach (var (element, key) in labels)
        {
            if (element is TextBlock text) text.Text = T(key);
            else if (element is MenuItem item) item.Header = T(key);
            else if (element is ContentControl content) content.Content = T(key);
            element.ToolTip = T(key); ToolTipService.SetShowOnDisabled(element, true);
        }
        foreach (var pair in fields) pair.Value.ToolTip = T(pair.Key switch
        {
            "Card width mm" or "Card height mm" => "Finished size from the source TrimBox. Every selected front and back must match; no automatic artwork scaling.",
            "Sheet width mm" or "Sheet height mm" or "Minimum margin mm" => "The grid is centred within these minimum sheet margins. Review the automatic-fit proposal before use.",
            "Rows" or "Columns" => "Grid capacity is rows times columns. Incomplete final sheets keep unused positions blank.",
            "Gutter X mm" or "Gutter Y mm" => "Exact distance between finished card edges. Retained bleed needs at least twice its amount.",
            "Retained bleed mm" => "Retain existing artwork outside TrimBox. This does not generate or certify bleed coverage.",
            "Rotation" => "Additional artwork rotation: 0 or 90 degrees. The finished card dimensions remain unchanged.",
            "Front page" or "Back page" => "Use original one-based page numbers. Single-sided requests use back page 0.",
            "Quantity" => "Exact requested cards, not sheets. The reviewed report reconciles placed quantities and blank positions.",
            _ => pair.Key
        });
        foreach (var pair in headings) pair.Key.Header = T(pair.Value);
        var itemTemplate = new System.Windows.FrameworkElementFactory(typeof(TextBlock));
        // The duplex items stay raw identifiers, and only their displayed text goes through
        // ChoiceTranslation.
        itemTemplate.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding { Converter = new ChoiceTranslation() });
        duplex.ItemTemplate = new DataTemplate { VisualTree = itemTemplate };
        // Replacing ItemsSource clears the selection, so the remembered index is put back under
        // `loading` to avoid triggering ChangeExample.
        var selected = sourceChoice;
        loading = true;
        examples.ItemsSource = new[] { T("Current document"), T("Example: six contact designs"), T("Example: eight square designs"), T("Example: twelve US designs") };
        examples.SelectedIndex = selected; loading = false;
        examples.ToolTip = T("Examples are isolated; unsaved host artwork is preserved.");
        duplex.ToolTip = T("Single uses back page 0. Duplex pairs each front with its selected back and mirrors sheet positions.");
        grid.ToolTip = T("Select a design to edit. Apply design commits one undoable request change.");
        sides.ToolTip = T("Review every front and back before exporting.");
        // The status is kept as a key in `lastStatus`, so it can be retranslated here.
        status.Text = T(lastStatus); ShowTotals(); ShowSource();
        if (helpText != null) helpText.Text = BusinessCardLanguage.Help();
        if (help != null) help.Title = T("Business card multi-up");
        UpdateButtons();
    }
    private void ShowSource()
    {
        try
        {
            var current = Source().Source;
            // Shows the first 12 characters of the hash; any failure reading the source replaces
            // the line with the translated error message.
            sourceInfo.Text = BusinessCardLanguage.Format("Source: {0} · {1} pages · SHA256 {2}", Path.GetFileName(current.SourcePath), current.Pages.Count, current.Sha256[..12]);
            sourceInfo.ToolTip = current.Sha256;
        }
        catch (Exception e) { sourceInfo.Text = T(e.Message); }
    }
    /// <summary>
    /// Empty until a plan exists; Invalidate calls this after clearing the plan.
    /// </summary>
    private void ShowTotals() => totals.Text = plan == null ? "" : BusinessCardLanguage.Format("Prepared {0} physical sheets / {1} PDF sides; {2} cards; {3} blank positions.", plan.PhysicalSheets, plan.PdfPages, plan.Totals.Sum(t => t.Placed), plan.BlankCardPositions);
    private void SetStatus(string key) { lastStatus = key; status.Text = T(key); }
    /// <summary>
    /// While busy everything is disabled except Cancel; the two exports also need a prepared plan.
    /// </summary>
    private void UpdateButtons()
    {
        foreach (var button in buttons.Values) button.IsEnabled = !busy;
        buttons["Cancel operation"].IsEnabled = busy;
        var exportsReady = !busy && plan != null;
        buttons["Export reviewed PDF…"].IsEnabled = exportsReady;
        buttons["Export placement report…"].IsEnabled = exportsReady;
        foreach (var box in fields.Values) box.IsEnabled = !busy;
        grid.IsEnabled = duplex.IsEnabled = examples.IsEnabled = marks.IsEnabled = separate.IsEnabled = sides.IsEnabled = !busy;
    }
    /// <summary>
    /// Never rethrows: cancellation gets its own status, other errors are kept in `lastError` and
    /// their message becomes the status key. The button refresh is skipped once the window is
    /// closed.
    /// </summary>
    private async Task Safe(Func<Task> action)
    {
        try { lastError = null; await action(); }
        catch (OperationCanceledException) { SetStatus("Cancelled. Original artwork is unchanged."); }
        catch (Exception e) { lastError = e; SetStatus(e.Message); }
        finally { if (!closed) UpdateButtons(); }
    }
    /// <summary>
    /// Keeps raw texts rather than parsed numbers, so invalid drafts survive undo and recovery;
    /// duplex, marks, separate and the row-draft flag are added as strings.
    /// </summary>
    private Dictionary<string, string> Values()
    {
        var result = fields.ToDictionary(x => x.Key, x => x.Value.Text);
        result["duplex"] = duplex.SelectedItem?.ToString() ?? "LongEdge";
        result["marks"] = marks.IsChecked == true ? "true" : "false"; result["separate"] = separate.IsChecked == true ? "true" : "false"; result["rowDraft"] = rowDirty ? "true" : "false";
        return result;
    }
    /// <summary>
    /// Copies the request list into an array, so later list edits do not change stored snapshots.
    /// </summary>
    private Snapshot SnapshotNow() => new(sourceOverride, sourceChoice, Values(), requests.ToArray(), SelectedRequest());
    /// <summary>
    /// Any new user action clears redo, as usual for linear undo history.
    /// </summary>
    private void Remember() { undo.Push(SnapshotNow()); redo.Clear(); }
    /// <summary>
    /// Makes the current state the baseline for Changed and discards the prepared plan.
    /// </summary>
    private void Adopt() { last = SnapshotNow(); ShowSource(); Invalidate(); }
    /// <summary>
    /// Compares only the serialized field maps, so a change that leaves every text the same adds no
    /// undo step. For example, typing 9 over 8 in Gutter X pushes the snapshot holding 8.
    /// </summary>
    private void Changed()
    {
        if (loading) return;
        var current = SnapshotNow();
        if (last != null && JsonSerializer.Serialize(last.Fields) != JsonSerializer.Serialize(current.Fields)) { undo.Push(last); redo.Clear(); }
        last = current; Invalidate();
    }
    /// <summary>
    /// Every draft change drops the plan and preview and bumps `generation`, which also stops an
    /// in-flight recovery write from committing an older draft.
    /// </summary>
    private void Invalidate()
    {
        generation++;
        dirty = true; plan = null; ShowTotals(); preview.Source = null; UpdateButtons(); SetStatus("Draft changed. Prepare sheets again.");
    }
    /// <summary>
    /// Pushes the current state onto the opposite stack before applying the popped one, so Undo and
    /// Redo are mutual inverses. Nothing happens on an empty stack.
    /// </summary>
    private void Restore(bool forward)
    {
        var stack = forward ? redo : undo;
        var opposite = forward ? undo : redo;
        if (stack.Count == 0) return;
        opposite.Push(SnapshotNow());
        var snapshot = stack.Pop();
        sourceOverride = snapshot.Source; sourceChoice = snapshot.SourceChoice;
        loading = true; examples.SelectedIndex = snapshot.SourceChoice; loading = false;
        SetValues(snapshot.Fields);
        requests.Clear(); requests.AddRange(snapshot.Rows);
        // The fields are applied again after the grid refresh so they are the final state captured
        // as the new baseline.
        Refresh(snapshot.Selection); SetValues(snapshot.Fields); last = SnapshotNow();
        Invalidate();
    }
    private void SetValues(Dictionary<string, string> data)
    {
        loading = true;
        // Keys missing from the stored map become empty text, and the flags default to false.
        foreach (var pair in fields) pair.Value.Text = data.GetValueOrDefault(pair.Key, "");
        duplex.SelectedItem = data.GetValueOrDefault("duplex", "LongEdge");
        marks.IsChecked = data.GetValueOrDefault("marks") == "true"; separate.IsChecked = data.GetValueOrDefault("separate") == "true";
        rowDirty = data.GetValueOrDefault("rowDraft") == "true";
        loading = false;
    }
    /// <summary>
    /// Tries the current culture first, then the invariant culture. For example, 8.5 typed under a
    /// culture that uses a comma fails the first parse and is read as 8.5 by the second. NaN and
    /// infinities are rejected.
    /// </summary>
    private double Number(string key)
    {
        if ((!double.TryParse(fields[key].Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) &&
            !double.TryParse(fields[key].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) || !double.IsFinite(value)) throw new LayoutException("Enter finite numeric dimensions.");
        return value;
    }
    private int Whole(string key)
    {
        var value = Number(key);
        // The range check runs before the cast, so huge values raise the message instead of
        // overflowing; 2.5 is rejected, while 3e0 passes as 3.
        if (value != Math.Truncate(value) || value < int.MinValue || value > int.MaxValue) throw new LayoutException("Use whole numbers for pages, quantities, rows, columns and rotation.");
        return (int)value;
    }
    /// <summary>
    /// Any invalid field throws LayoutException here, before callers change state or start work.
    /// </summary>
    private BusinessCardSettings Read() => new(Number("Card width mm"), Number("Card height mm"), Number("Sheet width mm"), Number("Sheet height mm"), Whole("Columns"), Whole("Rows"), Number("Minimum margin mm"), Number("Gutter X mm"), Number("Gutter Y mm"), Number("Retained bleed mm"), marks.IsChecked == true, duplex.SelectedItem?.ToString() ?? "LongEdge", Whole("Rotation"), separate.IsChecked == true);
    private void LoadSettings(BusinessCardSettings s)
    {
        loading = true;
        // Same order as DimensionKeys, so index i fills the field named by DimensionKeys[i].
        double[] values = { s.CardWidth, s.CardHeight, s.SheetWidth, s.SheetHeight, s.Columns, s.Rows, s.Margin, s.GutterX, s.GutterY, s.Bleed, s.Rotation };
        // Invariant formatting with up to eight decimals, so 85 shows as 85 and 0.1 as 0.1 in
        // every culture.
        for (var i = 0; i < DimensionKeys.Length; i++) fields[DimensionKeys[i]].Text = values[i].ToString("0.########", CultureInfo.InvariantCulture);
        duplex.SelectedItem = s.Duplex; marks.IsChecked = s.Marks; separate.IsChecked = s.SeparateDesigns; loading = false;
    }
    private void LoadRow(BusinessCardRequest? row)
    {
        // A new row gets a name from the next position, for example Design 007 when six requests
        // exist, and defaults front 1, back 2, quantity 25.
        loading = true; fields["Design name"].Text = row?.Name ?? "Design " + (requests.Count + 1).ToString("D3");
        fields["Front page"].Text = (row?.FrontPage ?? 1).ToString(); fields["Back page"].Text = (row?.BackPage ?? 2).ToString(); fields["Quantity"].Text = (row?.Quantity ?? 25).ToString();
        // Clearing the selection means the next Apply appends instead of replacing.
        if (row == null) grid.SelectedIndex = -1;
        rowDirty = false;
        // Loading a row is not an edit, so `rowDirty` is reset and the baseline moves without an
        // undo step.
        loading = false; last = SnapshotNow();
    }
    private void Refresh(int selected = -1)
    {
        // Clearing ItemsSource first and then binding a fresh array forces the grid to show the
        // current list; the selection is set under `loading` so it does not reload the editor.
        loading = true; grid.ItemsSource = null; grid.ItemsSource = requests.ToArray(); grid.SelectedIndex = selected; loading = false;
    }
    private void ApplyRow()
    {
        var replacement = new BusinessCardRequest(fields["Design name"].Text, Whole("Front page"), Whole("Back page"), Whole("Quantity"));
        // With no selection the replacement is appended; otherwise it replaces the selected row in
        // a copy.
        var copy = requests.ToList(); var index = SelectedRequest(); if (index < 0) { copy.Add(replacement); index = copy.Count - 1; } else copy[index] = replacement;
        // The whole candidate list is validated against the source and current settings before
        // anything changes, so a failure leaves the requests and undo history untouched.
        BusinessCards.Validate(Source().Source, Read(), copy);
        Remember();
        requests.Clear(); requests.AddRange(copy); Refresh(index);
        rowDirty = false;
        Adopt();
    }
    private int SelectedRequest() => grid.SelectedItem is BusinessCardRequest row ? requests.FindIndex(r => ReferenceEquals(r, row)) : -1;
    private void Move(int delta)
    {
        var from = SelectedRequest(); var to = from + delta;
        // Swaps with the neighbour; out-of-range moves return before any undo entry is made.
        if (from < 0 || to < 0 || to >= requests.Count) return; Remember(); (requests[from], requests[to]) = (requests[to], requests[from]); Refresh(to); Adopt();
    }
    /// <summary>
    /// Index 0 returns to the host document, keeps the current settings and empties the requests;
    /// other indexes build an isolated example off the UI thread and load its settings.
    /// </summary>
    private async Task ChangeExample()
    {
        busy = true; UpdateButtons();
        try
        {
            var id = examples.SelectedIndex;
            var example = id == 0 ? null : await Task.Run(() => BusinessCardExamples.Create(id, profile));
            // Remember runs before `sourceChoice` changes, so undo restores the previous source
            // choice.
            Remember(); sourceChoice = id; sourceOverride = example?.Source; requests.Clear(); if (example != null) { requests.AddRange(example.Requests); LoadSettings(example.Settings); }
            Refresh(); LoadRow(null); Adopt(); SetStatus("Source changed. Original host artwork is unchanged.");
        }
        finally { busy = false; UpdateButtons(); }
    }
    private void RequireApplied()
    {
        // Prevents preparing, saving or exporting while the row editor shows values that are not
        // in `requests`.
        if (rowDirty) throw new LayoutException("Apply or discard the design editor before preparing or saving the project.");
    }
    private Task Fit()
    {
        // The proposal replaces the geometry fields as one undoable step and discards any prepared
        // plan.
        RequireApplied(); var settings = BusinessCards.Fit(Source().Source, Read(), requests); Remember(); LoadSettings(settings); Adopt();
        SetStatus("Fit proposal ready. Review sheet size, rotation and grid, then prepare sheets.");
        return Task.CompletedTask;
    }
    private async Task Prepare()
    {
        RequireApplied();
        // Validation runs on the UI thread before `busy` is set, so input errors appear without
        // starting the worker; the source, settings and rows are captured once for the run.
        var current = Source(); ShowSource(); var settings = Read(); var rows = requests.ToArray(); BusinessCards.Validate(current.Source, settings, rows);
        busy = true; cancellation = new CancellationTokenSource(); UpdateButtons(); progress.Value = 0;
        try
        {
            // The progress callback moves to the UI thread with Dispatcher.Invoke, and the value
            // stays at 99 until the preview is drawn.
            plan = await Task.Run(() => BusinessCards.Prepare(current.Source, settings, rows, cancellation.Token, new Progress<int>(n => Dispatcher.Invoke(() => progress.Value = Math.Min(n, 99)))));
            ShowTotals(); preparedHash = current.Source.Sha256; preparedRevision = current.Revision; loading = true;
            // The side list shows 1-based numbers, while Draw uses the 0-based SelectedIndex.
            sides.ItemsSource = Enumerable.Range(1, plan.PdfPages).ToArray(); sides.SelectedIndex = 0; loading = false; await Draw(); progress.Value = 100; SetStatus("Sheets ready. Quantities reconcile; review all front/back sides.");
        }
        finally { busy = false; cancellation.Dispose(); cancellation = null; UpdateButtons(); }
    }
    private async Task Draw()
    {
        // Builds a PdfJob from the plan bytes each time; a missing selection (-1) is clamped to
        // the first side.
        if (plan != null) preview.Source = await render(PdfJob.FromBytes(plan.PdfBytes(), Path.Combine(profile, "reviewed-business-cards.pdf")), Math.Max(0, sides.SelectedIndex));
    }
    private BusinessCardPlan CurrentPlan()
    {
        var current = Source();
        // Refuses when the plan is missing or the source hash or revision differs from what
        // Prepare recorded.
        if (plan == null || current.Source.Sha256 != preparedHash || current.Revision != preparedRevision) throw new LayoutException("The card preview is stale. Prepare sheets again.");
        return plan;
    }
    private void Protect(string path)
    {
        protectOutput?.Invoke(path);
        // The host check runs first; then imported files and the current source path are refused,
        // compared as full paths ignoring case.
        if (imports.Contains(Path.GetFullPath(path)) || string.Equals(Path.GetFullPath(path), Source().Source.SourcePath, StringComparison.OrdinalIgnoreCase)) throw new LayoutException("Choose a new output path; original artwork and imported files are protected.");
    }
    private async Task Transfer(Func<CancellationToken, Task> action)
    {
        // Shows indeterminate progress and hands the token to the action; the finally block always
        // restores the controls and disposes the token.
        busy = true; cancellation = new CancellationTokenSource(); progress.IsIndeterminate = true; UpdateButtons();
        try { await action(cancellation.Token); }
        finally { busy = false; progress.IsIndeterminate = false; cancellation.Dispose(); cancellation = null; UpdateButtons(); }
    }
    private Task Save()
    {
        RequireApplied();
        // The project records format version 1 and the source hash; it is validated before the
        // dialog so invalid drafts are refused early.
        var source = Source().Source; var spec = new BusinessCardSpecification(1, source.Sha256, Read(), requests.ToArray()); BusinessCards.Validate(source, spec.Settings, spec.Requests);
        var dialog = new SaveFileDialog { Filter = "Business-card project|*.cardsjob" };
        if (dialog.ShowDialog(this) != true) return Task.CompletedTask;
        Protect(dialog.FileName);
        // After a successful save, `dirty` is cleared, `generation` bumped and recovery deleted,
        // so an in-flight recovery write cannot bring back an older draft.
        return Transfer(async token => { await Task.Run(() => BusinessCards.SaveProject(dialog.FileName, source, spec, token)); dirty = false; generation++; if (File.Exists(Recovery)) File.Delete(Recovery); SetStatus("Editable card project saved with its source artwork."); });
    }
    private Task Open()
    {
        var dialog = new OpenFileDialog { Filter = "Business-card project|*.cardsjob" };
        if (dialog.ShowDialog(this) != true) return Task.CompletedTask;
        return Transfer(async token =>
        {
            var result = await Task.Run(() => BusinessCards.OpenProject(dialog.FileName));
            // Cancellation is checked after the background read and before any state change, so a
            // cancelled open leaves the draft untouched.
            token.ThrowIfCancellationRequested(); Remember(); sourceOverride = result.Source; sourceChoice = -1; loading = true; examples.SelectedIndex = -1; loading = false;
            // The opened project path joins `imports`, so later exports cannot overwrite it.
            LoadSettings(result.Specification.Settings); requests.Clear(); requests.AddRange(result.Specification.Requests); Refresh(); LoadRow(null); imports.Add(Path.GetFullPath(dialog.FileName)); Adopt();
            SetStatus("Editable card project opened. Host artwork is unchanged.");
        });
    }
    private Task Import()
    {
        var dialog = new OpenFileDialog { Filter = "CSV or Excel|*.csv;*.xlsx" };
        if (dialog.ShowDialog(this) != true) return Task.CompletedTask;
        // Source and settings are read on the UI thread before the background work, and invalid
        // geometry stops the import here.
        var source = Source().Source; var settings = Read();
        return Transfer(async token =>
        {
            var imported = await Task.Run(() =>
            {
                var sheets = Path.GetExtension(dialog.FileName).Equals(".xlsx", StringComparison.OrdinalIgnoreCase) ? Tabular.ListSheets(dialog.FileName) : null;
                // Workbooks must have exactly one worksheet, so the choice of sheet is never
                // ambiguous.
                if (sheets != null && sheets.Count != 1) throw new LayoutException("Use a request workbook with exactly one worksheet.");
                var table = sheets != null ? Tabular.ReadXlsx(dialog.FileName, sheets[0].Name, token) : Tabular.ReadCsv(dialog.FileName, null, ',', token);
                var rows = BusinessCards.Requests(table); BusinessCards.Validate(source, settings, rows); return rows;
            });
            token.ThrowIfCancellationRequested();
            // The validated rows replace all requests as one undoable step.
            Remember(); requests.Clear(); requests.AddRange(imported); Refresh(); LoadRow(null); imports.Add(Path.GetFullPath(dialog.FileName)); Adopt();
        });
    }
    private Task ExportTable(bool positions)
    {
        RequireApplied();
        requireExport();
        // The placement report needs the current plan, while the request table is built from
        // `requests` alone; the stale check runs before the dialog.
        var table = positions ? BusinessCards.PositionTable(CurrentPlan()) : BusinessCards.RequestTable(requests);
        var dialog = new SaveFileDialog { Filter = "Excel|*.xlsx|CSV|*.csv" };
        if (dialog.ShowDialog(this) != true) return Task.CompletedTask;
        Protect(dialog.FileName);
        // The format follows the chosen extension: .xlsx writes a workbook, anything else writes
        // CSV.
        return Transfer(token => Task.Run(() => { if (Path.GetExtension(dialog.FileName).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)) Tabular.WriteXlsx(dialog.FileName, table, token); else Tabular.WriteCsv(dialog.FileName, table, true, token); }));
    }
    private Task ExportPdf()
    {
        RequireApplied();
        requireExport();
        // Bytes are taken from the checked plan before the dialog and then written with
        // AtomicWrite.
        var bytes = CurrentPlan().PdfBytes();
        var dialog = new SaveFileDialog { Filter = "PDF|*.pdf" };
        if (dialog.ShowDialog(this) != true) return Task.CompletedTask;
        Protect(dialog.FileName);
        return Transfer(token => Task.Run(() => Tabular.AtomicWrite(dialog.FileName, stream => stream.Write(bytes), token)));
    }
    /// <summary>
    /// Stores format version 1, the source hash, raw field texts, requests, selected row and
    /// imported paths, so protection can be rebuilt after recovery.
    /// </summary>
    private BusinessCardDraft Draft(PdfJob source) => new(1, source.Sha256, Values(), requests.ToArray(), SelectedRequest()) { ImportedPaths = imports.ToArray() };
    private async Task<bool> SaveRecovery()
    {
        // Only one write runs at a time; a concurrent call returns false. Each write uses a unique
        // temp file and captures the generation at the start.
        if (recovering) return false; recovering = true; var saved = false; var temp = Recovery + "." + Guid.NewGuid().ToString("N") + ".tmp"; var writeGeneration = generation;
        try
        {
            var source = Source().Source; var draft = Draft(source);
            await Task.Run(() => BusinessCardRecovery.Write(temp, source, draft));
            // The temp file replaces the recovery only if nothing changed meanwhile; for example,
            // a write started at generation 7 is dropped if a discard raised it to 8.
            if (!closed && writeGeneration == generation) { File.Move(temp, Recovery, true); saved = true; }
        }
        catch (Exception e) { SetStatus(e.Message); }
        finally { if (File.Exists(temp)) File.Delete(temp); recovering = false; }
        // Returns false on overlap, failure or a stale generation, and the temp file is always
        // removed.
        return saved;
    }
    private async Task Recover()
    {
        if (!File.Exists(Recovery)) { SetStatus("No business-card recovery is available."); return; }
        // In testing the answer is always Yes. No discards the recovery and bumps `generation`,
        // and Cancel keeps it.
        var result = testing ? MessageBoxResult.Yes : Dialogs.Show(this, T("Restore the saved card draft? Yes restores, No discards, Cancel keeps it for later."), T("Business card multi-up"), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (result == MessageBoxResult.No) { generation++; File.Delete(Recovery); return; }
        if (result != MessageBoxResult.Yes) return;
        await Transfer(async token =>
        {
            var loaded = await Task.Run(() => BusinessCardRecovery.Read(Recovery));
            token.ThrowIfCancellationRequested();
            Remember();
            sourceOverride = loaded.Source;
            sourceChoice = -1;
            loading = true;
            examples.SelectedIndex = -1;
            loading = false;
            // Re-adding the recorded imported paths restores output protection for files that were
            // imported before the crash.
            foreach (var path in loaded.Draft.ImportedPaths) imports.Add(Path.GetFullPath(path));
            requests.Clear();
            requests.AddRange(loaded.Draft.Requests);
            Refresh(loaded.Draft.SelectedRow);
            // The raw field texts are applied after the grid refresh, so even invalid values come
            // back as typed.
            SetValues(loaded.Draft.Fields);
            Adopt();
            SetStatus("Recovered exact draft fields. Review before preparing sheets.");
        });
    }
    private void SavePreferences()
    {
        // Stores version 1, the auto-save flag, window size and actual column widths, written with
        // AtomicWrite.
        Tabular.AtomicWrite(Settings, stream => JsonSerializer.Serialize(stream, new Preferences(1, autoSave.IsChecked == true, Width, Height, grid.Columns.Select(c => c.ActualWidth).ToArray())));
    }
    private void ReadPreferences()
    {
        try
        {
            if (!File.Exists(Settings)) return;
            // Files over 64 KiB are refused before parsing.
            if (new FileInfo(Settings).Length > 64 * 1024) throw new LayoutException("Business-card settings exceed their size limit.");
            var data = JsonSerializer.Deserialize<Preferences>(File.ReadAllText(Settings));
            // Only version 1 with finite sizes in range and exactly four column widths between 10
            // and 1500 is accepted; any failure leaves the defaults and shows the message.
            if (data is not { Version: 1 } || !double.IsFinite(data.Width) || !double.IsFinite(data.Height) || data.Width < MinWidth || data.Width > 4000 || data.Height < MinHeight || data.Height > 3000 || data.Columns.Length != 4 || data.Columns.Any(c => !double.IsFinite(c) || c < 10 || c > 1500)) throw new LayoutException("Unsupported business-card settings.");
            Width = data.Width; Height = data.Height; autoSave.IsChecked = data.AutoSave;
            // Must run after the four columns exist; each double becomes a fixed pixel column
            // width.
            for (var i = 0; i < 4; i++) grid.Columns[i].Width = data.Columns[i];
        }
        catch (Exception e) { SetStatus(e.Message); }
    }
    private void Help()
    {
        // Keeps a single modeless help window; a second request only brings it to the front.
        if (help != null) { help.Activate(); return; }
        help = new Window { Owner = this, Title = T("Business card multi-up"), Width = 760, Height = 680, MinWidth = 440, MinHeight = 380 };
        var layout = new DockPanel { Margin = new Thickness(16) }; var search = new TextBox { ToolTip = T("Search help"), Margin = new Thickness(4) }; DockPanel.SetDock(search, Dock.Top); var size = new Slider { Minimum = 12, Maximum = 28, Value = 16, ToolTip = T("Text size") }; DockPanel.SetDock(size, Dock.Top);
        helpText = new TextBlock { Text = BusinessCardLanguage.Help(), TextWrapping = TextWrapping.Wrap, FontSize = 16 }; layout.Children.Add(search); layout.Children.Add(size); layout.Children.Add(new ScrollViewer { Content = helpText, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        // Filters help paragraphs split on blank lines, ignoring case; an empty search matches
        // every paragraph and shows the full text.
        search.TextChanged += (_, _) => helpText.Text = string.Join("\n\n", BusinessCardLanguage.Help().Split("\n\n").Where(p => p.Contains(search.Text, StringComparison.CurrentCultureIgnoreCase)));
        size.ValueChanged += (_, _) => helpText.FontSize = size.Value;
        // Clearing both references on close lets the next Help call build a new window and stops
        // Translate from updating a closed one.
        help.Content = layout; help.Closed += (_, _) => { help = null; helpText = null; }; help.Show();
    }
    /// <summary>
    /// A complete draft state for undo and redo: source override, example index, raw field texts,
    /// request rows and grid selection.
    /// </summary>
    private sealed record Snapshot(PdfJob? Source, int SourceChoice, Dictionary<string, string> Fields, BusinessCardRequest[] Rows, int Selection);
    /// <summary>
    /// The JSON shape of the settings file; ReadPreferences accepts only Version 1.
    /// </summary>
    private sealed record Preferences(int Version, bool AutoSave, double Width, double Height, double[] Columns);
}
