/*
 * Collects flat book-cover geometry and per-panel artwork placement in WPF controls, turns them
 * into a `BookCoverOptions` through `Read`, and passes that to `BookCoverDocument.Prepare` on a
 * background thread. On success it computes a repeat-at-actual-size press layout with
 * `EasyImposition` and renders one of three previews. A `generation` counter is bumped on every
 * edit and on close, so late async results from `PrepareAsync` or `Render` are dropped instead of
 * shown. Any change also clears the prepared result and the acknowledgement box, so the apply
 * buttons need a fresh prepare and re-acknowledgement. Presets round-trip the same options through
 * `SaveOptions`, `ReadOptions` and `Configure`.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RenraVik.Core;
using RenraVik.Pdf;
using Microsoft.Win32;

namespace RenraVik.App;

/// <summary>
/// A modal tool window owned by `MainWindow`; the reviewed result reaches the host only through
/// `ApplyAsync`.
/// </summary>
internal sealed class BookCoverWindow : Window
{
    private readonly MainWindow host;
    private readonly PdfJob source;
    /// <summary>
    /// Text boxes keyed by short names; `D`, the `Number` helper and the key list in `Configure`
    /// must all use the same keys.
    /// </summary>
    private readonly Dictionary<string, TextBox> numbers = [];
    private readonly ComboBox kind = new() { ItemsSource = Enum.GetValues<BookCoverKind>() };
    private readonly ComboBox spineMode = new() { ItemsSource = Enum.GetValues<CoverSpineMode>() };
    private readonly ComboBox artMode = new() { ItemsSource = Enum.GetValues<CoverArtworkMode>() };
    /// <summary>
    /// Defaults to SRA3; `PrepareAsync` also falls back to "SRA3" when nothing is selected.
    /// </summary>
    private readonly ComboBox paper = new() { ItemsSource = Imposer.Papers.Keys.ToArray(), SelectedItem = "SRA3" };
    /// <summary>
    /// `Render` branches on the index: 0 draws the cover artwork, 1 the guide, and 2 the press
    /// sheet.
    /// </summary>
    private readonly ComboBox view = new()
    {
        ItemsSource = new[] { "Cover artwork", "Guide only", "Renravik" },
        SelectedIndex = 1,
    };
    private readonly CheckBox right = new() { Content = "Right binding · front cover on the left" };
    /// <summary>
    /// Cleared by every `Invalidate`, so any edit after review forces a new acknowledgement.
    /// </summary>
    private readonly CheckBox ack = new() { Content = "I reviewed the cover dimensions, artwork and all supplied/estimated assumptions" };
    private readonly TextBox background = new() { Text = "#FFFFFF" };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock dimensions = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Image preview = new() { Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly DataGrid artwork = new() { AutoGenerateColumns = false, CanUserAddRows = false, MinHeight = 230 };
    private readonly Button prepare = new() { Content = "Prepare cover and sheet" };
    /// <summary>
    /// Enabled only when the flat-cover conditions hold and a press layout was also found.
    /// </summary>
    private readonly Button apply = new() { Content = "Use cover + sheet layout", IsEnabled = false };
    private readonly Button flat = new() { Content = "Use flat cover", IsEnabled = false };
    /// <summary>
    /// Rows survive rebuilds keyed by role, so page and fit edits persist when the panel set
    /// changes.
    /// </summary>
    private CoverArtRow[] rows = [];
    /// <summary>
    /// `loading` suppresses invalidation while `Configure` fills controls; `working` blocks closing
    /// during preparation; `closed` stops async continuations from touching the window.
    /// </summary>
    private bool loading, working, closed;
    /// <summary>
    /// Async work captures this value and discards its result if it has changed by the time the
    /// work completes.
    /// </summary>
    private int generation;
    /// <summary>
    /// Set only by a finished `PrepareAsync` whose token still matches; null after any edit.
    /// </summary>
    private BookCoverPrepared? prepared;
    /// <summary>
    /// Press layout for the prepared cover; null if no preparation has run or it was invalidated.
    /// </summary>
    private LayoutSettings? layout;

    internal BookCoverPrepared? Prepared => prepared;

    public BookCoverWindow(MainWindow owner)
    {
        host = owner;
        // Artwork page numbers in the rows refer to this job's pages for the window's whole
        // lifetime.
        source = host.RequireJob();
        Owner = owner;
        Title = "Book Cover Imposer";
        Width = 1370; Height = 920; MinWidth = 1100; MinHeight = 740;
        Background = System.Windows.Media.Brushes.White;
        var all = new DockPanel { Margin = new Thickness(18), Background = System.Windows.Media.Brushes.White };
        Content = all;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        all.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "Book Cover Imposer", FontSize = 26, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock
        {
            Text = "Paperback covers, case wraps and dust jackets. Use supplied printer measurements; caliper estimates need confirmation. Assemble source pages or place a full spread. All dimensions are millimetres.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 12)
        });

        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        all.Children.Add(bottom);
        bottom.Children.Add(status);
        bottom.Children.Add(ack);
        var actions = new WrapPanel();
        bottom.Children.Add(actions);
        actions.Children.Add(prepare);
        actions.Children.Add(flat);
        actions.Children.Add(apply);
        // Routed through the `Button` helper so exceptions, such as the one thrown when nothing is
        // prepared, appear in the status line.
        Button(actions, "Save production cover…", () => SavePdf(false));
        Button(actions, "Save guide PDF…", () => SavePdf(true));
        Button(actions, "Close", Close);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(510) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        all.Children.Add(grid);
        var tabs = new TabControl { Margin = new Thickness(0, 0, 14, 0) };
        grid.Children.Add(tabs);

        var shape = Tab("Dimensions");
        Field(shape, "Cover type", kind);
        Field(shape, "Spine measurement", spineMode);
        // The defaults here are overwritten by the `Configure` call at the end of the constructor.
        Number("width", "Finished face / supplied board width", "148", "Paperback/jacket finished face width; for case wrap enter supplied board-face width, excluding hinge and wrap.");
        Number("height", "Finished face / supplied board height", "210", "Cover/board-face height; bleed and case wrap are separate.");
        Number("spine", "Supplied spine width", "10", "Use the printer's approved spine measurement. Used only by Supplied mode.");
        Number("pages", "Finished body page count · estimate only", "200", "Even page count including blanks. Two pages per physical leaf.");
        Number("caliper", "Measured sheet caliper · estimate only", "0.1", "Thickness of one physical sheet/leaf, not gsm.");
        Number("allowance", "Binding allowance · estimate only", "0", "Entered addition to the body thickness; no glue/board/compression is inferred.");
        Number("bleed", "Outer bleed", "3", "Extra artwork outside the overall cut line. Existing source bleed or the chosen background supplies this area.");
        Number("hinge", "Each hinge · case wrap", "7", "Supplied gap on each side of the spine; separate from face/board width.");
        Number("wrap", "Turn-in wrap · case wrap", "15", "Extra material around all outside board edges, before outer bleed.");
        Number("backflap", "Back flap · dust jacket", "80", "Fold-in panel on the back-cover side.");
        Number("frontflap", "Front flap · dust jacket", "80", "Fold-in panel on the front-cover side.");
        Number("safe", "Guide safety inset", "5", "Display/guide rectangle only. Does not remove or move artwork.");
        shape.Children.Add(right);

        var art = Tab("Artwork");
        Field(art, "Artwork source", artMode);
        Field(art, "Unpainted areas · #RRGGBB", background);
        art.Children.Add(new TextBlock { Text = "Source pages refer to the currently open PDF. Use Assemble PDFs first to combine separate artwork files. Page 0 deliberately leaves a panel in the background colour. ActualSize never clips; CropToFill permits intentional clipping. Select a row and use the fields below.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
        artwork.Columns.Add(new DataGridTextColumn { Header = "Panel", Binding = new System.Windows.Data.Binding("Role"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        artwork.Columns.Add(new DataGridTextColumn { Header = "Page", Binding = new System.Windows.Data.Binding("Page") });
        art.Children.Add(artwork);
        var fit = new ComboBox { ItemsSource = Enum.GetValues<CoverArtworkFit>() };
        var box = new ComboBox { ItemsSource = Enum.GetValues<BoxKind>() };
        Field(art, "Selected panel · fitting", fit); Field(art, "Selected panel · source box", box);
        // Both combos bind two-way to the selected row, so they edit whichever panel is
        // highlighted in the grid.
        fit.SetBinding(Selector.SelectedItemProperty, new System.Windows.Data.Binding("SelectedItem.Fit") { Source = artwork, Mode = System.Windows.Data.BindingMode.TwoWay });
        box.SetBinding(Selector.SelectedItemProperty, new System.Windows.Data.Binding("SelectedItem.Box") { Source = artwork, Mode = System.Windows.Data.BindingMode.TwoWay });
        // A `PropertyChanged` trigger pushes each keystroke into the row. `ValidatesOnExceptions`
        // turns unparsable text into a validation error, which `Read` detects by walking the
        // visual tree.
        foreach (var (property, label) in new[] { ("OffsetX", "Horizontal offset"), ("OffsetY", "Vertical offset"), ("ScalePercent", "Additional scale · %") })
        {
            var text = new TextBox();
            text.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding("SelectedItem." + property)
            {
                Source = artwork,
                Mode = System.Windows.Data.BindingMode.TwoWay,
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
                ValidatesOnExceptions = true
            });
            Field(art, label, text);
        }

        var output = Tab("Output / presets");
        Field(output, "Press paper · auto-fit at 100%", paper);
        output.Children.Add(new TextBlock { Text = "The whole cover stays joined. Auto-fit compares orientations and repeats complete covers at actual size, including entered bleed. Flat cover Apply remains available if a selected renravik is too small. Exported production artwork has no guide labels, safety or fold lines.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) });
        Button(output, "Save editable cover preset…", SavePreset);
        Button(output, "Load cover preset…", LoadPreset);

        var pane = new DockPanel();
        Grid.SetColumn(pane, 1);
        grid.Children.Add(pane);
        DockPanel.SetDock(view, Dock.Top);
        pane.Children.Add(view);
        DockPanel.SetDock(dimensions, Dock.Bottom);
        pane.Children.Add(dimensions);
        pane.Children.Add(preview);

        // Cover type and artwork mode change the set of panels, so the rows are rebuilt.
        // `Configure` skips this via `loading` because it rebuilds once itself.
        kind.SelectionChanged += (_, _) => { if (!loading) { RebuildRows(); Invalidate(); } };
        artMode.SelectionChanged += (_, _) => { if (!loading) { RebuildRows(); Invalidate(); } };
        // These settings do not change the panel roles, so they only discard the prepared result.
        spineMode.SelectionChanged += (_, _) => Invalidate();
        paper.SelectionChanged += (_, _) => Invalidate();
        right.Checked += (_, _) => Invalidate();
        right.Unchecked += (_, _) => Invalidate();
        background.TextChanged += (_, _) => Invalidate();
        // Changing the view only re-renders the existing prepared result; it never re-prepares.
        view.SelectionChanged += async (_, _) => { try { await Render(); } catch (Exception ex) { status.Text = ex.Message; } };
        // Acknowledgement changes only refresh the button states and do not invalidate.
        ack.Checked += (_, _) => Buttons(); ack.Unchecked += (_, _) => Buttons();
        prepare.Click += async (_, _) => await PrepareAsync();
        flat.Click += async (_, _) => await ApplyAndClose(false);
        apply.Click += async (_, _) => await ApplyAndClose(true);
        // Runs after all handlers are wired, so it ends in a real `Invalidate`. The back panel
        // uses page 2 when the source has more than one page, otherwise page 0, which leaves that
        // panel in the background colour.
        Configure(new(
            new(BookCoverKind.Paperback, 148, 210, 10, CoverSpineMode.Supplied, 200, 0.1, 0, 3, 7, 15, 80, 80, 5, false),
            CoverArtworkMode.ExistingPages,
            new[]
            {
                new CoverArtwork("Back", source.Pages.Count > 1 ? 2 : 0),
                new CoverArtwork("Front", 1)
            },
            "#FFFFFF"));
        // Closing mid-preparation is refused, so the background task always finishes against an
        // open window.
        Closing += (_, e) => { if (working) { e.Cancel = true; status.Text = "Wait for cover preparation to finish."; } };
        // Bumping `generation` also makes any in-flight `Render` or `PrepareAsync` discard its
        // result.
        Closed += (_, _) => { closed = true; generation++; };

        StackPanel Tab(string name)
        {
            var panel = new StackPanel { Margin = new Thickness(10) };
            tabs.Items.Add(new TabItem
            {
                Header = name,
                Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
            });
            return panel;
        }

        // Always adds to the Dimensions tab captured as `shape`, and every edit in the box
        // invalidates the prepared cover.
        void Number(string key, string label, string value, string hint)
        {
            var text = new TextBox { Text = value, ToolTip = hint };
            numbers[key] = text;
            Field(shape, label, text);
            text.TextChanged += (_, _) => Invalidate();
        }
    }

    private void Field(Panel p, string label, FrameworkElement value)
    { p.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 3) }); p.Children.Add(value); }
    /// <summary>
    /// Wraps synchronous actions so any exception becomes status text instead of escaping the click
    /// handler.
    /// </summary>
    private void Button(Panel p, string label, Action action)
    {
        var b = new Button { Content = label, Margin = new Thickness(0, 4, 6, 4) }; p.Children.Add(b);
        b.Click += (_, _) => { try { action(); } catch (Exception ex) { status.Text = ex.Message; } };
    }
    /// <summary>
    /// Does nothing while `loading`. Otherwise it discards the prepared cover, layout,
    /// acknowledgement and preview together, so no stale combination can be applied.
    /// </summary>
    private void Invalidate()
    { if (loading) return; generation++; prepared = null; layout = null; ack.IsChecked = false; preview.Source = null; Buttons(); }
    /// <summary>
    /// `flat` needs a prepared cover, a ticked acknowledgement and no running job; `apply`
    /// additionally needs a layout.
    /// </summary>
    private void Buttons() { flat.IsEnabled = prepared != null && ack.IsChecked == true && !working; apply.IsEnabled = flat.IsEnabled && layout != null; }

    /// <summary>
    /// The field order must match the `BookCoverSettings` constructor. The page count passes
    /// through `CheckedInt` with bounds 2 and 20000.
    /// </summary>
    private BookCoverSettings Geometry() => new(
        (BookCoverKind)kind.SelectedItem!, D("width"), D("height"), D("spine"), (CoverSpineMode)spineMode.SelectedItem!,
        DocumentTools.CheckedInt(D("pages"), 2, 20000, "body pages"), D("caliper"), D("allowance"), D("bleed"), D("hinge"), D("wrap"), D("backflap"), D("frontflap"), D("safe"), right.IsChecked == true);
    /// <summary>
    /// Uses the invariant culture, so "0.1" parses as 0.1 on any system locale. Empty or
    /// non-numeric text throws.
    /// </summary>
    private double D(string k) => double.Parse(numbers[k].Text, CultureInfo.InvariantCulture);

    /// <summary>
    /// Panel roles come from the cover plan, or a single "Full spread" role. Existing rows are
    /// reused by role, and new roles get page 0.
    /// </summary>
    private void RebuildRows()
    {
        // Bad numeric input makes `Geometry` throw; the message goes to status and the previous
        // rows stay in place.
        try
        {
            var roles = (CoverArtworkMode)artMode.SelectedItem! == CoverArtworkMode.FullSpread
                ? new[] { "Full spread" }
                : [.. BookCovers.Plan(Geometry()).Panels.Select(p => p.Role)];
            // A duplicated role among the current rows makes `ToDictionary` throw, which the catch
            // below reports.
            var prior = rows.ToDictionary(r => r.Role);
            rows = [.. roles.Select(role => prior.TryGetValue(role, out var old) ? old : CoverArtRow.From(new CoverArtwork(role, 0)))];
            // Unsubscribing first keeps reused rows from gaining a second handler and invalidating
            // twice per edit.
            foreach (var row in rows) { row.PropertyChanged -= RowChanged; row.PropertyChanged += RowChanged; }
            artwork.ItemsSource = rows;
            // Selecting the first row gives the fit, box and offset editors a target straight
            // away.
            artwork.SelectedIndex = 0;
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }
    private void RowChanged(object? sender, PropertyChangedEventArgs e) => Invalidate();

    internal void Configure(BookCoverOptions options)
    {
        // Set before the selectors change so their handlers neither rebuild rows early nor
        // invalidate.
        loading = true;
        try
        {
            var g = options.Geometry;
            kind.SelectedItem = g.Kind; spineMode.SelectedItem = g.SpineMode; artMode.SelectedItem = options.ArtworkMode;
            right.IsChecked = g.RightBinding; background.Text = options.Background;
            // Values are in the same order as the key list below; for example, entry 3,
            // `BodyPages`, fills "pages".
            var entries = new[]
            {
                g.FaceWidth, g.FaceHeight, g.Spine, g.BodyPages, g.SheetCaliper, g.BindingAllowance,
                g.Bleed, g.Hinge, g.Wrap, g.BackFlap, g.FrontFlap, g.SafeInset
            };
            int entry = 0;
            foreach (var key in new[] { "width", "height", "spine", "pages", "caliper", "allowance", "bleed", "hinge", "wrap", "backflap", "frontflap", "safe" })
                numbers[key].Text = entries[entry++].ToString(CultureInfo.InvariantCulture);
            // With no artwork in the options, `RebuildRows` creates every panel at page 0. Preset
            // rows whose role is not in the current plan are dropped.
            rows = [.. (options.Artwork ?? []).Select(CoverArtRow.From)];
            RebuildRows();
        }
        finally { loading = false; }
        // Called after `loading` is reset so it actually takes effect.
        Invalidate();
    }

    private BookCoverOptions Read()
    {
        // Pending grid edits are committed first; then any control in the window with a validation
        // error stops preparation.
        if (!artwork.CommitEdit(DataGridEditingUnit.Cell, true) || !artwork.CommitEdit(DataGridEditingUnit.Row, true)
            || MouseMenus.Walk<FrameworkElement>((FrameworkElement)Content).Any(System.Windows.Controls.Validation.GetHasError))
            throw new LayoutException("Correct invalid artwork cells before preparing.");
        var geometry = Geometry();
        var roles = (CoverArtworkMode)artMode.SelectedItem! == CoverArtworkMode.FullSpread ? new[] { "Full spread" }
            : [.. BookCovers.Plan(geometry).Panels.Select(p => p.Role)];
        // Only rows whose role belongs to the current plan are sent, even if older rows are still
        // held.
        return new(geometry, (CoverArtworkMode)artMode.SelectedItem!, [.. rows.Where(r => roles.Contains(r.Role)).Select(r => r.Read())], background.Text);
    }

    internal async Task PrepareAsync()
    {
        BookCoverOptions options;
        // A failed read still invalidates, so no earlier prepared cover stays usable after bad
        // input.
        try { options = Read(); } catch (Exception ex) { Invalidate(); status.Text = ex.Message; return; }
        // `Invalidate` bumps `generation` before the token is taken, so only edits made during the
        // run can make the result stale.
        Invalidate(); int token = generation; working = true; prepare.IsEnabled = false;
        try
        {
            var result = await Task.Run(() => BookCoverDocument.Prepare(source, options));
            // Returning here still runs `finally`, which resets `working` and the buttons.
            if (closed || generation != token) return;
            prepared = result;
            // Imposes on the trim box with the entered bleed, repeating whole covers at actual
            // size on the chosen paper.
            var choice = EasyImposition.Prepare(result.Document.Pages, new()
            {
                Box = BoxKind.Trim, Bleed = options.Geometry.Bleed, SheetEdits = null
            }, paper.SelectedItem?.ToString() ?? "SRA3", LayoutMode.Repeat, true);
            layout = choice.Settings;
            status.Text = string.Join("\n", result.Notes) + "\n" + choice.Explanation;
            // The `0.###` format shows up to three decimals; for example, 306.5 prints as "306.5".
            dimensions.Text = $"Flat cover {result.Plan.Width:0.###} × {result.Plan.Height:0.###} mm · spine {result.Plan.Spine:0.###} mm";
            await Render();
        }
        catch (Exception ex) { prepared = null; preview.Source = null; status.Text = ex.Message; }
        finally { working = false; prepare.IsEnabled = true; Buttons(); }
    }

    /// <summary>
    /// Takes a snapshot of the prepared cover, the generation and the view index before awaiting.
    /// The image is shown only if none of them changed during the render.
    /// </summary>
    private async Task Render()
    {
        var p = prepared; if (p == null) return; int token = generation; int selected = view.SelectedIndex;
        // For the renravik view with no layout, the preview is cleared rather than rendered.
        var image = selected == 2
            ? layout == null ? null : await host.PreviewLayoutPageAsync(p.Document, Imposer.Create(p.Document.Pages, layout), 0)
            : await host.ToolBitmapAsync(selected == 1 ? p.Guide : p.Document, 0, 750);
        if (closed || token != generation || prepared != p || selected != view.SelectedIndex) return;
        preview.Source = image;
    }

    /// <summary>
    /// Ticking the box fires the `Checked` handler, which refreshes the button states.
    /// </summary>
    internal void Acknowledge() => ack.IsChecked = true;
    internal async Task ApplyAsync(bool impose)
    {
        // Checks the same conditions as the buttons again, because this method is reachable
        // without them.
        if (prepared == null || ack.IsChecked != true || (impose && layout == null)) throw new LayoutException("Prepare and acknowledge the exact cover first.");
        // A flat apply passes `true` and no layout; an imposed apply passes `false` with the
        // computed layout.
        await host.AcceptReviewedDocumentAsync(source, prepared.Document, "Book Cover Imposer", [BookCoverDocument.Command(prepared.Options)], !impose, impose ? layout : null);
    }
    private async Task ApplyAndClose(bool impose)
    { try { await ApplyAsync(impose); Close(); } catch (Exception ex) { status.Text = ex.Message; } }
    private void SavePdf(bool guide)
    {
        if (prepared == null) throw new LayoutException("Prepare the cover first.");
        var file = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = guide ? "Cover-GUIDE-ONLY.pdf" : "Cover-production.pdf" };
        if (file.ShowDialog(this) == true)
        {
            host.ProtectSource(file.FileName);
            // `FileMode.CreateNew` throws if the file already exists, and the `Button` wrapper
            // reports that in status.
            using var output = new FileStream(file.FileName, FileMode.CreateNew);
            output.Write((guide ? prepared.Guide : prepared.Document).SourceBytes());
        }
    }
    private void SavePreset()
    {
        // Options are read before the dialog opens, so invalid input fails without prompting for a
        // file name.
        var bytes = BookCoverDocument.SaveOptions(Read());
        var file = new SaveFileDialog { Filter = "Cover preset (*.renravikcover)|*.renravikcover", FileName = "My-cover.renravikcover" };
        if (file.ShowDialog(this) == true) { host.ProtectSource(file.FileName); using var o = new FileStream(file.FileName, FileMode.CreateNew); o.Write(bytes); }
    }
    private void LoadPreset()
    {
        var file = new OpenFileDialog { Filter = "Cover preset (*.renravikcover)|*.renravikcover" };
        // The preset is read through `ReadBounded` with the 262_144 argument. `Configure` then
        // replaces every field and invalidates the prepared cover.
        if (file.ShowDialog(this) == true) Configure(BookCoverDocument.ReadOptions(VariableData.ReadBounded(file.FileName, 262_144)));
    }
}
