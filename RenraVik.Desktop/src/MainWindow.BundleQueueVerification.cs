/*
 * Runs an end-to-end self-test of the grouped job-folder workflow through its real windows. It
 * first builds a one-up A4 profile and round-trips it through a saved file. It then starts the
 * watcher from the setup window and submits a reordered two-file job through the intake window.
 * Next it inspects the delivered outputs, feeds the queue an unfinished folder and a malformed
 * folder, and checks the monitor, a stop and restart, and window closing. Each passing check is
 * appended to a list that becomes the results file, and the first failure throws and ends the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using RenraVik.BundleQueue;
using RenraVik.Core;
using RenraVik.Intake;
using RenraVik.Pdf;
using RenraVik.Workflow;
namespace RenraVik.App;
public partial class MainWindow : Window{
 /// <summary>
 /// The checks list collects passed check names in order, so the count written at the end is the
 /// number of checks that passed.
 /// </summary>
 async Task BundleQueueUiAsync(string evidence,string? fixture){Directory.CreateDirectory(evidence);var checks=new List<string>();
  // A failed condition throws at once, so no later step runs and no results file is written.
  void Check(bool ok,string q){if(!ok)throw new InvalidOperationException(q);checks.Add(q);System.Diagnostics.Trace.WriteLine("BundleQueueUi: "+q);}
  // The open job's hash and the undo count are captured here so later checks can prove that
  // grouped submission never touched the main document.
  ExperienceInput.SelectedIndex=2;ApplySettings(new LayoutSettings());await LoadPdfAsync(fixture);string original=RequireJob().Sha256;int undo=history.UndoCount;
  // These three folders are the ones the profile below points at as Input, Output and Attention.
  string queueRoot=Path.Combine(evidence,"queue");foreach(string n in new[]{"Input","Output","Attention"})Directory.CreateDirectory(Path.Combine(queueRoot,n));
  // One row and one column on a 210 by 297 sheet gives a one-up layout, so each selected page
  // needs its own sheet.
  var geometry=new LayoutSettings{SheetWidth=210,SheetHeight=297,Rows=1,Columns=1,Mode=LayoutMode.Grid,Scaling=Scaling.FitProportionally};
  var checkOptions=new PrintCheckOptions(0,false,0){Selected=new[]{"Fonts"}};
  var production=new ProductionDetails("","","","",new StockProfile("Generated A4 stock",210,297,120,.1,GrainDirection.Unknown,.05m,null),new EquipmentProfile("Generated sample equipment",20,20,2000,2000,0,0,0,0,40,400,true,5,80,1000,1000),new RunCosts(5,1,0,0,0,.01m,.05m,0,0,20m,10,0,0,0,"GBP"),null!,checkOptions);
  var profile=new BundleQueueProfile("Generated ordered office job",Path.Combine(queueRoot,"Input"),Path.Combine(queueRoot,"Output"),Path.Combine(queueRoot,"Attention"),new RenraVik.Workflow.WorkflowProfile("Generated workflow",new Recipe("One-up test",Array.Empty<ToolRequest>(),geometry,1,2000),checkOptions,production,new RenraVik.Workflow.WorkflowPolicy(null,null,true,true,"Generated sample qualification only; no physical production.")),1);
  var setup=new BundleWorkflowsWindow(this);setup.Show();
  try{
   // The profile is saved and reloaded before any other step, so the rest of the run uses what the
   // window read back rather than the object built in code.
   setup.SetProfile(profile);string profilePath=Path.Combine(evidence,"test.renravikbundle");BundleWorkflowsWindow.SaveProfile(profilePath,setup.ReadProfile());setup.LoadProfile(profilePath);Check(setup.ReadProfile().Workflow.Production.Costs==production.Costs&&setup.ReadProfile().Workflow.Policy.AcceptanceReason==profile.Workflow.Policy.AcceptanceReason,"Saved grouped profile reopens exact costs and explicit check policy");
   // The button is found by its caption, so renaming that caption breaks this lookup. If no
   // session was created, the window's status text becomes the error message.
   Button start=MouseMenus.Walk<Button>(setup).Single(b=>b.Content?.ToString()=="Start watching ready jobs");start.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));await setup.LastAction;var session=setup.SelectedSession??throw new InvalidOperationException(setup.Status);
   Check(session.Running&&session.Queue.IsRunning,"Actual grouped-workflow Start action launches its watcher");
   await VerifyWorkflowPolicyUiAsync(setup,session,profile,evidence);
   // The two samples are 3 and 2 pages, and their file names sort in the opposite order to how
   // they are submitted.
   var first=DocumentTools.Sample(3,148,210,Path.Combine(evidence,"source-z.pdf"));File.WriteAllBytes(first.SourcePath,first.SourceBytes());
   var second=DocumentTools.Sample(2,148,210,Path.Combine(evidence,"source-a.pdf"));File.WriteAllBytes(second.SourcePath,second.SourceBytes());var intake=new IntakeWorkshop(this){SuggestedBundleInput=profile.Input};intake.Show();
   try{
    // Moving the second entry up by one puts source-a ahead of source-z.
    await intake.AddFilesAsync(new[]{first.SourcePath,second.SourcePath});intake.SelectEntry(1);intake.MoveSelected(-1);
    // The "2..1" range is set while source-a is selected, and "1,3" is set after switching to
    // entry 1, source-z. This gives the page order 2, 1, 1, 3, which is four pages in total.
    intake.RangeInput.Text="2..1";intake.SelectEntry(1);
    intake.RangeInput.Text="1,3";await intake.PreviewAsync();Check(intake.ReadyButton.IsEnabled&&intake.Prepared?.Pages.Count==4,"Preview enables complete-job submission for the exact selected page order");
    await intake.SubmitReadyAsync(profile.Input);
    IntakeResult read=ReadyBundle.Read(intake.LastSubmittedBundle??throw new InvalidOperationException("Submission path missing."));
    // Sources are compared by hash in submission order, so source-a (second) must come first.
    Check(read.Pages.Select(p=>p.SourcePage).SequenceEqual(new[]{2,1,1,3})&&read.Sources[0].Sha256==second.Sha256&&read.Sources[1].Sha256==first.Sha256,"Ready submission retains original hashes and explicit per-file ranges");
    Check(RequireJob().Sha256==original&&history.UndoCount==undo,"Sending a grouped job leaves the open main PDF and Undo history unchanged");
    await CaptureWorkshopAsync((FrameworkElement)intake.Content,Path.Combine(evidence,"62-ready-job-submission.png"));
   }finally{intake.Close();}
   // The polling wait lets the background watcher pick up the submitted folder. The returned tuple
   // holds findings and a message.
   await WaitForAsync(()=>session.Queue.Snapshot().Any(r=>r.State==BundleQueueState.Ready));var ready=session.Queue.Snapshot().Single(r=>r.State==BundleQueueState.Ready);var recorded=BundleWorkflowsWindow.ReadRecordedFindings(profile,ready);
   Check(recorded.Item1.Any(finding=>finding.Code=="equipment/Marks and physical qualification"),"Completed-job review reads hash-verified production findings");
   string delivered=ready.OutputDirectory??throw new InvalidOperationException("Completed output is missing.");
   // The READY file is required along with the PDFs, price, findings and repeat pack.
   Check(new[]{"printer.pdf","operator-ticket.pdf","cost-estimate.json","repeat.renravikpack","findings.json","READY"}.All(n=>File.Exists(Path.Combine(delivered,n))),"Unattended grouped workflow produces checked PDFs, price, operator ticket and repeat assets");
   WorkflowCost cost=System.Text.Json.JsonSerializer.Deserialize<WorkflowCost>(File.ReadAllBytes(Path.Combine(delivered,"cost-estimate.json")),RenraVik.Workflow.ProductionWorkflow.JsonOptions)!;
   // Four one-up pages on each of 5 runs gives 4 × 5 = 20 good sheets.
   Check(cost.Estimate.Runs==5&&cost.Estimate.GoodSheets==20&&cost.Assumptions.UnitsPerRun==1,"Cost and run count match the four-page one-up form and supplied quantity");
   using(var zip=System.IO.Compression.ZipFile.OpenRead(Path.Combine(delivered,"repeat.renravikpack")))Check(zip.Entries.Any(e=>e.FullName.Contains("original",StringComparison.OrdinalIgnoreCase)),"Repeat output retains source assets");
   // This folder has a manifest but no READY marker, so the scan must leave the queue at its
   // single earlier record.
   var folder=Path.Combine(profile.Input,"unfinished");Directory.CreateDirectory(folder);File.WriteAllText(Path.Combine(folder,"manifest.json"),"{}");await Task.Run(()=>session.Queue.ScanOnceAsync());
   Check(session.Queue.Snapshot().Count==1,"An incomplete folder without READY remains unprocessed");
   // An empty manifest with a READY marker must yield an Invalid record and a JSON explanation
   // under Attention.
   string badJob=Path.Combine(profile.Input,"bad-job");Directory.CreateDirectory(badJob);File.WriteAllText(Path.Combine(badJob,"manifest.json"),"{}");File.WriteAllText(Path.Combine(badJob,"READY"),"broken");await Task.Run(()=>session.Queue.ScanOnceAsync());
   var bad=session.Queue.Snapshot().Single(r=>r.State==BundleQueueState.Invalid);
   Check(!string.IsNullOrWhiteSpace(bad.Message)&&Directory.GetFiles(profile.Attention,"*.json",SearchOption.AllDirectories).Length>0,"Malformed ready job produces a persistent explained Attention result");
   // The monitor should show two rows: the completed job and the held one.
   await WaitForAsync(()=>setup.VisibleJobCount==2);
   Check(setup.JobDetail.Contains("Job reference:"),"Live monitor displays completed and held records with their explanation");
   var held=BundleWorkflowsWindow.ReadRecordedFindings(profile,bad);
   Check(held.Item1.Length==0&&held.Item2.Contains("READY"),"Held I/O jobs retain their exact explanation without inventing an acceptable check");
   // The wait exceeds one second, so at least one monitor poll runs while the selection is set.
   setup.DetailBox.Select(3,12);string detail=setup.JobDetail;setup.RefreshMonitor();await Task.Delay(1100);
   Check(setup.JobDetail==detail&&setup.DetailBox.SelectionStart==3&&setup.DetailBox.SelectionLength==12,"Unchanged monitor polls preserve detailed text selection and reading position");
   await CaptureWorkshopAsync((FrameworkElement)setup.Content,Path.Combine(evidence,"63-grouped-workflow-monitor.png"));
   // Hiding, showing and widening the window forces a redraw before its width is measured.
   setup.Hide();setup.Show();setup.Width+=12;await Task.Delay(100);setup.UpdateLayout();Check(((FrameworkElement)setup.Content).ActualWidth>700,"Grouped workflow setup and monitor redraw after hide/show and resize");
   // The restart reuses the same profile folders, so the rescan must find the earlier output
   // rather than produce it again.
   CloseCurrentJob();Check(job==null&&session.Running&&session.Queue.IsRunning,"Closing the main job keeps the grouped workflow running");await StopBundleWorkflowAsync(session);var resumed=StartBundleWorkflow(profile);await Task.Run(()=>resumed.Queue.ScanOnceAsync());
   Check(resumed.Queue.Snapshot().Count(r=>r.State==BundleQueueState.Ready)==1&&resumed.Queue.Snapshot().Single(r=>r.State==BundleQueueState.Ready).OutputDirectory==delivered,"Stop and restart preserve the existing verified output without duplicate production");
   setup.Close();Check(resumed.Queue.IsRunning,"Closing grouped setup leaves the watcher running");
   // The restarted watcher keeps running after the test and is stopped only when the main window
   // closes.
   File.WriteAllText(Path.Combine(evidence,"grouped-output-path.txt"),delivered);File.WriteAllText(Path.Combine(evidence,"bundle-ui-results.json"),System.Text.Json.JsonSerializer.Serialize(new{passed=true,count=checks.Count,checks},new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));Closed+=(_,_)=>_=StopBundleWorkflowAsync(resumed);}
  finally{if(setup.IsVisible)setup.Close();}
 }
}
