/*
 * Runs two scripted self-tests against live windows, the simple numbered-form production screen
 * and the finishing-time estimate screen, and also holds the helpers that open simple production,
 * render screen proofs, save delivery PDFs and pick the export dialog. Each test drives real
 * windows on the UI thread and awaits previews and calculations. It records every passed check
 * label in order and stops at the first failure, so a results JSON with passed set to true is only
 * written after every check has held. Screenshots, saved setups, exported kits and reports go into
 * the output folder given by the caller.
 */
using System.Buffers;
using System.IO;
using System.Printing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.WindowsDelivery;

namespace RenraVik.App
{
    public partial class MainWindow : Window
    {
        internal async Task VerifyEasyProductionAsync(string output)
        {
            Directory.CreateDirectory(output);
            var checks = new List<string>();
            // Throws on the first failed condition, which aborts the whole test before the results
            // file is written, and otherwise appends the label so the JSON lists exactly the
            // checks that passed.
            void Check(bool ok, string label) { if (!ok) throw new InvalidOperationException(label); checks.Add(label); }
            Check(!ProductContext.IsOffice && ToolCatalog.Available.Any(t => t.Id == "easy-production"), "Simple production is available in RenraVik");
            // Opens the production window for the numbered-form product and sends its own captures
            // to a capture subfolder of the output.
            var win = new EasyProductionWindow(this, GangProduct.Ncr, Path.Combine(output, "capture"));
            win.Show();
            // Gives the new window a moment to lay out before its button state is read.
            await Task.Delay(100);
            Check(!FindButton(win, "Export production PDFs…").IsEnabled, "Export requires a current proof");
            var editor = new EasyProductionItemWindow(win, win.Store, null, GangProduct.Ncr, null, null);
            Exception? dialogError = null;
            // The fill must be queued before ShowDialog, because ShowDialog blocks until the
            // editor closes. The queued action runs inside the modal loop, and any exception is
            // held and rethrown after the dialog returns instead of being lost in the dispatcher.
            Dispatcher.BeginInvoke(new Action(() => dialogError = FillEasyItemEditor(editor)));
            editor.ShowDialog();
            if (dialogError != null) throw dialogError;
            var item = editor.Result;
            Check(item.Order.Ncr.Parts == 5 && item.Order.Front.Width == 74 && item.Order.Front.Height == 105, "Native form captures A7 artwork and five parts");
            // A reversed feed is expected to give the part order 4, 3, 2, 1, 0 with the last
            // printed part on top.
            Check(item.Order.Ncr.FeedOrder.SequenceEqual(new[] { 4, 3, 2, 1, 0 }) && item.Order.Ncr.LastPrintedOnTop, "Native stock selector maps reversed feed correctly");
            var data = new GangTextData(new[] { "Customer" }, new[] { new[] { "Ada" }, new[] { "Ben" }, new[] { "Cara" }, new[] { "Dan" } }, new[] { new GangTextField("{Customer}", 8, 30, 55, 6, 8) });
            // The record with-expressions keep the item's identity and artwork and attach four
            // customer rows that feed one text field.
            item = item with { Order = item.Order with { Data = data } };
            var easySetup = new EasyProductionSetup(new[] { item }, new GangRunSettings { Width = 450, Height = 320, Margin = 8, Gripper = 8, Gap = 2 }, 1);
            win.LoadSetup(easySetup);
            await win.Preview();
            // Ten physical sheets means five parts printed across two cycles. A null Plan also
            // fails this check.
            Check(win.Plan?.PhysicalSheets == 10, "Native preview prepares all five parts across two cycles");
            // Single also fails the test if no proof window opened or more than one did.
            var preview = Application.Current.Windows.OfType<SharedPdfPreview>().Single();
            await preview.Ready;
            Check(preview.Failure == null, "Native production proof renders successfully");
            await CaptureWorkshopAsync((FrameworkElement)preview.Content, Path.Combine(output, "03-proof.png"));
            preview.Close();
            // Ticking the review box is what ties export permission to the state that was just
            // previewed.
            LogicalDescendants(win).OfType<CheckBox>().Single(x => x.Content?.ToString() == "I checked the PDF proof, finished stack, stock/feed and starting numbers").IsChecked = true;
            Check(FindButton(win, "Export production PDFs…").IsEnabled, "Review enables export for the exact previewed state");
            // Changing the sheet width from 450 to 640 must disable export at once, with no new
            // preview.
            FindField<TextBox>(win, "Sheet width · mm").Text = "640";
            Check(!FindButton(win, "Export production PDFs…").IsEnabled, "A live field edit invalidates the proof immediately");
            ClickButton(win, "Undo");
            Check(win.Setup().Sheet.Width == 450, "Undo restores the simple sheet setup");
            ClickButton(win, "Redo");
            Check(win.Setup().Sheet.Width == 640, "Redo restores the edited sheet");
            // Reloading drops the 640 edit that Redo brought back, so the duplicate step starts
            // from the single 450 × 320 item.
            win.LoadSetup(easySetup);
            Check(FindButton(win, "Auto gang / fill this sheet…").IsVisible, "Auto gang action is visible without scrolling");
            ClickButton(win, "Duplicate as independent series");
            // The copy must get its own order Id but keep start number 1, so two series number
            // independently.
            Check(win.Setup().Items.Length == 2 && win.Setup().Items.Select(x => x.Order.Id).Distinct().Count() == 2 && win.Setup().Items.All(x => x.Order.Numbers.Start == 1), "Independent-series duplication retains starts with separate job identities");
            ClickButton(win, "Undo");
            Check(win.Setup().Items.Length == 1, "Undo removes the independent duplicate");
            // Preview is rebuilt after Undo so the stack screenshot below shows a previewed
            // single-item state. The second proof window is closed straight away.
            await win.Preview();
            var second = Application.Current.Windows.OfType<SharedPdfPreview>().Single();
            await second.Ready;
            second.Close();
            await CaptureWorkshopAsync((FrameworkElement)win.Content, Path.Combine(output, "04-simple-stack.png"));
            // The data window gets the same four rows and the 74 × 105 artwork size captured
            // earlier.
            var csvWindow = new EasyTextDataWindow(win, data, 74, 105);
            csvWindow.Show();
            await Task.Delay(100);
            await CaptureWorkshopAsync((FrameworkElement)csvWindow.Content, Path.Combine(output, "05-csv-fields.png"));
            csvWindow.Close();
            string saved = Path.Combine(output, "native.renravikeasy");
            // Saving then reopening from disk proves the CSV rows travel inside the saved setup,
            // not just in memory.
            EasyProductionFiles.Save(win.Store, win.Setup(), saved);
            var read = EasyProductionFiles.Open(win.Store, saved);
            Check(read.Items[0].Order.Data?.Rows.Length == 4, "Saved native setup captures CSV with the artwork");
            // The export runs on the thread pool and is awaited, so the UI thread stays free while
            // the kit files are written.
            await Task.Run(() => ExportEasyKit(win, read, output));
            Check(File.Exists(Path.Combine(output, "kit", "press-0001.pdf")) && File.Exists(Path.Combine(output, "kit", "finished-stack.pdf")), "Simple export supplies press PDF, saved setup and stack report without queue release");
            // No orders.json may appear in the store root, which shows the simple path never
            // created a job bag.
            Check(!File.Exists(Path.Combine(win.Store.Root, "orders.json")), "Native simple workflow does not require a specialist job bag");
            ProductionSamples.WriteLibrary(Path.Combine(output, "ProductionSamples"));
            Check(Directory.GetFiles(Path.Combine(output, "ProductionSamples"), "*.pdf").Length == 17, "Seventeen production sample PDFs are available");
            var manual = OpenManual("guide-easy-production");
            Check(manual.CurrentId == "guide-easy-production", "Menu/F1 target resolves the new offline guide");
            manual.Close();
            win.Close();
            // Only reached when every check above has passed.
            File.WriteAllText(Path.Combine(output, "easy-ui-results.json"), JsonSerializer.Serialize(new { passed = true, count = checks.Count, checks }, GangOrderStore.Json));
        }
        /// <summary>
        /// Opens simple production with no capture folder. Construction errors are shown to the
        /// user through Error instead of propagating to the caller.
        /// </summary>
        internal void OpenEasyProduction(GangProduct? product = null)
        {
            try { new EasyProductionWindow(this, product, null).Show(); }
            catch (Exception ex) { Error(ex.Message); }
        }

        /// <summary>
        /// Progress messages are marshalled onto the UI thread with Dispatcher.Invoke, and a null
        /// callback stays null so the renderer can skip reporting.
        /// </summary>
        internal Task<List<ProofPage>> RenderProofPagesAsync(PdfJob source, LayoutPlan layout, ProofOptions options, Action<string>? progress = null, Func<bool>? cancelled = null)
            => ScreenProofRenderer.RenderAsync(source, layout, options, progress is null ? null : message => Dispatcher.Invoke(() => progress(message)), cancelled);

        /// <summary>
        /// The licence gate and source protection run before any bytes are written, so if either
        /// throws, nothing is saved and no export is recorded.
        /// </summary>
        internal void SaveDeliveryFile(string path, byte[] bytes, PdfJob source, bool isProof)
        {
            Licensing.Require(LicenceTier.Basic, "Saving PDF output");
            ProtectSource(path);
            source.SaveNew(path, bytes, true);
            CompletedExport(path);
            // The proof notice reads lastOutput only after CompletedExport has run for this path.
            if (isProof) StatusText.Text = "Customer screen proof saved · " + lastOutput + " · For review, not production.";
        }

        internal void ShowExportWindow()
        {
            // The office product exports from the job alone, while the full product needs a built
            // layout plan and the proof settings from preferences.
            if (ProductContext.IsOffice)
            {
                new OfficeExportWindow(this, RequireJob()).ShowDialog();
                return;
            }
            var job = RequireJob();
            var plan = this.plan ?? throw new LayoutException("Build a valid layout first.");
            new ExportWindow(this, job, plan, ReadCheckOptions(), new ProofOptions(programPreferences.ProofDpi, programPreferences.ProofDensity, true, true)).ShowDialog();
        }

        /// <summary>
        /// Builds a known booklet job, commits its costs and a quotation, then checks that the
        /// finishing estimate window only changes costs after an explicit, acknowledged and
        /// still-current review.
        /// </summary>
        internal async Task VerifyFinishingEstimateUiAsync(string fixture, string evidence)
        {
            Directory.CreateDirectory(evidence);
            var checks = new List<string>();
            void Check(bool ok, string label) { if (!ok) throw new Exception(label); checks.Add(label); }
            ExperienceInput.SelectedIndex = 2;
            string input = Path.Combine(evidence, "finishing-source.pdf");
            // An eight-page 148 × 210 sample is written into the evidence folder, so the test
            // never depends on outside artwork.
            File.WriteAllBytes(input, DocumentTools.Sample(8, 148, 210, input).SourceBytes());
            await LoadPdfAsync(input);
            // Two 148 × 210 pages fit side by side on the 420 × 297 sheet, so each booklet of
            // eight pages needs two sheets.
            var settings = new LayoutSettings { Mode = LayoutMode.Booklet, SheetWidth = 420, SheetHeight = 297, BookletAcross = 1, BookletDown = 1, SheetLabel = false };
            await ApplyProductionLayout(settings, "Finishing estimate generated layout");
            var source = RequireJob();
            // The layout is imposed again here so the fingerprints and estimates below come from
            // the same settings that were applied.
            var layout = Imposer.Create(source.Pages, settings);
            var stock = new StockProfile("Generated A3", 420, 297, 120, 0.100, GrainDirection.AlongWidth, 0.2m, Array.Empty<string>());
            var equipment = new EquipmentProfile("Generated equipment", 20, 20, 2000, 2000, 0, 0, 0, 0, 40, 400, true, 5, 10, 1000, 1000);
            // The colour assignment is bound to this plan fingerprint and artwork hash, marking
            // form 2 as colour, so a later check can prove apply kept it unchanged.
            var colourMap = new FormColourMap(ProductionMath.DescribeForms(layout, source.Sha256).PlanFingerprint, new[] { 2 }) { ArtworkSha256 = source.Sha256 };
            var costs = new RunCosts(101, 1, 1, 10, 0, .012m, .09m, 0m, 0, 30m, 9, 5, 6, 7, "GBP") { FormColours = colourMap };
            var retained = FinishingRetention.Create(FinishingRehearsal.Create(layout, stock, source.Sha256, "Finishing rehearsal"));
            var quote = new QuotationRequest(ProductionMath.Estimate(layout, stock, costs, source.Sha256), costs, new QuotationDetails("TEST", "Generated customer", "Finishing test", "2026-09-16", 30, "", "", "", "", "", ""), new QuotationTerms(0m, 0m, 0m, 0m), new QuotationBinding(source.Sha256, ProductionPackage.LayoutHash(settings)));
            // A quotation is stored on purpose so later checks can show that changed costs clear
            // it and Undo brings it back.
            productionDetails = new ProductionDetails("", "", "", "", stock, equipment, costs, null, null) { Finishing = retained, Quotation = quote };
            CommitProductionDetails("Generated finishing assumptions");
            // Baseline for proving that opening, saving profiles and failed applies add no Undo
            // step.
            int before = history.UndoCount;
            var rates = new FinishingRateProfile
            {
                Name = "Generated measured rates",
                SheetsPerLift = 50, CutsPerLift = 4, OtherMinutesToRetain = 7,
                Cutting = new(true, 120, 3, 20, "Generated cutter"), Folding = new(true, 600, 2, 10, "Generated folder"),
                Creasing = new(true, 1200, 1, 0, "Generated creaser"), Binding = new(true, 300, 4, 0, "Generated binder with gathering")
            };
            var setup = new ProductionCentreWindow(this); setup.Show();
            var window = setup.CreateFinishingEstimateWindow(); window.Show(); await window.Ready;
            try
            {
                Check(window.Estimate?.CanApply == false && window.Explanation.Contains("No finishing operation"), "Opening does not guess rates or enable a partial proposal");
                Check(history.UndoCount == before && productionDetails.Costs == costs, "Opening finishing estimates leaves saved costs and Undo unchanged");
                window.SetProfile(rates); await window.CalculateAsync();
                var estimate = window.Estimate!;
                // 101 runs times two sheets per booklet gives 202 good sheets.
                Check(estimate.CanApply && estimate.Counts.GoodRuns == 101 && estimate.Counts.GoodSheets == 202 && estimate.Counts.PrintWasteSheets == 22, "Native estimate derives complete booklet runs physical sheets and print waste");
                Check(estimate.Counts.FoldUnits == 202 && estimate.Counts.CreaseLines == 202 && estimate.Counts.CompleteSets == 101, "Booklet leaves and binding sets are distinct counted units");
                Check(Near(estimate.ProposedCosts.CutMinutes, 17.4) && Near(estimate.ProposedCosts.FoldMinutes, 24.22) && Near(estimate.ProposedCosts.OtherMinutes, 42.3), "Entered rates setup handling and retained-other time give explained totals");
                Check(window.Explanation.Contains("cutter program") && window.CountsText.Contains("Current → proposed"), "Review shows time replacements and cutter-program limitation");
                Check(!window.ApplyButton.IsEnabled, "Applying requires explicit review acknowledgment");
                // If ApplyReviewed does not throw, the plain Exception escapes this catch, which
                // only takes LayoutException, and the test fails.
                try { window.ApplyReviewed(); throw new Exception("Expected acknowledgment hold"); }
                catch (LayoutException) { Check(history.UndoCount == before, "Unacknowledged finishing proposal cannot mutate the job"); }
                window.SaveProfile();
                Check(productionStore.Read<FinishingRateProfile>("finishing-rates").Single().Name == rates.Name && history.UndoCount == before, "Named rates save to the local library without changing production costs");
                window.SaveReport(Path.Combine(evidence, "finishing-estimate.json"));
                Check(File.Exists(Path.Combine(evidence, "finishing-estimate.json")), "Exact assumptions and formulas can be saved as an estimate report");
                // Pointing the report at the loaded source PDF must be refused. The job hash is
                // then compared to show the artwork was not touched.
                try { window.SaveReport(input); throw new Exception("Expected source hold"); }
                catch (LayoutException) { Check(RequireJob().Sha256 == source.Sha256, "Estimate report cannot overwrite artwork"); }
                // Forces layout so the screenshot shows the calculated figures.
                window.UpdateLayout();
                await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(evidence, "77-finishing-estimate.png"));
                // Closing the estimate lets the apply drain before the cost checks read
                // productionDetails.
                window.Acknowledge(true); window.ApplyReviewed(); await CloseFinishingEstimateAsync(window);
                // A single added Undo step shows that all finishing times were written together.
                Check(history.UndoCount == before + 1 && Near(productionDetails.Costs.OtherMinutes, 42.3), "Explicit apply stores all finishing times in one Undo step");
                Check(productionDetails.Costs.FormColours.PlanFingerprint == colourMap.PlanFingerprint && productionDetails.Costs.FormColours.ArtworkSha256 == colourMap.ArtworkSha256 && productionDetails.Costs.FormColours.ColourFormNumbers.SequenceEqual(colourMap.ColourFormNumbers) && productionDetails.Costs.Quantity == 101 && productionDetails.Costs.MonoClick == 0.012m && productionDetails.Costs.SetupMinutes == 9, "Apply preserves quantity prices press setup and reviewed form-colour assignments");
                Check(productionDetails.Quotation == null && productionDetails.Finishing?.Guide.BasisFingerprint == retained.Guide.BasisFingerprint, "Changed costs clear quotation review while retaining matching finishing geometry");
                // Undo must bring back the earlier cut time of 5 minutes and the quotation, and
                // Redo must reverse that again.
                await RestoreAsync(history.Undo(committed)); Check(Near(productionDetails.Costs.CutMinutes, 5) && productionDetails.Quotation != null, "Undo restores previous times and quotation review");
                await RestoreAsync(history.Redo(committed)); Check(Near(productionDetails.Costs.FoldMinutes, 24.22) && productionDetails.Quotation == null, "Redo restores reviewed finishing times and quote invalidation");
            }
            finally { await CloseFinishingEstimateAsync(window); await CloseFinishingEstimateAsync(setup); }
            string repeat = Path.Combine(evidence, "finishing-repeat.renravikpack");
            // Round-trips through a saved package to show the applied times and the colour
            // provenance survive on disk.
            SaveProductionPackage(repeat); await OpenProductionPackage(repeat);
            Check(Near(productionDetails.Costs.OtherMinutes, 42.3) && productionDetails.Costs.FormColours.ArtworkSha256 == RequireJob().Sha256, "Complete repeat package retains applied finishing times and colour provenance");
            var altered = new ProductionCentreWindow(this); altered.Show();
            var stale = altered.CreateFinishingEstimateWindow(); stale.Show(); await stale.Ready;
            // Acknowledging before the layout change sets up a review that goes stale.
            stale.SetProfile(rates); await stale.CalculateAsync(); stale.Acknowledge(true);
            try
            {
                // Turning crop marks off is enough change to make the reviewed estimate out of
                // date.
                await ApplyProductionLayout(settings with { CropMarks = false }, "Change layout after finishing review");
                int endingUndo = history.UndoCount;
                try { stale.ApplyReviewed(); throw new Exception("Expected changed layout hold"); }
                catch (LayoutException ex) { Check(ex.Message.Contains("changed") && history.UndoCount == endingUndo, "Changed layout blocks a reviewed finishing apply without partial changes"); }
                // The original layout is restored so the missing-rate case is tested alone.
                await ApplyProductionLayout(settings, "Restore layout for missing-rate case");
                // A folding rate of zero leaves the folds without an effective rate, so the
                // estimate must refuse to apply instead of applying the other operations.
                stale.SetProfile(rates with { Folding = new(true, 0, 0, 0, "Unknown folder") }); await stale.CalculateAsync();
                Check(stale.Estimate?.CanApply == false && !stale.ApplyButton.IsEnabled, "Missing effective rate is explained and cannot be partially applied");
            }
            finally { await CloseFinishingEstimateAsync(stale); await CloseFinishingEstimateAsync(altered); }
            // Written only after both the main and the stale-review checks have passed.
            File.WriteAllText(Path.Combine(evidence, "finishing-estimate-ui-results.json"), JsonSerializer.Serialize(new { passed = true, count = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
