/*
 * Drives the main window through the whole lifecycle of one job. It loads a fixture, edits and
 * checks it to get a working hash and an Undo history, then checks that the task guide shows
 * product-specific tasks, enables their tools and redraws. With a hot-folder session running, it
 * calls RequestCloseAsync with each close choice and failing save. After each refusal it asserts
 * that the job hash, the queue and Undo are unchanged. A full save-before-close must then clear
 * all job state while the queue keeps running, and the package must reopen intact. It ends by
 * closing without saving, stopping the queue and a faulted session, and loading the next job.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow
{
    public async Task VerifyLifecycleUiAsync(string fixture, string output)
    {
        // Resetting settings before loading makes the loaded hash comparable with the reload at
        // the end, which repeats the same two steps.
        Directory.CreateDirectory(output); ExperienceInput.SelectedIndex = 2; ApplySettings(new()); await LoadPdfAsync(fixture);
        // layout is kept so valid fields can be restored after the invalid-field test.
        var original = RequireJob(); var layout = CurrentLayout();
        // Quantity 250 and the customer value are checked again in the saved package manifest.
        productionDetails = new("CLOSE-TEST", "TEST OFFICE", "", "", null, null, new(250, 1, 0, 3f, 0, .01m, .05m, 0, 0, 20m, 10f, 0, 0, 0, "GBP"), null, null);
        LoadCheckOptions(new() { Selected = ["Fonts", "Images / DPI"] });
        await ApplyToolAsync(new("text", "all", 10, 10, 0, 0, "CLOSE TEST", "", 10), null);
        // working is the hash of the edited job. Every path that does not close the job must leave
        // it at exactly this value.
        await RunPrintChecksAsync(); string working = RequireJob().Sha256;
        var guide = BuildTaskGuideWindow(); guide.Show(); guide.UpdateLayout();
        var tasks = Descendants<ListBox>(guide).Single(l => l.Name == "TaskList");
        // Exactly five tasks, all in the "Office documents" group when ProductContext.IsOffice is
        // true and none in it otherwise.
        Check(tasks.Items.Count == 5 && tasks.Items.OfType<ListBoxItem>().All(item =>
            item.Tag is GuidedTask task && (ProductContext.IsOffice ? task.Group == "Office documents" : task.Group != "Office documents")), "Task guide is incomplete.");
        for (int taskIndex = 0; taskIndex < tasks.Items.Count; taskIndex++)
        {
            tasks.SelectedIndex = taskIndex; guide.UpdateLayout();
            // Tool buttons are the ones with a string Tag. With a job loaded, every one must be
            // enabled for every task.
            Check(Descendants<Button>(guide).Where(b => b.Tag is string).All(b => b.IsEnabled),
                "A loaded-job task cannot open its tool.");
            // Exactly one "1." step line means the steps were replaced for the selected task and
            // not added to the previous ones.
            Check(Descendants<TextBlock>(guide).Count(t => t.Text.StartsWith("1.")) == 1, "Task steps did not update.");
        }
        tasks.SelectedIndex = 0;
        await CaptureWorkshopAsync((FrameworkElement)guide.Content, Path.Combine(output, "50-office-task-guide.png"));
        // Hiding and showing again must still render the step list.
        guide.Hide(); guide.Show(); guide.UpdateLayout(); Check(Descendants<TextBlock>(guide).Any(t => t.Text.StartsWith("1.")), "Task guide failed to redraw.");
        guide.Close();

        // A GUID-named folder keeps repeated runs from sharing queue folders.
        string queue = Path.Combine(output, "close-queue-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(Path.Combine(queue, "Input"));
        var profile = new HotFolderProfile("Close job test", Path.Combine(queue, "Input"), Path.Combine(queue, "Output"), Path.Combine(queue, "Attention"), new("Default", [], new(), 1, 2000), new(), false, 5, 1);
        var session = StartHotFolder(profile);
        // Answers the close prompt with decision and the save flag through the close checks'
        // dialog step, capturing the prompt first when a file name is given.
        async Task CloseWithChoiceAsync(CloseChoice decision, bool save, Func<string?>? path, bool exit, string? capture)
            => await new CloseChecks { owner = this, output = output }.Choose(decision, save, path!, exit, capture!);
        await CloseWithChoiceAsync(CloseChoice.Cancel, false, null, false, "51-close-choice.png");
        Check(job?.Sha256 == working && session.Running && history.UndoCount > 0, "Cancel changed the job, queue or Undo history.");
        await CloseWithChoiceAsync(CloseChoice.Cancel, false, null, true, "52-exit-confirmation.png");
        // An exit that is cancelled leaves the window visible, exit unapproved and the queue
        // running.
        Check(IsVisible && !exitApproved && session.Running, "Cancelled exit stopped RenraVik or its queue.");
        // A path provider that returns null stands for a cancelled save prompt, and the job must
        // stay loaded.
        await CloseWithChoiceAsync(CloseChoice.Job, true, () => null, false, null);
        Check(job?.Sha256 == working && session.Running, "Cancelling save closed the job.");
        // 2000 in the left field makes the current layout invalid. The save must refuse, without
        // writing the file or falling back to the last valid layout, and the status must explain
        // that RenraVik stayed open.
        string failedPath = Path.Combine(output, "must-not-save-invalid.renravikpack"); LeftInput.Text = "2000"; await RefreshPreviewAsync();
        await CloseWithChoiceAsync(CloseChoice.Job, true, () => failedPath, false, null);
        Check(job?.Sha256 == working && !File.Exists(failedPath) && StatusText.Text.StartsWith("RenraVik stayed open", StringComparison.Ordinal),
            "Invalid current fields were silently replaced by an older saved layout.");
        ApplySettings(layout); await RefreshPreviewAsync();
        // The path points into a "failed-write" folder that is never created here, so the write is
        // expected to fail while the job and the queue stay as they were.
        await CloseWithChoiceAsync(CloseChoice.Job, true, () => Path.Combine(output, "failed-write", ".", "x"), false, null);
        Check(job?.Sha256 == working && session.Running, "Failed save closed the job or stopped the queue.");
        var unapplied = new Window { Owner = this, Title = "Unapplied tool edits" }; unapplied.Content = new TextBox { Text = "Keep this work" };
        // An open owned modeless window must block the close without raising a CloseChoiceWindow.
        unapplied.Show(); await RequestCloseAsync(false, null);
        Check(job?.Sha256 == working && unapplied.IsVisible && !OwnedWindows.OfType<CloseChoiceWindow>().Any(), "Closing discarded a modeless tool's unapplied edits."); unapplied.Close();
        // Setting busy stands for an operation in progress, and closing must not drop the job
        // while it is set.
        busy = true; await RequestCloseAsync(false, null); busy = false; Check(job?.Sha256 == working, "Closing discarded an active document operation.");
        byte[] proof = DeliveryPdf.Information("TEST PROOF", "Lifecycle verification only");
        // The proof and the approval are recorded so the package check below can find them in the
        // saved file.
        CaptureProductionProof(RequireJob(), CurrentLayout(), proof, "TEST ONLY"); RecordProductionApproval("TEST OFFICE", "TEST ONLY");
        string package = Path.Combine(output, "closed-job.renravikpack");
        await CloseWithChoiceAsync(CloseChoice.Job, true, () => package, false, null);
        // After a completed close, every job snapshot, Undo stack, preview, report and export
        // control must be empty or disabled.
        Check(job is null && originalProductionSource is null && productionProof is null && committed is null && previous is null, "Closed job retained document/proof snapshots.");
        Check(history.UndoCount == 0 && history.RedoCount == 0 && commands.Length == 0 && tapeHistory.UndoCount == 0, "Closed job retained Undo/commands.");
        Check(PreviewImage.Source is null && PageList.ItemsSource is null && printReport is null && !ExportButton.IsEnabled && !mainNavigator.IsEnabled,
            "Closed job left stale preview, checks or export enabled.");
        // Closing the job must leave the hot-folder session running with its work unfinished.
        Check(session.Running && !session.Work.IsCompleted, "Closing a job stopped a queue.");
        // Undo runs right after the close, and the cleared history must not bring the job back.
        UndoClick(this, new());
        Check(job is null, "Undo resurrected a closed job.");
        var saved = ProductionPackage.Open(package, true);
        // The package must hold both the original and the working PDF, plus the costs, the
        // customer, the approved proof and the approval.
        Check(saved.Working.Sha256 == working && saved.Original?.Sha256 == original.Sha256 && saved.Manifest.Details.Costs?.Quantity == 250 && saved.Manifest.Details.Customer == "TEST OFFICE"
              && saved.ApprovedProof is not null && saved.Manifest.Details.Approval is not null, "Save-before-close lost production/approval/artwork data.");
        await CaptureWorkshopAsync((FrameworkElement)Content, Path.Combine(output, "53-job-closed-queue-running.png"));
        // Cancelling with no job loaded must also leave the queue alone.
        await CloseWithChoiceAsync(CloseChoice.Cancel, false, null, false, null);
        Check(job is null && session.Running, "Empty-workspace cancel affected a queue.");
        await OpenProductionPackage(package);
        // Reopening must restore the approval state and the same check selections that the
        // manifest stored.
        Check(job?.Sha256 == working && ApprovalCurrent && ReadCheckOptions().Selected.SequenceEqual(saved.Manifest.Details.Checks.Selected),
            "Closed package did not reopen with approval and check selections.");
        await CloseWithChoiceAsync(CloseChoice.Job, false, null, false, null);
        Check(job is null && session.Running, "Explicit close without saving failed.");
        await StopHotFolderAsync(session);
        // A session whose Work has already faulted: StopHotFolderAsync must pass the IOException
        // on and still leave the session stopped.
        var failedSession = new HotSession(new(profile, null), new CancellationTokenSource()) { Work = Task.FromException(new IOException("TEST queue failure")) };
        bool failureReported = false; try { await StopHotFolderAsync(failedSession); } catch (IOException) { failureReported = true; }
        Check(failureReported && !failedSession.Running, "Faulted queue was not stopped/reported.");
        // Builds a queue and disposes it straight away without starting it.
        using (new HotFolderQueue(profile, null)) { }
        ApplySettings(new()); await LoadPdfAsync(fixture);
        // After the same settings reset and reload, the job must match the hash of the first load
        // and have a preview and export again.
        Check(PreviewImage.Source is not null && ExportButton.IsEnabled && job?.Sha256 == original.Sha256, "Opening the next job failed after closing.");
        File.WriteAllText(Path.Combine(output, "lifecycle-ui-results.txt"), "PASS: task guide renders five product-specific tasks and redraws; close/exit dialogs default to Keep working; cancel preserves job and hot folders; save cancellation, invalid current layout and failed write retain job; unapplied tool/active-operation guards; complete save-before-close retains original, working PDF, proof, approval, costs and checks; close clears previews, report, output and Undo history; queue survives job close; saved package reopens; next PDF loads.\n");
    }
}
