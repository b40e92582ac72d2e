/*
 * A dialog that reads a captured PDF, inspects it off the UI thread and lists its layers and
 * holds, then prepares a flattened candidate and renders before/after previews one page at a time.
 * A revision counter ties the prepared candidate to the settings it was built from, and any
 * settings change clears the review. Writing is allowed only when every page has been shown for
 * the current revision, the options and source hash still match, and the operator has confirmed.
 * Closing cancels the shared token and waits for any running engine operation before the window
 * actually closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.ComponentModel;
using RenraVik.Core;
using RenraVik.Pdf;
namespace RenraVik.App;
internal sealed partial class FlatteningWindow:Window
{
 /// <summary>
 /// One token for the window's lifetime, passed to every inspection, preparation, render and
 /// verification call, and cancelled only in OnClosing.
 /// </summary>
 readonly CancellationTokenSource cancellation=new();
 readonly TextBlock sourceLabel=Text(),scope=Text(),status=Text(),beforeLabel=Text(),afterLabel=Text();
 readonly StackPanel layerPanel=new();readonly Button choose=Button("Choose or capture…"),prepare=Button("Prepare exact candidate"),apply=Button("Write reviewed candidate");
 readonly ComboBox mode=new(),appearance=new(),preset=new();readonly CheckBox reviewed=new(){Content="I inspected all before/after pages with this exact engine and preset. I understand widgets, comments, launch actions, embedded files, and any non-visible layers are not represented by this output MDP unless retained attachments are visible."};
 readonly Image beforeImage=new(){Stretch=Stretch.Uniform},afterImage=new(){Stretch=Stretch.Uniform};
 /// <summary>
 /// layerChoices is keyed by layer Id. viewed holds the page numbers actually displayed since the
 /// last reset, so its count must reach the page count before applying.
 /// </summary>
 readonly Dictionary<int,CheckBox> layerChoices=[];readonly HashSet<int> viewed=[];
 byte[] raw;string rawPath;FlatteningInspection inspection;bool busy, rendering, closing, allowClose, syncing;
 /// <summary>
 /// revision is bumped by Invalidate and copied into preparedRevision when a candidate is ready, so
 /// a mismatch blocks both rendering and applying. The render loop keeps working until rendered
 /// catches up with desired.
 /// </summary>
 long revision, preparedRevision;int desired=1,rendered;
 internal PageNavigator Navigator{get;}=new();internal FlatteningCandidate Prepared{get;private set;}
 internal FlatteningCandidate SelectedCandidate{get;private set;}
 internal string OriginalCurrentSha256{get;}
 internal bool UsesExternalOriginal{get;private set;}
 internal Task Ready{get;private set;}= Task.CompletedTask;internal Task LastRender{get;private set;}= Task.CompletedTask;
 internal bool HasPreviews=>beforeImage.Source is not null&&afterImage.Source is not null;
 internal int ReviewedPages=>viewed.Count;internal string Status=>status.Text;
 internal CheckBox ReviewAcknowledgement=>reviewed;internal Button ApplyButton=>apply;internal string Failure{get;private set;}
 static TextBlock Text()=>new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,5,0,5)};
 /// <summary>
 /// The task is stored in Ready so callers can await the import.
 /// </summary>
 internal void ReadyForImport(byte[] bytes,string path){Ready=LoadCapturedAsync(bytes,path,external:true);}
 internal async Task LoadFileAsync(string path)
 {
  // The size is checked before reading. 67108864 bytes is 64 × 1024 × 1024, matching the message.
  // Any failure is recorded in Failure instead of being thrown.
  try{if(new FileInfo(path).Length>67108864L)throw new LayoutException("Flattening accepts captured PDFs up to 64 MiB.");await LoadCapturedAsync(await File.ReadAllBytesAsync(path,cancellation.Token),path,external:true);}
  catch(Exception exception){Failure=exception.Message;status.Text=exception.Message;Update();}
 }
 internal async Task LoadCapturedAsync(byte[] bytes,string path,bool external)
 {
  // The call is ignored while another operation runs or the window is closing. The old state is
  // cleared before the await so nothing stale can be applied meanwhile.
  if(busy||rendering||closing)return;busy=true;Invalidate();Prepared=null;raw=null;inspection=null;Failure=null;Update();
  // The bytes are copied, so later changes to the caller's array cannot alter what is inspected,
  // prepared or previewed.
  try{byte[] snapshot=[.. bytes];var inspected=await Task.Run(()=>PdfFlattening.Inspect(snapshot),cancellation.Token);
    // A close requested during inspection discards the result. The finally block still runs
    // FinishClose.
    if(closing)return;raw=snapshot;rawPath=path;inspection=inspected;UsesExternalOriginal=external;layerChoices.Clear();layerPanel.Children.Clear();
    sourceLabel.Text=$"{Path.GetFileName(path)} · captured {inspected.PageCount} pages · {inspected.Widgets} widgets · {inspected.Comments} comments · {inspected.Layers.Length} layers\nSHA-256 {inspected.SourceSha256}";
    layerPanel.Children.Add(new TextBlock{Text="Visible layers in the captured appearance",TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.SemiBold});
    foreach(var layer in inspected.Layers){var box=new CheckBox{Content=new TextBlock{Text=layer.Name,TextWrapping=TextWrapping.Wrap},IsChecked=layer.Visible,Margin=new(0,7,0,7)};layerChoices.Add(layer.Id,box);layerPanel.Children.Add(box);box.Checked+=(_,_)=>Invalidate();box.Unchecked+=(_,_)=>Invalidate();}
    foreach(var hold in inspected.AppearanceHolds)layerPanel.Children.Add(new TextBlock{Text="Held: "+hold,TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DarkRed,Margin=new(0,8,0,8)});
    // Mode index 1 is chosen when layers exist, and 2 when there are no widgets or comments.
    // Otherwise the current selection is kept.
    if(inspected.Layers.Length>0)mode.SelectedIndex=1;else if(inspected.Widgets+inspected.Comments==0)mode.SelectedIndex=2;
    status.Text=inspected.AppearanceHolds.Length==0?"Choose the operation and appearance, then prepare the exact candidate.":"Appearance holds must be resolved in the authoring application before conversion.";
  }catch(Exception exception){Failure=exception.Message;status.Text=exception.Message;}finally{busy=false;Update();FinishClose();}
 }
 /// <summary>
 /// The preset index selects the resolution, for example index 1 gives 300. Layer ids are sorted,
 /// so the JSON comparison in RequireCurrent does not depend on dictionary order.
 /// </summary>
 FlatteningOptions Options()=>new((FlatteningMode)mode.SelectedIndex,(FlatteningAppearance)appearance.SelectedIndex,new[]{150,300,600}[preset.SelectedIndex],layerChoices.Where(p=>p.Value.IsChecked==true).Select(p=>p.Key).Order().ToArray());
 internal void SetModeForCheck(FlatteningMode value){mode.SelectedIndex=(int)value;}
 internal void SetPresetForCheck(int value){preset.SelectedIndex=value;}
 /// <summary>
 /// Math.Max maps an unselected mode (-1) to 0 for the scope text. The preset is usable only in
 /// mode 2.
 /// </summary>
 void UpdateScope(){scope.Text=PdfFlattening.Scope((FlatteningMode)Math.Max(0,mode.SelectedIndex));preset.IsEnabled=!busy&&!rendering&&mode.SelectedIndex==2;}
 /// <summary>
 /// Bumping revision makes any prepared candidate stale, and the review, viewed pages and previews
 /// are reset with it.
 /// </summary>
 void Invalidate(){revision++;reviewed.IsChecked=false;viewed.Clear();afterImage.Source=beforeImage.Source=null;rendered=0;UpdateScope();Update();}
 void RequireCurrent()
 {
  // RequireCurrent doubles as the predicate for Update and as the guard in ApplyAsync, before and
  // after engine verification.
  if(Prepared==null||raw==null||inspection==null||busy||rendering||closing||Failure!=null||preparedRevision!=revision||!HasPreviews||viewed.Count!=inspection.PageCount)throw new LayoutException("Prepare this exact source and settings, then view every before/after page before applying.");
  // The options are compared by their serialized JSON, so equal layer arrays count as equal even
  // when they are different instances.
  if(JsonSerializer.Serialize(Options())!=JsonSerializer.Serialize(Prepared.Options)||inspection.SourceSha256!=Prepared.OriginalSha256)throw new LayoutException("Source or settings changed. Prepare and review again.");
 }
 void Update()
 {
  // Any exception from RequireCurrent only disables the apply button. Prepare also needs an
  // inspection with no appearance holds.
  try{RequireCurrent();apply.IsEnabled=reviewed.IsChecked==true;}catch{apply.IsEnabled=false;}choose.IsEnabled=mode.IsEnabled=appearance.IsEnabled=!busy&&!rendering&&!closing;preset.IsEnabled=mode.IsEnabled&&mode.SelectedIndex==2;prepare.IsEnabled=mode.IsEnabled&&inspection!=null&&inspection.AppearanceHolds.Length==0;
  foreach(var box in layerChoices.Values)box.IsEnabled=mode.IsEnabled;
 }
 internal async Task PrepareAsync()
 {
  // The review state is cleared without bumping revision, so the new candidate is stamped with the
  // current revision.
  if(raw==null||rawPath==null||busy||rendering||closing)return;busy=true;Prepared=null;Failure=null;reviewed.IsChecked=false;viewed.Clear();afterImage.Source=beforeImage.Source=null;rendered=0;status.Text="Preparing a captured copy and checking the resulting PDF…";Update();
  // Rendering restarts at page 1. syncing is true only while the navigator range is reset to the
  // candidate's page count.
  try{var candidate=await PdfFlattening.PrepareAsync(raw,rawPath,Options(),cancellation.Token);if(closing)return;Prepared=candidate;preparedRevision=revision;desired=1;syncing=true;Navigator.SetRange(candidate.Document.Pages.Count,1);syncing=false;LastRender=RenderAsync();await LastRender;}
  catch(OperationCanceledException) when(closing){return;}catch(Exception exception){Failure=exception.Message;Prepared=null;status.Text="Candidate held: "+exception.Message;}finally{busy=false;Update();FinishClose();}
 }
 async Task RenderAsync()
 {
  if(rendering||Prepared==null||raw==null||closing||preparedRevision!=revision)return;rendering=true;Update();
  // The page is captured before the awaits. If navigation changes desired meanwhile, the finished
  // images are dropped and the loop renders the new page, so only displayed pages count as viewed.
  // The after image renders the candidate bytes with no visible layers.
  try{while(!closing&&rendered!=desired){var page=desired;var candidate=Prepared;var left=await PdfFlattening.RenderPreviewAsync(raw,page,candidate.Options,cancellation.Token);var right=await PdfFlattening.RenderPreviewAsync(candidate.Document.SourceBytes(),page,candidate.Options with{VisibleLayers=Array.Empty<int>()},cancellation.Token);if(closing)return;if(page==desired){beforeImage.Source=Bitmap(left);afterImage.Source=Bitmap(right);rendered=page;viewed.Add(page);beforeLabel.Text=$"Page {page} · original {candidate.OriginalSha256[..16]}…";var pageSize=candidate.Document.Pages[page-1].Size(BoxKind.Media);afterLabel.Text=$"Page {page} · {pageSize.width:0.###} × {pageSize.height:0.###} mm · {candidate.Document.Sha256[..16]}…";status.Text=$"Compared {viewed.Count} of {candidate.Document.Pages.Count} pages. {string.Join("; ",candidate.Engines.Select(engine=>$"{engine.Name} {engine.Version}"))}. Review all pages and confirm to apply.";}}}
  catch(OperationCanceledException) when(closing){return;}catch(Exception exception){Failure=exception.Message;status.Text="Preview held: "+exception.Message;}finally{rendering=false;Update();FinishClose();}
 }
 /// <summary>
 /// OnLoad decodes the image immediately, so disposing the stream is fine. Freeze makes the image
 /// read-only.
 /// </summary>
 static BitmapImage Bitmap(byte[] bytes){using var stream=new MemoryStream(bytes);var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=stream;image.EndInit();image.Freeze();return image;}
 /// <summary>
 /// RequireCurrent runs again after the awaited verification because state may have changed
 /// meanwhile. allowClose is set first so OnClosing lets this close through.
 /// </summary>
 internal async Task ApplyAsync(){RequireCurrent();if(reviewed.IsChecked!=true)throw new LayoutException("Confirm review of the exact candidate first.");var selected=Prepared;await Task.Run(selected.VerifyEngines,cancellation.Token);RequireCurrent();SelectedCandidate=selected;allowClose=true;DialogResult=true;}
 void OnClosing(object sender,CancelEventArgs e){
  // While an operation runs, the close is cancelled. That operation's finally block then calls
  // FinishClose.
  if(allowClose)return;closing=true;cancellation.Cancel();if(busy||rendering){e.Cancel=true;status.Text="Closing the active PDF-engine operation…";return;}allowClose=true;
 }
 /// <summary>
 /// BeginInvoke defers Close until the current finally block has finished.
 /// </summary>
 void FinishClose(){if(closing&&!busy&&!rendering&&!allowClose){allowClose=true;Dispatcher.BeginInvoke(Close);}}
 /// <summary>
 /// In each column the header docks at the top, the label at the bottom, and the zoomable image
 /// fills the rest.
 /// </summary>
 static void Panel(string title,Image image,TextBlock label,int column,ref Grid body){var panel=new DockPanel{Margin=new(5)};Grid.SetColumn(panel,column);body.Children.Add(panel);var header=new TextBlock{Text=title,FontWeight=FontWeights.SemiBold,Margin=new(0,6,0,6)};DockPanel.SetDock(header,Dock.Top);panel.Children.Add(header);DockPanel.SetDock(label,Dock.Bottom);panel.Children.Add(label);panel.Children.Add(new PreviewZoom(image));}
}
