/*
 * Lays out the loaded PDF job on candidate press sheets, previews the chosen sheet and hands the
 * chosen settings back to the host window. The constructor builds the controls and wires their
 * events. On load, and whenever the job type, work style, marks or fold options change, Reload
 * prepares one candidate per paper in the background and fills the list. Selecting a candidate
 * enables Apply only if it fits, and renders the current sheet through Imposer.Create and the
 * host's preview. A shared generation counter lets a newer reload or Auto Size result cancel
 * older, still-running results.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Media; using System.Windows.Media.Imaging; using RenraVik.Core;
namespace RenraVik.App;
sealed class EasyImpositionWindow:Window,IContextualFix
{
 private readonly MainWindow host; private readonly RenraVik.Pdf.PdfJob source; private readonly ComboBox mode=new(){ItemsSource=new[]{"Booklet","Sequential N-up","Step and repeat","Cut and stack","Panel folding / crossfolding"},SelectedIndex=0},work=new(){ItemsSource=new[]{"Standard","Sheetwise","Work and turn","Work and tumble","Perfecting"},SelectedIndex=0}; private readonly CheckBox marks=new(){Content="All available marks: crops, registration targets, labels",IsChecked=true}; private readonly ListBox choices=new(); private readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap},size=new(); private readonly Image preview=new(){Stretch=Stretch.Uniform}; private readonly PageNavigator navigator=new(); private readonly Button apply=new(){Content="Use this imposition",IsEnabled=false};
 /// <summary>
 /// generation is bumped by every reload and by Auto Size; async work compares it with its captured
 /// value to drop stale results. compare holds Reload so SelectFoldAsync can run it outside the
 /// constructor.
 /// </summary>
 private EasyChoice? selected; private int generation; private Func<Task>? compare;
 internal readonly FoldEditor FoldOptions=new();
 /// <summary>
 /// While loadingFix is set, Reload returns at once, so an Auto Size proposal being loaded is not
 /// replaced by a fresh comparison. ready completes after the first load-time reload, whether it
 /// succeeded or failed.
 /// </summary>
 private bool loadingFix; private readonly TaskCompletionSource ready=new();
 internal Task Ready=>ready.Task;
 /// <summary>
 /// First throws if no listed candidate has this name. Setting SelectedItem also starts a preview
 /// from the selection handler; this method awaits its own preview and then checks the result.
 /// </summary>
 internal async Task SelectPaperAsync(string name)
 {
  choices.SelectedItem=choices.Items.OfType<EasyChoice>().First(c=>c.Name==name);
  await ShowPreview();
  if(selected?.Fits!=true||preview.Source==null)throw new Exception("Easy preview failed: "+status.Text);
 }
 /// <summary>
 /// A current layout in fold mode preselects index 4, the panel folding entry.
 /// </summary>
 public EasyImpositionWindow(MainWindow host){this.host=host;source=host.RequireJob();Owner=host;if(host.CurrentLayout().Mode==LayoutMode.Fold)mode.SelectedIndex=4;Title="Easy imposition · compare sheets at 100%";Width=1110;Height=880;Background=Brushes.White;var root=new DockPanel{Margin=new(22),Background=Brushes.White};Content=root;root.Children.Add(new TextBlock{Text="Easy imposition",FontSize=26,FontWeight=FontWeights.SemiBold,Margin=new(0,0,0,15)});DockPanel.SetDock(root.Children[^1],Dock.Top);var buttons=new StackPanel();DockPanel.SetDock(buttons,Dock.Bottom);root.Children.Add(buttons);buttons.Children.Add(status);buttons.Children.Add(apply);
  var split=new Grid();split.ColumnDefinitions.Add(new(){Width=new(330)});split.ColumnDefinitions.Add(new());root.Children.Add(split);
  var left=new StackPanel{Margin=new(0,0,18,0)};var dock=new DockPanel();split.Children.Add(dock);
  var panel=new StackPanel{Margin=new(0,8,18,0)};DockPanel.SetDock(panel,Dock.Bottom);dock.Children.Add(panel);
  panel.Children.Add(new TextBlock{Text="Choose output paper",FontWeight=FontWeights.SemiBold});
  panel.Children.Add(choices);var auto=new Button{Content="Auto Fix / Auto Size…"};auto.Click+=async(_,_)=>
  {
   try{await AutoSizeAsync();}
   catch(Exception exception){status.Text=exception.Message;}
  };
  panel.Children.Add(auto);
  dock.Children.Add(new ScrollViewer{Content=left,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
  left.Children.Add(new TextBlock{Text="Finished job"});left.Children.Add(mode);
  var products=new WrapPanel();left.Children.Add(products);
  // Each product button closes this window before asking the host to open the matching production
  // window.
  foreach(var p in Enum.GetValues<GangProduct>())GangUi.Button(products,p+"…",()=>{Close();host.OpenEasyProduction(p);});
  // When the current layout has no fold settings, a default built from fixed values is loaded.
  FoldOptions.Load(host.CurrentLayout().Fold??new FoldSettings(default,default,297,210,0,true));
  left.Children.Add(FoldOptions);left.Children.Add(new TextBlock{Text="Press work style"});left.Children.Add(work);left.Children.Add(marks);
  left.Children.Add(new TextBlock{Text="Choose a paper. Auto-fit compares complete items, booklet spreads or folded leaflets at 100%. The flat leaflet size stays fixed. This compares physical fit, not production cost.",TextWrapping=TextWrapping.Wrap,Margin=new(0,10,0,12)});
  choices.DisplayMemberPath="Summary";choices.Height=210;
  var view=new DockPanel();Grid.SetColumn(view,1);split.Children.Add(view);
  DockPanel.SetDock(navigator,Dock.Top);view.Children.Add(navigator);DockPanel.SetDock(size,Dock.Bottom);view.Children.Add(size);view.Children.Add(preview);
  // Forms sets how many sheets the navigator can step through, starting at sheet 1. A candidate
  // without settings clears the preview.
  choices.SelectionChanged+=async(_,_)=>
  {
   selected=choices.SelectedItem as EasyChoice;
   if(selected==null)return;
   status.Text=selected.Explanation;
   apply.IsEnabled=selected.Fits;
   if(selected.Settings!=null)
   {
    navigator.SetRange(selected.Forms,1);
    await ShowPreview();
   }
   else
   {
    preview.Source=null;
   }
  };
  navigator.Changed+=async page=>await ShowPreview();

  async Task Reload()
  {
   if(loadingFix)return;
   var token=++generation;apply.IsEnabled=false;
   FoldOptions.Visibility=mode.SelectedIndex==4?Visibility.Visible:Visibility.Collapsed;
   // Index 1 has no arm of its own and falls through to Nup; for example, index 2 maps to Repeat.
   LayoutMode chosen=mode.SelectedIndex switch{0=>LayoutMode.Booklet,2=>LayoutMode.Repeat,3=>LayoutMode.CutStack,4=>LayoutMode.Fold,_=>LayoutMode.Nup};
   var current=host.CurrentLayout() with{WorkStyle=(PressWorkStyle)work.SelectedIndex};
   if(mode.SelectedIndex==4)current=current with{Fold=FoldOptions.Read()};
   var draw=marks.IsChecked==true;
   // Fold mode adds Flat face and A4; other modes start with A4 spread. Those pseudo entries are
   // always kept, while named papers stay only if PaperPolicy lists them for the host's Beginner
   // setting.
   var papers=(mode.SelectedIndex==4?new[]{"Flat face","A4","A3","SRA4","SRA3","SRA2","SRA1","SRA0"}:new[]{"A4 spread","A3","SRA4","SRA3","SRA2","SRA1","SRA0"}).Where(p=>p=="Flat face"||p=="A4 spread"||PaperPolicy.Available(host.Beginner).Any(x=>x.Key==p)).ToArray();
   var items=await Task.Run(()=>papers.Select(p=>EasyImposition.Prepare(source.Pages,current,p,chosen,draw)).ToArray());
   // Preselects the first fitting real paper and skips the pseudo entries; if none fits, the first
   // item is selected.
   if(token!=generation)return;choices.ItemsSource=items;choices.SelectedItem=items.FirstOrDefault(c=>c.Fits&&c.Name!="A4 spread"&&c.Name!="Flat face")??items.FirstOrDefault();
  }
  // A failed fold reload also bumps generation, so a preview still in flight cannot show a sheet
  // for the rejected options.
  FoldOptions.Changed+=async()=>{try{await Reload();}catch(Exception exception){generation++;apply.IsEnabled=false;status.Text=exception.Message;preview.Source=null;}};compare=Reload;
  mode.SelectionChanged+=async(_,_)=>{try{await Reload();}catch(Exception exception){status.Text=exception.Message;}};
  work.SelectionChanged+=async(_,_)=>{try{await Reload();}catch(Exception exception){status.Text=exception.Message;}};
  marks.Checked+=async(_,_)=>{try{await Reload();}catch(Exception exception){status.Text=exception.Message;}};marks.Unchecked+=async(_,_)=>{try{await Reload();}catch(Exception exception){status.Text=exception.Message;}};
  // ready is completed in finally so callers awaiting Ready are released even if the first reload
  // throws.
  Loaded+=async(_,_)=>{try{await Reload();}catch(Exception exception){status.Text=exception.Message;}finally{ready.TrySetResult();}};
  apply.Click+=async(_,_)=>
  {
   if(selected?.Settings==null)return;
   try{await host.UseEasyLayoutAsync(source.Sha256,selected.Settings);Close();}catch(Exception exception){status.Text=exception.Message;}
  };
 }
 private async Task ShowPreview(){
  try{
   // Navigator values are 1-based; page is the zero-based sheet index used for rendering and for
   // plan.Sheets.
   var choice=selected;if(choice?.Settings==null)return;var token=generation;int page=navigator.Value-1;
   var plan=Imposer.Create(source.Pages,choice.Settings);var image=await host.PreviewLayoutPageAsync(source,plan,page);
   // Drops the image if a reload, a new selection or navigation happened during rendering.
   if(token!=generation||selected!=choice||page!=navigator.Value-1)return;
   // The flat leaflet line is added only in fold mode when fold settings are present.
   preview.Source=image;size.Text=$"{plan.Settings.SheetWidth:0.###} × {plan.Settings.SheetHeight:0.###} mm · {plan.Sheets[page].Label}"+(choice.Settings.Mode==LayoutMode.Fold&&choice.Settings.Fold is{} fold?$"\nFlat leaflet {fold.FlatWidth:0.###} × {fold.FlatHeight:0.###} mm · artwork at 100%":"");size.TextWrapping=TextWrapping.Wrap;
  }catch(Exception exception){status.Text=exception.Message;apply.IsEnabled=false;}
 }
 public IReadOnlyList<ContextFix> Fixes()=>new[]{new ContextFix("Auto Size at 100%","Derive the flat product from the source panels, retain marks and bleed, and compare suitable sheets.",AutoSizeAsync)};
 /// <summary>
 /// Changing the selected indexes may already start reloads; awaiting compare makes the caller wait
 /// for a comparison that uses the loaded fold.
 /// </summary>
 internal async Task SelectFoldAsync(FoldSettings fold,PressWorkStyle style=PressWorkStyle.Standard){FoldOptions.Load(fold);mode.SelectedIndex=4;work.SelectedIndex=(int)style;if(compare!=null)await compare();}
 internal async Task AutoSizeAsync()
 {
    // Unlike Reload, the single marks checkbox is spread over the crop, registration and sheet
    // label flags.
    var current=host.CurrentLayout() with{WorkStyle=(PressWorkStyle)work.SelectedIndex,Mode=mode.SelectedIndex switch{0=>LayoutMode.Booklet,2=>LayoutMode.Repeat,3=>LayoutMode.CutStack,4=>LayoutMode.Fold,_=>LayoutMode.Nup},CropMarks=marks.IsChecked==true,RegistrationMarks=marks.IsChecked==true,SheetLabel=marks.IsChecked==true};
    if(current.Mode==LayoutMode.Fold)current=current with{Fold=FoldOptions.Read()};
    var dialog=new AutoSizeWindow(host,this,source,current);
    if(dialog.ShowDialog()==true&&dialog.Result!=null)
    {
     // Bumping generation invalidates any reload or preview still running before the proposal
     // replaces the list.
     var settings=dialog.Result;var plan=Imposer.Create(source.Pages,settings);loadingFix=true;try{if(settings.Fold!=null)FoldOptions.Load(settings.Fold);generation++;
      // First throws unless one of the dialog's proposals has Settings equal to the returned
      // result.
      choices.ItemsSource=new[]{new EasyChoice("Auto Size proposal",settings,plan.Sheets.Count,1,"Reviewed 100% proposal. "+dialog.Proposals.First(p=>p.Settings==settings).Explanation)};
      // The preview runs after loadingFix is cleared, so later option changes reload normally.
      choices.SelectedIndex=0;}finally{loadingFix=false;}await ShowPreview();
    }
 }
}
