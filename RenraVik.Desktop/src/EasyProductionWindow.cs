/*
 * Hosts the easy-production editor, where a list of jobs and the sheet settings form an
 * EasyProductionSetup that is rebuilt from the live controls each time it is needed. Every edit
 * goes through Changed, which serializes the whole form to a JSON snapshot, pushes the previous
 * snapshot onto a capped undo stack and drops any proof. Preview builds a plan and proof off the
 * UI thread and records the snapshot it proved. Export is enabled only while that snapshot still
 * matches the form and the review box is ticked. The loading flag makes handlers ignore control
 * writes made by code, so a batch of writes becomes one undo step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RenraVik.Core;
using RenraVik.Pdf;
using Microsoft.Win32;
using System.IO;
using System.Windows.Input;

namespace RenraVik.App;
internal sealed class EasyProductionWindow : Window, IContextualFix
{
    private readonly MainWindow host;
    /// <summary>
    /// Jobs in display order; the snapshot serializes them directly and JobRow wraps each one for
    /// the list box.
    /// </summary>
    private readonly List<EasyProductionItem> items = new();
    private readonly ListBox jobs = new() { MinHeight = 140, MaxHeight = 230 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock stack = new() { TextWrapping=TextWrapping.Wrap, Margin=new(10) };
    internal GangOrderStore Store { get; }
    internal GangProposal? Plan { get; private set; }
    private readonly Dictionary<string, TextBox> fields = new();
    private readonly CheckBox marks, jobMarks, separationMarks, mixedFinishing, lastTop, reviewed;
    private readonly ComboBox flip, paper;
    /// <summary>
    /// Both stacks hold whole JSON snapshots from Snapshot, newest on top, and TrimHistory caps
    /// their size.
    /// </summary>
    private readonly Stack<string> undo = new(), redo = new();
    /// <summary>
    /// The snapshot last recorded as the current state; Changed compares against it to decide
    /// whether an edit happened, and pushes it onto undo when one did.
    /// </summary>
    private string? lastState;
    /// <summary>
    /// The snapshot the current proof was built from, or null; export requires it to equal the live
    /// snapshot.
    /// </summary>
    private string? proofState;
    /// <summary>
    /// True while code is filling controls; Changed and the preset handler return early, and Guard
    /// clears it after a failure.
    /// </summary>
    private bool loading;
    /// <summary>
    /// True during export; it blocks a second export, blocks closing the window and keeps the
    /// export button disabled.
    /// </summary>
    private bool working;
    /// <summary>
    /// Exists only while an export runs; the Cancel export button calls it null-safely, so clicking
    /// it with nothing running does nothing.
    /// </summary>
    private CancellationTokenSource? cancellation;
    private readonly Button export;
    internal EasyProductionWindow(MainWindow host, GangProduct? product = null, string? root = null)
    {
        ProductContext.Require("easy-production");
        Licensing.RequireTool("easy-production");
        this.host = host;
        Owner = host;
        Title = "Easy production · NCR, cards & gang on a sheet";
        Width=1160;Height=850;MinWidth=960;MinHeight=620;WindowStartupLocation=WindowStartupLocation.CenterOwner;
        Background=System.Windows.Media.Brushes.White;
        // With no root passed, the store lives in an easy-production folder under
        // ProductContext.DataRoot.
        Store=new(root??Path.Combine(ProductContext.DataRoot,"easy-production"));
        var layout=new DockPanel{Margin=new(18)};Content=layout;
        var top=new StackPanel();DockPanel.SetDock(top,Dock.Top);layout.Children.Add(top);
        top.Children.Add(new TextBlock{Text="Easy production",FontSize=25,FontWeight=System.Windows.FontWeights.SemiBold});
        top.Children.Add(new TextBlock{Text="Add one job or combine compatible jobs. Split one range across positions, or duplicate as independent series. Artwork stays at actual size.",TextWrapping=TextWrapping.Wrap,Margin=new(0,4,0,8)});
        var actions=new WrapPanel();top.Children.Add(actions);
        GangUi.Button(actions,"Add sample / PDF…",()=>Edit(null,product));
        GangUi.Button(actions,"Add current PDF…",()=>Guard(()=>Edit(null,product,host.RequireJob())));
        GangUi.Button(actions,"Edit selected…",()=>Guard(()=>Edit(Selected())));
        // The copy gets a new id that serves as both its order Id and its numbering Sequence, so
        // it carries its own sequence key separate from the source's; its reference gains " copy".
        GangUi.Button(actions,"Duplicate as independent series",()=>Guard(()=>{var s=Selected();var id=Guid.NewGuid().ToString("N");items.Add(s with{Order=s.Order with{Id=id,Reference=s.Order.Reference+" copy",Numbers=s.Order.Numbers with{Sequence=id}}});Changed();}));
        GangUi.Button(actions,"Remove",()=>Guard(()=>{items.Remove(Selected());Changed();}));
        GangUi.Button(actions,"Auto gang / fill this sheet…",()=>Guard(()=>ChooseProposal(EasyProduction.AutoGang(Setup()),"Gang compatible jobs on this sheet")));
        var setup=new WrapPanel();top.Children.Add(setup);
        GangUi.Button(setup,"Save setup…",Save);GangUi.Button(setup,"Open setup…",Open);
        GangUi.Button(setup,"Undo",()=>History(false));GangUi.Button(setup,"Redo",()=>History(true));
        GangUi.Button(setup,"Specialist Gang Run Planner…",()=>host.OpenGangPlanner(product.GetValueOrDefault()));
        GangUi.Button(setup,"Auto Fix / Auto Size…",AutoSize);
        var footer=new StackPanel();DockPanel.SetDock(footer,Dock.Bottom);layout.Children.Add(footer);
        footer.Children.Add(status);
        reviewed=GangUi.Check(footer,"I checked the PDF proof, finished stack, stock/feed and starting numbers",false);
        var actionsFooter=new WrapPanel();footer.Children.Add(actionsFooter);
        GangUi.Button(actionsFooter,"Preview sheets & finished stack",async()=>await Preview());
        export=GangUi.Button(actionsFooter,"Export production PDFs…",async()=>await Export());export.IsEnabled=false;
        GangUi.Button(actionsFooter,"Cutting / finishing guide",async()=>{
            // Uses the previewed Plan when there is one, otherwise builds a plan from the current
            // setup; any error is shown in status.
            try{var bytes=GangCuttingDocument.Create(Plan??EasyProduction.Create(Setup()));var file=PdfJob.FromBytes(bytes,"cutting-finishing.pdf");
                var preview=new SharedPdfPreview(host,this,file,"Cutting / finishing guide · front-view coordinates");preview.Show();await preview.Ready;
            }catch(Exception e){status.Text=e.Message;}});
        GangUi.Button(actionsFooter,"Cancel export",()=>cancellation?.Cancel());

        var content=new Grid();content.ColumnDefinitions.Add(new() { Width = new(285) });content.ColumnDefinitions.Add(new());layout.Children.Add(content);
        var form=new StackPanel{Margin=new(0,0,16,0)};content.Children.Add(GangUi.Scroll(form));
        paper=GangUi.Choice(form,"Renravik preset",["SRA3 landscape · 450 × 320","A3 landscape · 420 × 297","A4 landscape · 297 × 210","SRA2 landscape · 640 × 450","Custom"],0);
        void One(string id,string label,string value){fields[id]=GangUi.Text(form,label,value);}
        One("w","Sheet width · mm","450");One("h","Sheet height · mm","320");One("margin","Edge margin · mm","10");One("gripper","Bottom gripper clearance · mm","10");
        One("gap","Clear gap between items · mm","4");One("bleed","Existing bleed to retain · mm","0");
        marks=GangUi.Check(form,"Registration marks",true);
        jobMarks=GangUi.Check(form,"Marks for each job",true);
        separationMarks=GangUi.Check(form,"First-stage separation marks (dashed)",false);
        mixedFinishing=GangUi.Check(form,"Allow different finishing routes after cutting",false);
        lastTop=GangUi.Check(form,"Flat jobs: last printed sheet lands on top",false);
        flip=GangUi.Choice(form,"Duplex backs · driver flip",["Long edge","Short edge"],0);
        // Raising loading makes each field write's TextChanged be ignored; the single Changed at
        // the end then records the whole switch as one undo step. If a write throws, Guard resets
        // loading.
        GangUi.Button(form,"Full-sheet A3 · no marks / gaps",()=>Guard(()=>{loading=true;fields["w"].Text="420";fields["h"].Text="297";foreach(var id in new[]{"margin","gripper","gap","bleed"})fields[id].Text="0";marks.IsChecked=false;jobMarks.IsChecked=false;separationMarks.IsChecked=false;loading=false;Changed();status.Text="Full-sheet mode: artwork must clear your printer's unprintable edges. Add margins if needed; Auto Size can offer SRA3.";}));
        form.Children.Add(new TextBlock{Text="NCR feed/output order is set per job. Jobs sharing a sheet need matching stock and finishing. Cards and leaflets can share compatible stock; NCR stock needs its own run.",TextWrapping=TextWrapping.Wrap,Margin=new(2,10,2,10)});
        var right=new DockPanel();Grid.SetColumn(right,1);content.Children.Add(right);
        DockPanel.SetDock(jobs,Dock.Top);right.Children.Add(jobs);right.Children.Add(GangUi.Scroll(stack));
        // Only the four presets carry sizes, so Custom (index 4) or no selection leaves the fields
        // alone; index 1, for example, writes 420 and 297. loading stops the two text writes from
        // each recording a step, and the final Changed records one step.
        paper.SelectionChanged+=(_,_)=>{if(loading||paper.SelectedIndex<0||paper.SelectedIndex>3)return;var presets=new[]{(450,320),(420,297),(297,210),(640,450)};loading=true;fields["w"].Text=presets[paper.SelectedIndex].Item1.ToString();fields["h"].Text=presets[paper.SelectedIndex].Item2.ToString();loading=false;Changed();};
        foreach(var field in fields.Values)field.TextChanged+=(_,_)=>Changed();
        foreach(var box in new[]{marks,jobMarks,separationMarks,mixedFinishing,lastTop}){box.Checked+=(_,_)=>Changed();box.Unchecked+=(_,_)=>Changed();}
        flip.SelectionChanged+=(_,_)=>Changed();
        reviewed.Checked+=(_,_)=>RefreshExport();reviewed.Unchecked+=(_,_)=>RefreshExport();
        // Closing is refused while an export runs, so the background export is never orphaned
        // mid-write.
        Closing += (_,e)=>{if(working){e.Cancel=true;status.Text="Wait for export to finish, or cancel it.";}};
        jobs.MouseDoubleClick+=(_,_)=>{if(jobs.SelectedIndex>=0)Edit(Selected());};
        stack.Text="Start with Add sample / PDF.\n\nA5 NCR on four positions:\n• One job, 1,000 sets, 4 positions: piles 0001–0250, 0251–0500, 0501–0750, 0751–1000.\n• Four independent jobs, 1,000 sets each, 1 position each: four piles numbered 0001–1000.\n\nAfter cutting, put each job's position 1 pile above position 2, then 3, then 4. Each numbered set contains all its NCR parts.";
        // Baseline snapshot, so the first real edit has a state to push onto undo.
        lastState=Snapshot();
    }
    /// <summary>
    /// Throws LayoutException when nothing is selected; every caller runs inside Guard, which shows
    /// the message.
    /// </summary>
    private EasyProductionItem Selected()=> jobs.SelectedItem is JobRow row ? row.Item : throw new LayoutException("Select a job.");
    /// <summary>
    /// Any exception becomes status text; loading is cleared because the action may have thrown in
    /// the middle of a batch.
    /// </summary>
    private void Guard(Action action){try{action();}catch(Exception e){loading=false;status.Text=e.Message;}}
    private void Edit(EasyProductionItem? item,GangProduct? kind=null,PdfJob? current=null)
    {
        // The dialog receives the first job's order as a reference. On OK an edited job replaces
        // its entry in place, a new job is appended, and Changed records the change.
        Guard(()=>{var dialog=new EasyProductionItemWindow(this,Store,item,kind,current,items.FirstOrDefault()?.Order);if(dialog.ShowDialog()==true&&dialog.Result!=null){if(item!=null)items[items.IndexOf(item)]=dialog.Result;else items.Add(dialog.Result);Changed();}});
    }
    /// <summary>
    /// Reads every sheet field through GangUi.Number on each call, so the setup always reflects the
    /// current controls; StartAt is fixed at the Unix epoch.
    /// </summary>
    internal EasyProductionSetup Setup()=>new(items.ToArray(),new GangRunSettings{Width=GangUi.Number(fields["w"]),Height=GangUi.Number(fields["h"]),Margin=GangUi.Number(fields["margin"]),Gripper=GangUi.Number(fields["gripper"]),Gap=GangUi.Number(fields["gap"]),Bleed=GangUi.Number(fields["bleed"]),Marks=marks.IsChecked==true,
        JobMarks=jobMarks.IsChecked==true,SeparationMarks=separationMarks.IsChecked==true,
        AllowMixedFinishing=mixedFinishing.IsChecked==true,LastPrintedOnTop=lastTop.IsChecked==true,
        Duplex=flip.SelectedIndex==0?DuplexMode.FlipLongEdge:DuplexMode.FlipShortEdge,StartAt=DateTimeOffset.UnixEpoch},1);

    /// <summary>
    /// Leaves out the preset combo and the review box: the preset is derived from width and height
    /// in Changed, and the review must be redone after any change. String equality of snapshots is
    /// the change test for undo, proof freshness and export.
    /// </summary>
    private string Snapshot()=>JsonSerializer.Serialize(new{Items=items,Fields=fields.ToDictionary(x=>x.Key,x=>x.Value.Text),Marks=marks.IsChecked,JobMarks=jobMarks.IsChecked,Separation=separationMarks.IsChecked,Mixed=mixedFinishing.IsChecked,Top=lastTop.IsChecked,Flip=flip.SelectedIndex});
    /// <summary>
    /// Reverses Snapshot. Every field name in the JSON must be a key in fields. lastState is set to
    /// the restored JSON, so the restore itself is not pushed as a new undo step.
    /// </summary>
    private void Restore(string json)
    {
        using var document=JsonDocument.Parse(json);var root=document.RootElement;
        // With loading set, the control writes below do not trigger Changed.
        loading=true;try
        {
            items.Clear();items.AddRange(JsonSerializer.Deserialize<EasyProductionItem[]>(root.GetProperty("Items"))!);
            foreach(var f in root.GetProperty("Fields").EnumerateObject())fields[f.Name].Text=f.Value.GetString();
            marks.IsChecked=root.GetProperty("Marks").GetBoolean();
            jobMarks.IsChecked=root.GetProperty("JobMarks").GetBoolean();
            separationMarks.IsChecked=root.GetProperty("Separation").GetBoolean();
            mixedFinishing.IsChecked=root.GetProperty("Mixed").GetBoolean();lastTop.IsChecked=root.GetProperty("Top").GetBoolean();flip.SelectedIndex=root.GetProperty("Flip").GetInt32();
        }finally{loading=false;}
        // A restored state has no proof, so Invalidate forces a fresh preview.
        lastState=json;RefreshJobs();Invalidate();
    }
    private static void TrimHistory(Stack<string> history)
    {
        // A Stack enumerates newest first, so Take(30) keeps the 30 newest states. Size is counted
        // at two bytes per char, and counting stops before the state that would exceed 64 MiB. For
        // example, with 35 small states the 30 newest stay and the 5 oldest are dropped.
        var all=history.Take(30).ToList();long bytes=0;int keep=0;
        foreach(var state in all){bytes+=state.Length*2L;if(bytes>64*1024*1024)break;keep++;}
        // The kept states are pushed oldest first, which rebuilds the stack with the newest state
        // back on top.
        history.Clear();foreach(var state in all.Take(keep).Reverse())history.Push(state);
    }
    /// <summary>
    /// The current state goes onto the opposite stack before the pop, so Undo followed by Redo
    /// returns to the starting point; an empty source stack does nothing.
    /// </summary>
    private void History(bool forward)=>Guard(()=>{var source=forward?redo:undo;var target=forward?undo:redo;if(source.Count==0)return;target.Push(Snapshot());TrimHistory(target);Restore(source.Pop());});
    private void Changed()
    {
        // This also stops re-entry: setting paper.SelectedIndex below fires its SelectionChanged
        // handler, which sees loading and exits.
        if(loading)return;
        loading=true;
        try
        {
            var presets=new[]{("450","320"),("420","297"),("297","210"),("640","450")};
            // The match is on exact text. Width 297 and height 210 select A4 (index 2), while 300
            // × 210 or "297.0" match nothing and select Custom (index 4).
            int match=Array.FindIndex(presets,x=>x.Item1==fields["w"].Text&&x.Item2==fields["h"].Text);
            paper.SelectedIndex=match<0?4:match;
        }
        finally
        {
            loading=false;
        }
        // Only a differing snapshot counts as an edit. The previous state goes onto undo, redo is
        // cleared because a new branch starts, and the proof is invalidated. The job list is
        // refreshed in either case.
        var state=Snapshot();if(state!=lastState){if(lastState!=null){undo.Push(lastState);TrimHistory(undo);}redo.Clear();lastState=state;Invalidate();}RefreshJobs();
    }
    private void RefreshJobs()
    {
        // Rebuilds the rows but keeps the selected index, clamped to the new list. For example,
        // removing the selected last job of three (index 2) selects index 1, and no selection (-1)
        // clamps to 0.
        int selected=jobs.SelectedIndex;jobs.ItemsSource=items.Select(x=>new JobRow(x)).ToArray();
        jobs.SelectedIndex=Math.Clamp(selected,0,Math.Max(0,items.Count-1));}
    /// <summary>
    /// Any change drops the proof and plan, unticks the review box and disables export, so a stale
    /// proof cannot be exported.
    /// </summary>
    private void Invalidate(){proofState=null;Plan=null;reviewed.IsChecked=false;export.IsEnabled=false;stack.Text="Setup changed. Preview to check sheet positions and finished stack.";}
    /// <summary>
    /// Export needs three things at once: no export running, the review box ticked, and a proof
    /// made from exactly the current snapshot.
    /// </summary>
    private void RefreshExport(){export.IsEnabled=!working&&reviewed.IsChecked==true&&proofState==Snapshot();}
    private record JobRow(EasyProductionItem Item)
    {
        public override string ToString()
        {
            var order=Item.Order;
            // The numbering range shows Text(0) through Text(Quantity - 1), the first and last
            // indices of the run. The Ncr! dereference relies on NCR orders carrying Ncr details.
            return $"{order.Reference} · {order.Front.Width:0.###} × {order.Front.Height:0.###} mm · {order.Quantity:N0} {(order.Product==GangProduct.Ncr?$"{order.Ncr!.Parts}-part sets":"items")} · up to {Item.Positions} positions"+
                (order.Numbers.Enabled?" · "+order.Numbers.Text(0)+"–"+order.Numbers.Text(order.Quantity-1):"")+
                (order.Data!=null?" · CSV":"");
        }
    }
    internal void LoadSetup(EasyProductionSetup setup)
    {
        loading=true;
        try
        {
            items.Clear();items.AddRange(setup.Items);var s=setup.Sheet;
            foreach(var(id,val) in new[]{("w",s.Width),("h",s.Height),("margin",s.Margin),("gripper",s.Gripper),("gap",s.Gap),("bleed",s.Bleed)})fields[id].Text=GangUi.N(val);
            // JobMarks falls back to Marks when the setup leaves it null.
            marks.IsChecked=s.Marks;jobMarks.IsChecked=s.JobMarks??s.Marks;separationMarks.IsChecked=s.SeparationMarks;
            mixedFinishing.IsChecked=s.AllowMixedFinishing;lastTop.IsChecked=s.LastPrintedOnTop;flip.SelectedIndex=s.Duplex==DuplexMode.FlipLongEdge?0:1;
        }
        finally{loading=false;}
        // One Changed after the batch records the loaded setup as a single undo step and
        // invalidates any proof.
        Changed();
    }
    internal async Task Preview()
    {
        try
        {
            // Changed runs first so pending edits are recorded; the snapshot taken next identifies
            // exactly what is being proved.
            Changed();var setup=Setup();var state=Snapshot();var plan=EasyProduction.Create(setup);
            status.Text="Preparing first and last cycle proof; validating every variable-data record…";
            var first=await Task.Run(()=>GangOutput.Proof(Store,plan));
            // If the form changed while the proof was being built, the result is dropped and
            // neither Plan nor proofState is set.
            if(state!=Snapshot())return;Plan=plan;stack.Text=EasyProduction.StackDescription(plan);
            var preview=new SharedPdfPreview(host,this,first,"Easy production · first and last cycles");preview.Show();await preview.Ready;
            // A preview failure is rethrown so the catch below clears the proof state and keeps
            // export disabled.
            if(preview.Failure!=null)throw new LayoutException(preview.Failure);
            // Checked again after the preview loads, since edits can happen while it opens; only
            // then is proofState recorded.
            if(state!=Snapshot())return;proofState=state;RefreshExport();
            status.Text="Proof ready. First and last cycles are samples; export writes every required cycle. Review the stack and numbers below.";
        }
        catch(Exception e){proofState=null;export.IsEnabled=false;status.Text=e.Message;}
    }
    internal void AutoSize()
    {
        // An empty result becomes an error message instead of an empty picker.
        Guard(()=>{var choices=EasyProduction.AutoSize(Setup());if(choices.Length==0)throw new LayoutException("No standard sheet resolves the setup. Check matching stock/parts/feed, digital-stock confirmation, quantities and source sizes.");ChooseProposal(choices,"Choose a sheet · same size artwork and quantities");});
    }
    private void ChooseProposal(EasySheetChoice[] choices,string title)
    {
        var window=new Window{Owner=this,Title=title,Width=600,Height=410,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        var layout=new DockPanel{Margin=new(16)};window.Content=layout;var use=new Button{Content="Use selected sheet",Margin=new(0,8,0,0)};DockPanel.SetDock(use,Dock.Bottom);layout.Children.Add(use);
        var list=new ListBox{ItemsSource=choices,SelectedIndex=0};layout.Children.Add(list);
        use.Click+=(_,_)=>{window.DialogResult=true;};
        // The first choice is preselected, and the button closes the dialog with true. The chosen
        // setup goes through LoadSetup, so it becomes one undo step that needs a new preview.
        if(window.ShowDialog()==true&&list.SelectedItem is EasySheetChoice choice){LoadSetup(choice.Setup);status.Text=$"Chosen {choice}. Preview before exporting; select a stock size your press accepts.";}
    }
    /// <summary>
    /// Saves the setup built from the current controls; artwork and CSV go through Store along with
    /// the file.
    /// </summary>
    private void Save()=>Guard(()=>{var dialog=new SaveFileDialog{Filter="Easy production setup|*.renravikeasy",FileName="production.renravikeasy"};if(dialog.ShowDialog(this)==true){EasyProductionFiles.Save(Store,Setup(),dialog.FileName);status.Text="Saved with captured artwork and CSV. The same starting numbers will reopen.";}});
    /// <summary>
    /// The opened setup goes through LoadSetup, so it is undoable and needs a new preview before
    /// export.
    /// </summary>
    private void Open()=>Guard(()=>{var dialog=new OpenFileDialog{Filter="Easy production setup|*.renravikeasy"};if(dialog.ShowDialog(this)==true){LoadSetup(EasyProductionFiles.Open(Store,dialog.FileName));status.Text="Opened saved setup with its original numbers/data. Edit starts or CSV for a new run; preview again.";}});
    private async Task Export()
    {
        // Returns at once if an export is already running.
        if(working)return;try
        {
            // The export gate is checked again here, using the same test as RefreshExport.
            if(proofState!=Snapshot()||reviewed.IsChecked!=true)throw new LayoutException("Preview and review this exact setup first.");
            // The chosen name is passed to EasyProductionFiles.Export as the kit location; the
            // overwrite prompt is turned off.
            var dialog=new SaveFileDialog{Title="Name a NEW production folder",Filter="Production folder name|*.kit",FileName="easy-production.kit",OverwritePrompt=false};
            if(dialog.ShowDialog(this)!=true)return;
            // working and the token are set before RefreshExport, so the button is disabled for
            // the whole run and Cancel export has a token to use.
            var setup=Setup();working=true;cancellation=new();RefreshExport();status.Text="Exporting…";
            // Progress is constructed inside the Task.Run lambda on a pool thread, where there is
            // no UI synchronization context, so each report reaches the status line through
            // Dispatcher.Invoke.
            await Task.Run(()=>EasyProductionFiles.Export(Store,setup,dialog.FileName,cancellation!.Token,new Progress<string>(s=>Dispatcher.Invoke(()=>status.Text=s))));
            status.Text="Exported "+dialog.FileName+". Print PDFs once in order; see READ-ME and finished-stack.pdf. Saved setup retains these numbers.";
        }
        catch(Exception e){status.Text=e is OperationCanceledException?"Export cancelled; no completed kit was published.":e.Message;}
        finally{working=false;cancellation?.Dispose();cancellation=null;RefreshExport();}
    }
    /// <summary>
    /// A single contextual fix that runs AutoSize synchronously; its errors still reach the status
    /// line through Guard.
    /// </summary>
    public IReadOnlyList<ContextFix> Fixes()=>[new("Auto Size at 100%","Compare compatible complete jobs without changing artwork size, part count or numbers.",()=>{AutoSize();return Task.CompletedTask;})];
}
