/*
 * Hosts a two-mode review window around an in-memory PDF snapshot. Compression mode analyses
 * images, builds a smaller candidate through worker helpers and renders matching pages side by
 * side; integrity mode runs an inspection and lists its findings. Every source or option change
 * passes through Adopt, Restore or OptionChanged into Invalidate, which bumps the revision, draft
 * and preview counters so work started earlier discards its result when it returns. Long
 * operations run through WorkAsync, which disables the registered controls and owns the
 * cancellation source. A timer writes a recovery draft while the review is dirty, and saving or
 * opening a project deletes it.
 */
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Workflow;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RenraVik.App;
using Control = System.Windows.Controls.Control;
internal sealed class PdfQualityWindow:Window{
    /// <summary>
    /// Tooltip keys per element, kept untranslated so TranslateExtras can apply the current
    /// language again.
    /// </summary>
    private readonly Dictionary<FrameworkElement,string> tips=new();
    /// <summary>
    /// Caption keys gathered once by InitializeExtras. Translating from these keys, not from the
    /// text on screen, keeps an already translated caption from being translated again.
    /// </summary>
    private readonly Dictionary<FrameworkElement,string> captions=new();
    /// <summary>
    /// Full paths that sources or projects were read from; ProtectOutput refuses them as output
    /// targets. The comparison ignores case.
    /// </summary>
    private readonly HashSet<string> protectedPaths=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Drives SaveDraftAsync every eight seconds; that method returns early when there is nothing
    /// to write.
    /// </summary>
    private readonly DispatcherTimer draftTimer=new(){Interval=TimeSpan.FromSeconds(8)};
    /// <summary>
    /// State as it stood after the last accepted change. OptionChanged pushes this onto undo
    /// because the fields already hold the new value when their change event fires.
    /// </summary>
    private State lastState;
    private TextBox helpText;
    private string draftPath="";
    internal string RecoveryPath=>draftPath;
    /// <summary>
    /// Bumped by Invalidate, DiscardRecovery and closing. SaveDraftAsync compares it before moving
    /// its finished file into place, so a write that started before any of these is dropped.
    /// </summary>
    private int draftGeneration;
    /// <summary>
    /// writingDraft keeps timer ticks from overlapping a running write; closed makes late async
    /// continuations do nothing.
    /// </summary>
    private bool writingDraft,closed;
    private readonly bool integrity;
    private readonly Func<PdfJob> capture;
    /// <summary>
    /// Renders one zero-based page of a job to a bitmap; used for both the original and the
    /// reviewed preview.
    /// </summary>
    private readonly Func<PdfJob,int,Task<BitmapSource>> render;
    private readonly Action settings;
    private readonly ComboBox examples=new(){Width=280};
    private readonly ComboBox pages=new(){Width=85};
    private readonly TextBox scale=new(){Text="50",Width=65};
    private readonly TextBox quality=new(){Text="80",Width=65};
    private readonly CheckBox keepLarger=new(){Content="Allow a larger prepared copy"};
    private readonly TextBlock purpose=new(){TextWrapping=TextWrapping.Wrap};
    private readonly TextBlock summary=new(){TextWrapping=TextWrapping.Wrap};
    private readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap};
    private readonly DataGrid table=new(){IsReadOnly=true,AutoGenerateColumns=true,CanUserAddRows=false};
    private readonly ProgressBar progress=new(){Height=8,Minimum=0,Maximum=100};
    private readonly Image before=new(){Stretch=Stretch.Uniform};
    private readonly Image after=new(){Stretch=Stretch.Uniform};
    /// <summary>
    /// Each button paired with its untranslated caption key, so Translate can relabel it and
    /// WorkAsync can disable all of them.
    /// </summary>
    private readonly List<(Button,string)> buttons=new();
    private readonly List<Control> editors=new();
    /// <summary>
    /// Whole review states. Undo keeps at most five entries and at most 128 MiB of source bytes in
    /// total, dropping the oldest first.
    /// </summary>
    private readonly List<State> undo=new();
    private readonly List<State> redo=new();
    private byte[]? source;
    /// <summary>
    /// Parsed job for the source, set only by a successful preparation and cleared whenever the
    /// source changes; previews need it.
    /// </summary>
    private PdfJob? sourceJob;
    private CompressionResult? prepared;
    private IntegrityReport? report;
    private Window? help;
    private CancellationTokenSource? cancel;
    /// <summary>
    /// setting is raised while the code itself writes into inputs, so their change handlers neither
    /// record undo steps nor invalidate results.
    /// </summary>
    private bool busy,dirty,setting;
    /// <summary>
    /// revision lets PrepareAsync tell that its results belong to an older review;
    /// previewGeneration lets only the newest page render be shown.
    /// </summary>
    private int revision,previewGeneration;
    private string sourceName="";
    /// <summary>
    /// True when any command-line argument starts with "--verify"; it suppresses the recovery
    /// prompt and the unsaved-review question.
    /// </summary>
    private readonly bool testing=Environment.GetCommandLineArgs().Any(x=>x.StartsWith("--verify"));
    /// <summary>
    /// Runs after the controls exist but before the first Translate, so the captions collected here
    /// are still the untranslated keys. The two modes use different draft file names, and
    /// RestoreDraft also rejects a draft from the other mode.
    /// </summary>
    private void InitializeExtras(string folder){
        draftPath=Path.Combine(folder??Path.Combine(ProductContext.DataRoot,"PdfQuality"),integrity?"integrity-recovery.json":"compression-recovery.json");
        foreach(var element in Walk(this)){
            // Only captions that are plain strings are recorded; content that is another element
            // is reached as a child instead.
            var text=element switch{TextBlock b=>b.Text,HeaderedContentControl h=>h.Header as string,HeaderedItemsControl h=>h.Header as string,ContentControl c=>c.Content as string,_=>null};
            if(!string.IsNullOrEmpty(text))captions[element]=text;
        }
        // A context menu is not part of the window's tree, so its items are recorded separately.
        foreach(var item in(table.ContextMenu.Items).OfType<MenuItem>())captions[item]=item.Header.ToString()!;
        // From here on, columns are defined explicitly, one per row property. The bound property
        // name doubles as the translation key for the header.
        table.AutoGenerateColumns=false;
        // The free-text columns Detail, NextAction and Reason get a 220-pixel minimum width, the
        // others 80.
        foreach(var property in integrity?new[]{"Outcome","Area","Page","Detail","NextAction"}:new[]{"Number","FirstPage","Width","Height","EncodedBytes","Supported","Reason"})table.Columns.Add(new DataGridTextColumn{Header=T(property),Binding=new System.Windows.Data.Binding(property),MinWidth=property=="Detail"||property=="NextAction"||property=="Reason"?220:80,Width=DataGridLength.Auto});
        // A right click first selects the row under the pointer, so the copy command acts on that
        // row rather than on an earlier selection.
        table.PreviewMouseRightButtonDown+=(_,e)=>{
            DependencyObject? source=e.OriginalSource as DependencyObject;
            while(source!=null&&source is not DataGridRow)source=VisualTreeHelper.GetParent(source);
            if(source is DataGridRow row){if(!row.IsSelected)table.SelectedItem=row.Item;row.Focus();}
        };
        // lastState starts as the initial review so the first edit has a state to push onto undo.
        lastState=Snapshot();draftTimer.Tick+=async(_,_)=>await SaveDraftAsync();draftTimer.Start();
        // The recovery question waits until the window is loaded. Cancel, or a failed restore,
        // stops the timer, so the draft file is not overwritten by the current review.
        Loaded+=(_,_)=>{if(!testing&&File.Exists(draftPath)){var r=SharedDesktop.ReviewInteraction.Show(this,T("Restore saved draft? Yes restores it; No discards it; Cancel leaves it for later."),T("Recovery"),MessageBoxButton.YesNoCancel);try{if(r==MessageBoxResult.Yes)RestoreDraft();else if(r==MessageBoxResult.No)DiscardRecovery();else draftTimer.Stop();}catch(Exception ex){status.Text=T("Needs attention: ")+T(ex.Message);draftTimer.Stop();}}};
    }
    /// <summary>
    /// Yields an element, then its visual descendants depth first. Where an element has no visual
    /// children yet, as before the window is loaded and templated, it falls back to the logical
    /// children, so controls built in code are still reached.
    /// </summary>
    private static IEnumerable<FrameworkElement> Walk(DependencyObject root){if(root is FrameworkElement element)yield return element;for(var i=0;i<VisualTreeHelper.GetChildrenCount(root);i++)foreach(var child in Walk(VisualTreeHelper.GetChild(root,i)))yield return child;if(root is FrameworkElement tree&&VisualTreeHelper.GetChildrenCount(root)==0)foreach(var child in LogicalTreeHelper.GetChildren(tree).OfType<DependencyObject>())foreach(var item in Walk(child))yield return item;}
    private void TranslateExtras(){
        // Existing is given the status text already on screen, so the current message survives a
        // language change.
        status.Text=PdfQualityText.Existing(status.Text);
        // The summary is rebuilt, not translated: Describe while there are no results,
        // ResultSummary once there are.
        if(prepared==null&&report==null)Describe();else ResultSummary();
        foreach(var pair in captions){var element=pair.Key;var caption=pair.Value;switch(element){case TextBlock b:b.Text=T(caption);break;case HeaderedContentControl h:h.Header=T(caption);break;case HeaderedItemsControl h:h.Header=T(caption);break;case ContentControl c:c.Content=T(caption);break;}}
        foreach(var pair in tips)pair.Key.ToolTip=T(pair.Value);
        // Headers are translated from the binding path, the same key used when the columns were
        // built.
        foreach(var column in table.Columns)if(column is DataGridBoundColumn bound&&bound.Binding is System.Windows.Data.Binding binding)column.Header=T(binding.Path.Path);
        // helpText and help are null once the help window has closed, so it is then skipped.
        if(help!=null){help.Title=T("Help / F1");if(helpText!=null)helpText.Text=HelpBody();}
    }
    /// <summary>
    /// Integrity counts findings by the exact Outcome strings "Error", "Warning" and "Not checked";
    /// any other value is left out of the totals. Compression shows both the planning estimate and
    /// the measured sizes.
    /// </summary>
    private void ResultSummary(){
        if(report!=null)summary.Text=string.Format(T("{0} errors; {1} warnings; {2} not checked. This is a bounded structural inspection, not PDF certification or an antivirus scan."),report.Findings.Count(x=>x.Outcome=="Error"),report.Findings.Count(x=>x.Outcome=="Warning"),report.Findings.Count(x=>x.Outcome=="Not checked"))+"\nSHA-256: "+report.SourceSha256;
        else if(prepared!=null)summary.Text=string.Format(T("Source {0:N0} bytes; planning estimate {1:N0} bytes."),prepared.Analysis.SourceBytes,prepared.Analysis.EstimatedBytes)+"\n"+string.Format(T("Measured candidate {0:N0} bytes; retained result {1:N0} bytes."),prepared.CandidateBytes,prepared.Document.ByteLength)+"\n"+prepared.Notice;
    }
    private string HelpBody()=>T(integrity?"Integrity purpose":"Compression purpose")+"\n\n"+T(integrity?"Integrity scenarios":"Compression scenarios")+"\n\n"+PdfQualityText.Limits(integrity)+"\n\n"+T("Machine-assisted translations; native linguistic review pending.");
    /// <summary>
    /// The state before the edit goes onto undo and redo is cleared. Example: three undo states
    /// with 50 MiB sources total 150 MiB, over 128 MiB, so the oldest is removed and 100 MiB
    /// remains. States sharing one array each count toward the total.
    /// </summary>
    private void OptionChanged(){if(setting)return;if(lastState!=null){undo.Add(lastState);while(undo.Count>5||undo.Sum(s=>s.Source?.LongLength??0)>128*1024*1024)undo.RemoveAt(0);redo.Clear();}Invalidate();lastState=Snapshot();Describe();}
    /// <summary>
    /// Refuses every path that already exists, so nothing is ever overwritten, and every path
    /// recorded in protectedPaths.
    /// </summary>
    internal void ProtectOutput(string path){if(File.Exists(path)||protectedPaths.Contains(Path.GetFullPath(path)))throw new IOException(T("Original source paths are protected. Choose a new output filename."));}
    /// <summary>
    /// Does nothing while closed, busy, mid-write, unchanged since the last save, or without a
    /// source. On failure the message goes to the status line; the pending file is always removed
    /// and writingDraft cleared.
    /// </summary>
    internal async Task SaveDraftAsync(){
        if(closed||busy||writingDraft||!dirty||source==null)return;
        // If Invalidate or DiscardRecovery bumps the generation during the background write, the
        // finished file is thrown away instead of replacing the draft.
        var generation=draftGeneration;
        var data=new Draft(1,integrity,Snapshot(),protectedPaths.ToArray());
        // Each write goes to its own uniquely named pending file and replaces the draft only when
        // complete, so an interrupted write never leaves a half-written draft in place.
        var pending=draftPath+"."+Guid.NewGuid().ToString("N")+".pending";
        writingDraft=true;
        // CreateNew fails rather than reuse an existing file, and Flush(true) forces the data to
        // disk before the move.
        try{await Task.Run(()=>{Directory.CreateDirectory(Path.GetDirectoryName(draftPath)!);using var stream=new FileStream(pending,FileMode.CreateNew,FileAccess.Write,FileShare.None);JsonSerializer.Serialize(stream,data);stream.Flush(true);});if(closed||generation!=draftGeneration)return;File.Move(pending,draftPath,true);}
        catch(Exception ex){if(!closed)status.Text=T("Needs attention: ")+T(ex.Message);}
        finally{try{if(File.Exists(pending))File.Delete(pending);}catch(IOException){}writingDraft=false;}
    }
    /// <summary>
    /// The 92 MiB file limit leaves room for a 64 MiB source, which JSON encodes as base64 of about
    /// 85.3 MiB, plus the other fields.
    /// </summary>
    internal void RestoreDraft(){
        if(new FileInfo(draftPath).Length>92L*1024*1024)throw new IOException("Recovery draft exceeds its size limit.");
        var draft=JsonSerializer.Deserialize<Draft>(File.ReadAllBytes(draftPath))??throw new IOException("Invalid recovery draft.");
        // Rejects another format version or mode, missing fields, a source over 64 MiB, scale or
        // quality text over 100 characters, a name over 4096, or more than 500 paths.
        if(draft.Version!=1||draft.Integrity!=integrity||draft.Review==null||draft.Review.Source==null||draft.Review.Source.Length>64*1024*1024||draft.Review.Scale==null||draft.Review.Scale.Length>100||draft.Review.Quality==null||draft.Review.Quality.Length>100||draft.Review.Name==null||draft.Review.Name.Length>4096||draft.Sources==null||draft.Sources.Length>500)throw new IOException("Invalid recovery draft.");
        // Paths are normalised before any state changes, so a path GetFullPath rejects throws
        // while the window is still untouched.
        var restored=draft.Sources.Select(Path.GetFullPath).ToArray();
        // The current review becomes an undo step. Restore goes through Invalidate, so the
        // restored review counts as unsaved and the timer rewrites the draft.
        Remember();Restore(draft.Review);foreach(var path in restored)protectedPaths.Add(path);
    }
    /// <summary>
    /// Bumping the generation first keeps a draft write already in progress from recreating the
    /// file just deleted.
    /// </summary>
    internal void DiscardRecovery(){draftGeneration++;if(File.Exists(draftPath))File.Delete(draftPath);}
    /// <summary>
    /// Rendered is true only when both previews hold an image; Failure carries the last error
    /// message from a button, a work run or a preview.
    /// </summary>
    internal bool Rendered=>before.Source!=null&&after.Source!=null;internal CompressionResult? Prepared=>prepared;internal IntegrityReport? Report=>report;internal string? Failure{get;private set;}
    /// <summary>
    /// Recovery file layout: format version, mode, the review state and the protected source paths.
    /// </summary>
    private sealed record Draft(int Version,bool Integrity,State Review,string[] Sources);
    /// <summary>
    /// Source holds the same array as the window at snapshot time, not a copy; Scale and Quality
    /// are the raw field text.
    /// </summary>
    private sealed record State(byte[]? Source,string Name,string Scale,string Quality,bool Larger);
    /// <summary>
    /// Builds the layout in code: a scrolling top area with commands, options, summary and
    /// progress, a status line at the bottom, and tabs filling the rest. Only compression mode gets
    /// the option fields, the save command and the before/after tab.
    /// </summary>
    internal PdfQualityWindow(Window owner,bool integrity,Func<PdfJob> capture,Func<PdfJob,int,Task<BitmapSource>> render,Action settings,string? recoveryFolder=null){
        Owner=owner;this.integrity=integrity;this.capture=capture;this.render=render;this.settings=settings;Width=1180;Height=850;MinWidth=820;MinHeight=620;Background=Brushes.White;
        var root=new DockPanel{Margin=new Thickness(12)};Content=root;
        var top=new StackPanel();var topScroll=new ScrollViewer{Content=top,MaxHeight=275,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};DockPanel.SetDock(topScroll,Dock.Top);root.Children.Add(topScroll);
        var menu=new Menu{Items={SharedDesktop.DesktopLanguage.Menu(this)}};top.Children.Add(menu);
        top.Children.Add(purpose);
        var choices=new WrapPanel();top.Children.Add(choices);
        choices.Children.Add(examples);editors.Add(examples);Hint(examples,"Choose a substantial synthetic example. Replacing an unsaved review asks first; opening never starts a trial.");
        // Passes remember as true, so Adopt asks before replacing an unsaved review and records
        // the undo step itself.
        Button(choices,"Capture current PDF",()=>Adopt(capture().SourceBytes(),"Current PDF",true));
        Button(choices,"Open PDF…",OpenPdf);
        Button(choices,"Open review project…",OpenProject);
        Button(choices,"Save review project…",SaveProject);
        Button(choices,"Undo",Undo);Button(choices,"Redo",Redo);
        var controls=new WrapPanel();top.Children.Add(controls);
        if(!integrity){
            controls.Children.Add(new TextBlock{Text="Pixel dimensions (%)",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4)});
            controls.Children.Add(scale);
            controls.Children.Add(new TextBlock{Text="JPEG quality",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4)});
            controls.Children.Add(quality);
            controls.Children.Add(keepLarger);
            editors.AddRange(new Control[]{scale,quality,keepLarger});
            Hint(scale,"10–100 percent of original image width and height. This reduces raster detail; physical page and image placement sizes stay unchanged.");
            Hint(quality,"JPEG quality 40–95; recompression is lossy even at the same dimensions. Review fine detail before publishing.");
            Hint(keepLarger,"Normally the original is retained if the whole prepared PDF is not smaller. Enable only to review a deliberate larger copy.");
            // The lambda returns PrepareAsync's task unawaited, so its errors are reported inside
            // WorkAsync, not by the button's catch.
            Button(controls,"Prepare compressed copy",()=>PrepareAsync());
            Button(controls,"Save reviewed PDF…",SavePdf);
        }else Button(controls,"Inspect PDF",()=>PrepareAsync());
        Button(controls,"Export report CSV…",()=>ExportReport(false));Button(controls,"Export report Excel…",()=>ExportReport(true));
        var utilities=new WrapPanel();top.Children.Add(utilities);
        Button(utilities,"Desktop settings…",settings);Button(utilities,"Help / F1",ShowHelp);
        Button(utilities,"If it only did…",()=>SharedDesktop.DesktopFeedback.Show(this,ProductContext.Name,ProductContext.Version,Path.Combine(ProductContext.DataRoot,"Feedback")));
        // Built directly rather than through Button, so it is not in buttons and stays enabled
        // while WorkAsync disables the others. InitializeExtras still collects its caption for
        // translation.
        var cancelButton=new Button{Content="Cancel operation",Padding=new Thickness(10,5,10,5),Margin=new Thickness(3)};
        cancelButton.Click+=(_,_)=>cancel?.Cancel();utilities.Children.Add(cancelButton);Hint(cancelButton,"Stop the current helper and discard partial results. Original files stay unchanged.");
        // The status line is docked before the tabs are added because a DockPanel gives its last
        // child the remaining space.
        top.Children.Add(summary);top.Children.Add(progress);DockPanel.SetDock(status,Dock.Bottom);root.Children.Add(status);
        var tabs=new TabControl();root.Children.Add(tabs);
        tabs.Items.Add(new TabItem{Header=integrity?"Inspection findings":"Image analysis",Content=table});
        if(!integrity){
            var visual=new DockPanel();var pager=new WrapPanel();DockPanel.SetDock(pager,Dock.Top);visual.Children.Add(pager);
            pager.Children.Add(new TextBlock{Text="Page",Margin=new Thickness(4)});pager.Children.Add(pages);
            var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition());visual.Children.Add(grid);
            var leftPanel=new DockPanel();var rightPanel=new DockPanel();
            var originalHeader=new TextBlock{Text="Original"};var reviewedHeader=new TextBlock{Text="Reviewed copy"};
            DockPanel.SetDock(originalHeader,Dock.Top);DockPanel.SetDock(reviewedHeader,Dock.Top);
            leftPanel.Children.Add(originalHeader);leftPanel.Children.Add(before);
            rightPanel.Children.Add(reviewedHeader);rightPanel.Children.Add(after);
            Grid.SetColumn(rightPanel,1);grid.Children.Add(leftPanel);grid.Children.Add(rightPanel);
            tabs.Items.Add(new TabItem{Header="Before / after",Content=visual});
            // Changing the page re-renders both previews; PreviewAsync ignores selections made
            // while setting is raised.
            pages.SelectionChanged+=async(_,_)=>await PreviewAsync();
        }
        // Index 0 is the placeholder, so selected index 1 loads example 0. Ignored while Translate
        // rebuilds the list, during work, or when the user keeps the current review.
        examples.SelectionChanged+=async(_,_)=>{if(setting||examples.SelectedIndex<1||busy)return;var index=examples.SelectedIndex-1;try{if(!MayReplace())return;}catch(Exception ex){Attention(ex);return;}await LoadExampleAsync(index);};
        // Checked and Unchecked are both handled because a CheckBox raises a separate event for
        // each direction.
        scale.TextChanged+=(_,_)=>OptionChanged();quality.TextChanged+=(_,_)=>OptionChanged();keepLarger.Checked+=(_,_)=>OptionChanged();keepLarger.Unchecked+=(_,_)=>OptionChanged();
        // Copies the selected row to the clipboard as JSON of its public properties.
        var menuItem=new ContextMenu();var copy=new MenuItem{Header="Copy selected report row"};copy.Click+=(_,_)=>{if(table.SelectedItem!=null)Clipboard.SetText(JsonSerializer.Serialize(table.SelectedItem));};menuItem.Items.Add(copy);
        var helpItem=new MenuItem{Header="How to interpret / Help"};helpItem.Click+=(_,_)=>ShowHelp();menuItem.Items.Add(helpItem);table.ContextMenu=menuItem;Hint(table,"Read each finding and next action; right-click to copy the selected row. Reports do not certify malware, PDF/A, PDF/X or a physical printer.");
        PreviewKeyDown+=(_,e)=>{if(e.Key==Key.F1){ShowHelp();e.Handled=true;}};
        // Gives the close guard the unsaved-review question in closing mode, a busy test, and a
        // callback that requests cancellation and asks the user to close again.
        SharedDesktop.ReviewInteraction.InstallClose(this,()=>{try{return MayReplace(true);}catch(Exception ex){Attention(ex);return false;}},()=>busy,()=>{cancel?.Cancel();status.Text=T("Cancellation requested. Close again when the operation finishes.");});
        // Bumping both generations makes any pending preview or draft write drop its result.
        // Removing the language handler stops it being called for a closed window.
        Closed+=(_,_)=>{closed=true;previewGeneration++;draftGeneration++;draftTimer.Stop();cancel?.Cancel();help?.Close();SharedDesktop.DesktopLanguage.Changed-=Translate;};
        // Order matters: captions must be collected after the layout exists and before Translate
        // replaces the keys with translated text.
        SharedDesktop.DesktopLanguage.Changed+=Translate;InitializeExtras(recoveryFolder);Translate();
    }
    /// <summary>
    /// Tooltips also show on disabled controls, so they stay readable while work has the buttons
    /// disabled.
    /// </summary>
    private void Hint(FrameworkElement element,string text){tips[element]=text;element.ToolTip=T(text);ToolTipService.SetShowOnDisabled(element,true);}
    /// <summary>
    /// Any exception from the action becomes Failure and a status message, so a rejected input
    /// never escapes the click.
    /// </summary>
    private void Button(Panel parent,string key,Action action){var button=new Button{Content=key,Margin=new Thickness(3),Padding=new Thickness(9,5,9,5)};Hint(button,PdfQualityText.Hint(key));button.Click+=(_,_)=>{try{action();}catch(Exception ex){Attention(ex);}};buttons.Add((button,key));parent.Children.Add(button);}
    /// <summary>A rejected input or failed step becomes Failure and a status message.</summary>
    private void Attention(Exception ex){Failure=ex.Message;status.Text=T("Needs attention: ")+T(ex.Message);}
    private string T(string key)=>PdfQualityText.Get(key,SharedDesktop.DesktopLanguage.Language);
    private void Translate(){
        Title=T(integrity?"PDF integrity checker":"PDF compression adviser");purpose.Text=T(integrity?"Integrity purpose":"Compression purpose");
        foreach(var button in buttons)button.Item1.Content=T(button.Item2);
        var sampleIndex=examples.SelectedIndex;
        // Replacing ItemsSource resets the selection, so the old index is restored under setting
        // to keep the handler from loading an example; no selection (-1) becomes the placeholder.
        setting=true;examples.ItemsSource=new[]{T("Select example…"),T("Six-page illustrated club newsletter"),T("Eight-page garden survey scans"),T(integrity?"Damaged twelve-page copy":"Twelve-page equipment reference pack")};examples.SelectedIndex=Math.Max(0,sampleIndex);setting=false;
        TranslateExtras();
    }
    /// <summary>
    /// Yes runs SaveProject and allows the change only if saving cleared dirty, so dismissing the
    /// save dialog keeps the review. No while closing also deletes the recovery draft.
    /// </summary>
    private bool MayReplace(bool closing=false){if(!dirty||testing)return true;var answer=SharedDesktop.ReviewInteraction.Show(this,T("Save before replacing or closing? Yes opens Save; No discards this review; Cancel keeps editing."),T("Unsaved review"),MessageBoxButton.YesNoCancel);if(answer==MessageBoxResult.Cancel)return false;if(answer==MessageBoxResult.Yes){SaveProject();return!dirty;}if(closing){DiscardRecovery();dirty=false;}return true;}
    private State Snapshot()=>new(source,sourceName,scale.Text,quality.Text,keepLarger.IsChecked==true);
    /// <summary>
    /// Same limits as in OptionChanged; redo is emptied because a new branch of history starts.
    /// </summary>
    private void Remember(){undo.Add(Snapshot());while(undo.Count>5||undo.Sum(s=>s.Source?.LongLength??0)>128*1024*1024)undo.RemoveAt(0);redo.Clear();}
    /// <summary>
    /// Fields are written under setting so their handlers stay quiet, then Invalidate runs once for
    /// the whole change. sourceJob is dropped because it belonged to the previous source.
    /// </summary>
    private void Restore(State state){source=state.Source;sourceName=state.Name;setting=true;scale.Text=state.Scale;quality.Text=state.Quality;keepLarger.IsChecked=state.Larger;setting=false;sourceJob=null;Invalidate();Describe();lastState=Snapshot();}
    /// <summary>
    /// The present state moves to redo before the newest undo state is restored, so Redo returns
    /// exactly here; Redo mirrors this.
    /// </summary>
    private void Undo(){if(busy||undo.Count==0)return;redo.Add(Snapshot());var state=undo[^1];undo.RemoveAt(undo.Count-1);Restore(state);}
    private void Redo(){if(busy||redo.Count==0)return;undo.Add(Snapshot());var state=redo[^1];redo.RemoveAt(redo.Count-1);Restore(state);}
    /// <summary>
    /// Runs one long operation at a time; a call while busy returns without doing anything.
    /// </summary>
    private async Task WorkAsync(Func<CancellationToken,Task> action){
        if(busy)return;busy=true;Failure=null;cancel=new CancellationTokenSource();
        foreach(var button in buttons)button.Item1.IsEnabled=false;foreach(var editor in editors)editor.IsEnabled=false;
        progress.IsIndeterminate=true;
        status.Text=T("Preparing / inspecting in a bounded helper. Exact total is not yet known; Cancel stops partial work.");
        // The token check after the action treats a cancel requested at the very end as a
        // cancellation. Cancellation clears all results; other errors set Failure and the status.
        // The finally re-enables the controls and disposes the token source on every path.
        try{await action(cancel.Token);cancel.Token.ThrowIfCancellationRequested();}
        catch(OperationCanceledException){prepared=null;report=null;table.ItemsSource=null;before.Source=null;after.Source=null;status.Text=T("Cancelled. Original data and previously saved files are unchanged.");}
        catch(Exception ex){Attention(ex);return;}
        finally{progress.IsIndeterminate=false;busy=false;cancel.Dispose();cancel=null;foreach(var button in buttons)button.Item1.IsEnabled=true;foreach(var editor in editors)editor.IsEnabled=true;}
    }
    private void Invalidate(){
        if(setting)return;
        // revision invalidates preparation results, draftGeneration pending recovery writes,
        // previewGeneration pending page renders.
        revision++;draftGeneration++;previewGeneration++;
        dirty=true;
        prepared=null;report=null;before.Source=null;after.Source=null;table.ItemsSource=null;pages.ItemsSource=null;progress.Value=0;status.Text=T("Review changed. Prepare or inspect again before exporting results.");
    }
    private void Describe()=>summary.Text=source==null?T("Choose an example, open a PDF or capture the current document."):string.Format(T("{0} · {1:N0} bytes · originals retained · review revision {2}"),sourceName,source.Length,revision);
    /// <summary>
    /// The 64 MiB limit is checked before anything changes. With remember false, the caller has
    /// already asked and recorded the undo step as needed.
    /// </summary>
    internal void Adopt(byte[] bytes,string name,bool remember){
        if(bytes.LongLength>64L*1024*1024)throw new LayoutException("Use a source of at most 64 MiB.");if(remember&&!MayReplace())return;
        // The clone keeps the stored source independent of the caller's array.
        if(remember)Remember();source=(byte[])bytes.Clone();sourceName=name;sourceJob=null;Invalidate();Describe();lastState=Snapshot();
    }
    /// <summary>
    /// Builds the example on a worker thread inside WorkAsync. In integrity mode example 2 is cut
    /// to its first 256 bytes and labelled as truncated, giving the inspection a damaged file to
    /// report on.
    /// </summary>
    internal async Task LoadExampleAsync(int index)=>await WorkAsync(async token=>{var job=await Task.Run(()=>PdfQualityExamples.Create(index),token);token.ThrowIfCancellationRequested();Remember();var bytes=job.SourceBytes();if(integrity&&index==2)bytes=bytes[..Math.Min(bytes.Length,256)];Adopt(bytes,PdfQualityExamples.Names[index]+(integrity&&index==2?" — deliberately truncated":""),false);await Task.CompletedTask;});
    /// <summary>
    /// The file length is checked before reading, so an oversized file is never loaded. The path is
    /// protected only after adoption succeeds.
    /// </summary>
    private void OpenPdf(){if(!MayReplace())return;var dialog=new OpenFileDialog{Filter="PDF document|*.pdf",CheckFileExists=true};if(dialog.ShowDialog(this)!=true)return;if(new FileInfo(dialog.FileName).Length>64L*1024*1024)throw new LayoutException("Use a source of at most 64 MiB.");var bytes=File.ReadAllBytes(dialog.FileName);Remember();Adopt(bytes,Path.GetFileName(dialog.FileName),false);protectedPaths.Add(Path.GetFullPath(dialog.FileName));}
    /// <summary>
    /// Non-numeric text throws here; the numeric ranges are left to PdfCompression.Validate.
    /// </summary>
    private CompressionOptions Options(){
        if(!int.TryParse(scale.Text,out var percent)||!int.TryParse(quality.Text,out var jpeg))throw new LayoutException("Enter whole-number pixel scale and JPEG quality.");var options=new CompressionOptions(percent,jpeg,keepLarger.IsChecked==true);PdfCompression.Validate(options);return options;
    }
    /// <summary>
    /// Captures the revision and source array first. After each long await, a different revision
    /// means the results describe an older review, and they are discarded by throwing.
    /// </summary>
    internal async Task PrepareAsync(){
        if(busy)return;if(source==null){status.Text=T("Choose a PDF first.");return;}
        // Bumping previewGeneration keeps a render still running from filling the just-cleared
        // images.
        prepared=null;report=null;previewGeneration++;before.Source=null;after.Source=null;
        var expected=revision;var bytes=source;
        await WorkAsync(async token=>{
            if(integrity){var found=await PdfIntegrityWorker.InspectAsync(bytes,token);token.ThrowIfCancellationRequested();if(revision!=expected)throw new LayoutException("Source changed; inspect again.");report=found;table.ItemsSource=found.Findings;summary.Text=found.Summary+"\nSource SHA-256: "+found.SourceSha256;return;}
            // The asset table and planning estimate appear before the slower preparation starts.
            var options=Options();var job=await Task.Run(()=>PdfJob.FromBytes(bytes,"Compression-source.pdf"),token);var analysis=await Task.Run(()=>PdfCompression.Analyse(job,options,token),token);
            table.ItemsSource=analysis.Assets;summary.Text=$"Source {analysis.SourceBytes:N0} bytes; planning estimate {analysis.EstimatedBytes:N0} bytes. {analysis.EstimateNotice}";
            var result=await PdfCompressionWorker.PrepareAsync(job,options,token);
            token.ThrowIfCancellationRequested();if(revision!=expected)throw new LayoutException("Source changed; prepare again.");
            sourceJob=job;prepared=result;summary.Text+=$"\nMeasured candidate {result.CandidateBytes:N0} bytes; retained result {result.Document.ByteLength:N0} bytes. {result.Notice}";
            // The page list is filled under setting so the selection handler starts no render of
            // its own; the first page is then previewed here. Pages are listed 1-based.
            setting=true;pages.ItemsSource=Enumerable.Range(1,job.Pages.Count).ToArray();pages.SelectedIndex=0;setting=false;await PreviewAsync();token.ThrowIfCancellationRequested();if(revision!=expected)throw new LayoutException("Source changed; prepare again.");
            // Replaces the summary built up step by step with its translated form.
            ResultSummary();
            progress.IsIndeterminate=false;progress.Value=100;
            // A preview failure sets Failure without throwing, and its message then stays in the
            // status instead of the completion note.
            if(Failure==null)status.Text=T("Review completed. Original files are unchanged; choose the output deliberately.");});
    }
    /// <summary>
    /// Renders the selected page, shown 1-based and passed 0-based, from the original job and the
    /// prepared document. The images are dropped if the window closed, a newer render started, or
    /// the prepared document's SHA-256 changed meanwhile.
    /// </summary>
    private async Task PreviewAsync(){if(setting||sourceJob==null||prepared==null||pages.SelectedItem is not int page)return;var generation=++previewGeneration;var job=sourceJob;var result=prepared.Document;try{var original=await render(job,page-1);var reviewed=await render(result,page-1);if(closed||generation!=previewGeneration||prepared?.Document.Sha256!=result.Sha256)return;before.Source=original;after.Source=reviewed;}catch(Exception ex){Failure=ex.Message;status.Text=T("PDF prepared, but preview unavailable: ")+ex.Message+T(" Save a reviewed copy and inspect it in your PDF viewer.");}}
    /// <summary>
    /// The overwrite prompt is off because ProtectOutput refuses any existing file. The source's
    /// SHA-256 is passed as uppercase hex with the prepared result.
    /// </summary>
    private void SavePdf(){if(prepared==null||source==null)throw new LayoutException("Prepare and review the current source first.");Core.Licensing.RequireTool("image-compression");var dialog=new SaveFileDialog{Filter="Reviewed PDF|*.pdf",FileName="Compressed-review.pdf",OverwritePrompt=false};if(dialog.ShowDialog(this)!=true)return;ProtectOutput(dialog.FileName);PdfCompression.SavePdf(dialog.FileName,prepared,Convert.ToHexString(SHA256.HashData(source)));status.Text=T("Saved reviewed copy: ")+dialog.FileName;}
    internal void SaveProjectTo(string path){
        ProtectOutput(path);
        if(source==null)throw new LayoutException("Choose a source first.");
        if(integrity)PdfIntegrity.SaveProject(path,source);
        else PdfCompression.SaveProject(path,PdfJob.FromBytes(source,"Compression-source.pdf"),Options());
        // A saved review is clean again, so its recovery draft is deleted.
        dirty=false;DiscardRecovery();status.Text=T("Editable review saved, including the original snapshot: ")+path;
    }
    private void SaveProject(){
        var dialog=new SaveFileDialog{Filter=integrity?"Integrity review|*.integrityjob":"Compression review|*.compressionjob"};
        if(dialog.ShowDialog(this)==true)SaveProjectTo(dialog.FileName);
    }
    internal void OpenProjectFrom(string path){
        if(integrity){var bytes=PdfIntegrity.OpenProject(path);Remember();Adopt(bytes,Path.GetFileName(path),false);}
        else{var loaded=PdfCompression.OpenProject(path);Remember();Adopt(loaded.Item1.SourceBytes(),Path.GetFileName(path),false);setting=true;scale.Text=loaded.Item2.ScalePercent.ToString();quality.Text=loaded.Item2.JpegQuality.ToString();keepLarger.IsChecked=loaded.Item2.KeepLarger;setting=false;}
        // Adopt marked the review dirty; an opened project is clean. Its path becomes protected so
        // it cannot be chosen as an output.
        dirty=false;protectedPaths.Add(Path.GetFullPath(path));lastState=Snapshot();DiscardRecovery();
    }
    private void OpenProject(){
        if(!MayReplace())return;
        var dialog=new OpenFileDialog{Filter=integrity?"Integrity review|*.integrityjob":"Compression review|*.compressionjob"};
        if(dialog.ShowDialog(this)==true)OpenProjectFrom(dialog.FileName);
    }
    /// <summary>
    /// Throws when the current mode has no results yet. Compression export has one row per analysed
    /// image.
    /// </summary>
    private DesktopInterchange.Table ReportTable()=>integrity?PdfIntegrity.Table(report??throw new LayoutException("Inspect the current source first."))
        :new(new[]{"image","first_page","width","height","encoded_bytes","eligible","reason"},(prepared??throw new LayoutException("Prepare the current source first.")).Analysis.Assets.Select(x=>new[]{x.Number.ToString(),x.FirstPage.ToString(),x.Width.ToString(),x.Height.ToString(),x.EncodedBytes.ToString(),x.Supported.ToString(),x.Reason}).ToList());
    /// <summary>
    /// The licence check and table build run before the dialog, so missing results fail without
    /// asking for a file name.
    /// </summary>
    private void ExportReport(bool excel){
        Core.Licensing.RequireTool("written-reports");var table=ReportTable();var dialog=new SaveFileDialog{Filter=excel?"Excel report|*.xlsx":"CSV report|*.csv",FileName=integrity?"PDF-inspection":"Compression-images"};if(dialog.ShowDialog(this)!=true)return;ProtectOutput(dialog.FileName);if(excel)DesktopInterchange.Tabular.WriteXlsx(dialog.FileName,table);else DesktopInterchange.Tabular.WriteCsv(dialog.FileName,table,true);status.Text=T("Report exported. This is not an editable PDF backup: ")+dialog.FileName;
    }
    /// <summary>
    /// Keeps a single non-modal help window and brings an existing one forward.
    /// </summary>
    internal void ShowHelp(){
        if(help!=null){help.Activate();return;}
        help=SharedDesktop.ReviewInteraction.Window(this,T("Help / F1"),850,720);
        var panel=new DockPanel{Margin=new Thickness(18)};
        var tools=new WrapPanel();DockPanel.SetDock(tools,Dock.Top);
        var find=new TextBox{Width=260};tools.Children.Add(SharedDesktop.SpeechDraft.WithButton(find,"Help search"));
        var size=new Slider{Minimum=12,Maximum=28,Value=16,Width=160,ToolTip="Help text size"};tools.Children.Add(size);
        panel.Children.Add(tools);
        var text=new TextBox{IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontSize=16,Text=HelpBody()};
        // Kept so TranslateExtras can rewrite the help body after a language change.
        helpText=text;
        Hint(find,"Help search");Hint(size,"Help text size");
        panel.Children.Add(text);size.ValueChanged+=(_,_)=>text.FontSize=size.Value;
        // Selects and scrolls to the first case-insensitive match; with an empty search or no
        // match the previous selection stays.
        find.TextChanged+=(_,_)=>{var index=text.Text.IndexOf(find.Text,StringComparison.CurrentCultureIgnoreCase);if(find.Text.Length>0&&index>=0){text.Select(index,find.Text.Length);text.ScrollToLine(text.GetLineIndexFromCharacterIndex(index));}};
        // Clearing both references lets the next ShowHelp build a new window.
        help.Content=panel;help.Closed+=(_,_)=>{help=null;helpText=null;};help.Show();
    }
}
