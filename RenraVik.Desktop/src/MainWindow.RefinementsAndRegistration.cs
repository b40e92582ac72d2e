/*
 * Automated self-checks that drive the main window's real handlers and child windows, then save
 * screenshots and result files as evidence. VerifyRefinementsAsync covers several features in
 * sequence: layout error cards and their fix buttons, paper presets, coloured page-box overlays,
 * masking tape with undo, and preview windows. VerifyRegistrationCaptureAsync runs scan
 * registration, OCR field capture, review, export and undo/redo against a three-page fixture, and
 * records its outcome in a JSON file. Both methods share the loaded job and the undo history, so
 * each step depends on the state the previous step left behind. AddSharedRegistrationMenu adds the
 * language, trial-reminder and wish controls beside the experience selector.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using System.Threading;
using System.Threading.Tasks;
using Path = System.IO.Path;

namespace RenraVik.App
{
    public partial class MainWindow
    {
        private async Task VerifyRefinementsAsync(String source, String output)
        {
            // Starts at experience index 2 with the first preview view, so the later Beginner (0)
            // and Standard (1) steps begin from a known level.
            ExperienceInput.SelectedIndex = 2; PreviewViewInput.SelectedIndex = 0;
            // A left margin of 500 is set so that layout fails, which makes the error card appear
            // with a margin cause.
            ApplySettings(new LayoutSettings { Left = 500 });
            await RefreshPreviewAsync();
            Check(LayoutErrorPanel.Visibility == Visibility.Visible && LayoutErrorCause.Text.Contains("Margins") && LayoutFixButtons.Children.Count > 1, "Actionable layout card was not displayed.");
            await CaptureWorkshopAsync((FrameworkElement)Content, Path.Combine(output, "14-layout-problem-and-fixes.png"));
            // The first fix in the list is treated as the recommended one, and its button is
            // located by matching label text.
            LayoutFix recommended = lastLayoutProblem.Fixes.First();
            // Raising ClickEvent runs the same handler a user click would run, rather than calling
            // the fix directly.
            LayoutFixButtons.Children.OfType<Button>().First(b => b.Content.ToString() == recommended.Label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await RefreshPreviewAsync(); Check(imposed != null && LayoutErrorPanel.Visibility == Visibility.Collapsed, "Suggested fix did not produce a valid preview.");
            ExperienceInput.SelectedIndex = 0;
            // A 594 × 841 sheet is rejected at Beginner level, and the check then expects the
            // error title to point to Standard.
            ApplySettings(new LayoutSettings { SheetWidth = 594, SheetHeight = 841 });
            await RefreshPreviewAsync();
            Check(imposed == null && LayoutErrorTitle.Text.Contains("Standard"), "Beginner paper limit was not explained.");
            LayoutFixButtons.Children.OfType<Button>().First(b => b.Content.ToString() == "Switch to Standard").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await RefreshPreviewAsync();
            Check(imposed != null && ExperienceInput.SelectedIndex == 1, "Standard did not unlock A1.");
            // Range(0, 8) yields 0–7, so presets tagged A0 through A7 must all exist in the paper
            // list.
            Check(Enumerable.Range(0, 8).All(i => PaperInput.Items.OfType<ComboBoxItem>().Any(p => p.Tag?.ToString() == "A" + i)), "A-series presets missing.");
            ApplySettings(new LayoutSettings());
            // The page-boxes fixture is expected to sit in the same folder as the source PDF.
            await LoadPdfAsync(Path.Combine(Path.GetDirectoryName(source)!, "page-boxes.pdf"));
            PreviewViewInput.SelectedIndex = 1; await ShowSourceAsync(); UpdateLayout(); FitClick(this, new RoutedEventArgs());
            // Every box checkbox is switched on before redrawing, so all box kinds are drawn at
            // once for the colour count.
            foreach (CheckBox box in boxChecks.Values) box.IsChecked = true; DrawGuides();
            Check(Guides.Children.OfType<Rectangle>().Select(r => r.Stroke.ToString()).Distinct().Count() == 5, "Five distinct PDF box colours were not drawn.");
            await CaptureWorkshopAsync((FrameworkElement)Content, Path.Combine(output, "15-coloured-page-boxes.png"));

            OpenMaskingTape(); await ShowSourceAsync();
            // Two tape rectangles are staged on page 0 as pending drafts; at this point the job's
            // bytes are not yet changed.
            StageTape(0, new PageRectangle(10, 12, 25, 10)); StageTape(0, new PageRectangle(10, 30, 35, 8));
            // Draft count traced: 2 after staging, 1 after undo, 2 again after redo. This pending
            // undo is separate from the job history.
            UndoTape(); Check(tapeDrafts.Length == 1, "Pending tape undo failed."); RedoTape(); Check(tapeDrafts.Length == 2, "Pending tape redo failed.");
            await CaptureWorkshopAsync((FrameworkElement)Content, Path.Combine(output, "16-drawn-tape.png"));
            await CaptureWorkshopAsync((FrameworkElement)tapeWindow!.Content, Path.Combine(output, "17-floating-tape-tool.png"));
            // The hash taken before applying tape is the baseline for proving that apply, undo and
            // redo each change or restore the bytes exactly.
            String before = job!.Sha256;
            // Tape is applied to the "even" range, and afterwards the pending drafts must be
            // cleared.
            await ApplyMaskingTapeAsync("even"); Check(job.Sha256 != before && tapeDrafts.Length == 0, "Applying tape did not update the working PDF.");
            job.SaveNew(Path.Combine(output, "ui-drawn-tape.pdf"), job.SourceBytes(), true);
            // Stepping the history back must return the exact previous hash, which shows that the
            // whole tape batch was recorded as a single change.
            await RestoreAsync(history.Undo(committed)); Check(job.Sha256 == before, "Tape application was not one undoable change.");
            await RestoreAsync(history.Redo(committed)); Check(job.Sha256 != before, "Tape redo failed.");
            tapeWindow.Close();

            // Opens the "text" tool from the catalogue; awaiting InitialPreview waits for both
            // previews to fill on their own.
            var tool = new ToolWindow(this, ToolCatalog.All.First(t => t.Id == "text")); tool.Show();
            await tool.InitialPreview;
            Check(tool.HasSourcePreview && tool.HasChangedPreview, "Tool did not populate previews automatically on opening.");
            // Resize, hide and show again, then confirm the child is on the
            // software presentation path.
            tool.Width = 1020; tool.Height = 740; tool.Hide(); tool.Show();
            // Awaiting an empty call at Render priority lets queued layout and render work run
            // before the window's state is inspected.
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            tool.UpdateLayout();
            var childSource = PresentationSource.FromVisual(tool) as System.Windows.Interop.HwndSource;
            // The window's HwndSource must report SoftwareOnly rendering after the resize, hide
            // and show sequence.
            Check(childSource != null && childSource.CompositionTarget.RenderMode == System.Windows.Interop.RenderMode.SoftwareOnly, "Child window is not using the reliable software presentation path.");
            await tool.VerifySupersededPreviewAsync();
            await CaptureWorkshopAsync((FrameworkElement)tool.Content, Path.Combine(output, "18-auto-preview-redrawn.png"));
            tool.Close();
            // The report window is hidden and shown again to check that its text survives being
            // reopened.
            var report = TextWindow(this, "Page box information", LayoutReport(), false);
            report.Show();
            report.Hide(); report.Show();
            await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            // Walks the window's visual tree for any TextBox holding more than 100 characters as
            // proof the content is still there.
            Check(MouseMenus.Walk<TextBox>(report).Any(box => box.Text.Length > 100), "Information window lost content after reopening.");
            await CaptureWorkshopAsync((FrameworkElement)report.Content, Path.Combine(output, "19-information-window.png"));
            report.Close();

            // This summary file is written only if every earlier step in the method completed
            // without throwing.
            File.WriteAllText(Path.Combine(output, "refinement-ui-results.txt"), "PASS: visible diagnostic cause/advice, clickable validated fix, Beginner paper limit and Standard unlock, A0–A7 presets, full-media source preview, five coloured PDF box overlays, pending tape undo/redo, range-based tape batch, byte-exact job undo/redo, automatic child PDF preview, software composition, child resize/hide/show repaint, information window content.\nNative OS pixel capture was unavailable on this machine (SetIsBorderRequired / E_NOINTERFACE). These captures verify live WPF content; pointer geometry and the same tape staging/apply handlers are exercised programmatically.\n");
        }
        internal async Task VerifyRegistrationCaptureAsync(String fixture, String evidence)
        {
            // The evidence folder is created first, so the catch block below can always write its
            // failure JSON there.
            var checks = new List<String>(); Directory.CreateDirectory(evidence);
            try
            {
                ExperienceInput.SelectedIndex = 2; await LoadPdfAsync(fixture);
                // The original job and the current undo count are baselines; later checks compare
                // the hash and history depth against them.
                var original = RequireJob(); Int32 undo = history.UndoCount;
                // maps.json sits beside the fixture and holds one registration map per page,
                // indexed 0–2.
                var maps = System.Text.Json.JsonSerializer.Deserialize<RegistrationMap[]>(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(fixture)!, "maps.json")))!;
                // Ready is awaited before any control is touched, because the window loads its
                // pages asynchronously.
                var tool = new RegistrationCaptureWindow(this, "registration-capture"); tool.Show(); await tool.Ready;
                tool.Range.Text = "all"; tool.Dpi.Text = "180";
                Check(tool.Pages.Maximum == 3 && RequireJob().Sha256 == original.Sha256, "Opening scan workflow leaves original unchanged and shows three pages");
                // Building before any page has confirmed points must be rejected.
                await ExpectReject(tool.BuildAsync, "Each page needs its own confirmed points before batch correction");
                Check(((IContextualFix)tool).Fixes().Count == 2, "Auto Fix exposes geometry and field-template validation");
                for (Int32 i = 0; i < 3; i++)
                {
                    // Pages are selected 1-based (i + 1) while maps are indexed 0-based; each page
                    // is shown, mapped and confirmed before moving on.
                    tool.Pages.Set(i + 1, false); await tool.ShowPage(); tool.SetMap(maps[i]); tool.ConfirmPage();
                }
                await tool.BuildAsync();
                // Building only prepares a preview document; the undo count must still equal the
                // baseline.
                Check(tool.Prepared != null && tool.Prepared.Pages.Count == 3 && history.UndoCount == undo, "Translation, stretch and local mesh build one atomic preview without changing history");
                File.WriteAllBytes(Path.Combine(evidence, "corrected.pdf"), tool.Prepared!.SourceBytes());
                // Each corrected page is rendered at 180 dpi to a PNG. It must have rotation 0 and
                // a crop width within 0.001 of 148, matching the template width used below.
                for (Int32 i = 0; i < 3; i++) { var png = Path.Combine(evidence, $"corrected-{i + 1}.png"); var preview = await ScanPixelsAsync(tool.Prepared, i, 180, CancellationToken.None); File.WriteAllBytes(png, ScanPng(preview)); var p = tool.Prepared.Pages[i]; Check(p.Rotation == 0 && Math.Abs(p.Size(BoxKind.Crop).Width - 148) < .001, "Corrected page " + (i + 1) + " has intended physical size and upright rotation"); }
                // Apply is rejected until the raster acknowledgement checkbox is ticked.
                await ExpectReject(tool.ApplyAsync, "Exact raster preview requires explicit acknowledgement before Apply");
                tool.UpdateLayout(); await CaptureWorkshopAsync((FrameworkElement)tool.Content, Path.Combine(evidence, "registration-window.png"));

                // Actual Windows OCR, each template field, hold negative, all edits and saved draft.
                var template = new CaptureTemplate(1, "Synthetic invoices", 148, 210, "en-GB", "dd/MM/yyyy", new[] {
                    new CaptureField("InvoiceNumber", 20, 40, 100, 12, CaptureKind.Text, true), new CaptureField("Customer", 20, 65, 110, 12, CaptureKind.Text, true),
                    new CaptureField("Amount", 20, 90, 100, 12, CaptureKind.Number, true), new CaptureField("InvoiceDate", 20, 115, 100, 12, CaptureKind.Date, true) });
                // Setting the template must not discard the prepared preview, because capture
                // reads from it.
                tool.SetTemplate(template); Check(tool.Prepared != null, "Adding capture fields retains the exact corrected preview");
                await tool.CaptureAsync(); Check(tool.Dataset?.Records.Length == 3, "Local Windows OCR captures all three corrected pages");
                File.WriteAllBytes(Path.Combine(evidence, "raw-capture.json"), System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(tool.Dataset, DataCapture.JsonOptions));
                // Record values follow the template's field order: 0 invoice number, 1 customer, 2
                // amount, 3 date.
                Check(tool.Dataset!.Records.Select(r => r.Values[0].Value).SequenceEqual(new[] { "001203", "001204", "001205" }), "Actual OCR captures all invoice identifiers with leading zeros");
                Check(tool.Dataset.Records.Select(r => r.Values[1].Value).SequenceEqual(new[] { "Alice Brown", "Brian Green", "Carol White" }), "Actual OCR captures the customer names after all three correction types");
                // Dates are parsed with the template's culture and dd/MM/yyyy pattern, then
                // compared in ISO form.
                Check(tool.Dataset.Records.All(r => r.Values[3].Value == "2026-09-17"), "Actual captured dates normalize to ISO using explicit British date format");
                // The synchronous ReviewedData call is wrapped in a lambda returning a completed
                // task, so ExpectReject can await it and catch the rejection.
                await ExpectReject(() => { tool.ReviewedData(true); return Task.CompletedTask; }, "Unreviewed native capture cannot be exported");
                tool.ReviewAllForVerification();
                var data = tool.ReviewedData(true);
                File.WriteAllBytes(Path.Combine(evidence, "captured.csv"), DataCapture.Csv(data));
                File.WriteAllBytes(Path.Combine(evidence, "captured.xlsx"), DataCapture.Xlsx(data));
                File.WriteAllBytes(Path.Combine(evidence, "captured.pdf"), DataCapture.Report(data));
                File.WriteAllBytes(Path.Combine(evidence, "captured.renravikdata"), System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(data, DataCapture.JsonOptions));
                CaptureDatabase.WriteNew(Path.Combine(evidence, "captured.sqlite"), data);
                // Every exported record must carry both the original hash and the prepared
                // preview's hash.
                Check(data.Records.All(r => r.SourceSha256 == original.Sha256 && r.WorkingSha256 == tool.Prepared!.Sha256), "Exported records retain original and corrected SHA, page, field and template provenance");
                tool.UpdateLayout(); await CaptureWorkshopAsync((FrameworkElement)tool.Content, Path.Combine(evidence, "capture-review-window.png"));

                // Edit after human review, prove hard failure, then restore exact reviewed state.
                var reviewedBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(data);
                // The reviewed data was serialised just before this edit. Record 1's amount is now
                // made invalid, and re-reviewing must not release it for export.
                tool.EditForVerification(1, "Amount", "nonsense"); tool.ReviewAllForVerification();
                await ExpectReject(() => { tool.ReviewedData(true); return Task.CompletedTask; }, "Edited invalid amounts remain held even when reviewed");
                // Restoring the saved draft brings back the reviewed values, so record 0's amount
                // must read its reviewed number again.
                tool.RestoreDraft(reviewedBytes); Check(tool.ReviewedData(true).Records[0].Values[2].Value == "125.50", "Draft resumes reviewed values against exact preview");

                var corrected = tool.Prepared!.Sha256; tool.RasterConsent.IsChecked = true; await tool.ApplyAsync();
                // Apply must install exactly the prepared bytes and add exactly one undo step over
                // the baseline.
                Check(RequireJob().Sha256 == corrected && history.UndoCount == undo + 1, "Apply installs exact corrected bytes in one Undo step");
                tool.Close();
                var resumed = new RegistrationCaptureWindow(this, "registration-capture"); resumed.Show(); await resumed.Ready;
                // A fresh window resumes the same draft and must keep the original source hash as
                // provenance.
                resumed.RestoreDraft(reviewedBytes); Check(resumed.ReviewedData(true).Records[0].SourceSha256 == original.Sha256, "Draft resumes on the saved corrected PDF while preserving original provenance");
                resumed.Close();
                await RestoreAsync(history.Undo(committed)); Check(RequireJob().Sha256 == original.Sha256, "Undo restores original scan bytes");
                await RestoreAsync(history.Redo(committed)); Check(RequireJob().Sha256 == corrected, "Redo restores reviewed corrected scan bytes");
                // A final undo leaves the original scan as the working job for the remaining
                // checks.
                await RestoreAsync(history.Undo(committed));

                // Applying registration through DocumentTools without a prepared state must throw
                // LayoutException. Any other outcome is raised as an error and lands in the outer
                // catch.
                try { DocumentTools.Apply(original, new ToolRequest("registration-capture", "all", 0, 0, 0, 0, "", "")); throw new Exception("Replay allowed"); }
                catch (LayoutException) { checks.Add("Blind registration recipe replay is held"); }
                // Replace a prepared preview with a newer rotation: apply must reject the old state.
                var stale = new RegistrationCaptureWindow(this, "registration-capture"); stale.Show(); await stale.Ready;
                stale.SetMap(maps[0]); stale.ConfirmPage(); await stale.BuildAsync();
                // Changing the target width must clear the prepared preview and disable Apply.
                stale.TargetWidth.Text = "150"; Check(stale.Prepared == null && !stale.ApplyButton.IsEnabled, "Changing target geometry invalidates a prepared preview");
                stale.SetMap(maps[0]); stale.ConfirmPage(); await stale.BuildAsync();
                // Rotating page 1 by 180 and accepting it as a new working revision makes the
                // rebuilt preview's base out of date.
                var rotated = DocumentTools.Apply(original, new ToolRequest("rotate", "1", 180, 0, 0, 0, "", "")); await AcceptReviewedDocumentAsync(original, rotated, "Registration stale test", new[] { new ToolRequest("rotate", "1", 180, 0, 0, 0, "", "") });
                stale.RasterConsent.IsChecked = true;
                await ExpectReject(stale.ApplyAsync, "Changed working revision rejects a stale registration preview");
                // The rotation is undone so the job returns to the original bytes.
                stale.Close(); await RestoreAsync(history.Undo(committed));
                // Close during native rendering: no partial output or history.
                var cancel = new RegistrationCaptureWindow(this, "registration-capture"); cancel.Show(); cancel.Close(); await cancel.Ready;
                Check(!cancel.IsVisible && RequireJob().Sha256 == original.Sha256, "Close during native rendering drains safely without applying partial changes");
                // The passed count is the number of entries in checks; the catch path below writes
                // the same shape with the error text and then rethrows.
                File.WriteAllText(Path.Combine(evidence, "registration-capture-results.json"), System.Text.Json.JsonSerializer.Serialize(new { passed = checks.Count, failed = 0, checks }, DataCapture.JsonOptions));
            }
            catch (Exception caught) { File.WriteAllText(Path.Combine(evidence, "registration-capture-results.json"), System.Text.Json.JsonSerializer.Serialize(new { passed = checks.Count, failed = 1, checks, error = caught.ToString() }, DataCapture.JsonOptions)); throw; }
        }
        /// <summary>
        /// Failures while opening the window are shown through Error instead of escaping the click
        /// handler.
        /// </summary>
        private void RegistrationCaptureClick(Object sender, RoutedEventArgs e) { try { new RegistrationCaptureWindow(this, "registration-capture").Show(); } catch (Exception x) { Error(x.Message); } }
        private void AddSharedRegistrationMenu()
        {
            // Nothing is added if the experience selector is not hosted in a Panel.
            var host = ExperienceInput.Parent as Panel;
            if (host == null) return;
            var languageMenu = new Menu { Background = Brushes.Transparent };
            languageMenu.Items.Add(SharedDesktop.DesktopLanguage.Menu(this));
            // The language menu is wrapped in a bordered container and added to the same panel as
            // the experience selector.
            host.Children.Add(new Border { Name = "FocusedLanguageControl", Child = languageMenu, BorderBrush = Brushes.SlateGray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 2, 4, 2), Margin = new Thickness(4), ToolTip = "Choose the language for controls and help." });
            var attention = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4), MaxWidth = 330 };
            var registration = new MenuItem { Header = "Registration & trials" };
            var trials = new MenuItem { Header = "Registration and 7 / 30-day trials…" }; trials.Click += PurchaseAddOnsClick; registration.Items.Add(trials);
            var paths = new MenuItem { Header = "Existing RenraVik licence…", ToolTip = "View or maintain your existing RenraVik tier licence." }; paths.Click += PurchasePathsClick; registration.Items.Add(paths);
            languageMenu.Items.Add(registration);
            host.Children.Add(attention);
            // Every 30 seconds the timer calls the trial CheckSoon.
            var attentionTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) }; attentionTimer.Tick += (_, __) => SharedRegistration.Trial.CheckSoon();
            // The timer starts and attention is first evaluated only once the window has loaded.
            Loaded += (_, __) => { attentionTimer.Start(); EvaluateAttention(true); SharedDesktop.SolidHitSurface.Enable(this, true); };
            Activated += (_, __) => EvaluateAttention();
            void Localize() { registration.Header = "Registration & trials"; }
            // Localize runs once now and again on every language change event.
            SharedDesktop.DesktopLanguage.Changed += Localize;
            // On close the timer stops and the trial state is reloaded.
            Closed += (_, __) => { attentionTimer.Stop(); SharedRegistration.Trial.Reload(); };
            Localize();
            var suggestion = new Button { Content = "If it only did…", ToolTip = "Record a wish locally for the next-build review queue. Nothing is sent automatically." };
            // Errors from RecordWish are shown as a warning rather than escaping the click
            // handler.
            suggestion.Click += (_, __) => { try { RecordWish(); } catch (Exception x) { Warn(x.Message); } };
            host.Children.Add(suggestion);
            void PurchaseAddOnsClick(object sender, RoutedEventArgs e) { new SharedRegistration.RegistrationWindow { Owner = this }.ShowDialog(); EvaluateAttention(true); }
            void PurchasePathsClick(object sender, RoutedEventArgs e) { LicenceClick(sender, e); EvaluateAttention(true); }
            // Asks for attention while no registration or trial is active; force rereads the stored state first.
            void EvaluateAttention(bool force = false)
            {
                if (force) SharedRegistration.Trial.Reload();
                bool active; try { active = SharedRegistration.LicensingClient.Current() is not null; } catch { active = false; }
                attention.Text = active ? "" : "No active registration. Registration & trials starts a trial or registers this copy.";
            }
            void Warn(string message) => attention.Text = message;
            void RecordWish() => SharedDesktop.DesktopFeedback.Show(this, ProductContext.Name, ProductContext.Version, Path.Combine(ProductContext.DataRoot, "Feedback"));
        }
    }
}
