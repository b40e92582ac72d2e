/*
 * Runs an end-to-end check of the quotation screen against a generated two-page job and stops at
 * the first failed check. It loads the sample, applies a one-up layout and fixed production
 * assumptions, and opens the quote window from a production centre window. It then prices in
 * markup mode and in margin mode, saves the customer PDF and the internal JSON record, and
 * exercises undo, redo and package round trips. Every stage awaits the window's Ready or
 * RefreshAsync before reading results. A results file is written only when every check has passed.
 */
using RenraVik.Core;
using RenraVik.Pdf;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace RenraVik.App;

public partial class MainWindow
{
    /// <summary>
    /// Each check either records its label or throws with that label, so the first failure ends the
    /// run and its message names the failed check.
    /// </summary>
    async Task RunQuotationChecksAsync(string evidence)
    {
        Directory.CreateDirectory(evidence); List<string> checks = [];

        void Require(bool ok, string check)
        {
            if (!ok) throw new InvalidOperationException(check);
            checks.Add(check);
        }

        // Passes only when the action throws. If the action completes normally, the check is
        // reported as failed.
        void Throws(Action action, string check)
        {
            try { action(); }
            catch (Exception) { checks.Add(check); return; }
            throw new InvalidOperationException(check);
        }

        // The handler is attached before Close so the Closed event cannot be missed, and it is
        // detached in finally even if Close throws.
        async Task CloseAndWaitAsync(Window w)
        {
            TaskCompletionSource wait = new();
            EventHandler closed = (_, _) => wait.TrySetResult();
            w.Closed += closed;
            try { w.Close(); await wait.Task; } finally { w.Closed -= closed; }
        }

        ExperienceInput.SelectedIndex = 2;
        string source = Path.Combine(evidence, "quotation-source.pdf");
        // The generated sample is written to disk and then loaded through LoadPdfAsync, the same
        // path a user-chosen file takes.
        File.WriteAllBytes(source, DocumentTools.Sample(2, 148, 210, source).SourceBytes());
        // Starting from default settings keeps earlier state in this window from affecting the
        // totals asserted below.
        ApplySettings(new());
        await LoadPdfAsync(source);
        await ApplyProductionLayout(new() { SheetWidth = 210, SheetHeight = 297, Rows = 1, Columns = 1,
            Mode = LayoutMode.Repeat, Scaling = Scaling.Fit, Duplex = DuplexMode.Off }, "Generated quotation layout");
        // These assumptions fix the production cost that every later figure is traced from: 4.20
        // at default terms.
        productionDetails = new ProductionDetails("QUOTE-TEST", "Example Customer", "", "", new(
            "Example A4", 210, 297, 120, .10, GrainDirection.AlongWidth, .20m),
            new("Example press", 20, 20, 2000, 2000, 0, 0, 0, 0, 40, 400, true, 5, 80, 1000, 1000),
            new(10, 1, 0, 0, 0, .01m, .05m, 0, 0, 0, 0, 0, 0, 0, "GBP"));
        CommitProductionDetails("Generated quotation assumptions");
        // The artwork hash is captured here so later saves can be shown to leave the job's artwork
        // unchanged.
        string artworkAtOpen = RequireJob().Sha256;
        ProductionCentreWindow workshop = new(this); workshop.Show();
        // Result and preview are read only after Ready completes.
        var quote = workshop.CreateQuotationWindow(); quote.Show(); await quote.Ready;
        try
        {
            Require(quote.Result is not null && quote.HasPreview && quote.PreviewFailure is null, "Quotation opens with a real rendered customer PDF");
            // With no markup, discount, delivery or tax, the total must equal the production cost
            // of 4.20.
            Require(quote.Result.ProductionCost == 4.20m && quote.Result.Total == 4.20m && quote.Result.Request.Terms.TaxPercent == 0m, "Defaults use actual production costs and no assumed tax or markup");
            quote.SetField("markup", "50"); quote.SetField("discount", "10"); quote.SetField("delivery", "2"); quote.SetField("tax", "20");
            quote.SetField("specification", "Ten two-page sets on the chosen stock. Artwork supplied by the customer.");
            // Editing a selling field must drop the previous result and preview at once; nothing
            // is recomputed until RefreshAsync.
            Require(quote.Result is null && !quote.HasPreview, "Changed selling inputs clear stale totals and customer preview");
            Throws(() => quote.SaveCustomerPdf(Path.Combine(evidence, "stale-fields.pdf")), "Unreviewed selling edits cannot save a customer quote");
            Require(!File.Exists(Path.Combine(evidence, "stale-fields.pdf")), "Held quotation creates no file");
            await quote.RefreshAsync();
            // Worked figures: 4.20 × 1.5 = 6.30, a 10% discount is 0.63, leaving 5.67. The
            // discount therefore applies to the marked-up price, not to cost.
            Require(quote.Result!.GoodsBeforeDiscount == 6.30m && quote.Result.Discount == .63m && quote.Result.GoodsAfterDiscount == 5.67m,
                "Markup and discount use the intended bases");
            // 5.67 plus 2 delivery gives 7.67. Tax at 20% is 1.534, rounded to 1.53, so the total
            // is 9.20; tax is charged on delivery too.
            Require(quote.Result.Subtotal == 7.67m && quote.Result.Tax == 1.53m && quote.Result.Total == 9.20m, "Delivery and operator-set tax produce the expected rounded total");
            // Out-of-range page numbers in both directions are set, and each render is awaited.
            // The final value must clamp to page 1.
            quote.Navigator.Set(999); await quote.LastRender!;
            quote.Navigator.Set(-1); await quote.LastRender!;
            quote.Zoom.Set(1.50);
            Require(quote.Navigator.Value == 1 && quote.HasPreview && quote.Sizes.Contains("210 × 297"), $"Customer preview has bounded page navigation, zoom and physical dimensions: {quote.Navigator.Value} / {quote.HasPreview} / {quote.Sizes}");
            // Zoom goes back to 1 so the later screenshot shows the preview at normal size.
            quote.Zoom.Set(1);
            string pdf = Path.Combine(evidence, "customer-quotation.pdf");
            string internalPath = Path.Combine(evidence, "quotation-INTERNAL.json");
            quote.SaveCustomerPdf(pdf); quote.SaveInternalRecord(internalPath);
            Require(PdfJob.Open(pdf).Pages.Count > 0 && RequireJob().Sha256 == artworkAtOpen, "Customer quotation saves a real PDF without changing artwork");
            // The internal record is parsed back from disk, so the check covers the serialised
            // names "quotation", "ProductionCost" and "notice".
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(internalPath)))
                Require(doc.RootElement.GetProperty("quotation").GetProperty("ProductionCost").GetDecimal() == 4.20m &&
                    doc.RootElement.GetProperty("notice").GetString()!.Contains("INTERNAL"), "Separate internal JSON retains clearly labelled cost assumptions");
            // The existing bytes are kept so the rejected second save can be shown to leave the
            // file untouched.
            byte[] pdfBytes = File.ReadAllBytes(pdf);
            Throws(() => quote.SaveCustomerPdf(pdf), "Customer quotation will not overwrite an existing file");
            Require(File.ReadAllBytes(pdf).SequenceEqual(pdfBytes), "Rejected overwrite preserves the existing customer PDF");
            int undo = history.UndoCount;
            // Raising Click on the button found by its caption drives the same handler a user
            // click would.
            MouseMenus.Walk<Button>(quote).Single(b => b.Content?.ToString() == "Keep terms in this job").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Require(productionDetails.Quotation?.Terms.MarkupPercent == 50 && history.UndoCount == undo + 1, "Keeping reviewed terms creates one Undoable job change");
            string package = Path.Combine(evidence, "quotation-job.renravikpack");
            // Saving and reopening the package proves the kept terms and the artwork binding
            // survive a full round trip.
            SaveProductionPackage(package); await OpenProductionPackage(package);
            Require(productionDetails.Quotation?.Terms.TaxPercent == 20 && productionDetails.Quotation.Binding.ArtworkSha256 == RequireJob().Sha256,
                "Complete repeat package restores quoted terms and artwork identity");
            await quote.RefreshAsync(); quote.UpdateLayout();
            await CaptureWorkshopAsync((FrameworkElement)quote.Content, Path.Combine(evidence, "72-customer-quotation.png"));

            LayoutSettings currentLayout = CurrentLayout();
            // A one-unit shift of Left is enough to make the open quotation stale.
            await ApplyProductionLayout(currentLayout with { Left = currentLayout.Left + 1 }, "Changed quotation layout");
            Throws(() => quote.SaveCustomerPdf(Path.Combine(evidence, "stale-layout.pdf")), "Changed layout requires a fresh reviewed quotation");
            Require(quote.Result is null && !File.Exists(Path.Combine(evidence, "stale-layout.pdf")), "Stale layout clears the displayed quote without creating output");
            await quote.RefreshAsync(); Require(quote.Result is not null, "Explicit refresh prices the current layout");
            // Validity days must be a whole number, so 1.5 must yield no result and a status that
            // says so.
            quote.SetField("days", "1.5"); await quote.RefreshAsync();
            Require(quote.Result is null && quote.Status.Contains("whole number"), "Fractional validity is rejected with an actionable explanation");
            // Days are reset to a valid 30 first so that the tax value "NaN" is the only error
            // being tested.
            quote.SetField("days", "30"); quote.SetField("tax", "NaN"); await quote.RefreshAsync();
            Require(quote.Result is null && quote.Status.Contains("valid number"), "Invalid numeric input cannot leave a stale quotation");
            quote.SetField("tax", "20"); await quote.RefreshAsync();
            Require(quote.Result is not null && quote.HasPreview, "Corrected inputs regenerate a usable quotation");
        }
        finally
        {
            // The windows are closed even when a check throws, quote before its owning workshop,
            // and the exception then carries on.
            await CloseAndWaitAsync(quote);
            await CloseAndWaitAsync(workshop);
        }

        // A fresh workshop and quote window show the terms were kept in the job, not held by the
        // closed window.
        ProductionCentreWindow reopenedWorkshop = new(this); reopenedWorkshop.Show();
        var reopened = reopenedWorkshop.CreateQuotationWindow(); reopened.Show(); await reopened.Ready;
        try
        {
            Require(reopened.Result?.Request.Terms.MarkupPercent == 50 && reopened.Result.Request.Terms.TaxPercent == 20,
                "Reopened quotation uses retained terms but recalculates the current job");
            // Index 1 selects target-margin pricing; the checks below confirm this through
            // Terms.PricingMode.
            reopened.PricingModeInput.SelectedIndex = 1;
            Require(reopened.Result is null && !reopened.HasPreview, "Changing pricing method invalidates the previous quotation and PDF preview");
            Throws(() => reopened.SaveCustomerPdf(Path.Combine(evidence, "stale-pricing-mode.pdf")), "Unreviewed margin mode cannot save the prior markup quotation");
            reopened.SetField("margin", "25"); await reopened.RefreshAsync();
            Require(reopened.Result!.Request.Terms.PricingMode == QuotationPricingMode.TargetGrossMargin &&
                reopened.Result.Request.Terms.MarkupPercent == 0m && reopened.Result.Request.Terms.TargetGrossMarginPercent == 25,
                "Margin mode sends only the active target and does not silently reuse the disabled markup draft");
            // Worked figures: 4.20 / (1 − 0.25) = 5.60, less a 10% discount (0.56) gives 5.04.
            // Adding 2 delivery gives 7.04, and tax at 20% is 1.408, rounded to 1.41, so the total
            // is 8.45.
            Require(reopened.Result.GoodsBeforeDiscount == 5.60m && reopened.Result.GoodsAfterDiscount == 5.04m && reopened.Result.Total == 8.45m,
                "Target margin divides cost by one minus the target before discount, delivery and tax");
            // Realised profit is 5.04 − 4.20 = 0.84, and 0.84 / 5.04 is 16.67%, below the 25%
            // target because the discount applies after pricing.
            Require(reopened.Result.GoodsGrossProfit == .84m && Math.Abs(reopened.Result.GoodsGrossMarginPercent!.Value - 16.6666666666667m) < .0000001m,
                "Realized goods profit and margin reflect the discount and exclude delivery/tax");
            Require(reopened.InternalTotals.Contains("Realized goods margin") && reopened.Status.Contains("before discount"),
                "Visible pricing summary explains the realized margin and discount effect");
            string marginPdf = Path.Combine(evidence, "margin-customer-quotation.pdf");
            string marginInternal = Path.Combine(evidence, "margin-INTERNAL.json");
            reopened.SaveCustomerPdf(marginPdf); reopened.SaveInternalRecord(marginInternal);
            // Text from every page is joined and lower-cased so the word checks below catch any
            // casing.
            string marginText = string.Join("\n", Enumerable.Range(0, PdfJob.Open(marginPdf).Pages.Count).Select(p =>
                PdfReading.PageText(PdfJob.Open(marginPdf), p))).ToLowerInvariant();
            Require(!marginText.Contains("margin") && !marginText.Contains("markup") && !marginText.Contains("profit") &&
                !marginText.Contains("production cost"), "Margin customer PDF does not reveal internal selling method or profit assumptions");
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(marginInternal))) Require(
                doc.RootElement.GetProperty("quotation").GetProperty("GoodsGrossProfit").GetDecimal() == .84m &&
                doc.RootElement.GetProperty("quotation").GetProperty("Request").GetProperty("Terms").GetProperty("TargetGrossMarginPercent").GetDecimal() == 25,
                "Separate internal JSON records the exact target and realized goods profit");
            int undo = history.UndoCount;
            MouseMenus.Walk<Button>(reopened).Single(b => b.Content?.ToString() == "Keep terms in this job").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Require(history.UndoCount == undo + 1 && productionDetails.Quotation.Terms.PricingMode == QuotationPricingMode.TargetGrossMargin,
                "Keeping margin terms is one Undoable job edit");
            // An undo followed by a redo, each applied through RestoreAsync, must move between the
            // markup and margin methods in turn.
            await RestoreAsync(history.Undo(committed!));
            Require(productionDetails.Quotation.Terms.PricingMode == QuotationPricingMode.MarkupOnCost, "Undo restores the former markup pricing method");
            await RestoreAsync(history.Redo(committed!));
            Require(productionDetails.Quotation.Terms.TargetGrossMarginPercent == 25, "Redo restores the reviewed margin target");
            string marginPackage = Path.Combine(evidence, "margin-job.renravikpack");
            SaveProductionPackage(marginPackage); await OpenProductionPackage(marginPackage);
            Require(productionDetails.Quotation.Terms.PricingMode == QuotationPricingMode.TargetGrossMargin &&
                productionDetails.Quotation.Terms.TargetGrossMarginPercent == 25, "Complete repeat package retains the chosen pricing method and target");
            // A 100% target would divide cost by zero, so the refresh must refuse it and name the
            // value in the status.
            reopened.SetField("margin", "100"); await reopened.RefreshAsync();
            Require(reopened.Result is null && reopened.Status.Contains("100"), "Impossible 100 percent target margin is explained with no stale quote");
            // A 100% discount leaves goods revenue of 0, so profit is 0 − 4.20 = −4.20. The margin
            // has no defined value because it would divide by zero revenue.
            reopened.SetField("margin", "25"); reopened.SetField("discount", "100"); await reopened.RefreshAsync();
            Require(reopened.Result!.GoodsGrossProfit == -4.20m && !reopened.Result.GoodsGrossMarginPercent.HasValue &&
                reopened.InternalTotals.Contains("not defined") && reopened.Status.Contains("below"),
                "Zero goods revenue shows an undefined margin and an explicit estimated loss");
            // The discount goes back to 10 so the screenshot shows an ordinary margin quote.
            reopened.SetField("discount", "10"); await reopened.RefreshAsync();
            reopened.PricingModeInput.BringIntoView(); reopened.UpdateLayout();
            await CaptureWorkshopAsync((FrameworkElement)reopened.Content, Path.Combine(evidence, "74-margin-quotation.png"));
            // Index 0 returns to markup pricing. The earlier markup draft of 50 is reused, giving
            // 6.30 again, and the target is sent as 0.
            reopened.PricingModeInput.SelectedIndex = 0; await reopened.RefreshAsync();
            Require(reopened.Result!.Request.Terms.MarkupPercent == 50 && reopened.Result.Request.Terms.TargetGrossMarginPercent == 0 &&
                reopened.Result.GoodsBeforeDiscount == 6.30m, "Switching back deliberately restores the prior markup draft without retaining the inactive target");
        }
        finally
        {
            await CloseAndWaitAsync(reopened);
            await CloseAndWaitAsync(reopenedWorkshop);
        }
        // Reached only when no check has thrown, so passed is always true; count records how many
        // checks ran.
        File.WriteAllText(Path.Combine(evidence, "quotation-ui-results.json"), JsonSerializer.Serialize(new { passed = true, count = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
