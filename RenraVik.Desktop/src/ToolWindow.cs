/*
 * Builds a tool dialog from a ToolSpec, with one text box per field on the left (some fronted by a
 * combo box) and a before/after page comparison on the right. Every edit bumps a generation
 * counter, drops the cached result and restarts a 400 ms timer. When the timer fires, PreviewAsync
 * reads the fields into a ToolRequest, renders the source page, runs the tool on a worker thread
 * and renders the changed page. It drops its work whenever the counter has moved on. A successful
 * preview stores the result and its request, which enables Apply to hand them to the host;
 * IContextualFix offers one-click resets for bad numbers, ranges, files and resize sizes.
 */
using System.Globalization;
using System.IO;
using RenraVik.Core;
using RenraVik.Pdf;
using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Media.Imaging;
using PageRange = RenraVik.Core.PageRange;
namespace RenraVik.App; public sealed class ToolWindow : Window, IContextualFix {
 /// <summary>
 /// The TextBoxes in fields are the only store Request reads from; combo boxes and the paper preset
 /// only write text into them.
 /// </summary>
 readonly MainWindow host; readonly ToolSpec spec; readonly Dictionary<string,TextBox> fields=new(); readonly Image before=new(){Stretch=Stretch.Uniform}, after=new(){Stretch=Stretch.Uniform}; readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0)}, beforeLabel=new(){FontWeight=FontWeights.SemiBold}, afterLabel=new(){FontWeight=FontWeights.SemiBold};
 readonly Button apply=new(){Content="Apply to job",IsEnabled=false,Background=new SolidColorBrush(Color.FromRgb(0xBC,0xE5,0xD7))}, preview=new(){Content="Preview change"};
 readonly PageNavigator previewPage=new();
 readonly TextBox percent=new(){Text="100"};
 readonly CheckBox usePercent=new(){Content="Resize each page by this percentage"};
 /// <summary>
 /// prepared and preparedRequest hold the last successful preview's result and the request that
 /// produced it; every edit clears them, and Apply refuses to run while preparedRequest is null.
 /// generation is bumped by each edit, each preview start and closing, so an async preview compares
 /// its captured value to notice it is stale.
 /// </summary>
 PdfJob? prepared; ToolRequest? preparedRequest; int generation;
 /// <summary>
 /// loaded stays false until the Loaded event, so field text set inside the constructor never
 /// schedules a preview; closed stops late previews from touching the window.
 /// </summary>
 bool loaded, closed;
 /// <summary>
 /// Debounce: every edit stops and restarts the timer, so a burst of keystrokes gives one preview
 /// 400 ms after the last one.
 /// </summary>
 readonly System.Windows.Threading.DispatcherTimer autoPreview=new(){Interval=TimeSpan.FromMilliseconds(400)};
 readonly TextBlock afterHint=new(){Text="Preparing preview…",TextWrapping=TextWrapping.Wrap,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(18)};
 /// <summary>
 /// Completed once the first automatic preview after loading ends, whether or not it succeeded;
 /// continuations run asynchronously so awaiting code does not run inline inside the Loaded
 /// handler.
 /// </summary>
 private readonly System.Threading.Tasks.TaskCompletionSource firstPreview = new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
 internal Task InitialPreview => firstPreview.Task;
 internal bool HasSourcePreview => this.before.Source is not null;
 internal bool HasChangedPreview => this.after.Source is not null;
 /// <summary>
 /// Self-check for the resize tool. Typing 100.1 ticks usePercent, so the request's change value
 /// must come from the percentage. The second preview asks for page int.MaxValue and expects the
 /// navigator to end on the result's last page, with both labels showing millimetre sizes.
 /// </summary>
 internal async Task VerifyPercentageAsync() {
  percent.Text="100.1";
  await PreviewAsync();
  previewPage.Set(int.MaxValue,false);
  await PreviewAsync();
  if(this.preparedRequest?.C!=100.1 || !this.HasChangedPreview || previewPage.Value!=prepared?.Pages.Count || !beforeLabel.Text.Contains("mm") || !afterLabel.Text.Contains("mm")) throw new Exception("Percentage preview, dimensions or page limits failed.");
 }
 /// <summary>
 /// Root rows: header (auto height), body with controls and previews (fills the rest), footer with
 /// buttons and status (auto height).
 /// </summary>
 public ToolWindow(MainWindow host, ToolSpec spec){ this.host=host;this.spec=spec;Owner=host;Title=spec.Title+" · preview before applying";Width=1140;Height=820;MinWidth=950;MinHeight=680;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=new SolidColorBrush(Color.FromRgb(0xf1,0xf6,0xf8));var root=new Grid{Margin=new Thickness(22),Background=Background}; root.RowDefinitions.Add(new(){Height=GridLength.Auto});root.RowDefinitions.Add(new());root.RowDefinitions.Add(new(){Height=GridLength.Auto});
  var header=new StackPanel();header.Children.Add(new TextBlock{Text=spec.Group.ToUpperInvariant(),FontSize=11,Foreground=Brushes.SlateGray});header.Children.Add(new TextBlock{Text=spec.Title,FontSize=26,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,4,0,8)});header.Children.Add(new TextBlock{Text=spec.Summary,TextWrapping=TextWrapping.Wrap,FontSize=14,Margin=new Thickness(0,0,0,20)});root.Children.Add(header);
  var grid=new Grid();grid.ColumnDefinitions.Add(new(){Width=new GridLength(310)});grid.ColumnDefinitions.Add(new());Grid.SetRow(grid,1);root.Children.Add(grid);
  var controls=new StackPanel{Margin=new Thickness(0,0,18,0)};var scroll=new ScrollViewer{Content=controls,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};grid.Children.Add(scroll);
  controls.Children.Add(new Border{Background=new SolidColorBrush(Color.FromRgb(0xda,0xec,0xf0)),Padding=new Thickness(14),Margin=new Thickness(0,0,0,18),Child=new TextBlock{Text=spec.Diagram,FontSize=19,FontFamily=new FontFamily("Segoe UI"),TextWrapping=TextWrapping.Wrap,TextAlignment=TextAlignment.Center}});
  // Same invalidation as the other edit paths; the timer restarts only after loading, while the
  // constructor's own prefills just bump generation.
  foreach(var f in spec.Fields){ controls.Children.Add(new TextBlock{Text=f.Label,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap});var input=new TextBox{Text=f.Value,ToolTip=f.Hint,Margin=new Thickness(0,5,0,3),MinHeight=30};fields[f.Key]=input;input.TextChanged+=(_,_)=>{generation++;prepared=null;preparedRequest=null;apply.IsEnabled=false;status.Text="Values changed. Updating preview…";if(loaded){autoPreview.Stop();autoPreview.Start();}};
   // For Option fields of these tools the list index is the stored value, e.g. resize option 1
   // means Change paper at 100%; other tools get an empty array and keep a plain text box.
   string[] options=f.Key=="Option"?spec.Id switch{"join"=>["Horizontal spread","Vertical spread"],"evenodd"=>["Odds, then evens","Interleave two halves"],"split"=>ProductContext.IsOffice?["Original document pages"]:["Original document pages","Impose each part"],"resize"=>["Fit artwork proportionally","Change paper at 100%"],"variable"=>["One record per source page","Repeat the first source page"],_=>[]}:[];
   if(spec.Id=="pageboxes"&&f.Key=="Option") options=["Set boundary from insets","Use PDF default (remove box)"];
   // When a combo is shown, the field's TextBox is not added to the panel but stays in fields as
   // the value store, receiving the selected box name or index as text; a null selection falls
   // back to TrimBox.
   if(spec.Id=="pageboxes"&&f.Key=="Text"){var combo=new ComboBox{ItemsSource=new[]{"MediaBox","CropBox","TrimBox","BleedBox","ArtBox"},SelectedItem=f.Value};combo.SelectionChanged+=(_,_)=>input.Text=combo.SelectedItem?.ToString()??"TrimBox";controls.Children.Add(combo);}
   else if(options.Length>0){var combo=new ComboBox{ItemsSource=options,SelectedIndex=int.Parse(f.Value),Margin=new Thickness(0,5,0,3),ToolTip=f.Hint};combo.SelectionChanged+=(_,_)=>input.Text=combo.SelectedIndex.ToString();controls.Children.Add(combo);}
   else controls.Children.Add(f.Key is "A" or "B" or "C" or "D"?NumericInput.Wrap(input,-2000,2000):input);
   controls.Children.Add(new TextBlock{Text=f.Hint,FontSize=11,Foreground=Brushes.SlateGray,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)});
   // The chosen path is written into the field, which triggers the usual invalidation and preview.
   if(f.Key=="File"){var b=new Button{Content="Choose file…",HorizontalAlignment=HorizontalAlignment.Left};b.Click+=(_,_)=>{var d=new Microsoft.Win32.OpenFileDialog{Filter=spec.Id=="variable"?"CSV data (*.csv)|*.csv":"PDF (*.pdf)|*.pdf"};if(d.ShowDialog(this)==true)input.Text=d.FileName;};controls.Children.Add(b);}
  }
  // Both inserts go to index 1, just below the diagram border, so the label ends up above the
  // combo. A preset found in Imposer.Papers turns percentage mode off and writes its width and
  // height into A/B for resize or B/C for sample; a name not found there, such as Custom, changes
  // nothing.
  if(spec.Id is "resize" or "sample"){var paper=new ComboBox{ItemsSource=PaperPolicy.Available(host.Beginner).Select(p=>p.Key).Append("Custom").ToArray(),SelectedItem="Custom",Margin=new Thickness(0,0,0,12)};controls.Children.Insert(1,paper);controls.Children.Insert(1,new TextBlock{Text="Page size preset",FontWeight=FontWeights.SemiBold});paper.SelectionChanged+=(_,_)=>{if(Imposer.Papers.TryGetValue(paper.SelectedItem?.ToString()??"",out var d)){usePercent.IsChecked=false;fields[spec.Id=="sample"?"B":"A"].Text=d.Width.ToString(CultureInfo.InvariantCulture);fields[spec.Id=="sample"?"C":"B"].Text=d.Height.ToString(CultureInfo.InvariantCulture);}};}
  // Prefills width and height from the first source page. The percentage panel goes to index 3,
  // right below the preset label and combo, and its input is limited to 0.1 to 1000 in steps of
  // 0.1.
  if(spec.Id=="resize"){var first=host.RequireJob().Pages[0].Size();fields["A"].Text=first.W.ToString("0.###");fields["B"].Text=first.H.ToString("0.###");var sizePanel=new StackPanel{Margin=new Thickness(0,0,0,12)};controls.Children.Insert(3,sizePanel);sizePanel.Children.Add(new TextBlock{Text="Percentage of each original page",FontWeight=FontWeights.SemiBold});sizePanel.Children.Add(usePercent);sizePanel.Children.Add(NumericInput.Wrap(percent,.1,1000,.1));sizePanel.Children.Add(new TextBlock{Text="100% leaves size unchanged. 100.1% enlarges both dimensions by 0.1%; 99.9% reduces them. Mixed pages keep their individual proportions. The sizing method above decides whether artwork scales with the paper.",TextWrapping=TextWrapping.Wrap,FontSize=11});
   // Width and height are disabled while percentage mode is on, because Request then takes the
   // change from the percentage; the rest mirrors a field edit.
   void traditionalSizeChanged(object? sender,EventArgs e){var tools=fields["A"];tools.IsEnabled=fields["B"].IsEnabled=usePercent.IsChecked!=true;generation++;prepared=null;preparedRequest=null;apply.IsEnabled=false;if(loaded){autoPreview.Stop();autoPreview.Start();}}
   // Editing the percentage switches percentage mode on; the direct call covers the case where the
   // box was already checked and no Checked event fires.
   percent.TextChanged+=(_,_)=>{usePercent.IsChecked=true;traditionalSizeChanged(null,EventArgs.Empty);};usePercent.Checked+=traditionalSizeChanged;usePercent.Unchecked+=traditionalSizeChanged;
  }
  var previewArea=new Grid{Margin=new Thickness(8,0,0,0)};previewArea.RowDefinitions.Add(new(){Height=GridLength.Auto});previewArea.RowDefinitions.Add(new());Grid.SetColumn(previewArea,1);grid.Children.Add(previewArea);
  var toolbar=new WrapPanel{Margin=new Thickness(0,0,0,14)};toolbar.Children.Add(new TextBlock{Text="Preview output page",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(0,0,8,0)});toolbar.Children.Add(previewPage);toolbar.Children.Add(new TextBlock{Text="Previews update automatically as you edit. These are source pages before imposition.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(8,0,0,0),Width=290,FontSize=11});previewArea.Children.Add(toolbar);
  var compare=new Grid();compare.ColumnDefinitions.Add(new());compare.ColumnDefinitions.Add(new());Grid.SetRow(compare,1);previewArea.Children.Add(compare);
  foreach(var (label,image,column) in new[]{(beforeLabel,before,0),(afterLabel,after,1)}){
   var panel=new DockPanel{Margin=new Thickness(5)};DockPanel.SetDock(label,Dock.Top);label.Margin=new Thickness(0,0,0,10);panel.Children.Add(label);
   // The hint overlay covers only the changed-page image, showing progress or the last error until
   // a preview succeeds.
   var paperGrid=new Grid();paperGrid.Children.Add(image);if(column==1)paperGrid.Children.Add(afterHint);
   panel.Children.Add(new Border{Background=Brushes.White,BorderBrush=Brushes.LightSlateGray,BorderThickness=new Thickness(1),Padding=new Thickness(6),Child=paperGrid});
   Grid.SetColumn(panel,column);compare.Children.Add(panel);
  }
  beforeLabel.Text = "BEFORE · loading";afterLabel.Text = "AFTER · preparing preview";
  var footer=new StackPanel{Margin=new Thickness(0,18,0,0)};Grid.SetRow(footer,2);root.Children.Add(footer);
  var buttons=new WrapPanel();buttons.Children.Add(preview);buttons.Children.Add(apply);var closeButton=new Button{Content="Close"};closeButton.Click+=(_,_)=>Close();buttons.Children.Add(closeButton);footer.Children.Add(buttons);footer.Children.Add(status);
  if(spec.Id is "pageboxes" or "repairbleed"){var cropBleed=new Button{Content="Crop and bleed presets…",ToolTip="Review trim, bleed, printed marks and explicitly mirrored artwork as one undoable change."};cropBleed.Click+=(_,_)=>host.CreateCropBleedWindow(this).ShowDialog();buttons.Children.Add(cropBleed);}
  if(spec.Id=="extract"){var named=new Button{Content="Named extraction batch…",ToolTip="Prepare and review several named page ranges, then publish a new output folder."};named.Click+=(_,_)=>host.CreateNamedExtractionWindow(this).ShowDialog();buttons.Children.Add(named);}
  if(spec.Id=="split"){var sizeSplit=new Button{Content="Split by file size…",ToolTip="Prepare consecutive PDFs under an actual byte ceiling, review the ranges, then save a new folder."};sizeSplit.Click+=(_,_)=>host.CreateSizeSplitWindow(this).ShowDialog();buttons.Children.Add(sizeSplit);}
  preview.Click+=async(_,_)=>
  {
   try { await PreviewAsync(); } catch(Exception ex){ status.Foreground=Brushes.DarkRed; status.Text=ex.Message; }
  };
  // Sample and split ignore the prepared job and rebuild from the stored request values; for
  // split, option 1 is Impose each part. On failure only Preview is re-enabled, so a new preview
  // is needed before applying again.
  apply.Click+=async(_,_)=>{apply.IsEnabled=preview.IsEnabled=false;try{if(preparedRequest is null)throw new LayoutException("Preview the change first.");if(spec.Id=="sample")await host.CreateSampleAsync((int)preparedRequest.A,preparedRequest.B,preparedRequest.C);else if (spec.Id=="split")await host.SplitAsync((int)preparedRequest.A,preparedRequest.Option==1);else await host.ApplyToolAsync(preparedRequest,prepared);Close();}catch(Exception ex){status.Foreground=Brushes.DarkRed;status.Text=ex.Message;preview.IsEnabled=true;}};
  Content=root;
  // Stopping first makes each tick fire once.
  autoPreview.Tick+=async(_,_)=>{autoPreview.Stop();await AutoPreviewAsync();};
  // Yielding at Render priority lets the window draw before rendering starts; the finally
  // completes InitialPreview even if the preview path throws.
  Loaded+=async(_,_)=>{ loaded=true; await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render); try { await AutoPreviewAsync(); } finally { if (!firstPreview.Task.IsCompleted) firstPreview.TrySetResult(); } };
  // Bumping generation makes any in-flight preview discard its result.
  Closed+=(_,_)=>{closed=true;generation++;autoPreview.Stop();};
  // Page changes do not clear the cached result, so PreviewAsync can reuse it and only redraw the
  // bitmaps.
  previewPage.Changed+=_=>{if(loaded){autoPreview.Stop();autoPreview.Start();}}; }
 /// <summary>
 /// Numbers are tried in the current culture and then invariant, so a value the local format
 /// rejects can still parse; a field the spec lacks reads as 0. In percentage resize mode the
 /// percentage replaces field C as the change value, and Option must be an integer from 0 to 10000.
 /// </summary>
 ToolRequest Request(){ double N(string key){var raw=Text(key,"0");if(!double.TryParse(raw,NumberStyles.Float,CultureInfo.CurrentCulture,out double n)&&!double.TryParse(raw,NumberStyles.Float,CultureInfo.InvariantCulture,out n))throw new LayoutException("Enter a number for "+key+".");return n;}double change=(spec.Id=="resize"&&usePercent.IsChecked==true)?double.Parse(percent.Text,CultureInfo.CurrentCulture):N("C");return new(spec.Id,Text("Range","all"),N("A"),N("B"),change,N("D"),Text("Text",""),Text("File",""),DocumentTools.CheckedInt(N("Option"),0,10000,"option")); }
 async Task AutoPreviewAsync() {
  // PreviewAsync takes generation+1 as its token, so an error is shown only if nothing newer
  // started since. For example, generation 4 gives expected 5, and an edit that raises it to 6
  // keeps the error silent.
  int expected=generation+1; try { await PreviewAsync(); } catch(Exception ex) { if (!closed && generation==expected) { after.Source=null; afterHint.Visibility=Visibility.Visible; afterHint.Text=ex.Message; status.Foreground=Brushes.DarkRed; status.Text=ex.Message; } }
 }
 /// <summary>
 /// Self-check: the first preview starts with a long text and is superseded at once by a second;
 /// afterwards the stored request must carry the later text, showing the stale result was
 /// discarded.
 /// </summary>
 internal async Task VerifySupersededPreviewAsync(){ fields["Text"].Text = new string('X',500); var obsolete = this.AutoPreviewAsync(); fields["Text"].Text = "Latest preview"; var latest = this.AutoPreviewAsync(); await Task.WhenAll(obsolete,latest); if(!this.HasChangedPreview || this.preparedRequest?.Text!="Latest preview") throw new Exception("An obsolete tool preview replaced the latest request.");}
 /// <summary>
 /// A numeric field counts as invalid if it fails to parse in the current culture or is infinite or
 /// NaN, and the fix restores the spec's default. A range is checked against the job's page count.
 /// A missing file is flagged for every tool except insert.
 /// </summary>
 IReadOnlyList<ContextFix> IContextualFix.Fixes() { var result=new List<ContextFix>(); foreach(var f in spec.Fields) if(fields.TryGetValue(f.Key,out var input)){ if((f.Key is "A" or "B" or "C" or "D" or "Option") && (!double.TryParse(input.Text,NumberStyles.Float,CultureInfo.CurrentCulture,out var invalidNumber) || !double.IsFinite(invalidNumber))) {var captured=f;result.Add(new("Restore "+f.Label+" to "+f.Value,"This numeric field is invalid. Use the tool's supplied value, then inspect the changed-page preview. "+f.Hint,async()=>{input.Text=captured.Value;await PreviewAsync();}));} if(f.Key=="Range"){ try{PageRange.Parse(input.Text,host.RequireJob().Pages.Count);}catch(LayoutException){result.Add(new("Use all source pages","The entered page range is invalid. Choose this only if the operation is intended for every page; the result is previewed before Apply.",async()=>{input.Text="all";await PreviewAsync();}));}} if(f.Key=="File" && spec.Id!="insert" && !File.Exists(input.Text)) result.Add(new("Choose the missing "+(spec.Id=="variable"?"CSV data":"PDF")+" file…","This tool needs a valid input file. Select it, then the tool will check and preview the result.",async()=>{var d=new Microsoft.Win32.OpenFileDialog{Filter=spec.Id=="variable"?"CSV data|*.csv":"PDF|*.pdf"};if(d.ShowDialog(this)==true){input.Text=d.FileName;await PreviewAsync();}}));}
  // Option 1 is the Change paper at 100% entry of the resize list.
  if(spec.Id is "resize") result.Add(new("Use the first page's physical size at 100%", "Sets paper width/height from the first source page and keeps artwork at its original size. Mixed pages may clip: inspect every changed page before applying.",async()=>{var size=host.RequireJob().Pages[0].Size();usePercent.IsChecked=false;fields["A"].Text=size.W.ToString(CultureInfo.CurrentCulture);fields["B"].Text=size.H.ToString(CultureInfo.CurrentCulture);fields["Option"].Text="1";await PreviewAsync();}));
  return result; }
 public async Task PreviewAsync()
 {
  // Stops any pending tick and claims a new token. Every await below is followed by a token and
  // closed check, so an older run never overwrites newer state, and only the run still current
  // re-enables Preview at the end.
  autoPreview.Stop(); int token=++generation; preview.IsEnabled=apply.IsEnabled=false;status.Foreground=Brushes.DarkSlateGray;status.Text="Rendering original and changed PDF…";
  try{
   var request=Request();host.ValidateToolPaper(request);
   // Sample has no source document. The requested page is clamped to the source's last page, and
   // the page-box and bleed tools use the preparation renderer for both images.
   var page=previewPage.Value;var source=spec.Id=="sample"?null:host.RequireJob();BitmapSource? b=null;if(source!=null){var pageIndex=Math.Min(page-1,source.Pages.Count-1);var preparation=spec.Id is "pageboxes" or "repairbleed";b=preparation?await host.PreparationBitmapAsync(source,pageIndex):await host.ToolBitmapAsync(source,pageIndex);if(token!=generation||closed)return;before.Source=b;beforeLabel.Text=$"BEFORE · {source.Pages.Count} pages";}
   if(token!=generation||closed)return;
   // Raised after the before image is shown, so the source stays visible while the file is still
   // missing.
   if(fields.Any(f=>f.Key=="File") && string.IsNullOrWhiteSpace(request.File) && spec.Id!="insert")
    throw new LayoutException("Choose the "+(spec.Id=="variable"?"CSV data file":"PDF file")+" in the left panel. The changed-page preview will load automatically.");
   afterHint.Visibility=Visibility.Visible;afterHint.Text="Drawing the changed PDF…";
   // The cached result is reused only when its request equals the current one, as after page
   // navigation. Otherwise the tool runs on a worker thread. Split previews only its first chunk
   // as an extract: 4 pages per file on a 10-page job extracts 1..4, while 20 extracts 1..10.
   PdfJob result=prepared is not null && preparedRequest==request ? prepared : await Task.Run(()=>
    spec.Id=="sample"
     ? DocumentTools.Sample(DocumentTools.CheckedInt(request.A,1,2000,"page count"),request.B,request.C,Path.Combine(Path.GetTempPath(),"RenraVik-sample.pdf"))
     : spec.Id=="split"
      ? DocumentTools.Apply(source!,new("extract",$"1..{Math.Min(DocumentTools.CheckedInt(request.A,1,2000,"pages per file"),source!.Pages.Count)}",0,0,0,0))
      : DocumentTools.Apply(source!,request));
   if(token!=generation||closed)return;
   // The navigator range follows the result's page count; if that moved the current page, the
   // before image is re-rendered for the new page.
   previewPage.SetRange(result.Pages.Count);
   if(page!=previewPage.Value && source is not null) { var pageIndex=Math.Min(previewPage.Value-1,source.Pages.Count-1);var preparation=spec.Id is "pageboxes" or "repairbleed";b=preparation?await host.PreparationBitmapAsync(source,pageIndex):await host.ToolBitmapAsync(source,pageIndex); }
   page=previewPage.Value;
   var preparationPreview=spec.Id is "pageboxes" or "repairbleed";var a=preparationPreview?await host.PreparationBitmapAsync(result,page-1):await host.ToolBitmapAsync(result,page-1);
   if(token!=generation||closed)return;
   // Display and cache state are set together only after the last stale check, so Apply always
   // commits what the images show.
   before.Source=b;after.Source=a;afterHint.Visibility=Visibility.Collapsed;prepared=result;preparedRequest=request;apply.IsEnabled=true;
   // The before page is clamped to the source length, since the result can have more pages than
   // the source.
   beforeLabel.Text = source is null ? "NEW SAMPLE" : $"BEFORE · page {Math.Min(page,source.Pages.Count)} / {source.Pages.Count}\n{Text(source,Math.Min(page-1,source.Pages.Count-1))}";
   afterLabel.Text=$"AFTER · page {page} / {result.Pages.Count}\n{Text(result,page-1)}";
   status.Text = spec.Id=="split"
    ? "Preview shows the first chunk. Apply opens the output-folder chooser and creates new files."
    : "Preview ready. Apply commits the document change; Undo restores the previous job.";
   if(preparationPreview)status.Text+=" Guides: Media purple · Crop blue · Trim green · Bleed red · Art amber. Guides do not print.";
  }finally{if(token==generation&&!closed)preview.IsEnabled=true;}
 }
 /// <summary>
 /// Reads a field's raw text, or the fallback when the spec has no such field.
 /// </summary>
 string Text(string key,string fallback="") => fields.TryGetValue(key,out var f)?f.Text:fallback;
 /// <summary>
 /// Labels a page with its size to at most three decimals, e.g. 210 × 297 mm.
 /// </summary>
 internal static string Text(PdfJob document,int index){var s=document.Pages[index].Size();return $"{s.W:0.###} × {s.H:0.###} mm";}
}
