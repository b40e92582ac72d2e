/*
 * Builds and runs processing sequences. The draft step list and the final layout come from the
 * open document, a sequence file or an imposed PDF. The draft is then edited and reordered in
 * place, and saved or played through ProductRecipes.Play on the current job or on each PDF of a
 * batch. Editing methods change the shared draft and pass Refresh the index to select, while save and
 * play first build a recipe through BuildRecipe. The other nested classes support automated interface
 * checks: Check records a label only on success and throws otherwise, and the drain helpers poll a
 * window or flag against a deadline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    private sealed partial class SequenceEditor
    {
        /// <summary>
        /// Replaces the draft with the open document's commands, minus sheet-edits-v1 entries, and
        /// snapshots the sheet settings as the final layout; Refresh is given -1 instead of a list
        /// position.
        /// </summary>
        internal Task CaptureCurrent()
        {
            // ToList builds a new list, so later draft edits never change owner.commands itself.
            draft = owner.commands.Where(c => c.Kind != "sheet-edits-v1").ToList();
            layout = owner.ReadSettings();
            Refresh(-1);
            status.Text = "Captured the current command list and sheet settings.";
            return Task.CompletedTask;
        }

        internal Task ImportSequence()
        {
            var dialog = new OpenFileDialog { Filter = "RenraVik sequence (*.renravikseq)|*.renravikseq|JSON (*.json)|*.json" };
            // Anything but true from ShowDialog, which covers both cancel and null, leaves the
            // draft untouched.
            if (dialog.ShowDialog(window) == true) { LoadAndReport(RecipeFiles.Read(dialog.FileName)); }
            return Task.CompletedTask;
        }

        internal Task RecordFromImposedPdf()
        {
            var dialog = new OpenFileDialog { Filter = "RenraVik imposed PDF (*.pdf)|*.pdf" };
            if (dialog.ShowDialog(window) == true)
            {
                // The recipe name is the file name without extension, so job-42.pdf gives job-42;
                // steps and layout come from the layout information read out of that PDF.
                LoadAndReport(RecipeFiles.FromLayoutInformation(Path.GetFileNameWithoutExtension(dialog.FileName), PdfJob.Open(dialog.FileName).LayoutInformation()));
                status.Text = "Loaded complete recorded commands and layout from the example PDF. Play on an original source PDF.";
            }
            return Task.CompletedTask;
        }

        internal Task SaveSequence()
        {
            // The recipe is built before the dialog opens, so it reflects the draft as it stood
            // when saving began.
            var recipe = BuildRecipe();
            var dialog = new SaveFileDialog { Filter = "RenraVik sequence (*.renravikseq)|*.renravikseq", FileName = "My-sequence.renravikseq" };
            // ProtectSource runs on the target path before the write, and the status changes only
            // after a confirmed dialog.
            if (dialog.ShowDialog(window) == true) { owner.ProtectSource(dialog.FileName); RecipeFiles.Save(dialog.FileName, recipe); status.Text = "Complete sequence saved."; }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Plays on a background task, then updates the shared document state: the played job
        /// replaces owner.job, the non-sheet-edits steps are appended to the command list, and each
        /// step file is added to protectedSources.
        /// </summary>
        internal async Task PlayOnCurrentFileAsync()
        {
            var recipe = BuildRecipe();
            var input = owner.RequireJob();
            status.Text = "Playing sequence…";
            var played = await Task.Run(() => ProductRecipes.Play(input, recipe));
            owner.changeName = "Play sequence: " + recipe.Name;
            owner.job = played;
            owner.commands = owner.commands.Concat(recipe.Steps.Where(c => c.Kind != "sheet-edits-v1")).ToArray();
            // GetFullPath resolves a relative step file against the current directory, so the
            // stored entry depends on that directory at playback time.
            foreach (var step in recipe.Steps) { if (!string.IsNullOrWhiteSpace(step.File)) { owner.protectedSources.Add(Path.GetFullPath(step.File)); } }
            // Layout settings are applied only outside office mode; in office mode the job is
            // displayed with the settings already in place.
            if (!ProductContext.IsOffice) { owner.ApplySettings(recipe.Layout); }
            await owner.DisplayJobAsync();
            status.Text = "Sequence complete. Undo reverses the complete playback.";
        }

        /// <summary>
        /// Nothing runs unless both dialogs are confirmed. Each file is handled on its own, and a
        /// failure adds "name: message" to the report while the loop goes on.
        /// </summary>
        internal async Task ProcessBatchAsync()
        {
            var recipe = BuildRecipe();
            var choose = new OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf", Multiselect = true };
            if (choose.ShowDialog(window) != true) { return; }
            var destination = new OpenFolderDialog { Title = "Output folder for new batch PDFs" };
            if (destination.ShowDialog(window) != true) { return; }
            int succeeded = 0; var failed = new List<string>();
            foreach (var file in choose.FileNames)
            {
                try
                {
                    status.Text = "Processing " + Path.GetFileName(file);
                    var bytes = await Task.Run(() =>
                    {
                        // Outside office mode the played pages are imposed with the recipe layout
                        // and exported with the recipe steps; in office mode the unimposed source
                        // bytes are used.
                        var batchJob = ProductRecipes.Play(PdfJob.Open(file), recipe);
                        return ProductContext.IsOffice
                            ? batchJob.SourceBytes()
                            : batchJob.Export(Imposer.Create(batchJob.Pages, recipe.Layout), editingCommands: recipe.Steps);
                    });
                    // Eight hex characters from a fresh GUID keep names distinct, so flyer.pdf
                    // becomes something like flyer-batch-1a2b3c4d.pdf.
                    var target = Path.Combine(destination.FolderName,
                        Path.GetFileNameWithoutExtension(file) + "-batch-" + Guid.NewGuid().ToString("N")[..8] + ".pdf");
                    owner.ProtectSource(target);
                    // The write goes through the open job's SaveNew, not through batchJob.
                    owner.RequireJob().SaveNew(target, bytes);
                    succeeded++;
                }
                catch (Exception ex) { failed.Add(Path.GetFileName(file) + ": " + ex.Message); }
            }
            // With two files and one failure the text reads "Batch finished: 1 succeeded, 1
            // failed." followed by one line per failure.
            status.Text = $"Batch finished: {succeeded} succeeded, {failed.Count} failed.\n" + string.Join('\n', failed);
        }

        /// <summary>
        /// Only a selected ToolSpec adds a step. The request starts as ToolRequest(spec.Id, "all")
        /// and is seeded with every field value before the editor opens. A null edit result adds
        /// nothing, and a new step goes to the end.
        /// </summary>
        internal Task AddStep()
        {
            if (add.SelectedItem is not ToolSpec spec) { return Task.CompletedTask; }
            var request = new ToolRequest(spec.Id, "all");
            // SetStepValue returns a request, so each result is reassigned and carried into the
            // next field.
            foreach (var field in spec.Fields) { request = SetStepValue(request, field.Key, field.Value); }
            var edited = owner.EditSequenceStep(window, request);
            if (edited is not null) { draft.Add(edited); Refresh(draft.Count - 1); }
            return Task.CompletedTask;
        }

        internal Task EditStep()
        {
            var i = list.SelectedIndex;
            // SelectedIndex is -1 when nothing is selected, so the guard skips; an accepted edit
            // replaces the step in the same position.
            if (i >= 0) { var edited = owner.EditSequenceStep(window, draft[i]); if (edited is not null) { draft[i] = edited; Refresh(i); } }
            return Task.CompletedTask;
        }

        internal Task MoveUp()
        {
            var i = list.SelectedIndex;
            // The guard skips the first row. Selecting row 2 swaps rows 1 and 2 and passes 1 to
            // Refresh, so the moved step stays selected.
            if (i > 0) { (draft[i - 1], draft[i]) = (draft[i], draft[i - 1]); Refresh(i - 1); }
            return Task.CompletedTask;
        }

        internal Task MoveDown()
        {
            var i = list.SelectedIndex;
            // The upper bound keeps the last row in place; with three steps only rows 0 and 1 can
            // move down.
            if (i >= 0 && i < draft.Count - 1) { (draft[i + 1], draft[i]) = (draft[i], draft[i + 1]); Refresh(i + 1); }
            return Task.CompletedTask;
        }

        internal Task Remove()
        {
            var i = list.SelectedIndex;
            // The same index goes to Refresh after removal, so removing the last row passes an index
            // equal to the new Count.
            if (i >= 0) { draft.RemoveAt(i); Refresh(i); }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Only the final layout is replaced; the draft steps stay as they were and the current
        /// selection is passed back to Refresh.
        /// </summary>
        internal Task EditFinalSettings()
        {
            layout = owner.ReadSettings();
            Refresh(list.SelectedIndex);
            status.Text = "Final sheet settings updated from the main Layout panel.";
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Check and ExpectRejectedAsync append their message to checks only on success and otherwise
    /// throw InvalidOperationException with that message, so checks lists the passed checks in
    /// order.
    /// </summary>
    private sealed class WorkshopChecks
    {
        public List<string> checks;
        public MainWindow owner;
        public string path;
        internal void Check(bool ok, string message) { if (!ok) { throw new InvalidOperationException(message); } checks.Add(message); }
        internal async Task ExpectRejectedAsync(Func<Task> action, string message)
        {
            // Only LayoutException counts as the expected rejection; other exceptions propagate,
            // and a normal completion fails the check.
            try { await action(); }
            catch (RenraVik.Core.LayoutException) { checks.Add(message); return; }
            throw new InvalidOperationException(message);
        }
        /// <summary>
        /// Polls owner.busy every 20 ms for up to 30 seconds, then yields at ContextIdle so that
        /// queued dispatcher work of higher priority runs before the caller continues.
        /// </summary>
        internal async Task DrainAsync()
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            while (owner.busy && DateTime.UtcNow < until) { await Task.Delay(20); }
            if (owner.busy) { throw new InvalidOperationException("The shared document operation did not drain."); }
            await System.Windows.Threading.Dispatcher.Yield(DispatcherPriority.ContextIdle);
        }
    }

    private sealed class DrawPageCheck
    {
        public DrawPageWindow window;
        public WorkshopChecks context;
        /// <summary>
        /// Saves the draw window's settings to the path held by the shared WorkshopChecks context.
        /// </summary>
        internal Task SaveDrawSettings() { window.SaveSettings(context.path); return Task.CompletedTask; }
    }

    private sealed partial class EasyProductionCheck
    {
        public List<string> checks;
        public EasyProductionItemWindow editor;
        public MainWindow owner;
        public string output;
        public Exception dialogError;
        public EasyProductionWindow window;
        public RenraVik.Core.EasyProductionSetup read;
        /// <summary>
        /// Fails with a plain Exception rather than InvalidOperationException.
        /// </summary>
        internal void Check(bool yes, string what) { if (!yes) { throw new Exception(what); } checks.Add(what); }
        /// <summary>
        /// Being async void, this cannot be awaited, so every failure is caught, stored in
        /// dialogError and followed by closing the editor; the caller reads dialogError afterwards.
        /// </summary>
        internal async void FillSimpleItem()
        {
            try
            {
                InputAfterLabel<TextBox>(editor, "Finished quantity · NCR: complete sets").Text = "4";
                InputAfterLabel<TextBox>(editor, "Maximum positions for this series (4 splits 1,000 into four 250 piles)").Text = "2";
                InputAfterLabel<ComboBox>(editor, "Parts per complete set").SelectedIndex = 3;
                InputAfterLabel<ComboBox>(editor, "Finish as").SelectedIndex = 0;
                InputAfterLabel<ComboBox>(editor, "Pre-collated stock and output stack").SelectedIndex = 1;
                // Single throws unless exactly one CheckBox shows this exact text.
                LogicalDescendants(editor).OfType<CheckBox>().Single(x => x.Content?.ToString() == "Stock is suitable for this digital printer").IsChecked = true;
                await owner.CaptureWorkshopAsync((FrameworkElement)editor.Content, Path.Combine(output, "01-simple-artwork.png"));
                // Switches the editor's only TabControl to its third tab before the second
                // capture.
                LogicalDescendants(editor).OfType<TabControl>().Single().SelectedIndex = 2;
                await owner.CaptureWorkshopAsync((FrameworkElement)editor.Content, Path.Combine(output, "02-five-part-editor.png"));
                ClickLabelled(editor, "Use this job");
                // A null Result after the click means the item was not accepted.
                if (editor.Result is null) { throw new Exception("Simple item was not accepted."); }
            }
            catch (Exception error) { dialogError = error; editor.Close(); }
        }
        /// <summary>
        /// Exports the window's Store with the setup held in read into a kit subfolder of output.
        /// </summary>
        internal void ExportKit() => RenraVik.Pdf.EasyProductionFiles.Export(window.Store, read, Path.Combine(output, "kit"));
    }

    private sealed class CredentialsPhaseCloser
    {
        public string phase;
        public AutomationCredentialsWindow window;
        /// <summary>
        /// The window closes only when the reported phase matches; Dispatcher.Invoke runs the close
        /// on the window's own thread, so callers on other threads can use it.
        /// </summary>
        internal void CloseAt(string p) { if (p == phase) { window.Dispatcher.Invoke(window.Close); } }
    }

    private sealed class FinishingChecks
    {
        public List<string> checks;
        public FinishingRehearsalWindow viewer;
        public string evidence;
        public FinishingRehearsalWindow staleViewer;
        internal void Check(bool condition, string label) { if (!condition) { throw new InvalidOperationException(label); } checks.Add(label); }
        /// <summary>
        /// Both LayoutException and IOException count as the expected rejection; other exceptions
        /// propagate, and no exception fails the check.
        /// </summary>
        internal void ExpectRejected(Action action, string label) { try { action(); } catch (Exception error) when (error is LayoutException || error is IOException) { checks.Add(label); return; } throw new InvalidOperationException(label); }
        /// <summary>
        /// Close is skipped if the window is already hidden; visibility is then polled every 20 ms
        /// for up to 20 seconds and the outcome is recorded as a check.
        /// </summary>
        internal async Task CloseAndDrainAsync(Window w)
        {
            if (w.IsVisible) { w.Close(); }
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (w.IsVisible && DateTime.UtcNow < deadline) { await Task.Delay(20); }
            Check(!w.IsVisible, "Finishing window closes after draining any active native preview");
        }
        /// <summary>
        /// Each save writes to a fixed file name inside the evidence folder.
        /// </summary>
        internal void SaveStaleLayout() => viewer.SavePdf(Path.Combine(evidence, "stale-layout.pdf"));
        internal void SaveStaleTitle() => viewer.SaveJson(Path.Combine(evidence, "stale-title.json"));
        internal void SaveStaleReopenedGuide() => staleViewer.SavePdf(Path.Combine(evidence, "stale-reopened-guide.pdf"));
    }

    private sealed class FinishingSave
    {
        public string pdf;
        public FinishingChecks finishing;
        /// <summary>
        /// Saves the viewer held by the linked FinishingChecks to the path in pdf.
        /// </summary>
        internal void Save() => finishing.viewer.SavePdf(pdf);
    }

    private sealed class WorkflowChecks
    {
        public List<string> checks;
        public string evidence;
        internal void Check(bool condition, string label) { if (!condition) { throw new InvalidOperationException(label); } checks.Add(label); }
        /// <summary>
        /// Accepts the same two exception types as FinishingChecks, with its own labels.
        /// </summary>
        internal void ExpectRejected(Action action, string label) { try { action(); } catch (Exception error) when (error is LayoutException || error is IOException) { checks.Add(label); return; } throw new InvalidOperationException(label); }
        internal async Task CloseAndDrainAsync(Window w)
        {
            if (w.IsVisible) { w.Close(); }
            var end = DateTime.UtcNow.AddSeconds(20);
            while (w.IsVisible && DateTime.UtcNow < end) { await Task.Delay(20); }
            Check(!w.IsVisible, "Finishing workflow window closes after draining active rendering");
        }
    }

    private sealed class WorkflowSaves
    {
        public FinishingRehearsalWindow viewer;
        public WorkflowChecks workflow;
        /// <summary>
        /// Uses this object's own viewer but the evidence folder of the linked WorkflowChecks.
        /// </summary>
        internal void SaveGuide() => viewer.SavePdf(Path.Combine(workflow.evidence, "finishing-workflow-guide.pdf"));
        internal void SaveHeld() => viewer.SavePdf(Path.Combine(workflow.evidence, "held.pdf"));
        internal void SaveStale() => viewer.SaveJson(Path.Combine(workflow.evidence, "stale.json"));
    }

    private sealed class FlatteningChecks
    {
        public List<string> checks;
        internal void Check(bool value, string name) { if (!value) { throw new InvalidOperationException(name); } checks.Add(name); }
        internal async Task ExpectRejectedAsync(Func<Task> action, string name)
        {
            try { await action(); }
            catch (RenraVik.Core.LayoutException) { checks.Add(name); return; }
            throw new InvalidOperationException(name);
        }
        /// <summary>
        /// Unlike the other drain helpers, Close is called unconditionally and Ready and LastRender
        /// are awaited before polling, so a faulted task rethrows here before the visibility check
        /// runs.
        /// </summary>
        internal async Task CloseAndDrainAsync(FlatteningWindow window)
        {
            window.Close();
            await window.Ready;
            await window.LastRender;
            var end = DateTime.UtcNow.AddSeconds(20);
            while (window.IsVisible && DateTime.UtcNow < end) { await Task.Delay(20); }
            Check(!window.IsVisible, "Flattening window drains active engine work on close");
        }
    }
}
