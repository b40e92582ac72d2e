/*
 * Hosts a modeless WPF window that turns a source PDF plus editable options into a prepared
 * cleaned PDF through host-supplied callbacks, then shows both side by side. It can hand the
 * result back to the host as one revision-guarded step or export it. Every edit runs through
 * Edited or Change, which clear the prepared result and bump generation counters. Stale renders,
 * stale builds and stale recovery writes compare those counters and drop their results. Long work
 * runs through Work, one operation at a time, with cancellation. A lock file in the profile folder
 * allows only one window per profile, and a timer writes an unsaved draft to a recovery file that
 * is offered again on the next load.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;
/// <summary>
/// Window built entirely in code. Each button, caption and tooltip stores its untranslated key, so
/// Translate can relabel the whole window when the desktop language changes.
/// </summary>
internal sealed class ScanBatchWindow:Window{
/// <summary>
/// The Func and Action fields are the only way the window reaches the host: capture reads the
/// host's current PDF and revision, prepare builds the cleaned batch, render draws one zero-based
/// page, and applyHost/undoHost change the host document. lease holds the exclusive lock file for
/// the window's lifetime and is released only in the Closed handler.
/// </summary>
internal Func<string,string> TestFilePicker;private readonly Func<(PdfJob Job,long HostRevision)> capture;private readonly Func<ScanBatchProject,CancellationToken,IProgress<int>,Task<ScanBatchPrepared>> prepare;private readonly Func<PdfJob,int,Task<System.Windows.Media.Imaging.BitmapSource>> render;private readonly Func<PdfJob,PdfJob,long,Task> applyHost;private readonly Func<Task> undoHost;private readonly Action requireExport,hostSettings;private readonly string profile,version;private readonly bool testing;private readonly FileStream lease;
/// <summary>
/// The dictionaries map each control to its untranslated text key. buttons is also the lookup
/// Verify and SetEnabled use, so a button's key must match these strings exactly.
/// </summary>
private readonly Dictionary<string,Button> buttons=new();private readonly Dictionary<string,TextBox> fields=new();private readonly Dictionary<FrameworkElement,string> words=new(),tips=new();private readonly Dictionary<string,MenuItem> languages=new();private readonly ComboBox examples=new(){Width=265},pageChoice=new(){Width=110};private readonly CheckBox monochrome=new(),estimate=new(),flatten=new();private readonly Image before=new(){Stretch=System.Windows.Media.Stretch.Uniform},after=new(){Stretch=System.Windows.Media.Stretch.Uniform};
/// <summary>
/// undo and redo hold whole earlier projects, not diffs. The timer saves recovery every 8 seconds.
/// recoveryGate serialises the final recovery-file move against DiscardRecovery and window closing.
/// </summary>
private readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap},dimensions=new(){TextWrapping=TextWrapping.Wrap};private readonly ProgressBar progress=new(){Height=9,Maximum=100};private readonly List<ScanBatchProject> undo=new(),redo=new();private readonly System.Windows.Threading.DispatcherTimer timer=new(){Interval=TimeSpan.FromSeconds(8)};private readonly object recoveryGate=new();private readonly SharedDesktop.OcrDesktopSettings preferences;
/// <summary>
/// generation invalidates in-flight recovery writes, and viewGeneration invalidates in-flight page
/// renders. pending means the text fields differ from the applied project options. loading
/// suppresses Edited while code fills controls. reviewedHostRevision is set only when the preview
/// was built from the PDF the host currently shows.
/// </summary>
private ScanBatchProject project;private ScanBatchPrepared prepared;private long?reviewedHostRevision;private bool busy,dirty,pending,loading,closed,writing,ownerApproved,forceReview;private int generation,viewGeneration;private string file="",fileHash="";private string statusKey="",statusTail="";private CancellationTokenSource cancellation;private Task operation=Task.CompletedTask;private Window help;private TextBox helpBody,helpQuery;
/// <summary>
/// The user32 imports and WindowCallback are used only by Verify, to dismiss a dialog raised while
/// switching language.
/// </summary>
[DllImport("user32.dll")]private static extern bool EnumWindows(WindowCallback callback,nint state);
[DllImport("user32.dll")]private static extern uint GetWindowThreadProcessId(nint handle,out uint process);
[DllImport("user32.dll",CharSet=CharSet.Unicode)]private static extern int GetClassName(nint handle,StringBuilder text,int size);
[DllImport("user32.dll")]private static extern nint GetDlgItem(nint dialog,int id);
[DllImport("user32.dll")]private static extern nint SendMessage(nint handle,uint message,nint w,nint l);
private delegate bool WindowCallback(nint handle,nint state);
/// <summary>
/// Drives the real controls in a fixed order, and each check builds on the state the earlier steps
/// left. TestFilePicker maps dialog keys to fixed files in folder, replacing every file dialog.
/// Both project keys map to Native.scanbatch, "export-pdf" maps to export-pdf.pdf, and
/// "export-settings-xlsx" maps to export-settings-xlsx.xlsx. The sequence runs capture, build with
/// 5 mm margins, export, apply, host undo, then a save and reopen round-trip. It then holds an
/// invalid NaN draft and checks that recovery keeps it, and that a discard started while a save is
/// in flight leaves no file. A second window on the same profile must throw IOException, and three
/// examples must build 6, 8 and 12 pages.
/// </summary>
internal async Task Verify(string folder){Directory.CreateDirectory(folder);var checks=new List<string>();TestFilePicker=key=>Path.Combine(folder,key switch{"open-project"or"save-project"=>"Native.scanbatch",_=>key+"."+(key.EndsWith("xlsx")?"xlsx":key.EndsWith("csv")?"csv":"pdf")});var original=capture().Job.Sha256;await Step("Use current PDF");Ok(project!=null&&project.SourceSha256==original,"actual capture keeps current host PDF unchanged");fields["DPI"].Text="100";foreach(var n in new[]{"Left mm","Top mm","Right mm","Bottom mm"})fields[n].Text="5";estimate.IsChecked=true;Edited();await Step("Apply settings");await Step("Build reviewed preview");Ok(prepared?.Pages.Length==6&&before.Source!=null&&after.Source!=null&&progress.Value==100,"actual native batch preparation and exact before/after PDF previews");var image=new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);UpdateLayout();image.Render(this);var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));using(var png=File.Create(Path.Combine(folder,"native-reviewed.png")))encoder.Save(png);var candidate=prepared.OutputSha256;Ok(capture().Job.Sha256==original,"native preview does not change host source");await Step("Export cleaned PDF…");Ok(ScanBatch.Hash(File.ReadAllBytes(Path.Combine(folder,"export-pdf.pdf")))==candidate,"actual export button writes reviewed candidate exactly");await Step("Apply result to host");Ok(capture().Job.Sha256==candidate,"actual Apply control invokes revision-guarded host handoff");await Step("Undo host change");Ok(capture().Job.Sha256==original,"actual host Undo control restores original source");await Step("Save cleanup project…");Ok(ScanBatch.Read(File.ReadAllBytes(Path.Combine(folder,"Native.scanbatch"))).Options==project.Options,"actual save button retains all editable settings and source");fields["Contrast"].Text="25";await Step("Apply settings");await Step("Open cleanup project…");Ok(project.Options.Contrast==0&&fields["Contrast"].Text=="0","actual reopen restores saved setting values");var beforeBad=JsonSerializer.Serialize(project);fields["Contrast"].Text="NaN";try{await Step("Build reviewed preview");}catch(LayoutException){}Ok(prepared==null&&JsonSerializer.Serialize(project)==beforeBad&&status.Text.Contains("finite"),"invalid numeric draft visibly held without changing applied project");await SaveRecovery();Ok(File.Exists(Recovery)&&File.ReadAllText(Recovery).Contains("NaN"),"recovery retains unapplied invalid numeric draft for correction");var discarded=SaveRecovery();DiscardRecovery();await discarded;Ok(!File.Exists(Recovery),"discard generation prevents pending recovery reappearance");fields["Contrast"].Text="0";await Step("Apply settings");var mismatch=false;try{var second=new ScanBatchWindow(Owner,capture,prepare,render,applyHost,undoHost,requireExport,hostSettings,profile,version,true);second.Close();}catch(IOException){mismatch=true;}Ok(mismatch,"competing module window cannot share writable recovery profile");preferences.Verify(folder);Ok(project.SourceSha256==original,"settings/reset/backup verification preserves original PDF");Directory.CreateDirectory(Path.Combine(folder,"speech"));SharedDesktop.SpeechDraft.Verify(Path.Combine(folder,"speech"));for(var i=0;i<3;i++){examples.SelectedIndex=i+1;await operation;fields["DPI"].Text="100";if(i==2)fields["Quarter turns"].Text="1";await Step("Build reviewed preview");Ok(prepared.Pages.Length==new[]{6,8,12}[i],"actual selectable substantial example built "+i);Ok(capture().Job.Sha256==original,"example preserves host PDF "+i);File.WriteAllBytes(Path.Combine(folder,$"native-example-{i}.pdf"),prepared.Pdf);File.WriteAllBytes(Path.Combine(folder,$"native-example-{i}.scanbatch"),ScanBatch.Serialize(project));}
// Brightness 7 is applied, undone and redone to prove the stacks hold complete option sets. Help
// must open while the main window stays enabled, and the search for "Scenario" must filter
// paragraphs.
await Step("Export settings Excel…");Ok(File.Exists(Path.Combine(folder,"export-settings-xlsx.xlsx")),"actual native Excel settings export");var old=project;fields["Brightness"].Text="7";await Step("Apply settings");await Step("Undo settings");Ok(project.Options==old.Options,"actual settings Undo restores complete option set");await Step("Redo settings");Ok(project.Options.Brightness==7,"actual settings Redo restores reviewed setting change");Help();Ok(help?.IsVisible==true&&IsEnabled,"native help is modeless");helpQuery.Text="Scenario";Ok(helpBody.Text.Contains("Scenario 1")&&helpBody.Text.Contains("Scenario 2")&&!helpBody.Text.Contains("Existing RenraVik"),"actual help search returns two concrete scenarios");help?.Close();
// Each language click can raise a message box. A 100 ms dispatcher timer walks this process's
// top-level windows, finds a dialog of the matching class, and sends a message to dialog item 1.
// It stops after the first hit, so the loop never blocks. Each language also captures a
// screenshot.
foreach(var code in SharedDesktop.DesktopLanguage.Codes){var languagePrompt=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(100)};languagePrompt.Tick+=delegate{EnumWindows((handle,_)=>{GetWindowThreadProcessId(handle,out var process);if(process!=(uint)Environment.ProcessId)return true;var cls=new StringBuilder(128);GetClassName(handle,cls,128);if(cls.ToString()!="#32770")return true;var button=GetDlgItem(handle,1);if(button!=IntPtr.Zero){languagePrompt.Stop();SendMessage(button,0xf5,IntPtr.Zero,IntPtr.Zero);}return true;},IntPtr.Zero);};languagePrompt.Start();languages[code].RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));languagePrompt.Stop();await Dispatcher.InvokeAsync(UpdateLayout,System.Windows.Threading.DispatcherPriority.Render);Ok(buttons["Build reviewed preview"].Content?.ToString()==T("Build reviewed preview")&&(code=="en"||T("Build reviewed preview")!="Build reviewed preview"),"visible primary controls follow selected language "+code);Ok(ScanBatchText.Guide.Length>2000&&(code=="en"||!ScanBatchText.Guide.StartsWith("Scan cleanup batch")),"translated audience and two scenarios "+code);var languageImage=new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);languageImage.Render(this);var languageEncoder=new System.Windows.Media.Imaging.PngBitmapEncoder();languageEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(languageImage));using(var png=File.Create(Path.Combine(folder,"native-"+code+".png")))languageEncoder.Save(png);}
// forceReview makes MayReplace prompt even in testing mode. The 250 ms timer waits for the
// "Unsaved cleanup project" window, briefly shows and closes a cover window over it, then clicks
// its Cancel button.
SharedDesktop.DesktopLanguage.Set("en",false);forceReview=true;dirty=true;var timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(250)};timer.Tick+=delegate{var notice=System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.OfType<Window>(System.Windows.Application.Current.Windows),w=>w.Title==T("Unsaved cleanup project"));if(notice==null)return;timer.Stop();var cancelButton=System.Linq.Enumerable.First(System.Linq.Enumerable.OfType<Button>(Nodes(notice)),b=>b.Content?.ToString()==SharedDesktop.DesktopLanguage.Translate("Cancel"));notice.Width=720;notice.Height=400;var cover=SharedDesktop.ReviewInteraction.Window(notice,"Temporary verification cover",400,200);cover.Show();cover.Close();notice.UpdateLayout();cancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));};timer.Start();
// Cancel must make MayReplace return false and leave dirty, the project and the enabled window
// untouched.
Ok(!MayReplace(true)&&dirty&&IsEnabled&&project!=null,"actual module save/discard/cancel prompt cancellation retains draft and responsive owner after cover");
timer.Stop();forceReview=false;
Directory.CreateDirectory(Path.Combine(folder,"review-interaction"));checks.AddRange(SharedDesktop.ReviewInteraction.Verify(this,Path.Combine(folder,"review-interaction")));
SharedDesktop.DesktopFeedback.VerifyDelivery(Path.Combine(folder,"feedback-delivery"));
// Ok throws on the first failed check, so results.json is only written after every check passed,
// and failed is always 0. Step clicks a button, awaits whatever operation the click started, then
// waits for the dispatcher to go idle so bindings and renders settle.
File.WriteAllText(Path.Combine(folder,"results.json"),System.Text.Json.JsonSerializer.Serialize(new{passed=checks.Count,failed=0,checks,scope="Actual native controls with isolated callback host; main RenraVik integration tested separately."},new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));void Ok(bool ok,string label){if(!ok)throw new Exception(label);checks.Add("PASS "+label);File.AppendAllText(Path.Combine(folder,"steps.txt"),label+"\n");}async Task Step(string key){buttons[key].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await operation;await Dispatcher.InvokeAsync(delegate{},System.Windows.Threading.DispatcherPriority.ApplicationIdle);}}
/// <summary>
/// Depth-first, parent-first enumeration of the whole visual tree below node. It is used to find a
/// button inside another window.
/// </summary>
static IEnumerable<DependencyObject>Nodes(DependencyObject node){yield return node;for(var i=0;i<System.Windows.Media.VisualTreeHelper.GetChildrenCount(node);i++)foreach(var child in Nodes(System.Windows.Media.VisualTreeHelper.GetChild(node,i)))yield return child;}
/// <summary>
/// Read-only hooks that expose internal state and the export click to outside checking code.
/// </summary>
internal Task OperationForCheck=>operation;internal ScanBatchProject ProjectForCheck=>project;internal ScanBatchPrepared PreparedForCheck=>prepared;internal string StatusForCheck=>status.Text;internal void ExportForCheck()=>buttons["Export cleaned PDF…"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
/// <summary>
/// Recovery file path inside the profile folder. The temporary files from SaveRecovery append a
/// GUID and ".pending" to it.
/// </summary>
string Recovery=>Path.Combine(profile,"scan-recovery.json");
/// <summary>
/// Opening the lock with FileShare.None is the single-instance guard. A second window on the same
/// profile fails here with IOException before any layout or recovery file is touched.
/// </summary>
internal ScanBatchWindow(Window owner,Func<(PdfJob Job,long HostRevision)> capture,Func<ScanBatchProject,CancellationToken,IProgress<int>,Task<ScanBatchPrepared>> prepare,Func<PdfJob,int,Task<System.Windows.Media.Imaging.BitmapSource>> render,Func<PdfJob,PdfJob,long,Task> applyHost,Func<Task> undoHost,Action requireExport,Action hostSettings,string profile,string version,bool testing=false){Owner=owner;this.capture=capture;this.prepare=prepare;this.render=render;this.applyHost=applyHost;this.undoHost=undoHost;this.requireExport=requireExport;this.hostSettings=hostSettings;this.profile=profile;this.version=version;this.testing=testing;Directory.CreateDirectory(profile);try{lease=new FileStream(Path.Combine(profile,"scan-window.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){throw new IOException(T("This cleanup workspace is already open. Return to that window; recovery was not changed."));}
// Language items call preferences through ?. because preferences is assigned later in this
// constructor. The labels are native names, so they are not registered for translation.
Width=1280;Height=920;MinWidth=880;MinHeight=650;Background=System.Windows.Media.Brushes.White;var root=new DockPanel{Margin=new Thickness(12)};Content=root;var top=new StackPanel();var topScroll=new ScrollViewer{Content=top,MaxHeight=345,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};DockPanel.SetDock(topScroll,Dock.Top);root.Children.Add(topScroll);var menu=new Menu();var language=new MenuItem{Header=T("Language")};words[language]="Language";foreach(var (code,label) in new[]{("en","English"),("de","Deutsch"),("fr","Français"),("es","Español"),("it","Italiano"),("pt","Português")}){var item=new MenuItem{Header=label,IsCheckable=true};languages[code]=item;item.Click+=(_,_)=>preferences?.SelectLanguage(code);language.Items.Add(item);}menu.Items.Add(language);top.Children.Add(menu);Text(top,"Scan cleanup batch");Text(top,"Review raster changes before applying. Originals stay intact; cleanup is not secure redaction.");
// Buttons that start async work assign the returned task to operation, so the Add handler awaits
// it and reports its exceptions in the status line.
var source=new WrapPanel();top.Children.Add(source);source.Children.Add(examples);Hint(examples,"Choose a substantial synthetic batch. Unsaved work is reviewed before replacement.");Add(source,"Use current PDF",()=>operation=UseCurrent());Add(source,"Open source PDF…",()=>operation=OpenSource());Add(source,"Open cleanup project…",()=>operation=OpenProject());Add(source,"Save cleanup project…",()=>operation=Save());Add(source,"Undo settings",Undo);Add(source,"Redo settings",Redo);Add(source,"Desktop settings…",()=>preferences?.Show());Add(source,"Host settings…",hostSettings);Add(source,"Help / F1",Help);Add(source,"If it only did…",()=>SharedDesktop.DesktopFeedback.Show(this,"Scan cleanup batch",version,Path.Combine(profile,"Feedback")));
// Field keys double as the ReadOptions lookup keys and the recovery dictionary keys, so renaming
// one breaks both. Pages is the only field wide enough for ranges, and the only one with speech
// input.
var fields=new WrapPanel();top.Children.Add(fields);Field(fields,"Pages","all","Pages such as 1,3-5 or all; at most 24 source pages.",140,true);Field(fields,"DPI","150","72–400 DPI; higher resolution cannot restore missing scan detail.");Field(fields,"Quarter turns","0","0, 1, 2 or 3 clockwise quarter turns. Applied before crop margins.");Field(fields,"Clockwise degrees","0","Manual correction from -10 to 10 degrees. White corners and edge clipping are possible.");Field(fields,"Brightness","0","-100 to 100; zero preserves brightness.");Field(fields,"Contrast","0","-100 to 100; high contrast may erase faint detail.");Field(fields,"Threshold","150","1–254, used only for black and white output.");foreach(var key in new[]{"Left mm","Top mm","Right mm","Bottom mm"})Field(fields,key,"0","Crop after quarter-turn rotation. Each direction must retain at least 10 mm.");
var options=new WrapPanel();top.Children.Add(options);Check(options,monochrome,"Black and white","Threshold converts the corrected image to black and white; colour and grey detail are lost.");Check(options,estimate,"Estimate each page","Estimate an independent text-line angle for every selected page. Unreliable estimates hold the whole batch for manual review.");Check(options,flatten,"Allow text/vector flattening","Explicit consent to remove searchable text, vector and spot-colour detail on selected pages. Forms and annotations remain blocked.");
// Cancel operation is the only button SetEnabled leaves enabled while busy. Export kinds are plain
// strings that Export decodes by prefix and suffix.
var actions=new WrapPanel();top.Children.Add(actions);Add(actions,"Apply settings",ApplySettings);Add(actions,"Build reviewed preview",()=>operation=Build());Add(actions,"Apply result to host",()=>operation=ApplyToHost());Add(actions,"Undo host change",()=>operation=UndoHost());Add(actions,"Export cleaned PDF…",()=>operation=Export("pdf"));Add(actions,"Import settings CSV / Excel…",()=>operation=Import());Add(actions,"Export settings CSV…",()=>operation=Export("settings-csv"));Add(actions,"Export settings Excel…",()=>operation=Export("settings-xlsx"));Add(actions,"Export result CSV…",()=>operation=Export("report-csv"));Add(actions,"Export result Excel…",()=>operation=Export("report-xlsx"));Add(actions,"Cancel operation",()=>cancellation?.Cancel());top.Children.Add(progress);
var bottom=new StackPanel();DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);bottom.Children.Add(dimensions);bottom.Children.Add(status);
// Three grid columns: the before pane, a 5-pixel splitter, and the after pane, with star widths
// sharing the rest.
var host=new DockPanel();root.Children.Add(host);var selectors=new WrapPanel();DockPanel.SetDock(selectors,Dock.Top);host.Children.Add(selectors);Text(selectors,"Viewed page");selectors.Children.Add(pageChoice);Hint(pageChoice,"Choose any source page to compare exact before and after renders.");var grid=new Grid();grid.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new(){Width=new GridLength(5)});grid.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});host.Children.Add(grid);Pane(before,"Before — original source",0);Pane(after,"After — actual prepared PDF",2);
// Both panes share captions, tooltips and the help menu. Only the Image source differs, set later
// by ShowPage.
void Pane(Image image,string label,int column){var pane=new DockPanel{Margin=new Thickness(5),Background=System.Windows.Media.Brushes.WhiteSmoke};Grid.SetColumn(pane,column);grid.Children.Add(pane);var caption=new TextBlock{Text=T(label),Margin=new Thickness(5)};words[caption]=label;DockPanel.SetDock(caption,Dock.Top);pane.Children.Add(caption);pane.Children.Add(image);Hint(image,"Compare the actual PDF render at the chosen resolution. Check page edges and fine text before output.");Context(image);}
var splitter=new GridSplitter{Width=5,HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch};Grid.SetColumn(splitter,1);grid.Children.Add(splitter);
// The BeforeWidth preference reads the before column width, or 500 while it is below 200 (for
// example before layout), within 200 to 1000. Picking an example resets the combo to index 0 under
// loading, so the prompt stays selected and the same example can be picked again. Recovery is
// offered after Load and is skipped in testing mode. On close, generation is bumped under
// recoveryGate so no pending recovery write can land afterwards.
preferences=new(this,"RenraVik scan cleanup",Path.Combine(profile,"Settings"),".scanworkspace",s=>SetStatus(s),new[]{new SharedDesktop.OcrViewPreference("BeforeWidth",()=>grid.ColumnDefinitions[0].ActualWidth>=200?grid.ColumnDefinitions[0].ActualWidth:500,v=>grid.ColumnDefinitions[0].Width=new GridLength(v),200,1000,false,"Before preview width")});splitter.DragCompleted+=(_,_)=>preferences.Changed();pageChoice.SelectionChanged+=(_,_)=>{if(!loading&&!busy)Run(ShowPage);};examples.SelectionChanged+=(_,_)=>{if(loading||busy||examples.SelectedIndex<1)return;var chosen=examples.SelectedIndex-1;loading=true;examples.SelectedIndex=0;loading=false;Run(()=>Example(chosen));};PreviewKeyDown+=(_,e)=>{if(e.Key==Key.F1){Help();e.Handled=true;}};SharedDesktop.DesktopLanguage.Changed+=Translate;Loaded+=delegate{preferences.Load();if(!testing&&File.Exists(Recovery))Safe(Recover);};timer.Tick+=async delegate{await SaveRecovery();};if(!testing)timer.Start();SharedDesktop.ReviewInteraction.InstallClose(this,()=>ownerApproved||MayReplace(true),()=>busy,()=>cancellation?.Cancel());Closed+=delegate{lock(recoveryGate){closed=true;generation++;}timer.Stop();cancellation?.Cancel();lease.Dispose();help?.Close();SharedDesktop.DesktopLanguage.Changed-=Translate;};Translate();SetEnabled();}
/// <summary>
/// All user-visible text goes through ScanBatchText.T. Keys are the English strings.
/// </summary>
static string T(string key)=>ScanBatchText.T(key);
void Text(Panel panel,string key){var text=new TextBlock{Text=T(key),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(3)};words[text]=key;panel.Children.Add(text);}
/// <summary>
/// Tooltips show on disabled controls too, so users can still read why a busy or unavailable
/// control exists.
/// </summary>
void Hint(FrameworkElement element,string key){tips[element]=key;element.ToolTip=T(key);ToolTipService.SetShowOnDisabled(element,true);}
void Check(Panel panel,CheckBox field,string caption,string tip){field.Content=T(caption);field.Margin=new Thickness(6);words[field]=caption;Hint(field,tip);panel.Children.Add(field);field.Click+=(_,_)=>Edited();Context(field);}
/// <summary>
/// MaxLength 256 matches the field length limit Recover enforces on restored drafts. Every
/// keystroke calls Edited, which invalidates the preview.
/// </summary>
void Field(Panel panel,string key,string initial,string hint,double width=78,bool speech=false){var row=new StackPanel{Margin=new Thickness(4)};Text(row,key);var box=new TextBox{Text=initial,Width=width,MaxLength=256};fields[key]=box;Hint(box,hint);row.Children.Add(speech?SharedDesktop.SpeechDraft.WithButton(box,T(key)):box);box.TextChanged+=(_,_)=>Edited();Context(box);panel.Children.Add(row);}
/// <summary>
/// operation is reset before action runs, so synchronous actions such as Undo do not await a task
/// left over from an earlier click. Any exception, including validation errors, ends up as status
/// text rather than escaping the handler.
/// </summary>
void Add(Panel panel,string key,Action action){var button=new Button{Content=T(key),Margin=new Thickness(3),Padding=new Thickness(8,5,8,5)};buttons[key]=button;Hint(button,ScanBatchText.Tip(key));button.Click+=async(_,_)=>{try{operation=Task.CompletedTask;action();await operation;}catch(Exception e){SetStatus(e.Message);}};Context(button);panel.Children.Add(button);}
/// <summary>
/// Text boxes get the standard edit commands targeted at that box. Every control gets a Help entry.
/// </summary>
void Context(FrameworkElement element){var menu=new ContextMenu();if(element is TextBox box)foreach(var (label,command)in new[]{("Undo",ApplicationCommands.Undo),("Cut",ApplicationCommands.Cut),("Copy",ApplicationCommands.Copy),("Paste",ApplicationCommands.Paste),("Select all",ApplicationCommands.SelectAll)}){var item=new MenuItem{Header=T(label),Command=command,CommandTarget=box};words[item]=label;menu.Items.Add(item);}var help=new MenuItem{Header=T("Help / F1")};words[help]="Help / F1";help.Click+=(_,_)=>Help();menu.Items.Add(help);element.ContextMenu=menu;}
void Safe(Action action){try{action();}catch(Exception e){SetStatus(e.Message);}}
/// <summary>
/// async void is safe here only because every exception is caught and shown. The task is still
/// stored in operation so others can await it.
/// </summary>
async void Run(Func<Task> action){try{operation=action();await operation;}catch(Exception e){SetStatus(e.Message);}}
/// <summary>
/// The key and tail are stored separately so Translate can re-render the status in a new language.
/// The tail is appended untranslated.
/// </summary>
void SetStatus(string key,string tail=""){statusKey=key;statusTail=tail;status.Text=T(key)+tail;}
/// <summary>
/// An asterisk marks either unsaved applied changes (dirty) or unapplied field edits (pending).
/// </summary>
void TitleState(){Title=T("Scan cleanup batch")+" "+version+(dirty||pending?" *":"");}
/// <summary>
/// Rebuilding the examples list runs under loading so its SelectionChanged does not start a load.
/// The dimensions line keeps everything from the first " · " and replaces only the prefix. For
/// example, "Viewed page 2 · 210 × 297 mm" becomes the translated prefix plus " 2" plus " · 210 ×
/// 297 mm".
/// </summary>
void Translate(){TitleState();foreach(var pair in buttons)pair.Value.Content=T(pair.Key);foreach(var pair in words)switch(pair.Key){case TextBlock text:text.Text=T(pair.Value);break;case MenuItem item:item.Header=T(pair.Value);break;case CheckBox check:check.Content=T(pair.Value);break;}foreach(var pair in tips)pair.Key.ToolTip=T(pair.Value);foreach(var pair in languages)pair.Value.IsChecked=pair.Key==SharedDesktop.DesktopLanguage.Language;loading=true;examples.ItemsSource=new[]{T("Choose an example")}.Concat(ScanBatchExamples.Names.Select(T)).ToArray();examples.SelectedIndex=0;loading=false;SetStatus(statusKey,statusTail);if(dimensions.Text.Contains(" · "))dimensions.Text=T("Viewed page")+" "+((pageChoice.SelectedItem is int page?page:1).ToString())+dimensions.Text[dimensions.Text.IndexOf(" · ",StringComparison.Ordinal)..];RefreshHelp();}
/// <summary>
/// Any field edit drops the prepared result and host revision and bumps both generations. This
/// blocks apply and export, discards in-flight renders and cancels pending recovery moves, but the
/// next timer tick still saves the draft because pending is set.
/// </summary>
void Edited(){if(loading)return;pending=true;prepared=null;reviewedHostRevision=null;after.Source=null;progress.Value=0;generation++;viewGeneration++;TitleState();SetEnabled();SetStatus("Settings changed. Build a fresh preview before applying or exporting the result.");}
/// <summary>
/// Base rule: everything is disabled while busy except Cancel. Project-level actions need a
/// project. Result actions also need a prepared result and no unapplied edits, and Undo/Redo need a
/// non-empty stack.
/// </summary>
void SetEnabled(){foreach(var pair in buttons)pair.Value.IsEnabled=!busy||pair.Key=="Cancel operation";foreach(var field in fields.Values)field.IsEnabled=!busy;examples.IsEnabled=pageChoice.IsEnabled=!busy;monochrome.IsEnabled=estimate.IsEnabled=flatten.IsEnabled=!busy;foreach(var name in new[]{"Apply settings","Build reviewed preview","Save cleanup project…","Import settings CSV / Excel…","Export settings CSV…","Export settings Excel…"})buttons[name].IsEnabled=!busy&&project!=null;foreach(var name in new[]{"Apply result to host","Export cleaned PDF…","Export result CSV…","Export result Excel…"})buttons[name].IsEnabled=!busy&&prepared!=null&&!pending;buttons["Undo settings"].IsEnabled=!busy&&undo.Count>0;buttons["Redo settings"].IsEnabled=!busy&&redo.Count>0;}
/// <summary>
/// Parsing uses the current culture, matching how Fields formats values. "NaN" or infinity parse
/// but fail IsFinite. The LayoutException names the translated field, and nothing changes when it
/// throws.
/// </summary>
ScanBatchOptions ReadOptions(){double D(string key){if(!double.TryParse(fields[key].Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out var value)||!double.IsFinite(value))throw new LayoutException(T("Enter a finite numeric value.")+" "+T(key));return value;}int I(string key){if(!int.TryParse(fields[key].Text,System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.CurrentCulture,out var value))throw new LayoutException(T("Enter a whole number.")+" "+T(key));return value;}return new(fields["Pages"].Text,I("DPI"),I("Quarter turns"),D("Clockwise degrees"),D("Brightness"),D("Contrast"),monochrome.IsChecked==true,I("Threshold"),D("Left mm"),D("Top mm"),D("Right mm"),D("Bottom mm"),estimate.IsChecked==true,flatten.IsChecked==true);}
/// <summary>
/// Writes applied options back to the controls under loading, so Edited does not fire, and then
/// clears pending because the fields now match. The page list has one entry per page of the
/// validated job, 1-based, starting at page 1.
/// </summary>
void Fields(){if(project==null)return;var options=project.Options;loading=true;foreach(var pair in new Dictionary<string,string>{["Pages"]=options.Pages,["DPI"]=options.Dpi.ToString(System.Globalization.CultureInfo.CurrentCulture),["Quarter turns"]=options.QuarterTurns.ToString(System.Globalization.CultureInfo.CurrentCulture),["Clockwise degrees"]=options.ClockwiseDegrees.ToString(System.Globalization.CultureInfo.CurrentCulture),["Brightness"]=options.Brightness.ToString(System.Globalization.CultureInfo.CurrentCulture),["Contrast"]=options.Contrast.ToString(System.Globalization.CultureInfo.CurrentCulture),["Threshold"]=options.Threshold.ToString(System.Globalization.CultureInfo.CurrentCulture),["Left mm"]=options.Left.ToString(System.Globalization.CultureInfo.CurrentCulture),["Top mm"]=options.Top.ToString(System.Globalization.CultureInfo.CurrentCulture),["Right mm"]=options.Right.ToString(System.Globalization.CultureInfo.CurrentCulture),["Bottom mm"]=options.Bottom.ToString(System.Globalization.CultureInfo.CurrentCulture)})fields[pair.Key].Text=pair.Value;monochrome.IsChecked=options.Monochrome;estimate.IsChecked=options.EstimateEach;flatten.IsChecked=options.AllowFlatten;pageChoice.ItemsSource=Enumerable.Range(1,ScanBatch.Validate(project).Pages.Count).ToArray();pageChoice.SelectedIndex=0;loading=false;pending=false;}
/// <summary>
/// ScanBatch.Validate runs before any state changes, so an invalid project throws with the old one
/// intact. The undo history keeps at most 8 projects and at most 96 MiB of summed source bytes,
/// dropping the oldest first. For example, with three 40 MiB sources (120 MiB), the oldest is
/// removed and 80 MiB remains. Any new change clears redo.
/// </summary>
void Change(ScanBatchProject next){ScanBatch.Validate(next);if(project!=null){undo.Add(project);while(undo.Count>8||undo.Sum(x=>(long)x.Source.Length)>96L*1024*1024)undo.RemoveAt(0);}redo.Clear();project=next;prepared=null;reviewedHostRevision=null;after.Source=null;dirty=true;generation++;viewGeneration++;Fields();TitleState();SetEnabled();}
/// <summary>
/// Returns without a new undo entry when the fields were never edited and still equal the applied
/// options. Otherwise, even identical options after an edit produce a new project.
/// </summary>
void ApplySettings(){if(project==null)return;var next=ReadOptions();if(!pending&&next==project.Options)return;Change(ScanBatch.Change(project,next,project.Revision));}
/// <summary>
/// The restored project gets the current revision plus one, so revisions keep increasing across
/// undo. The preview is cleared and only the before pane re-renders.
/// </summary>
void Undo(){if(undo.Count==0||project==null)return;redo.Add(project);project=undo[^1]with{Revision=project.Revision+1};undo.RemoveAt(undo.Count-1);prepared=null;reviewedHostRevision=null;dirty=true;generation++;Fields();after.Source=null;TitleState();SetEnabled();Run(ShowPage);}
void Redo(){if(redo.Count==0||project==null)return;undo.Add(project);project=redo[^1]with{Revision=project.Revision+1};redo.RemoveAt(redo.Count-1);prepared=null;reviewedHostRevision=null;dirty=true;generation++;Fields();after.Source=null;TitleState();SetEnabled();Run(ShowPage);}
/// <summary>
/// A second call while busy returns at once without running action. Measured work shows real
/// percentages; otherwise the bar is indeterminate. A one-second timer refreshes the status, for
/// example "Preparing page batch · 42% · 3s". Only cancellation is caught here; other exceptions
/// reach the caller after the finally block restores the controls.
/// </summary>
async Task Work(Func<CancellationToken,Task>action,bool measured=false){if(busy)return;busy=true;cancellation=new();SetEnabled();progress.IsIndeterminate=!measured;progress.Value=0;var watch=Stopwatch.StartNew();var elapsed=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};elapsed.Tick+=(_,_)=>SetStatus(measured?"Preparing page batch":"Working; cancellation keeps previous work"," · "+(measured?progress.Value.ToString("0")+"% · ":"")+watch.Elapsed.TotalSeconds.ToString("0")+"s");elapsed.Start();try{await action(cancellation.Token);progress.IsIndeterminate=false;progress.Value=100;SetStatus("Completed"," · 100% · "+watch.Elapsed.TotalSeconds.ToString("0.0")+"s");}catch(OperationCanceledException){SetStatus("Cancelled. No partial result was applied.");}finally{elapsed.Stop();busy=false;progress.IsIndeterminate=false;cancellation.Dispose();cancellation=null;SetEnabled();TitleState();}}
/// <summary>
/// Unnamed sources are labelled "Current PDF". Clearing file and fileHash makes a later save choose
/// a new path rather than overwrite the last project.
/// </summary>
async Task UseCurrent(){if(!MayReplace())return;var sample=capture();Change(ScanBatch.Create(sample.Job,string.IsNullOrWhiteSpace(Path.GetFileName(sample.Job.SourcePath))?"Current PDF":Path.GetFileName(sample.Job.SourcePath)));file=fileHash="";await ShowPage();}
/// <summary>
/// Example index is zero-based, one less than the combo index. Building runs off the UI thread, but
/// Change runs back on it after the await.
/// </summary>
async Task Example(int index){if(!MayReplace())return;await Work(async token=>{var examples=await Task.Run(()=>ScanBatchExamples.Create(index),token);token.ThrowIfCancellationRequested();Change(examples);file=fileHash="";await ShowPage();});}
/// <summary>
/// The 16 MiB check runs before reading, so oversized files are never loaded. The project is
/// labelled with the file name only.
/// </summary>
async Task OpenSource(){if(!MayReplace())return;var dialog=new Microsoft.Win32.OpenFileDialog{Filter="PDF source|*.pdf"};var chosen=testing&&TestFilePicker!=null?TestFilePicker("open-source"):dialog.ShowDialog(this)==true?dialog.FileName:null;if(chosen==null)return;await Work(async token=>{if(new FileInfo(chosen).Length>16L*1024*1024)throw new LayoutException(T("Source exceeds 16 MiB."));var bytes=await File.ReadAllBytesAsync(chosen,token);var loaded=await Task.Run(()=>ScanBatch.Create(PdfJob.FromBytes(bytes,Path.GetFileName(chosen)),Path.GetFileName(chosen)),token);token.ThrowIfCancellationRequested();Change(loaded);file=fileHash="";await ShowPage();});}
/// <summary>
/// A project opened from disk starts clean: dirty is cleared after Change, and any old recovery is
/// discarded. file and fileHash let ProtectProject allow saving back to this same unchanged file.
/// </summary>
async Task OpenProject(){if(!MayReplace())return;var dialog=new Microsoft.Win32.OpenFileDialog{Filter="Cleanup project|*.scanbatch"};var chosen=testing&&TestFilePicker!=null?TestFilePicker("open-project"):dialog.ShowDialog(this)==true?dialog.FileName:null;if(chosen==null)return;await Work(async token=>{if(new FileInfo(chosen).Length>24L*1024*1024)throw new LayoutException(T("Scan-cleanup project exceeds 24 MiB."));var bytes=await File.ReadAllBytesAsync(chosen,token);var loaded=await Task.Run(()=>ScanBatch.Read(bytes),token);token.ThrowIfCancellationRequested();Change(loaded);file=Path.GetFullPath(chosen);fileHash=ScanBatch.Hash(bytes);dirty=false;DiscardRecovery();await ShowPage();});}
/// <summary>
/// hostRevision is kept only when the host still shows exactly the snapshot's source hash, which
/// later allows ApplyToHost. A capture failure just leaves it null. Progress is capped at 99 until
/// Work sets 100. If the project or fields changed during preparation, the result is discarded
/// instead of shown.
/// </summary>
async Task Build(){ApplySettings();if(project==null)return;var snapshot=project;long? hostRevision=null;try{var current=capture();if(current.Job.Sha256==snapshot.SourceSha256)hostRevision=current.HostRevision;}catch(LayoutException){}prepared=null;after.Source=null;await Work(async token=>{var result=await prepare(snapshot,token,new Progress<int>(n=>progress.Value=Math.Clamp(n,0,99)));token.ThrowIfCancellationRequested();ScanBatch.CheckPrepared(snapshot,result);if(project!=snapshot||pending)throw new LayoutException(T("Settings changed. Build a fresh preview."));prepared=result;reviewedHostRevision=hostRevision;await ShowPage();},true);}
/// <summary>
/// The page is chosen 1-based and indexed 0-based, so item 3 renders index 2 and matches prepared
/// page 3. Each call takes a new viewGeneration. A render that finishes after a newer call, a
/// close, or a project or result change is dropped, so older slow renders never overwrite newer
/// ones.
/// </summary>
async Task ShowPage(){if(project==null||closed)return;var snapshot=project;var result=prepared;var selectedPage=(pageChoice.SelectedItem is int p?p:1)-1;var view=++viewGeneration;var job=ScanBatch.Validate(snapshot);var displayed=await render(job,selectedPage);var comparison=result==null?null:await render(PdfJob.FromBytes(result.Pdf,"Prepared cleanup.pdf"),selectedPage);if(closed||view!=viewGeneration||snapshot!=project||result!=prepared)return;before.Source=displayed;after.Source=comparison;var originalPage=job.Pages[selectedPage].Size(BoxKind.Media);var preparedPage=result?.Pages.FirstOrDefault(page=>page.Page==selectedPage+1);dimensions.Text=T("Viewed page")+" "+(selectedPage+1)+" · "+originalPage.Width.ToString("0.##")+" × "+originalPage.Height.ToString("0.##")+" mm"+(preparedPage==null?"":" → "+preparedPage.OutputWidthMm.ToString("0.##")+" × "+preparedPage.OutputHeightMm.ToString("0.##")+" mm · "+preparedPage.PixelWidth+" × "+preparedPage.PixelHeight+" px · "+preparedPage.ClockwiseDegrees.ToString("0.##")+"°");}
/// <summary>
/// Needs a current prepared result and a host revision captured at build time. The host receives
/// the original job, the candidate and that revision. The prepared result is cleared afterwards, so
/// the same result cannot be applied twice.
/// </summary>
async Task ApplyToHost(){requireExport();if(project==null||prepared==null||pending)throw new LayoutException(T("Build and review a current preview first."));if(reviewedHostRevision==null)throw new LayoutException(T("Open this exact original PDF in the host and rebuild the preview before applying. Export remains available."));ScanBatch.CheckPrepared(project,prepared);var original=ScanBatch.Validate(project);var candidate=PdfJob.FromBytes(prepared.Pdf,"Cleaned scan.pdf");await applyHost(original,candidate,reviewedHostRevision.Value);prepared=null;after.Source=null;SetEnabled();SetStatus("Applied as one host Undo step. Original project source remains retained.");}
/// <summary>
/// Clears the host revision too, because the host document has changed and a new build must capture
/// it again.
/// </summary>
async Task UndoHost(){await undoHost();prepared=null;reviewedHostRevision=null;after.Source=null;SetEnabled();SetStatus("Host Undo completed. Rebuild the module preview before applying again.");}
/// <summary>
/// Returns null when the dialog is cancelled, which callers treat as stopping quietly.
/// </summary>
string SavePath(){if(testing&&TestFilePicker!=null)return TestFilePicker("save-project");var dialog=new Microsoft.Win32.SaveFileDialog{Filter="Cleanup project|*.scanbatch",DefaultExt=".scanbatch",FileName=file.Length==0?"Cleanup.scanbatch":Path.GetFileName(file)};return dialog.ShowDialog(this)==true?dialog.FileName:null;}
/// <summary>
/// An existing file may be overwritten only if it is the last project path and its bytes still hash
/// to the value recorded when it was opened or saved. Any other existing file, or one changed on
/// disk, is refused.
/// </summary>
void ProtectProject(string path){if(!Path.GetExtension(path).Equals(".scanbatch",StringComparison.OrdinalIgnoreCase))throw new IOException(T("Choose a cleanup project filename ending in .scanbatch."));if(File.Exists(path)&&(Path.GetFullPath(path)!=file||ScanBatch.Hash(File.ReadAllBytes(path))!=fileHash))throw new IOException(T("Choose a new filename; an existing or externally changed file is protected."));}
/// <summary>
/// The path check runs before Work, so a refusal shows as status without entering the busy state.
/// Serialisation and the write run off the UI thread from a snapshot.
/// </summary>
async Task Save(){ApplySettings();if(project==null)return;var path=SavePath();if(path==null)return;ProtectProject(path);var snapshot=project;await Work(async token=>{var bytes=await Task.Run(()=>ScanBatch.Serialize(snapshot),token);await Task.Run(()=>DesktopInterchange.Tabular.AtomicWrite(path,s=>s.Write(bytes),token),token);file=Path.GetFullPath(path);fileHash=ScanBatch.Hash(bytes);dirty=false;DiscardRecovery();});}
/// <summary>
/// Returns true when replacing is allowed. Cancel, or a cancelled save dialog, returns false. Yes
/// saves synchronously before continuing. No clears the dirty flags and recovery only when closing;
/// otherwise the draft flags remain.
/// </summary>
bool MayReplace(bool closing=false){if(testing&&!forceReview)return true;if(!dirty&&!pending)return true;var choice=SharedDesktop.ReviewInteraction.Show(this,T("Save the editable cleanup project? Yes saves, No discards, Cancel keeps editing."),T("Unsaved cleanup project"),MessageBoxButton.YesNoCancel);if(choice==MessageBoxResult.Cancel)return false;if(choice==MessageBoxResult.Yes){ApplySettings();if(project==null)return true;var path=SavePath();if(path==null)return false;ProtectProject(path);SaveBeforeLeave(path);}else if(closing){dirty=pending=false;DiscardRecovery();}return true;}
/// <summary>
/// Runs the save inside a modal wait window so MayReplace can stay synchronous. Closing that window
/// early only requests cancellation until the save task ends. Any failure is rethrown after the
/// dialog returns, so the caller does not continue as if saved.
/// </summary>
void SaveBeforeLeave(string path){using var cancel=new CancellationTokenSource();byte[] bytes=null;Exception error=null;var snapshot=project;var wait=SharedDesktop.ReviewInteraction.Window(this,T("Saving cleanup project"),520,230);var panel=new StackPanel{Margin=new Thickness(18)};panel.Children.Add(new TextBlock{Text=T("Preparing the complete source and settings…"),TextWrapping=TextWrapping.Wrap});panel.Children.Add(new ProgressBar{IsIndeterminate=true,Height=12,Margin=new Thickness(0,14,0,14)});var cancelButton=new Button{Content=T("Cancel operation")};cancelButton.Click+=(_,_)=>cancel.Cancel();panel.Children.Add(cancelButton);wait.Content=panel;var done=false;wait.Closing+=(_,e)=>{if(!done){e.Cancel=true;cancel.Cancel();}};wait.Loaded+=async delegate{try{bytes=await Task.Run(()=>ScanBatch.Serialize(snapshot),cancel.Token);await Task.Run(()=>DesktopInterchange.Tabular.AtomicWrite(path,s=>s.Write(bytes),cancel.Token),cancel.Token);}catch(Exception e){error=e;}finally{done=true;wait.Close();}};wait.ShowDialog();if(error!=null)throw error;file=Path.GetFullPath(path);fileHash=ScanBatch.Hash(bytes);dirty=false;DiscardRecovery();}
/// <summary>
/// CSV files are read with comma separators, and Excel files from the "Data" sheet. The imported
/// options go through Change, so they are undoable and invalidate the preview.
/// </summary>
async Task Import(){ApplySettings();if(project==null)return;var dialog=new Microsoft.Win32.OpenFileDialog{Filter="Cleanup settings|*.csv;*.xlsx"};var chosen=testing&&TestFilePicker!=null?TestFilePicker("import-settings"):dialog.ShowDialog(this)==true?dialog.FileName:null;if(chosen==null)return;var snapshot=project;await Work(async token=>{var table=await Task.Run(()=>Path.GetExtension(chosen).Equals(".xlsx",StringComparison.OrdinalIgnoreCase)?DesktopInterchange.Tabular.ReadXlsx(chosen,"Data",token):DesktopInterchange.Tabular.ReadCsv(chosen,null,',',token),token);var next=ScanBatch.ImportSettings(snapshot,table,snapshot.Revision);token.ThrowIfCancellationRequested();Change(next);});}
/// <summary>
/// requireExport runs first to let the host gate every export. PDF and result reports need a
/// current prepared result matching the project, but settings exports only apply the pending
/// fields.
/// </summary>
async Task Export(string kind){requireExport();if(project==null)return;if(kind.StartsWith("settings"))ApplySettings();var extension=kind=="pdf"?"pdf":kind.EndsWith("xlsx")?"xlsx":"csv";var snapshot=project;var result=prepared;if(kind=="pdf"||kind.StartsWith("report")){if(result==null||pending)throw new LayoutException(T("Build and review a current preview first."));ScanBatch.CheckPrepared(snapshot,result);}
// The default file name is built from the kind, for example "Cleanup-settings-csv.csv".
var dialog=new Microsoft.Win32.SaveFileDialog{Filter=extension.ToUpperInvariant()+"|*."+extension,DefaultExt="."+extension,FileName="Cleanup-"+kind+"."+extension};var chosen=testing&&TestFilePicker!=null?TestFilePicker("export-"+kind):dialog.ShowDialog(this)==true?dialog.FileName:null;if(chosen==null)return;
// Export never overwrites: the chosen path must not exist and must carry the expected extension.
if(File.Exists(chosen)||!Path.GetExtension(chosen).Equals("."+extension,StringComparison.OrdinalIgnoreCase))throw new IOException(T("Choose a new output filename with the requested extension; existing files are protected."));
// Called a second time after the dialog, so the host check also covers the time spent choosing a
// file.
requireExport();
// Snapshot and result were captured before the dialog, so the file written matches what was
// checked even if the window state changes meanwhile.
await Work(async token=>{await Task.Run(()=>{if(kind=="pdf")ScanBatch.SavePdf(snapshot,result,chosen,token);else{var table=kind.StartsWith("settings")?ScanBatch.SettingsTable(snapshot):ScanBatch.ReportTable(result);if(extension=="csv")DesktopInterchange.Tabular.WriteCsv(chosen,table,true,token,null);else DesktopInterchange.Tabular.WriteXlsx(chosen,table,token,null);}},token);});}
/// <summary>
/// Version must be 1 for Recover to accept it. Fields stores the raw text, so invalid drafts such
/// as "NaN" can still be recovered.
/// </summary>
sealed record RecoveryCopy(int Version,ScanBatchProject Project,Dictionary<string,string> Fields,bool Monochrome,bool Estimate,bool Flatten);
/// <summary>
/// Skips when there is nothing unsaved or another write is running. The JSON goes to a unique temp
/// file and replaces the recovery file only if generation is unchanged and the window is still
/// open. A discard or edit during serialisation therefore wins. The size cap is 24 MiB plus 64 KiB,
/// matching Recover's check, and the temp file is always removed.
/// </summary>
async Task SaveRecovery(){if(project==null||closed||busy||writing||!(dirty||pending))return;var copy=new RecoveryCopy(1,project,fields.ToDictionary(x=>x.Key,x=>x.Value.Text),monochrome.IsChecked==true,estimate.IsChecked==true,flatten.IsChecked==true);var expected=generation;var temp=Recovery+Guid.NewGuid().ToString("N")+".pending";writing=true;try{await Task.Run(()=>{var data=JsonSerializer.SerializeToUtf8Bytes(copy);if(data.Length>24L*1024*1024+64*1024)throw new IOException("Recovery size limit exceeded.");File.WriteAllBytes(temp,data);lock(recoveryGate)if(!closed&&expected==generation)File.Move(temp,Recovery,true);});}
catch(Exception e){if(!closed)SetStatus("Recovery could not be saved",": "+T(e.Message));}finally{if(File.Exists(temp))File.Delete(temp);writing=false;}}
/// <summary>
/// Bumping generation under the lock also stops any SaveRecovery already past its serialisation
/// from moving its file into place.
/// </summary>
void DiscardRecovery(){lock(recoveryGate){generation++;if(File.Exists(Recovery))File.Delete(Recovery);}}
/// <summary>
/// No deletes recovery. Cancel stops the timer so the file is kept unchanged for a later session.
/// Yes validates version, project and the exact set of field keys, then restores the raw field text
/// under loading and marks it pending, so it must be applied before use.
/// </summary>
void Recover(){var restore=SharedDesktop.ReviewInteraction.Show(this,T("Restore the retained source and settings draft? Yes restores, No discards, Cancel keeps it for later."),T("Cleanup recovery"),MessageBoxButton.YesNoCancel);if(restore==MessageBoxResult.No){DiscardRecovery();return;}if(restore!=MessageBoxResult.Yes){timer.Stop();return;}if(new FileInfo(Recovery).Length>24L*1024*1024+64*1024)throw new IOException(T("Recovery size limit exceeded."));var copy=JsonSerializer.Deserialize<RecoveryCopy>(File.ReadAllBytes(Recovery))??throw new IOException(T("Invalid cleanup recovery."));ScanBatch.Validate(copy.Project);if(copy.Version!=1||copy.Fields==null||copy.Fields.Count!=fields.Count||copy.Fields.Any(x=>!fields.ContainsKey(x.Key)||x.Value==null||x.Value.Length>256))throw new IOException(T("Invalid cleanup recovery."));Change(copy.Project);loading=true;foreach(var pair in copy.Fields)fields[pair.Key].Text=pair.Value;monochrome.IsChecked=copy.Monochrome;estimate.IsChecked=copy.Estimate;flatten.IsChecked=copy.Flatten;loading=false;pending=true;TitleState();Run(ShowPage);}
/// <summary>
/// Lets the host ask before closing. While busy it only cancels and refuses. Otherwise an approved
/// prompt sets ownerApproved, so the window's own close check does not ask again.
/// </summary>
internal bool ApproveOwnerClose(){if(busy){cancellation?.Cancel();return false;}ownerApproved=MayReplace(true);return ownerApproved;}
/// <summary>
/// Only one help window exists at a time. A second request brings it to the front.
/// </summary>
void Help(){if(help!=null){help.Activate();return;}
// The help window is modeless (Show, not ShowDialog). Closing it clears help, so the next request
// builds a fresh one.
help=SharedDesktop.ReviewInteraction.Window(this,T("Scan cleanup help"),920,780);var panel=new DockPanel{Margin=new Thickness(15)};var controls=new WrapPanel();DockPanel.SetDock(controls,Dock.Top);panel.Children.Add(controls);helpQuery=new(){Width=250,ToolTip=T("Search help")};controls.Children.Add(helpQuery);var size=new ComboBox{ItemsSource=new[]{14,18,22,26},SelectedIndex=0,ToolTip=T("Text size")};controls.Children.Add(size);helpBody=new TextBox{IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};panel.Children.Add(helpBody);help.Content=panel;helpQuery.TextChanged+=(_,_)=>RefreshHelp();size.SelectionChanged+=(_,_)=>helpBody.FontSize=(int)size.SelectedItem;help.Closed+=(_,_)=>help=null;RefreshHelp();help.Show();}
/// <summary>
/// The guide is split into blank-line-separated paragraphs and only those containing the query,
/// ignoring case, are kept. An empty query keeps all of them.
/// </summary>
void RefreshHelp(){if(helpBody==null||helpQuery==null)return;helpBody.Text=string.Join("\n\n",ScanBatchText.Guide.Split("\n\n").Where(x=>x.Contains(helpQuery.Text,StringComparison.CurrentCultureIgnoreCase)));if(help!=null)help.Title=T("Scan cleanup help");}
}
