/*
 * Drives the finishing-guide viewer through a scripted sequence on a generated eight-page booklet
 * job and records each check that passes. Changes to the job's layout, title and work style are
 * made through the main window, so the viewer's guide goes stale and has to be refreshed; keeping
 * and removing a plan are checked against the undo history. Saved packages link three phases: a
 * package holding a current kept plan is reopened, made stale and saved again, and that stale
 * package is opened last. Screenshots, a guide PDF, plan JSON and packages go to the evidence
 * folder, and the results file is written only on success.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow
{
    internal async Task VerifyFinishingUiAsync(string fixture, string evidence)
    {
        Directory.CreateDirectory(evidence);
        var checks = new List<string>();

        void Gate(bool passed, string check)
        {
            if (!passed) throw new InvalidOperationException(check);
            checks.Add(check);
        }

        // Synchronous counterpart of Gate that passes only when the action throws.
        void Expect(Action action, string check)
        {
            try { action(); }
            catch (Exception) { checks.Add(check); return; }
            throw new InvalidOperationException(check);
        }

        static async Task Close(Window window)
        {
            window.Close();
            await Task.Yield();
        }

        ExperienceInput.SelectedIndex = 2;
        string source = Path.Combine(evidence, "finishing-source.pdf");
        // Eight A5-sized pages (148 × 210) are written to disk and loaded, so later checks run
        // against real file bytes.
        File.WriteAllBytes(source, DocumentTools.Sample(8, 148, 210, source).SourceBytes());
        // Settings are reset before loading so that the booklet layout below starts from defaults.
        ApplySettings(new LayoutSettings());
        await LoadPdfAsync(source);
        // One row of two columns puts two pages on each side of the sheet, so 8 pages give 4 forms
        // (sides) and 2 physical leaves, which the gates below expect.
        var booklet = new LayoutSettings
        {
            Mode = LayoutMode.Booklet, SheetWidth = 450, SheetHeight = 320, Rows = 1, Columns = 2,
            GutterX = 0, Scaling = Scaling.Fit
        };
        await ApplyProductionLayout(booklet, "Generated booklet finishing plan");
        // The stock matches the 450 × 320 sheet, so no size mismatch is reported until the taller
        // work-and-tumble sheet is used later.
        productionDetails = new ProductionDetails("FINISHING-TEST", "", "", "",
            new StockProfile("Example SRA3", 450, 320, 120, 0.1, GrainDirection.AlongWidth, 0m, null),
            null, null, null, null);
        CommitProductionDetails("Generated finishing stock");
        // Captured once so that later checks can confirm the guide is bound to these artwork bytes
        // and that saving the guide leaves them unchanged.
        string hash = RequireJob().Sha256;
        var centre = new ProductionCentreWindow(this);
        centre.Show();
        // Selecting the tab and updating layout lays out that tab's content before it is searched
        // for the button.
        MouseMenus.Walk<TabControl>(centre).Single().SelectedIndex = 4;
        centre.UpdateLayout();
        // Raising Click simulates the user's action; the viewer it opens is then found among the
        // centre's owned windows.
        MouseMenus.Walk<Button>(centre).Single(b => b.Content?.ToString() == "Show finishing rehearsal")
            .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        FinishingRehearsalWindow viewer = centre.OwnedWindows.OfType<FinishingRehearsalWindow>().Single();
        await viewer.Ready;
        string keptPdfSha;
        try
        {
            Gate(viewer.Guide != null && viewer.HasPreview && viewer.PreviewFailure == null,
                "Actual finishing action opens a rendered output form");
            Gate(viewer.Guide!.FormCount == 4 && viewer.Guide.PhysicalSheetsPerRun == 2
                && viewer.Guide.BookletLeaves.Length == 2,
                "Eight-page booklet maps four forms onto two physical folded leaves");
            // On the outside form of an eight-page booklet the last page sits beside the first,
            // giving the order 8 then 1.
            Gate(viewer.Guide.Forms[0].Placements.Select(p => p.SourcePageNumber).SequenceEqual(new int?[] { 8, 1 }),
                "First displayed booklet form identifies the true outside source pages");
            Gate(viewer.Guide.ArtworkSha256.Equals(hash, StringComparison.OrdinalIgnoreCase),
                "Guide binds exact loaded artwork bytes");
            // 999 is out of range and must clamp to form 4; -3 below must clamp to form 1.
            viewer.FormNavigator.Set(999, true);
            await viewer.LastRender;
            Gate(viewer.FormNavigator.Value == 4 && viewer.DisplayedForm == 4 && viewer.HasPreview
                && viewer.Sizes.Contains("450 × 320"),
                "Form spinner clamps to the last referenced real form and displays its sheet size");
            viewer.FormNavigator.Set(-3, true);
            await viewer.LastRender;
            viewer.Zoom.Set(1.5);
            Gate(viewer.DisplayedForm == 1 && Math.Abs(viewer.Zoom.Factor - 1.5) < 0.001,
                "First form clamp and mouse zoom remain usable");
            viewer.Zoom.Set(1);
            // FindIndex is zero-based and the step navigator is one-based, hence the +1; a missing
            // step would give 0.
            int fold = Array.FindIndex(viewer.Guide.Steps, s => s.Id == "fold") + 1;
            viewer.StepNavigator.Set(fold, true);
            await viewer.LastRender;
            Gate(viewer.StepNavigator.Value == fold && viewer.HasPreview,
                "Step navigation selects folding guidance alongside its form preview");
            viewer.StepNavigator.Set(999, true);
            await viewer.LastRender;
            Gate(viewer.StepNavigator.Value == viewer.Guide.Steps.Length, "Step spinner cannot move beyond the guide");
            // The fold step is selected again so the screenshot below shows folding guidance.
            viewer.StepNavigator.Set(fold, true);
            await viewer.LastRender;

            string pdf = Path.Combine(evidence, "finishing-guide.pdf");
            string planJson = Path.Combine(evidence, "finishing-plan-INTERNAL.json");
            viewer.SavePdf(pdf);
            viewer.SaveJson(planJson);
            Gate(PdfJob.Open(pdf).Pages.Count >= 2 && RequireJob().Sha256 == hash,
                "Printable guide is a multi-page PDF and leaves artwork unchanged");
            using (JsonDocument json = JsonDocument.Parse(File.ReadAllBytes(planJson)))
            {
                Gate(json.RootElement.GetProperty("BookletLeaves").GetArrayLength() == 2
                    && json.RootElement.GetProperty("Forms").GetArrayLength() == 4,
                    "Internal JSON preserves actual booklet and form mapping");
            }
            // The bytes are captured first so the refused overwrite can be compared byte for byte.
            byte[] savedPdf = File.ReadAllBytes(pdf);
            Expect(() => viewer.SavePdf(pdf), "Guide cannot overwrite an existing output");
            Gate(File.ReadAllBytes(pdf).SequenceEqual(savedPdf), "Refused overwrite leaves prior PDF intact");
            viewer.UpdateLayout();
            await CaptureWorkshopAsync((FrameworkElement)viewer.Content!,
                Path.Combine(evidence, "73-finishing-rehearsal.png"));
            Gate(productionDetails.Finishing == null && viewer.RetentionStatus.Contains("No finishing plan"),
                "Fresh job explains that no finishing plan is retained");

            // The undo count is recorded so the Keep can be shown to add exactly one history
            // entry.
            int beforeKeep = history.UndoCount;
            MouseMenus.Walk<Button>(viewer).Single(b => b.Content?.ToString() == "Keep finishing plan in this job")
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Gate(productionDetails.Finishing?.Guide.BasisFingerprint == viewer.Guide.BasisFingerprint
                && history.UndoCount == beforeKeep + 1,
                "Keep retains the exact reviewed guide with one Undo");
            keptPdfSha = productionDetails.Finishing!.GuidePdfSha256;
            Gate(ProductionPackage.Hash(productionDetails.Finishing.GuidePdf).Equals(keptPdfSha, StringComparison.OrdinalIgnoreCase),
                "Kept plan includes the actual hashed printable PDF");
            // Undo, then Redo, must round-trip the kept plan with an identical PDF hash.
            await RestoreAsync(history.Undo(committed));
            Gate(productionDetails.Finishing == null, "Undo removes the newly retained plan");
            await RestoreAsync(history.Redo(committed));
            Gate(productionDetails.Finishing!.GuidePdfSha256 == keptPdfSha,
                "Redo restores the identical retained PDF and plan");
            int beforeUnchanged = history.UndoCount;
            // A second Keep on an unchanged plan must leave both the history count and the PDF
            // hash as they were.
            viewer.KeepCurrentPlan();
            Gate(history.UndoCount == beforeUnchanged && productionDetails.Finishing.GuidePdfSha256 == keptPdfSha,
                "Keeping an unchanged plan does not regenerate its PDF or add history");

            // This package, saved while the plan is current, is reopened after the viewer is
            // closed.
            string package = Path.Combine(evidence, "retained-finishing.renravikpack");
            SaveProductionPackage(package);
            OpenPackage opened = ProductionPackage.Open(package, true);
            Gate(opened.Manifest.Details.Finishing?.GuidePdfSha256 == keptPdfSha
                && opened.Assets.ContainsKey("finishing/plan.json") && opened.Assets.ContainsKey("finishing/guide.pdf"),
                "Complete repeat package contains and restores the exact finishing plan and PDF assets");

            // Shifting Left by 1 is enough to change the layout; the viewer must clear its guide
            // and write no file.
            await ApplyProductionLayout(booklet with { Left = booklet.Left + 1 }, "Changed finishing layout");
            Expect(() => viewer.SavePdf(Path.Combine(evidence, "stale-layout.pdf")),
                "Changed layout cannot save stale finishing instructions");
            Gate(viewer.Guide == null && !File.Exists(Path.Combine(evidence, "stale-layout.pdf"))
                && viewer.Status.Contains("Refresh"),
                "Stale guide is cleared with a corrective explanation and no output");
            await viewer.RefreshAsync();
            Gate(viewer.Guide != null && viewer.HasPreview,
                "Refresh captures changed layout with a new real form preview");

            // Tab 0 holds the job number box, found by its tooltip; changing its text alters the
            // job identity behind the guide.
            MouseMenus.Walk<TabControl>(centre).Single().SelectedIndex = 0;
            centre.UpdateLayout();
            MouseMenus.Walk<TextBox>(centre).Single(t => t.ToolTip?.ToString() == "Job / order number").Text = "DIFFERENT-JOB";
            Expect(() => viewer.SavePdf(Path.Combine(evidence, "changed-job.pdf")),
                "Changed job title invalidates the exact finishing guide");
            await viewer.RefreshAsync();
            Gate(viewer.Guide!.Title.Contains("DIFFERENT-JOB"), "Refreshed guide uses the current job identity");

            // The sheet height of 640 is twice the kept stock's 320, which causes the dimension
            // mismatch the status must report.
            LayoutSettings tumble = Imposer.AutoFit(RequireJob().Pages, new LayoutSettings
            {
                Mode = LayoutMode.Booklet, WorkStyle = PressWorkStyle.WorkAndTumble, SheetWidth = 450,
                SheetHeight = 640, GutterX = 0, Scaling = Scaling.Fit
            });
            await ApplyProductionLayout(tumble, "Generated work-and-tumble finishing plan");
            await viewer.RefreshAsync();
            Gate(viewer.Guide != null && viewer.Guide.Forms.All(f => f.Passes == 2)
                && viewer.Guide.FormCount == viewer.Guide.PhysicalSheetsPerRun,
                "Combined work style maps one output form to each physical sheet and both passes");
            Gate(viewer.Guide!.Steps.Single(s => s.Id == "second-pass").Instruction.Contains("SAME")
                && viewer.Guide.Steps.Single(s => s.Id == "second-pass").Instruction.Contains("opposite"),
                "Work-and-tumble guide explains reuse of the same form and the changed gripper edge");
            Gate(viewer.Status.Contains("dimensions"),
                "Stock mismatch is disclosed instead of silently substituting stock");
            // Closing while the last form is rendering, then awaiting that captured task, makes
            // any failure of the pending render surface here.
            viewer.FormNavigator.Set(viewer.FormNavigator.Maximum, true);
            Task lastRender = viewer.LastRender;
            viewer.Close();
            await lastRender;
            await Close(viewer);
        }
        finally
        {
            // Runs on both paths, so the viewer and centre are closed even when a gate throws.
            await Close(viewer);
            await Close(centre);
        }

        // Reopens the package saved with the current kept plan; its PDF bytes are copied for the
        // byte comparisons below.
        await OpenProductionPackage(Path.Combine(evidence, "retained-finishing.renravikpack"));
        byte[] retainedPdf = productionDetails.Finishing!.GuidePdf.ToArray();
        var restoredCentre = new ProductionCentreWindow(this);
        restoredCentre.Show();
        // The viewer is created directly instead of through the button; it must show the retained
        // plan without a refresh.
        FinishingRehearsalWindow restored = restoredCentre.CreateFinishingWindow();
        restored.Show();
        await restored.Ready;
        try
        {
            Gate(restored.HasPreview && restored.Guide != null && restored.Status.Contains("restored")
                && restored.RetentionStatus.Contains("matches current"),
                "Reopened repeat job automatically displays its matching retained plan with real output preview");
            Gate(productionDetails.Finishing!.GuidePdf.SequenceEqual(retainedPdf),
                "Reopening the retained viewer preserves exact stored PDF bytes");
            int beforeRemove = history.UndoCount;
            // The first removal adds one undo step and a second removal of an absent plan must add
            // none.
            restored.RemoveRetainedPlan();
            Gate(productionDetails.Finishing == null && history.UndoCount == beforeRemove + 1,
                "Remove retained plan is one Undoable job change");
            int afterRemove = history.UndoCount;
            restored.RemoveRetainedPlan();
            Gate(history.UndoCount == afterRemove, "Removing an absent retained plan adds no history");
            await RestoreAsync(history.Undo(committed));
            Gate(productionDetails.Finishing!.GuidePdf.SequenceEqual(retainedPdf),
                "Undo removal restores the identical retained instructions and PDF");
            // Shifting Left by 2 makes the retained plan stale, and that state is saved so the
            // next phase opens a stale package.
            await ApplyProductionLayout(booklet with { Left = booklet.Left + 2 }, "Make remembered finishing plan stale");
            string stalePackage = Path.Combine(evidence, "stale-retained-finishing.renravikpack");
            SaveProductionPackage(stalePackage);
            OpenPackage stale = ProductionPackage.Open(stalePackage, true);
            // The stored PDF must survive unchanged while the retention review reports it as not
            // current.
            Gate(stale.Manifest.Details.Finishing!.GuidePdf.SequenceEqual(retainedPdf)
                && !FinishingRetention.Review(stale.Manifest.Details.Finishing, stale.Working, stale.Manifest.Job.Layout,
                    stale.Manifest.Details.Stock, "Finishing rehearsal · FINISHING-TEST").IsCurrent,
                "Stale finishing instructions survive package save as history without blocking current artwork");
        }
        finally
        {
            await Close(restored);
            await Close(restoredCentre);
        }

        // Opening the stale package should hold the old plan back rather than show it as the
        // current guide.
        await OpenProductionPackage(Path.Combine(evidence, "stale-retained-finishing.renravikpack"));
        var staleCentre = new ProductionCentreWindow(this);
        staleCentre.Show();
        FinishingRehearsalWindow staleViewer = staleCentre.CreateFinishingWindow();
        staleViewer.Show();
        await staleViewer.Ready;
        try
        {
            Gate(staleViewer.Guide == null && !staleViewer.HasPreview && staleViewer.Status.Contains("out of date")
                && staleViewer.RetentionStatus.Contains("OUT OF DATE"),
                "Reopened stale plan is held with an explanation instead of appearing current");
            // With no current guide loaded, both Keep and SavePdf must throw.
            Expect(staleViewer.KeepCurrentPlan, "Stale startup cannot retain the old instructions as current");
            Expect(() => staleViewer.SavePdf(Path.Combine(evidence, "stale-startup.pdf")),
                "Stale startup cannot export old instructions as the current guide");
            // The retained fingerprint is recorded so that Refresh can be shown to leave the
            // stored record alone until Keep is pressed.
            string retainedBasis = productionDetails.Finishing!.Guide.BasisFingerprint;
            await staleViewer.RefreshAsync();
            Gate(staleViewer.Guide != null && staleViewer.HasPreview
                && productionDetails.Finishing.Guide.BasisFingerprint == retainedBasis,
                "Explicit refresh previews current instructions without silently replacing the retained history");
            int beforeReplace = history.UndoCount;
            staleViewer.KeepCurrentPlan();
            Gate(history.UndoCount == beforeReplace + 1 && productionDetails.Finishing.Guide.BasisFingerprint != retainedBasis
                && staleViewer.RetentionStatus.Contains("matches current"),
                "Explicit Keep replaces the stale record with the reviewed current plan and one Undo");
            await RestoreAsync(history.Undo(committed));
            Gate(productionDetails.Finishing.Guide.BasisFingerprint == retainedBasis,
                "Undo replacement restores the obsolete plan as retained history");
            // Redo restores the replaced plan so the screenshot shows the current retained state.
            await RestoreAsync(history.Redo(committed));
            staleViewer.UpdateLayout();
            await CaptureWorkshopAsync((FrameworkElement)staleViewer.Content!,
                Path.Combine(evidence, "75-retained-finishing.png"));
        }
        finally
        {
            await Close(staleViewer);
            await Close(staleCentre);
        }

        // Only reached when every gate has passed; a failure throws out of the method first, so
        // this run then writes no results file.
        File.WriteAllText(Path.Combine(evidence, "finishing-ui-results.json"),
            JsonSerializer.Serialize(new { passed = true, count = checks.Count, checks },
                new JsonSerializerOptions { WriteIndented = true }));
    }
}
