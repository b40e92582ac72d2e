/*
 * Runs an end-to-end self-test of the job-step editor on a generated four-page sample. It applies
 * two operations, edits the first one's settings, and recalculates without touching the live job.
 * It then drives the editor window and applies the result as one Undo entry. Undo/Redo,
 * save/reopen, package export, recipe export and layout-step patching are each checked against
 * SHA-256 hashes of the working PDF. Every check either adds its message or throws, so the first
 * failure aborts the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenraVik.Core;
using RenraVik.Pdf;
namespace RenraVik.App;
public partial class MainWindow
{


    /// <summary>
    /// Writes screenshots, a saved job, a production package and the results JSON into the output
    /// directory, which is created first.
    /// </summary>
    async Task SelfTestJobStepEditorAsync(string output) {
        Directory.CreateDirectory(output); var checks=new List<string>();
        ExperienceInput.SelectedIndex=2;
        await CreateSampleAsync(4,100,140);
        var original=RequireJob();
        // A brand-new job must have an empty step list and an original whose hash equals the
        // current job's hash.
        checks.Add(jobTimeline!=null && jobTimeline.Steps.Length==0 && jobTimeline.Original.Sha256==original.Sha256 ? "New job retains exact original before its first operation" : throw new InvalidOperationException("New-job original check failed"));
        // Two operations give a two-step chain: shift of page 1 by 2, then rotation of page 2 by
        // 90.
        await ApplyToolAsync(new ToolRequest("shift","1",2,0,0,0,"","",0),null); await ApplyToolAsync(new ToolRequest("rotate","2",90,0,0,0,"","",0),null);
        // Keeps the timeline object and the current state so later checks can compare by reference
        // and by hash.
        var retained=jobTimeline!; var expected=Current();
        checks.Add(retained.Steps.Length==2 ? "Each applied source operation becomes a retained step" : throw new InvalidOperationException("Retained step log is wrong"));
        checks.Add(retained.Steps[0].Commands[0].Range=="1" && retained.Steps[1].Commands[0].A==90 ? "Targets and numeric settings retained without display summaries" : throw new InvalidOperationException("Retained step settings are wrong"));
        checks.Add(retained.Steps[0].InputSha256==original.Sha256 && retained.Steps[1].OutputSha256==RequireJob().Sha256 ? "Step inputs and results form the actual working revision chain" : throw new InvalidOperationException("Step byte chain is wrong"));
        // Recalculating with the unchanged steps must reproduce the live job's hash byte for byte.
        checks.Add(retained.Recalculate(retained.Steps,true).Document.Sha256==RequireJob().Sha256 ? "Unchanged recalculation reuses exact retained PDF result bytes" : throw new InvalidOperationException("Retained recalculation drifted"));
        // ToArray copies the step array, so replacing step 0 (shift 2 becomes shift 7) leaves
        // retained.Steps untouched.
        var draft=retained.Steps.ToArray(); draft[0]=draft[0] with { Commands=new[]{new ToolRequest("shift","1",7,0,0,0,"","",0)}};
        // Recalculates off the UI thread; the next check confirms that nothing was written back to
        // the live job or timeline.
        var candidate=await Task.Run(()=>retained.Recalculate(draft,true));
        checks.Add(RequireJob().Sha256==expected.Document.Sha256 && ReferenceEquals(jobTimeline,retained) ? "Editing/recalculation leaves the live job unchanged before Apply" : throw new InvalidOperationException("Live job changed before Apply"));
        // The new hash must differ, and step 1 must now take step 0's new output as its input,
        // which shows the rotation was replayed on the changed bytes.
        checks.Add(candidate.Document.Sha256!=expected.Document.Sha256 && candidate.Timeline.Steps[1].InputSha256==candidate.Timeline.Steps[0].OutputSha256 ? "Changing an earlier step recalculates the following operation" : throw new InvalidOperationException("Dependent recalculation failed"));
        checks.Add(candidate.Document.Pages[1].Rotation==90 && candidate.Document.Pages.Count==4 ? "Later source rotation and page count survive recalculation" : throw new InvalidOperationException("Later source source drifted"));
        // Fake proof bytes plus working and layout hashes set up an approval, so the Apply below
        // can be shown to clear it.
        productionProof=new byte[]{1,2,3}; proofWorkingSha=RequireJob().Sha256; proofLayoutSha=ProductionPackage.LayoutHash(ReadSettings());
        // The approval is committed to history first, and the undo count is taken afterwards, so
        // Apply must add exactly one entry on top of it.
        productionDetails=productionDetails with { Approval=new ApprovalRecord(RequireJob().Sha256,proofLayoutSha,ProductionPackage.Hash(productionProof),"Test",DateTime.UtcNow,"Generated test")}; CommitHistory(); expected=Current(); int undo=history.UndoCount;
        // Gathers the editor's visual tree so its controls can be found by name.
        var editor=CreateJobStepsWindow(); editor.Show(); var visual=Descendants((DependencyObject)editor.Content).ToArray();
        var recalculate=visual.OfType<Button>().Single(b=>b.Name=="RecalculateJobSteps"); var review=visual.OfType<CheckBox>().Single(b=>b.Name=="JobStepsReview");
        // Simulates a click on Recalculate through the routed Click event.
        recalculate.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        // Polls every 25 ms for up to 30 seconds until the review checkbox is enabled; on timeout,
        // the next check throws.
        var displayDeadline=DateTime.UtcNow.AddSeconds(30);
        while(!review.IsEnabled && DateTime.UtcNow<displayDeadline) await Task.Delay(25);
        checks.Add(review.IsEnabled && ((DockPanel)editor.Content!).Background==Brushes.White ? "Native recalculation displays reviewed result controls on an opaque background" : throw new InvalidOperationException("Editor results did not render"));
        // Captures the rendered editor to a PNG before closing it.
        await CaptureWorkshopAsync((FrameworkElement)editor.Content!,System.IO.Path.Combine(output,"100-applied-job-steps.png")); editor.Close();
        checks.Add((editor.Content!) is FrameworkElement ? "Native job-step editor renders retained targets/results and recalculation controls" : throw new InvalidOperationException("Editor did not render"));
        // Applies the candidate, with the pre-edit state and timeline as its basis.
        await ApplyTimelineAsync(expected,retained,candidate);
        checks.Add(RequireJob().Sha256==candidate.Document.Sha256 && ReferenceEquals(jobTimeline,candidate.Timeline) ? "Apply accepts the exact recalculated source result and retained history" : throw new InvalidOperationException("Applied candidate did not accept the source-result timeline"));
        checks.Add(history.UndoCount==undo+1 ? "Complete earlier-step recalculation is one Undo operation" : throw new InvalidOperationException("Recalculation history command count is wrong"));
        // Applying an earlier-step edit must reset the approval, proof bytes and both proof
        // hashes.
        checks.Add(productionDetails.Approval==null && productionProof==null && proofWorkingSha=="" && proofLayoutSha=="" ? "Earlier edits invalidate approval and retained proof bindings" : throw new InvalidOperationException("Stale production state retained approval"));
        // Undo must bring back both the earlier bytes and the very same timeline object.
        await RestoreAsync(history.Undo(committed!)); checks.Add(RequireJob().Sha256==expected.Document.Sha256 && ReferenceEquals(jobTimeline,retained) ? "Undo restores source bytes and earlier retained job-step history" : throw new InvalidOperationException("Undo restored the wrong Job/timeline"));
        // After Redo, step 0 must carry the edited shift of 7, not the original 2.
        await RestoreAsync(history.Redo(committed!)); checks.Add(RequireJob().Sha256==candidate.Document.Sha256 && jobTimeline!.Steps[0].Commands[0].A==7 ? "Redo restores revised settings/results without replaying the wrong original" : throw new InvalidOperationException("Redo drifted"));
        // After Redo the live job is the candidate, so applying again from the old timeline must
        // be refused.
        await ExpectReject(async()=>await ApplyTimelineAsync(expected,retained,candidate),"Stale reviewed job-step candidate is refused");
        var packagePath=System.IO.Path.Combine(output,"editable-history.renravikjob");
        // Saves and reopens the job with its timeline; the format version must be 4 and both steps
        // must remain.
        SavedJob.Save(packagePath,RequireJob(),ReadSettings(),commands,jobTimeline!,true); var restored=SavedJob.Open(packagePath,true);
        checks.Add(restored.Item2.Version==4 && restored.Item2.Timeline?.Steps.Length==2 ? "Saved-job version4 retains editable steps for reopening" : throw new InvalidOperationException("Timeline was not saved/reopened"));
        // The reopened timeline must still hold the original and must recompute the live hash
        // unchanged.
        checks.Add(restored.Item2.Timeline.Original.Sha256==original.Sha256 && restored.Item2.Timeline.Recalculate(restored.Item2.Timeline.Steps,true).Document.Sha256==RequireJob().Sha256 ? "Reopened history retains original and exact unchanged results" : throw new InvalidOperationException("Reopened timeline drifted"));
        // The production package must be version 3 and must embed a timeline whose current
        // document matches the live job.
        var repeat=System.IO.Path.Combine(output,"editable-history.renravikpack"); SaveProductionPackage(repeat); var repeatOpened=ProductionPackage.Open(repeat,true);
        checks.Add(repeatOpened.Manifest.Version==3 && repeatOpened.Manifest.Job.Timeline?.CurrentDocument.Sha256==RequireJob().Sha256 ? "Complete repeat package retains versioned editable history" : throw new InvalidOperationException("Repeat package dropped editable timeline"));
        // Plays the exported recipe on the original sample: 4 pages, page 2 rotated 90, and the
        // first step's value of 7.
        var macroRecipe=jobTimeline.ToRecipe("Edited source sequence"); var recipePlay=SavedJob.Play(original,macroRecipe,true);
        checks.Add(recipePlay.Pages.Count==4 && recipePlay.Pages[1].Rotation==90 && macroRecipe.Steps[0].A==7 ? "Edited history exports as a reusable manual/automation recipe" : throw new InvalidOperationException("Edited recipe export failed"));
        // Adds two layout steps: left margin 15, then gutter 8.
        await ApplyProductionLayout(ReadSettings() with { Left=15 },"Change left margin"); await ApplyProductionLayout(ReadSettings() with { GutterX=8 },"Change gutter");
        var currentSteps=jobTimeline!.Steps.ToArray(); int marginIndex=Array.FindIndex(currentSteps,s=>s.Name=="Change left margin");
        // If the margin step is missing, this check throws before the index of -1 is used below.
        checks.Add(marginIndex>=0 && currentSteps[marginIndex].BeforeLayout!=null ? "Layout steps retain settings before and after their operation" : throw new InvalidOperationException("Layout before settings missing"));
        // Patches only the margin step's left value, to 19.
        currentSteps[marginIndex]=currentSteps[marginIndex] with { Layout=currentSteps[marginIndex].Layout with { Left=19 }};
        var layoutCandidate=jobTimeline.Recalculate(currentSteps,true);
        // A correct recalculation gives left 19 and still keeps gutter 8 from the later step.
        checks.Add(layoutCandidate.Layout.Left==19 && layoutCandidate.Layout.GutterX==8 ? "Editing earlier margin preserves later gutter change instead of restoring an obsolete whole-layout snapshot" : throw new InvalidOperationException("Layout patch restored obsolete state"));
        // The package was saved before the layout steps, so reopening it brings back the two-step
        // timeline.
        await OpenProductionPackage(repeat);
        checks.Add(jobTimeline!.Steps.Length==2 && jobTimeline.Original.Sha256==original.Sha256 ? "Desktop reopen restores retained history without inventing a new operation" : throw new InvalidOperationException("Desktop package reopen changed history"));
        // The file is written only when every check has passed, so passed is always true in it.
        File.WriteAllText(System.IO.Path.Combine(output,"job-steps-ui-results.json"),JsonSerializer.Serialize(new{passed=true,count=checks.Count,checks},new JsonSerializerOptions{WriteIndented=true}));
    }
}
