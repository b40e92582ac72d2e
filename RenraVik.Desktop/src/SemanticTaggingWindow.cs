/*
 * Lets the user classify the text blocks of an inspected PDF, reorder them and set the title and
 * language. It then prepares a tagged candidate off the UI thread and shows the source and
 * candidate pages side by side. Every edit calls Invalidate, which bumps a generation counter and
 * drops the candidate, so a preparation or preview that finishes after an edit is discarded. All
 * actions run through RunAsync, which lets only one run at a time and counts active work so the
 * controls stay disabled meanwhile. Applying needs an unchanged source hash, a candidate built
 * from this exact draft, and a preview of every page.
 */
using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Collections.ObjectModel; using RenraVik.Core; using RenraVik.Pdf; using System.Text.Json;
namespace RenraVik.App;
sealed partial class SemanticTaggingWindow:Window{
 readonly MainWindow host; readonly PdfJob source; readonly Image before=new(){Stretch=Stretch.Uniform},after=new(){Stretch=Stretch.Uniform};
 readonly CancellationTokenSource cancellation=new(); readonly SemaphoreSlim gate=new(1,1);
 /// <summary>
 /// generation is read before an await and checked after it to spot stale results; active counts
 /// operations in flight; closing means close once idle, and closed means the window is already
 /// gone.
 /// </summary>
 readonly HashSet<int> viewed=[]; SemanticInspection? inspection; SemanticPreparation? prepared; string? preparedDraft; int generation,active; bool closing,closed;
 readonly TextBlock status=Text(),structure=new(){TextWrapping=TextWrapping.Wrap,MinHeight=54},dimensions=Text();
 internal readonly ObservableCollection<Row> Rows=[];
 internal readonly DataGrid Blocks=new(){AutoGenerateColumns=false,CanUserAddRows=false,CanUserDeleteRows=false,Height=250};
 internal readonly TextBox TitleInput=new(),LanguageInput=new(){Width=90};
 internal readonly CheckBox Decorative=new(){Content="Decorative; no alternate text"},Reviewed=new(){Content="I reviewed every actual preview and the full assignment."};
 internal readonly Button PrepareButton=new(){Content="Prepare + preview pages",Padding=new(10,5,10,5)},ApplyButton=new(){Content="Apply exact reviewed tags",IsEnabled=false,Padding=new(10,5,10,5),FontWeight=FontWeights.SemiBold,Background=Brushes.BlueViolet,Foreground=Brushes.White};
 readonly Button up=new(){Content="Move earlier",Margin=new(0,0,6,0)},down=new(){Content="Move later"};
 internal readonly PageNavigator Pages;
 internal Task Ready{get;private set;}=Task.CompletedTask;
 internal Task? LastOperation{get;private set;}
 internal SemanticPreparation? Prepared=>prepared; internal bool HasPreview=>before.Source!=null&&after.Source!=null; internal string Status=>status.Text; internal int ViewedPages=>viewed.Count;
 static TextBlock Text()=>new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,5,0,5)};
 /// <summary>
 /// Clearing viewed and the Reviewed box means any edit restarts the whole page-by-page review.
 /// </summary>
 void Invalidate(){generation++;prepared=null;preparedDraft=null;after.Source=null;viewed.Clear();Reviewed.IsChecked=false;structure.Text="No current tag tree prepared. Prepare this draft and review its actual structure and pages.";Actions();}
 internal void ChangedForCheck(){Invalidate();Blocks.Items.Refresh();}
 /// <summary>
 /// Ignored while work runs or at either end, for example index 0 with direction -1 gives target -1
 /// and returns; reselecting the row keeps it selected after the move.
 /// </summary>
 void Move(int direction){if(active>0||Blocks.SelectedItem is not Row row)return;int index=Rows.IndexOf(row),target=index+direction;if(target<0||target>=Rows.Count)return;Rows.Move(index,target);Invalidate();Blocks.SelectedItem=row;}
 /// <summary>
 /// Before inspection finishes the fingerprint is empty.
 /// </summary>
 SemanticDraft Draft()=>new(inspection?.Fingerprint??"",TitleInput.Text,LanguageInput.Text,Rows.Select(r=>r.Assignment()).ToArray(),Decorative.IsChecked==true);
 void Current(){ if(source.Sha256!=host.RequireJob().Sha256)throw new LayoutException("The working PDF changed. Close and inspect the new revision before tagging.");
 // The draft is compared by its JSON form, so any change to order, roles, table coordinates, alt
 // text, title, language or the decorative flag since preparation fails here.
 if(prepared==null||preparedDraft!=JsonSerializer.Serialize(Draft())||!HasPreview||viewed.Count!=source.Pages.Count)throw new LayoutException("Prepare this exact draft and review every actual before/after page before applying.");}
 /// <summary>
 /// Prepare stays disabled until inspection has loaded and reported no holds.
 /// </summary>
 void Actions(){bool idle=active==0&&!closing;Blocks.IsEnabled=TitleInput.IsEnabled=LanguageInput.IsEnabled=Decorative.IsEnabled=up.IsEnabled=down.IsEnabled=Pages.IsEnabled=idle;PrepareButton.IsEnabled=idle&&inspection?.Holds.Length==0;
 // Current throws whenever the candidate cannot be applied; catching it turns that into a disabled
 // Apply button.
 try{Current();ApplyButton.IsEnabled=idle&&Reviewed.IsChecked==true;}catch{ApplyButton.IsEnabled=false;}}
 /// <summary>
 /// Open edits are committed so the draft includes them, then a background-priority yield lets the
 /// Invalidate queued by CellEditEnding run before the generation token is taken.
 /// </summary>
 internal async Task PrepareAsync(){if(!Blocks.CommitEdit(DataGridEditingUnit.Cell,true)||!Blocks.CommitEdit(DataGridEditingUnit.Row,true))throw new LayoutException("Finish the current cell and correct any invalid table coordinates.");await Dispatcher.InvokeAsync(()=>{},System.Windows.Threading.DispatcherPriority.Background);
 if(source.Sha256!=host.RequireJob().Sha256)throw new LayoutException("The source changed; inspect the current revision again.");Invalidate();int token=generation;var draft=Draft();var result=await Task.Run(()=>SemanticTagging.Prepare(source,draft,cancellation.Token),cancellation.Token);
 // A changed token means an edit landed during the background preparation, so its result is thrown
 // away.
 if(token!=generation)throw new LayoutException("Draft changed during preparation. Review again.");prepared=result;preparedDraft=JsonSerializer.Serialize(draft);
 // Depth is capped at 12, two spaces per level, so indents never exceed 24 spaces; alt text is
 // shown in place of block text when present.
 structure.Text="PROPOSED SEMANTIC ORDER\n"+string.Join("\n",result.After.Nodes.Where(n=>n.Role is not("Root"or"Document")).Select(n=>new string(' ',Math.Min(12,n.Depth)*2)+n.Role+" · "+(n.Alt??n.Text)));
 await ShowPagesAsync();}
 /// <summary>
 /// The page, the generation and the candidate are captured before rendering so later checks can
 /// tell whether they still hold.
 /// </summary>
 async Task ShowPagesAsync(){int page=Pages.Value-1;int token=generation;var result=prepared;
  var (left,right)=(await host.ToolBitmapAsync(source,page,750),result==null?null:await host.ToolBitmapAsync(result.Document,page,750));
  // If the page changed, an edit arrived or closing began during rendering, the bitmaps are
  // dropped rather than shown for the wrong state.
  cancellation.Token.ThrowIfCancellationRequested();if(closing||token!=generation||page!=Pages.Value-1)return;
  // A page counts as viewed only when a candidate rendering was actually shown for it.
  before.Source=left;after.Source=right;if(result!=null)viewed.Add(page);dimensions.Text=$"Page {page+1} · source {source.Sha256[..12]} · candidate {(result==null?"not prepared":result.Document.Sha256[..12])}";
  if(result!=null)status.Text=$"Actual before/after pages viewed: {viewed.Count}/{source.Pages.Count}. Review the complete semantic tree. Deliver using Reading PDF · keep existing tags; imposition exports do not preserve accessibility structure.";}
 /// <summary>
 /// Setting closing after acceptance makes RunAsync close the window once no operation is active.
 /// </summary>
 internal async Task ApplyAsync(){Current();if(Reviewed.IsChecked!=true)throw new LayoutException("Acknowledge the actual pages and semantic structure first.");await host.AcceptReviewedDocumentAsync(source,prepared!.Document,"Create new semantic tags",[new("new-tags","all",0,0,0,0,prepared.Journal)]);closing=true;}
 /// <summary>
 /// Cancellation ends silently; any other error, including the checks' LayoutException, is shown in
 /// the status text.
 /// </summary>
 async Task RunAsync(Func<Task> action){active++;Actions();try{await gate.WaitAsync(cancellation.Token);try{await action();}finally{gate.Release();}}catch(OperationCanceledException){}catch(Exception error){status.Text=error.Message;}finally{active--;
  // Once the window has closed, its controls are no longer touched.
  if(!closed){Actions();if(closing&&active==0)Close();}}}
 static void AddPreview(string label,Image image,int column,Grid body){var panel=new DockPanel{Background=Brushes.WhiteSmoke,Margin=new(4)};Grid.SetColumn(panel,column);body.Children.Add(panel);
  var heading=new TextBlock{Text=label,Margin=new(5),FontWeight=FontWeights.SemiBold};DockPanel.SetDock(heading,Dock.Top);panel.Children.Add(heading);panel.Children.Add(new PreviewZoom(image));}
 void TitleChanged(object sender,TextChangedEventArgs e)=>Invalidate();
 void LanguageChanged(object sender,TextChangedEventArgs e)=>Invalidate();
 void DecorativeChecked(object sender,RoutedEventArgs e)=>Invalidate();
 void DecorativeUnchecked(object sender,RoutedEventArgs e)=>Invalidate();
 void ReviewedChecked(object sender,RoutedEventArgs e)=>Actions();
 void ReviewedUnchecked(object sender,RoutedEventArgs e)=>Actions();
 void CellEditEnding(object sender,DataGridCellEditEndingEventArgs e)=>Dispatcher.BeginInvoke(new Action(Invalidate));
 /// <summary>
 /// Picking a row jumps to its page, except while an operation runs.
 /// </summary>
 void BlockSelected(object sender,SelectionChangedEventArgs e){if(Blocks.SelectedItem is Row row&&active==0)Pages.Set(row.Page,true);}
 void MoveEarlier(object sender,RoutedEventArgs e)=>Move(-1);
 void MoveLater(object sender,RoutedEventArgs e)=>Move(1);
 void PageChanged(int page)=>LastOperation=RunAsync(ShowPagesAsync);
 void PrepareClicked(object sender,RoutedEventArgs e)=>LastOperation=RunAsync(PrepareAsync);
 void ApplyClicked(object sender,RoutedEventArgs e)=>LastOperation=RunAsync(ApplyAsync);
 /// <summary>
 /// Ready exposes this initial load so callers can await it.
 /// </summary>
 void WindowLoaded(object sender,RoutedEventArgs e)=>Ready=LastOperation=RunAsync(async()=>{Blocks.ItemsSource=Rows;inspection=await Task.Run(()=>SemanticTagging.Inspect(source,cancellation.Token),cancellation.Token);
  foreach(var block in inspection.Blocks)Rows.Add(new Row{BlockId=block.Id,Page=block.Page,Text=block.Text,Kind=block.Kind});
  status.Text=inspection.Holds.Length!=0?"HOLD · "+string.Join(" ",inspection.Holds):"Choose roles, meaningful order, document title and language. No role is guessed.";
  structure.Text="No new tag tree prepared. Explicitly classify each block, then review the resulting structure.";
  await ShowPagesAsync();});
 /// <summary>
 /// Cancelling and bumping generation makes results still in flight get discarded; while work is
 /// active the close is deferred, and RunAsync closes when it ends.
 /// </summary>
 void WindowClosing(object sender,System.ComponentModel.CancelEventArgs e){closing=true;cancellation.Cancel();generation++;if(active>0){e.Cancel=true;status.Text="Finishing the active inspection/preview before closing…";}}
 /// <summary>
 /// The token source is disposed only after the window has closed.
 /// </summary>
 void WindowClosed(object sender,EventArgs e){closed=true;cancellation.Dispose();}
 /// <summary>
 /// One grid line per inspected block: page, id, text and kind come from inspection, while role,
 /// table coordinates and alt text are edited.
 /// </summary>
 internal sealed class Row{public int Page{get;init;}public SemanticRole Role{get;set;}public int Table{get;set;}public int RowNumber{get;set;}public int Column{get;set;}
  public SemanticAssignment Assignment()=>new(BlockId,Role,Alt,Table,RowNumber,Column);
  public string BlockId{get;init;}="";public string Text{get;init;}="";public string Kind{get;init;}="";public string Alt{get;set;}="";}
}
