/*
 * Runs a review-then-apply workflow on the pages typed in the range box: white-overprint repair,
 * or neutral-RGB cleanup when neutral is set. RefreshAsync captures the job, then previews it and
 * prepares a repaired copy off the UI thread. RenderAsync then draws before and after bitmaps of
 * the selected page. ApplyAsync hands the prepared result to commit only after RequireCurrent and
 * a fresh fingerprint check show nothing changed since the review. The busy, rendering and closing
 * flags gate both buttons, and a close waits for running work to end.
 */
namespace RenraVik.App;
using System;
using System.Linq;

partial class WhiteOverprintRepairWindow:System.Windows.Window{
 /// <summary>
 /// capture returns the host's current job and is re-read before applying to detect edits; neutral
 /// picks which repair engine Preview and Prepare call.
 /// </summary>
 readonly MainWindow host;readonly Func<RenraVik.Pdf.PdfJob> capture;readonly Func<RenraVik.Pdf.WhiteOverprintRepairResult,System.Threading.Tasks.Task> commit;readonly bool neutral;
 /// <summary>
 /// Cancelled only by OnClosing; the token reaches Task.Run and both repair engines, so closing
 /// stops a review in progress.
 /// </summary>
 readonly System.Threading.CancellationTokenSource cancellation=new();
 readonly System.Windows.Controls.TextBlock status=Text(),beforeSize=Text(),afterSize=Text(),details=Text();
 readonly System.Windows.Controls.Image beforeImage=new(),afterImage=new();
 readonly System.Windows.Controls.CheckBox reviewed=new(){Content="I reviewed the supported repairs and what remains unresolved"};
 readonly System.Windows.Controls.Button refresh=new(){Content="Refresh review/preview",Padding=new System.Windows.Thickness(12,5,12,5),Margin=new System.Windows.Thickness(0,8,6,0)};
 readonly System.Windows.Controls.Button apply=new(){Content="Apply supported repairs",Padding=new System.Windows.Thickness(12,5,12,5),Margin=new System.Windows.Thickness(6,8,0,0),IsEnabled=false};
 /// <summary>
 /// source is the job the current review was built from; desired indexes Review.Request.Pages for
 /// the page the user wants and rendered for the page actually shown, with -1 forcing the next
 /// render.
 /// </summary>
 RenraVik.Pdf.PdfJob?source;bool busy,rendering,closing,allowClose,syncing;int desired,rendered;
 internal System.Windows.Controls.TextBox PageRangeInput{get;}
 internal PageNavigator Navigator{get;}
 internal PreviewZoom BeforeZoom{get;}
 internal PreviewZoom AfterZoom{get;}
 internal System.Threading.Tasks.Task Ready{get;private set;}
 internal System.Threading.Tasks.Task?LastRender{get;private set;}
 internal RenraVik.Pdf.WhiteOverprintRepairReview?Review{get;private set;}
 internal RenraVik.Pdf.WhiteOverprintRepairResult?Prepared{get;private set;}
 internal string Status=>status.Text;
 internal string BeforeSize=>beforeSize.Text;
 internal string AfterSize=>afterSize.Text;
 internal string Details=>details.Text;
 internal bool HasPreviews=>beforeImage.Source!=null&&afterImage.Source!=null;
 internal string?Failure{get;private set;}
 internal int DisplayedPage{get;private set;}
 internal System.Windows.Controls.CheckBox ReviewAcknowledgement=>reviewed;
 internal System.Windows.Controls.Button ApplyButton=>apply;
 static System.Windows.Controls.TextBlock Text()=>new(){TextWrapping=System.Windows.TextWrapping.Wrap,Margin=new System.Windows.Thickness(0,6,0,6)};
 /// <summary>
 /// The parsed page indices gain one each, so a parse result of 0 and 2 becomes pages 1 and 3 in
 /// the request.
 /// </summary>
 int[] CurrentPages(RenraVik.Pdf.PdfJob job)=>RenraVik.Core.PageRange.Parse(PageRangeInput.Text,job.Pages.Count,false).Select(n=>n+1).ToArray();
 /// <summary>
 /// The current selection is sorted before comparison, so it matches only if Review.Request.Pages
 /// holds the same page numbers in ascending order; any change to the artwork hash also fails.
 /// </summary>
 void RequireCurrent(){ if(source==null||Review==null||Prepared==null||busy||rendering||closing||Failure!=null||!HasPreviews)throw new RenraVik.Core.LayoutException("Wait for a complete successful review and both previews before applying supported repairs.");var job=capture();if(job.Sha256!=source.Sha256||!CurrentPages(source).OrderBy(n=>n).SequenceEqual(Review.Request.Pages))throw new RenraVik.Core.LayoutException("The artwork or selected pages changed. Review selected pages again before applying; the job has not been changed.");}
 /// <summary>
 /// Any RequireCurrent exception just disables Apply, so the button is enabled only for a complete,
 /// current review that the user has ticked.
 /// </summary>
 void UpdateApply(){try{RequireCurrent();apply.IsEnabled=reviewed.IsChecked==true;}catch{apply.IsEnabled=false;}refresh.IsEnabled=!busy&&!rendering&&!closing;}
 internal async System.Threading.Tasks.Task RefreshAsync(){
  // Re-entry is refused rather than queued; all review state is cleared first, so a failure part
  // way leaves nothing stale that Apply could accept.
  if(busy||rendering||closing){status.Text="Wait for the current review/preview to finish.";return;}busy=true;reviewed.IsChecked=false;Review=null;Prepared=null;Failure=null;source=null;rendered=-1;beforeImage.Source=afterImage.Source=null;DisplayedPage=0;details.Text="";status.Text="Inspecting selected page content and preparing a copy…";UpdateApply();
  try{
   // snapshot is a local copy of the job reference, so the background work uses the captured job
   // even if the source field is reset.
   source=capture();var request=new RenraVik.Pdf.WhiteOverprintRepairRequest(CurrentPages(source));var snapshot=source;
   // A repaired copy is prepared only when at least one paint is eligible, and it is bound to the
   // review's fingerprint; otherwise Prepared stays null and Apply can never enable. A
   // cancellation thrown while closing is swallowed, while any other failure clears the review and
   // is reported.
   var result=await System.Threading.Tasks.Task.Run(()=>{var review=Preview(snapshot,request);return(review,Prepared:review.EligiblePaints>0?Prepare(snapshot,request,review.ReviewFingerprint):null);},cancellation.Token);
   // syncing stays true only around SetRange, and desired resets to the first reviewed page. The
   // unresolved count leaves out fixable findings and the two informational codes.
   if(closing)return;Review=result.review;Prepared=result.Prepared;syncing=true;Navigator.SetRange(Review.Request.Pages.Length,1);desired=0;syncing=false;ShowDetails();LastRender=RenderAsync();await LastRender;if(Failure==null)status.Text=$"{Review.EligiblePaints} supported paint repairs · {Review.HeldPages.Length} whole pages held · {Review.Findings.Count(f=>!f.Fixable&&f.Code!="intentional-overprint-preserved"&&f.Code!="no-supported-repair")} unresolved/review findings. "+(Prepared==null?"No supported change is available. Read the reasons; this is not a preflight pass.":"The job is unchanged. Review these exact before/after pages, then Apply supported repairs. Remaining findings stay unfixed.");
  }catch(OperationCanceledException)when(closing){}catch(Exception exception){Failure=exception.Message;Review=null;Prepared=null;status.Text="Repair review could not finish: "+exception.Message+" Original artwork is unchanged.";}
  finally{busy=false;UpdateApply();FinishClose();}
 }
 /// <summary>
 /// Findings are filtered to the page at desired and labelled Fixable first, then BlocksPage, then
 /// informational; after-repair findings appear only when a prepared copy exists.
 /// </summary>
 void ShowDetails(){if(Review==null)return;var page=Review.Request.Pages[desired];details.Text="SOURCE PAGE "+page+"\n\n"+string.Join("\n\n",Review.Findings.Where(f=>f.Page==page).Select(f=>(f.Fixable?"SUPPORTED REPAIR":f.BlocksPage?"WHOLE PAGE HELD":"UNCHANGED / INFORMATION")+" · "+f.Location+"\n"+f.Message));if(Prepared!=null)details.Text+="\n\nAFTER REPAIR\n"+string.Join("\n\n",Prepared.After.Findings.Where(f=>f.Page==page).Select(f=>f.Message));}
 /// <summary>
 /// A call made while already rendering returns at once, and the running loop picks up the new
 /// desired value. Each pass records want, and bitmaps are shown only if desired still equals want
 /// after both awaits; otherwise the loop renders again. Review pages are 1-based, so one is
 /// subtracted to index the job, and the after side falls back to the source when nothing is
 /// prepared.
 /// </summary>
 async System.Threading.Tasks.Task RenderAsync(){if(rendering||source==null||Review==null||closing)return;rendering=true;UpdateApply();try{while(!closing&&rendered!=desired){var want=desired;var page=Review.Request.Pages[want]-1;var after=(Prepared?.Job)??source;var left=await host.ToolBitmapAsync(source,page,750u);if(closing)return;var right=await host.ToolBitmapAsync(after,page,750u);if(closing)return;if(desired==want){beforeImage.Source=left;afterImage.Source=right;var (bw,bh)=source.Pages[page].Size(RenraVik.Core.BoxKind.MediaBox);var (aw,ah)=after.Pages[page].Size(RenraVik.Core.BoxKind.MediaBox);beforeSize.Text=$"Page {page+1} · {bw:0.###} × {bh:0.###} mm\nOriginal PDF · {source.Sha256[..16]}…";afterSize.Text=$"Page {page+1} · {aw:0.###} × {ah:0.###} mm\n{(Prepared==null?"Unchanged":"Proposed PDF")} · {after.Sha256[..16]}…";rendered=want;DisplayedPage=page+1;}}}catch(Exception exception){Failure=exception.Message;status.Text="Before/after PDF preview failed: "+exception.Message+". Apply is held; refresh to retry.";}finally{rendering=false;UpdateApply();FinishClose();}}
 internal async System.Threading.Tasks.Task ApplyAsync(){
  // The preview is recomputed synchronously on a fresh capture; a fingerprint mismatch stops the
  // apply before busy is set.
  RequireCurrent();if(reviewed.IsChecked!=true)throw new RenraVik.Core.LayoutException("Confirm that you reviewed the supported repairs and the remaining unfixed findings first.");var snapshot=capture();if(Preview(snapshot,Review!.Request).ReviewFingerprint!=Review.ReviewFingerprint)throw new RenraVik.Core.LayoutException("The repair review changed. Refresh before applying; no job change was made.");busy=true;UpdateApply();
  // On success Prepared is cleared, so RequireCurrent fails and Apply stays disabled until a new
  // refresh. If commit throws, the exception propagates to the caller with Prepared kept.
  try{await commit(Prepared!);Prepared=null;reviewed.IsChecked=false;status.Text=neutral?"Reviewed DeviceGray changes applied as one Undo step. Original artwork remains in history. Tone may change; unchanged images/Forms and colours can still incur colour charges. Inspect PDF colour and a production proof.":"Supported white-overprint repairs applied as one Undo step. Original artwork remains in history. Unsupported findings remain unfixed; run Check before print and inspect a press proof.";}finally{busy=false;UpdateApply();FinishClose();}
 }
 /// <summary>
 /// The neutral path rewraps the request's pages for NeutralRgbCleanup and converts its review to
 /// the white-overprint review type via PaintRepairAdapters.Display.
 /// </summary>
 RenraVik.Pdf.WhiteOverprintRepairReview Preview(RenraVik.Pdf.PdfJob job,RenraVik.Pdf.WhiteOverprintRepairRequest request)=>!neutral?RenraVik.Pdf.WhiteOverprintRepair.Preview(job,request,cancellation.Token):PaintRepairAdapters.Display(RenraVik.Pdf.NeutralRgbCleanup.Preview(job,new RenraVik.Pdf.NeutralRgbCleanupRequest(request.Pages),cancellation.Token));
 RenraVik.Pdf.WhiteOverprintRepairResult Prepare(RenraVik.Pdf.PdfJob job,RenraVik.Pdf.WhiteOverprintRepairRequest request,string fingerprint)=>!neutral?RenraVik.Pdf.WhiteOverprintRepair.Apply(job,request,fingerprint,cancellation.Token):PaintRepairAdapters.Display(RenraVik.Pdf.NeutralRgbCleanup.Apply(job,new RenraVik.Pdf.NeutralRgbCleanupRequest(request.Pages),fingerprint,cancellation.Token));
 /// <summary>
 /// The first close request marks closing and cancels work; while busy or rendering the close is
 /// refused and retried later by FinishClose.
 /// </summary>
 void OnClosing(object?sender,System.ComponentModel.CancelEventArgs e){if(allowClose)return;closing=true;cancellation.Cancel();if(busy||rendering){e.Cancel=true;status.Text="Finishing the active review/preview before closing…";}else allowClose=true;}
 /// <summary>
 /// Run from every finally block: once no work remains it sets allowClose and posts Close, so the
 /// second OnClosing returns early and lets the window shut.
 /// </summary>
 void FinishClose(){if(closing&&!busy&&!rendering&&!allowClose){allowClose=true;Dispatcher.BeginInvoke(Close);}}
 /// <summary>
 /// The header docks top and the size text bottom, and the zoom is added last so it fills the space
 /// between them.
 /// </summary>
 static System.Windows.Controls.DockPanel PreviewColumn(string title,System.Windows.Controls.Image image,System.Windows.Controls.TextBlock size,int col,out PreviewZoom zoom,System.Windows.Controls.Grid body){var panel=new System.Windows.Controls.DockPanel{Margin=new System.Windows.Thickness(4)};System.Windows.Controls.Grid.SetColumn(panel,col);body.Children.Add(panel);var header=new System.Windows.Controls.TextBlock{Text=title,FontWeight=System.Windows.FontWeights.SemiBold,Margin=new System.Windows.Thickness(0,10,0,8)};System.Windows.Controls.DockPanel.SetDock(header,System.Windows.Controls.Dock.Top);panel.Children.Add(header);System.Windows.Controls.DockPanel.SetDock(size,System.Windows.Controls.Dock.Bottom);panel.Children.Add(size);zoom=new PreviewZoom(image);panel.Children.Add(zoom);return panel;}
}
