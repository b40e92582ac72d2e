/*
 * Builds a modal order form from one GangOrder, writes it back as a new record and adds or updates
 * it in the store. The constructor picks the starting record: an edited order as is, a repeat
 * copied with fresh identity and dates, or a blank order for the chosen product. It spreads that
 * record across three tabs. Every control is registered under a string id, and artwork pickers
 * register deferred capture functions. Save later reads everything back through those same ids and
 * copies the template with the new values. Any failure only shows its message in the status line
 * and leaves the dialog open.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed class GangOrderEditor : Window
{
    private readonly GangOrderStore store;
    /// <summary>
    /// Save copies this record with `with`, so members the form never shows, such as Id, RepeatOf
    /// and Received, keep the values set in the constructor.
    /// </summary>
    private readonly GangOrder template;
    private readonly bool editing;
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The ids registered in the constructor must match the ids Save looks up; a mismatched id
    /// throws at save time and only appears as a status message.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields = new();
    private readonly Dictionary<string, ComboBox> choices = new();
    private readonly Dictionary<string, CheckBox> checks = new();
    /// <summary>
    /// These functions do nothing until Save calls them, so artwork is captured into the store only
    /// when the order is being saved.
    /// </summary>
    private readonly Dictionary<string, Func<GangAsset?>> assets = new();
    /// <summary>
    /// Set only after the store call succeeds, just before DialogResult closes the window.
    /// </summary>
    internal GangOrder Result { get; private set; }

    internal GangOrderEditor(Window owner, GangOrderStore store, GangProduct product, PdfJob? current = null,
        GangOrder? repeat = null, GangOrder? edit = null)
    {
        this.store = store;
        editing = edit != null;
        // When both edit and repeat are passed, edit wins and repeat is ignored.
        GangOrder item = edit ?? new();
        if (edit == null)
        {
            // The repeat keeps all other fields of the old order, is not ready, and is due seven
            // days from now. Its numbering starts at whatever repeat.Numbers.Value returns for the
            // old quantity.
            if (repeat != null) item = repeat with
            {
                Id = Guid.NewGuid().ToString("N"),
                Reference = repeat.Reference + "-repeat",
                RepeatOf = repeat.Id,
                Received = DateTimeOffset.UtcNow,
                Due = DateTimeOffset.UtcNow.AddDays(7),
                Ready = false,
                Numbers = repeat.Numbers with { Start = repeat.Numbers.Value(repeat.Quantity) }
            };
            else { item = item with { Product = product }; }
        }
        template = item;
        // Front and back artwork come from the edited or repeated order; a blank order starts with
        // none.
        var source = edit ?? repeat;
        Owner = owner;
        Title = editing ? "Edit unallocated order" : repeat == null
            ? "Add production order · " + product
            : "Repeat order · new quantity and numbering reservation";
        Width = 680;
        Height = 830;
        MinWidth = 570;
        MinHeight = 580;
        Background = System.Windows.Media.Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(16) };
        Content = root;
        // The bottom panel is docked before the tabs are added, so the tabs, added last, fill the
        // remaining space.
        var bottom = new StackPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        bottom.Children.Add(status);
        GangUi.Button(bottom, "Save to incoming queue", Save);
        var tabs = new TabControl();
        root.Children.Add(tabs);

        StackPanel order = Tab(tabs, "Order / artwork");
        Field(order, "reference", "Order reference", item.Reference);
        Field(order, "customer", "Customer", item.Customer);
        Choice(order, "product", "Finished product", Enum.GetNames<GangProduct>(), (int)item.Product);
        Field(order, "quantity", "Finished items (NCR: complete sets, not sheets)", item.Quantity.ToString());
        Choice(order, "service", "Service priority · actual deadline below", Enum.GetNames<GangService>(), (int)item.Service);
        Field(order, "due", "Agreed due date / time · local yyyy-MM-dd HH:mm", item.Due.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
        Field(order, "stock", "Exact stock / gsm / finish / stock code", item.Stock);
        // Any stored process other than "Digital" preselects Offset.
        Choice(order, "process", "Printing process", ["Digital", "Offset"], item.Process == "Digital" ? 0 : 1);
        Field(order, "inkset", "Compatible ink set · include exact spot names", item.InkSet);
        Field(order, "inks", "Number of inks / estimated plates per form", item.Inks.ToString());
        Field(order, "finish", "Finishing route / compatibility group", item.Finish);
        Field(order, "minutes", "Finishing minutes for this order on this run", item.FinishingMinutes.ToString());
        Field(order, "instructions", "Finishing / gluing / customer instructions", item.Instructions);
        Field(order, "finishmarks", "Finishing marks · e.g. Fold,X,148.5; Perforation,Y,20",
            GangFinishingMarks.Text(item.FinishingMarks));
        Check(order, "split", "Allow a partial order on this run; retain remaining demand", item.AllowSplit);
        Check(order, "rotate", "Allow 90° placement (disable for grain / finishing constraints)", item.AllowRotation);
        Field(order, "overrun", "Maximum permitted extra UNNUMBERED items", item.AllowedOverrun.ToString());
        // New and repeated orders always start unchecked, even if the source order was ready.
        Check(order, "ready", "Artwork/proof approved; eligible for planning", editing && item.Ready);
        Field(order, "hold", "If not ready: hold reason", item.HoldReason);
        // Only the front picker is offered the current working PDF; every other picker starts from
        // stored artwork or empty.
        Asset(order, "front", "Front / common NCR base · PDF page at its TrimBox size", source?.Front, current);
        Asset(order, "back", "Optional back · leave empty for blank back", source?.Back, null);

        StackPanel number = Tab(tabs, "Numbering");
        GangNumbering n = item.Numbers;
        Check(number, "numbered", "Number finished items / complete NCR sets", n.Enabled);
        Field(number, "sequence", "Sequence identity (shared for run-ons; distinct for independent customers)", n.Sequence);
        Field(number, "start", "Starting number", n.Start.ToString());
        Field(number, "increment", "Increment", n.Increment.ToString());
        Field(number, "digits", "Minimum digits", n.Digits.ToString());
        Field(number, "prefix", "Prefix", n.Prefix);
        Field(number, "suffix", "Suffix", n.Suffix);
        Field(number, "x", "Number left · mm from finished artwork top-left", GangUi.N(n.X));
        Field(number, "y", "Number top · mm", GangUi.N(n.Y));
        Field(number, "stubx", "Matching stub left · mm (-1 disables)", GangUi.N(n.StubX));
        Field(number, "stuby", "Matching stub top · mm", GangUi.N(n.StubY));
        Field(number, "font", "Number font · points", n.FontSize.ToString());
        Check(number, "offline", "Offline numbering: write number map, do not print variable numbers", n.Offline);

        StackPanel card = Tab(tabs, "NCR / cards");
        GangNcr ncr = item.Ncr;
        Choice(card, "format", "Finished NCR format", ["Sets", "Pads", "Books"], Array.IndexOf(["Sets", "Pads", "Books"], ncr.Format));
        Field(card, "sets", "Complete sets per pad/book", ncr.SetsPerBook.ToString());
        // The options start at two parts, so the index is Parts minus 2: 2 parts selects index 0
        // and 5 parts index 3.
        Choice(card, "parts", "Number of NCR parts", ["2", "3", "4", "5"], ncr.Parts - 2);
        // All five part rows are always built; Save reads only as many rows as the selected part
        // count.
        for (int p = 0; p < 5; p++)
        {
            Field(card, "colour" + p, "Part " + (p + 1) + " stock colour (stock description; not printed tint)",
                ncr.Colours.ElementAtOrDefault(p) ?? (new[] { "White", "Yellow", "Pink", "Green", "Blue" })[p]);
            Field(card, "label" + p, "Copy label (only selected part count is used)", ncr.Labels.ElementAtOrDefault(p) ?? "");
            Asset(card, "part" + p, "Optional part artwork (empty uses common base)", ncr.PartArtwork.ElementAtOrDefault(p), null);
        }
        Field(card, "labelx", "Copy label left · mm", GangUi.N(ncr.LabelX));
        Field(card, "labely", "Copy label top · mm", GangUi.N(ncr.LabelY));
        // A feed order starting at part 0 counts as top-first. Save rebuilds it as ascending or
        // reversed indexes, e.g. [0,1,2] or [2,1,0] for three parts.
        Choice(card, "feed", "Pre-collated stock feed order", ["Top → middle part(s) → Bottom", "Bottom → middle part(s) → Top"], ncr.FeedOrder[0] == 0 ? 0 : 1);
        Check(card, "lasttop", "Last printed sheet lands on TOP (reverse cycle output)", ncr.LastPrintedOnTop);
        Check(card, "digitalstock", "Confirmed stock is suitable for the chosen digital printer", ncr.DigitalStockConfirmed);
        Field(card, "clamp", "Pressure-sensitive clamp setup: machine, pressure/mode/units and lift", ncr.ClampSetup);
        Field(card, "cardstock", "Separate cover/backing card stock", ncr.CardStock);
        Asset(card, "cover", "Optional cover card (Pads / Books only)", ncr.Cover, null);
        Asset(card, "backing", "Optional backing card (Pads / Books only)", ncr.Backing, null);
    }

    /// <summary>
    /// The file box is read-only, so its text is only ever a marker set here. "[captured artwork]"
    /// means the stored asset, either working-PDF marker means picked, and empty means no asset.
    /// Pages are shown 1-based and stored 0-based: stored page 0 shows as "1", and no asset also
    /// shows "1".
    /// </summary>
    private void Asset(Panel panel, string id, string label, GangAsset? existing, PdfJob? current)
    {
        TextBox file = GangUi.Text(panel, label, existing == null ? "" : "[captured artwork]");
        TextBox page = GangUi.Text(panel, "Page · 1-based", ((existing?.Page ?? 0) + 1).ToString());
        file.IsReadOnly = true;
        // Starts as the current working PDF, which is only passed for the front, and is replaced
        // by each reviewed import.
        PdfJob? picked = current;
        if (current != null) file.Text = "[current working PDF]";
        GangUi.Button(panel, "Open / import artwork…", () =>
        {
            try
            {
                var dialog = new OpenFileDialog
                {
                    Filter = "Supported documents|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff;*.docx;*.doc;*.rtf;*.odt;*.xlsx;*.xls;*.ods;*.pptx;*.ppt;*.odp;*.renravikimport|" +
                        "PDF|*.pdf|Images / multipage TIFF|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|" +
                        "Word documents|*.docx;*.doc;*.rtf;*.odt|Spreadsheets|*.xlsx;*.xls;*.ods|" +
                        "Presentations|*.pptx;*.ppt;*.odp|Saved import review|*.renravikimport"
                };
                if (dialog.ShowDialog(this) == true)
                {
                    // The main window reviews the chosen file and returns a working PDF. The page
                    // resets to 1 because the previous number referred to other artwork.
                    picked = ((MainWindow)Application.Current.MainWindow).ReviewArtworkImport(this, dialog.FileName);
                    file.Text = "[reviewed working PDF]";
                    page.Text = "1";
                }
            }
            catch (Exception ex) { status.Text = ex.Message; }
        });
        // Stored artwork is reused unchanged when the page is unchanged. Otherwise it is
        // recaptured from the stored source: stored page 2 shows as "3"; typing "1" recaptures
        // page 0.
        assets[id] = () =>
        {
            if (string.IsNullOrWhiteSpace(file.Text)) return null;
            if (file.Text == "[captured artwork]" && existing != null)
                return (GangUi.Int(page) - 1) == existing.Page ? existing
                    : store.Capture(store.Artwork(existing), GangUi.Int(page) - 1);
            // Reached for the current or a reviewed working PDF, captured at the entered page
            // converted to 0-based.
            return store.Capture(picked ?? throw new LayoutException("Choose artwork."), GangUi.Int(page) - 1);
        };
    }

    /// <summary>
    /// Text values are trimmed; Save reads prefix and suffix directly so their leading or trailing
    /// spaces survive.
    /// </summary>
    private string T(string id) => fields[id].Text.Trim();
    private int I(string id) => GangUi.Int(fields[id]);
    private double D(string id) => GangUi.Number(fields[id]);
    private bool B(string id) => checks[id].IsChecked == true;
    /// <summary>
    /// Yields an empty string when nothing is selected.
    /// </summary>
    private string C(string id) => choices[id].SelectedItem?.ToString() ?? "";

    /// <summary>
    /// Validates the due date first, then builds the saved record in one `with` expression, so any
    /// failing field stops the save before the store is touched.
    /// </summary>
    private void Save()
    {
        try
        {
            // The exact pattern with invariant culture accepts only forms like "yyyy-MM-dd HH:mm".
            // The parsed value has no kind, so `new DateTimeOffset(due)` attaches the local
            // offset, matching the local time shown in the field.
            if (!DateTime.TryParseExact(T("due"), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var due))
                throw new LayoutException("Enter due date as yyyy-MM-dd HH:mm in local time.");
            // Product and service are cast straight from the selected index, relying on option
            // positions matching enum values, as the constructor does in reverse. Front is
            // required; back, part, cover and backing artwork may be null.
            var saved = template with
            {
                Reference = T("reference"), Customer = T("customer"), Product = (GangProduct)choices["product"].SelectedIndex,
                Quantity = I("quantity"), Service = (GangService)choices["service"].SelectedIndex, Due = new DateTimeOffset(due),
                Stock = T("stock"), Process = C("process"), InkSet = T("inkset"), Inks = I("inks"), Finish = T("finish"),
                FinishingMinutes = I("minutes"), Instructions = T("instructions"), FinishingMarks = GangFinishingMarks.Parse(T("finishmarks")), AllowSplit = B("split"), AllowRotation = B("rotate"),
                AllowedOverrun = I("overrun"), Ready = B("ready"), HoldReason = T("hold"),
                Front = assets["front"]() ?? throw new LayoutException("Choose front/common artwork."), Back = assets["back"](),
                Numbers = new()
                {
                    Enabled = B("numbered"), Sequence = T("sequence"), Start = GangUi.Long(fields["start"]),
                    Increment = I("increment"), Digits = I("digits"), Prefix = fields["prefix"].Text, Suffix = fields["suffix"].Text,
                    X = D("x"), Y = D("y"), StubX = D("stubx"), StubY = D("stuby"), FontSize = I("font"), Offline = B("offline")
                },
                Ncr = new()
                {
                    Format = C("format"), SetsPerBook = I("sets"), Colours = Enumerable.Range(0, choices["parts"].SelectedIndex + 2)
                        .Select(i => T("colour" + i)).ToArray(), Labels = Enumerable.Range(0, choices["parts"].SelectedIndex + 2)
                        .Select(i => T("label" + i)).ToArray(), PartArtwork = Enumerable.Range(0, choices["parts"].SelectedIndex + 2)
                        .Select(i => assets["part" + i]()).ToArray(),
                    LabelX = D("labelx"), LabelY = D("labely"), FeedOrder = choices["feed"].SelectedIndex == 0 ? Enumerable.Range(0, choices["parts"].SelectedIndex + 2).ToArray()
                        : Enumerable.Range(0, choices["parts"].SelectedIndex + 2).Reverse().ToArray(),
                    LastPrintedOnTop = B("lasttop"), DigitalStockConfirmed = B("digitalstock"), ClampSetup = T("clamp"), CardStock = T("cardstock"),
                    Cover = assets["cover"](), Backing = assets["backing"]()
                }
            };
            // Editing replaces the existing record by its unchanged Id; otherwise the record is
            // added as new.
            if (editing) store.Update(saved); else store.Add(saved);
            Result = saved; DialogResult = true;
        }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    /// <summary>
    /// Wraps each tab's panel in a scroll container and returns the inner panel so fields stack
    /// inside it.
    /// </summary>
    private static StackPanel Tab(TabControl tabs, string title)
    {
        var panel = new StackPanel { Margin = new Thickness(10) };
        tabs.Items.Add(new TabItem { Header = title, Content = GangUi.Scroll(panel) });
        return panel;
    }
    /// <summary>
    /// Registering the same id twice overwrites the earlier control, so only the last one is read
    /// on save.
    /// </summary>
    private void Field(Panel p, string id, string label, string value = "") => fields[id] = GangUi.Text(p, label, value);
    private void Choice(Panel p, string id, string label, string[] options, int i) => choices[id] = GangUi.Choice(p, label, options, i);
    private void Check(Panel p, string id, string label, bool value) => checks[id] = GangUi.Check(p, label, value);
}
