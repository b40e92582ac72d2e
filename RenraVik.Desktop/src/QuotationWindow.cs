/*
 * The view of QuotationWindow: customer wording, selling terms (markup or margin, discount,
 * delivery, tax), the customer PDF preview and the save / keep actions. The first calculation
 * starts at once; any edit clears the reviewed quotation.
 */
using System.Windows.Controls;
using Microsoft.Win32;
using RenraVik.Core;

namespace RenraVik.App;

internal sealed partial class QuotationWindow
{
    internal QuotationWindow(MainWindow host, Window owner, Func<QuotationCapture> capture, Action<QuotationRequest> keep)
    {
        this.host = host; this.capture = capture; this.keep = keep;
        Owner = owner; Title = "Quotation · estimate from actual production costs"; Width = 1200; Height = 860; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) };
        totals = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) };
        sizes = new TextBlock(); pricingHelp = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        image = new Image { Stretch = System.Windows.Media.Stretch.Uniform };
        var details = host.productionDetails; var terms = details?.Quotation?.Terms ?? new();
        pricingModeInput = new ComboBox { ItemsSource = new[] { "Markup on cost", "Margin of selling price" }, SelectedIndex = terms.PricingMode == QuotationPricingMode.TargetGrossMargin ? 1 : 0 };
        Navigator = new PageNavigator(); Zoom = new PreviewZoom(image);
        var root = new DockPanel { Margin = new Thickness(16) }; Content = root;
        var left = new StackPanel { Margin = new Thickness(0, 0, 14, 0) };
        var scroll = new ScrollViewer { Content = left, Width = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }; DockPanel.SetDock(scroll, Dock.Left); root.Children.Add(scroll);
        Field(left, "reference", "Quotation reference", details?.JobNumber ?? "", 80);
        Field(left, "customer", "Customer", details?.Customer ?? "", 200);
        Field(left, "customerAddress", "Customer address", "", 1000, true);
        Field(left, "title", "Job title", details?.Quotation?.Details.Title ?? details?.JobNumber ?? "", 200);
        Field(left, "issued", "Issued", DateTime.Today.ToString("yyyy-MM-dd"), 40);
        Number(left, "days", "Valid for days", 30, 0, 3650, 1);
        Field(left, "specification", "Specification", "", 4000, true);
        Field(left, "notes", "Notes", "", 4000, true);
        Field(left, "issuer", "Issued by", "", 200);
        Field(left, "issuerAddress", "Issuer address", "", 1000, true);
        Field(left, "contact", "Contact", "", 400);
        left.Children.Add(new TextBlock { Text = "Pricing method", Margin = new Thickness(0, 9, 0, 3) }); left.Children.Add(pricingModeInput); left.Children.Add(pricingHelp);
        Number(left, "markup", "Markup on cost %", terms.MarkupPercent, 0, 1000, 1);
        Number(left, "margin", "Target gross margin %", terms.TargetGrossMarginPercent, 0, 99, 1);
        Number(left, "discount", "Discount %", terms.DiscountPercent, 0, 100, 1);
        Number(left, "delivery", "Delivery", terms.DeliveryCharge, 0, 1000000, 1);
        Number(left, "tax", "Tax %", terms.TaxPercent, 0, 100, 1);
        var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        bottom.Children.Add(message); bottom.Children.Add(totals);
        var actions = new WrapPanel(); bottom.Children.Add(actions);
        AddButton(actions, "Update preview", () => Ready = RefreshAsync(), "Recalculate from the current artwork, layout and costs.");
        AddButton(actions, "Save customer PDF…", () => Guard(() => { var d = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = "quotation.pdf" }; if (d.ShowDialog(this) == true) SaveCustomerPdf(d.FileName); }), "Saves the customer quotation; nothing is sent.", true);
        AddButton(actions, "Save internal record…", () => Guard(() => { var d = new SaveFileDialog { Filter = "JSON|*.json", FileName = "quotation-internal.json" }; if (d.ShowDialog(this) == true) SaveInternalRecord(d.FileName); }), "Internal JSON with costs and margins.", true);
        AddButton(actions, "Keep terms in this job", () => Guard(() => { RequireCurrent(); keep(Result!.Request); message.Text = "Reviewed quotation kept in this job with Undo."; }), "Keeps the reviewed quotation in the job's production details.", true);
        AddButton(actions, "Close", Close, "Close without saving.");
        var view = new DockPanel(); root.Children.Add(view);
        var nav = new StackPanel { Orientation = Orientation.Horizontal }; nav.Children.Add(Navigator); DockPanel.SetDock(nav, Dock.Top); view.Children.Add(nav);
        DockPanel.SetDock(sizes, Dock.Bottom); view.Children.Add(sizes);
        view.Children.Add(Zoom);
        foreach (var box in fields.Values) box.TextChanged += (_, _) => Invalidate("Inputs changed. Update the preview and review the new amount before saving.");
        pricingModeInput.SelectionChanged += (_, _) => { UpdatePricingMode(); Invalidate("Pricing method changed. Update the preview before saving."); };
        Navigator.Changed += _ => { if (!updatingNavigator && !rendering) LastRender = RenderAsync(); };
        Closing += OnClosing;
        UpdatePricingMode();
        Ready = RefreshAsync();
    }
}
