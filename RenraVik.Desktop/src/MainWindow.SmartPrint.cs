/*
 * Supports self-tests that record narrated walkthrough scenes and check redaction saves and
 * workflow decisions. The check recorders append a label only when a check passes and throw with
 * that label otherwise, so each list holds the passed checks in order. ExpectRejected passes only
 * when the action throws LayoutException. WorkshopRecorder writes numbered PNG and WAV pairs.
 * RecipientSaves drives redaction saves to fixed paths. WorkflowDecisionCapture takes a screenshot
 * of the workflow editor and then uses a one-shot timer to click its apply button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Windows.Media.SpeechSynthesis;
using RenraVik.Pdf;
using RenraVik.Core;
using RenraVik.BundleQueue;
using RenraVik.Workflow;
namespace RenraVik.App;
public partial class MainWindow {
 private sealed class CheckRecorder {
  public List<string> checks;
  internal void Check(bool ok,string label){if(!ok)throw new InvalidOperationException(label);checks.Add(label);}
  internal async Task ExpectRejected(Func<Task> action,string label){
   try{await action();}
   catch(LayoutException){checks.Add(label);return;}
   throw new InvalidOperationException(label);
  }
 }
 private sealed class WorkshopRecorder {
  public List<object> scenes;
  public MainWindow owner;
  public string output;
  public SpeechSynthesizer speech;
  internal async Task AddSceneAsync(FrameworkElement content,string title,string hint,string narration){
   // Scenes are numbered from 01 with two digits, so the third scene writes "03.png" and "03.wav".
   var number=$"{scenes.Count+1:00}";
   // Awaiting an empty ContextIdle operation lets queued higher-priority work such as layout and
   // rendering finish before the capture.
   await owner.Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ContextIdle);
   await owner.CaptureWorkshopAsync(content,Path.Combine(output,number+".png"));
   // The narration is synthesized into an audio stream and copied into the WAV file with the same
   // number.
   using var stream=await speech.SynthesizeTextToStreamAsync(narration);
   using var audio=stream.AsStreamForRead();
   using var file=File.Create(Path.Combine(output,number+".wav"));
   await audio.CopyToAsync(file);
   // Scene entries store file names relative to output.
   scenes.Add(new{Image=number+".png",Audio=number+".wav",Title=title,Hint=hint,Narration=narration});
  }
 }
 private sealed class FailureCheckRecorder {
  public List<string> checks;
  /// <summary>
  /// Unlike the other recorders, this one throws a plain Exception.
  /// </summary>
  internal void Check(bool ok,string message){if(!ok)throw new Exception(message);checks.Add(message);}
  internal async Task ExpectRejected(Func<Task> action,string message){
   try{await action();}
   catch(LayoutException){checks.Add(message);return;}
   throw new Exception(message);
  }
 }
 private sealed class RedactionChecks {
  public List<string> checks;
  public string output;
  internal void Check(bool value,string text){if(!value)throw new InvalidOperationException(text);checks.Add(text);}
  internal async Task ExpectRejected(Func<Task> action,string text){
   try{await action();}
   catch(LayoutException){checks.Add(text);return;}
   throw new InvalidOperationException(text);
  }
  internal async Task CloseAfterPendingWorkAsync(VectorRedactionWindow window){
   // Close is requested first, then both pending tasks are awaited, and only then is visibility
   // polled every 20 ms for up to 30 seconds.
   window.Close();
   await window.Ready;
   await window.LastRender;
   var until=DateTime.UtcNow.AddSeconds(30);
   while(window.IsVisible&&DateTime.UtcNow<until)await Task.Delay(20);
   Check(!window.IsVisible,"Vector redaction closes after pending native work drains");
  }
 }
 private sealed class RecipientSaves {
  public VectorRedactionWindow window;
  public string twoPages;
  public RedactionChecks redaction;
  /// <summary>
  /// Each save runs synchronously and returns a completed task, so it fits ExpectRejected's
  /// Func&lt;Task&gt;.
  /// </summary>
  internal Task SaveUnreviewed(){window.SaveRecipient(Path.Combine(redaction.output,"unreviewed.pdf"));return Task.CompletedTask;}
  internal Task SaveTwoPages(){window.SaveRecipient(twoPages);return Task.CompletedTask;}
  internal Task SaveJobFile(){window.SaveRecipient(Path.Combine(redaction.output,"recipient.renravikjob"));return Task.CompletedTask;}
  internal Task SaveStale(){window.SaveRecipient(Path.Combine(redaction.output,"stale.pdf"));return Task.CompletedTask;}
 }
 private sealed class ProfileCheckRecorder {
  public List<string> checks;
  internal void Check(bool b,string message){if(!b)throw new InvalidOperationException(message);checks.Add(message);}
  internal async Task ExpectRejected(Func<Task> action,string message){
   try{await action();}
   catch(LayoutException){checks.Add(message);return;}
   throw new InvalidOperationException(message);
  }
 }
 private sealed class WorkflowCheckContext {
  public List<string> checks;
  public BundleQueueProfile profile;
  public PdfJob sample;
  public WorkflowPolicyWindow editor;
  public MainWindow owner;
  public string evidence;
  internal void Check(bool condition,string text){if(!condition)throw new InvalidOperationException(text);checks.Add(text);}
  /// <summary>
  /// Recomputed from the profile's workflow and the sample on every call.
  /// </summary>
  internal WorkflowReview Review()=>ProductionWorkflow.Review(profile.Workflow,sample);
 }
 private sealed class WorkflowDecisionCapture {
  public DispatcherTimer click;
  public Exception captureFailure;
  public WorkflowCheckContext workflow;
  internal void ClickApply(object sender,EventArgs e){
   // Stopping the timer first ensures the click fires only once.
   click.Stop();
   // Single throws unless exactly one button has this caption.
   MouseMenus.Walk<Button>(workflow.editor).Single(c=>c.Content?.ToString()=="Apply named decisions to setup").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
  }
  /// <summary>
  /// Because this handler is async void, the catch keeps failures from escaping; the error is
  /// stored in captureFailure and the editor is closed.
  /// </summary>
  internal async void CaptureDecisions(object sender,RoutedEventArgs e){
   try{
    await workflow.owner.CaptureWorkshopAsync((FrameworkElement)workflow.editor.Content,Path.Combine(workflow.evidence,"64-workflow-check-decisions.png"));
    // The timer is started only after the screenshot, so the image shows the decisions before they
    // are applied.
    click.Start();
   }
   catch(Exception error){
    captureFailure=error;
    click.Stop();
    workflow.editor.Close();
   }
  }
 }
}
