/*
 * Builds a two-page sample PDF with hairline and very thin strokes, loads it as the current job,
 * and drives the thin-line repair reviewer window through its checks in a fixed order. Each check
 * observes the reviewer, the current job's SHA-256 and the undo history count, so each step
 * depends on the state the step before left. The stale-review checks prepare a candidate and then
 * change the stroke selection, width, page range or source before calling Apply. After the repair
 * is applied and Undo and Redo are checked, the window is closed and the check list is written as
 * indented JSON.
 */
using System.Buffers;
using System.Text;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
namespace RenraVik.App;
public partial class MainWindow
{
 async Task VerifyThinLineRepairAsync(string evidence){
  Directory.CreateDirectory(evidence);var checks=new List<string>();
  void Check(bool ok,string name){if(!ok)throw new InvalidOperationException(name);checks.Add(name);}
  // A refused Apply raises the product's LayoutException and leaves the job and history as they were.
  async Task ExpectRefusedAsync(Func<Task> apply,string name){var sha=RequireJob().Sha256;int undo=history.UndoCount;try{await apply();}catch(LayoutException){Check(RequireJob().Sha256==sha&&history.UndoCount==undo,name);return;}throw new InvalidOperationException(name);}
  var source=Path.Combine(evidence,"thin-line-source.pdf");
  using(var document=new PdfDocument()){
   document.Options.ColorMode=PdfColorMode.Undefined;
   // Page 1 carries the candidate strokes and page 2 only a thick line, so the page spinner has a
   // real second page to clamp to.
   for(int pageIndex=0;pageIndex<2;pageIndex++){
    // 100 by 140 mm is about 283 by 397 points, so the content coordinates below (x 30 to 240, y
    // up to 320) stay on the page.
    var page=document.AddPage();page.Width=XUnit.FromMillimeter(100);page.Height=XUnit.FromMillimeter(140);
    // The content stream selects font /F with Tf, so the page resources must map /F to a Type1
    // Helvetica font dictionary.
    var resources=new PdfDictionary(document);var font=new PdfDictionary(document);font.Elements.SetName("/Type","/Font");font.Elements.SetName("/Subtype","/Type1");font.Elements.SetName("/BaseFont","/Helvetica");var fonts=new PdfDictionary(document);fonts.Elements["/F"]=font;resources.Elements["/Font"]=fonts;page.Elements["/Resources"]=resources;
    // Page 1 strokes lines of width 0.1, 0 (the thinnest line the device can draw) and 2 points;
    // the first check below expects the first two as candidates and the 2-point line as already
    // wide enough.
    var artwork=pageIndex==0?"BT /F 16 Tf 30 320 Td (SELECT INDIVIDUAL LINES) Tj ET .1 w 30 280 m 240 280 l S 0 w 30 230 m 240 230 l S 2 w 30 180 m 240 180 l S":"2 w 30 280 m 240 280 l S";
    page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(artwork));
   }
   document.Save(source);
  }
  ExperienceInput.SelectedIndex=2;ApplySettings(new LayoutSettings());
  await LoadPdfAsync(source);
  // The loaded job and undo count serve as the baseline for every "unchanged" check below.
  var originalJob=RequireJob();int originalUndo=history.UndoCount;
  // Waits for Ready so previews and the first review exist before any state is read.
  var reviewer=CreateThinLineRepairWindow();reviewer.Show();await reviewer.Ready;
  try{
  Check(reviewer.Failure==null&&reviewer.HasPreviews&&reviewer.Review?.EligibleStrokes==2&&reviewer.Prepared==null,"Real original previews open with two candidates and no automatic selection");
  Check(reviewer.BeforeSize.Contains("100")&&reviewer.BeforeSize.Contains("140")&&reviewer.AfterSize.Contains("140"),"Before and after physical page dimensions are visible");
  Check(RequireJob().Sha256==originalJob.Sha256&&history.UndoCount==originalUndo&&!reviewer.ApplyButton.IsEnabled,"Inspection leaves current job and history unchanged");
  // Nothing is selected yet, so Apply is expected to be refused.
  await ExpectRefusedAsync(reviewer.ApplyAsync,"Empty selection cannot Apply");
  await reviewer.PrepareSelectedAsync();
  Check(reviewer.Failure!=null&&reviewer.Prepared==null,"Empty selected-stroke preview is rejected visibly");
  await reviewer.RefreshAsync();reviewer.SelectStroke("p1-s1",true);
  await reviewer.PrepareSelectedAsync();
  Check(reviewer.Prepared?.ChangedStrokes==1&&reviewer.Prepared.After.EligibleStrokes==1&&reviewer.HasPreviews,"Preview widens only the chosen path and preserves unselected hairline");
  // A candidate is prepared, but the acknowledgement box is still unchecked.
  await ExpectRefusedAsync(reviewer.ApplyAsync,"Review acknowledgement is required after preparing selected strokes");
  reviewer.SelectStroke("p1-s2",true);reviewer.ReviewAcknowledgement.IsChecked=true;
  // Selecting a second stroke after preparing makes the prepared PDF stale even though the
  // acknowledgement is now checked.
  await ExpectRefusedAsync(reviewer.ApplyAsync,"Changed selected IDs invalidate the prepared PDF");
  reviewer.SelectStroke("p1-s2",false);
  ((RepeatButton)((StackPanel)((Grid)reviewer.MinimumInput.Parent).Children[1]).Children[0]).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
  // One step up is expected to give 0.3, so the starting minimum must be 0.25; the tolerance
  // absorbs floating-point error from 0.25 plus 0.05.
  Check(Math.Abs(double.Parse(reviewer.MinimumInput.Text)-.3)<.0000000001,"Mouse spin arrow increases minimum by bounded 0.05-point step");
  await ExpectRefusedAsync(reviewer.ApplyAsync,"Changed width threshold invalidates the old review");
  await reviewer.RefreshAsync();
  Check(reviewer.Review?.Request.MinimumWidthPt==.3,"Finite fractional width is reviewed from the numeric input");
  // "NaN" parses as a double, so this checks rejection of a nonfinite value rather than of
  // unparseable text.
  reviewer.MinimumInput.Text="NaN";
  await reviewer.RefreshAsync();
  Check(reviewer.Failure!=null&&RequireJob().Sha256==originalJob.Sha256,"Nonfinite width produces a visible error without changing artwork");
  reviewer.MinimumInput.Text="2";
  await reviewer.RefreshAsync();reviewer.SelectStroke("p1-s1",true);
  await reviewer.PrepareSelectedAsync();
  // With the minimum at 2, the selected stroke must reach at least 2 points while the other stroke
  // stays a hairline.
  Check(reviewer.Prepared is {After:var largeAfter}&&largeAfter.Strokes[0].WidthPt>=2&&reviewer.Prepared.After.Strokes[1].Hairline,"Larger deliberate threshold yields a real visible line change only for selected path");
  // 999 and later -10 are outside the two pages, so the spinner must clamp to 2 and then to 1.
  reviewer.Navigator.Set(999,true);await reviewer.LastRender;
  Check(reviewer.DisplayedPage==2&&reviewer.Navigator.Value==2,"Page spinner clamps to actual selected source pages");
  reviewer.Navigator.Set(-10,true);await reviewer.LastRender;
  Check(reviewer.DisplayedPage==1,"Page spinner clamps to first selected source page");
  reviewer.BeforeZoom.Set(1.5);reviewer.AfterZoom.Set(1.5);
  Check(reviewer.DisplayedPage==1&&reviewer.BeforeZoom.Factor==1.5&&reviewer.AfterZoom.Factor==1.5,"Separate mouse zoom and bounded backward navigation work");
  reviewer.BeforeZoom.Set(1);reviewer.AfterZoom.Set(1);
  reviewer.PageRangeInput.Text="2";reviewer.ReviewAcknowledgement.IsChecked=true;
  await ExpectRefusedAsync(reviewer.ApplyAsync,"Changed source-page selection rejects previous proposed widths");
  reviewer.PageRangeInput.Text="1";await reviewer.RefreshAsync();
  reviewer.SelectStroke("p1-s1",true);await reviewer.PrepareSelectedAsync();
  // A committed rotation changes the job's SHA-256, so the candidate prepared just above belongs to
  // an older source.
  var unrelated=DocumentTools.Apply(RequireJob(),new ToolRequest("rotate","1",90,0,0,0,"","",0));
  await AcceptReviewedDocumentAsync(RequireJob(),unrelated,"Generated rotation",new[]{new ToolRequest("rotate","1",90,0,0,0,"","",0)});
  reviewer.ReviewAcknowledgement.IsChecked=true;
  await ExpectRefusedAsync(reviewer.ApplyAsync,"Changed source SHA rejects previously reviewed stroke candidate");
  // Undoing the rotation restores the loaded bytes before a fresh review and preparation.
  await RestoreAsync(history.Undo(committed));await reviewer.RefreshAsync();
  reviewer.SelectStroke("p1-s1",true);await reviewer.PrepareSelectedAsync();
  reviewer.UpdateLayout();await CaptureWorkshopAsync((FrameworkElement)reviewer.Content,Path.Combine(evidence,"86-thin-line-repair.png"));
  // The prepared SHA and the undo count are recorded so that Apply can be shown to commit exactly
  // those bytes as one step.
  int beforeApplyUndo=history.UndoCount;string preparedSha=reviewer.Prepared!.Job.Sha256;
  reviewer.ReviewAcknowledgement.IsChecked=true;await reviewer.ApplyAsync();
  Check(RequireJob().Sha256==preparedSha&&history.UndoCount==beforeApplyUndo+1,"Applying exact selected widths commits one Undo step");
  Check(reviewer.Status.Contains("Unselected")&&!reviewer.ApplyButton.IsEnabled,"Applied status preserves incomplete-scope explanation and prevents repeated Apply");
  Check(File.ReadAllBytes(source).SequenceEqual(originalJob.SourceBytes()),"Original source file is unchanged");
  await RestoreAsync(history.Undo(committed));
  Check(RequireJob().Sha256==originalJob.Sha256,"One Undo restores exact original line widths and PDF bytes");
  await RestoreAsync(history.Redo(committed));
  Check(RequireJob().Sha256==preparedSha,"One Redo restores the exact reviewed repaired PDF");
  // If Apply succeeds, the InvalidOperationException is not a LayoutException, so it escapes the
  // catch and ends the run.
  try{ DocumentTools.Apply(RequireJob(),new ToolRequest("thinlines","1",0,0,0,0,"","",0));throw new InvalidOperationException("Expected replay hold");}
  catch(LayoutException error){Check(error.Message.Contains("review",StringComparison.OrdinalIgnoreCase),"Saved recipe cannot silently repeat a source-specific stroke selection");}
  File.WriteAllBytes(Path.Combine(evidence,"thin-line-applied.pdf"),RequireJob().SourceBytes());
  await reviewer.RefreshAsync();
  // Only the deliberately unselected stroke should remain a candidate.
  Check(reviewer.Review?.EligibleStrokes==1&&reviewer.Review.Strokes[1].Hairline,"Reinspection reports the deliberately unselected hairline as still unfixed");
  }finally{
  // Closing may not hide the window at once, so IsVisible is polled every 20 ms for up to 15
  // seconds.
  reviewer.Close();var closeDeadline=DateTime.UtcNow.AddSeconds(15);
  while(reviewer.IsVisible&&DateTime.UtcNow<closeDeadline)await Task.Delay(20);
  }
  Check(!reviewer.IsVisible,"Thin-line reviewer closes after native preview drains");
  // The passed count is taken from the check list itself.
  File.WriteAllText(Path.Combine(evidence,"thin-line-ui-results.json"),System.Text.Json.JsonSerializer.Serialize(new{passed=checks.Count,checks},new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));
 }
}
