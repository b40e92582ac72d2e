/*
 * Builds and runs a modal WPF form that edits one production job and, on confirmation, returns it
 * paired with a position count. The constructor seeds a GangOrder either from the edited item or
 * from defaults and an optional companion order. It then lays out three tabs whose text boxes are
 * registered by key so Save can read them back. Front and back artwork live in fields, and part,
 * cover and backing artwork live in closures; all of them are filled through one path that imports
 * a file, asks for a page when there are several, and captures it into the store. Save rebuilds
 * the order with record with-expressions, validates it and checks the position range before
 * setting Result; any exception along the way shows its message in the status line instead.
 */
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenraVik.App;

internal sealed class EasyProductionItemWindow : Window
{
    private readonly GangOrderStore store;
    private readonly GangOrder original;
    /// <summary>
    /// Text boxes keyed by short ids such as "quantity" or "nx"; the I, N and T helpers read them
    /// by the same keys, so an id changed in one place must change in the other.
    /// </summary>
    private readonly Dictionary<string, TextBox> f = [];
    /// <summary>
    /// Getters registered by Asset for each part and card; each one reads a captured local that the
    /// Choose and Clear buttons replace, so Save always sees the latest choice.
    /// </summary>
    private readonly Dictionary<string, Func<GangAsset?>> assets = [];
    /// <summary>
    /// Clear actions for the same ids; choosing a sample runs all of them so part, cover and
    /// backing artwork from an earlier choice does not survive.
    /// </summary>
    private readonly Dictionary<string, Action> clearAssets = [];
    private readonly ComboBox product, format, parts, feed;
    private readonly CheckBox numbered, rotate, digital;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap }, artInfo = new() { TextWrapping = TextWrapping.Wrap }, dataInfo = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Sized to five, the largest part count offered; slots beyond the selected count stay built
    /// but are hidden by ShowParts.
    /// </summary>
    private readonly TextBox[] colours = new TextBox[5], labels = new TextBox[5];
    private readonly StackPanel[] partPanels = new StackPanel[5];
    private GangAsset? front, back;
    private GangTextData? data;
    internal EasyProductionItem? Result { get; private set; }

    internal EasyProductionItemWindow(Window owner, GangOrderStore store, EasyProductionItem? edit = null,
        GangProduct? kind = null, PdfJob? current = null, GangOrder? companion = null)
    {
        this.store = store; Owner = owner; Title = edit is null ? "Add a job / independent series" : "Edit simple job";
        Width = 760; Height = 820; MinWidth = 650; MinHeight = 600; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;
        // When adding, a companion order lends its stock, finish and NCR settings, but its part,
        // cover and backing artwork are reset, leaving one null slot per companion part. Numbering
        // starts enabled when no product kind is given or the kind is an NCR set or pad.
        original = edit?.Order ?? new GangOrder
        {
            Product = kind ?? GangProduct.Ncr, Reference = "Job " + DateTime.Now.ToString("HHmmss"),
            Customer = "Local job", Stock = companion?.Stock ?? "NCR pre-collated", Finish = companion?.Finish ?? "Cut and pack",
            Ncr = companion is null ? new GangNcr() : companion.Ncr with { PartArtwork = new GangAsset?[companion.Ncr.Parts], Cover = null, Backing = null },
            Numbers = new GangNumbering
            {
                Enabled = kind is null or GangProduct.Ncr,
                Digits = 4, X = 8, Y = 18
            }
        };
        // Only an edited item brings existing artwork and CSV data; a new job starts empty until a
        // sample or the current job fills them below.
        front = edit?.Order.Front; back = edit?.Order.Back; data = edit?.Order.Data;
        var host = new DockPanel { Margin = new Thickness(16) }; Content = host;
        // Docked to the bottom and added before the tabs, so the tabs, as the last child, fill the
        // remaining space.
        var buttons = new StackPanel(); DockPanel.SetDock(buttons, Dock.Bottom); host.Children.Add(buttons);
        buttons.Children.Add(status); GangUi.Button(buttons, "Use this job", Save);
        var tabs = new TabControl(); host.Children.Add(tabs);

        StackPanel Tab(string title)
        {
            var p = new StackPanel { Margin = new Thickness(10) };
            tabs.Items.Add(new TabItem { Header = title, Content = GangUi.Scroll(p) });
            return p;
        }
        ComboBox sample;
        // Creates the labelled box and registers it in f under the id in one step.
        TextBox Entry(Panel p, string id, string label, string text) { return f[id] = GangUi.Text(p, label, text); }

        var a = Tab("Artwork & quantity");
        product = GangUi.Choice(a, "Product", Enum.GetNames<GangProduct>(), (int)original.Product);
        // Entry 0 is a placeholder, so list index i maps to ProductionSamples.All[i - 1].
        sample = GangUi.Choice(a, "Sample artwork · choosing replaces this job's front/back",
            new[] { "Choose a sample…" }.Concat(ProductionSamples.All.Select(x => x.ToString())), 0);
        a.Children.Add(artInfo);
        var artButtons = new WrapPanel(); a.Children.Add(artButtons);
        GangUi.Button(artButtons, "Front / common base PDF…", () => Pick(false));
        GangUi.Button(artButtons, "Optional back PDF…", () => Pick(true));
        GangUi.Button(artButtons, "Clear back", () => { back = null; ShowArt(); });
        Entry(a, "name", "Job name / customer reference", original.Reference);
        Entry(a, "quantity", "Finished quantity · NCR: complete sets", original.Quantity.ToString());
        Entry(a, "positions", "Maximum positions for this series (4 splits 1,000 into four 250 piles)",
            (edit?.Positions ?? 1).ToString());
        Entry(a, "stock", "Exact stock / gsm / finish (must match to share a sheet)", original.Stock);
        Entry(a, "finish", "Finishing route (enable mixed routes to combine)", original.Finish);
        rotate = GangUi.Check(a, "Allow 90° rotation · check grain / folding", original.AllowRotation);
        Entry(a, "notes", "Finishing notes", original.Instructions);
        Entry(a, "finishmarks", "Finishing marks · e.g. Fold,X,148.5; Perforation,Y,20",
            GangFinishingMarks.Text(original.FinishingMarks));
        a.Children.Add(new TextBlock { Text = "Coordinates in mm from unrotated finished artwork top-left. Marks print in sheet margins when Marks for each job is enabled. BookletSections uses an already imposed front/back section; choose its folding/grain direction deliberately.", TextWrapping = TextWrapping.Wrap });

        var b = Tab("Numbering & CSV");
        var n = original.Numbers;
        numbered = GangUi.Check(b, "Number items / complete NCR sets", n.Enabled);
        Entry(b, "start", "Start", n.Start.ToString()); Entry(b, "digits", "Minimum digits", n.Digits.ToString());
        Entry(b, "increment", "Increment per finished item/set", n.Increment.ToString());
        Entry(b, "prefix", "Prefix", n.Prefix); Entry(b, "suffix", "Suffix", n.Suffix);
        Entry(b, "nx", "Number left · mm", GangUi.N(n.X)); Entry(b, "ny", "Number top · mm", GangUi.N(n.Y));
        Entry(b, "font", "Type size · pt", n.FontSize.ToString());
        Entry(b, "stubx", "Matching stub number left · mm (-1 disables)", GangUi.N(n.StubX));
        Entry(b, "stuby", "Matching stub number top · mm", GangUi.N(n.StubY));
        b.Children.Add(dataInfo);
        // Needs the front artwork first because the field editor is sized in its millimetres; a
        // successful capture overwrites quantity with the row count, so 250 records set quantity
        // to 250.
        GangUi.Button(b, "Capture CSV / place text fields…", () => Guard(() =>
        {
            if (front is null) throw new LayoutException("Choose artwork first.");
            var edit = new EasyTextDataWindow(this, data, front.Width, front.Height);
            if (edit.ShowDialog() is true) { data = edit.Result; f["quantity"].Text = data.Rows.Length.ToString(); ShowData(); }
        }));
        GangUi.Button(b, "Remove captured CSV", () => { data = null; ShowData(); });
        b.Children.Add(new TextBlock { Text = "One UTF-8 CSV record per finished set/item, up to 2,000. Text fields repeat on every NCR part. Each independent series keeps its own CSV. The separate Variable Data tool also supports images and barcodes.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });

        var c = Tab("NCR parts / pads"); var ncr = original.Ncr;
        // Offers 2 to 5 parts, so the index is parts minus 2; a 3-part set selects index 1.
        parts = GangUi.Choice(c, "Parts per complete set", ["2", "3", "4", "5"], ncr.Parts - 2);
        // The stored format is matched by name; the index follows the order of the three options.
        format = GangUi.Choice(c, "Finish as", ["Sets", "Pads", "Books"], Array.IndexOf(["Sets", "Pads", "Books"], ncr.Format));
        Entry(c, "sets", "Sets per pad/book", ncr.SetsPerBook.ToString());
        for (var i = 0; i < 5; i++)
        {
            var part = partPanels[i] = new StackPanel(); c.Children.Add(part);
            // When the stored colour list is shorter than five, each position falls back to its
            // own default colour.
            colours[i] = GangUi.Text(part, "Part " + (i + 1) + " stock colour · description only",
                ncr.Colours.ElementAtOrDefault(i) ?? new[] { "White", "Yellow", "Pink", "Green", "Blue" }[i]);
            labels[i] = GangUi.Text(part, "Printed copy label", ncr.Labels.ElementAtOrDefault(i) ?? "");
            Asset(part, "part" + i, "Part " + (i + 1) + " optional artwork", ncr.PartArtwork.ElementAtOrDefault(i));
        }
        Entry(c, "lx", "Copy label left · mm", GangUi.N(ncr.LabelX));
        // New jobs default the label top to 25 mm instead of the stored value.
        Entry(c, "ly", "Copy label top · mm", edit is null ? "25" : GangUi.N(ncr.LabelY));
        // A LastPrintedOnTop of null or true selects the second option, bottom to top; only an
        // explicit false selects top to bottom.
        feed = GangUi.Choice(c, "Pre-collated stock and output stack", ["Feed Top → Bottom; first printed stays on top",
            "Feed Bottom → Top; last printed lands on top"], ncr.LastPrintedOnTop != false ? 1 : 0);
        digital = GangUi.Check(c, "Stock is suitable for this digital printer", ncr.DigitalStockConfirmed);
        Entry(c, "clamp", "Pressure-sensitive guillotine clamp setup / lift", ncr.ClampSetup);
        Entry(c, "cardstock", "Separate cover / backing card stock", ncr.CardStock);
        Asset(c, "cover", "Optional cover card", ncr.Cover);
        Asset(c, "backing", "Optional backing card", ncr.Backing);
        // Subscribed after every part panel exists; the immediate ShowParts call then matches the
        // initial count.
        parts.SelectionChanged += (_, _) => ShowParts();
        ShowParts(); ShowData(); ShowArt();

        // A sample replaces the front, adds a back only if the sample has one, and resets product,
        // name, notes, format, stock, rotation and numbering; a companion's stock still wins over
        // the sample default.
        sample.SelectionChanged += (_, _) => Guard(() =>
        {
            if (sample.SelectedIndex < 1) return;
            var item = ProductionSamples.All[sample.SelectedIndex - 1];
            var sampleJob = ProductionSamples.Create(item);
            foreach (var clear in clearAssets.Values) clear();
            front = store.Capture(sampleJob, 0);
            back = item.Back ? store.Capture(sampleJob, 1) : null;
            product.SelectedIndex = (int)item.Product;
            f["name"].Text = item.Name; f["notes"].Text = item.Notes;
            format.SelectedIndex = item.Product == GangProduct.Ncr ? 1 : 0;
            f["stock"].Text = companion?.Stock ?? (item.Product == GangProduct.Ncr ? "NCR pre-collated" : "350gsm uncoated");
            rotate.IsChecked = true; // Core's GangProduct has no BookletSections member, so no product turns rotation off here.
            numbered.IsChecked = item.Product is GangProduct.Ncr;
            ShowArt();
        });
        // The current job takes priority: its first page becomes the front and no sample is
        // chosen. Otherwise a new job preselects the first sample of its product, or the first
        // sample if none matches. Setting the index fires the handler above, so the handler must
        // be attached first.
        if (current is not null) { front = store.Capture(current, 0); ShowArt(); }
        else if (edit is null)
        {
            int index = Array.FindIndex(ProductionSamples.All, x => x.Product == original.Product);
            sample.SelectedIndex = index < 0 ? 1 : index + 1;
        }
    }
    /// <summary>
    /// Turns every exception, including validation failures, into status text and leaves the dialog
    /// open for correction.
    /// </summary>
    private void Guard(Action action) { try { action(); } catch (Exception e) { status.Text = e.Message; } }
    /// <summary>
    /// Page numbers are stored zero-based and shown one-based.
    /// </summary>
    private void ShowArt() => artInfo.Text = front is null ? "No artwork chosen" :
        $"Front: {front.Width:0.###} × {front.Height:0.###} mm · page {front.Page + 1}" +
        (back is null ? " · blank back" : $" · back page {back.Page + 1}") +
        ". TrimBox size is retained; no automatic scaling.";
    private void ShowData() => dataInfo.Text = data is null ? "No variable data captured." :
        $"Captured {data.Rows.Length:N0} records · {data.Fields.Length} text fields.";
    private void ShowParts()
    {
        // Index 0 means two parts, so count runs from 2 to 5.
        int count = parts.SelectedIndex + 2;
        for (var i = 0; i < 5; i++)
        {
            // The cast assumes each panel's first child is a TextBlock. Labels come out as Top,
            // Bottom for 2 parts; Top, Middle, Bottom for 3; and Top, Middle 1, Middle 2, Bottom
            // for 4.
            partPanels[i].Visibility = i < count ? Visibility.Visible : Visibility.Collapsed;
            ((TextBlock)partPanels[i].Children[0]).Text = (i == 0 ? "Top" : i == count - 1 ? "Bottom" : count == 3 ? "Middle" : "Middle " + i) + " stock colour · description only";
        }
    }
    /// <summary>
    /// Returns null when either the file dialog or the page picker is cancelled, so callers keep
    /// their previous artwork.
    /// </summary>
    private GangAsset? Choose(string title)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Supported documents|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.docx;*.doc;*.rtf;*.odt;*.xlsx;*.xls;*.ods;*.pptx;*.ppt;*.odp;*.renravikimport|PDF|*.pdf|Images / multipage TIFF|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|Word documents|*.docx;*.doc;*.rtf;*.odt|Spreadsheets|*.xlsx;*.xls;*.ods|Presentations|*.pptx;*.ppt;*.odp|Saved import review|*.renravikimport", Title = title
        };
        if (dialog.ShowDialog(this) != true) return null;
        // Requires the application's main window to be a MainWindow.
        var job = ((MainWindow)Application.Current.MainWindow).ReviewArtworkImport(this, dialog.FileName);
        int page = 0;
        // The page picker appears only for multi-page imports; single-page files use page 0.
        if (job.Pages.Count > 1)
        {
            Window pick = new() { Owner = this, Title = "Select artwork page", Width = 450, Height = 200, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            StackPanel panel = new() { Margin = new Thickness(16) }; pick.Content = panel;
            ComboBox choose = GangUi.Choice(panel, "Page", Enumerable.Range(1, job.Pages.Count).Select(i => i.ToString()), 0);
            GangUi.Button(panel, "Use page", () => pick.DialogResult = true);
            if (pick.ShowDialog() != true) return null;
            // The choices are labelled from 1, so SelectedIndex is already the zero-based page.
            page = choose.SelectedIndex;
        }
        return store.Capture(job, page);
    }
    /// <summary>
    /// rear selects whether the chosen asset replaces the back or the front.
    /// </summary>
    private void Pick(bool rear) => Guard(() =>
    {
        var asset = Choose(rear ? "Back artwork" : "Front / common NCR base");
        if (asset is not null) { if (rear) back = asset; else front = asset; ShowArt(); }
    });
    /// <summary>
    /// The current parameter is captured by the button, clear and getter lambdas and serves as this
    /// row's storage for the life of the window.
    /// </summary>
    private void Asset(Panel panel, string id, string label, GangAsset? current)
    {
        var row = new WrapPanel(); panel.Children.Add(row);
        var text = new TextBlock { Text = label + (current is null ? ": common base / none" : ": captured"), VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(text);
        GangUi.Button(row, "Choose…", () => Guard(() =>
        {
            // The label switches to the one-based page number once a page is captured.
            var asset = Choose(label); if (asset is not null) { current = asset; text.Text = label + $": page {asset.Page + 1}"; }
        }));
        clearAssets[id] = () => { current = null; text.Text = label + ": common base / none"; };
        GangUi.Button(row, "Clear", clearAssets[id]);
        assets[id] = () => current;
    }
    private void Save() => Guard(() =>
    {
        // Only the first count parts are saved; values typed into hidden part panels are dropped.
        int count = parts.SelectedIndex + 2;
        // The order id doubles as the numbering sequence, so every number series stays tied to its
        // own job.
        var id = original.Id;
        // A missing front throws inside the initializer, so nothing after it runs and the dialog
        // stays open.
        var order = original with
        {
            Reference = T("name"), Product = (GangProduct)product.SelectedIndex,
            Quantity = I("quantity"),
            Stock = T("stock"), Finish = T("finish"), Instructions = T("notes"),
            FinishingMarks = GangFinishingMarks.Parse(T("finishmarks")),
            AllowRotation = rotate.IsChecked == true, Front = front ?? throw new LayoutException("Choose artwork."),
            Back = back, Process = "Digital", Data = data,
            Numbers = new GangNumbering
            {
                Enabled = numbered.IsChecked == true, Sequence = id, Start = GangUi.Long(f["start"]), Digits = I("digits"),
                Increment = I("increment"), Prefix = f["prefix"].Text, Suffix = f["suffix"].Text,
                X = N("nx"), Y = N("ny"), StubX = N("stubx"), StubY = N("stuby"), FontSize = I("font")
            },
            Ncr = new GangNcr
            {
                Format = (string)format.SelectedItem!, SetsPerBook = I("sets"),
                Colours = [.. colours.Take(count).Select(x => x.Text.Trim())],
                Labels = [.. labels.Take(count).Select(x => x.Text)],
                PartArtwork = [.. Enumerable.Range(0, count).Select(i => assets["part" + i]())],
                FeedOrder = [.. feed.SelectedIndex == 0 ? Enumerable.Range(0, count) : Enumerable.Range(0, count).Reverse()],
                LastPrintedOnTop = feed.SelectedIndex == 1,
                DigitalStockConfirmed = digital.IsChecked == true, ClampSetup = T("clamp"),
                CardStock = T("cardstock"), Cover = assets["cover"](), Backing = assets["backing"](),
                LabelX = N("lx"), LabelY = N("ly")
            }
        };
        // Only an Ncr product keeps the NCR settings built above; every other product is saved
        // with a default GangNcr.
        order = order with { Ncr = order.Product == GangProduct.Ncr ? order.Ncr : new GangNcr() };
        GangPlanning.Validate(order);
        // Positions are checked after order validation, so an order error is reported before a
        // range error.
        int positions = I("positions");
        if (positions is < 1 or > 128) throw new LayoutException("Use 1–128 positions.");
        // Setting DialogResult closes the modal dialog and makes ShowDialog return true to the
        // caller.
        Result = new EasyProductionItem(order, positions); DialogResult = true;
    });
    /// <summary>
    /// These helpers trim text and parse numbers through GangUi, reading the same keys registered
    /// in f.
    /// </summary>
    private int I(string key) => GangUi.Int(f[key]);
    private double N(string key) => GangUi.Number(f[key]);
    private string T(string key) => f[key].Text.Trim();
    private GangAsset? Asset(int i) => assets["part" + i]();
}
