/*
 * Hosts a coverage and preflight editor window around one captured PDF job, with settings fields
 * on the left, a results grid on the right, and rows of action buttons above. Every button goes
 * through one busy gate and one error handler, which shows failures in the status line. Any
 * settings or source change marks the project dirty and drops the current report, so an export
 * always matches the current inputs. Undo and redo keep project snapshots, and a five-second timer
 * writes a recovery project. An internal self-check routine drives the real buttons end to end.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RenraVik.App;
using RenraVik.Core;
using RenraVik.Pdf;
using SharedDesktop;
namespace RenraVik.App;
/// <summary>
/// Shared state for all handlers. busy is true while a measurement runs, dirty marks unsaved edits,
/// applying suppresses change handling while fields are filled from a project, and closed stops
/// recovery writes after the window closes. The text boxes start at 72 DPI, 300% TAC, 3 mm bleed
/// and 300 minimum image DPI. undo and redo hold whole project snapshots, and originals holds full
/// paths, compared case-insensitively, that saving must never overwrite.
/// </summary>
internal sealed class CoverageAuditWindow:Window{readonly Action requireExport;readonly string profile;readonly bool testing;readonly FileStream profileLease;readonly TextBox engine=new(),icc=new(),dpi=new()
{Text="72"},tac=new(){Text="300"},bleed=new(){Text="3"},minimumDpi=new(){Text="300"};readonly CheckBox overprint=new(){IsChecked=true},embedded=new(),fonts=new(){IsChecked=true};readonly ComboBox examples=new(){SelectedIndex=0,MinWidth=250}, viewFilter=new(){SelectedIndex=1,MinWidth=180};readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap},intro=new(){TextWrapping=TextWrapping.Wrap};readonly ProgressBar progress=new(){Height=10,Minimum=0,Maximum=100};readonly DataGrid results=new(){IsReadOnly=true,AutoGenerateColumns=true,CanUserAddRows=false,SelectionMode=DataGridSelectionMode.Extended};readonly StackPanel fields=new();readonly Dictionary<FrameworkElement,string>translated=[];readonly List<CoverageAuditProject>undo=[],redo=[];readonly HashSet<string>originals=new(StringComparer.OrdinalIgnoreCase);ScreenshotGuidePreferences? preferences;PdfJob source;CancellationTokenSource? cancellation;Window? help;bool busy,dirty,applying,closed;CoverageAuditReport? report;Task operation=Task.CompletedTask;InkProofOptions? baseOptions;PrintCheckOptions? baseChecks;readonly DispatcherTimer recoveryTimer=new(){Interval=TimeSpan.FromSeconds(5)};
 /// <summary>
 /// Clicks the real Export CSV button through its translation key and reports whether the status
 /// line now mentions registration.
 /// </summary>
 internal bool VerifyExportDenied(){translated.Single(p=>p.Key is Button&&p.Value=="Export CSV…").Key.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));return status.Text.Contains("Registration",StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Each ok call either throws with the check name or appends that name to the log, so a failed run
 /// stops at the first broken check. Click finds a button by its untranslated key, so button keys
 /// must be unique. The probe options use the installed engine and its suggested profile at 72 DPI.
 /// </summary>
 internal async Task Verify(string output){var checks=new List<string>();static void ok(bool value,string name,List<string>log){if(!value)throw new Exception(name);log.Add(name);}void Click(string key)=>translated.Single(p=>p.Key is Button&&p.Value==key).Key.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));static IEnumerable<DependencyObject> LogicalDescendantsForCheck(DependencyObject root){foreach(var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()){yield return child;foreach(var c in LogicalDescendantsForCheck(child))yield return c;}}string engineProbe=GhostscriptInkProof.FindInstalledEngine();var options=new InkProofOptions(engineProbe,GhostscriptInkProof.SuggestedProfile(engineProbe),1,72,true,false,1,300);
 ok(preferences!=null&&!preferences.AutomaticallySave,"Settings autosave starts opt-in",checks);preferences.Verify(output);ok(true,"Named/default workspace, settings backup/reset adapter checks",checks);
 // For each of the three examples, the check loads it, applies the probe options, measures, and
 // awaits the stored operation. It expects four pages, more than 40 grid rows and 100% progress.
 // It then confirms that a saved project reopens with the same source hash.
 for(int i=0;i<3;i++){examples.SelectedIndex=i;Click("Load selected example");OptionsForCheck(options);Click("Measure all pages");await operation;ok(report!=null&&report.Pages.Length==4,$"Actual selected example {i} measures four pages",checks);ok(results.Items.Count>40&&progress.Value==100,$"Example {i} real result grid and completion progress",checks);CoverageAudit.Export(Path.Combine(output,$"native-{i}.json"),report!);var projectPath=Path.Combine(output,$"native-{i}.coveragejob");CoverageAudit.SaveProject(projectPath,Snapshot());ok(CoverageAudit.Source(CoverageAudit.OpenProject(projectPath)).Sha256==source.Sha256,$"Example {i} retained editable source/settings reopen",checks);}
 // After three example loads, Undo pops the snapshot taken before the third load, so the hash
 // changes, and Redo brings it back.
 var current=source.Sha256;Click("Undo");ok(source.Sha256!=current,"Actual Undo restores prior example",checks);Click("Redo");ok(source.Sha256==current,"Actual Redo restores current example",checks);
 // The icc path stays pointed at a missing file until the probe options are reapplied on the next
 // line, so that measurement must also end held with no report.
 dpi.Text="999";Click("Measure all pages");await operation;ok(report==null&&status.Text.Contains("held",StringComparison.OrdinalIgnoreCase),"Invalid DPI holds measurement, no stale report",checks);dpi.Text="72";icc.Text=Path.Combine(output,"missing.icc");Click("Measure all pages");await operation;ok(report==null&&status.Text.Contains("held",StringComparison.OrdinalIgnoreCase),"Missing profile held with actionable renderer message",checks);
 // Run runs synchronously up to its first await, so the cancellation source already exists when
 // Cancel is clicked right after Measure.
 OptionsForCheck(options);Click("Measure all pages");Click("Cancel operation");await operation;ok(report==null&&status.Text.Contains("Cancelled"),"Actual cancel leaves no partial report",checks);ok(source.Sha256==current,"Failures/cancellation preserve source",checks);
 // Applying options earlier marked the project dirty, which RecoverableSave requires before it
 // writes anything.
 RecoverableSave();ok(File.Exists(Recovery)&&CoverageAudit.Source(CoverageAudit.OpenProject(Recovery)).Sha256==source.Sha256,"Local valid project recovery snapshot includes original",checks);
 // The window's own lease opened the lock file with FileShare.None, so a second open must throw
 // IOException to pass.
 try{using var blocked=new FileStream(Path.Combine(profile,"coverage-profile.lock"),FileMode.Open,FileAccess.ReadWrite,FileShare.None);throw new Exception("Competing profile permitted");}catch(IOException){ok(true,"Competing recovery-profile writer blocked",checks);}
 Click("Help / F1");ok(help!=null&&IsEnabled&&help.IsVisible,"Modeless help leaves editor enabled",checks);var search=LogicalDescendantsForCheck(help!).OfType<TextBox>().ToArray();
 search.Single(x=>x.ToolTip?.ToString()==CoverageAuditText.T("Search help")).Text="scenario";var helpBox=search.Single(x=>x.IsReadOnly);ok(helpBox.Text.Contains("Scenario 1")&&helpBox.Text.Contains("Scenario 2"),"Help searchable audience/scenarios",checks);help.Close();
 // Waiting for ApplicationIdle lets the language change handlers, including Translate, finish
 // before titles and button captions are compared.
 foreach(var language in DesktopLanguage.Codes){DesktopLanguage.Set(language,false);await Dispatcher.InvokeAsync(static()=>{},DispatcherPriority.ApplicationIdle);ok(Title==CoverageAuditText.T("Print coverage and preflight"),"Actual title language "+language,checks);ok(examples.Items.Count==3&&translated.Where(p=>p.Key is Button).All(p=>((Button)p.Key).Content?.ToString()==CoverageAuditText.T(p.Value)),"Actual primary controls language "+language,checks);}DesktopLanguage.Set("en",false);
 OptionsForCheck(options);examples.SelectedIndex=1;Click("Load selected example");Click("Measure all pages");await operation;if(Licensing.Commercial){Click("Export CSV…");ok(status.Text.Contains("Registration",StringComparison.OrdinalIgnoreCase),"Actual report export button requires registration before save picker",checks);}
 ok(translated.Keys.OfType<Button>().All(b=>b.ContextMenu!=null&&b.ToolTip!=null),"Action controls provide hover and context routes",checks);ok(results.ContextMenu!=null,"Result rows have copy context menu",checks);
 // Writes the passed-check count and names as indented JSON next to the other outputs.
 File.WriteAllText(Path.Combine(output,"results.json"),JsonSerializer.Serialize(new{passed=checks.Count,checks},new JsonSerializerOptions{WriteIndented=true}));}
 /// <summary>
 /// The profile folder is created first because the lock file, recovery project, feedback and
 /// desktop settings all live inside it.
 /// </summary>
 internal CoverageAuditWindow(Window owner,PdfJob captured,Action requireExport,string profile,bool testing=false){Owner=owner;source=captured;this.requireExport=requireExport;this.profile=profile;this.testing=testing;Directory.CreateDirectory(profile);
 // Held open without sharing for the window's lifetime, so a second window on the same profile
 // fails here with IOException. It is released only in the Closed handler.
 profileLease=new FileStream(Path.Combine(profile,"coverage-profile.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
 Width=1280;Height=850;MinWidth=900;MinHeight=650;Background=Brushes.White;
 // A source path that no longer exists on disk is not added to the protected set.
 if(File.Exists(captured.SourcePath))originals.Add(Path.GetFullPath(captured.SourcePath));var root=new DockPanel{Margin=new Thickness(12)};Content=root;var top=new StackPanel();DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);
 var menu=new Menu();menu.Items.Add(DesktopLanguage.Menu(this));top.Children.Add(menu);
 top.Children.Add(intro);
 // Measure stores the running task in operation so callers can await a whole run. Undo and Redo
 // share History with the two stacks in swapped roles.
 var row=new WrapPanel();top.Children.Add(row);row.Children.Add(examples);Button(row,"Load selected example",()=>ChangeSource(CoverageAudit.Example(examples.SelectedIndex)));Button(row,"Import PDF…",ImportPdf);Button(row,"Open coverage project…",Open);Button(row,"Save coverage project…",()=>Save());Button(row,"Undo",()=>History(undo,redo));Button(row,"Redo",()=>History(redo,undo));Button(row,"Desktop settings…",()=>preferences?.Show());Button(row,"Help / F1",Help);Button(row,"If it only did…",()=>DesktopFeedback.Show(this,"Print coverage",ProductContext.Version,Path.Combine(profile,"Feedback")));row=new WrapPanel();top.Children.Add(row);Button(row,"Measure all pages",()=>operation=Run());
 // Cancel is the only button with allowBusy, so it stays usable during a run. Each export button
 // captures its own format value from the loop.
 Button(row,"Cancel operation",()=>cancellation?.Cancel(),true);foreach(var format in new[]{"csv","xlsx","json"})Button(row,"Export "+format.ToUpperInvariant()+"…",()=>Export(format));
 viewFilter.ToolTip="Choose measured coverage, preflight findings or the complete retained report. Exports always contain all rows.";viewFilter.SelectionChanged+=(_,_)=>RefreshRows();row.Children.Add(viewFilter);
 top.Children.Add(progress);top.Children.Add(status);var grid=new Grid();grid.ColumnDefinitions.Add(new() { Width=new GridLength(350)});grid.ColumnDefinitions.Add(new() { Width=new GridLength(5)});grid.ColumnDefinitions.Add(new());
 root.Children.Add(grid);var scroll=new ScrollViewer { Content=fields,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};grid.Children.Add(scroll);var splitter=new GridSplitter{Width=5,HorizontalAlignment=HorizontalAlignment.Stretch};Grid.SetColumn(splitter,1);grid.Children.Add(splitter);Grid.SetColumn(results,2);grid.Children.Add(results);
 Field("Installed Ghostscript executable",engine);Button(fields,"Choose installed engine…",()=>Choose(engine,"Ghostscript 64-bit|gswin64c.exe"));Field("CMYK ICC profile",icc);Button(fields,"Choose CMYK profile…",()=>Choose(icc,"ICC profiles|*.icc;*.icm"));Button(fields,"Use installed generic CMYK profile",()=>icc.Text=GhostscriptInkProof.SuggestedProfile(engine.Text)??throw new IOException("No installed generic CMYK profile found."));
 // The detected engine path is filled in before the change handlers are attached, so it does not
 // mark a fresh window dirty.
 Field("Raster DPI (48–300)",dpi);Field("Process TAC threshold (%)",tac);Field("Required bleed (mm)",bleed);Field("Minimum image DPI",minimumDpi);Check("Honour PDF overprint",overprint);Check("Use embedded CMYK output intent",embedded);Check("Require embedded fonts",fonts);engine.Text=GhostscriptInkProof.FindInstalledEngine()??"";foreach(var box in new[]{engine,icc,dpi,tac,bleed,minimumDpi})box.TextChanged+=(_,_)=>Changed();foreach(CheckBox check in new[]{overprint,embedded,fonts}){check.Checked+=(_,_)=>Changed();check.Unchecked+=(_,_)=>Changed();}
 results.ToolTip="Measured coverage and preflight findings are separate. Ctrl+C copies selected rows. CSV/Excel export retains complete results and identities.";var resultsMenu=new ContextMenu();var copy=new MenuItem{Header="Copy selected rows",Command=ApplicationCommands.Copy,CommandTarget=results};resultsMenu.Items.Add(copy);results.ContextMenu=resultsMenu;
 // Two layout values are persisted: the settings column width, from 260 to 600, and the language
 // index, from 0 to 5.
 preferences=new ScreenshotGuidePreferences(this,"renravik-coverage-review",Path.Combine(profile,"Desktop"),"coverageworkspace",value=>status.Text=value,new ScreenshotViewPreference("Settings width",()=>grid.ColumnDefinitions[0].Width.Value,value=>grid.ColumnDefinitions[0].Width=new GridLength(value),260,600),new ScreenshotViewPreference("Language",()=>Array.IndexOf(DesktopLanguage.Codes,DesktopLanguage.Language),v=>DesktopLanguage.Set(DesktopLanguage.Codes[(int)v],!testing),0,5,true));
 // A recovered project is marked dirty afterwards, so the user is still asked to save it. Closed
 // stops the timer before cancelling work and releasing the profile lease, so no recovery write
 // happens after the lease is gone. The status line shows the first 16 characters of the source
 // hash.
 splitter.DragCompleted+=(_,_)=>preferences.Changed();Loaded+=(_,_)=>{preferences.Load();if(!testing&&File.Exists(Recovery)&&ReviewInteraction.Show(this,CoverageAuditText.T("Recover the last local coverage project?"),CoverageAuditText.T("Recovery"),MessageBoxButton.YesNo)==MessageBoxResult.Yes)Safe(()=>{Apply(CoverageAudit.OpenProject(Recovery));dirty=true;});};PreviewKeyDown+=(_,e)=>{if(e.Key==Key.F1){Help();e.Handled=true;}};Closing+=(_,e)=>{if(!ApproveOwnerClose())e.Cancel=true;};Closed+=(_,_)=>{closed=true;recoveryTimer.Stop();cancellation?.Cancel();help?.Close();profileLease.Dispose();DesktopLanguage.Changed-=Translate;};recoveryTimer.Tick+=(_,_)=>RecoverableSave();recoveryTimer.Start();DesktopLanguage.Changed+=Translate;Translate();status.Text=$"Captured {source.Pages.Count} pages · {source.Sha256[..16]}… Choose a colour profile before measuring.";}
 /// <summary>
 /// Recovery always overwrites this one fixed file inside the profile.
 /// </summary>
 string Recovery=>Path.Combine(profile,"Recovery","active.coveragejob");
 /// <summary>
 /// The untranslated text is recorded as the button's key, which Translate and the self-check use.
 /// While busy, clicks are ignored unless allowBusy is set. The context menu item raises the same
 /// Click event, so it passes through the same gate and the same Safe wrapper.
 /// </summary>
 void Button(Panel panel,string text,Action action,bool allowBusy=false){var b=new Button{Content=CoverageAuditText.T(text),Margin=new Thickness(3),Padding=new Thickness(7),MinHeight=30,ToolTip=CoverageAuditText.T(text)};translated[b]=text;b.Click+=(_,_)=>{if(!busy||allowBusy)Safe(action);};var menu=new ContextMenu();var activate=new MenuItem{Header=CoverageAuditText.T(text)};activate.Click+=(_,_)=>b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));menu.Items.Add(activate);var help=new MenuItem{Header=CoverageAuditText.T("Help / F1")};help.Click+=(_,_)=>Help();menu.Items.Add(help);b.ContextMenu=menu;panel.Children.Add(b);}
 void Field(string key,TextBox box){var label=new TextBlock{Text=CoverageAuditText.T(key),Margin=new Thickness(3,8,3,3)};translated[label]=key;fields.Children.Add(label);box.ToolTip=CoverageAuditText.T(key);fields.Children.Add(SpeechDraft.WithButton(box,CoverageAuditText.T(key)));}
 void Check(string key,CheckBox box){translated[box]=key;box.Content=CoverageAuditText.T(key);box.ToolTip=CoverageAuditText.T(key);box.Margin=new Thickness(4);fields.Children.Add(box);}
 void Choose(TextBox box,string filter){var d=new Microsoft.Win32.OpenFileDialog{Filter=filter};if(d.ShowDialog(this)==true)box.Text=d.FileName;}
 /// <summary>
 /// Any exception from a button action becomes a status message instead of escaping the UI event.
 /// </summary>
 void Safe(Action action){try{action();}catch(Exception ex){status.Text=CoverageAuditText.T("Needs attention: ")+ex.Message;}}
 /// <summary>
 /// Filling fields from a project would fire this once per field; the applying flag skips those
 /// calls so Apply can call it once at the end.
 /// </summary>
 void Changed(){if(applying)return;dirty=true;report=null;results.ItemsSource=null;status.Text=CoverageAuditText.T("Settings changed. Measure again before exporting.");}
 /// <summary>
 /// Any parse failure is raised as IOException, which Run reports as a held measurement. Settings
 /// that have no field are taken from the last applied project; if none was applied, the defaults
 /// use 144 DPI.
 /// </summary>
 InkProofOptions Options(){if(!int.TryParse(dpi.Text,out var d)||!double.TryParse(tac.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var t))throw new IOException("Enter whole-number DPI and a finite TAC percentage using a decimal point.");return(baseOptions??new("","",1,144,true,false,1,300))with{EnginePath=engine.Text,CmykProfilePath=icc.Text,Dpi=d,TacThreshold=t,SimulateOverprint=overprint.IsChecked==true,UseEmbeddedOutputIntent=embedded.IsChecked==true};}
 /// <summary>
 /// Only bleed, minimum DPI and the font requirement come from fields; the other values come from
 /// the last applied project, or from a default with 3 mm bleed.
 /// </summary>
 PrintCheckOptions Checks(){if(!double.TryParse(bleed.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var b)||!double.TryParse(minimumDpi.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var m))throw new IOException("Enter finite bleed and image DPI using a decimal point.");return(baseChecks??new(3,true,0))with{Bleed=b,MinimumDpi=m,RequireEmbeddedFonts=fonts.IsChecked==true};}
 /// <summary>
 /// Throws when any field fails to parse, so undo, save and recovery all refuse while the settings
 /// text is invalid.
 /// </summary>
 CoverageAuditProject Snapshot()=>CoverageAudit.Project(source,Options(),Checks());
 /// <summary>
 /// The source is restored before any field changes, so a project that cannot be restored leaves
 /// the window as it was. The finally block clears applying even if a field assignment throws.
 /// </summary>
 void Apply(CoverageAuditProject p){var s=CoverageAudit.Source(p);applying=true;try{source=s;baseOptions=p.Render;baseChecks=p.Checks;engine.Text=p.Render.EnginePath;icc.Text=p.Render.CmykProfilePath;dpi.Text=p.Render.Dpi.ToString(CultureInfo.InvariantCulture);tac.Text=p.Render.TacThreshold.ToString(CultureInfo.InvariantCulture);bleed.Text=p.Checks.Bleed.ToString(CultureInfo.InvariantCulture);minimumDpi.Text=p.Checks.MinimumDpi.ToString(CultureInfo.InvariantCulture);overprint.IsChecked=p.Render.SimulateOverprint;embedded.IsChecked=p.Render.UseEmbeddedOutputIntent;fonts.IsChecked=p.Checks.RequireEmbeddedFonts;}finally{applying=false;}Changed();}
 /// <summary>
 /// Yes returns whatever Save returns, so cancelling the save picker also cancels the replacement.
 /// No discards the edits and deletes the recovery file, so the discarded work is not offered again
 /// on the next start.
 /// </summary>
 bool MayReplace(){if(testing||!dirty)return true;var r=ReviewInteraction.Show(this,CoverageAuditText.T("Save this coverage project before continuing? Yes saves, No discards, Cancel keeps editing."),CoverageAuditText.T("Unsaved project"),MessageBoxButton.YesNoCancel);if(r==MessageBoxResult.Cancel)return false;if(r==MessageBoxResult.Yes)return Save();dirty=false;if(File.Exists(Recovery))File.Delete(Recovery);return true;}
 /// <summary>
 /// A close during a run only requests cancellation and refuses, so the user closes again once Run
 /// has finished.
 /// </summary>
 internal bool ApproveOwnerClose(){if(busy){cancellation?.Cancel();status.Text=CoverageAuditText.T("Cancelling; close again when the operation stops.");return false;}return MayReplace();}
 /// <summary>
 /// The stack keeps the newest 12 snapshots; on a 13th push the oldest is dropped. Any new change
 /// clears redo.
 /// </summary>
 void Push(){undo.Add(Snapshot());if(undo.Count>12)undo.RemoveAt(0);redo.Clear();}
 /// <summary>
 /// The previous state is pushed before the source is replaced, so Undo can return to it. The
 /// recovery file is written at once rather than on the next timer tick.
 /// </summary>
 void ChangeSource(PdfJob next){if(!MayReplace())return;Push();source=next;Changed();status.Text=$"Captured {source.Pages.Count} pages · {source.Sha256[..16]}…";RecoverableSave();}
 /// <summary>
 /// The current state is snapshotted first, so invalid field text throws before either stack
 /// changes.
 /// </summary>
 void History(List<CoverageAuditProject> from,List<CoverageAuditProject> to){if(from.Count==0)return;to.Add(Snapshot());var p=from[^1];from.RemoveAt(from.Count-1);Apply(p);}
 /// <summary>
 /// The size limit is 32 × 1024 × 1024 = 33,554,432 bytes, and a larger file throws after opening,
 /// before the source changes.
 /// </summary>
 void ImportPdf(){var d=new Microsoft.Win32.OpenFileDialog{Filter="PDF document|*.pdf"};if(d.ShowDialog(this)!=true)return;var imported=PdfJob.Open(d.FileName);if(imported.ByteLength>32L*1024*1024)throw new IOException("Coverage accepts PDFs up to 32 MiB.");ChangeSource(imported);originals.Add(Path.GetFullPath(d.FileName));}
 /// <summary>
 /// Apply marks the project dirty, so the flag is cleared afterwards because the opened file now
 /// matches the window.
 /// </summary>
 void Open(){if(!MayReplace())return;var d=new Microsoft.Win32.OpenFileDialog{Filter="Editable coverage project|*.coveragejob"};if(d.ShowDialog(this)!=true)return;var p=CoverageAudit.OpenProject(d.FileName);Push();Apply(p);originals.Add(Path.GetFullPath(d.FileName));dirty=false;}
 /// <summary>
 /// Any existing file is refused, not only imported originals, so a save or export never overwrites
 /// anything.
 /// </summary>
 void Protect(string path){if(originals.Contains(Path.GetFullPath(path))||File.Exists(path))throw new IOException("Choose a new output filename; imported originals and existing outputs are retained.");}
 /// <summary>
 /// Returns false when the picker is dismissed; MayReplace relies on this.
 /// </summary>
 bool Save(){var d=new Microsoft.Win32.SaveFileDialog{Filter="Editable coverage project|*.coveragejob",FileName="Print-review.coveragejob",DefaultExt=".coveragejob"};if(d.ShowDialog(this)!=true)return false;Protect(d.FileName);CoverageAudit.SaveProject(d.FileName,Snapshot());dirty=false;status.Text=CoverageAuditText.T("Project saved; retained PDF and editable settings included.");return true;}
 /// <summary>
 /// Errors are written to the status line rather than thrown, because this runs from the timer
 /// tick, where no Safe wrapper applies.
 /// </summary>
 void RecoverableSave(){if(closed||busy||!dirty)return;try{CoverageAudit.SaveProject(Recovery,Snapshot());}catch(Exception ex){status.Text="Recovery could not save the current settings: "+ex.Message;}}
 /// <summary>
 /// The old report and grid are cleared before the run, so a failure or cancellation never leaves
 /// stale results behind. The work runs on a pool thread; Progress posts updates back to the UI
 /// thread. The finally block re-enables the fields and disposes the token whatever the outcome.
 /// </summary>
 internal async Task Run(){if(busy)return;busy=true;cancellation=new CancellationTokenSource();report=null;results.ItemsSource=null;fields.IsEnabled=false;progress.Value=0;try{var options=Options();var checks=Checks();var p=new Progress<int>(n=>{progress.Value=n;status.Text=$"{CoverageAuditText.T("Measuring completed pages")}: {n}%";});report=await Task.Run(()=>CoverageAudit.RunAsync(source,options,checks,cancellation.Token,p));RefreshRows();status.Text=$"100% · {report.Pages.Length} measured pages · {report.Preflight.Summary}. "+CoverageAuditText.T("Not a production approval.");}catch(OperationCanceledException){status.Text=CoverageAuditText.T("Cancelled; no partial report exported. Source retained.");}catch(Exception ex){status.Text=CoverageAuditText.T("Measurement held: ")+ex.Message;}finally{busy=false;fields.IsEnabled=true;cancellation.Dispose();cancellation=null;}}
 /// <summary>
 /// requireExport runs before the report check and again after the picker closes; if it throws, the
 /// export stops and Safe shows its message.
 /// </summary>
 void Export(string extension){requireExport();if(report==null)throw new IOException("Measure a complete retained report first.");var d=new Microsoft.Win32.SaveFileDialog{Filter=extension.ToUpperInvariant()+" report|*."+extension,FileName="Print-coverage."+extension};if(d.ShowDialog(this)!=true)return;Protect(d.FileName);requireExport();CoverageAudit.Export(d.FileName,report);status.Text=CoverageAuditText.T("Report saved. Use the coverage project to reopen editable work.");}
 /// <summary>
 /// Filter index 0 shows every row, index 1 drops Preflight rows, and index 2 keeps only Preflight
 /// and Scope rows. Each row is projected into named properties, which become the generated grid
 /// columns.
 /// </summary>
 void RefreshRows(){if(report==null){results.ItemsSource=null;return;}var all=CoverageAudit.Table(report).Rows.AsEnumerable();if(viewFilter.SelectedIndex==1)all=all.Where(r=>r[0]!="Preflight");else if(viewFilter.SelectedIndex==2)all=all.Where(r=>r[0]is"Preflight"or"Scope");results.ItemsSource=all.Select(r=>new{Kind=r[0],Page=r[1],Outcome=r[2],Name=r[3],Value=r[4],Units=r[5],Detail=r[6]}).ToArray();}
 /// <summary>
 /// Replacing ItemsSource resets the selection, so both indexes are saved first and restored. An
 /// example index of −1 becomes 0, and a filter index of −1 becomes 1, the measured coverage view.
 /// </summary>
 void Translate(){Title=CoverageAuditText.T("Print coverage and preflight");intro.Text=CoverageAuditText.T(CoverageAuditText.Intro[0]);int oldExample=examples.SelectedIndex;examples.ItemsSource=CoverageAudit.ExampleNames.Select(CoverageAuditText.T).ToArray();examples.SelectedIndex=Math.Max(0,oldExample);int old=viewFilter.SelectedIndex;viewFilter.ItemsSource=new[]{CoverageAuditText.T("All findings"),CoverageAuditText.T("Measured coverage"),CoverageAuditText.T("Preflight findings")};viewFilter.SelectedIndex=old<0?1:old;foreach(var p in translated){if(p.Key is ContentControl c)c.Content=CoverageAuditText.T(p.Value);else if(p.Key is TextBlock t)t.Text=CoverageAuditText.T(p.Value);}preferences?.Changed();}
 /// <summary>
 /// Only one help window exists at a time; a second request activates it, and closing it clears the
 /// reference so the next request opens a new one.
 /// </summary>
 void Help(){if(help!=null){help.Activate();return;}help=CoverageAuditText.Help(this);help.Closed+=(_,_)=>help=null;}
 /// <summary>
 /// Internal accessors that let the self-check read the report, status and operation and drive
 /// examples, options, export, help and snapshots directly.
 /// </summary>
 internal CoverageAuditReport? ReportForCheck=>report;internal string StatusForCheck=>status.Text;internal Task OperationForCheck=>operation;internal void ExampleForCheck(int index){examples.SelectedIndex=index;ChangeSource(CoverageAudit.Example(index));}internal void OptionsForCheck(InkProofOptions o)=>Apply(CoverageAudit.Project(source,o,Checks()));internal void ExportForCheck()=>Export("csv");internal void HelpForCheck()=>Help();internal CoverageAuditProject SnapshotForCheck=>Snapshot();}
