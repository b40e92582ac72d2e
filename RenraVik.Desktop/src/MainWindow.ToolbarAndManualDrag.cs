/*
 * Main-window handlers reorder and rotate source pages, list and launch tools, save and open jobs,
 * create samples, report layout details and let operators drag hand-placed items on the sheet
 * preview. Most edits go through ApplyToolAsync as a command record, and the most recent record
 * can be replayed. The preview maps 2 pixels to 1 millimetre, so pointer positions are halved to
 * get sheet coordinates. A manual drag runs ManualDown, then ManualMove, then ManualUp, sharing
 * selectedManual, manualOriginal, manualStart and dragOutline; the layout changes only on release.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using RenraVik.Core;
using RenraVik.Pdf;
using RenraVik.Workflow;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace RenraVik.App;

public partial class MainWindow : Window {
    /// <summary>
    /// The button Tag picks the direction: "up" gives -1 and anything else +1. The target is
    /// clamped to the page range, so moving the first page up stays at index 0. The move command
    /// takes 1-based page numbers, and the list selection then follows the page.
    /// </summary>
    async void MoveSourceClick(object sender,RoutedEventArgs e){try{int selected=PageList.SelectedIndex;if(selected<0)return;int target=Math.Clamp(selected+(((Button)sender).Tag?.ToString()=="up"?-1:1),0,RequireJob().Pages.Count-1);await ApplyToolAsync(new("move",(selected+1).ToString(),target+1,0,0,0,"","",0));PageList.SelectedIndex=target;}catch(Exception ex){Error(ex.Message);}}
    /// <summary>
    /// Rotates the selected page by 90 degrees, sending its 1-based number as the page argument.
    /// </summary>
    async void RotateSourceClick(object sender,RoutedEventArgs e){try{await ApplyToolAsync(new("rotate", (PageList.SelectedIndex+1).ToString(),90));}catch(Exception ex){Error(ex.Message);}}
    /// <summary>
    /// The list is rebuilt only once workshopReady is set.
    /// </summary>
    void ToolSearchChanged(object sender,TextChangedEventArgs e){if(workshopReady)RenderQuickTools();}
    /// <summary>
    /// Tools match when the query is blank or appears in the title or detail, ignoring case in the
    /// current culture. The descending sort is stable, so favourites come first and the rest keep
    /// catalogue order. A header is added whenever an item's group differs from the one before it,
    /// so a group that is split in the catalogue gets its header twice.
    /// </summary>
    void RenderQuickTools(){QuickTools.Children.Clear();string query=ToolSearch.Text.Trim();string lastGroup="";foreach(ToolSpec spec in ToolCatalog.Available.Where(tool=>string.IsNullOrWhiteSpace(query)||tool.Title.Contains(query,StringComparison.CurrentCultureIgnoreCase)||tool.Summary.Contains(query,StringComparison.CurrentCultureIgnoreCase)).OrderByDescending(tool=>favourites.Contains(tool.Id))){string group=favourites.Contains(spec.Id)?"★ Favourites":spec.Group;if(lastGroup!=group){lastGroup=group;QuickTools.Children.Add(new TextBlock{Text=lastGroup.ToUpperInvariant(),FontSize=10,FontWeight=FontWeights.Bold,Foreground=Brushes.SlateGray,Margin=new Thickness(2,15,0,6)});}QuickTools.Children.Add(ToolShortcut(spec));}}
    /// <summary>
    /// Tab index 1 is the one that holds ToolSearch.
    /// </summary>
    void ToolsClick(object sender,RoutedEventArgs e){InspectorTabs.SelectedIndex=1;ToolSearch.Focus();}
    /// <summary>
    /// Product and licence checks run before any branch, and a refusal is shown through Error.
    /// Layout tools only switch ModeInput, with index 0 for nup up to 5 for folded, and show tab 0.
    /// Other tools open their own windows. "remember" refuses when no command has been recorded.
    /// Unlisted ids open a generic ToolWindow, which needs an open job unless the id is "sample".
    /// </summary>
    internal void LaunchTool(ToolSpec spec){try{ProductContext.Require(spec.Id);Licensing.RequireTool(spec.Id);switch(spec.Id){case "booklet":ModeInput.SelectedIndex=2;InspectorTabs.SelectedIndex=0;break;case "repeat":ModeInput.SelectedIndex=1;InspectorTabs.SelectedIndex=0;break;case "cutstack":ModeInput.SelectedIndex=3;InspectorTabs.SelectedIndex=0;break;case "manual":ModeInput.SelectedIndex=4;InspectorTabs.SelectedIndex=0;break;case "folded":ModeInput.SelectedIndex=5;InspectorTabs.SelectedIndex=0;break;case "nup":ModeInput.SelectedIndex=0;InspectorTabs.SelectedIndex=0;break;case "standardise":CreateStandardisePagesWindow().ShowDialog();break;case "draw-page":CreateDrawPageWindow().ShowDialog();break;case "accessibility":new AccessibilityWindow(this).ShowDialog();break;case "new-tags":ShowSemanticTaggingWindow();break;case "variable-merge":ShowVariableDataWindow();break;case "book-cover":OpenBookCover();break;case "sheet-names":SheetNamesClick(this,new());break;case "direct-print":DirectPrintClick(this,new());break;case "autofix":AutoFixClick(this,new());break;case "document-assembly":ShowDocumentAssembly();break;case "written-reports":ShowWrittenReports();break;case "thinlines":CreateThinLineRepairWindow().ShowDialog();break;case "neutralrgb":CreateNeutralRgbCleanupWindow().ShowDialog();break;case "iccconvert":CreateIccConversionWindow().ShowDialog();break;case "iccartwork":CreateIccArtworkWindow().ShowDialog();break;case "whiteoverprint":CreateWhiteOverprintRepairWindow().ShowDialog();break;case "colourinspect":new ColourInspectionWindow(this).ShowDialog();break;case "registration-capture":new RegistrationCaptureWindow(this,"registration-capture").Show();break;case "scancleanup":new ScanCleanupWindow(this).ShowDialog();break;case "easy-production":OpenEasyProduction();break;case "gang-planner":OpenGangPlanner(GangProduct.Card);break;case "production":new ProductionCentreWindow(this).ShowDialog();break;case "preferences":PreferencesWindow();break;case "help":HelpClick(this,new());break;case "redaction":new RedactionWindow(this,RequireJob(),[]).ShowDialog();break;case "vectorredaction":new VectorRedactionWindow(this).ShowDialog();break;case "navigation":new DocumentNavigationWindow(this).ShowDialog();break;case "easy":new EasyImpositionWindow(this).ShowDialog();break;case "fontrepair":new FontRecoveryWindow(this).ShowDialog();break;case "ocr":new ReadingWindow(this).Show();break;case "vault":new PasswordVaultWindow(this).Show();break;case "mask":OpenMaskingTape();break;case "preflight":CheckPrintClick(this,new());break;case "hotfolders":HotFoldersClick(this,new());break;case "creep":ExperienceInput.SelectedIndex=2;InspectorTabs.SelectedIndex=0;CreepInput.BringIntoView();CreepInput.Focus();break;case "compare":CompareClick(this,new());break;case "remember":if(commands.Length==0)throw new LayoutException("Apply an editing command first.");RepeatLastAsync();break;case "monitor":InspectorTabs.SelectedIndex=2;UpdateMonitor();break;case "sequence":SequenceWindow();break;case "job-steps":CreateJobStepsWindow().ShowDialog();break;case "sheet-edit":CreateSheetEditingWindow().ShowDialog();break;case "objectedit":ShowPdfObjectEditingWindow();break;case "reviewed-import":OpenClick(this,new());break;case "flattening":ShowFlatteningWindow();break;case "inkproof":ShowInkInspectionWindow();break;default:if(spec.Id!="sample")RequireJob();new ToolWindow(this,spec).ShowDialog();break;}}catch(Exception ex){Error(ex.Message);}}
    /// <summary>
    /// Replays the newest record in commands. LaunchTool calls this without waiting for it, so
    /// errors are caught and reported here.
    /// </summary>
    async void RepeatLastAsync(){try{await ApplyToolAsync(commands[^1]);}catch(Exception ex){Error(ex.Message);}}

    /// <summary>
    /// The suggested name is the source file's name with the job extension. History is committed
    /// before SavedJob.Save writes the PDF, settings, commands and timeline.
    /// </summary>
    void SaveJobClick(object sender,RoutedEventArgs e){try{PdfJob current=RequireJob();SaveFileDialog dialog=new(){Filter="RenraVik job (*.renravikjob)|*.renravikjob",InitialDirectory=PreferredOutputFolder,FileName=Path.GetFileNameWithoutExtension(current.SourcePath)+".renravikjob"};if(dialog.ShowDialog(this)!=true)return;ProtectSource(dialog.FileName);CommitHistory();SavedJob.Save(dialog.FileName,current,ReadSettings(),commands,jobTimeline,!ProductContext.IsOffice);StatusText.Text="Saved working PDF, layout and retained editable job steps · "+dialog.FileName;}catch(Exception ex){Error(ex.Message);}}
    /// <summary>
    /// Returns before showing the dialog while another operation is busy.
    /// </summary>
    async void OpenJobClick(object sender,RoutedEventArgs e){if(busy)return;OpenFileDialog dialog=new(){Filter="RenraVik jobs and packages|*.renravikjob;*.renravikpack|Complete job packages|*.renravikpack|Working PDF and layout jobs|*.renravikjob"};if(dialog.ShowDialog(this)!=true)return;try{await OpenSavedDocumentTabAsync(dialog.FileName);}catch(Exception ex){Error(ex.Message);}}
    void SampleClick(object sender,RoutedEventArgs e)=>new SampleWindow(this).ShowDialog();
    /// <summary>
    /// Validation runs before the busy check, so bad sizes are reported even during other work. The
    /// busy flag is cleared in finally, whatever happens. The PDF is built off the UI thread at the
    /// same temp path every time. Commands are cleared and default settings applied, so the sample
    /// starts a fresh job.
    /// </summary>
    internal async Task CreateSampleAsync(int count,double w,double h){ValidateToolPaper(new("sample","all",count,w,h));if(busy)return;busy=true;try{job=await Task.Run(()=>DocumentTools.Sample(count,w,h,Path.Combine(Path.GetTempPath(),"RenraVik-sample.pdf")));ResetProduction(job);commands=[];ApplySettings(new());changeName="Create sample";await DisplayJobAsync();FitClick(this,new());}finally{busy=false;}}

    /// <summary>
    /// Returns when MonitorText does not exist yet. The page index is clamped, so having no
    /// selection (-1) shows page 1. Each box is projected through the page's upright transform
    /// using the trim height, and boxes the PDF does not set are marked as defaults. The
    /// layout-problem note appears only when there is no plan. The side index is clamped too, and
    /// at most 12 placements are listed.
    /// </summary>
    void UpdateMonitor(){if(MonitorText is null)return;if(job is null){MonitorText.Text="Open a PDF or create a sample to inspect page boxes and sheet positions.";return;}StringBuilder value=new($"{job.Pages.Count} source pages\n{job.FontResources} font / {job.ImageResources} image resources\n{commands.Length} editing commands\n{history!.UndoCount} undo / {history.RedoCount} redo steps\n\n");int pageIndex=Math.Clamp(PageList.SelectedIndex,0,job.Pages.Count-1);SourcePage page=job.Pages[pageIndex];value.AppendLine($"SELECTED PAGE {pageIndex+1}\nRotation {page.Rotation}° · UserUnit {page.UserUnit:0.###}");foreach(PageBoxKind box in Enum.GetValues<PageBoxKind>()){DisplayBox display=PageGeometry.Box(page,box);var projected=PageGeometry.Project(display.Bounds,PageGeometry.Upright(page),page.Size(BoxKind.Trim,0).Height);value.AppendLine($"{box}Box: {projected.Width:0.##} × {projected.Height:0.##} mm"+(display.Explicit?"":" (PDF default)"));}if(plan is null&&lastLayoutProblem is not null)value.AppendLine($"\nLAYOUT NEEDS CORRECTION\n{lastLayoutProblem.Cause}");if(plan is not null){value.AppendLine($"\nLAYOUT\n{plan.Settings.Mode} · {plan.Sheets.Count} sides\n{plan.BlankCount} blank positions\n{plan.Settings.SheetWidth:0.##} × {plan.Settings.SheetHeight:0.##} mm");foreach(Placement placement in plan.Sheets[Math.Clamp(sideIndex,0,plan.Sheets.Count-1)].Placements.Take(12)){value.AppendLine($"{(placement.SourceIndex is null?"Blank":$"Page {placement.SourceIndex+1}")} → x {placement.X:0.##}, y {placement.Y:0.##} mm\n  {placement.Scale:P1} · {placement.Rotation}°");}foreach(string warning in plan.Warnings)value.AppendLine("\nCHECK: "+warning);}value.AppendLine("\nResource counts are best effort, not preflight certification. Print at Actual size / 100%.");MonitorText.Text=value.ToString();}

    /// <summary>
    /// Starts from MonitorText's current text, so the report is only as fresh as the last
    /// UpdateMonitor call. A null SourceIndex stays null after +1 and is printed as "blank".
    /// Settings come from the plan, or from extras when no plan exists.
    /// </summary>
    string LayoutReport(){StringBuilder value=new("RenraVik 0.3 layout report\n");value.AppendLine(MonitorText.Text);value.AppendLine("\nPLACEMENT MAP (top-left millimetres)");if(plan is not null)foreach(SheetSide side in plan.Sheets){value.AppendLine(side.Label);foreach(Placement placement in side.Placements)value.AppendLine($"  Slot {placement.Slot+1}: page {(placement.SourceIndex+1)?.ToString()??"blank"}; x={placement.X:0.###}, y={placement.Y:0.###}, width={placement.Width:0.###}, height={placement.Height:0.###}, scale={placement.Scale:0.#####}, rotation={placement.Rotation}, creep={placement.ContentShiftX:0.###}");}value.AppendLine("\nEDITING COMMANDS\n"+CommandRecordViews.Report(commands));value.AppendLine("\nLAYOUT SETTINGS\n"+JsonSerializer.Serialize(plan?.Settings??extras,Pretty));if(job is not null){string imported=job.LayoutInformation();if(!string.IsNullOrEmpty(imported))value.AppendLine("\nIMPORTED PDF LAYOUT INFORMATION\n"+CommandRecordViews.Text(imported,"Imported layout information"));}return value.ToString();}
    /// <summary>
    /// The window is read-only unless editable is passed as true.
    /// </summary>
    internal static Window TextWindow(Window owner,string title,string text,bool editable=false){return new Window{Owner=owner,Title=title,Width=900,Height=720,Background=Brushes.White,Content=new TextBox{Text=text,IsReadOnly=!editable,AcceptsReturn=true,AcceptsTab=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Margin=new Thickness(18),FontFamily=new FontFamily("Consolas"),FontSize=13}};}

    void LayoutInfoClick(object sender,RoutedEventArgs e)=>TextWindow(this,"Layout map & recorded commands",LayoutReport()).Show();
    /// <summary>
    /// ProtectSource runs on the chosen path before the report is written.
    /// </summary>
    void ReportClick(object sender,RoutedEventArgs e){try{SaveFileDialog dialog=new(){Filter="Text report (*.txt)|*.txt",FileName="RenraVik-layout-report.txt"};if(dialog.ShowDialog(this)==true){ProtectSource(dialog.FileName);File.WriteAllText(dialog.FileName,LayoutReport());StatusText.Text="Layout report saved.";}}catch(Exception ex){Error(ex.Message);}}
    /// <summary>
    /// Needs a previous workspace, a current job and an imposed result. The Office variant compares
    /// only the two documents, while the other also passes the previous layout and the current
    /// settings.
    /// </summary>
    void CompareClick(object sender,RoutedEventArgs e){try{if(previous is null||job is null||imposed is null)throw new LayoutException("Make a valid change first to compare it with the previous workspace.");if(ProductContext.IsOffice)new RevisionComparisonWindow(this,previous.Document,job,"Before","After").Show();else new ComparisonWindow(this,previous.Document,previous.Layout,job,ReadSettings()).Show();}catch(Exception ex){Error(ex.Message);}}
    void PreferencesWindow()=>ShowSettings("Workspace");

    void HelpClick(object sender,RoutedEventArgs e)=>OpenManual("user");

    /// <summary>
    /// Pixels are halved to get millimetres, so a pointer at 300 px reads as x 150.0 mm.
    /// </summary>
    void UpdatePointer(MouseEventArgs e){if(plan is null)return;Point point=e.GetPosition(SheetSurface);PointerInfo.Text=$"Pointer  x {point.X/2:0.0} · y {point.Y/2:0.0} mm   |   {(plan.Settings.Mode==LayoutMode.Manual?"Drag item · Alt+drag pan":"Drag to pan")} · Ctrl+wheel zoom";}
    /// <summary>
    /// Does nothing outside Manual mode, while Alt is held (Alt pans) or while busy. Of the
    /// overlapping items under the pointer, LastOrDefault picks the last one, the one drawn on top.
    /// Slot numbers are used as indexes into extras.ManualItems. Capturing the mouse keeps moves
    /// coming after the pointer leaves the preview. The outline is drawn at twice the item's
    /// millimetre size.
    /// </summary>
    bool ManualDown(MouseButtonEventArgs e){if(plan?.Settings.Mode!=LayoutMode.Manual||Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)||busy)return false;Point point=e.GetPosition(SheetSurface);if(plan?.Sheets[sideIndex].Placements.LastOrDefault(item=>point.X/2>=item.X&&point.X/2<=item.X+item.Width&&point.Y/2>=item.Y&&point.Y/2<=item.Y+item.Height)is not {} target)return false;selectedManual=target.Slot;manualOriginal=extras.ManualItems[selectedManual];manualStart=point;PreviewScroll.CaptureMouse();ManualSelectionText.Text=$"Item {selectedManual+1} · page {manualOriginal.Page+1}\nx {manualOriginal.X:0.##}, y {manualOriginal.Y:0.##} mm · {manualOriginal.Scale:P1}";dragOutline=new Rectangle{Width=target.Width*2,Height=target.Height*2,Stroke=Brushes.DodgerBlue,StrokeThickness=3,Fill=new SolidColorBrush(Color.FromArgb(35,30,130,220))};Canvas.SetLeft(dragOutline,target.X*2);Canvas.SetTop(dragOutline,target.Y*2);Guides.Children.Add(dragOutline);e.Handled=true;return true;}
    /// <summary>
    /// Only the outline moves during a drag, shifted by the raw pixel change from the start point;
    /// the layout itself is untouched.
    /// </summary>
    bool ManualMove(MouseEventArgs e){if(manualStart is not {} start||manualOriginal is null||dragOutline is null)return false;Point point=e.GetPosition(SheetSurface);Canvas.SetLeft(dragOutline,manualOriginal.X*2+point.X-start.X);Canvas.SetTop(dragOutline,manualOriginal.Y*2+point.Y-start.Y);e.Handled=true;return true;}
    /// <summary>
    /// The pixel change is halved and rounded to 0.01 mm. For example, an item at X 10 dragged 45
    /// px right becomes 32.5. If SetManual fails, the guides are redrawn. The drag state is cleared
    /// and the capture released in every case.
    /// </summary>
    bool ManualUp(MouseButtonEventArgs e){if(manualStart is not {} start||manualOriginal is null)return false;try{Point point=e.GetPosition(SheetSurface);var moved=manualOriginal with{X=Math.Round(manualOriginal.X+(point.X-start.X)/2,2),Y=Math.Round(manualOriginal.Y+(point.Y-start.Y)/2,2)};SetManual(selectedManual,moved);}catch(Exception ex){Error(ex.Message);DrawGuides();}finally{manualStart=null;manualOriginal=null;PreviewScroll.ReleaseMouseCapture();e.Handled=true;}return true;}
    /// <summary>
    /// Works on a copy of the items array and forces Manual mode. Imposer.Create builds a layout
    /// whose result is thrown away, so if it throws, ApplySettings is never reached. Schedule runs
    /// last, after the change is named.
    /// </summary>
    void SetManual(int index,ManualItem item){ManualItem[] items=[.. extras.ManualItems];items[index]=item;LayoutSettings settings=ReadSettings() with{ManualItems=items,Mode=LayoutMode.Manual};Imposer.Create(RequireJob().Pages,settings);ApplySettings(settings);changeName="Move / edit manual item";Schedule();}
    void AddManualClick(object sender,RoutedEventArgs e)=>AddManual(sideIndex);
    /// <summary>
    /// A new sheet gets the next number after the highest used: sheets 0 and 2 give 3, and no items
    /// give 0.
    /// </summary>
    void NewManualSheetClick(object sender,RoutedEventArgs e)=>AddManual(extras.ManualItems.Length==0?0:extras.ManualItems.Max(i=>i.Sheet)+1);
}
