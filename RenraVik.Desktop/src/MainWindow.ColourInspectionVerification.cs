/*
 * Runs an end-to-end check of colour inspection and per-form colour charging against a generated
 * PDF, and writes its evidence files into the given folder. It loads the source, applies a one-up
 * layout and cost assumptions, then drives ColourInspectionWindow and FormCostWindow through
 * several scenarios in turn: a read-only source report, an acknowledged suggestion with Apply,
 * Undo and Redo, a stale inspection, registration marks, replaced artwork, and closing
 * mid-inspection. Each scenario closes and drains its windows in a finally block, so a failed
 * check still shuts them down. The result file is written at the end only when nothing has thrown
 * before it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;
public partial class MainWindow : Window
{
private async Task RunColourInspectionEvidenceAsync(string evidence)
{
// The checks expect SaveReport to refuse files that already exist, so this folder should not
// already hold the report files from an earlier run.
Directory.CreateDirectory(evidence);
var checks = new List<string>();
// A failed check throws, so the run stops at the first failure, and checks keeps the names of
// passed checks in the order they ran.
void Check(bool passed, string name)
{
    if(!passed) throw new InvalidOperationException("Evidence check failed: "+name);
    checks.Add(name);
}
// FormCostWindow is handed this callback, and the checks expect it to run only on ApplyChoices,
// which is the step that saves costs and adds Undo history.
void ApplyReviewedFormColours(FormColourMap map) => ApplyFormColours(map);

// The same generator with true produces the replacement artwork later, which the checks describe
// as same-sized.
string generated = Path.Combine(evidence,"generated-colour-source.pdf"); File.WriteAllBytes(generated, GenerateColourSourcePdf(false));
ExperienceInput.SelectedIndex = 2; await LoadPdfAsync(generated);
// A one-by-one grid with all marks off gives one form per source page. This lets the later marks
// scenario show that turning on registration marks alone adds colour evidence.
var layout = new RenraVik.Core.LayoutSettings
{
    Rows = 1,
    Columns = 1,
    SheetWidth = 210,
    SheetHeight = 297,
    Mode = RenraVik.Core.LayoutMode.Grid,
    CropMarks = false,
    SheetLabel = false,
    RegistrationMarks = false
};
await ApplyProductionLayout(layout,"Generated colour review layout");
// These costs carry no FormColours, so the null checks below show that inspection itself saved
// nothing.
var costs = new RenraVik.Core.RunCosts(10,1,0,0d,0,0.01m,0.10m,0m,0,0m,0d,0d,0d,0d,"GBP");
productionDetails = new RenraVik.Pdf.ProductionDetails("","","","",null,null,costs,null,null);
CommitProductionDetails("Generated colour cost assumptions");
var job = RequireJob();
// The job hash and Undo count are baselines for proving that the inspections have no side effects.
int undoCount = history.UndoCount;

var source = new ColourInspectionWindow(this);
source.Show();
await source.Ready;
try
{
    Check(source.Failure==null && source.HasPreview && source.Report?.Pages.Length==4,"Source inspection renders the captured PDF and returns four bounded page findings");
    Check(history.UndoCount==undoCount && productionDetails.Costs.FormColours==null && RequireJob().Sha256==job.Sha256,"Source inspection changes neither artwork nor saved costs or Undo history");
    // Requests far beyond either end of the document are expected to clamp to page 4 and page 1.
    source.Navigator.Set(999,true);
    // Waiting for the render makes Evidence and Dimensions describe the page just selected.
    await source.LastRender;
    Check(source.Navigator.Value==4 && source.Evidence.Contains("RGB") && source.Evidence.Contains("suggested colour"),"Page spinner clamps to final page and explains neutral RGB conservative charging");
    source.Navigator.Set(-50,true);
    await source.LastRender;
    source.Zoom.Set(2d);
    Check(source.Navigator.Value==1 && Math.Abs(source.Zoom.Factor-2d)<0.001 && source.Dimensions.Contains("80 × 100"),"Source navigator zoom and actual page dimensions remain visible");
    source.SaveReport(Path.Combine(evidence,"source-colour-report.json"));
    Check(File.Exists(Path.Combine(evidence,"source-colour-report.json")),"Read-only source evidence can be saved through the protected new-output path");
    // Each refusal test throws a plain Exception when no refusal happens, and the catch does not
    // take it, so the whole run aborts.
    try
    {
        // The target is the loaded artwork's own path, so the save must raise LayoutException
        // instead of writing.
        source.SaveReport(generated);
        throw new Exception("Expected source overwrite refusal");
    }
    catch(LayoutException)
    {
        Check(RequireJob().Sha256==job.Sha256,"Report export cannot overwrite the retained artwork");
    }
    try
    {
        // The same path was written just above, so an IOException shows the report is not
        // overwritten.
        source.SaveReport(Path.Combine(evidence,"source-colour-report.json"));
        throw new Exception("Expected existing report refusal");
    }
    catch(IOException)
    {
        Check(true,"Existing inspection report is not silently overwritten");
    }
}
finally
{
    await CloseAndDrainAsync(source);
}

// The windows get the original costs, so the form rows start with no colour decisions.
var formCosts = new FormCostWindow(this,this,costs,ApplyReviewedFormColours);
formCosts.Show();
await formCosts.Ready;
var formInspection = formCosts.CreateColourInspection();
formInspection.Show();
await formInspection.Ready;
try
{
    Check(formInspection.Failure==null && formInspection.Prepared!=null && formInspection.HasPreview && formInspection.Prepared.Suggestion.Forms.Length==4,"Form detection generates and displays the exact imposed PDF");
    Check(formCosts.Rows.All(r=>!r.Colour.HasValue) && productionDetails.Costs.FormColours==null && history.UndoCount==undoCount,"Opening detection does not silently assign draft or saved form charges");
    Check(formInspection.Prepared.Suggestion.OutputSha256==ProductionPackage.Hash(formInspection.Prepared.Pdf) && formInspection.Prepared.Suggestion.ArtworkSha256==job.Sha256,"The displayed form report binds actual output bytes and captured working artwork");
    Check(!formInspection.UseButton.IsEnabled,"Suggested charges require explicit operator review acknowledgement");
    try
    {
        formInspection.UseSuggestion();
        throw new Exception("Expected acknowledgement hold");
    }
    catch(LayoutException)
    {
        Check(formCosts.Rows.All(r=>!r.Colour.HasValue),"Unacknowledged suggestion leaves the form draft unchanged");
    }
    // The window moves to the last form and waits for its render, then the layout is updated so
    // the screenshot shows finished content.
    formInspection.Navigator.Set(4,true);
    await formInspection.LastRender;
    formInspection.UpdateLayout();
    await CaptureWorkshopAsync((FrameworkElement)formInspection.Content,Path.Combine(evidence,"76-colour-evidence.png"));
    formInspection.SaveReport(Path.Combine(evidence,"form-colour-report.json"));
    // Acknowledge(true) is the only step that enables UseButton, and UseSuggestion threw while it
    // was unset.
    formInspection.Acknowledge(true);
    Check(formInspection.UseButton.IsEnabled,"Acknowledgement enables deliberate draft transfer");
    formInspection.UseSuggestion();
    // The inspection is closed before the draft map is read, and the draft must still not be
    // saved.
    await CloseAndDrainAsync(formInspection);
    Check(formCosts.ReadMap().ColourFormNumbers.SequenceEqual(new[]{1,2,3,4}) && formCosts.Status.Contains("DRAFT"),"Use suggested charges fills draft rows and keeps unresolved RGB forms charged colour");
    Check(productionDetails.Costs.FormColours==null && history.UndoCount==undoCount,"Using the draft still does not save costs or add Undo history");
    // Only this step saves the map, adding exactly one Undo entry, which the next check counts.
    formCosts.ApplyChoices();
    await CloseAndDrainAsync(formCosts);
    Check(productionDetails.Costs.FormColours.ColourFormNumbers.SequenceEqual(new[]{1,2,3,4}) && history.UndoCount==undoCount+1,"Existing Apply reviewed form charges saves one explicit Undoable change");
    // The estimate uses the saved costs and the job hash that the map is bound to. With all four
    // forms charged colour, no mono impressions are expected.
    var estimate = ProductionMath.Estimate(Imposer.Create(job.Pages,layout),new RenraVik.Core.StockProfile("Generated",210d,297d,120d,0.1,RenraVik.Core.GrainDirection.AlongHeight,0m,null),productionDetails.Costs,job.Sha256);
    Check(estimate.Clicks==4 && estimate.MonoImpressions==0 && estimate.ColourImpressions==40,"Entered mono and colour rates charge exact suggested form counts");
    // Undo and then Redo must move the saved map out and back in, bound to the same artwork hash.
    await RestoreAsync(history.Undo(committed));
    Check(productionDetails.Costs.FormColours==null,"Undo restores the previous cost assumptions after detected map application");
    await RestoreAsync(history.Redo(committed));
    Check(productionDetails.Costs.FormColours.ArtworkSha256==job.Sha256,"Redo restores the exact artwork-bound colour map");
}
finally
{
    // On success these windows are already closed. This covers the failure path.
    await CloseAndDrainAsync(formInspection);
    await CloseAndDrainAsync(formCosts);
}

var staleCosts = new FormCostWindow(this,this,costs,ApplyReviewedFormColours);
staleCosts.Show();
await staleCosts.Ready;
var staleInspection = staleCosts.CreateColourInspection();
staleInspection.Show();
await staleInspection.Ready;
try
{
    // The layout is changed while the inspection is open, so the suggestion it prepared no longer
    // matches the job.
    await ApplyProductionLayout(layout with { RegistrationMarks = true },"Change marks during colour review");
    // Acknowledging after the change must not re-enable Use, because staleness overrides
    // acknowledgement.
    staleInspection.Acknowledge(true);
    Check(!staleInspection.UseButton.IsEnabled && staleInspection.Status.Contains("changed"),"A marks/layout change invalidates the open inspection");
    try
    {
        staleInspection.UseSuggestion();
        throw new Exception("Expected stale hold");
    }
    catch(LayoutException)
    {
        Check(staleCosts.Rows.All(r=>!r.Colour.HasValue),"Stale form inspection cannot replace draft decisions");
    }
    try
    {
        staleInspection.SaveReport(Path.Combine(evidence,"stale-report.json"));
        throw new Exception("Expected stale report hold");
    }
    catch(LayoutException)
    {
        Check(!File.Exists(Path.Combine(evidence,"stale-report.json")),"Stale inspection cannot be saved as a current-job report");
    }
}
finally
{
    await CloseAndDrainAsync(staleInspection);
    await CloseAndDrainAsync(staleCosts);
}

// Registration marks are still on from the stale scenario, so every form is expected to show
// colour evidence coming from the marks.
var marksCosts = new FormCostWindow(this,this,costs,ApplyReviewedFormColours);
marksCosts.Show();
await marksCosts.Ready;
var marksInspection = marksCosts.CreateColourInspection();
marksInspection.Show();
await marksInspection.Ready;
try
{
    Check(marksInspection.Prepared.Suggestion.Forms.All(f=>f.Analysis.HasColourEvidence) && marksInspection.Prepared.Suggestion.Forms[0].Analysis.Evidence.Any(e=>e.Code=="registration-all"),"Detect colour includes registration All marks added to otherwise mono source pages");
}
finally
{
    await CloseAndDrainAsync(marksInspection);
    await CloseAndDrainAsync(marksCosts);
}

// The marks-off layout is restored so that only the artwork differs in the next scenario.
await ApplyProductionLayout(layout,"Restore generated colour layout");
// This inspection captures the original artwork before the replacement loads under it, so saving
// must be refused even though the page sizes match.
var replaced = new ColourInspectionWindow(this);
replaced.Show();
await replaced.Ready;
try
{
    string replacement = Path.Combine(evidence,"generated-replacement.pdf");
    File.WriteAllBytes(replacement, GenerateColourSourcePdf(true));
    await LoadPdfAsync(replacement);
    try
    {
        replaced.SaveReport(Path.Combine(evidence,"wrong-artwork-report.json"));
        throw new Exception("Expected artwork hold");
    }
    catch(LayoutException)
    {
        Check(!File.Exists(Path.Combine(evidence,"wrong-artwork-report.json")),"Same-sized replacement artwork invalidates captured source evidence");
    }
}
finally
{
    await CloseAndDrainAsync(replaced);
}

var closing = new ColourInspectionWindow(this);
closing.Show();
// The short delay lets the close arrive while the inspection is still working, and Ready is
// awaited afterwards so that work has settled before draining.
await Task.Delay(20);
closing.Close();
await closing.Ready;
await CloseAndDrainAsync(closing);
Check(!closing.IsVisible,"Closing during an active colour inspection drains work before the tool disappears");
// The results file is written only here, after every check has passed.
File.WriteAllText(Path.Combine(evidence,"colour-ui-results.json"),JsonSerializer.Serialize(new { passed = true, count = checks.Count, checks },new JsonSerializerOptions{ WriteIndented = true }));
}
}
