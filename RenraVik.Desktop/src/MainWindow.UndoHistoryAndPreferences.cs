/*
 * Runs a self-check of the workflow-policy editor, restores and saves operator preferences,
 * assigns control hints and keeps undo and redo history for the open job. The self-check drives
 * the real editor and setup windows and records each passed check. It stops at the first failure
 * and writes a JSON result file only when every check has passed. History is built from Snapshot
 * values: CommitHistory compares the current state with the committed one and pushes the earlier
 * state only when they differ. RestoreAsync sets the restoring flag so that control changes made
 * while applying a snapshot are not recorded again. Preference saving and the change handlers do
 * nothing until InitializeWorkshop sets workshopReady.
 */
using Microsoft.Win32;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Pdf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using PointF = System.Windows.Point;
using PageRange = RenraVik.Core.PageRange;

namespace RenraVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Any failed check throws InvalidOperationException, so the results file at the end is written
    /// only when every check has passed. The setup window is reset to the passed profile before
    /// that file is written.
    /// </summary>
    internal async Task VerifyWorkflowPolicyUiAsync(BundleWorkflowsWindow setup, BundleSession running, BundleQueueProfile profile, string evidence)
    {
        // Holds the descriptions of passed checks in order; its Count becomes the passed total in
        // the results file.
        var checks = new List<string>();
        // Throws on the first false condition, so later checks never run against a state that has
        // already failed.
        void Assert(bool passed, string check)
        {
            if (!passed) throw new InvalidOperationException("Check failed: " + check);
            checks.Add(check);
        }
        // Use actual rendering plus a generated required repair to prove that individual review
        // rules are held by default.
        var sample = DocumentTools.Sample(2, 148, 210, Path.Combine(evidence, "policy-sample.pdf"));
        // The analysis runs on a thread-pool thread, and the await resumes on the UI thread where
        // the editor window is then created.
        var review = await Task.Run(() => RenraVik.Workflow.ProductionWorkflow.Review(profile.Workflow, sample));
        // Adds one Error-outcome finding to the real findings, so the editor has exactly one rule
        // that later checks expect to have a disabled acceptance control.
        var findings = review.Findings.Append(new RenraVik.Workflow.WorkflowFinding("fixture/required-fix", RenraVik.Pdf.CheckOutcome.Error, "Generated required repair", "This fixture error must be repaired; a policy cannot override it.", 2)).ToArray();
        var editor = new WorkflowPolicyWindow(setup, new RenraVik.Workflow.WorkflowPolicy(), findings,
            "Generated sample review. The required repair below is a test fixture; no customer file or equipment is involved.");
        try
        {
            // Rules.Any keeps an empty rule list from passing the All check vacuously.
            Assert(editor.Rules.Any() && editor.Rules.All(r => !r.Choice.IsChecked.GetValueOrDefault()), "Individual workflow findings are held by default");
            Assert(!editor.Rules.Single(r => r.Outcome == RenraVik.Pdf.CheckOutcome.Error).Choice.IsEnabled, "Required errors have disabled acceptance controls");
            // At least one acceptance must be selected for the reason check below to apply.
            editor.Rules.Single(r => r.Code == "equipment/Marks and physical qualification").Choice.IsChecked = true;
            // A five-character reason is expected to make BuildPolicy throw a LayoutException that
            // mentions "eight"; the try block's own throw runs only if BuildPolicy accepts it.
            editor.ReasonInput.Text = "short";
            try { editor.BuildPolicy(); throw new InvalidOperationException("Missing reason was accepted."); }
            catch (RenraVik.Core.LayoutException ex) { Assert(ex.Message.Contains("eight"), "Named acceptance requires an explained reason"); }
            editor.ReasonInput.Text = "Generated sample review only; operator qualification remains necessary.";
            // Ticks the error rule in code even though its control is disabled; the next assertion
            // requires that its code still stays out of every allowed list.
            editor.Rules.Single(r => r.Outcome == RenraVik.Pdf.CheckOutcome.Error).Choice.IsChecked = true;
            var policy = editor.BuildPolicy();
            // AllowedWarningCodes?.Length == 0 is false for a null array, so this also requires an
            // empty, non-null warning list.
            Assert(!policy.AllowAllWarnings && !policy.AllowAllNotChecked && policy.AllowedWarningCodes?.Length == 0 && policy.AllowedNotCheckedCodes.SequenceEqual(["equipment/Marks and physical qualification"]), "Only the selected named unperformed check is accepted; errors remain outside policy");
            // Unticks the error rule so that the Apply click below works from the same selection
            // as the policy just checked.
            editor.Rules.Single(r => r.Outcome == RenraVik.Pdf.CheckOutcome.Error).Choice.IsChecked = false;

            // ShowDialog blocks until the dialog closes, so the Apply click is scheduled on a
            // timer that starts when the editor loads, giving the window 150 ms to render before
            // the capture.
            var click = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            // Exceptions inside the tick handler cannot pass through ShowDialog, so they are kept
            // here and rethrown after the dialog returns.
            Exception? captureFailure = null;
            click.Tick += (_, _) =>
            {
                // Stopping first makes the handler run once, even if the capture takes longer than
                // the interval.
                click.Stop();
                try
                {
                    // Exercise the actual decision button rather than a dialog-result shortcut.
                    CapturePolicyEditor(editor, evidence);
                    // The assertion after ShowDialog requires that this click leaves DialogResult
                    // true and Result set.
                    ClickButton(editor, "Apply named decisions to setup");
                }
                catch (Exception ex) { captureFailure = ex; editor.DialogResult = false; }
            };
            editor.Loaded += (_, _) => click.Start();
            var dialogResult = editor.ShowDialog();
            // In the handler, setting DialogResult to false closes the dialog, so ShowDialog
            // returns before this rethrow.
            if (captureFailure != null) throw new InvalidOperationException("Policy screen capture failed.", captureFailure);
            Assert(dialogResult == true && editor.Result != null, "Actual Apply action returns the reviewed named policy");
            // Result was asserted to be non-null just above, which is what the null-forgiving
            // operator relies on.
            setup.ApplyPolicy(editor.Result!);

            // Saves the applied profile to a file and loads it back, then reads the setup again to
            // confirm that the named code survived.
            var savedPath = Path.Combine(evidence, "named-checks.renravikbundle");
            BundleWorkflowsWindow.SaveProfile(savedPath, setup.ReadProfile());
            setup.LoadProfile(savedPath);
            Assert(setup.ReadProfile().Workflow.Policy.AllowedNotCheckedCodes.SequenceEqual(["equipment/Marks and physical qualification"]) && !setup.ReadProfile().Workflow.Policy.AllowAllNotChecked,
                "Named decisions survive profile save and reopen without becoming broad acceptance");
            var duplicate = Path.Combine(evidence, "duplicate-setting.renravikbundle");
            // Drops the first character of the saved JSON (its opening brace) and puts a new
            // object start with a Name property in its place. If the saved text also has Name, for
            // example {"Name":"A",…}, the result becomes {"Name":"Ambiguous
            // setting","Name":"A",…}.
            File.WriteAllText(duplicate, "{\"Name\":\"Ambiguous setting\"," + File.ReadAllText(savedPath)[1..]);
            try
            {
                setup.LoadProfile(duplicate);
                throw new InvalidOperationException("A duplicate setting was accepted.");
            }
            catch (RenraVik.Core.LayoutException ex)
            {
                // The failed load must also leave the setup's profile name equal to the original
                // profile's.
                Assert(ex.Message.Contains("repeats a setting") && setup.ReadProfile().Name == profile.Name, "Ambiguous duplicate profile settings are rejected without changing setup");
            }
            // The edits above must not have reached the running session's profile, which is
            // expected to still allow all warnings and all unperformed checks.
            Assert(running.Profile.Workflow.Policy.AllowAllWarnings && running.Profile.Workflow.Policy.AllowAllNotChecked, "Editing setup does not alter a running queue's captured policy");
        }
        finally { if (editor.IsVisible) editor.Close(); }

        // A policy without explicit request fields has preserved legacy broad exceptions.
        // The editor must show its loaded named codes even when they are absent from the
        // current sample, and clearing every decision must become a genuinely narrow policy.
        var legacy = new WorkflowPolicyWindow(setup, new RenraVik.Workflow.WorkflowPolicy(["previous/unseen"], null, false, true, "Previously reviewed generated fixture"), review.Findings, "Generated legacy-policy migration check");
        try
        {
            // Only the real findings are given here, without the fixture error, so the loaded code
            // previous/unseen has no findings and must still appear as a checked rule.
            Assert(legacy.Rules.Any(r => r.Code == "previous/unseen" && r.Findings.Length == 0 && r.Choice.IsChecked.GetValueOrDefault()), "Loaded exceptions absent from this sample are visible and removable");
            // Unticks every rule, the loaded one included, so BuildPolicy receives no acceptance
            // at all.
            foreach (var rule in legacy.Rules) rule.Choice.IsChecked = false;
            var cleared = legacy.BuildPolicy();
            // The null-forgiving operators assume BuildPolicy returns arrays for both code lists;
            // both must be empty and both broad flags false.
            Assert(!cleared.AllowAllWarnings && !cleared.AllowAllNotChecked && cleared.AllowedWarningCodes!.Length == 0 && cleared.AllowedNotCheckedCodes!.Length == 0, "Clearing named decisions removes legacy broad acceptance and holds future findings");
        }
        finally { legacy.Close(); }

        // Removes the policy applied and the profile loaded during the checks by putting back the
        // profile passed in.
        setup.SetProfile(profile);
        // failed is always 0 here because any failed check has already thrown before this line.
        File.WriteAllText(Path.Combine(evidence, "policy-ui-results.json"), JsonSerializer.Serialize(new { passed = checks.Count, failed = 0, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Parses the signature field and bounds it to 0–128, using "signature size" as the field name
    /// in any error.
    /// </summary>
    private int ReadSignature() => DocumentTools.CheckedInt(Read(SignatureInput, "signature size"), 0, 128, "signature size");
    /// <summary>Load preferences and program-window helpers once before the saved settings become interactive.</summary>
    private void InitializeWorkshop()
    {
        workshopReady = true;
        InitializePageWorkspace();
        InitializePrintChecks();
        InitializeHotFolders();
        InitializeProduction();
        InitializeFolding();
        InitializeStudio();
        // Built-in defaults, used when no preferences file exists or reading it fails; several
        // fields differ when ProductContext.IsOffice is set.
        var p = SuppliedPreferences();
        // Any read, parse or validation exception is swallowed and p keeps the defaults above, so
        // a damaged file never stops startup.
        try
        {
            // A file that deserialises to null falls back to the non-Office defaults whatever the
            // product context is.
            if (File.Exists(preferencesPath))
                p = ValidatePreferences(JsonSerializer.Deserialize<Preferences>(File.ReadAllText(preferencesPath)) ?? new Preferences(), false);
        }
        catch { }
        // Duplicate favourites are dropped, and a null list counts as empty.
        foreach (var item in (p.Favourites ?? Array.Empty<string>()).Distinct()) favourites.Add(item);
        // Assigned before the controls below are set, so the handlers those assignments trigger
        // work on the loaded preferences and not on earlier values.
        programPreferences = p;
        // Only the steps 0.01, 0.1 and 1 are kept; any other saved value, 0 included, becomes 1.
        NumericInput.Step = p.NumberStep is 0.01 or 0.1 or 1 ? p.NumberStep : 1;
        if (p.Checks is not null) LoadCheckOptions(p.Checks);
        // Bounds the saved level to the three entries 0–2; setting the index raises
        // ExperienceChanged now that workshopReady is true.
        ExperienceInput.SelectedIndex = Math.Clamp(p.Level, 0, 2);
        HintsInput.IsChecked = p.Hints;
        // When any argument starts with --verify-, the saved startup layout is not applied, so
        // verification runs do not start from it.
        if (p.StartupLayout is not null && !Environment.GetCommandLineArgs().Any(a => a.StartsWith("--verify-")))
            ApplySettings(p.StartupLayout);
        InitializePersonalisation();
        ApplyHints(this);
        ApplyPersonalisation(true);
        // F1 opens help from anywhere in the window. Escape first cancels an unfinished tape
        // stroke and returns, so one press never also cancels a manual drag.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F1) { HelpClick(this, new RoutedEventArgs()); e.Handled = true; }
            if (e.Key == Key.Escape && tapeStart.HasValue) { CancelTapeStroke(); DrawGuides(); e.Handled = true; return; }
            // Clears the manual drag's start point and its saved original, releases the preview's
            // mouse capture and redraws.
            if (e.Key == Key.Escape && manualStart.HasValue) { manualStart = null; manualOriginal = null; PreviewScroll.ReleaseMouseCapture(); DrawGuides(); e.Handled = true; }
        };
    }

    /// <summary>
    /// force skips only the AutoSavePreferences setting; nothing is ever written before
    /// initialization or during --verify- runs.
    /// </summary>
    private void SavePreferences(bool force = false)
    {
        if (!workshopReady || (!force && !programPreferences.AutoSavePreferences) || Environment.GetCommandLineArgs().Any(a => a.StartsWith("--verify-"))) return;
        try
        {
            // Safe preference-only update; carry every newer/older setting through unchanged.
            programPreferences = programPreferences with { Hints = HintsInput.IsChecked == true, Favourites = favourites.ToArray(), NumberStep = NumericInput.Step };
            // Failures are reported through Error and not thrown, so a failed save never
            // interrupts the control change that caused it.
            WritePreferences(preferencesPath, programPreferences);
        }
        catch (Exception ex) { Error("Preferences could not be saved: " + ex.Message); }
    }

    /// <summary>Immediately show or hide the advanced bindery controls.</summary>
    /// <param name="sender">Operator-selected experience level.</param>
    /// <param name="e">Change details.</param>
    private void ExperienceChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes raised before InitializeWorkshop sets workshopReady are ignored, so they neither
        // alter nor save preferences.
        if (!workshopReady) return;
        programPreferences = programPreferences with { Level = ExperienceInput.SelectedIndex };
        // Index 2 shows the advanced panel and index 0 shows the beginner banner; index 1 hides
        // both.
        AdvancedPanel.Visibility = ExperienceInput.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        BeginnerBanner.Visibility = ExperienceInput.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Papers are refreshed and an open job rescheduled, because the level decides which paper
        // sizes are allowed, as ValidateToolPaper shows for Beginner.
        RefreshPapers();
        if (job != null) Schedule();
        SavePreferences();
    }
    /// <summary>Replay inline hints and immediately apply their saved preference.</summary>
    /// <param name="sender">Operator-selected hint preference.</param>
    /// <param name="e">Change details.</param>
    private void HintsChanged(object sender, RoutedEventArgs e)
    {
        if (!workshopReady) return;
        // Sets the window-level hint switch; ApplyHints then walks every control again, because
        // enabling is also set on each element.
        ToolTipService.SetIsEnabled(this, HintsInput.IsChecked == true);
        ApplyHints(this);
        SavePreferences();
    }
    /// <summary>Apply consistent explanations, defaults and delays to every program control.</summary>
    /// <param name="root">Current control tree.</param>
    private void ApplyHints(DependencyObject root)
    {
        // Walks the logical tree depth-first; OfType skips non-DependencyObject children such as
        // plain content strings, and the walk continues into every DependencyObject child.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is FrameworkElement element)
            {
                // Built-in labels name the control rather than restating the visible text. Replace them,
                // while preserving an author-written custom tip.
                var tip = element.Name switch
                {
                    "WidthInput" or "HeightInput" => "Physical paper size in millimetres. The exported PDF uses exactly these dimensions.",
                    "RightInput" or "BottomInput" or "LeftInput" or "TopInput" => "Unprinted margin between the paper edge and the usable arrangement. Crop marks need 4 mm; the bottom label needs 7 mm.",
                    "GutterXInput" or "GutterYInput" => "Gap between neighbouring cells. Retaining 3 mm bleed needs at least 6 mm gutter.",
                    "RowsInput" or "ColumnsInput" => "Number of page positions down or across a sheet. Booklet uses 1 × 2; Manual uses explicit placements.",
                    "BoxInput" => "CropBox = visible page. TrimBox = finished cut size. MediaBox = whole original page. Missing boxes fall back to the next larger boundary.",
                    "ScaleInput" => "Shrink only keeps small pages at 100%. Fit can enlarge. Actual size rejects a layout when pages do not fit.",
                    "ModeInput" => "Sequential fills across then down. Repeat uses the selected source page. Booklet orders folded leaves. Cut & stack orders cut piles. Manual enables free placement.",
                    "CreepInput" => "Maximum inward shift at the innermost leaf, in mm; outer leaf stays at zero. Artwork is clipped at its trim edge. Booklet only.",
                    "BleedInput" => "Expose up to this much existing artwork outside the chosen box, limited by BleedBox/MediaBox. Does not generate artwork.",
                    "SignatureInput" => "0 uses the whole document. Otherwise use a multiple of 4 up to 128; each signature starts its own folded section.",
                    "DuplexInput" => "Originals must alternate front, back for each item. Back positions mirror along the physical paper flip axis. Print a numbered proof on your device.",
                    "AlignInput" => "Anchor each proportional page within its cell. Booklet pages align towards the spine.",
                    "RightBindingInput" => "Swap booklet pairs for right-to-left binding.", "RepeatAllInput" => "Step & repeat every source page on a separate sheet instead of only the selected page.",
                    "UndoButton" => "Undo the last valid document, layout or manual placement change. Ctrl+Z. Up to 30 states this session.",
                    "RedoButton" => "Redo an undone change. Ctrl+Y or Ctrl+Shift+Z. A new edit clears redo.",
                    "ExperienceInput" => "Beginner adds a checklist and limits paper to 50–450 mm. Standard unlocks A0–A7, SRA0–SRA7 and 20–2,000 mm custom sheets. Advanced also reveals finishing and duplex controls. The toolbox is available in every view.",
                    "PreviewViewInput" => "Renravik shows the imposed output. Source page shows the complete original page, its PDF boxes and the surface for drawing masking tape.",
                    "PageList" => "Select a source page for repeat or manual placement. The arrow buttons move it in the working document.",
                    _ => null
                };
                // Named controls always get the fixed text, replacing any earlier tip. Other
                // buttons and checkboxes get generated text only when they have no tip, so
                // repeated calls keep it; for example, a button reading "Export…" gets "Export.
                // Changes to the working document can be undone."
                if (tip != null) element.ToolTip = tip;
                else if (element.ToolTip == null && element is Button b)
                    element.ToolTip = b.Content?.ToString()?.TrimEnd('…') + ". Changes to the working document can be undone.";
                else if (element.ToolTip == null && element is CheckBox c)
                    element.ToolTip = "Toggle " + c.Content + ". Preview updates before export.";
                // Every element gets the current hint setting, a 350 ms delay and a 30 s display
                // time, whether or not it received a tip.
                ToolTipService.SetIsEnabled(element, HintsInput.IsChecked == true);
                ToolTipService.SetInitialShowDelay(element, 350);
                ToolTipService.SetShowDuration(element, 30000);
            }
            ApplyHints(child);
        }
    }

    // Applies a newly opened/created source PDF to every workflow that depends on it.
    private void OnDocumentOpened()
    {
        // With no job, only the check state is cleared and the method returns after
        // ClearChecksForChangedPdf.
        if (job != null) ResetProduction(job);
        InvalidatePrintChecks();
        ClearChecksForChangedPdf();
        if (job == null) return;
        // Stores the full path so that ProtectSource can refuse any output path that resolves to
        // an opened source.
        protectedSources.Add(Path.GetFullPath(job.SourcePath));
        CheckTapeDocument();
        // Tool commands belong to the previous document and are cleared; changeName becomes the
        // label of the next history entry.
        commands = Array.Empty<ToolRequest>();
        changeName = "Open document";
        selectedManual = -1;
        // Manual placement is meaningful only for its source. Return to Sequential when a new
        // document is opened rather than retaining the previous document's placements.
        if (extras.ManualItems.Length != 0)
            ApplySettings(ReadSettings() with { Mode = LayoutMode.Sequential, ManualItems = Array.Empty<ManualItem>() });
    }
    /// <summary>
    /// Copies the command list, so later appends do not change the snapshot. Throws LayoutException
    /// when no job is open, which UndoClick catches.
    /// </summary>
    private Snapshot Current()
    {
        var document = job ?? throw new LayoutException("Open a PDF first.");
        return new(document, ReadSettings(), commands.ToArray(), productionDetails, originalProductionSource, productionProof, proofWorkingSha, proofLayoutSha, ReadCheckOptions(), jobTimeline);
    }
    /// <summary>
    /// Compares documents by SHA-256, layout and details by their JSON, and commands element by
    /// element, but timelines only by reference; the check selection takes no part.
    /// </summary>
    private static bool Same(Snapshot a, Snapshot b) =>
        ReferenceEquals(a.Timeline, b.Timeline) && a.Document.Sha256 == b.Document.Sha256 && JsonSerializer.Serialize(a.Layout) == JsonSerializer.Serialize(b.Layout)
        && a.Commands.SequenceEqual(b.Commands) && JsonSerializer.Serialize(a.Details) == JsonSerializer.Serialize(b.Details)
        && a.Original?.Sha256 == b.Original?.Sha256 && a.Proof == b.Proof && a.ProofWorking == b.ProofWorking && a.ProofLayout == b.ProofLayout;
    // Input events can settle several controls at once. Compare the complete result, then push once.
    private void CommitHistory()
    {
        // restoring is true while RestoreAsync applies a snapshot, so the settings changes it
        // causes are not recorded as new history.
        if (job == null || restoring) return;
        var next = Current();
        // When jobTimeline is null the comparison is false, and && stops before jobTimeline is
        // dereferenced.
        var sameTimelineState = jobTimeline?.CurrentDocument.Sha256 == next.Document.Sha256
            && JsonSerializer.Serialize(jobTimeline.CurrentLayout) == JsonSerializer.Serialize(next.Layout)
            && jobTimeline.CurrentCommands.SequenceEqual(next.Commands);
        // The timeline is started on the first commit, kept when its current entry already
        // matches, and otherwise given a new step named changeName.
        jobTimeline = jobTimeline == null ? JobTimeline.Start(next.Document, next.Layout, next.Commands)
            : sameTimelineState ? jobTimeline : jobTimeline.Record(changeName, next.Document, next.Layout, next.Commands, committed?.Commands);
        // Only a real difference pushes the earlier committed state, so several controls settling
        // at once give one undo entry; the first commit has nothing to push.
        if (committed != null && !Same(committed, next)) { previous = committed; history.Push(changeName, committed); }
        // Stores the new timeline object, which Same later compares by reference.
        committed = next with { Timeline = jobTimeline };
        // Later changes default to "Change layout" unless a caller sets a name first, as
        // OnDocumentOpened and ApplyToolAsync do.
        changeName = "Change layout";
        UpdateHistory();
        SyncOpenDocument();
    }
    private void UpdateHistory()
    {
        UndoButton.IsEnabled = history.UndoCount > 0;
        RedoButton.IsEnabled = history.RedoCount > 0;
        UndoButton.Content = "↶ Undo";
        RedoButton.Content = "↷ Redo";
        // The buttons keep fixed labels; the name of the change they would affect appears only in
        // their tooltips.
        UndoButton.ToolTip = "Undo: " + history.UndoName + " · Ctrl+Z";
        RedoButton.ToolTip = "Redo: " + history.RedoName + " · Ctrl+Y";
    }
    private async void UndoClick(object sender, RoutedEventArgs e)
    {
        // busy blocks undo while rendering or restoring, and with no committed state there is
        // nothing to return to.
        if (busy || committed == null) return;
        try
        {
            // Preview/output/production can continue from un-committed settings. Revert that working
            // state first; pressing Undo immediately afterwards reaches the last valid committed layout.
            if (imposed is null && committed is not null)
            {
                // A sub-millisecond slider drag can project back to the committed layout. That is not
                // an operator-visible undone change, so its applied output remains directly usable.
                bool same = false;
                // With no job, Current throws, same stays false, and the committed state is
                // restored.
                try { same = Same(Current(), committed); } catch (LayoutException) { }
                if (!same) { await RestoreAsync(committed); return; }
            }
            // previous keeps the state being left before RestoreAsync makes the returned state
            // committed.
            if (history.UndoCount > 0) { var state = history.Undo(committed); previous = committed; await RestoreAsync(state); }
        }
        catch (Exception ex) { Error(ex.Message); }
    }
    private async void RedoClick(object sender, RoutedEventArgs e)
    {
        if (busy || committed == null || history.RedoCount == 0) return;
        try
        {
            // Redo is guarded above by RedoCount, so history.Redo is only reached when an entry
            // exists.
            var state = history.Redo(committed); previous = committed; await RestoreAsync(state);
        }
        catch (Exception ex) { Error(ex.Message); }
    }
    private async Task RestoreAsync(Snapshot state)
    {
        // Stops the debounce timer before any state is replaced, so a pending scheduled update
        // does not run on a partly restored state.
        restoring = true; busy = true; debounce.Stop(); revision++; sourceRevision++;
        try
        {
            job = state.Document; commands = state.Commands; jobTimeline = state.Timeline;
            productionDetails = state.Details; originalProductionSource = state.Original;
            productionProof = state.Proof; proofWorkingSha = state.ProofWorking; proofLayoutSha = state.ProofLayout;
            ApplySettings(state.Layout);
            // A snapshot without its own check selection uses the checks stored in its production
            // details; if both are null, the current options stay.
            var checks = state.CheckSelection ?? state.Details.Checks;
            if (checks is not null) LoadCheckOptions(checks);
            await DisplayJobAsync();
            // committed changes only after display succeeds; if DisplayJobAsync throws, it still
            // names the earlier state, and finally clears both flags.
            committed = state;
            UpdateHistory();
        }
        finally { restoring = false; busy = false; }
    }
    private async Task DisplayJobAsync()
    {
        bool oldBusy = busy;
        // Renders page 0 at width 750. busy goes back to its earlier value rather than to false, so
        // a call from RestoreAsync keeps busy set.
        try { busy = true; UpdateBusyControls(); PreviewImage.Source = await RenderPreviewAsync(job!, 0, 750); await RefreshSourceAsync(); }
        finally { busy = oldBusy; }
    }
    internal bool Beginner => ExperienceInput.SelectedIndex == 0;
    internal void ValidateToolPaper(ToolRequest request)
    {
        // A percentage resize checks every page in the range at C percent of its crop-box size;
        // for example, a 210 × 297 page at C = 200 is checked as 420 × 594.
        if (Beginner && request.Kind == "resize" && request.C > 0)
        {
            foreach (var index in PageRange.Parse(request.Range, RequireJob().Pages.Count, false))
            {
                var (w, h) = job!.Pages[index].Size(BoxKind.Crop, 0);
                if (!RenraVik.Core.PaperPolicy.BeginnerSize(w * request.C / 100, h * request.C / 100))
                    throw new LayoutException("The percentage makes a selected page exceed Beginner's 50–450 mm limit. Choose a smaller percentage or switch to Standard.");
            }
            return;
        }
        // Otherwise a resize reads width and height from A and B, and a sample reads them from B
        // and C; only these two kinds are checked, and only at Beginner level.
        var width = request.Kind == "sample" ? request.B : request.A;
        var height = request.Kind == "sample" ? request.C : request.B;
        if (Beginner && request.Kind is "resize" or "sample" && !RenraVik.Core.PaperPolicy.BeginnerSize(width, height))
            throw new LayoutException("Beginner page sizes are 50–450 mm. Choose A3–A7 or switch the main workspace to Standard for larger/custom pages.");
    }
    internal PdfJob RequireJob() => job ?? throw new LayoutException("Open a PDF or create a sample first.");
    internal async Task<System.Windows.Media.Imaging.BitmapSource> ToolBitmapAsync(PdfJob document, int page = 0, uint width = 750)
    {
        bool oldBusy = busy;
        // busy is restored as in DisplayJobAsync; renderBusy counts the renders still running.
        try { busy = true; renderBusy++; UpdateBusyControls(); return await RenderPreviewAsync(document, page, width); }
        finally { renderBusy--; busy = oldBusy; }
    }
#if false // an earlier ApplyToolAsync; MainWindow.ToolAndTapeApply.cs holds the current one
    internal async Task ApplyToolAsync(ToolRequest request, PdfJob? prepared = null)
    {
        // A null prepared means the tool runs here on a thread-pool thread with an undo snapshot;
        // a prepared document skips the snapshot, the busy handling and the redisplay.
        var snapshot = prepared is null;
        // Snapshot for undo only when invoked from the Tools tab. A modal asset editor passes `prepared`,
        // exactly as the Layout tab does for its async PDF bundle: no re-entrant snapshot/display and
        // no reads from other tabs while a modal asset editor owns interaction.
        Snapshot? before = snapshot && job is not null ? Current() : null;
        bool oldBusy = busy;
        // Any failure, including the command-count limit, is shown in a message box and not
        // rethrown, and busy is restored in finally.
        try
        {
            if (snapshot) busy = true; // One modal editor may remain open, but undo cannot restore it.
            if (snapshot) UpdateBusyControls();
            var next = prepared ?? await Task.Run(() => PdfTools.Apply(job!, request));
            if (commands.Length == 255 && request.Kind != "page")
                throw new LayoutException("A PDF can have at most 254 page/cover operations because page length must remain one byte for exact undo.");
            // Local tool kinds are not added to the command list.
            if (!DocumentTools.Local(request.Kind)) commands = commands.Append(request).ToArray();
            if (commands.Length > 255) throw new LayoutException("A PDF can have at most 254 page/cover operations because page length must remain one byte for exact undo.");
            job = next;
            if (before is not null)
            {
                // With a snapshot, the command list is rebuilt from the snapshot's commands plus
                // this request unless its kind is local, replacing the append above.
                commands = DocumentTools.Local(request.Kind) ? before.Commands.ToArray() : before.Commands.Append(request).ToArray();
                productionDetails = before.Details;
                if (productionDetails is { Kind: "folding" or "binding" or "books" or "studio" } fdetails)
                {
                    // For folding, binding, books or studio details, this tool is encoded as a
                    // generated spread request so TransformKeys can move production keys along
                    // with the page change; each boolean is written as 1 or 0.
                    var forward = new ToolRequest("spread", "1,1,1,1,1,2," + request.Kind + "," + request.Range + "," + request.A + "," + request.B + "," + Convert.ToByte(request.Swap) + "," + Convert.ToByte(request.Back),
                        "Generated", FoldingCoordinates.UntouchedShift, 0, 0, null, 0);
                    productionDetails = production.TransformKeys(before.Details, forward, -1);
                }
                // Moves the timeline on from the snapshot's document to the state just applied.
                jobTimeline = before.Timeline?.Apply(before.Document, Current());
                ProtectPdfOutput?.Invoke(true);
            }
            changeName = request.Kind switch { "crop" => "Edit crop", "merge" => "Merge PDF", "delete" => "Delete pages", "reorder" => "Reorder pages", _ => "Edit or extend PDF" };
            previousShape = null; ClearHistoryFrom(next);
            // Without a snapshot, no history entry is made and previous is cleared.
            if (snapshot) CommitHistory(); else previous = null;
            // Cover/book assets are opened before the imposed output exists. Update source mappings only;
            // DisplayJobAsync would restart the modal with its own invalid asset on-screen.
            if (snapshot) await DisplayJobAsync(); else { draggingManual = false; selectedManual = -1; manualOriginal = null; DrawGuides(); }
            SyncOpenDocument();
        }
        catch (Exception ex) { MessageBox.Show(ex.Message, "RenraVik", MessageBoxButton.OK, MessageBoxImage.Error); }
        finally { if (snapshot) busy = oldBusy; if (snapshot) UpdateBusyControls(); }
    }
#endif
    /// <summary>
    /// Compared by full path, the same form OnDocumentOpened stores, so relative and absolute forms
    /// of one file match.
    /// </summary>
    internal void ProtectSource(string path)
    {
        if (protectedSources.Contains(Path.GetFullPath(path)))
            throw new LayoutException("Choose a new filename. This path belongs to a source used in the job.");
    }
}
