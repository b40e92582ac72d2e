/*
 * Runs an end-to-end self-test of per-form colour and mono click costing by driving the real
 * production windows against a generated four-page job. It loads a sample PDF, commits cost
 * assumptions, then opens the form review, cost centre and repeat-package paths in turn, checking
 * each result. The shared state it reads back is productionDetails, the history stack and the
 * current job. Each stage depends on what the previous one committed, so the stages must run in
 * this order. The evidence folder receives the sample PDF, cost export, package, screenshot and
 * final results file.
 */
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using RenraVik.Core;
using RenraVik.Pdf;
namespace RenraVik.App;
public partial class MainWindow {
 private async Task FormCostSelfTest(string evidence){
  Directory.CreateDirectory(evidence); var checks=new List<string>();
  // A failed check throws with its own text as the message, so the first failure aborts the whole
  // test and later stages never run; passing check texts are kept in order for the results file.
  void Check(bool passed,string check){ if(!passed) throw new InvalidOperationException(check); checks.Add(check); }
  ExperienceInput.SelectedIndex=2;
  string sourcePath=Path.Combine(evidence,"generated-form-source.pdf");
  // The sample PDF is written to disk and then loaded, so later hash checks compare against bytes
  // that really came from a file.
  var source=DocumentTools.Sample(4,148,210,sourcePath);
  File.WriteAllBytes(sourcePath,source.SourceBytes());
  // Default settings are applied before loading, so the paired layout below starts from a known
  // state rather than from earlier user choices.
  ApplySettings(new LayoutSettings());
  await LoadPdfAsync(sourcePath);
  var paired=new LayoutSettings{SheetWidth=210,SheetHeight=297,Rows=1,Columns=1,Mode=LayoutMode.Grid,Duplex=DuplexMode.Flip,Scaling=Scaling.Fit,SheetLabel=true};
  await ApplyProductionLayout(paired,"Generated paired layout");
  // Later checks read ColourSidesPerRun back as 1 from this fixture; that scalar is the whole-run
  // count expected to survive per-form review and come back on fallback.
  var costs=new RunCosts(10,1,1,10,1,0.01m,0.10m,decimal.Zero,0,decimal.Zero,0,0,0,0,"GBP");
  productionDetails=new ProductionDetails("FORM-COST-FIXTURE","","","",
   new StockProfile("Generated A4",210,297,120,0.1,GrainDirection.AlongHeight,0.20m,null),
   new EquipmentProfile("Generated press",20,20,2000,2000,0,0,0,0,40,400,true,5,80,1000,1000),costs,null,null);
  CommitProductionDetails("Generated cost assumptions");
  // Every window opened here is closed in a finally block, so a failed check still tears the UI
  // down before the exception propagates.
  var centre=new ProductionCentreWindow(this); centre.Show(); SettleWindow(centre);
  try {
   // The inner finally closes the review only if it is still visible, because the success path has
   // already closed it.
   var review=await OpenFormCostAsync(centre);
   try {
    Check(review.Rows.Length==4&&review.Rows.All(a=>!a.Colour.HasValue)&&!review.ApplyButton.IsEnabled,"Opening per-form review does not silently classify a legacy whole-run count");
    Check(review.Rows.Select(a=>a.SourcePages).SequenceEqual(new[]{"1","2","3","4"})&&review.Rows.All(a=>a.ImpressionsPerRun==1),"Paired output lists each actual front/back PDF form with its source page and one impression");
    // An out-of-range value of 999 is requested; the check that follows expects it clamped to the
    // last of the four forms.
    review.Navigator.Set(999,true); await review.LastRender;
    Check(review.Navigator.Value==4&&review.RenderedForm==4&&review.Dimensions.Contains("210 × 297")&&review.Dimensions.Contains("source pages: 4"),"Bounded form spinner renders the chosen real output form with sheet size and source labels");
    review.Navigator.Set(-20,true); await review.LastRender;
    review.Zoom.Set(2);
    Check(review.Navigator.Value==1&&Math.Abs(review.Zoom.Factor-2)<0.001&&review.HasPreview,"Preview navigation clamps at the first form and zoom remains available");
    review.Zoom.Set(1);
    // Bulk mono is set first, and then forms 1 and 3 are switched one at a time through the single
    // combo box on the review; the check below shows that index 2 marks a form as colour.
    ClickButton(review,"All mono");
    review.SelectForm(1); await review.LastRender;
    MouseMenus.Walk<ComboBox>(review).Single().SelectedIndex=2;
    review.SelectForm(3); await review.LastRender;
    MouseMenus.Walk<ComboBox>(review).Single().SelectedIndex=2;
    Check(review.ReadMap().ColourFormNumbers.SequenceEqual(new[]{1,3})&&review.ApplyButton.IsEnabled,"Bulk mono and individual colour selections produce an exact reviewed map");
    // The undo count is captured before Apply so the test can prove that applying adds exactly one
    // history step.
    int undoBefore=history.UndoCount;
    ClickButton(review,"Apply reviewed form charges");
    await CloseWindowAsync(review);
    Check(history.UndoCount==undoBefore+1&&productionDetails.Costs.FormColours.ColourFormNumbers.SequenceEqual(new[]{1,3})&&productionDetails.Costs.ColourSidesPerRun==1,"Applying commits one Undo step and retains the earlier whole-run input for deliberate fallback");
    Check(productionDetails.Costs.FormColours.ArtworkSha256==RequireJob().Sha256,"Manual review binds classifications to the exact captured PDF bytes");
   } finally { if(review.IsVisible) await CloseWindowAsync(review); }
  } finally { await CloseWindowAsync(centre); }
  // Undo and then Redo are each passed through RestoreAsync before productionDetails is read, so
  // the checks see the restored state and not the history entry alone.
  await RestoreAsync(history.Undo(committed));
  Check(productionDetails.Costs.FormColours==null&&productionDetails.Costs.ColourSidesPerRun==1,"Undo restores the prior whole-run cost assumptions");
  await RestoreAsync(history.Redo(committed));
  Check(productionDetails.Costs.FormColours.ColourFormNumbers.SequenceEqual(new[]{1,3}),"Redo restores the exact reviewed per-form map");
  centre=new ProductionCentreWindow(this); centre.Show(); SettleWindow(centre);
  try {
   ClickButton(centre,"Calculate production cost");
   var estimate=centre.LastCostEstimate??throw new Exception("Cost button produced no estimate");
   // Twenty good sheets for ten runs fits two duplex sheets per copy of the four-page sample.
   // Three waste sheets rounded up to two whole runs gives 12 runs × 2 colour forms = 24 colour
   // impressions. The clicks are then 24 × 0.10 + 24 × 0.01 = 2.64, consistent with the fixture's
   // two per-click rates.
   Check(estimate.Runs==10&&estimate.GoodSheets==20&&estimate.WasteSheets==3&&estimate.ColourImpressions==24&&estimate.MonoImpressions==24&&estimate.Clicks==2.64m&&estimate.Total==7.24m,"Actual Calculate button totals paired forms and conservatively charges partial waste as complete extra runs");
   Check(estimate.FormBreakdown.Forms.Select(a=>a.IsColour).SequenceEqual(new[]{true,false,true,false})&&estimate.FormBreakdown.Forms.Sum(a=>a.Clicks)==estimate.Clicks&&centre.FormStatus.Contains("ignored"),"The visible breakdown and summary explain exact per-form charge choices while ignoring the retained legacy count");
   string costPath=Path.Combine(evidence,"production-cost.json");
   centre.SaveCostData(costPath);
   using(var exported=JsonDocument.Parse(File.ReadAllBytes(costPath))){
    var root=exported.RootElement;
    Check(root.GetProperty("Details").GetProperty("Costs").GetProperty("FormColours").GetProperty("ColourFormNumbers").GetArrayLength()==2
     &&root.GetProperty("Estimate").GetProperty("FormBreakdown").GetProperty("Forms").GetArrayLength()==4,"Cost estimate export retains exact map and itemised form charges");
    Check(root.GetProperty("Details").GetProperty("Costs").GetProperty("FormColours").GetProperty("ArtworkSha256").GetString()==RequireJob().Sha256
     &&root.GetProperty("Estimate").GetProperty("FormBreakdown").GetProperty("ArtworkSha256").GetString()==RequireJob().Sha256,"Exported assumptions and cost result disclose the same actual artwork binding");
   }
   // Costs are snapshotted as JSON so the comparison covers contents, including the colour-number
   // array, which record equality would compare only by reference.
   string costsBefore=JsonSerializer.Serialize(productionDetails.Costs);
   var cancelled=await OpenFormCostAsync(centre);
   ClickButton(cancelled,"All colour");
   await CloseWindowAsync(cancelled);
   Check(JsonSerializer.Serialize(productionDetails.Costs)==costsBefore,"Cancelling a reviewed draft leaves current job costing untouched");
   // The layout is changed while the centre stays open. Selecting the first tab then forces a
   // refresh that is expected to drop the old estimate.
   await ApplyProductionLayout(CurrentLayout() with{Top=12},"Generated change while costing remains open");
   MouseMenus.Walk<TabControl>(centre).Single().SelectedIndex=0;
   SettleWindow(centre);
   Check(centre.LastCostEstimate==null&&centre.FormStatus.Contains("changed"),"Returning to Cost & waste clears old totals when an in-window layout change makes the map stale");
   // The paired layout is restored so the saved package carries a map that still matches its
   // arrangement.
   await ApplyProductionLayout(paired,"Generated restore before repeat-package check");
  } finally { await CloseWindowAsync(centre); }
  string package=Path.Combine(evidence,"form-cost-repeat.renravikpack");
  SaveProductionPackage(package);
  await OpenProductionPackage(package);
  Check(productionDetails.Costs.FormColours.ColourFormNumbers.SequenceEqual(new[]{1,3})
   &&ProductionMath.Estimate(Imposer.Create(RequireJob().Pages,CurrentLayout()),productionDetails.Stock,productionDetails.Costs,RequireJob().Sha256).Total==7.24m,"A complete repeat package reopens the exact map and cost totals");
  Check(productionDetails.Costs.FormColours.ArtworkSha256==RequireJob().Sha256,"Reopened repeat package retains exact PDF-byte provenance for form choices");
  // Nested with-expressions clear only the artwork hash and keep the colour numbers, imitating a
  // map saved without byte binding.
  productionDetails=productionDetails with{Costs=productionDetails.Costs with{FormColours=productionDetails.Costs.FormColours with{ArtworkSha256=null}}};
  CommitProductionDetails("Generated older geometry-only map");
  centre=new ProductionCentreWindow(this); centre.Show(); SettleWindow(centre);
  try {
   ClickButton(centre,"Calculate production cost");
   Check(centre.LastCostEstimate==null&&centre.FormStatus.Contains("not tied to exact artwork"),"An older geometry-only map stays readable but desktop calculation explains required review");
   var older=await OpenFormCostAsync(centre);
   Check(older.Rows.All(a=>!a.Colour.HasValue)&&!older.ApplyButton.IsEnabled,"Older saved colours are not silently certified for current artwork");
   ClickButton(older,"All mono");
   older.SelectForm(1); MouseMenus.Walk<ComboBox>(older).Single().SelectedIndex=2;
   older.SelectForm(3); MouseMenus.Walk<ComboBox>(older).Single().SelectedIndex=2;
   ClickButton(older,"Apply reviewed form charges");
   await CloseWindowAsync(older);
   Check(productionDetails.Costs.FormColours.ArtworkSha256==RequireJob().Sha256,"Explicitly reclassifying an older map creates a new exact-artwork binding");
  } finally { await CloseWindowAsync(centre); }
  // Moving the top margin changes the arrangement, which makes the map committed just above stale.
  await ApplyProductionLayout(CurrentLayout() with{Top=12},"Generated layout change");
  centre=new ProductionCentreWindow(this); centre.Show(); SettleWindow(centre);
  try {
   Check(centre.FormStatus.Contains("changed")&&centre.FormStatus.Contains("classify"),"Changed layout gives the problem and concrete remapping action in Cost & waste");
   ClickButton(centre,"Calculate production cost");
   Check(centre.LastCostEstimate==null,"A stale map cannot produce a new cost result");
   var stale=await OpenFormCostAsync(centre);
   Check(stale.Rows.All(a=>!a.Colour.HasValue)&&!stale.ApplyButton.IsEnabled,"Old form indices are not silently copied onto a changed arrangement");
   ClickButton(stale,"All mono");
   ClickButton(stale,"Apply reviewed form charges");
   await CloseWindowAsync(stale);
   Check(productionDetails.Costs.FormColours.ColourFormNumbers.Length==0,"Explicit fresh review replaces a stale map without inventing colour assignments");
   ClickButton(centre,"Calculate production cost");
   Check(centre.LastCostEstimate!=null,"Fresh reviewed artwork establishes a displayed estimate before the replacement check");
   // The review is opened before the artwork changes, and the costs snapshot is taken after it
   // opens, so any write by the blocked Apply would show up as a difference.
   var pending=await OpenFormCostAsync(centre);
   string costsBefore=JsonSerializer.Serialize(productionDetails.Costs);
   var change=new ToolRequest("text","all",20,20,15,0,"Changed artwork","",0);
   var changed=DocumentTools.Apply(RequireJob(),change);
   // The text tool changes the artwork without changing its page size, so only the content hash
   // can reveal the change.
   await AcceptReviewedDocumentAsync(RequireJob(),changed,"Generated artwork change",new[]{change},false,null);
   bool blocked=false;
   // ApplyChoices is called directly. Only a LayoutException with the expected message counts as
   // blocked; any other exception escapes and fails the test.
   try { pending.ApplyChoices(); } catch(LayoutException ex) { blocked=ex.Message.Contains("artwork or layout changed"); }
   Check(blocked&&JsonSerializer.Serialize(productionDetails.Costs)==costsBefore,"An artwork change during review blocks Apply and preserves existing costs");
   await CloseWindowAsync(pending);
   ClickButton(centre,"Calculate production cost");
   Check(centre.LastCostEstimate==null,"Same-size artwork changed after classification cannot reuse its old estimate");
   var replaced=await OpenFormCostAsync(centre);
   Check(replaced.Rows.All(a=>!a.Colour.HasValue)&&!replaced.ApplyButton.IsEnabled,"Reopening review after same-size artwork replacement requires new choices");
   await CloseWindowAsync(replaced);
   // The fallback button is expected to drop the per-form map and bring back the whole-run count
   // kept since the first commit.
   ClickButton(centre,"Use whole-run colour count instead");
   Check(productionDetails.Costs.FormColours==null&&productionDetails.Costs.ColourSidesPerRun==1,"Deliberate whole-run fallback restores its retained scalar assumption");
  } finally { await CloseWindowAsync(centre); }
  // Each style rebuilds the layout on a larger sheet without duplex and commits costs with
  // FormColours set to null, so every pass starts unclassified and cannot inherit the previous
  // style's map.
  foreach(var style in new[]{PressWorkStyle.WorkAndTurn,PressWorkStyle.WorkAndTumble}){
   await ApplyProductionLayout(paired with{WorkStyle=style,SheetWidth=450,SheetHeight=640,Duplex=DuplexMode.None},"Generated "+style);
   productionDetails=productionDetails with{Stock=new StockProfile("Generated SRA2",450,640,120,0.1,GrainDirection.AlongHeight,0.2m,null),
    Costs=costs with{UnitsPerRun=2,MakeReadySheets=0,WastePercent=0,FormColours=null}};
   CommitProductionDetails("Generated combined assumptions");
   centre=new ProductionCentreWindow(this); centre.Show(); SettleWindow(centre);
   try {
    var combined=await OpenFormCostAsync(centre);
    Check(combined.Rows.Length==2&&combined.Rows.All(a=>a.ImpressionsPerRun==2)&&combined.Rows[0].SourcePages=="1, 2"&&combined.Rows[1].SourcePages=="3, 4"
     &&combined.Dimensions.Contains("BOTH passes"),style+" preview lists combined source pairs and explains both chargeable passes");
    ClickButton(combined,"All mono");
    combined.SelectForm(1); MouseMenus.Walk<ComboBox>(combined).Single().SelectedIndex=2;
    // The screenshot is captured only on the work-and-turn pass, after a layout update so the
    // captured content is current.
    if(style==PressWorkStyle.WorkAndTurn){ combined.UpdateLayout(); await CaptureWorkshopAsync((FrameworkElement)combined.Content,Path.Combine(evidence,"70-form-colour-review.png")); }
    ClickButton(combined,"Apply reviewed form charges");
    await CloseWindowAsync(combined);
    ClickButton(centre,"Calculate production cost");
    var estimate=centre.LastCostEstimate??throw new Exception("No combined estimate");
    Check(estimate.ColourImpressions==10&&estimate.MonoImpressions==10&&estimate.Clicks==1.10m&&estimate.Total==3.10m,style+" actual UI estimate charges the classified form on both passes with explicit two-item yield");
   } finally { await CloseWindowAsync(centre); }
  }
  // The file is reached only when every check has passed, so passed is always true here and the
  // count equals the number of checks listed.
  File.WriteAllText(Path.Combine(evidence,"form-cost-ui-results.json"),JsonSerializer.Serialize(new{passed=true,count=checks.Count,checks},new JsonSerializerOptions{WriteIndented=true}));
 }
}
