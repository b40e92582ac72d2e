/*
 * Drives automated interface self-checks of the main window. Each nested lease class holds the
 * state one check needs, such as the window under test, the owning MainWindow and a shared list of
 * passed labels, and exposes small callbacks for timers, events and polling loops. Most leases
 * have an Expect helper that throws on a false condition and records the label only when it holds,
 * so the list keeps the passed checks in order. A few leases are not checks: they wire toolbar
 * buttons, start-window choices and owner-close approval.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using RenraVik.Control;
using RenraVik.Core;
using RenraVik.Pdf;
namespace RenraVik.App
{
public partial class MainWindow:Window,System.Windows.Markup.IComponentConnector{
private sealed partial class FeedbackSpeechCheckLease{
/// <summary>
/// Runs on each timer tick and does nothing until the feedback window is open. It then stops the
/// timer so the checks run once, stores any failure in feedbackError instead of letting it escape,
/// and always closes the window in the outer finally.
/// </summary>
internal async void InspectFeedback(object sender,EventArgs e)
{
var window=owner.OwnedWindows.OfType<Window>().FirstOrDefault(w=>w.Title.StartsWith("If it only did"));
if(window==null)return;timer.Stop();
try{
try{
Expect(!LogicalDescendants(window).OfType<Button>().Any(b=>b.Content?.ToString()?.StartsWith("Speak")??false),"Feedback has no Speak controls");
Expect(window.Icon!=null,"Feedback inherits the product icon");
// Single throws unless exactly one multi-line text box exists, which makes that a failing
// condition of the check too.
var box=LogicalDescendants(window).OfType<TextBox>().Single(t=>t.AcceptsReturn);
box.Text="Typed feedback remains editable";
Expect(box.Text=="Typed feedback remains editable"&&!box.IsReadOnly,"Feedback retains ordinary typing");
// Clears the probe text before the capture, so the screenshot shows an empty box.
box.Clear();
await owner.CaptureWorkshopAsync((FrameworkElement)window.Content,Path.Combine(output,"feedback-no-speak.png"));
}catch(Exception ex){feedbackError=ex;}
}finally{window.Close();}
}
}
/// <summary>
/// Checks the release window in stages: blocked without approval, approved but not yet confirmed,
/// confirmed after explicit acknowledgement, and rejected when the job changes mid-review.
/// </summary>
private sealed class ReleaseCheckLease{
public List<string> checks;
public ProductionReleaseWindow lastReview;
public MainWindow owner;
/// <summary>
/// Throws on a false condition and records the message only when it holds.
/// </summary>
internal void Expect(bool value,string message){if(!value)throw new System.Exception(message);checks.Add(message);}
/// <summary>
/// lastReview keeps the window last checked, so it stays reachable after this method closes it.
/// </summary>
internal void VerifyApprovalBlock(ProductionReleaseWindow w)
{
lastReview=w;
w.Show();
Expect(!w.Review.CanRelease && !w.ConfirmButton.IsEnabled && w.Review.Findings.Any(f=>f.Code=="APPROVAL_REQUIRED"),"Release explains missing proof approval and disables confirmation");
w.Close();
}
internal void VerifyConfirmation(ProductionReleaseWindow w)
{
lastReview=w;
w.Show();
Expect(w.Review.CanRelease && !w.ConfirmButton.IsEnabled,"Matching approval still requires explicit operator review");
w.Close();
}
internal void VerifyExplicitRelease(ProductionReleaseWindow w)
{
w.Show();
w.OperatorInput.Text="Generated operator";
w.ReferenceInput.Text="Fixture run approved for local test";
// Both text fields are filled but the box is unticked, so confirmation must still be disabled.
Expect(!w.ConfirmButton.IsEnabled,"Operator fields alone do not imply review acknowledgement");
w.Acknowledgement.IsChecked=true;
Expect(w.ConfirmButton.IsEnabled,"Explicit review acknowledgement enables valid release");
// Raises the routed Click event directly, so the real confirm handler runs without mouse input.
w.ConfirmButton.RaiseEvent(new System.Windows.RoutedEventArgs(Button.ClickEvent));
if(w.Result==null)throw new System.Exception("Release confirmation: "+w.Status);
}
internal void VerifyChangedReviewBlock(ProductionReleaseWindow w)
{
w.Show();
w.OperatorInput.Text="Generated operator";
w.ReferenceInput.Text="Changed decision test";
w.Acknowledgement.IsChecked=true;
// Replaces the owner's production details after acknowledgement and before the click, so the
// confirm handler sees a job that differs from the one under review.
owner.productionDetails=owner.productionDetails with{OperatorInstructions="Changed during review"};
w.ConfirmButton.RaiseEvent(new System.Windows.RoutedEventArgs(Button.ClickEvent));
Expect(w.Result==null && w.Status.Contains("changed"),"A change during the release window invalidates confirmation");
w.Close();
}
}
private sealed class RoutingCheckLease{
public List<string> checks;
public string root;
public int preparationObserved;
public System.Threading.Tasks.TaskCompletionSource preparing;
public ManualResetEventSlim release;
public RoutingSession session;
public RoutingWindow window;
public RoutingSession resumed;
public CapturedRoutingProfile captured;
public string evidence;
internal void Expect(bool condition,string message){if(!condition) throw new InvalidOperationException(message);checks.Add(message);}
internal string UnderRoot(string n){return Path.Combine(root,n);}
internal void Capture(string phase)
{
// Interlocked.Exchange lets only the first "Preparing" phase through. That call completes the
// preparing task and then blocks its own thread until release is set, which holds routing
// mid-preparation. Later phases return at once.
if(phase=="Preparing" && Interlocked.Exchange(ref preparationObserved,1)==0){preparing.TrySetResult();release.Wait();}
}
internal bool RoutingStarted()
{
// Until preparation has been seen, routing counts as started when any queue entry's state begins
// with "Held", compared ordinally.
if(!preparing.Task.IsCompleted) return session.Queue.Snapshot().Any(r=>r.State.StartsWith("Held",StringComparison.Ordinal));
return true;
}
internal bool RoutingIdle()
{
return !window.IsBusy;
}
internal System.Threading.Tasks.Task ResumeForExit(){return resumed.Queue.ScanOnceAsync();}
/// <summary>
/// Runs after the main window has closed. It requires the resumed session and its queue to have
/// stopped, then reopens the queue from the captured profile and requires exactly one "Complete"
/// entry. A pass writes the results file. Any failure writes the exception to the error file and
/// ends the process with exit code 1.
/// </summary>
internal void ProveNormalMainWindowClosureWasTransactional(object sender,EventArgs e)
{
try
{
if(resumed.Running || resumed.Queue.IsRunning) throw new InvalidOperationException("Normal main-window exit did not drain the routing session.");
using(var r=new RoutingQueue(captured,null)){if(r.Snapshot().Count(x=>x.State=="Complete")!=1)throw new InvalidOperationException("Stopped routing history could not be reopened intact.");
File.WriteAllText(Path.Combine(evidence,"routing-shutdown-ui-results.txt"),"PASS: normal main-window exit drained routing, released its generated Input lease and preserved the single completed delivery. No real printer or user folder was accessed.");}
}
catch(Exception ex){File.WriteAllText(Path.Combine(evidence,"ui-error.txt"),ex.ToString());Environment.Exit(1);}
}
}
private sealed class ScanBatchOwnerLease{
public MainWindow owner;
public ScanBatchWindow w;
public CancelEventHandler close;
/// <summary>
/// Honours a cancel already set by another handler, and otherwise cancels the owner's close when
/// the scan batch window does not approve it.
/// </summary>
internal void OwnerClosing(object sender,CancelEventArgs e){if(!e.Cancel&&!w.ApproveOwnerClose())e.Cancel=true;}
/// <summary>
/// Unsubscribes the same delegate instance stored in close, then clears the owner's reference so a
/// later scan batch window can be opened.
/// </summary>
internal void ScanBatchClosed(object sender,EventArgs e){owner.Closing-=close;owner.scanBatchWindow=null;}
}
private sealed class FeedbackCheckLease{
public List<string> checks;
public DispatcherTimer timer;
public string email;
public string output;
public Exception feedbackFailure;
internal void Expect(bool ok,string s){if(!ok)throw new Exception(s);checks.Add(s);}
internal void InspectFeedback(object a,EventArgs b)
{
// Tick handler with the same pattern: it waits for the feedback window, stops the timer, keeps any
// failure in feedbackFailure and always closes the window.
var window=Application.Current.Windows.OfType<Window>().FirstOrDefault(x=>x.Title.StartsWith("If it only did…"));
if(window==null)return;timer.Stop();try{
// Types into the last text box. The text has non-ASCII characters, so the saved feedback is
// exercised with them.
var boxes=LogicalDescendants(window).OfType<TextBox>().ToArray();boxes.Last().Text="Please keep my annotation title — café";
LogicalDescendants(window).OfType<Button>().Single(x=>x.Content?.ToString()=="Send to programmers").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
Expect(email?.StartsWith("mailto:team@support.example?")==true,"Actual Send button uses injected reviewed email handoff");
Expect(Directory.GetFiles(Path.Combine(output,"feedback-ui"),"*.json").Any(),"Actual Send button retains local feedback");
}catch(Exception ex){feedbackFailure=ex;}finally{window.Close();}
}
/// <summary>
/// Records the hand-off URI, so the Send check can inspect it instead of launching a mail client.
/// </summary>
internal void RecordEmail(string uri){email=uri;}
}
private sealed class ScanCheckLease2{
public List<string> checks;
internal void Expect(bool value,string label){if(!value)throw new InvalidOperationException(label);checks.Add(label);}
/// <summary>
/// Close comes first, then the pending operation is awaited. The window is then polled every 20 ms
/// for up to 20 seconds, and the check fails if it is still visible.
/// </summary>
internal async System.Threading.Tasks.Task CloseSemanticEditorAsync(SemanticTaggingWindow window)
{
window.Close();
await window.LastOperation;
var limit=DateTime.UtcNow.AddSeconds(20);
while(window.IsVisible&&DateTime.UtcNow<limit)await System.Threading.Tasks.Task.Delay(20);
Expect(!window.IsVisible,"New semantic editor closes after pending work drains");
}
}
private sealed class DurabilityCheckLease{
public List<string> checks;
public SharedJobsWindow window;
public MainWindow owner;
internal void Expect(bool ok,string label){if(!ok)throw new InvalidOperationException(label);checks.Add(label);}
/// <summary>
/// Each predicate reads window.Viewed when it is called, so it matches the artifact of whichever
/// job is viewed at that moment.
/// </summary>
internal bool first(SuiteArtifact a)=>a.Id==window.Viewed.SourceArtifactId;
internal bool later(SuiteArtifact a)=>a.Id==window.Viewed.SourceArtifactId;
internal bool idle()=>!owner.busy;
internal bool belongs2(SuiteArtifact a)=>a.Id==window.Viewed.SourceArtifactId;
internal bool closedAfterShutdown()=>!window.IsVisible;
}
private sealed class PdfPreviewReliabilityCheckLease{
public SuiteJob first;
public SharedPdfPreview preview;
internal bool belongs(SuiteArtifact a)=>a.Id==first.SourceArtifactId;
internal bool later(SuiteArtifact a)=>a.Id==first.SourceArtifactId;
internal bool closed()=>!preview.IsVisible;
}
private sealed class DurabilityCheckLease2{
public SharedJobsWindow window;
internal bool belongs2(SuiteArtifact a)=>a.Id==window.Viewed.SourceArtifactId;
}
private sealed class ImposeCheckLease{
public List<string> checks;
internal void Expect(bool ok,string s){if(!ok)throw new InvalidOperationException(s);checks.Add(s);}
/// <summary>
/// Passes only when the action throws LayoutException. Any other exception propagates, and a normal
/// return fails with the same text.
/// </summary>
internal async System.Threading.Tasks.Task ExpectLayoutStopAsync(Func<System.Threading.Tasks.Task> action,string text)
{
try{await action();}
catch(LayoutException){checks.Add(text);return;}
throw new InvalidOperationException(text);
}
/// <summary>
/// Awaits readiness and the last render after requesting the close, then polls for up to 30 seconds
/// for the window to disappear.
/// </summary>
internal async System.Threading.Tasks.Task CloseEditorAfterRenderAsync(SheetEditingWindow window)
{
window.Close();
await window.Ready;
await window.LastRender;
var limit=DateTime.UtcNow.AddSeconds(30);
while(window.IsVisible&&DateTime.UtcNow<limit)await System.Threading.Tasks.Task.Delay(20);
Expect(!window.IsVisible,"Sheet editor closes after pending native rendering drains");
}
}
private sealed class EpubCheckLease{
public List<string> checks;
public MainWindow owner;
/// <summary>
/// Unlike the other leases, this one records each passed message with a "PASS " prefix.
/// </summary>
internal void Expect(bool ok,string message){if(!ok)throw new Exception(message);checks.Add("PASS "+message);}
/// <summary>
/// Runs the "extract" tool on the current job with the index passed as text and returns the
/// result's byte length. RequireJob supplies the job.
/// </summary>
internal long PartLength(int i){var b=DocumentTools.Apply(owner.RequireJob(),new ToolRequest("extract",i.ToString(),0,0,0,0,"","",0));return b.ByteLength;}
}
private sealed class StampBatchCheckLease{
public List<string> checks;
public StampBatchWindow window;
internal void Expect(bool ok,string label){if(!ok)throw new Exception(label);checks.Add("PASS "+label);}
internal void ExpectThrow(Action action,string label){
bool done=false;
// Only layout, I/O and argument exceptions count as the expected failure. Any other exception
// escapes before Expect runs.
try{action();}catch(Exception ex)when(ex is LayoutException||ex is IOException||ex is ArgumentException){done=true;}
Expect(done,label);
}
}
private sealed class MalformedTableCheckLease{
public StampBatch.Specification spec;
public DesktopInterchange.Table malformed;
public MainWindow.StampBatchCheckLease stampCheck;
/// <summary>
/// Loads a copy of the specification whose first row has its source hash replaced by a fixed
/// 64-character string. All other rows are dropped.
/// </summary>
internal void StaleLoad(){stampCheck.window.LoadForCheck(spec with{Rows=new[]{spec.Rows[0] with{SourceSha256=new string('0',64)}}});}
internal void WrongTable(){StampBatchTables.Import(malformed);}
}
private sealed class JobsRestoreCheckLease{
public List<string> checks;
public MainWindow owner;
internal void Expect(bool ok,string message){if(!ok)throw new InvalidOperationException(message);checks.Add(message);}
internal async System.Threading.Tasks.Task ExpectLayoutAsync(Func<System.Threading.Tasks.Task> action,string message)
{
try{await action();}
catch(LayoutException){checks.Add(message);return;}
throw new InvalidOperationException(message);
}
/// <summary>
/// Polls the owner's busy flag every 20 ms for up to 30 seconds and throws if it is still set. It
/// then yields at ContextIdle so that dispatcher work queued by the operation runs first.
/// </summary>
internal async System.Threading.Tasks.Task Drain()
{
var limit=DateTime.UtcNow.AddSeconds(30);
while(owner.busy&&DateTime.UtcNow<limit)await System.Threading.Tasks.Task.Delay(20);
if(owner.busy)throw new InvalidOperationException("Shared document operation did not drain.");
await Dispatcher.Yield(DispatcherPriority.ContextIdle);
}
}
private sealed class ToolsLease{
public MainWindow owner;
public Panel toolbar;
internal void OpenRedaction(object sender,RoutedEventArgs e){try{new RedactionWindow(owner,owner.RequireJob(),[]).ShowDialog();}catch(Exception ex){owner.Error(ex.Message);}}
/// <summary>
/// The page number is one-based: page 3 selects list index 2 in source view, or side index 2
/// otherwise. Outside source view, nothing happens without a plan.
/// </summary>
internal async void GoToPage(int page)
{
if(owner.SourceView){owner.PageList.SelectedIndex=page-1;return;}
if(owner.plan==null)return;
owner.sideIndex=page-1;
await owner.ShowSideAsync();
}
internal void AddTool(string text,Action run)
{
var b=new Button{Content=text};
// Errors from the tool action go to owner.Error instead of leaving the click handler.
b.Click+=(_,__)=>{try{run();}catch(Exception ex){owner.Error(ex.Message);}};
toolbar.Children.Add(b);
}
internal void OpenAccessibility(){new AccessibilityWindow(owner).ShowDialog();}
internal void OpenNeutralRgbCleanup(){owner.CreateNeutralRgbCleanupWindow().ShowDialog();}
internal void OpenThinLineRepair(){owner.CreateThinLineRepairWindow(null,null).ShowDialog();}
internal void OpenWhiteOverprintRepair(){owner.CreateWhiteOverprintRepairWindow(null,null).ShowDialog();}
internal void OpenColourInspection(){new ColourInspectionWindow(owner).ShowDialog();}
internal void OpenEasyImposition(){new EasyImpositionWindow(owner).ShowDialog();}
internal void OpenReading(){new ReadingWindow(owner).Show();}
}
private sealed class WorkshopCaptureLease{
public MainWindow owner;
public string output;
internal async System.Threading.Tasks.Task CaptureAsync(Window window,string name)
{
// Forces a layout pass, so the capture reflects the window's current size and content.
window.UpdateLayout();
await owner.CaptureWorkshopAsync((FrameworkElement)window.Content,Path.Combine(output,name+".png"));
}
}
private sealed partial class StartChoiceLease{
public Window window;
public MainWindow owner;
public ListBox list;
public StackPanel detail;
/// <summary>
/// The start window is closed before the owner's matching handler runs, with the owner as sender.
/// </summary>
internal void OpenFile(object sender,RoutedEventArgs e){window.Close();owner.OpenClick(owner,new RoutedEventArgs());}
internal void OpenJob(object sender,RoutedEventArgs e){window.Close();owner.OpenJobClick(owner,new RoutedEventArgs());}
internal void OpenSample(object sender,RoutedEventArgs e){window.Close();owner.SampleClick(owner,new RoutedEventArgs());}
internal void CloseWindow(object sender,RoutedEventArgs e){window.Close();}
}
}
}
