/*
 * Lets the user list page ranges from the open documents and expand them through
 * DocumentAssembly.Map into one row per output page, optionally spliced into the active document.
 * The user can then edit, duplicate, drag or key-move those rows with undo and redo, and prepare
 * the assembled PDF on a worker thread for page-by-page preview. Four fields gate every action:
 * working blocks edits during preparation, and mapStale forces a rebuild after range or option
 * changes. Result and preparedKey hold the last preparation and a JSON snapshot of the inputs it
 * used. Every edit calls Invalidate, so Assemble is enabled only after a fresh preview whose key
 * still matches, plus a ticked review box.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Automation;
using System.Windows.Interop;
using RenraVik.Pdf;
using RenraVik.Core;
namespace RenraVik.App;
using Control = System.Windows.Controls.Control;

/// <summary>
/// Also supplies context fixes through Fixes, which drive the same BuildMap and PreviewAsync paths
/// as the buttons.
/// </summary>
internal sealed class DocumentAssemblyWindow : Window, IContextualFix
{
    /// <summary>
    /// Private clipboard format; GetMapDrag ignores any drag that does not carry data under this
    /// name.
    /// </summary>
    private const string MapDragFormat = "RenraVik.AssemblyPageMap/1";
    /// <summary>
    /// Identifies this dialog instance, so a payload made by another window fails the owner check
    /// in GetMapDrag.
    /// </summary>
    private readonly Guid mapDragOwner = Guid.NewGuid();
    /// <summary>
    /// Generation is mapGeneration at drag start; if the map changes before the drop, the counts
    /// differ and the drop is refused.
    /// </summary>
    private sealed record MapDrag(Guid Owner, MapRow Row, int Generation);
    /// <summary>
    /// Snapshot stacks of row order. They are cleared whenever Mapping changes outside a reorder or
    /// a map cell edit ends, because a snapshot records only row identity and order, not page
    /// values edited in place.
    /// </summary>
    private readonly Stack<MapOrder> mapUndo = new(), mapRedo = new();
    private sealed record MapOrder(MapRow[] Rows, MapRow? Selection);
    /// <summary>
    /// Armed by a press on a row header and cleared on release or when the drag begins, so one
    /// press starts at most one drag.
    /// </summary>
    private MapRow? dragCandidate;
    private Point dragStart;
    /// <summary>
    /// Incremented on every Mapping collection change and every map cell edit, which makes
    /// in-flight drag payloads obsolete.
    /// </summary>
    private int mapGeneration;
    /// <summary>
    /// True only while ReorderMap or RestoreMapOrder mutate Mapping, so the CollectionChanged
    /// handler keeps the undo and redo history.
    /// </summary>
    private bool reordering;
    private Button undoMap = null!, redoMap = null!, dragHelp = null!;
    /// <summary>
    /// At most one help window at a time; it is reset to null when that window closes.
    /// </summary>
    private Window? mapHelp;
    private TextBox mapHelpText = null!;
    /// <summary>
    /// Row currently showing the insertion border; ClearDropHighlight restores its default border
    /// values.
    /// </summary>
    private DataGridRow? dropHighlight;
    internal IDataObject DragPayloadForCheck(MapRow row) => CreateMapDrag(row);
    /// <summary>
    /// Drives a drop through the real preview handlers. The point sits at 20% or 80% of the row
    /// height, on the before or after side of the half-height threshold. For a 30-unit row with
    /// after set, y is 24, which is at least 15, so the source lands after the target.
    /// </summary>
    internal DragDropEffects DropForCheck(MapRow source, MapRow target, bool after, IDataObject? overrideData = null)
    {
        // Scrolling and a layout pass realise the target's container; a virtualised row has no
        // container and the next line throws.
        map.SelectedItem = source; map.ScrollIntoView(target); map.UpdateLayout();
        DataGridRow targetRow = (DataGridRow?)map.ItemContainerGenerator.ContainerFromItem(target) ?? throw new Exception("Target row not realised.");
        Point point = targetRow.TranslatePoint(new Point(10, after ? targetRow.ActualHeight * .8 : targetRow.ActualHeight * .2), map);
        IDataObject payload = overrideData ?? CreateMapDrag(source);
        DragEventArgs Args(RoutedEvent route)
        {
            // DragEventArgs exposes no public constructor, so the single five-parameter one is
            // found by reflection; Single throws unless exactly one exists.
            System.Reflection.ConstructorInfo? constructor = typeof(DragEventArgs).GetConstructors(System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic).Single(f=>f.GetParameters().Length==5);
            DragEventArgs e = (DragEventArgs)constructor.Invoke(new object[]{payload,DragDropKeyStates.LeftMouseButton,DragDropEffects.Move,map,point});
            e.RoutedEvent = route; return e;
        }
        // Drag-over runs before drop, as in a real drag; the drop's Effects is Move only when
        // ReorderMap actually moved the row.
        DragEventArgs over = Args(DragDrop.PreviewDragOverEvent); targetRow.RaiseEvent(over);
        DragEventArgs drop = Args(DragDrop.PreviewDropEvent); targetRow.RaiseEvent(drop);
        return drop.Effects;
    }
    internal void UndoOrderForCheck(bool redo = false) => RestoreMapOrder(redo);
    internal bool SelectedForCheck(DocumentAssemblyWindow.MapRow row) => map.SelectedItem == row;
    internal void SelectDestinationForCheck(Guid id) => destination.SelectedItem = destination.Items.OfType<DestinationChoice>().Single(d=>d.Id==id);
    internal bool ReviewedForCheck { get => reviewed.IsChecked==true; set => reviewed.IsChecked = value; }
    internal bool ApplyEnabledForCheck => apply.IsEnabled;
    /// <summary>
    /// Relies on applyLanguage being subscribed to DesktopLanguage.Changed, so the button captions
    /// are already retranslated when they are compared.
    /// </summary>
    internal bool ReorderLanguageForCheck(string code) { SharedDesktop.DesktopLanguage.Set(code, false); return undoMap.Content.ToString()==AssemblyReorderText.Get("Undo page order") && redoMap.Content.ToString()==AssemblyReorderText.Get("Redo page order"); }
    /// <summary>
    /// Includes the start node itself. It climbs the visual tree for Visual and Visual3D nodes and
    /// the logical tree otherwise, so text elements inside a cell still reach their DataGridRow.
    /// </summary>
    private static T? ParentOf<T>(DependencyObject? node) where T:DependencyObject { for (; node is not null; node = node is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node)) if (node is T match) return match; return null; }
    private string R(string key)=>AssemblyReorderText.Get(key);
    /// <summary>
    /// Wires drag, keyboard, menu and undo behaviour onto the map grid. The constructor calls it
    /// after the grids and status exist, adding the buttons to the given panel.
    /// </summary>
    private void InitializeMapReordering(Panel commands)
    {
        // The wider row header leaves room for the "↕ n" drag handle.
        map.AllowDrop=true; map.RowHeaderWidth=48; undoMap=new(); redoMap=new(); dragHelp=new(); commands.Children.Add(undoMap); commands.Children.Add(redoMap); commands.Children.Add(dragHelp);
        undoMap.Click += (_,_)=>TryMapAction(()=>RestoreMapOrder(false)); redoMap.Click += (_,_)=>TryMapAction(()=>RestoreMapOrder(true)); dragHelp.Click += (_,_)=>ShowMapHelp();
        // Reuses a context menu already on the grid rather than replacing it.
        ContextMenu menu = map.ContextMenu ?? new(); MenuItem up=new(), down=new(), undo=new(), redo=new(), help=new();
        up.Click+=(_,_)=>TryMapAction(()=>MoveSelectedBy(-1)); down.Click+=(_,_)=>TryMapAction(()=>MoveSelectedBy(1)); undo.Click+=(_,_)=>TryMapAction(()=>RestoreMapOrder(false)); redo.Click+=(_,_)=>TryMapAction(()=>RestoreMapOrder(true)); help.Click+=(_,_)=>ShowMapHelp();
        foreach(MenuItem item in new[]{up,down,undo,redo,help}) menu.Items.Add(item); map.ContextMenu=menu;
        // Re-applies every reorder caption, tooltip and automation name, and the help window's
        // title and text if that window is open.
        void applyLanguage()
        {
            undoMap.Content=R("Undo page order");redoMap.Content=R("Redo page order");dragHelp.Content=R("Drag help");map.ToolTip=R("Drag a numbered row handle above or below another row. Preview again before Assemble. Alt+Up/Down provides the same move.");undoMap.ToolTip=R("Restore the previous page order in this dialog. The open documents are unchanged.");redoMap.ToolTip=R("Restore the undone page order. Preview and review are required again.");dragHelp.ToolTip=R("Open instructions for page dragging, keyboard moves and Undo.");
            up.Header=R("Move page up");down.Header=R("Move page down");undo.Header=R("Undo page order");redo.Header=R("Redo page order");help.Header=R("Drag help");
            foreach(Button button in new[]{undoMap,redoMap,dragHelp}){AutomationProperties.SetName(button,button.Content.ToString()!);ToolTipService.SetShowOnDisabled(button,true);}
            RefreshRowHeaders();if(mapHelp is not null){mapHelp.Title=R("Drag help");mapHelpText.Text=R("Drag instructions");}
        }
        // Runs once at once, then on each language change. It is unsubscribed on Closed so the
        // static event no longer references this window, and closing the dialog also closes its
        // help window.
        applyLanguage(); SharedDesktop.DesktopLanguage.Changed+=applyLanguage;Closed+=(_,_)=>{SharedDesktop.DesktopLanguage.Changed-=applyLanguage;mapHelp?.Close();};
        // Enablement is computed when the menu opens: up needs an index above 0, down needs a
        // selected row that is not last, and all items are off while working or stale.
        menu.Opened += (_,_)=>{up.IsEnabled=!working && !mapStale && map.SelectedIndex>0;down.IsEnabled=!working && !mapStale && map.SelectedIndex>=0 && map.SelectedIndex<Mapping.Count-1;undo.IsEnabled=!working && !mapStale && mapUndo.Count>0;redo.IsEnabled=!working && !mapStale && mapRedo.Count>0;};
        // Subscribed after Configure's LoadingRow handler, so this "↕ n" header replaces the plain
        // number.
        map.LoadingRow += (_,e)=>{e.Row.Header="↕ "+(e.Row.GetIndex()+1);e.Row.ToolTip=R("Drag a numbered row handle above or below another row. Preview again before Assemble. Alt+Up/Down provides the same move.");};
        // Rows that stay realised never reload, so headers are renumbered explicitly. History
        // survives only changes made under the reordering flag.
        Mapping.CollectionChanged += (_,_)=>{mapGeneration++;if(!reordering){mapUndo.Clear();mapRedo.Clear();}Invalidate();RefreshRowHeaders();};
        // Fires alongside the handler added in the constructor; editing a page value in place
        // makes stored snapshots misleading, so history is dropped.
        map.CellEditEnding += (_,_)=>{mapGeneration++;mapUndo.Clear();mapRedo.Clear();RefreshReorderState();};
        // Only a press inside a row header arms a drag. CommitEdits runs first, so an invalid
        // pending cell throws into status instead of starting a drag.
        map.PreviewMouseLeftButtonDown += (_,e)=>{dragCandidate=null;if(working||mapStale)return;if(ParentOf<DataGridRow>(ParentOf<System.Windows.Controls.Primitives.DataGridRowHeader>(e.OriginalSource as DependencyObject))?.Item is MapRow item)TryMapAction(()=>{CommitEdits();dragCandidate=item;dragStart=e.GetPosition(map);map.SelectedItem=item;});};
        map.PreviewMouseMove += (_,e)=>{
            // The drag begins only after the pointer moves past the system minimum distance on an
            // axis. Handled stops the grid from treating the motion as selection.
            if(dragCandidate is null||e.LeftButton!=MouseButtonState.Pressed||working||mapStale)return;Point point=e.GetPosition(map);if(Math.Abs(point.X-dragStart.X)<SystemParameters.MinimumHorizontalDragDistance&&Math.Abs(point.Y-dragStart.Y)<SystemParameters.MinimumVerticalDragDistance)return;MapRow row=dragCandidate;dragCandidate=null;e.Handled=true;
            // DoDragDrop blocks until the drop or cancel, and the finally removes the insertion
            // border either way.
            TryMapAction(()=>{DataObject data=CreateMapDrag(row);try{DragDrop.DoDragDrop(map,data,DragDropEffects.Move);}finally{ClearDropHighlight();}});
        };
        map.PreviewMouseLeftButtonUp += (_,_)=>dragCandidate=null;
        map.PreviewDragOver += MapDragOver;map.PreviewDrop += MapDrop;map.DragLeave += (_,_)=>ClearDropHighlight();
        // Requires Alt alone; Alt with Shift or Ctrl does not move rows.
        map.PreviewKeyDown += (_,e)=>{System.Windows.Input.Key key=e.Key==System.Windows.Input.Key.System?e.SystemKey:e.Key;if(Keyboard.Modifiers==ModifierKeys.Alt&&key is System.Windows.Input.Key.Up or System.Windows.Input.Key.Down){e.Handled=true;TryMapAction(()=>MoveSelectedBy(key==System.Windows.Input.Key.Up?-1:1));}};
    }
    /// <summary>
    /// Runs a reorder action, showing any exception's translated message in status, and always
    /// refreshes the undo and redo buttons afterwards.
    /// </summary>
    private void TryMapAction(Action action)
    {
        try{action();}catch(Exception exception){status.Text=SharedDesktop.DesktopLanguage.Translate(exception.Message);}
        finally{RefreshReorderState();}
    }
    private DataObject CreateMapDrag(MapRow row)=>new(MapDragFormat,new MapDrag(mapDragOwner,row,mapGeneration));
    /// <summary>
    /// Finds the target row from the event source, falling back to a hit test at the pointer. It
    /// rejects the drop when busy or stale, when Move is not allowed, when the format is absent, or
    /// when the row is not in this grid. It accepts only a payload from this window with the
    /// current generation whose row is still mapped.
    /// </summary>
    private bool GetMapDrag(DragEventArgs e,out MapDrag? data,out DataGridRow? target)
    {
        data=null;target=ParentOf<DataGridRow>(e.OriginalSource as DependencyObject) ?? ParentOf<DataGridRow>(map.InputHitTest(e.GetPosition(map)) as DependencyObject);
        if(working||mapStale||(e.AllowedEffects&DragDropEffects.Move)==DragDropEffects.None||!e.Data.GetDataPresent(MapDragFormat)||target?.Item is not MapRow||ItemsControl.ItemsControlFromItemContainer(target)!=map)return false;
        data=e.Data.GetData(MapDragFormat) as MapDrag;return data is not null&&data.Owner==mapDragOwner&&data.Generation==mapGeneration&&Mapping.Contains(data.Row);
    }
    /// <summary>
    /// Always handled with None as the default, so only a valid payload shows the Move cursor. The
    /// border goes on top in the upper half of the row and on the bottom otherwise.
    /// </summary>
    private void MapDragOver(object sender,DragEventArgs e)
    {
        e.Handled=true;e.Effects=DragDropEffects.None;ClearDropHighlight();
        try{if(GetMapDrag(e,out MapDrag? data,out DataGridRow? row)){e.Effects=DragDropEffects.Move;dropHighlight=row;row!.BorderBrush=Brushes.SteelBlue;row.BorderThickness=e.GetPosition(row).Y<row.ActualHeight/2?new Thickness(0,2,0,0):new Thickness(0,0,0,2);}}
        catch(Exception exception){status.Text=exception.Message;}
    }
    /// <summary>
    /// Uses the same half-height split as the highlight: Y at or past half inserts after the
    /// target.
    /// </summary>
    private void MapDrop(object sender,DragEventArgs e)
    {
        e.Handled=true;e.Effects=DragDropEffects.None;ClearDropHighlight();
        TryMapAction(()=>{if(!GetMapDrag(e,out MapDrag? data,out DataGridRow? row))return;bool after=e.GetPosition(row!).Y>=row!.ActualHeight/2;if(ReorderMap(data!.Row,(MapRow)row.Item,after))e.Effects=DragDropEffects.Move;});
    }
    private void ClearDropHighlight()
    {
        if(dropHighlight is null)return;dropHighlight.ClearValue(Control.BorderBrushProperty);dropHighlight.ClearValue(Control.BorderThicknessProperty);dropHighlight=null;
    }
    /// <summary>
    /// Moves item before or after target and records an undo snapshot. Example: from is 1, target
    /// is at 3, after is set, so to is 4. Because removing index 1 shifts later rows down, to
    /// becomes 3. A result equal to from, such as dropping a row on its own lower half, is a no-op
    /// that returns false.
    /// </summary>
    private bool ReorderMap(MapRow item,MapRow target,bool after)
    {
        if(working||mapStale)return false;CommitEdits();
        int from=Mapping.IndexOf(item),to=Mapping.IndexOf(target)+(after?1:0);if(from<0||Mapping.IndexOf(target)<0)return false;if(from<to)to--;if(from==to)return false;
        // Every row must name an existing source and a page within its page count; otherwise it
        // throws before anything is moved.
        foreach(MapRow row in Mapping){AssemblySource? source=sources.SingleOrDefault(s=>s.Id==row.SourceId);if(source is null||row.Page<1||row.Page>source.Document.Pages.Count)throw new RenraVik.Core.LayoutException(R("Correct invalid source pages before reordering."));}
        MapOrder snapshot=new(Mapping.ToArray(),map.SelectedItem as MapRow);
        // Caps history at 50. Take(49) reads from the newest, Reverse pushes them back oldest
        // first, and the oldest entry is dropped before the new push.
        if(mapUndo.Count>=50){MapOrder[] keep=mapUndo.Take(49).Reverse().ToArray();mapUndo.Clear();foreach(MapOrder state in keep)mapUndo.Push(state);}
        // Move raises CollectionChanged, which bumps the generation and invalidates the preview;
        // the reordering flag keeps the history that was just pushed.
        mapUndo.Push(snapshot);mapRedo.Clear();reordering=true;try{Mapping.Move(from,to);}finally{reordering=false;}map.SelectedItem=item;map.ScrollIntoView(item);Invalidate();RefreshRowHeaders();
        status.Text=R("Page moved. Preview and review the new order before Assemble. Undo page order restores this dialog only.");return true;
    }
    /// <summary>
    /// Moving down targets the next row with after set; moving up targets the previous row with
    /// after unset. Out-of-range moves do nothing.
    /// </summary>
    private void MoveSelectedBy(int delta)
    {
        if(map.SelectedItem is not MapRow item)return;int to=Mapping.IndexOf(item)+delta;if(to>=0&&to<Mapping.Count)ReorderMap(item,Mapping[to],delta>0);
    }
    /// <summary>
    /// Undo and redo use one path. The top snapshot is checked before it is popped; if its rows no
    /// longer match Mapping as a set, both stacks are cleared and it throws. The current order goes
    /// onto the opposite stack so the step can be reversed.
    /// </summary>
    private void RestoreMapOrder(bool redo)
    {
        if(working||mapStale)return;CommitEdits();Stack<MapOrder> source=redo?mapRedo:mapUndo,destination=redo?mapUndo:mapRedo;if(source.Count==0)return;MapOrder state=source.Peek();
        if(state.Rows.Length!=Mapping.Count||state.Rows.Any(row=>!Mapping.Contains(row))){mapUndo.Clear();mapRedo.Clear();throw new RenraVik.Core.LayoutException(R("The map changed. Build and review it again before reordering."));}
        // Clear and Add raise several change events; the reordering flag keeps them from erasing
        // the history.
        source.Pop();destination.Push(new(Mapping.ToArray(),map.SelectedItem as MapRow));reordering=true;try{Mapping.Clear();foreach(MapRow row in state.Rows)Mapping.Add(row);}finally{reordering=false;}map.SelectedItem=state.Selection;if(state.Selection is not null)map.ScrollIntoView(state.Selection);Invalidate();RefreshRowHeaders();
        status.Text=R("Page order restored. Preview and review again before Assemble.");
    }
    /// <summary>
    /// ContainerFromItem returns only realised rows; rows realised later get their number through
    /// LoadingRow.
    /// </summary>
    private void RefreshRowHeaders()
    {
        if(map==null)return;foreach(MapRow row in Mapping)if(map.ItemContainerGenerator.ContainerFromItem(row) is DataGridRow gridRow){gridRow.Header="↕ "+(Mapping.IndexOf(row)+1);gridRow.ToolTip=R("Drag a numbered row handle above or below another row. Preview again before Assemble. Alt+Up/Down provides the same move.");}
    }
    private void RefreshReorderState()
    {
        if(undoMap==null)return;undoMap.IsEnabled=!working && !mapStale && mapUndo.Count>0;redoMap.IsEnabled=!working && !mapStale && mapRedo.Count>0;
    }
    /// <summary>
    /// Opens a modeless help window owned by the dialog, or activates the existing one.
    /// </summary>
    private void ShowMapHelp()
    {
        if(mapHelp is not null){mapHelp.Activate();return;}
        mapHelpText=new TextBox{Text=R("Drag instructions"),IsReadOnly=true,TextWrapping=TextWrapping.Wrap,FontSize=18,Margin=new Thickness(12),VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        DockPanel panel=new();WrapPanel tools=new(){Margin=new(8)};DockPanel.SetDock(tools,Dock.Top);panel.Children.Add(tools);panel.Children.Add(mapHelpText);
        TextBox search=new(){Width=170,Margin=new(4),ToolTip=R("Search these instructions")};ComboBox size=new(){ItemsSource=new[]{16,18,22,28},SelectedItem=18,Width=65,Margin=new(4),ToolTip=R("Help text size")};
        var searchLabel=new TextBlock{Text=R("Search these instructions"),VerticalAlignment=VerticalAlignment.Center};var sizeLabel=new TextBlock{Text=R("Help text size"),VerticalAlignment=VerticalAlignment.Center};tools.Children.Add(searchLabel);tools.Children.Add(search);tools.Children.Add(sizeLabel);tools.Children.Add(size);
        AutomationProperties.SetName(search,R("Search these instructions"));AutomationProperties.SetName(size,R("Help text size"));
        // Selects and scrolls to the first case-insensitive match; an empty or unmatched search
        // leaves the previous selection.
        search.TextChanged+=(_,_)=>{int index=mapHelpText.Text.IndexOf(search.Text,StringComparison.CurrentCultureIgnoreCase);if(index>=0&&search.Text.Length>0){mapHelpText.Select(index,search.Text.Length);mapHelpText.ScrollToLine(mapHelpText.GetLineIndexFromCharacterIndex(index));}};
        size.SelectionChanged+=(_,_)=>mapHelpText.FontSize=(int)size.SelectedItem!;
        mapHelp=new Window{Owner=this,Title=R("Drag help"),Width=680,Height=440,MinWidth=400,MinHeight=250,Content=panel};
        void applyHelpLanguage(){searchLabel.Text=R("Search these instructions");search.ToolTip=searchLabel.Text;sizeLabel.Text=R("Help text size");size.ToolTip=sizeLabel.Text;}
        // Closing nulls mapHelp so the next request builds a fresh window.
        SharedDesktop.DesktopLanguage.Changed+=applyHelpLanguage;mapHelp.Closed+=(_,_)=>{SharedDesktop.DesktopLanguage.Changed-=applyHelpLanguage;mapHelp=null;};mapHelp.Show();
    }

    private readonly MainWindow host;
    private readonly OpenDocumentChoice[] inputs;
    /// <summary>
    /// Built once from inputs; source ids are the document Guids as strings, which is how range and
    /// map rows refer to them.
    /// </summary>
    private readonly AssemblySource[] sources;
    internal readonly ObservableCollection<InputRow> Ranges = new();
    internal readonly ObservableCollection<MapRow> Mapping = new();
    private readonly DataGrid ranges = new(), map = new();
    /// <summary>
    /// Order index 0 appends, 1 interleaves and 2 inserts into the active document; the unequal
    /// index is cast straight to AssemblyRemainder in BuildMap.
    /// </summary>
    private readonly ComboBox order = new(){ItemsSource=new[]{"Append ranges","Interleave ranges","Insert into active document"},SelectedIndex=0}, unequal = new(){ItemsSource=new[]{"Require equal counts","Append remaining pages"},SelectedIndex=0}, destination = new();
    private readonly TextBox insertAfter = new(){Text="0",Width=70}, name = new(){Text="Assembled.pdf"};
    private readonly TextBlock status = new(){TextWrapping=TextWrapping.Wrap};
    private readonly System.Windows.Controls.Image image = new();
    private readonly PageNavigator navigator = new();
    private readonly CheckBox reviewed = new(){Content="I reviewed the output order and destination"};
    private readonly Button apply = new(){Content="_Assemble",IsEnabled=false};
    private readonly Guid active;
    internal RenraVik.Pdf.DocumentAssemblyResult? Result { get; private set; }
    /// <summary>
    /// Null means a new document; otherwise it is the chosen open document's id.
    /// </summary>
    internal Guid? Destination => (destination.SelectedItem as DestinationChoice)?.Id;
    private bool working, mapStale;
    /// <summary>
    /// Key() at the time Result was prepared; empty when nothing is prepared.
    /// </summary>
    private string preparedKey = "";
    internal sealed class InputRow { public string SourceId { get; set; } = ""; public string Pages { get; set; } = "all"; public bool Reverse { get; set; } }
    internal sealed class MapRow { public string SourceId { get; set; } = ""; public int Page { get; set; } = 1; }
    private sealed record DestinationChoice(string Name, Guid? Id) { public override string ToString()=>Name; }
    /// <summary>
    /// The source column's values are Guid Ids while rows store strings. Text that does not parse
    /// becomes Guid.Empty, so no document is shown as selected.
    /// </summary>
    private sealed class GuidStringConverter : IValueConverter
    {
        public object Convert(object? value,Type targetType,object? parameter,System.Globalization.CultureInfo culture)=>Guid.TryParse(value?.ToString(),out Guid id)?id:Guid.Empty;
        public object ConvertBack(object? value,Type targetType,object? parameter,System.Globalization.CultureInfo culture)=>value?.ToString() ?? "";
    }
    /// <summary>
    /// Builds the layout and wiring, then reordering support, then an initial map of every page of
    /// every input.
    /// </summary>
    internal DocumentAssemblyWindow(MainWindow host, OpenDocumentChoice[] inputs, Guid active)
    {
        this.host = host; this.inputs = inputs; this.active = active; sources = inputs.Select(d=>new AssemblySource(d.Id.ToString(),d.Name,d.Document)).ToArray();
        Owner=host; Title="Assemble open documents · page mapping"; Width=1230; Height=900; Background=Brushes.White;
        var panel=new DockPanel{Margin=new(18),Background=Brushes.White}; Content=panel;
        var header=new StackPanel{};DockPanel.SetDock(header,Dock.Top);panel.Children.Add(header);
        header.Children.Add(new TextBlock{Text="Assemble open documents",FontSize=24});
        header.Children.Add(new TextBlock{Text="Add ranges from any open document. Interleave alternates one page from each row in row order. Reverse the even scan when needed. Build the map, edit its individual rows, then preview. Originals stay intact; bookmarks/tags are not merged.",TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,8)});
        WrapPanel options=new();header.Children.Add(options);options.Children.Add(order);options.Children.Add(unequal);options.Children.Add(new TextBlock{Text="Insert after active page (0 = start)",VerticalAlignment=VerticalAlignment.Center});options.Children.Add(insertAfter);
        ranges.ItemsSource=Ranges;map.ItemsSource=Mapping;Configure(ranges);Configure(map);
        ranges.Columns.Add(SourceColumn());ranges.Columns.Add(new DataGridTextColumn{Header="Pages / ranges",Binding=new Binding(nameof(InputRow.Pages))});ranges.Columns.Add(new DataGridCheckBoxColumn{Header="Reverse",Binding=new Binding(nameof(InputRow.Reverse))});
        map.Columns.Add(SourceColumn());map.Columns.Add(new DataGridTextColumn{Header="Source page",Binding=new Binding(nameof(MapRow.Page))});
        // One range per open document, covering all its pages.
        foreach(OpenDocumentChoice document in inputs)Ranges.Add(new InputRow{SourceId=document.Id.ToString()});
        var footer=new StackPanel{ };DockPanel.SetDock(footer,Dock.Bottom);panel.Children.Add(footer);
        WrapPanel destinationPanel=new();footer.Children.Add(destinationPanel);destinationPanel.Children.Add(new TextBlock{Text="Destination",VerticalAlignment=VerticalAlignment.Center});destination.ItemsSource=new[]{new DestinationChoice("New document",null)}.Concat(inputs.Select(d=>new DestinationChoice(d.Name,d.Id)));destination.SelectedIndex=0;destinationPanel.Children.Add(destination);destinationPanel.Children.Add(new TextBlock{Text="Result name",VerticalAlignment=VerticalAlignment.Center});destinationPanel.Children.Add(name);
        footer.Children.Add(reviewed);footer.Children.Add(apply);footer.Children.Add(status);
        var grid=new Grid();grid.ColumnDefinitions.Add(new(){Width=new GridLength(480)});grid.ColumnDefinitions.Add(new());panel.Children.Add(grid);
        DockPanel left=new(){Margin=new(0,8,14,8)};grid.Children.Add(left);StackPanel top=new();DockPanel.SetDock(top,Dock.Top);left.Children.Add(top);
        ranges.Height=150;top.Children.Add(ranges);WrapPanel rangeButtons=new();top.Children.Add(rangeButtons);Button(rangeButtons,"Add range",()=>{Ranges.Add(new InputRow{SourceId=inputs[0].Id.ToString()});Invalidate();});Button(rangeButtons,"Remove range",()=>{if(ranges.SelectedItem is InputRow row)Ranges.Remove(row);Invalidate();});Button(rangeButtons,"↑",()=>Move(Ranges,ranges,-1));Button(rangeButtons,"↓",()=>Move(Ranges,ranges,1));Button(rangeButtons,"Build _map",BuildMap);
        WrapPanel mapButtons=new();DockPanel.SetDock(mapButtons,Dock.Bottom);left.Children.Add(mapButtons);
        Button(mapButtons,"↑",()=>MoveSelectedBy(-1));Button(mapButtons,"↓",()=>MoveSelectedBy(1));Button(mapButtons,"Duplicate",()=>{if(map.SelectedItem is MapRow row)Mapping.Insert(map.SelectedIndex+1,new MapRow{SourceId=row.SourceId,Page=row.Page});Invalidate();});Button(mapButtons,"Remove",()=>{if(map.SelectedItem is MapRow row)Mapping.Remove(row);Invalidate();});Button(mapButtons,"_Preview",()=>_=PreviewWithErrorsAsync());
        left.Children.Add(map);DockPanel right=new();Grid.SetColumn(right,1);grid.Children.Add(right);DockPanel.SetDock(navigator,Dock.Top);right.Children.Add(navigator);right.Children.Add(new PreviewZoom(image));
        // Range edits leave existing rows in place but mark them stale, so preview refuses until
        // the map is rebuilt.
        ranges.CellEditEnding+=(_,_)=>{mapStale=true;Invalidate();};Ranges.CollectionChanged+=(_,_)=>{mapStale=true;Invalidate();};
        map.CellEditEnding+=(_,_)=>Invalidate();
        order.SelectionChanged+=(_,_)=>{
            // Insert mode drops ranges taken from the active document, iterating backwards so
            // indices stay valid, and makes the active document the destination.
            if(order.SelectedIndex==2){for(int i=Ranges.Count-1;i>=0;i--)if(Ranges[i].SourceId==active.ToString()) Ranges.RemoveAt(i);destination.SelectedItem=destination.Items.OfType<DestinationChoice>().Single(d=>d.Id==active);}
            mapStale=true;Invalidate();
        };
        unequal.SelectionChanged+=(_,_)=>{mapStale=true;Invalidate();};insertAfter.TextChanged+=(_,_)=>{mapStale=true;Invalidate();};name.TextChanged+=(_,_)=>Invalidate();
        // Destination is not part of Key, so changing it keeps Result but requires the review box
        // to be ticked again.
        destination.SelectionChanged+=(_,_)=>{reviewed.IsChecked=false;apply.IsEnabled=false;};
        // Ticking the box enables Assemble only if a prepared result exists, nothing is running,
        // and the inputs still match the preview.
        reviewed.Checked+=(_,_)=>apply.IsEnabled=Result is not null&&!working&&preparedKey==Key();reviewed.Unchecked+=(_,_)=>apply.IsEnabled=false;
        navigator.Changed+=async _=>{try{await RenderAsync();}catch(Exception exception){status.Text=exception.Message;}};
        // Repeats the enablement checks after committing edits; setting DialogResult closes the
        // dialog, and closing is cancelled while a preview is still being prepared.
        apply.Click+=(_,_)=>{
            try { CommitEdits(); } catch (Exception exception) { status.Text=exception.Message; return; } if (!working && Result is not null)
            {
                if(reviewed.IsChecked==true && preparedKey == Key()) DialogResult = true;
            }
        };Closing+=(_, e)=> { if (working) { e.Cancel=true; status.Text="Wait for the assembly preview to finish."; } };InitializeMapReordering(mapButtons);
        BuildMap();
    }
    /// <summary>
    /// The second fix switches to interleave with remaining pages appended, rebuilds, and previews.
    /// </summary>
    public IReadOnlyList<ContextFix> Fixes() => new[]
    {
        new ContextFix("Build the page map","Validate every source/range and rebuild the output order. Missing documents or invalid pages are explained.",()=>{BuildMap();return System.Threading.Tasks.Task.CompletedTask;}),
        new ContextFix("Interleave and keep unmatched pages","Alternate the source ranges and append any remaining pages. This changes the unequal-count policy explicitly; inspect the resulting order.",async()=>{order.SelectedIndex=1;unequal.SelectedIndex=1;BuildMap();await PreviewAsync();})
    };

    /// <summary>
    /// Shared by both grids; the binding path works for both because InputRow and MapRow both name
    /// the property SourceId.
    /// </summary>
    private DataGridComboBoxColumn SourceColumn()=>new(){Header="Source document",ItemsSource=inputs,DisplayMemberPath="Name",SelectedValuePath="Id",SelectedValueBinding=new Binding(nameof(InputRow.SourceId)){Converter=new GuidStringConverter()},Width=new DataGridLength(1,DataGridLengthUnitType.Star)};
    /// <summary>
    /// Fixed columns, no user sorting or row adding, single selection, and 1-based row numbers in
    /// the headers.
    /// </summary>
    private static void Configure(DataGrid grid){grid.AutoGenerateColumns=false;grid.CanUserAddRows=false;grid.CanUserDeleteRows=false;grid.CanUserSortColumns=false;grid.SelectionMode=DataGridSelectionMode.Single;grid.HeadersVisibility=DataGridHeadersVisibility.All;grid.LoadingRow+=(_,e)=>e.Row.Header=e.Row.GetIndex()+1;}
    /// <summary>
    /// Clicks are ignored while working; exceptions appear in status untranslated.
    /// </summary>
    private void Button(Panel p,string label,Action run){var b=new Button{Content=label};b.Click+=(_,_)=>{if(working)return;try{run();}catch(Exception e){status.Text=e.Message;}};p.Children.Add(b);}
    /// <summary>
    /// Reorders a grid's rows by delta; moving ranges also marks the map stale.
    /// </summary>
    private void Move<T>(ObservableCollection<T> rows,DataGrid grid,int delta)
    {int i=grid.SelectedIndex,to=i+delta;if(i>=0&&to>=0&&to<rows.Count){CommitEdits();rows.Move(i,to);grid.SelectedIndex=to;if(grid==ranges)mapStale=true;Invalidate();}}
    /// <summary>
    /// CommitEdit returns false when a cell fails conversion, such as text in the page column, and
    /// that becomes an exception.
    /// </summary>
    private void CommitEdits(){foreach(DataGrid grid in new[]{ranges,map})if(!grid.CommitEdit(DataGridEditingUnit.Cell,true)||!grid.CommitEdit(DataGridEditingUnit.Row,true))throw new RenraVik.Core.LayoutException("Correct the highlighted mapping cell first.");}
    /// <summary>
    /// Drops the prepared result and preview image and clears the review, so Assemble stays
    /// disabled until the next preview.
    /// </summary>
    private void Invalidate(){Result=null;preparedKey="";reviewed.IsChecked=false;apply.IsEnabled=false;image.Source=null;RefreshReorderState();}
    /// <summary>
    /// Serialises map rows, ranges, both option indices, the insert text and the name, but not the
    /// destination. Matching keys prove the preview still reflects the inputs.
    /// </summary>
    private string Key()=>JsonSerializer.Serialize(new{rows=Mapping.ToArray(),ranges=Ranges.ToArray(),order=order.SelectedIndex,unequal=unequal.SelectedIndex,after=insertAfter.Text,name=name.Text});
    internal void BuildMap()
    {
        // Expands ranges into page references using the chosen order and remainder policy, then
        // replaces Mapping, which also clears reorder history.
        CommitEdits();Invalidate();var assemblyRanges=Ranges.Select(r=>new AssemblyRange(r.SourceId,r.Pages,r.Reverse)).ToArray();
        var mapped=DocumentAssembly.Map(sources,assemblyRanges,order.SelectedIndex==1?AssemblyOrder.Interleave:AssemblyOrder.Append,(AssemblyRemainder)unequal.SelectedIndex);
        // Example: an active document of 5 pages, insert after 2, and 3 mapped pages gives active
        // 1–2, the 3 mapped pages, then active 3–5, for 8 rows.
        if(order.SelectedIndex==2){AssemblySource basis=sources.Single(s=>s.Id==active.ToString());if(!int.TryParse(insertAfter.Text,out int at)||at<0||at>basis.Document.Pages.Count)throw new RenraVik.Core.LayoutException($"Insert position must be 0 through {basis.Document.Pages.Count}.");var basisPages=Enumerable.Range(1,basis.Document.Pages.Count).Select(p=>new AssemblyPage(basis.Id,p)).ToArray();List<AssemblyPage> plan=new();plan.AddRange(basisPages.Take(at));plan.AddRange(mapped);plan.AddRange(basisPages.Skip(at));mapped=plan.ToArray();}
        Mapping.Clear();foreach(AssemblyPage item in mapped)Mapping.Add(new MapRow{SourceId=item.SourceId,Page=item.Page});mapStale=false;
        status.Text=$"Map built: {mapped.Length} pages. Output order is the row order below. Preview to inspect the assembled PDF.";
    }
    private async System.Threading.Tasks.Task PreviewWithErrorsAsync(){try{await PreviewAsync();}catch(Exception e){status.Text=e.Message;}}
    /// <summary>
    /// Validates and prepares the assembled document, then shows its first rendered page. It checks
    /// staleness first, then the filename: a name without an extension gains .pdf ("Out" becomes
    /// "Out.pdf"), and "Out.txt" is rejected.
    /// </summary>
    internal async System.Threading.Tasks.Task PreviewAsync()
    {
        if(working)return;CommitEdits();Invalidate();
        if(mapStale)throw new RenraVik.Core.LayoutException("Source ranges or interleave options changed. Build the map again before previewing.");
        if(string.IsNullOrWhiteSpace(name.Text)||name.Text.IndexOfAny(System.IO.Path.GetInvalidFileNameChars())>=0)throw new RenraVik.Core.LayoutException("Enter a result filename without folder separators.");
        string filename=System.IO.Path.HasExtension(name.Text)?name.Text:name.Text+".pdf"; string key=Key();
        if(!filename.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase))throw new RenraVik.Core.LayoutException("Use a PDF result filename ending in .pdf.");
        // The grids are disabled while working, but the options and name stay editable; that is
        // why the key is compared again afterwards.
        var mapping=Mapping.Select(r=>new AssemblyPage(r.SourceId,r.Page)).ToArray();working=true;ranges.IsEnabled=map.IsEnabled=false;
        try
        {
            // Preparation runs on the thread pool; Key() is taken again after the await, and a
            // mismatch throws instead of storing the result.
            var result=await System.Threading.Tasks.Task.Run(()=>DocumentAssembly.Prepare(sources,mapping,filename));
            if(key!=Key())throw new RenraVik.Core.LayoutException("The mapping changed. Preview again.");
            Result=result;preparedKey=key;
            navigator.SetRange(result.Document.Pages.Count);await RenderAsync();status.Text=$"Preview ready: {result.Map.Length} pages. Review order and destination, then Assemble.";
        }
        finally{working=false;ranges.IsEnabled=map.IsEnabled=true;}
    }
    /// <summary>
    /// Captures the result and page before the await and shows the bitmap only if both are still
    /// current, so late renders after navigation or invalidation are discarded. Output page 3 reads
    /// Map[2] for its source caption.
    /// </summary>
    private async System.Threading.Tasks.Task RenderAsync()
    {
        RenraVik.Pdf.DocumentAssemblyResult? result=Result;if(result is null)return;int page=navigator.Value-1;System.Windows.Media.Imaging.BitmapSource value=await host.ToolBitmapAsync(result.Document,page,750u);
        if(Result==result&&page==navigator.Value-1){image.Source=value;AssemblyPage source=result.Map[page];status.Text=$"Output {page+1} ← {sources.Single(s=>s.Id==source.SourceId).Name}, source page {source.Page}";}
    }
}
