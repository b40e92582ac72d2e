/*
 * Turns a captured job estimate into a customer quote. RefreshAsync clears the old state, reads
 * the text fields into a request, calculates the prices, builds the PDF and fingerprints the
 * capture together with the request. It then renders one preview page and enables saving only if
 * that render succeeded. Each save first calls RequireCurrent, which takes a fresh capture,
 * rebuilds its fingerprint and refuses to save if anything differs. A generation counter ties each
 * render loop to the refresh that started it, and a close request waits until the active render
 * has finished.
 */
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class QuotationWindow : Window
{
    /// <summary>
    /// The same options serialize both the fingerprint input and the internal record, so
    /// fingerprints computed in this window stay comparable with each other.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly MainWindow host;
    private readonly Func<QuotationCapture> capture;
    private readonly Action<QuotationRequest> keep;
    /// <summary>
    /// Keys are the names T and N look up; Dictionary.Add throws if Field or Number registers the
    /// same key twice.
    /// </summary>
    private readonly Dictionary<string, TextBox> fields = [];
    /// <summary>
    /// Keeps the wrapped numeric controls so UpdatePricingMode can switch between the markup and
    /// margin inputs.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> numericInputs = [];
    private readonly ComboBox pricingModeInput;
    private readonly TextBlock pricingHelp;
    private readonly TextBlock message;
    private readonly TextBlock totals;
    private readonly TextBlock sizes;
    private readonly Image image;
    private readonly List<Button> saveButtons = [];
    /// <summary>
    /// These are set only after a calculation succeeds, and Invalidate clears the fingerprint, so a
    /// null fingerprint means there is nothing reviewed to save.
    /// </summary>
    private QuotationCapture? reviewedCapture;
    private string? reviewedFingerprint;
    private byte[]? pdf;
    private PdfJob? preview;
    /// <summary>
    /// rendering stops render loops from overlapping; closeRequested and closeApproved let a close
    /// wait for a running render.
    /// </summary>
    private bool rendering, closeRequested, closeApproved, updatingNavigator;
    /// <summary>
    /// Invalidate increments this, and a render loop drops its bitmap once its saved token no
    /// longer matches.
    /// </summary>
    private int generation;

    internal ComboBox PricingModeInput => pricingModeInput;
    internal PageNavigator Navigator { get; }
    internal PreviewZoom Zoom { get; }
    internal Task Ready { get; private set; } = Task.CompletedTask;
    internal Task LastRender { get; private set; } = Task.CompletedTask;
    internal QuotationResult? Result { get; private set; }
    internal string Status => message.Text;
    internal string InternalTotals => totals.Text;
    internal bool HasPreview => image.Source is not null;
    internal string Sizes => sizes.Text;
    internal string? PreviewFailure { get; private set; }

    private void Field(Panel panel, string key, string label, string value, int maxLength, bool multiline = false)
    {
        panel.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 9, 0, 3) });
        var box = new TextBox { Text = value, ToolTip = label, MaxLength = maxLength,
            AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MinHeight = multiline ? 60 : 28 };
        fields.Add(key, box);
        panel.Children.Add(box);
    }

    private void Number(Panel panel, string key, string label, decimal value, double min, double max, double step)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 9, 0, 3) });
        var box = new TextBox { Text = value.ToString(System.Globalization.CultureInfo.CurrentCulture), ToolTip = label };
        fields.Add(key, box);
        var input = NumericInput.Wrap(box, min, max, step);
        numericInputs.Add(key, input);
        panel.Children.Add(input);
    }

    private void UpdatePricingMode()
    {
        // Index 1 is margin of selling price and index 0 is markup on cost.
        bool margin = pricingModeInput.SelectedIndex == 1;
        numericInputs["markup"].IsEnabled = !margin;
        numericInputs["margin"].IsEnabled = margin;
        pricingHelp.Text = margin
            ? "Margin is profit as a share of selling price. At cost 100 and target 25%, goods price is 133.33 before discount. The target must be below 100%. Discount and rounding can change the realized margin."
            : "Markup is added to cost. At cost 100 and markup 25%, goods price is 125 and gross margin is 20%, before discount. Inactive percentages are ignored; switching methods does not silently convert them.";
    }

    private void AddButton(Panel panel, string text, Action action, string hint, bool save = false)
    {
        var button = new Button { Content = text, ToolTip = hint, MinHeight = 32,
            Margin = new Thickness(0, 7, 8, 0), Padding = new Thickness(8, 4, 8, 4) };
        button.Click += (_, _) => action();
        panel.Children.Add(button);
        // Save buttons start disabled, and only a refresh whose preview rendered enables them.
        if (save) { saveButtons.Add(button); button.IsEnabled = false; }
    }

    private string T(string key) => fields[key].Text.Trim();
    /// <summary>
    /// Parses with the current culture and NumberStyles.Number, so group separators are accepted;
    /// on failure the message names the field's tooltip label.
    /// </summary>
    private decimal N(string key)
    {
        if (!decimal.TryParse(T(key), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.CurrentCulture, out var value))
            throw new LayoutException($"Enter a valid number for {fields[key].ToolTip}.");
        return value;
    }

    private QuotationRequest Read(QuotationCapture c)
    {
        var days = N("days");
        // A value such as 30.5 or 4000 is rejected, so the int cast below can't truncate or
        // overflow.
        if (days != decimal.Truncate(days) || days is < 0 or > 3650)
            throw new LayoutException("Quotation validity must be a whole number from 0 to 3650 days.");
        // Only the active percentage is parsed: in margin mode markup is sent as 0 and N("markup")
        // is never called, so invalid text in the disabled field doesn't block the quote.
        return new QuotationRequest(c.Estimate, c.Costs,
            new QuotationDetails(T("reference"), T("customer"), T("title"), T("issued"), (int)days,
                T("specification"), T("notes"), T("issuer"), T("customerAddress"), T("issuerAddress"), T("contact")),
            new QuotationTerms(pricingModeInput.SelectedIndex == 1 ? 0 : N("markup"), N("discount"), N("delivery"), N("tax"))
            { PricingMode = pricingModeInput.SelectedIndex == 1
                  ? QuotationPricingMode.TargetGrossMargin : QuotationPricingMode.MarkupOnCost,
              TargetGrossMarginPercent = pricingModeInput.SelectedIndex == 1 ? N("margin") : 0 },
            new QuotationBinding(c.ArtworkSha256, c.LayoutSha256));
    }

    /// <summary>
    /// Any change to the artwork or layout hashes, the costs or any typed field gives a different
    /// hex string.
    /// </summary>
    private static string Fingerprint(QuotationCapture c, QuotationRequest request)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { capture = c, request }, Json)));

    private void Invalidate(string text)
    {
        // Incrementing generation makes any render still in flight discard its bitmap instead of
        // showing a stale page.
        generation++; reviewedFingerprint = null; Result = null; pdf = null; preview = null;
        image.Source = null; totals.Text = "No current reviewed quotation."; sizes.Text = "";
        foreach (var save in saveButtons) save.IsEnabled = false;
        message.Text = text;
    }

    internal async Task RefreshAsync()
    {
        // While a render is running, a refresh is ignored and the current state is left as it is.
        if (rendering || closeRequested) return;
        Invalidate("Calculating current quotation…");
        try
        {
            var c = capture(); var request = Read(c);
            var result = QuotationMath.Calculate(request);
            var document = QuotationDocument.Create(result);
            // The fingerprint is recorded before rendering, but the save buttons stay disabled
            // until the preview succeeds.
            reviewedCapture = c; reviewedFingerprint = Fingerprint(c, request);
            Result = result; pdf = document; preview = PdfJob.FromBytes(document, "customer-quotation.pdf");
            // The pages and layout come from the host as it is now, while stock and equipment come
            // from the capture.
            var findings = ProductionMath.Check(Imposer.Create(host.RequireJob().Pages, host.CurrentLayout()),
                c.Stock, c.Equipment);
            totals.Text = $"INTERNAL · Production cost {result.ProductionCost:N2} {result.Currency}\n" +
                $"Estimated goods gross profit after discount {result.GoodsGrossProfit:N2} {result.Currency}\n" +
                $"Realized goods margin {(result.GoodsGrossMarginPercent is { } margin ? margin.ToString("N2", System.Globalization.CultureInfo.CurrentCulture) + "%" : "not defined (goods revenue is zero)")}\n" +
                $"Customer total {result.Total:N2} {result.Currency} for {result.Quantity:N0} items\n" +
                "Includes tax " + result.Tax.ToString("N2") +
                ". Goods profit/margin exclude delivery and tax. Customer PDF omits all internal pricing assumptions.";
            message.Text = "Estimate only. Review customer wording and prices; saving neither sends the quote nor releases production." +
                (findings.Count == 0 ? "" : "\nEquipment review: " + string.Join(" ",
                    findings.Select(f => $"{f.Level}: {f.Problem} {f.Remedy}")));
            // A negative goods profit takes precedence over the note that a discount reduces the
            // target margin.
            if (result.GoodsGrossProfit < 0)
                message.Text += "\nThe discounted goods price is below the estimated production cost. Review selling price, discount and cost assumptions before sharing.";
            else if (result.Request.Terms.PricingMode == QuotationPricingMode.TargetGrossMargin &&
                result.Request.Terms.DiscountPercent > 0)
                message.Text += "\nThe target margin applies before discount. Review the realized goods margin above; delivery and tax do not restore it.";
            updatingNavigator = true; Navigator.SetRange(preview.Pages.Count); updatingNavigator = false;
            // LastRender is exposed so callers can await the same render this method waits on.
            LastRender = RenderAsync(); await LastRender;
            // This is checked again after the await because closing or a failed render may have
            // happened meanwhile.
            if (Result is not null && PreviewFailure is null && !closeRequested)
                foreach (var save in saveButtons) save.IsEnabled = true;
        }
        catch (Exception error)
        {
            // Any failure, including a parse error, leaves nothing reviewed and all save buttons
            // disabled.
            Invalidate("Quotation could not be prepared: " + error.Message);
        }
    }

    private async Task RenderAsync()
    {
        if (rendering || closeRequested || preview is null) return;
        rendering = true;
        int token = generation;
        var document = preview;
        try
        {
            // The loop repeats if the page changed during the await; for example, page 1 is
            // requested, the user moves to page 3, so that bitmap is dropped and page 3 is
            // rendered.
            while (!closeRequested && token == generation)
            {
                int page = Navigator.Value - 1;
                var bitmap = await host.ToolBitmapAsync(document, page, 750);
                // Stops if a refresh or close happened while the bitmap was being made.
                if (closeRequested || token != generation) return;
                if (page == Navigator.Value - 1)
                {
                    image.Source = bitmap;
                    var size = document.Pages[page].Size(BoxKind.Media);
                    sizes.Text = $"Customer PDF · page {page + 1} / {document.Pages.Count} · {size.Width:0.##} × {size.Height:0.##} mm";
                    PreviewFailure = null; return;
                }
            }
        }
        catch (Exception error)
        {
            // A failed preview sets PreviewFailure, which makes RequireCurrent refuse to save
            // until the next successful refresh.
            PreviewFailure = error.Message; message.Text = "Quotation preview failed: " + error.Message;
            foreach (var save in saveButtons) save.IsEnabled = false;
        }
        finally
        {
            rendering = false;
            // Completes a close that OnClosing deferred while this render was running.
            if (closeRequested) { closeApproved = true; Close(); }
        }
    }

    private void RequireCurrent()
    {
        if (Result is null || pdf is null || reviewedCapture is null || reviewedFingerprint is null || PreviewFailure is not null)
            throw new LayoutException("Update the quotation preview and review it before saving.");
        var current = capture();
        // A fresh capture and re-read catch edits made after review; Read itself throws if a field
        // has since become invalid.
        if (Fingerprint(current, Read(current)) != reviewedFingerprint)
        {
            Invalidate("Artwork, layout or cost assumptions changed. Update the quotation preview and review the new amount before saving.");
            throw new LayoutException(message.Text);
        }
    }

    internal void SaveCustomerPdf(string path)
    {
        // Both the freshness check and the path check run before anything is written.
        RequireCurrent(); host.ProtectSource(path);
        host.RequireJob().SaveNew(path, pdf!, replaceExisting: false);
        message.Text = "Customer quotation saved. Nothing has been sent; the PDF excludes internal pricing assumptions.";
    }

    internal void SaveInternalRecord(string path)
    {
        RequireCurrent(); host.ProtectSource(path);
        var record = new
        {
            schema = "RenraVik.QuotationRecord/1",
            reviewFingerprint = reviewedFingerprint,
            quotation = Result,
            assumptions = reviewedCapture,
            notice = "INTERNAL: includes production costs, selling terms and profit/margin. Share the customer PDF instead."
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(record, Json);
        // CreateNew throws if the file already exists, so an earlier record is never overwritten,
        // and the flush pushes the bytes to disk before success is reported.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes); stream.Flush(flushToDisk: true);
        message.Text = "Internal quotation record saved. Keep this pricing JSON inside your company.";
    }

    /// <summary>
    /// Turns any exception from a button action into the status text instead of letting it escape
    /// the click handler.
    /// </summary>
    private void Guard(Action action)
    {
        try { action(); }
        catch (Exception error)
        { message.Text = error.Message; }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (closeApproved) return;
        closeRequested = true;
        // While a render runs, the close is cancelled; RenderAsync's finally block sets
        // closeApproved and calls Close again.
        if (rendering) { e.Cancel = true; message.Text = "Finishing the active preview before closing…"; return; }
        closeApproved = true;
    }

    internal void SetField(string key, string value) => fields[key].Text = value;
}

/// <summary>
/// These inputs feed both the fingerprint and the internal record's assumptions.
/// </summary>
internal record QuotationCapture(CostEstimate Estimate, RunCosts Costs, StockProfile Stock,
    EquipmentProfile Equipment, string ArtworkSha256, string LayoutSha256);
