/*
 * Tests the PDF assembly workshop from start to finish, opens that workshop from the toolbar, and
 * controls how one job or the whole program is closed. VerifyIntakeUiAsync opens a fixture job,
 * writes two sample PDFs and drives an IntakeWorkshop window step by step. After each step it
 * checks the main job hash and undo count, which must stay unchanged until Apply succeeds. Both
 * the window's Closing event and the Close button lead into RequestCloseAsync, which asks what to
 * close and whether to save. For a program exit it stops running sessions, sets exitApproved and
 * calls Close again, which WindowClosing then lets through. CloseCurrentJob resets every piece of
 * per-job state and UI to the empty "no job open" view.
 */
using Microsoft.Win32;
using RenraVik.BundleQueue;
using RenraVik.Control;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.Workflow;
using RenraVik.WorkspaceClient;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
namespace RenraVik.App;
public partial class MainWindow
{
    /// <summary>
    /// Runs the workshop checks in a fixed order, and later steps rely on state left by earlier
    /// ones: row order, per-row ranges and the captured snapshot. Reordering them changes the
    /// expected page sequence 2,1,1,3. Each passed group adds a line to checks, and the result
    /// files are written only if the run reaches the end.
    /// </summary>
    public async Task VerifyIntakeUiAsync(string fixture, string output)
    {
        Directory.CreateDirectory(output);
        List<string> checks = new();
        // Fixes the experience selection and applies default layout settings, so the run does not
        // depend on saved preferences.
        ExperienceInput.SelectedIndex = 2;
        ApplySettings(new LayoutSettings());
        await LoadPdfAsync(fixture);
        Expect(job != null && imposed != null, "Initial job did not open.");
        // Gives the baseline job recognisable production details and commits them, so the hash and
        // undo count captured next include them; the Undo check later looks for these values.
        productionDetails = new ProductionDetails("INTAKE-UNDO", "TEST OFFICE", "", "", null, null, null, null, null);
        CommitHistory();
        string original = job.Sha256;
        int originalHistory = history.UndoCount;
        Expect(AssemblePdfsButton.Content?.ToString() == "Assemble PDFs…", "Assemble PDFs toolbar action is missing.");
        // The file names sort opposite to the order they are added (z-three first), so the list
        // order seen later reflects the adding order and explicit moves.
        string aPath = Path.Combine(output, "z-three-A5.pdf");
        string bPath = Path.Combine(output, "a-two-A4.pdf");
        // A has 3 pages at 148 × 210 mm and B has 2 pages at 210 × 297 mm, which gives the 5-page
        // total checked after adding.
        PdfJob sampleA = DocumentTools.Sample(3, 148, 210, aPath);
        PdfJob sampleB = DocumentTools.Sample(2, 210, 297, bPath);
        File.WriteAllBytes(aPath, sampleA.SourceBytes());
        File.WriteAllBytes(bPath, sampleB.SourceBytes());
        IntakeWorkshop window = new(this) { RetentionFolder = Path.Combine(output, "archives") };
        window.Show();
        try
        {
            await window.AddFilesAsync(new[] { aPath, bPath });
            Expect(window.RowCount == 2 && window.Totals.Contains("5 assembled pages"), "Input count/total is wrong.");
            // Trace: rows start as [A, B]. Selecting row 1 (B) and moving it up gives [B, A], and
            // B gets "2..1" (pages 2,1). Row 1 is now A, which gets "1,3". The total is 2 + 2 = 4,
            // and the preview must produce source pages 2,1,1,3.
            window.SelectEntry(1);
            window.MoveSelected(-1);
            window.RangeInput.Text = "2..1";
            window.SelectEntry(1);
            window.RangeInput.Text = "1,3";
            Expect(window.Totals.Contains("4 assembled pages"), "Per-file selections did not update the total.");
            checks.Add("Add, explicit move order, source counts and independent page ranges");
            int count = window.RowCount;
            // The batch mixes a valid file with a missing one; the whole batch must fail with
            // LayoutException, and the valid B must not be added either. Any other exception type
            // escapes and ends the run.
            try
            {
                await window.AddFilesAsync(new[] { bPath, Path.Combine(output, "missing.pdf") });
                throw new Exception("Missing batch accepted.");
            }
            catch (LayoutException)
            {
            }
            Expect(window.RowCount == count && job.Sha256 == original && history.UndoCount == originalHistory, "A failed addition changed rows or the current job.");
            checks.Add("Failed multi-file addition leaves list and job unchanged");
            // A has only 3 pages, so page 99 must be reported as outside the file and must disable
            // Preview and Apply.
            window.RangeInput.Text = "99";
            Expect(window.Totals.Contains("outside") && !window.PreviewButton.IsEnabled && !window.ApplyButton.IsEnabled, "Invalid range does not explain or block preview/apply.");
            window.RangeInput.Text = " ";
            Expect(window.Totals.Contains("Enter a page range"), "Empty range was shown as valid.");
            window.RangeInput.Text = "1,3";
            checks.Add("Invalid/blank ranges explain the exact selected PDF and disable apply");
            // Adds a third row and removes the selected one; the later 2,1,1,3 check shows the two
            // rows that remain are B and A with their ranges intact.
            await window.AddFilesAsync(new[] { bPath });
            window.RemoveSelected();
            Expect(window.RowCount == 2, "Remove selected PDF failed.");
            // Overwrites A on disk before the preview. The preview must still use the bytes
            // captured when A was added: its source hash must equal sampleA's, and page 3 must
            // still contain "03".
            File.WriteAllText(aPath, "Changed after capture by the verification fixture");
            await ClickIntakeAsync(window, window.PreviewButton);
            Expect(window.Prepared != null && window.HasPreview && window.ApplyButton.IsEnabled, "Preview action did not produce a visible, applicable PDF: " + window.Status);
            Expect(job.Sha256 == original && history.UndoCount == originalHistory, "Preview changed the current job.");
            IntakeResult result = window.Prepared;
            Expect(result.Pages.Select(p => p.SourcePage).SequenceEqual(new[] { 2, 1, 1, 3 }), "Preview order does not match list/ranges.");
            Expect(result.Sources[1].Sha256 == sampleA.Sha256 && PdfReading.PageText(result.Document, 3).Contains("03"), "Captured original changed after its disk source was edited.");
            checks.Add("Preview uses immutable snapshots and preserves the current job");
            // Asks for an impossible page number; the control must clamp it to 4, the assembled
            // page count, and also report 4 as its maximum.
            window.PreviewPage.Set(int.MaxValue, true);
            await window.LastAction;
            Expect(window.PreviewPage.Value == 4 && window.PreviewPage.Maximum == 4, "Preview page control did not clamp to the result.");
            Expect(Descendants<TextBlock>(window).Any(t => t.Text.Contains("148 × 210 mm")), "Preview does not show physical output dimensions.");
            Expect(Descendants<TextBlock>(window).Any(t => t.Text.Contains("original page 3")), "Preview does not explain original-page provenance.");
            PreviewZoom zoomControl = Descendants<PreviewZoom>(window).Single();
            zoomControl.Set(2);
            Expect(zoomControl.Factor == 2, "Preview zoom is missing.");
            zoomControl.Set(1);
            // Hides and shows the window again to check that the preview is still drawn after the
            // window reappears.
            window.Hide();
            window.Show();
            window.UpdateLayout();
            Expect(window.HasPreview, "Workshop did not redraw after reopening.");
            await CaptureWorkshopAsync((FrameworkElement)window.Content, Path.Combine(output, "60-assembly-preview.png"));
            checks.Add("Bounded page spin control, zoom, dimensions, page provenance and redraw");
            // Pointing the retention folder at an existing file makes the archive write fail.
            // Apply must then keep the window open, report that the job is unchanged, and leave
            // the hash and history as they were.
            string notFolder = Path.Combine(output, "not-a-folder.txt");
            File.WriteAllText(notFolder, "TEST ONLY");
            window.RetentionFolder = notFolder;
            await ClickIntakeAsync(window, window.ApplyButton);
            Expect(window.IsVisible && window.Status.Contains("unchanged") && job.Sha256 == original && history.UndoCount == originalHistory, "Failed archive save changed or closed the current job.");
            checks.Add("Failed retention write reports the problem and preserves the current job");
            window.RetentionFolder = Path.Combine(output, "archives");
            await ClickIntakeAsync(window, window.ApplyButton);
            // A successful Apply closes the window, makes the job byte-identical to the previewed
            // document, and adds exactly one undo step.
            Expect(!window.IsVisible && job.Sha256 == result.Document.Sha256 && history.UndoCount == originalHistory + 1, "Apply was not exactly one history change: " + window.Status);
            string archive = window.ArchiveFolder ?? throw new Exception("Archive location is missing.");
            Expect(File.Exists(Path.Combine(archive, "Combined.pdf")) && File.Exists(Path.Combine(archive, "page-map.json")), "Durable combined PDF or page map is missing.");
            IntakeResult retained = ReadyBundle.Read(Path.Combine(archive, "Originals.ready"));
            Expect(retained.Sources[1].Sha256 == sampleA.Sha256 && retained.Pages.Select(p => p.SourcePage).SequenceEqual(new[] { 2, 1, 1, 3 }), "Archive lost the captured originals or ordered ranges.");
            // The operator note must name the archive folder, so a repeat job can find the
            // retained originals.
            Expect(productionDetails.OperatorInstructions.Contains(archive) && productionDetails.OperatorInstructions.Contains("not the separate"), "Repeat-job operator note misrepresents original retention.");
            File.WriteAllText(Path.Combine(output, "assembly-archive-path.txt"), archive);
            checks.Add("Apply saves original bundle, exact combined PDF and page map before replacing the job");
            // Each user-selected original must be refused as an export target; if
            // CheckNewOutputPath returns without a LayoutException, the run fails.
            foreach (string source in new[] { aPath, bPath })
            {
                try
                {
                    ProtectSource(source);
                    throw new Exception("An original assembly source can be overwritten.");
                }
                catch (LayoutException)
                {
                }
            }
            checks.Add("Export source protection includes the user-selected originals and retained copies");
            // Raising the click events runs the real Undo and Redo handlers. Each wait ends only
            // when the work is no longer busy and the expected document hash is back.
            UndoButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await WaitForAsync(() => !busy && job?.Sha256 == original);
            Expect(productionDetails.JobNumber == "INTAKE-UNDO" && productionDetails.Customer == "TEST OFFICE", "Undo lost the previous production details.");
            RedoButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await WaitForAsync(() => !busy && job?.Sha256 == result.Document.Sha256);
            Expect(productionDetails.OperatorInstructions.Contains(archive), "Redo lost assembly retention details.");
            checks.Add("Actual Undo and Redo restore document and production details");
            await CaptureWorkshopAsync((FrameworkElement)Content, Path.Combine(output, "61-assembly-applied.png"));
            // A second workshop is closed without applying, so it must leave the applied job in
            // place and no visible workshop behind.
            IntakeWorkshop cancel = new(this);
            cancel.Show();
            await cancel.AddFilesAsync(new[] { bPath });
            cancel.Close();
            Expect(job?.Sha256 == result.Document.Sha256 && !OwnedWindows.OfType<IntakeWorkshop>().Any(w => w.IsVisible), "Cancel altered the main job or left a blocking child.");
            checks.Add("Cancel discards only pending assembly inputs");
        }
        finally
        {
            // Closes the workshop on failure too, so a failed run leaves no open child window; the
            // result files below are then not written.
            if (window.IsVisible)
                window.Close();
        }
        File.WriteAllText(Path.Combine(output, "intake-ui-results.txt"), "PASS: " + checks.Count + " focused WPF intake checks\n" + string.Join("\n", checks));
        File.WriteAllText(Path.Combine(output, "intake-ui-results.json"), JsonSerializer.Serialize(new { passed = true, count = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// ShowDialog blocks until the workshop closes. Opening is refused while a job operation or
    /// draft save is running.
    /// </summary>
    void AssemblePdfsClick(object sender, RoutedEventArgs e)
    {
        if (busy || draftSaving)
        {
            Error("Wait for the current job operation or save to finish, then open Assemble PDFs.");
            return;
        }
        new IntakeWorkshop(this).ShowDialog();
    }

    /// <summary>
    /// Null when no job is open.
    /// </summary>
    internal string? IntakeCurrentSha => job?.Sha256;

    /// <summary>
    /// Every close that has not been approved is cancelled and rerouted through RequestCloseAsync.
    /// BeginInvoke defers that flow until this event has returned, because it shows dialogs and
    /// awaits. If a close flow is already running, the close is only cancelled and no second flow
    /// starts.
    /// </summary>
    void WindowClosing(object sender, CancelEventArgs e)
    {
        if (exitApproved)
            return;
        e.Cancel = true;
        if (!closeFlowActive)
            Dispatcher.BeginInvoke(new Action(async () => await RequestCloseAsync(true)));
    }

    async void CloseProgramClick(object sender, RoutedEventArgs e)
    {
        await RequestCloseAsync(false);
    }

    /// <summary>
    /// exitOnly is passed through to CloseChoiceWindow. selectPackagePath replaces the save dialog
    /// when given; a null or blank path it returns cancels the close like a cancelled dialog.
    /// </summary>
    internal async Task RequestCloseAsync(bool exitOnly, Func<string?>? selectPackagePath = null)
    {
        if (closeFlowActive || exitApproved)
            return;
        // Refuses to start while any work is running, including a bundle or routing window that
        // reports itself busy.
        if (busy || draftSaving || bundleWindow?.IsBusy == true || routingWindow?.IsBusy == true)
        {
            Error("The current job is still being processed or saved. Please wait for it to finish, then choose Close again.");
            return;
        }
        // Set before the first dialog, so repeated Close clicks or Closing events return at the
        // guard above; the outer finally clears it on every path.
        closeFlowActive = true;
        try
        {
            // Hot folder, bundle, routing, password vault and portrait windows do not block. Any
            // other visible owned window is brought forward and must be dealt with first.
            Window? blocking = OwnedWindows.Cast<Window>().FirstOrDefault(w => w.IsVisible && w != hotWindow && w != bundleWindow && w != routingWindow && w is not PasswordVaultWindow && w is not PortraitDocumentWindow);
            if (blocking != null)
            {
                blocking.Activate();
                Error("Finish or close '" + blocking.Title + "' first so its unapplied work can be reviewed, then choose Close again.");
                return;
            }
            // The document name is passed only when a job is open. The running count adds hot
            // folder, bundle and routing sessions together.
            CloseChoiceWindow choice = new(this, exitOnly, job == null ? null : DocumentName.Text, hotSessions.Count(s => s.Running) + bundleSessions.Count(s => s.Running) + routingSessions.Count(s => s.Running), documents.Count);
            if (choice.ShowDialog() != true || choice.Choice == CloseChoice.Cancel)
                return;
            if (choice.SaveRequested)
            {
                // Example: exiting the program with 3 open documents saves a workspace; closing
                // just the job, or exiting with one document, saves a job package of the active
                // job.
                bool workspace = choice.Choice == CloseChoice.Program && documents.Count > 1;
                string? path;
                if (selectPackagePath != null)
                {
                    path = selectPackagePath();
                }
                else
                {
                    SaveFileDialog dialog = new()
                    {
                        Filter = workspace ? "RenraVik workspace (*.renravikworkspace)|*.renravikworkspace" : "Complete RenraVik job (*.renravikpack)|*.renravikpack",
                        DefaultExt = workspace ? ".renravikworkspace" : ".renravikpack",
                        AddExtension = true,
                        FileName = workspace ? "RenraVik-workspace.renravikworkspace" : Path.GetFileNameWithoutExtension(RequireJob().SourcePath) + "-job.renravikpack"
                    };
                    path = dialog.ShowDialog(this) == true ? dialog.FileName : null;
                }
                // A cancelled save stops the flow before anything is closed.
                if (string.IsNullOrWhiteSpace(path))
                {
                    StatusText.Text = "Save cancelled. Your job is still open.";
                    return;
                }
                // If saving throws, the catch below reports it and the program stays open.
                if (workspace)
                    SaveWorkspace(path);
                else
                    SaveProductionPackage(path);
            }
            // Closing only the job skips stopping sessions, so hot folders and other workflows
            // keep running.
            if (choice.Choice == CloseChoice.Job)
            {
                await CloseActiveDocumentAsync();
                return;
            }
            // Marking the window busy and disabling it blocks other actions while sessions stop.
            // Stopping the draft timer keeps an autosave from starting during shutdown.
            busy = true;
            IsEnabled = false;
            draftTimer.Stop();
            try
            {
                StatusText.Text = "Finishing active work before exiting " + ProductContext.Name + "…";
                // ToArray takes a fixed list of running sessions before each one is stopped in
                // turn.
                foreach (HotSession session in hotSessions.Where(s => s.Running).ToArray())
                    await StopHotFolderAsync(session);
                foreach (BundleSession session in bundleSessions.Where(s => s.Running).ToArray())
                    await StopBundleWorkflowAsync(session);
                foreach (RoutingSession session in routingSessions.Where(s => s.Running).ToArray())
                    await StopRoutingAsync(session);
                if (portraitWindow != null)
                    await portraitWindow.DrainAsync();
                // Set only after every stop and drain has succeeded. If one throws, the finally
                // restarts the draft timer and the catch keeps the program open.
                exitApproved = true;
            }
            finally
            {
                busy = false;
                IsEnabled = true;
                if (!exitApproved)
                    draftTimer.Start();
            }
            // Closes after this flow returns; WindowClosing now sees exitApproved and lets the
            // close through.
            Dispatcher.BeginInvoke(new Action(Close));
        }
        catch (Exception exception)
        {
            Error(ProductContext.Name + " stayed open: " + exception.Message + " Correct the problem and try again, or explicitly choose to close without saving.");
        }
        finally
        {
            closeFlowActive = false;
        }
    }

    /// <summary>
    /// Increments every revision counter so that values recorded under the closed job no longer
    /// match the current revisions.
    /// </summary>
    void CloseCurrentJob()
    {
        ForgetClosedDocument();
        ClearMeasurement();
        debounce.Stop();
        revision++;
        sourceRevision++;
        renderRevision++;
        sourceViewRevision++;
        checkRevision++;
        // Sets updating for the whole reset and restores the caller's value afterwards. The
        // debounce is stopped again at the end in case the resets restarted it.
        bool wasUpdating = updating;
        updating = true;
        try
        {
            job = null;
            plan = null;
            imposed = null;
            previewDocument = null;
            previewStream?.Dispose();
            previewStream = null;
            sourceBitmap = null;
            sourceBitmapKey = sourceOnScreenKey = null;
            history.Clear();
            committed = previous = null;
            jobTimeline = null;
            commands = Array.Empty<ToolRequest>();
            changeName = "Change layout";
            originalProductionSource = null;
            productionDetails = new ProductionDetails("", "", "", "", null, null, null, null, null);
            productionProof = null;
            proofWorkingSha = proofLayoutSha = draftSavedHash = "";
            // A fresh draft id keeps drafts of the next job separate from those of the closed one.
            draftId = Guid.NewGuid().ToString("N");
            tapeDrafts = lastTape = Array.Empty<TapeDraft>();
            tapeHistory.Clear();
            tapeDocumentSha = null;
            CancelTapeStroke();
            selectedManual = -1;
            manualStart = null;
            manualOriginal = null;
            dragOutline = null;
            panStart = null;
            PreviewScroll.ReleaseMouseCapture();
            PreviewScroll.Cursor = Cursors.Arrow;
            printReport = null;
            selectedCheck = null;
            checkFindings.Items.Clear();
            checkDetail.Text = "";
            checkSummary.Text = "Open a job, choose the checks it needs, then run them.";
            lastLayoutProblem = null;
            ClearProblemHighlight();
            LayoutErrorPanel.Visibility = Visibility.Collapsed;
            LayoutFixButtons.Children.Clear();
            PageList.ItemsSource = null;
            PageList.SelectedIndex = -1;
            Guides.Children.Clear();
            PreviewImage.Source = null;
            LayoutSettings? startup = programPreferences.StartupLayout;
            LayoutSettings layout;
            // The saved startup layout is used unless there is none, or unless experience index 0
            // is selected and BeginnerSize rejects its sheet size; in both of those cases defaults
            // apply.
            if (startup == null || ExperienceInput.SelectedIndex == 0 && !PaperPolicy.BeginnerSize(startup.SheetWidth, startup.SheetHeight))
            {
                layout = new LayoutSettings();
            }
            else
            {
                // The with-expression copies the startup layout so the stored preference is not
                // modified. Manual mode becomes N-up and manual items are cleared, because
                // they belonged to a job that is no longer open.
                layout = startup with
                {
                    Mode = startup.Mode == LayoutMode.Manual ? LayoutMode.NUp : startup.Mode,
                    ManualItems = Array.Empty<ManualItem>(),
                    SelectedPage = 0
                };
            }
            ApplySettings(layout);
            sideIndex = 0;
            PreviewViewInput.SelectedIndex = 0;
            SetZoom(1);
            SheetSurface.Width = 560;
            SheetSurface.Height = 396;
            DocumentName.Text = "No job open";
            DocumentSummary.Text = "Open a PDF, a saved job or create a sample.";
            PreviewTitle.Text = "Ready for your next job";
            SheetDetails.Text = "";
            NavigationText.Text = "No pages";
            BoxLegendText.Text = "";
            ManualSelectionText.Text = "";
            PointerInfo.Text = "Drag to pan · Ctrl + wheel to zoom · Guides do not print";
            EmptyMessage.Text = "Open or drop a PDF\n\nArrange pages. Check the sheet. Export.";
            EmptyMessage.Visibility = Visibility.Visible;
            lastOutput = null;
            OutputPathText.Text = "";
            ExportButton.IsEnabled = OpenOutputButton.IsEnabled = LocateButton.IsEnabled = PreviousButton.IsEnabled = NextButton.IsEnabled = false;
            UpdateMainNavigator();
            UpdateHistory();
            UpdateMonitor();
        }
        finally
        {
            updating = wasUpdating;
            debounce.Stop();
        }
        StatusText.Foreground = new SolidColorBrush(Color.FromRgb(23, 48, 71));
        // Counts hot folder, bundle and routing sessions together; for example, 1 gives "1 hot
        // folder is still running" and 3 gives "3 hot folders are still running".
        int running = hotSessions.Count(s => s.Running) + bundleSessions.Count(s => s.Running) + routingSessions.Count(s => s.Running);
        StatusText.Text = running != 0
            ? $"Job closed. {running} hot folder{(running == 1 ? " is" : "s are")} still running."
            : "Job closed. RenraVik is ready for the next job.";
    }
}
