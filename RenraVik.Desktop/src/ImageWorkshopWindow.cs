/*
 * Holds an ordered list of captioned image rows, fills it from example sets, image files, an
 * extraction of the current PDF, a saved project or a caption table, and turns it into a previewed
 * PDF. Each edit first snapshots the current Project into a bounded undo stack through Remember,
 * then changes rows or layout fields and calls Invalidate, which drops any prepared output and
 * marks the draft dirty. Long work goes through Run, which disables every control except Cancel,
 * supplies a cancellation token and a progress reporter, and restores the controls afterwards.
 * Saving the PDF needs the serialized current project to equal the fingerprint taken at Prepare,
 * so the saved bytes are the ones previewed. Layout settings are kept in a JSON file, written
 * through a temporary file with a backup of the previous one.
 */
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RenraVik.Core;
using RenraVik.Pdf;
using static RenraVik.Pdf.ImageWorkshop;

namespace RenraVik.App;
using Control = System.Windows.Controls.Control;

internal sealed class ImageWorkshopWindow : Window {
  /// <summary>
  /// capture returns the current main PDF job; render draws one zero-based page of a prepared
  /// document and is called only from RenderPage.
  /// </summary>
  private readonly Func<PdfJob> capture;
  private readonly Func<PdfJob, int, Task<BitmapSource>> render;
  /// <summary>
  /// Bound to the grid; the collection order is the output order that Project reads.
  /// </summary>
  private readonly ObservableCollection<WorkshopImageRow> rows=new();
  /// <summary>
  /// Stacks of whole Project snapshots whose last element is the top; Remember caps undo at 30
  /// entries.
  /// </summary>
  private readonly List<Project> undo=new(),redo=new();
  /// <summary>
  /// Every button made by Add, so Run can disable all of them except cancel.
  /// </summary>
  private readonly List<Button> buttons=new();
  /// <summary>
  /// Input controls that Run disables along with the buttons.
  /// </summary>
  private readonly List<Control> editors=new();
  private readonly DataGrid grid=new(){AutoGenerateColumns=false,CanUserAddRows=false,SelectionMode=DataGridSelectionMode.Extended};
  /// <summary>
  /// mode index 0 means "Pages" and 1 means "Contact", mapped both ways by Options and
  /// ApplyOptions; example index 0 is a prompt that the selection handler ignores; page lists
  /// 1-based page numbers, while its zero-based SelectedIndex goes to render.
  /// </summary>
  private readonly ComboBox mode=new(){ItemsSource=new[]{"Pages","Contact"},SelectedIndex=0,Width=110},example=new(){ItemsSource=new[]{"Select example…","24 mixed photos","18 archive details","30 garden records"},SelectedIndex=0,Width=180},page=new(){Width=70};
  private readonly CheckBox captions=new(){Content="Captions",IsChecked=true},autosave=new(){Content="Save settings automatically"};
  /// <summary>
  /// Keyed by the label text, the same keys Options and ApplyOptions use to read and write the
  /// fields.
  /// </summary>
  private readonly Dictionary<string,TextBox> inputs=new();
  private readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap,Margin=new(5)},report=new(){TextWrapping=TextWrapping.Wrap,Margin=new(5)};
  private readonly ProgressBar progress=new(){Height=10,Maximum=100};
  private readonly Image image=new(){Stretch=Stretch.Uniform};
  private CancellationTokenSource? cancellation;
  /// <summary>
  /// busy is true while Run executes and blocks re-entry; initializing mutes Remember, Invalidate
  /// and SaveSettings while the constructor sets values; dirty is set by Invalidate and cleared by
  /// project save or open; testing skips confirmation prompts and settings file I/O.
  /// </summary>
  private bool busy,initializing=true,dirty,testing;
  private Button? cancel;
  /// <summary>
  /// Result of the last Prepare; set back to null by every Invalidate.
  /// </summary>
  private Prepared? prepared;
  /// <summary>
  /// Last extraction, kept apart from rows so SaveExtracted writes the extracted set even after row
  /// edits; loading from any other source clears it.
  /// </summary>
  private Extraction? extracted;
  /// <summary>
  /// JSON of the snapshot that Prepare used; SavePdf compares the current project's JSON with it.
  /// </summary>
  private string preparedFingerprint="";
  private Window? help;
  private readonly List<Window> children=new();
  private readonly string settings;
  /// <summary>
  /// Last exception from a button action or Run, read through Error.
  /// </summary>
  private Exception? error;
  internal Prepared? Prepared=>prepared;
  internal Exception? Error=>error;

  /// <summary>
  /// Builds the scrollable command area, the progress and status strip at the bottom, and the grid,
  /// splitter and preview body, then loads saved settings and only then clears initializing.
  /// </summary>
  internal ImageWorkshopWindow(Window owner,Func<PdfJob> capture,Func<PdfJob,int,Task<BitmapSource>> render,bool defaultAutoSave){
    Owner=owner;this.capture=capture;this.render=render;Title="Images and contact sheets";Width=1180;Height=850;MinWidth=820;MinHeight=650;
    autosave.IsChecked=defaultAutoSave;
    settings=Path.Combine(ProductContext.DataRoot,"image-workshop-settings.json");
    // Any command-line argument beginning with "--verify-" switches to testing behaviour.
    testing=Environment.GetCommandLineArgs().Any(x=>x.StartsWith("--verify-"));
    var panel=new DockPanel{Margin=new(10)};Content=panel;
    var top=new StackPanel();var menuScroll=new ScrollViewer{Content=top,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxHeight=240};DockPanel.SetDock(menuScroll,Dock.Top);panel.Children.Add(menuScroll);
    var applicationMenu=new Menu();applicationMenu.Items.Add(SharedDesktop.DesktopLanguage.Menu(this));top.Children.Add(applicationMenu);
    top.Children.Add(new TextBlock{Text="Extract supported embedded PDF images, arrange image pages or create captioned contact sheets. Review exact output before saving.",TextWrapping=TextWrapping.Wrap});
    var source=new WrapPanel();top.Children.Add(source);
    source.Children.Add(example);editors.Add(example);Hint(example,"Choose a substantial synthetic image set; original files and the main PDF stay unchanged.");
    Add(source,"Add images…",AddImages,"Add PNG/JPEG snapshots; original files are never edited.");
    Add(source,"Extract current PDF",Extract,"Find supported unique reachable image resources, including nested forms. Unsupported codecs/masks are reported; page screenshots are different.");
    Add(source,"Save extracted images…",SaveExtracted,"Publish original JPEG bytes or lossless PNG pixels and a manifest to a fresh folder.");
    Add(source,"Open image project…",OpenProject,"Restore an embedded image set, order, captions and layout settings.");
    Add(source,"Save image project…",SaveProject,"Save editable images/captions/layout to .imagework.json with a previous-file backup.");
    Add(source,"Undo",()=>{Restore(false);return Task.CompletedTask;},"Undo changes to image order, captions and layout.");
    Add(source,"Redo",()=>{Restore(true);return Task.CompletedTask;},"Restore an undone image-project change.");
    var layout=new WrapPanel();top.Children.Add(layout);Label(layout,"Layout",mode);
    // Each field snapshots on gaining focus, so a whole typing session is one undo step; every
    // keystroke invalidates; leaving the field saves settings when autosave is on.
    foreach(var item in new[]{("DPI","150"),("Columns","3"),("Rows","4"),("Page width mm","210"),("Page height mm","297"),("Margin mm","10"),("Gap mm","4")}){
      var box=new TextBox{Text=item.Item2,Width=58,Margin=new(3)};inputs[item.Item1]=box;
      Label(layout,item.Item1,SharedDesktop.SpeechDraft.WithButton(box,item.Item1));editors.Add(box);
      box.GotKeyboardFocus+=(_,_)=>{if(!initializing)Remember();};
      box.TextChanged+=(_,_)=>Invalidate();
      box.LostKeyboardFocus+=(_,_)=>{if(autosave.IsChecked==true)SaveSettings();};
      Hint(box,"DPI sets physical size for one-image-per-page output; contact sheets use paper and grid dimensions. Pixels are not resampled.");
    }
    layout.Children.Add(captions);editors.Add(mode);editors.Add(captions);
    // The preview mouse event fires before the selection or tick changes, so the snapshot holds
    // the old value.
    mode.PreviewMouseLeftButtonDown+=(_,_)=>{if(!initializing)Remember();};
    captions.PreviewMouseLeftButtonDown+=(_,_)=>{if(!initializing)Remember();};
    mode.SelectionChanged+=(_,_)=>{Invalidate();if(autosave.IsChecked==true)SaveSettings();};captions.Click+=(_,_)=>{Invalidate();if(autosave.IsChecked==true)SaveSettings();};
    var manage=new WrapPanel();top.Children.Add(manage);
    Add(manage,"Move up",()=>{Move(-1);return Task.CompletedTask;},"Move the selected image earlier in output order.");
    Add(manage,"Move down",()=>{Move(1);return Task.CompletedTask;},"Move the selected image later in output order.");
    // The selection is copied with ToArray because removing rows changes SelectedItems during the
    // loop.
    Add(manage,"Remove selected",()=>{Remember();foreach(var row in grid.SelectedItems.Cast<WorkshopImageRow>().ToArray())rows.Remove(row);Invalidate();return Task.CompletedTask;},"Remove selected project rows; originals stay unchanged.");
    Add(manage,"Edit caption…",EditCaption,"Edit the selected caption with reviewed speech input.");
    Add(manage,"Import captions CSV/Excel…",()=>Interchange(true),"Import exact Name/Caption/SHA256 rows for the loaded images; row order remaps output.");
    Add(manage,"Export captions CSV/Excel…",()=>Interchange(false),"Export literal-value caption/order data; images remain embedded in the native project.");
    Add(manage,"Prepare preview",Prepare,"Build the exact output PDF and check every caption fits; no silent clipping.");
    Add(manage,"Save reviewed PDF…",SavePdf,"Write retained reviewed PDF bytes to a new filename. Registration applies.");
    Add(manage,"Help / F1",()=>{ShowHelp();return Task.CompletedTask;},"Audience, scenarios, format support, resolution, recovery and bounds.");
    // Kept so Add and Run can leave this one button active while busy.
    cancel=Add(manage,"Cancel operation",()=>{cancellation?.Cancel();return Task.CompletedTask;},"Cancel before final publication; unfinished extraction remains explicitly partial.");
    cancel.IsEnabled=false;
    var settingsBar=new WrapPanel();top.Children.Add(settingsBar);settingsBar.Children.Add(autosave);
    Add(settingsBar,"Save settings",()=>{SaveSettings();return Task.CompletedTask;},"Save selected layout defaults, window dimensions and autosave preference.");
    // Copies the current settings file to ".reset.bak" unless testing, snapshots so the layout
    // reset can be undone, applies factory values, and saves them with autosave switched off.
    Add(settingsBar,"Reset settings",()=>{if(File.Exists(settings)&&!testing)File.Copy(settings,settings+".reset.bak",true);Remember();ApplyOptions(new("Pages",150,3,4,210,297,10,4,true));Width=1180;Height=850;autosave.IsChecked=false;SaveSettings();return Task.CompletedTask;},"Restore factory layout defaults while preserving images, projects and registration.");
    autosave.Click+=(_,_)=>SaveSettings();
    var bottom=new StackPanel();DockPanel.SetDock(bottom,Dock.Bottom);bottom.Children.Add(progress);bottom.Children.Add(status);panel.Children.Add(bottom);
    var body=new Grid();body.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});body.ColumnDefinitions.Add(new(){Width=GridLength.Auto});body.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});panel.Children.Add(body);
    grid.ItemsSource=rows;
    // All columns are read-only, so caption changes go through EditCaption and its Remember and
    // Invalidate calls.
    foreach(var name in new[]{"Name","Caption","Width","Height"})grid.Columns.Add(new DataGridTextColumn{Header=name,Binding=new System.Windows.Data.Binding(name),IsReadOnly=true,Width=name=="Caption"?new(1,DataGridLengthUnitType.Star):DataGridLength.Auto});
    body.Children.Add(grid);Hint(grid,"Select images to reorder or remove. Caption/order edits are undoable; pixel dimensions are retained.");
    var split=new GridSplitter{Width=6,HorizontalAlignment=HorizontalAlignment.Center};Grid.SetColumn(split,1);body.Children.Add(split);
    var right=new DockPanel();Grid.SetColumn(right,2);body.Children.Add(right);
    var preview=new WrapPanel();preview.Children.Add(new TextBlock{Text="Preview page",Margin=new(5)});preview.Children.Add(page);DockPanel.SetDock(preview,Dock.Top);right.Children.Add(preview);DockPanel.SetDock(report,Dock.Bottom);right.Children.Add(report);
    right.Children.Add(new Border{Child=image,Background=Brushes.White,Margin=new(5)});
    // Renders the chosen page; RenderPage returns at once when nothing is prepared or no page is
    // selected.
    page.SelectionChanged+=async(_,_)=>await RenderPage();
    // Ignored during construction, for the prompt entry and while busy; errors go to the status
    // line because this async handler has no caller to catch them.
    example.SelectionChanged+=async(_,_)=>{if(!initializing && example.SelectedIndex>0 && !busy)try{await Example(example.SelectedIndex);}catch(Exception ex){status.Text="How to fix: "+ex.Message;}};
    PreviewKeyDown+=(_,e)=>{if(e.Key==Key.F1){ShowHelp();e.Handled=true;}};
    // While busy, closing only requests cancellation and is refused, so the user must close again
    // after the operation ends.
    Closing+=(_,e)=>{if(busy){cancellation?.Cancel();e.Cancel=true;status.Text="Cancelling; close again after the operation completes.";return;}
      if(dirty&&!testing&&MessageBox.Show(this,"Close without saving changed image project?","Unsaved image project",MessageBoxButton.YesNo)!=MessageBoxResult.Yes){e.Cancel=true;return;}
      if(autosave.IsChecked==true)SaveSettings();};
    Closed+=(_,_)=>{help?.Close();foreach(var child in children.ToArray())child.Close();};
    // Settings files over 16384 bytes are rejected; options are validated before they are applied;
    // a saved size is used only when finite and in range, then clamped to the work area, so a
    // width of 3000 on a 1920-wide work area becomes 1920. Any failure keeps the defaults and
    // reports it.
    if(!testing&&File.Exists(settings))try{
      if(new FileInfo(settings).Length>16384)throw new LayoutException("Settings exceed16KiB.");
      var s=System.Text.Json.JsonSerializer.Deserialize<Preferences>(File.ReadAllText(settings))??throw new LayoutException("Invalid settings.");ValidateOptions(s.Options);ApplyOptions(s.Options);autosave.IsChecked=s.AutoSave;if(double.IsFinite(s.Width)&&s.Width>=820&&s.Width<4000)Width=Math.Min(s.Width,SystemParameters.WorkArea.Width);if(double.IsFinite(s.Height)&&s.Height>=650&&s.Height<2400)Height=Math.Min(s.Height,SystemParameters.WorkArea.Height);
    }catch(Exception ex){status.Text="Settings retained. Reset settings to recover: "+ex.Message;}
    // Header translation runs now and on each language change, and is unsubscribed when the window
    // closes.
    SharedDesktop.DesktopLanguage.Changed+=TranslateStatic;Closed+=(_,_)=>SharedDesktop.DesktopLanguage.Changed-=TranslateStatic;TranslateStatic();
    // Cleared only after saved options are applied, so that loading neither marks the draft dirty
    // nor adds undo steps.
    initializing=false;
    SharedDesktop.DesktopLanguage.RegisterTree(this);
    SharedDesktop.DesktopLanguage.Options(example);
    SharedDesktop.DesktopLanguage.Options(mode);
  }

  private static void Label(Panel panel,string name,UIElement editor){panel.Children.Add(new TextBlock{Text=name,Margin=new(5),VerticalAlignment=VerticalAlignment.Center});panel.Children.Add(editor);}
  /// <summary>
  /// The tooltip stays visible on disabled controls, for instance during Run, and the same text
  /// goes to automation help; non-TextBox elements also get a Help context menu.
  /// </summary>
  private void Hint(FrameworkElement element,string text){element.ToolTip=text;ToolTipService.SetShowOnDisabled(element,true);AutomationProperties.SetHelpText(element,text);
    if(element is not TextBox){ var menu=new ContextMenu();var help=new MenuItem{Header="Help / F1"};help.Click+=(_,_)=>ShowHelp();menu.Items.Add(help);element.ContextMenu=menu;}}
  private Button Add(Panel panel,string name,Func<Task> action,string tip){
    var button=new Button{Content=name,Padding=new(7,5,7,5),Margin=new(3)};Hint(button,tip);
    // While busy every button except cancel does nothing; exceptions from the action are stored in
    // error and shown on the status line.
    button.Click+=async(_,_)=>{if(busy&&button!=cancel)return;try{await action();}catch(Exception ex){error=ex;status.Text="How to fix: "+ex.Message;}};
    panel.Children.Add(button);buttons.Add(button);return button;
  }
  private Options Options(){double N(string key){if(!double.TryParse(inputs[key].Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out var value))throw new LayoutException("Enter a number for "+key);return value;}int I(string key){var value=N(key);if(!double.IsFinite(value)||value!=Math.Truncate(value)||value<1||value>100)throw new LayoutException("Use a whole number for "+key);return(int)value;}
    return new(mode.SelectedIndex==1?"Contact":"Pages",N("DPI"),I("Columns"),I("Rows"),N("Page width mm"),N("Page height mm"),N("Margin mm"),N("Gap mm"),captions.IsChecked==true);}
  /// <summary>
  /// Writes numbers with the current culture so Options parses the same text back; each assignment
  /// fires the handlers that call Invalidate.
  /// </summary>
  private void ApplyOptions(Options o){mode.SelectedIndex=o.Mode=="Contact"?1:0;foreach(var item in new[]{("DPI",o.Dpi),("Columns",(double)o.Columns),("Rows",(double)o.Rows),("Page width mm",o.PageWidth),("Page height mm",o.PageHeight),("Margin mm",o.Margin),("Gap mm",o.Gap)})inputs[item.Item1].Text=item.Item2.ToString(System.Globalization.CultureInfo.CurrentCulture);captions.IsChecked=o.Captions;}
  /// <summary>
  /// Options can throw LayoutException for an unparsable field, so every caller of Project can
  /// receive that exception.
  /// </summary>
  private Project Project()=>new(1,Options(),rows.Select(r=>r.Asset()).ToArray());
  /// <summary>
  /// Wraps the options in a one-asset project built from the first example image, so the shared
  /// Validate can check them without any loaded rows.
  /// </summary>
  private static void ValidateOptions(Options o){Validate(new(1,o,new[]{Examples(1)[0]}));}
  /// <summary>
  /// When a layout field does not parse, no snapshot is taken and the step is silently lost; beyond
  /// 30 entries the oldest is dropped, and any new change empties redo.
  /// </summary>
  private void Remember(){try{undo.Add(Project());if(undo.Count>30)undo.RemoveAt(0);redo.Clear();}catch(LayoutException){}}
  /// <summary>
  /// Pushes the current state onto the opposite stack (skipped when unparsable), pops the source
  /// top and loads it without full validation. With undo [A,B] and current C, redo gains C, B is
  /// loaded and undo becomes [A].
  /// </summary>
  private void Restore(bool forward){var source=forward?redo:undo;var target=forward?undo:redo;if(source.Count==0)return;try{target.Add(Project());}catch(LayoutException){}var item=source[^1];source.RemoveAt(source.Count-1);Load(item,validate:false);Invalidate();}
  /// <summary>
  /// With validate, Validate's per-asset results supply the dimensions; otherwise each asset is
  /// inspected with its 1-based position. Load ends in Invalidate and so marks the draft dirty;
  /// OpenProject resets dirty afterwards.
  /// </summary>
  private void Load(Project p,bool validate=true){var inspected=validate?Validate(p):p.Assets.Select((a,i)=>Inspect(a,i+1)).ToArray();rows.Clear();
    for(var i=0;i<p.Assets.Length;i++)rows.Add(new(){Name=p.Assets[i].Name,Caption=p.Assets[i].Caption,Bytes=p.Assets[i].Bytes,Width=inspected[i].Width,Height=inspected[i].Height});
    ApplyOptions(p.Options);Invalidate();
  }
  /// <summary>
  /// Drops the prepared output, the preview image and the page list, so SavePdf refuses until
  /// Prepare runs again.
  /// </summary>
  private void Invalidate(){if(initializing)return;prepared=null;image.Source=null;page.ItemsSource=null;dirty=true;status.Text="Draft changed. Prepare a fresh preview before saving.";}
  /// <summary>
  /// Returns at once if already busy; the outer try disposes the token source even when the inner
  /// finally throws.
  /// </summary>
  private async Task Run(Func<CancellationToken,IProgress<int>,Task> action){if(busy)return;busy=true;error=null;var source=new CancellationTokenSource();try{cancellation=source;
    foreach(var b in buttons)b.IsEnabled=b==cancel;foreach(var one in editors)one.IsEnabled=false;grid.IsEnabled=false;progress.IsIndeterminate=true;
    // Progress created here reports on the UI thread; the value is capped at 99 so 100 appears
    // only after the action finishes, and reports after busy is cleared are ignored.
    try{var reporter=new Progress<int>(n=>{if(busy){progress.IsIndeterminate=false;progress.Value=Math.Min(99,n);status.Text=Math.Min(n,99)+"% · final publication pending";}});
      await action(source.Token,reporter);progress.IsIndeterminate=false;progress.Value=100;
    }catch(OperationCanceledException ex){error=ex;status.Text="Cancelled. Originals and existing outputs retained.";}
    catch(Exception ex){error=ex;status.Text="How to fix: "+ex.Message;}
    finally{busy=false;cancellation=null;foreach(var b in buttons)b.IsEnabled=b!=cancel;foreach(var one in editors)one.IsEnabled=true;grid.IsEnabled=true;progress.IsIndeterminate=false;}}finally{source?.Dispose();}}
  /// <summary>
  /// Asks only when the draft is dirty and not testing; true lets the caller replace the rows.
  /// </summary>
  private bool ReplaceAllowed()=>!dirty||testing||MessageBox.Show(this,"Replace this unsaved image project? Save it first to retain changes.","Unsaved image project",MessageBoxButton.YesNo)==MessageBoxResult.Yes;
  /// <summary>
  /// Replaces the rows with a synthetic set and a fixed contact-sheet layout, overriding the user's
  /// layout fields.
  /// </summary>
  private async Task Example(int index){if(!ReplaceAllowed())return;Remember();await Run(async(t,_)=>{var assets=await Task.Run(()=>Examples(index),t);Load(new(1,new("Contact",150,3,4,210,297,10,4,true),assets),validate:true);extracted=null;report.Text=assets.Length+" synthetic images with portrait/landscape examples.";});}
  /// <summary>
  /// The project is captured before Run on the UI thread, so the worker thread never reads
  /// controls.
  /// </summary>
  private async Task AddImages(){var dialog=new OpenFileDialog{Filter="PNG/JPEG images|*.png;*.jpg;*.jpeg",Multiselect=true};if(dialog.ShowDialog(this)!=true)return;var before=Project();
    // Rejects files over 33554432 bytes (32 MiB), inspects each file and reports a percentage, so
    // file 3 of 4 reports 75; new images are appended after the existing ones and the combined
    // project is validated before Remember and Load run back on the UI thread.
    await Run(async(t,p)=>{var parsed=await Task.Run(()=>{var assets=new List<Asset>();for(var i=0;i<dialog.FileNames.Length;i++){t.ThrowIfCancellationRequested();var path=dialog.FileNames[i];if(new FileInfo(path).Length>33554432)throw new LayoutException("Image exceeds32MiB: "+Path.GetFileName(path));var asset=new Asset(Path.GetFileName(path),Path.GetFileNameWithoutExtension(path),File.ReadAllBytes(path));Inspect(asset,i+1);assets.Add(asset);p.Report((i+1)*100/dialog.FileNames.Length);}var result=before with{Assets=before.Assets.Concat(assets).ToArray()};Validate(result);return result;},t);
      Remember();Load(parsed,validate:true);extracted=null;});
  }
  /// <summary>
  /// The source job is captured before Run; with no supported images only the report changes and
  /// the rows are kept, otherwise the images load under the current layout options.
  /// </summary>
  private async Task Extract(){if(!ReplaceAllowed())return;var source=capture();await Run(async(t,p)=>{var result=await Task.Run(()=>Pdf.ImageWorkshop.Extract(source,t,p),t);t.ThrowIfCancellationRequested();if(result.Assets.Length==0){report.Text="No supported image resources. "+string.Join("\n",result.Unsupported.Take(12));return;}Remember();Load(new(1,Options(),result.Assets),validate:true);extracted=result;report.Text=result.Assets.Length+" unique images; "+result.Unsupported.Length+" unsupported resources.\n"+string.Join("\n",result.Unsupported.Take(6));});
  }
  /// <summary>
  /// Needs a retained extraction, and the source hash must still match it, so the saved files
  /// belong to the PDF now loaded.
  /// </summary>
  private async Task SaveExtracted(){var result=extracted??throw new LayoutException("Extract the current PDF first. Image project edits do not change the retained extraction set.");
    if(capture().Sha256!=result.SourceSha256)throw new LayoutException("Source changed; extract again.");
    var dialog=new Microsoft.Win32.OpenFolderDialog{Title="Parent folder for a new image extraction"};if(dialog.ShowDialog(this)!=true)return;
    // The folder name adds a timestamp and six characters of a new GUID, so each save targets a
    // fresh folder.
    await Run(async(t,p)=>{var folder=await Task.Run(()=>Pdf.ImageWorkshop.SaveExtracted(result,capture().Sha256,dialog.FolderName,"Images-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..6],t,p),t);status.Text="100% · Saved image extraction: "+folder;});
  }
  /// <summary>
  /// Does nothing without a selection or at an edge, so moving the first row up gives a target of
  /// -1 and returns; the moved row is selected again.
  /// </summary>
  private void Move(int delta){if(grid.SelectedItem is not WorkshopImageRow row)return;var index=rows.IndexOf(row);var target=index+delta;if(target<0||target>=rows.Count)return;Remember();rows.Move(index,target);grid.SelectedItem=row;Invalidate();}
  /// <summary>
  /// MaxLength 240 matches the limit ApplyCaptions enforces; Apply snapshots, updates the row,
  /// refreshes the grid and closes, and closing the dialog otherwise changes nothing.
  /// </summary>
  private Task EditCaption(){if(grid.SelectedItem is not WorkshopImageRow row)return Task.CompletedTask;var w=new Window{Owner=this,Title="Edit caption",Width=560,Height=210};var panel=new StackPanel{Margin=new(15)};var text=new TextBox{Text=row.Caption,MaxLength=240};panel.Children.Add(SharedDesktop.SpeechDraft.WithButton(text,"Caption"));var ok=new Button{Content="Apply",Margin=new(8)};ok.Click+=(_,_)=>{Remember();row.Caption=text.Text;grid.Items.Refresh();Invalidate();w.DialogResult=true;};panel.Children.Add(ok);w.Content=panel;w.ShowDialog();return Task.CompletedTask;}
  /// <summary>
  /// The snapshot is taken before Run, so the fingerprint describes exactly the input that was
  /// prepared; the pages are listed 1 to n and the first one is rendered.
  /// </summary>
  private async Task Prepare(){var snapshot=Project();await Run(async(t,p)=>{var value=await Task.Run(()=>Pdf.ImageWorkshop.Prepare(snapshot,t,p),t);t.ThrowIfCancellationRequested();prepared=value;preparedFingerprint=System.Text.Json.JsonSerializer.Serialize(snapshot);page.ItemsSource=Enumerable.Range(1,value.Document.Pages.Count);page.SelectedIndex=0;await RenderPage();status.Text="100% · "+value.Images.Length+" images / "+value.Document.Pages.Count+" PDF pages. Review before saving.";});}
  /// <summary>
  /// prepared and the page index are captured before the await, and the bitmap is shown only when
  /// both are unchanged, so a late render for a stale page or an invalidated preview is dropped.
  /// </summary>
  private async Task RenderPage(){var value=prepared;var index=page.SelectedIndex;if(value==null||index<0)return;try{var bitmap=await render(value.Document,index);if(prepared==value&&page.SelectedIndex==index)image.Source=bitmap;}catch(Exception ex){status.Text="Preview unavailable: "+ex.Message;}}
  /// <summary>
  /// Any difference in rows, captions or options since Prepare makes the JSON differ and the save
  /// is refused.
  /// </summary>
  private async Task SavePdf(){var candidate=prepared??throw new LayoutException("Prepare preview first.");if(System.Text.Json.JsonSerializer.Serialize(Project())!=preparedFingerprint)throw new LayoutException("Draft changed; prepare again.");var dialog=new SaveFileDialog{Filter="PDF|*.pdf",FileName="Reviewed images.pdf"};if(dialog.ShowDialog(this)!=true)return;await Run(async(t,_)=>{t.ThrowIfCancellationRequested();await Task.Run(()=>Pdf.ImageWorkshop.SavePdf(candidate,dialog.FileName),t);status.Text="100% · Saved reviewed PDF.";});}
  /// <summary>
  /// dirty is cleared only after the write finishes without error.
  /// </summary>
  private async Task SaveProject(){var project=Project();var dialog=new SaveFileDialog{Filter="Image workshop project|*.imagework.json",FileName="Images.imagework.json"};if(dialog.ShowDialog(this)!=true)return;await Run(async(t,_)=>{await Task.Run(()=>Pdf.ImageWorkshop.SaveProject(dialog.FileName,project),t);dirty=false;status.Text="100% · Editable project saved.";});}
  private async Task OpenProject(){if(!ReplaceAllowed())return;var dialog=new OpenFileDialog{Filter="Image workshop project|*.imagework.json"};if(dialog.ShowDialog(this)!=true)return;await Run(async(t,_)=>{var loaded=await Task.Run(()=>Pdf.ImageWorkshop.OpenProject(dialog.FileName),t);t.ThrowIfCancellationRequested();Remember();Load(loaded,validate:true);extracted=null;dirty=false;});}
  /// <summary>
  /// Runs synchronously on the UI thread, outside Run, so it has no progress, cancellation or
  /// control locking.
  /// </summary>
  private Task Interchange(bool import){
    if(import){
      var open=new OpenFileDialog{Filter="CSV/Excel captions|*.csv;*.xlsx"};if(open.ShowDialog(this)!=true)return Task.CompletedTask;
      var table=Path.GetExtension(open.FileName).Equals(".xlsx",StringComparison.OrdinalIgnoreCase)?DesktopInterchange.Tabular.ReadXlsx(open.FileName):DesktopInterchange.Tabular.ReadCsv(open.FileName);
      // Remember runs only after ApplyCaptions succeeds, so a rejected import leaves neither an
      // undo step nor a change.
      var result=ApplyCaptions(Project(),table);Remember();Load(result,validate:true);
    }else{
      var save=new SaveFileDialog{Filter="CSV|*.csv|Excel workbook|*.xlsx",FileName="Image captions.csv"};if(save.ShowDialog(this)!=true)return Task.CompletedTask;
      // The file extension picks the format; any other extension is rejected after the dialog
      // closes.
      var table=CaptionTable(Project());
      if(Path.GetExtension(save.FileName).Equals(".xlsx",StringComparison.OrdinalIgnoreCase))DesktopInterchange.Tabular.WriteXlsx(save.FileName,table);
      else if(Path.GetExtension(save.FileName).Equals(".csv",StringComparison.OrdinalIgnoreCase))DesktopInterchange.Tabular.WriteCsv(save.FileName,table);
      else throw new LayoutException("Choose CSV or XLSX.");
    }
    return Task.CompletedTask;
  }
  /// <summary>
  /// One row per asset in output order, with the hash that ApplyCaptions matches on import.
  /// </summary>
  internal static DesktopInterchange.Table CaptionTable(Project p)=>new(new[]{"Name","Caption","SHA256"},p.Assets.Select(a=>new[]{a.Name,a.Caption,ImageWorkshop.Hash(a.Bytes)}).ToList());
  /// <summary>
  /// Headers must match exactly and the row count must equal the image count; each row is matched
  /// by name and hash against images not yet used, so two identical images need two rows, and the
  /// table's row order becomes the output order, so rows B,A reorder the images to B,A.
  /// </summary>
  internal static Project ApplyCaptions(Project p,DesktopInterchange.Table table){
    if(!table.Headers.SequenceEqual(new[]{"Name","Caption","SHA256"})||table.Rows.Count!=p.Assets.Length)throw new LayoutException("Import every image exactly once using Name,Caption,SHA256 columns.");
    var remaining=p.Assets.ToList();var assets=new List<Asset>();
    foreach(var row in table.Rows){if(row.Length!=3||row[1].Length>240)throw new LayoutException("Invalid caption row.");
      var index=remaining.FindIndex(a=>a.Name==row[0]&&ImageWorkshop.Hash(a.Bytes)==row[2]);if(index<0)throw new LayoutException("A row does not match the loaded image name/hash, or appears too often.");
      assets.Add(remaining[index] with{Caption=row[1]});remaining.RemoveAt(index);}
    return p with{Assets=assets.ToArray()};
  }
  /// <summary>
  /// The JSON shape of the settings file.
  /// </summary>
  private sealed record Preferences(Options Options,bool AutoSave,double Width,double Height);
  /// <summary>
  /// Skipped while testing or constructing; unparsable or invalid fields leave the file untouched
  /// and report it. The new file is written to ".tmp", the old one copied to ".bak", then the
  /// temporary file moved over it.
  /// </summary>
  private void SaveSettings(){if(testing||initializing)return;try{var options=Options();ValidateOptions(options);Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
    var temporary=settings+".tmp";File.WriteAllText(temporary,System.Text.Json.JsonSerializer.Serialize(new Preferences(options,autosave.IsChecked==true,Width,Height)));if(File.Exists(settings))File.Copy(settings,settings+".bak",true);File.Move(temporary,settings,true);
    }catch(Exception ex){status.Text="Settings not saved; previous file retained: "+ex.Message;}}
  /// <summary>
  /// Opens a single help window; the guide is split on blank lines and only paragraphs containing
  /// the search text, ignoring case, are kept, so an empty search shows everything; a language
  /// change refilters, and closing unsubscribes and allows a new window.
  /// </summary>
  private void ShowHelp(){if(help!=null){help.Activate();return;}help=new Window{Owner=this,Title="Images and contact sheets — Help",Width=850,Height=700};var panel=new DockPanel{Margin=new(12)};var search=new TextBox{ToolTip="Search help"};var searchBox=SharedDesktop.SpeechDraft.WithButton(search,"help search");DockPanel.SetDock(searchBox,Dock.Top);panel.Children.Add(searchBox);var size=new Slider{Minimum=12,Maximum=28,Value=17};DockPanel.SetDock(size,Dock.Top);panel.Children.Add(size);var text=new TextBox{IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontSize=17};void filter(){text.Text=string.Join("\n\n",ImageWorkshopGuide.Text().Split("\n\n").Where(p=>p.Contains(search.Text,StringComparison.OrdinalIgnoreCase)));}search.TextChanged+=(_,_)=>filter();size.ValueChanged+=(_,_)=>text.FontSize=size.Value;SharedDesktop.DesktopLanguage.Changed+=filter;panel.Children.Add(text);help.Content=panel;help.Closed+=(_,_)=>{SharedDesktop.DesktopLanguage.Changed-=filter;help=null;};filter();help.Show();}

  /// <summary>
  /// Headers are translated by position from the fixed English list, which must match the column
  /// order built in the constructor.
  /// </summary>
  private void TranslateStatic(){Title=SharedDesktop.DesktopLanguage.Translate("Images and contact sheets");for(var i=0;i<grid.Columns.Count;i++)grid.Columns[i].Header=SharedDesktop.DesktopLanguage.Translate(new[]{"Name","Caption","Width","Height"}[i]);}

  /// <summary>
  /// Setting the index fires the selection handler that loads the example; polling every 25 ms
  /// waits until Run has finished.
  /// </summary>
  internal async Task ExampleForCheck(int index){example.SelectedIndex=index;while(busy)await Task.Delay(25);}
  internal Task PrepareForCheck()=>Prepare();
  internal void LoadForCheck(Project p){Load(p,validate:true);}
  internal Project ProjectForCheck()=>Project();
  internal void UndoForCheck()=>Restore(false);
  /// <summary>
  /// Selects the row by index first because Move acts on the grid selection.
  /// </summary>
  internal void MoveForCheck(int index,int delta){grid.SelectedIndex=index;Move(delta);}
  internal void HelpForCheck()=>ShowHelp();
}
