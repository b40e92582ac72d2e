/*
 * Drives the finishing-workflow screens end to end against a generated sample PDF and records each
 * passed expectation as evidence. Evidence loads the fixture, applies a booklet layout and stock,
 * then opens the production centre, finishing viewer and workflow editor in turn. Every step
 * depends on the state left by the step before it, including the Undo history, productionDetails
 * and the viewer's current guide, so the order of steps matters. The first failed expectation ends
 * the run. A JSON result is still written, visible windows are captured, and the original
 * exception is rethrown.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using WpfDocument = System.Windows.Documents;
using WpfControls = System.Windows.Controls;
using WpfMedia = System.Windows.Media;
using WpfShapes = System.Windows.Shapes;
using WpfInput = System.Windows.Input;
using WpfWindow = System.Windows.Window;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Intake;
using RenraVik.Workflow;

namespace RenraVik.App;

public partial class MainWindow
{
    async Task Evidence(string evidence)
    {
        Directory.CreateDirectory(evidence);
        // Holds the messages of passed checks in the order they passed; its count becomes "passed"
        // in both the success and the failure JSON.
        var checks = new List<string>();
        // Every opened window is tracked so the final loop can capture whichever are still
        // visible, even after a failure partway through.
        var windows = new List<WpfWindow>();
        var resultPath = Path.Combine(evidence, "finishing-workflow-ui-results.json");
        // The caught exception is kept here and rethrown only after the closing screenshots, so a
        // failed run still leaves images.
        object? failure = null;
        // The file name comes from the window's type name, so two windows of the same type, such
        // as viewer and restoredViewer, are captured to the same path.
        Task CaptureAsync(WpfWindow window) =>
            CaptureWorkshopAsync((System.Windows.FrameworkElement)window.Content,
                Path.Combine(evidence,$"finishing-workflow-{window.GetType().Name}.png"));
        try
        {
            // A false condition throws with the expectation's own text, so the JSON error names
            // exactly which check failed.
            void Ok(bool ok, string message)
            {
                if (!ok) throw new InvalidOperationException(message);
                checks.Add(message);
            }
            // Passes only when the action throws; any exception type counts as a refusal, and an
            // action that returns normally fails the run.
            void Refused(Action action, string message)
            {
                try { action(); }
                catch (Exception) { checks.Add(message); return; }
                throw new InvalidOperationException(message);
            }
            ExperienceInput.SelectedIndex=2;
            var path=Path.Combine(evidence,"finishing-workflow-source.pdf");
            // The sample is written to disk first because LoadPdfAsync takes a path, not bytes.
            File.WriteAllBytes(path,DocumentTools.Sample(8,100,140,path).SourceBytes());
            // Starts from default settings, so choices made before this run do not carry into it.
            ApplySettings(new());
            await LoadPdfAsync(path);
            // Two columns with GutterX 0 on a 450-wide sheet put the meeting edge of the two pages
            // at x = 450 / 2 = 225, the position the held-cut check uses later.
            var layout=new LayoutSettings
            {
                Mode=LayoutMode.Booklet,SheetWidth=450,SheetHeight=320,
                Rows=1,Columns=2,GutterX=0,Scaling=Scaling.Fit
            };
            await ApplyProductionLayout(layout,"Finishing workflow fixture");
            productionDetails=new("FINISH-WORKFLOW","","","",new StockProfile(
                "Body stock",450,320,120,.12),null,null,null,null);
            CommitProductionDetails("Workflow stock fixture");
            // Baseline hash of the working PDF, compared again at guide export and at the very end
            // to show the artwork bytes never change.
            var sha=RequireJob().Sha256;
            var centre=new ProductionCentreWindow(this);windows.Add(centre);centre.Show();
            var viewer=centre.CreateFinishingWindow();windows.Add(viewer);viewer.Show();
            // The preview renders asynchronously, so HasPreview and Guide are only meaningful
            // after Ready completes.
            await viewer.Ready;
            Ok(viewer.HasPreview&&viewer.Guide?.Workflow==null,
                "Old basic finishing entry remains usable without optional workflow settings");
            Ok(MouseMenus.Walk<WpfControls.Button>(viewer).Any(b=>
                    b.Content?.ToString()=="Cover, inserts, folds & cuts…"),
                "Existing finishing viewer exposes the new workflow editor action");
            var settings=new FinishingWorkflowSettings(){
                EquipmentNote="Operator-entered folder, cutter and stitcher assumptions",
                GrainRule=FinishingGrainRule.GeometryOnly,Creasing=FinishingCreasePlan.ValleyFirst,
                MaxFoldWidthMm=300,MaxFoldHeightMm=220,MaxStitchThicknessMm=3,
                MaxCutStackHeightMm=20,SheetsPerLift=50,
                OuterCoverStock=new("Outer cover",450,320,240,.25),
                Inserts=[new("Reply slip",3,1,90,130,.09)],
                Cuts=[new(1,"sheet",FinishingCutAxis.Vertical,10),
                    new(1,"cut1b",FinishingCutAxis.Horizontal,10)]};
            var editor=viewer.CreateWorkflowEditor();windows.Add(editor);editor.Show();editor.SetSettings(settings);
            // Single() throws if there is not exactly one TabControl, which the catch records as a
            // failure just like a false check.
            Ok(MouseMenus.Walk<WpfControls.TabControl>(editor).Single().Items.Count==4,
                "Workflow editor separates grain/equipment, cover, inserts and cut rehearsal into four usable tabs");
            Ok(editor.ReadSettings().OuterCoverStock?.Caliper==.25&&editor.ReadSettings().Inserts.Single().AfterSourcePage==3
                &&editor.ReadSettings().Cuts.Length==2,
                "Typed controls round-trip entered cover, insert and cut assumptions");
            // Raises Click directly on the button found by its caption, so a caption change makes
            // Single() throw.
            MouseMenus.Walk<WpfControls.Button>(editor).Single(b=>
                    b.Content?.ToString()=="Review this draft")
                .RaiseEvent(new System.Windows.RoutedEventArgs(WpfControls.Primitives.ButtonBase.ClickEvent));
            Ok(editor.Status.Contains("ready"),"Review action validates the entered draft through the finishing engine");
            // Switching to the fourth tab and forcing layout makes the following capture show the
            // cut page, not the first tab.
            MouseMenus.Walk<WpfControls.TabControl>(editor).Single().SelectedIndex=3;editor.UpdateLayout();
            await CaptureWorkshopAsync((System.Windows.FrameworkElement)editor.Content,
                Path.Combine(evidence,"finishing-workflow-cut-editor.png"));
            var cut=editor.ReadSettings();
            await CaptureAsync(editor);
            // Baseline for Undo history: applying a draft must leave it unchanged, while Keep must
            // add exactly one entry.
            var undoCount=history.UndoCount;
            await viewer.SetWorkflowAsync(cut);
            Ok(viewer.Guide?.Workflow?.HasHolds==false&&viewer.HasPreview&&viewer.PreviewFailure==null,
                "Applying editor draft rebuilds a real rendered form and usable mapped workflow");
            Ok(history.UndoCount==undoCount&&productionDetails.Finishing==null,
                "Draft review leaves saved job and Undo history unchanged");
            Ok(viewer.Guide.Workflow.CoverForms.SequenceEqual([1,2]),
                "Native workflow maps separate cover to the actual outer front and back forms");
            Ok(Math.Abs(viewer.Guide.Workflow.Signatures.Single().NominalThicknessMm-.74)<.000001,
                "Native review uses cover replacement caliper in the folded stack estimate");
            // FindIndex is zero-based, and the +1 gives the position passed to the navigator; a
            // missing step becomes 0, not -1.
            var fold=Array.FindIndex(viewer.Guide.Steps,s=>s.Id=="workflow-fold-1")+1;
            // Awaiting LastRender ensures DisplayedForm and Sizes describe the newly selected step
            // and not the previous render.
            viewer.StepNavigator.Set(fold,true);await viewer.LastRender!;
            Ok(viewer.DisplayedForm==1&&viewer.Sizes.Contains("Dashed orange"),
                "Mapped fold step overlays its geometry on the actual imposed form");
            await CaptureWorkshopAsync((System.Windows.FrameworkElement)viewer.Content,
                Path.Combine(evidence,"finishing-workflow-fold-preview.png"));
            var cutStep=Array.FindIndex(viewer.Guide.Steps,s=>s.Id=="workflow-cut-2")+1;
            viewer.StepNavigator.Set(cutStep,true);await viewer.LastRender!;
            Ok(viewer.Guide.Workflow!.Cuts[1].Accepted&&viewer.DisplayedForm==1&&viewer.HasPreview,
                "Dependent cut rehearsal retains both pieces and renders the referenced form");
            await CaptureWorkshopAsync((System.Windows.FrameworkElement)viewer.Content,
                Path.Combine(evidence,"finishing-workflow-cut-preview.png"));
            viewer.KeepCurrentPlan();
            Ok(productionDetails.Finishing?.Guide.Workflow?.Settings.Inserts.Length==1&&
                history.UndoCount==undoCount+1,
                "Keep retains the complete reviewed workflow with exactly one Undo");
            // The kept PDF hash and basis fingerprint are the reference values for the Redo,
            // package and held-draft checks below.
            var keptPdf=productionDetails.Finishing!.GuidePdfSha256;
            var firstFingerprint=productionDetails.Finishing.Guide.BasisFingerprint;
            // Undo and Redo results go through RestoreAsync, so productionDetails reflects the
            // restored state before it is checked.
            await RestoreAsync(history.Undo(committed));
            Ok(productionDetails.Finishing==null,
                "Undo removes the newly retained workflow without modifying artwork");
            await RestoreAsync(history.Redo(committed));
            Ok(productionDetails.Finishing?.GuidePdfSha256==keptPdf,
                "Redo restores the identical retained guide PDF and assumptions");
            // The guide path written here is reused below to check that a second save is refused.
            viewer.SavePdf(Path.Combine(evidence,"finishing-workflow-guide.pdf"));
            viewer.SaveJson(Path.Combine(evidence,"finishing-workflow-plan.json"));
            Ok(PdfJob.Open(Path.Combine(evidence,"finishing-workflow-guide.pdf")).Pages.Count>2
                && RequireJob().Sha256==sha,
                "Printable workflow guide leaves original artwork unchanged");
            // The bytes are read before the refused save, so an exact byte comparison afterwards
            // shows the file was not touched.
            var bytes=File.ReadAllBytes(Path.Combine(evidence,"finishing-workflow-guide.pdf"));
            Refused(()=>viewer.SavePdf(Path.Combine(evidence,"finishing-workflow-guide.pdf")),
                "Existing guide output is protected from overwrite");
            Ok(File.ReadAllBytes(Path.Combine(evidence,"finishing-workflow-guide.pdf")).SequenceEqual(bytes),
                "Refused overwrite preserves exact prior PDF bytes");
            var package=Path.Combine(evidence,"finishing-workflow.renravikpack");
            SaveProductionPackage(package);
            var opened=ProductionPackage.Open(package,true);
            Ok(opened.Manifest.Details.Finishing?.Guide.Workflow?.Settings.Cuts.Length==2
                && opened.Manifest.Details.Finishing.GuidePdfSha256==keptPdf,
                "Repeat package round-trip retains workflow and exact printable evidence");
            // The with-copy keeps every other assumption and replaces only the cuts; 225 is the
            // sheet centre worked out from the layout above.
            await viewer.SetWorkflowAsync(settings with{Cuts=[new FinishingCut(1,"sheet",FinishingCutAxis.Vertical,225)]});
            Ok(viewer.Guide?.Workflow?.HasHolds==true&&viewer.Status.Contains("HOLD"),
                "A centre cut through the booklet fold appears as an explicit held rehearsal");
            // After both refusals, the retained fingerprint must still equal firstFingerprint and
            // held.pdf must not exist.
            Refused(viewer.KeepCurrentPlan,
                "Held cut cannot replace retained production instructions");
            Refused(()=>viewer.SavePdf(Path.Combine(evidence,"held.pdf")),
                "Held workflow cannot export a production guide");
            Ok(productionDetails.Finishing!.Guide.BasisFingerprint==firstFingerprint
               && !File.Exists(Path.Combine(evidence,"held.pdf")),
                "Held draft preserves prior retained instructions and creates no output");
            // A 0.5 mm limit is below the 0.74 mm stack asserted earlier, so the same signature
            // now exceeds the stitching limit.
            await viewer.SetWorkflowAsync(settings with{MaxStitchThicknessMm=.5});
            Ok(viewer.Guide?.Workflow?.Findings.Any(f=>f.Code=="stitch-thickness"&&f.Level=="HOLD")==true,
                "Entered stitching limit produces a concrete native hold");
            // The valid draft is restored first, so the layout change is the only reason the next
            // export is refused.
            await viewer.SetWorkflowAsync(settings);
            // Moving Left by one unit is enough to change the layout and make the current workflow
            // records stale.
            await ApplyProductionLayout(layout with{Left=layout.Left+1},"Make workflow stale");
            Refused(()=>viewer.SavePdf(Path.Combine(evidence,"stale.pdf")),
                "Changed layout cannot export stale workflow records");
            Ok(viewer.Guide==null&&!File.Exists(Path.Combine(evidence,"stale.json")),
                "Stale workflow is cleared without output");
            // Refresh rebuilds the guide against the shifted geometry while keeping the entered
            // assumptions, such as the insert name.
            await viewer.RefreshAsync();
            Ok(viewer.Guide?.Workflow?.Settings.Inserts.Single().Name=="Reply slip"&&viewer.HasPreview,
                "Refreshing preserves explicit assumptions and rechecks them against changed geometry");
            // Passing null returns to the basic guide; the kept plan's fingerprint must stay that
            // of the first Keep.
            await viewer.SetWorkflowAsync(null);
            Ok(viewer.Guide?.Workflow==null&&viewer.HasPreview&&productionDetails.Finishing!.Guide.BasisFingerprint==firstFingerprint,
                "Basic-guide action removes draft assumptions without silently replacing retained history");
            await CaptureAsync(viewer);
            await CaptureAsync(centre);
            // Reopening the package saved above and creating a fresh centre and viewer shows the
            // restore does not rely on the earlier windows.
            await OpenProductionPackage(package);
            var reopenedCentre=new ProductionCentreWindow(this);windows.Add(reopenedCentre);reopenedCentre.Show();
            var restoredViewer=reopenedCentre.CreateFinishingWindow();windows.Add(restoredViewer);restoredViewer.Show();
            await restoredViewer.Ready;
            Ok(restoredViewer.Guide?.Workflow?.Settings.OuterCoverStock?.Name=="Outer cover"&&
                restoredViewer.HasPreview&&restoredViewer.Status.Contains("restored"),
                "Opening a repeat package restores the enriched guide with native preview");
            var restoredEditor=restoredViewer.CreateWorkflowEditor();windows.Add(restoredEditor);restoredEditor.Show();
            Ok(restoredEditor.ReadSettings().Cuts.Length==2&&restoredEditor.ReadSettings().Inserts.Single().AfterSourcePage==3,
                "Restored workflow opens with editable retained cut and insert settings");
            await CaptureAsync(restoredEditor);
            // Final comparison with the starting hash, after planning, holds, Undo/Redo, export
            // and package restore have all run.
            Ok(RequireJob().Sha256==sha,
                "All finishing planning, hold and restoration paths preserve working PDF bytes");
            await CaptureAsync(restoredViewer);
            await CaptureAsync(reopenedCentre);
            // Reaching this write means every check passed, so failed is fixed at 0.
            File.WriteAllText(resultPath,System.Text.Json.JsonSerializer.Serialize(
                new{passed=checks.Count,failed=0,checks},
                new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));
        }
        catch(Exception error)
        {
            // "passed" counts only the checks that completed before the failure, and the full
            // exception text goes into "error".
            File.WriteAllText(resultPath,System.Text.Json.JsonSerializer.Serialize(
                new{passed=checks.Count,failed=1,checks,error=error.ToString()},
                new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));
            failure=error;
        }
        // Runs on both paths, so the last visible state of each window is captured even after a
        // failure.
        foreach(var window in windows.Where(w=>w.IsVisible))await CaptureAsync(window);
        // ExceptionDispatchInfo rethrows with the original stack trace, where a plain throw would
        // point to this line.
        if(failure!=null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture((Exception)failure).Throw();
    }
}
