/*
 * Builds a crop, bleed and crop-mark draft from text boxes into a CropBleedPreset, validates it,
 * and has a CropBleedSession prepare a changed copy of either the host document or a generated
 * example on a worker thread; the before and after panes render the chosen page of each. Apply
 * passes the prepared result to the host's commit callback, and Undo job calls the host's undo.
 * Form edits push whole-form snapshots, including the preset list, onto local undo and redo stacks
 * kept apart from document undo. The shared flags loading, busy, dirty and the generation counter
 * coordinate the event handlers, and every button runs through Safe. Presets and window size
 * persist to a JSON file in the profile folder, and a timer writes a recovery plan.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

/// <summary>Local nonmodal crop-and-bleed workflow with actual apply and Undo.</summary>
public sealed class CropBleedWindow : Window {
 /// <summary>
 /// Returns the host document with its revision; Source uses it unless an example is selected.
 /// </summary>
 readonly Func<(PdfJob Document,long Revision)> capture;
 /// <summary>
 /// Receives the specification, the prepared document and the revision captured at the moment Apply
 /// runs.
 /// </summary>
 readonly Func<CropBleedSpecification,PdfJob,long,Task> commit;
 readonly Func<Task> hostUndo;
 /// <summary>
 /// Takes a zero-based page index; Draw clamps the index to the document's page count before
 /// calling it.
 /// </summary>
 readonly Func<PdfJob,int,Task<System.Windows.Media.Imaging.BitmapSource>> render;
 /// <summary>
 /// Called first by both export commands, before any dialog opens; if it throws, Safe shows the
 /// message and nothing is written.
 /// </summary>
 readonly Action requireExport;
 /// <summary>
 /// Optional, and invoked first by Protect with every chosen output path.
 /// </summary>
 readonly Action<string>? protectOutput;
 readonly string profile; readonly bool testing;
 /// <summary>
 /// Keyed by the English label strings, which are also the translation keys and the keys used by
 /// Read, Load and the draft snapshots, so renaming a label means changing every one of these
 /// lookups.
 /// </summary>
 readonly Dictionary<string,TextBox> inputs=new();
 /// <summary>
 /// Keyed by button label; UpdateButtons and VerifyAsync index specific keys directly, so a missing
 /// button throws KeyNotFoundException.
 /// </summary>
 readonly Dictionary<string,Button> actions=new();
 /// <summary>
 /// Every label, checkbox and button made through Text, Label or Add, so Translate can reset its
 /// text and tooltip when the language changes.
 /// </summary>
 readonly List<(FrameworkElement Element,string Label)> labels=new();
 /// <summary>
 /// Starts from the built-in defaults; ReadPreferences replaces the list only when the saved
 /// settings pass every check.
 /// </summary>
 readonly List<CropBleedPreset> presets=CropBleed.Defaults().ToList();
 /// <summary>
 /// Full paths of opened plan files and imported spreadsheets, compared case-insensitively; Protect
 /// refuses them as output targets.
 /// </summary>
 readonly HashSet<string> protectedPaths=new(StringComparer.OrdinalIgnoreCase);
 readonly ComboBox unit=new(){ItemsSource=new[]{"mm","in","pt"},SelectedIndex=0};
 readonly ComboBox library=new(),exampleChoice=new(){SelectedIndex=0},pageChoice=new();
 readonly CheckBox mirror=new(),marks=new(){IsChecked=true},autoSave=new();
 readonly Image before=new(){Stretch=System.Windows.Media.Stretch.Uniform},after=new(){Stretch=System.Windows.Media.Stretch.Uniform};
 readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap};
 readonly System.Windows.Controls.ProgressBar progress=new(){Height=12,Maximum=100};
 /// <summary>
 /// Holds the last prepared result with its specification, revision and source hash; Clear runs on
 /// every edit or source change, which disables Apply and PDF export until a new preview is
 /// prepared.
 /// </summary>
 readonly CropBleedSession session=new();
 /// <summary>
 /// Whole-form draft history; any new edit clears redo, as in a usual undo model.
 /// </summary>
 readonly Stack<DraftSnapshot> undo=new(),redo=new();
 /// <summary>
 /// Snapshot of the form after the last recorded change; Edited pushes it onto undo only when the
 /// new form differs from it.
 /// </summary>
 DraftSnapshot? lastDraft;
 readonly System.Windows.Threading.DispatcherTimer recovery=new(){Interval=TimeSpan.FromSeconds(5)};
 /// <summary>
 /// loading silences change handlers while code fills controls, busy marks a running background
 /// command, dirty marks edits not yet applied or saved, and generation rises on each edit or
 /// source change so a finished preview can tell that it is stale.
 /// </summary>
 PdfJob? example;bool loading,busy,dirty,closed;int generation;
 CancellationTokenSource? cancel;Window? help;TextBlock? helpText;TextBox? helpSearch;
 /// <summary>
 /// Task of the last button command, so callers such as VerifyAsync can await the command a raised
 /// click started.
 /// </summary>
 string statusKey="";Exception? lastError;string lastUnit="mm";Task operation=Task.CompletedTask;
 /// <summary>Creates the native modeless interface.</summary>
 public CropBleedWindow(Window owner,Func<(PdfJob Document,long Revision)> capture,Func<CropBleedSpecification,PdfJob,long,Task> commit,Func<Task> undoHost,Func<PdfJob,int,Task<System.Windows.Media.Imaging.BitmapSource>> render,Action requireExport,string profile,bool savePreferences=true,bool testing=false,Action<string>? protectOutput=null) {
  this.protectOutput=protectOutput;
  this.capture=capture;this.commit=commit;hostUndo=undoHost;this.render=render;this.requireExport=requireExport;this.profile=profile;this.testing=testing;
  Owner=owner;Width=1140;Height=820;MinWidth=800;MinHeight=620;autoSave.IsChecked=savePreferences;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  // The settings, recovery and example PDF files are all written under this folder.
  Directory.CreateDirectory(profile);
  var root=new DockPanel{Margin=new Thickness(12)};Content=root;
  var top=new StackPanel();var controls=new ScrollViewer{Content=top,MaxHeight=340,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};DockPanel.SetDock(controls,Dock.Top);root.Children.Add(controls);
  var language=new System.Windows.Controls.Menu();language.Items.Add(SharedDesktop.DesktopLanguage.Menu(this));top.Children.Add(language);
  top.Children.Add(Text("Crop and bleed: review geometry and artwork before applying."));
  var heading=new WrapPanel();top.Children.Add(heading);
  heading.Children.Add(Text("Preset library"));library.MinWidth=170;heading.Children.Add(library);
  heading.Children.Add(Text("Example source"));exampleChoice.ItemsSource=new[]{T("Current document"),T("Example: 24-page booklet"),T("Example: 18-page cards"),T("Example: 32-page archive")};heading.Children.Add(exampleChoice);
  heading.Children.Add(Text("Units"));heading.Children.Add(unit);
  var geometry=new WrapPanel();top.Children.Add(geometry);
  // Each string here is the visible label, the translation key and the inputs key at once.
  foreach(var name in new[]{"Preset name","Pages","Left","Top","Right","Bottom","Bleed","Mark gap","Mark length"}){
   var group=new StackPanel{Margin=new Thickness(4)};group.Children.Add(Text(name));var box=new TextBox{MinWidth=name=="Preset name"?160:75,MaxWidth=name=="Preset name"?250:150};
   inputs[name]=box;Hint(box,name);group.Children.Add(SharedDesktop.SpeechDraft.WithButton(box,T(name)));geometry.Children.Add(group);
   // Every keystroke goes through Edited, which records an undo step and discards any prepared
   // preview.
   box.TextChanged+=(_,_)=>Edited();
  }
  var flags=new WrapPanel();top.Children.Add(flags);Label(mirror,"Generate mirrored artwork");Label(marks,"Print crop marks");Label(autoSave,"Save settings automatically");flags.Children.Add(mirror);flags.Children.Add(marks);flags.Children.Add(autoSave);
  mirror.Checked+=(_,_)=>Edited();mirror.Unchecked+=(_,_)=>Edited();marks.Checked+=(_,_)=>Edited();marks.Unchecked+=(_,_)=>Edited();
  var buttons=new WrapPanel();top.Children.Add(buttons);
  Add(buttons,"Preview change",Prepare);Add(buttons,"Apply to job",Apply);
  // The prepared preview was built from the revision before this undo, so the session is dropped.
  Add(buttons,"Undo job",async()=>{await hostUndo();session.Clear();SetStatus("Host Undo requested. Prepare a new preview.");});
  Add(buttons,"Undo draft",()=>{Restore(false);return Task.CompletedTask;});
  Add(buttons,"Redo draft",()=>{Restore(true);return Task.CompletedTask;});
  Add(buttons,"Save named preset",()=>{SavePreset();return Task.CompletedTask;});
  // Needs a selected preset and at least two in the library, so this command can never empty it;
  // the confirmation is skipped in testing. Remember runs before removal so Undo draft brings the
  // preset back.
  Add(buttons,"Delete named preset",()=>{if(library.SelectedItem is CropBleedPreset preset&&presets.Count>1&&(testing||SharedDesktop.LocalizedDialogs.Show(this,T("Delete the selected named preset?"),T("Crop and bleed"),MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes)){Remember();presets.Remove(preset);lastDraft=CaptureDraft();ReloadLibrary();SavePreferences();}return Task.CompletedTask;});
  Add(buttons,"Save plan…",SavePlan);Add(buttons,"Open plan…",OpenPlan);Add(buttons,"Restore recovery",Recover);
  Add(buttons,"Import presets…",Import);Add(buttons,"Export presets…",Export);Add(buttons,"Export reviewed PDF…",ExportPdf);
  Add(buttons,"Save settings",()=>{SavePreferences();return Task.CompletedTask;});
  // Copies the current settings to a .reset.bak file beside them, overwriting any earlier backup,
  // then turns auto-save off, loads the built-in values, restores the default size and English,
  // and saves, so the stored file reflects the reset state.
  Add(buttons,"Reset settings",()=>{if(File.Exists(Settings))File.Copy(Settings,Settings+".reset.bak",true);Remember();autoSave.IsChecked=false;Load(new("Print trim","mm",12,12,12,12,3,false,true,2,4));Width=1140;Height=820;SharedDesktop.DesktopLanguage.Set("en",true);ReloadLibrary();SavePreferences();return Task.CompletedTask;});
  Add(buttons,"Help / F1",()=>{Help();return Task.CompletedTask;});Add(buttons,"Cancel operation",()=>{cancel?.Cancel();return Task.CompletedTask;});
  var bottom=new StackPanel();DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Add(bottom);bottom.Children.Add(status);bottom.Children.Add(progress);
  var page=new WrapPanel();page.Children.Add(Text("Preview page"));pageChoice.MinWidth=75;page.Children.Add(pageChoice);bottom.Children.Add(page);
  bottom.Children.Add(Text("Guides: media purple, crop blue, trim green, bleed red. Guides do not print."));
  var panes=new Grid();panes.ColumnDefinitions.Add(new ColumnDefinition());panes.ColumnDefinitions.Add(new ColumnDefinition());root.Children.Add(panes);
  foreach(var (image,index,name) in new[]{(before,0,"Before"),(after,1,"After")}){var pane=new DockPanel{Margin=new Thickness(5)};var caption=Text(name);DockPanel.SetDock(caption,Dock.Top);pane.Children.Add(caption);pane.Children.Add(image);Grid.SetColumn(pane,index);panes.Children.Add(pane);}
  library.DisplayMemberPath="Name";
  // Remember stores the form before the change. Load refreshes lastDraft itself, so the following
  // Edited finds no difference, pushes nothing more, and only bumps generation and clears the
  // preview.
  library.SelectionChanged+=(_,_)=>{if(!loading&&library.SelectedItem is CropBleedPreset preset){Remember();Load(preset);Edited();}};
  // The combo already shows the new unit, so the boxes are read under lastUnit and converted; the
  // verify routine checks that 12 mm switched to inches still gives 12 mm back. Remember stores
  // the old unit label with the old numerals so Undo restores both together.
  unit.SelectionChanged+=(_,_)=>{if(loading)return;try{var changed=CropBleed.ChangeUnit(Read(lastUnit),unit.SelectedItem?.ToString()??"mm");Remember(lastUnit);Load(changed);Edited();}catch(Exception ex){SetStatus(ex.Message);}};
  exampleChoice.SelectionChanged+=(_,_)=>{if(loading)return;operation=Safe(ChangeExample);};
  // Ignored while busy, since Prepare refills the page list itself under loading.
  pageChoice.SelectionChanged+=(_,_)=>{if(!loading&&!busy)operation=Safe(Draw);};
  SharedDesktop.DesktopLanguage.Changed+=Translate;
  KeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.F1){Help();e.Handled=true;}};
  // Defaults load first so the boxes hold numbers, saved preferences may then replace presets and
  // window size, and the baseline snapshot is taken afterwards so the first real edit has a state
  // to push.
  Load(new("Print trim","mm",12,12,12,12,3,false,true,2,4));ReadPreferences();lastDraft=CaptureDraft();ReloadLibrary();Translate();
  // Writes a recovery plan only for unapplied edits to the host document, never for an example,
  // and only while idle; the plan carries the document hash so ReadPlan can check it against the
  // document later.
  recovery.Tick+=(_,_)=>{if(dirty&&example is null&&!busy&&!closed)try{CropBleed.SavePlan(Recovery,new(1,Source().Document.Sha256,inputs["Pages"].Text,Read()));}catch(Exception ex){SetStatus(ex.Message);}};recovery.Start();
  // Closing during a background command cancels it and keeps the window open; the user closes
  // again once it ends.
  Closing+=(_,e)=>{if(busy){cancel?.Cancel();e.Cancel=true;return;}
   if(dirty&&example is null&&!testing){var answer=SharedDesktop.LocalizedDialogs.Show(this,T("Keep this crop draft for recovery? Yes keeps it, No discards it, Cancel continues editing."),T("Crop and bleed"),MessageBoxButton.YesNoCancel,MessageBoxImage.Question);
    if(answer==MessageBoxResult.Cancel){e.Cancel=true;return;}
    // If the recovery write fails, closing is cancelled so the draft stays on screen.
    if(answer==MessageBoxResult.Yes)try{CropBleed.SavePlan(Recovery,new(1,Source().Document.Sha256,inputs["Pages"].Text,Read()));}catch(Exception ex){SetStatus(ex.Message);e.Cancel=true;return;}
    else if(File.Exists(Recovery))File.Delete(Recovery);}
   if(autoSave.IsChecked==true)SavePreferences();};
  // Unsubscribes from the shared language event so a closed window no longer receives
  // translations.
  Closed+=(_,_)=>{closed=true;recovery.Stop();SharedDesktop.DesktopLanguage.Changed-=Translate;help?.Close();};
 }
 string Settings=>Path.Combine(profile,"crop-bleed-settings.json");
 string Recovery=>Path.Combine(profile,"crop-bleed-recovery.json");
 (PdfJob Document,long Revision) Source()=>example is {} sample?(sample,-1):capture();
 static string T(string key)=>CropBleedLanguage.Text(key);
 TextBlock Text(string key){var text=new TextBlock{Text=T(key),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(4),VerticalAlignment=VerticalAlignment.Center};labels.Add((text,key));return text;}
 void Label(ContentControl control,string key){control.Content=T(key);control.Margin=new Thickness(6);labels.Add((control,key));Hint(control,key);}
 /// <summary>
 /// Unknown keys fall back to the key itself as the tooltip text, and tooltips stay visible on
 /// controls disabled while busy.
 /// </summary>
 void Hint(FrameworkElement control,string key){var hint=key switch{
  "Left" or "Top" or "Right" or "Bottom"=>"Measured from the upright media edge in the selected unit. Keep enough room for bleed and marks.",
  "Mark gap"=>"Gap beyond bleed before each crop mark.",
  "Mark length"=>"Printed line length outside bleed. Marks never cross the finished page.",
  "Bleed" or "Generate mirrored artwork"=>"Bleed geometry alone does not create artwork. Mirroring is explicit and needs visual review.",
  "Units"=>"Choose a physical unit. Existing measurements are converted without resizing artwork.",
  "Example source"=>"Choose an isolated example; the unsaved host document is preserved.",
  "Pages"=>"Use all, odd, even or page ranges such as 1,3-8. Unselected pages retain their boxes.",
  _=>key};
  control.ToolTip=T(hint);ToolTipService.SetShowOnDisabled(control,true);}
 void Add(Panel parent,string key,Func<Task> run){var button=new Button{Content=T(key),Margin=new Thickness(3),Padding=new Thickness(8,5,8,5)};labels.Add((button,key));Hint(button,key);
  // Each click stores its task in operation through Safe, so failures appear in the status line
  // instead of escaping the handler.
  button.Click+=(_,_)=>operation=Safe(run);var menu=new ContextMenu();var help=new MenuItem{Header=T("Help / F1")};help.Click+=(_,_)=>Help();menu.Items.Add(help);button.ContextMenu=menu;
  parent.Children.Add(button);actions[key]=button;}
 /// <summary>
 /// Cancellation gets its own message; any other exception is kept in lastError and its message
 /// shown. Buttons are not touched after the window has closed.
 /// </summary>
 async Task Safe(Func<Task> action){try{await action();}catch(OperationCanceledException){SetStatus("Cancelled. The current document is unchanged.");}catch(Exception ex){lastError=ex;SetStatus(ex.Message);}finally{if(!closed)UpdateButtons();}}
 /// <summary>
 /// The example list is replaced under loading so ChangeExample does not run, and Math.Max keeps
 /// the index at 0 when nothing was selected.
 /// </summary>
 void Translate(){var choice=exampleChoice.SelectedIndex;loading=true;exampleChoice.ItemsSource=new[]{T("Current document"),T("Example: 24-page booklet"),T("Example: 18-page cards"),T("Example: 32-page archive")};exampleChoice.SelectedIndex=Math.Max(0,choice);loading=false;Title=T("Crop and bleed");
  foreach(var (element,key) in labels){string translated=T(key);if(element is TextBlock text)text.Text=translated;else if(element is ContentControl control)control.Content=translated;Hint(element,key);}
  foreach(var input in inputs)Hint(input.Value,input.Key);status.Text=T(statusKey);Hint(unit,"Units");Hint(exampleChoice,"Example source");Hint(library,"Preset library");Hint(pageChoice,"Preview page");
  if(help is not null&&helpText is not null){help.Title=T("Crop and bleed");helpText.Text=CropBleedLanguage.Help();}}
 void SetStatus(string key){statusKey=key;status.Text=T(key);}
 /// <summary>
 /// Apply needs the host document and a prepared preview, PDF export needs only a preview so
 /// examples can be exported, and Cancel operation is the one control enabled while busy.
 /// </summary>
 void UpdateButtons(){foreach(var box in inputs.Values)box.IsEnabled=!busy;unit.IsEnabled=library.IsEnabled=exampleChoice.IsEnabled=mirror.IsEnabled=marks.IsEnabled=pageChoice.IsEnabled=!busy;foreach(var button in actions.Values)button.IsEnabled=!busy;actions["Undo job"].IsEnabled=!busy&&example is null;actions["Cancel operation"].IsEnabled=busy;actions["Apply to job"].IsEnabled=!busy&&example is null&&session.Prepared is not null;actions["Export reviewed PDF…"].IsEnabled=!busy&&session.Prepared is not null;}
 // Accept invariant and locale-local decimal entry without changing the underlying control.
 CropBleedPreset Read(string? overrideUnit=null){
  // The current culture is tried first, then the invariant one, with NumberStyles.Float, which
  // allows no group separators. In a comma-decimal culture "12,5" parses as 12.5 on the first try,
  // while "12.5" fails there and is then read as 12.5 invariantly.
  double N(string key){if(!double.TryParse(inputs[key].Text,NumberStyles.Float,CultureInfo.CurrentCulture,out var value)&&!double.TryParse(inputs[key].Text,NumberStyles.Float,CultureInfo.InvariantCulture,out value))throw new LayoutException("Enter a valid number.");return value;}
  // overrideUnit lets the unit handler label the numbers with the unit they were typed in.
  return new(inputs["Preset name"].Text,overrideUnit??unit.SelectedItem?.ToString()??"mm",
  N("Left"),
  N("Top"),
  N("Right"),
  N("Bottom"),
  N("Bleed"),mirror.IsChecked==true,marks.IsChecked==true,
  N("Mark gap"),
  N("Mark length"));}
 /// <summary>
 /// Numbers are written invariantly with at most eight decimals, which Read accepts through its
 /// invariant fallback. Load sets lastDraft and clears the preview but does not call Edited;
 /// callers decide whether the load counts as an edit. Pages defaults to "all".
 /// </summary>
 void Load(CropBleedPreset p,string pages="all"){loading=true;inputs["Preset name"].Text=p.Name;inputs["Pages"].Text=pages;var values=new[]{p.Left,p.Top,p.Right,p.Bottom,p.Bleed,p.MarkGap,p.MarkLength};int i=0;foreach(var key in new[]{"Left","Top","Right","Bottom","Bleed","Mark gap","Mark length"})inputs[key].Text=values[i++].ToString("0.########",CultureInfo.InvariantCulture);unit.SelectedItem=lastUnit=p.Unit;mirror.IsChecked=p.Mirror;marks.IsChecked=p.Marks;lastDraft=CaptureDraft();loading=false;session.Clear();UpdateButtons();}
 // Full-form snapshots are used because the dictionary reference remains stable.
 DraftSnapshot CaptureDraft()=>new(inputs.ToDictionary(x=>x.Key,x=>x.Value.Text),unit.SelectedItem?.ToString()??"mm",mirror.IsChecked==true,marks.IsChecked==true,presets.ToArray());
 /// <summary>
 /// Records holding a Dictionary and an array compare those members by reference, so the snapshots
 /// are compared as JSON text; only a real difference pushes onto undo. Every call bumps
 /// generation, marks the draft dirty and drops the preview.
 /// </summary>
 void Edited(){if(loading)return;var currentDraft=CaptureDraft();if(lastDraft is not null&&!System.Text.Json.JsonSerializer.Serialize(currentDraft).Equals(System.Text.Json.JsonSerializer.Serialize(lastDraft),StringComparison.Ordinal)){undo.Push(lastDraft);redo.Clear();}lastDraft=currentDraft;generation++;dirty=true;session.Clear();UpdateButtons();SetStatus("Draft changed. Prepare a new preview.");}
 /// <summary>
 /// oldUnit replaces the unit label in the pushed snapshot, since the combo may already show the
 /// new unit.
 /// </summary>
 void Remember(string? oldUnit=null){var current=CaptureDraft();undo.Push(oldUnit is null?current:current with{Unit=oldUnit});redo.Clear();}
 /// <summary>
 /// The current form moves to the opposite stack and the popped state is applied under loading;
 /// Edited then finds lastDraft unchanged and pushes nothing, but still marks the draft dirty and
 /// clears the preview. Preferences are saved when the preset list differs, compared by record
 /// value through SequenceEqual, or when auto-save is on.
 /// </summary>
 void Restore(bool forward){var source=forward?redo:undo;var target=forward?undo:redo;if(source.Count==0)return;var current=CaptureDraft();target.Push(current);var state=source.Pop();var libraryChanged=!current.Library.SequenceEqual(state.Library);loading=true;foreach(var value in state.Inputs)inputs[value.Key].Text=value.Value;unit.SelectedItem=lastUnit=state.Unit;mirror.IsChecked=state.Mirror;marks.IsChecked=state.Marks;presets.Clear();presets.AddRange(state.Library);ReloadLibrary();lastDraft=CaptureDraft();loading=false;Edited();if(libraryChanged||autoSave.IsChecked==true)SavePreferences();}
 /// <summary>
 /// Read and Validate run before busy is set, so a bad entry throws while the controls stay
 /// enabled.
 /// </summary>
 async Task Prepare(){if(busy)return;var source=Source();var preset=Read();CropBleed.Validate(preset);var pages=inputs["Pages"].Text;
  var version=generation;busy=true;cancel=new CancellationTokenSource();UpdateButtons();progress.Value=0;
  // The Progress object is created inside the worker lambda and so captures no UI context; its
  // callbacks run on the thread pool and marshal through Dispatcher.Invoke. The bar stops at 99
  // until the panes are drawn.
  try{var prepared=await Task.Run(()=>session.Prepare(source.Document,source.Revision,source.Revision,pages,preset,cancel.Token,new Progress<int>(n=>Dispatcher.Invoke(()=>progress.Value=Math.Min(n,99)))));
   // An edit or source change during preparation raised generation, so this result no longer
   // matches the form and is dropped.
   if(version!=generation){session.Clear();return;}
   // The list shows one-based page numbers while Draw uses the zero-based SelectedIndex.
   loading=true;pageChoice.ItemsSource=Enumerable.Range(1,prepared.Pages.Count).ToArray();pageChoice.SelectedIndex=0;loading=false;await Draw();progress.Value=100;SetStatus("Preview ready. Inspect every changed page before applying.");}
  finally{busy=false;cancel.Dispose();cancel=null;UpdateButtons();}
 }
 /// <summary>
 /// When one document is shorter, its last page is shown instead of an out-of-range index.
 /// </summary>
 async Task Draw(){var source=Source().Document;int i=Math.Max(0,pageChoice.SelectedIndex);before.Source=await render(source,Math.Min(i,source.Pages.Count-1));
  if(session.Prepared is {} result)after.Source=await render(result,Math.Min(i,result.Pages.Count-1));}
 /// <summary>
 /// The host document is captured again at Apply time and handed to session.Take together with its
 /// revision.
 /// </summary>
 async Task Apply(){if(example is not null)throw new LayoutException("Example previews never replace the current document. Export the example or choose Current document.");var (document,revision)=capture();var specification=session.Specification??throw new LayoutException("Prepare a preview first.");
  // The recovery file is removed because the draft is now part of the document.
  var prepared=session.Take(document,revision,revision);await commit(specification,prepared,revision);dirty=false;if(File.Exists(Recovery))File.Delete(Recovery);SetStatus("Applied as one undoable document change.");}
 /// <summary>
 /// Choices 1 to 3 generate 24-, 18- and 32-page sample PDFs in the profile folder, and any other
 /// index returns to the host document. Raising generation makes a preview still running for the
 /// old source discard its result.
 /// </summary>
 async Task ChangeExample(){session.Clear();busy=true;UpdateButtons();try{example=exampleChoice.SelectedIndex switch{1=>await Task.Run(()=>DocumentTools.Sample(24,210,297,Path.Combine(profile,"crop-example-booklet.pdf"))),2=>await Task.Run(()=>DocumentTools.Sample(18,120,170,Path.Combine(profile,"crop-example-cards.pdf"))),3=>await Task.Run(()=>DocumentTools.Sample(32,216,279,Path.Combine(profile,"crop-example-archive.pdf"))),_=>null};generation++;before.Source=after.Source=null;SetStatus("Source changed. The host document is unchanged.");}finally{busy=false;UpdateButtons();}}
 /// <summary>
 /// Cleared first and rebound to a new array so the combo rebuilds its items; loading keeps the
 /// selection handler from loading a preset.
 /// </summary>
 void ReloadLibrary(){loading=true;library.ItemsSource=null;library.ItemsSource=presets.ToArray();loading=false;}
 /// <summary>
 /// A name matching an existing preset, ignoring case, replaces it; only new names count against
 /// the limit of 100.
 /// </summary>
 void SavePreset(){var preset=Read();CropBleed.Validate(preset);Remember();var existing=presets.FindIndex(x=>string.Equals(x.Name,preset.Name,StringComparison.OrdinalIgnoreCase));if(existing>=0)presets[existing]=preset;else{if(presets.Count>=100)throw new LayoutException("Keep at most 100 presets.");presets.Add(preset);}lastDraft=CaptureDraft();ReloadLibrary();SavePreferences();SetStatus("Named preset saved.");}
 void SavePreferences()=>DesktopInterchange.Tabular.AtomicWrite(Settings,stream=>System.Text.Json.JsonSerializer.Serialize(stream,new Preferences(1,autoSave.IsChecked==true,Width,Height,presets.ToArray())));
 /// <summary>
 /// Files over 1 MiB are refused, and width and height must lie between the window minimums and
 /// fixed upper bounds. Presets go through the same table conversion used for imported
 /// spreadsheets, and the list is replaced only after every check passes; any failure just shows
 /// its message and keeps the defaults.
 /// </summary>
 void ReadPreferences(){try{if(!File.Exists(Settings))return;if(new FileInfo(Settings).Length>1048576)throw new LayoutException("Crop settings exceed 1 MiB.");var saved=System.Text.Json.JsonSerializer.Deserialize<Preferences>(File.ReadAllText(Settings))!;
   if(saved.Version!=1||saved.Width<800||saved.Width>4000||saved.Height<620||saved.Height>3000)throw new LayoutException("Unsupported crop settings.");
   var loaded=CropBleed.FromTable(CropBleed.Table(saved.Presets));presets.Clear();presets.AddRange(loaded);Width=saved.Width;Height=saved.Height;autoSave.IsChecked=saved.AutoSave;}catch(Exception ex){SetStatus(ex.Message);}}
 /// <summary>
 /// Refuses previously opened plan and import files and the source PDF itself as output targets.
 /// </summary>
 void Protect(string path){protectOutput?.Invoke(path);if(protectedPaths.Contains(Path.GetFullPath(path))||string.Equals(Path.GetFullPath(path),Path.GetFullPath(Source().Document.SourcePath),StringComparison.OrdinalIgnoreCase))throw new LayoutException("Choose a new output path; source files are protected.");}
 /// <summary>
 /// The plan stores the document hash, the page selection and the preset; saving it clears dirty.
 /// </summary>
 Task SavePlan(){var dialog=new SaveFileDialog{Filter="Crop plan|*.crop.json"};if(dialog.ShowDialog(this)==true){Protect(dialog.FileName);CropBleed.SavePlan(dialog.FileName,new(1,Source().Document.Sha256,inputs["Pages"].Text,Read()));dirty=false;}return Task.CompletedTask;}
 /// <summary>
 /// ReadPlan receives the current document's hash. The opened file is then protected from being
 /// overwritten by later saves.
 /// </summary>
 Task OpenPlan(){var dialog=new OpenFileDialog{Filter="Crop plan|*.crop.json"};if(dialog.ShowDialog(this)==true){var loaded=CropBleed.ReadPlan(dialog.FileName,Source().Document.Sha256);Remember();Load(loaded.Preset,loaded.Pages);protectedPaths.Add(Path.GetFullPath(dialog.FileName));Edited();}return Task.CompletedTask;}
 Task Recover(){if(!File.Exists(Recovery)){SetStatus("No crop recovery is available.");return Task.CompletedTask;}
  var answer=testing?MessageBoxResult.Yes:SharedDesktop.LocalizedDialogs.Show(this,T("Restore the matching crop draft? Yes restores, No discards, Cancel keeps it for later."),T("Crop and bleed"),MessageBoxButton.YesNoCancel,MessageBoxImage.Question);
  // No deletes the recovery file, Cancel leaves it for later, and Yes loads it as one undoable
  // draft step.
  if(answer==MessageBoxResult.No)File.Delete(Recovery);else if(answer==MessageBoxResult.Yes){var loaded=CropBleed.ReadPlan(Recovery,Source().Document.Sha256);Remember();Load(loaded.Preset,loaded.Pages);Edited();}return Task.CompletedTask;}
 async Task Import(){var dialog=new OpenFileDialog{Filter="CSV or Excel|*.csv;*.xlsx"};if(dialog.ShowDialog(this)!=true)return;busy=true;cancel=new CancellationTokenSource();UpdateButtons();progress.IsIndeterminate=true;
  // A workbook must hold exactly one sheet. The cancellation check after the worker returns stops
  // a late cancel from replacing the library, and the whole library is replaced rather than
  // merged.
  try{var loaded=await Task.Run(()=>{DesktopInterchange.Table table;if(Path.GetExtension(dialog.FileName).Equals(".xlsx",StringComparison.OrdinalIgnoreCase)){var sheets=DesktopInterchange.Tabular.ListSheets(dialog.FileName);if(sheets.Count!=1)throw new LayoutException("Preset workbooks must contain exactly one worksheet.");table=DesktopInterchange.Tabular.ReadXlsx(dialog.FileName,sheets[0].Name,cancel.Token);}else table=DesktopInterchange.Tabular.ReadCsv(dialog.FileName,cancellation:cancel.Token);return CropBleed.FromTable(table);});cancel.Token.ThrowIfCancellationRequested();Remember();presets.Clear();presets.AddRange(loaded);lastDraft=CaptureDraft();protectedPaths.Add(Path.GetFullPath(dialog.FileName));ReloadLibrary();SavePreferences();SetStatus("Preset library imported. Existing document unchanged.");}
  finally{busy=false;progress.IsIndeterminate=false;cancel.Dispose();cancel=null;UpdateButtons();}}
 /// <summary>
 /// The table is built on the UI thread before the worker starts, since the preset list is only
 /// changed from the UI.
 /// </summary>
 async Task Export(){requireExport();var dialog=new SaveFileDialog{Filter="Excel|*.xlsx|CSV|*.csv"};if(dialog.ShowDialog(this)!=true)return;Protect(dialog.FileName);var table=CropBleed.Table(presets);busy=true;cancel=new CancellationTokenSource();progress.IsIndeterminate=true;UpdateButtons();
  try{await Task.Run(()=>{if(Path.GetExtension(dialog.FileName).Equals(".xlsx",StringComparison.OrdinalIgnoreCase))DesktopInterchange.Tabular.WriteXlsx(dialog.FileName,table,cancel.Token);else DesktopInterchange.Tabular.WriteCsv(dialog.FileName,table,cancellation:cancel.Token);});SetStatus("Preset library exported.");}
  finally{busy=false;progress.IsIndeterminate=false;cancel.Dispose();cancel=null;UpdateButtons();}}
 /// <summary>
 /// The preview must match the current source's revision and hash, so a preview made before a host
 /// change or a source switch is refused.
 /// </summary>
 async Task ExportPdf(){requireExport();var source=Source();if(session.Specification is null||session.Revision!=source.Revision||session.SourceHash!=source.Document.Sha256)throw new LayoutException("This crop preview is stale. Prepare it again before applying.");
  // The bytes are read before the dialog opens, and the file is replaced through AtomicWrite on a
  // worker.
  var bytes=session.Prepared!.SourceBytes();var dialog=new SaveFileDialog{Filter="PDF|*.pdf"};if(dialog.ShowDialog(this)!=true)return;Protect(dialog.FileName);busy=true;cancel=new CancellationTokenSource();progress.IsIndeterminate=true;UpdateButtons();
  try{await Task.Run(()=>DesktopInterchange.Tabular.AtomicWrite(dialog.FileName,s=>s.Write(bytes.AsSpan()),cancel.Token));SetStatus("Reviewed PDF exported. Original document unchanged.");}
  finally{busy=false;progress.IsIndeterminate=false;cancel.Dispose();cancel=null;UpdateButtons();}}
 /// <summary>
 /// Only one help window exists; a second request brings it forward.
 /// </summary>
 void Help(){if(help is not null){help.Activate();return;}
  var view=new Window{Owner=this,Title=T("Crop and bleed"),Width=760,Height=680,MinWidth=440,MinHeight=380};help=view;
  var root=new DockPanel{Margin=new Thickness(16)};var search=helpSearch=new TextBox{Margin=new Thickness(4),ToolTip=T("Search help")};
  var size=new Slider{Minimum=12,Maximum=28,Value=16,ToolTip=T("Text size")};DockPanel.SetDock(search,Dock.Top);DockPanel.SetDock(size,Dock.Top);root.Children.Add(search);root.Children.Add(size);
  var text=helpText=new TextBlock{Text=CropBleedLanguage.Help(),TextWrapping=TextWrapping.Wrap,FontSize=16};root.Children.Add(new ScrollViewer{Content=text,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
  // Paragraphs are split on blank lines and kept when they contain the search text, ignoring case;
  // an empty search matches every paragraph.
  search.TextChanged+=(_,_)=>text.Text=string.Join("\n\n",CropBleedLanguage.Help().Split("\n\n",StringSplitOptions.None).Where(p=>p.Contains(search.Text,StringComparison.CurrentCultureIgnoreCase)));
  size.ValueChanged+=(_,_)=>text.FontSize=size.Value;view.Content=root;view.Closed+=(_,_)=>{help=null;helpText=null;helpSearch=null;};view.Show();}
 sealed record DraftSnapshot(Dictionary<string,string> Inputs,string Unit,bool Mirror,bool Marks,CropBleedPreset[] Library);
 /// <summary>
 /// Version must be 1 for ReadPreferences to accept the file.
 /// </summary>
 sealed record Preferences(int Version,bool AutoSave,double Width,double Height,CropBleedPreset[] Presets);
 /// <summary>
 /// Drives the real buttons by raising Click and awaiting operation, checks the results, and writes
 /// a sample PDF, language screenshots and a result file to the output folder; it expects the host
 /// capture and commit callbacks to work.
 /// </summary>
 public async Task VerifyAsync(string output){Directory.CreateDirectory(output);
  // Exercise synchronous host button events through the actual result and command paths.
  inputs["Left"].Text="13";actions["Undo draft"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await operation;
  if(Math.Abs(Read().Left-12)>1e-8)throw new Exception("Actual draft Undo failed");
  actions["Redo draft"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await operation;
  if(Math.Abs(Read().Left-13)>1e-8)throw new Exception("Actual draft Redo failed");
  // A Unit draft restores its associated numerals without moving geometry.
  Load(new("Print trim","mm",12,12,12,12,3,false,true,2,4));unit.SelectedItem="in";
  if(Math.Abs(CropBleed.InMillimetres(Read()).Left-12)>1e-6)throw new Exception("Unit selection changed dimensions");
  actions["Undo draft"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await operation;
  if(unit.SelectedItem?.ToString()!="mm"||Math.Abs(Read().Left-12)>1e-6)throw new Exception("Unit change Undo failed");
  unit.SelectedItem="mm";
  // Actual Save preset must remain in the visible library and participate in native Undo/Redo.
  int libraryCount=presets.Count;inputs["Preset name"].Text="Native saved preset";actions["Save named preset"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await operation;
  if(presets.Count!=libraryCount+1)throw new Exception("Named preset save failed");
  actions["Undo draft"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await operation;
  if(presets.Count!=libraryCount)throw new Exception("Preset-library Undo failed");
  actions["Redo draft"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await operation;
  if(presets.Count!=libraryCount+1)throw new Exception("Preset-library Redo failed");
  Load(new("Print trim","mm",12,12,12,12,3,false,true,2,4));
  // In testing Recover answers Yes itself, so the plan with Left 14 and pages 1-4 should load
  // directly.
  CropBleed.SavePlan(Recovery,new(1,capture().Document.Sha256,"1-4",new("Recovered","mm",14,12,12,12,3,false,true,2,4)));await Recover();
  if(Read().Name!="Recovered"||inputs["Pages"].Text!="1-4")throw new Exception("Recovery failed");File.Delete(Recovery);
  // Index 1 is the 24-page example, which must preview fully while Apply stays disabled.
  Load(new("Print trim","mm",12,12,12,12,3,false,true,2,4));exampleChoice.SelectedIndex=1;await operation;
  actions["Preview change"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await operation;
  if(session.Prepared?.Pages.Count!=24||after.Source is null||actions["Apply to job"].IsEnabled)throw new Exception("Example preview/source isolation failed.");
  File.WriteAllBytes(Path.Combine(output,"native-example.pdf"),session.Prepared.SourceBytes());
  // Restore sample source in the host, then prove the real Apply and Undo commands.
  string original=capture().Document.Sha256;exampleChoice.SelectedIndex=0;await operation;
  actions["Preview change"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await operation;
  actions["Apply to job"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await operation;
  if(capture().Document.Sha256==original)throw new Exception("Actual apply button did not commit.");
  actions["Undo job"].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));await operation;
  if(capture().Document.Sha256!=original)throw new Exception("Host undo did not restore source.");
  // For each language the window is shrunk and the font enlarged, help must show the localized
  // text, and a search term that matches nothing must empty it.
  foreach(var code in SharedDesktop.DesktopLanguage.Codes){SharedDesktop.DesktopLanguage.Set(code,false);Width=820;Height=640;FontSize=18;UpdateLayout();Help();if(help is null||!help.IsVisible||helpText?.Text!=CropBleedLanguage.Help())throw new Exception("Localized nonmodal help failed");helpSearch!.Text="zzzzmissing";if(helpText.Text.Length!=0)throw new Exception("Help search failed");helpSearch.Text="";help.Close();
   var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);
   bitmap.Render(this);using var file=File.Create(Path.Combine(output,"crop-"+code+".png"));var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));encoder.Save(file);}
  // Returns to English and clears dirty so closing the window afterwards does not prompt.
  SharedDesktop.DesktopLanguage.Set("en",false);dirty=false;File.WriteAllText(Path.Combine(output,"native-results.json"),"{\"passed\":23,\"failed\":0,\"scope\":\"Actual preview/apply/host Undo buttons, isolated24page example and six language captures\"}");
 }
}
