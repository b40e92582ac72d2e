/*
 * Runs a scripted check of the routing setup window against generated fixtures and collects a pass
 * message for every check. The current PDF is loaded first, and its hash and undo count are
 * recorded so the routing work can be shown not to change them. Example PDFs and a two-page rule
 * are written into a fresh folder tree, and the captured router is saved, edited and reloaded. The
 * method then tests matches without side effects, starts a real watcher and drives one delivery
 * through stop and restart. Screenshots and a JSON summary go to the evidence folder.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;
public partial class MainWindow:Window
{
 /// <summary>
 /// Calls must follow this order: load, capture, test, start, deliver, stop, restart. Each later
 /// step uses the session, capture or output produced by an earlier one.
 /// </summary>
 async Task qualifyRoutingUserInterfaceAsync(string evidence,string fixture)
 {
  // Every check string that Require returns is collected into checks, which is serialized at the
  // end.
  Directory.CreateDirectory(evidence);var checks=new List<string>();
  await LoadPdfAsync(fixture);
  string jobHash=RequireJob().Sha256;var undoCount=history.UndoCount;
  // A GUID in "N" form gives each run its own root, so folders and records from earlier runs never
  // collide.
  var root=Path.Combine(Path.GetFullPath(evidence),"generated-routing-"+Guid.NewGuid().ToString("N"));
  // The indices are fixed for the rest of the method: 0 is Input, 1 is Output, 2 is Attention and
  // 3 is Examples.
  string[] folders=new[]{"Input","Output","Attention","Examples"}.Select(n=>Path.Combine(root,n)).ToArray();
  foreach(string folder in folders)Directory.CreateDirectory(folder);
  // Example PDFs go into Examples rather than Input, so testing them never wakes the watcher.
  var job=DocumentTools.Sample(2,148,210,Path.Combine(folders[3],"job-test.pdf"));
  File.WriteAllBytes(job.SourcePath,job.SourceBytes());
  string invoice=Path.Combine(folders[3],"invoice-test.pdf");
  // The invoice has the same bytes as the job, so only its filename differs and only the filename
  // condition can fail.
  File.WriteAllBytes(invoice,job.SourceBytes());
  var layout=new LayoutSettings{SheetWidth=210,SheetHeight=297,Rows=1,Columns=1,Mode=LayoutMode.Grid,Scaling=Scaling.FitSheet};
  // This is the single workflow profile that the rule points to through profileId.
  var profile=new HotFolderProfile("Generated one-up workflow",folders[0],folders[1],folders[2],new Recipe("Generated A5 on A4",[],layout),new PrintCheckOptions(0,false,0){Selected=["Fonts"]},false,2,1);
  string profileId=Guid.NewGuid().ToString("N"),ruleId=Guid.NewGuid().ToString("N");
  // The rule matches "job-*.pdf" with exactly two pages and a portrait MediaBox of 148 by 210
  // within 0.1. The page limit is later raised to 4.
  var rule=new RoutingRule(ruleId,"Two-page A5 jobs",profileId,"job-*.pdf",2,2,new(BoxKind.MediaBox,148,210,RoutingOrientation.Portrait,.1),true);
  var draft=new RoutingDefinition(Guid.NewGuid().ToString("N"),1,"Generated routing qualification",folders[0],folders[1],folders[2],[rule],[new(profileId,profile)],2,false,false,"Generated fixture qualification only; unperformed checks are not claimed passed.",1);
  // session and resumed are declared before try so the checks after the first start and after the
  // restart can reach them.
  var captured=RoutingProfiles.Capture(draft);RoutingSession?session=null,resumed=null;
  RoutingWindow?window=new RoutingWindow(this);bool passed=false;
  using var release=new ManualResetEventSlim(false);
  try
  {
   // RunContinuationsAsynchronously keeps the awaiting code from running inline on whichever
   // thread raises the queue's Progress event.
   var preparing=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);int preparationObserved=0;
   window.Show();
   // Yielding at Background priority lets the window finish its first layout before the capture is
   // loaded and measured.
   await Dispatcher.Yield(DispatcherPriority.Background);
   window.LoadCapture(captured);window.UpdateLayout();
   checks.Add(Require(window.Background is SolidColorBrush brush&&brush.Color.A==255&&window.Opacity==1&&((FrameworkElement)window.Content).ActualWidth>1000,"Routing setup is opaque, visible and has usable native dimensions"));
   checks.Add(Require(window.RuleCount==1&&window.CapturedSummary.Contains(captured.Fingerprint)&&window.Status.Contains("No watcher started")&&RoutingSessions.Count==0,"Loading captured rules displays identity without automatically starting a watcher"));
   checks.Add(Require(MouseMenus.Walk<Button>(window).Where(b=>(b.Content?.ToString()is "Start this router"or "Test a PDF…"or "Save captured router…")).All(b=>!string.IsNullOrWhiteSpace(b.ToolTip?.ToString())),"Main routing actions expose explanatory hover hints"));
   string routingV1=Path.Combine(root,"router-v1.renravikroutes");
   // The file is read back through RoutingProfiles rather than from window state, so the check
   // covers what actually reached disk.
   await window.SaveToPathAsync(routingV1);var savedRouting=RoutingProfiles.Read(routingV1);
   checks.Add(Require(savedRouting.Fingerprint==captured.Fingerprint&&savedRouting.Definition.Rules.Single()==rule,"Native Save captured router retains exact revision, rules and profile fingerprint"));
   // Raising the revision and editing the selected rule, then saving and reloading, proves both
   // changes survive the file round trip.
   window.SetRevisionForCheck(2);
   window.SetRuleForCheck(rule with{Name="Two to four-page A5 jobs",MaximumPages=4});
   await ClickTileAndWaitAsync(window,"Add / update rule");
   checks.Add(Require(window.RuleCount==1&&window.Status.Contains("Rule saved"),"Add/update edits the selected rule without creating a duplicate identity"));
   string routingV2=Path.Combine(root,"router-v2.renravikroutes");
   // captured now holds the revision-2 file, so every later LoadCapture uses the edited rule.
   await window.SaveToPathAsync(routingV2);captured=RoutingProfiles.Read(routingV2);
   await window.LoadFromPathAsync(routingV2);
   checks.Add(Require(captured.Definition.Revision==2&&captured.Definition.Rules.Single().MaximumPages==4&&window.CapturedSummary.Contains("revision 2"),"Changed revision and rule conditions reopen through the actual load path"));
   var match=await window.TestPathAsync(job.SourcePath);
   checks.Add(Require(match.State=="Ready"&&match.ProfileId==profileId&&window.DecisionText.Contains("MediaBox")&&window.DecisionText.Contains("matches"),"Read-only Test explains a unique filename/page-count/physical-size match"));
   var miss=await window.TestPathAsync(invoice);
   checks.Add(Require(miss.State=="HeldUnmatched"&&window.DecisionText.Contains("Filename does not match")&&window.Status.Contains("No job was queued or delivered"),"Unmatched test explains the failed filename condition without output"));
   // The duplicate keeps every condition and changes only its Id and Name, so both rules match
   // job-test.pdf equally.
   var overlapDefinition=captured.Definition with{Rules=[..captured.Definition.Rules,captured.Definition.Rules[0]with{Id=Guid.NewGuid().ToString("N"),Name="Overlapping alternative"}]};
   window.LoadCapture(RoutingProfiles.Capture(overlapDefinition));
   var overlap=await window.TestPathAsync(job.SourcePath);
   checks.Add(Require(overlap.State=="HeldAmbiguous"&&window.DecisionText.Contains("More than one rule")&&window.DecisionText.Contains("Overlapping alternative"),"Overlapping rules hold the test with every matching rule named; no first-rule precedence"));
   var physicalDefinition=captured.Definition with{Rules=[captured.Definition.Rules[0]with{Size=new(BoxKind.TrimBox,148,210,RoutingOrientation.Any,.5)}]};
   var noTrim=DocumentTools.Sample(2,148,210,Path.Combine(folders[3],"job-no-trim.pdf"));
   using(var ms=new MemoryStream(noTrim.SourceBytes()))
   using(var document=PdfSharp.Pdf.IO.PdfReader.Open(ms,PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
   {foreach(PdfSharp.Pdf.PdfPage page in document.Pages)page.Elements.Remove("/TrimBox");document.Save(noTrim.SourcePath);}
   window.LoadCapture(RoutingProfiles.Capture(physicalDefinition));
   var unknown=await window.TestPathAsync(noTrim.SourcePath);
   checks.Add(Require(unknown.State=="HeldUnknown"&&window.DecisionText.Contains("TrimBox")&&window.DecisionText.Contains("missing"),"Missing explicit TrimBox is explained as unknown rather than guessed from MediaBox"));
   // These emptiness checks show that every test above was read-only.
   checks.Add(Require(Directory.GetFileSystemEntries(folders[0]).Length==0&&Directory.GetFileSystemEntries(folders[1]).Length==0&&Directory.GetFileSystemEntries(folders[2]).Length==0&&RoutingSessions.Count==0,"All matching tests leave Input/Output/Attention empty and create no watcher"));
   checks.Add(Require(RequireJob().Sha256==jobHash&&history.UndoCount==undoCount,"Routing setup/tests leave the current PDF and Undo history unchanged"));

   // The single-rule capture is reloaded and retested so the screenshot shows a Ready decision
   // instead of the TrimBox case.
   window.LoadCapture(captured);
   await window.TestPathAsync(job.SourcePath);
   window.UpdateLayout();
   await CaptureWorkshopAsync((FrameworkElement)window.Content,Path.Combine(evidence,"94-routing-setup-and-match.png"));
   // Hiding, showing and widening by 8 pixels force a fresh render and layout before the
   // explanation is checked again.
   window.Hide();window.Show();window.Width+=8;await Dispatcher.Yield(DispatcherPriority.Render);window.UpdateLayout();
   checks.Add(Require(window.IsVisible&&((FrameworkElement)window.Content).ActualWidth>1000&&window.DecisionText.Contains("Ready"),"Routing setup redraws its match explanation after hide/show and resize"));
   await ClickTileAndWaitAsync(window,"Start this router");session=window.SelectedSession??throw new InvalidOperationException(window.Status);
   checks.Add(Require(session.Running&&session.Queue.IsRunning&&window.Status.Contains("Watching Input"),"Actual Start button registers the generated empty Input and launches the router"));
   // A second start on the same Input is expected to be refused with a visible status, not to add
   // a watcher.
   await ClickTileAndWaitAsync(window,"Start this router");
   checks.Add(Require(RoutingSessions.Count(s=>s.Running)==1&&window.Status.Contains("already running"),"Starting the same Input twice is held visibly without a second watcher"));
   // Clearing the reference keeps the finally block from closing this window a second time.
   window.Close();window=null;
   checks.Add(Require(session.Running&&session.Queue.IsRunning,"Closing the routing window leaves its existing session running"));
   CloseCurrentJob();
   checks.Add(Require(this.job==null&&session.Running&&session.Queue.IsRunning,"Closing the current RenraVik job also leaves routing running"));

   // Interlocked.Exchange lets only the first "Preparing" message complete the task, even if
   // progress arrives on several threads.
   session.Queue.Progress+=message=>{if(message.StartsWith("Preparing",StringComparison.Ordinal)&&Interlocked.Exchange(ref preparationObserved,1)==0){preparing.TrySetResult();release.Wait();}};
   string incoming=Path.Combine(folders[0],"job-delivery.part"),ready1=Path.Combine(folders[0],"job-delivery.pdf");
   // The bytes are written under a .part name and then renamed, so the PDF only appears in Input
   // once it is fully written.
   File.WriteAllBytes(incoming,job.SourceBytes());File.Move(incoming,ready1);
   await WaitUntilAsync(()=>preparing.Task.IsCompleted,"Router did not begin the generated delivery: "+session.Queue.Status);
   checks.Add(Require(preparing.Task.IsCompleted,"Stable completed producer rename reaches actual captured workflow preparation"));
   window=new RoutingWindow(this);window.Show();window.LoadCapture(captured);window.RefreshForCheck();
   await Dispatcher.Yield(DispatcherPriority.Background);
   // Click is raised directly rather than through ClickAsync, so the busy state can be sampled
   // while stopping is under way.
   MouseMenus.Walk<Button>(window).Single(b=>b.Content?.ToString()=="Stop selected router").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
   // The short pause gives the click handler time to begin before IsBusy is read.
   await Task.Delay(80);
   checks.Add(Require(window.IsBusy&&session.Running,"Stop remains visibly busy while an actual preparation is active"));
   release.Set();
   await WaitUntilAsync(()=>!session.Running&&!session.Queue.IsRunning,"Stop did not drain the active routing delivery");
   checks.Add(Require(!session.Running&&!session.Queue.IsRunning,"Stop drains active work and releases the watcher session"));
   // Single throws unless exactly one record is Complete, and a missing OutputPath throws with
   // that record's message.
   var record=session.Records.Single(r=>r.State=="Complete");string output=record.OutputPath??throw new InvalidOperationException(record.Message);
   // The recorded hash is compared with a lowercased hash of the delivered file's current bytes.
   checks.Add(Require(File.Exists(output)&&record.OutputSha256==ProductionPackage.Hash(File.ReadAllBytes(output)).ToLowerInvariant(),"One actual delivered PDF matches its durable recorded SHA-256"));
   checks.Add(Require(PdfJob.Open(output).Pages.Count==2&&File.ReadAllBytes(ready1).SequenceEqual(job.SourceBytes()),"Delivery retains two source pages and leaves the producer's original PDF intact"));
   checks.Add(Require(record.Decision?.ProfileId==profileId&&record.Decision.State=="Ready"&&record.Message.Contains("Physical printing is not recorded"),"Completed record identifies the captured workflow and does not claim physical printing"));
   window.RefreshForCheck();window.SelectRecordForCheck(record.Id);window.UpdateLayout();
   checks.Add(Require(window.VisibleRecordCount==1&&window.DecisionText.Contains(record.SourceName)&&window.DecisionText.Contains(record.Decision.Fingerprint),"Native monitor shows the completed source, exact decision and explanation"));
   await CaptureWorkshopAsync((FrameworkElement)window.Content,Path.Combine(evidence,"95-routing-delivered-and-stopped.png"));
   // The original job-delivery.pdf is still in Input, so the restarted router must not produce a
   // second output.
   await ClickTileAndWaitAsync(window,"Start this router");resumed=window.SelectedSession??throw new InvalidOperationException(window.Status);
   // The poll runs on the thread pool and checks up to 80 times at 250 ms, about 20 seconds at
   // most, then lets the check decide.
   await Task.Run(async()=>{for(int i=0;i<80&&resumed.Records.All(r=>r.State!="Complete");i++)await Task.Delay(250);});
   checks.Add(Require(resumed.Running&&resumed.Records.Count(r=>r.State=="Complete")==1&&resumed.Records.Single(r=>r.State=="Complete").OutputPath==output,"Restart preserves the single completed delivery without another output"));
   window.Close();window=null;
   checks.Add(Require(resumed.Running&&resumed.Queue.IsRunning,"Closing the reopened monitor keeps the restarted router active"));
   File.WriteAllText(Path.Combine(evidence,"routing-output-path.txt"),output);
   File.WriteAllText(Path.Combine(evidence,"routing-ui-results.json"),System.Text.Json.JsonSerializer.Serialize(new{passed=true,count=checks.Count,checks},new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));
   // Once everything has passed, the restarted router is left running, and closing the main window
   // stops it by blocking on StopRoutingAsync.
   passed=true;Closed+=(_,_)=>{foreach(var active in RoutingSessions.Where(s=>s.Running).ToArray())StopRoutingAsync(active).GetAwaiter().GetResult();};
  }
  finally
  {
   release.Set();if(window?.IsVisible==true)window.Close();
   // Explicit failure cleanup is responsible for every watcher still alive.
   if(!passed)foreach(var active in RoutingSessions.Where(s=>s.Running).ToArray())await StopRoutingAsync(active);
  }
 }
}
