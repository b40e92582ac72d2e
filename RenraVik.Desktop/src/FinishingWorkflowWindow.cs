/*
 * Collects finishing assumptions for one captured job in a modal window and turns them into a
 * FinishingWorkflowSettings. The constructor builds four tabs whose text boxes are registered by
 * key in a shared dictionary, plus two grids bound to collections of raw-string rows. SetSettings
 * fills every widget from existing settings and ReadSettings parses them back, so both must use
 * the keys registered at construction. Every button runs through one handler that turns any
 * exception into red status text instead of letting it escape. The footer buttons pass the parsed
 * settings, with the capture's plan, stock, source hash and title, to FinishingWorkflow.Create,
 * either to report holds or to accept the draft.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed class FinishingWorkflowWindow : Window
{
    /// <summary>
    /// Assigned by both the review and accept buttons before FinishingWorkflow.Create runs, and
    /// reset to null by Cancel.
    /// </summary>
    internal FinishingWorkflowSettings? Result { get; private set; }
    /// <summary>
    /// Exposes the footer message, which holds either the review verdict or the message of the last
    /// exception caught by a button.
    /// </summary>
    internal string Status => status.Text;

    /// <summary>
    /// Supplies the plan, stock, source hash and title passed to FinishingWorkflow.Create, and the
    /// default cover sheet size.
    /// </summary>
    private readonly FinishingCapture capture;
    /// <summary>
    /// Text boxes keyed by short names such as "foldw" or "covername". Field and Number register
    /// them, and N, ReadSettings and SetSettings look them up, so an unregistered key throws
    /// KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields = new();
    /// <summary>
    /// Each combo box lists the boxed values of its enum. ReadSettings unboxes SelectedItem, so a
    /// selection must exist; SetSettings always sets one.
    /// </summary>
    private readonly ComboBox grainRule = Choice<FinishingGrainRule>();
    private readonly ComboBox creasing = Choice<FinishingCreasePlan>();
    private readonly ComboBox coverGrain = Choice<GrainDirection>();
    private readonly CheckBox cover = new() { Content = "Use separate stock for the existing outer booklet leaf", Margin = new Thickness(0, 10, 0, 10) };
    /// <summary>
    /// Grid rows hold raw text, not numbers, so bad input stays visible in the grid until
    /// ReadSettings parses it.
    /// </summary>
    private readonly ObservableCollection<InsertRow> inserts = [];
    private readonly ObservableCollection<CutRow> cuts = [];
    private readonly DataGrid insertGrid = Grid();
    private readonly DataGrid cutGrid = Grid();
    private readonly TextBlock status = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 8),
        Foreground = Brushes.DarkRed
    };

    private static ComboBox Choice<T>()
    {
        return new ComboBox { ItemsSource = Enum.GetValues(typeof(T)), MinHeight = 30 };
    }

    /// <summary>
    /// User row adding and deleting are switched off, so rows enter only through the Add buttons,
    /// which enforce the 16-insert and 64-cut caps.
    /// </summary>
    private static DataGrid Grid() => new()
    {
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        MinHeight = 140,
        MaxHeight = 320,
        HeadersVisibility = DataGridHeadersVisibility.Column,
        Margin = new Thickness(0, 10, 0, 10)
    };

    private static TextBlock Text(string value) => new()
    {
        Text = value,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 7, 0, 7)
    };

    /// <summary>
    /// Builds the layout first and loads the given settings last, because SetSettings needs every
    /// keyed field and combo box to exist already.
    /// </summary>
    internal FinishingWorkflowWindow(
        Window owner,
        FinishingCapture capture,
        FinishingWorkflowSettings settings)
    {
        Owner = owner;
        this.capture = capture;
        Title = "Finishing assumptions · cover, inserts, folds and cuts";
        Width = 1060;
        Height = 800;
        MinWidth = 900;
        MinHeight = 630;
        Background = Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        DockPanel root = new()
        {
            Margin = new Thickness(20),
            Background = Brushes.White
        };
        Content = root;
        StackPanel header = new();
        header.Children.Add(new TextBlock
        {
            Text = "Plan the finishing sequence",
            FontSize = 25,
            FontWeight = FontWeights.SemiBold
        });
        header.Children.Add(Text(
            "These settings belong to this finishing guide. Enter your intended equipment limits and stock assumptions, then review the numbered rehearsal beside the actual output forms. Zero limits mean unspecified; no machine is contacted."));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        StackPanel footer = new();
        footer.Children.Add(status);
        WrapPanel footerButtons = new() { HorizontalAlignment = HorizontalAlignment.Right };
        footer.Children.Add(footerButtons);
        // Reads the settings and builds the guide only to choose the status colour and wording
        // from HasHolds; the window stays open.
        Button(footerButtons, "Review this draft", () =>
        {
            Result = ReadSettings();
            FinishingGuide guide = FinishingWorkflow.Create(
                capture.Plan, capture.Stock, capture.Source.Sha256, Result, capture.Title);
            status.Foreground = guide.Workflow.HasHolds ? Brushes.DarkRed : Brushes.DarkGreen;
            status.Text = guide.Workflow.HasHolds
                ? "Draft has HOLD findings. Return to the rehearsal to inspect them; keeping/exporting production instructions stays blocked."
                : "Draft is ready for the rehearsal. Physical qualification remains an operator task.";
        });
        Button(footerButtons, "Use draft in rehearsal", () =>
        {
            Result = ReadSettings();
            // The created guide is discarded. If reading or creating throws, the shared handler
            // shows the message and DialogResult is never set, so the window stays open.
            _ = FinishingWorkflow.Create(
                capture.Plan,
                capture.Stock,
                capture.Source.Sha256,
                Result,
                capture.Title);
            // Setting DialogResult closes a window shown with ShowDialog.
            DialogResult = true;
        });
        Button(footerButtons, "Cancel", () =>
        {
            // Clearing Result means settings stored by an earlier review are not left behind after
            // Cancel.
            Result = null;
            Close();
        });
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        TabControl tabs = new();
        // The header and footer are docked before the tab control is added, so the tabs, as the
        // DockPanel's last child, fill the remaining space.
        root.Children.Add(tabs);

        StackPanel finishing = Page("Grain & equipment", tabs);
        Field(finishing, "equipment", "Finishing equipment / method / entered assumptions",
            "Operator to confirm finishing equipment");
        finishing.Children.Add(Text(
            "Grain is the production stock's recorded direction in this sheet orientation. Parallel final folds can be required; crossfolds may still have earlier across-grain folds. Creasing is an operator decision based on the actual printed stock."));
        finishing.Children.Add(Text("Grain rule"));
        finishing.Children.Add(grainRule);
        finishing.Children.Add(Text("Creasing / scoring plan"));
        finishing.Children.Add(creasing);
        // The fold, stitch and cutter limits start at 0, which the header text presents as
        // unspecified. The last three arguments are the min, max and step handed to NumericInput.
        Number(finishing, "foldw", "Maximum flat fold width in mapped orientation · mm (0 unspecified)",
            0, 0, 2500, 1);
        Number(finishing, "foldh", "Maximum flat fold height · mm (0 unspecified)",
            0, 0, 2500, 1);
        Number(finishing, "stitch", "Maximum nominal folded stack for stitching · mm (0 unspecified)",
            0, 0, 1000, 0.1);
        Number(finishing, "cutheight", "Maximum cutter lift height · mm (0 unspecified)",
            0, 0, 1000, 0.1);
        // Starts at 1, and ReadSettings reads it back as an integer between 1 and 10000.
        Number(finishing, "lift", "Planned sheets per cutter lift", 1, 1, 10000, 1);

        StackPanel coverPage = Page("Outer cover", tabs);
        coverPage.Children.Add(cover);
        coverPage.Children.Add(Text(
            "Supported for a recognised single-signature booklet: the four existing outer-leaf page positions use this stock in a separate run. No cover pages are added, no stock is routed to a printer, and no spine or perfect-bound cover is generated."));
        Field(coverPage, "covername", "Cover stock name", "Outer cover");
        // The cover size defaults to the plan's sheet size. SetSettings overwrites these fields
        // only when the settings carry a cover stock.
        Number(coverPage, "coverw", "Cover sheet width in this layout orientation · mm",
            capture.Plan.Settings.SheetWidth, 20, 2500, 1);
        Number(coverPage, "coverh", "Cover sheet height · mm",
            capture.Plan.Settings.SheetHeight, 20, 2500, 1);
        Number(coverPage, "covergsm", "Cover weight · gsm", 200, 10, 1000, 1);
        Number(coverPage, "covercal", "Measured / entered cover caliper · mm", 0.200, 0.001, 10, 0.01);
        coverPage.Children.Add(Text("Cover grain in the same sheet orientation"));
        coverPage.Children.Add(coverGrain);

        StackPanel insertPage = Page("Loose inserts", tabs);
        insertPage.Children.Add(Text(
            "List separately supplied loose pieces to add after binding and final trim. Position is immediately after a real source PDF page in reading order. Size must fit that reading-page rectangle. Inserts are not imposed, printed or included in stitching thickness. Folded or bound-in inserts need a separate operator plan."));
        Column(insertGrid, "Name", "Name", 210);
        Column(insertGrid, "After source page", "Page", 130);
        Column(insertGrid, "Copies/book", "Copies", 100);
        Column(insertGrid, "Width mm", "Width", 105);
        Column(insertGrid, "Height mm", "Height", 105);
        Column(insertGrid, "Caliper mm", "Caliper", 105);
        insertGrid.ItemsSource = inserts;
        insertPage.Children.Add(insertGrid);
        WrapPanel insertButtons = new();
        insertPage.Children.Add(insertButtons);
        Button(insertButtons, "Add loose insert", () =>
        {
            // The shared button handler catches this LayoutException and shows its message in the
            // status line, so the row is simply not added.
            if (inserts.Count >= 16)
                throw new LayoutException("At most 16 inserts are supported.");
            inserts.Add(new InsertRow());
        });
        Button(insertButtons, "Remove selected insert", () =>
        {
            if (insertGrid.SelectedItem is InsertRow selected)
                inserts.Remove(selected);
        });

        StackPanel cutPage = Page("Cut rehearsal", tabs);
        cutPage.Children.Add(Text(
            "Choose an output form and a piece. Each form starts with 'sheet'. Cut 1 creates 'cut1a' (left/top) and 'cut1b' (right/bottom); cut 2 creates 'cut2a' and 'cut2b', and so on. The offset is measured from the selected piece's current left/top. Both pieces are retained; only that named form is checked. Cuts through page rectangles, booklet spreads or joined leaflet panels are held."));
        cutPage.Children.Add(Text(
            "This is a rectangular geometry rehearsal before calibration. It does not infer waste, safe clamp clearances, reverse-side registration, back-gauge settings or a physical machine sequence."));
        Column(cutGrid, "Output form", "Form", 110);
        Column(cutGrid, "Existing piece ID", "Piece", 210);
        // Unlike the text columns, the axis column is a combo box bound directly to the row's enum
        // property.
        cutGrid.Columns.Add(new DataGridComboBoxColumn
        {
            Header = "Cut line",
            ItemsSource = Enum.GetValues<FinishingCutAxis>(),
            SelectedItemBinding = new System.Windows.Data.Binding("Axis"),
            Width = 180
        });
        Column(cutGrid, "Offset mm", "Offset", 170);
        cutGrid.ItemsSource = cuts;
        cutPage.Children.Add(cutGrid);
        WrapPanel cutButtons = new();
        cutPage.Children.Add(cutButtons);
        Button(cutButtons, "Add cut", () =>
        {
            if (cuts.Count >= 64)
                throw new LayoutException("At most 64 cuts are supported.");
            cuts.Add(new CutRow());
        });
        Button(cutButtons, "Remove selected cut", () =>
        {
            if (cutGrid.SelectedItem is CutRow selected)
                cuts.Remove(selected);
        });
        Button(cutButtons, "Move cut up", () => Move(-1));
        Button(cutButtons, "Move cut down", () => Move(1));
        cutPage.Children.Add(Text(
            "After removing or reordering a cut, update any later piece IDs. Missing dependencies are held rather than guessed."));

        // The null-coalescing fallback starts from default settings when none are given.
        SetSettings(settings ?? new());
    }

    /// <summary>
    /// Shifts the selected cut by delta rows and keeps it selected, so repeated clicks keep moving
    /// the same cut. Nothing happens with no selection (index -1) or when the move would leave the
    /// list, for example index 0 with delta -1.
    /// </summary>
    private void Move(int delta)
    {
        int index = cutGrid.SelectedIndex;
        if (index < 0 || index + delta < 0 || index + delta >= cuts.Count)
            return;
        cuts.Move(index, index + delta);
        cutGrid.SelectedIndex = index + delta;
    }

    /// <summary>
    /// The PropertyChanged trigger writes each keystroke to the row object, so the row holds the
    /// typed text even before the cell is committed.
    /// </summary>
    private static void Column(DataGrid grid, string label, string path, double width)
    {
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = label,
            Binding = new System.Windows.Data.Binding(path)
            {
                UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
            },
            Width = width
        });
    }

    /// <summary>
    /// Wraps each action so that any exception becomes red status text. This is how the row-cap
    /// LayoutExceptions and parse errors from ReadSettings reach the operator.
    /// </summary>
    private void Button(Panel panel, string label, Action action)
    {
        Button button = new()
        {
            Content = label,
            MinHeight = 34,
            Margin = new Thickness(0, 6, 8, 0),
            Padding = new Thickness(9, 4, 9, 4)
        };
        panel.Children.Add(button);
        button.Click += (_, _) =>
        {
            try
            {
                action();
            }
            catch (Exception error)
            {
                status.Foreground = Brushes.DarkRed;
                status.Text = error.Message;
            }
        };
    }

    /// <summary>
    /// Registers a plain text box under key. Its label doubles as the tooltip, which N later uses
    /// to name the field in error messages.
    /// </summary>
    private void Field(Panel panel, string key, string label, string value)
    {
        panel.Children.Add(Text(label));
        TextBox textBox = new()
        {
            Text = value,
            MinHeight = 28,
            ToolTip = label
        };
        fields[key] = textBox;
        panel.Children.Add(textBox);
    }

    /// <summary>
    /// Registers the text box under key but adds the NumericInput wrapper to the panel, not the
    /// bare box. The initial text uses the current culture so that Parse can read it back.
    /// </summary>
    private void Number(
        Panel panel,
        string key,
        string label,
        double value,
        double min,
        double max,
        double step)
    {
        panel.Children.Add(Text(label));
        TextBox textBox = new()
        {
            Text = value.ToString(CultureInfo.CurrentCulture),
            ToolTip = label
        };
        fields[key] = textBox;
        panel.Children.Add(NumericInput.Wrap(textBox, min, max, step));
    }

    /// <summary>
    /// Accepts the current culture's decimal separator and exponent notation, but not thousands
    /// separators. Text that parses to infinity, such as "1e400", still fails the finiteness check
    /// and raises a LayoutException naming the field.
    /// </summary>
    private static double Parse(string text, string label)
    {
        if (!double.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.CurrentCulture,
                out double value) ||
            !double.IsFinite(value))
            throw new LayoutException("Enter a finite number for " + label + ".");
        return value;
    }

    /// <summary>
    /// Reads a registered field by key and names it in any error by its tooltip label, falling back
    /// to the key.
    /// </summary>
    private double N(string key) =>
        Parse(fields[key].Text, fields[key].ToolTip?.ToString() ?? key);

    /// <summary>
    /// Parses the text as a double first, so decimal text such as "12.0" gets through parsing. It
    /// then hands the value, range and label to DocumentTools.CheckedInt.
    /// </summary>
    private static int Integer(string text, int min, int max, string label) =>
        DocumentTools.CheckedInt(Parse(text, label), min, max, label);

    /// <summary>
    /// Builds a fresh settings object from the widgets. Any field or row that fails to parse
    /// throws, so no partial result is returned.
    /// </summary>
    internal FinishingWorkflowSettings ReadSettings()
    {
        // Pending grid edits are committed first, so the rows reflect the cell still being edited
        // when they are read.
        insertGrid.CommitEdit(DataGridEditingUnit.Row, true);
        insertGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        cutGrid.CommitEdit(DataGridEditingUnit.Row, true);
        cutGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        FinishingWorkflowSettings settings = new()
        {
            EquipmentNote = fields["equipment"].Text.Trim(),
            GrainRule = (FinishingGrainRule)grainRule.SelectedItem,
            Creasing = (FinishingCreasePlan)creasing.SelectedItem,
            MaxFoldWidthMm = N("foldw"),
            MaxFoldHeightMm = N("foldh"),
            MaxStitchThicknessMm = N("stitch"),
            MaxCutStackHeightMm = N("cutheight"),
            SheetsPerLift = Integer(fields["lift"].Text, 1, 10000, "sheets per lift")
        };
        // With the cover box unchecked, no cover stock is produced, whatever the cover fields
        // contain. The two trailing constructor arguments are always 0m and null here.
        settings = settings with { OuterCoverStock = cover.IsChecked == true
            ? new StockProfile(
                fields["covername"].Text.Trim(),
                N("coverw"),
                N("coverh"),
                N("covergsm"),
                N("covercal"),
                (GrainDirection)coverGrain.SelectedItem,
                0m,
                null)
            : (StockProfile?)null };
        // Rows are converted in display order. Page is limited to 1..20000 and copies to 1..100,
        // while width, height and caliper only have to be finite here. The first bad row aborts
        // the whole read.
        settings = settings with { Inserts = [.. inserts.Select(r => new FinishingLooseInsert(
            r.Name.Trim(),
            Integer(r.Page, 1, 20000, "insert page"),
            Integer(r.Copies, 1, 100, "insert copies"),
            Parse(r.Width, "insert width"),
            Parse(r.Height, "insert height"),
            Parse(r.Caliper, "insert caliper")))] };
        // Cuts keep their listed order, which matters because later cuts name pieces made by
        // earlier ones, such as cut1a. Forms are limited to 1..2000.
        settings = settings with { Cuts = [.. cuts.Select(r => new FinishingCut(
            Integer(r.Form, 1, 2000, "cut form"),
            r.Piece.Trim(),
            r.Axis,
            Parse(r.Offset, "cut offset")))] };
        return settings;
    }

    /// <summary>
    /// Inverse of ReadSettings: pushes every setting back into the widgets and rebuilds both grids.
    /// </summary>
    internal void SetSettings(FinishingWorkflowSettings s)
    {
        // The "R" format round-trips a double, so SetSettings followed by ReadSettings yields the
        // same numbers; 0.1 stays 0.1.
        void Set(string key, double value) => fields[key].Text =
            value.ToString("R", CultureInfo.CurrentCulture);
        fields["equipment"].Text = s.EquipmentNote;
        grainRule.SelectedItem = s.GrainRule;
        creasing.SelectedItem = s.Creasing;
        Set("foldw", s.MaxFoldWidthMm);
        Set("foldh", s.MaxFoldHeightMm);
        Set("stitch", s.MaxStitchThicknessMm);
        Set("cutheight", s.MaxCutStackHeightMm);
        // SheetsPerLift is an integer widened to double here so it can share the Set formatter.
        Set("lift", s.SheetsPerLift);
        // When no cover stock is present, only the check box and grain change; the cover name and
        // size fields keep their current or constructor defaults.
        cover.IsChecked = s.OuterCoverStock is not null;
        StockProfile? outerCover = s.OuterCoverStock;
        coverGrain.SelectedItem = outerCover?.Grain ?? GrainDirection.None;
        if (outerCover is not null)
        {
            fields["covername"].Text = outerCover.Name;
            Set("coverw", outerCover.Width);
            Set("coverh", outerCover.Height);
            Set("covergsm", outerCover.Gsm);
            Set("covercal", outerCover.Caliper);
        }
        // Both collections are cleared before refilling, so calling SetSettings again replaces the
        // rows rather than appending to them.
        inserts.Clear();
        foreach (FinishingLooseInsert insert in s.Inserts)
            inserts.Add(new InsertRow
            {
                Name = insert.Name,
                Page = insert.AfterSourcePage.ToString(CultureInfo.CurrentCulture),
                Copies = insert.CopiesPerBook.ToString(CultureInfo.CurrentCulture),
                Width = insert.WidthMm.ToString("R", CultureInfo.CurrentCulture),
                Height = insert.HeightMm.ToString("R", CultureInfo.CurrentCulture),
                Caliper = insert.CaliperMm.ToString("R", CultureInfo.CurrentCulture)
            });
        cuts.Clear();
        foreach (FinishingCut cut in s.Cuts)
            cuts.Add(new CutRow
            {
                Form = cut.FormNumber.ToString(CultureInfo.CurrentCulture),
                Piece = cut.Piece,
                Axis = cut.Axis,
                Offset = cut.OffsetMm.ToString("R", CultureInfo.CurrentCulture)
            });
    }

    /// <summary>
    /// Adds a tab with a vertically scrolling stack panel and returns that panel for the caller to
    /// fill.
    /// </summary>
    private static StackPanel Page(string name, TabControl tabs)
    {
        StackPanel panel = new() { Margin = new Thickness(14) };
        tabs.Items.Add(new TabItem
        {
            Header = name,
            Content = new ScrollViewer
            {
                Content = panel,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            }
        });
        return panel;
    }

    /// <summary>
    /// Editable insert row. Its defaults describe one 100 by 100 mm insert with a 0.1 mm caliper
    /// after source page 2.
    /// </summary>
    public sealed class InsertRow
    {
        public string Name { get; set; } = "Loose insert";
        public string Page { get; set; } = "2";
        public string Copies { get; set; } = "1";
        public string Width { get; set; } = "100";
        public string Height { get; set; } = "100";
        public string Caliper { get; set; } = 0.1.ToString(CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Editable cut row. Piece starts as "sheet", the piece every form begins with, and Axis starts
    /// at the enum's zero value.
    /// </summary>
    public sealed class CutRow
    {
        public string Form { get; set; } = "1";
        public string Piece { get; set; } = "sheet";
        public FinishingCutAxis Axis { get; set; }
        public string Offset { get; set; } = "10";
    }
}
