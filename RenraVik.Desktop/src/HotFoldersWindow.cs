/*
 * Provides the hot-folder setup window, which turns form fields into a HotFolderProfile, hands it
 * to the host to start a watched queue, and shows each running queue and its durable job log.
 * Closing the window leaves queues running. A one-second timer rebuilds both lists from
 * host.HotSessions and the selected queue's Records, keeping the selected queue by reference and
 * the selected job by key. Every button goes through one local wrapper that shows any exception in
 * the status line and refreshes afterwards. The example controls can create sample Input folders
 * and export a queue log. Two internal methods drive the real controls and throw on the first
 * failed check.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using RenraVik.Core;
using RenraVik.Pdf;
namespace RenraVik.App;

/// <summary>
/// The selected field is the session shown in the job list, and Stop, Retry, Review, Open and
/// Export act on it. The refreshing flag is true only while Refresh rebuilds the queue list.
/// queueChecks keeps its empty options until checks are captured or a profile is loaded.
/// </summary>
internal sealed class HotFoldersWindow:Window{readonly MainWindow host;readonly TextBox name=new() {Text="Booklets"},input=new(),output=new(),attention=new(),bleed=new() {Text="0"},stable=new() {Text="5"};readonly CheckBox holdWarnings=new() {Content="Hold warnings for operator review"};readonly TextBlock recipeSummary=new() {TextWrapping=TextWrapping.Wrap},status=new() {TextWrapping=TextWrapping.Wrap};readonly ListBox queues=new() {Height=100,HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch};readonly ListBox jobs=new() {MinHeight=200};readonly TextBlock detail=new() {TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,0)};readonly DispatcherTimer refresh=new() {Interval=TimeSpan.FromSeconds(1)};Recipe recipe;PrintCheckOptions queueChecks=new(0,false,0);HotSession? selected;bool refreshing;
 /// <summary>
 /// Both stay null until the delivery window returns a result or a profile is loaded. ReadProfile
 /// copies them into every profile it builds.
 /// </summary>
 QueueDeliveryOptions? unattendedDelivery; OutputProperties? unattendedProperties;
 readonly CheckBox finalInspection=new() {Content="Inspect final output as well as prepared input"};
    /// <summary>
    /// When set, preparing an example calls this instead of showing a folder dialog, and a null
    /// return cancels the preparation. VerifyExamples sets it so the run needs no user input.
    /// </summary>
    internal Func<string?>? ExampleFolderPicker;
    /// <summary>
    /// Returns true only when clicking the real export button leaves a status mentioning
    /// "Registration" and writes no CSV into the sample queue's Output.
    /// </summary>
    internal async Task<bool> VerifyExportDenied(string folder)
    {
        Directory.CreateDirectory(folder);
        // Builds the first example under the given folder and opens a queue on it without starting
        // a watcher. This gives the export handler a non-null selection.
        var fake=HotFolderExamples.Create(0,Path.GetFullPath(folder));
        await using var queue=new HotFolderQueue(fake);
        using var stop=new CancellationTokenSource();
        selected=new HotSession(queue,stop);
        // Waits for an idle layout pass, because ExampleChildren only finds controls that are
        // already in the visual tree.
        await Dispatcher.InvokeAsync(UpdateLayout,DispatcherPriority.ApplicationIdle);
        var button=ExampleChildren(this).OfType<Button>().Single(b=>b.Content?.ToString()==HotFolderExampleText.T("Export queue log CSV / Excel…"));
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ApplicationIdle);
        return status.Text.Contains("Registration")&&!Directory.EnumerateFiles(fake.Output,"*.csv").Any();
    }
 /// <summary>
 /// Walks the visual tree depth-first and yields each node before its children. Logical-only
 /// content that has not been laid out is not found.
 /// </summary>
 static IEnumerable<DependencyObject> ExampleChildren(DependencyObject node){yield return node;for(int i=0;i<VisualTreeHelper.GetChildrenCount(node);i++) foreach(var child in ExampleChildren(VisualTreeHelper.GetChild(node,i))) yield return child;}
    internal async Task VerifyExamples(string folder)
    {
        await Dispatcher.InvokeAsync(UpdateLayout,DispatcherPriority.ApplicationIdle);
        // ok throws with its label on the first failed check, so results.json is only ever written
        // when every check passed. That is why it always reports failed as 0.
        var checks=new List<string>();void ok(bool passed,string label){if(!passed) throw new Exception(label);checks.Add($"PASS {label}");}
        var all=ExampleChildren(this).ToArray();
        // Finds the example chooser as the only ComboBox with exactly three items, one of which
        // mentions "Booklet".
        var exampleChoice=all.OfType<ComboBox>().Single(c=>c.Items.Count==3&&c.Items.Cast<object>().Any(x=>x.ToString()!.Contains("Booklet")));
        var prepare=all.OfType<Button>().Single(b=>b.Content?.ToString()==HotFolderExampleText.T("Prepare selected example…"));
        ExampleFolderPicker=()=>folder;
        int sessions=host.HotSessions.Count;var inputs=new List<string>();
        for(int i=0;i<3;i++)
        {
            exampleChoice.SelectedIndex=i;
            prepare.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Clicking starts an async handler that disables Prepare until it finishes. This loop
            // polls every 40 ms, for up to 45 seconds, until the button is enabled again.
            var deadline=DateTime.UtcNow.AddSeconds(45);
            while(!prepare.IsEnabled&&DateTime.UtcNow<deadline) await Task.Delay(40);
            ok(prepare.IsEnabled&&status.Text.Contains("100%"),"actual example preparation control completed "+i+" | "+status.Text);
            var p=ReadProfile();
            // Examples 0 and 1 expect four input PDFs. Example 2 expects five, matching the
            // tooltip's extra broken file for the Attention example.
            ok(Directory.GetFiles(p.Input,"*.pdf").Length==(i==2?5:4),"substantial example inputs populated "+i);
            // Output must be empty and the host's session count unchanged, which shows that
            // preparing an example starts no watcher.
            ok(Directory.GetFiles(p.Output).Length==0&&host.HotSessions.Count==sessions,"preparation neither starts watcher nor creates delivery "+i);
            ok(File.Exists(Path.Combine(Path.GetDirectoryName(p.Input)!,"example.renravikhot")),"reopenable profile saved "+i);
            inputs.Add(p.Input);
        }
        // Three distinct existing Input folders show that each preparation made a new folder
        // instead of reusing an earlier one.
        ok(inputs.Distinct().Count()==3&&inputs.All(Directory.Exists),"three isolated examples preserve earlier originals");
        all.OfType<Button>().Single(b=>b.Content?.ToString()==HotFolderExampleText.T("Export queue log CSV / Excel…")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Dispatcher.InvokeAsync(()=>{},DispatcherPriority.ApplicationIdle);
        // This relies on no queue being selected at this point, so the export handler stops before
        // its licence check or save dialog.
        ok(status.Text.Contains("Select a queue first"),"actual queue export rejects missing selected queue visibly before dialog");
        all.OfType<Button>().Single(b=>b.Content?.ToString()==HotFolderExampleText.T("Hot-folder examples and guide")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Single() requires the guide to be the only window this window owns.
        var guide=OwnedWindows.Cast<Window>().Single();
        // The guide is visible while this window is still enabled, so the guide was shown
        // modelessly.
        ok(guide.IsVisible&&IsEnabled,"actual hot-folder guide is modeless");
        var boxes=ExampleChildren(guide).OfType<TextBox>().ToArray();
        // The guide's search box is its only editable TextBox, and the help body is its only
        // read-only one.
        var search=boxes.Single(x=>!x.IsReadOnly);var helpText=boxes.Single(x=>x.IsReadOnly);
        search.Text="Scenario";ok(helpText.Text.Contains("Scenario 1")&&helpText.Text.Contains("Scenario 2")&&!helpText.Text.Contains("STOP, RESTART"),"actual help search filters scenario sections");guide.Close();
        // For each language code, the Prepare caption must equal its translation, and it must
        // differ from the English text for every code except "en".
        foreach(var code in SharedDesktop.DesktopLanguage.Codes){SharedDesktop.DesktopLanguage.Set(code,false);
            ok(prepare.Content?.ToString()==HotFolderExampleText.T("Prepare selected example…")&&(code=="en"||prepare.Content?.ToString()!="Prepare selected example…"),"actual hot-folder primary caption language "+code);
            ok(HotFolderExampleText.T(HotFolderExampleText.Intro[1]).Length>80,"scenario translated "+code);}
        // Switches back to English, so the saved screenshot and later captions are in English.
        SharedDesktop.DesktopLanguage.Set("en",false);
        await Dispatcher.InvokeAsync(UpdateLayout,DispatcherPriority.Render);
        // Renders the window at 96 DPI using its current actual size, then saves it as a PNG next
        // to results.json.
        var visual=new System.Windows.Media.Imaging.RenderTargetBitmap((int)ActualWidth,(int)ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);
        visual.Render(this);var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(visual));
        using(var stream=File.Create(Path.Combine(folder,"native-examples.png")))encoder.Save(stream);
        File.WriteAllText(Path.Combine(folder,"results.json"),JsonSerializer.Serialize(new{passed=checks.Count,failed=0,checks},new JsonSerializerOptions{WriteIndented=true}));
    }
    void AddExampleControls(Panel panel)
    {
        // Items are raw example names here and are replaced with translated names when L runs
        // below.
        var choices=new ComboBox{ItemsSource=HotFolderExamples.Names,SelectedIndex=0,Margin=new Thickness(4),ToolTip="Choose a synthetic workflow. Preparing an example creates new local folders and files but never starts the watcher."};panel.Children.Add(choices);
        var row=new WrapPanel();panel.Children.Add(row);
        var progress=new ProgressBar{Minimum=0,Maximum=100,Height=8,Margin=new Thickness(4)};panel.Children.Add(progress);
        var prepare=new Button{Content="Prepare selected example…",ToolTip="Four numbered PDF jobs per example; the Attention example adds one intentionally broken file. Existing work/files are preserved."};
        // The token source is shared by the Prepare handler, the Cancel button and the window's
        // Closed handler. It is null whenever no preparation is running.
        var cancel=new Button{Content="Cancel example preparation",IsEnabled=false};CancellationTokenSource? cancellation=null;cancel.Click+=(_,_)=>cancellation?.Cancel();
        row.Children.Add(prepare);row.Children.Add(cancel);
        prepare.Click+=async(_,_)=>{
            string? parent=ExampleFolderPicker?.Invoke();
            // The picker is invoked first, and the folder dialog is used only when no picker is
            // set. A cancelled dialog or a null folder returns before any control is disabled.
            if(ExampleFolderPicker==null) {var dialog=new OpenFolderDialog{Title="Choose parent for a new synthetic hot-folder example"};if(dialog.ShowDialog(this)!=true)return;parent=dialog.FolderName;}if(parent==null)return;
            prepare.IsEnabled=false;cancel.IsEnabled=true;cancellation=new CancellationTokenSource();
            try{var index=choices.SelectedIndex;
            // The Progress object is created on the UI thread, so percentages reported from the
            // background task update the bar and status on the dispatcher.
            Action<int> report=n=>{progress.Value=n;status.Text="Preparing synthetic example: "+n+"%";};var reporter=new Progress<int>(report);
            // Creating the example runs off the UI thread. Cancelling through the token surfaces
            // below as OperationCanceledException.
            var profile=await Task.Run(()=>HotFolderExamples.Create(index,parent,cancellation.Token,reporter));
            // Only the form fields are filled. Saving and Start remain separate, explicit steps.
            LoadFields(profile);status.Text="Example prepared100%. Review policy, save profile and explicitly Start. No watcher or printer started.";
        }catch(OperationCanceledException){status.Text="Example preparation cancelled; any new partial example folder remains for inspection. Existing files unchanged.";}
        catch(Exception ex){status.Text="Example not started: "+ex.Message;}finally{cancel.IsEnabled=false;prepare.IsEnabled=true;cancellation.Dispose();cancellation=null;}};
        var export=new Button{Content="Export queue log CSV / Excel…",ToolTip="Export a snapshot of the selected queue's complete durable job log. Includes file paths; review before sharing. This log is not a restorable queue/profile."};
        // The selection and licence checks run before the save dialog opens. Their messages reach
        // the status line through the catch below.
        export.Click+=async(_,_)=>{try{if(selected==null) throw new InvalidOperationException("Select a queue first.");Licensing.RequireTool("written-reports");
            var dialog=new SaveFileDialog{Filter="CSV log|*.csv|Excel log|*.xlsx",FileName="Queue-log.csv"};if(dialog.ShowDialog(this)!=true)return;
            // The licence is checked again after the dialog closes, before anything is written.
            Licensing.RequireTool("written-reports");
            // Each protected path has its trailing separator trimmed and then gets exactly one
            // added back, and the comparison ignores case. For example, with Input at
            // C:\Jobs\Input, C:\Jobs\Input\log.csv is rejected but C:\Jobs\Input-logs\log.csv is
            // allowed. The Output folder is not in this list.
            var output=Path.GetFullPath(dialog.FileName);foreach(var protectedFolder in new[]{selected.Queue.Profile.Input,selected.Queue.Profile.Attention,selected.Queue.StateDirectory}){var protectedFull=Path.TrimEndingDirectorySeparator(Path.GetFullPath(protectedFolder));if(output.StartsWith(protectedFull+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Save the queue log outside Input, Attention and private queue recovery storage.");}
            // Records are copied to an array on the UI thread, so the background export writes a
            // fixed snapshot while the queue keeps running.
            var rows=selected.Queue.Records.ToArray();export.IsEnabled=false;await Task.Run(()=>HotFolderExamples.Export(dialog.FileName,rows));status.Text="Queue log saved100%; queue state unchanged.";
        }catch(Exception ex){status.Text="Log not saved: "+ex.Message;}finally{export.IsEnabled=true;}};
        panel.Children.Add(export);
        // L re-applies every caption in the current language. Replacing ItemsSource clears the
        // selection, so the previous index is restored, and Math.Max turns -1 into the first
        // example.
        var help=new Button{Content="Hot-folder examples and guide",ToolTip="Audience, scenarios, workflow examples, report formats and recovery limits."};help.Click+=(_,_)=>HotFolderExampleText.Help(this);panel.Children.Add(help);var intro=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(4)};panel.Children.Add(intro);Action L=()=>{int keep=choices.SelectedIndex;choices.ItemsSource=HotFolderExamples.Names.Select(HotFolderExampleText.T).ToArray();choices.SelectedIndex=Math.Max(0,keep);prepare.Content=HotFolderExampleText.T("Prepare selected example…");cancel.Content=HotFolderExampleText.T("Cancel example preparation");export.Content=HotFolderExampleText.T("Export queue log CSV / Excel…");help.Content=HotFolderExampleText.T("Hot-folder examples and guide");intro.Text=HotFolderExampleText.T(HotFolderExampleText.Intro[0]);};
        L();
        // The handler is removed when the window closes, so the shared language event no longer
        // calls into a closed window. Closing also cancels any preparation in progress.
        SharedDesktop.DesktopLanguage.Changed+=L;Closed+=(_,_)=>{cancellation?.Cancel();SharedDesktop.DesktopLanguage.Changed-=L;};
    }
    /// <summary>
    /// If the host cannot supply its current layout recipe, the window falls back to a named recipe
    /// with no steps and a default layout.
    /// </summary>
    public HotFoldersWindow(MainWindow host){this.host=host;Owner=host;Title="Hot folders · setup, queue and recovery";Width=1200;Height=870;MinWidth=1020;MinHeight=720;Background=Brushes.White;try{recipe=host.HotLayoutRecipe();}catch{recipe=new Recipe("A3 N-up",Array.Empty<ToolRequest>(),new(),1,2000);}
      var page=new DockPanel{Margin=new Thickness(20),Background=Brushes.White};Content=page;
      var header=new StackPanel();DockPanel.SetDock(header,Dock.Top);header.Children.Add(new TextBlock{Text="Hot folders",FontSize=27,FontWeight=FontWeights.SemiBold});header.Children.Add(new TextBlock{Text="Watch Input → capture complete PDF → check and run workflow → verify → Output or Attention",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,14)});page.Children.Add(header);
      var actions=new WrapPanel{Margin=new Thickness(0,12,0,0)};DockPanel.SetDock(actions,Dock.Bottom);page.Children.Add(actions);
      // The left column is fixed at 410 pixels for the form, and the right column takes the
      // remaining width for the queues and jobs.
      var grid=new Grid();grid.ColumnDefinitions.Add(new(){Width=new GridLength(410)});grid.ColumnDefinitions.Add(new());page.Children.Add(grid);
      var form=new StackPanel{Margin=new Thickness(0,0,20,0)};grid.Children.Add(new ScrollViewer{Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
      Field("1 · Queue name",name);AddExampleControls(form);
      Button(form,"Create folder set…",async()=>{var dialog=new OpenFolderDialog{Title="Choose parent for a new Input / Output / Attention folder set"};if(dialog.ShowDialog(this)!=true) return;
// Characters not allowed in file names become underscores, an empty result becomes "Workflow", and
// the name is cut to 50 characters. For example, "Book/lets" gives the root RenraVik-Book_lets.
var queueFolder=string.Concat(name.Text.Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c)).Trim();if(queueFolder.Length==0)queueFolder="Workflow";if(queueFolder.Length>50)queueFolder=queueFolder[..50];var root=Path.Combine(dialog.FolderName,"RenraVik-"+queueFolder);
// The three text boxes are filled before any folder is created, and each path passes through
// HotFolderQueue.CanonicalFolder first. An exception stops the loop and appears in the status
// line.
input.Text=Path.Combine(root,"Input");output.Text=Path.Combine(root,"Output");attention.Text=Path.Combine(root,"Attention");foreach(var folder in new[]{input.Text,output.Text,attention.Text}){HotFolderQueue.CanonicalFolder(folder);Directory.CreateDirectory(folder);}
status.Text="Folder set created. Choose a workflow, save the profile, then Start.";});
      // The Browse caption is the text before the middle dot, giving "Browse Input…", "Browse
      // Output…" and "Browse Attention…".
      foreach(var item in new[]{("Input · PDFs waiting to run",input),("Output · completed imposed PDFs",output),("Attention · source copies and reports",attention)}){Field(item.Item1,item.Item2);Button(form,"Browse "+item.Item1.Split('·')[0].Trim()+"…",async()=>{var d=new OpenFolderDialog{Title=item.Item1};if(d.ShowDialog(this)==true)item.Item2.Text=d.FolderName;});}
      // A sequence file that deserializes to null raises LayoutException, and the wrapper shows it
      // as status. The current recipe is replaced only on success.
      Field("2 · Workflow",recipeSummary);Button(form,"Use current layout (no editing commands)",async()=>{recipe=host.HotLayoutRecipe();DescribeRecipe();});Button(form,"Load tested sequence…",async()=>{var dialog=new OpenFileDialog{Filter="RenraVik sequence (*.renravikseq)|*.renravikseq"};if(dialog.ShowDialog(this)==true){recipe=JsonSerializer.Deserialize<Recipe>(File.ReadAllText(dialog.FileName))??throw new LayoutException("Invalid sequence.");DescribeRecipe();}});
      Field("3 · Required bleed · mm (0 for none)",bleed);form.Children.Add(holdWarnings);Field("File unchanged for · seconds",stable);NumericInput.Attach(bleed,0,10,.5);NumericInput.Attach(stable,2,120,1);
      // The captured bleed is written with the invariant culture, the same culture ReadProfile
      // parses with. A null selection is summarized as all PrintInspection groups.
      Button(form,"Use check selection from main Checks tab",async()=>{queueChecks=host.ReadCheckOptions();bleed.Text=queueChecks.Bleed.ToString(System.Globalization.CultureInfo.InvariantCulture);status.Text="Captured checks: "+string.Join(", ",queueChecks.Selected??PrintInspection.Groups)+". These requirements will be saved with this queue.";});
      var controls=new WrapPanel();form.Children.Add(controls);
      form.Children.Add(finalInspection);
      // Delivery and properties are both replaced only when the dialog returns true. A non-null
      // ScreenProof selects the proof message.
      Button(form,"Automated proof, properties & security…",async()=>{var w=new QueueDeliveryWindow(this,unattendedDelivery,unattendedProperties,QueueDeliveryPurpose.Individual);if(w.ShowDialog()==true){unattendedDelivery=w.Result;unattendedProperties=w.Properties;status.Text=unattendedDelivery?.ScreenProof!=null?"Queue will deliver screen proofs. Save the profile and test a representative PDF.":"Queue will deliver imposed PDFs using the chosen properties/security. Save the profile and test.";}});
      // The profile is validated before the save dialog opens, so a profile that fails validation
      // is never written.
      Button(controls,"Save profile…",async()=>{var p=ReadProfile();HotFolderQueue.Validate(p);var d=new SaveFileDialog{Filter="Hot-folder profile (*.renravikhot)|*.renravikhot",FileName="workflow.renravikhot"};if(d.ShowDialog(this)==true){File.WriteAllText(d.FileName,JsonSerializer.Serialize(p,new JsonSerializerOptions{WriteIndented=true}));status.Text="Profile saved. Load this same file to resume the queue later.";}});
      // Validate runs before any field is assigned, so a rejected file leaves the form and queue
      // state unchanged.
      Button(controls,"Load profile…",async()=>{var d=new OpenFileDialog{Filter="Hot-folder profile (*.renravikhot)|*.renravikhot"};if(d.ShowDialog(this)==true){var p=JsonSerializer.Deserialize<HotFolderProfile>(File.ReadAllText(d.FileName))??throw new LayoutException("Invalid profile.");HotFolderQueue.Validate(p);name.Text=p.Name;input.Text=p.Input;output.Text=p.Output;attention.Text=p.Attention;recipe=p.Recipe;queueChecks=p.Checks;unattendedProperties=p.OutputProperties;unattendedDelivery=p.Delivery;finalInspection.IsChecked=p.InspectFinalOutput;bleed.Text=p.Checks.Bleed.ToString(System.Globalization.CultureInfo.InvariantCulture);stable.Text=p.StableSeconds.ToString();holdWarnings.IsChecked=p.HoldWarnings;DescribeRecipe();status.Text="Profile loaded. Start resumes durable job records.";}});
      // The started session becomes the selection immediately, so the next refresh shows its jobs.
      Button(actions,"4 · Start — include PDFs waiting in Input",async()=>{selected=host.StartHotFolder(ReadProfile());status.Text="Watching. Closing this window leaves the queue running.";});Button(actions,"Setup instructions & examples",async()=>MainWindow.TextWindow(this,"Hot folders · step-by-step setup","""
HOT FOLDERS — SETUP AND OPERATION

1. PROVE THE WORKFLOW
Open a representative PDF, set the paper and layout, inspect every side and export a test. If repairs are needed, preview/apply them, then save the commands and final layout as a sequence in Tools & sequences → Sequences.

2. CHOOSE FOLDERS
Open Hot folders. Give the queue a name. Create folder set makes Input, Output and Attention below the parent you choose. You can instead browse for three existing, separate local folders. None may contain another. Network shares and junctions are not supported in this build.

3. CHOOSE WHAT RUNS
Use current layout captures only the sheet arrangement, with no editing commands. Load sequence captures the ordered steps and layout from a saved .renravikseq file. Review the summary. Each queued job captures its linked PDF/CSV assets before processing. Changes made in the main editor do not change a running queue.

4. SET CHECK REQUIREMENTS
Select groups and thresholds in the main Checks tab, then capture that selection in Hot folders. Set required bleed (0 for jobs that need none). Save the profile to retain this policy. Problems block delivery. Hold warnings also routes warnings, such as unembedded font resources or insufficient bleed space, to Attention. Not checked items remain explicit; this is not full preflight or colour certification. A saved correction sequence runs before the final delivery decision.

5. SAVE, THEN START
Save profile writes a .renravikhot file that can be loaded later. Start includes PDFs already waiting in Input. The watcher polls every 2 seconds; a file must remain unchanged for the configured readiness interval and open exclusively before it is read. For dependable hand-off, copy as filename.part and rename to filename.pdf only after copying finishes. PDF files directly in Input are watched; subfolders are ignored.

6. CHECK THE RESULT
Complete jobs appear in Output with a unique job suffix. Attention contains a source copy and a JSON report linking to the detailed checks and queue record. Original input files stay in Input. The queue archive under Output/.renravik-queue retains snapshots, captured assets, workflows and reports for recovery and audit. Allow disk space for these copies.

7. CORRECT AND RETRY
Select the queue and a job needing attention, then Retry selected. A retry uses the captured source PDF and recaptures current linked assets. To change the artwork, replace the input with a corrected PDF; changed content becomes a new job. To change a recipe, stop the queue and load/re-save the revised profile. A changed profile is a new workflow and can process PDFs still waiting in Input again.

STOP, RESTART AND RECOVERY
Stop finishes the active job and stops picking up more files. Closing the setup window leaves queues running; closing RenraVik drains them and stops watching. The desktop watcher needs the app open. Startup & recovery can remember tested queues and optionally start RenraVik at sign-in. A separate RenraVikWorker runs without the workshop; see PRODUCTION-CENTRE.md. No Windows service is installed automatically. Load the same saved profile and Start to resume manually. Durable records suppress duplicate delivery; interrupted completed outputs are checked by hash. One queue may own an Input folder at a time.

READINESS AND LIMITS
A stable file is not proof that an external producer has finished writing; use the .part-to-.pdf hand-off above. Unsupported/damaged PDFs go to Attention. Inputs and linked assets are limited to 256 MB; sources to 2,000 pages. Originals and existing outputs are never overwritten. A job-name conflict is held for attention. Production output should print at Actual size / 100%. Automated proof, properties & security selects screen proofs or protected PDFs. Screen proofs are not production files. Credentials belong to the worker Windows account and are never saved in the profile; test under that account. See UNATTENDED-DELIVERY.md.

""",false).Show());
      form.Children.Add(status);
      Button(actions,"Startup & recovery…",async()=>host.AutomationOptionsWindow().ShowDialog());
      Button(actions,"Routing rules, test & queue…",async()=>host.ShowRouting());
      var right=new DockPanel{Margin=new Thickness(15,0,0,0)};Grid.SetColumn(right,1);grid.Children.Add(right);
      var top=new StackPanel();DockPanel.SetDock(top,Dock.Top);right.Children.Add(top);top.Children.Add(new TextBlock{Text="Queues and durable job log",FontSize=19,FontWeight=FontWeights.SemiBold});top.Children.Add(queues);
 // Retry and Review both require a running selected queue. Review passes the selected job's key as
 // a candidate only when that job's status is Complete. Otherwise it passes an empty list.
 var operations=new WrapPanel();top.Children.Add(operations);Button(operations,"Stop selected",async()=>{if(selected!=null) await host.StopHotFolderAsync(selected);});Button(operations,"Retry selected job",async()=>{if(selected==null||!selected.Running) throw new LayoutException("Start the queue before retrying a held job.");if(((ListBoxItem?)jobs.SelectedItem)?.Tag is not HotJobRecord job) throw new LayoutException("Select a job needing attention.");await selected.Queue.RetryAsync(job.Key);});Button(operations,"Review recovery storage…",async()=>{if(selected==null||!selected.Running) throw new LayoutException("Start the same queue profile first, so it owns Input exclusively while reviewing storage. The review waits for its current job and can be cancelled.");var candidate=((ListBoxItem?)jobs.SelectedItem)?.Tag as HotJobRecord;new HotCompactionWindow(this,selected.Queue,candidate?.Status=="Complete"?[candidate.Key]:Array.Empty<string>()).ShowDialog();});Button(operations,"Open Output",async()=>{if(selected!=null)System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(selected.Queue.Profile.Output){UseShellExecute=true});});Button(operations,"Open Attention",async()=>{if(selected!=null)System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(selected.Queue.Profile.Attention){UseShellExecute=true});});
      var lower=new StackPanel();DockPanel.SetDock(lower,Dock.Bottom);lower.Children.Add(detail);lower.Children.Add(new TextBlock{Text="Keep RenraVik open to watch. Original inputs stay. Completed recovery copies may have been removed through Review recovery storage; the original delivery record remains historical. A changed profile is a new workflow and may process waiting PDFs again.",TextWrapping=TextWrapping.Wrap,FontSize=11,Foreground=Brushes.SlateGray,Margin=new Thickness(0,12,0,0)});right.Children.Add(lower);right.Children.Add(jobs);
      // Refresh clears and re-adds the queue items, which raises SelectionChanged. Without the
      // refreshing guard, LoadFields would overwrite the operator's unsaved form edits every
      // second. The timer runs only between Loaded and Closed.
      ScrollViewer.SetHorizontalScrollBarVisibility(jobs,ScrollBarVisibility.Disabled);ScrollViewer.SetHorizontalScrollBarVisibility(queues,ScrollBarVisibility.Disabled);jobs.HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch;queues.SelectionChanged+=(_,_)=>{if(refreshing)return;if(((ListBoxItem?)queues.SelectedItem)?.Tag is HotSession s){selected=s;LoadFields(s.Queue.Profile);RefreshJobs();}};jobs.SelectionChanged+=(_,_)=>{if(((ListBoxItem?)jobs.SelectedItem)?.Tag is HotJobRecord r)detail.Text=r.SourceName+"\n"+r.Status+" · attempt "+r.Attempts+"\nDelivery record (historical): "+r.Message+"\n"+r.OutputPath+"\nCurrent recovery storage: use Review recovery storage for retained copies, compaction receipts or pending cleanup.";};refresh.Tick+=(_,_)=>Refresh();Loaded+=(_,_)=>refresh.Start();Closed+=(_,_)=>refresh.Stop();
      // If any queue is already running, the first one is selected and its profile fills the form.
      selected=host.HotSessions.FirstOrDefault();if(selected!=null)LoadFields(selected.Queue.Profile);DescribeRecipe();Refresh();
      void Field(string text,UIElement field){form.Children.Add(new TextBlock{Text=text,FontWeight=FontWeights.SemiBold});form.Children.Add(field);}
      // Each button is disabled while its action runs, which stops double clicks from starting a
      // second run. Any exception becomes the status text, and a refresh always follows.
      void Button(Panel panel,string text,Func<Task> action){var button=new Button{Content=text,ToolTip=text};button.Click+=async(_,_)=>{button.IsEnabled=false;try{await action();}catch(Exception ex){status.Text=ex.Message;}finally{button.IsEnabled=true;Refresh();}};panel.Children.Add(button);}}
 /// <summary>
 /// Bleed is parsed with the invariant culture, and the readiness seconds with the current culture.
 /// Either parse failing stops the profile with one message. The recipe is wrapped by
 /// RecipeFiles.WithCompatibilityGuard, and the parsed bleed replaces the bleed inside the captured
 /// checks.
 /// </summary>
 HotFolderProfile ReadProfile(){if(!double.TryParse(bleed.Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var b)||!int.TryParse(stable.Text,out var s))throw new LayoutException("Enter numeric bleed and readiness values.");return new(name.Text,input.Text,output.Text,attention.Text,RecipeFiles.WithCompatibilityGuard(recipe),queueChecks with{Bleed=b},holdWarnings.IsChecked==true,s,1)
 { OutputProperties=unattendedProperties,Delivery=unattendedDelivery,InspectFinalOutput=finalInspection.IsChecked==true};}
 /// <summary>
 /// Null Steps count as zero. Sizes use the 0.## format, so 420 shows as "420" and 297.5 as
 /// "297.5".
 /// </summary>
 void DescribeRecipe(){recipeSummary.Text=$"{recipe.Name}\n{recipe.Steps?.Length??0} editing steps · {recipe.Layout.Mode}\n{recipe.Layout.SheetWidth:0.##} × {recipe.Layout.SheetHeight:0.##} mm · {recipe.Layout.Columns} × {recipe.Layout.Rows}\nInput: {recipe.MinimumPages}–{recipe.MaximumPages} pages";}
 /// <summary>
 /// Sets the same fields as Load profile but writes no status. It is used when a queue is selected
 /// and after an example is prepared.
 /// </summary>
 void LoadFields(HotFolderProfile p){name.Text=p.Name;input.Text=p.Input;output.Text=p.Output;attention.Text=p.Attention;recipe=p.Recipe;queueChecks=p.Checks;unattendedProperties=p.OutputProperties;unattendedDelivery=p.Delivery;finalInspection.IsChecked=p.InspectFinalOutput;bleed.Text=p.Checks.Bleed.ToString(System.Globalization.CultureInfo.InvariantCulture);stable.Text=p.StableSeconds.ToString();holdWarnings.IsChecked=p.HoldWarnings;DescribeRecipe();}
    void Refresh()
    {
        // Set before clearing, so the SelectionChanged events raised by the rebuild are ignored.
        refreshing=true;
        queues.Items.Clear();
        foreach(var session in host.HotSessions)
        {
            var item=new ListBoxItem{Content=new TextBlock{Text=session.Queue.Profile.Name+" · "+(session.Running?session.Queue.Status:"Stopped"),TextWrapping=TextWrapping.Wrap},Tag=session};
            queues.Items.Add(item);
            // The selection is matched by reference, so the same session stays selected even
            // though every ListBoxItem is new.
            if(ReferenceEquals(session,selected))queues.SelectedItem=item;
        }
        // The first running session is picked only when there is no selection at all.
        if(selected==null)selected=host.HotSessions.FirstOrDefault();
        refreshing=false;
        RefreshJobs();
    }
    void RefreshJobs()
    {
        // The selected job's key is remembered before clearing, so the selection survives the
        // one-second rebuild.
        string? previous=((ListBoxItem?)jobs.SelectedItem)?.Tag is HotJobRecord r?r.Key:null;jobs.Items.Clear();
        if(selected==null)return;
        // At most the first 300 records are listed. With no selected queue, the list stays empty.
        foreach(var record in selected.Queue.Records.Take(300))
        {
            // Jobs with status "Attention" are drawn in firebrick, and all others in dark slate
            // grey.
            var item=new ListBoxItem{Content=new TextBlock{Text=record.Status+" · "+record.SourceName+"\nRecorded at delivery: "+record.Message,TextWrapping=TextWrapping.Wrap,Foreground=record.Status=="Attention"?Brushes.Firebrick:Brushes.DarkSlateGray},Tag=record,Padding=new Thickness(7,9,7,9)};
            jobs.Items.Add(item);
            if(record.Key==previous)jobs.SelectedItem=item;
        }
    }
}
