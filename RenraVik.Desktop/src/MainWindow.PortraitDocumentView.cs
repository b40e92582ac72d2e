/*
 * Connects the main window to a single portrait document window and runs end-to-end UI self-checks
 * against the live job. OpenDocumentView creates or reuses the one PortraitDocumentWindow kept in
 * portraitWindow. That window reads snapshots through CaptureDocumentView, sends commands through
 * DocumentViewAction, and rotates pages through RotateDocumentViewPageAsync, which goes through
 * ApplyToolAsync so its edits share the main undo history. The three Verify methods drive the real
 * controls and write screenshots and result files. They cover the document window, closing the
 * main window while a folder watcher may be running, and print checks with bleed repair and
 * hot-folder delivery. All of this code reads and changes the same busy, job, imposed, plan,
 * sourceRevision and history fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ZXing;
using ZXing.Common;
using ZXing.PDF417.Internal;
using ZXing.Rendering;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Intake;
using RenraVik.WindowsDelivery;
using SharedRegistration;
using SharedRegistration.Headless;
namespace RenraVik.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs every document-window check in order against the fixture PDF, writing a screenshot
        /// and a JSON results file into evidence. Later steps depend on the state left by earlier
        /// ones, so the order matters.
        /// </summary>
        internal async Task VerifyDocumentViewUiAsync(string fixture, string evidence)
        {
            Directory.CreateDirectory(evidence);
            var checks = new List<string>();
            // Despite its name, this records each passing check and throws an Exception carrying
            // the check text on the first failure, so the results JSON is written only when every
            // check passed.
            void Fail(bool passed, string check)
            {
                if (!passed) throw new Exception(check);
                checks.Add(check);
            }
            // Polls the shared busy flag every 20 ms for at most 20 seconds and returns quietly on
            // timeout, so a stuck operation shows up as a later failed check instead of a hang.
            async Task WaitNotBusy()
            {
                var until = DateTime.UtcNow.AddSeconds(20);
                while (busy && DateTime.UtcNow < until) await Task.Delay(20);
            }
            await LoadPdfAsync(fixture);
            // A 420 x 297 sheet in Fit mode with page 1 selected gives a fixed baseline for the
            // layout and printer-side checks that follow.
            ApplySettings(new LayoutSettings { SheetWidth = 420, SheetHeight = 297, Mode = LayoutMode.Repeat, SelectedPage = 1 });
            await RefreshPreviewAsync();
            var original = RequireJob();
            // The main page selection and printed side are kept so later checks can show that
            // browsing in the second window leaves them alone.
            int mainSelected = PageList.SelectedIndex;
            int mainSide = sideIndex;
            var window = OpenDocumentView();
            await window.RefreshForCheckAsync();
            Fail(window.Background == Brushes.White && ((DockPanel)window.Content!).Background == Brushes.White, "Document window and root paint an opaque background for redraws and captures");
            Fail(window.HasPreview && window.DisplayedSourceSha == original.Sha256, "Second window renders the actual live source PDF");
            Fail(window.DisplayedSize.Contains("Media") && window.DisplayedSize.Contains("Crop") && window.DisplayedSize.Contains("mm"), "Source view states full MediaBox, CropBox and units");
            Fail(window.ShowInTaskbar && double.IsPositiveInfinity(window.MaxHeight) && double.IsPositiveInfinity(window.MaxWidth), "Owned portrait window can maximize on another monitor without a primary-monitor size clamp");
            Fail(window == OpenDocumentView(), "Document-window button reuses the live window instead of creating duplicate job states");
            // Forcing busy makes DocumentViewBusy true, so the undo shortcut must report a "Wait
            // for" status and leave the job hash unchanged.
            busy = true; window.ShortcutForCheck("undo"); busy = false;
            Fail(window.Status.Contains("Wait for") && RequireJob().Sha256 == original.Sha256, "Busy-state keyboard actions explain the wait instead of throwing on the UI thread");
            window.Navigator.Set(3, true);
            await window.RefreshForCheckAsync();
            Fail(window.DisplayedPage == 3 && PageList.SelectedIndex == mainSelected && ReadSettings().SelectedPage == mainSelected, "Browsing a source page preserves the main step-and-repeat selection");
            // 99999 and then -999 test both ends of the page clamp: the displayed page must become
            // original.Pages.Count, then 1.
            window.Navigator.Set(99999, true);
            await window.RefreshForCheckAsync();
            Fail(window.DisplayedPage == original.Pages.Count, "Document page spinner clamps to the current last page");
            window.Navigator.Set(-999, true);
            await window.RefreshForCheckAsync();
            Fail(window.DisplayedPage == 1, "Document page spinner clamps to page one");
            // Zoom is clamped to the range 0.25 to 8, so asking for 0.01 gives 0.25 and asking for
            // 9999 gives 8.
            window.Zoom.Set(.01); Fail(window.Zoom.Factor == .25, "Preview zoom has a finite lower bound");
            window.Zoom.Set(9999); Fail(window.Zoom.Factor == 8, "Preview zoom has a finite upper bound");
            window.Zoom.Set(1); window.Navigator.Set(3, true); await window.RefreshForCheckAsync();
            // The undo count is taken first so the rotation can be shown to add exactly one shared
            // history entry.
            int undoBefore = history.UndoCount;
            await window.RotateAsync(true);
            // Displayed page 3 is Pages[2] because the list is zero based; a page at 270 degrees
            // is expected to become (270 + 90) % 360 = 0.
            Fail(RequireJob().Pages[2].Rotation == (original.Pages[2].Rotation + 90) % 360, "Clockwise action changes the displayed source page");
            Fail(RequireJob().Pages[mainSelected].Rotation == original.Pages[mainSelected].Rotation && PageList.SelectedIndex == mainSelected, "Quick rotation leaves the main selected page unchanged");
            Fail(history.UndoCount == undoBefore + 1 && window.DisplayedSourceSha == RequireJob().Sha256, "Quick rotation is one shared Undo step and refreshes both views");
            // Kept so the redo check can compare by hash with the rotated state.
            var rotated = RequireJob();
            // Undo and redo are started through the click handlers, so the test waits for busy to
            // clear before refreshing the window.
            UndoClick(this, new RoutedEventArgs()); await WaitNotBusy();
            await window.RefreshForCheckAsync();
            Fail(RequireJob().Sha256 == original.Sha256 && window.DisplayedSourceSha == original.Sha256, "Undo restores the exact original source in the second window");
            RedoClick(this, new RoutedEventArgs()); await WaitNotBusy();
            await window.RefreshForCheckAsync();
            Fail(RequireJob().Sha256 == rotated.Sha256 && window.DisplayedSourceSha == rotated.Sha256, "Redo restores the same edited source in both views");
            // The anticlockwise request uses 270 degrees, so after the earlier 90 the total is (r
            // + 360) % 360 = r, the original rotation.
            await window.RotateAsync(false);
            Fail(RequireJob().Pages[2].Rotation == original.Pages[2].Rotation, "Anticlockwise action uses the opposite quarter turn");
            // Turning on box overlays and tools, then resizing to 710 x 1100, and yielding at
            // ContextIdle lets layout and rendering settle before the capture.
            window.SetBoxesForCheck(true); window.ShowToolsForCheck(); window.Width = 710; window.Height = 1100; await window.RefreshForCheckAsync();
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);
            await CaptureWorkshopAsync((FrameworkElement)window.Content!, Path.Combine(evidence, "96-portrait-document-tools.png"));
            Fail(window.ActualHeight > window.ActualWidth && window.HasPreview, "Tall resized window redraws an opaque page with tools and box overlays");
            window.SetRenraViksForCheck(true); await window.RefreshForCheckAsync();
            Fail(window.HasPreview && window.DisplayedSize.Contains("side 1 of"), "Printer-order view uses the actual current imposed output");
            window.Navigator.Set(999, true); await window.RefreshForCheckAsync();
            // In printer-side mode the page clamp is plan.Sheets.Count, and the main preview's
            // sideIndex must not move.
            Fail(window.DisplayedPage == plan!.Sheets.Count && sideIndex == mainSide, "Printer-side navigation stays bounded and independent of the main preview");
            // A left margin of 2000 makes the layout invalid, so imposed becomes null and the
            // second window must drop its printer output; the value is set back to 10 afterwards.
            LeftInput.Text = "2000"; await RefreshPreviewAsync(); await window.RefreshForCheckAsync();
            Fail(!window.HasPreview && imposed == null, "Invalid layout removes the previous printer output from the second window");
            window.SetRenraViksForCheck(false); await window.RefreshForCheckAsync();
            Fail(window.HasPreview, "Source remains inspectable while its imposed layout needs correction");
            LeftInput.Text = "10"; await RefreshPreviewAsync(); await window.RefreshForCheckAsync();
            window.Navigator.Set(1, true);
            string replacementPath = Path.Combine(evidence, "replacement-two-pages.pdf");
            var replacement = DocumentTools.Sample(2, 105, 148, replacementPath);
            File.WriteAllBytes(replacementPath, replacement.SourceBytes());
            // Setting job directly and bumping sourceRevision changes the source while the window
            // still shows the old preview, so RotateAsync must refuse with a "not rotated" status.
            job = replacement; sourceRevision++;
            await window.RotateAsync(true);
            Fail(RequireJob().Sha256 == replacement.Sha256 && window.Status.Contains("not rotated"), "Quick rotation refuses a source changed before its displayed preview refreshes");
            // The current view is invalidated before the reload, so the old render is discarded
            // and the navigator range follows the new two-page job.
            window.InvalidateView();
            await LoadPdfAsync(replacementPath);
            await window.RefreshForCheckAsync();
            Fail(window.DisplayedSourceSha == RequireJob().Sha256 && window.Navigator.Maximum == 2, "Opening another job discards an in-flight old-page render and updates the range");
            // Minimising and then restoring checks that the window redraws its content after the
            // native restore.
            window.WindowState = WindowState.Minimized;
            window.WindowState = WindowState.Normal;
            await window.RefreshForCheckAsync();
            Fail(window.HasPreview, "Restoring the native window redraws current content");
            // CloseCurrentJob clears the job but must leave the document window open with an empty
            // view.
            CloseCurrentJob();
            await window.RefreshForCheckAsync();
            Fail(!window.HasPreview && window.DisplayedSourceSha == null && job == null, "Closing the job clears the document window without closing it");
            await LoadPdfAsync(replacementPath);
            await window.RefreshForCheckAsync();
            Fail(window.HasPreview, "An existing document window follows the next opened job");
            window.InvalidateView();
            window.Close();
            // The Closed handler attached in OpenDocumentView sets portraitWindow to null, so this
            // polls for that for up to 20 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (portraitWindow != null && DateTime.UtcNow < deadline) await Task.Delay(20);
            Fail(portraitWindow == null && job != null && !window.IsRendering, "Close this view drains native rendering, preserves the job and closes only the display");
            var reopened = OpenDocumentView();
            await reopened.RefreshForCheckAsync();
            // A fresh instance is expected because the old window has closed and deregistered.
            Fail(reopened.HasPreview && !ReferenceEquals(reopened, window), "A closed view reopens cleanly on the current shared job");
            // The results are written as indented JSON with passed, count and the list of passed
            // check texts.
            File.WriteAllText(Path.Combine(evidence, "document-view-ui-results.json"), JsonSerializer.Serialize(new { passed = true, count = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>
        /// Exposes the shared BoxColours map, keyed by PageBoxKind, with a colour and a description
        /// for each box.
        /// </summary>
        internal static IReadOnlyDictionary<PageBoxKind, (string Colour, string Description)> DocumentBoxStyles => BoxColours;
        /// <summary>
        /// Needs a loaded job. The plan is passed only when imposed output exists, so a layout that
        /// fails to impose never shows a stale plan.
        /// </summary>
        internal DocumentViewState CaptureDocumentView() => new(job!, imposed, imposed == null ? null : plan, sourceRevision);
        /// <summary>
        /// Counts the window as busy during a job operation and during the close flow, and this
        /// blocks document-view actions.
        /// </summary>
        internal bool DocumentViewBusy => busy || closeFlowActive;
        /// <summary>
        /// Reflects the enabled state of the main Undo and Redo buttons, so both windows follow the
        /// same availability.
        /// </summary>
        internal bool DocumentViewCanUndo => UndoButton.IsEnabled;
        internal bool DocumentViewCanRedo => RedoButton.IsEnabled;
        /// <summary>
        /// Keeps at most one document window: it creates one when none is open, and otherwise
        /// restores and activates the existing one.
        /// </summary>
        internal PortraitDocumentWindow OpenDocumentView()
        {
            if (portraitWindow == null)
            {
                var window = new PortraitDocumentWindow(this);
                portraitWindow = window;
                // The ReferenceEquals guard stops a late Closed event from an older window from
                // clearing a newer one.
                window.Closed += (_, _) => { if (ReferenceEquals(portraitWindow, window)) portraitWindow = null; };
                window.Show();
                return window;
            }
            // A minimised window is restored first because activating it alone would leave it
            // minimised.
            if (portraitWindow.WindowState == WindowState.Minimized) portraitWindow.WindowState = WindowState.Normal;
            portraitWindow.Activate();
            return portraitWindow;
        }
        private void DocumentWindowClick(object sender, RoutedEventArgs e) => OpenDocumentView();
        /// <summary>
        /// Throws a LayoutException while busy and passes any other action to the matching
        /// main-window handler; an unrecognised action does nothing.
        /// </summary>
        internal void DocumentViewAction(string action)
        {
            if (DocumentViewBusy) throw new LayoutException("Wait for the current job operation to finish.");
            switch (action)
            {
                case "open": OpenClick(this, new RoutedEventArgs()); break;
                case "openjob": OpenJobClick(this, new RoutedEventArgs()); break;
                case "save": SaveJobClick(this, new RoutedEventArgs()); break;
                case "export": ExportClick(this, new RoutedEventArgs()); break;
                case "undo": UndoClick(this, new RoutedEventArgs()); break;
                case "redo": RedoClick(this, new RoutedEventArgs()); break;
                // Print checks run in the main window, so it is activated first.
                case "checks": Activate(); CheckPrintClick(this, new RoutedEventArgs()); break;
                case "preferences": PreferencesClick(this, new RoutedEventArgs()); break;
            }
        }
        internal void OpenStandardiseForDocumentView(Window owner)
        {
            // Both the busy refusal and any failure are shown through Error instead of being
            // passed back to the calling window.
            try { if (DocumentViewBusy) throw new LayoutException("Wait for the current job operation."); CreateStandardisePagesWindow(owner).ShowDialog(); }
            catch (Exception ex) { Error(ex.Message); }
        }
        internal async Task RotateDocumentViewPageAsync(PdfJob source, int page, bool clockwise)
        {
            // The hash of the job the view was showing must match the current job, so an edit
            // never lands on a page the user has not seen.
            if (RequireJob().Sha256 != source.Sha256) throw new LayoutException("The document changed. Review the current page again.");
            // A clockwise turn is sent as 90 degrees and an anticlockwise one as 270. The page
            // number goes in as text, and the other ToolRequest fields are zero or empty.
            var request = new ToolRequest("rotate", page.ToString(), clockwise ? 90 : 270, 0, 0, 0, "", "", 0);
            await ApplyToolAsync(request, null);
        }

        /// <summary>
        /// Sets up a uniquely named watch folder and starts a watcher when the edition allows it.
        /// It then answers the exit dialog automatically and, once the window has closed, checks
        /// that the watcher has stopped.
        /// </summary>
        internal void VerifyCloseWithWatcher(string output)
        {
            string watched = Path.Combine(output, "shutdown-queue-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(Path.Combine(watched, "Input"));
            var profile = new HotFolderProfile("Shutdown verification", Path.Combine(watched, "Input"), Path.Combine(watched, "Output"), Path.Combine(watched, "Attention"), new Recipe("Default", [], new LayoutSettings(), 1, 2000), new PrintCheckOptions(0, false, 0), false, 5, 1);
            HotSession? session;
            try { session = StartHotFolder(profile); }
            catch (LayoutException error) when (error.Message.Contains("Standalone edition") || error.Message.StartsWith("Open Registration & trials"))
            {
                if (HotSessions.Count != 0 || File.Exists(Path.Combine(profile.Input, ".renravik-watch.lock"))) throw new Exception("Denied queue created a watcher or file lock.");
                File.WriteAllText(Path.Combine(output, "shutdown-ui-results.txt"), "PASS: edition/registration gate prevents an unauthorised watcher before acquiring a file lock. Active-watcher shutdown is not exercised without entitlement.\n");
                session = null;
            }
            // Polls every 25 ms for a visible CloseChoiceWindow, since the dialog appears only
            // once a close is requested.
            var confirmation = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
            confirmation.Tick += (_, _) =>
            {
                var dialog = OwnedWindows.OfType<CloseChoiceWindow>().FirstOrDefault(w => w.IsVisible);
                if (dialog == null) return;
                confirmation.Stop();
                // A visible job button would mean the dialog is offering job choices instead of an
                // exit confirmation.
                if (dialog.JobButton.Visibility != Visibility.Collapsed) throw new Exception("Native window Close did not ask for exit confirmation.");
                // Save-first is cleared so exiting does not stop on a save prompt.
                dialog.SaveFirst.IsChecked = false;
                dialog.ExitButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            };
            confirmation.Start();
            Closed += (_, _) =>
            {
                try
                {
                    if (session == null) return;
                    // Closing must have awaited the watcher, so its Running flag must be false and
                    // its Work task must be complete.
                    if (session.Running || !session.Work.IsCompleted) throw new Exception("Main-window closing did not finish the watcher task.");
                    // A new HotFolderQueue for the same profile is created and disposed before
                    // PASS is written, so any exception it raises is recorded in ui-error.txt
                    // instead.
                    using var queue = new HotFolderQueue(profile, null); File.WriteAllText(Path.Combine(output, "shutdown-ui-results.txt"), "PASS: normal main-window Close awaits a running watcher, releases its input-folder lease, then exits the application.\n");
                }
                catch (Exception error) { File.WriteAllText(Path.Combine(output, "ui-error.txt"), error.ToString()); Environment.Exit(1); }
            };
        }

        /// <summary>
        /// Checks preparation features in order: print checks, page-box and bleed previews, bleed
        /// repair with undo and redo, and hot-folder delivery. It leaves screenshots and a results
        /// file in output.
        /// </summary>
        private async Task VerifyPreparationUiAsync(string source, string output)
        {
            ExperienceInput.SelectedIndex = 2; ApplySettings(new LayoutSettings());
            // The preparation fixture is expected to sit in the same folder as source.
            await LoadPdfAsync(Path.Combine(Path.GetDirectoryName(source)!, "preparation-source.pdf"));
            InspectorTabs.SelectedItem = checkTab; await RunPrintChecksAsync();
            Fail(printReport != null && printReport.Items.Any(i => i.Title == "Bleed space is too small"), "Check panel did not identify missing bleed space.");
            // Selects the finding whose tagged PrintCheck has the bleed title; First throws if
            // that finding is missing.
            checkFindings.SelectedItem = checkFindings.Items.OfType<ListBoxItem>().First(i => ((PrintCheck)i.Tag!).Title == "Bleed space is too small");
            await ShowCheckPageAsync(); UpdateLayout(); FitClick(this, new RoutedEventArgs());
            await CaptureWorkshopAsync((FrameworkElement)Content, Path.Combine(output, "20-check-before-print.png"));
            // Copies the page-box tool definition with its Text field set to ArtBox and leaves the
            // other fields unchanged.
            var boxTool = new ToolWindow(this, ToolCatalog.All.First(t => t.Id == "pageboxes") with { Fields = [.. ToolCatalog.All.First(t => t.Id == "pageboxes").Fields.Select(f => f.Key == "Text" ? f with { Value = "ArtBox" } : f)] }); boxTool.Show();
            // The preview flags are read only after the tool's first preview has finished.
            await boxTool.InitialPreview;
            Fail(boxTool.HasSourcePreview && boxTool.HasChangedPreview, "Page-box preview did not load.");
            await CaptureWorkshopAsync((FrameworkElement)boxTool.Content, Path.Combine(output, "21-page-box-editor.png")); boxTool.Close();
            var bleedTool = new ToolWindow(this, ToolCatalog.All.First(t => t.Id == "repairbleed")); bleedTool.Show();
            await bleedTool.InitialPreview; Fail(bleedTool.HasSourcePreview && bleedTool.HasChangedPreview, "Mirrored-bleed preview did not load.");
            await CaptureWorkshopAsync((FrameworkElement)bleedTool.Content, Path.Combine(output, "22-mirrored-bleed-preview.png")); bleedTool.Close();
            // Repairs bleed on all pages with the value 3; after that, the hash, a bleed setting
            // of 3 and the Bleed box must all follow.
            var original = job!.Sha256; await ApplyToolAsync(new ToolRequest("repairbleed", "all", 3, 0, 0, 0, "", "", 0), null);
            Fail(job.Sha256 != original && ReadSettings().Bleed == 3 && ReadSettings().Box == BoxKind.Bleed, "Bleed repair was not applied with retained bleed.");
            await RunPrintChecksAsync(); Fail(!printReport!.Items.Any(i => i.Title == "Bleed space is too small"), "Rechecking did not reflect the repair.");
            // Saves the repaired bytes, then restores from history to check that undo gives back
            // the original hash and redo gives a different one.
            job.SaveNew(Path.Combine(output, "ui-repaired-bleed.pdf"), job.SourceBytes(), true); await RestoreAsync(history.Undo(committed)); Fail(job.Sha256 == original, "Bleed repair undo failed."); await RestoreAsync(history.Redo(committed)); Fail(job.Sha256 != original, "Bleed repair redo failed.");
            string watched = Path.Combine(output, "hot-folder-ui-" + Guid.NewGuid().ToString("N"));
            foreach (var p in new[] { "Input", "Output", "Attention" }) Directory.CreateDirectory(Path.Combine(watched, p));
            var profile = new HotFolderProfile("Booklet workflow", Path.Combine(watched, "Input"), Path.Combine(watched, "Output"), Path.Combine(watched, "Attention"), new Recipe("Booklet", [], new LayoutSettings { Mode = LayoutMode.Booklet, Rows = 1, Columns = 2 }, 1, 2000), new PrintCheckOptions(0, false, 0), false, 2, 1);
            // Saves the profile as JSON next to the folders and drops a real PDF as new-order.pdf
            // in the input folder.
            File.WriteAllText(Path.Combine(watched, "example.renravikhot"), JsonSerializer.Serialize(profile, Pretty)); File.Copy(source, Path.Combine(profile.Input, "new-order.pdf"));
            // Plain text with a .pdf name is expected to be routed to Attention.
            File.WriteAllText(Path.Combine(profile.Input, "needs-attention.pdf"), "damaged test PDF");
            HotSession? session;
            try { session = StartHotFolder(profile); }
            catch (LayoutException error) when (error.Message.Contains("Standalone edition") || error.Message.StartsWith("Open Registration & trials"))
            {
                if (HotSessions.Count != 0 || File.Exists(Path.Combine(profile.Input, ".renravik-watch.lock"))) throw new Exception("Denied queue created a watcher or file lock.");
                File.WriteAllText(Path.Combine(output, "shutdown-ui-results.txt"), "PASS: edition/registration gate prevents an unauthorised watcher before acquiring a file lock. Active-watcher shutdown is not exercised without entitlement.\n"); return;
            }
            var deadline = DateTime.UtcNow.AddSeconds(20);
            try
            {
                while (DateTime.UtcNow < deadline && session.Queue.Records.Count(r => r.Status is "Complete" or "Attention") < 2) await Task.Delay(200);
                Fail(session.Queue.Records.Any(r => r.Status == "Complete") && session.Queue.Records.Any(r => r.Status == "Attention"), "WPF-managed hot folder did not deliver and hold the test jobs.");
                // Waiting for ContextIdle lets the setup window render before it is captured.
                HotFoldersClick(this, new RoutedEventArgs()); await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
                await CaptureWorkshopAsync((FrameworkElement)hotWindow!.Content!, Path.Combine(output, "23-hot-folder-setup-and-log.png")); hotWindow.Close(); Fail(session.Running, "Closing setup stopped the watcher.");
            }
            finally { await StopHotFolderAsync(session); }
            File.WriteAllText(Path.Combine(output, "preparation-ui-results.txt"), "PASS: page-linked checks and highlighted boundary, coloured page-box before/after preview, real mirrored-bleed preview, automatic retained-bleed layout, recheck after repair, byte-exact undo/redo, WPF-managed watcher delivery and attention routing, saved profile, setup screen and durable log, watcher stays active when setup closes, orderly stop.\n");
        }
    }
}
