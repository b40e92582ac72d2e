/*
 * Holds a draft list of sheet edits, lets the operator record, replace, reorder and remove steps
 * through form fields, and previews the unedited and edited sheet PDFs side by side before
 * committing. Field edits only set dirty and invalidate. AddStep, ReplaceSelected and MoveSelected
 * check a candidate list by building a plan from it, and only then copy it into draft and bump
 * draftRevision. PrepareAsync exports the edited PDF and tags it with the revision it was built
 * from. ApplyAsync commits it only while that revision is still current and the review box is
 * ticked. The working, rendering and closing flags keep loading, preparing, applying and closing
 * from overlapping.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenraVik.Core;
using RenraVik.Pdf;

namespace RenraVik.App;

internal sealed partial class SheetEditingWindow:Window{
    private readonly MainWindow host;
    /// <summary>
    /// Snapshots the live job. RefreshCurrent keeps one as the baseline in original, and
    /// RequireCurrent compares a fresh one against it.
    /// </summary>
    private readonly Func<SheetEditingState> capture;
    /// <summary>
    /// Receives the prepared result in ApplyAsync; applied is set only if this task completes
    /// without throwing.
    /// </summary>
    private readonly Func<SheetEditingPrepared,Task> commit;
    /// <summary>
    /// When set, InitialSourcePage clamps it to the captured source's page count instead of
    /// deriving a page from the current sheet.
    /// </summary>
    private readonly int? sourcePage;
    private SheetEditingState original;
    private readonly List<SheetEdit> draft=[];
    private readonly ListBox steps=new();
    /// <summary>
    /// Indexes are cast straight to SheetEditTarget in ReadStep and back in LoadStep, so their
    /// order must match that enum; ReadStep refuses index 3.
    /// </summary>
    private readonly ComboBox target=Choice(["Artwork on sheets","Selected placed items","Whole sheet","Source pages"]);
    /// <summary>
    /// Indexes 0–2 are cast straight to SheetEditSides; ReadStep records both 3 and 4 as
    /// SheetEditSides.Range, with 4 storing the navigator's side number as the range.
    /// </summary>
    private readonly ComboBox scope=Choice(["Both sides","Front only","Back only","Alternate sides","Current side"]);
    private readonly ComboBox operation=new();
    private readonly TextBlock targetNote=Text();
    private readonly TextBlock operationNote=Text();
    private readonly TextBlock status=Text();
    private readonly TextBlock beforeSize=Text();
    private readonly TextBlock afterSize=Text();
    private readonly TextBlock placements=Text();
    private readonly TextBlock[] labels=[Text(),Text(),Text(),Text()];
    /// <summary>
    /// Shown or collapsed by UpdateFields in step with labels, so only as many fields appear as the
    /// chosen operation has values.
    /// </summary>
    private readonly FrameworkElement[] numberFields=new FrameworkElement[4];
    private readonly StackPanel sourceTools=new();
    private readonly StackPanel sheetControls=new();
    private readonly Image beforeImage=new(){Stretch=System.Windows.Media.Stretch.Uniform};
    private readonly Image afterImage=new(){Stretch=System.Windows.Media.Stretch.Uniform};
    private readonly Button prepare=new(){Content="Preview complete sheet result",Padding=new(9),Margin=new(2)};
    private readonly Button apply=new(){Content="Apply reviewed sheet result",Padding=new(9),Margin=new(2)};
    private readonly Button add=new(){Content="Add step",Padding=new(7,4,7,4),Margin=new(2)};
    private readonly Button replace=new(){Content="Replace selected",Padding=new(7,4,7,4),Margin=new(2)};
    private readonly CheckBox reviewed=new(){Content="I reviewed the actual sheet PDF preview"};
    /// <summary>
    /// syncing mutes FieldChanged during programmatic updates; working covers load, prepare and
    /// apply; rendering blocks re-entry into RenderAsync; allowClose lets the deferred Close
    /// through; dirty marks field edits not yet recorded as a step; editableStep is false for
    /// loaded steps whose operation this form cannot express.
    /// </summary>
    private bool syncing,working,rendering,closing,allowClose,dirty,applied,editableStep;
    /// <summary>
    /// Every Invalidate increments draftRevision; preparedRevision records the revision a Prepared
    /// result was built from, with -1 meaning none, and Apply needs the two to be equal.
    /// </summary>
    private long draftRevision=0,preparedRevision=-1;
    /// <summary>
    /// Zero-based side the operator asked to see; RenderAsync keeps rendering until what it shows
    /// matches this.
    /// </summary>
    private int desired;
    /// <summary>
    /// Exported PDF of the baseline layout with no draft edits, shared by every preview and by each
    /// prepared result.
    /// </summary>
    private PdfJob? before;
    internal TextBox RangeInput{get;}=Input("1-4");
    internal TextBox SlotsInput{get;}=Input("all");
    internal TextBox AInput{get;}=Input("0");
    internal TextBox BInput{get;}=Input("0");
    internal TextBox CInput{get;}=Input("0");
    internal TextBox DInput{get;}=Input("0");
    internal TextBox TextValueInput{get;}=Input("");
    internal TextBox TypeSizeInput{get;}=Input("10");
    internal PageNavigator Navigator{get;}=new();
    /// <summary>
    /// Reassigned by RefreshCurrent to the newest baseline load.
    /// </summary>
    internal Task Ready{get;private set;}
    internal Task? LastRender{get;private set;}
    internal SheetEditingPrepared? Prepared{get;private set;}
    internal string? Failure{get;private set;}
    internal string Status=>status.Text;
    internal string BeforeSize=>beforeSize.Text;
    internal string AfterSize=>afterSize.Text;
    internal bool HasPreviews=>beforeImage.Source!=null&&afterImage.Source!=null;
    internal string TargetNote=>targetNote.Text;
    internal int StepCount=>draft.Count;
    internal int DisplayedSide{get;private set;}=1;
    internal CheckBox ReviewAcknowledgement=>reviewed;
    internal Button ApplyButton=>apply;
    internal IReadOnlyList<SheetEdit> Draft=>draft;
    private static TextBlock Text()=>new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,3,0,5)};
    private static TextBox Input(string text)=>new(){Text=text,MinWidth=85,MaxLength=4096};
    private static ComboBox Choice(string[] labels)=>new(){ItemsSource=labels,SelectedIndex=0,Margin=new(0,2,0,5)};
    private static void Label(Panel panel,string text)=>panel.Children.Add(new TextBlock{Text=text,FontWeight=FontWeights.SemiBold,Margin=new(0,10,0,3)});
    private void Button(Panel panel,string text,Action action){var b=new Button{Content=text,Padding=new(7,4,7,4),Margin=new(2)};
        b.Click+=(_,_)=>Try(action);panel.Children.Add(b);}
    /// <summary>
    /// Actions are silently skipped while work is running or the window is closing; exceptions
    /// become Failure and status text instead of reaching the dispatcher.
    /// </summary>
    private void Try(Action action){try{if(!working&&!closing)action();}catch(Exception ex){Failure=ex.Message;status.Text=ex.Message;UpdateActions();}}
    private static DockPanel Preview(string title,Image image,TextBlock size,Grid grid,int column){var p=new DockPanel{Margin=new(6,0,0,0),Background=Brushes.WhiteSmoke};
        Grid.SetColumn(p,column);grid.Children.Add(p);var label=new TextBlock{Text=title,FontWeight=FontWeights.SemiBold,Margin=new(8)};DockPanel.SetDock(label,Dock.Top);p.Children.Add(label);
        DockPanel.SetDock(size,Dock.Top);p.Children.Add(size);p.Children.Add(new PreviewZoom(image));return p;}
    /// <summary>
    /// Example: with desired 2, if the third sheet's first placement that has a source uses source
    /// index 5, this returns page 6; if no placement has a source, it returns 1.
    /// </summary>
    private int InitialSourcePage(){if(sourcePage.HasValue)return Math.Clamp(sourcePage.Value,1,capture().Source.Pages.Count);
        var plan=Imposer.Create(original.Source.Pages,original.Layout);
        int? source=plan.Sheets[Math.Clamp(desired,0,plan.Sheets.Count-1)].Placements.FirstOrDefault(p=>p.SourceIndex.HasValue)?.SourceIndex;
        return (source??0)+1;}
    /// <summary>
    /// Index 0 and any unexpected index fall back to shift, so the label order in
    /// ConfigureOperationList must match these numbers.
    /// </summary>
    private string Operation=>operation.SelectedIndex switch{1=>"rotate",2=>"scale",3=>"text",4=>"mask",_=>"shift"};
    private static string OperationLabel(string operation)=>operation switch{"shift"=>"Move","rotate"=>"Rotate","scale"=>"Scale","text"=>"Text","mask"=>"Mask",_=>operation};
    private static string TargetLabel(SheetEditTarget target)=>target switch{SheetEditTarget.Slots=>"Placed items",SheetEditTarget.Composition=>"Whole sheet",_=>"Artwork"};
    /// <summary>
    /// Example: the second step, Slots target, rotate, Range "1-4", slots "all" gives "2. Placed
    /// items · Rotate · 1-4 · slots all"; other side choices print the enum name.
    /// </summary>
    private static string Summary(SheetEdit step,int index)=>$"{index+1}. {TargetLabel(step.Target)} · {OperationLabel(step.Operation)} · {(step.Sides==SheetEditSides.Range?step.Range:(object)step.Sides)}"+(step.Target==SheetEditTarget.Slots?$" · slots {step.Slots}":"");
    /// <summary>
    /// Text and mask are offered only for Whole sheet (target 2). The previous index is clamped to
    /// the new list, so Mask (4) becomes Scale (2) on leaving Whole sheet, and ResetNumbers then
    /// puts in that operation's defaults.
    /// </summary>
    private void ConfigureOperationList(){var index=operation.SelectedIndex;syncing=true;
        operation.ItemsSource=target.SelectedIndex==2?(string[])["Move · mm","Rotate · degrees","Scale · percent","Add text","White mask"]:
            ["Move · mm","Rotate · degrees","Scale · percent"];
        operation.SelectedIndex=Math.Clamp(index,0,operation.Items.Count-1);
        syncing=false;ResetNumbers();}
    /// <summary>
    /// Defaults: scale 100 percent, rotate 90 degrees, and a 10 × 10 mm mask at the origin; syncing
    /// stops these writes from marking the form dirty.
    /// </summary>
    private void ResetNumbers(){syncing=true;AInput.Text=Operation=="scale"?"100":Operation=="rotate"?"90":"0";BInput.Text="0";CInput.Text=DInput.Text=Operation=="mask"?"10":"0";
        TextValueInput.Text="";TypeSizeInput.Text="10";syncing=false;}
    private void FieldChanged(){if(syncing||closing)return;dirty=true;Invalidate();UpdateFields();}
    /// <summary>
    /// Rebuilds notes, field visibility and labels from the current target, scope and operation,
    /// then refreshes button states.
    /// </summary>
    private void UpdateFields(){var sourceMode=target.SelectedIndex==3;var compositionMode=target.SelectedIndex==2;
        targetNote.Text=sourceMode?"Source pages: changes feed every placed copy and later sheet step.":
            (compositionMode?"Whole sheet: move, turn or scale artwork and production marks together on the existing paper.":
            (target.SelectedIndex==1?"Selected placed items: change only chosen slots; trim marks and other artwork stay fixed.":
            "Artwork on sheets: change every placed item on selected sides; production marks stay fixed."));
        sourceTools.Visibility=sourceMode?Visibility.Visible:Visibility.Collapsed;
        sheetControls.Visibility=sourceMode?Visibility.Collapsed:Visibility.Visible;
        // The range text is read only for scope index 3, and slots only for Selected placed items.
        RangeInput.IsEnabled=scope.SelectedIndex==3;SlotsInput.IsEnabled=target.SelectedIndex==1;
        var op=Operation;string[] active=op switch{"rotate"=>["Clockwise angle · 0 / 90 / 180 / 270°"],"scale"=>["Scale · 0.1–1,000%"],
            "mask"=>["Left · mm","Top · mm","Width · mm","Height · mm"],
            "text"=>["Left · mm","Top · mm","Starting number","Number increment"],_=>["Right · mm (negative moves left)","Down · mm (negative moves up)"]};
        for(int i=0;i<4;i++){numberFields[i].Visibility=i<active.Length?Visibility.Visible:Visibility.Collapsed;labels[i].Text=i<active.Length?active[i]:"";}
        TextValueInput.Visibility=TypeSizeInput.Visibility=op=="text"?Visibility.Visible:Visibility.Collapsed;
        // The first arm's guard limits it to per-item targets, so rotate and scale on Whole sheet
        // fall through to the sheet-centre message; the arm order matters.
        operationNote.Text=op switch{"rotate"or"scale" when !compositionMode=>"Transform around the centre of each selected placed item. Existing cell clipping and marks stay fixed.",
            "rotate"or"scale"=>"Transform around the centre of the physical sheet. Paper dimensions stay fixed; edges may be clipped.",
            "mask"=>"A white cover on the assembled sheet. Hidden content remains in the PDF; this is not secure redaction.","text"=>"Text is added to the assembled sheet, after artwork placement and marks.",
            _=>compositionMode?"Move the complete printed contents, including marks. The paper boundary stays fixed.":
                "Move placed artwork within its existing clip; changing this does not move marks or paper."};
        UpdateActions();}
    /// <summary>
    /// Prepare stays off for the Source pages target and while fields hold unrecorded edits; Apply
    /// also needs a result for the current revision and the acknowledgement.
    /// </summary>
    private void UpdateActions(){bool ready=!working&&!closing&&!applied;
        prepare.IsEnabled=ready&&target.SelectedIndex!=3&&!dirty;apply.IsEnabled=ready&&!dirty&&Prepared!=null&&preparedRevision==draftRevision&&reviewed.IsChecked==true;
        reviewed.IsEnabled=ready&&Prepared!=null;add.IsEnabled=ready&&editableStep;replace.IsEnabled=ready&&editableStep&&steps.SelectedIndex>=0;
        target.IsEnabled=scope.IsEnabled=operation.IsEnabled=steps.IsEnabled=Navigator.IsEnabled=ready;
        sourceTools.IsEnabled=sheetControls.IsEnabled=ready;}
    /// <summary>
    /// Drops the prepared result, its preview and the acknowledgement, so a result built from an
    /// older draft can never be applied.
    /// </summary>
    private void Invalidate(){draftRevision++;Prepared=null;preparedRevision=-1;reviewed.IsChecked=false;afterImage.Source=null;
        afterSize.Text="Preview the complete draft to see its result.";Failure=null;UpdateActions();}
    /// <summary>
    /// Tries the current culture, then invariant: in a comma-decimal culture "1.5" fails the first
    /// parse (Float does not allow group separators) and yields 1.5 from the second. Text that
    /// parses as infinity is still rejected.
    /// </summary>
    private static double Number(TextBox input,string name){if(!double.TryParse(input.Text,NumberStyles.Float,CultureInfo.CurrentCulture,out var value)&&
        !double.TryParse(input.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out value)||!double.IsFinite(value))throw new LayoutException($"Enter a finite number for {name}.");
        return value;}
    /// <summary>
    /// Reads only the values the operation uses and leaves the rest 0; type size must be a whole
    /// number from 4 to 144. Choosing Current side while side 3 is shown records Range with the
    /// text "3".
    /// </summary>
    internal SheetEdit ReadStep(){if(!editableStep)throw new LayoutException("This retained step uses advanced geometry settings. Use the job-step editor to edit its complete settings, or choose New step to add a supported transform.");
        if(target.SelectedIndex==3)throw new LayoutException("Open a source-page tool to change the source before layout.");
        var op=Operation;double a=Number(AInput,"the first value");
        double b=op is "shift" or "mask" or "text"?Number(BInput,"the second value"):0,
            c=op is "mask" or "text"?Number(CInput,"the third value"):0,d=op is "mask" or "text"?Number(DInput,"the fourth value"):0;
        int typeSize=op=="text"?DocumentTools.CheckedInt(Number(TypeSizeInput,"type size"),4,144,"type size"):0;
        return new((SheetEditTarget)target.SelectedIndex,(SheetEditSides)(scope.SelectedIndex>=3?(int)SheetEditSides.Range:scope.SelectedIndex),
            scope.SelectedIndex==4?Navigator.Value.ToString(CultureInfo.InvariantCulture):scope.SelectedIndex==3?RangeInput.Text.Trim():"all",
            target.SelectedIndex==1?SlotsInput.Text.Trim():"all",op,a,b,c,d,op=="text"?TextValueInput.Text:"",typeSize);}
    /// <summary>
    /// An empty edit list is stored as null rather than as an empty array.
    /// </summary>
    private LayoutSettings Layout(IEnumerable<SheetEdit> edits)=>original.Layout with{SheetEdits=edits.Any()?edits.ToArray():null};
    /// <summary>
    /// Builds a plan from the candidate edits and discards it; any exception it raises stops the
    /// caller before draft is changed.
    /// </summary>
    private void Validate(IEnumerable<SheetEdit> edits)=>Imposer.Create(original.Source.Pages,Layout(edits));
    /// <summary>
    /// Whole-sheet steps go at the end, and other steps go before the first whole-sheet step.
    /// Example: for [artwork move, whole-sheet rotate], a new artwork scale lands at index 1, and
    /// because 1 &lt; 2 the insertion message is shown. The change is made on a copy, so a failed
    /// check leaves draft as it was.
    /// </summary>
    internal void AddStep(){var step=ReadStep();var d=draft.ToList();int insertIndex=step.Target==SheetEditTarget.Composition?d.Count:d.FindIndex(x=>x.Target==SheetEditTarget.Composition);
        if(insertIndex<0)insertIndex=d.Count;d.Insert(insertIndex,step);Validate(d);draft.Clear();draft.AddRange(d);dirty=false;Invalidate();
        RefreshList(insertIndex);status.Text=insertIndex<d.Count-1?
            "Artwork step inserted before whole-sheet steps. Preview recalculates the complete sequence.":
            "Step added. Preview the complete sequence before applying.";}
    /// <summary>
    /// The replacement is checked as part of the full sequence before draft is written.
    /// </summary>
    internal void ReplaceSelected(){int index=steps.SelectedIndex;if(index<0)throw new LayoutException("Select a recorded step first.");
        var old=draft.ToArray();old[index]=ReadStep();Validate(old);draft[index]=old[index];dirty=false;Invalidate();
        RefreshList(index);status.Text="Earlier settings replaced. Preview recalculates every later step.";}
    /// <summary>
    /// Moves that leave the list are ignored; for example, delta -1 on the first step gives -1 and
    /// does nothing.
    /// </summary>
    internal void MoveSelected(int delta){int index=steps.SelectedIndex,to=index+delta;if(index<0||to<0||to>=draft.Count)return;
        var list=draft.ToList();var item=list[index];list.RemoveAt(index);list.Insert(to,item);Validate(list);
        draft.Clear();draft.AddRange(list);dirty=false;Invalidate();RefreshList(to);status.Text="Step moved. Review the recalculated sequence.";}
    /// <summary>
    /// Removal is not checked by building a plan. Selection moves to the step now at the same
    /// position, or to the last step, or to -1 when the list is empty.
    /// </summary>
    internal void RemoveSelected(){int index=steps.SelectedIndex;if(index<0)return;draft.RemoveAt(index);dirty=false;Invalidate();
        RefreshList(Math.Min(index,draft.Count-1));status.Text="Step removed from the draft. Apply after reviewing the new result.";}
    /// <summary>
    /// Selecting a row loads that step into the fields; with no selection only the button states
    /// are refreshed.
    /// </summary>
    private void RefreshList(int selected=-1){syncing=true;steps.ItemsSource=draft.Select((step,index)=>new TextBlock{Text=Summary(step,index),TextWrapping=TextWrapping.Wrap,MaxWidth=285,Margin=new(1,3,1,3)}).ToArray();
        steps.SelectedIndex=selected;syncing=false;if(selected>=0)LoadStep(draft[selected]);else UpdateActions();}
    /// <summary>
    /// The target is set first so that ConfigureOperationList offers text and mask before the
    /// operation index is restored. syncing is released around that call because the call sets and
    /// clears the flag itself. A type size of 0 is shown as 10.
    /// </summary>
    private void LoadStep(SheetEdit step){syncing=true;target.SelectedIndex=(int)step.Target;syncing=false;ConfigureOperationList();syncing=true;
        scope.SelectedIndex=(int)step.Sides;RangeInput.Text=step.Range;SlotsInput.Text=step.Slots;operation.SelectedIndex=step.Operation switch{"rotate"=>1,"scale"=>2,"text"=>3,"mask"=>4,_=>0};
        AInput.Text=step.A.ToString(CultureInfo.InvariantCulture);BInput.Text=step.B.ToString(CultureInfo.InvariantCulture);CInput.Text=step.C.ToString(CultureInfo.InvariantCulture);
        DInput.Text=step.D.ToString(CultureInfo.InvariantCulture);TextValueInput.Text=step.Text;TypeSizeInput.Text=(step.Option==0?10:step.Option).ToString(CultureInfo.InvariantCulture);
        syncing=false;dirty=false;editableStep=step.Operation is "shift" or "rotate" or "scale" or "text" or "mask";UpdateFields();
        if(!editableStep)status.Text="Retained advanced geometry step: "+step.Operation+". Its complete settings remain recorded. Edit it in Job steps, or remove/reorder it here.";}
    /// <summary>
    /// Clears the selection so that Add step appends instead of replacing; the draft itself is
    /// untouched.
    /// </summary>
    private void NewStep(){syncing=true;steps.SelectedIndex=-1;syncing=false;editableStep=true;ResetNumbers();dirty=false;UpdateFields();
        status.Text="Enter a new step, then Add step. Existing draft steps are retained.";}
    /// <summary>
    /// Discards the draft and reloads it from the live job's recorded sheet edits, then starts a
    /// new baseline load.
    /// </summary>
    private void RefreshCurrent(){original=capture();draft.Clear();draft.AddRange(original.Layout.SheetEdits??[]);applied=false;dirty=false;Invalidate();RefreshList();Ready=LoadBeforeAsync();}
    /// <summary>
    /// Compares the source hash, the layout serialized as JSON, and the command list. The draft
    /// never writes into original, so only outside changes trip this check.
    /// </summary>
    private void RequireCurrent(){var now=capture();if(now.Source.Sha256!=original.Source.Sha256||
        JsonSerializer.Serialize(now.Layout)!=JsonSerializer.Serialize(original.Layout)||
        !now.Commands.SequenceEqual(original.Commands))throw new LayoutException("The source or layout changed. Refresh from current job before preparing or applying sheet steps.");}
    /// <summary>
    /// Exports the baseline layout off the UI thread. Navigator keeps the requested side where
    /// possible: desired 5 with 4 sides gives side 4 and desired 3.
    /// </summary>
    private async Task LoadBeforeAsync(){if(working||closing)return;working=true;UpdateActions();try{var state=original;var plan=Imposer.Create(state.Source.Pages,state.Layout);
        before=await Task.Run(()=>PdfJob.FromBytes(state.Source.Export(plan,null,state.Commands,false),"Before press sheets.pdf"));if(closing)return;
        Navigator.SetRange(before.Pages.Count,Math.Clamp(desired+1,1,before.Pages.Count));desired=Navigator.Value-1;
        LastRender=RenderAsync();await LastRender;}catch(Exception ex){Failure=ex.Message;status.Text=ex.Message;}
    finally{working=false;UpdateActions();}}
    /// <summary>
    /// The revision is noted before the export. If the draft changes during the await, the result
    /// is dropped without setting Prepared. RequireCurrent runs again afterwards because the job
    /// may have changed during the export.
    /// </summary>
    internal async Task PrepareAsync(){if(working||closing)return;working=true;UpdateActions();Failure=null;try{if(dirty)throw new LayoutException("Add or replace the edited step first, or discard its field changes.");
        RequireCurrent();var layout=Layout(draft);var plan=Imposer.Create(original.Source.Pages,layout);long version=draftRevision;
        status.Text="Building the complete vector output and rendering its actual PDF…";
        var result=await Task.Run(()=>PdfJob.FromBytes(original.Source.Export(plan,null,original.Commands,false),"After press sheets.pdf"));
        if(closing||version!=draftRevision)return;RequireCurrent();if(before==null)throw new LayoutException("Wait for the current sheet preview to finish loading.");
        Prepared=new(original,layout,plan,before,result);preparedRevision=version;reviewed.IsChecked=false;
        LastRender=RenderAsync();await LastRender;if(!closing)status.Text=$"{draft.Count} sheet steps prepared · source pages unchanged · review actual output, then acknowledge and Apply.";}
    catch(Exception ex){Prepared=null;preparedRevision=-1;reviewed.IsChecked=false;Failure=ex.Message;status.Text=ex.Message;}
    finally{working=false;UpdateActions();}}
    /// <summary>
    /// Each pass renders the desired page from the current before and Prepared, and publishes only
    /// if none of the three changed during the awaits; otherwise it loops with the newer values. A
    /// call made while a pass is running returns at once and relies on that loop to pick up the
    /// change.
    /// </summary>
    private async Task RenderAsync(){if(rendering||closing)return;rendering=true;try{while(!closing&&before!=null){int page=Math.Clamp(desired,0,before.Pages.Count-1);
        var originalPdf=before;var candidate=Prepared;var left=await host.ToolBitmapAsync(originalPdf,page,850);var right=candidate==null?null:await host.ToolBitmapAsync(candidate.After,page,850);if(closing)return;
        if(page==desired&&originalPdf==before&&candidate==Prepared){beforeImage.Source=left;afterImage.Source=right;DisplayedSide=page+1;
            var size=originalPdf.Pages[page].Size(BoxKind.Media);beforeSize.Text=$"Side {page+1} · {size.Width:0.##} × {size.Height:0.##} mm";
            if(candidate!=null){var afterSizeValue=candidate.After.Pages[page].Size(BoxKind.Media);afterSize.Text=$"Side {page+1} · {afterSizeValue.Width:0.##} × {afterSizeValue.Height:0.##} mm · {draft.Count} steps";}
            // The slot listing comes from the baseline layout, so it describes the before sheet,
            // with the side index used as the sheet index.
            var source=Imposer.Create(original.Source.Pages,original.Layout).Sheets[page];
            placements.Text=source.Label+"\n"+string.Join(" · ",source.Placements.Select(p=>$"Slot {p.Slot+1}: "+(p.SourceIndex.HasValue?$"source {p.SourceIndex.Value+1}":"blank")));
            return;}}}catch(Exception ex){Failure=ex.Message;status.Text=ex.Message;beforeImage.Source=afterImage.Source=null;}finally{rendering=false;}}
    /// <summary>
    /// Unlike button actions routed through Try, this throws when preconditions fail. If commit
    /// throws, applied stays false and the exception propagates after the flags are reset.
    /// </summary>
    internal async Task ApplyAsync(){if(working||closing||applied||dirty||Prepared==null||preparedRevision!=draftRevision||reviewed.IsChecked!=true)
        throw new LayoutException("Prepare and acknowledge the current complete sheet result before applying.");RequireCurrent();
        working=true;UpdateActions();try{await commit(Prepared);applied=true;status.Text="Applied the exact reviewed PDF and sheet steps as one Undo action. Source pages are retained. Refresh to continue editing.";}finally{working=false;UpdateActions();}}
    /// <summary>
    /// Marks the loaded step as unrecorded field edits, so Prepare and Apply stay disabled until it
    /// is added or replaced.
    /// </summary>
    internal void SetStepForCheck(SheetEdit step){LoadStep(step);dirty=true;Invalidate();}
    internal void SelectStepForCheck(int index)=>steps.SelectedIndex=index;
    internal void SelectCurrentSideForCheck()=>scope.SelectedIndex=4;
    internal void SetTargetForCheck(int index)=>target.SelectedIndex=index;
    /// <summary>
    /// The first close is cancelled while work or rendering runs. Setting closing makes running
    /// loops stop, and the handler polls every 20 ms before closing again with allowClose set; with
    /// nothing running the close goes ahead at once.
    /// </summary>
    private async void OnClosing(object? sender,CancelEventArgs e){if(allowClose)return;e.Cancel=working||rendering;if(closing)return;
        closing=true;UpdateActions();if(!e.Cancel)return;while(working||rendering)await Task.Delay(20);allowClose=true;Close();}
}
