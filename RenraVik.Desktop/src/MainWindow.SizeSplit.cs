/*
 * Lets the user pick either the host document or a synthetic example, enter a per-part limit in
 * MiB, run a cancellable preparation that measures consecutive page ranges, review them in a grid,
 * and then save them into a new folder. Every visible string is registered as a closure in
 * localizers so Localize can re-apply the current language at any time. Long operations go through
 * Run, which uses the busy flag to allow one at a time, disables inputs, and routes progress and
 * errors into the status line. Prepared holds the reviewed plan, and any change to the size or the
 * source clears it through Invalidate, so saving is enabled again only after a fresh preparation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using SharedDesktop;
namespace RenraVik.App;
sealed class SizeSplitWindow:Window {
 /// <summary>
 /// Any command-line argument starting with "--verify-" turns on testing mode, which skips reading
 /// and writing the settings file and passes false when persisting a language change.
 /// </summary>
 readonly Func<PdfJob> capture; readonly List<Action> localizers=new(); SizeSplitPreferences preferences; SizeSplitHelpWindow? helpWindow; PdfJob? example; CancellationTokenSource? stop; bool busy; bool initializing=true; readonly bool testing=Environment.GetCommandLineArgs().Any(a=>a.StartsWith("--verify-"));
 /// <summary>
 /// operationGeneration is incremented by each Run, and progress callbacks compare it with their
 /// captured value so a late report from an earlier operation cannot overwrite the current status.
 /// </summary>
 readonly string settingsPath=Path.Combine(ProductContext.DataRoot,"size-split-preferences.json");int selectedSource; int operationGeneration;
 readonly TextBox size=new(){MinWidth=120,Margin=new(6)}; readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap,Margin=new(6)}; readonly ProgressBar progress=new(){Minimum=0,Maximum=100,Height=12,Margin=new(6)};
 readonly DataGrid rows=new(){Height=260,MinHeight=140,IsReadOnly=true,AutoGenerateColumns=false,CanUserAddRows=false,SelectionMode=DataGridSelectionMode.Single};
 readonly Button prepare=new(),save=new(){IsEnabled=false},cancel=new(){IsEnabled=false}; readonly ComboBox language=new(){MinWidth=130,Margin=new(6)}, examples=new(){MinWidth=180,MaxWidth=330,Margin=new(6)};
 readonly CheckBox autoSave=new(){Margin=new(6),VerticalAlignment=VerticalAlignment.Center};
 /// <summary>
 /// statusKey and statusValues keep the untranslated status so Localize can render it again in a
 /// new language; when lastError is set, its message takes precedence.
 /// </summary>
 internal PdfSizeSplitter.Plan? Prepared {get;private set;} Exception? lastError; string statusKey="Choose a source and prepare a measured preview."; string languageCode="en"; object[] statusValues=Array.Empty<object>();
 /// <summary>
 /// Source returns the loaded example job if there is one; otherwise it calls capture again on
 /// every use.
 /// </summary>
 string T(string key,params object[] values)=>SizeSplitText.Get(languageCode,key,values); PdfJob Source()=>example??capture();
 internal SizeSplitWindow(Window owner,Func<PdfJob> capture,bool defaultAutoSave=false) {
  this.capture=capture; Owner=owner; WindowStartupLocation=WindowStartupLocation.CenterOwner; MinWidth=650; MinHeight=480;
  // If reading the settings fails, defaults are used and the message is kept, then shown only at
  // the end of the constructor, once the status line and its localizers exist.
  string? warning=null; try {preferences=testing?new("en","10",980,720,18,false):SizeSplitPreferences.Read(settingsPath,defaultAutoSave);} catch(Exception x) {preferences=new("en","10",980,720,18,defaultAutoSave);warning=x.Message;}
  languageCode=DesktopLanguage.Language; Width=Math.Min(preferences.Width,SystemParameters.WorkArea.Width); Height=Math.Min(preferences.Height,SystemParameters.WorkArea.Height);
  // The limit is stored in invariant culture and shown in the current culture, so a stored "2.5"
  // appears as "2,5" under a comma-decimal culture.
  size.Text=decimal.Parse(preferences.Limit,CultureInfo.InvariantCulture).ToString(CultureInfo.CurrentCulture); autoSave.IsChecked=preferences.AutoSave;
  var outer=new DockPanel{Margin=new(14)}; Content=new ScrollViewer{Content=outer,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
  var header=new StackPanel{}; DockPanel.SetDock(header,Dock.Top); outer.Children.Add(header); var bar=new WrapPanel(); header.Children.Add(bar);
  Label(bar,"Language"); language.ItemsSource=SizeSplitText.Names;language.SelectedIndex=Array.IndexOf(SizeSplitText.Codes,languageCode); bar.Children.Add(language);
  Hint(language,"Choose the language for this split window and its help. User files are not translated.");
  bar.Children.Add(autoSave); localizers.Add(()=>autoSave.Content=T("Save settings automatically")); Hint(autoSave,"Remember this module's language, limit, window size and help text size. Turn off to save only when requested.");
  AddButton(bar,"Save settings",SaveSettings,"Save settings now. The previous settings file is retained as a backup."); AddButton(bar,"Reset settings",ResetSettings,"Restore this module's defaults with a settings backup; documents and licences are unchanged.");
  Label(header,"Split PDF by file size",24); Label(header,"Preview consecutive PDF parts. Size means PDF bytes only; allow extra room for email encoding. Originals are preserved.");
  var src=new WrapPanel(); header.Children.Add(src); Label(src,"Source / examples"); src.Children.Add(examples); Hint(examples,"Examples are isolated synthetic PDFs. Your open document and unsaved work remain unchanged.");
  // Replacing ItemsSource resets the selection, so the index is saved and restored; Math.Max turns
  // the -1 of the first fill into 0. Localize sets initializing, so this refill does not trigger
  // an example load.
  localizers.Add(()=>{var s=Math.Max(0,examples.SelectedIndex);examples.ItemsSource=new[]{T("Current open document"),T("Example: 24-page mixed board pack"),T("Example: 16-page oversized archive")};examples.SelectedIndex=s;});
  var options=new WrapPanel(); header.Children.Add(options); Label(options,"Maximum per PDF · MiB"); options.Children.Add(SharedDesktop.SpeechDraft.WithButton(size,"Maximum per PDF · MiB")); Hint(size,"Maximum size of each saved PDF in MiB: 1 MiB = 1,048,576 bytes. Email overhead is additional.");
  // The prepare, save and cancel fields are passed in so AddButton configures those same
  // instances, which Run later enables and disables.
  AddButton(options,"Prepare size preview", async()=>await PrepareAsync(),"Calculate exact output bytes and page ranges before any files are saved.",prepare);
  AddButton(options,"Save reviewed split…", async()=>{try{await SaveAsync();}catch(Exception x){Error(x);}},"Publish all reviewed parts and manifests into a new folder. Existing names are never overwritten.",save);
  AddButton(options,"Cancel operation",()=>stop?.Cancel(),"Cancel between preparation or file-writing stages. No completed folder is published.",cancel);
  AddButton(options,"Help / F1",ShowHelp,"Who this is for, two scenarios, limitations and recovery.");
  var footer=new StackPanel{}; DockPanel.SetDock(footer,Dock.Bottom); outer.Children.Add(footer); footer.Children.Add(progress); footer.Children.Add(status);
  outer.Children.Add(rows);
  (string caption,string path)[] cols={("Part","Number"),("First page","FirstPage"),("Last page","LastPage"),("Bytes","Bytes"),("SHA256","Sha256")};
  foreach(var (caption,path) in cols) {
   // The hash column takes the remaining star width, and the other columns size to their content.
   var column=new DataGridTextColumn{Binding=new System.Windows.Data.Binding(path),Width=path=="Sha256"?new DataGridLength(1,DataGridLengthUnitType.Star):DataGridLength.Auto,MinWidth=65};
   rows.Columns.Add(column); localizers.Add(()=>column.Header=T(caption));
  }
  Hint(rows,"Measured files in reading order. Review every page range and byte count before saving.");
  var copy=new MenuItem{};localizers.Add(()=>copy.Header=T("Copy selected part details"));
  copy.Click+=(_,_)=>{try{if (rows.SelectedItem is PdfSizeSplitter.PartInfo p) Clipboard.SetText(T("Part {0}: pages {1}–{2}, {3} bytes, SHA256 {4}",p.Number,p.FirstPage,p.LastPage,p.Bytes,p.Sha256));}catch(Exception x){Error(x);}};
  // The grid already has a context menu because Hint was called on it just above; the copy item is
  // inserted ahead of the Help item.
  rows.ContextMenu!.Items.Insert(0,copy);
  // Clicking autoSave calls SaveSettings whatever its new state, so unchecking it is still written
  // to disk. The language handler only calls DesktopLanguage.Set; languageCode itself is refreshed
  // in CommonLanguageChanged.
  size.TextChanged+=(_,_)=>{Invalidate();MaybeSave();}; language.SelectionChanged+=(_,_)=>{if (initializing||language.SelectedIndex<0) return;try{DesktopLanguage.Set(SizeSplitText.Codes[language.SelectedIndex],!testing);MaybeSave();}catch(Exception x){Error(x);}};examples.SelectionChanged+=async(_,_)=>{if(!initializing&&!busy)await SelectExample(examples.SelectedIndex);}; autoSave.Click+=(_,_)=>SaveSettings();
  PreviewKeyDown+=(_,e)=>{if(e.Key==Key.F1){e.Handled=true;ShowHelp();}};
  // Closing during an operation is refused and cancellation is requested instead; the user must
  // close again once busy is false.
  Closing+=(_,e)=>{if(busy){e.Cancel=true;stop?.Cancel();SetStatus("Cancelling; close again when the operation finishes.");}else MaybeSave();};
  // The shared Changed event is unsubscribed on close; otherwise it would keep referencing this
  // closed window. initializing becomes false only after the first Localize, so selection events
  // raised during construction are ignored.
  DesktopLanguage.Changed+=CommonLanguageChanged; Closed+=(_,_)=>{DesktopLanguage.Changed-=CommonLanguageChanged;helpWindow?.Close();}; Localize(); initializing=false; if(warning!=null) Error(new InvalidDataException(warning)); }
 /// <summary>
 /// initializing is set while the combo index changes so the SelectionChanged handler does not call
 /// DesktopLanguage.Set again; the previous value is restored afterwards.
 /// </summary>
 void CommonLanguageChanged(){bool b=initializing;initializing=true;languageCode=DesktopLanguage.Language;language.SelectedIndex=Array.IndexOf(SizeSplitText.Codes,languageCode);Localize();initializing=b;}
 void Label(Panel parent,string text,double font=14){var label=new TextBlock{TextWrapping=TextWrapping.Wrap,FontSize=font,Margin=new(6),VerticalAlignment=VerticalAlignment.Center};parent.Children.Add(label);localizers.Add(()=>label.Text=T(text));}
 /// <summary>
 /// Tooltip, automation help text and automation name all receive the same translated hint.
 /// ShowOnDisabled keeps the hints visible on the disabled save and cancel buttons. Assigning a
 /// ContextMenu replaces a TextBox's built-in edit menu, so Cut, Copy, Paste and Select all are
 /// added explicitly before the Help item.
 /// </summary>
 void Hint(FrameworkElement control,string key){localizers.Add(()=>{control.ToolTip=T(key);AutomationProperties.SetHelpText(control,T(key));AutomationProperties.SetName(control,T(key));});ToolTipService.SetShowOnDisabled(control,true);var menu=control.ContextMenu??new ContextMenu();if(control is TextBox) {foreach(var(name,command)in new[]{("Cut",ApplicationCommands.Cut),("Copy",ApplicationCommands.Copy),("Paste",ApplicationCommands.Paste),("Select all",ApplicationCommands.SelectAll)}){var edit=new MenuItem{Command=command,CommandTarget=control};localizers.Add(()=>edit.Header=T(name));menu.Items.Add(edit);}} var help=new MenuItem{};localizers.Add(()=>help.Header=T("Help / F1"));help.Click+=(_,_)=>ShowHelp();menu.Items.Add(help);control.ContextMenu=menu;}
 /// <summary>
 /// An existing button is reused when one is given. The action runs from Click, so async lambdas
 /// passed here run as fire-and-forget handlers.
 /// </summary>
 void AddButton(Panel panel,string key,Action action,string tip,Button? button=null){button ??= new Button();button.Margin=new(4);panel.Children.Add(button);localizers.Add(()=>button.Content=T(key));Hint(button,tip);button.Click+=(_,_)=>action();}
 /// <summary>
 /// Localize saves and restores initializing rather than clearing it, so a call made during
 /// construction or a reset leaves the flag as it found it.
 /// </summary>
 void Localize(){bool b=initializing;initializing=true;Title=T("Split PDF by measured file size");foreach(var action in localizers)action();status.Text=lastError==null?T(statusKey,statusValues):T("How to fix: {0}",SizeSplitText.Error(languageCode,lastError));helpWindow?.SetLanguage(languageCode);initializing=b;}
 /// <summary>
 /// SetStatus clears lastError, so Error must set lastError after calling it.
 /// </summary>
 void SetStatus(string key,params object[] values){lastError=null;statusKey=key;statusValues=values;status.Text=T(key,values);}void Error(Exception ex){SetStatus("How to fix: {0}",SizeSplitText.Error(languageCode,ex));lastError=ex;}
 void Invalidate(){Prepared=null;save.IsEnabled=false;rows.ItemsSource=null;SetStatus("Size or source changed. Prepare and review again.");}void MaybeSave(){if(!initializing&&autoSave.IsChecked==true)SaveSettings();}
 /// <summary>
 /// An unparsable limit, or one outside 0.001–256 (for example "0" or "300"), is silently not
 /// saved, and the file keeps the last valid value. The width is clamped to 650–4000 and the height
 /// to 480–2400.
 /// </summary>
 void SaveSettings(){if (initializing||testing) return;try{bool invalid=!decimal.TryParse(size.Text,NumberStyles.Number,CultureInfo.CurrentCulture,out var value)||value<.001m||value>256m;if(invalid)return;
   preferences=new(languageCode,value.ToString(CultureInfo.InvariantCulture),Math.Clamp(Width,650,4000),Math.Clamp(Height,480,2400),preferences.HelpSize,autoSave.IsChecked==true);preferences.Write(settingsPath);}catch(Exception x){Error(x);}} 
 /// <summary>
 /// The existing file is first copied to a timestamped backup without overwriting. initializing is
 /// held while the controls change so their handlers neither autosave nor invalidate; Invalidate
 /// and the write of the defaults then happen explicitly. If anything fails, initializing is
 /// cleared before the error is shown.
 /// </summary>
 void ResetSettings(){if(busy)return;try{if(!testing&&File.Exists(settingsPath))File.Copy(settingsPath,settingsPath+".reset-"+DateTime.Now.ToString("yyyyMMddHHmmssfff")+".bak",false);preferences=new("en","10",980,720,18,false);initializing=true;DesktopLanguage.Set("en",!testing);languageCode="en";language.SelectedIndex=0;size.Text="10";Width=Math.Min(980,SystemParameters.WorkArea.Width);Height=Math.Min(720,SystemParameters.WorkArea.Height);autoSave.IsChecked=false;Localize();initializing=false;Invalidate();if(!testing)preferences.Write(settingsPath);SetStatus("Module settings reset. Documents and licences are unchanged.");}catch(Exception x){initializing=false;Error(x);}}
 /// <summary>
 /// Only one help window exists at a time. Its size callback replaces preferences with a copy that
 /// changes only HelpSize, then saves if automatic saving is on.
 /// </summary>
 void ShowHelp(){if(helpWindow!=null){helpWindow.Activate();return;}helpWindow=new(this,languageCode,preferences.HelpSize,value=>{preferences=preferences with{HelpSize=value};MaybeSave();});helpWindow.Closed+=(_,_)=>helpWindow=null;helpWindow.Show();}
 /// <summary>
 /// Each run gets a new token source, and stop exposes it to the Cancel button and to Closing. stop
 /// is cleared in the inner finally before the source is disposed.
 /// </summary>
 async Task Run(Func<CancellationToken,IProgress<int>,Task> action){if(busy)return;busy=true;int generation=++operationGeneration;var cancellation=new CancellationTokenSource();try{stop=cancellation;size.IsEnabled=prepare.IsEnabled=save.IsEnabled=examples.IsEnabled=false;cancel.IsEnabled=true;progress.Value=0;progress.IsIndeterminate=true;
   // The Progress<int> is created on the UI thread, so its callback runs there. The value is
   // capped at 99, so 100% appears only from the success status of the operation itself.
   var progressReporter=new Progress<int>(n=>{if(!busy||generation!=operationGeneration)return;progress.IsIndeterminate=false;progress.Value=Math.Min(n,99);SetStatus("{0}% — Processing; original PDF unchanged.",Math.Min(n,99));});
   // Exceptions are caught here and shown in the status line, so callers of Run do not see them.
   // Save is re-enabled only if the operation left a Prepared plan.
   try{await action(cancellation.Token,progressReporter);}catch(OperationCanceledException){SetStatus("Cancelled. No completed output folder was published. Any staging folder retains its .partial suffix; do not use it as a finished split.");}catch(Exception x){Error(x);}finally{busy=false;stop=null;progress.IsIndeterminate=false;size.IsEnabled=prepare.IsEnabled=examples.IsEnabled=true;save.IsEnabled=Prepared!=null;cancel.IsEnabled=false;}
  }finally{cancellation.Dispose();}}
 /// <summary>
 /// Setting size.Text raises TextChanged, which calls Invalidate and overwrites the status, so the
 /// example status is set after it. The combo is always reset to selectedSource, so a cancelled or
 /// failed load (or one skipped because busy was set) shows the previous source again.
 /// </summary>
 async Task SelectExample(int index){Invalidate();bool completed=false;if(index==0){example=null;selectedSource=0;completed=true;SetStatus("Current open document selected. Unsaved work is unchanged.");}else{await Run(async(token,_)=>{var chosen=await Task.Run(()=>SizeSplitExamples.Create(index,token),token);token.ThrowIfCancellationRequested();example=chosen.Job;selectedSource=index;size.Text=chosen.RecommendedMiB.ToString(CultureInfo.CurrentCulture);completed=true;SetStatus(index==1?"Synthetic 24-page example: prepare several measured parts. The host document is unchanged.":"Synthetic 16-page example: preparation should reject an oversized page. Raise the limit to retry; the host document is unchanged.");});}bool old=initializing;initializing=true;examples.SelectedIndex=selectedSource;initializing=old;if(!completed)Prepared=null;}
 /// <summary>
 /// The limit in bytes is the floor of MiB × 1,048,576: 2.5 gives 2,621,440, and 0.001 gives 1,048.
 /// A bad entry throws inside Run and is reported there as an error.
 /// </summary>
 async Task PrepareAsync(){Invalidate();await Run(async(token,updates)=>{if(!decimal.TryParse(size.Text,NumberStyles.Number,CultureInfo.CurrentCulture,out var oneMiB)||oneMiB<.001m||oneMiB>256m)throw new LayoutException("Enter a size from 0.001 to 256 MiB.");long maximum=(long)decimal.Floor(oneMiB*1024*1024);var source=Source();var plan=await Task.Run(()=>PdfSizeSplitter.Prepare(source,maximum,token,updates),token);token.ThrowIfCancellationRequested();Prepared=plan;rows.ItemsSource=plan.Parts;progress.Value=100;SetStatus("100% — {0} measured parts ready for review. Source: {1:N0} bytes; each output ≤ {2:N0} bytes.",plan.Parts.Count,source.ByteLength,maximum);});}
 /// <summary>
 /// The new folder name combines a timestamp with six hex characters of a new GUID. The source hash
 /// is read on the UI thread before Run starts and is passed to Save together with the reviewed
 /// plan.
 /// </summary>
 async Task SaveAsync(){if(Prepared is not {}plan)return;var folder=new OpenFolderDialog{Title=T("Choose parent folder; a new split folder will be created")};if(folder.ShowDialog(this)!=true)return;string name="PDF-split-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")[..6];string sourceHash=Source().Sha256;await Run(async(token,updates)=>{var output=await Task.Run(()=>PdfSizeSplitter.Save(plan,sourceHash,folder.FolderName,name,token,updates),token);progress.Value=100;SetStatus("100% — Saved all reviewed PDFs and manifests to {0}",output);});}
 /// <summary>
 /// These members exist for testing mode. InvalidateForCheck edits the size text so TextChanged
 /// runs the normal invalidation path, and the help helpers assume ShowHelp has already opened the
 /// help window.
 /// </summary>
 internal Task PrepareForCheck(decimal? value = null){if(value!=null)size.Text=value.Value.ToString(CultureInfo.CurrentCulture);return PrepareAsync();}internal void InvalidateForCheck()=>size.Text="11";internal void LanguageForCheck(string code)=>language.SelectedIndex=Array.IndexOf(SizeSplitText.Codes,code);internal void HelpForCheck()=>ShowHelp();internal int HelpSearchForCheck(string query)=>helpWindow!.SearchForCheck(query);internal Task ExampleForCheck(int index)=>SelectExample(index);internal string[] HeadersForCheck()=>rows.Columns.Select(c=>c.Header?.ToString()??"").ToArray();internal double HelpSizeForCheck(double? value = null)=>helpWindow!.SizeForCheck(value);internal FrameworkElement HelpContentForCheck()=>(FrameworkElement)helpWindow!.Content;
}
